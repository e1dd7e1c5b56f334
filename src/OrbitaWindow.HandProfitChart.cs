/*
 * Builds a framed cumulative-profit chart in big blinds from a list of hand records, drawn as four
 * polylines on a fixed 1060×350 canvas inside a Viewbox. Records are first sorted by start time
 * and id, then summed into four running totals that share one y scale, rounded out to a 1-2-5
 * step. A HandChartHover object receives the totals, the scale and the hover elements, and the
 * canvas mouse handlers route to its show and hide methods. Checkboxes under the chart switch each
 * polyline's visibility on and off independently.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using Drawing = System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using WinForms = System.Windows.Forms;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// Every record must have NetBB set, because its .Value is read without a null check. An empty
    /// list gives one zero point per series and a -1 to 1 scale.
    /// </summary>
    private FrameworkElement BuildHandProfitChart(List<HandAnalysisRecord> input)
    {
        // Sorting by Id with an ordinal comparison breaks ties between hands that share a start
        // time, so the order is deterministic.
        var rows = input.OrderBy(h => h.Started).ThenBy(h => h.Id, StringComparer.Ordinal).ToArray();
        int count = rows.Length;
        // Each series has count+1 slots: slot 0 stays at zero as the origin, and slot i holds the
        // total after the i-th hand.
        var values = new double[4][];
        for (int i = 0; i < 4; i++) values[i] = new double[count + 1];
        // Curvas acumuladas sobre la cronología real de manos, en la unidad elegida (BB).
        for (int i = 1; i <= count; i++)
        {
            var row = rows[i - 1];
            double net = (double)row.NetBB!.Value;
            values[0][i] = values[0][i - 1] + net;
            // When AdjustedBB is absent, the plain NetBB is used, so this series only departs from
            // series 0 on adjusted hands.
            values[1][i] = values[1][i - 1] + (double)(row.AdjustedBB ?? row.NetBB!.Value);
            // Series 2 and 3 split each hand's net by AtShowdown, so at every index they add up to
            // series 0.
            values[2][i] = values[2][i - 1] + (row.AtShowdown ? net : 0);
            values[3][i] = values[3][i - 1] + (row.AtShowdown ? 0 : net);
        }
        string[] col = { "#69DF8E", "#E5DC4D", "#A7ADB8", "#F07982" };
        string[] labels = { "Ganado", "All-in EV · estimado", "Con showdown", "Sin showdown" };
        // La escala vertical se calcula desde los datos y nunca se corta:
        // si todos los valores son cero se da un cero neutral visible.
        double minimum = values.Min(v => v.Min()), maximum = values.Max(v => v.Max());
        double range = maximum - minimum; if (range == 0) { minimum = -1; maximum = 1; range = 2; }
        // For example, a range of 37 gives rough 7.4, power 1 and fraction 7.4, so step becomes
        // 10.
        double rough = range / 5, power = Math.Pow(10, Math.Floor(Math.Log10(rough))), fraction = rough / power;
        double step = (fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10) * power;
        // Continuing the example, a minimum of -12 and a maximum of 25 widen to -20 and 30, which
        // gives gridlines every 10 from -20 to 30.
        minimum = Math.Floor(minimum / step) * step; maximum = Math.Ceiling(maximum / step) * step;
        var canvas = new Canvas { Width = 1060, Height = 350, Background = B("#151C25") };
        // Math.Max keeps a zero hand count from dividing by zero.
        double X(int i) => 28 + (944.0 / Math.Max(1, count)) * i;
        // Y maps the widened minimum to y=280 and the maximum to y=38. It reads minimum and
        // maximum when called, so it uses the widened values set above.
        double Y(double v) => 280 - ((v - minimum) / (maximum - minimum)) * 242;
        void Caption(string text, double x, double y, int size, string color)
        {
            var block = Text(text, size, color, false);
            Canvas.SetLeft(block, x); Canvas.SetTop(block, y); canvas.Children.Add(block);
        }
        void Line(double x1, double y1, double x2, double y2, string color, bool dashed)
        {
            var segment = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = B(color), StrokeThickness = 1, IsHitTestVisible = false };
            if (dashed) segment.StrokeDashArray = new DoubleCollection { 2, 4 };
            canvas.Children.Add(segment);
        }
        Caption("Resultado acumulado · BB", 28, 6, 12, "#C9C3D5");
        // The small tolerance keeps the top gridline when repeatedly adding step drifts slightly
        // past maximum.
        for (double v = minimum; v <= maximum + step * .001; v += step)
        {
            double y = Y(v);
            // The zero line is drawn solid and lighter, while every other gridline is dashed.
            Line(28, y, 944, y, v == 0 ? "#7B7B88" : "#303847", v != 0); 
            var label = Text(v.ToString("N0", HandCulture), 11, HandSignedColor(v), false); label.Width = 92; label.TextAlignment = TextAlignment.Left;
            Canvas.SetLeft(label, 956); Canvas.SetTop(label, y - 7); canvas.Children.Add(label);
        }
        Line(944, 38, 944, 280, "#697081", false);
        Line(28, 280, 944, 280, "#697081", false);
        // Indicadores temporales en posiciones equidistantes reales del eje.
        int xTicks = Math.Min(5, count);
        // With 12 hands, the five ticks land on indices 0, 2, 5, 7, 10 and 12 after rounding.
        for (int i = 0; i <= xTicks; i++) { int index = (int)Math.Round(count * i / (double)xTicks); double x = X(index); Line(x, 280, x, 285, "#697081", false); Caption(HandN(index), x - 13, 293, 11, "#A6A4B4"); }
        Caption("Manos · orden cronológico", 450, 328, 12, "#BDB5CC");
        // The hover state is held by the chart's own HandChartHover, so ShowGraphHover handed out
        // through Tag moves the guide of this chart and no other.
        var chart = new HandChartHover { count = count, minimum = minimum, maximum = maximum, canvas = canvas, values = values, rows = rows };
        Polyline[] lines; Line guide; Ellipse[] markers; TextBlock hoverTitle, hoverNote; TextBlock[] hoverValues; Border hover;
        lines = new Polyline[4]; 
        for (int v = 0; v < 4; v++)
        {
            lines[v] = new Polyline { Stroke = B(col[v]), StrokeThickness = v < 2 ? 1.8 : 1.3, IsHitTestVisible = false };
            // Each polyline starts at the origin point and gets one vertex per hand.
            for (int i = 0; i <= count; i++) lines[v].Points.Add(new Point(X(i), Y(values[v][i])));
            canvas.Children.Add(lines[v]);
        }
        guide = new Line { Stroke = B("#B9ABCD"), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 3 }, Y1 = 38, Y2 = 280, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        canvas.Children.Add(guide);
        markers = new Ellipse[4]; for (int v = 0; v < 4; v++) { markers[v] = new Ellipse { Width = 7, Height = 7, Fill = B(col[v]), IsHitTestVisible = false, Visibility = Visibility.Collapsed }; canvas.Children.Add(markers[v]); }
        var panel = new StackPanel(); hoverTitle = Text("", 12, "#EAE4F4", true); hoverTitle.Margin = new Thickness(0, 0, 0, 12); panel.Children.Add(hoverTitle);
        hoverValues = new TextBlock[4];
        for (int v = 0; v < 4; v++) { var named = new Grid { Margin = new Thickness(0, 0, 0, 8) }; named.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); named.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); var series = Text("● " + labels[v], 11, col[v], false); series.VerticalAlignment = VerticalAlignment.Center; named.Children.Add(series); hoverValues[v] = Text("", 12, "#EAE4F4", true); hoverValues[v].Margin = new Thickness(10, 0, 0, 0); Grid.SetColumn(hoverValues[v], 1); named.Children.Add(hoverValues[v]); panel.Children.Add(named); }
        hoverNote = Text("EV sin ajuste en esta mano.", 11, "#B9AFCC", false); hoverNote.Visibility = Visibility.Collapsed; panel.Children.Add(hoverNote);
        hover = new Border { Child = panel, Width = 300, Padding = new Thickness(14), CornerRadius = new CornerRadius(10), Background = B("#282535"), BorderBrush = B("#8A729F"), BorderThickness = new Thickness(1), IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        Panel.SetZIndex(hover, 100); canvas.Children.Add(hover);
        // chart is created before the hover elements exist, so these references are filled in
        // here, ahead of attaching the mouse handlers.
        chart.lines = lines; chart.guide = guide; chart.markers = markers; chart.hoverTitle = hoverTitle; chart.hoverValues = hoverValues; chart.hoverNote = hoverNote; chart.hover = hover;
        void HideGraphHover() => chart.HideHover();
        void ShowGraphHover(int index) => chart.ShowHover(index);
        // The guide snaps to the nearest hand's point rather than following the pointer's x.
        void UpdateGraphHover(int nearest, double x) => ShowGraphHover(Math.Clamp(nearest, 0, count));
        canvas.MouseLeave += (_, _) => HideGraphHover();
        // nearest rounds the pointer's x back to a hand index: with 100 hands, x=500 gives
        // 472*100/944 = 50. The hover hides when there are hands and the pointer is more than 18
        // px from that hand's x, or when the pointer leaves the y band from 32 to 286.
        canvas.MouseMove += (_, e) => { var p = e.GetPosition(canvas); int nearest = (int)Math.Round((p.X - 28) * count / 944.0); if (count > 0 && Math.Abs(X(Math.Clamp(nearest, 0, count)) - p.X) > 18 || p.Y < 32 || p.Y > 286) { HideGraphHover(); return; } UpdateGraphHover(nearest, p.X); };
        // canvas.Tag carries ShowGraphHover only when args contains this switch, which lets
        // outside code drive the hover by hand index.
        if (args.Contains("--verify-profile-design")) canvas.Tag = new Action<int>(ShowGraphHover);
        var stack = new StackPanel();
        stack.Children.Add(new Viewbox { Child = canvas, Stretch = Stretch.Uniform });
        var controls = new WrapPanel { Margin = new Thickness(4, 10, 0, 0) };
        // series copies v so that each handler toggles its own line. The for loop's variable is
        // shared by all the lambdas and would be 4 when they run.
        for (int v = 0; v < 4; v++) { int series = v; var check = new CheckBox { Content = "● " + labels[v], IsChecked = true, Foreground = B(col[v]), FontSize = 12, Margin = new Thickness(0, 0, 24, 8) }; check.Checked += (_, _) => lines[series].Visibility = Visibility.Visible; check.Unchecked += (_, _) => lines[series].Visibility = Visibility.Collapsed; controls.Children.Add(check); }
        stack.Children.Add(controls);
        return new Border { Child = stack, CornerRadius = new CornerRadius(15), BorderBrush = B("#333949"), BorderThickness = new Thickness(1), Background = B("#151C25"), Padding = new Thickness(14) };
    }
}
