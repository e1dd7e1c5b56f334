/*
 * Adds workspace buttons to the sidebar and declares small nested types the window uses for
 * capture badges, session and table list entries, translated text and positioned words.
 * AddWorkspaceNavButton builds a button through NavBtn and wraps the caller's action so the
 * navigation refresh runs after it. It then switches the icon label to an emoji font, appends the
 * button to sidebarNav and records it under its key in workspaceNav. The other types are plain
 * holders, and several override ToString to give the text shown for a session or table entry.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


public sealed partial class OrbitaWindow : Window
{
    private void AddWorkspaceNavButton(
        string key,
        string icon,
        string title,
        Action action
    )
    {
        // The wrapper calls action before UpdateWorkspaceNavigation, so on every click the refresh
        // runs after whatever the action changed.
        var button = NavBtn(icon, title, () =>
                                         {
                                             action();
                                             UpdateWorkspaceNavigation();
                                         }
        );

        // The icon is restyled only when NavBtn's content is a Grid whose first child is a
        // TextBlock; any other layout keeps the icon exactly as NavBtn built it.
        if (button.Content is Grid grid
            && grid.Children[0] is TextBlock iconLabel
           )
        {
            // Text is set again after the font change, using the same icon string, so the label
            // shows the icon in Segoe UI Emoji.
            iconLabel.FontFamily = new FontFamily("Segoe UI Emoji");
            iconLabel.Text = icon;
        }

        // The 6-unit bottom margin spaces consecutive buttons, and because each button is
        // appended, the sidebar order follows the order of calls.
        button.Margin = new Thickness(0, 0, 0, 6);
        sidebarNav.Children.Add(button);
        workspaceNav[key] = button;
    }

    // ═══════════════════════════════════════════════════════════════════════════
    //  BADGE DE CAPTURA
    // ═══════════════════════════════════════════════════════════════════════════

    private sealed class CaptureBadge
    {
        public Window? Window;
        public Table? Table;
        public System.Windows.Controls.Button ObsButton = null!;
        public bool Dragging;
        public bool Compact;
        public bool CaptureExcluded;
        public uint? AppliedAffinity;
        public double? ExclusionOpacity;
        public bool? Highlighted;
        public string HighlightProvider = "";
        public double? OffsetX;
        public double? OffsetY;
    }

    private sealed class HeroObservation
    {
        public bool Confirmed;
        public int Misses;
        public DateTime LastHit;
        public string Title = "";
    }

    private sealed class LiveTitleFixture : System.Windows.Forms.Form
    {
        /// <summary>
        /// Returning true makes Windows Forms show this form without activating it, so showing it
        /// does not take focus from the active window.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get
            {
                return true;
            }
        }
    }

    private sealed class TranslatedText
    {
        public string Original = "";
        public string Shown = "";
    }

    // ═══════════════════════════════════════════════════════════════════════════
    //  PLANTILLAS PROPIAS Y LISTA EDITABLE DE ESTILOS EXTERNOS
    // ═══════════════════════════════════════════════════════════════════════════

    private sealed record OverlayDesign(
        string Id,
        string Name,
        string Description
    );

    private sealed class BalanceSessionEntry
    {
        public PlaySession Session = null!;

        /// <summary>
        /// Gives the start as day/month/year hour:minute, then "Finalizada" when Ended has a value
        /// and "En curso" while it is null.
        /// </summary>
        public override string ToString()
        {
            return $"{Session.Started:dd/MM/yyyy HH:mm} · {(Session.Ended.HasValue ? "Finalizada" : "En curso")}";
        }
    }

    private sealed class HistoryEntry
    {
        public PlaySession Session = null!;

        public override string ToString()
        {
            // Whole hours, so 90000 played seconds (25 hours) shows as 25:00:00.
            return $"{Session.Started:dd/MM/yyyy HH:mm}"
                   + $" · {UsageDuration(Session.PlayedSeconds)}"
                   + $" · {Session.Tournaments.Count} torneos";
        }
    }

    // ═══════════════════════════════════════════════════════════════════════════
    //  GLIFOS DE TODAS LAS VARIANTES DE SHARK
    // ═══════════════════════════════════════════════════════════════════════════

    internal record SharkWord(
        string Text,
        double X,
        double Y,
        double Width,
        double Height
    );

    // ═══════════════════════════════════════════════════════════════════════════
    //  CHOOSER PROPIO DEL MOSAICO
    // ═══════════════════════════════════════════════════════════════════════════

    private sealed record MosaicTableChoice(
        long Handle,
        string Identity,
        string Title,
        string Room
    )
    {
        /// <summary>
        /// Room comes first, so Room "A" with Title "B" reads "A · B".
        /// </summary>
        public override string ToString()
        {
            return Room + " · " + Title;
        }
    }

    private sealed class MosaicWatch
    {
        public StreamMosaicProfile Profile = null!;
        public int Slot;
        public string Provider = "";
        public long Handle;
        public uint Pid;
        public bool Hidden;
    }
}
