/*
 * Turns OCR word boxes (JSON with Text, X, Y, Height and an optional Width) or typed text into
 * tournament schedule rows. OCR input goes either through ReadRoom, which cuts fixed per-room
 * column bands, or through OcrText, which tries ReadColumns and falls back to LegacyOcrText. The
 * column readers emit tab-separated lines of time, name, buy-in and warning, with currency and
 * room as optional fifth and sixth cells. Parse turns tab-separated text into Tournament objects
 * through ParseColumns, and splits free text at clock markers. Money reads amounts for every path,
 * and the class keeps no state beyond its compiled regexes.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OrbitaSchedule;

public static class ScheduleImport
{
    /// <summary>
    /// The first alternative matches h:mm not preceded by a digit or currency sign and not followed
    /// by a digit, so "$10:00" is skipped. The second matches "H.MM" only at a line start and only
    /// when a word follows, so "9.30 Turbo" matches but a lone "9.30" does not. The inline
    /// multiline flag applies only to that second alternative.
    /// </summary>
    private static readonly Regex TimeMarker = new(@"(?<![\d$€£])(?<h>\d{1,2})\s*:\s*(?<m>\d{2})(?!\d)|(?m)^\s*(?<h>[01]?\d|2[0-3])\.(?<m>[0-5]\d)(?=\s+\S)", RegexOptions.Compiled);
    /// <summary>
    /// Accepts an optional currency prefix followed by digits with dot or comma groups of one to
    /// three digits. For example, "$1,050" and "10.5" match, but "12a" does not.
    /// </summary>
    private static readonly Regex PriceToken = new(@"^(?:T?\$|[€£¥￥₮])?\s*\d+(?:[.,]\d{1,3})*$", RegexOptions.Compiled);
    private record Token(string Text, double X, double Y, double Width, double Height)
    {
        public double Center => Y + Height / 2;
        public double MidX => X + Width / 2;
    }

    /// <summary>
    /// Input that is not an array yields an empty list, and a missing Width defaults to 12. A
    /// missing Text, X, Y or Height makes GetProperty throw.
    /// </summary>
    private static List<Token> Tokens(JsonElement json) =>
        json.ValueKind == JsonValueKind.Array
            ? json.EnumerateArray().Select(w => new Token(w.GetProperty("Text").GetString() ?? "",
                w.GetProperty("X").GetDouble(), w.GetProperty("Y").GetDouble(),
                w.TryGetProperty("Width", out var x) ? x.GetDouble() : 12,
                w.GetProperty("Height").GetDouble())).ToList()
            : new List<Token>();

    /// <summary>
    /// Money trims only $, € and £ itself, so this strips one leading prefix of any listed kind
    /// (including T$, ¥, ₮) before delegating.
    /// </summary>
    private static bool ColumnMoney(string value, out decimal amount)
    {
        value = Regex.Replace(value, @"^(?:T?\$|[€£¥￥₮])\s*", "");
        return Money(value, out amount);
    }

    private static bool HasLetters(string text) => text.Any(char.IsLetter);
    private static string CleanName(string text)
    {
        // Removes English and Spanish late-registration phrases together with a trailing
        // parenthesis or clock, then any other clock. For example, "Main Event Late Reg 22:15"
        // becomes "Main Event".
        text = Regex.Replace(text, @"\b(?:reg(?:istro)?\.?\s*tard[ií]o|late\s*reg(?:istration)?\.?|reg(?:istration)?\.?\s*ends?)\s*(?:\([^)]*\)|\d{1,2}:\d{2}(?::\d{2})?)?", "", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"\(?\b\d{1,2}:\d{2}(?::\d{2})?\b\)?", "");
        return Regex.Replace(text, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Counts distinct visual rows by keeping a center only when no kept center lies within 6
    /// units. The result depends on input order: centers 10, 14 and 30 give 2, because 14 merges
    /// into 10.
    /// </summary>
    private static int RowCount(List<Token> group)
    {
        var centers = new List<double>();
        foreach (var w in group)
            if (!centers.Any(y => Math.Abs(y - w.Center) < 6)) centers.Add(w.Center);
        return centers.Count;
    }

    private static string JoinName(List<Token> words) => CleanName(string.Join(" ", words.OrderBy(w => w.X).Select(w => w.Text)));

    /// <summary>
    /// Lowercases the text and keeps distinct runs of three or more letters, including accented
    /// vowels and ñ. For example, "Big Game 2" gives ["big", "game"]. ReadRoom uses these words to
    /// measure agreement between OCR passes.
    /// </summary>
    internal static string[] NameWords(string text) =>
        Regex.Matches(text.ToLowerInvariant(), "[a-záéíóúñ]{3,}").Select(m => m.Value).Distinct().ToArray();

    // Reconstructs horizontal columns from OCR boxes so names never run together.
    public static string? ReadColumns(JsonElement input, ImportColumns? mapping = null, double sourceWidth = 0)
    {
        // An object input must carry "words", and an array input is treated as the words
        // themselves.
        var original = Tokens(input.ValueKind == JsonValueKind.Object ? input.GetProperty("words") : input);
        var enhanced = input.ValueKind == JsonValueKind.Object && input.TryGetProperty("enhancedWords", out var e) ? Tokens(e) : new List<Token>();
        var rows = input.ValueKind == JsonValueKind.Object && input.TryGetProperty("rowWords", out var r) ? Tokens(r) : new List<Token>();
        // Null here makes OcrText fall back to the legacy line grouping.
        if (original.Count == 0) return null;
        // The rightmost box edge serves as the image width whenever no width is given.
        var extent = original.Max(w => w.X + w.Width);
        // Only price-shaped tokens right of 35% of the extent are column candidates. Sorting by
        // MidX lets the greedy grouping below sweep left to right.
        var words = original.Concat(enhanced).Where(w => PriceToken.IsMatch(w.Text) && w.MidX > extent * .35).OrderBy(w => w.MidX).ToList();
        var groups = new List<List<Token>>();
        // Each word joins the first group whose running average MidX is within 22, otherwise it
        // starts a new group.
        foreach (var word in words) { var g = groups.FirstOrDefault(group => Math.Abs(group.Average(w => w.MidX) - word.MidX) < 22); if (g is null) groups.Add(new() { word }); else g.Add(word); }
        var max = groups.Select(RowCount).DefaultIfEmpty(0).Max();
        // Without a mapping, a layout whose fullest candidate column spans fewer than two rows has
        // no usable price column.
        if (max < 2 && mapping is null) return null;
        // Keeps columns with at least max(2, 0.75 × max) rows. For example, max 8 requires 6 rows.
        var buyGroups = groups.Where(g => RowCount(g) >= Math.Max(2, max * .75)).ToList();
        // A column counts as a justified buy-in column when at least half its rows contain a token
        // with a currency prefix.
        var justifiedBuys = buyGroups.Where(g => RowCount(g.Where(w => Regex.IsMatch(w.Text, @"^(?:T?\$|[€£¥￥₮])")).ToList()) >= RowCount(g) * .5).ToList();
        // The leftmost qualifying column wins. With none, a one-unit placeholder at 75% of the
        // extent positions the buy-in span.
        var buy = (justifiedBuys.Count > 0 ? justifiedBuys : buyGroups).OrderBy(g => g.Average(w => w.MidX)).FirstOrDefault() ?? new List<Token> { new("", extent * .75, 0, 1, 1) };
        var priceX = buy.Average(w => w.MidX);
        // The buy-in span is the column's box range widened by 8 on each side.
        var left = buy.Min(w => w.X) - 8; var right = buy.Max(w => w.X + w.Width) + 8;
        // The width source is chosen in this order: the sourceWidth argument, then the JSON
        // "width", then the extent. It only scales the mapping fractions.
        var width = sourceWidth > 0 ? sourceWidth : input.ValueKind == JsonValueKind.Object && input.TryGetProperty("width", out var measured) ? measured.GetDouble() : extent;
        var nameLeft = FindNameLeft(original.Concat(enhanced).ToList(), left, extent);
        // Name tokens must end 12 units before the price column center.
        var nameRight = priceX - 12;
        if (mapping is not null)
        {
            // A mapping replaces every inferred boundary with its fractions scaled by width.
            nameLeft = mapping.NameLeft * width;
            nameRight = mapping.NameRight * width;
            left = mapping.BuyLeft * width;
            right = mapping.BuyRight * width;
            priceX = (left + right) / 2;
        }
        var timeWords = original.Where(w => w.X < left && Regex.IsMatch(w.Text, @"^(?:[01]?\d|2[0-3]):[0-5]\d$")).OrderBy(w => w.Center).ToList();
        // Clocks are trusted as start times only when at least two exist, every hour is 6 or
        // later, and they never decrease top to bottom. For example, 18:00, 19:30, 21:00
        // qualifies, but 23:00 followed by 01:00 does not.
        var numericAnchor = timeWords.Count >= 2 && timeWords.All(w => int.Parse(w.Text.Split(':')[0]) >= 6) && timeWords.Zip(timeWords.Skip(1), (a, b) => TimeSpan.Parse(a.Text) <= TimeSpan.Parse(b.Text)).All(v => v);
        // Finds purely numeric columns left of the buy-in that span max(3, 0.75 × max) rows. At
        // least 70% of their words must sit more than 24 units right of the nearest box ending
        // before them on the same line. A word with nothing to its left gets gap 0 and does not
        // count. Name tokens near these columns are excluded.
        var auxiliary = groups.Where(g => g.Average(w => w.MidX) < left && RowCount(g) >= Math.Max(3, max * .75)
                && g.All(w => Regex.IsMatch(w.Text, @"^\d+(?:[.,]\d+)?$"))
                && g.Count(w => w.X - original.Where(t => Math.Abs(t.Center - w.Center) < 6 && t.X + t.Width < w.X).Select(t => t.X + t.Width).DefaultIfEmpty(w.X).Max() > 24) >= g.Count * .7)
            .Select(g => g.Average(w => w.MidX)).ToList();
        var origRows = original.OrderBy(w => w.Center).ToList();
        var rowGroups = new List<List<Token>>();
        // Walks boxes top to bottom and opens a new row when a box center is more than max(5, 0.55
        // × height) from the current row's average center.
        foreach (var w in origRows)
        { var g = rowGroups.LastOrDefault(); if (g is null || Math.Abs(g.Average(t => t.Center)-w.Center) > Math.Max(5,w.Height*.55))rowGroups.Add(new(){w}); else g.Add(w); }
        var result = new List<string>();
        foreach (var row in rowGroups)
        {
            // ly is the row's mean center, and lh is its median box height (the upper middle for
            // even counts).
            var ly=row.Average(w=>w.Center);var lh=row.Select(w=>w.Height).OrderBy(h=>h).ElementAt(row.Count/2);
            // Boxes from the enhanced and rowWords passes join this row when their center falls in
            // the same vertical band.
            var ll=enhanced.Where(w=>Math.Abs(w.Center-ly)<=Math.Max(5,lh*.55)).ToList();var body=rows.Where(w=>Math.Abs(w.Center-ly)<=Math.Max(5,lh*.55)).ToList();
            var baseWords=row.Concat(ll).Concat(body);
            // Price tokens inside the buy-in span are grouped by parsed value, with unparsable
            // ones under -1. The most frequent value wins, and ties keep the first group.
            var priceGroup=baseWords.Where(w=>w.MidX>=left&&w.MidX<=right&&PriceToken.IsMatch(w.Text)).ToList()
                .GroupBy(w=>ColumnMoney(w.Text,out var parsed)?parsed:-1).OrderByDescending(g=>g.Count()).FirstOrDefault();
            // Within the winning value, the token closest to the column center is taken.
            var paid=priceGroup?.OrderBy(word=>Math.Abs(word.MidX-priceX)).FirstOrDefault();
            // Name tokens start at or after nameLeft, end by nameRight, and keep 22 units away
            // from auxiliary numeric columns.
            var listW=row.Where(t=>t.MidX>=nameLeft&&t.X+t.Width<=nameRight&&!auxiliary.Any(x=>Math.Abs(t.MidX-x)<22)).ToList();
            var listEnhanced=ll.Where(t=>t.MidX>=nameLeft&&t.X+t.Width<=nameRight&&!auxiliary.Any(x=>Math.Abs(t.MidX-x)<22)).ToList();
            var listBody=body.Where(t=>t.MidX>=nameLeft&&t.X+t.Width<=nameRight&&!auxiliary.Any(x=>Math.Abs(t.MidX-x)<22)).ToList();
            var l=JoinName(listW);
            var l2=JoinName(listEnhanced);
            var l3=JoinName(listBody);
            // An alternative reading replaces the name only when it has more than three extra
            // letters. For example, "Mn Evnt" (5) gives way to "Main Event" (9). Only the enhanced
            // pass sets recovered.
            var recovered=false;if(Score(l2)>Score(l)+3){l=l2;recovered=true;}if(Score(l3)>Score(l)+3)l=l3;
            // Rows with fewer than three letters and bare column headers are skipped.
            if(Score(l)<3||Regex.IsMatch(l,@"^(?:name|tournament name|nombre del torneo|nombre|torneo|tournament|evento|event|buy.?in|entrada|registro tard[ií]o|late registration)\s*$",RegexOptions.IgnoreCase))continue;
            // Section headings count only when the row has no price.
            if(paid is null && Regex.IsMatch(l,@"^(?:flip\s*&?\s*go|sit\s*&?\s*go|cash games?|torneos|tournaments?)\b",RegexOptions.IgnoreCase))continue;
            var clock="";var timeWord=timeWords.FirstOrDefault(w=>Math.Abs(w.Center-ly)<Math.Max(6,lh*.6));
            // The clock is kept only under numericAnchor without a mapping. Clock tokens are
            // always removed from the name lists, and the names are rebuilt, but the rowWords
            // reading is not reconsidered.
            if(timeWord is not null){clock=numericAnchor&&mapping is null?timeWord.Text:"";listW.RemoveAll(w=>Regex.IsMatch(w.Text,@"^\d{1,2}:\d{2}(?::\d{2})?$"));
                listEnhanced.RemoveAll(w=>Math.Abs(w.X-timeWord.X)<12&&w.Text.Contains(':'));l=JoinName(listW);l2=JoinName(listEnhanced);if(Score(l2)>Score(l)+3)l=l2;}
            if(mapping is not null)
            {
                clock="";
                // With a mapping, any earlier clock is discarded, and a time comes only from the
                // mapped time band when TimeLeft is non-negative.
                if(mapping.TimeLeft>=0)clock=row.Where(w=>w.MidX>=mapping.TimeLeft*width&&w.MidX<=mapping.TimeRight*width).FirstOrDefault(w=>Regex.IsMatch(w.Text,@"^(?:[01]?\d|2[0-3]):[0-5]\d$"))?.Text??"";
            }
            // Cleanup runs in order: embedded clocks, then a leading clock or duration such as "30
            // min", then late-registration phrases.
            l=Regex.Replace(l,@"(?<!\d)\d{1,2}:\d{2}(?::\d{2})?(?!\d)","").Trim();
            l=Regex.Replace(l,@"^\s*(?:\d{1,2}:\d{2}(?::\d{2})?|\d+\s*(?:min|m|h|s))\s+","",RegexOptions.IgnoreCase).Trim();
            l=Regex.Replace(l,@"\b(?:reg(?:istro)?\.?\s*tard[ií]o|late\s*reg(?:istration)?\.?|reg(?:istration)?\.?\s*ends?)\s*(?:\([^)]*\)|\d{1,2}:\d{2}(?::\d{2})?)?","",RegexOptions.IgnoreCase).Trim();
            if(Score(l) < 3) continue;
            if(paid is null && Regex.IsMatch(l,@"^(?:flip\s*&?\s*go|sit\s*&?\s*go|cash games?|torneos|tournaments?)\b",RegexOptions.IgnoreCase)) continue;
            decimal amount=0;bool ok=paid is not null && ColumnMoney(paid.Text,out amount);
            // Without a mapping, a row lying wholly left of the buy-in span and lacking a price is
            // noise.
            if(mapping is null && !ok && paid is null && row.All(w=>w.X<left))continue;
            // Warnings accumulate joined by " · ". The amount uses "0.##" in invariant culture, so
            // 5.50 prints as "5.5".
            var cell=clock.Length==0?"Sin hora en la imagen":"";
            if(recovered) cell+=(cell.Length>0?" · ":"")+"Nombre recuperado con contraste: revisar";
            if(!ok) cell+=(cell.Length>0?" · ":"")+"Revisar buy-in: no se pudo leer";
            result.Add($"{clock}\t{l.Replace('\t',' ')}\t{(ok?amount.ToString("0.##",CultureInfo.InvariantCulture):"")}\t{cell}");
        }
        // Names are scored by letter count alone.
        int Score(string text)=>text.Count(char.IsLetter);
        return result.Count > 0 ? string.Join(Environment.NewLine, result) : null;
    }
    private static double FindNameLeft(List<Token> words, double buyLeft, double extent)
    {
        // prev tracks the right edge of the span covered so far.
        double prev = 0;
        // Scans boxes left of 72% of the buy-in left edge in X order. The first gap of 14 or more
        // after the span passes 4% of the extent returns the gap's midpoint. For example, with
        // extent 1000, prev 60 and the next box at 80, it returns 70. No gap yields 0.
        foreach (var w in words.Where(w => w.X < buyLeft * 0.72).OrderBy(w => w.X))
        {
            double gap = w.X - prev;
            if (prev > extent * 0.04 && gap >= 14) return (prev + w.X) / 2;
            prev = Math.Max(prev, w.X + w.Width);
        }
        return 0;
    }
    private static List<Tournament> ParseColumns(string text)
    {
        var result = new List<Tournament>();
        foreach (var row in text.Replace("\r", "").Split('\n'))
        {
            // Cells are time, name, buy-in, warning, currency and room, and only the first three
            // are required.
            var c = row.Split('\t');
            if (c.Length < 3 || !HasLetters(c[1])) continue;
            // The time must be empty or a TimeSpan between 0 and 24 hours. Otherwise the row is
            // dropped.
            var time=c[0].Trim();if(time.Length>0&&(!TimeSpan.TryParse(time,out var t)||t.TotalHours>=24||t.TotalHours<0))continue;
            bool ok = ColumnMoney(c[2], out decimal amount);
            // Defaults apply: currency falls back to USD and room to empty. When no warning cell
            // exists and the buy-in failed to parse, the warning becomes "Revisar buy-in".
            result.Add(new Tournament { Time = time, Name = c[1].Trim(), BuyIn = ok ? amount : 0, Currency=c.Length>4?c[4]:"USD", Room=c.Length>5?c[5]:"", ImportWarning=c.Length>3?c[3]:(!ok?"Revisar buy-in":"") });
        }
        return result;
    }
    /// <summary>
    /// The first entry means automatic detection. DetectRoom returns a detected name only if it is
    /// listed here.
    /// </summary>
    public static readonly string[] RoomFormats = { "Automático", "ACR", "CoinPoker", "PokerStars", "Champions", "GG / Otro formato" };
    public static string DetectRoom(JsonElement json) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty("detectedRoom", out var room) && RoomFormats.Contains(room.GetString()) ? room.GetString()! : "Automático";

    /// <summary>
    /// Bands are fractions of image width. In one mapping the buy-in band lies left of the name
    /// band. Unlisted rooms return null, which sends ReadRoom to OcrText.
    /// </summary>
    public static ImportColumns? RoomColumns(string room) => room switch
    {
        "ACR" => new ImportColumns { NameLeft = .219, NameRight = .570, BuyLeft = .590, BuyRight = .640 },
        "CoinPoker" => new ImportColumns { NameLeft = .163, NameRight = .520, BuyLeft = .560, BuyRight = .640 },
        "PokerStars" => new ImportColumns { NameLeft = .455, NameRight = .750, BuyLeft = .365, BuyRight = .430 },
        "Champions" => new ImportColumns { NameLeft = .215, NameRight = .510, BuyLeft = .705, BuyRight = .795 },
        _ => null
    };

    public static string WithRoomMetadata(string text, string room)
    {
        // The currency choice repeats ReadRoom's mapping. Appending these cells fills
        // ParseColumns' fifth and sixth cells, and empty lines are dropped.
        var currency = room == "Champions" ? "EUR" : room == "CoinPoker" ? "USDT" : "USD";
        return string.Join(Environment.NewLine, text.Replace("\r", "").Split('\n').Where(l => l.Length > 0).Select(l => l + "\t" + currency + "\t" + room));
    }

    public static string ReadRoom(JsonElement json, string room = "Automático")
    {
        if (room == "Automático") room = DetectRoom(json);
        // Rooms without a column mapping use the generic reconstruction instead.
        var mapping = RoomColumns(room); if (mapping is null) return OcrText(json);
        var width = json.TryGetProperty("width", out var w) ? w.GetDouble() : Tokens(json.GetProperty("words")).Max(x => x.X + x.Width);
        var passes = new List<List<Token>>();
        // Passes keep this fixed order. Indexes 0 and 1 get extra weight in price voting, and
        // index 0 gets a bonus in name choice.
        foreach (var name in new[] { "words", "rowWords", "columnWords", "enhancedWords" }) if (json.TryGetProperty(name, out var p)) passes.Add(Tokens(p));
        var source = passes[0];
        // Lines come only from boxes inside the name band, so rows without name text never produce
        // output.
        var body = source.Where(t => t.MidX >= mapping.NameLeft * width && t.MidX <= mapping.NameRight * width).OrderBy(t => t.Center).ToList();
        var lines = new List<List<Token>>();
        foreach (var word in body)
        {
            var line = lines.LastOrDefault();
            // A new line opens when a box center is more than max(5, 0.6 × height) from the
            // current line's average.
            if (line is null || Math.Abs(line.Average(t => t.Center) - word.Center) > Math.Max(5, word.Height * .6)) lines.Add(new() { word });
            else line.Add(word);
        }
        var result = new List<string>();
        foreach (var line in lines)
        {
            var y = line.Average(t => t.Center);
            // The band tolerance is max(6, 0.8 × the tallest box in the line).
            var tolerance = Math.Max(6, line.Max(t => t.Height) * .8);
            // Band picks a pass's boxes in this line's vertical band whose MidX lies between two
            // width fractions, ordered left to right.
            List<Token> Band(List<Token> pass, double from, double to) => pass.Where(t => Math.Abs(t.Center - y) <= tolerance && t.MidX >= from * width && t.MidX <= to * width)
                .OrderBy(t => t.X).ToList();
            // Each pass offers one name candidate, kept only with at least three letters.
            var names = passes.Select((pass, index) => (Text: CleanName(string.Join(" ", Band(pass, mapping.NameLeft, mapping.NameRight).Select(t => t.Text))), Index: index))
                .Where(n => n.Text.Count(char.IsLetter) >= 3).ToList();
            // Each distinct word earns 5 for every candidate (itself included) containing it, plus
            // 0.2 per letter. For example, with "Sunday Million" read twice and "Sundav Million"
            // once, the correct reading scores 27.6 against 22.6.
            double QualityText(string text) => NameWords(text).Sum(word => names.Count(other => NameWords(other.Text).Contains(word)) * 5) + text.Count(char.IsLetter) * .2;
            double Quality((string Text, int Index) n) => QualityText(n.Text) + (n.Index == 0 ? 2 : 0);
            if (names.Count == 0) continue;
            var name = names.OrderByDescending(Quality).First().Text;
            var priceCandidates = new List<(decimal Value,int Score,bool Money)>();
            for (int passIndex = 0; passIndex < passes.Count; passIndex++)
                foreach(var token in Band(passes[passIndex], mapping.BuyLeft, mapping.BuyRight))
                {
                    var text = token.Text.Trim();
                    // A read counts as money only with a currency prefix, except in the USDT room,
                    // where every read counts.
                    bool money = Regex.IsMatch(text, @"^[$€£₮]") || room == "CoinPoker";
                    // Letter O misread for zero is corrected before parsing.
                    text = Regex.Replace(text, @"^[$€£₮�]+", "").Replace('O','0').Replace('o','0');
                    if (Regex.IsMatch(text, @"^\d+(?:[.,]\d{1,3})*$") && Money(text, out var amount)) priceCandidates.Add((amount, passIndex == 0 || passIndex == 1 ? 3 : 1, money));
                }
            // The price is confirmed only by money reads. Any disagreement between reads, money or
            // not, flags a mismatch.
            decimal price = 0;bool priceOk = priceCandidates.Any(p=>p.Item3), mismatch = priceCandidates.Select(p => p.Item1).Distinct().Count() > 1;
            // Among money reads, the value with the highest summed pass weight wins.
            if (priceOk) price = priceCandidates.Where(p => p.Item3).GroupBy(p=>p.Item1).OrderByDescending(g=>g.Sum(p=>p.Score)).First().Key;
            if (room == "CoinPoker")
            {
                var decimalRead = priceCandidates.Where(p => p.Item3 && p.Item1 % 1m != 0).Select(p => p.Item1).FirstOrDefault();
                // A fractional read paired with a read ten times larger wins. For example, 5.5
                // beats 55.
                if (decimalRead > 0 && priceCandidates.Any(p => p.Item1 == decimalRead * 10)) { price = decimalRead; priceOk = true; }
                var prefixed = Regex.Match(string.Join(" ", names.Select(n => n.Text)), @"^(?:[₮T7?])(?<n>\d+[.,]\d{1,2})\b");
                // An amount prefixed at the start of the joined name candidates is accepted when
                // some column read equals it or ten times it.
                if (prefixed.Success && Money(prefixed.Groups["n"].Value, out var fromName) && priceCandidates.Any(p => p.Item1 == fromName || p.Item1 == fromName * 10)) { price = fromName; priceOk = true; }
                // Leading amounts and bare numbers read into the name band are removed from the
                // name.
                name = Regex.Replace(name, @"^(?:[₮T7?])\d+(?:[.,]\d{1,2})?\s+", "");
                name = Regex.Replace(name, @"^(?:\d+|[^\s]*\d[.,]\d+)\s+", "");
                // Amounts of 50 or more stay unconfirmed unless the name holds a prefixed amount.
                if (price >= 50 && !Regex.IsMatch(name, @"[₮T7?]\d")) priceOk = false;
            }
            var at = "";
            if (room == "ACR")
            {
                // This room's clock is read from the left 20% of the image, and only when that
                // strip also holds a weekday or month abbreviation.
                var marker = string.Join(" ", source.Where(t => Math.Abs(t.Center - y) <= tolerance && t.X < width * .20).OrderBy(t => t.X).Select(t => t.Text));
                if (Regex.IsMatch(marker, @"\b(?:Mon|Tue|Wed|Thu|Fri|Sat|Sun|Oct|Nov|Dec|Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep)\b", RegexOptions.IgnoreCase)) { var m = Regex.Match(marker, @"\b([01]?\d|2[0-3]):([0-5]\d)\b"); if (m.Success) at = m.Value; }
            }
            var note = at.Length == 0 ? "Sin hora absoluta: el registro tardío y los minutos restantes no se usan como horario" : "";
            if (!priceOk) note += " · Revisar buy-in: lectura no confirmada"; else if (mismatch) note += " · Revisar importe: lecturas OCR distintas";
            // For the EUR room, an unconfirmed price may come from an amount leading the name. It
            // is accepted when its text ends with some column read. For example, "€22" in the name
            // matches a read of 2.
            if (room == "Champions" && !priceOk)
            {
                var namePrice = Regex.Match(name, @"^[€�](?<n>\d+(?:[.,]\d{1,2})?)\b");
                if (namePrice.Success && Money(namePrice.Groups["n"].Value, out var fromName) && priceCandidates.Any(p => fromName.ToString("0.##",CultureInfo.InvariantCulture).EndsWith(p.Item1.ToString("0.##",CultureInfo.InvariantCulture), StringComparison.Ordinal))) { price=fromName; priceOk=true; note=note.Replace(" · Revisar buy-in: lectura no confirmada","")+" · Importe recuperado del nombre y contrastado con la columna: revisar"; }
            }
            var currency = room == "Champions" ? "EUR" : room == "CoinPoker" ? "USDT" : "USD";
            // Six cells are always emitted, so ParseColumns picks up currency and room.
            result.Add(at + "\t" + name + "\t" + (priceOk ? price.ToString("0.##", CultureInfo.InvariantCulture) : "") + "\t" + note + "\t" + currency + "\t" + room);
        }
        return string.Join(Environment.NewLine, result);
    }

    public static bool Money(string text, out decimal value)
    {
        value = 0;
        // Strips leading $, € and £ and every space or no-break space. Only digits with dot or
        // comma separators pass.
        var s = Regex.Replace(text.Trim().TrimStart('$', '€', '£'), @"[\s\u00a0]", "");
        if (!Regex.IsMatch(s, @"^\d+(?:[.,]\d+)*$")) return false;
        var dot = s.LastIndexOf('.'); var comma = s.LastIndexOf(',');
        // With both separators present, the last one is decimal. The number must then be one to
        // three digits, thousands groups of three, and one or two decimals. For example,
        // "1,234.50" gives 1234.50, "1.234,5" gives 1234.5, and "12,34.5" is rejected.
        if (dot >= 0 && comma >= 0)
        {
            char decimalSeparator = dot > comma ? '.' : ',';
            char thousandsSeparator = decimalSeparator == '.' ? ',' : '.';
            if (!Regex.IsMatch(s,$@"^\d{{1,3}}(?:{Regex.Escape(thousandsSeparator.ToString())}\d{{3}})+{Regex.Escape(decimalSeparator.ToString())}\d{{1,2}}$"))
                return false;
            s = s.Replace(thousandsSeparator.ToString(), "").Replace(decimalSeparator,'.');
        }
        else if (dot >= 0 || comma >= 0)
        {
            var sep = dot >= 0 ? '.' : ',';
            // With a single separator kind, groups of three mean thousands, so "1.000" is 1000.
            // One or two trailing digits mean decimals, so "5.5" is 5.5. Anything else, like
            // "1.2345", fails.
            if (Regex.IsMatch(s, $@"^\d{{1,3}}(?:{Regex.Escape(sep.ToString())}\d{{3}})+$")) s = s.Replace(sep.ToString(), "");
            else if (Regex.IsMatch(s, $@"^\d+{Regex.Escape(sep.ToString())}\d{{1,2}}$")) s = s.Replace(sep, '.');
            else return false;
        }
        return decimal.TryParse(s, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) && value >= 0;
    }

    public static List<Tournament> Parse(string text)
    {
        // Any tab marks column output from the OCR readers.
        if (text.Contains('\t')) return ParseColumns(text);
        // Literal backslash-n sequences and carriage returns become real newlines before matching.
        text = text.Replace("\\r\\n", "\n").Replace("\\n", "\n").Replace('\r', '\n');
        var markers = TimeMarker.Matches(text);
        var result = new List<Tournament>();
        for (int i = 0; i < markers.Count; i++)
        {
            var m = markers[i];
            int hh = int.Parse(m.Groups["h"].Value), mm = int.Parse(m.Groups["m"].Value);
            // Only the first marker form can exceed these limits. For example, "45:10" is skipped.
            if (hh > 23 || mm > 59) continue;
            int start = m.Index + m.Length;
            // A row's text runs from the end of its marker to the start of the next one.
            int end = i + 1 < markers.Count ? markers[i + 1].Index : text.Length;
            string row = Regex.Replace(text[start..end], @"\s+", " ").Trim(' ', '|', ';', '•');
            // UI button labels are not part of tournament names.
            row = Regex.Replace(row, @"(?:\s+(?:▶|►|▷|×|✕|✖|🗑|⧉|x|\$))+$", "", RegexOptions.IgnoreCase).Trim();
            decimal buyIn = 0;
            // A trailing number, with an optional currency sign, is taken as the buy-in and cut
            // from the name. For example, "Turbo 8-Max $22" gives the name "Turbo 8-Max" and 22.
            // Otherwise the first currency-prefixed amount is used, and the name is left intact.
            var trailing = Regex.Match(row, @"\s+(?:[$€£]\s*)?(?<n>\d+(?:[.,]\d{1,3})*)\s*$");
            if (trailing.Success && Money(trailing.Groups["n"].Value, out buyIn)) row = row[..trailing.Index].Trim();
            else
            {
                var paid = Regex.Match(row, @"[$€£]\s*(\d+(?:[.,]\d{1,3})*)");
                if (paid.Success) _=Money(paid.Groups[1].Value, out buyIn);
            }
            // Names under three characters are dropped, and times are zero-padded, so "9.30"
            // becomes "09:30".
            if (row.Length >= 3) result.Add(new Tournament { Time = $"{int.Parse(m.Groups["h"].Value):00}:{int.Parse(m.Groups["m"].Value):00}", Name = row, BuyIn = buyIn });
        }
        return result;
    }

    // Groups independently read words into the same tabular rows used by typed text.
    public static string OcrText(JsonElement json)
    {
        // Column reconstruction is preferred, and null from it means no usable layout was found.
        var reconstructed = ReadColumns(json); if (reconstructed is not null) return reconstructed;
        if (json.ValueKind == JsonValueKind.Object) json = json.GetProperty("words");
        return LegacyOcrText(json);
    }

    private static string LegacyOcrText(JsonElement json)
    {
        // Width is not read, and boxes are ordered top to bottom by center.
        var words = json.EnumerateArray().Select(w => new Word(
            w.GetProperty("Text").GetString() ?? "",
            w.GetProperty("X").GetDouble(),
            w.GetProperty("Y").GetDouble(),
            w.GetProperty("Height").GetDouble())).OrderBy(w => w.Center).ToList();
        if (words.Count == 0) return "";
        // Standalone clock tokens are candidate row anchors.
        var anchors = words.Where(w => Regex.IsMatch(w.Text, @"^\s*(?:[01]?\d|2[0-3]):[0-5]\d\s*$")).ToList();
        if (anchors.Count >= 2)
        {
            var origins = new List<List<Word>>();
            foreach (var anchor in anchors)
            {
                // Anchors are clustered by X within 24 of each cluster's first member. The largest
                // cluster, leftmost on ties, is taken as the time column.
                var origin = origins.FirstOrDefault(g => Math.Abs(g[0].X - anchor.X) < 24);
                if (origin is null) origins.Add(new() { anchor }); else origin.Add(anchor);
            }
            anchors = origins.OrderByDescending(g => g.Count).ThenBy(g => g[0].X).First()
                .OrderBy(w => w.Center).ToList();
        }
        if (anchors.Count >= 2)
        {
            var columns = anchors.Select(_ => new List<Word>()).ToList();
            // Spacing is the lower median of positive gaps between consecutive anchors, defaulting
            // to 40.
            double spacing = anchors.Zip(anchors.Skip(1), (a, b) => b.Center - a.Center).Where(g => g > 0)
                .DefaultIfEmpty(40).OrderBy(g => g).ElementAt((anchors.Count - 2) / 2);
            foreach (var word in words)
            {
                // Each word attaches to the anchor with the nearest center, and every anchor
                // yields one output line, possibly empty.
                int nearest = Enumerable.Range(0, anchors.Count)
                    .OrderBy(i => Math.Abs(word.Center - anchors[i].Center)).First();
                // Words more than 0.55 × spacing above the first anchor or below the last are
                // dropped.
                if (word.Center < anchors[0].Center - spacing * .55 ||
                    word.Center > anchors[^1].Center + spacing * .55) continue;
                columns[nearest].Add(word);
            }
            return string.Join(Environment.NewLine, columns.Select(row =>
                string.Join(" ", row.OrderBy(w => w.X).ThenBy(w => w.Center).Select(w => w.Text))));
        }
        var rows = new List<List<Word>>();
        foreach (var word in words)
        {
            var row = rows.LastOrDefault();
            // Without two anchors, rows are grouped by vertical proximity within max(6, 0.65 ×
            // height).
            if (row is null || Math.Abs(row.Average(w => w.Center) - word.Center) > Math.Max(6, word.Height * .65))
                rows.Add(new List<Word> { word });
            else row.Add(word);
        }
        return string.Join(Environment.NewLine, rows.Select(row => string.Join(" ", row.OrderBy(w => w.X).Select(w => w.Text))));
    }

    private record Word(string Text, double X, double Y, double Height)
    {
        public double Center => Y + Height / 2;
    }
}
