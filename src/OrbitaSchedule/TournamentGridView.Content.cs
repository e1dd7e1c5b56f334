/*
 * Builds the final-table prize editor and its stream-style preview, refreshes currency rates, and
 * runs a modal picker that marks name, buy-in and optional time columns on a schedule screenshot.
 * The editor and the picker both edit a working copy and write to the shared settings object only
 * after their checks pass, then persist through Save or Store.Save. The editor stamps the saved
 * table with the current session id, and the preview reads that stamp to decide whether there is a
 * table to show. Column bands are stored as fractions of the image width, so saved formats apply
 * at any screenshot size.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace OrbitaSchedule;

public partial class TournamentGridView : UserControl
{
    /// <summary>
    /// Returns the dialog without showing it. When imported text is given, rows come from
    /// ParseFinalTable; otherwise they are copies of the saved prizes, so edits never touch the
    /// saved list until Guardar succeeds.
    /// </summary>
    internal Window BuildFinalTableEditor(string? imported = null)
    {
        List<FinalTablePrize> rows = imported == null ? settings.FinalTablePrizes.Select(p => new FinalTablePrize { Place = p.Place, Prize = p.Prize, Bounty = p.Bounty }).ToList() : ParseFinalTable(imported);
        if (imported != null && rows.Count == 0)
            MessageBox.Show("No se reconocieron premios. Podés completarlos manualmente. Revisá que la imagen incluya puesto e importe.", "Premios FT");
        // Falls back to nine blank places so the rows.Max calls below always have at least one row
        // to work on.
        if (rows.Count == 0)
            rows = Enumerable.Range(1, 9).Select(i => new FinalTablePrize { Place = i }).ToList();
        var dialog = Dialog("Mesa final · premios y bounties", 650, 760);
        var panel = new StackPanel { Margin = new Thickness(22) };
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var name = new TextBox { Tag = "ft-name", Text = settings.FinalTableName, Padding = new Thickness(10) };
        panel.Children.Add(Field("Nombre del torneo", name));
        // An import opens with the table switched on, since importing a table usually means it
        // should be shown.
        var enabled = new CheckBox { Content = "Mostrar mesa final en la alternancia del stream", IsChecked = imported != null || settings.FinalTableEnabled, Margin = new Thickness(0, 8, 0, 16) };
        panel.Children.Add(enabled);
        // KO mode starts on when any row already carries a bounty, so imported or saved bounties
        // stay editable.
        var ko = new CheckBox { Content = "Torneo KO / con bounties", Tag = "ft-ko", IsChecked = rows.Any(p => !string.IsNullOrWhiteSpace(p.Bounty)), Margin = new Thickness(0, 0, 0, 14) };
        panel.Children.Add(ko);
        // Offers every count from the highest place down to 1. With places 1–9 the list is 9…1; a
        // saved remaining count of 12 is clamped to 9, and an import starts at 9 because the whole
        // table is still playing.
        var remaining = new ComboBox { Tag = "ft-remaining", ItemsSource = Enumerable.Range(1, rows.Max(p => p.Place)).Reverse().ToList(), SelectedItem = imported != null ? rows.Max(p => p.Place) : Math.Clamp(FinalTableRemaining(), 1, rows.Max(p => p.Place)), Padding = new Thickness(8) };
        panel.Children.Add(Field("Jugadores que siguen en juego", remaining));
        panel.Children.Add(T("Premios en USD. El OCR puede confundir dígitos: compará cada importe con la captura; Un campo vacío indica que no se pudo leer; completalo antes de guardar. Bounty: escribí un importe o un texto como «Recompensa». Revisá todos los valores antes de guardar.", 12));
        var editors = new List<(FinalTablePrize Row, TextBox Prize, TextBox Bounty)>();
        foreach (var row in rows)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.Children.Add(T(row.Place + "°", 14));
            // A zero or negative prize shows as an empty box rather than 0.00, matching the
            // on-screen note that an empty field marks an amount that could not be read.
            var p = new TextBox { Text = row.Prize > 0 ? row.Prize.ToString("0.00", CultureInfo.InvariantCulture) : "", Padding = new Thickness(8), Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(p, 1); g.Children.Add(p);
            // Each bounty box starts enabled or disabled with the KO box; the two handlers below
            // keep them in step afterward.
            var bounty = new TextBox { IsEnabled = ko.IsChecked == true, Text = row.Bounty, Padding = new Thickness(8), ToolTip = "Bounty / recompensa" };
            Grid.SetColumn(bounty, 2); g.Children.Add(bounty);
            panel.Children.Add(g);
            editors.Add((row, p, bounty));
        }
        ko.Checked += (_, _) => editors.ForEach(e => e.Bounty.IsEnabled = true);
        ko.Unchecked += (_, _) => editors.ForEach(e => e.Bounty.IsEnabled = false);
        var error = T("", 12);
        panel.Children.Add(error);
        panel.Children.Add(Btn("Guardar premios FT", () =>
        {
            // Validate everything before mutating, so a half-edited record never lands.
            var prizes = new List<FinalTablePrize>();
            foreach (var e in editors)
            {
                // The first row that fails to parse or is not above zero stops the save and names
                // its place; the already-built prizes list is discarded.
                if (!ScheduleImport.Money(e.Prize.Text.Trim(), out var value) || value <= 0)
                {
                    error.Text = "Revisá el premio del puesto " + e.Row.Place + ". Completá un premio mayor a cero.";
                    return;
                }
                // When KO is off, bounty text is dropped rather than saved, even if the boxes
                // still hold old values.
                prizes.Add(new FinalTablePrize { Place = e.Row.Place, Prize = value, Bounty = ko.IsChecked == true ? e.Bounty.Text.Trim() : "" });
            }
            // A name is required only when the table is to be shown; a disabled table may be saved
            // without one.
            if (enabled.IsChecked == true && string.IsNullOrWhiteSpace(name.Text))
            {
                error.Text = "Escribí el nombre del torneo.";
                return;
            }
            // The combo box items are ints and one is always selected at construction, so the
            // unboxing cast holds.
            settings.FinalTableRemaining = (int)remaining.SelectedItem!;
            settings.FinalTableName = name.Text.Trim();
            settings.FinalTablePrizes = prizes;
            settings.FinalTableEnabled = enabled.IsChecked == true;
            // Ties the table to the current session; BuildFinalTablePreview treats a table from
            // any other session as absent.
            settings.FinalTableSession = settings.CurrentSessionId;
            // Saving an enabled table also switches the stream alternation on, so the table actually shows.
            if (settings.FinalTableEnabled)
                settings.OverlayAlternate = true;
            // Reloads the schedule page after closing so it reflects the new settings.
            Save(); feedback.Text = "Premios FT guardados. La vista de OBS se actualiza automáticamente."; dialog.Close(); SchedulePage();
        }));
        return dialog;
    }

    /// <summary>
    /// Renders the saved final table for the current session, or a placeholder when the saved table
    /// belongs to another session or has no prizes.
    /// </summary>
    private UIElement BuildFinalTablePreview()
    {
        if (settings.FinalTableSession != settings.CurrentSessionId || settings.FinalTablePrizes.Count == 0)
            return new Border { Child = T("No hay una mesa final guardada para esta sesión. Abrí Editar mesa final para prepararla.", 18) };
        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(new TextBlock { Text = "MESA FINAL                                      ÓRBITA", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = B("#BDA2F5"), Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new TextBlock { Text = settings.FinalTableName, FontSize = 28, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        int remaining = FinalTableRemaining();
        panel.Children.Add(T(remaining + " EN JUEGO   ·   " + settings.FinalTablePrizes.Count + " PUESTOS PREMIADOS", 12));
        // Rows are styled against the remaining count. With 5 left, places 6–9 are dimmed as
        // eliminated, place 5 gets the highlighted border and the guaranteed-prize label, and
        // places 1–4 show as still in play.
        foreach (var row in settings.FinalTablePrizes.OrderBy(p => p.Place))
        {
            bool finished = row.Place > remaining;
            var line = new DockPanel();
            var value = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            // The value panel is docked right and added before the place panel, so the place
            // panel, added last, fills the rest of the row.
            DockPanel.SetDock(value, Dock.Right);
            value.Children.Add(new TextBlock { Text = Dollars(row.Prize), FontSize = 25, FontWeight = FontWeights.Bold, Foreground = B(finished ? "#8C859C" : "#F4CF7A") });
            // The bounty line is shown only when the row has bounty text, and the text is shown as
            // written, amount or word.
            if (!string.IsNullOrWhiteSpace(row.Bounty))
                value.Children.Add(new TextBlock { Text = "+ " + row.Bounty, FontSize = 12, Foreground = B("#BDA2F5"), HorizontalAlignment = HorizontalAlignment.Right });
            line.Children.Add(value);
            var place = new StackPanel();
            place.Children.Add(new TextBlock { Text = row.Place + "°", FontSize = 23, FontWeight = FontWeights.Bold });
            place.Children.Add(new TextBlock { Text = finished ? "ELIMINADO" : row.Place == remaining ? "PREMIO ASEGURADO" : "EN JUEGO", FontSize = 10, Foreground = B("#A89ABF") });
            line.Children.Add(place);
            panel.Children.Add(new Border
            {
                Opacity = finished ? .45 : 1,
                Background = B(finished ? "#24212D" : "#201A30"),
                BorderBrush = B(row.Place == remaining ? "#9568EC" : "#352943"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 11, 18, 11),
                Margin = new Thickness(0, 0, 0, 7),
                Child = line
            });
        }
        return new Border
        {
            Background = B("#100E19"),
            BorderBrush = B("#4B356D"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(22),
            Child = panel
        };
    }

    /// <summary>
    /// Runs fire-and-forget as async void, so every failure is caught inside and turned into a
    /// retry time rather than escaping.
    /// </summary>
    private async void RequestFxRefresh()
    {
        // Skips while a fetch is running, before the backoff time has passed, or when any
        // command-line argument starts with --verify.
        if (fxBusy || DateTime.UtcNow < nextFxAttempt || Environment.GetCommandLineArgs().Any(a => a.StartsWith("--verify")))
            return;
        // Collects the distinct non-USD currency codes of the current session's tournaments; with
        // none, no rates are needed.
        string[] foreign = settings.Tournaments.Where(t => t.SessionId == settings.CurrentSessionId).Select(t => FxConversion.Code(t.Currency)).Where(c => c != "USD").Distinct().ToArray();
        if (foreign.Length == 0)
            return;
        // A successful fetch keeps rates fresh for six hours. A failed fetch retries sooner,
        // so the configured USD column cannot be hidden by one transient network miss.
        if (settings.FxUpdatedUtc is DateTime updated && DateTime.UtcNow - updated < TimeSpan.FromHours(6) && foreign.All(c => FxConversion.Rate(settings, c, out _)))
            return;
        // Set before the await so calls made while the fetch is pending return at the first check.
        fxBusy = true;
        try
        {
            var rates = await FxConversion.Fetch();
            // The whole rate table is replaced and saved with its time, which the freshness check
            // above compares against.
            settings.UsdRates = rates;
            settings.FxUpdatedUtc = DateTime.UtcNow;
            Store.Save(settings);
            // Even after a successful fetch, a missing rate for any session currency brings the
            // next try forward to five minutes instead of six hours.
            nextFxAttempt = foreign.All(c => FxConversion.Rate(settings, c, out _))
                ? DateTime.UtcNow.AddHours(6)
                : DateTime.UtcNow.AddMinutes(5);
        }
        catch { nextFxAttempt = DateTime.UtcNow.AddMinutes(1); }
        finally { fxBusy = false; }
    }

    /// <summary>
    /// Loads the image with OnLoad caching, which decodes it fully during EndInit instead of
    /// reading the file lazily later; new Uri needs an absolute path here.
    /// </summary>
    private static BitmapImage ImportBitmap(string path)
    {
        var source = new BitmapImage();
        source.BeginInit();
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.UriSource = new Uri(path);
        source.EndInit();
        return source;
    }

    /// <summary>
    /// Decodes the whole image just to read its pixel width.
    /// </summary>
    private static double ReadImageWidth(string path) => ImportBitmap(path).PixelWidth;

    /// <summary>
    /// Shows the picker modally and returns the chosen columns, or null when the dialog is closed
    /// without a valid Aplicar.
    /// </summary>
    private ImportColumns? ChooseImportColumns(string path)
    {
        var dialog = Dialog("Elegir columnas de la grilla", 1050, 790);
        var source = ImportBitmap(path);
        // Shrinks wide images to fit 940 pixels and never enlarges small ones: a 1880-pixel shot
        // gets zoom 0.5 and a 940-wide canvas, while an 800-pixel shot stays at zoom 1.
        double zoom = Math.Min(1, 940d / source.PixelWidth);
        double width = source.PixelWidth * zoom;
        double height = source.PixelHeight * zoom;
        // Starting bands as width fractions. The time fields keep the defaults of ImportColumns
        // until a drag or the no-time button sets them.
        ImportColumns map = new()
        {
            NameLeft = .18,
            NameRight = .68,
            BuyLeft = .70,
            BuyRight = .77
        };
        // Stays null unless Aplicar succeeds, which is how closing or cancelling reports no
        // choice.
        ImportColumns? result = null;
        int selected = 0;

        var panel = new DockPanel { Margin = new Thickness(22) };
        dialog.Content = panel;
        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Top);
        panel.Children.Add(footer);
        footer.Children.Add(T("Marcá qué columnas leer", 22));
        footer.Children.Add(T("Elegí Nombre o Buy-in y arrastrá sobre esa columna en la imagen. La hora es opcional. Dejá fuera estado, inicio relativo, registro, jugadores y premios.", 12));
        var buttonRow = new WrapPanel();
        footer.Children.Add(buttonRow);
        // The buttons start with empty actions; their Click handlers are attached in the loop
        // further down, once select exists.
        Button[] buttons =
        [
            Btn("1 · Nombre", () => { }),
            Btn("2 · Buy-in", () => { }),
            Btn("3 · Hora opcional", () => { })
        ];
        buttons[0].Background = B("#8054E6");
        footer.Children.Add(new TextBlock { Text = "FORMATO GUARDADO                         NOMBRE DEL NUEVO FORMATO", FontSize = 10, Foreground = B("#A48DBD"), Margin = new Thickness(0, 0, 0, 7) });
        var profileRow = new WrapPanel();
        footer.Children.Add(profileRow);
        ComboBox saved = new() { Width = 180, ItemsSource = settings.ImportProfiles.Keys.OrderBy(x => x).ToList(), Margin = new Thickness(0, 0, 8, 8) };
        profileRow.Children.Add(saved);
        TextBox name = new() { Width = 190, Height = 40, Margin = new Thickness(0, 0, 8, 8), ToolTip = "Nombre del formato o sala: GG, PokerStars, Coin, otra…" };
        profileRow.Children.Add(name);

        var bottom = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(bottom, Dock.Bottom);
        panel.Children.Add(bottom);
        TextBlock hint = new() { Foreground = B("#C0ACD6"), Margin = new Thickness(0, 0, 0, 8), FontSize = 12 };
        footer.Children.Add(hint);

        Canvas canvas = new() { Width = width, Height = height, Background = Brushes.Black };
        canvas.Children.Add(new System.Windows.Controls.Image { Source = source, Width = width, Height = height });
        var shot = new ScrollViewer { Content = canvas, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(shot);
        // One translucent band per column: 0 name, 1 buy-in, 2 time. They ignore hit testing so
        // drags reach the canvas underneath.
        Rectangle[] bands = new Rectangle[3];
        for (int i = 0; i < 3; i++)
        {
            bands[i] = new Rectangle
            {
                Height = height,
                Fill = B(i == 0 ? "#448F69DD" : i == 1 ? "#445CD8B0" : "#44E2AF54"),
                Stroke = B(i == 0 ? "#AE8AEC" : i == 1 ? "#5CD8B0" : "#E2AF54"),
                StrokeThickness = 2,
                IsHitTestVisible = false
            };
            canvas.Children.Add(bands[i]);
        }
        double? start = null;
        // Switches which band a drag edits. It repaints each button with its own fixed color and
        // shows only the band for the selected column.
        void select(int index)
        {
            selected = index;
            for (int i = 0; i < buttons.Length; i++)
            {
                var key = (i == 0 ? ("", "8B66E2") : i == 1 ? ("", "1F8E6E") : ("", "A47F1F"));
                buttons[i].Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#" + key.Item2)!;
                bands[i].Opacity = i == selected ? 1 : 0;
            }
            hint.Text = (index switch { 0 => "Arrastrá sobre NOMBRE.", 1 => "Arrastrá sobre BUY-IN.", _ => "Arrastrá sobre HORA. Es opcional; sirve para distinguir eventos repetidos." }) + " Duplicá la banda para la misma columna en otro tramo. PgUp/PgDn baja o sube la vista.";
        }
        for (int i = 0; i < buttons.Length; i++)
        {
            // Copies the loop variable so each handler selects its own column instead of the last
            // value of i.
            int index = i;
            buttons[i].Click += (_, _) => select(index);
            buttonRow.Children.Add(buttons[i]);
        }

        // Replaces the working map and places the bands by multiplying each fraction by the
        // displayed width. The time band is hidden while TimeLeft is negative, and its left edge
        // is clamped to 0 for that case.
        void show(ImportColumns columns)
        {
            map = columns;
            bands[0].SetValue(Canvas.LeftProperty, map.NameLeft * width);
            bands[0].Width = (map.NameRight - map.NameLeft) * width;
            bands[1].SetValue(Canvas.LeftProperty, map.BuyLeft * width);
            bands[1].Width = (map.BuyRight - map.BuyLeft) * width;
            bands[2].Visibility = map.TimeLeft >= 0 ? Visibility.Visible : Visibility.Hidden;
            bands[2].SetValue(Canvas.LeftProperty, Math.Max(0, map.TimeLeft) * width);
            bands[2].Width = (map.TimeRight - map.TimeLeft) * width;
        }
        Point mousePosition(MouseEventArgs e) => e.GetPosition(canvas);
        // Records where the drag starts, as a fraction of the displayed width, so the result does
        // not depend on the zoom.
        canvas.MouseLeftButtonDown += (_, e) => { start = mousePosition(e).X / width; };
        canvas.MouseMove += (_, e) =>
        {
            if (!start.HasValue)
                return;
            double current = mousePosition(e).X / width;
            // Sorting the two ends lets a drag run either way: a start at .40 and a pointer at .30
            // give the band .30–.40.
            double left = Math.Min(start.Value, current);
            double right = Math.Max(start.Value, current);
            // Builds a modified copy of the map for the selected column only, leaving the other
            // two bands as they were.
            var next = selected switch
            {
                0 => map with { NameLeft = left, NameRight = right },
                1 => map with { BuyLeft = left, BuyRight = right },
                _ => map with { TimeLeft = left, TimeRight = right }
            };
            show(next);
        };
        // Ending the drag here makes later mouse moves leave the bands alone until the next press.
        canvas.MouseLeftButtonUp += (_, _) => start = null;
        Button load = Btn("Cargar formato", () =>
        {
            // Loading requires a selected name that is still in the profiles; the stored profile
            // is shown as-is, without validation.
            if (saved.SelectedItem is not string key || !settings.ImportProfiles.TryGetValue(key, out var profile))
                return;
            show(profile);
        });
        Button store = Btn("Guardar formato", () =>
        {
            string key = name.Text.Trim();
            // Saving needs a name and a valid map; an existing format with the same name is
            // overwritten.
            if (key.Length == 0 || !ValidImportColumns(map))
                return;
            settings.ImportProfiles[key] = map;
            Save();
            // Rebuilds the list so a newly saved name appears at once, in sorted order.
            saved.ItemsSource = settings.ImportProfiles.Keys.OrderBy(x => x).ToList();
        });
        // A negative TimeLeft is the marker for no time column, which both show and
        // ValidImportColumns treat as disabled.
        Button none = Btn("Sin columna de hora", () => show(map with { TimeLeft = -1, TimeRight = 0 }));
        Button apply = Btn("Aplicar columnas", () =>
        {
            if (!ValidImportColumns(map))
                return;
            // Aplicar also saves the map under the typed name when one is given, so a separate
            // Guardar is not required.
            string key = name.Text.Trim();
            if (key.Length > 0)
            {
                settings.ImportProfiles[key] = map;
                Save();
            }
            result = map;
            dialog.Close();
        });
        apply.Background = B("#8054E6");
        Button cancel = Btn("Cancelar", dialog.Close);
        profileRow.Children.Add(load);
        profileRow.Children.Add(store);
        bottom.Children.Add(none);
        bottom.Children.Add(apply);
        bottom.Children.Add(cancel);
        show(map);
        // Blocks until the dialog closes; result holds whatever the Aplicar handler set.
        dialog.ShowDialog();
        return result;
    }

    /// <summary>
    /// Name and buy-in must each lie within 0–1, be wider than 0.008 of the image, which is 8
    /// pixels of a 1000-pixel shot, and not overlap each other. Name .18–.68 with buy-in .70–.77
    /// passes, while buy-in .60–.70 overlaps and fails. Time is accepted when negative or when it
    /// meets the same bounds, and its overlap with the other bands is not checked.
    /// </summary>
    private static bool ValidImportColumns(ImportColumns map) =>
        map.NameLeft >= 0 && map.NameRight <= 1 && map.NameRight - map.NameLeft > .008 &&
        map.BuyLeft >= 0 && map.BuyRight <= 1 && map.BuyRight - map.BuyLeft > .008 &&
        (map.NameRight <= map.BuyLeft || map.BuyRight <= map.NameLeft) &&
        (map.TimeLeft < 0 || map.TimeLeft >= 0 && map.TimeRight <= 1 && map.TimeRight - map.TimeLeft > .008);
}
