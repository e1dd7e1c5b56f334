/*
 * Builds the tournament grid control: its construction, the session preview screens, the
 * clear-grid flow and small WPF helpers that the page-building code elsewhere in the class relies
 * on. The constructor sets `Store.Root` first, loads `settings`, copies overlay assets and
 * exports. It then lays out `feedback` and a scrolling `body`, renders the schedule page and
 * starts automatic start. Persisting goes through `Save`, which writes via `Store` and then asks
 * for an exchange-rate refresh. `Btn` and `Run` turn exceptions into `feedback` text, and
 * `ClearTournamentGrid` writes a backup before changing anything and restores the old values if
 * saving fails.
 */
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using FrameworkPath = System.IO.Path;

namespace OrbitaSchedule
{
    public partial class TournamentGridView : UserControl
    {
        /// <summary>
        /// Phase 2 hands off to the final-table preview. Otherwise two cards are built: a summary
        /// with metrics and a curve, then the session grid. The default of -1 shows both cards, 0
        /// shows only the summary and 1 shows only the grid. Any other value of 3 or more collapses
        /// both.
        /// </summary>
        private UIElement BuildSessionPreview(int phase = -1)
        {
            if (phase == 2) return BuildFinalTablePreview();
            var root = new StackPanel();
            var sessionSummary = SessionSummary.Calculate(settings);
            var screen = new StackPanel();
            var header = new DockPanel { Margin = new Thickness(0,0,0,16) };
            header.Children.Add(new TextBlock { Text = "SESIÓN ACTUAL · USD", FontSize = 24, FontWeight = FontWeights.Bold, Foreground = B("#E9E9EF") });
            header.Children.Add(new TextBlock { Text = "act. " + DateTime.Now.ToString("HH:mm"), Margin = new Thickness(14,0,10,0), Foreground = B("#9295A1"), FontSize = 17, HorizontalAlignment = HorizontalAlignment.Right });
            header.Children.Add(new TextBlock { Text = "Órbita", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = B("#C9AFFF"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(12,0,0,0) });
            screen.Children.Add(header);
            var metrics = new UniformGrid { Columns = 3 };
            // Each tuple is label, value text and colour, and three columns turn the six cells
            // into two rows. ITM gets a review marker when `UnconfirmedItm` is positive, and ROI
            // and NETO get a partial marker when `Partial` is set. A null ITM or ROI shows a dash,
            // and money cells show a dash while `ConversionPending` is set. The ROI colour follows
            // the sign of `Net`, not of ROI; for example, an ROI of 12.34 shows as "+12.3%".
            foreach ((string l, string v, string color) in new[] { ("TORNEOS", sessionSummary.Tournaments.ToString(), "#E9E9EF"), ("ITM" + (sessionSummary.UnconfirmedItm > 0 ? " · REVISAR" : ""), sessionSummary.Itm is { } i ? i.ToString("0.0") + "%" : "—", "#F6BC00"), ("ROI" + (sessionSummary.Partial ? " PARCIAL" : ""), sessionSummary.Roi is { } r ? (r >= 0 ? "+" : "") + r.ToString("0.0") + "%" : "—", sessionSummary.Net >= 0 ? "#26C66B" : "#ED575B"), ("INVERTIDO", sessionSummary.ConversionPending ? "—" : Dollars(sessionSummary.Invested), "#E9E9EF"), ("MEJOR COBRO", sessionSummary.ConversionPending ? "—" : Dollars(sessionSummary.BestCash), "#F6BC00"), ((sessionSummary.Partial ? "NETO PARCIAL" : "NETO"), sessionSummary.ConversionPending ? "—" : (sessionSummary.Net >= 0 ? "+" : "") + Dollars(sessionSummary.Net), sessionSummary.Net >= 0 ? "#26C66B" : "#ED575B") })
            {
                var panel = new StackPanel(); panel.Children.Add(new TextBlock { Text = l, FontSize = 13, Foreground = B("#9295A1"), FontWeight = FontWeights.SemiBold });
                panel.Children.Add(new TextBlock { Text = v, FontSize = 27, Foreground = B(color), FontWeight = FontWeights.Bold, Margin = new Thickness(0,5,0,0) });
                metrics.Children.Add(new Border { Background = B("#191D20"), CornerRadius = new CornerRadius(13), Padding = new Thickness(16), Margin = new Thickness(0,0,9,9), Child = panel });
            }
            screen.Children.Add(metrics);
            // A pending conversion shows a waiting note. Otherwise, if any current-session
            // tournament is not in USD, the summary gets a tooltip with the local time of the last
            // rate update, which is blank when `FxUpdatedUtc` is null.
            if (sessionSummary.ConversionPending) screen.Children.Add(T("Esperando cotización para convertir la sesión a USD. Los importes originales se conservan en la grilla.", 12));
            else if (settings.Tournaments.Any(t => t.SessionId == settings.CurrentSessionId && t.Currency != "USD")) screen.ToolTip = "Resumen convertido a USD con cotización de referencia del " + settings.FxUpdatedUtc?.ToLocalTime().ToString("dd/MM HH:mm") + ". Los torneos conservan su moneda.";
            // A curve with one value gets a trailing 0 so two points exist and a line can be
            // drawn. An empty curve ends up with a single point and therefore no segments.
            var pointsList = sessionSummary.Curve.ToList(); if (pointsList.Count < 2) pointsList.Add(0);
            // A flat curve would give a zero range and a division by zero, so the range becomes 1
            // and every point sits at the baseline.
            var lowest = pointsList.Min(); var range = pointsList.Max() - lowest; if (range == 0) range = 1;
            // Values map onto y from 64 (the lowest value) up to 10 (the highest), and x spreads
            // evenly over 0 to 800. For example, with points 0, 50 and 100, the middle point lands
            // at x 400 and y 37. `Stretch.Fill` then scales the path to the available width and a
            // height of 70.
            var figure = new PathFigure { StartPoint = new System.Windows.Point(0, 64 - (double)((pointsList[0] - lowest) / range) * 54) };
            for (int curveIndex = 1; curveIndex < pointsList.Count; curveIndex++) figure.Segments.Add(new LineSegment(new System.Windows.Point(curveIndex * 800.0 / (pointsList.Count - 1), 64 - (double)((pointsList[curveIndex] - lowest) / range) * 54), true));
            screen.Children.Add(new System.Windows.Shapes.Path { Data = new PathGeometry([figure]), Stroke = B("#26C66B"), StrokeThickness = 3, Height = 70, Stretch = Stretch.Fill, Margin = new Thickness(0, 16, 0, 0) });
            root.Children.Add(new Border { Background = B("#0C0F12"), CornerRadius = new CornerRadius(20), Padding = new Thickness(22), Margin = new Thickness(0, 0, 0, 16), Child = screen });
            var panel2 = new StackPanel();
            panel2.Children.Add(new TextBlock { Text = "Órbita", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = B("#C9AFFF"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0,0,0,8) });
            panel2.Children.Add(new TextBlock { Text = "GRILLA DE LA SESIÓN", FontSize = 23, FontWeight = FontWeights.Bold, Foreground = B("#E9E9EF"), Margin = new Thickness(0,0,0,16) });
            var tournaments = settings.Tournaments.Where(t => t.SessionId == settings.CurrentSessionId).ToList();
            // The header counts only these four exact status strings. Rows with any other status
            // are still listed below but are not counted here.
            panel2.Children.Add(new TextBlock { Text = $"{tournaments.Count(t => t.Status == "Jugando")} jugando · {tournaments.Count(t => t.Status == "Por abrir")} por abrir · {tournaments.Count(t => t.Status == "Cobré")} cobrados · {tournaments.Count(t => t.Status == "Afuera")} afuera", Foreground = B("#9295A1"), FontSize = 14, Margin = new Thickness(0, 0, 0, 10) });
            // Rows are grouped by `StatusOrder`, then sorted by date and time within each status.
            foreach (var tournament in settings.Tournaments.Where(t => t.SessionId == settings.CurrentSessionId).OrderBy(t => StatusOrder(t.Status)).ThenBy(t => t.Date).ThenBy(t => t.Time))
            {
                var row = new Grid { Margin = new Thickness(0, 8, 0, 8) };
                // There are four columns: time at 60, the name taking the remaining width, buy-in
                // at 110 and the status badge at 170.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) }); row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) }); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
                row.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(tournament.Time) ? "—" : tournament.Time, Foreground = B("#9295A1"), VerticalAlignment = VerticalAlignment.Center });
                var name = new TextBlock { Text = tournament.Name, FontWeight = FontWeights.SemiBold, Foreground = B(tournament.Status == "Afuera" ? "#9295A1" : "#E9E9EF"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, ToolTip = tournament.Name };
                // Eliminated entries are greyed out and struck through, so they stay visible but
                // stand apart from live ones.
                if (tournament.Status == "Afuera") name.TextDecorations = TextDecorations.Strikethrough;
                Grid.SetColumn(name, 1); row.Children.Add(name);
                // The buy-in is shown in the tournament's own currency, unlike the USD summary
                // above.
                var buy = new TextBlock { Text = FxConversion.Native(tournament.BuyIn, tournament.Currency), Foreground = B("#9295A1"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 10, 0) };
                Grid.SetColumn(buy, 2); row.Children.Add(buy);
                var status = new Border { Background = B(StatusColor(tournament.Status)), CornerRadius = new CornerRadius(8), Padding = new Thickness(9, 7, 9, 7), Child = new TextBlock { Text = StatusText(tournament), FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis } };
                Grid.SetColumn(status, 3); row.Children.Add(status);
                panel2.Children.Add(row);
                panel2.Children.Add(new Border { Height = 1, Background = B("#24262D") });
            }
            root.Children.Add(new Border { Background = B("#0C0F12"), CornerRadius = new CornerRadius(20), Padding = new Thickness(22), Child = panel2 });
            if (phase >= 0) { root.Children[0].Visibility = phase == 0 ? Visibility.Visible : Visibility.Collapsed; root.Children[1].Visibility = phase == 1 ? Visibility.Visible : Visibility.Collapsed; }
            return root;
        }
        /// <summary>
        /// Only the current session's tournaments are counted. An empty grid gets a message and no
        /// dialog. The dialog defaults to No, so only an explicit Yes proceeds, and exceptions from
        /// the clear are not caught here.
        /// </summary>
        private void RequestClearTournamentGrid()
        {
            int total = settings.Tournaments.Count(t => t.SessionId == settings.CurrentSessionId);
            if (total == 0) { feedback.Text = "La grilla ya está vacía."; return; }
            if (MessageBox.Show(hostWindow,
                $"¿Borrar los {total} torneos de la grilla actual?\n\n" +
                "También se quitarán sus resultados y la mesa final de esta sesión. " +
                "El historial de otras sesiones se conserva. Se guardará una copia de respaldo.",
                "Borrar toda la grilla", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes) return;
            string backupFile = ClearTournamentGrid();
            SchedulePage();
            feedback.Text = "Grilla vaciada. Respaldo guardado en: " + backupFile;
        }
        /// <summary>
        /// Every final-table field is captured before anything changes so a failed save can restore
        /// them. The final table is reset only when it belongs to the current session.
        /// </summary>
        private string ClearTournamentGrid()
        {
            var previousTournaments = settings.Tournaments;
            var previousTableAssets = settings.FinalTablePrizes;
            bool previousTableEnabled = settings.FinalTableEnabled;
            string previousTableName = settings.FinalTableName;
            string previousTableSession = settings.FinalTableSession;
            int previousTableRemaining = settings.FinalTableRemaining;
            bool removeTable = previousTableSession == settings.CurrentSessionId;
            string backups = FrameworkPath.Combine(Store.Root, "Respaldos");
            Directory.CreateDirectory(backups);
            // A timestamp down to milliseconds plus a GUID keeps repeated clears from overwriting
            // an earlier backup.
            string backupFile = FrameworkPath.Combine(backups,
                "grilla-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N") + ".json");
            // The whole settings object is written before any mutation, so the backup holds the
            // grid exactly as it was.
            File.WriteAllText(backupFile, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            try
            {
                // A new list is assigned instead of removing items in place, so
                // `previousTournaments` still refers to the untouched list for the rollback.
                settings.Tournaments = settings.Tournaments.Where(t => t.SessionId != settings.CurrentSessionId).ToList();
                if (removeTable)
                {
                    settings.FinalTableEnabled = false;
                    settings.FinalTableName = "";
                    settings.FinalTableSession = "";
                    settings.FinalTableRemaining = 0;
                    settings.FinalTablePrizes = [];
                }
                Save();
            }
            catch
            {
                // Every captured value is put back and the exception is rethrown, so the in-memory
                // state matches the state before the attempt and the caller sees the failure.
                settings.Tournaments = previousTournaments;
                settings.FinalTableEnabled = previousTableEnabled;
                settings.FinalTableName = previousTableName;
                settings.FinalTableSession = previousTableSession;
                settings.FinalTableRemaining = previousTableRemaining;
                settings.FinalTablePrizes = previousTableAssets;
                throw;
            }
            // Editors are dropped only after a successful save, leaving `Flush` with nothing
            // pending for the removed rows.
            scheduleEditors.Clear();
            return backupFile;
        }
        /// <summary>
        /// `Store.Root` must be set before `Store.Load`, `Store.OverlayPath` and `Store.Export` are
        /// used. A load failure is rethrown as an `IOException` carrying the original message. The
        /// overlay HTML and symbol image are copied over any existing copies on every construction.
        /// </summary>
        public TournamentGridView(Window host, string dataFolder, string assets,
                                  Func<string, Task> refresh)
        {
            hostWindow = host;
            assetFolder = assets;
            refreshObsOverlay = refresh;
            Store.Root = dataFolder;
            Directory.CreateDirectory(dataFolder);
            // Merging the host window's resources lets the host's styles apply inside this
            // control.
            Resources.MergedDictionaries.Add(host.Resources);
            Foreground = B("#ECE5F6");
            FontFamily = host.FontFamily;
            FontSize = 14;
            try { settings = Store.Load(); }
            catch (Exception ex)
            {
                throw new IOException("No se pudo abrir la grilla guardada. Se conservó el archivo sin modificar: " + ex.Message, ex);
            }
            File.Copy(FrameworkPath.Combine(assets, "grid-overlay.html"),
                Store.OverlayPath, overwrite: true);
            File.Copy(FrameworkPath.Combine(assets, "orbita-symbol.png"),
                FrameworkPath.Combine(dataFolder, "orbita-symbol.png"), overwrite: true);
            Store.Export(settings);

            var outer = new DockPanel();
            Content = outer;
            // `feedback` is added first and docked at the bottom, so the `DockPanel` gives the
            // scroll viewer, its last child, all the remaining space.
            DockPanel.SetDock(feedback, Dock.Bottom);
            outer.Children.Add(feedback);
            outer.Children.Add(new ScrollViewer
            {
                Content = body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            });
            // The schedule page is rendered into `body` before automatic start is set up.
            SchedulePage();
            InitializeAutomaticStart();
        }
        /// <summary>
        /// Parses a colour string such as "#E9E9EF" into a new brush on each call.
        /// </summary>
        private static SolidColorBrush B(string value) =>
            (SolidColorBrush)new BrushConverter().ConvertFromString(value)!;

        /// <summary>
        /// Builds a wrapping text block with default spacing below it, used for notes such as the
        /// pending-conversion message.
        /// </summary>
        private TextBlock T(string text, double size = 14) => new()
        {
            Text = text,
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 12)
        };

        /// <summary>
        /// The "Subir imagen" and "Guardar resultado" labels get the accent colour. Any exception
        /// from the action is shown in `feedback` instead of escaping the click handler.
        /// </summary>
        private Button Btn(string label, Action action)
        {
            var button = new Button
            {
                Content = label,
                Background = B(label is "Subir imagen" or "Guardar resultado" ? "#8054E6" : "#262334"),
                Foreground = B("#F3ECFF"),
                FontSize = 13,
                Padding = new Thickness(15, 10, 15, 10),
                Margin = new Thickness(0, 0, 8, 8),
                MinHeight = 40
            };
            button.Click += (_, _) =>
            {
                try { action(); }
                catch (Exception ex) { feedback.Text = ex.Message; }
            };
            return button;
        }

        private void Save()
        {
            // The rate refresh is requested only after `Store.Save` returns, so a failed write
            // skips it and the exception reaches the caller.
            Store.Save(settings);
            RequestFxRefresh();
        }

        /// <summary>
        /// While `busy` is set, further calls return at once and their task is never started.
        /// Exceptions end up in `feedback` because nothing can await this `async void` method.
        /// `busy` is cleared in `finally` so a failure does not block later runs.
        /// </summary>
        private async void Run(Func<Task> task)
        {
            if (busy) return;
            busy = true;
            try { await task(); }
            catch (Exception ex) { feedback.Text = ex.Message; }
            finally { busy = false; }
        }

        private void SelectNav(string name)
        {
        }

        /// <summary>
        /// Appends the description text to `body` with spacing beneath it, ahead of the page
        /// content.
        /// </summary>
        private void PageHeading(string title, string description)
        {
            body.Children.Add(new TextBlock
            {
                Text = description,
                Foreground = B("#AE9CC0"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 18)
            });
        }

        /// <summary>
        /// A WPF element can have only one parent, so a control reused across page rebuilds is
        /// removed from its old `Panel` before being inserted again. Parents that are not a `Panel`
        /// are left alone.
        /// </summary>
        private static void Detach(UIElement element)
        {
            if (VisualTreeHelper.GetParent(element) is Panel parent) parent.Children.Remove(element);
        }

        /// <summary>
        /// The control is detached first so it can be placed under its label even if it was already
        /// in the tree.
        /// </summary>
        private UIElement Field(string label, UIElement control)
        {
            Detach(control);
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 15) };
            panel.Children.Add(new TextBlock { Text = label, FontSize = 11,
                Foreground = B("#BBA9D0"), Margin = new Thickness(0, 0, 0, 8) });
            panel.Children.Add(control);
            return panel;
        }

        /// <summary>
        /// Wraps a title, a description and a control in the shared rounded card style, with
        /// spacing below for stacking.
        /// </summary>
        private Border Card(string title, string description, UIElement control)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = title, FontSize = 17,
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
            stack.Children.Add(new TextBlock { Text = description, FontSize = 12,
                TextWrapping = TextWrapping.Wrap, Foreground = B("#AB9ABF"),
                Margin = new Thickness(0, 0, 0, 15) });
            stack.Children.Add(control);
            return new Border
            {
                Background = B("#191622"),
                BorderBrush = B("#3A2F49"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(20),
                Margin = new Thickness(0, 0, 0, 18),
                Child = stack
            };
        }

        private async Task RefreshGridObs()
        {
            // Passes the overlay file path to the host's refresh callback and reports success only
            // after it completes.
            await refreshObsOverlay(Store.OverlayPath);
            feedback.Text = "Vista de grilla actualizada en OBS.";
        }
        internal void Flush()
        {
            // The grid is saved only when editors are pending, so closing without edits writes
            // nothing.
            if (scheduleEditors.Count > 0) SaveGrid();
        }
        internal void CloseGrid()
        {
            try
            {
                // The timer is stopped first so no automatic start fires during shutdown. The
                // preview window is closed in `finally` even if the flush throws.
                automaticStartTimer.Stop();
                Flush();
            }
            finally
            {
                streamPreview?.Close();
                streamPreview = null;
            }
        }
        private void SetAutomaticTournamentStart(bool enabled)
        {
            // The flag is set before saving so the saved file records the new choice.
            settings.AutoStartByTime = enabled;
            try
            {
                Save();
                // Enabling also runs a check right away, so tournaments already due start without
                // waiting for the first tick. If `Save` throws, the timer is left as it was and
                // the error is shown in `feedback`.
                if (enabled) { automaticStartTimer.Start(); CheckAutomaticStart(); }
                else automaticStartTimer.Stop();
            }
            catch (Exception ex) { feedback.Text = "No se pudo guardar el inicio automático: " + ex.Message; }
        }
    }
}
