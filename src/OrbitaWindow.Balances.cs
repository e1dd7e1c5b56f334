/*
 * Lets the user record per-room starting and ending balances for play sessions and recover video
 * files into the study library. RecoverReplayFiles registers videos from the Videos folder and
 * imports those listed in the replay journal, skipping files already recorded. BuildBalancesPanel
 * styles and lays out shared control fields and wires their events. RefreshBalanceSessions fills
 * the session selector and then drives LoadRoomBalance, RenderBalanceRows and DrawBalanceChart.
 * The balanceSync flag stops the selection handlers from reloading while the list is rebuilt, and
 * every edit goes through SaveSessionStore, which the code undoes in memory when it returns false.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

public sealed partial class OrbitaWindow : System.Windows.Window
{
    /// <summary>
    /// Collects videos from two sources: files in root/Videos that no study record points to, and
    /// journal entries whose original path has no record yet, which are first copied through
    /// VideoLibrary.Import. Because the method is async void, every failure is caught here and
    /// shown through CaptureFeedback.
    /// </summary>
    async void RecoverReplayFiles()
    {
        // replayApplying is set before the first await, so a second click during a recovery
        // returns here instead of running a second pass.
        if (replayPending || replayApplying) return;
        replayApplying = true;
        RefreshReplayButtons();
        try
        {
            // Recovery is refused while the study register is unreadable, since registering videos
            // then could overwrite it.
            if (!studyReadable)
            {
                throw new System.IO.IOException("Primero recuperá el registro de la biblioteca. No se sobrescribirá.");
            }
            var added = 0;
            var videos = System.IO.Path.Combine(root, "Videos");
            if (System.IO.Directory.Exists(videos))
            {
                foreach (var path in System.IO.Directory.GetFiles(videos).Where(VideoLibrary.Supported))
                {
                    // Paths are compared case-insensitively, and existing records are never
                    // touched, so their notes are kept.
                    if (studyRecords.Any(record => string.Equals(record.File, path, System.StringComparison.OrdinalIgnoreCase))) continue;
                    RegisterStudyVideo(path, System.IO.Path.GetFileNameWithoutExtension(path), "Recuperado", "");
                    added++;
                }
            }
            if (System.IO.File.Exists(ReplayJournalPath))
            {
                // The journal is a JSON array of paths; a literal null becomes an empty array, and
                // paths that no longer exist or are unsupported are dropped.
                var files = System.Text.Json.JsonSerializer.Deserialize<string[]>(System.IO.File.ReadAllText(ReplayJournalPath)) ?? [];
                foreach (var source in files.Where(System.IO.File.Exists).Where(VideoLibrary.Supported))
                {
                    if (studyRecords.Any(record => string.Equals(record.OriginalFile, source, System.StringComparison.OrdinalIgnoreCase))) continue;
                    // A cancelled token or a failed copy throws into the catch below, while videos
                    // registered before the failure stay registered.
                    var file = await VideoLibrary.Import(root, source, replayClosing.Token);
                    RegisterStudyVideo(file, System.IO.Path.GetFileNameWithoutExtension(source), "OBS · recuperado", source);
                    added++;
                }
            }
            // The count covers both sources, for example 2 folder files plus 1 journal import
            // gives "3 videos recuperados".
            CaptureFeedback(added + " videos recuperados. Las notas de archivos ya registrados se conservan.");
            RenderStudy();
        }
        catch (System.Exception exception)
        {
            CaptureFeedback("No se completó la recuperación: " + exception.Message);
        }
        finally
        {
            // Runs even after an exception, so the buttons are never left locked.
            replayApplying = false;
            RefreshReplayButtons();
        }
    }
    /// <summary>
    /// Builds the layout around control fields that already exist, so the same pickers, combos and
    /// text boxes keep their state across renders. Event handlers are attached at the end, after
    /// the item sources and default selections are set.
    /// </summary>
    System.Windows.UIElement BuildBalancesPanel()
    {
        // Both pickers get the dark theme. The calendar popup gets a light style. The inner text
        // box style is stored in the picker's resources under its type, so it applies implicitly
        // to that part of the template.
        foreach (var picker in new[] { balanceFrom, balanceTo })
        {
            picker.Background = B("#1A2030"); picker.Foreground = B("#EDEAF5"); picker.BorderBrush = B("#42394F");
            var calendar = new System.Windows.Style(typeof(System.Windows.Controls.Calendar));
            calendar.Setters.Add(new System.Windows.Setter(ForegroundProperty, B("#252338")));
            calendar.Setters.Add(new System.Windows.Setter(BackgroundProperty, B("#F1EDFA")));
            picker.CalendarStyle = calendar;
            var text = new System.Windows.Style(typeof(System.Windows.Controls.Primitives.DatePickerTextBox));
            text.Setters.Add(new System.Windows.Setter(BackgroundProperty, B("#1A2030")));
            text.Setters.Add(new System.Windows.Setter(ForegroundProperty, B("#EDEAF5")));
            text.Setters.Add(new System.Windows.Setter(BorderBrushProperty, B("#42394F")));
            text.Setters.Add(new System.Windows.Setter(PaddingProperty, new System.Windows.Thickness(6, 2, 6, 2)));
            picker.Resources[typeof(System.Windows.Controls.Primitives.DatePickerTextBox)] = text;
        }
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 18, 0, 12) };
        panel.Children.Add(Text("Saldos por sala", 21, "#D8C5FF", true));
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Cargá el saldo inicial al comenzar y el final al terminar. Podés completar sesiones anteriores. La variación es saldo final menos inicial: incluye depósitos, retiros y bonos, si los hubo. No se suman monedas diferentes.", TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = B("#A69ABC"), Margin = new System.Windows.Thickness(0, 10, 0, 16) });
        panel.Children.Add(Text("Sesión", 12, "#EDEAF5", false)); balanceSession.Margin = new System.Windows.Thickness(0, 8, 0, 16); balanceSession.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; panel.Children.Add(balanceSession);
        var row = new System.Windows.Controls.WrapPanel();
        // The first element is cast to Control so the array's tuple type is (string, Control) and
        // all four editors fit in one loop.
        foreach (var item in new[] { ("Sala", (System.Windows.Controls.Control)balanceRoom), ("Moneda", balanceCurrency), ("Saldo inicial", balanceInitial), ("Saldo final · opcional", balanceFinal) })
        {
            var stack = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 0, 12, 14) };
            stack.Children.Add(Text(item.Item1, 12, "#EDEAF5", false));
            item.Item2.Margin = new System.Windows.Thickness(0, 6, 0, 0);
            stack.Children.Add(item.Item2);
            row.Children.Add(stack);
        }
        // Index 0 selects the first room, and the fixed currency codes match the chart filter list
        // below, so a saved row can be found again by the chart.
        balanceRoom.ItemsSource = BalanceRooms; balanceRoom.SelectedIndex = 0;
        balanceCurrency.ItemsSource = new[] { "USD", "EUR", "ARS", "USDT" }; balanceCurrency.SelectedIndex = 0;
        panel.Children.Add(row);
        var actions = new System.Windows.Controls.WrapPanel();
        actions.Children.Add(Btn("Guardar saldos de esta sala", SaveRoomBalance, true));
        actions.Children.Add(Btn("Generar imagen para Instagram", ExportSessionStory, false));
        panel.Children.Add(actions);
        panel.Children.Add(BuildStoryDetails());
        balanceHint.Foreground = B("#B7A7CC"); balanceHint.TextWrapping = System.Windows.TextWrapping.Wrap; balanceHint.Margin = new System.Windows.Thickness(0, 12, 0, 14);
        panel.Children.Add(balanceHint);
        panel.Children.Add(balanceRows);
        var chartTitle = Text("Evolución de tus sesiones", 21, "#D8C5FF", true);
        chartTitle.Margin = new System.Windows.Thickness(0, 24, 0, 0);
        panel.Children.Add(chartTitle);
        var filters = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 14, 0, 10) };
        foreach (var item in new[] { ("Desde", (System.Windows.Controls.Control)balanceFrom), ("Hasta", balanceTo), ("Sala", chartRoom), ("Moneda", chartCurrency), ("Gráfico", balanceChartMode) })
        {
            var stack = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 0, 12, 12) };
            stack.Children.Add(Text(item.Item1, 12, "#EDEAF5", false));
            item.Item2.Margin = new System.Windows.Thickness(0, 6, 0, 0);
            stack.Children.Add(item.Item2);
            filters.Children.Add(stack);
        }
        // "Todas" comes first, so the chart starts unfiltered by room.
        chartRoom.ItemsSource = new[] { "Todas" }.Concat(BalanceRooms); chartRoom.SelectedIndex = 0;
        chartCurrency.ItemsSource = new[] { "USD", "EUR", "ARS", "USDT" }; chartCurrency.SelectedIndex = 0;
        balanceChartMode.ItemsSource = new[] { "Ganancia neta acumulada", "Ganancia neta por sesión" }; balanceChartMode.SelectedIndex = 0;
        panel.Children.Add(filters);
        balanceChartSummary.Foreground = B("#D8C5FF"); balanceChartSummary.TextWrapping = System.Windows.TextWrapping.Wrap; balanceChartSummary.Margin = new System.Windows.Thickness(0, 0, 0, 12);
        panel.Children.Add(balanceChartSummary); panel.Children.Add(balanceChart); panel.Children.Add(balanceReadout);
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Fecha de inicio de cada sesión · Solo sesiones finalizadas con saldo inicial y final. El acumulado empieza en cero dentro del período filtrado. Pasá el mouse por los puntos o las barras para ver los importes.", TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 11, Foreground = B("#A69ABC"), Margin = new System.Windows.Thickness(0, 8, 0, 16) });
        // While RefreshBalanceSessions sets the selection itself, balanceSync skips this handler,
        // and that method reloads everything once afterwards.
        balanceSession.SelectionChanged += (_, _) => { if (!balanceSync) { LoadRoomBalance(); RenderBalanceRows(); SyncStoryDetails(); } };
        // Changing room or currency only refills the two amount boxes from the stored row; the
        // list below does not depend on them.
        balanceRoom.SelectionChanged += (_, _) => LoadRoomBalance(); balanceCurrency.SelectionChanged += (_, _) => LoadRoomBalance();
        chartRoom.SelectionChanged += (_, _) => DrawBalanceChart(); chartCurrency.SelectionChanged += (_, _) => DrawBalanceChart(); balanceChartMode.SelectionChanged += (_, _) => DrawBalanceChart();
        balanceFrom.SelectedDateChanged += (_, _) => DrawBalanceChart(); balanceTo.SelectedDateChanged += (_, _) => DrawBalanceChart();
        // The chart depends on its own size, so it is redrawn on resize.
        balanceChart.SizeChanged += (_, _) => DrawBalanceChart();
        return panel;
    }
    /// <summary>
    /// Lists the current session first, then history. The key joins each Id and Ended value, so the
    /// selector is rebuilt only when a session is added, removed or ends, or when a target is
    /// passed to select.
    /// </summary>
    void RefreshBalanceSessions(PlaySession target = null)
    {
        var source = sessionStore.Current is null
            ? sessionStore.History
            : new[] { sessionStore.Current }.Concat(sessionStore.History);
        var array = source.ToArray();
        var key = string.Join("|", array.Select(x => x.Id + ":" + x.Ended));
        // The selected Id is read before ItemsSource is replaced, because the new entries are new
        // objects and the old selection would not survive.
        var selected = target?.Id ?? BalanceSession?.Id;
        if (key == balanceSessionsKey && target == null) return;
        balanceSessionsKey = key;
        balanceSync = true;
        balanceSession.ItemsSource = array.Select(x => new BalanceSessionEntry { Session = x }).ToArray();
        // If the previous session is gone, the first entry is selected, which is the current
        // session when one exists; if the list is empty the selection stays null.
        balanceSession.SelectedItem = balanceSession.Items.Cast<BalanceSessionEntry>().FirstOrDefault(x => x.Session.Id == selected) ?? balanceSession.Items.Cast<BalanceSessionEntry>().FirstOrDefault();
        // The four refreshes run only after the flag is cleared, because LoadRoomBalance returns
        // early while it is set.
        balanceSync = false;
        LoadRoomBalance(); RenderBalanceRows(); SyncStoryDetails(); DrawBalanceChart();
    }
    PlaySession BalanceSession => (balanceSession.SelectedItem as BalanceSessionEntry)?.Session;
    void LoadRoomBalance()
    {
        if (balanceSync) return;
        // Finds the row whose room and currency equal the selected ones; the result is null with
        // no session, no balances or no match, and both boxes are then cleared.
        var row = BalanceSession?.Balances?.FirstOrDefault(x => x.Room == (string)balanceRoom.SelectedItem && x.Currency == (string)balanceCurrency.SelectedItem);
        // Formatting with the invariant culture and "0.00" shows 12.5 as "12.50" with a period
        // whatever the system locale.
        balanceInitial.Text = row?.Initial.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        balanceFinal.Text = row?.Final?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "";
    }
    void SaveRoomBalance()
    {
        var entry = BalanceSession;
        if (entry is null) { CaptureFeedback("Iniciá una sesión o elegí una sesión guardada."); return; }
        // The initial amount is required; the final one is optional but must pass the same check
        // when present.
        if (!BalanceRules.Amount(balanceInitial.Text, out var initial) || (!string.IsNullOrWhiteSpace(balanceFinal.Text) && !BalanceRules.Amount(balanceFinal.Text, out _)))
        {
            CaptureFeedback("Ingresá saldos de cero o más, con hasta dos decimales y sin separadores de miles."); return;
        }
        var room = (string)balanceRoom.SelectedItem;
        var currency = (string)balanceCurrency.SelectedItem;
        // A comma is turned into a period so "10,5" parses as 10.5 under the invariant culture.
        var final = string.IsNullOrWhiteSpace(balanceFinal.Text) ? null : (decimal?)decimal.Parse(balanceFinal.Text.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
        entry.Balances ??= [];
        // A copy of the list is kept so a failed save can put back the exact previous rows.
        var previous = entry.Balances.ToList();
        // Existing rows for the same room and currency are removed first, so each pair has at most
        // one row.
        entry.Balances.RemoveAll(x => x.Room == room && x.Currency == currency);
        entry.Balances.Add(new RoomBalance { Room = room, Currency = currency, Initial = initial, Final = final });
        // When saving fails the old list is restored, and the rows and chart are not redrawn.
        if (!SaveSessionStore()) { entry.Balances = previous; return; }
        RenderBalanceRows(); DrawBalanceChart(); CaptureFeedback("Saldos guardados: " + room);
    }
    void RenderBalanceRows()
    {
        balanceRows.Children.Clear();
        var entry = BalanceSession;
        // Shows a different hint for no session, a finished session and one still running.
        balanceHint.Text = entry is null ? "Iniciá una sesión para cargar los saldos." : entry.Ended.HasValue ? "Sesión finalizada. Podés completar o corregir sus saldos y generar la imagen." : "Sesión en curso. La imagen y los gráficos estarán disponibles al finalizar.";
        foreach (var row in entry?.Balances ?? [])
        {
            var result = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
            // The row's index is recorded before removal so a failed save puts it back in the same
            // position. LoadRoomBalance then clears the boxes if the removed row was the one being
            // edited.
            var remove = Btn("Quitar", () => { if (entry is null) return; var index = entry.Balances.IndexOf(row); entry.Balances.Remove(row); if (!SaveSessionStore()) entry.Balances.Insert(index, row); LoadRoomBalance(); RenderBalanceRows(); DrawBalanceChart(); }, false);
            System.Windows.Controls.DockPanel.SetDock(remove, System.Windows.Controls.Dock.Right); result.Children.Add(remove);
            // The pattern "is >= 0" is false for null, so a zero or positive change is teal, a
            // negative one red, and a row without a final balance grey.
            result.Children.Add(new System.Windows.Controls.TextBlock { Text = row.Room + " · " + BalanceRules.Money(row.Initial, row.Currency) + " → " + (row.Final.HasValue ? BalanceRules.Money(row.Final.Value, row.Currency) : "Final pendiente") + "\nGanancia neta: " + (row.Change.HasValue ? BalanceRules.Money(row.Change.Value, row.Currency) : "—"), TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = B(row.Change is >= 0 ? "#65DECD" : row.Change.HasValue ? "#F0788D" : "#A69ABC"), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            balanceRows.Children.Add(Box(result, "#181C27", 16));
        }
    }
}
