using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Forms = System.Windows.Forms;

/// <summary>
/// Layout editor canvas and trial, lobby panel, floating profile bar, distribution dashboard,
/// profile overview and layout health.
/// </summary>
public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// Draws every connected monitor at one scale and the draft slots on them. Slots whose monitor
    /// is not connected keep their number but are not drawn, since LayoutBounds has no area for
    /// them.
    /// </summary>
    private void RenderLayout()
    {
        layoutCanvas.Children.Clear();
        var areas = Forms.Screen.AllScreens.ToDictionary(s => s.DeviceName, s => LayoutBounds(s.DeviceName));
        // The width is the laid-out ActualWidth, while the height is the canvas's set Height.
        // Before the canvas has been laid out, ActualWidth is 0 and nothing is drawn below.
        double width = layoutCanvas.ActualWidth, height = layoutCanvas.Height;
        if (areas.Count > 0 && width > 20 && height > 20)
        {
            int left = areas.Values.Min(a => a.Left), top = areas.Values.Min(a => a.Top);
            // One scale for both axes keeps monitor proportions, with 8 px of margin on each side.
            // For example, two 1920×1080 monitors side by side on an 800×300 canvas: 784/3840 =
            // .204 and 284/1080 = .263, so the scale is .204.
            double scale = Math.Min((width - 16) / (areas.Values.Max(a => a.Right) - left), (height - 16) / (areas.Values.Max(a => a.Bottom) - top));
            // Subtracting the leftmost and topmost desktop coordinates maps monitors placed left
            // of or above the primary, whose coordinates are negative, onto the canvas.
            double X(double x) => 8 + (x - left) * scale;
            double Y(double y) => 8 + (y - top) * scale;
            foreach (var (id, area) in areas)
            {
                var frame = new Border { Width = area.Width * scale, Height = area.Height * scale, Background = B("#121722"), BorderBrush = B("#4A5570"), BorderThickness = new Thickness(1), Child = new TextBlock { Text = id.Replace(@"\\.\DISPLAY", "Pantalla "), FontSize = 10, Foreground = B("#6F7890"), Margin = new Thickness(6, 4, 0, 0) } };
                Canvas.SetLeft(frame, X(area.Left)); Canvas.SetTop(frame, Y(area.Top)); layoutCanvas.Children.Add(frame);
            }
            for (int i = 0; i < draftSlots.Count; i++)
            {
                // `i` is one variable shared by the whole for loop, so every handler would see its
                // final value. The handlers capture the per-iteration copy `index` instead, along
                // with `slot` and `area`.
                int index = i; var slot = draftSlots[i]; if (!areas.TryGetValue(slot.Monitor, out var area)) continue;
                // A minimum size of 6 px keeps very small slots visible and grabbable.
                var card = new Border { Width = Math.Max(6, slot.Width * area.Width * scale), Height = Math.Max(6, slot.Height * area.Height * scale), Background = B(selectedSlot == i ? "#69529A" : "#34324F"), BorderBrush = B("#BE9CEE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Cursor = Cursors.SizeAll };
                var grid = new Grid(); card.Child = grid;
                grid.Children.Add(new TextBlock { Text = (i + 1).ToString(), Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
                var resize = new Thumb { Width = 10, Height = 10, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Background = B("#C9A4FF"), Cursor = Cursors.SizeNWSE };
                grid.Children.Add(resize);
                Canvas.SetLeft(card, X(area.Left + slot.X * area.Width)); Canvas.SetTop(card, Y(area.Top + slot.Y * area.Height)); layoutCanvas.Children.Add(card);
                Point origin = new(); double startX = 0, startY = 0;
                // The thumb's press bubbles up to the card, so it is ignored here and a resize
                // never starts a move. Capturing the mouse keeps MouseMove arriving when the
                // pointer leaves the card.
                card.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource is Thumb) return; selectedSlot = index; origin = e.GetPosition(layoutCanvas); startX = slot.X; startY = slot.Y; card.CaptureMouse(); SyncSlotInspector(); e.Handled = true; };
                // Dragging keeps the slot inside its own monitor; the canvas is redrawn once, on
                // release, so the selection colour and numbers follow.
                card.MouseMove += (_, e) => { if (!card.IsMouseCaptured) return; var p = e.GetPosition(layoutCanvas); slot.X = Math.Clamp(startX + (p.X - origin.X) / scale / area.Width, 0, Math.Max(0, 1 - slot.Width)); slot.Y = Math.Clamp(startY + (p.Y - origin.Y) / scale / area.Height, 0, Math.Max(0, 1 - slot.Height)); Canvas.SetLeft(card, X(area.Left + slot.X * area.Width)); Canvas.SetTop(card, Y(area.Top + slot.Y * area.Height)); };
                // Redrawing replaces every card, this one included, so its handlers are dropped
                // together with it.
                card.MouseLeftButtonUp += (_, e) => { card.ReleaseMouseCapture(); RenderLayout(); e.Handled = true; };
                // The corner works in desktop pixels: never below the room's minimum (100 px when
                // unknown), never past the monitor edge, and a locked slot takes its height from
                // the width as the inspector does.
                resize.DragDelta += (_, e) =>
                {
                    selectedSlot = index;
                    // Works in desktop pixels, then back to fractions. For example, area 1920
                    // wide, slot.Width .25 (480 px), a 20 canvas-pixel drag at scale .2 adds 100
                    // px, giving 580. With slot.X .6 the cap is 768. When the minimum exceeds the
                    // room left to the edge, the outer Min wins and the slot reaches the edge.
                    double w = Math.Min(Math.Max(slot.Width * area.Width + e.HorizontalChange / scale, Math.Max(100, slot.MinWidth)), (1 - slot.X) * area.Width);
                    double h = slot.LockAspect ? SlotHeight(slot, w) : Math.Min(Math.Max(slot.Height * area.Height + e.VerticalChange / scale, Math.Max(100, slot.MinHeight)), (1 - slot.Y) * area.Height);
                    // A locked slot whose derived height would pass the monitor's bottom edge
                    // (half a pixel of slack) drops the whole step, so the width does not change
                    // either.
                    if (h > (1 - slot.Y) * area.Height + .5) return;
                    slot.Width = w / area.Width; slot.Height = h / area.Height; card.Width = slot.Width * area.Width * scale; card.Height = slot.Height * area.Height * scale;
                };
                resize.DragCompleted += (_, _) => RenderLayout();
            }
        }
        // Runs even when nothing was drawn, so the inspector and guide match the draft.
        SyncSlotInspector();
        UpdateSubprofileGuide();
    }

    /// <summary>
    /// A small, non-interactive picture of a design: one box per monitor used, with the numbered
    /// slots inside. A monitor that is not connected is drawn as 16:9.
    /// </summary>
    private UIElement MiniLayout(LayoutSlot[] slots)
    {
        var panel = new WrapPanel { IsHitTestVisible = false };
        // Monitors appear in order of first use, while the slot numbers stay the index in the
        // whole design.
        foreach (var monitor in slots.Select(s => s.Monitor).Distinct())
        {
            var screen = Forms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == monitor);
            // For example, 1920×1080 gives 180·1080/1920 = 101.25. A disconnected monitor uses
            // 9/16, which is the same 101.25.
            double w = 180, h = screen == null ? w * 9 / 16 : w * screen.Bounds.Height / screen.Bounds.Width;
            // Clipping keeps a slot that reaches past its monitor from drawing over the next box.
            var canvas = new Canvas { Width = w, Height = h, Background = B("#121722"), ClipToBounds = true, Margin = new Thickness(0, 0, 10, 6) };
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i].Monitor != monitor) continue;
                var box = new Border { Width = Math.Max(4, slots[i].Width * w), Height = Math.Max(4, slots[i].Height * h), Background = B("#34324F"), BorderBrush = B("#BE9CEE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2), Child = new TextBlock { Text = (i + 1).ToString(), FontSize = 9, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
                Canvas.SetLeft(box, slots[i].X * w); Canvas.SetTop(box, slots[i].Y * h); canvas.Children.Add(box);
            }
            panel.Children.Add(new Border { Child = canvas, BorderBrush = B("#4A5570"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 10, 6) });
        }
        return panel;
    }

    /// <summary>
    /// Shows one sample window per draft slot on a connected monitor, at the slot's desktop
    /// position, plus a small topmost window to close the trial.
    /// </summary>
    private void StartLayoutTrial()
    {
        if (draftSlots.Count == 0) { CaptureFeedback("Agregá al menos un lugar antes de probar la distribución."); return; }
        // Closes any running trial first, so a second start does not leave the earlier windows
        // open.
        StopLayoutTrial();
        var connected = Forms.Screen.AllScreens.Select(s => s.DeviceName).ToHashSet();
        for (int i = 0; i < draftSlots.Count; i++)
        {
            var slot = draftSlots[i]; if (!connected.Contains(slot.Monitor)) continue;
            var area = LayoutBounds(slot.Monitor);
            var sample = new Window { Owner = this, Title = "Prueba de distribución " + (i + 1), WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false, Background = B("#21172F"), BorderBrush = B("#BE9CEE"), BorderThickness = new Thickness(2), Content = new TextBlock { Text = OrbitaLanguage.T("Mesa") + " " + (i + 1), Foreground = Brushes.White, FontSize = 38, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            // The handle exists only once the window is shown; slot fractions are physical pixels,
            // so the position is set natively rather than through WPF units.
            trialWindows.Add(sample); sample.Show();
            // Fractions are turned into whole desktop pixels on the slot's own monitor. For
            // example, X .25 of a 1920-wide monitor whose left edge is 1920 lands at 2400.
            MesaNative.SetWindowPos(new WindowInteropHelper(sample).Handle, IntPtr.Zero, area.Left + (int)Math.Round(slot.X * area.Width), area.Top + (int)Math.Round(slot.Y * area.Height), (int)Math.Round(slot.Width * area.Width), (int)Math.Round(slot.Height * area.Height), 0x0014);
        }
        // When every slot is on a disconnected monitor, no control window opens.
        if (trialWindows.Count == 0) { CaptureFeedback("Los lugares usan pantallas desconectadas."); return; }
        trialControl = new Window { Owner = this, Title = "Prueba de distribución", Width = 300, SizeToContent = SizeToContent.Height, Topmost = true, ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = Btn("Cerrar prueba", StopLayoutTrial, true) };
        // Closing the control window from its title bar ends the trial as the button does.
        trialControl.Closed += (_, _) => { trialControl = null; StopLayoutTrial(); };
        trialControl.Show();
    }

    /// <summary>
    /// The lists are emptied before closing, so a call made while windows close finds nothing.
    /// </summary>
    private void StopLayoutTrial()
    {
        var windows = trialWindows.ToArray(); var control = trialControl;
        trialWindows.Clear(); trialControl = null;
        foreach (var window in windows) window.Close();
        // Closing the control raises its Closed handler, which calls this method again. The lists
        // are already empty, so that call does nothing.
        control?.Close();
    }

    /// <summary>
    /// Self-check of the trial: eight sample windows must land on the 4 × 2 grid of the primary
    /// screen and all close again. The draft is restored from the preferences afterwards.
    /// </summary>
    private void VerifyLayoutTrial()
    {
        var capture = new LayoutCapture { window = this, screen = Forms.Screen.PrimaryScreen! };
        var area = LayoutBounds(capture.screen.DeviceName);
        draftSlots.Clear(); draftSlots.AddRange(Enumerable.Range(0, 8).Select(capture.SlotAt));
        StartLayoutTrial(); UpdateLayout();
        if (trialWindows.Count != 8 || trialControl == null) throw new Exception("Layout trial did not open one window per slot");
        for (int i = 0; i < 8; i++)
        {
            MesaNative.GetWindowRect(new WindowInteropHelper(trialWindows[i]).Handle, out var r); var slot = draftSlots[i];
            // Two pixels of slack absorb rounding. Only left, top and width are checked.
            if (Math.Abs(r.Left - (area.Left + slot.X * area.Width)) > 2 || Math.Abs(r.Top - (area.Top + slot.Y * area.Height)) > 2 || Math.Abs(r.Right - r.Left - slot.Width * area.Width) > 2) throw new Exception("Trial window " + (i + 1) + " is not on its slot");
        }
        // The preview is saved while the sample windows are still open.
        capture.Save("orbita-layout-trial-preview");
        StopLayoutTrial();
        // Any owned window still titled as a trial counts as left open, even one no longer in the
        // lists.
        if (trialWindows.Count != 0 || trialControl != null || OwnedWindows.Cast<Window>().Any(w => w.Title.StartsWith("Prueba de distribución"))) throw new Exception("Layout trial windows stayed open");
        SyncLayoutEditor();
        File.WriteAllText(Path.Combine(root, "orbita-layout-trial-validation.txt"), "PASS: one sample window per slot at its desktop position, close control, every window closed.");
    }

    /// <summary>
    /// Self-check of the editor scale (--snapshot-settings --verify-scale): a measured 6-slot grid
    /// must not overlap, must stay on its monitor and be drawn inside the canvas with the
    /// monitor's proportions.
    /// </summary>
    private void VerifyMeasuredLayout()
    {
        // Opening the editor step gives the canvas a real width; RenderLayout draws no cards while
        // it is 20 px or less.
        OpenSettingsStep(1); UpdateLayout();
        // Prefers the primary monitor and falls back to the first one reported.
        layoutScreen.SelectedItem = state.Monitors.FirstOrDefault(m => m.Primary) ?? state.Monitors.FirstOrDefault();
        if (layoutScreen.SelectedItem is not MonitorInfo monitor) throw new Exception("No monitor reported by the engine");
        // Six slots in three columns, taken from the count and column boxes.
        draftSlots.Clear(); layoutCount.Text = "6"; layoutColumns.Text = "3"; CreateMeasuredGrid(); UpdateLayout();
        var area = LayoutBounds(monitor.Id);
        // The .001 allowance absorbs floating-point rounding at the right and bottom edges.
        if (draftSlots.Count != 6 || DraftOverlaps() || draftSlots.Any(s => s.Monitor != monitor.Id || s.X < 0 || s.Y < 0 || s.X + s.Width > 1.001 || s.Y + s.Height > 1.001)) throw new Exception("Measured grid does not fit its monitor");
        // Slot cards are the bordered grids on the canvas, drawn in draft order after the monitor
        // frames.
        var cards = layoutCanvas.Children.OfType<Border>().Where(b => b.Child is Grid).ToArray();
        if (cards.Length != 6) throw new Exception("Editor does not draw every slot");
        for (int i = 0; i < 6; i++)
        {
            var card = cards[i]; var slot = draftSlots[i];
            // Bounds are checked against the same ActualWidth and Height that RenderLayout scales
            // to, with half a pixel of slack.
            if (Canvas.GetLeft(card) < 0 || Canvas.GetTop(card) < 0 || Canvas.GetLeft(card) + card.Width > layoutCanvas.ActualWidth + .5 || Canvas.GetTop(card) + card.Height > layoutCanvas.Height + .5) throw new Exception("Slot drawn outside the editor");
            // Card and slot must have the same width-to-height ratio in desktop pixels. For
            // example, a third by a half of 1920×1080 is 640/540 ≈ 1.185. This holds only while no
            // card is held at the 6 px minimum.
            if (Math.Abs(card.Width / card.Height - slot.Width * area.Width / (slot.Height * area.Height)) > .05) throw new Exception("Editor distorts slot proportions");
        }
        SyncLayoutEditor();
        File.WriteAllText(Path.Combine(root, "orbita-measured-layout-validation.txt"), "PASS: measured grid fits without overlap and the editor draws it to scale.");
    }

    /// <summary>
    /// Self-check with a fixture window and simulated OBS: when the live table's title changes (a
    /// tournament moving to the next level), it stays the table shown in OBS.
    /// </summary>
    internal void VerifyLiveTitleContinuity()
    {
        var fixture = new LiveTitleFixture { Text = "Torneo QA · Nivel 3", ShowInTaskbar = false, StartPosition = Forms.FormStartPosition.Manual, Bounds = new System.Drawing.Rectangle(40, 40, 640, 460) };
        fixture.Show();
        try
        {
            var table = new Table { Handle = fixture.Handle.ToInt64(), Title = fixture.Text, Room = "GG", Selected = true };
            state.Tables = new[] { table }; BuildCards();
            var socket = new ObsMockSocket { Window = WindowObsIdentity(fixture.Handle) };
            obs = new ObsConnection(socket); obs.Connect(4455, "secret").GetAwaiter().GetResult(); obsOptions.Source = "Mesa";
            ShowTableInObs(table);
            // The table must be identified by its handle before the title changes.
            if (obsShown != table.Handle) throw new Exception("Fixture table was not shown in OBS");
            fixture.Text = "Torneo QA · Nivel 4";
            // The Table object keeps the old title. Only the live window's title changes before
            // the refresh.
            RefreshObsSelection().GetAwaiter().GetResult();
            if (obsShown != table.Handle) throw new Exception("Live table lost after its title changed");
            DisconnectObs();
            File.WriteAllText(Path.Combine(root, "orbita-live-title-validation.txt"), "PASS (simulated OBS): the live table keeps its OBS assignment after its title changes.");
        }
        finally { fixture.Close(); state.Tables = Array.Empty<Table>(); BuildCards(); }
    }

    // ─── Lobbies ───

    /// <summary>
    /// Section index 0 tournaments, 1 room lobbies, 2 windows not yet identified.
    /// </summary>
    private string CurrentLobbyKind => lobbySections.SelectedIndex switch { 1 => "Sala", 2 => "Pendiente", _ => "Torneo" };

    /// <summary>
    /// Unclassified windows have no chosen design.
    /// </summary>
    private string LobbyProfileName => CurrentLobbyKind switch { "Torneo" => state.Preferences.LobbyTournamentProfile, "Sala" => state.Preferences.LobbyRoomProfile, _ => "" };

    private LobbyDesign? CurrentLobbyDesign => state.Preferences.LobbyDesigns.FirstOrDefault(d => d.Kind == CurrentLobbyKind && d.Name == LobbyProfileName);

    /// <summary>
    /// Lobbies of the current section in the user's order; the room filter keeps its Spanish
    /// value "Todas" for all rooms.
    /// </summary>
    private LobbyWindow[] VisibleLobbies()
    {
        string room = lobbyRoom.SelectedItem as string ?? "Todas";
        return OrderedLobbies().Where(l => l.Kind == CurrentLobbyKind && (room == "Todas" || l.Room == room)).ToArray();
    }

    private async void ShowLobbyWindow(long handle)
    {
        if (!await LobbyActivation.Show(new nint(handle))) CaptureFeedback("No se pudo mostrar el lobby. Puede que se haya cerrado.");
    }

    private void ShowLobbyPanel()
    {
        HideStudy();
        session.Visibility = settings.Visibility = sessionPanel.Visibility = Visibility.Collapsed;
        sessionNav.Background = settingsNav.Background = panelNav.Background = studyNav.Background = Brushes.Transparent;
        // The panel's content is built on the first visit; later visits only refresh it.
        if (lobbyPanel.Children.Count == 0) BuildLobbyPanel();
        lobbyPanel.Visibility = Visibility.Visible;
        if (lobbyNav != null) lobbyNav.Background = B("#2C2541");
        UpdatePageHeader("lobbies");
        lobbyKey = ""; UpdateLobbyPanel();
        UpdateWorkspaceNavigation();
        UpdatePreviews();
    }

    /// <summary>
    /// Lays out the lobby controls. Every handler ignores changes made while UpdateLobbyPanel sets
    /// the controls from state (syncing).
    /// </summary>
    private void BuildLobbyPanel()
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
        // Tab order must match the indices read by CurrentLobbyKind: 0 tournaments, 1 rooms, 2
        // unclassified.
        foreach (var header in new[] { "Lobbys de torneos", "Lobbys de salas", "Sin clasificar" }) lobbySections.Items.Add(new TabItem { Header = header });
        lobbySections.SelectedIndex = 0; lobbySections.Margin = new Thickness(0, 0, 0, 14);
        // SelectionChanged is a routed event and bubbles up from selectors inside the tabs. Only
        // changes whose source is the tab control itself count as a section switch.
        lobbySections.SelectionChanged += (_, e) => { if (e.Source == lobbySections && !syncing) { lobbyKey = ""; UpdateLobbyPanel(); } };
        stack.Children.Add(lobbySections);
        // "Todas" must stay the first item and keep this spelling; VisibleLobbies treats exactly
        // this value as no room filter.
        lobbyRoom.ItemsSource = new[] { "Todas", "GG", "PokerStars", "CoinPoker", "ACR", "888Poker", "Chico", "iPoker", "PartyPoker", "WPT Global", "ChampionPoker", "Ignition", "KKPoker", "BCPoker" };
        lobbyRoom.SelectedIndex = 0;
        lobbyRoom.SelectionChanged += (_, _) => { if (!syncing) { lobbyKey = ""; UpdateLobbyPanel(); } };
        lobbyLayout.ItemsSource = new[] { "Mosaico", "Cascada", "Tamaño fijo", "Diseño de lobbys" };
        lobbyScreen.SelectionChanged += (_, _) => { if (!syncing && lobbyScreen.SelectedItem is MonitorInfo m) { state.Preferences.LobbyMonitor = m.Id; SavePrefs(); } };
        lobbyLayout.SelectionChanged += (_, _) => { if (syncing || lobbyLayout.SelectedIndex < 0) return; state.Preferences.LobbyLayout = new[] { "tile", "cascade", "custom", "profile" }[lobbyLayout.SelectedIndex]; SavePrefs(); UpdateLobbyPanel(); };
        lobbyProfileChoice.SelectionChanged += (_, _) =>
        {
            if (syncing || lobbyProfileChoice.SelectedItem is not string name) return;
            // The unclassified section has no design preference, so choosing there saves nothing.
            if (CurrentLobbyKind == "Torneo") state.Preferences.LobbyTournamentProfile = name; else if (CurrentLobbyKind == "Sala") state.Preferences.LobbyRoomProfile = name; else return;
            SavePrefs(); lobbyKey = ""; UpdateLobbyPanel();
        };
        lobbyAutomaticChoice.Click += (_, _) => { if (syncing) return; state.Preferences.LobbyAutomatic = lobbyAutomaticChoice.IsChecked == true; SavePrefs(); };
        lobbySelectNewChoice.Click += (_, _) => { if (syncing) return; state.Preferences.LobbySelectNew = lobbySelectNewChoice.IsChecked == true; SavePrefs(); };
        var filters = new WrapPanel();
        foreach (var (label, control) in new (string, Control)[] { ("Pantalla", lobbyScreen), ("Organización", lobbyLayout), ("Diseño de lobbys", lobbyProfileChoice) })
        {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 16, 12) }; control.Width = 200; control.Margin = new Thickness(0, 6, 0, 0);
            cell.Children.Add(Text(label, 12, "#EDEAF5", false)); cell.Children.Add(control); filters.Children.Add(cell);
        }
        var configuration = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        configuration.Children.Add(filters);
        configuration.Children.Add(lobbyAutomaticChoice); lobbySelectNewChoice.Margin = new Thickness(0, 8, 0, 12); configuration.Children.Add(lobbySelectNewChoice);
        var designs = new WrapPanel();
        designs.Children.Add(Btn("Nuevo diseño", () => OpenLobbyDesignEditor(null)));
        designs.Children.Add(Btn("Editar diseño", () => { if (CurrentLobbyDesign is LobbyDesign design) OpenLobbyDesignEditor(design); else CaptureFeedback("Creá o elegí un diseño de lobbys."); }));
        designs.Children.Add(Btn("Eliminar diseño", () =>
        {
            if (CurrentLobbyDesign is not LobbyDesign design) { CaptureFeedback("Creá o elegí un diseño de lobbys."); return; }
            // The chosen design name stays in the preferences. CurrentLobbyDesign is null until a
            // design with that name and kind is saved again.
            state.Preferences.LobbyDesigns = state.Preferences.LobbyDesigns.Where(d => d != design).ToArray();
            SavePrefs(); lobbyKey = ""; UpdateLobbyPanel();
        }));
        lobbyDesignTools.Children.Add(designs);
        configuration.Children.Add(lobbyDesignTools);
        configuration.Children.Add(BuildLobbySizing());
        lobbyConfiguration.Content = configuration; lobbyConfiguration.Margin = new Thickness(0, 0, 0, 14);
        stack.Children.Add(lobbyConfiguration);
        // The room filter only narrows the list, so it stays outside the configuration.
        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        lobbyRoom.Width = 180; lobbyRoom.Margin = new Thickness(0, 0, 12, 8); lobbyRoom.ToolTip = "Sala"; actions.Children.Add(lobbyRoom);
        actions.Children.Add(Btn("Organizar lobbys →", ArrangeLobbySelection, true));
        // Selection lives in the engine, so each visible lobby is sent its new state.
        actions.Children.Add(Btn("Seleccionar visibles", () => { foreach (var l in VisibleLobbies()) Send("selectLobby", new { handle = l.Handle, selected = true }); }));
        actions.Children.Add(Btn("Quitar selección", () => { foreach (var l in VisibleLobbies()) Send("selectLobby", new { handle = l.Handle, selected = false }); }));
        stack.Children.Add(actions);
        lobbyCount.Foreground = B("#B9ABC9"); lobbyCount.Margin = new Thickness(0, 0, 0, 12);
        stack.Children.Add(lobbyCount); stack.Children.Add(lobbyRows);
        lobbyPanel.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    /// <summary>
    /// A saved design replaces the one with the same name and kind and becomes the chosen design
    /// of its kind.
    /// </summary>
    private void OpenLobbyDesignEditor(LobbyDesign? design)
    {
        string kind = CurrentLobbyKind; if (kind == "Pendiente") { CaptureFeedback("Identificá primero la ventana como lobby de torneo o de sala."); return; }
        LobbyDesignEditor? editor = null;
        editor = new LobbyDesignEditor(this, kind, design, saved =>
        {
            // Removes both any design with the saved name and kind and the design that was opened.
            // A renamed design therefore replaces the original instead of leaving a copy.
            state.Preferences.LobbyDesigns = state.Preferences.LobbyDesigns.Where(d => !(d.Name == saved.Name && d.Kind == saved.Kind) && d != design).Append(saved).ToArray();
            if (saved.Kind == "Torneo") state.Preferences.LobbyTournamentProfile = saved.Name; else state.Preferences.LobbyRoomProfile = saved.Name;
            SavePrefs(); lobbyKey = ""; UpdateLobbyPanel();
        });
        // Uses the selected lobbies of the current section and room filter at the moment of
        // capture.
        editor.CaptureCurrent = () => editor.Capture(VisibleLobbies().Where(l => l.Selected));
        editor.ShowDialog();
    }

    // ─── Floating profile bar ───

    private void BuildFloatingProfileSettingsInto(StackPanel panel)
    {
        panel.Children.Add(Text("Botonera flotante", 16, "#EAE2FA", true));
        panel.Children.Add(new TextBlock { Text = "Una barra pequeña, siempre visible sobre las mesas, para cambiar de distribución o subperfil con un clic. Arrastrala desde su título.", TextWrapping = TextWrapping.Wrap, Foreground = B("#A99DB7"), Margin = new Thickness(0, 6, 0, 10) });
        // The local choice wins for a few seconds, so a state.json written before the engine saw
        // the change cannot flip the checkbox back.
        floatingProfilesEnabled.Click += (_, _) =>
        {
            if (floatingSync) return;
            // For ten seconds the local choice overrides the preference read from state.
            floatingWanted = floatingProfilesEnabled.IsChecked == true; floatingEnabledUntil = DateTime.UtcNow.AddSeconds(10);
            state.Preferences.FloatingProfiles = floatingWanted; SavePrefs(); SyncFloatingProfiles();
        };
        panel.Children.Add(floatingProfilesEnabled);
        floatingOpacityLabel.Margin = new Thickness(0, 12, 0, 4); floatingOpacityLabel.Foreground = B("#EDEAF5");
        floatingOpacity.ValueChanged += (_, _) => { floatingOpacityLabel.Text = $"Opacidad: {floatingOpacity.Value:0} %"; if (floatingProfiles != null) floatingProfiles.Opacity = floatingOpacity.Value / 100; };
        // Saved when the drag or key press ends, not on every intermediate value.
        floatingOpacity.PreviewMouseLeftButtonUp += (_, _) => SaveFloatingOpacity();
        floatingOpacity.KeyUp += (_, _) => SaveFloatingOpacity();
        floatingOpacityLabel.Text = $"Opacidad: {floatingOpacity.Value:0} %";
        panel.Children.Add(floatingOpacityLabel); panel.Children.Add(floatingOpacity);
        panel.Children.Add(new Border { Height = 20 });
    }

    /// <summary>
    /// Runs every tick: opens or closes the bar as the preference says and rebuilds its buttons
    /// only when the profiles, subprofiles or the active ones change.
    /// </summary>
    private void SyncFloatingProfiles()
    {
        // A closing window always removes the bar.
        bool wanted = !closing && (DateTime.UtcNow < floatingEnabledUntil ? floatingWanted : state.Preferences.FloatingProfiles);
        floatingSync = true;
        floatingProfilesEnabled.IsChecked = wanted;
        // The slider is not overwritten while the user is dragging it or has it focused. Stored
        // values outside 30–100 are shown clamped.
        if (!floatingOpacity.IsMouseCaptureWithin && !floatingOpacity.IsKeyboardFocusWithin) floatingOpacity.Value = Math.Clamp(state.Preferences.FloatingProfilesOpacity, 30, 100);
        floatingSync = false;
        if (!wanted)
        {
            // The row panels are fields reused by the next bar, so they leave the closed one.
            if (floatingProfileRows.Parent is Panel host) host.Children.Clear();
            // Clearing the key makes the next bar rebuild its buttons.
            floatingProfiles?.Close(); floatingProfiles = null; floatingProfileKey = ""; return;
        }
        if (floatingProfiles == null)
        {
            var title = new TextBlock { Text = "Distribuciones", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = B("#CDB8E9"), Cursor = Cursors.SizeAll, Margin = new Thickness(0, 0, 0, 6) };
            var content = new StackPanel(); content.Children.Add(title); content.Children.Add(floatingProfileRows); content.Children.Add(floatingSubRows);
            var work = SystemParameters.WorkArea;
            // AllowsTransparency requires WindowStyle.None. Without a saved position, the bar
            // starts 240 px left of the work area's right edge and 80 px below its top.
            floatingProfiles = new Window { Title = "Órbita · Distribuciones", WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, AllowsTransparency = true, ShowInTaskbar = false, ShowActivated = false, Topmost = true, SizeToContent = SizeToContent.WidthAndHeight, Background = B("#181C27"), BorderBrush = B("#4F3D66"), BorderThickness = new Thickness(1), WindowStartupLocation = WindowStartupLocation.Manual, Left = state.Preferences.FloatingProfilesX ?? work.Right - 240, Top = state.Preferences.FloatingProfilesY ?? work.Top + 80, Content = new Border { Child = content, Padding = new Thickness(10) } };
            // WS_EX_NOACTIVATE keeps a click on the bar from taking focus away from the table.
            floatingProfiles.SourceInitialized += (_, _) => { var h = new WindowInteropHelper(floatingProfiles).Handle; SetWindowLongPtr(h, GWL_EXSTYLE, new nint(GetWindowLongPtr(h, GWL_EXSTYLE).ToInt64() | WS_EX_NOACTIVATE)); };
            // DragMove returns only when the mouse button is released, so the position saved next
            // is the final one.
            title.MouseLeftButtonDown += (_, _) => { floatingProfiles?.DragMove(); SaveFloatingPosition(); };
            floatingProfiles.Show();
        }
        floatingProfiles.Opacity = floatingOpacity.Value / 100;
        var subprofiles = state.Preferences.Subprofiles;
        // Includes the language, so the buttons are relabelled when it changes.
        string key = string.Join("|", state.Profiles) + ":" + activeProfile + ":" + string.Join("|", subprofiles.Select(s => s.Name)) + ":" + state.Preferences.FixedSubprofile + ":" + state.ActiveSubprofile + ":" + OrbitaLanguage.Code;
        if (key == floatingProfileKey) return;
        floatingProfileKey = key;
        floatingProfileRows.Children.Clear(); floatingSubRows.Children.Clear();
        foreach (var name in state.Profiles.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) floatingProfileRows.Children.Add(FloatingButton(name, name == activeProfile, () => LoadNamedProfile(name)));
        if (state.Profiles.Length == 0) floatingProfileRows.Children.Add(Text("Guardá una distribución en Preferencias.", 11, "#A99DB7", false));
        // Subprofile buttons appear only with an active profile and at least one subprofile.
        if (subprofiles.Length == 0 || string.IsNullOrEmpty(activeProfile)) return;
        floatingSubRows.Children.Add(Text("Subperfiles", 11, "#A99DB7", true));
        // "Principal" stands for no fixed subprofile; picking one turns automatic switching off,
        // as the fixed combo in the subprofile settings does.
        foreach (var name in new[] { "Principal" }.Concat(subprofiles.Select(s => s.Name)))
        {
            string value = name == "Principal" ? "" : name;
            // && binds tighter than ||. With a fixed subprofile, the button matches the stored
            // value ("" for Principal). In automatic mode it matches the engine's active
            // subprofile, whether that is reported as the value or as the label.
            bool active = !state.Preferences.SubprofileAutomatic && state.Preferences.FixedSubprofile == value || state.Preferences.SubprofileAutomatic && (state.ActiveSubprofile == value || state.ActiveSubprofile == name);
            // Clearing the key rebuilds the buttons on the next tick, so the new state is shown.
            floatingSubRows.Children.Add(FloatingButton(name, active, () => { state.Preferences.SubprofileAutomatic = false; state.Preferences.FixedSubprofile = value; PersistSubprofiles(); floatingProfileKey = ""; }));
        }
    }

    private Button FloatingButton(string label, bool active, Action action)
    {
        var button = Btn(label, action, active); button.MinHeight = 30; button.Height = 30; button.FontSize = 12; button.HorizontalAlignment = HorizontalAlignment.Stretch; button.Margin = new Thickness(0, 0, 0, 4);
        return button;
    }

    /// <summary>
    /// Self-check of the floating bar with fixture profiles: it opens topmost without a taskbar
    /// entry, lists profiles and subprofiles, and closes when switched off.
    /// </summary>
    private void VerifyFloatingProfiles()
    {
        var profilesBefore = state.Profiles; var activeBefore = activeProfile; var subprofilesBefore = state.Preferences.Subprofiles;
        state.Profiles = new[] { "Sesión habitual", "Torneos" }; activeProfile = "Sesión habitual";
        state.Preferences.Subprofiles = new[] { new VolumeProfile { Name = "Pocas mesas", Min = 1, Max = 4 } };
        floatingWanted = true; floatingEnabledUntil = DateTime.UtcNow.AddSeconds(10); floatingProfileKey = "";
        SyncFloatingProfiles(); floatingProfiles?.UpdateLayout();
        if (floatingProfiles == null || !floatingProfiles.Topmost || floatingProfiles.ShowInTaskbar || (GetWindowLongPtr(new WindowInteropHelper(floatingProfiles).Handle, GWL_EXSTYLE).ToInt64() & WS_EX_NOACTIVATE) == 0) throw new Exception("Floating bar is not a topmost no-activate window");
        // Two fixture profiles give two buttons. The subprofile rows are the heading, Principal
        // and the one fixture subprofile, so three.
        if (floatingProfileRows.Children.Count != 2 || floatingSubRows.Children.Count != 3) throw new Exception("Floating bar does not list profiles and subprofiles");
        floatingWanted = false; SyncFloatingProfiles();
        if (floatingProfiles != null) throw new Exception("Floating bar stayed open when disabled");
        // A default floatingEnabledUntil lets the saved preference decide again on the next tick.
        state.Profiles = profilesBefore; activeProfile = activeBefore; state.Preferences.Subprofiles = subprofilesBefore; floatingEnabledUntil = default;
        File.WriteAllText(Path.Combine(root, "orbita-floating-profiles-validation.txt"), "PASS: topmost no-activate bar, profile and subprofile buttons, closes when disabled.");
    }

    // ─── Tables page: card actions, layout health, distribution dashboard ───

    /// <summary>
    /// The buttons under each table card; the less used actions live in the Más menu.
    /// </summary>
    private UIElement BuildCardActions(Table table)
    {
        var buttons = new TableButtons { window = this, table = table };
        var grid = new UniformGrid { Columns = 3, Margin = new Thickness(-3, 8, -3, 0) };
        grid.Children.Add(buttons.Create("Captura", buttons.Capture));
        // Prefers the preview's instance of the table with the same handle and falls back to the
        // card's own.
        grid.Children.Add(buttons.Create("Mostrar Mesa", () => ShowTableInObs(previews.FirstOrDefault(p => p.Table.Handle == table.Handle)?.Table ?? table)));
        // The empty action is a placeholder; the menu opens through the Click handler added next.
        buttons.more = buttons.Create("Más", () => { });
        buttons.more.Click += buttons.OnMore;
        grid.Children.Add(buttons.more);
        return grid;
    }

    /// <summary>
    /// Tables the engine could not place, one row each; hidden while there are none.
    /// </summary>
    private UIElement BuildLayoutHealth()
    {
        layoutHealthBox = Box(layoutHealthRows, "#2A1B24", 14);
        layoutHealthBox.Padding = new Thickness(16); layoutHealthBox.Margin = new Thickness(0, 0, 0, 14); layoutHealthBox.BorderBrush = B("#8A4B5E"); layoutHealthBox.BorderThickness = new Thickness(1);
        layoutHealthBox.Visibility = Visibility.Collapsed;
        return layoutHealthBox;
    }

    /// <summary>
    /// Rebuilds the layout health rows and the profile overview, each only when its key changes.
    /// </summary>
    private void UpdateExperience()
    {
        var issues = state.LayoutIssues;
        // Includes titles, so a table renamed while unplaced refreshes its row.
        string healthKey = string.Join("|", issues.Select(i => i.Handle + ":" + i.Reason + ":" + state.Tables.FirstOrDefault(t => t.Handle == i.Handle)?.Title));
        if (layoutHealthBox != null && healthKey != layoutHealthKey)
        {
            layoutHealthKey = healthKey; layoutHealthRows.Children.Clear();
            layoutHealthRows.Children.Add(Text(issues.Length == 1 ? "Una mesa no pudo acomodarse" : $"{issues.Length} mesas no pudieron acomodarse", 14, "#F2C6D2", true));
            foreach (var issue in issues)
            {
                string title = state.Tables.FirstOrDefault(t => t.Handle == issue.Handle)?.Title ?? "Ventana " + issue.Handle;
                layoutHealthRows.Children.Add(new TextBlock { Text = title + " · " + issue.Reason, TextWrapping = TextWrapping.Wrap, Foreground = B("#E3C9D2"), Margin = new Thickness(0, 6, 0, 0) });
            }
            layoutHealthBox.Visibility = issues.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        var slots = state.Preferences.Slots;
        // Coordinates are rounded to three decimals, so smaller changes do not rebuild the
        // overview.
        string overviewKey = string.Join("|", state.Profiles) + ":" + activeProfile + ":" + state.Preferences.Subprofiles.Length + ":" + string.Join(";", slots.Select(s => $"{s.Monitor},{s.X:0.###},{s.Y:0.###},{s.Width:0.###},{s.Height:0.###}")) + ":" + OrbitaLanguage.Code;
        if (overviewKey == profileOverviewKey) return;
        profileOverviewKey = overviewKey; profileOverview.Children.Clear();
        profileOverview.Children.Add(Text("Tus distribuciones", 16, "#EAE2FA", true));
        if (state.Profiles.Length == 0) { profileOverview.Children.Add(new TextBlock { Text = "Todavía no guardaste ninguna distribución. Diseñala en el editor y guardala con un nombre.", TextWrapping = TextWrapping.Wrap, Foreground = B("#A99DB7"), Margin = new Thickness(0, 8, 0, 0) }); return; }
        foreach (var name in state.Profiles.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            bool active = name == activeProfile;
            var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            // The profile in use gets no "Usar" button.
            if (!active) { var use = Btn("Usar", () => LoadNamedProfile(name)); DockPanel.SetDock(use, Dock.Right); row.Children.Add(use); }
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = name, Tag = "UserText", FontWeight = FontWeights.SemiBold, Foreground = B(active ? "#E6D5FF" : "#EDEAF5") });
            if (active) text.Children.Add(Text($"En uso · {slots.Length} lugares · {state.Preferences.Subprofiles.Length} subperfiles", 12, "#B7A8CA", false));
            row.Children.Add(text);
            profileOverview.Children.Add(row);
            if (active && slots.Length > 0) { var mini = MiniLayout(slots); ((FrameworkElement)mini).Margin = new Thickness(0, 8, 0, 0); profileOverview.Children.Add(mini); }
        }
    }

    /// <summary>
    /// Opens the screen that each --snapshot-ux-* preview shows.
    /// </summary>
    private void PrepareExperiencePreview(string key)
    {
        if (key == "profiles") OpenSettingsStep(2);
        else if (key == "editor") OpenSettingsStep(1);
        else if (key == "guide") StartGuidedSetup();
        else if (key == "tables") ShowPage(false);
        else if (key == "session") ShowSessionPanel();
        // Clearing both keys forces UpdateExperience to rebuild for the preview.
        profileOverviewKey = layoutHealthKey = "";
        UpdateExperience(); UpdateLayout();
    }

    /// <summary>
    /// Self-check of layout health and the profile overview with fixture issues; the engine's
    /// issues are put back afterwards.
    /// </summary>
    private void VerifyExperience()
    {
        var issues = state.LayoutIssues;
        if (layoutHealthBox == null) throw new Exception("Layout health was not built");
        // No table has this handle, so the row falls back to "Ventana -21". The expected rows are
        // the header plus this one issue.
        state.LayoutIssues = new[] { new LayoutIssue { Handle = -21, Reason = "No hay un lugar libre en el perfil." } };
        UpdateExperience();
        if (layoutHealthBox.Visibility != Visibility.Visible || layoutHealthRows.Children.Count != 2) throw new Exception("Layout health does not list an unplaced table");
        state.LayoutIssues = Array.Empty<LayoutIssue>();
        UpdateExperience();
        if (layoutHealthBox.Visibility != Visibility.Collapsed) throw new Exception("Layout health stays visible without issues");
        state.LayoutIssues = issues;
        PrepareExperiencePreview("profiles");
        // At least the heading, plus one row when any profile exists.
        if (profileOverview.Children.Count < 1 + Math.Min(1, state.Profiles.Length) || settingsTabs?.SelectedIndex != 2) throw new Exception("Profile overview is not shown");
        PrepareExperiencePreview("tables");
        if (session.Visibility != Visibility.Visible) throw new Exception("Tables page is not shown");
        File.WriteAllText(Path.Combine(root, "orbita-experience-validation.txt"), "PASS: layout health lists and hides unplaced tables, profile overview, profiles and tables previews.");
    }

    /// <summary>
    /// The dashboard on the tables page: active design, clock, tables per monitor and the modes for
    /// opening and closing tables. Its content is built on first use; the shell places
    /// distributionPanel.
    /// </summary>
    private void UpdateDistributionPanel()
    {
        if (dashboardGrid == null) BuildDistributionDashboard();
        dashboardClock.Text = DateTime.Now.ToString("HH:mm");
        bool keep = state.Preferences.KeepPositions;
        preserveButton!.BorderBrush = B(keep ? "#A879FF" : "#3D3454"); reflowButton!.BorderBrush = B(keep ? "#3D3454" : "#A879FF");
        // The previous flag is restored rather than cleared, so a caller that is itself syncing
        // stays protected.
        bool previous = syncing; syncing = true; dashboardSizeLock.IsChecked = state.Preferences.LockTableSizes; syncing = previous;
        // Screen.FromHandle gives the monitor holding the largest part of each table window.
        var screens = state.Tables.Select(t => (t.Selected, Forms.Screen.FromHandle(new nint(t.Handle)).DeviceName)).ToArray();
        string key = string.Join("|", state.Monitors.Select(m => $"{m.Id}:{m.Width}x{m.Height}:{screens.Count(s => s.DeviceName == m.Id)}:{screens.Count(s => s.DeviceName == m.Id && s.Selected)}")) + ":" + state.Preferences.Monitors.Length + ":" + OrbitaLanguage.Code;
        if (key == diagramKey) return;
        diagramKey = key; displayDiagram.Children.Clear();
        foreach (var m in state.Monitors)
        {
            int count = screens.Count(s => s.DeviceName == m.Id), selected = screens.Count(s => s.DeviceName == m.Id && s.Selected);
            // An empty monitor list in the preferences means every monitor is used.
            bool used = state.Preferences.Monitors.Length == 0 || state.Preferences.Monitors.Contains(m.Id);
            var box = new StackPanel();
            box.Children.Add(Text(m.ToString() + (m.Primary ? " · principal" : ""), 11, used ? "#EDEAF5" : "#7F7690", true));
            box.Children.Add(Text(count == 1 ? "1 mesa" : $"{count} mesas", 20, used ? "#E6D5FF" : "#7F7690", true));
            box.Children.Add(Text($"{selected} seleccionadas", 11, "#A99DB7", false));
            // Boxes keep the monitor's proportions: 1920×1080 gives 170·1080/1920 ≈ 95.6 px, never
            // below 80. Max(1, width) avoids a division by zero.
            displayDiagram.Children.Add(new Border { Child = box, Width = 170, Height = Math.Max(80, 170.0 * m.Height / Math.Max(1, m.Width)), Padding = new Thickness(10), Margin = new Thickness(0, 0, 10, 0), CornerRadius = new CornerRadius(8), Background = B("#121722"), BorderBrush = B(used ? "#6B5A8C" : "#303847"), BorderThickness = new Thickness(1) });
        }
    }

    private void BuildDistributionDashboard()
    {
        dashboardGrid = new Grid();
        dashboardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        dashboardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel();
        // A docked child must come before the filling one, so the clock is added before the title.
        var heading = new DockPanel(); dashboardClock.FontSize = 12; dashboardClock.Foreground = B("#A99DB7"); DockPanel.SetDock(dashboardClock, Dock.Right); heading.Children.Add(dashboardClock);
        heading.Children.Add(Text("Distribución", 16, "#EAE2FA", true)); left.Children.Add(heading);
        distributionVariant.FontSize = 12; distributionVariant.Foreground = B("#CDB8E9"); distributionVariant.Margin = new Thickness(0, 4, 0, 10); left.Children.Add(distributionVariant);
        left.Children.Add(new ScrollViewer { Content = displayDiagram, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
        dashboardGrid.Children.Add(left);
        var right = new StackPanel { Margin = new Thickness(16, 0, 0, 0), MinWidth = 230 }; Grid.SetColumn(right, 1);
        right.Children.Add(Text("Al abrir o cerrar mesas", 12, "#A99DB7", false));
        // Both modes only change the preference; the engine applies it on the next arrangement.
        preserveButton = Btn("Conservar lugares", () => { state.Preferences.KeepPositions = true; SavePrefs(); UpdateDistributionPanel(); });
        reflowButton = Btn("Reacomodar según el perfil", () => { state.Preferences.KeepPositions = false; SavePrefs(); UpdateDistributionPanel(); });
        foreach (var button in new[] { preserveButton, reflowButton }) { button.HorizontalAlignment = HorizontalAlignment.Stretch; button.BorderThickness = new Thickness(1); button.Margin = new Thickness(0, 6, 0, 0); right.Children.Add(button); }
        preserveButton.ToolTip = "Mantiene las mesas abiertas en su lugar y asigna las nuevas a espacios libres.";
        reflowButton.ToolTip = "Reacomoda las mesas activas en los primeros lugares del perfil guardado.";
        dashboardSizeLock.Margin = new Thickness(0, 10, 0, 10);
        dashboardSizeLock.Click += (_, _) => { if (syncing) return; state.Preferences.LockTableSizes = dashboardSizeLock.IsChecked == true; SavePrefs(); };
        right.Children.Add(dashboardSizeLock);
        var arrange = new DockPanel(); dashboardShortcutLabel.FontSize = 11; dashboardShortcutLabel.Foreground = B("#A99DB7"); dashboardShortcutLabel.VerticalAlignment = VerticalAlignment.Center; dashboardShortcutLabel.Margin = new Thickness(10, 0, 0, 0);
        // The label is added first so it docks right and the button fills the rest.
        DockPanel.SetDock(dashboardShortcutLabel, Dock.Right); arrange.Children.Add(dashboardShortcutLabel); arrange.Children.Add(Btn("Acomodar mesas", () => Send("arrange"), true));
        right.Children.Add(arrange);
        dashboardGrid.Children.Add(right);
        distributionPanel.Child = dashboardGrid; distributionPanel.Padding = new Thickness(18); distributionPanel.Margin = new Thickness(0, 0, 0, 14); distributionPanel.CornerRadius = new CornerRadius(14);
        distributionPanel.Background = B("#171621"); distributionPanel.BorderBrush = B("#3D3454"); distributionPanel.BorderThickness = new Thickness(1);
    }
}
