using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

public sealed class OrbitaReminder
{
    public string Note { get; set; } = "";
    public DateTimeOffset Due { get; set; }
    public bool Fired { get; set; }
}

public static class ReminderRules
{
    // Number words of the three interface languages, written without accents because the text is
    // compared after its accents are removed. "a", "an", "un" and "um" count as one only in front
    // of a unit ("a minute", "un minuto").
    static readonly Dictionary<string, int> Numbers = new()
    {
        ["un"] = 1, ["uno"] = 1, ["una"] = 1, ["dos"] = 2, ["tres"] = 3, ["cuatro"] = 4, ["cinco"] = 5, ["seis"] = 6, ["siete"] = 7, ["ocho"] = 8, ["nueve"] = 9,
        ["diez"] = 10, ["once"] = 11, ["doce"] = 12, ["trece"] = 13, ["catorce"] = 14, ["quince"] = 15, ["dieciseis"] = 16, ["diecisiete"] = 17, ["dieciocho"] = 18, ["diecinueve"] = 19,
        ["veinte"] = 20, ["veintiun"] = 21, ["veintiuno"] = 21, ["veintiuna"] = 21, ["veintidos"] = 22, ["veintitres"] = 23, ["veinticuatro"] = 24, ["veinticinco"] = 25,
        ["veintiseis"] = 26, ["veintisiete"] = 27, ["veintiocho"] = 28, ["veintinueve"] = 29, ["treinta"] = 30, ["cuarenta"] = 40, ["cincuenta"] = 50, ["sesenta"] = 60,
        ["setenta"] = 70, ["ochenta"] = 80, ["noventa"] = 90, ["cien"] = 100, ["ciento"] = 100,
        ["a"] = 1, ["an"] = 1, ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5, ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["ten"] = 10,
        ["eleven"] = 11, ["twelve"] = 12, ["thirteen"] = 13, ["fourteen"] = 14, ["fifteen"] = 15, ["sixteen"] = 16, ["seventeen"] = 17, ["eighteen"] = 18, ["nineteen"] = 19,
        ["twenty"] = 20, ["thirty"] = 30, ["forty"] = 40, ["fifty"] = 50, ["sixty"] = 60, ["seventy"] = 70, ["eighty"] = 80, ["ninety"] = 90, ["hundred"] = 100,
        ["um"] = 1, ["uma"] = 1, ["dois"] = 2, ["duas"] = 2, ["quatro"] = 4, ["sete"] = 7, ["oito"] = 8, ["nove"] = 9, ["dez"] = 10, ["onze"] = 11, ["doze"] = 12, ["treze"] = 13,
        ["catorze"] = 14, ["quatorze"] = 14, ["quinze"] = 15, ["dezesseis"] = 16, ["dezasseis"] = 16, ["dezessete"] = 17, ["dezassete"] = 17, ["dezoito"] = 18, ["dezenove"] = 19,
        ["dezanove"] = 19, ["vinte"] = 20, ["trinta"] = 30, ["quarenta"] = 40, ["cinquenta"] = 50, ["sessenta"] = 60, ["oitenta"] = 80, ["cem"] = 100, ["cento"] = 100,
    };
    static readonly string Word = "(?:\\d+|" + string.Join("|", Numbers.Keys.OrderByDescending(k => k.Length)) + ")";
    // One amount with its unit, e.g. "cincuenta minutos", "treinta y cinco min", "twenty-five
    // minutes", "uma hora e meia", or a bare half hour ("media hora", "half an hour").
    static readonly Regex Amount = new(@"\G[\s,]*(?:(?:y|e|and)\s+)?(?:(?<half>media|meia|half an?)\s+(?:hora|hour)|(?<number>" + Word + @"(?:(?:\s+(?:y|e|and)\s+|[\s-]+)" + Word + @")*)\s+(?<unit>minutos?|mins?|minutes?|horas?|hours?|hs|hrs?)\b(?<plus>\s+(?:y|e|and)\s+(?:media|meia|a half))?)", RegexOptions.CultureInvariant);
    static readonly Regex Command = new(@"^\s*(?:avisame|avisarme|recordame|recuerdame|recordarme|acordame|remind me|notify me|alert me|me avisa|me avise|me lembra|me lembre|lembre-me|avise-me)?\s*", RegexOptions.CultureInvariant);

    /// <summary>
    /// Reads the time and the reason from a dictated phrase, e.g. "Avisame en cincuenta minutos
    /// para registrarme en GG" gives 50 and "registrarme en GG". Hours and minutes add up ("una
    /// hora y veinte minutos" is 80). Like the typed form, only 1 to 1440 minutes are accepted.
    /// </summary>
    public static bool Parse(string text, out int minutes, out string note)
    {
        minutes = 0; note = "";
        // Accents are dropped one character at a time, so every index in the plain copy is the
        // same position in the dictated text, and the note keeps its accents and capitals.
        string plain = new(text.Select(c => char.IsSurrogate(c) ? c : char.ToLowerInvariant(c.ToString().Normalize(NormalizationForm.FormD)[0])).ToArray());
        Match first = Match.Empty;
        for (int start = 0; start < plain.Length && !first.Success; start++)
            if (start == 0 || !char.IsLetterOrDigit(plain[start - 1])) first = Amount.Match(plain, start);
        if (!first.Success) return false;
        int total = 0, end = first.Index;
        for (Match m = first; m.Success; m = Amount.Match(plain, end))
        {
            int value = m.Groups["half"].Success ? 30 : Value(m.Groups["number"].Value) * (m.Groups["unit"].Value.StartsWith('h') ? 60 : 1) + (m.Groups["plus"].Success ? 30 : 0);
            total += value; end = m.Index + m.Length;
        }
        if (total < 1 || total > 1440) return false;
        minutes = total;
        // The reason usually follows the time ("... para registrarme"); when it comes first
        // ("registrarme en GG en cincuenta minutos") the words before the time are used.
        note = Regex.Replace(text[end..], @"^[\s,.:;-]*(?:(?:para|pra|que|to|for|about)\b)?\s*", "", RegexOptions.IgnoreCase).Trim().TrimEnd('.');
        if (note.Length == 0)
        {
            string before = text[Math.Min(Command.Match(plain).Length, first.Index)..first.Index];
            note = Regex.Replace(before, @"(?:\b(?:en|in|em|dentro de|within))?[\s,]*$", "", RegexOptions.IgnoreCase).Trim();
        }
        return true;
    }

    static int Value(string words)
    {
        int total = 0;
        foreach (string word in Regex.Split(words, @"(?:\s+(?:y|e|and)\s+|[\s-]+)"))
        {
            int value = int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out int digits) ? digits : Numbers[word];
            // "two hundred" multiplies; "ciento veinte" and "twenty five" add.
            total = word == "hundred" && total > 0 ? total * 100 : total + value;
        }
        return total;
    }
}
