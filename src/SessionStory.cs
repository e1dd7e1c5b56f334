/*
 * Turns a play session's table-usage log, balances and tournaments into a 1080×1920 PNG summary
 * image. SessionUsageRules appends or extends usage segments as time is recorded.
 * SessionStoryRules filters and aggregates that data into valid segments, per-currency net
 * results, tournament counts and time per table count. SessionStory draws every section into a
 * DrawingVisual at fixed coordinates, renders it to a frozen bitmap, and Save writes that bitmap
 * through a temporary file. All drawn text passes through OrbitaLanguage.T in CreateText.
 * ShortcutBinding holds a modifier and key pair.
 */
#nullable disable
#pragma warning disable CA1416, CS8632

using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public static class SessionUsageRules
{
    /// <summary>
    /// Extends the last segment instead of adding one when newPeriod is false, the table count
    /// matches and the new span starts where the last ended (within 0.01 s); e.g. last 100 s + 30 s
    /// at 2 tables, then start 130, duration 10, 2 tables gives one segment of 40 s. Zero,
    /// negative, NaN or infinite durations are dropped.
    /// </summary>
    public static void Record(PlaySession session, double start, double duration, int tables, DateTimeOffset wallStart, bool newPeriod = false)
    {
        if (duration <= 0 || !double.IsFinite(duration)) return;
        var last = session.Usage.LastOrDefault();
        if (!newPeriod && last != null && last.Tables == tables && Math.Abs(last.StartSeconds + last.DurationSeconds - start) < 0.01)
        {
            last.DurationSeconds += duration;
            return;
        }
        session.Usage.Add(new SessionUsageSegment { StartSeconds = start, DurationSeconds = duration, Tables = Math.Max(0, tables), Started = wallStart });
    }
    public static double RecordedSeconds(PlaySession s) { return s.Usage.Sum(x => x.DurationSeconds); }
    /// <summary>
    /// Time-weighted table count: 2 tables for 60 s and 4 for 30 s gives (120 + 120) / 90 ≈ 2.67.
    /// The negated test also returns 0 when the total is NaN.
    /// </summary>
    public static double Average(PlaySession s)
    {
        double total = RecordedSeconds(s);
        if (!(total > 0)) return 0;
        return s.Usage.Sum(x => x.Tables * x.DurationSeconds) / total;
    }
    public static Dictionary<int, double> Times(PlaySession s)
    {
        return s.Usage.GroupBy(x => x.Tables).OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Sum(y => y.DurationSeconds));
    }
}
public static class SessionStoryRules
{
    /// <summary>
    /// Drops segments with non-finite or negative start, non-positive duration or negative tables,
    /// and sorts by start so the chart can join adjacent segments.
    /// </summary>
    public static SessionUsageSegment[] Usage(PlaySession session)
    {
        return session.Usage.Where(s => double.IsFinite(s.StartSeconds) && double.IsFinite(s.DurationSeconds) && s.StartSeconds >= 0 && s.DurationSeconds > 0 && s.Tables >= 0).OrderBy(s => s.StartSeconds).ToArray();
    }
    /// <summary>
    /// Only balances with a Final value count; each currency gets the sum of Final minus Initial,
    /// e.g. USD 100→150 and 50→40 gives USD +40. A null Balances list yields an empty array.
    /// </summary>
    public static (string Currency, decimal Amount)[] Totals(PlaySession session)
    {
        return (session.Balances ?? new()).Where(b => b.Final.HasValue).GroupBy(b => b.Currency).Select(g => (g.Key, g.Sum(b => b.Final!.Value - b.Initial))).ToArray();
    }
    /// <summary>
    /// Counts distinct room:id pairs case-insensitively, ignoring tournaments with a blank id.
    /// </summary>
    public static int RegisteredTournaments(PlaySession session)
    {
        return session.Tournaments.Where(t => !string.IsNullOrWhiteSpace(t.Id)).Select(t => $"{t.Room}:{t.Id}").Distinct(StringComparer.OrdinalIgnoreCase).Count();
    }
    /// <summary>
    /// An explicit StoryTournamentCount wins; otherwise the registered count, with zero mapped to
    /// null so the image shows "Sin dato".
    /// </summary>
    public static int? Tournaments(PlaySession session)
    {
        return session.StoryTournamentCount ?? (RegisteredTournaments(session) > 0 ? RegisteredTournaments(session) : null);
    }
    /// <summary>
    /// Negative or non-finite input becomes 0; 5400 s gives "1 h 30 min", 2700 s gives "45 min".
    /// </summary>
    public static string Duration(double seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0, double.IsFinite(seconds) ? seconds : 0));
        return span.TotalHours >= 1 ? $"{(int)span.TotalHours} h {span.Minutes:00} min" : $"{(int)span.TotalMinutes} min";
    }
    /// <summary>
    /// Up to five table counts are listed one by one; with more, the four with the most time are
    /// kept, reordered by table count, and the rest are summed into "Otras cantidades".
    /// </summary>
    public static (string Label, double Seconds)[] Distribution(PlaySession session)
    {
        var all = Usage(session).GroupBy(s => s.Tables).Select(g => (Tables: g.Key, Seconds: g.Sum(s => s.DurationSeconds))).OrderBy(g => g.Tables).ToArray();
        if (all.Length <= 5) return all.Select(g => (g.Tables == 0 ? "Sin mesas" : g.Tables + " " + (g.Tables == 1 ? "mesa" : "mesas"), g.Seconds)).ToArray();
        var top = all.OrderByDescending(g => g.Seconds).Take(4).OrderBy(g => g.Tables).ToArray();
        var selected = top.Select(g => g.Tables).ToHashSet();
        return top.Select(g => (g.Tables == 0 ? "Sin mesas" : g.Tables + " " + (g.Tables == 1 ? "mesa" : "mesas"), g.Seconds))
            .Append(("Otras cantidades", all.Where(g => !selected.Contains(g.Tables)).Sum(g => g.Seconds))).ToArray();
    }
}
public static class SessionStory
{
    internal static Brush BrushFrom(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;
    /// <summary>
    /// Each section is drawn top to bottom at absolute pixel positions. The bitmap is rendered only
    /// after the using block closes the drawing context.
    /// </summary>
    public static RenderTargetBitmap Render(PlaySession session, ImageSource logo)
    {
        var visual = new DrawingVisual();
        using (var draw = visual.RenderOpen())
        {
            draw.DrawRectangle(new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#191027")!, (Color)ColorConverter.ConvertFromString("#090F19")!, 90), null, new Rect(0, 0, 1080, 1920));
            draw.DrawEllipse(null, new Pen(BrushFrom("#44305D"), 2), new Point(865, 125), 370, 155);
            draw.DrawEllipse(null, new Pen(BrushFrom("#30243F"), 2), new Point(80, 1870), 480, 210);
            draw.DrawImage(logo, new Rect(72, 80, 104, 104));
            draw.DrawImage(BrandAssets.WhiteWordmark, new Rect(200, 91, 268, 91));
            WriteText("ASÍ FUE MI SESIÓN", 76, 234, 22, "#AC86F3", true, 880, draw);
            WriteText("Cada sesión cuenta.", 72, 276, 58, "#F0E7FF", true, 880, draw);
            WriteText($"{session.Started.ToString("dd MMM yyyy · HH:mm", OrbitaLanguage.Culture)} → {session.Ended?.ToString("HH:mm") ?? OrbitaLanguage.T("En curso")}", 76, 360, 24, "#B9ABCD", false, 880, draw);
            var balances = (session.Balances ?? new()).ToArray();
            var totals = SessionStoryRules.Totals(session);
            DrawPanel(72, 425, 936, 220, draw);
            // The heading changes when any balance lacks a final value, because Totals leaves such
            // balances out.
            WriteText(balances.Any(b => !b.Final.HasValue) ? "RESULTADO REGISTRADO" : "RESULTADO FINAL", 102, 455, 20, "#BAA4D7", true, 880, draw);
            // Up to four totals sit in a two-column grid (i % 2 picks the column, i / 2 the 59 px
            // row). A single total gets a larger font and the full panel width.
            if (totals.Length == 0) WriteText("Pendiente", 102, 510, 58, "#D8C5FF", true, 880, draw);
            else for (int i = 0; i < Math.Min(4, totals.Length); i++) { double x = 102 + i % 2 * 455, y = totals.Length <= 2 ? 516 : 502 + i / 2 * 59; WriteFitted((totals[i].Amount > 0 ? "+" : "") + BalanceRules.Money(totals[i].Amount, totals[i].Currency), x, y, totals.Length == 1 ? 68 : totals.Length == 2 ? 45 : 35, totals[i].Amount >= 0 ? "#65DECD" : "#F0788D", totals.Length == 1 ? 876 : 422, draw); }
            var usage = SessionStoryRules.Usage(session);
            var duration = usage.Sum(s => s.DurationSeconds);
            // The peak is the larger of the stored PeakTables and the highest count among valid
            // segments.
            int peakTables = Math.Max(session.PeakTables, usage.Length == 0 ? 0 : usage.Max(s => s.Tables));
            int? tournaments = SessionStoryRules.Tournaments(session);
            // Played time comes from session.PlayedSeconds, not from the summed segments; the
            // average reuses the weighting of SessionUsageRules.Average over the filtered
            // segments.
            var metrics = new[] { ("TIEMPO JUGADO", SessionStoryRules.Duration(session.PlayedSeconds)), ("MÁXIMO DE MESAS", peakTables > 0 || usage.Length != 0 ? peakTables.ToString() : "Sin dato"), (session.StoryTournamentCount.HasValue ? "TORNEOS JUGADOS" : "TORNEOS REGISTRADOS", tournaments?.ToString() ?? "Sin dato"), ("PROMEDIO DE MESAS", duration > 0 ? (usage.Sum(s => s.Tables * s.DurationSeconds) / duration).ToString("0.0", OrbitaLanguage.Culture) : "Sin dato") };
            // Four metric panels in a 2×2 grid, 480 px apart horizontally and 150 px vertically.
            for (int i = 0; i < metrics.Length; i++) { double x = 72 + i % 2 * 480, y = 675 + i / 2 * 150; DrawPanel(x, y, 456, 128, draw); WriteText(metrics[i].Item1, x + 26, y + 22, 18, "#AD99C5", true, 406, draw); WriteFitted(metrics[i].Item2, x + 26, y + 55, 42, "#F1E8FF", 406, draw); }
            DrawPanel(72, 1000, 936, 375, draw);
            WriteText("MI RITMO DE MESAS", 102, 1029, 22, "#D8C5FF", true, 880, draw);
            WriteText("Cantidad de mesas a lo largo de la sesión", 102, 1067, 19, "#A99BBB", false, 880, draw);
            if (usage.Length == 0) WriteText("Sin registro de mesas para esta sesión", 102, 1170, 26, "#A99BBB", false, 870, draw);
            else
            {
                double left = 146, right = 964, bottom = 1301, top = 1134, total = Math.Max(1, usage.Max(s => s.StartSeconds + s.DurationSeconds)); int max = Math.Max(1, usage.Max(s => s.Tables)); int step = Math.Max(1, (int)Math.Ceiling(max / 4.0));
                Func<double, double> xAt = t => left + (right - left) * t / total; Func<int, double> yAt = n => bottom - ((bottom - top) * n / max);
                // Appending max and removing duplicates keeps a line at the chart top, so max 10
                // also gets a line at 10.
                foreach (int n in Enumerable.Range(0, max / step + 1).Select(i => i * step).Append(max).Distinct()) { double y = yAt(n); draw.DrawLine(new Pen(BrushFrom("#343047"), 1), new Point(left, y), new Point(right, y)); WriteText(n.ToString(), 103, y - 12, 18, "#A99BBB", false, 36, draw); }
                double? previousEnd = null, previousY = 0;
                // Each segment is a filled area plus a top line at least 0.5 px wide. A vertical
                // connector is drawn only when a segment starts where the previous one ended, so
                // gaps in play show as breaks.
                foreach (var segment in usage) { double x = xAt(segment.StartSeconds), nextX = xAt(segment.StartSeconds + segment.DurationSeconds), y = yAt(segment.Tables); draw.DrawRectangle(BrushFrom("#203F40"), null, new Rect(x, y, Math.Max(.5, nextX - x), Math.Max(0, bottom - y))); if (previousEnd.HasValue && Math.Abs(previousEnd.Value - segment.StartSeconds) < .01) draw.DrawLine(new Pen(BrushFrom("#65DECD"), 3), new Point(x, previousY!.Value), new Point(x, y)); draw.DrawLine(new Pen(BrushFrom("#65DECD"), 3), new Point(x, y), new Point(nextX, y)); previousEnd = segment.StartSeconds + segment.DurationSeconds; previousY = y; }
                // Time labels at 0, 1/3, 2/3 and the full span; the last label is shifted left to
                // stay inside the panel.
                for (int i = 0; i <= 3; i++) { double t = total * i / 3, x = xAt(t); string label = SessionStoryRules.Duration(t); WriteText(label, i == 3 ? x - 125 : x - 18, bottom + 22, 17, "#A99BBB", false, 140, draw); }
            }
            DrawPanel(72, 1405, 936, 308, draw); WriteText("TIEMPO POR CANTIDAD DE MESAS", 102, 1435, 20, "#D8C5FF", true, 880, draw);
            var distribution = SessionStoryRules.Distribution(session);
            if (distribution.Length == 0) WriteText("Disponible cuando registres una sesión", 102, 1538, 25, "#A99BBB", false, 880, draw);
            for (int i = 0; i < distribution.Length; i++)
            {
                var bar = distribution[i];
                double y = 1487 + i * 40;
                // Ratios divide by the same filtered duration that Distribution sums, so the bars
                // add up to 100 %.
                double ratio = duration <= 0 ? 0 : bar.Seconds / duration;
                WriteText(bar.Label, 102, y, 19, "#E0D2EE", false, 200, draw);
                draw.DrawRoundedRectangle(BrushFrom("#2B253B"), null, new Rect(318, y + 7, 382, 10), 5, 5);
                if (ratio > 0) draw.DrawRoundedRectangle(BrushFrom("#A47AF3"), null, new Rect(318, y + 7, 382 * ratio, 10), 5, 5);
                WriteText((ratio * 100).ToString("0.#", OrbitaLanguage.Culture) + " %", 726, y, 19, "#DCC8FF", true, 88, draw);
                WriteText(SessionStoryRules.Duration(bar.Seconds), 822, y, 18, "#A99BBB", false, 150, draw);
            }
            // The "Sin valoración" placeholder is skipped, so only a real rating is shown.
            if (!string.IsNullOrWhiteSpace(session.Comfort) && session.Comfort != "Sin valoración") WriteText("MI SENSACIÓN · " + OrbitaLanguage.T(session.Comfort), 76, 1751, 22, "#D8C5FF", true, 880, draw);
            // Room names from balances and tournaments, merged, de-duplicated case-sensitively and
            // sorted.
            var rooms = balances.Select(b => b.Room).Concat(session.Tournaments.Select(t => t.Room)).Where(r => !string.IsNullOrWhiteSpace(r)).Distinct().OrderBy(r => r).ToArray();
            if (rooms.Length != 0)
            {
                WriteText("MIS SALAS", 76, 1810, 16, "#8F7EA7", true, 880, draw);
                // Spacing narrows below 150 px once there are more than six rooms, so all of them
                // fit across 936 px.
                double step = Math.Min(150, 936.0 / rooms.Length);
                for (int i = 0; i < rooms.Length; i++)
                {
                    double x = 76 + i * step;
                    var logoImage = RoomLogo.Get(rooms[i]);
                    if (logoImage != null)
                    {
                        const double boxSize = 30;
                        // Scales the logo to fit a 30 px box while keeping its aspect ratio; a
                        // 60×30 logo gets fit 0.5 and is drawn at 30×15.
                        double fit = Math.Min(boxSize / logoImage.PixelWidth, boxSize / logoImage.PixelHeight);
                        double logoWidth = logoImage.PixelWidth * fit, logoHeight = logoImage.PixelHeight * fit;
                        draw.DrawImage(logoImage, new Rect(x, 1845, logoWidth, logoHeight));
                    }
                    WriteText(rooms[i], x + (logoImage == null ? 0 : 38), 1847, 15, "#C4B7D2", false, Math.Max(50, step - 38), draw);
                }
            }
        }
        // At 96 DPI one drawing unit is one pixel. Freezing makes the bitmap read-only and usable
        // from other threads.
        var bitmap = new RenderTargetBitmap(1080, 1920, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
    public static void Save(string path, PlaySession session, ImageSource logo)
    {
        var bitmap = Render(session, logo);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // The PNG goes to a uniquely named temp file and then replaces the target, so a failed
        // encode never leaves a partial file at path. The finally block removes the temp file if
        // the move did not happen.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { using (var stream = File.Create(temp)) encoder.Save(stream); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// MaxTextWidth makes long text wrap within the width instead of being cut off.
    /// </summary>
    internal static FormattedText CreateText(string text, double size, string color, bool bold, double width) => new(OrbitaLanguage.T(text), OrbitaLanguage.Culture, FlowDirection.LeftToRight, new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal), size, BrushFrom(color), 1)
    { MaxTextWidth = width, Trimming = System.Windows.TextTrimming.None };
    static void WriteText(string text, double x, double y, double size, string color, bool bold, double width, DrawingContext draw)
    {
        var t = CreateText(text, size, color, bold, width);
        draw.DrawText(t, new Point(x, y));
    }
    /// <summary>
    /// Measures the text at an effectively unlimited width and lowers the font size by 1 until it
    /// fits. It stops at size 20 even if the text is still too wide.
    /// </summary>
    static void WriteFitted(string text, double x, double y, double size, string color, double width, DrawingContext draw)
    {
        var t = CreateText(text, size, color, true, 10000);
        while (t.Width > width && size > 20) { size--; t = CreateText(text, size, color, true, 10000); }
        draw.DrawText(t, new Point(x, y));
    }
    static void DrawPanel(double x, double y, double width, double height, DrawingContext draw) { draw.DrawRoundedRectangle(BrushFrom("#191727"), new Pen(BrushFrom("#423252"), 1.5), new Rect(x, y, width, height), 24, 24); }
}
public sealed class ShortcutBinding
{
    public uint Modifiers { get; set; } = 3;
    public uint Key { get; set; }
    /// <summary>
    /// Returns an independent instance, so editing the copy leaves the original binding unchanged.
    /// </summary>
    public ShortcutBinding Copy() => new() { Modifiers = Modifiers, Key = Key };
}
