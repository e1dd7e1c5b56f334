/*
 * Builds the tournament schedule page: a toolbar for importing a schedule image and sharing the
 * OBS view, session controls, count pills, and one editable row for each tournament in the current
 * session. Each row's text boxes are kept in scheduleEditors. SaveGrid validates every row through
 * ReadRow before it writes time, name and buy-in back to the Tournament objects, then saves and
 * refreshes the counts. Almost every action calls SaveGrid first so typed edits are committed
 * before settings change. RefreshGrid then rebuilds all rows and discards the old editors, and
 * status changes go through SetStatus, which clears or stamps result fields to match the new
 * state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.IO;

namespace OrbitaSchedule;

public partial class TournamentGridView
{
    /// <summary>
    /// Rebuilds the whole page body from settings. Rows left over from an earlier render are
    /// committed before the body is cleared, so text typed there is not lost when the page is
    /// redrawn.
    /// </summary>
    public void SchedulePage()
    {
        Store.NormalizeSessions(settings);
        // On the first render no editors exist yet, so there is nothing to save.
        if (scheduleEditors.Count > 0)
            SaveGrid();
        SelectNav("Grilla de torneos");
        body.Children.Clear();
        PageHeading("Tu programación, en vivo.", "Editá los torneos y sus resultados. La vista de OBS muestra únicamente la sesión actual.");

        var actions = new WrapPanel();
        var roomFormat = new ComboBox
        {
            ItemsSource = ScheduleImport.RoomFormats,
            SelectedItem = settings.ImportRoom,
            Width = 180,
            Margin = new Thickness(0, 0, 8, 8),
            ToolTip = "Sala de la imagen. WPT queda disponible como formato manual hasta contar con su captura."
        };
        // A null selection falls back to "Automático", and every change is persisted at once.
        roomFormat.SelectionChanged += (_, _) => { settings.ImportRoom = roomFormat.SelectedItem as string ?? "Automático"; Save(); };
        actions.Children.Add(roomFormat);
        actions.Children.Add(Btn("Subir imagen", () =>
        {
            // The busy flag blocks a second import while one is still running. The dialog filter
            // only lists png, jpg, jpeg and bmp files.
            if (busy) { feedback.Text = "Esperá a que termine la importación actual."; return; }
            var dialog = new OpenFileDialog { Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp" };
            if (dialog.ShowDialog() == true)
                Run(() => ImportImage(dialog.FileName));
        }));
        actions.Children.Add(Btn("Pegar imagen", () =>
        {
            if (busy) { feedback.Text = "Esperá a que termine la importación actual."; return; }
            // Throwing here stops the handler before any file is written, and the exception text
            // is the hint shown to the user.
            if (!System.Windows.Clipboard.ContainsImage()) throw new Exception("Copiá una imagen al portapapeles.");
            // The pasted image is encoded as PNG to one fixed file under Store.Root, overwriting
            // the previous paste. The using block closes the file before ImportImage reads it
            // through the same path that uploaded files take.
            var path = Path.Combine(Store.Root, "import.png");
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(System.Windows.Clipboard.GetImage()));
            using (var target = File.Create(path))
                encoder.Save(target);
            Run(() => ImportImage(path));
        }));
        actions.Children.Add(Btn("Agregar torneo", () =>
        {
            // Edits in existing rows are committed first, because RefreshGrid rebuilds every row
            // from the Tournament objects. The new tournament is tagged with the current session
            // id so the session filter in RefreshGrid shows it.
            SaveGrid();
            settings.Tournaments.Add(new Tournament { SessionId = settings.CurrentSessionId });
            Save(); RefreshGrid();
        }));
        // Commits pending edits so the preview opens with them.
        actions.Children.Add(Btn("Vista para OBS", () => { SaveGrid(); OpenStreamPreview(); }));
        actions.Children.Add(Btn("Copiar ruta OBS", CopyStreamPath));
        body.Children.Add(Card("Importar y compartir", "Elegí la sala o dejá Automático antes de pegar la imagen. Revisá los campos marcados; cada torneo conserva su moneda y el resumen se expresa en USD.", actions));
        AddFinalTableTools();
        AddAutomaticStartOption();

        var sessionActions = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        var newSession = Btn("Nueva sesión de grilla", () =>
        {
            SaveGrid();
            // SaveGrid has already run at this point, so edits stay committed even when the user
            // answers No.
            if (MessageBox.Show("¿Iniciar una nueva sesión? La grilla quedará vacía y la sesión anterior se conservará en el historial.",
                "Nueva sesión", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // After the new session id is set, RefreshGrid finds no tournaments in it.
            // SchedulePage then skips its own save, because the editor count is zero, and redraws
            // the header with the new start time.
            StartNewSession();
            RefreshGrid();
            SchedulePage();
        });
        DockPanel.SetDock(newSession, Dock.Right);
        sessionActions.Children.Add(newSession);
        // The session start is shown as day/month and 24-hour time, e.g. "14/03 · 21:05".
        sessionActions.Children.Add(new TextBlock { Text = "SESIÓN DE LA GRILLA · " + settings.SessionStarted.ToString("dd/MM · HH:mm"), Foreground = B("#B9A6CF"), VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });
        sessionActions.Children.Add(Btn("Borrar toda la grilla", RequestClearTournamentGrid));
        body.Children.Add(sessionActions);

        // scheduleCounts and tournamentRows are long-lived fields reused on every render. A WPF
        // element can have only one logical parent, so each is passed to Detach before it is added
        // to the new body.
        Detach(scheduleCounts);
        body.Children.Add(scheduleCounts);
        Detach(tournamentRows);
        body.Children.Add(tournamentRows);
        RefreshGrid();

        body.Children.Add(new TextBlock { Text =
            "▶ Jugar   ·   × Marcar afuera   ·   $ Cargar cobro y puesto   ·   ⧉ Duplicar   ·   Borrar\nLa fecha y las recompras se editan en Detalles. Para volver a pendiente, usá el estado del torneo.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = B("#9987AC"), Margin = new Thickness(0, 14, 0, 8) });
    }

    private void CopyStreamPath()
    {
        // Commits edits so the overlay file reflects the grid before its path is handed to OBS.
        SaveGrid();
        System.Windows.Clipboard.SetText(Store.OverlayPath);
        feedback.Text = "Ruta copiada. En OBS: Fuente Navegador → Archivo local. Tamaño sugerido: 1120 × 1250.";
    }

    private void StartNewSession()
    {
        // Format "N" gives 32 hex digits without hyphens. Tournaments of the earlier session keep
        // their old id and stay in settings.Tournaments, but they drop out of the grid filter.
        settings.CurrentSessionId = Guid.NewGuid().ToString("N");
        settings.SessionStarted = DateTime.Now;
        // Clearing the editors keeps a later SaveGrid from writing the old session's text boxes
        // back.
        scheduleEditors.Clear();
        Save();
    }

    /// <summary>
    /// Throws away the current editors without reading them, so callers must run SaveGrid first or
    /// lose typed text.
    /// </summary>
    private void RefreshGrid()
    {
        scheduleEditors.Clear();
        tournamentRows.Children.Clear();
        // Time is either "" or zero-padded "HH:mm", so ordering the strings matches clock order.
        // On the same date, tournaments without a time sort first, and "09:30" comes before
        // "14:00".
        foreach (var t in settings.Tournaments.Where(t => t.SessionId == settings.CurrentSessionId).OrderBy(t => t.Date).ThenBy(t => t.Time))
        {
            var row = new StackPanel();
            var fields = CreateRowFields(t);
            scheduleEditors.Add(fields);
            row.Children.Add(RowInputs(fields, true));

            var sub = new DockPanel { Margin = new Thickness(0, 9, 0, 0) };
            var detailsButton = Btn("Detalles / editar", () => { SaveGrid(); EditTournamentDetails(t); });
            detailsButton.FontSize = 11; detailsButton.MinHeight = 24; detailsButton.Padding = new Thickness(6, 2, 6, 2); detailsButton.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(detailsButton, Dock.Right);
            sub.Children.Add(detailsButton);
            // A plain colored button rather than a raw ComboBox: it reads as the
            // current status while the menu offers the four choices.
            var status = new Button { HorizontalAlignment = HorizontalAlignment.Left, Content = StatusText(t), Background = B(StatusColor(t.Status)), Foreground = B("#F3EBFF"), FontSize = 11, Padding = new Thickness(9, 4, 9, 4), MinHeight = 26, Margin = new Thickness(0) };
            status.ToolTip = "Cambiar el estado de este torneo";
            var menu = new ContextMenu();
            // The foreach variable is fresh on each pass, so every menu item's closure captures
            // its own state. "Cobré" and "Afuera" open the result dialog; the other two states are
            // applied directly, saved, and the grid is rebuilt.
            foreach (string state in new[] { "Por abrir", "Jugando", "Cobré", "Afuera" })
            {
                var item = new MenuItem { Header = state };
                item.Click += (_, _) => RunTournamentAction(t, () =>
                {
                    if (state == "Cobré") EditResult(t, true);
                    else if (state == "Afuera") EditResult(t, false);
                    else { SetStatus(t, state); Save(); RefreshGrid(); }
                });
                menu.Items.Add(item);
            }
            status.ContextMenu = menu;
            // A left click opens the menu anchored to the button, so the states can be reached
            // without a right click.
            status.Click += (_, _) => { menu.PlacementTarget = status; menu.IsOpen = true; };
            sub.Children.Add(status);
            // The room is appended only when it is non-empty.
            sub.Children.Add(new TextBlock { Text = "  " + t.Currency + (t.Room.Length > 0 ? " · " + t.Room : ""), Foreground = B("#A99ABC"), FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(sub);

            tournamentRows.Children.Add(new Border { Background = B("#1B1725"), BorderBrush = B("#40334F"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 10), Child = row });
            // Save reacts to navigation: blurring a field (clicking elsewhere) commits
            // the edit, so a change made right before "Subir imagen" or "Vista para
            // OBS" isn't lost when it leaves the fields.
            foreach (var edit in new[] { fields.Time, fields.Name, fields.BuyIn })
            {
                // Errors are shown in the feedback line instead of escaping the event handler. The
                // committingRows guard in SaveGrid stops a save that was started by a focus change
                // from running again inside itself.
                edit.LostKeyboardFocus += (_, _) => { try { SaveGrid(); } catch (Exception ex) { feedback.Text = ex.Message; } };
                // Enter commits the whole grid, not just this row, and is marked handled so the
                // key goes no further.
                edit.KeyDown += (_, e) => { if (e.Key == Key.Enter) { try { SaveGrid(); feedback.Text = "Torneo guardado."; } catch (Exception ex) { feedback.Text = ex.Message; } e.Handled = true; } };
            }
        }
        // An empty session shows a placeholder card instead of rows.
        if (scheduleEditors.Count == 0)
            tournamentRows.Children.Add(Card("Tu sesión está lista", "Pegá una imagen para importar varios torneos o agregá el primero manualmente.", new TextBlock { Text = "Todavía no agregaste torneos a esta sesión.", Foreground = B("#AA99BD"), Margin = new Thickness(0, 8, 0, 8) }));
        RefreshScheduleCounts();
    }

    /// <summary>
    /// When the import flagged the buy-in with "Revisar buy-in", the box starts empty so the user
    /// has to enter the amount instead of keeping the imported value.
    /// </summary>
    private RowFields CreateRowFields(Tournament t) => new()
    {
        Item = t,
        Time = new TextBox { Text = t.Time, ToolTip = "Hora opcional · HH:mm", Height = 38, Margin = new Thickness(0) },
        Name = new TextBox { Text = t.Name, ToolTip = "Nombre del torneo", Height = 38, Margin = new Thickness(0) },
        BuyIn = new TextBox { Text = t.ImportWarning.Contains("Revisar buy-in") ? "" : Amount(t.BuyIn), ToolTip = "Buy-in · " + t.Currency, Height = 38, Margin = new Thickness(0) }
    };

    /// <summary>
    /// The layout is 68 px for time, an 8 px gap, a star-sized name column, an 8 px gap and 80 px
    /// for buy-in. When actions is true, a 194 px sixth column (index 5) holds the row buttons.
    /// Time needs no SetColumn because column 0 is the default.
    /// </summary>
    private Grid RowInputs(RowFields fields, bool actions)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        grid.Children.Add(fields.Time); Grid.SetColumn(fields.Name, 2); grid.Children.Add(fields.Name); Grid.SetColumn(fields.BuyIn, 4); grid.Children.Add(fields.BuyIn);
        if (actions)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(194) });
            var actionsPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            Grid.SetColumn(actionsPanel, 5);
            grid.Children.Add(actionsPanel);
            var t = fields.Item;
            actionsPanel.Children.Add(RowAction("▶", "Marcar jugando", () => { SetStatus(t, "Jugando"); Save(); RefreshGrid(); }, t));
            actionsPanel.Children.Add(RowAction("×", "Marcar afuera y cargar puesto", () => EditResult(t, false), t));
            actionsPanel.Children.Add(RowAction("$", "Cargar cobro y puesto", () => EditResult(t, true), t));
            // The copy takes date, time, name, buy-in, currency and room, but not status, results
            // or timestamps, so those keep the Tournament defaults.
            actionsPanel.Children.Add(RowAction("⧉", "Duplicar torneo", () => { settings.Tournaments.Add(new Tournament { SessionId = settings.CurrentSessionId, Date = t.Date, Time = t.Time, Name = t.Name, BuyIn = t.BuyIn, Currency = t.Currency, Room = t.Room }); Save(); RefreshGrid(); }, t));
            // Removal is by reference and happens only after the user confirms.
            var deleteButton = RowAction("⌫", "Borrar torneo", () => { if (MessageBox.Show("¿Borrar este torneo de la sesión?", "Borrar torneo", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return; settings.Tournaments.Remove(t); Save(); RefreshGrid(); }, t);
            actionsPanel.Children.Add(deleteButton);
        }
        return grid;
    }

    /// <summary>
    /// Each button's click goes through RunTournamentAction, so pending edits are committed before
    /// the action runs.
    /// </summary>
    private Button RowAction(string symbol, string label, Action action, Tournament item)
    {
        var button = new Button { Content = symbol, Width = 34, Height = 36, MinHeight = 36, FontSize = 17, Padding = new Thickness(0), Margin = new Thickness(4, 0, 0, 0), Background = B("#282334"), Foreground = B("#EEE5F8"), ToolTip = label };
        if (symbol == "⌫")
            // A trash can (body + lid with handle), drawn as vectors so it stays
            // crisp at any DPI.
            button.Content = new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse("M5,6 H19 M9,3 H15 V6 M7,6 V21 H17 V6 M10,10 V17 M14,10 V17"), Stroke = B("#B8A7C9"), StrokeThickness = 1.5, Width = 17, Height = 19, Stretch = System.Windows.Media.Stretch.Uniform };
        // Sets the tooltip text as the automation name, because the button shows only a symbol or
        // a drawing.
        System.Windows.Automation.AutomationProperties.SetName(button, label);
        button.Click += (_, _) => RunTournamentAction(item, action);
        return button;
    }

    private void RunTournamentAction(Tournament item, Action action)
    {
        // If SaveGrid throws on an invalid row, the action never runs and only the message is
        // shown.
        try { SaveGrid(); action(); }
        catch (Exception ex) { feedback.Text = ex.Message; }
    }

    /// <summary>
    /// For example, "Cobré" with PrizeItm false and Place 3 reads "BOUNTIES " plus the native
    /// amount plus " · 3°"; with PrizeItm null or true it starts with "COBRÉ ". "Afuera" with Place
    /// 5 gives "AFUERA · 5°". Other states show only their name in upper case.
    /// </summary>
    private static string StatusText(Tournament t) => t.Status == "Cobré" ? (t.PrizeItm == false ? "BOUNTIES " : "COBRÉ ") + FxConversion.Native(t.Cash, t.Currency) + (t.Place > 0 ? $" · {t.Place}°" : "") : t.Status.ToUpperInvariant() + (t.Place > 0 && t.Status == "Afuera" ? $" · {t.Place}°" : "");
    /// <summary>
    /// "Por abrir" and any unknown status share the default color.
    /// </summary>
    private static string StatusColor(string status) => status switch { "Jugando" => "#1B644E", "Cobré" => "#725713", "Afuera" => "#66303F", _ => "#3D354B" };
    // Same order as the count pills; an unknown status goes last.
    private static int StatusOrder(string status) => status switch { "Jugando" => 0, "Por abrir" => 1, "Cobré" => 2, "Afuera" => 3, _ => 4 };

    private void RefreshScheduleCounts()
    {
        scheduleCounts.Children.Clear();
        // The pending-ITM warning is added only when SessionSummary reports at least one
        // unconfirmed result.
        var unconfirmed = SessionSummary.Calculate(settings).UnconfirmedItm;
        if (unconfirmed > 0) scheduleCounts.Children.Add(new TextBlock { Text = $"ITM pendiente: revisá {unconfirmed} resultado(s) anterior(es) con el botón $ para indicar si hubo premio o solo bounties.", Foreground = B("#E8BC6D"), TextWrapping = TextWrapping.Wrap, MaxWidth = 620, Margin = new Thickness(0, 0, 12, 8) });
        foreach (var status in new[] { "Jugando", "Por abrir", "Cobré", "Afuera" })
        {
            // Only the current session is counted, and a tournament whose status is outside the
            // four listed appears in no pill.
            var count = settings.Tournaments.Count(t => t.SessionId == settings.CurrentSessionId && t.Status == status);
            scheduleCounts.Children.Add(new Border { Background = B(StatusColor(status)), CornerRadius = new CornerRadius(14), Padding = new Thickness(11, 6, 11, 6), Margin = new Thickness(0, 0, 8, 6), Child = new TextBlock { Text = $"{status}  {count}", FontSize = 12, Foreground = B("#F1E8FC") } });
        }
    }

    private void SaveGrid()
    {
        // Prevent re-entrant saves from focus-loss events.
        if (committingRows) return;
        committingRows = true;
        try
        {
            // Stage every row first, then commit, so an invalid row leaves the
            // earlier rows untouched.
            var staged = scheduleEditors.Select(ReadRow).ToList();
            foreach (var (t, time, name, buyIn) in staged)
            {
                t.Time = time;
                t.Name = name;
                t.BuyIn = buyIn;
            }
            // With zero editors nothing is written back, but settings are still saved and the
            // counts redrawn.
            Save();
            RefreshScheduleCounts();
        }
        finally
        {
            committingRows = false;
        }
    }

    private static (Tournament item, string time, string name, decimal buyIn) ReadRow(RowFields row)
    {
        // Validate editable fields instead of silently saving a tournament without
        // a clock time or with a buy-in that could not be parsed.
        var time = row.Time.Text.Trim();
        var canonicalTime = TimeSpan.Zero;
        // TryParse accepts forms such as "9:5", which becomes 09:05. The hour range rejects
        // negative values and spans of a day or more, e.g. "1.02:00" (26 hours).
        if (time.Length > 0 && (!TimeSpan.TryParse(time, out canonicalTime) || canonicalTime.TotalHours < 0 || canonicalTime.TotalHours >= 24))
            throw new InvalidOperationException("Revisá el horario: usá HH:mm o dejalo vacío.");
        if (string.IsNullOrWhiteSpace(row.Name.Text))
            throw new InvalidOperationException("Escribí el nombre del torneo.");
        if (!ScheduleImport.Money(row.BuyIn.Text, out var buyIn))
            throw new InvalidOperationException("Revisá el buy-in: usá punto o coma decimal.");
        // A filled time is stored as canonical two-digit "HH:mm", and an empty one stays "". The
        // name is trimmed.
        return (row.Item, time.Length == 0 ? "" : $"{canonicalTime.Hours:00}:{canonicalTime.Minutes:00}", row.Name.Text.Trim(), buyIn);
    }

    private static void SetStatus(Tournament item, string state)
    {
        // A status change resets the attributes that no longer apply, so moving a
        // finished tournament back to "Jugando" or to "Por abrir" doesn't leave the
        // earlier cash/finish or the exact start/end times behind.
        item.Status = state;
        if (state == "Por abrir")
        {
            item.Cash = 0;
            item.Place = 0;
            item.StartedAt = null;
            item.FinishedAt = null;
            item.PrizeItm = null;
            return;
        }
        // An existing start time is kept. Going straight from "Por abrir" to "Afuera" therefore
        // stamps StartedAt and FinishedAt with the same moment.
        item.StartedAt ??= DateTime.Now;
        if (state == "Jugando")
        {
            item.Cash = 0;
            item.Place = 0;
            item.FinishedAt = null;   // still playing, not finished
            item.PrizeItm = null;
        }
        else // Cobré or Afuera mark the finish, so they stamp the exact finish time.
        {
            // Every move to "Cobré" or "Afuera" overwrites the finish time. "Cobré" leaves Cash,
            // Place and PrizeItm as they were, so the result values are not set by this method.
            item.FinishedAt = DateTime.Now;
            if (state == "Afuera") item.PrizeItm = false;   // busted out means no payout
        }
    }

    /// <summary>
    /// The window is owned by hostWindow and centered on it, and its minimum size equals its
    /// starting size, so it can grow but not shrink.
    /// </summary>
    private Window Dialog(string title, double width = 470, double height = 440)
    {
        var window = new Window { Title = title, Owner = hostWindow, Width = width, Height = height, MinWidth = width, MinHeight = height, Background = B("#171320"), Foreground = B("#ECE2F7"), FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Popup windows do not inherit the parent's merged XAML resources.
        // Without this, text boxes fall back to WPF's white control template.
        window.Resources.MergedDictionaries.Add(Resources);
        // The native handle exists only from SourceInitialized onward, so the handle is passed to
        // GridNative.DarkCaption there.
        window.SourceInitialized += (_, _) => GridNative.DarkCaption(new System.Windows.Interop.WindowInteropHelper(window).Handle);
        return window;
    }

    /// <summary>
    /// ShowDialog blocks until the dialog closes, and its result is ignored.
    /// </summary>
    private void EditResult(Tournament item, bool paid) => BuildResultDialog(item, paid).ShowDialog();
}
