/*
 * Builds a poker-hand statistics report from analysis records and draws it as a 3200-pixel-wide
 * PNG summary with WPF drawing. Build turns the hand list into four columns of titled tables of
 * preformatted cell strings and records each rate key it reads. Render stacks those tables column
 * by column, draws a cumulative-results chart under the fourth column when every hand has a
 * computed result, and adds header and footer text. Save renders the image and writes it through a
 * temporary file. Numbers use the es-AR culture, so decimals take a comma and thousands a period.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Orbita.Overlay.Hand;

public static class HandStatsImage
{
    /// <summary>
    /// Shared by all formatting and by Sign's parsing, so a string such as "1.234,50" written by
    /// FormatMoney parses back to the same number.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("es-AR");
    /// <summary>
    /// Each row holds one string per cell, and a cell may hold "\n" to split the main value from a
    /// small second line. Render indexes its column layout by cell position, so a row must not have
    /// more cells than the layout has entries. Money turns on sign-based colouring.
    /// </summary>
    public sealed record Section(string Title, string[] Headers,
        List<string[]> Rows, bool Money = false);
    /// <summary>
    /// Columns is indexed 0 to 3 as the four layout columns. Keys gathers every rate key read while
    /// building.
    /// </summary>
    public sealed record Report(List<HandAnalysisRecord> Hands, string Filters,
        List<Section>[] Columns, HashSet<string> Keys);

    /// <summary>
    /// Throws on an empty sample. Render relies on at least one hand when it takes the minimum and
    /// maximum start times.
    /// </summary>
    public static Report Build(IEnumerable<HandAnalysisRecord> source, string filters)
    {
        // The input is read into a list once because it is enumerated many times below.
        var hands = source.ToList();
        if (hands.Count == 0) throw new InvalidOperationException("No hay manos en la muestra para exportar.");
        var keys = new HashSet<string>();
        List<Section>[] cols =
        {
            new(), new(), new(), new()
        };
        // Each pair maps a label to a rate key. RateRow shows the percentage with a "hits /
        // opportunities" line beneath it.
        cols[0].Add(new("Preflop", ["Estadística", "Total"], [.. new[] {
            ("VPIP","VPIP"),("PFR","PFR"),("RFI","RFI"),("3bet","3bet"),
            ("3bet · sin all-in previo","3bet.nAI"),("4bet","4bet"),
            ("Squeeze","Squeeze"),("Cold Call","ColdCall"),("Fold vs 3bet","Fold3bet"),
            ("BB Fold vs Steal · Total","BBFoldSteal"),("BB Fold vs Steal · CO","BBFoldSteal.CO"),
            ("BB Fold vs Steal · BTN","BBFoldSteal.BTN"),("BB Fold vs Steal · SB","BBFoldSteal.SB")}
            .Select(s => RateRow(s))]));
        var positions = new[] { "EP", "MP", "HJ", "CO", "BTN", "SB", "BB", "TOTAL" };
        var pre = new List<string[]>();
        foreach (var p in positions)
        {
            // TOTAL uses the whole sample unfiltered, so hands whose position is not in the list
            // still count in that row.
            var subset = p == "TOTAL" ? hands : hands.Where(h => h.Position == p).ToList();
            pre.Add([p, Rate("RFI", subset, false), Rate("3bet", subset, false),
                Rate("3bet.nAI", subset, false), Rate("ColdCall", subset, false)]);
            // Keys gets position-qualified names such as "RFI.CO", although the values above come
            // from the base key over the position subset.
            foreach (var k in new[] { "RFI", "3bet", "ColdCall" }) keys.Add(k + "." + p);
        }
        cols[0].Add(new("Preflop por posición", ["Pos.", "RFI", "3bet", "3bet nAI", "Cold Call"], pre, false));
        cols[0].Add(new("Muestra por posición", ["Posición", "Manos"],
            positions.Select(SampleRow).ToList(), false));

        // The range starts at 1, so the empty first entry is never used. Streets("Cbet") yields
        // ("Flop","Cbet1"), ("Turn","Cbet2") and ("River","Cbet3").
        static IEnumerable<(string, string)> Streets(string key) =>
            Enumerable.Range(1, 3).Select(i => (new[] { "", "Flop", "Turn", "River" }[i], key + i));
        AddStreets("Cbet", Streets("Cbet"));
        AddStreets("Fold vs Cbet", Streets("FoldCbet"));
        AddStreets("River y showdown", [("River Bet","RiverBet"),("Won at Showdown","WonSD")], 1);
        // Donk and Bet vs Missed go to layout column 1 and the rest to column 2.
        foreach (var (t, k) in new[]{("Donk","Donk"),("Bet vs Missed","BetMissed"),
            ("Check-raise · Total","XR"),("Check-raise · no PFA","XRnotPfa"),
            ("Check-raise · PFA","XRpfa"),("Raise IP","RaiseIP"),
            ("Skipped Cbet → Fold","SkippedFold"),("Skipped Cbet → XR","SkippedXR")})
            AddStreets(t, Streets(k), k is "Donk" or "BetMissed" ? 1 : 2);

        // Only hands with ProfitVersion 1 and a NetBB value count as results. Money figures appear
        // only when every hand qualifies; otherwise they read "Pendiente". This means the
        // NetBB!.Value reads in these lambdas only see hands that have a value.
        var priced = hands.Where(h => h.ProfitVersion == 1 && h.NetBB.HasValue).ToList();
        var complete = priced.Count == hands.Count;
        string Money(Func<List<HandAnalysisRecord>, decimal> f) =>
            complete ? FormatMoney(f(priced)) : "Pendiente";
        // When fewer all-ins were adjusted than were candidates, the EV labels get " · parcial".
        var eligible = priced.Count(h => h.EVCandidate);
        var adjusted = priced.Count(h => h.EVComputed);
        // When complete is true the sample is non-empty, so g.Count is at least 1. For example,
        // 12.5 BB won over 250 hands gives 12.5 * 100 / 250 = "5,00" BB/100. EV rows use
        // AdjustedBB where present and fall back to NetBB.
        cols[3].Add(new("Resultados en BB", ["Resultado", "Total"], new()
        {
            new[]{ "Ganado · BB", Money(g => g.Sum(h => h.NetBB!.Value)) },
            new[]{ "BB/100", Money(g => g.Sum(h => h.NetBB!.Value) * 100 / g.Count) },
            new[]{ "All-in EV · BB" + (eligible > adjusted ? " · parcial" : ""),
                Money(g => g.Sum(h => h.AdjustedBB ?? h.NetBB!.Value)) },
            new[]{ "EV BB/100" + (eligible > adjusted ? " · parcial" : ""),
                Money(g => g.Sum(h => h.AdjustedBB ?? h.NetBB!.Value) * 100 / g.Count) },
            new[]{ "Con showdown · BB", Money(g => g.Where(h => h.AtShowdown).Sum(h => h.NetBB!.Value)) },
            new[]{ "Sin showdown · BB", Money(g => g.Where(h => !h.AtShowdown).Sum(h => h.NetBB!.Value)) }
        }, true));
        var cash = new List<string[]>();
        foreach (var p in positions)
        {
            var g = p == "TOTAL" ? priced : priced.Where(h => h.Position == p).ToList();
            // A position with no priced hands, or an incomplete sample, shows "—" instead of
            // money. This also avoids dividing by zero.
            var net = g.Sum(h => h.NetBB ?? 0); var ev = g.Sum(h => h.AdjustedBB ?? h.NetBB ?? 0);
            cash.Add(new[]{ p, FormatCount(g.Count), complete && g.Count > 0 ? FormatMoney(net) : "—",
                complete && g.Count > 0 ? FormatMoney(net * 100 / g.Count) : "—",
                complete && g.Count > 0 ? FormatMoney(ev * 100 / g.Count) : "—" });
        }
        cols[3].Add(new("Resultados por posición", ["Pos.", "Manos", "BB", "BB/100", "EV BB/100"],
            cash, true));
        // Not marked Money, so these counts are not coloured by sign.
        cols[3].Add(new("Cobertura del cálculo", ["Indicador", "Manos"], new()
        {
            new[]{ "Resultados calculados", FormatCount(priced.Count) + " / " + FormatCount(hands.Count) },
            new[]{ "All-ins ajustados", FormatCount(adjusted) + " / " + FormatCount(eligible) },
            new[]{ "All-ins sin ajustar", (eligible - adjusted).ToString("N0", Culture) },
            new[]{ "Equity preflop simulada", FormatCount(priced.Count(h => h.EVSimulated)) },
            new[]{ "Subidas incompletas preflop", FormatCount(hands.Count(h => h.ShortRaise)) }
        }, false));
        // Counts come from priced hands only, so all-ins in hands without a computed result are
        // left out.
        cols[1].Add(new("All-ins por posición", ["Posición", "Ajustados / all-ins"],
            positions.Select(p =>
            {
                var g = p == "TOTAL" ? priced : priced.Where(h => h.Position == p).ToList();
                return new[]
                { p, FormatCount(g.Count(h => h.EVComputed)) + " / " + FormatCount(g.Count(h => h.EVCandidate)) };
            }).ToList(), false));
        return new(hands, filters, cols, keys);

        // Opportunities are hands whose Rates contains the key, and hits are those with a true
        // value. With 3 true out of 12 the result is "25,0 %", followed by "\n3 / 12" when count
        // is set. With no opportunities it is "—".
        string Rate(string key, IEnumerable<HandAnalysisRecord>? subset = null, bool count = true)
        {
            keys.Add(key);
            var vals = (subset ?? hands).Where(h => h.Rates.ContainsKey(key))
                .Select(h => h.Rates[key]).ToArray();
            var n = vals.Count(v => v);
            return (vals.Length == 0 ? "—" :
                ((decimal)n / vals.Length * 100).ToString("0.0", Culture) + " %") +
                (count ? "\n" + FormatCount(n) + " / " + FormatCount(vals.Length) : "");
        }
        string[] RateRow((string Item1, string Item2) s) =>
            [s.Item1, Rate(s.Item2, null, true)];
        string[] SampleRow(string p) =>
            [p, FormatCount(p == "TOTAL" ? hands.Count : hands.Count(h => h.Position == p))];
        // Column 1 is the default. Total carries the count line, while the HU, IP and OOP cells
        // read the ".HU", ".IP" and ".OOP" suffixed keys without counts.
        void AddStreets(string title, IEnumerable<(string Item1, string Item2)> metrics, int column = 1) =>
            cols[column].Add(new(title, ["Estadística", "Total", "HU", "IP", "OOP"],
                metrics.Select(s => new[] { s.Item1, Rate(s.Item2, null, true), Rate(s.Item2 + ".HU", null, false),
                    Rate(s.Item2 + ".IP", null, false), Rate(s.Item2 + ".OOP", null, false) }).ToList(), false));
    }
    /// <summary>
    /// Heights repeat the card layout: 100 plus 50 per row, plus a 24 gap per section and 12 extra
    /// per column. A single 13-row section gives 100 + 650 + 24 + 12 = 786. The fourth column
    /// always reserves 460 for the chart, whether or not the chart is drawn. The 350 header and 250
    /// footer give the final height.
    /// </summary>
    public static RenderTargetBitmap Render(Report report, ImageSource logo)
    {
        var heights = report.Columns.Select(c =>
            c.Sum(s => 100 + s.Rows.Count * 50 + 24) + 12).ToArray();
        double tallest = Math.Max(heights.Max(), heights[3] + 430 + 30);
        var h = (int)Math.Ceiling(350 + tallest + 250);
        var visual = new DrawingVisual();
        using (var d = visual.RenderOpen())
        {
            // Full background, then a 305-pixel header band with a horizontal gradient.
            d.DrawRectangle(BrushOf("#10101B"), null, new Rect(0, 0, 3200, h));
            d.DrawRectangle(new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#251A3D")!,
                (Color)ColorConverter.ConvertFromString("#13151F")!, 0), null, new Rect(0, 0, 3200, 305));
            d.DrawImage(logo, new Rect(64, 53, 83, 83));
            Text("Órbita", 169, 53, 55, "#F1EAF9", true, 700);
            Text("ANÁLISIS DE MANOS", 64, 168, 35, "#D3B7FF", true, 700);
            Text(report.Filters, 64, 226, 22, "#B6ADC8", max: 1800);
            var total = report.Hands.Count;
            Text(total.ToString("N0", Culture), 2650, 66, 66, "#EFE6FF", true, 470);
            Text("MANOS EN LA MUESTRA", 2654, 151, 21, "#BFA9DD", true, 470);
            // Date range of the sample, taken from the earliest and latest Started values.
            Text($"{report.Hands.Min(h => h.Started):dd/MM/yyyy} — " +
                $"{report.Hands.Max(h => h.Started):dd/MM/yyyy}",
                2654, 202, 20, "#B6ADC8", max: 470);
            var bottoms = new double[4];
            for (var col = 0; col < 4; col++)
            {
                // Columns are 775 apart with cards 747 wide, leaving a 28-pixel gutter. Every
                // column starts below the 335-pixel header area.
                double x = 64 + col * 775, y = 335;
                foreach (var s in report.Columns[col])
                {
                    var ch = 100 + s.Rows.Count * 50;
                    d.DrawRoundedRectangle(BrushOf("#191C2A"), new(BrushOf("#373146"), 1), new(x, y, 747, ch), 18, 18);
                    d.DrawRoundedRectangle(BrushOf("#A77BFC"), null, new(x + 23, y + 24, 4, 25), 2, 2);
                    Text(s.Title, x + 42, y + 18, 27, "#E8DDF6", true, 682);
                    // Fractions of the content width where each cell starts. Two-header tables put
                    // the value at 65%. A cell's width runs to the next start, or to the end for
                    // the last cell, minus 4.
                    var rel = s.Headers.Length == 2 ? new[]{0,.65} :
                        s.Title == "Preflop por posición" ? new[]{0,.19,.39,.59,.79} : new[]{0,.30,.49,.66,.83};
                    if (s.Title is "Resultados por posición")
                        rel = new[]{0,.14,.32,.55,.77};
                    const double cw = 747 - 48;
                    for (var i = 0; i < s.Headers.Length; i++) Text(s.Headers[i], x + 24 + cw * rel[i],
                        y + 66, 17, "#9F94B2", true, cw * (i + 1 < rel.Length ? rel[i + 1] - rel[i] : 1 - rel[i]) - 4);
                    for (var row = 0; row < s.Rows.Count; row++)
                    {
                        var ry = y + 100 + row * 50;
                        // TOTAL rows get a highlight band. Separators are drawn only between rows,
                        // not above the first.
                        if (s.Rows[row][0] == "TOTAL")
                            d.DrawRectangle(BrushOf("#2A223C"), null, new(x + 12, ry - 3, 723, 48));
                        if (row > 0) d.DrawLine(new(BrushOf("#2B2D3D"), 1), new(x + 24, ry - 5), new(x + 747 - 24, ry - 5));
                        for (var c = 0; c < s.Rows[row].Length; c++)
                        {
                            var parts = s.Rows[row][c].Split('\n');
                            var px = x + 24 + cw * rel[c];
                            var pw = cw * (c + 1 < rel.Length ? rel[c + 1] - rel[c] : 1 - rel[c]) - 4;
                            // Labels in cell 0 keep a fixed colour. Money sections colour by the
                            // sign of the main value, except that in the per-position results the
                            // count column (cell 1) keeps the default.
                            var color = c == 0 ? "#D6CDDF" : s.Money &&
                                (s.Title != "Resultados por posición" || c >= 2) ?
                                Sign(parts[0]) : "#C9AAFF";
                            Text(parts[0], px, ry, 21, color, c > 0, pw);
                            if (parts.Length > 1) Text(parts[1], px, ry + 26, 14, "#A79CB5", false, pw);
                        }
                    }
                    y += ch + 24;
                }
                bottoms[col] = y;
            }
            const double cx = 2389;
            var cy = bottoms[3];
            // Uses the same result filter as Build, ordered by start time and then ordinal Id so
            // equal times plot in a stable order. The chart appears only when every hand
            // qualifies, matching the "complete" test in Build.
            var rows = report.Hands.Where(h => h.ProfitVersion == 1 && h.NetBB.HasValue)
                .OrderBy(h => h.Started).ThenBy(h => h.Id, StringComparer.Ordinal).ToArray();
            if (rows.Length == report.Hands.Count)
            {
                const double chartHeight = 420;
                d.DrawRoundedRectangle(BrushOf("#191C2A"), new(BrushOf("#373146"), 1),
                    new Rect(cx, cy, 747, chartHeight), 18, 18);
                Text("Evolución acumulada · BB", cx + 24, cy + 20, 27, "#E8DDF6", true, 700);
                // Four running totals, each starting at 0 at index 0: net result, all-in EV,
                // showdown share and non-showdown share. Net deltas of +2 and -5 give 0, 2, -3.
                var v = Enumerable.Range(0, 4).Select(_ => new double[rows.Length + 1]).ToArray();
                for (var i = 1; i <= rows.Length; i++)
                {
                    double delta = (double)rows[i - 1].NetBB!.Value;
                    v[0][i] = v[0][i - 1] + delta;
                    v[1][i] = v[1][i - 1] + (double)(rows[i - 1].AdjustedBB ?? rows[i - 1].NetBB!.Value);
                    v[2][i] = v[2][i - 1] + (rows[i - 1].AtShowdown ? delta : 0);
                    v[3][i] = v[3][i - 1] + (!rows[i - 1].AtShowdown ? delta : 0);
                }
                // The range spans all four series, including their starting zeros. A span under 1
                // is widened so Yv never divides by zero.
                var min = v.Min(v => v.Min()); var max = v.Max(v => v.Max());
                if (max - min < 1) max = min + 1;
                double left = cx + 30, right = cx + 747 - 95, top = cy + 85, bottom = cy + 300;
                // Maps min to the bottom edge and max to the top. X spreads hand indexes 0 to n
                // across the plot width.
                double Yv(double v) => bottom - (v - min) / (max - min) * (bottom - top);
                double X(int i) => left + (right - left) * i / rows.Length;
                // Four gridlines at min, one third, two thirds and max, each labelled to the right
                // of the plot.
                for (var i = 0; i < 4; i++)
                {
                    var val = min + (max - min) * i / 3;
                    var gy = Yv(val);
                    d.DrawLine(new(BrushOf("#343648"), 1), new(left, gy), new(right, gy));
                    Text(val.ToString("N0", Culture), right + 8, gy - 12, 16, "#AFA7BD", max: 85);
                }
                d.DrawLine(new(BrushOf("#6F657D"), 1), new(right, top), new(right, bottom));
                var colors = new[] { "#51D884", "#E3D75D", "#A9ACB5", "#EB7484" };
                for (var k = 0; k < 4; k++)
                {
                    var line = new StreamGeometry();
                    using (var c = line.Open())
                    {
                        // Every series starts at Yv(0), which matches its zero value at index 0.
                        c.BeginFigure(new(X(0), Yv(0)), false, false);
                        for (var i = 1; i <= rows.Length; i++) c.LineTo(new(X(i), Yv(v[k][i])), true, false);
                    }
                    d.DrawGeometry(null, new(BrushOf(colors[k]), 2), line);
                }
                Text("0", left, bottom + 8, 16, "#DCD6E8");
                Text(rows.Length.ToString("N0", Culture) + " manos", right - 100, bottom + 8, 16,
                    "#DCD6E8");
                for (var i = 0; i < 4; i++)
                    Text(new[] { "● Ganado", "● All-in EV*", "● Con showdown", "● Sin showdown" }[i],
                        cx + 24 + i % 2 * 350, cy + 350 + (i / 2) * 25, 18, colors[i]);
            }
            // The footer is anchored 210 pixels above the image bottom, inside the 250 reserved
            // for it.
            double fy = h - 210;
            const double fx = 64;
            const double fw = 3200 - 128;
            d.DrawLine(new(BrushOf("#4C3B65"), 1), new(fx, h - 210), new(fx + fw, h - 210));
            Text("LECTURA DE LA MUESTRA", fx, fy + 22, 20, "#C6ABF1", true, 700);
            Text("Porcentajes = casos / oportunidades. — indica que no hay oportunidades. " +
                "HU: heads-up · IP / OOP: posición · PFA: agresor preflop · nAI: sin all-in previo.",
                fx, fy + 60, 20, "#B8ADC6", false, fw);
            Text("* All-in EV estimado. Preflop: 50.000 simulaciones; flop y turn: exacto. " +
                "Casos sin ajuste conservan el resultado real. No es EV por decisión, dinero ni ICM.",
                fx, fy + 99, 20, "#B8ADC6", false, fw);
            // The timestamp comes from the local clock, so two exports of the same data differ in
            // this line.
            Text("Hold’em NL convencional · Datos locales · Exportado " +
                DateTime.Now.ToString("dd/MM/yyyy HH:mm", Culture), fx, fy + 145, 18, "#91859F", false, fw);

            // Captures the open drawing context, so it can only be called while it is open. With
            // MaxTextWidth set, longer text wraps onto further lines, and Trimming.None means it
            // is never cut with an ellipsis.
            void Text(string s, double x, double y, double size = 22, string color = "#DCD6E8",
                bool bold = false, double max = 700)
            {
                var text = new FormattedText(s, Culture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                        bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
                    size, BrushOf(color), 1) { MaxTextWidth = max, Trimming = TextTrimming.None };
                d.DrawText(text, new(x, y));
            }
        }
        // At 96 DPI one device-independent unit equals one pixel. Freeze makes the bitmap
        // immutable before it is returned.
        var bitmap = new RenderTargetBitmap(3200, h, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual); bitmap.Freeze();
        return bitmap;
    }
    /// <summary>
    /// Encodes to a uniquely named temp file beside the target, then moves it over the destination,
    /// replacing any existing file. The finally block removes the temp file if writing or moving
    /// threw.
    /// </summary>
    public static void Save(string path, Report report, ImageSource logo)
    {
        var bitmap = Render(report, logo);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = File.Create(temp)) encoder.Save(stream);
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    /// <summary>
    /// Parses the hex colour into a new brush on every call.
    /// </summary>
    private static Brush BrushOf(string c) => (Brush)new BrushConverter().ConvertFromString(c)!;
    private static string FormatMoney(decimal value) => value.ToString("N2", Culture);
    /// <summary>
    /// Gives a neutral colour for zero or non-numeric cells such as "—" or "Pendiente", one colour
    /// for negatives and another for positives. It parses with the same culture used to format the
    /// cells.
    /// </summary>
    private static string Sign(string s)
    {
        return !decimal.TryParse(s, NumberStyles.Number, Culture, out var n) ? "#B9B0C7" :
            n < 0 ? "#F28494" : n > 0 ? "#70D99A" : "#B9B0C7";
    }

    /// <summary>
    /// Whole numbers with the culture's thousands grouping, so 12345 becomes "12.345".
    /// </summary>
    private static string FormatCount(int n) => n.ToString("N0", Culture);
}
