using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// Sets the tooltip with fixed timings: 550 ms before it first appears, 12 seconds on screen,
    /// and 150 ms before a neighbouring tooltip appears.
    /// </summary>
    private static void Explain(FrameworkElement control, string text)
    {
        control.ToolTip = text;
        ToolTipService.SetInitialShowDelay(control, 550);
        ToolTipService.SetShowDuration(control, 12000);
        ToolTipService.SetBetweenShowDelay(control, 150);
    }
    private void ConfigureHelp()
    {
        Explain(automatic, "Al abrir o cerrar mesas, Órbita aplica el modo de acomodo automático que elegiste.");
        Explain(monitor, "Elegí el monitor con cuyas mesas querés trabajar.");
        Explain(profiles, "Seleccioná un perfil guardado y pulsá Cargar perfil.");
        Explain(full, "Permite ocupar también el espacio reservado para la barra de tareas de Windows.");
        Explain(clickProtection, "Bloquea brevemente clics sobre mesas recién movidas para evitar acciones accidentales.");
        Explain(keepPositions, "Mantiene las mesas abiertas en su lugar y asigna las nuevas a espacios libres.");
        Explain(reorderPositions, "Reacomoda las mesas activas en los primeros lugares del perfil guardado.");
        Explain(lobbyScreen, "Pantalla donde se organizarán los lobbys seleccionados.");
        Explain(lobbyLayout, "Mosaico distribuye los lobbys; Cascada los coloca escalonados.");
        Explain(lobbyRoom, "Filtra el listado de lobbys por sala.");
        Explain(lobbyProfileChoice, "Elegí un diseño guardado independiente para los lobbys de este apartado.");
        Explain(reminderMinutes, "Tiempo hasta el aviso: entre 1 y 1440 minutos.");
        Explain(reminderNote, "Motivo que aparecerá cuando venza el recordatorio.");
        Explain(balanceRoom, "Sala a la que corresponde el saldo que vas a registrar.");
        Explain(balanceCurrency, "Moneda del saldo. Los resultados de monedas distintas se muestran por separado.");
    }
    /// <summary>
    /// Poses four owned windows as selected tables. It warms up with three refresh steps, then
    /// times sixty more for wall-clock time, process CPU time and managed allocations. It then
    /// checks how previews react to the performance options. The finally block closes capture
    /// badges, clears the table list, closes the fixtures and disposes the tray even when a check
    /// throws.
    /// </summary>
    internal void VerifyIdlePerformance()
    {
        // Fixtures are placed at X = 20000, 20420, 20840 and 21260, far from ordinary desktop
        // coordinates, and are not activated or shown in the taskbar.
        Window[] fixtures = Enumerable.Range(0, 4).Select(i => new Window { Title = "Idle performance owned fixture " + i, Width = 400, Height = 280, Left = 20000 + i * 420, Top = 20000, WindowStartupLocation = WindowStartupLocation.Manual, ShowActivated = false, ShowInTaskbar = false }).ToArray();
        try
        {
            foreach (Window f in fixtures) f.Show();
            hwnd = new WindowInteropHelper(this).Handle;
            // Handles are stored as Int64, matching the `Table.Handle` field that other code turns
            // back into an `IntPtr`.
            state.Tables = fixtures.Select(w => new Table { Handle = new WindowInteropHelper(w).Handle.ToInt64(), Room = "GG", Title = w.Title, Selected = true }).ToArray();
            BuildCards();
            UpdateLayout();
            void Step()
            {
                SyncCaptureButtons();
                UpdateObsHighlights();
                TranslatePresentation(false);
                UpdatePreviews();
            }
            // The three warm-up steps keep first-call costs out of the measured sixty.
            for (int i = 0; i < 3; i++) Step();
            // This counter covers only managed allocations on the current thread, while
            // `TotalProcessorTime` below covers the whole process.
            long allocation = GC.GetAllocatedBytesForCurrentThread();
            using Process process = Process.GetCurrentProcess();
            TimeSpan cpuStart = process.TotalProcessorTime;
            Stopwatch timer = Stopwatch.StartNew();
            for (int i = 0; i < 60; i++) Step();
            timer.Stop();
            long allocated = GC.GetAllocatedBytesForCurrentThread() - allocation;
            double cpu = (process.TotalProcessorTime - cpuStart).TotalMilliseconds;
            // Each option change is followed by `UpdatePreviews` and a check of every preview's
            // `LastPreviewClip`, where `Rectangle.Empty` means the preview is off.
            performanceOptions.LivePreviews = false;
            UpdatePreviews();
            if (previews.Any(p => p.LastPreviewClip != Rectangle.Empty)) throw new Exception("Disabled preview remained active");
            performanceOptions.LivePreviews = true;
            performanceOptions.PauseInBackground = false;
            UpdatePreviews();
            if (previews.Any(p => p.LastPreviewClip == Rectangle.Empty)) throw new Exception("Visible preview did not resume");
            performanceOptions.PauseInBackground = true;
            UpdatePreviews();
            // The background-pause check applies only when this window is not active, because an
            // active window is allowed to keep its previews running.
            if (!IsActive && previews.Any(p => p.LastPreviewClip != Rectangle.Empty)) throw new Exception("Background preview remained active");
            // Validate after every periodic performance output has run.
            foreach (CaptureBadge badge in captureButtons.Values) if (!badge.Window.IsVisible || !badge.CaptureExcluded) throw new Exception("Performance changes broke local capture exclusion");
            // Overwrites the result file next to the executable on every run.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "idle-performance-validation.json"), System.Text.Json.JsonSerializer.Serialize(new { cadenceTicks = 60, tables = fixtures.Length, elapsedMs = timer.Elapsed.TotalMilliseconds, cpuMs = cpu, managedAllocatedBytes = allocated,
                note = "Owned native fixtures; repeated steady-state UI work. Not a measurement of the user's poker clients or whole PC." }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        finally
        {
            // Iterates over a snapshot of the badges, so the loop does not rely on the dictionary
            // staying unchanged while windows close.
            foreach (CaptureBadge badge in captureButtons.Values.ToArray()) badge.Window.Close();
            state.Tables = [];
            foreach (Window w in fixtures) w.Close();
            tray.Dispose();
        }
    }
    /// <summary>
    /// Refuses to run while a profile delete is pending or a subprofile is being edited, and
    /// rejects a name that is empty after trimming. It stops as well if `ApplySettings` fails.
    /// Otherwise it records the pending request and sends it; the reply is handled by
    /// `CheckProfileSave`.
    /// </summary>
    private void SaveNamedProfile(string name)
    {
        if (pendingProfileDelete.Length > 0) { CaptureFeedback("Esperá a que termine de guardarse el cambio anterior."); return; }
        if (editingSubprofile) { SubprofileError("Estás preparando un subperfil. Volvé al paso 3 para guardarlo dentro de tu perfil principal."); return; }
        name = name.Trim();
        if (name.Length == 0) { CaptureFeedback("Ingresá un nombre para el perfil."); return; }
        if (!ApplySettings()) return;
        // This is a main-profile save, so the subprofile flag is cleared, and the saved profile
        // becomes the active one on success.
        pendingSubprofileSave = false;
        activateSavedProfile = true;
        // The 32-hex-digit id lets `CheckProfileSave` match the reply to this specific request.
        pendingProfileSave = Guid.NewGuid().ToString("N");
        pendingProfileName = name;
        profileSaveFeedback.Text = "Guardando perfil…";
        CaptureFeedback(profileSaveFeedback.Text);
        Send("saveProfile", new { name, id = pendingProfileSave });
    }
    /// <summary>
    /// Does nothing until the state reports the id of the pending save. Clearing
    /// `pendingProfileSave` first means later state updates carrying the same id are ignored. The
    /// activation and subprofile flags are reset whether the save succeeded or failed.
    /// </summary>
    private void CheckProfileSave()
    {
        if (pendingProfileSave.Length == 0 || state.ProfileSaveId != pendingProfileSave) return;
        pendingProfileSave = "";
        profileSaveFeedback.Text = state.ProfileSaveError.Length == 0 ? "Perfil «" + pendingProfileName + "» guardado. Disponible en Perfiles." : "No se pudo guardar el perfil: " + state.ProfileSaveError;
        if (activateSavedProfile && state.ProfileSaveError.Length == 0)
        {
            activeProfile = pendingProfileName;
            profiles.SelectedItem = activeProfile;
            UpdateSubprofileGuide();
            // Returns to settings step 3 when a main-profile save was made on the way to saving a
            // subprofile.
            if (returnToSubprofileAfterMainSave) { returnToSubprofileAfterMainSave = false; OpenSettingsStep(3); }
        }
        if (pendingSubprofileSave) subFeedback.Text = state.ProfileSaveError.Length == 0 ? "Subperfiles guardados en «" + pendingProfileName + "». Podés activar el cambio automático o elegir uno manualmente." : "No se pudo guardar: " + state.ProfileSaveError;
        activateSavedProfile = false; pendingSubprofileSave = false;
        CaptureFeedback(profileSaveFeedback.Text);
    }
    /// <summary>
    /// The final child order is: guide, title, description, graphic checkbox, input row, button
    /// row, canvas, slot inspector, name label, save row, feedback text and subprofile button. The
    /// two `Insert` calls at 4 and 5 place the input and button rows ahead of the canvas.
    /// </summary>
    private UIElement BuildLayoutEditor()
    {
        StackPanel wrap = new();
        wrap.Children.Add(subEditorGuide);
        layoutCount.ToolTip = "Por ejemplo: 6 lugares";
        layoutColumns.ToolTip = "Por ejemplo: 3 mesas por fila";
        // These caps limit typed values to 999 places and 99 columns.
        layoutCount.MaxLength = 3;
        layoutColumns.MaxLength = 2;
        wrap.Children.Add(Text("Diseñá tu distribución", 18, "#EAE2FA", true));
        wrap.Children.Add(new TextBlock { Text = "Cada recuadro es un lugar para una mesa. Elegí la cantidad, creá una cuadrícula o agregá lugares de a uno. Arrastralos para moverlos y usá la esquina para ajustar el tamaño. Los números indican el orden en que se ocupan.", TextWrapping = TextWrapping.Wrap, Foreground = B("#A99DB7"), Margin = new Thickness(0, 8, 0, 14) });
        graphicEnabled.Margin = new Thickness(0, 0, 0, 14);
        wrap.Children.Add(graphicEnabled);
        wrap.Children.Add(layoutCanvas);
        wrap.Children.Add(BuildSlotInspector());
        layoutCanvas.SizeChanged += (_, _) => RenderLayout();
        WrapPanel controls = new() { Margin = new Thickness(0, 16, 0, 0) };
        // "Todas" is the "all rooms" entry; `MeasuredSlot` and `CreateMeasuredGrid` turn it into
        // an empty room filter.
        layoutRoom.ItemsSource = new[] { "Todas", "GG", "PokerStars", "CoinPoker", "ACR", "888Poker", "Chico", "iPoker", "PartyPoker", "WPT Global", "ChampionPoker", "Ignition", "KKPoker", "BCPoker" };
        layoutRoom.SelectedIndex = 0;
        layoutCount.Width = layoutColumns.Width = 110;
        layoutRoom.Width = 180;
        foreach ((string label, Control ctl) in new (string, Control)[] { ("Cantidad de lugares", layoutCount), ("Mesas por fila", layoutColumns), ("Sala", layoutRoom) })
        {
            StackPanel cell = new() { Margin = new Thickness(0, 0, 18, 12) };
            cell.Children.Add(Text(label, 12, "#EDEAF5", false));
            ctl.Margin = new Thickness(0, 6, 0, 0);
            cell.Children.Add(ctl);
            controls.Children.Add(cell);
        }
        wrap.Children.Insert(4, controls);

        WrapPanel row = new() { Margin = new Thickness(0, 12, 0, 12) };
        layoutScreen.Width = 180;
        layoutScreen.Margin = new Thickness(0, 0, 8, 8);
        row.Children.Add(layoutScreen);
        // Measures a new slot from a live table and gives it 1/columns of the area's width. With 3
        // columns on a 1920-pixel area, that is 640 px. `PackSlots` then repacks every slot on
        // that monitor, so existing places move too. If they no longer fit, the new slot is
        // removed again.
        row.Children.Add(Btn("Agregar un lugar", () =>
        {
            if (layoutScreen.SelectedItem is not MonitorInfo m) return;
            LayoutSlot fresh = MeasuredSlot(m.Id, layoutRoom.SelectedItem as string ?? "");
            Rectangle area = LayoutBounds(m.Id);
            fresh.Width = 1.0 / ReadLayoutColumns();
            fresh.Height = SlotHeight(fresh, fresh.Width * area.Width) / area.Height;
            fresh.X = 0;
            fresh.Y = 0;
            draftSlots.Add(fresh);
            if (!PackSlots(m.Id, draftSlots.Where(x => x.Monitor == m.Id)))
            {
                draftSlots.Remove(fresh);
                return;
            }
            // The new slot was appended, so it sits at the last index and becomes the selection.
            selectedSlot = draftSlots.Count - 1;
            RenderLayout();
        }));
        // The bounds check ignores the click when nothing is selected (`selectedSlot` is -1).
        row.Children.Add(Btn("Quitar seleccionada", () => { if (selectedSlot >= 0 && selectedSlot < draftSlots.Count) { draftSlots.RemoveAt(selectedSlot); selectedSlot = -1; RenderLayout(); } }));
        // Resets the draft completely, including the count, columns, name, graphic flag and save
        // feedback.
        row.Children.Add(Btn("Empezar un diseño vacío", () => { profileSaveFeedback.Text = ""; draftSlots.Clear(); graphicEnabled.IsChecked = false; layoutCount.Clear(); layoutColumns.Clear(); layoutName.Clear(); selectedSlot = -1; RenderLayout(); }));
        row.Children.Add(Btn("Desde mesas actuales", CaptureLayout));
        row.Children.Add(Btn("Crear cuadrícula", CreateMeasuredGrid, true));
        row.Children.Add(Btn("Ajustar filas", ReflowDraft));
        row.Children.Add(Btn("Probar mi distribución", StartLayoutTrial));
        wrap.Children.Insert(5, row);
        wrap.Children.Add(new TextBlock { Text = "Nombre de la distribución", Foreground = B("#A99DB7"), FontSize = 12, Margin = new Thickness(0, 0, 0, 6) });
        WrapPanel saveRow = new();
        layoutName.ToolTip = "Nombre de la distribución";
        layoutName.Margin = new Thickness(0, 0, 10, 10);
        saveRow.Children.Add(layoutName);
        mainLayoutSave = Btn("Guardar distribución", () =>
        {
            // Turns the graphical layout on before saving the named profile.
            if (string.IsNullOrWhiteSpace(layoutName.Text)) { CaptureFeedback("Ingresá un nombre para el perfil."); return; }
            graphicEnabled.IsChecked = true;
            SaveNamedProfile(layoutName.Text);
        }, true);
        saveRow.Children.Add(mainLayoutSave);
        // "arrange" is sent only when `ApplySettings` accepts the current settings.
        saveRow.Children.Add(Btn("Aplicar a mesas", () => { graphicEnabled.IsChecked = true; if (ApplySettings()) Send("arrange"); }));
        wrap.Children.Add(saveRow);
        wrap.Children.Add(profileSaveFeedback);
        Button continueSub = Btn("Volver para guardar mi subperfil", FinishSubprofileDesign);
        continueSub.Visibility = Visibility.Collapsed;
        wrap.Children.Add(continueSub);
        // The subprofile button's visibility is re-evaluated each time the panel is shown or
        // hidden.
        wrap.IsVisibleChanged += (_, _) => { continueSub.Visibility = editingSubprofile ? Visibility.Visible : Visibility.Collapsed; UpdateSubprofileGuide(); };
        wrap.Margin = new Thickness(0, 0, 0, 24);
        return wrap;
    }
    /// <summary>
    /// Rebuilds the draft from `Copy()` of each saved slot. It selects the saved monitor, falls
    /// back to the first monitor, and leaves the selection empty when there are no monitors.
    /// </summary>
    private void SyncLayoutEditor()
    {
        draftSlots.Clear(); draftSlots.AddRange(state.Preferences.Slots.Select(x => x.Copy()));
        graphicEnabled.IsChecked = state.Preferences.GraphicLayout;
        layoutScreen.ItemsSource = state.Monitors;
        layoutScreen.SelectedItem = state.Monitors.FirstOrDefault(x => x.Id == state.Preferences.Monitor) ?? state.Monitors.FirstOrDefault();
        selectedSlot = -1;
        RenderLayout();
    }
    /// <summary>
    /// Turns each selected, unpinned table's visible rectangle into fractions of its own screen's
    /// layout area. Example: on a screen starting at 0 that is 1920 px wide, a window spanning 960
    /// to 1920 gives X 0.5 and Width 0.5. X and Y are clamped to 0–0.95, and width and height are
    /// capped at 1.
    /// </summary>
    private void CaptureLayout()
    {
        draftSlots.Clear();
        foreach (Table t in state.Tables.Where(x => x.Selected && !x.Pinned))
        {
            Forms.Screen screen = Forms.Screen.FromHandle(new IntPtr(t.Handle));
            Rectangle area = LayoutBounds(screen.DeviceName);
            MesaNative.RECT r = MesaNative.VisibleRect(new IntPtr(t.Handle));
            LayoutSlot measured = MeasuredSlot(screen.DeviceName, t.Room);
            draftSlots.Add(new LayoutSlot { Room = t.Room, Ratio = measured.Ratio, FrameW = measured.FrameW, FrameH = measured.FrameH, MinWidth = measured.MinWidth, MinHeight = measured.MinHeight, Monitor = screen.DeviceName, X = Math.Clamp((double)(r.Left - area.Left) / area.Width, 0, .95), Y = Math.Clamp((double)(r.Top - area.Top) / area.Height, 0, .95), Width = Math.Min(1, (double)(r.Right - r.Left) / area.Width), Height = Math.Min(1, (double)(r.Bottom - r.Top) / area.Height) });
        }
        // A second pass pulls each slot back so it ends inside the area. Example: Width 1 with X
        // 0.3 becomes X 0.
        foreach (LayoutSlot s in draftSlots) { s.X = Math.Min(s.X, 1 - s.Width); s.Y = Math.Min(s.Y, 1 - s.Height); }
        RenderLayout();
    }
    /// <summary>
    /// Returns the full screen bounds when "full" is checked, otherwise the working area, which
    /// excludes the taskbar. `First` throws if no screen has that device name.
    /// </summary>
    private Rectangle LayoutBounds(string id)
    {
        Forms.Screen screen = Forms.Screen.AllScreens.First(x => x.DeviceName == id);
        return full.IsChecked == true ? screen.Bounds : screen.WorkingArea;
    }
    /// <summary>
    /// Falls back to 1 column for text that is not a number, or for zero or negative values.
    /// </summary>
    private int ReadLayoutColumns() => int.TryParse(layoutColumns.Text, out int cols) && cols > 0 ? cols : 1;
    /// <summary>
    /// Turns an outer width into an outer height. The frame width is removed, the client height
    /// comes from the aspect ratio, and the frame height is added back. The result is never below
    /// 1. Example: width 640, FrameW 16, Ratio 1.6 and FrameH 39 give 624/1.6 + 39 = 429.
    /// </summary>
    private static double SlotHeight(LayoutSlot slot, double width) => Math.Max(1, (width - slot.FrameW) / slot.Ratio + slot.FrameH);
    /// <summary>
    /// Measures the first table whose window still exists and matches the room (any room when the
    /// filter is empty). With no such table, the slot carries only monitor and room.
    /// </summary>
    private LayoutSlot MeasuredSlot(string monitor, string room)
    {
        if (room == "Todas") room = "";
        Table source = state.Tables.FirstOrDefault(x => (room == "" || x.Room == room) && MesaNative.IsWindow(new IntPtr(x.Handle)));
        LayoutSlot slot = new() { Monitor = monitor, Room = room };
        if (source is null) return slot;
        nint h = new(source.Handle);
        MesaNative.RECT frame = MesaNative.VisibleRect(h), min = MesaNative.MinimumVisible(h);
        // `MinWidth` and `MinHeight` are taken from the Right and Bottom of the rectangle that
        // `MinimumVisible` returns.
        slot.MinWidth = min.Right; slot.MinHeight = min.Bottom;
        // The ratio comes from the client area. Frame sizes are the visible rectangle minus the
        // client size, set only when the client area is non-empty.
        if (MesaNative.GetClientRect(h, out MesaNative.RECT client) && client.Right > 0 && client.Bottom > 0) { slot.Ratio = (double)client.Right / client.Bottom; slot.FrameW = frame.Right - frame.Left - client.Right; slot.FrameH = frame.Bottom - frame.Top - client.Bottom; }
        return slot;
    }
    /// <summary>
    /// Finds the widest shared slot width at which rows of `cols` slots, each as tall as its
    /// tallest slot, stack within the area height minus 2 px. It then places the slots row by row
    /// in input order. Nothing is written when the rows do not fit, so a failed call leaves the
    /// slots unchanged.
    /// </summary>
    private bool PackSlots(string monitor, IEnumerable<LayoutSlot> source)
    {
        LayoutSlot[] slots = source.ToArray();
        if (slots.Length == 0) return true;
        Rectangle area = LayoutBounds(monitor);
        int cols = ReadLayoutColumns();
        double lo = 0, hi = area.Width / (double)cols;
        double stackHeight(double width) => slots.Chunk(cols).Sum(row => row.Max(slot => SlotHeight(slot, width)));
        // Fifty halvings of the interval between 0 and area width/columns narrow it far below one
        // pixel. Example: 1920 px with 3 columns starts the search at an upper bound of 640.
        for (int i = 0; i < 50; i++) { double mid = (lo + hi) / 2; if (stackHeight(mid) <= area.Height - 2) lo = mid; else hi = mid; }
        double width1 = Math.Floor(lo);
        // The width each slot needs is the larger of its minimum width and the width implied by
        // its minimum height, using the inverse of `SlotHeight`: (MinHeight − FrameH) × Ratio +
        // FrameW.
        double need = slots.Max(slot => Math.Max(slot.MinWidth, (slot.MinHeight - slot.FrameH) * slot.Ratio + slot.FrameW));
        if (width1 < Math.Max(1, need)) { CaptureFeedback("No entran estas mesas en esta pantalla respetando el tamaño mínimo informado por la sala. Cambiá la cantidad o las columnas."); return false; }
        double y = 0;
        for (int i = 0; i < slots.Length; i += cols)
        {
            LayoutSlot[] row = slots.Skip(i).Take(cols).ToArray();
            double rowHeight = row.Max(slot => SlotHeight(slot, width1));
            for (int j = 0; j < row.Length; j++)
            {
                LayoutSlot slot = row[j];
                // Example: column 2 with a 640 px width on a 1920 px area gives X = 1280/1920 ≈
                // 0.667.
                slot.X = j * width1 / area.Width;
                slot.Y = y / area.Height;
                slot.Width = width1 / area.Width;
                slot.Height = SlotHeight(slot, width1) / area.Height;
            }
            // The next row starts below the tallest slot of this row, so shorter slots in a row
            // leave a gap beneath them.
            y += rowHeight;
        }
        return true;
    }
    /// <summary>
    /// Repacks each monitor separately. Slots are ordered into rows by Y rounded to twentieths,
    /// then by X. Example: Y 0.49 and 0.51 both round to band 10 and count as one row. The result
    /// of `PackSlots` is ignored; a monitor that does not fit keeps its old positions.
    /// </summary>
    private void ReflowDraft()
    {
        string[] monitors = draftSlots.Select(x => x.Monitor).Distinct().ToArray();
        foreach (string monitor in monitors)
            PackSlots(monitor, draftSlots.Where(x => x.Monitor == monitor).OrderBy(x => Math.Round(x.Y * 20)).ThenBy(x => x.X));
        RenderLayout();
    }
    /// <summary>
    /// Compares each pair of slots on the same monitor. An overlap counts only when the
    /// intersection exceeds 0.0005 in both width and height, so touching edges and tiny rounding
    /// overlaps pass.
    /// </summary>
    private bool DraftOverlaps()
    {
        for (int i = 0; i < draftSlots.Count; i++)
            for (int j = i + 1; j < draftSlots.Count; j++)
            {
                LayoutSlot a = draftSlots[i], b = draftSlots[j];
                if (a.Monitor != b.Monitor) continue;
                Rect intersection = Rect.Intersect(new Rect(a.X, a.Y, a.Width, a.Height), new Rect(b.X, b.Y, b.Width, b.Height));
                if (!intersection.IsEmpty && intersection.Width > .0005 && intersection.Height > .0005) return true;
            }
        return false;
    }
    /// <summary>
    /// Builds `count` measured slots for the chosen monitor and room. Only if `PackSlots` succeeds
    /// does it replace that monitor's slots; slots on other monitors stay.
    /// </summary>
    private void CreateMeasuredGrid()
    {
        if (layoutScreen.SelectedItem is not MonitorInfo m) return;
        string room = layoutRoom.SelectedItem as string ?? "";
        if (room == "Todas") room = "";
        Table[] source = state.Tables.Where(x => x.Selected && !x.Pinned && (room == "" || x.Room == room)).ToArray();
        // The count is capped by the area's pixel count, computed in long so the product cannot
        // overflow int.
        if (!int.TryParse(layoutCount.Text, out int count) || count < 1 || count > (long)LayoutBounds(m.Id).Width * LayoutBounds(m.Id).Height || !int.TryParse(layoutColumns.Text, out int cols) || cols < 1) { CaptureFeedback("Ingresá cantidades positivas. La capacidad depende de tu monitor y del mínimo permitido por la sala."); return; }
        List<LayoutSlot> fresh = [];
        // Rooms cycle through the matching tables. Example: 5 places with tables in rooms A and B
        // give A, B, A, B, A. With no matching tables, the filter room itself is used.
        for (int i = 0; i < count; i++) fresh.Add(MeasuredSlot(m.Id, source.Length == 0 ? room : source[i % source.Length].Room));
        if (!PackSlots(m.Id, fresh)) return;
        draftSlots.RemoveAll(x => x.Monitor == m.Id);
        draftSlots.AddRange(fresh);
        RenderLayout();
    }
}
