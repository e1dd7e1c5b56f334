/*
 * Plain data types for layout settings and live state. Preferences carries the layout fields
 * (slots, subprofiles, monitors, columns) together with lobby, shortcut, sidebar and capture
 * options. ProfileData repeats that layout subset, and State bundles preferences, tables, lobbies,
 * monitors and profile names. ProfileShortcuts gives a wraparound index for stepping through a
 * list. Preview holds one table card's WPF controls with its thumbnail handle and its last
 * thumbnail geometry.
 */
namespace Orbita;

/// <summary>
/// A named Min–Max range with its own slots; Preferences and ProfileData keep lists of these in
/// Subprofiles, and both bounds default to 1.
/// </summary>
public sealed class VolumeProfile
{
    public string Name { get; set; } = "";
    public int Min { get; set; } = 1;
    public int Max { get; set; } = 1;
    public LayoutSlot[] Slots { get; set; } = [];
}

public sealed class Preferences
{
    public LayoutSlot[] Slots { get; set; } = [];
    public VolumeProfile[] Subprofiles { get; set; } = [];
    public string FixedSubprofile { get; set; } = "";
    public bool SubprofileAutomatic { get; set; }
    public string Monitor { get; set; } = "";
    public string[] Monitors { get; set; } = [];
    public bool Automatic { get; set; } = true;
    public bool Full { get; set; }
    public int Columns { get; set; }
    public int FeaturedPercent { get; set; } = 40;
    public string[] ExcludedRooms { get; set; } = [];
    public bool FloatingProfiles { get; set; }
    public double? FloatingProfilesX { get; set; }
    public double? FloatingProfilesY { get; set; }
    public int FloatingProfilesOpacity { get; set; } = 100;
    public bool CompactSidebar { get; set; }
    public string Language { get; set; } = "es";
    public int TableBarOpacity { get; set; } = 100;
    public bool LobbySelectNew { get; set; }
    public bool LobbyAutomatic { get; set; }
    public LobbyDesign[] LobbyDesigns { get; set; } = [];
    public string LobbyTournamentProfile { get; set; } = "";
    public string LobbyRoomProfile { get; set; } = "";
    public string LobbyMonitor { get; set; } = "";
    public string LobbyLayout { get; set; } = "tile";
    public int LobbyWidth { get; set; } = 600;
    public int LobbyHeight { get; set; } = 700;
    public int LobbyColumns { get; set; } = 2;
    public int LobbyGap { get; set; } = 12;
    /// <summary>
    /// The initializer runs for each new Preferences, so ShortcutRules.Defaults supplies the
    /// bindings whenever nothing assigned later replaces them.
    /// </summary>
    public Dictionary<int, ShortcutBinding> Shortcuts { get; set; } = ShortcutRules.Defaults();
    public bool GraphicLayout { get; set; }
    public bool LockTableSizes { get; set; } = true;
    public bool KeepPositions { get; set; } = true;
    public string CaptureFolder { get; set; } = "";
    public bool ClickProtection { get; set; } = true;
}

/// <summary>
/// One saved profile as the engine keeps it in the backup: the layout fields of Preferences that
/// loadProfile copies back (orbita-features.ps1, $script:ProfileFields).
/// </summary>
public sealed class ProfileData
{
    /// <summary>
    /// Each property here has the same name, type and default as in Preferences, so a fresh
    /// ProfileData matches the layout fields of a fresh Preferences.
    /// </summary>
    public LayoutSlot[] Slots { get; set; } = [];
    public VolumeProfile[] Subprofiles { get; set; } = [];
    public string FixedSubprofile { get; set; } = "";
    public bool SubprofileAutomatic { get; set; }
    public string Monitor { get; set; } = "";
    public string[] Monitors { get; set; } = [];
    public bool Full { get; set; }
    public int Columns { get; set; }
    public int FeaturedPercent { get; set; } = 40;
    public bool GraphicLayout { get; set; }
    public bool KeepPositions { get; set; } = true;
    public bool LockTableSizes { get; set; } = true;
}

/// <summary>
/// Live table thumbnails on the tables page, kept in orbita-performance.json.
/// </summary>
public sealed class PerformanceOptions
{
    public bool LivePreviews { get; set; } = true;
    /// <summary>
    /// Stops the thumbnails while Órbita is not the active window.
    /// </summary>
    public bool PauseInBackground { get; set; } = true;
}

public sealed class Table
{
    public long Handle { get; set; }
    public string Title { get; set; } = "";
    public string Room { get; set; } = "";
    public bool Selected { get; set; }
    public bool ManualClassification { get; set; }
    public bool Pinned { get; set; }
    public bool Featured { get; set; }
    public uint ProcessId { get; set; }
}

public sealed class MonitorInfo
{
    public string Id { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public bool Primary { get; set; }
    /// <summary>
    /// The display prefix becomes "Pantalla ": an Id of \\.\DISPLAY2 at 1920 by 1080 shows as
    /// "Pantalla 2 · 1920 × 1080".
    /// </summary>
    public override string ToString() => $"{Id.Replace(@"\\.\DISPLAY", "Pantalla ")} · {Width} × {Height}";
}

public sealed class LobbyWindow
{
    public long Handle { get; set; }
    public string Title { get; set; } = "";
    public string Room { get; set; } = "";
    public string Kind { get; set; } = "Sala";
    public bool Selected { get; set; }
}

public sealed class LayoutIssue
{
    public long Handle { get; set; }
    public string Reason { get; set; } = "";
}

public sealed class State
{
    public string ActiveProfile { get; set; } = "";
    public long ProfileRevision { get; set; }
    public LayoutIssue[] LayoutIssues { get; set; } = [];
    public LayoutSlot[] EffectiveSlots { get; set; } = [];
    public string ActiveSubprofile { get; set; } = "";
    public LobbyWindow[] Lobbies { get; set; } = [];
    public string ProfileSaveId { get; set; } = "";
    public string ProfileSaveError { get; set; } = "";
    public Table[] Tables { get; set; } = [];
    /// <summary>
    /// Starts as a default instance, so Preferences is non-null on a new State.
    /// </summary>
    public Preferences Preferences { get; set; } = new();
    public string[] Profiles { get; set; } = [];
    public string Status { get; set; } = "";
    public MonitorInfo[] Monitors { get; set; } = [];
}

public static class ProfileShortcuts
{
    /// <summary>
    /// A count of 0 gives -1. A negative current goes to the first item when direction is above
    /// zero, else to the last. Otherwise the step wraps, and adding count keeps the signed
    /// remainder non-negative: count 3, current 0 and direction -1 give (-1 % 3 + 3) % 3 = 2.
    /// </summary>
    public static int TargetIndex(int count, int current, int direction) =>
        count == 0 ? -1 : current < 0 ? direction > 0 ? 0 : count - 1 : ((current + direction) % count + count) % count;
}

public sealed class Preview
{
    /// <summary>
    /// Thumbnail handle; zero until assigned.
    /// </summary>
    public nint Thumbnail;
    /// <summary>
    /// null! only silences nullability checks, so these controls stay null until assigned after
    /// construction.
    /// </summary>
    public System.Windows.Controls.Border Surface = null!;
    public Table Table = null!;
    public System.Windows.Controls.Border Card = null!;
    public System.Windows.Controls.CheckBox Selected = null!;
    public System.Windows.Controls.TextBlock Title = null!;
    public string VisualKey = "";
    /// <summary>
    /// The three Last fields start null and keep the destination, clip and source size most
    /// recently stored for this thumbnail.
    /// </summary>
    public System.Drawing.Rectangle? LastPreviewDestination;
    public System.Drawing.Rectangle? LastPreviewClip;
    public System.Drawing.Size? LastPreviewSourceSize;
}
