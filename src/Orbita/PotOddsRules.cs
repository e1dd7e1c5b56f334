/*
 * Reads pot odds from OCR words of a table image. Read finds one pot label in the middle area and
 * one call button near the bottom that has a Fold word to its left. It takes the amount text
 * beside the label and under the button, parses both with Amount, and passes them to
 * PotOddsRules.Calculate. A missing, repeated or unparsable piece, or amounts in different units,
 * gives null.
 */
namespace Orbita;

public record PotOcrWord(string Text, double X, double Y, double Width, double Height);

public static class PotOddsOcr
{
    public static PotOddsResult? Read(PotOcrWord[] words, double width, double height)
    {
        var pots = words.Where(w => System.Text.RegularExpressions.Regex.IsMatch(w.Text, "^(Pot|Bote):?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase) && w.Y > height * .12 && w.Y < height * .65 && w.X > width * .2 && w.X < width * .8).ToArray();
        var calls = words.Where(w => System.Text.RegularExpressions.Regex.IsMatch(w.Text, "^(Call|Cali|Igualar|Pagar)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase) && w.Y > height * .78).ToArray();
        // Zero or several matches for either label leave the reading ambiguous, so nothing is
        // returned.
        if (pots.Length != 1 || calls.Length != 1) return null;
        var call = calls[0];
        if (!words.Any(w => w.Text.Equals("Fold", StringComparison.OrdinalIgnoreCase) && w.Y > height * .78 && w.X < call.X)) return null;
        // Pot amount: words right of the label's right edge, within 22% of the image width of its
        // left edge, and on its row (vertical gap under 60% of label height, at least 5), joined
        // left to right.
        var mainText = string.Join(" ", words.Where(w => w.X > pots[0].X + pots[0].Width && w.X < pots[0].X + width * .22 && Math.Abs(w.Y - pots[0].Y) < Math.Max(5, pots[0].Height * .6)).OrderBy(w => w.X).Select(w => w.Text));
        // Call amount: words starting below 60% of the button's height and within 7% of the image
        // height under it, centred within 7.5% of the width of the button's centre.
        var mainCrossText = string.Join(" ", words.Where(w => w.Y > call.Y + call.Height * .6 && w.Y < call.Y + height * .07 && Math.Abs(w.X + w.Width / 2 - call.X - call.Width / 2) < width * .075).OrderBy(w => w.X).Select(w => w.Text));
        return Amount(mainText, out var mainAmount, out var mainUnit) && Amount(mainCrossText, out var crossAmount, out var crossUnit) ? PotOddsRules.Calculate(mainAmount, crossAmount, mainUnit, crossUnit) : null;
    }
    static bool Amount(string text, out decimal number, out string unit)
    {
        number = 0; unit = "";
        // Unit is BB when suffixed, else the currency symbol, else CHIPS; "€12,5" gives 12.5 in €,
        // and "40 BB" gives 40 in BB.
        var m = System.Text.RegularExpressions.Regex.Match(text.Trim(), @"^(?<currency>[$€£])?\s*(?<amount>\d+(?:[.,]\d{1,2})?)\s*(?<unit>BB)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!m.Success) return false;
        unit = m.Groups["unit"].Success ? "BB" : m.Groups["currency"].Value;
        if (unit.Length == 0) unit = "CHIPS";
        return decimal.TryParse(m.Groups["amount"].Value.Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out number);
    }
}

public sealed record PotOddsResult(decimal DisplayedPot, decimal CallAmount, decimal FinalPot, decimal RequiredEquityPercent, string Unit);

public static class PotOddsRules
{
    public static PotOddsResult? Calculate(decimal displayedTotal, decimal amountToCall, string potUnit, string callUnit)
    {
        // Rejects amounts that are non-positive or above one trillion, blank units, and units that
        // differ by ordinal comparison, so a sum never mixes units.
        if (displayedTotal <= 0 || amountToCall <= 0 || displayedTotal > 1_000_000_000_000m || amountToCall > 1_000_000_000_000m || string.IsNullOrWhiteSpace(potUnit) || !string.Equals(potUnit, callUnit, StringComparison.Ordinal)) return null;
        var finalPot = displayedTotal + amountToCall;
        // Pot 100 and call 50 give final pot 150 and required equity 100 × 50 / 150 = 33.33%.
        return new(displayedTotal, amountToCall, finalPot, 100 * amountToCall / finalPot, potUnit);
    }
}
