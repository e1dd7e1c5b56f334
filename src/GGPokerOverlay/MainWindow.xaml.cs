/*
 * Draws the tournament history's cumulative net-profit chart and runs a self-check of the history
 * import and its screens. BuildHistoryChart groups tournaments by calendar day and builds a
 * running-total series. It then picks a rounded axis step and lays everything out on a fixed
 * 1060×390 canvas. Its mouse handlers snap a tooltip to the nearest sample.
 * VerifyTournamentHistory imports a ZIP through TournamentHistoryRules, asserts totals and per-row
 * rules, builds small edge-case ZIPs, drives the history UI, and writes PNG snapshots and a text
 * summary. A failed check throws an Exception carrying its message and ends the run.
 */
using Microsoft.Win32;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.IO.Path;

public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// Needs at least one row, because First and Last throw on an empty list. The finished chart is
    /// appended as the last child of historyContent.
    /// </summary>
    private void BuildHistoryChart(List<HistoryTournament> rows, string currency)
    {
        var culture = CultureInfo.GetCultureInfo("es-AR");
        // Several tournaments on the same calendar day collapse into one point, and the days run
        // in ascending order.
        var days = rows.GroupBy(t => t.Started.Date).OrderBy(g => g.Key).ToArray();
        // The series starts at zero one day before the first played day, so the first day's result
        // shows as a rise or drop from zero.
        var first = days.First().Key.AddDays(-1);
        var last = days.Last().Key;
        decimal cumulative = 0;
        var samples = new List<(DateTime Date, decimal Value)> { (first, 0m) };
        foreach (var day in days)
        {
            // When days were skipped, a point at the previous total is added the day before the
            // next played day. The curve then stays flat over the gap instead of sloping. Example:
            // days Jan 1 and Jan 4 give samples Dec 31 = 0, Jan 1, Jan 3 (same value as Jan 1) and
            // Jan 4.
            if (day.Key > samples.Last().Date.AddDays(1))
                samples.Add((day.Key.AddDays(-1), cumulative));
            cumulative += day.Sum(t => t.Net);
            samples.Add((day.Key, cumulative));
        }
        // The value range always includes zero, so the zero line is on the chart even when every
        // total is positive or negative.
        decimal low0 = Math.Min(0, samples.Min(p => p.Value)), high0 = Math.Max(0, samples.Max(p => p.Value));
        // A flat series (every sample 0) would give a zero span and a zero step, so the range is
        // forced to -1..1.
        decimal span0 = high0 - low0; if (span0 == 0) { low0 = -1; high0 = 1; span0 = 2; }
        // Aims for about five grid intervals. raw is the span divided by 5, pow is its power of
        // ten and f its mantissa in [1,10). Example: span 730 gives raw 146, pow 100 and f 1.46.
        double raw = (double)(span0 / 5m), pow = Math.Pow(10, Math.Floor(Math.Log10(raw))), f = raw / pow;
        // The mantissa is rounded up to 1, 2, 5 or 10. In the example f 1.46 becomes 2, so step =
        // 200.
        decimal step = (decimal)((f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10) * pow); if (step <= 0) step = 1;
        // Bounds are widened outward to whole steps. Example: low0 -130 and high0 600 with step
        // 200 give -200..600.
        decimal low = Math.Floor(low0 / step) * step, high = Math.Ceiling(high0 / step) * step;
        if (low == high) high = low + step;
        var canvas = new Canvas { Width = 1060, Height = 390, Background = B("#151A26") };

        // Maps a date to x from 112 (the day before the first played day) to 1010 (the last day),
        // across 898 pixels.
        double Px(DateTime d) => 112 + (d - first).TotalDays / Math.Max(1, (last - first).TotalDays) * 898;
        // Maps a value to y: low sits on the axis at 310 and high at 60, so larger values are
        // higher.
        double Py(decimal v) => 310 - (double)((v - low) / (high - low) * 250);
        void AddText(string text, double x, double y, int size, string color)
        {
            var label = Text(text, size, color, false);
            Canvas.SetLeft(label, x); Canvas.SetTop(label, y); canvas.Children.Add(label);
        }
        void LineC(double x1, double y1, double x2, double y2, string color, bool dashed)
        {
            var line = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = B(color), StrokeThickness = 1 };
            if (dashed) line.StrokeDashArray = new DoubleCollection { 4, 4 };
            canvas.Children.Add(line);
        }

        AddText("Beneficio neto acumulado (" + currency + ")", 112, 18, 14, "#DED5ED");
        // Decimal arithmetic keeps v exact, so the loop lands on high and on zero when zero is a
        // multiple of step. Zero gets a solid, brighter line and the rest are dashed.
        for (decimal v = low; v <= high; v += step)
        {
            double y = Py(v); LineC(112, y, 1010, y, v == 0 ? "#8A789F" : "#302D40", v != 0);
            // Value labels go right-aligned into a 96-pixel column left of the axis at x 112,
            // shifted up 8 to centre on their line.
            var tick = Text(v.ToString("N2", culture), 12, "#BCB4CB", false);
            tick.Width = 96; tick.TextAlignment = TextAlignment.Right;
            Canvas.SetLeft(tick, 0); Canvas.SetTop(tick, y - 8); canvas.Children.Add(tick);
        }
        LineC(112, 60, 112, 310, "#80738F", false);
        LineC(112, 310, 1010, 310, "#80738F", false);
        int totalDays = (int)(last - first).TotalDays;
        // At most six date labels (indices 0..5), and fewer when the range spans fewer days.
        // Example: 2 days gives ticks at 0, 1 and 2.
        int tickCount = Math.Min(5, totalDays);
        for (int i = 0; i <= tickCount; i++)
        {
            // Offsets are rounded to whole days. Example: totalDays 10 with 5 ticks gives offsets
            // 0, 2, 4, 6, 8 and 10.
            var date = first.AddDays((int)Math.Round((double)(totalDays * i) / Math.Max(1, tickCount)));
            double x = Px(date);
            LineC(x, 310, x, 316, "#80738F", false);
            AddText(date.ToString("dd/MM/yyyy"), x - 35, 325, 11, "#A9A4BA");
        }
        AddText("Fecha del torneo · día / mes / año", 453, 365, 13, "#C7BCD7");

        // Equity curve and its daily points.
        var line = new Polyline { Stroke = B(cumulative >= 0 ? "#63DDBB" : "#EF8D9F"), StrokeThickness = 3 };
        // The polyline passes through every sample, including the flat gap points, and its colour
        // follows the final total's sign.
        foreach (var p in samples) line.Points.Add(new Point(Px(p.Date), Py(p.Value)));
        canvas.Children.Add(line);
        foreach (var p in samples)
        {
            // Dots ignore hit testing, so mouse moves over them still reach the canvas handlers.
            var dot = new Ellipse { Width = 7, Height = 7, Fill = B(cumulative >= 0 ? "#63DDBB" : "#EF8D9F"), IsHitTestVisible = false };
            Canvas.SetLeft(dot, Px(p.Date) - 3.5); Canvas.SetTop(dot, Py(p.Value) - 3.5); canvas.Children.Add(dot);
        }

        // Hover inspection: one nearest-date point, beneficio neto acumulado exacto + fecha.
        var guide = new Line { Y1 = 60, Y2 = 310, Stroke = B("#B49ADA"), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 3 }, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        // The guide, focus ring and hover box are added after the curve so they draw on top. They
        // start collapsed until the mouse moves.
        canvas.Children.Add(guide);
        var focus = new Ellipse { Width = 12, Height = 12, Fill = B("#E7DAFF"), Stroke = B("#8C64D4"), StrokeThickness = 2, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        canvas.Children.Add(focus);
        var hoverText = new TextBlock { Foreground = B("#F1EAFB"), FontSize = 13, TextWrapping = TextWrapping.Wrap };
        var hover = new Border { Child = hoverText, Width = 235, Padding = new Thickness(13), CornerRadius = new CornerRadius(10), Background = B("#2A223B"), BorderBrush = B("#8B6BB3"), BorderThickness = new Thickness(1), IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        canvas.Children.Add(hover);

        // The mouse x is clamped to the plot's 112..1010 range, then the sample with the closest x
        // is taken. Gap points can be picked too. On a tie, the stable OrderBy returns the earlier
        // sample.
        void ShowNearest(object _, MouseEventArgs __)
        {
            var pos = Mouse.GetPosition(canvas);
            var p = samples.OrderBy(s => Math.Abs(Px(s.Date) - Math.Max(112, Math.Min(1010, pos.X)))).First();
            double x = Px(p.Date), y = Py(p.Value);
            hoverText.Inlines.Clear();
            AddLine(hoverText, "Neto acumulado", 11, "#BDB5D2", false);
            // The currency symbol goes straight before the number with no space, formatted with
            // es-AR separators.
            AddLine(hoverText, currency + p.Value.ToString("N2", culture), 21, "#EFE4FF", true);
            AddLine(hoverText, p.Date.ToString("dd/MM/yyyy"), 12, "#D9CEE8", false);
            // The box is held left of x 1000 and at or below y 66 so it does not run past the
            // right edge or over the title.
            Canvas.SetLeft(hover, Math.Min(1000 - hover.Width, x + 14)); Canvas.SetTop(hover, Math.Max(66, y - 84));
            Canvas.SetLeft(focus, x - 6); Canvas.SetTop(focus, y - 6);
            foreach (var el in new UIElement[] { guide, focus, hover }) el.Visibility = Visibility.Visible;
            guide.X1 = guide.X2 = x;
        }
        // Leaving the canvas collapses all three hover elements together.
        void HideHover(object _, MouseEventArgs __) { foreach (var el in new UIElement[] { guide, focus, hover }) el.Visibility = Visibility.Collapsed; }
        canvas.MouseMove += ShowNearest;
        canvas.MouseLeave += HideHover;

        var panel = new StackPanel();
        panel.Children.Add(Text("Evolución de ganancias", 21, "#E8DDF8", true));
        panel.Children.Add(new TextBlock { Text = "Pasá el mouse por el gráfico para ver la fecha y el neto acumulado exacto · Cobros menos buy-ins y reentradas", TextWrapping = TextWrapping.Wrap, Foreground = B("#AAA1BB"), FontSize = 12, Margin = new Thickness(0, 8, 0, 18) });
        // The Viewbox scales the fixed-size canvas uniformly to the available width. The
        // hard-coded pixel positions above therefore stay proportional.
        panel.Children.Add(new Viewbox { Child = canvas, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Stretch });
        // The date range comes from the first and last rows in the order given. The closing figure
        // is the same cumulative value as the curve's last point.
        var summary = Text($"{rows.First().Started:dd/MM/yyyy} → {rows.Last().Started:dd/MM/yyyy}     •     Resultado acumulado: {currency}{cumulative.ToString("N2", culture)}", 12, "#C2B5D4", false);
        summary.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(summary);
        historyContent.Children.Add(new Border { Child = panel, Background = B("#151A26"), BorderBrush = B("#393047"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18), Padding = new Thickness(22), Margin = new Thickness(0, 0, 12, 8) });
    }

    // Appends one line of the chart's hover box, each with its own size, colour and weight.
    private static void AddLine(TextBlock target, string text, double size, string color, bool bold)
    {
        // A line break goes only between lines, so the first line has nothing above it.
        if (target.Inlines.Count > 0) target.Inlines.Add(new System.Windows.Documents.LineBreak());
        target.Inlines.Add(new System.Windows.Documents.Run(text) { FontSize = size, Foreground = B(color), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal });
    }

    /// <summary>
    /// Expects a ZIP holding exactly 240 summaries. Replaces historyBook.Tournaments, saves the
    /// history, and writes ZIPs under root and images and text under AppContext.BaseDirectory.
    /// </summary>
    internal void VerifyTournamentHistory(string zip)
    {
        void Check(bool condition, string message) { if (!condition) throw new Exception(message); }
        // The first import goes into an empty book, so every summary should be new and none should
        // be reported as an issue.
        var first = TournamentHistoryRules.Import(zip, new());
        Check(first.Added.Count == 240 && first.Issues.Count == 0, "Expected all 240 supplied tournament summaries: " + string.Join(";", first.Issues));
        // Storing the result lets the next import of the same ZIP find every ID already present.
        historyBook.Tournaments = first.Added;
        var repeated = TournamentHistoryRules.Import(zip, historyBook);
        Check(repeated.Added.Count == 0 && repeated.Duplicates == 240, "Duplicate ZIP changed totals");
        var rebuy = historyBook.Tournaments.First(t => t.Reentries > 0);
        // Each reentry is charged again: cost and rake both scale by entries (reentries + 1).
        // Example: buy-in 10 with 2 reentries costs 30.
        Check(rebuy.Cost == rebuy.BuyIn * (rebuy.Reentries + 1) && rebuy.Rake == rebuy.Fee * (rebuy.Reentries + 1), "Reentry costs/rake");
        Check(historyBook.Tournaments.Count(t => t.Currency == "¥") == 1, "Currency isolation");
        Check(historyBook.Tournaments.Count(t => t.Tickets > 0) == 2, "Tickets should not become cash");
        Check(historyBook.Tournaments.Single(t => t.Advanced).Cash == 40, "Advanced stage cash retained");
        Check(historyBook.Tournaments.Where(t => t.Cash > 0 && t.Tickets == 0).All(t => t.Itm is null), "Bounty incorrectly implies ITM");
        // With 100 players, position 91 counts as early but 90 does not, 10 counts as late but 11
        // does not, and positions up to 15 count as estimated ITM. An advanced stage is never
        // estimated ITM.
        var boundary = new HistoryTournament { Players = 100, Position = 90 };
        Check(!boundary.Early, "Early boundary"); boundary.Position = 91; Check(boundary.Early, "Early threshold");
        boundary.Position = 10; Check(boundary.Late, "Late boundary"); boundary.Position = 11; Check(!boundary.Late, "Late threshold");
        boundary.Position = 15; Check(TournamentHistoryRules.EstimatedItm(boundary), "15% ITM boundary must count");
        boundary.Position = 16; Check(!TournamentHistoryRules.EstimatedItm(boundary), "Outside 15% must not count");
        boundary.Position = 1; boundary.Advanced = true; Check(!TournamentHistoryRules.EstimatedItm(boundary), "Classified stage is not a finished tournament");
        Check(historyBook.Tournaments.Count(t => t.Currency == "$" && TournamentHistoryRules.EstimatedItm(t)) == 38, "Independent 15% ITM estimate differs");
        var streak = new List<HistoryTournament>();
        // Builds one tournament per calendar day with buy-in 10, so cash 20 wins, 10 breaks even
        // and 0 loses.
        void Day(int day, decimal cash) { streak.Add(new() { Started = new DateTime(2026,1,day), BuyIn=10, Cash=cash }); }
        // Jan 3 is left out, so the calendar gap is part of what the four expected streak values
        // of 2 depend on.
        Day(1,20); Day(2,20); Day(4,20); Day(5,10); Day(6,10); Day(7,0); Day(8,0);
        var streaks = TournamentHistoryRules.Streaks(streak);
        Check(streaks.Item1==2 && streaks.Item2==2 && streaks.Item3==2 && streaks.Item4==2, "Calendar streaks/gaps");
        // A save followed by a load from HistoryPath must round-trip all 240 tournaments.
        SaveHistory(); var reloaded = TournamentHistoryRules.Load(HistoryPath);
        Check(reloaded.Tournaments.Count == 240, "Persistence");

        var edge = Path.Combine(root, "edge-cases.zip");
        // The ZIP holds two entries with identical summary text and one that is not a summary. The
        // expected result is one added, one duplicate and one issue.
        using (var builder = ZipFile.Open(edge, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(builder.CreateEntry("same.txt").Open())) writer.Write(first.Added[0].Raw);
            using (var copy = new StreamWriter(builder.CreateEntry("other-copy.txt").Open())) copy.Write(first.Added[0].Raw);
            using (var malformed = new StreamWriter(builder.CreateEntry("malformed.txt").Open())) malformed.Write("Not a tournament");
        }
        // Duplicate summaries inside one ZIP and malformed text.
        var withinZip = TournamentHistoryRules.Import(edge, new());
        Check(withinZip.Added.Count == 1 && withinZip.Duplicates == 1 && withinZip.Issues.Count == 1, "Within-zip duplicates/malformed summaries");
        var conflictZip = Path.Combine(root, "conflict.zip");
        using (var builder = ZipFile.Open(conflictZip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(builder.CreateEntry("changed.txt").Open())) writer.Write(first.Added[0].Raw + "\nChanged summary");
        var conflict = TournamentHistoryRules.Import(conflictZip, historyBook);
        Check(conflict.Added.Count == 0 && conflict.Duplicates == 1 && conflict.Issues.Count == 1, "Conflicting ID was silently replaced");
        var incremental = Path.Combine(root, "second.zip");
        using (var builder = ZipFile.Open(incremental, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(builder.CreateEntry("new.txt").Open())) writer.Write(first.Added[0].Raw.Replace(first.Added[0].Key.Substring(3), "999999999"));
        var second = TournamentHistoryRules.Import(incremental, historyBook);
        Check(second.Added.Count == 1 && second.Duplicates == 0, "New ZIP must add its new ID");
        // Both ends of the filter are the same day, so the three expected rows show that the
        // filter includes both ends.
        RefreshHistoryCurrencies(); historyFrom.SelectedDate = new DateTime(2026, 10, 25); historyTo.SelectedDate = new DateTime(2026, 10, 25); RenderTournamentHistory();
        Check(historyTable.Items.Count == 3, "Calendar date filtering must be inclusive");
        // Clears the filters so the following checks see the whole table.
        historyFrom.SelectedDate = historyTo.SelectedDate = null;
        ShowTournamentHistory(); UpdateLayout();
        Check(historyBook.Tournaments.All(t => t.Speed is "Regular" or "Turbo" or "Hyper"), "Speed classification");
        Check(historyBook.Tournaments.Where(t => t.Speed == "Regular").All(t => t.Turbo == false), "Regular titles must not require confirmation");
        Check(historyBook.Tournaments.First().Day == "25/10/2026", "Argentine date format");
        Check(historyPanel.Visibility == Visibility.Visible && historyNav.Background != Brushes.Transparent, "Navigation selection");
        // 239 is the dollar row count: the 240 stored tournaments less the one in yen (Import
        // leaves the book as it is, so the conflict and second ZIPs added nothing).
        Check(historyTable.Items.Count == 239, "Dollar table rows");
        // Toggling compact mode on and off exercises the sidebar before navigation is checked.
        SetSidebarCompact(true); SetSidebarCompact(false);
        ShowStreamMoments(); Check(historyPanel.Visibility == Visibility.Collapsed, "Panel navigation overlap");
        ShowTournamentHistory(); UpdateLayout();
        // Snapshots the whole window at 96 DPI using its current rendered size, so UpdateLayout
        // must have run first.
        var image = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32); image.Render(this);
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image));
        using (var output = File.Create(Path.Combine(AppContext.BaseDirectory, "history-preview.png"))) encoder.Save(output);

        // Scroll the outer history panel to the chart.
        var scroller = (ScrollViewer)historyPanel.Children[0];
        // The chart is the last Border because BuildHistoryChart appends it after the other
        // history content.
        var chart = historyContent.Children.OfType<Border>().Last();
        // TranslatePoint gives the chart's offset inside the scroll content, which is used
        // directly as the scroll position.
        scroller.ScrollToVerticalOffset(chart.TranslatePoint(new Point(0, 0), (UIElement)scroller.Content).Y);
        UpdateLayout();
        var chartImage = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32); chartImage.Render(this);
        var chartEncoder = new PngBitmapEncoder(); chartEncoder.Frames.Add(BitmapFrame.Create(chartImage));
        using (var output = File.Create(Path.Combine(AppContext.BaseDirectory, "history-chart-preview.png"))) chartEncoder.Save(output);

        // Scrolls so the table sits 70 pixels below the top of the view.
        scroller.ScrollToVerticalOffset(historyTable.TranslatePoint(new Point(0, 0), (UIElement)scroller.Content).Y - 70);
        UpdateLayout();
        var tableImage = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32); tableImage.Render(this);
        var tableEncoder = new PngBitmapEncoder(); tableEncoder.Frames.Add(BitmapFrame.Create(tableImage));
        using (var output = File.Create(Path.Combine(AppContext.BaseDirectory, "history-table-preview.png"))) tableEncoder.Save(output);
        historyFrom.IsDropDownOpen = true; Check(historyFrom.IsDropDownOpen, "Calendar must open");
        historyFrom.IsDropDownOpen = false;
        var evidence = new List<string> { "PASS: 240 supplied summaries imported; duplicate ZIP and internal duplicates omitted; reentries and rake; currencies; tickets; advanced stage cash; bounty ITM unknown; percentile boundaries; calendar streaks; persistence; UI navigation and compact menu." };
        // The totals come from the reloaded book, so they reflect the 240 saved tournaments, split
        // by currency so amounts are never mixed.
        foreach (var group in reloaded.Tournaments.GroupBy(t => t.Currency)) evidence.Add($"{group.Key}: tournaments={group.Count()}, entries={group.Sum(t => t.Entries)}, invested={group.Sum(t => t.Cost)}, rake={group.Sum(t => t.Rake)}, cash={group.Sum(t => t.Cash)}, tickets={group.Sum(t => t.Tickets)}, net={group.Sum(t => t.Net)}");
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "history-validation.txt"), evidence);
    }
}
