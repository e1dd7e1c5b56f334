using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Orbita's translation system. The interface is written in Spanish, and text
/// passes through T(). In Spanish that is the identity. In English or Portuguese
/// it looks the string up in the catalogs embedded in the executable.
///
/// The catalog has two parts and checks them in this order:
///
///   1. Exact: Spanish -> translation, for complete sentences. Keys are the full
///      string as it appears in the source, including \n controls.
///
///   2. Patterns: for text that is only partly fixed, with {0}, {1}, ...
///      placeholders standing for the variable parts.
///
/// Text with no entry is returned unchanged.
/// </summary>
public static class OrbitaLanguage
{
    public static string Code { get; private set; } = "es";

    private static readonly Dictionary<string, Catalog> catalogs = new();
    private static readonly Dictionary<string, (Regex re, string target)[]> patternSets = new();

    static OrbitaLanguage()
    {
        foreach (string lang in new[] { "en", "pt" })
        {
            using var stream = typeof(OrbitaLanguage).Assembly.GetManifestResourceStream(
                lang == "en" ? "Orbita.English.json" : "Orbita.Portuguese.json")!;
            var c = JsonSerializer.Deserialize<Catalog>(stream)!;
            catalogs[lang] = c;
            patternSets[lang] = c.Patterns.Select(p =>
            {
                string re = Regex.Escape(p.Source);
                // Each escaped "{n}" becomes a lazy named group "pn", so the target can reuse the
                // captured text by index; "Total: {0} files" matches "Total: 12 files" with p0 =
                // "12".
                re = Regex.Replace(re, @"\\\{(\d+)\}", m => "(?<p" + m.Groups[1].Value + ">.+?)");
                // Anchored at both ends so a pattern only matches the whole string. The 30 ms
                // timeout makes a runaway match throw rather than hang.
                return (new Regex(@"\A" + re + @"\z", RegexOptions.CultureInvariant,
                                  System.TimeSpan.FromMilliseconds(30)), p.Target);
            }).ToArray();
        }

        // The language is stored in the user's settings file, read directly
        // with System.Text.Json.
        try
        {
            string path = Path.Combine(System.AppContext.BaseDirectory, "orbita-settings.json");
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Only "en" or "pt" switch the language. Anything else leaves Spanish.
            if (doc.RootElement.GetProperty("Preferences").TryGetProperty("Language", out var v) &&
                (v.GetString() == "en" || v.GetString() == "pt"))
                Set(v.GetString()!);
        }
        catch (System.Exception ex) when (ex is IOException or JsonException or System.InvalidOperationException
                                              or System.Collections.Generic.KeyNotFoundException) { /* No settings yet - Spanish. */ }
    }

    public static void Set(string code)
    {
        // Any unknown code falls back to Spanish, so the catalog lookups below only ever see "en"
        // or "pt".
        Code = code is "en" or "pt" ? code : "es";
        // Cached results belong to the previous language and must not survive a switch.
        cache.Clear();
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture =
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = Culture;
    }

    /// <summary>
    /// English is UK English, Portuguese is Brazilian, Spanish is Argentine.
    /// </summary>
    public static CultureInfo Culture =>
        CultureInfo.GetCultureInfo(Code == "en" ? "en-GB" : Code == "pt" ? "pt-BR" : "es-AR");

    /// <summary>
    /// Only reached when Code is not "es", so any value other than "pt" means English.
    /// </summary>
    static Catalog catalog => catalogs[Code == "pt" ? "pt" : "en"];
    static (Regex re, string target)[] patterns => patternSets[Code == "pt" ? "pt" : "en"];

    static readonly Dictionary<string, string> cache = new();

    /// <summary>
    /// Translate a Spanish string. Returns the input unchanged when there is no
    /// translation for it, so anything not yet catalogued stays readable rather
    /// than blank.
    /// </summary>
    public static string T(string source)
    {
        if (source == null) return "";
        // Strings over 4096 characters skip translation entirely and are never cached.
        if (source.Length > 4096) return source;

        // Spanish at runtime is identity.
        if (Code == "es") return source;

        // Exact entries are checked before the cache and never stored in it, so the cache only
        // holds pattern, prefix and untranslated results.
        if (catalog.Exact.TryGetValue(source, out string? exact)) return exact;
        if (cache.TryGetValue(source, out string? hit)) return hit;

        string result = source;
        foreach (var (re, target) in patterns)
        {
            var m = re.Match(source);
            if (!m.Success) continue;
            // Each {n} in the target is filled from group pn, so placeholders may appear in a
            // different order than in the source.
            result = Regex.Replace(target, @"\{(\d+)\}", g => m.Groups["p" + g.Groups[1].Value].Value);
            break;
        }

        // A parameterised sentence often starts with a completed-sentence key.
        // Translate only that prefix and keep the parameter exactly as supplied.
        if (result == source)
            foreach (var phrase in catalog.Exact.Where(p => p.Key.EndsWith(": ") || p.Key.EndsWith(".\n")).OrderByDescending(p => p.Key.Length))
                if (source.StartsWith(phrase.Key, System.StringComparison.Ordinal))
                {
                    // Longest keys are tried first, so the most specific completed-sentence prefix
                    // wins and the rest is copied verbatim.
                    result = phrase.Value + source[phrase.Key.Length..];
                    break;
                }

        // Clearing the whole cache once it passes 3000 entries keeps memory bounded. The next
        // lookups rebuild it.
        if (cache.Count > 3000) cache.Clear();
        cache[source] = result;
        return result;
    }

    public sealed class Catalog
    {
        public Dictionary<string, string> Exact { get; set; } = new();
        public Pattern[] Patterns { get; set; } = System.Array.Empty<Pattern>();
    }

    public sealed class Pattern
    {
        public string Source { get; set; } = "";
        public string Target { get; set; } = "";
    }
}
