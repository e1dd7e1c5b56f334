using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// Turns a CoinPoker hand history into the text grammar that HandAnalysisEngine and
/// HandProfitEngine read. CoinPoker writes PokerStars-style histories: seats, blinds, streets,
/// showdown and summary already read the same way; the header, the currency signs, antes, auto big
/// blinds, straddles, ALLIN, RETURN and the splash fee differ. Any other text comes back unchanged.
/// </summary>
public static class CoinHandHistory
{
    // "CoinPoker Hand #70000001: NLH (₮0.05/₮0.10[/₮0.01]) 2026/11/02 21:14:05 CET"; the zone is a
    // name or an offset (+08).
    static readonly Regex Header = new(@"^CoinPoker Hand #([^:]+): (.+?) \(([^)\r\n]*)\) (\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2})");
    static readonly Regex Action = new(@"^(.+): (posts ante|posts small blind|posts big blind|posts auto big blind|STRADDLE|bets|calls|raises [\d,.]+ to|ALLIN|RETURN) ([\d,.]+)");

    public static string ForAnalysis(string raw)
    {
        if (!raw.StartsWith("CoinPoker Hand #", StringComparison.Ordinal)) return raw;
        // Amounts come in tether (₮) and other signs that the parsers reject; they keep only $, €
        // and ¥ apart from digits and separators.
        var lines = Regex.Replace(raw, @"[\p{Sc}-[$€¥]]", "").Replace("\r", "").Split('\n');
        var m = Header.Match(lines[0]);
        // The result must never start with "CoinPoker Hand #", or Parse would call itself forever.
        if (!m.Success) throw new InvalidDataException("Encabezado de CoinPoker no reconocido.");
        // NLH is no-limit hold'em; other games keep their name and are discarded as GG's Omaha is.
        // The parsers read only the blinds after "Level<digits>", so every hand gets Level0.
        lines[0] = "Poker Hand #" + m.Groups[1].Value + ": " + (m.Groups[2].Value == "NLH" ? "Hold'em No Limit" : m.Groups[2].Value) + " - Level0(" + m.Groups[3].Value + ") - "
            + m.Groups[4].Value + lines[0].Substring(m.Length);
        // What each player has put in on this street: an ALLIN is a bet, call or raise by what it
        // does to the street's bet, and a straddle is a blind that later raises are measured from.
        var street = new Dictionary<string, decimal>();
        for (int i = 1; i < lines.Length; i++)
        {
            if (Regex.IsMatch(lines[i], @"^\*\*\* (?:FLOP|TURN|RIVER)")) street.Clear();
            var a = Action.Match(lines[i]);
            if (!a.Success) { lines[i] = lines[i].Replace("| Splash Fee ", "| Rake "); continue; }
            string player = a.Groups[1].Value, verb = a.Groups[2].Value, text = a.Groups[3].Value;
            decimal amount = decimal.Parse(text.Replace(",", ""), CultureInfo.InvariantCulture), before = street.GetValueOrDefault(player), bet = street.Values.DefaultIfEmpty().Max();
            if (verb == "posts ante") lines[i] = player + ": posts the ante " + text;
            else if (verb == "RETURN") { lines[i] = "Uncalled bet (" + text + ") returned to " + player; street[player] = before - amount; }
            else if (verb == "ALLIN")
            {
                decimal to = before + amount; street[player] = to;
                lines[i] = player + ": " + (bet == 0 ? "bets " + text : to <= bet ? "calls " + text : "raises " + (to - bet).ToString(CultureInfo.InvariantCulture) + " to " + to.ToString(CultureInfo.InvariantCulture)) + " and is all-in";
            }
            else
            {
                if (verb is "posts auto big blind" or "STRADDLE") lines[i] = player + ": posts big blind " + text;
                street[player] = verb.StartsWith("raises", StringComparison.Ordinal) ? amount : before + amount;
            }
        }
        return string.Join("\n", lines);
    }
}
