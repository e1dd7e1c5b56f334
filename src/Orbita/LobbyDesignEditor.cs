/*
 * Edits a lobby design: an ordered list of LayoutSlot places, each stored as fractions of one
 * monitor's working area plus that monitor's device name. The constructor copies any incoming
 * slots and builds the form. Grid creation, adding, reordering, removal, typed fields, window
 * capture and canvas drags all change the shared slots list and selected index, then call Render.
 * Render redraws a scaled preview of the chosen monitor and ends in SyncFields, which refreshes
 * the place list and pixel fields under the syncing flag so the selection handlers ignore those
 * programmatic changes. Validate gates both saving and the trial windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Orbita;

public sealed class LobbyDesignEditor : Window
{
    /// <summary>
    /// Slot order is priority order, and the card labels and place list show index plus one.
    /// Positions and sizes are fractions of the slot's monitor working area, so a width of 0.5 on a
    /// 1920-pixel-wide area means 960 pixels.
    /// </summary>
    readonly List<LayoutSlot> slots;
    readonly Canvas canvas;
    readonly ComboBox monitor, places;
    readonly TextBox name, count, cols, gap, x, y, width, height;
    readonly TextBlock feedback;
    readonly string kind;
    readonly Action<LobbyDesign> commit;
    readonly List<Window> samples = [];
    /// <summary>
    /// Index into slots of the highlighted place, or -1 when none is selected.
    /// </summary>
    int selected = -1;
    /// <summary>
    /// True while code sets the combo boxes itself, so their SelectionChanged handlers skip the
    /// user-driven logic.
    /// </summary>
    bool syncing;

    /// <summary>
    /// Parses a color string such as "#111722" into a brush through BrushConverter.
    /// </summary>
    static Brush Brush(string value) => (Brush)new BrushConverter().ConvertFromString(value)!;

    public LobbyDesignEditor(Window owner, string type, LobbyDesign? design, Action<LobbyDesign> save)
    {
        slots = [];
        canvas = new Canvas { Height = 270, Background = Brush("#111722"), ClipToBounds = true };
        monitor = new ComboBox { Width = 210 };
        places = new ComboBox { Width = 100 };
        name = new TextBox { Width = 290 };
        count = new TextBox { Text = "4", Width = 90 };
        cols = new TextBox { Text = "2", Width = 90 };
        gap = new TextBox { Text = "12", Width = 90 };
        x = new TextBox { Width = 105 }; y = new TextBox { Width = 105 }; width = new TextBox { Width = 105 }; height = new TextBox { Width = 105 };
        feedback = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush("#C9B4FF"), Margin = new(0, 12, 0, 0) };
        Owner = owner;
        Resources = owner.Resources;
        kind = type; commit = save;
        Title = OrbitaLanguage.T("Diseñar lobbys"); Width = 1020; Height = 850; MinWidth = 740; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brush("#15111F"); Foreground = Brushes.White;
        // Slots are copied so edits stay local until Save hands fresh copies to the save callback;
        // cancelling never calls that callback, so the caller's design is untouched.
        if (design is not null) { name.Text = design.Name; slots.AddRange(design.Slots.Select(s => s.Copy())); selected = slots.Count > 0 ? 0 : -1; }
        var root = new Grid { Margin = new(24) };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Content = root;
        var panel = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(new TextBlock { Text = OrbitaLanguage.T(type == "Torneo" ? "Diseño de lobbys de torneos" : "Diseño de lobbys de salas"), FontSize = 23, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 10) });
        panel.Children.Add(new TextBlock { Text = OrbitaLanguage.T("Cada recuadro es un lugar. Arrastralo para moverlo, usá la esquina para cambiar el tamaño o ingresá sus medidas. Los números indican el orden. Este diseño es independiente de tus mesas."), TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 18) });
        var info = new WrapPanel(); Field(info, "Nombre del diseño", name); Field(info, "Pantalla del editor", monitor); panel.Children.Add(info);
        var screens = System.Windows.Forms.Screen.AllScreens.Select((value, i) => new ScreenEntry { Value = value, Number = i + 1 }).ToArray();
        monitor.ItemsSource = screens;
        // Opens on the monitor of the first slot when its device name matches a connected screen,
        // otherwise on the first screen.
        monitor.SelectedItem = screens.FirstOrDefault(s => s.Value.DeviceName == slots.FirstOrDefault()?.Monitor) ?? screens.FirstOrDefault();
        panel.Children.Add(canvas);
        // The preview scale depends on the canvas's actual width, so every resize redraws.
        canvas.SizeChanged += (_, _) => Render();
        // Switching monitors by hand clears the selection, since the selected slot may live on
        // another monitor; the syncing check keeps this from firing when picking a place moves the
        // monitor combo.
        monitor.SelectionChanged += (_, _) => { if (!syncing) { selected = -1; Render(); } };
        var quick = new WrapPanel { Margin = new(0, 16, 0, 0) };
        Field(quick, "Cantidad de lugares", count); Field(quick, "Lobbys por fila", cols); Field(quick, "Separación en px", gap);
        quick.Children.Add(Btn("Crear cuadrícula", CreateGrid));
        quick.Children.Add(Btn("Agregar lugar", AddPlace));
        panel.Children.Add(quick);
        var manual = new WrapPanel { Margin = new(0, 8, 0, 0) };
        Field(manual, "Lugar", places); Field(manual, "Posición X", x); Field(manual, "Posición Y", y); Field(manual, "Ancho en px", width); Field(manual, "Alto en px", height);
        panel.Children.Add(manual);
        // Picking a place also switches the monitor combo to that slot's screen, guarded by
        // syncing so the monitor handler does not reset the selection just made.
        places.SelectionChanged += (_, _) => { if (!syncing) { selected = places.SelectedIndex; if (selected >= 0) { syncing = true; monitor.SelectedItem = monitor.Items.Cast<ScreenEntry>().FirstOrDefault(m => m.Value.DeviceName == slots[selected].Monitor); syncing = false; } Render(); } };
        var actions = new WrapPanel();
        actions.Children.Add(Btn("Actualizar lugar", ApplyFields));
        actions.Children.Add(Btn("Prioridad anterior", () => Reorder(-1)));
        actions.Children.Add(Btn("Prioridad siguiente", () => Reorder(1)));
        actions.Children.Add(Btn("Quitar lugar", () => { if (selected >= 0) { slots.RemoveAt(selected); selected = -1; Render(); } }));
        // Only invokes the CaptureCurrent callback; when it is null nothing happens.
        actions.Children.Add(Btn("Desde lobbys seleccionados", () => CaptureCurrent?.Invoke()));
        panel.Children.Add(actions);
        panel.Children.Add(feedback);
        var bottom = new WrapPanel { Margin = new(0, 18, 0, 0) };
        bottom.Children.Add(Btn("Probar diseño", Trial));
        bottom.Children.Add(Btn("Cerrar prueba", CloseSamples));
        bottom.Children.Add(Btn("Guardar diseño", Save));
        bottom.Children.Add(Btn("Cancelar", Close));
        Grid.SetRow(bottom, 1); root.Children.Add(bottom);
        // Closing the editor also closes any open trial windows. Render runs on Loaded because the
        // canvas has no width before layout.
        Closed += (_, _) => CloseSamples(); Loaded += (_, _) => Render();
    }

    /// <summary>
    /// Set by the owner to react to the capture button; the editor does not gather windows itself.
    /// </summary>
    public Action? CaptureCurrent { get; set; }
    /// <summary>
    /// Replaces all slots with the rectangles returned by MesaNative.VisibleRect for the given
    /// windows that still exist, each relative to the working area of the screen holding it.
    /// Example: a 960 by 540 window at 960,0 on a 1920 by 1040 area gives X 0.5, Y 0, Width 0.5 and
    /// Height about 0.519.
    /// </summary>
    public void Capture(IEnumerable<LobbyWindow> windows)
    {
        slots.Clear();
        foreach (var w in windows.Where(w => MesaNative.IsWindow(new IntPtr(w.Handle))))
        {
            IntPtr h = new(w.Handle); var screen = System.Windows.Forms.Screen.FromHandle(h); var area = screen.WorkingArea; var r = MesaNative.VisibleRect(h);
            slots.Add(new LayoutSlot { Monitor = screen.DeviceName, LockAspect = false, X = Math.Clamp((double)(r.Left - area.Left) / area.Width, 0, .99), Y = Math.Clamp((double)(r.Top - area.Top) / area.Height, 0, .99), Width = Math.Min(1, (double)(r.Right - r.Left) / area.Width), Height = Math.Min(1, (double)(r.Bottom - r.Top) / area.Height) });
            // X and Y were clamped to 0..0.99 before the width was known, so this pulls the slot
            // back until its right and bottom edges stay inside the area.
            var added = slots[^1]; added.X = Math.Min(added.X, 1 - added.Width); added.Y = Math.Min(added.Y, 1 - added.Height);
        }
        selected = slots.Count > 0 ? 0 : -1; Render();
    }

    Button Btn(string label, Action action)
    {
        // The save button gets the accent color. Every label passes through OrbitaLanguage.T
        // before display.
        var b = new Button { Content = OrbitaLanguage.T(label), Background = Brush(label == "Guardar diseño" ? "#7045CF" : "#292337"), Foreground = Brushes.White, BorderBrush = Brush("#554168"), Margin = new(0, 6, 10, 10), Padding = new(14, 9, 14, 9), Height = 40, VerticalAlignment = VerticalAlignment.Bottom };
        b.Click += (_, _) => action(); return b;
    }
    /// <summary>
    /// Stacks a small translated caption above the control and appends the pair to the row.
    /// </summary>
    void Field(WrapPanel row, string label, Control control)
    {
        var panel = new StackPanel { Margin = new(0, 0, 14, 12) };
        panel.Children.Add(new TextBlock { Text = OrbitaLanguage.T(label), FontSize = 11, Foreground = Brush("#B9ABC9"), Margin = new(0, 0, 0, 7) });
        panel.Children.Add(control); row.Children.Add(panel);
    }
    /// <summary>
    /// The monitor chosen in the editor combo, or null when nothing is selected.
    /// </summary>
    System.Windows.Forms.Screen? Screen => (monitor.SelectedItem as ScreenEntry)?.Value;
    /// <summary>
    /// Preview rectangle on the canvas, offset to 16,20 and scaled to fit both the canvas width
    /// minus 32 and a height of 230 while keeping the screen's aspect ratio. Example: a 1920 by
    /// 1040 area on a 700-wide canvas uses min(668/1920, 230/1040) ≈ 0.221, about 425 by 230.
    /// </summary>
    System.Windows.Rect Area
    {
        get
        {
            // Math.Max(1, ...) keeps the scale positive while the canvas has no width yet. The 1
            // by 1 fallback avoids dividing by zero when no screen is selected.
            var screen = Screen?.WorkingArea ?? new System.Drawing.Rectangle(0, 0, 1, 1); double scale = Math.Min(Math.Max(1, canvas.ActualWidth - 32) / screen.Width, 230d / screen.Height);
            return new(16, 20, screen.Width * scale, screen.Height * scale);
        }
    }

    /// <summary>
    /// Lays out a fresh row-major grid on the current monitor and replaces only that monitor's
    /// slots.
    /// </summary>
    void CreateGrid()
    {
        var screen = Screen; if (screen is null) return;
        if (!int.TryParse(count.Text, out int total) || total is < 1 or > 64 || !int.TryParse(cols.Text, out int columns) || columns is < 1 or > 32 || !int.TryParse(gap.Text, out int space) || space is < 0 or > 200) { Error("Ingresá de 1 a 64 lugares, de 1 a 32 por fila y una separación entre 0 y 200 px."); return; }
        int rows = (int)Math.Ceiling(total / (double)columns); var area = screen.WorkingArea;
        // Example: 5 places, 2 per row and a 12 px gap on a 1920 by 1040 area give 3 rows, with
        // cards floor((1920-12)/2)=954 wide and floor((1040-24)/3)=338 high.
        double cardWidth = Math.Floor((double)(area.Width - space * (columns - 1)) / columns), cardHeight = Math.Floor((double)(area.Height - space * (rows - 1)) / rows);
        if (cardWidth < 100 || cardHeight < 100) { Error("No entran esos lugares en la pantalla."); return; }
        slots.RemoveAll(s => s.Monitor == screen.DeviceName);
        for (int i = 0; i < total; i++) slots.Add(new LayoutSlot { Monitor = screen.DeviceName, LockAspect = false, X = i % columns * (cardWidth + space) / area.Width, Y = i / columns * (cardHeight + space) / area.Height, Width = cardWidth / area.Width, Height = cardHeight / area.Height });
        // New slots are appended after those kept from other monitors, so this selects the first
        // new one.
        selected = slots.Count - total; Render();
    }
    void AddPlace()
    {
        // Adds a place sized 35% by 45% at the top-left of the current monitor, up to 64 places.
        var screen = Screen; if (screen is null || slots.Count >= 64) return;
        slots.Add(new LayoutSlot { Monitor = screen.DeviceName, LockAspect = false, Width = .35, Height = .45 }); selected = slots.Count - 1; Render();
    }
    /// <summary>
    /// Swaps the selected slot with its neighbor, which changes priority, and keeps the same slot
    /// selected.
    /// </summary>
    void Reorder(int direction)
    {
        int target = selected + direction;
        if (selected < 0 || target < 0 || target >= slots.Count) return;
        (slots[selected], slots[target]) = (slots[target], slots[selected]);
        selected = target; Render();
    }
    /// <summary>
    /// Reads the four fields as absolute desktop pixels, checks them against the current monitor's
    /// working area and converts them back to fractions. The slot moves to the current monitor even
    /// if it was on another.
    /// </summary>
    void ApplyFields()
    {
        if (selected < 0 || Screen is not { } screen) return;
        // Summing the four values lets one IsFinite test reject NaN or infinity in any of them.
        if (!double.TryParse(x.Text, out double left) || !double.TryParse(y.Text, out double top) || !double.TryParse(width.Text, out double wide) || !double.TryParse(height.Text, out double high) || !double.IsFinite(left + top + wide + high)) { Error("Ingresá posiciones y tamaños numéricos."); return; }
        var area = screen.WorkingArea;
        if (wide < 100 || high < 100 || left < area.Left || top < area.Top || left + wide > area.Right || top + high > area.Bottom) { Error("El lugar debe entrar en la pantalla y medir al menos 100 por 100 px."); return; }
        var slot = slots[selected]; slot.Monitor = screen.DeviceName; slot.X = (left - area.Left) / area.Width; slot.Y = (top - area.Top) / area.Height; slot.Width = wide / area.Width; slot.Height = high / area.Height; Render();
    }

    /// <summary>
    /// Returns a message for the first problem found, or an empty string when the design passes: 1
    /// to 64 slots, each on a connected screen, inside its area, at least 100 by 100 pixels, and
    /// not overlapping any earlier slot on the same screen.
    /// </summary>
    public static string Validate(LayoutSlot[] values)
    {
        if (values.Length is < 1 or > 64) return "Creá entre 1 y 64 lugares antes de guardar.";
        for (int i = 0; i < values.Length; i++)
        {
            var slot = values[i]; var screen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(m => m.DeviceName == slot.Monitor); if (screen is null) return "El diseño usa una pantalla desconectada.";
            // The 1.0001 limit tolerates rounding in fractions derived from pixel values.
            if (!double.IsFinite(slot.X + slot.Y + slot.Width + slot.Height) || slot.X < 0 || slot.Y < 0 || slot.Width * screen.WorkingArea.Width < 100 || slot.Height * screen.WorkingArea.Height < 100 || slot.X + slot.Width > 1.0001 || slot.Y + slot.Height > 1.0001) return "Hay lugares fuera de la pantalla o demasiado pequeños.";
            for (int j = 0; j < i; j++)
            {
                if (values[j].Monitor != slot.Monitor) continue;
                var overlap = System.Windows.Rect.Intersect(new(slot.X, slot.Y, slot.Width, slot.Height), new(values[j].X, values[j].Y, values[j].Width, values[j].Height));
                // Slots that only touch at an edge intersect with zero width or height, which the
                // 0.0001 thresholds allow.
                if (!overlap.IsEmpty && overlap.Width > 0.0001 && overlap.Height > 0.0001) return "Hay lugares superpuestos. Separalos antes de guardar.";
            }
        }
        return "";
    }
    void Save()
    {
        // Slot validation runs before the name check, so a bad layout is reported first.
        string problem = Validate([.. slots]); if (problem.Length > 0) { Error(problem); return; }
        if (string.IsNullOrWhiteSpace(name.Text) || name.Text.Trim().Length > 80) { Error("Escribí un nombre de hasta 80 caracteres."); return; }
        commit(new LobbyDesign { Name = name.Text.Trim(), Kind = kind, Slots = [.. slots.Select(s => s.Copy())] }); Close();
    }
    void Error(string text) => feedback.Text = OrbitaLanguage.T(text);
    /// <summary>
    /// Rebuilds all canvas content for the selected monitor: a frame for the scaled working area,
    /// then one card per slot on that monitor, each wired for moving and resizing. Slots on other
    /// monitors are skipped but keep their numbers.
    /// </summary>
    void Render()
    {
        canvas.Children.Clear(); var screen = Screen; if (screen is null) return; var area = Area;
        var frame = new Border { Width = area.Width, Height = area.Height, Background = Brush("#1C2434"), BorderBrush = Brush("#516483"), BorderThickness = new(1) };
        Canvas.SetLeft(frame, area.X); Canvas.SetTop(frame, area.Y); canvas.Children.Add(frame);
        for (int i = 0; i < slots.Count; i++)
        {
            // index is copied so each card's handlers refer to their own slot position and not to
            // the shared loop variable.
            int index = i; var slot = slots[i]; if (slot.Monitor != screen.DeviceName) continue;
            var card = new Border { Width = slot.Width * area.Width, Height = slot.Height * area.Height, Background = Brush(selected == i ? "#69529A" : "#34324F"), BorderBrush = Brush("#BE9CEE"), BorderThickness = new(1), CornerRadius = new(4), Cursor = Cursors.SizeAll };
            var g = new Grid(); card.Child = g;
            // Shows the priority number and the pixel size on the slot's real screen.
            g.Children.Add(new TextBlock { Text = $"{i + 1}\n{Math.Round(slot.Width * screen.WorkingArea.Width)} × {Math.Round(slot.Height * screen.WorkingArea.Height)}", Foreground = Brushes.White, FontSize = 11, Margin = new(8) });
            var resize = new Thumb { Width = 14, Height = 14, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Background = Brush("#C9A4FF"), Cursor = Cursors.SizeNWSE };
            g.Children.Add(resize); Canvas.SetLeft(card, area.X + slot.X * area.Width); Canvas.SetTop(card, area.Y + slot.Y * area.Height); canvas.Children.Add(card);
            System.Windows.Point origin = new(); double startX = 0, startY = 0;
            // Presses on the resize thumb are left to the thumb. Otherwise the card records the
            // press point and starting fractions, then captures the mouse so moves outside the
            // card keep dragging.
            card.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource is Thumb) return; selected = index; origin = e.GetPosition(canvas); startX = slot.X; startY = slot.Y; card.CaptureMouse(); SyncFields(); e.Handled = true; };
            // Moves the card live without a full redraw, clamping so the slot stays entirely
            // within the area.
            card.MouseMove += (_, e) => { if (!card.IsMouseCaptured) return; var p = e.GetPosition(canvas); slot.X = Math.Clamp(startX + (p.X - origin.X) / area.Width, 0, 1 - slot.Width); slot.Y = Math.Clamp(startY + (p.Y - origin.Y) / area.Height, 0, 1 - slot.Height); Canvas.SetLeft(card, area.X + slot.X * area.Width); Canvas.SetTop(card, area.Y + slot.Y * area.Height); };
            // The redraw on release recolors the newly selected card.
            card.MouseLeftButtonUp += (_, e) => { card.ReleaseMouseCapture(); Render(); e.Handled = true; };
            // Width and height keep at least 100 real pixels and never cross the area's right or
            // bottom edge.
            resize.DragDelta += (_, e) => { selected = index; slot.Width = Math.Clamp(slot.Width + e.HorizontalChange / area.Width, 100d / screen.WorkingArea.Width, 1 - slot.X); slot.Height = Math.Clamp(slot.Height + e.VerticalChange / area.Height, 100d / screen.WorkingArea.Height, 1 - slot.Y); card.Width = slot.Width * area.Width; card.Height = slot.Height * area.Height; };
            resize.DragCompleted += (_, _) => Render();
        }
        SyncFields();
    }
    /// <summary>
    /// Refreshes the place list and pixel fields from selected. The fields are disabled and cleared
    /// when nothing is selected.
    /// </summary>
    void SyncFields()
    {
        syncing = true;
        // Replacing ItemsSource and SelectedIndex can raise SelectionChanged, which syncing
        // suppresses.
        places.ItemsSource = Enumerable.Range(1, slots.Count).ToArray(); places.SelectedIndex = selected;
        syncing = false;
        foreach (var box in new[] { x, y, width, height }) box.IsEnabled = selected >= 0;
        if (selected < 0) { foreach (var box in new[] { x, y, width, height }) box.Text = ""; return; }
        // A slot whose monitor is gone leaves the fields holding their previous text.
        var slot = slots[selected]; var screen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(m => m.DeviceName == slot.Monitor); if (screen is null) return;
        var area = screen.WorkingArea; x.Text = Math.Round(area.Left + slot.X * area.Width).ToString(); y.Text = Math.Round(area.Top + slot.Y * area.Height).ToString(); width.Text = Math.Round(slot.Width * area.Width).ToString(); height.Text = Math.Round(slot.Height * area.Height).ToString();
    }
    /// <summary>
    /// Validates first, then shows one borderless numbered window at each slot's real pixel
    /// position, plus a topmost window whose button ends the trial.
    /// </summary>
    void Trial()
    {
        string problem = Validate([.. slots]); if (problem.Length > 0) { Error(problem); return; }
        CloseSamples();
        for (int i = 0; i < slots.Count; i++)
        {
            // First finds a match here because Validate has just confirmed that each slot's screen
            // is connected.
            var slot = slots[i]; var area = System.Windows.Forms.Screen.AllScreens.First(m => m.DeviceName == slot.Monitor).WorkingArea;
            var sample = new Window { Owner = this, Title = $"{OrbitaLanguage.T("Prueba de lobbys")} {i + 1}", WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false, Background = Brush("#21172F"), Content = new TextBlock { Text = $"{OrbitaLanguage.T("Lobby")} {i + 1}", Foreground = Brushes.White, FontSize = 38, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            samples.Add(sample); sample.Show();
            MesaNative.SetWindowPos(new System.Windows.Interop.WindowInteropHelper(sample).Handle, IntPtr.Zero, area.Left + (int)Math.Round(slot.X * area.Width), area.Top + (int)Math.Round(slot.Y * area.Height), (int)Math.Round(slot.Width * area.Width), (int)Math.Round(slot.Height * area.Height), 0x0014);
        }
        var close = new Window { Owner = this, Title = OrbitaLanguage.T("Prueba de lobbys"), Width = 300, SizeToContent = SizeToContent.Height, Topmost = true, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = Btn("Cerrar prueba", CloseSamples) };
        samples.Add(close); close.Show();
    }
    void CloseSamples()
    {
        // Works on a copy and empties the list first, since the trial's own close button calls
        // this method while its window is among those being closed.
        var existing = samples.ToArray(); samples.Clear(); foreach (var window in existing) window.Close();
    }
    /// <summary>
    /// Combo item for a screen. ToString gives the text shown in the monitor list, numbered from 1
    /// with the full bounds size.
    /// </summary>
    sealed class ScreenEntry
    {
        public System.Windows.Forms.Screen Value = null!;
        public int Number;
        public override string ToString() => $"{OrbitaLanguage.T("Pantalla")} {Number} · {Value.Bounds.Width} × {Value.Bounds.Height}";
    }
}
