/*
 * Builds and drives the mosaic page, where the user picks how many tables to show together, their
 * columns, a pixel area and which open table fills each slot. Settings are cached per broadcast
 * name in mosaicStores and loaded from disk on first use, and each table count has its own profile
 * inside them. While code fills the controls, mosaicLoading is raised so the handlers skip their
 * side effects, and only user edits mark the profile unprepared and redraw. Changes end in
 * DrawMosaicPreview, which draws scaled cells on mosaicCanvas, and SelectedMosaicTables checks the
 * slot choices before they are used.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// Returns the cached settings for the current BroadcastName and loads them from MosaicPath
    /// only the first time that name is seen. Later edits stay in this cached object until
    /// SaveMosaicSettings writes it.
    /// </summary>
    private StreamMosaicSettings MosaicSettings()
    {
        if (!mosaicStores.TryGetValue(BroadcastName, out var settings)) { settings = MosaicRules.Load(MosaicPath); mosaicStores[BroadcastName] = settings; }
        return settings;
    }
    private StreamMosaicProfile MosaicProfile()
    {
        var settings = MosaicSettings();
        var match = settings.Profiles.FirstOrDefault(p => p.Count == MosaicCount);
        // A missing profile is created in memory and added to the settings without saving. Even
        // counts start with 2 columns and no focus layout, and odd counts with 1 column and focus
        // layout; for example, a count of 3 gives Columns 1 and FocusLayout true.
        if (match == null) { match = new StreamMosaicProfile { Count = MosaicCount, Columns = MosaicCount % 2 == 0 ? 2 : 1, FocusLayout = MosaicCount % 2 != 0 }; settings.Profiles.Add(match); }
        return match;
    }
    /// <summary>
    /// Writes the same cached object that MosaicSettings returns, so every in-memory profile change
    /// is saved together, including profiles created on demand.
    /// </summary>
    private void SaveMosaicSettings() { MosaicRules.Save(MosaicPath, MosaicSettings()); }
    /// <summary>
    /// Errors and normal status share this one footer line and differ only in colour.
    /// </summary>
    private void MosaicStatus(string message, bool error = false) { mosaicMessage.Text = message; mosaicMessage.Foreground = B(error ? "#F1B68D" : "#B9BED0"); }
    private void BuildStreamMosaic(Grid body, StackPanel nav)
    {
        mosaicNav = NavBtn("mosaic", "Mosaico", ShowStreamMosaic);
        mosaicNav.ToolTip = "Mostrar 2, 4 o 6 mesas juntas en OBS o Streamlabs";
        mosaicNav.Background = Brushes.Transparent;
        // The entry goes directly after the stream moments entry. If streamMomentsNav is not in
        // nav, IndexOf returns -1 and the entry goes first.
        nav.Children.Insert(nav.Children.IndexOf(streamMomentsNav) + 1, mosaicNav);
        body.Children.Add(mosaicPanel);
        mosaicCopy.Margin = new Thickness(0, 6, 16, 0);
        // Row 0 takes the remaining height for the scrolling content, and row 1 sizes to the
        // footer that is placed there at the end of this method.
        mosaicPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        mosaicPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        mosaicPanel.Children.Add(new ScrollViewer { Content = mosaicCopy, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        mosaicCopy.Children.Add(new TextBlock { Text = "Elegí las mesas para mostrarlas dentro de tu escena actual, junto a tu cámara, banners y overlays. Mostrar mesa conserva su captura individual. Las ventanas del escritorio no se mueven. Usá una captura individual ubicada una sola vez directamente en la escena.", TextWrapping = TextWrapping.Wrap, Foreground = B("#ACB4C8"), Margin = new Thickness(0, 0, 0, 18) });
        var choices = new WrapPanel();
        var count = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
        count.Children.Add(Text("Mesas juntas", 12, "#EDEAF5", false));
        // Enumerable.Range(2, 5) yields 2 through 6, which are the selectable table counts.
        foreach (var n in Enumerable.Range(2, 5)) mosaicCount.Items.Add(n);
        mosaicCount.Margin = new Thickness(0, 8, 0, 12);
        count.Children.Add(mosaicCount); choices.Children.Add(count);
        var columns = new StackPanel();
        columns.Children.Add(Text("Columnas", 12, "#EDEAF5", false));
        mosaicColumns.Margin = new Thickness(0, 8, 18, 12);
        columns.Children.Add(mosaicColumns); choices.Children.Add(columns);
        var updateTables = Btn("Actualizar mesas", () => RefreshMosaicTables(true), false); updateTables.VerticalAlignment = VerticalAlignment.Bottom; updateTables.Height = 42; updateTables.Margin = new Thickness(0, 0, 10, 12);
        choices.Children.Add(updateTables);
        // Opens the settings page with advanced tools and, when the tab control exists, selects
        // its sixth tab.
        var connect = Btn("Conectar transmisión", () => { ShowPage(true); SetAdvancedTools(true); if (settingsTabs != null) settingsTabs.SelectedIndex = 5; }, false); connect.VerticalAlignment = VerticalAlignment.Bottom; connect.Height = 42; connect.Margin = new Thickness(0, 0, 10, 12);
        choices.Children.Add(connect);
        mosaicCopy.Children.Add(choices);
        mosaicCopy.Children.Add(mosaicFocus);
        // Toggling focus layout clears Prepared, so the preview falls back to a computed layout.
        // Columns stay disabled while focus layout is on, the same rule that LoadMosaicProfile
        // applies.
        mosaicFocus.Checked += (_, _) => { if (!mosaicLoading) { MosaicProfile().FocusLayout = true; MosaicProfile().Prepared = false; mosaicColumns.IsEnabled = false; DrawMosaicPreview(); } };
        mosaicFocus.Unchecked += (_, _) => { if (!mosaicLoading) { MosaicProfile().FocusLayout = false; MosaicProfile().Prepared = false; mosaicColumns.IsEnabled = true; DrawMosaicPreview(); } };
        mosaicCopy.Children.Add(new Viewbox { Child = mosaicCanvas, Stretch = Stretch.Uniform, MaxHeight = 255, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 18) });
        mosaicCopy.Children.Add(new TextBlock { Text = "Vista previa de la distribución. Al preparar se usa el área de la captura individual y la proporción real de cada mesa. Separación 0 las deja pegadas, sin márgenes entre celdas.", TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = B("#A49BB7"), Margin = new Thickness(0, 0, 0, 16) });
        var matrix = new UniformGrid { Columns = 2 };
        // Each of the six slots gets a combo box inside a border, kept in mosaicTableBoxes so that
        // RefreshMosaicTables can collapse slots beyond the count. The variable index copies i so
        // that each handler refers to its own slot. A user selection updates only the tooltip, the
        // preview and the status; nothing is applied until preparing.
        for (int i = 0; i < 6; i++) { int index = i; var panel = new StackPanel(); panel.Children.Add(Text("Lugar " + (i + 1), 13, "#C8B4EF", true)); panel.Children.Add(mosaicTables[i]); mosaicTables[i].ToolTip = "Elegí la mesa que ocupará este lugar en el mosaico"; mosaicTableBoxes[i] = new Border { Child = panel, Padding = new Thickness(14), Margin = new Thickness(0, 0, 12, 12), Background = B("#191E2B"), BorderBrush = B("#373047"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12) }; matrix.Children.Add(mosaicTableBoxes[i]); mosaicTables[i].SelectionChanged += (_, _) => { if (!mosaicLoading) { mosaicTables[index].ToolTip = (mosaicTables[index].SelectedItem as MosaicTableChoice)?.Title ?? "Elegí una mesa"; DrawMosaicPreview(); MosaicStatus("Selección modificada. Pulsá Preparar / actualizar mosaico para aplicarla."); } }; }

        mosaicCopy.Children.Add(matrix);
        var setup = new StackPanel();
        setup.Children.Add(new TextBlock { Text = "Área dentro del lienzo, en píxeles. Ancho y alto en 0 usan el área actual de tu captura individual. Podés reservar lugar para cámara u overlays. La separación también está en píxeles.", TextWrapping = TextWrapping.Wrap, Foreground = B("#A9B3C8"), Margin = new Thickness(0, 0, 0, 10) });
        var areaControls = new WrapPanel();
        var areaHeadings = new[] { "Izquierda", "Arriba", "Ancho (0 = auto)", "Alto (0 = auto)", "Separación" };
        // Editing any area field clears Prepared without parsing the text; only ReadMosaicArea
        // reads the values. Any exception from fetching the profile is ignored here.
        for (int i = 0; i < 5; i++) { var cell = new StackPanel(); cell.Children.Add(Text(areaHeadings[i], 12, "#EDEAF5", false)); cell.Children.Add(mosaicArea[i]); mosaicArea[i].TextChanged += (_, _) => { if (!mosaicLoading) try { MosaicProfile().Prepared = false; } catch { } }; areaControls.Children.Add(cell); }
        setup.Children.Add(areaControls);
        // Parses the area fields into the profile before redrawing. Invalid input is shown as an
        // error and the redraw is skipped.
        setup.Children.Add(Btn("Actualizar vista previa", () => { try { ReadMosaicArea(MosaicProfile()); DrawMosaicPreview(); } catch (Exception error) { MosaicStatus(error.Message, true); } }, false));
        setup.Children.Add(Btn("Preparar / actualizar distribución", PrepareMosaic, true));
        mosaicCopy.Children.Add(new Expander { Header = "Crear o rehacer distribución · tamaños y área", Content = setup, Margin = new Thickness(0, 0, 0, 16) });
        var buttons = mosaicActions;
        buttons.Children.Add(Btn("Completar con mesas abiertas", FillMosaicTables, false));
        buttons.Children.Add(Btn("Aplicar mesas sin mover capturas", () => ApplySelectedMosaicTables(), true));
        buttons.Children.Add(Btn("Mostrar mosaico", ShowMosaicOutput, false));
        buttons.Children.Add(Btn("Volver a mesa individual", ReturnFromMosaic, false));
        var footer = new StackPanel(); footer.Children.Add(buttons); footer.Children.Add(mosaicMessage); footer.Children.Add(mosaicSceneLabel);
        // The border is placed in row 1 through footer.Parent, which is that border once it has
        // been added.
        mosaicPanel.Children.Add(new Border { Child = footer, Padding = new Thickness(14, 12, 14, 0), Background = B("#171522"), CornerRadius = new CornerRadius(12), BorderBrush = B("#3B304D"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 12, 16, 0) }); Grid.SetRow(footer.Parent as UIElement, 1);
        mosaicCopy.Children.Add(new TextBlock { Text = "Preparar crea o actualiza solo las capturas de este mosaico. Mostrar mosaico activa estas mesas en la misma escena, debajo de tus overlays; Volver a mesa individual restaura la captura que ya usabas. No copies estas fuentes como fuente individual. Si una mesa se cierra, Órbita oculta su lugar mientras está conectado; elegí un reemplazo y actualizá. En Streamlabs con Modo estudio, cambiá la salida manualmente.", TextWrapping = TextWrapping.Wrap, Foreground = B("#A49BB7"), FontSize = 11, Margin = new Thickness(0, 0, 0, 18) });
        mosaicCount.SelectionChanged += (_, _) => { if (!mosaicLoading) LoadMosaicProfile(); };
        // SelectedItem is unboxed to int. When the list has no selection, the cast throws and the
        // message is shown as an error.
        mosaicColumns.SelectionChanged += (_, _) => { if (!mosaicLoading) try { MosaicProfile().Columns = (int)mosaicColumns.SelectedItem; MosaicProfile().Prepared = false; DrawMosaicPreview(); } catch (Exception error) { MosaicStatus(error.Message, true); } };
        // The first count is set with mosaicLoading raised so the count handler does not fire. The
        // profile for 2 tables is then loaded once, explicitly.
        mosaicLoading = true; mosaicCount.SelectedItem = 2; mosaicLoading = false; LoadMosaicProfile();
    }

    private void LoadMosaicProfile()
    {
        try
        {
            // mosaicLoading stays raised for the whole load, so the control assignments below
            // neither clear Prepared nor redraw repeatedly. The finally block lowers it even when
            // loading fails.
            mosaicLoading = true; var profile = MosaicProfile();
            // Focus layout can be toggled only for even counts. Odd counts keep whatever
            // FocusLayout the profile holds.
            mosaicFocus.IsChecked = profile.FocusLayout; mosaicFocus.IsEnabled = profile.Count % 2 == 0; mosaicColumns.IsEnabled = !profile.FocusLayout;
            mosaicColumns.Items.Clear();
            // Column choices are the divisors of the count among 1, 2, 3, 4 and 6, so every row is
            // full. A count of 6 offers 1, 2, 3 and 6, and a count of 5 offers only 1.
            foreach (var c in new[] { 1, 2, 3, 4, 6 }.Where(n => n <= profile.Count && profile.Count % n == 0)) mosaicColumns.Items.Add(c);
            mosaicColumns.SelectedItem = profile.Columns;
            mosaicArea[0].Text = profile.X.ToString(); mosaicArea[1].Text = profile.Y.ToString(); mosaicArea[2].Text = profile.Width.ToString(); mosaicArea[3].Text = profile.Height.ToString(); mosaicArea[4].Text = profile.Gap.ToString();
            // An empty TargetScene means the distribution is prepared in whatever scene is
            // current.
            mosaicSceneLabel.Text = BroadcastName + " · " + (profile.TargetScene.Length > 0 ? "Escena: " + profile.TargetScene : "Se prepara en la escena actual");
        mosaicUiProvider = BroadcastName;
            // This call does not preserve selections, so slots are reselected from the identities
            // saved in the profile. mosaicLoading stays raised because that method restores the
            // value it found.
            RefreshMosaicTables(false);
        }
        catch (Exception error) { MosaicStatus("No se pudo cargar la configuración de mosaico: " + error.Message, true); }
        finally { mosaicLoading = false; }
        // The preview is drawn once after the flag is lowered, and it reflects the count and area
        // just loaded.
        DrawMosaicPreview();
    }

    private void RefreshMosaicTables(bool preserve)
    {
        // The flag is saved and restored rather than cleared, so a call from LoadMosaicProfile
        // does not end that method's loading state early.
        var old = mosaicLoading; mosaicLoading = true;
        try
        {
            // Tables whose capture identity cannot be resolved are dropped from the choices
            // instead of failing the whole refresh.
            var choices = state.Tables.Select(t => {
                try { return new MosaicTableChoice(t.Handle, WindowObsIdentity(new IntPtr(t.Handle)), t.Title, t.Room); }
                catch { return null; }
            }).Where(x => x != null).Cast<MosaicTableChoice>().ToArray();
            var profile = MosaicProfile();
            for (int i = 0; i < 6; i++)
            {
                // With preserve, the current selection is kept only if a new choice matches it on
                // both handle and identity. Without preserve, slot i takes the choice whose
                // identity equals profile.Windows[i], and a saved identity with no open table
                // leaves the slot empty.
                var previous = preserve ? mosaicTables[i].SelectedItem as MosaicTableChoice : null;
                mosaicTables[i].Items.Clear();
                foreach (var c in choices) mosaicTables[i].Items.Add(c);
                if (previous != null) mosaicTables[i].SelectedItem = choices.FirstOrDefault(t => t.Handle == previous.Handle && t.Identity == previous.Identity);
                else if (i < profile.Windows.Length) mosaicTables[i].SelectedItem = choices.SingleOrDefault(t => t.Identity == profile.Windows[i]);
                // Only the first profile.Count slots are visible. The hidden slots still receive
                // their items and selections.
                mosaicTableBoxes[i].Visibility = i < profile.Count ? Visibility.Visible : Visibility.Collapsed;
            }
            if (preserve) MosaicStatus("Mesas actualizadas. Elegí una mesa para cada lugar; después prepará el mosaico.");
        }
        catch (Exception error) { MosaicStatus(error.Message, true); }
        finally { mosaicLoading = old; }
        DrawMosaicPreview();
    }

    /// <summary>
    /// Unparsable text becomes -1, so it fails the same non-negative check as a negative number;
    /// for example, "12.5" is rejected. The values are stored in the profile before the optional
    /// MosaicRules.Cells check, whose result is discarded, so an exception from that check reaches
    /// the caller with the new values already kept.
    /// </summary>
    private void ReadMosaicArea(StreamMosaicProfile profile, bool checkCanvas = true) { int[] v = mosaicArea.Select(t => int.TryParse(t.Text, out int n) ? n : -1).ToArray(); if (v.Any(x => x < 0)) throw new IOException("Usá medidas enteras de 0 o más píxeles."); profile.X = v[0]; profile.Y = v[1]; profile.Width = v[2]; profile.Height = v[3]; profile.Gap = v[4]; if (checkCanvas) MosaicRules.Cells(profile, profile.CanvasWidth, profile.CanvasHeight); }
    private void DrawMosaicPreview()
    {
        mosaicCanvas.Children.Clear();
        try
        {
            var profile = MosaicProfile();
            // Prepared cells are shown only if they were computed for the current count.
            // Otherwise, cells are packed on the profile canvas with 1.45 passed for every table.
            var cells = profile.Prepared && profile.LastCells.Length == profile.Count ? profile.LastCells : MosaicRules.Packed(profile, profile.CanvasWidth, profile.CanvasHeight, Enumerable.Repeat(1.45, profile.Count).ToArray());
            // The bounding box of all cells is used, so the preview shows the mosaic area rather
            // than the whole canvas. With no cells, Min throws and the catch reports it.
            double minX = cells.Min(c => c.X), minY = cells.Min(c => c.Y), width = cells.Max(c => c.X + c.Width) - minX, height = cells.Max(c => c.Y + c.Height) - minY;
            // One scale keeps the proportions inside 720 by 255. For example, cells spanning 1920
            // by 1080 give min(0.375, 0.236), so the canvas becomes about 453 by 255.
            double scale = Math.Min(720 / width, 255 / height);
            mosaicCanvas.Width = width * scale; mosaicCanvas.Height = height * scale;
            foreach (var item in cells.Select((cell, index) => (cell, index)))
            {
                // Cell order follows slot order, so cell n shows the table chosen in slot n, or a
                // prompt when none is chosen.
                var choice = mosaicTables[item.index].SelectedItem as MosaicTableChoice;
                var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                panel.Children.Add(Text("Mesa " + (item.index + 1), 20, "#DDD0F4", true));
                panel.Children.Add(Text(choice?.Room ?? "Elegí una mesa", 12, "#9E91B7", false));
                var box = new Border { Child = panel, Width = item.cell.Width * scale, Height = item.cell.Height * scale, CornerRadius = new CornerRadius(0), Background = B(choice != null ? "#35234E" : "#1B1D2C"), BorderBrush = B("#796094"), BorderThickness = new Thickness(1) };
                // Positions are shifted by the bounding box origin, so the top-left of the mosaic
                // sits at the canvas corner.
                Canvas.SetLeft(box, (item.cell.X - minX) * scale); Canvas.SetTop(box, (item.cell.Y - minY) * scale);
                mosaicCanvas.Children.Add(box);
            }
        }
        catch (Exception error) { MosaicStatus(error.Message, true); }
    }
    private MosaicTableChoice[] SelectedMosaicTables()
    {
        // Only the first MosaicCount slots are checked. An empty slot and the same window in two
        // slots are both rejected with the same message.
        var selected = mosaicTables.Take(MosaicCount).Select(c => c.SelectedItem as MosaicTableChoice).ToArray();
        if (selected.Any(t => t == null) || selected.Select(t => t.Handle).Distinct().Count() != MosaicCount) throw new IOException("Elegí una mesa diferente para cada lugar.");
        // Each choice is copied with its Identity replaced by CoinCaptureIdentity of the matching
        // entry in state.Tables, so the identity is taken now rather than when the list was
        // filled. First throws if the table is no longer listed.
        return selected.Cast<MosaicTableChoice>().Select(t => t with { Identity = CoinCaptureIdentity(state.Tables.First(s => s.Handle == t.Handle)) }).ToArray();
    }
}
