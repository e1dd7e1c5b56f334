using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Gives CoinPoker windows that OBS cannot tell apart (same title, class and executable) a tag
/// at the end of their title, so each one gets its own OBS window descriptor. Tagged handles are
/// journalled in the program folder so that a run that ended without restoring them still puts
/// the client's titles back on the next exit.
/// </summary>
public sealed class CoinCaptureTitles : IDisposable
{
    private static readonly Regex Tag = new(@" · Orbita [0-9A-F]+$");
    private readonly Func<string> folder;
    private readonly HashSet<nint> tagged = new();
    private bool loaded;

    public CoinCaptureTitles(Func<string> folder) { this.folder = folder; }

    private string JournalPath => Path.Combine(folder(), "orbita-titulos-coin.json");

    public static string Title(nint handle)
    {
        var title = new StringBuilder(2048);
        GetWindowText(handle, title, title.Capacity);
        return title.ToString();
    }

    public static bool HasTag(string title) => Tag.IsMatch(title);

    public bool Contains(nint handle) { Load(); return tagged.Contains(handle); }

    /// <summary>
    /// Tags the window (again, if the client rewrote its title) and keeps it tracked until
    /// RestoreAll. The tag carries the handle, so two windows never get the same title.
    /// </summary>
    public void Ensure(nint handle)
    {
        Load();
        var title = Title(handle);
        var wanted = Tag.Replace(title, "") + " · Orbita " + ((long)handle).ToString("X");
        if (title != wanted) SetTitle(handle, wanted);
        if (tagged.Add(handle)) Save();
    }

    /// <summary>
    /// Forgets closed windows and re-tags windows whose client replaced the title, so their
    /// descriptor stays unique.
    /// </summary>
    public void Sync()
    {
        Load();
        var closed = tagged.RemoveWhere(h => !MesaNative.IsWindow(h));
        foreach (var handle in tagged.ToArray()) if (!HasTag(Title(handle))) Ensure(handle);
        if (closed > 0) Save();
    }

    /// <summary>
    /// Strips the tag from the title the client shows now, not from the one seen when tagging
    /// began, so a title the client changed meanwhile is kept.
    /// </summary>
    public void RestoreAll()
    {
        Load();
        foreach (var handle in tagged.Where(MesaNative.IsWindow))
        {
            var title = Title(handle);
            if (HasTag(title)) SetTitle(handle, Tag.Replace(title, ""));
        }
        tagged.Clear(); Save();
    }

    public void Dispose() => RestoreAll();

    /// <summary>
    /// Adopts the handles a previous run left tagged. An unreadable journal is ignored: the tags
    /// it named are still found by their title when the table is shown again.
    /// </summary>
    private void Load()
    {
        if (loaded) return;
        loaded = true;
        try
        {
            if (!File.Exists(JournalPath)) return;
            foreach (var handle in JsonSerializer.Deserialize<long[]>(File.ReadAllText(JournalPath)) ?? [])
                if (MesaNative.IsWindow(new nint(handle)) && HasTag(Title(new nint(handle)))) tagged.Add(new nint(handle));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
    }

    private void Save()
    {
        try
        {
            if (tagged.Count == 0) { File.Delete(JournalPath); return; }
            var temp = JournalPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(tagged.Select(h => (long)h).ToArray()));
            File.Move(temp, JournalPath, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// WM_SETTEXT (12) through SendMessageTimeout with SMTO_ABORTIFHUNG | SMTO_ERRORONEXIT (34),
    /// so a hung client cannot block the window for more than 400 ms.
    /// </summary>
    private static void SetTitle(nint handle, string title) => SendMessageTimeout(handle, 12, 0, title, 34, 400, out _);

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", CharSet = CharSet.Unicode)] private static extern nint SendMessageTimeout(nint h, uint message, nint param, string value, uint flags, uint timeout, out nint result);
    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint h, StringBuilder title, int max);
}
