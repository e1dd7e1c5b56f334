/*
 * Turns table titles into tournament records, validates typed amounts and totals expenses by
 * currency. Observe updates a session in place, raising its peak table count and adding each
 * tournament whose room-and-id key is new.
 */
using System.Text.RegularExpressions;
using System.Globalization;

public static class SessionRules
{
    public static SessionTournament? Tournament(Table table)
    {
        // At least four digits must follow the word, e.g. "Torneo #12345" gives id "12345";
        // shorter numbers are ignored.
        Match match = Regex.Match(table.Title, @"\b(?:Tournament|Torneo)\s*#?\s*(\d{4,})\b", RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        string id = match.Groups[1].Value;
        return new SessionTournament { Key = table.Room + ":" + id, Room = table.Room, Id = id, Title = table.Title };
    }

    public static bool Amount(string text, out decimal value)
    {
        text = text.Trim();
        // Allows up to nine whole digits and two decimals with a dot or comma, so "12,5" becomes
        // 12.5; the final check rejects zero.
        if (!Regex.IsMatch(text, @"^\d{1,9}(?:[.,]\d{1,2})?$")) { value = 0; return false; }
        return decimal.TryParse(text.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) && value > 0;
    }

    /// <summary>
    /// Produces one "amount currency" part per currency in first-seen order, joined by a middle
    /// dot.
    /// </summary>
    public static string Totals(IEnumerable<SessionExpense> expenses) =>
        string.Join(" · ", expenses.GroupBy(x => x.Currency).Select(x => $"{x.Sum(e => e.Amount):0.00} {x.Key}"));

    public static void Observe(PlaySession s, IEnumerable<Table> tables)
    {
        // The tables are copied to an array once, so the count and the loop see the same tables.
        var current = tables.ToArray();
        s.PeakTables = Math.Max(s.PeakTables, current.Length);
        foreach (Table table in current)
        {
            SessionTournament? tournament = Tournament(table);
            if (tournament != null && !s.Tournaments.Any(x => x.Key == tournament.Key)) s.Tournaments.Add(tournament);
        }
    }
}

public static class BalanceRules
{
    public static bool Amount(string text, out decimal value)
    {
        text = text.Trim();
        // Same form as an expense amount, but a balance of zero is valid.
        if (!Regex.IsMatch(text, @"^\d{1,9}(?:[.,]\d{1,2})?$")) { value = 0; return false; }
        return decimal.TryParse(text.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Two decimals in the interface culture followed by the currency code, with a minus sign for
    /// losses: -10 USDT gives "-10,00 USDT" in Spanish.
    /// </summary>
    public static string Money(decimal value, string currency) => value.ToString("N2", OrbitaLanguage.Culture) + " " + currency;
}

public sealed class SessionUsageSegment
{
    public double StartSeconds { get; set; }
    public double DurationSeconds { get; set; }
    public int Tables { get; set; }
    public DateTimeOffset Started { get; set; }
}
