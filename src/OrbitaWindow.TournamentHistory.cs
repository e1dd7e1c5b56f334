/*
 * Keeps a saved book of imported tournament results and shows it as a page of summary cards, a
 * table and a per-day breakdown. The view is always filtered to one currency and an optional date
 * range. ImportTournamentHistory and DeleteHistoryTournament change the book, save it, then call
 * RefreshHistoryCurrencies. That call rebuilds the currency list and re-renders.
 * RenderTournamentHistory pulls its rows from HistorySelection. The historyBusy and historyFailed
 * flags are shared by all these paths and block edits while an import runs or after the history
 * has failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// Rebuilds the currency choices from the tournaments now in the book and keeps the previous
    /// choice when it still exists. If none is selected yet, it falls back to "$"; if that is
    /// absent it uses the alphabetically first currency, or nothing when the book is empty.
    /// </summary>
    private void RefreshHistoryCurrencies()
    {
        // This is skipped during an import because historyBusy is still set then, and the import
        // writes its own summary afterwards.
        if (!historyFailed && !historyBusy) historyMessage.Text = historyBook.Tournaments.Count + " torneos guardados · Elegí una moneda para ver sus resultados.";
        string old = historyCurrency.SelectedItem as string ?? "$";
        // historySync is raised while the items are cleared and refilled, so any code that checks
        // it can tell these selection changes apart from the user's.
        historySync = true;
        historyCurrency.Items.Clear();
        foreach (string currency in historyBook.Tournaments.Select(t => t.Currency).Distinct().OrderBy(c => c))
            historyCurrency.Items.Add(currency);
        historyCurrency.SelectedItem = historyCurrency.Items.Contains(old) ? old : historyCurrency.Items.Cast<string>().FirstOrDefault();
        historySync = false;
        RenderTournamentHistory();
    }
    /// <summary>
    /// Both date bounds are inclusive and compared on the date only. A tournament started at 23:50
    /// on the "to" day is still included. A missing bound leaves that side open.
    /// </summary>
    private List<HistoryTournament> HistorySelection()
    {
        DateTime? start = historyFrom.SelectedDate?.Date, end = historyTo.SelectedDate?.Date;
        // The exception is caught by RenderTournamentHistory, which shows this text instead of the
        // results.
        if (start > end) throw new IOException("La fecha desde debe ser anterior a la fecha hasta.");
        return historyBook.Tournaments.Where(t => t.Currency == historyCurrency.SelectedItem as string &&
            (start == null || t.Started.Date >= start) && (end == null || t.Started.Date <= end))
            .OrderBy(t => t.Started).ThenBy(t => t.Key).ToList();
    }
    /// <summary>
    /// Imports one or more ZIP files into a copy of the book, so a failure in any file or in saving
    /// leaves the current book and the saved file as they were.
    /// </summary>
    private async void ImportTournamentHistory()
    {
        if (historyBusy || historyFailed) return;
        var dialog = new OpenFileDialog { Filter = "Resúmenes comprimidos (*.zip)|*.zip", Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        historyBusy = true;
        historyMessage.Text = "Leyendo resúmenes…";
        try
        {
            // A JSON round trip gives a deep copy, so Import and AddRange never touch the live
            // historyBook.
            HistoryBook candidate = JsonSerializer.Deserialize<HistoryBook>(JsonSerializer.Serialize(historyBook))!;
            int added = 0, duplicates = 0;
            var issues = new List<string>();
            foreach (string file in dialog.FileNames)
            {
                // Each file sees the tournaments added from earlier files in the same batch. That
                // lets Import count a tournament repeated across ZIPs as a duplicate.
                HistoryImport imported = await Task.Run(() => TournamentHistoryRules.Import(file, candidate));
                candidate.Tournaments.AddRange(imported.Added);
                added += imported.Added.Count; duplicates += imported.Duplicates; issues.AddRange(imported.Issues);
            }
            // The candidate is saved before it replaces historyBook, so the screen never shows
            // data that failed to reach disk.
            TournamentHistoryRules.Save(HistoryPath, candidate);
            historyBook = candidate;
            RefreshHistoryCurrencies();
            historyMessage.Text = $"{added} nuevos · {duplicates} repetidos omitidos · {historyBook.Tournaments.Count} torneos guardados · {issues.Count} avisos.";
            if (issues.Count > 0)
            {
                string report = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(HistoryPath)!, "ultima-importacion.txt");
                // Failing to write the report file is ignored; the same issues are still shown in
                // the window below.
                try { File.WriteAllLines(report, issues); } catch { }
                var window = new Window { Title = "Resultado de importación", Width = 780, Height = 500, Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner };
                window.Content = new TextBox { Text = string.Join("\n", issues), IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                window.ShowDialog();
            }
        }
        catch (Exception error) { historyMessage.Text = "No se importó el ZIP: " + error.Message; }
        finally { historyBusy = false; }
    }
    /// <summary>
    /// Returns early while historyContent is still null, which keeps calls made before the page
    /// exists harmless.
    /// </summary>
    private void RenderTournamentHistory()
    {
        if (historyContent == null) return;
        List<HistoryTournament> items;
        try { items = HistorySelection(); }
        catch (Exception error) { historyMessage.Text = error.Message; return; }
        historyContent.Children.Clear();
        // The table lists newest first, while the cards and the daily list work on the
        // oldest-first order from HistorySelection.
        historyTable.ItemsSource = items.AsEnumerable().Reverse().ToList();
        if (items.Count == 0)
        {
            historyContent.Children.Add(Text("Importá un ZIP para empezar. No hay torneos para esta selección.", 16, "#A9B3C8"));
            return;
        }
        string currency = historyCurrency.SelectedItem as string ?? "";
        int count = items.Count, entries = items.Sum(t => t.Entries), days = items.Select(t => t.Day).Distinct().Count();
        decimal invested = items.Sum(t => t.Cost), returned = items.Sum(t => t.Cash), profit = returned - invested;
        WrapPanel? cards = null;
        // Returns a dash when the denominator is zero or less. Example: 3 of 20 gives 3 / 20 * 100
        // = 15.0 %.
        string Percent(decimal lp, int ms) => ms <= 0 ? "—" : (lp / ms * 100).ToString("0.0") + " %";
        void Section(string title)
        {
            historyContent.Children.Add(Text(title.ToUpperInvariant(), 12, "#9E94B5", true));
            historyContent.Children.Add(cards = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) });
        }
        // Each card goes into the group of the last Section.
        void AddHistoryCard(string label, string value, string? note = null, string accent = "#AF8AFF") => AddCard(cards!, label, value, note, accent);
        Section("Resultados económicos");
        AddHistoryCard("INVERSIÓN TOTAL", Money(invested, currency), "Buy-ins y reentradas", "#AF8AFF");
        AddHistoryCard("TOTAL COBRADO", Money(returned, currency), "Cobros en efectivo", "#6ADCC2");
        AddHistoryCard("BENEFICIO NETO", Money(profit, currency), "Cobrado menos inversión", profit >= 0 ? "#6ADCC2" : "#F28B9E");
        // Example: invested 200 and returned 250 give profit 50 and ROI 50 / 200 * 100 = 25.0 %. A
        // loss turns the accent red.
        AddHistoryCard("ROI", invested <= 0 ? "—" : (profit / invested * 100).ToString("0.0") + " %", "Sobre la inversión", profit >= 0 ? "#6ADCC2" : "#F28B9E");
        AddHistoryCard("RAKE TOTAL", Money(items.Sum(t => t.Rake), currency), "Incluido en la inversión", "#AF8AFF");
        AddHistoryCard("BUY-IN MEDIO · ABI", Money(invested / entries, currency), "Por entrada, con rake", "#AF8AFF");
        AddHistoryCard("NETO MEDIO / TORNEO", Money(profit / count, currency), "Beneficio neto promedio", "#AF8AFF");
        AddHistoryCard("TICKETS OBTENIDOS", Money(items.Sum(t => t.Tickets), currency), "Valor nominal, separado del efectivo", "#E8C774");
        Section("Volumen y rendimiento");
        AddHistoryCard("TORNEOS", count.ToString("N0"), null, "#AF8AFF");
        AddHistoryCard("ENTRADAS TOTALES", entries.ToString("N0"), items.Sum(t => t.Reentries) + " reentradas");
        AddHistoryCard("INVERSIÓN MEDIA / TORNEO", Money(invested / count, currency));
        AddHistoryCard("DÍAS CON ACTIVIDAD", days.ToString());
        // days is at least 1 here, because the empty case returned earlier.
        AddHistoryCard("TORNEOS / DÍA ACTIVO", ((decimal)count / days).ToString("0.00"));
        AddHistoryCard("PARTICIPANTES MEDIOS", items.Average(t => t.Players).ToString("N1"), "Field informado por la sala");
        // Tournaments marked Advanced are left out of wins, early and late finishes, and the
        // denominators below.
        AddHistoryCard("VICTORIAS", items.Count(t => t.Position == 1 && !t.Advanced).ToString(), "Primer puesto", "#E8C774");
        var knockout = items.Where(t => !t.Advanced).ToList();
        int itm = items.Count(TournamentHistoryRules.EstimatedItm), turbo = items.Count(t => t.Speed == "Turbo"), hyper = items.Count(t => t.Speed == "Hyper");
        // The numerator counts EstimatedItm over all selected tournaments, while the denominator
        // counts only the non-advanced ones.
        AddHistoryCard("ITM ESTIMADO", Percent(itm, knockout.Count), itm + " / " + knockout.Count + " · mejor 15% del field");
        AddHistoryCard("TURBO + HYPER", Percent(turbo + hyper, count), turbo + " turbo · " + hyper + " hyper");
        AddHistoryCard("FINALIZACIONES TEMPRANAS", Percent(knockout.Count(t => t.Early), knockout.Count), knockout.Count(t => t.Early) + " · último 10% del field");
        AddHistoryCard("FINALIZACIONES TARDÍAS", Percent(knockout.Count(t => t.Late), knockout.Count), knockout.Count(t => t.Late) + " · mejor 10% del field");
        Section("Rachas máximas de días consecutivos");
        // The tuple holds, in order, the longest runs of winning, even and losing consecutive
        // days, as the three cards below label them.
        var streaks = TournamentHistoryRules.Streaks(items);
        AddHistoryCard("DÍAS GANADORES", streaks.Item1 + " días", "Cobrado mayor a inversión", "#6ADCC2");
        AddHistoryCard("DÍAS EN EQUILIBRIO", streaks.Item2 + " días", "Cobrado igual a inversión", "#E8C774");
        AddHistoryCard("DÍAS PERDEDORES", streaks.Item3 + " días", "Cobrado menor a inversión", "#F28B9E");
        BuildHistoryChart(items, currency);
        var daily = new StackPanel();
        decimal accumulated = 0;
        // Days are grouped by start date in ascending order so the running total builds up
        // chronologically. Example: nets of +10 then −4 show Acum. 10 then 6.
        foreach (var group in items.GroupBy(t => t.Started.Date).OrderBy(g => g.Key))
        {
            decimal net = group.Sum(t => t.Net);
            accumulated += net;
            daily.Children.Add(new TextBlock { Text = group.Key.ToString("dd/MM/yyyy") + "    " + group.Count() + " torneos · "
                + group.Sum(t => t.Entries) + " entradas    Invertido " + Money(group.Sum(t => t.Cost), currency)
                + "    Cobrado " + Money(group.Sum(t => t.Cash), currency) + "    Neto " + Money(net, currency) + "    Acum. " + Money(accumulated, currency),
                TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = B("#C5BDD4"), Margin = new Thickness(0,6,0,6) });
        }
        historyContent.Children.Add(new Expander { Header = "Detalle de días y ganancias", Content = daily, Margin = new Thickness(0,10,0,24) });
    }
    /// <summary>
    /// Removes the selected tournament after confirmation. If saving fails, it puts the tournament
    /// back at its old index so the book matches its state before the delete.
    /// </summary>
    private void DeleteHistoryTournament()
    {
        if (historyTable.SelectedItem is not HistoryTournament tournament || historyBusy || historyFailed) return;
        if (MessageBox.Show(this, "¿Eliminar este torneo del historial? Podés volver a importarlo desde su ZIP.",
            "Eliminar torneo", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        int index = historyBook.Tournaments.IndexOf(tournament);
        historyBook.Tournaments.Remove(tournament);
        try { SaveHistory(); RefreshHistoryCurrencies(); }
        catch (Exception error) { historyBook.Tournaments.Insert(index, tournament); historyMessage.Text = error.Message; }
    }
    private void HideTournamentHistory()
    {
        historyPanel.Visibility = Visibility.Collapsed;
        // historyNav is null-checked here, so this can run before the navigation exists.
        // ShowTournamentHistory uses historyNav without that check.
        if (historyNav != null) historyNav.Background = Brushes.Transparent;
    }
    /// <summary>
    /// Collapses every other page and resets their navigation highlights before showing history.
    /// The previous page's state therefore does not stay visible underneath.
    /// </summary>
    private void ShowTournamentHistory()
    {
        HideStudy();
        session.Visibility = settings.Visibility = sessionPanel.Visibility = lobbyPanel.Visibility = Visibility.Collapsed;
        sessionNav.Background = settingsNav.Background = panelNav.Background = lobbyNav.Background = studyNav.Background = Brushes.Transparent;
        historyPanel.Visibility = Visibility.Visible; historyNav.Background = B("#2C2541");
        pageTitle.Text = "Tu historial, en perspectiva.";
        pageSubtitle.Text = "Torneos, inversión y resultados.";
        pageEyebrow.Text = "HISTORIAL · ESTADÍSTICAS · GANANCIAS";
        // Rendering on every show picks up changes made while the page was hidden.
        RenderTournamentHistory();
        UpdatePreviews();
    }
}
