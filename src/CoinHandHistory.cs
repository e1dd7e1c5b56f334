using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// Turns a CoinPoker hand history into the text grammar that HandAnalysisEngine and
/// HandProfitEngine read. CoinPoker writes PokerStars-style histories: seats, blinds, actions,
/// streets and summary already read the same way, and only the header and the currency signs
/// differ. Any other text comes back unchanged.
/// </summary>
public static class CoinHandHistory
{
    // Cash: "CoinPoker Hand #123: Hold'em No Limit (₮0.05/₮0.10) - 2026/10/25 11:50:09 UTC".
    // Tournament: "CoinPoker Hand #123: Tournament #45, Name Hold'em No Limit - Level IV (50/100) - ...".
    static readonly Regex Header = new(@"^CoinPoker Hand #([^:]+):\s*(.*?)\s*(?:- Level (?:[IVXLC]+|\d+) ?)?\(([$€¥]?[\d,.]+)/([$€¥]?[\d,.]+)[^)\r\n]*\)\s*-\s*(\d{4})[/-](\d{2})[/-](\d{2}) (\d{2}:\d{2}:\d{2})");

    public static string ForAnalysis(string raw)
    {
        if (!raw.StartsWith("CoinPoker Hand #", StringComparison.Ordinal)) return raw;
        // Amounts come in tether (₮) and other signs that the parsers reject; they keep only $, €
        // and ¥ apart from digits and separators.
        var text = Regex.Replace(raw, @"[\p{Sc}-[$€¥]]", "");
        var m = Header.Match(text);
        // The result must never start with "CoinPoker Hand #", or Parse would call itself forever.
        if (!m.Success) throw new InvalidDataException("Encabezado de CoinPoker no reconocido.");
        // The parsers read only the blinds after "Level<digits>", so every hand, cash or
        // tournament, gets Level0.
        return "Poker Hand #" + m.Groups[1].Value + ": " + m.Groups[2].Value + " - Level0(" + m.Groups[3].Value + "/" + m.Groups[4].Value + ") - "
            + m.Groups[5].Value + "/" + m.Groups[6].Value + "/" + m.Groups[7].Value + " " + m.Groups[8].Value + text.Substring(m.Length);
    }
}
