/*
 * Adds two features to the tournament grid. The first switches tournaments to "Jugando" when their
 * scheduled time arrives: a one-second timer calls CheckAutomaticStart, which saves the grid, lets
 * ScheduleAutoStart.Advance change statuses, then persists and redraws. The second imports
 * final-table prizes from a pasted or chosen image and reads OCR words into "place prize [+
 * Recompensa]" lines, the text format that ParseFinalTable turns into FinalTablePrize records.
 * VerifyAutomaticStart is a self-check that drives Advance, the real checkbox, the store and the
 * OBS export, then restores the tournament list. The members share settings, the busy and
 * committingRows flags and the feedback text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Point = System.Windows.Point;

namespace OrbitaSchedule;

public partial class TournamentGridView : UserControl
{
    /// <summary>
    /// Ticks once a second while running, and each tick only calls CheckAutomaticStart, so all the
    /// skip logic lives there.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer automaticStartTimer =
        new() { Interval = System.TimeSpan.FromSeconds(1) };
    private bool fxBusy;
    private DateTime nextFxAttempt = DateTime.MinValue;
    private readonly List<RowFields> scheduleEditors = [];
    private readonly StackPanel tournamentRows = new() { Width = 1272 };
    private readonly WrapPanel scheduleCounts = new() { Width = 1272, Margin = new Thickness(0,0,0,8) };
    private bool committingRows;
    private Button importConfirm;
    private List<RowFields> importEditors;
    private TextBlock count;
    private TextBox input;
    private Expander advanced;
    private StackPanel preview;
    private Window streamPreview;

    internal Settings settings;
    private readonly Window hostWindow;
    private readonly string assetFolder;
    private readonly Func<string, Task> refreshObsOverlay;
    /// <summary>
    /// Read by CheckAutomaticStart; while set, ticks do nothing and the next tick retries.
    /// </summary>
    private bool busy;
    private readonly StackPanel body = new() { Margin = new Thickness(24, 20, 24, 20) };
    /// <summary>
    /// Status line where automatic-start results, final-table changes and caught errors are
    /// written.
    /// </summary>
    private readonly TextBlock feedback = new() { TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = B("#D9C8F2"), Margin = new Thickness(24, 8, 24, 12) };

    // One editable row: the tournament and the three boxes that edit it.
    private sealed class RowFields
    {
        public required Tournament Item { get; init; }
        public required TextBox Time { get; init; }
        public required TextBox Name { get; init; }
        public required TextBox BuyIn { get; init; }
    }

    // El inicio por horario usa la hora local de la PC; no mira fechas
    // anteriores ni otras sesiones.
    private void InitializeAutomaticStart()
    {
        // The handler is attached even when the option is off, so enabling it later only has to
        // start the timer.
        automaticStartTimer.Tick += (_, _) => CheckAutomaticStart();
        if (settings.AutoStartByTime)
        {
            automaticStartTimer.Start();
            // Runs once immediately so tournaments whose time already passed switch on opening
            // instead of after the first tick.
            CheckAutomaticStart();
        }
    }

    private void AddAutomaticStartOption()
    {
        // The Tag is how VerifyAutomaticStart finds this exact checkbox in the logical tree.
        var automaticStart = new CheckBox
        {
            Content = "Pasar a Jugando automáticamente al llegar el horario",
            IsChecked = settings.AutoStartByTime,
            Foreground = B("#ECE5F6"),
            Tag = "auto-start-by-time"
        };
        // Both events route to the same setter with the new value, so the preference and timer
        // follow the box in either direction.
        automaticStart.Checked += (_, _) => SetAutomaticTournamentStart(true);
        automaticStart.Unchecked += (_, _) => SetAutomaticTournamentStart(false);
        body.Children.Add(Card("Inicio automático por horario",
            "Usa la fecha y hora local de tu PC. Cambia solo los torneos de hoy que estén Por abrir en esta sesión. Si el horario ya pasó, los actualiza al activar la opción o volver a abrir Órbita. Los torneos sin horario y los finalizados no cambian. Solo actualiza la grilla; no abre ni registra torneos en la sala.",
            automaticStart));
    }

    private void CheckAutomaticStart()
    {
        // Skips while another operation runs, rows are being committed, the host window is
        // disabled, or the user is typing in a TextBox here, so a save and redraw cannot cut into
        // an edit; the timer keeps ticking and retries.
        if (!settings.AutoStartByTime || busy || committingRows || !hostWindow.IsEnabled ||
            (IsKeyboardFocusWithin && Keyboard.FocusedElement is TextBox)) return;
        var now = System.DateTime.Now;
        // Checking for a due tournament first avoids saving and redrawing the grid every second
        // when nothing would change.
        if (!settings.Tournaments.Any(t => ScheduleAutoStart.Due(settings, t, now))) return;
        try
        {
            // SaveGrid runs before Advance, and any exception from it, Advance, Save or
            // RefreshGrid lands in the catch and is shown in feedback while the timer retries next
            // tick.
            SaveGrid();
            var changed = ScheduleAutoStart.Advance(settings, now);
            // Nothing actually changed, so there is no save, redraw or message.
            if (changed == 0) return;
            Save();
            RefreshGrid();
            feedback.Text = $"{changed} torneo(s) pasaron a Jugando por su horario.";
        }
        catch (System.Exception ex) { feedback.Text = "Revisá la grilla para continuar el inicio automático: " + ex.Message; }
    }

    /// <summary>
    /// Throws an Exception whose message names the first failed check; it writes the real
    /// preference and store and uses the real control, restoring the tournament list at the end.
    /// </summary>
    internal void VerifyAutomaticStart()
    {
        static void Check(bool ok, string name) { if (!ok) throw new System.Exception(name); }
        // A fixed moment, 11:00 on a fixed day, keeps the Advance checks independent of the PC
        // clock.
        var now = new System.DateTime(2030, 5, 10, 11, 0, 0);
        var verification = new Settings { CurrentSessionId = "current" };
        // Builds a tournament on now's day shifted by dayOffset, in the "current" session unless
        // told otherwise.
        Tournament Tournament(string time, string status, int dayOffset = 0, string session = "current") =>
            new() { Time = time, Status = status, Date = now.Date.AddDays(dayOffset), SessionId = session };
        var due = Tournament("11:00", "Por abrir");
        var delayed = Tournament("10:30", "Por abrir");
        var future = Tournament("11:01", "Por abrir");
        var missing = Tournament("", "Por abrir");
        var invalid = Tournament("25:00", "Por abrir");
        var oldSameTime = Tournament("11:00", "Por abrir", 0, "old");
        var yesterday = Tournament("11:00", "Por abrir", -1);
        var tomorrow = Tournament("11:00", "Por abrir", 1);
        var finished = Tournament("11:00", "Cobré"); finished.Cash = 50m;
        var left = Tournament("11:00", "Afuera");
        var playing = Tournament("11:00", "Jugando");
        verification.Tournaments.AddRange([due, delayed, future, missing, invalid, oldSameTime,
            yesterday, tomorrow, finished, left, playing]);
        // AutoStartByTime starts false on a new Settings, so nothing may change yet.
        Check(ScheduleAutoStart.Advance(verification, now) == 0,
            "automatic starts disabled by default");
        verification.AutoStartByTime = true;
        // At 10:59:59 only delayed (10:30) is due, so the count is 1 and due (11:00) still waits.
        Check(ScheduleAutoStart.Advance(verification, now.AddSeconds(-1)) == 1
            && due.Status == "Por abrir", "future tournament waits for exact minute");
        // At exactly 11:00 due starts; StartedAt takes the scheduled time, not the tick, so
        // delayed reads 10:30 although it changed at 10:59:59.
        Check(ScheduleAutoStart.Advance(verification, now) == 1
            && due.StartedAt == now && delayed.StartedAt == now.AddMinutes(-30),
            "exact boundary and overdue start timestamps");
        // A second pass at the same moment must change nothing, and every excluded case must keep
        // its status or cash.
        Check(ScheduleAutoStart.Advance(verification, now) == 0
            && finished.Cash == 50m && left.Status == "Afuera" && playing.Status == "Jugando"
            && oldSameTime.Status == "Por abrir" && yesterday.Status == "Por abrir"
            && tomorrow.Status == "Por abrir" && missing.Status == "Por abrir"
            && invalid.Status == "Por abrir",
            "skip finished, other sessions/dates and missing or invalid hours; no repeated changes");
        verification.AutoStartByTime = false;
        // At 11:01 future would be due, but the option is off, so it stays.
        Check(ScheduleAutoStart.Advance(verification, now.AddMinutes(1)) == 0 && future.Status == "Por abrir",
            "turning off stops automatic updates");
        // Dated tomorrow at 00:00; at tomorrow's midnight only it is due, because future's 11:01
        // now belongs to the previous day, so the count is 1.
        var midnight = Tournament("00:00", "Por abrir");
        midnight.Date = now.Date.AddDays(1);
        verification.Tournaments.Add(midnight);
        verification.AutoStartByTime = true;
        Check(ScheduleAutoStart.Advance(verification, now.Date.AddDays(1)) == 1
            && midnight.Status == "Jugando", "midnight uses the tournament date");
        // Saves and reloads through Store to prove the preference itself is persisted both ways.
        settings.AutoStartByTime = true; Save();
        Check(Store.Load().AutoStartByTime, "enabled preference survives reload");
        settings.AutoStartByTime = false; Save();
        Check(!Store.Load().AutoStartByTime, "disabled preference survives reload");
        // Ejercita el control real, no únicamente el reloj.
        var automaticStart = LogicalDescendants(this).OfType<CheckBox>()
            .Single(c => c.Tag as string == "auto-start-by-time");
        // Setting false then true makes Checked fire even if the box was already checked.
        automaticStart.IsChecked = false; automaticStart.IsChecked = true;
        Check(Store.Load().AutoStartByTime && automaticStartTimer.IsEnabled,
            "real checkbox enables timer and saves preference");
        // A copy, so the finally block can put back the user's real tournaments.
        var previous = settings.Tournaments.ToList();
        // Today at 00:00, so its time has already passed whenever this runs.
        var current = new Tournament { SessionId = settings.CurrentSessionId, Date = System.DateTime.Today,
            Time = "00:00", Name = "Prueba de inicio por horario" };
        try
        {
            settings.Tournaments.Clear(); settings.Tournaments.Add(current);
            // CheckAutomaticStart is called directly instead of waiting for a tick; its guards
            // still apply, so busy, committing and focused-TextBox states must be clear for the
            // checks to pass.
            RefreshGrid(); CheckAutomaticStart();
            // The change must show in the object, in a fresh load from the store and in
            // overlay-data.js under Store.Root.
            Check(current.Status == "Jugando" && Store.Load().Tournaments.Single().Status == "Jugando"
                && File.ReadAllText(System.IO.Path.Combine(Store.Root, "overlay-data.js")).Contains("Jugando"),
                "runtime tick updates rows, persisted state and OBS export");
            automaticStart.IsChecked = false;
            Check(!Store.Load().AutoStartByTime && !automaticStartTimer.IsEnabled,
                "real checkbox stops timer");
        }
        finally
        {
            // Runs even when a check throws, restoring the list, the rows and the saved file.
            settings.Tournaments.Clear(); settings.Tournaments.AddRange(previous); RefreshGrid(); Save();
        }
    }

    private void AddFinalTableTools()
    {
        var tools = new WrapPanel();
        tools.Children.Add(Btn("Editar premios, torneo y bounties", () => OpenFinalTable()));
        tools.Children.Add(Btn("Pegar premios FT", () =>
        {
            // With no image on the clipboard the handler stops here with this message and writes
            // no file.
            if (!System.Windows.Clipboard.ContainsImage()) throw new System.Exception("Copiá la captura de premios.");
            // The clipboard image is written as PNG to one fixed file in Store.Root, overwritten
            // on each paste, so ImportImage always receives a file path, as with an upload.
            var file = Path.Combine(Store.Root, "final-table-import.png");
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(System.Windows.Clipboard.GetImage()));
            using (var output = File.Create(file)) encoder.Save(output);
            Run(() => ImportImage(file, true));
        }));
        tools.Children.Add(Btn("Subir premios FT", () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp"
            };
            // ShowDialog returns bool?, and only an explicit true (file chosen) starts the import.
            if (dialog.ShowDialog() == true) Run(() => ImportImage(dialog.FileName, true));
        }));
        // Solo si se importaron premios.
        if (settings.FinalTablePrizes.Count > 0)
        {
            // La lista completa permite equivocarse y corregirlo durante toda la mesa final.
            var remaining = new ComboBox
            {
                ItemsSource = Enumerable.Range(1, FinalTableMaximum()).Reverse().ToList(),
                SelectedItem = FinalTableRemaining(), Width = 100, Margin = new Thickness(0, 0, 8, 8),
                ToolTip = "Jugadores que siguen en la mesa final"
            };
            tools.Children.Add(T("Siguen en juego:", 13));
            // Choices run from the highest prize place down to 1; prizes for places 1 to 9 give 9,
            // 8, …, 1.
            tools.Children.Add(remaining);
            remaining.SelectionChanged += (_, _) =>
            {
                // Items are ints, so the cast holds; saving right away updates the stream data.
                settings.FinalTableRemaining = (int)remaining.SelectedItem;
                Save();
                feedback.Text = "Mesa final: quedan " + settings.FinalTableRemaining +
                    " jugadores. Puestos eliminados atenuados en OBS.";
            };
            tools.Children.Add(T(settings.FinalTableName, 15));
        }
        body.Children.Add(Card("Mesa final · premios para el stream", "Pegá los premios, revisalos y completá el nombre y los bounties. Con la alternancia activada se muestran 10 segundos después de la grilla. No se suman a tus cobros.", tools));
    }

    // Agrupa las palabras leídas por altura; “SI” se interpreta como “$1”.
    internal static string FinalTableOcr(System.Text.Json.JsonElement document)
    {
        // One word list per key present in the document, in key order, with each word reduced to
        // its text, left X and vertical centre (Y + Height/2).
        var sources = new List<List<(string Text, double X, double Center)>>();
        foreach (var key in new[] { "goldRows", "goldWords", "rowWords", "words", "enhancedWords" })
            if (document.TryGetProperty(key, out var words))
                sources.Add(words.EnumerateArray().Select(w =>
                    (w.GetProperty("Text").GetString() ?? "", w.GetProperty("X").GetDouble(),
                     w.GetProperty("Y").GetDouble() + w.GetProperty("Height").GetDouble() / 2))
                    .ToList());
        // Anchor words, anything starting with "$" or containing "Recompensa", sorted top to
        // bottom; they mark where prize lines are.
        var wordCentreLines = sources.SelectMany(p => p)
            .Where(w => w.Text.Contains("Recompensa", System.StringComparison.OrdinalIgnoreCase) || w.Text.StartsWith("$"))
            .OrderBy(w => w.Center).ToList();
        var prizeCentreLines = new List<double>();
        // Groups anchors into lines: a centre within 9 of one already kept is merged, so centres
        // 100, 105 and 130 give lines at 100 and 130.
        foreach (var line in wordCentreLines)
            if (!prizeCentreLines.Any(c => System.Math.Abs(c - line.Center) < 9)) prizeCentreLines.Add(line.Center);
        var lines = new List<string>();
        foreach (var t in prizeCentreLines)
        {
            decimal? prize = null;
            foreach (var words in sources)
            {
                // Words of this source on this line, left to right.
                var row = words.Where(w => System.Math.Abs(w.Center - t) < 9).OrderBy(w => w.X).ToList();
                // The prize starts at the first word beginning with "$" or reading exactly "SI".
                var start = row.FindIndex(w => w.Text.StartsWith("$") || w.Text == "SI");
                if (start < 0) continue;
                // Concatenates words without spaces until a "+" or a "Recompensa" word, so the
                // amount stops before the bounty text.
                var prefix = string.Concat(row.Skip(start).TakeWhile(w => w.Text != "+" &&
                    !w.Text.Contains("Recompensa", System.StringComparison.OrdinalIgnoreCase)).Select(w => w.Text));
                // After "SI" becomes "$1", a "p" between a digit and three digits followed by "."
                // or "," becomes a comma: "$1p250.00" becomes "$1,250.00".
                prefix = System.Text.RegularExpressions.Regex.Replace(prefix.Replace("SI", "$1"),
                    @"(?<=\d)p(?=\d{3}[.,])", ",");
                // The first source giving a positive amount wins, so the source order sets which
                // key is preferred.
                if (ScheduleImport.Money(prefix, out var parsed) && parsed > 0) { prize = parsed; break; }
            }
            // The place comes from the leftmost word on the line when it is an integer from 1 to
            // 10.
            var place = 0;
            foreach (var key in new[] { "words", "rowWords", "enhancedWords" })
            {
                if (!document.TryGetProperty(key, out var placeWords)) continue;
                var first = placeWords.EnumerateArray()
                    .Where(w => System.Math.Abs(w.GetProperty("Y").GetDouble() + w.GetProperty("Height").GetDouble() / 2 - t) < 9)
                    .OrderBy(w => w.GetProperty("X").GetDouble())
                    .ToList().FirstOrDefault();
                if (first.ValueKind == System.Text.Json.JsonValueKind.Object &&
                    int.TryParse(first.GetProperty("Text").GetString(), out var number) && number is >= 1 and <= 10)
                { place = number; break; }
            }
            // Without a readable place number the line's position is used; the third prize line
            // becomes place 3.
            if (place == 0) place = lines.Count + 1;
            // Emits e.g. "3 120.00 + Recompensa"; the amount uses invariant culture with two
            // decimals, or "?" when none was read, and the suffix appears when any word on the
            // line mentions Recompensa or Bounty.
            lines.Add(place + " " + (prize.HasValue ? prize.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "?") +
                (sources.SelectMany(p => p).Any(w => System.Math.Abs(w.Center - t) < 9 &&
                    System.Text.RegularExpressions.Regex.IsMatch(w.Text, "Recompensa|Bounty",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    ? " + Recompensa" : ""));
        }
        // Lines are joined with "\n"; with no anchor words the result is an empty string.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Reads lines of a one- or two-digit place, optional "$", an amount with comma thousands and
    /// two decimals or "?", and an optional "+ text" kept as the bounty; lines that don't match are
    /// ignored.
    /// </summary>
    internal static List<FinalTablePrize> ParseFinalTable(string text)
    {
        var prizes = new List<FinalTablePrize>();
        foreach (var line in text.Split('\n'))
        {
            var m = System.Text.RegularExpressions.Regex.Match(line, @"^\s*(\d{1,2})\s+\$?\s*([\d,]+\.\d{2}|\?)(?:\s*\+\s*(.*))?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (m.Success)
            {
                var place = int.Parse(m.Groups[1].Value);
                // Places outside 1–10 are dropped, and for a repeated place the first line wins.
                if (place < 1 || place > 10 || prizes.Any(p => p.Place == place)) continue;
                // en-US treats the comma as thousands; "2 $1,250.00 + Recompensa" gives prize 1250
                // and bounty "Recompensa", while "?" fails the parse and leaves the prize at 0.
                decimal.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("en-US"), out var prize);
                prizes.Add(new FinalTablePrize { Place = place, Prize = prize, Bounty = m.Groups[3].Value.Trim() });
            }
        }
        // Returned in place order whatever the input order.
        return [.. prizes.OrderBy(p => p.Place)];
    }

    /// <summary>
    /// DefaultIfEmpty makes this 0 when no prizes are loaded instead of throwing.
    /// </summary>
    private int FinalTableMaximum() => settings.FinalTablePrizes.Select(p => p.Place).DefaultIfEmpty().Max();

    /// <summary>
    /// An unset value (zero or below) means the full table is still playing; otherwise it is capped
    /// at the top place, so a stored 12 with 9 places gives 9.
    /// </summary>
    private int FinalTableRemaining()
    {
        if (settings.FinalTableRemaining <= 0) return FinalTableMaximum();
        return System.Math.Min(settings.FinalTableRemaining, FinalTableMaximum());
    }

    /// <summary>
    /// Modal; imported, when given, is handed to the editor builder.
    /// </summary>
    private void OpenFinalTable(string imported = null) => BuildFinalTableEditor(imported).ShowDialog();

    private static IEnumerable<FrameworkElement> VisualTree(DependencyObject parent) => OrbitaWindow.FindVisualChildren<FrameworkElement>(parent);

    // The logical tree exists before layout, so the check can find controls the page has not drawn yet.
    private static IEnumerable<DependencyObject> LogicalDescendants(DependencyObject parent)
    {
        // Depth-first, each child before its own descendants; children that are not
        // DependencyObjects, such as plain text content, are skipped.
        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        {
            yield return child;
            foreach (var descendant in LogicalDescendants(child)) yield return descendant;
        }
    }
}
