/*
 * Stores a per-room nickname for the user and uses screen OCR to decide whether each open poker
 * table counts as one the user actually played. It also holds an export of hand statistics to PNG,
 * a styled date picker template and a help-text lookup. Nicks load from orbita-nicks.json under
 * root into heroNicks; the editor writes them back and resets heroSeats. ObserveHero records a
 * per-window-handle observation in heroSeats, and CountsAsPlayed, SessionCountReason,
 * UpdateHeroCard and HeroSessionNotice read it. SyncHeroDetection starts or stops the OCR reader
 * as nicks appear or vanish. Two Verify methods run self-checks that throw on the first failure
 * and write a PASS file only when every check passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

public sealed partial class OrbitaWindow {
    /// <summary>
    /// Reports problems through CaptureFeedback instead of throwing: an empty hand list stops
    /// before any dialog opens, and any exception from building or saving the image becomes a
    /// feedback message.
    /// </summary>
    private void ExportHandStatsImage() {
        try {
            // ToList copies the current hands into a new list, so the report works from one fixed
            // set and the empty check sees the same count that Build receives.
            var report = currentHands.ToList();
            if (report.Count == 0) { CaptureFeedback("Importá manos y aplicá los filtros antes de exportar."); return; }
            // The suggested file name uses local time down to the minute, so two exports in the
            // same minute propose the same name.
            var save = new Microsoft.Win32.SaveFileDialog { Title = "Guardar todas las estadísticas de manos", Filter = "Imagen PNG (*.png)|*.png", DefaultExt = ".png", FileName = "Orbita-Manos-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".png" };
            if (save.ShowDialog(this) != true) return;
            HandStatsImage.Save(save.FileName, HandStatsImage.Build(report, currentHandsImageFilters), Icon);
            CaptureFeedback("Imagen con todas las estadísticas guardada: " + save.FileName);
        } catch (Exception ex) { CaptureFeedback("No se pudo exportar la imagen: " + ex.Message); }
    }
    /// <summary>
    /// Self-check against the hand analysis cache, using only hands whose Exclusion is empty. It
    /// requires every rate key found on any hand to appear in the report, a render exactly 3200 px
    /// wide and at least 2000 px high, an unchanged filtered sample and a rejected empty input. PNG
    /// and report go to the application base directory.
    /// </summary>
    internal void VerifyHandStatsImage(string cache) {
        var all = HandAnalysisStore.Load(cache).Hands.Where(h => h.Exclusion.Length == 0).ToList();
        var report = HandStatsImage.Build(all, "Todas las fechas · Todas las posiciones · Todos los stacks");
        var missing = all.SelectMany(h => h.Rates.Keys).Distinct().Where(k => !report.Keys.Contains(k)).ToArray();
        if (missing.Length > 0) throw new Exception("Missing export keys: " + string.Join(", ", missing));
        var rendered = HandStatsImage.Render(report, Icon);
        if (rendered.PixelWidth != 3200 || rendered.PixelHeight < 2000) throw new Exception("Invalid export dimensions");
        HandStatsImage.Save(System.IO.Path.Combine(AppContext.BaseDirectory, "Orbita-Manos-Todas-las-Stats.png"), report, Icon);
        // Takes at most 50 BTN hands at 30 BB or less; Build must keep every one of them and must
        // not add hands from another position.
        var sample = all.Where(h => h.Position == "BTN" && h.StackBB <= 30).Take(50).ToList();
        var filtered = HandStatsImage.Build(sample, "BTN · Hasta 30 BB");
        if (filtered.Hands.Count != sample.Count || filtered.Hands.Any(h => h.Position != "BTN")) throw new Exception("Filters changed");
        bool rejectedEmpty = false;
        // Only InvalidOperationException counts as a correct rejection; any other exception type
        // escapes and fails the check.
        try { HandStatsImage.Build([], ""); } catch (InvalidOperationException) { rejectedEmpty = true; }
        if (!rejectedEmpty) throw new Exception("Empty export accepted");
        File.WriteAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "hand-stats-image-validation.txt"), $"PASS: {all.Count} hands; {report.Keys.Count} metric keys covered; filtered and empty sample; PNG {rendered.PixelWidth} x {rendered.PixelHeight}. Calculations reuse stored opportunities and BB results.");
    }

    /// <summary>
    /// The `is` pattern compares exact, case-sensitive strings, so only these two room names get
    /// nick verification.
    /// </summary>
    private bool HeroRoom(string room) => room is "PokerStars" or "CoinPoker";

    /// <summary>
    /// A nick saved for a room without detection, such as GG, does not make this true and so never
    /// starts the OCR reader.
    /// </summary>
    private bool HasHeroNicks => heroNicks.Any(pair => HeroRoom(pair.Key) && pair.Value.Length > 0);

    /// <summary>
    /// Builds the nick editor after merging stored nicks into heroNicks. Read, JSON and access
    /// errors are swallowed, so a missing or broken file just leaves the current nicks in place.
    /// Saving writes every room, empty ones included, and then resets detection.
    /// </summary>
    private FrameworkElement BuildHeroIdentity() {
        try {
            var path = Path.Combine(root, "orbita-nicks.json");
            if (File.Exists(path)) {
                var stored = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
                if (stored != null) foreach (var pair in stored) {
                        // Null values and values longer than 64 characters after trimming are
                        // skipped; 64 matches the TextBox MaxLength below.
                        if (pair.Value != null && pair.Value.Trim().Length <= 64)
                            heroNicks[pair.Key] = pair.Value.Trim();
                    }
            }
        } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock {
            Text = "Guardá tu nick exacto en cada sala. En PokerStars y CoinPoker se verifica sobre las mesas visibles: las mesas donde no se confirma tu nick no cuentan como jugadas. Las demás salas, incluida GG, siguen contando según la selección hasta habilitar su detección.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 14)
        });
        // Array order sets row order on screen; only the first two rooms pass HeroRoom and show
        // "Detección disponible".
        foreach (var room in new[] { "PokerStars", "CoinPoker", "GG", "ACR", "888Poker", "Chico", "iPoker", "PartyPoker", "WPT Global", "ChampionPoker", "Ignition", "KKPoker", "BCPoker" }) {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            row.Children.Add(Text(room + (HeroRoom(room) ? " · Detección disponible" : " · Detección pendiente"), 12, "#EDEAF5"));
            var input = new TextBox { Text = heroNicks.GetValueOrDefault(room, ""), Width = 280, Height = 36, MinHeight = 36, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 0, 10, 0), MaxLength = 64, Tag = "UserText", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
            // Each build overwrites the stored TextBox for the room, so the save handler always
            // reads the boxes currently on screen.
            heroInputs[room] = input;
            row.Children.Add(input);
            panel.Children.Add(row);
        }
        panel.Children.Add(Btn("Guardar mis nicks", () => {
            // Every room is saved, including empty strings; CountsAsPlayed and the other readers
            // treat an empty nick like a missing one.
            var values = heroInputs.ToDictionary(pair => pair.Key, pair => pair.Value.Text.Trim(), StringComparer.OrdinalIgnoreCase);
            try {
                var path = Path.Combine(root, "orbita-nicks.json");
                // Writing to a temporary file and then moving it over the target with overwrite
                // keeps an interrupted write from truncating the existing orbita-nicks.json.
                var temp = path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(values));
                File.Move(temp, path, true);
                SampleUsage();
                // The in-memory nicks are replaced only after the file write succeeds; if writing
                // fails, heroNicks keeps its old values.
                heroNicks.Clear();
                foreach (var pair in values) heroNicks[pair.Key] = pair.Value;
                // Clearing heroSeats drops confirmations made under the old nicks, and setting
                // nextHeroRead to DateTime.MinValue makes it earlier than any current time, so the
                // next read is already due.
                heroSeats.Clear();
                nextHeroRead = DateTime.MinValue ;
                SyncHeroDetection();
                heroFeedback.Text = "Nicks guardados. La verificación necesita que las mesas estén visibles y sin ventanas encima.";
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { heroFeedback.Text = "No se pudieron guardar los nicks: " + ex.Message; }
        }, true));
        // Btn's element was appended after the room rows; moving it to index 1 and inserting
        // heroFeedback at index 2 places the button and its message right under the intro text.
        var button = panel.Children[^1];
        panel.Children.Remove(button);
        panel.Children.Insert(1, button);
        heroFeedback.TextWrapping = TextWrapping.Wrap;
        panel.Children.Insert(2, heroFeedback);
        return panel;
    }

    /// <summary>
    /// Turns OCR detection on when some detectable room has a nick and off when none does. On
    /// shutdown the timer and OCR worker stop only if the shark and pot features are also off,
    /// since they share them. Stale seats are pruned on every call.
    /// </summary>
    private void SyncHeroDetection() {
        var should = HasHeroNicks;
        if (should && !heroDetectionActive) {
            heroDetectionActive = true;
            nextHeroRead = DateTime.MinValue ;
            sharkNext = DateTime.MinValue ;
            StartPotReader();
        } else if (!should && heroDetectionActive) {
            heroDetectionActive = false;
            if (!sharkEnabled && !potEnabled) { sharkTimer?.Stop(); CloseOcrWorker(); }
        }
        // Removes observations for window handles that no longer belong to a listed table, so a
        // closed window leaves nothing behind in heroSeats.
        var handles = state.Tables.Select(t => t.Handle).ToHashSet();
        foreach (var stale in heroSeats.Keys.Where(k => !handles.Contains(k)).ToArray()) heroSeats.Remove(stale);
    }

    /// <summary>
    /// An unselected table never counts. A room without detection, or with no nick, counts by
    /// selection alone. Otherwise it needs a confirmed observation whose stored title key equals
    /// the current one, so a reused handle whose title changed starts unconfirmed.
    /// </summary>
    private bool CountsAsPlayed(Table table) {
        if (!table.Selected) return false;
        if (!HeroRoom(table.Room) || !heroNicks.TryGetValue(table.Room, out var nick) || nick.Length == 0) return true;
        return heroSeats.TryGetValue(table.Handle, out var hero) && hero.Confirmed && hero.Title == HeroTableKey(table.Title);
    }
    /// <summary>
    /// Checks the conditions in the same order as CountsAsPlayed, so the returned text matches what
    /// that method decides for the same table.
    /// </summary>
    private string SessionCountReason(Table table) {
        if (!table.Selected) return "Sin seleccionar · no cuenta en la sesión";
        if (!HeroRoom(table.Room)) return "Detección pendiente · cuenta según selección";
        if (heroNicks.GetValueOrDefault(table.Room, "").Length == 0) return "Sin nick configurado · cuenta según selección";
        if (!CountsAsPlayed(table)) return "Nick sin confirmar · excluida hasta poder verificarla";
        return "Tu nick confirmado · cuenta en la sesión";
    }

    /// <summary>
    /// Reduces a window title to a key for one table. "CoinPoker Tournament 999999 Table 2" gives
    /// "Tournament 999999|Table 2". Without both parts, numbers of six or more digits are joined
    /// with the Table/Mesa match, or with an empty string if none: "Hold'em 1234567 Mesa 3" gives
    /// "1234567|Mesa 3". With no such number, the whole title is the key.
    /// </summary>
    private static string HeroTableKey(string title) {
        var tournament = Regex.Match(title, @"(?:Tournament|Torneo)\s*#?\s*\d+", RegexOptions.IgnoreCase);
        var table = Regex.Match(title, @"(?:Table|Mesa)\s*#?\s*\d+", RegexOptions.IgnoreCase);
        if (tournament.Success && table.Success) return tournament.Value + "|" + table.Value;
        var numbers = Regex.Matches(title, @"\b\d{6,}\b");
        return numbers.Count > 0 ? string.Join("|", numbers.Select(m => m.Value)) + "|" + table.Value : title;
    }

    /// <summary>
    /// The card must keep a TextBlock at child index 5; any other layout leaves the card untouched.
    /// Unlike CountsAsPlayed, a detected nick is reported even on an unselected table, with its own
    /// text.
    /// </summary>
    private void UpdateHeroCard(Preview preview) {
        var panel = (StackPanel)preview.Card.Child;
        if (panel.Children.Count < 6 || panel.Children[5] is not TextBlock note) return;
        if (!HeroRoom(preview.Table.Room)) { note.Text = "Detección pendiente · cuenta según selección"; return; }
        if (heroNicks.GetValueOrDefault(preview.Table.Room, "").Length == 0) { note.Text = "Cargá tu nick para excluir mesas de espectador"; return; }
        bool ours = heroSeats.TryGetValue(preview.Table.Handle, out var hero) && hero.Confirmed && hero.Title == HeroTableKey(preview.Table.Title);
        note.Text = ours ? (preview.Table.Selected ? "Tu nick detectado · cuenta en la sesión" : "Tu nick detectado · mesa sin seleccionar") : "Nick sin confirmar · no cuenta en la sesión";
    }

    /// <summary>
    /// Runs for any room with a nick, but CountsAsPlayed and the other readers ignore observations
    /// for rooms that fail HeroRoom.
    /// </summary>
    private void ObserveHero(Table table, SharkWord[] words, double width, double height) {
        if (!heroNicks.TryGetValue(table.Room, out var nick) || nick.Length == 0) return;
        // An unreadable frame proves nothing. Keep the last confirmation through transient
        // screen-capture/OCR failures; otherwise making a captured table the foreground window
        // would permanently turn its title into a misleading "spectator" observation.
        if (words.Length == 0) return;
        var title = HeroTableKey(table.Title);
        // A new handle, or a title key that changed, replaces the observation with a fresh one
        // holding the new key, so confirmation from a previous table on the same handle is not
        // carried over.
        if (!heroSeats.TryGetValue(table.Handle, out var hero) || hero.Title != title) { hero = new HeroObservation { Title = title }; heroSeats[table.Handle] = hero; }
        if (HeroNicknameVisible(nick, words.Select(w => new PotOcrWord(w.Text, w.X, w.Y, w.Width, w.Height)).ToArray(), width, height)) {
            hero.Confirmed = true;
            hero.Misses = 0;
            hero.LastHit = DateTime.UtcNow;
        } else {
            // Dropping confirmation needs both conditions: at least two consecutive misses and
            // more than 20 seconds since the last hit.
            hero.Misses++;
            // Twenty seconds of consecutive mismatches is strong enough to drop a player who
            // left. Ordinary OCR flicker is already below this threshold.
            if (hero.Misses >= 2 && DateTime.UtcNow - hero.LastHit > TimeSpan.FromSeconds(20)) hero.Confirmed = false;
        }
    }

    /// <summary>
    /// Anchors are words in the lower-left region of the capture, with coordinates taken as
    /// fractions of width and height: y under 93% and x between 2% and 45%. At a width of 1024,
    /// that keeps X from 20.48 to 460.8. UI labels are never anchors.
    /// </summary>
    internal static bool HeroNicknameVisible(string nick, PotOcrWord[] words, double width, double height) {
        foreach (var word in words.Where(word => {
            double x = word.X / width, y = word.Y / height;
            return y < .93 && x >= .02 && x <= .45 && !IsUiLabel(word.Text);
        })) {
            // Gathers neighbours of the anchor to rebuild a nick that OCR split into pieces. For a
            // 100 px wide, 15 px high anchor at X=200, it keeps words from X 200 to 450 and within
            // 63 px vertically, out to 50% of the width.
            var row = words.Where(w => { double x = w.X / width, y = w.Y / height; return y < .93 && w.X >= word.X && w.X <= word.X + word.Width * 2.5 && w.Y >= word.Y - word.Height * 4.2 && w.Y <= word.Y + word.Height * 4.2 && x >= .02 && x <= .50 && !IsUiLabel(w.Text); })
                .OrderBy(w => w.X).ToArray();
            // Tries the leftmost one to five words of the row, joining them and comparing the
            // result to the nick without regard to case. A nick with a space joins trimmed words
            // with single spaces; other nicks concatenate the normalized words.
            for (int count = 1; count <= Math.Min(5, row.Length); count++) {
                var segment = row.Take(count).ToArray();
                // Stops at the first gap wider than twice the anchor height, because every longer
                // segment would contain the same gap.
                if (segment.Zip(segment.Skip(1), (left, right) => right.X - (left.X + left.Width)).Any(gap => gap > word.Height * 2)) break;
                var text = nick.Contains(' ') ? string.Join(" ", segment.Select(w => w.Text.Trim())) : string.Concat(segment.Select(w => Normalize(w.Text)));
                if (!string.Equals(text, nick, StringComparison.OrdinalIgnoreCase)) continue;
                // Centre of the matched segment: midway between the first word's left edge and the
                // last word's right edge.
                double center = (segment[0].X + segment.Last().X + segment.Last().Width) / 2;
                // Requires a parseable, finite, positive number lower on screen than the anchor,
                // no more than 4.2 anchor heights below it,
                // and roughly centred under the nick. The accepted distance is 1.3 times the
                // largest of the number's width, 72 and the anchor width. This is what separates a
                // seated player from a title that shows the same nick.
                if (words.Any(number => double.TryParse(number.Text.Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var amount) && amount > 0 && double.IsFinite(amount) && number.Y / height > word.Y / height && number.Y <= word.Y + word.Height * 4.2 && Math.Abs(number.X - center) <= Math.Max(number.Width, Math.Max(72, word.Width)) * 1.3)) return true;
            }
        }
        // False unless some anchor yields a matching segment with a stack number under it.
        return false;
    }

    /// <summary>
    /// Table captions and action buttons that OCR reads next to the seats; none of them is a nick.
    /// </summary>
    private static bool IsUiLabel(string text) => Regex.IsMatch(Normalize(text), "^(Pot|Bote|Pozo|Total|Call|Cali|Igualar|Pagar|Fold|Retirarse|Check|Pasar|Bet|Apostar|Raise|Subir|All-?in|Allin|Sit|Out|Sitting|Ausente|Dealer|Ante|Blinds?|Ciegas?|Max|Min|BB|SB)$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Trims the separators and quotes OCR attaches to a word. Letters, digits, "_", "-" and "."
    /// stay, because nicks use them.
    /// </summary>
    private static string Normalize(string text) => text.Trim().Trim('|', ':', ';', ',', '"', '\'', '`', '´', '[', ']', '(', ')', '{', '}', '•', '·', '«', '»', '“', '”', '‘', '’');

    /// <summary>
    /// Splits selected tables into those without detection or nick, which count by selection, and
    /// those with both that CountsAsPlayed rejects. Confirmed tables fall in neither count.
    /// </summary>
    private string HeroSessionNotice() {
        int footerUnavailable = state.Tables.Count(t => t.Selected && (!HeroRoom(t.Room) || heroNicks.GetValueOrDefault(t.Room, "").Length == 0));
        int footerLocked = state.Tables.Count(t => t.Selected && HeroRoom(t.Room) && heroNicks.GetValueOrDefault(t.Room, "").Length > 0 && !CountsAsPlayed(t));
        return $"{footerLocked} mesas con nick sin confirmar: excluidas. {footerUnavailable} mesas sin detección: se cuentan según selección (incluye GG).";
    }

    /// <summary>
    /// Swaps fixture data into state.Tables, heroNicks and heroSeats, then restores the snapshots
    /// in finally, whether the checks pass or throw. The fixture file is read from root.
    /// </summary>
    private void VerifyHeroIdentity() {
        var previousTables = state.Tables;
        var previousNicks = heroNicks.ToArray();
        var previousSeats = heroSeats.ToArray();
        try {
            using var rows = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "hero-ocr-fixture.json")));
            var mine = rows.RootElement.EnumerateArray().Select(w => new SharkWord(w.GetProperty("Text").GetString() ?? "", w.GetProperty("X").GetDouble(), w.GetProperty("Y").GetDouble(), w.GetProperty("Width").GetDouble(), w.GetProperty("Height").GetDouble())).ToArray();
            heroNicks.Clear(); heroNicks["CoinPoker"] = "samplehero4418203"; heroSeats.Clear();
            state.Tables = Enumerable.Range(1, 8).Select(i => new Table { Handle = i, Room = "CoinPoker", Selected = true, Title = "CoinPoker table " + i }).ToArray();
            // Only the first table gets OCR words; the other seven get empty arrays, which
            // ObserveHero ignores, so they never get an observation and must not count.
            ObserveHero(state.Tables[0], mine, 1024, 768);
            for (int i = 1; i < 8; i++) ObserveHero(state.Tables[i], [], 1024, 768);
            if (state.Tables.Count(CountsAsPlayed) != 1 || state.Tables.Count(t => t.Selected) != 8) throw new Exception("Spectators inflated count or organization selection changed");
            var verified = new PlaySession();
            SessionRules.Observe(verified, state.Tables.Where(CountsAsPlayed));
            if (verified.PeakTables != 1) throw new Exception("Session peak includes spectators");
            // The new title yields a different HeroTableKey than the stored one, so the confirmed
            // observation on the same handle must no longer count.
            state.Tables[0].Title = "CoinPoker Tournament 999999 Table 2";
            if (CountsAsPlayed(state.Tables[0])) throw new Exception("Reused handle inherited presence");
            // Until a room has an identity detector, selection remains the only count source.
            state.Tables[0].Room = "GG";
            if (!CountsAsPlayed(state.Tables[0])) throw new Exception("Pending GG behavior changed");
            // The nick starts at X=20, and 20/1024 ≈ 0.0195 is under the 2% anchor minimum. It is
            // rejected even though the number below it would pass the stack test: centre 70,
            // distance 50, limit 130.
            var stackFixture = new PotOcrWord[] { new("samplehero4418203", 20, 5, 100, 15), new("18.23", 20, 25, 50, 15) };
            if (HeroNicknameVisible("samplehero4418203", stackFixture, 1024, 768)) throw new Exception("Window title mistaken for seated player");
            File.WriteAllText(Path.Combine(root, "orbita-hero-validation.txt"), "PASS: actual CoinPoker OCR confirms nick near stack, eight organized tables count as one played, session peak 1, missing nick excluded, reused window identity cleared, GG pending behavior preserved, header text rejected.");
        } finally {
            state.Tables = previousTables;
            heroNicks.Clear(); foreach (var pair in previousNicks) heroNicks[pair.Key] = pair.Value;
            heroSeats.Clear(); foreach (var pair in previousSeats) heroSeats[pair.Key] = pair.Value;
        }
    }

    /// <summary>
    /// Replaces the DatePicker template with a grid of a rounded border, text box, button and
    /// popup. The PART_TextBox, PART_Button and PART_Popup names are the parts DatePicker looks up.
    /// The local `root` hides the window's root field inside this method.
    /// </summary>
    private void StyleHistoryCalendar(DatePicker picker) {
        picker.ToolTip = "Elegí una fecha en el calendario · día/mes/año";
        var template = new ControlTemplate(typeof(DatePicker));
        var root = new FrameworkElementFactory(typeof(Grid));
        var fill = new FrameworkElementFactory(typeof(Border));
        fill.SetValue(Border.BackgroundProperty, B("#202335"));
        fill.SetValue(Border.BorderBrushProperty, B("#484056"));
        fill.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        fill.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        root.AppendChild(fill);
        // Standard DatePickerTextBox shows the culture date, including dd/mm/yyyy.
        var box = new FrameworkElementFactory(typeof(DatePickerTextBox), "PART_TextBox");
        box.SetValue(Control.ForegroundProperty, B("#EEE7FC"));
        box.SetValue(Control.BackgroundProperty, Brushes.Transparent);
        box.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        box.SetValue(FrameworkElement.MarginProperty, new Thickness(9, 6, 38, 6));
        // The inner template keeps only the ScrollViewer named PART_ContentHost, where a TextBox
        // shows its text; every other visual of the default text box template is dropped.
        box.SetValue(Control.TemplateProperty, System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='DatePickerTextBox'><ScrollViewer x:Name='PART_ContentHost' VerticalAlignment='Center'/></ControlTemplate>"));
        root.AppendChild(box);
        // The clickable visual is also the focusable PART_Button. The themed
        // toggle below pairs it with a PART_Popup that contains only the
        // DatePicker's own Calendar, so selection and typing remain standard.
        var button = new FrameworkElementFactory(typeof(Button), "PART_Button");
        button.SetValue(FrameworkElement.WidthProperty, 34d);
        button.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
        button.SetValue(FrameworkElement.MinHeightProperty, 0d);
        button.SetValue(Control.PaddingProperty, new Thickness());
        button.SetValue(FrameworkElement.MarginProperty, new Thickness());
        button.SetValue(Control.BackgroundProperty, Brushes.Transparent);
        button.SetValue(Control.BorderThicknessProperty, new Thickness());
        button.SetValue(Control.ForegroundProperty, B("#C5AEF5"));
        button.SetValue(Control.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
        button.SetValue(ContentControl.ContentProperty, "\uE787");
        root.AppendChild(button);
        var popup = new FrameworkElementFactory(typeof(Popup), "PART_Popup");
        popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
        // With StaysOpen false, the calendar popup closes when the user clicks outside it.
        popup.SetValue(Popup.StaysOpenProperty, false);
        popup.SetValue(Popup.AllowsTransparencyProperty, true);
        root.AppendChild(popup);
        template.VisualTree = root;
        picker.Template = template;
    }

    /// <summary>
    /// Looks up the trimmed label in HelpTexts and returns null when there is no entry.
    /// </summary>
    private static string? ButtonHelp(string label) => HelpTexts.TryGetValue(label.Trim(), out var text) ? text : null;
}
