using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Interop;
using Media = System.Windows.Media;
using Shapes = System.Windows.Shapes;
using WinForms = System.Windows.Forms;

sealed partial class OrbitaWindow : Window
{
    sealed class HandChartHover
    {
        public int count;
        public double minimum;
        public double maximum;
        public Canvas canvas = null!;
        public Shapes.Line guide = null!;
        public Border hover = null!;
        public Ellipse[] markers = [];
        public double[][] values = [];
        public Polyline[] lines = [];
        public TextBlock[] hoverValues = [];
        public TextBlock hoverTitle = null!;
        public HandAnalysisRecord[] rows = [];
        public TextBlock hoverNote = null!;

        /// <summary>
        /// This maps point indexes 0..count onto x = 28..944.
        /// </summary>
        public double X(int i) => 28 + i * 916d / count;

        /// <summary>
        /// This maps minimum to y = 280 and maximum to y = 38 (a 242 px band), with larger values
        /// drawn higher.
        /// </summary>
        public double Y(double value) => 280 - (value - minimum) / (maximum - minimum) * 242;

        public void DrawLabel(string value, double x, double y, int size = 11, string color = "#A6A4B4")
        {
            var label = Text(value, size, color, false);
            Canvas.SetLeft(label, x);
            Canvas.SetTop(label, y);
            canvas.Children.Add(label);
        }

        public void DrawLine(double x1, double y1, double x2, double y2, string color, bool dashed = false)
        {
            var line = new Shapes.Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = B(color), StrokeThickness = 1 };
            if (dashed) line.StrokeDashArray = new Media.DoubleCollection { 3, 4 };
            canvas.Children.Add(line);
        }

        public void HideHover()
        {
            guide.Visibility = hover.Visibility = Visibility.Collapsed;
            foreach (var marker in markers) marker.Visibility = Visibility.Collapsed;
        }

        public void ShowHover(int index)
        {
            var x = X(index);
            guide.X1 = guide.X2 = x;
            guide.Visibility = Visibility.Visible;
            // This assumes exactly four series. The markers, values, lines and hoverValues arrays
            // each need at least four entries.
            for (int series = 0; series < 4; series++)
            {
                Canvas.SetLeft(markers[series], x - 3.5);
                Canvas.SetTop(markers[series], Y(values[series][index]) - 3.5);
                // Each marker copies its series line's visibility, so unchecked series show no
                // point.
                markers[series].Visibility = lines[series].Visibility;
                // Values within ±0.005 are shown as 0, so rounding never prints "-0.00" or colours
                // it as a loss.
                var value = Math.Abs(values[series][index]) < .005 ? 0 : values[series][index];
                hoverValues[series].Text = value.ToString("N2", HandCulture) + " BB";
                hoverValues[series].Foreground = B(HandSignedColor(value));
            }
            // Point 0 is the starting balance before any hand, so point i describes rows[i - 1].
            hoverTitle.Text = "Mano " + HandN(index) + " / " + HandN(count) + (index > 0 ? " · " + rows[index - 1].Started.ToString("dd/MM/yyyy") : " · Inicio");
            // The note is shown only for a hand that could have an EV value but has none computed.
            hoverNote.Visibility = index > 0 && rows[index - 1].EVCandidate && !rows[index - 1].EVComputed ? Visibility.Visible : Visibility.Collapsed;
            hover.Visibility = Visibility.Visible;
            hover.Measure(new Size(300, double.PositiveInfinity));
            // Past the middle (x > 486) the tooltip flips to the left of the guide. The clamp to
            // 28..644 keeps the roughly 300 px box inside the plot.
            Canvas.SetLeft(hover, Math.Clamp(x > 486 ? x - 318 : x + 18, 28, 644));
            Canvas.SetTop(hover, 48);
        }

        public void OnMouseLeave(object sender, MouseEventArgs e) => HideHover();

        public void OnMouseMove(object sender, MouseEventArgs e)
        {
            var position = e.GetPosition(canvas);
            // Outside the plot rectangle the hover is hidden instead of snapping to an edge point.
            if (position.X < 28 || position.X > 1044 || position.Y < 38 || position.Y > 280)
            {
                HideHover();
                return;
            }
            // This picks the nearest hand point, where index 0 is the start. With count 100 and X
            // = 486, (486 − 28) / 916 × 100 = 50. The result is clamped to 0..count, so there are
            // count + 1 points.
            ShowHover(Math.Clamp((int)Math.Round((position.X - 28) / 916 * count), 0, count));
        }
    }

    sealed class HandChartSeries
    {
        public int series;
        public HandChartHover chart = null!;

        public void OnChecked(object sender, RoutedEventArgs e)
        {
            chart.lines[series].Visibility = Visibility.Visible;
            // Hiding the hover after a toggle avoids leaving a marker for a series that just
            // disappeared.
            chart.HideHover();
        }

        public void OnUnchecked(object sender, RoutedEventArgs e)
        {
            chart.lines[series].Visibility = Visibility.Collapsed;
            chart.HideHover();
        }
    }

    sealed class WindowCapture
    {
        public Random random = null!;
        public OrbitaWindow window = null!;

        public int RandomKey(int _) => random.Next();

        public void Save(string name)
        {
            // The size is truncated to whole pixels at 96 DPI.
            var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var file = File.Create(System.IO.Path.Combine(AppContext.BaseDirectory, name));
            encoder.Save(file);
        }
    }

    sealed class PotArea
    {
        public double height;
        public double width;

        /// <summary>
        /// Only words between 12% and 94% of the image height are considered, which excludes the
        /// top and bottom bands.
        /// </summary>
        public bool Contains(PotOcrWord w) => w.Y > height * .12 && w.Y < height * .94;
    }

    sealed class PotLabel
    {
        public PotOcrWord word = null!;
        public PotArea area = null!;

        /// <summary>
        /// A word counts as on the same line if its top is within max(3 px, 35% of the label
        /// height) of the label and it starts no more than 18% of the area width to the right.
        /// </summary>
        public bool OnSameLine(PotOcrWord w) => Math.Abs(w.Y - word.Y) < Math.Max(3, word.Height * .35) && w.X >= word.X && w.X < word.X + area.width * .18;

        public bool IsWideGap(double gap) => gap > word.Height;
    }

    sealed class PotValue
    {
        public double center;
        public PotLabel label = null!;

        /// <summary>
        /// The value must start below 70% of the label's height, lie within 7.5% of the area
        /// height, and be centred within 8% of the area width of the label centre. It must also be
        /// a plain number with an optional "." or "," decimal part and an optional "BB" suffix,
        /// case-insensitive.
        /// </summary>
        public bool IsBelowLabel(PotOcrWord w) => w.Y > label.word.Y + label.word.Height * .7 && w.Y < label.word.Y + label.area.height * .075 && Math.Abs(w.X + w.Width / 2 - center) < label.area.width * .08 && Regex.IsMatch(w.Text, "^\\d+(?:[.,]\\d+)?(?:BB)?$", RegexOptions.IgnoreCase);
    }

    sealed class LayoutEditor
    {
        public OrbitaWindow window = null!;
        public Button continueSub = null!;

        public void OnSizeChanged(object sender, SizeChangedEventArgs e) => window.RenderLayout();

        public void AddSlot()
        {
            if (window.layoutScreen.SelectedItem is not MonitorInfo monitor) return;
            var slot = window.MeasuredSlot(monitor.Id, window.layoutRoom.SelectedItem as string ?? "");
            var bounds = window.LayoutBounds(monitor.Id);
            // A new slot is one column wide, and its height is converted back to a fraction of the
            // monitor height. It is placed at the origin and then packed.
            slot.Width = 1d / window.ReadLayoutColumns();
            slot.Height = SlotHeight(slot, slot.Width * bounds.Width) / bounds.Height;
            slot.X = 0;
            slot.Y = 0;
            window.draftSlots.Add(slot);
            // If packing this monitor's slots fails, the slot is removed again, so the draft never
            // keeps a slot that does not fit.
            if (!window.PackSlots(monitor.Id, window.draftSlots.Where(x => x.Monitor == monitor.Id)))
            {
                window.draftSlots.Remove(slot);
                return;
            }
            // The selection moves to the new slot only after packing succeeded.
            window.selectedSlot = window.draftSlots.Count - 1;
            window.RenderLayout();
        }

        public void RemoveSlot()
        {
            if (window.selectedSlot >= 0 && window.selectedSlot < window.draftSlots.Count)
            {
                window.draftSlots.RemoveAt(window.selectedSlot);
                // The selection is cleared because removal shifts the indexes of later slots.
                window.selectedSlot = -1;
                window.RenderLayout();
            }
        }

        public void ClearLayout()
        {
            window.profileSaveFeedback.Text = "";
            window.draftSlots.Clear();
            window.graphicEnabled.IsChecked = false;
            window.layoutCount.Clear();
            window.layoutColumns.Clear();
            window.layoutName.Clear();
            window.selectedSlot = -1;
            window.RenderLayout();
        }

        public void SaveProfile()
        {
            if (string.IsNullOrWhiteSpace(window.layoutName.Text))
            {
                window.CaptureFeedback("Ingresá un nombre para el perfil.");
                return;
            }
            // Saving a profile always turns on the graphic layout.
            window.graphicEnabled.IsChecked = true;
            window.SaveNamedProfile(window.layoutName.Text);
        }

        public void ApplyAndArrange()
        {
            window.graphicEnabled.IsChecked = true;
            // Arrange is sent only when the settings were applied.
            if (window.ApplySettings()) window.Send("arrange", null);
        }

        public void OnEditingChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            continueSub.Visibility = window.editingSubprofile ? Visibility.Visible : Visibility.Collapsed;
            window.UpdateSubprofileGuide();
        }
    }

    sealed class LayoutRows
    {
        public LayoutSlot[] slots = [];
        public int cols;
        public double width;

        public double TotalHeight(double width)
        {
            double total = 0;
            for (int start = 0; start < slots.Length; start += cols)
            {
                // Slots are grouped into rows of cols, and each row is as tall as its tallest
                // slot. cols must be positive.
                total += slots.Skip(start).Take(cols).Max(slot => SlotHeight(slot, width));
            }
            return total;
        }

        public double Height(LayoutSlot slot) => SlotHeight(slot, width);
    }

    sealed class TableActionTest
    {
        public string report = "";
        public OrbitaWindow window = null!;

        public void Check(bool ok, string label)
        {
            if (!ok)
            {
                // A failure is logged together with the current broadcast status and then thrown,
                // which stops the run at the first failed check.
                File.AppendAllText(report, "FAIL " + label + " · " + window.obsStatus.Text + Environment.NewLine);
                throw new Exception(label);
            }
            File.AppendAllText(report, "PASS " + label + Environment.NewLine);
        }

        public void WaitForTableAction()
        {
            // A nested dispatcher frame keeps the UI pumping while it polls every 20 ms. It waits
            // until the broadcast action is no longer busy or 15 seconds have passed.
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
            var deadline = DateTime.UtcNow.AddSeconds(15);
            timer.Tick += (_, _) =>
            {
                if (!window.obsBusy || DateTime.UtcNow > deadline)
                {
                    timer.Stop();
                    frame.Continue = false;
                }
            };
            timer.Start();
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            // After a timeout obsBusy is still true, so this check fails.
            Check(!window.obsBusy, "table action completed without blocking UI");
        }

        public async void LoadSources()
        {
            // The busy flag is cleared in finally on every path. Only this load reports its
            // exceptions; the poll and reload below let them escape the async void method.
            window.SetBroadcastBusy(true);
            try
            {
                try
                {
                    await window.LoadBroadcastSources();
                }
                catch (Exception exception)
                {
                    window.BroadcastReadFailure(exception);
                }
            }
            finally
            {
                window.SetBroadcastBusy(false);
            }
        }

        public async void PollSources()
        {
            window.SetBroadcastBusy(true);
            try
            {
                await window.PollBroadcast();
            }
            finally
            {
                window.SetBroadcastBusy(false);
            }
        }

        public async void ReloadSources()
        {
            window.SetBroadcastBusy(true);
            try
            {
                await window.LoadBroadcastSources();
            }
            finally
            {
                window.SetBroadcastBusy(false);
            }
        }

        /// <summary>
        /// This requires at least two tables in the state.
        /// </summary>
        public void ShowSecondTable() => window.ShowTableInObs(window.state.Tables[1]);
    }

    sealed class TablePreviewMatch
    {
        public Table table = null!;

        public bool Matches(Preview x) => x.Table.Handle == table.Handle;
    }

    sealed class PerformanceToggles
    {
        public OrbitaWindow window = null!;
        public CheckBox live = null!;
        public CheckBox pause = null!;

        public void Save()
        {
            window.performanceOptions.LivePreviews = live.IsChecked.GetValueOrDefault();
            window.performanceOptions.PauseInBackground = pause.IsChecked.GetValueOrDefault();
            try
            {
                // The settings are written to a temporary file and then moved over the real one,
                // so the saved file is replaced only by a complete write. Only IO and permission
                // errors are reported.
                var temporary = window.PerformancePath + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(window.performanceOptions));
                File.Move(temporary, window.PerformancePath, true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                window.CaptureFeedback("No se pudo guardar el ajuste de rendimiento: " + exception.Message);
            }
            // Previews are updated even when saving failed, because the in-memory options already
            // changed.
            window.UpdatePreviews();
        }

        public void OnChanged(object sender, RoutedEventArgs e) => Save();
    }

    sealed class LayoutCapture
    {
        public OrbitaWindow window = null!;
        public WinForms.Screen screen = null!;

        public void Save(string name)
        {
            // Layout is forced first so the capture reflects pending changes.
            window.UpdateLayout();
            var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var file = File.Create(System.IO.Path.Combine(AppContext.BaseDirectory, name + ".png"));
            encoder.Save(file);
        }

        /// <summary>
        /// This lays out a 4 × 2 grid of quarter-width, half-height slots. For i = 5 the slot is at
        /// X = 0.25, Y = 0.5. An i of 8 or more falls below the screen.
        /// </summary>
        public LayoutSlot SlotAt(int i) => new() { Monitor = screen.DeviceName, X = i % 4 * .25, Y = i / 4 * .5, Width = .25, Height = .5 };
    }

    sealed class TableButtons
    {
        public OrbitaWindow window = null!;
        public Table table = null!;
        public Button more = null!;

        public Button Create(string title, Action action)
        {
            var button = Btn(title, action, false);
            button.Style = (Style)window.Resources[typeof(Button)];
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.VerticalAlignment = VerticalAlignment.Center;
            button.Height = 34;
            button.MinHeight = 34;
            button.MinWidth = 0;
            button.Padding = new Thickness(8, 0, 8, 0);
            button.FontSize = 12;
            button.FontWeight = FontWeights.Medium;
            button.Margin = new Thickness(3);
            return button;
        }

        public void Capture() => window.CaptureTable(table);

        /// <summary>
        /// The menu uses the preview's current Table for this handle when there is one, and falls
        /// back to the captured table otherwise.
        /// </summary>
        public void OnMore(object sender, RoutedEventArgs e) => window.OpenTableActionsMenu(more, window.previews.FirstOrDefault(p => p.Table.Handle == table.Handle)?.Table ?? table);
    }

    sealed class TableMenu
    {
        public ContextMenu menu = null!;
        public OrbitaWindow window = null!;
        public Table table = null!;

        public void Add(string title, Action action)
        {
            var item = new MenuItem { Header = OrbitaLanguage.T(title) };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        public void Capture() => window.CaptureTable(table);

        public void RestoreSize() => window.Send("restoreTableSize", new { handle = table.Handle });

        /// <summary>
        /// This sends the opposite of the pin state known locally.
        /// </summary>
        public void TogglePin() => window.Send("pin", new { handle = table.Handle, pinned = !table.Pinned });

        public void Feature() => window.Send("feature", new { handle = table.Handle });

        public void ResetRole() => window.Send("resetWindowRole", new { handle = table.Handle });

        public void ShowInObs() => window.ShowTableInObs(table);

        public void OpenMosaic() => window.OpenQuickMosaic(table);
    }

    sealed partial class WindowEvents
    {
        public OrbitaWindow window = null!;
        public string[] args = [];

        public void OnLanguageChanged(object? sender, EventArgs e)
        {
            window.ApplyLanguage();
            window.TranslatePresentation(false);
        }

        public void OnRestore(object? sender, EventArgs e) => window.Restore();

        public void OnArrange(object? sender, EventArgs e) => window.Send("arrange", null);

        public void OnToggleAuto(object? sender, EventArgs e) => window.ToggleAuto();

        public void OnExit(object? sender, EventArgs e) => window.Close();

        public void OnPreviewsChanged(object? sender, EventArgs e) => window.UpdatePreviews();

        public void OnSourceInitialized(object? sender, EventArgs e)
        {
            // The window handle must exist before the message hook and hotkey registration below,
            // which depend on it.
            window.hwnd = new WindowInteropHelper(window).Handle;
            MesaNative.SetCurrentProcessExplicitAppUserModelID("Orbita.TableOrganizer.Wpf");
            HwndSource.FromHwnd(window.hwnd)?.AddHook(new HwndSourceHook(window.Hook));
            window.ApplyRegisteredShortcuts(window.state.Preferences.Shortcuts);
            window.RegisterSoundHotkeys();
        }

        public void OnTick(object? sender, EventArgs e)
        {
            // Polling and sync stop on every tick while the license check fails.
            if (!window.CheckLicenseLifetime()) return;
            window.Poll();
            window.SyncFloatingProfiles();
            window.TranslatePresentation(false);
        }
    }
}
