using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Orbita;

public static class TournamentHistoryRules
{
    public static HistoryBook Load(string path)
    {
        if (!File.Exists(path)) return new HistoryBook();
        var book = JsonSerializer.Deserialize<HistoryBook>(File.ReadAllText(path)) ?? throw new InvalidDataException("Historial vacío");
        if (book.Version != 1 || book.Tournaments.Select(t => t.Key).Distinct().Count() != book.Tournaments.Count)
            throw new InvalidDataException("Historial de torneos no válido");
        return book;
    }

    public static void Save(string path, HistoryBook book)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written whole and then moved in, so a crash never leaves a cut JSON behind.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(book));
        if (File.Exists(path)) File.Copy(path, path + ".bak", true);
        File.Move(tmp, path, true);
    }

    /// <summary>
    /// Reads every TXT summary of the ZIP. The book is only read: the caller adds Added.
    /// </summary>
    public static HistoryImport Import(string zipPath, HistoryBook book)
    {
        var report = new HistoryImport();
        var known = book.Tournaments.ToDictionary(t => t.Key);
        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
        {
            if (!entry.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) { report.Issues.Add(entry.Name + ": se esperan resúmenes TXT de torneos de GG."); continue; }
            string text;
            using (var reader = new StreamReader(entry.Open(), Encoding.UTF8, true)) text = reader.ReadToEnd().Trim();
            HistoryTournament tournament;
            try { tournament = Parse(text); }
            catch (Exception ex) when (ex is FormatException or OverflowException) { report.Issues.Add(entry.Name + ": " + ex.Message); continue; }
            // Tournament IDs are room-local, so the key keeps the room prefix.
            if (known.TryGetValue(tournament.Key, out var previous))
            {
                report.Duplicates++;
                if (previous.Raw.Replace("\r", "") != text.Replace("\r", "")) report.Issues.Add(tournament.Key + ": contenido diferente; se conservó el torneo anterior.");
                continue;
            }
            known.Add(tournament.Key, tournament);
            report.Added.Add(tournament);
        }
        return report;
    }

    // One GG tournament summary. The buy-in is kept whole (prize pool, fee and bounty) because
    // every entry pays all of it; the fee is the second part.
    private static HistoryTournament Parse(string text)
    {
        var header = Regex.Match(text, @"^Tournament #(\d+), (.+)$", RegexOptions.Multiline);
        var buyIn = Regex.Match(text, @"^Buy-in: (.+)$", RegexOptions.Multiline);
        var started = Regex.Match(text, @"Tournament started (\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2})");
        if (!header.Success || !buyIn.Success || !started.Success) throw new FormatException("no es un resumen de torneo de GG.");
        string title = header.Groups[2].Value.Trim();
        // The last part of the title is the game ("Hold'em No Limit").
        string name = title.Contains(", ") ? title[..title.LastIndexOf(", ")] : title;
        var parts = buyIn.Groups[1].Value.Trim().Split('+');
        string received = Regex.Match(text, @"received a total of (.+)$", RegexOptions.Multiline).Groups[1].Value;
        var tournament = new HistoryTournament
        {
            Key = "GG:" + header.Groups[1].Value,
            Started = DateTime.ParseExact(started.Groups[1].Value, "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture),
            Name = name,
            Players = Number(text, @"^([\d,]+) Players"),
            Position = Number(text, @"finished the tournament in ([\d,]+)"),
            Reentries = Number(text, @"made ([\d,]+) re-?entr"),
            BuyIn = parts.Sum(Amount),
            Fee = parts.Length > 1 ? Amount(parts[1]) : 0,
            Currency = Regex.Match(parts[0], @"^\s*([^\d\s.,]*)").Groups[1].Value,
            Advanced = Regex.IsMatch(text, @"\badvanced\b", RegexOptions.IgnoreCase),
            Raw = text
        };
        // Tickets are prizes too, but are kept apart from the cash they are not.
        foreach (string part in Regex.Split(received, @"\s+and\s+|\s*\+\s*"))
            if (Regex.IsMatch(part, @"\d"))
            {
                if (Regex.IsMatch(part, "ticket", RegexOptions.IgnoreCase)) tournament.Tickets += Amount(part);
                else tournament.Cash += Amount(part);
            }
        tournament.Turbo = tournament.Speed != "Regular";
        return tournament;
    }

    private static int Number(string text, string pattern)
    {
        var match = Regex.Match(text, pattern, RegexOptions.Multiline | RegexOptions.IgnoreCase);
        return match.Success ? int.Parse(match.Groups[1].Value.Replace(",", ""), CultureInfo.InvariantCulture) : 0;
    }

    // "$1,234.50" gives 1234.50: commas are thousands, as GG writes them.
    private static decimal Amount(string text) =>
        decimal.Parse(Regex.Match(text, @"\d[\d,]*(?:\.\d+)?").Value.Replace(",", ""), CultureInfo.InvariantCulture);

    /// <summary>
    /// In the money when the place is within the best 15 % of the field. Example: 15th of 100
    /// counts, 16th does not. A stage where the player advanced is not a finished tournament.
    /// </summary>
    public static bool EstimatedItm(HistoryTournament t) =>
        !t.Advanced && t.Players > 0 && t.Position > 0 && t.Position <= t.Players * 0.15m;

    /// <summary>
    /// Longest runs of consecutive calendar days that ended up, even and down (cash against buy-ins),
    /// and the longest gap in days between two days with play. A day without play breaks a run.
    /// </summary>
    public static (int, int, int, int) Streaks(List<HistoryTournament> items)
    {
        var days = items.GroupBy(t => t.Started.Date).OrderBy(g => g.Key).Select(g => (Day: g.Key, Sign: Math.Sign(g.Sum(t => t.Net)))).ToList();
        var best = new int[3];
        int run = 0, gap = 0;
        for (int i = 0; i < days.Count; i++)
        {
            bool follows = i > 0 && days[i].Day == days[i - 1].Day.AddDays(1);
            if (i > 0) gap = Math.Max(gap, (days[i].Day - days[i - 1].Day).Days);
            run = follows && days[i].Sign == days[i - 1].Sign ? run + 1 : 1;
            int slot = days[i].Sign > 0 ? 0 : days[i].Sign == 0 ? 1 : 2;
            best[slot] = Math.Max(best[slot], run);
        }
        return (best[0], best[1], best[2], gap);
    }
}
