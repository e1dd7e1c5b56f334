using System.Text.RegularExpressions;

public static class NoteRules
{
    /// <summary>
    /// A study note is one line of at most 2000 characters, like its input box: control characters
    /// go, runs of spaces become one and the ends are trimmed.
    /// </summary>
    public static string Sanitize(string text)
    {
        string clean = Regex.Replace(new string((text ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()), @"\s+", " ").Trim();
        return clean.Length <= 2000 ? clean : clean[..2000].TrimEnd();
    }
}
