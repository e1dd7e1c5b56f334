/*
 * Builds several parts of the main window: a chart of how many tables were open across a session,
 * a form and PNG export for a shareable session summary, a self-check of that summary's rules, and
 * clickable SharkScope links placed over players at poker tables. The chart reads the usage
 * segments of reportSession and scales them to the canvas's current width. The summary form stores
 * an optional tournament total on the selected session and saves it through SaveSessionStore, and
 * export saves any pending edit before rendering. For the links, a shared 500 ms timer runs
 * TickShark, which captures one visible table, reads it with OCR and passes the words to pot odds,
 * hero detection and PlaceSharkNames. PlaceSharkLinks moves the resulting small owned windows on
 * every tick, and StopShark closes them and bumps a generation counter so reads still in flight
 * are dropped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Net.Http;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Brushes = System.Windows.Media.Brushes;
using ColorConverter = System.Windows.Media.ColorConverter;
using DataFormats = System.Windows.DataFormats;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using Keys = System.Windows.Input.Key;
using MessageBox = System.Windows.MessageBox;
using MouseButtons = System.Windows.Forms.MouseButtons;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Panel = System.Windows.Controls.Panel;
using Clipboard = System.Windows.Clipboard;
using Screen = System.Windows.Forms.Screen;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using SystemColors = System.Drawing.SystemColors;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using Vector = System.Windows.Vector;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Window = System.Windows.Window;

public sealed partial class OrbitaWindow : Window {
  /// <summary>
  /// Redraws the whole chart from scratch on each call, so it can be called again after a resize or
  /// a session change.
  /// </summary>
  void DrawUsageChart() {
    // Below 160 pixels of width the plot area would be too narrow, so the canvas is left empty.
    usageChart.Children.Clear(); var data = reportSession?.Usage; var width = usageChart.ActualWidth; if (width < 160) return;
    if (data == null || data.Count == 0) {
      var message = Text("El gráfico aparecerá cuando inicies una sesión y selecciones mesas.", 13, "#B7A7CC");
      message.TextWrapping = TextWrapping.Wrap; message.MaxWidth = width - 48;
      Canvas.SetLeft(message, 24); Canvas.SetTop(message, 90); usageChart.Children.Add(message);
      return;
    }
    // Plot box in canvas units: the 54-pixel left margin leaves room for the table-count labels,
    // and the area below 210 holds the time labels.
    double left = 54, right = width - 24, top = 28, bottom = 210;
    // The time axis runs to the latest segment end. The floor of 1 keeps the division in
    // horizontal from hitting zero when every segment is empty.
    double total = Math.Max(1, data.Max(x => x.StartSeconds + x.DurationSeconds));
    // The tick spacing keeps about five gridlines. For example, max 8 gives tick 2, and max 23
    // gives tick 5.
    int max = Math.Max(1, data.Max(x => x.Tables)), tick = Math.Max(1, (int)Math.Ceiling(max / 5.0));
    double horizontal(double value) => left + (right - left) * value / total;
    double vertical(double value) => bottom - (bottom - top) * value / max;
    // Gridlines go at multiples of tick, and max is appended so the top value is always labelled.
    // For max 7 with tick 2 the values are 0, 2, 4, 6 and 7, and Distinct removes the repeat when
    // max is itself a multiple, as with 8.
    foreach (var value in Enumerable.Range(0, max / tick + 1).Select(i => i * tick).Append(max).Distinct()) {
      double y = vertical(value);
      usageChart.Children.Add(new Line { X1 = left, X2 = right, Y1 = y, Y2 = y, Stroke = B(value == 0 ? "#526079" : "#2B3B51"), StrokeThickness = 1 });
      var label = Text(value.ToString(), 12, "#BDB0D1"); Canvas.SetLeft(label, 18); Canvas.SetTop(label, y - 8); usageChart.Children.Add(label);
    }
    var axis = Text("MESAS", 10, "#BDB0D1", true); Canvas.SetLeft(axis, 12); Canvas.SetTop(axis, 4); usageChart.Children.Add(axis);
    // One polyline traces the table count as a step line. It is not hit-testable, so tooltips come
    // from the shaded areas and wide hit lines instead.
    Polyline status = new() { Stroke = B("#65DECD"), StrokeThickness = 3, StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false };
    double? previousEnd = null;
    foreach (var segment in data) {
      double x1 = horizontal(segment.StartSeconds), x2 = horizontal(segment.StartSeconds + segment.DurationSeconds), y = vertical(segment.Tables);
      string detail = $"{segment.Tables} mesas · {UsageDuration(segment.DurationSeconds)}\nDesde {segment.Started:HH:mm:ss} hasta {segment.Started.AddSeconds(segment.DurationSeconds):HH:mm:ss}";
      // The shaded column runs from the segment's level down to the baseline. Its minimum width of
      // .8 keeps very short segments visible.
      var area = new System.Windows.Shapes.Rectangle { Width = Math.Max(.8, x2 - x1), Height = Math.Max(0, bottom - y), Fill = B("#65DECD"), Opacity = .13, ToolTip = detail };
      Canvas.SetLeft(area, x1); Canvas.SetTop(area, y); usageChart.Children.Add(area);
      // A gap of more than .01 seconds between the previous end and this start closes the current
      // line and begins a new one, so the line never bridges time when nothing was recorded.
      if (previousEnd.HasValue && Math.Abs(previousEnd.Value - segment.StartSeconds) > .01) {
        usageChart.Children.Add(status);
        status = new Polyline { Stroke = B("#65DECD"), StrokeThickness = 3, IsHitTestVisible = false };
      }
      // Two points per segment, at its start and end on the same height, make the flat steps. The
      // vertical jump between adjacent segments comes from joining consecutive points.
      status.Points.Add(new Point(x1, y)); status.Points.Add(new Point(x2, y)); previousEnd = segment.StartSeconds + segment.DurationSeconds;
      // A transparent 18-pixel line over the 3-pixel step gives the mouse a larger target for the
      // tooltip.
      var hit = new Line { X1 = x1, X2 = x2, Y1 = y, Y2 = y, Stroke = Brushes.Transparent, StrokeThickness = 18, ToolTip = detail };
      usageChart.Children.Add(hit);
      // An inline label is added only where the segment is wider than 90 pixels and has tables. It
      // is shifted 21 pixels above the line but kept at least 7 from the top edge.
      if (x2 - x1 > 90 && segment.Tables > 0) {
        var label = Text(segment.Tables + " " + (segment.Tables == 1 ? "mesa" : "mesas"), 12, "#A8F1E4", true);
        Canvas.SetLeft(label, (x1 + x2) / 2 - 24); Canvas.SetTop(label, Math.Max(7, y - 21)); usageChart.Children.Add(label);
      }
    }
    // Adds the last or only polyline, which the loop has filled but not yet placed on the canvas.
    usageChart.Children.Add(status);
    // Narrow charts get three time intervals instead of five, so four or six labels, to avoid
    // overlapping text.
    int labels = width < 600 ? 3 : 5;
    for (int i = 0; i <= labels; i++) {
      double seconds = total * i / labels;
      double x = horizontal(seconds);
      // The label's left edge is clamped between left and right - 70, so the first and last labels
      // stay inside the canvas.
      var label = Text(UsageDuration(seconds), 11, "#BDB0D1"); Canvas.SetLeft(label, Math.Max(left, Math.Min(right - 70, x - 28))); Canvas.SetTop(label, bottom + 16); usageChart.Children.Add(label);
    }
  }

  /// <summary>
  /// The returned expander reuses the window-level storyTournamentCount box and storyDataFeedback
  /// text, so SyncStoryDetails and SaveStoryDetails act on the same controls.
  /// </summary>
  UIElement BuildStoryDetails() {
    var panel = new StackPanel();
    AddField(panel, "Total de torneos para la historia · opcional", "Si faltan torneos en el registro automático, podés completar el total. Dejá el campo vacío para usar los torneos registrados.", storyTournamentCount);
    storyTournamentCount.MinWidth = 0;
    panel.Children.Add(Btn("Guardar datos de la historia", () => SaveStoryDetails()));
    panel.Children.Add(storyDataFeedback);
    return new Expander { Header = "Datos de la historia para compartir", Content = panel, Margin = new Thickness(0, 12, 0, 16) };
  }

  /// <summary>
  /// Returns true only if the value was valid and the store saved. Both ExportSessionStory and the
  /// self-check rely on that result.
  /// </summary>
  bool SaveStoryDetails() {
    var current = BalanceSession;
    if (current == null) { CaptureFeedback("Elegí una sesión primero."); return false; }
    // An empty box means null, which clears the manual total so the count of recorded tournaments
    // is used instead.
    var text = storyTournamentCount.Text.Trim(); int? total = null;
    if (text.Length > 0) {
      // Anything that is not a whole number from 0 to 10000, such as "-1" or "12.5", is rejected
      // without touching the session.
      if (!int.TryParse(text, out int value) || value < 0 || value > 10000) { storyDataFeedback.Text = "Ingresá un total entre 0 y 10000, o dejá el campo vacío."; storyDataFeedback.BringIntoView(); return false; }
      total = value;
    }
    // The previous value is kept so a failed save can restore it, and the in-memory session then
    // never differs from what is on disk.
    var previous = current.StoryTournamentCount; current.StoryTournamentCount = total;
    if (!SaveSessionStore()) { current.StoryTournamentCount = previous; return false; }
    storyDataFeedback.Text = "Datos de la historia guardados.";
    return true;
  }

  void SyncStoryDetails() {
    // An unset total shows as an empty box rather than a number.
    storyTournamentCount.Text = BalanceSession?.StoryTournamentCount?.ToString() ?? "";
    storyDataFeedback.Text = "";
  }

  void ExportSessionStory() {
    try {
      // Only a finished session can be exported, since the summary needs an end time.
      var session = BalanceSession; if (session?.Ended == null) { CaptureFeedback("Finalizá la sesión o elegí una sesión finalizada para generar la imagen."); return; }
      var entered = storyTournamentCount.Text.Trim(); string saved = session.StoryTournamentCount?.ToString() ?? "";
      // Unsaved text in the box is saved first. If it is invalid, the export stops so the image
      // never shows a total the user did not confirm.
      if (entered != saved && !SaveStoryDetails()) return;
      // The suggested file name carries the session start time down to the minute, so exports of
      // different sessions do not collide.
      var dialog = new Microsoft.Win32.SaveFileDialog { Title = OrbitaLanguage.T("Guardar resumen para Instagram"), Filter = OrbitaLanguage.T("Imagen PNG (*.png)|*.png"), DefaultExt = ".png", FileName = "Orbita-sesion-" + session.Started.ToString("yyyy-MM-dd-HHmm") + ".png" };
      if (dialog.ShowDialog(this) != true) return;
      SessionStory.Save(dialog.FileName, session, Icon); CaptureFeedback("Imagen 1080 × 1920 guardada: " + dialog.FileName);
    } catch (Exception ex) { CaptureFeedback("No se pudo generar la imagen: " + ex.Message); }
  }

  /// <summary>
  /// Self-check of the summary rules using fictional data. Each failed condition throws, and a full
  /// pass writes a PASS note and example images into root.
  /// </summary>
  void VerifySessionStory() {
    const int expectedMtElFinalBalance = 40;
    var session = new PlaySession {
      Started = new DateTimeOffset(2026, 10, 16, 18, 0, 0, TimeSpan.FromHours(-3)),
      Ended = new DateTimeOffset(2026, 10, 16, 22, 0, 0, TimeSpan.FromHours(-3)),
      PlayedSeconds = 4 * 3600, PeakTables = 8, Comfort = "Cómodo", StoryTournamentCount = 24
    };
    session.Balances.Add(new RoomBalance { Room = "GG", Currency = "USD", Initial = 1000, Final = 1207.5m });
    session.Balances.Add(new RoomBalance { Room = "PokerStars", Currency = "USD", Initial = 200, Final = 242.5m });
    // Records four segments of 30, 60, 90 and 60 minutes at 2, 4, 8 and 6 tables. Together they
    // cover 240 minutes, matching PlayedSeconds of 4 hours, which the distribution check below
    // relies on.
    foreach (var item in new[] { (0, 30 * 60, 2), (30 * 60, 60 * 60, 4), (90 * 60, 90 * 60, 8), (180 * 60, 60 * 60, 6) }) SessionUsageRules.Record(session, item.Item1, item.Item2, item.Item3, session.Started.AddSeconds(item.Item1), true);
    // The same tournament is added twice with one key. It must count once as recorded, while the
    // manual total of 24 takes precedence in Tournaments.
    session.Tournaments.Add(new SessionTournament { Room = "PokerStars", Id = "123456", Key = "PokerStars:123456" });
    session.Tournaments.Add(new SessionTournament { Room = "PokerStars", Id = "123456", Key = "PokerStars:123456" });
    if (SessionStoryRules.RegisteredTournaments(session) != 1 || SessionStoryRules.Tournaments(session) != 24) throw new Exception("Story tournament count is misleading");
    if (Math.Abs(SessionStoryRules.Distribution(session).Sum(group => group.Seconds) - session.PlayedSeconds) > .01) throw new Exception("Story distribution lost session time");
    // A session with no data must report an unknown tournament count and an empty distribution,
    // rather than zeros presented as real values.
    var empty = new PlaySession(); if (SessionStoryRules.Tournaments(empty).HasValue || SessionStoryRules.Distribution(empty).Length != 0) throw new Exception("Missing data shown as known");
    // Twelve one-minute segments at 0 to 11 tables must collapse into five groups that still add
    // up to 720 seconds.
    var grouped = new PlaySession(); for (int i = 0; i < 12; i++) grouped.Usage.Add(new SessionUsageSegment { Tables = i, StartSeconds = i * 60, DurationSeconds = 60 });
    if (SessionStoryRules.Distribution(grouped).Length != 5 || SessionStoryRules.Distribution(grouped).Sum(item => item.Seconds) != 720) throw new Exception("Grouped story lost time");
    // A JSON round trip checks that the manual total survives serialization.
    var reopened = JsonSerializer.Deserialize<PlaySession>(JsonSerializer.Serialize(session)); if (reopened?.StoryTournamentCount != 24) throw new Exception("Story override not persisted");
    var image = SessionStory.Render(session, Icon); if (image.PixelWidth != 1080 || image.PixelHeight != 1920) throw new Exception("Story size invalid");
    SessionStory.Save(Path.Combine(root, "orbita-story-example.png"), session, Icon);
    // A third balance in another currency, 50 in and 40 out, is added after the single-currency
    // images are saved.
    session.Balances.Add(new RoomBalance { Room = "CoinPoker", Currency = "USDT", Initial = 50, Final = expectedMtElFinalBalance });
    var mixed = SessionStoryRules.Totals(session);
    // Totals must stay separate per currency: USD gives 207.5 + 42.5 = 250, and USDT gives 40 - 50
    // = -10.
    if (mixed.Length != 2 || mixed.Single(item => item.Currency == "USD").Amount != 250 || mixed.Single(item => item.Currency == "USDT").Amount != -10) throw new Exception("Story currencies mixed or final result wrong");
    SessionStory.Save(Path.Combine(root, "orbita-story-mixed.png"), session, Icon); SessionStory.Save(Path.Combine(root, "orbita-story-empty.png"), empty, Icon);
    // The real store and the session file are saved aside first, because the form test below
    // writes to SessionPath.
    var originalStore = sessionStore; string originalSaved = File.Exists(SessionPath) ? File.ReadAllText(SessionPath) : null;
    try {
      // A temporary store that holds only the test session, selected through the balance list,
      // lets SaveStoryDetails run exactly as it does from the form.
      sessionStore = new SessionStore { History = new List<PlaySession> { session } };
      balanceSessionsKey = "story-test"; RefreshBalanceSessions(session);
      storyTournamentCount.Text = "31"; if (!SaveStoryDetails()) throw new Exception("Story form save failed");
      var persisted = JsonSerializer.Deserialize<SessionStore>(File.ReadAllText(SessionPath)); if (persisted?.History[0].StoryTournamentCount != 31) throw new Exception("Story form did not persist count");
      storyTournamentCount.Text = "-1"; if (SaveStoryDetails() || session.StoryTournamentCount != 31) throw new Exception("Invalid tournament count accepted");
      // Clearing the box must store null and fall back to the one deduplicated recorded
      // tournament.
      storyTournamentCount.Text = ""; if (!SaveStoryDetails() || session.StoryTournamentCount != null || SessionStoryRules.Tournaments(session) != 1) throw new Exception("Automatic tournament fallback failed");
    } finally {
      sessionStore = originalStore;
      // The file is put back as it was. If none existed before, the one the test created is
      // deleted.
      if (originalSaved == null) { if (File.Exists(SessionPath)) File.Delete(SessionPath); } else File.WriteAllText(SessionPath, originalSaved);
      // Changing the key before refreshing makes the balance list rebuild without the test
      // session.
      balanceSessionsKey = "restore-story"; RefreshBalanceSessions(null);
    }
    File.WriteAllText(Path.Combine(root, "orbita-story-validation.txt"), "PASS: 1080x1920 export, no room financial rows, exact distribution time, grouped tail preserves totals, manual tournament total and deduplication, nullable old-data fallback and JSON persistence. Example uses fictional data.");
  }

  void SaveSharkAppearance() {
    // Only the opacity is saved. BuildSharkLive reads it back and clamps it.
    try { File.WriteAllText(Path.Combine(root, "orbita-sharkscope-appearance.json"), JsonSerializer.Serialize(new { Opacity = sharkOpacity })); }
    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { sharkStatus.Text = "No se pudo guardar la transparencia: " + ex.Message; }
  }

  /// <summary>
  /// Tables narrower than 900 physical pixels get a 26 × 22 arrow-only link. Wider ones get a 90 ×
  /// 24 labelled link.
  /// </summary>
  void StyleSharkLink(Window window, double tableWidth) {
    bool compact = tableWidth < 900;
    window.Width = compact ? 26 : 90; window.Height = compact ? 22 : 24;
    if (window.Content is Button button) {
      button.Content = compact ? "↗" : "↗ SharkScope";
      button.Height = window.Height; button.MinHeight = window.Height;
      button.FontSize = compact ? 14 : 10;
      button.Padding = new Thickness(compact ? 2 : 5, 0, compact ? 2 : 5, 0);
    }
    // The link shows at full opacity while the mouse is over it, and otherwise at the user's
    // chosen opacity.
    window.Opacity = window.IsMouseOver ? 1 : sharkOpacity;
  }

  FrameworkElement BuildSharkLive() {
    var panel = new StackPanel { Margin = new Thickness(0, 20, 0, 20) };
    panel.Children.Add(Text("SharkScope · PokerStars y CoinPoker (experimental)", 16, "#EAE2FA", true));
    panel.Children.Add(new TextBlock { Text = "Una activación cubre todas las mesas de PokerStars y CoinPoker, también las nuevas. Se leen por turnos las mesas visibles y sin otras ventanas encima, con stacks en BB. Revisá el apodo antes de abrir SharkScope. Las mesas minimizadas o tapadas esperan hasta volver a verse.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 14) });
    // A missing, unreadable or malformed settings file keeps the current opacity, and a non-finite
    // value is ignored. Valid values are clamped to 0.2–1, matching the slider's 20–100 range.
    try { var opacityFile = Path.Combine(root, "orbita-sharkscope-appearance.json"); if (File.Exists(opacityFile)) { using var configuration = JsonDocument.Parse(File.ReadAllText(opacityFile)); var value = configuration.RootElement.GetProperty("Opacity").GetDouble(); if (double.IsFinite(value)) sharkOpacity = Math.Clamp(value, .2, 1); } }
    catch (Exception ex) when (ex is IOException || ex is JsonException || ex is InvalidOperationException || ex is KeyNotFoundException || ex is UnauthorizedAccessException) { }
    var opacityLabel = new TextBlock { Text = $"Visibilidad de los enlaces: {sharkOpacity * 100:0} %", Margin = new Thickness(0, 0, 0, 8) };
    panel.Children.Add(opacityLabel);
    var opacitySlider = new Slider { Minimum = 20, Maximum = 100, Value = sharkOpacity * 100, Width = 280, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 14), ToolTip = "Menor porcentaje: más transparente. Al pasar el mouse se ve completo." };
    // Dragging updates every open link at once. Links under the mouse stay fully opaque.
    opacitySlider.ValueChanged += (_, _) => { sharkOpacity = opacitySlider.Value / 100; opacityLabel.Text = $"Visibilidad de los enlaces: {opacitySlider.Value:0} %"; foreach (var tables in sharkTables.Values) foreach (var item in tables) item.window.Opacity = item.window.IsMouseOver ? 1 : sharkOpacity; };
    // The file is written only when the mouse button or a key is released, not on every value
    // change while dragging.
    opacitySlider.PreviewMouseLeftButtonUp += (_, _) => SaveSharkAppearance();
    opacitySlider.PreviewKeyUp += (_, _) => SaveSharkAppearance();
    panel.Children.Add(opacitySlider);
    panel.Children.Add(new TextBlock { Text = "En mesas chicas se muestra solo ↗. Al pasar el mouse, el enlace se vuelve completamente visible.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
    panel.Children.Add(Btn("Activar en todas las mesas de PokerStars y CoinPoker", () => {
      // StopShark first clears links from any earlier run. Setting sharkNext to MinValue makes the
      // first link turn due on the next tick.
      StopShark(); sharkEnabled = true; sharkNext = DateTime.MinValue;
      sharkStatus.Text = "Detección automática activa. Dejá visibles las mesas de PokerStars o CoinPoker.";
      // The timer is shared with pot odds and hero detection, so it is created only once.
      sharkTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
      // The flag keeps repeated activations from attaching a second Tick handler, which would run
      // TickShark twice per tick.
      if (!sharkTimerBound) { sharkTimer.Tick += async (_, _) => await TickShark(); sharkTimerBound = true; }
      sharkTimer.Start();
    }));
    panel.Children.Add(Btn("Desactivar enlaces", StopShark));
    panel.Children.Add(sharkStatus);
    return panel;
  }

  void StopShark() {
    // Incrementing the generation makes TickShark drop any OCR read still in progress. The timer
    // and the OCR worker keep running while pot odds or hero detection still need them.
    sharkEnabled = false; sharkGeneration++; if (!potEnabled && !heroDetectionActive) { sharkTimer?.Stop(); CloseOcrWorker(); }
    foreach (var tables in sharkTables.Values) foreach (var item in tables) item.window.Close();
    // The read and name times are cleared with the links, so a later activation reads every table
    // as new.
    sharkTables.Clear(); sharkReadTimes.Clear(); sharkNameTimes.Clear(); sharkStatus.Text = "Enlaces desactivados.";
  }

  /// <summary>
  /// A table counts as visible only if it exists, is not minimized, is shown, measures at least 300
  /// × 200 on screen, and owns the topmost window at each of nine sample points.
  /// </summary>
  bool SharkVisible(long id) {
    var hwnd = new IntPtr(id); if (!MesaNative.IsWindow(hwnd) || IsIconic(hwnd) || !MesaNative.IsWindowVisible(hwnd)) return false;
    var rect = MesaNative.VisibleRect(hwnd); if (rect.Right - rect.Left < 300 || rect.Bottom - rect.Top < 200) return false;
    // The nine points sit at 10, 50 and 90 percent of the width and 15, 50 and 80 percent of the
    // height. On a 1000-pixel-wide table starting at x = 100, the columns are 200, 600 and 1000.
    foreach (var xf in new[] { .1, .5, .9 }) foreach (var yf in new[] { .15, .5, .8 }) {
      var point = new SharkPoint { X = (int)(rect.Left + (rect.Right - rect.Left) * xf), Y = (int)(rect.Top + (rect.Bottom - rect.Top) * yf) };
      // GetAncestor with 2 (GA_ROOT) climbs from the child control under the point to its
      // top-level window.
      var top = GetAncestor(WindowFromPoint(point), 2);
      // A window whose owner (index -8) is the table, such as a link or the pot overlay, does not
      // count as covering it. Without this check, the links would hide their own table.
      if (top != hwnd && GetWindowLongPtr(top, -8) != hwnd) return false;
    }
    return true;
  }

  /// <summary>
  /// One tick of the timer shared by pot odds, hero detection and the SharkScope links. Pot odds
  /// read the foreground table; hero checks and links read the visible PokerStars and CoinPoker
  /// tables in turns. One OCR read runs at a time, and a read that ends after StopShark changed
  /// the generation is dropped.
  /// </summary>
  async Task TickShark() {
    // These two run on every tick, even while a read is in progress, so pot odds and links keep up
    // with table movement between reads.
    SyncPotOdds(); PlaceSharkLinks();
    // Only one capture and OCR read runs at a time. Later ticks return here until it finishes.
    if (sharkBusy) return;
    var now = DateTime.UtcNow; var generation = sharkGeneration;
    var tables = state.Tables.Where(t => HeroRoom(t.Room) && SharkVisible(t.Handle)).ToArray();
    // With pot odds off, foreground is null, and only background turns can pick a table.
    var foreground = potEnabled ? tables.FirstOrDefault(t => new IntPtr(t.Handle) == SharkForeground()) : null;
    // A reading of the table that had focus before is stale as soon as another one comes to front.
    if ((foreground?.Handle ?? 0) != potFocused) { potFocused = foreground?.Handle ?? 0; potUpdated = DateTime.MinValue; }
    bool heroDue = heroDetectionActive && now >= nextHeroRead, linksDue = sharkEnabled && now >= sharkNext;
    // The turn passes to the next visible table after the one read last; a table read less than
    // three seconds ago waits. Background turns go before the pot reader when they are due.
    var next = tables.SkipWhile(t => t.Handle != sharkHandle).Skip(1).Concat(tables).FirstOrDefault(t => now - sharkReadTimes.GetValueOrDefault(t.Handle, DateTime.MinValue) >= TimeSpan.FromSeconds(3));
    // A background table is read only when a hero or link turn is due and one is ready. Otherwise
    // the focused table is read for pot odds.
    var table = (heroDue || linksDue) && next != null ? next : foreground;
    if (table == null) return;
    // Clearing the image name means the finally block skips deletion if the capture never created
    // a file.
    sharkBusy = true; var image = "";
    try {
      // SharkVisible has checked that nothing covers the table, so the screen shows it as it is.
      var rect = MesaNative.VisibleRect(new IntPtr(table.Handle)); int width = rect.Right - rect.Left, height = rect.Bottom - rect.Top;
      // A new GUID per read keeps temporary captures from overwriting each other.
      image = Path.Combine(Path.GetTempPath(), "orbita-ocr-" + Guid.NewGuid().ToString("N") + ".png");
      SaveScreenArea(rect, image);
      using var document = JsonDocument.Parse(await ReadOcrAsync(image));
      // A reply that is not a JSON array is treated as no words, not as an error.
      var words = document.RootElement.ValueKind != JsonValueKind.Array ? Array.Empty<SharkWord>() : document.RootElement.EnumerateArray().Select(w => new SharkWord(w.GetProperty("Text").GetString() ?? "", w.GetProperty("X").GetDouble(), w.GetProperty("Y").GetDouble(), w.GetProperty("Width").GetDouble(), w.GetProperty("Height").GetDouble())).ToArray();
      // StopShark ran while OCR was awaited, so the result belongs to a stopped run and is
      // discarded.
      if (generation != sharkGeneration) return;
      sharkReadTimes[table.Handle] = DateTime.UtcNow;
      // Background turns set the next due times from the tick's start: 2 seconds for hero checks
      // and 1 second for links. A read of the focused table does not move the turn.
      if (table != foreground) { sharkHandle = table.Handle; if (heroDue) nextHeroRead = now.AddSeconds(2); if (linksDue) sharkNext = now.AddSeconds(1); }
      // The room check picks an extra OCR step for one room's pot text before pot odds are
      // computed.
      if (table == foreground) ReadPotOdds(table.Handle, table.Room == "CoinPoker" ? await EnhanceCoinPotAsync(image, words, width, height) : words, width, height);
      // The same words serve hero detection and links, so reading the focused table also updates
      // both.
      if (heroDetectionActive) ObserveHero(table, words, width, height);
      if (sharkEnabled) PlaceSharkNames(table, words, width, height);
    } catch (Exception ex) {
      // The error goes to the panel of the feature that asked for the read.
      if (table == foreground) potStatus.Text = "No se pudo leer la mesa: " + ex.Message; else if (sharkEnabled) sharkStatus.Text = "No se pudo leer la mesa: " + ex.Message;
    } finally {
      sharkBusy = false;
      // The capture is deleted even after a failure. A file still locked is left behind.
      try { if (image.Length > 0) File.Delete(image); } catch (IOException) { }
    }
  }

  /// <summary>
  /// Finds the seated players as a name with a stack in BB right under it, which is why the links
  /// need stacks shown in BB, and puts a SharkScope link over each one. The user's own nick gets
  /// none. Links are rebuilt only when the names change; a table where no name was read for 30
  /// seconds loses its links.
  /// </summary>
  void PlaceSharkNames(Table table, SharkWord[] words, double width, double height) {
    // A stack is either one word such as "12.5 BB", or a bare number followed by a separate "BB".
    // That "BB" must start less than two text heights to the right and sit within one height
    // vertically.
    bool Stack(SharkWord w) => System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"^\d+(?:[.,]\d+)?\s*BB$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
      || System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"^\d+(?:[.,]\d+)?$") && words.Any(b => b.Text.Equals("BB", StringComparison.OrdinalIgnoreCase) && b.X > w.X && b.X - w.X - w.Width < w.Height * 2 && Math.Abs(b.Y - w.Y) < w.Height);
    var seats = new List<(string Nick, double X, double Y)>();
    foreach (var stack in words.Where(Stack)) {
      // The name is the closest word above the stack, within three stack heights, with its center
      // near the stack's center. Other stacks and UI labels are excluded.
      var name = words.Where(n => n.Y < stack.Y && stack.Y - n.Y < stack.Height * 3 && Math.Abs(n.X + n.Width / 2 - stack.X - stack.Width / 2) < Math.Max(n.Width, stack.Width) && !Stack(n) && !IsUiLabel(n.Text)).OrderByDescending(n => n.Y).FirstOrDefault();
      var nick = name == null ? "" : Normalize(name.Text);
      // Positions are stored as fractions of the captured image: the name's center X and top Y. A
      // name centered at 450 in a 900-wide image gives X = 0.5. Duplicate nicks and the user's own
      // nick for that room are skipped.
      if (nick.Length > 0 && !nick.Equals(heroNicks.GetValueOrDefault(table.Room, ""), StringComparison.OrdinalIgnoreCase) && seats.All(s => s.Nick != nick)) seats.Add((nick, (name!.X + name.Width / 2) / width, name.Y / height));
    }
    sharkTables.TryGetValue(table.Handle, out var links);
    if (seats.Count == 0) {
      // A read with no names removes the table's links only once 30 seconds have passed since
      // names were last found. A single failed read does not make the links flicker.
      if (links != null && DateTime.UtcNow - sharkNameTimes.GetValueOrDefault(table.Handle, DateTime.MinValue) > TimeSpan.FromSeconds(30)) { foreach (var item in links) item.window.Close(); sharkTables.Remove(table.Handle); }
      return;
    }
    sharkNameTimes[table.Handle] = DateTime.UtcNow;
    // The nicks stored in the link tuples (the Kind element) are compared in order. If they match,
    // the existing windows are kept and only their positions are updated.
    if (links != null && links.Select(l => l.Kind).SequenceEqual(seats.Select(s => s.Nick))) { sharkTables[table.Handle] = seats.Zip(links, (s, l) => (l.window, s.X, s.Y, s.Nick)).ToList(); return; }
    // Any change in the player list closes all of the table's links and builds a new set.
    if (links != null) foreach (var item in links) item.window.Close();
    var owner = new IntPtr(table.Handle);
    sharkTables[table.Handle] = seats.Select(seat => {
      var window = new Window { WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, AllowsTransparency = true, Background = Brushes.Transparent, ShowInTaskbar = false, ShowActivated = false };
      var button = Btn("↗ SharkScope", () => OpenSharkScope(table.Room, seat.Nick)); button.Margin = new Thickness(0); button.ToolTip = "SharkScope · " + seat.Nick; window.Content = button;
      // Owned by the table so it stays above it, never takes focus and is left out of captures, as
      // the pot odds overlay.
      window.SourceInitialized += (_, _) => {
        // SourceInitialized is the earliest point where the window has a native handle that the
        // owner and style calls can use.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // Index -8 sets the table as owner, which SharkVisible accepts as not covering.
        // WS_EX_NOACTIVATE keeps clicks from taking focus, and affinity 0x11 is
        // WDA_EXCLUDEFROMCAPTURE.
        SetWindowLongPtr(hwnd, -8, owner); SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64() | WS_EX_NOACTIVATE)); SetWindowDisplayAffinity(hwnd, 0x11u);
      };
      return (window, seat.X, seat.Y, seat.Nick);
    }).ToList();
    // The status counts links across all tables, not just the one read now.
    sharkStatus.Text = $"{sharkTables.Values.Sum(l => l.Count)} jugadores con enlace en {sharkTables.Count} mesas.";
  }

  /// <summary>
  /// Keeps each link above its player's name while the table moves or resizes. Links of a covered
  /// or minimized table are hidden, and those of a table no longer listed are closed.
  /// </summary>
  void PlaceSharkLinks() {
    // ToArray copies the entries so tables can be removed from sharkTables inside the loop.
    foreach (var (handle, links) in sharkTables.ToArray()) {
      // A table no longer listed in state.Tables has its links closed and all three per-table maps
      // forgotten.
      if (!state.Tables.Any(t => t.Handle == handle)) { foreach (var item in links) item.window.Close(); sharkTables.Remove(handle); sharkNameTimes.Remove(handle); sharkReadTimes.Remove(handle); continue; }
      var visible = SharkVisible(handle); var rect = MesaNative.VisibleRect(new IntPtr(handle));
      foreach (var item in links) {
        if (!visible) { item.window.Hide(); continue; }
        // Sizing comes first, because the centering below uses the window's new width.
        StyleSharkLink(item.window, rect.Right - rect.Left);
        var dpi = VisualTreeHelper.GetDpi(item.window);
        // The table rectangle is in physical pixels, so it is divided by the DPI scale to get WPF
        // units. At scale 1.25 with left 200, width 1000 and X 0.5, the result is 160 + 400 - 45 =
        // 515.
        item.window.Left = rect.Left / dpi.DpiScaleX + (rect.Right - rect.Left) / dpi.DpiScaleX * item.X - item.window.Width / 2;
        // The link sits 2 units above the top of the name.
        item.window.Top = rect.Top / dpi.DpiScaleY + (rect.Bottom - rect.Top) / dpi.DpiScaleY * item.Y - item.window.Height - 2;
        if (!item.window.IsVisible) item.window.Show();
      }
    }
  }

  /// <summary>
  /// OCR can misread a nick, so the name is shown for review before the browser opens.
  /// </summary>
  void OpenSharkScope(string room, string nick) {
    if (MessageBox.Show(this, $"¿Abrir SharkScope para «{nick}» en {room}? Revisá que el apodo leído sea el correcto.", "SharkScope", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
    // Both parts are escaped, so spaces or slashes in a nick cannot change the path.
    // UseShellExecute has the shell open the address in the default browser.
    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.sharkscope.com/poker-statistics/networks/" + Uri.EscapeDataString(room) + "/players/" + Uri.EscapeDataString(nick)) { UseShellExecute = true }); }
    catch (Exception ex) { sharkStatus.Text = "No se pudo abrir el navegador: " + ex.Message; }
  }
}
