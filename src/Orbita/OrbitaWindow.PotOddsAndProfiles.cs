/*
 * Builds the performance and pot-odds settings panels, drives a small pot-odds label that floats
 * over the foreground poker table, and runs profile and subprofile deletion, plus a self-check of
 * that flow. For pot odds, the settings checkbox starts a timer shared with other features. OCR
 * words reach ReadPotOdds, which computes the result with PotOddsOcr.Read, creates or reuses the
 * overlay window and records an anchor near the pot label. SyncPotOdds then places or hides the
 * overlay. Deletion is asynchronous: StartProfileDeletion sends a request tagged with a fresh save
 * id, and CheckProfileDeletion acts only once state.ProfileSaveId echoes that id.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;


public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// Reloads the options from PerformancePath each time the panel is built. If reading or parsing
    /// fails with an I/O, JSON or access error, the exception is swallowed and the current
    /// performanceOptions stay in place.
    /// </summary>
    private UIElement BuildPerformanceSettings()
    {
        try
        {
            if (File.Exists(PerformancePath))
            {
                // A file holding the JSON literal null deserializes to null, so the fallback gives
                // default options instead of a null field.
                performanceOptions = JsonSerializer.Deserialize<PerformanceOptions>(File.ReadAllText(PerformancePath)) ?? new PerformanceOptions();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        StackPanel sp = new() { Margin = new Thickness(0, 20, 0, 12) };
        sp.Children.Add(Text("Rendimiento", 16, "#EAE2FA", true));
        // Both checkboxes take their initial state from the loaded options. Their handlers are
        // attached only later, so setting IsChecked here does not trigger a save.
        CheckBox live = new() { Content = "Mostrar miniaturas en vivo en Mis mesas", IsChecked = performanceOptions.LivePreviews, Foreground = B("#EDEAF5"), Margin = new Thickness(0, 12, 0, 10) };
        CheckBox pause = new() { Content = "Pausar miniaturas cuando Órbita está en segundo plano", IsChecked = performanceOptions.PauseInBackground, Foreground = B("#EDEAF5"), Margin = new Thickness(0, 0, 0, 10) };
        // Each change is saved and applied to the previews at once, as the note below says.
        PerformanceToggles toggles = new() { window = this, live = live, pause = pause };
        // CheckBox raises separate Checked and Unchecked events, so both are wired to the same
        // Save to catch every toggle in either direction.
        live.Checked += (_, _) => toggles.Save();
        live.Unchecked += (_, _) => toggles.Save();
        pause.Checked += (_, _) => toggles.Save();
        pause.Unchecked += (_, _) => toggles.Save();
        sp.Children.Add(live);
        sp.Children.Add(pause);
        sp.Children.Add(new TextBlock { Text = "Los cambios se guardan automáticamente. Al pausar o desactivar las miniaturas se reduce el trabajo gráfico de Órbita; el acomodo de mesas, la botonera y la captura de OBS/Streamlabs continúan funcionando.", TextWrapping = TextWrapping.Wrap, Foreground = B("#A99DB7") });
        return sp;
    }

    /// <summary>
    /// The checkbox is created unchecked with no initial state, so pot odds start off each time
    /// this panel is built. Turning it on sets potEnabled and starts the shared reader timer;
    /// turning it off goes through StopPotOdds.
    /// </summary>
    private FrameworkElement BuildPotOddsSettings()
    {
        StackPanel panel = new() { Margin = new Thickness(0, 16, 0, 16) };
        panel.Children.Add(Text("Pot odds · PokerStars y CoinPoker (experimental)", 16, "#EAE2FA", true));
        panel.Children.Add(new TextBlock { Text = "Lee el bote y el importe del botón Call/Igualar en la mesa activa. Muestra cuánto debés pagar como porcentaje del bote final. Si no encuentra ambos importes, se oculta. No indica qué acción tomar.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 14) });
        CheckBox enabled = new() { Content = "Mostrar pot odds automáticamente en PokerStars y CoinPoker" };
        enabled.Checked += (_, _) =>
        {
            potEnabled = true;
            sharkNext = DateTime.MinValue;
            potStatus.Text = "Activado. Poné una mesa de PokerStars o CoinPoker al frente con el botón Call/Igualar visible.";
            StartPotReader();
        };
        enabled.Unchecked += (_, _) => StopPotOdds();
        panel.Children.Add(enabled);
        // potStatus is a field, not a local. ReadPotOdds and StopPotOdds keep rewriting its text,
        // and this panel shows it live.
        potStatus.Margin = new Thickness(0, 10, 0, 0);
        potStatus.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(potStatus);
        return panel;
    }

    /// <summary>
    /// The timer is created lazily and reused. The sharkTimerBound flag subscribes the Tick handler
    /// only once, so turning the checkbox on repeatedly does not make TickShark run several times
    /// per tick. At 250 ms it fires up to four times a second.
    /// </summary>
    private void StartPotReader()
    {
        sharkTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        if (!sharkTimerBound)
        {
            sharkTimer.Tick += async (_, _) => await TickShark();
            sharkTimerBound = true;
        }

        sharkTimer.Start();
    }

    /// <summary>
    /// Hides the overlay and clears potFocused. The timer and OCR worker are stopped only when
    /// neither sharkEnabled nor heroDetectionActive is set, because those features depend on the
    /// same timer and worker.
    /// </summary>
    private void StopPotOdds()
    {
        potEnabled = false;
        potFocused = 0;
        potWindow?.Hide();
        potStatus.Text = "Pot odds desactivadas.";
        if (!sharkEnabled && !heroDetectionActive)
        {
            sharkTimer?.Stop();
            CloseOcrWorker();
        }
    }

    /// <summary>
    /// Unlike StopPotOdds, this closes the overlay instead of hiding it and nulls the field, so a
    /// later ReadPotOdds builds a new one. It also closes the OCR worker whether or not the other
    /// features are active.
    /// </summary>
    private void ShutdownPotOdds()
    {
        StopPotOdds();
        potWindow?.Close();
        potWindow = null;
        CloseOcrWorker();
    }

    /// <summary>
    /// The overlay is hidden when pot odds are off, when the last good read is more than 2 seconds
    /// old, when the table is no longer foreground, or when the table is not visible. Otherwise it
    /// is placed over the table.
    /// </summary>
    private void SyncPotOdds()
    {
        if (potWindow == null)
        {
            return;
        }

        if (!potEnabled || DateTime.UtcNow - potUpdated > TimeSpan.FromSeconds(2) || SharkForeground() != new IntPtr(potHandle) || !SharkVisible(potHandle))
        {
            potWindow.Hide();
            return;
        }

        // The table rectangle is in physical pixels, so each coordinate is divided by the DPI
        // scale to get WPF units. The label is centred on potAnchorX, with its bottom edge 4 units
        // above potAnchorY. Example: rect 200..1000 by 100..700, scale 1.25, anchors 0.5/0.3, size
        // 120×18 gives Left = 160 + 640×0.5 − 60 = 420 and Top = 80 + 480×0.3 − 18 − 4 = 202.
        MesaNative.RECT rect = MesaNative.VisibleRect(new IntPtr(potHandle));
        DpiScale dpi = VisualTreeHelper.GetDpi(potWindow);
        potWindow.Left = rect.Left / dpi.DpiScaleX + (rect.Right - rect.Left) / dpi.DpiScaleX * potAnchorX - potWindow.Width / 2;
        potWindow.Top = rect.Top / dpi.DpiScaleY + (rect.Bottom - rect.Top) / dpi.DpiScaleY * potAnchorY - potWindow.Height - 4;
        if (!potWindow.IsVisible)
        {
            potWindow.Show();
        }
    }

    /// <summary>
    /// Frames from any window other than the foreground one are ignored. The SharkWord boxes are
    /// copied into PotOcrWord records, which is the only form PotOddsOcr.Read accepts.
    /// </summary>
    private void ReadPotOdds(long handle, SharkWord[] words, double width, double height)
    {
        if (!potEnabled || SharkForeground() != new IntPtr(handle))
        {
            return;
        }

        PotOddsResult result = PotOddsOcr.Read(words.Select(w => new PotOcrWord(w.Text, w.X, w.Y, w.Width, w.Height)).ToArray(), width, height);
        // No usable result hides the overlay. Setting potUpdated to MinValue makes SyncPotOdds
        // treat any later call as stale until a new read succeeds.
        if (result == null)
        {
            potWindow?.Hide();
            potUpdated = DateTime.MinValue;
            potStatus.Text = "Esperando bote e importe de Call/Igualar legibles y en la misma unidad.";
            return;
        }

        // A new overlay is built only when none exists or the table handle changed; the old one is
        // closed first. It is a borderless, transparent 120×18 window that stays out of the
        // taskbar and is not activated when shown.
        if (potWindow == null || potHandle != handle)
        {
            potWindow?.Close();
            potWindow = new Window
            {
                Width = 120,
                Height = 18,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false
            };
            potText = new TextBlock { Foreground = B("#F2ECFF"), FontSize = 11, FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            potText.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 2, ShadowDepth = 1, Opacity = 0.9 };
            potWindow.Content = potText;
            IntPtr owner = new(handle);
            // The native handle exists only once SourceInitialized fires. The handler passes the
            // table handle (owner) at index -8, ORs extra bits into the current extended style so
            // the existing bits are kept, and sets the window's display affinity.
            potWindow.SourceInitialized += (_, _) =>
            {
                IntPtr hwnd = new WindowInteropHelper(potWindow).Handle;
                SetWindowLongPtr(hwnd, -8, owner);
                SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64() | 0x08000020L));
                SetWindowDisplayAffinity(hwnd, 0x11u);
            };
        }

        // The pot label is the first word reading Pot or Bote, with an optional colon and any
        // letter case, inside a central band. Example: on a 1000×700 capture its X must lie
        // between 200 and 800 and its Y between 84 and 455.
        SharkWord potLabel = words.First(w => Regex.IsMatch(w.Text, "^(Pot|Bote):?$", RegexOptions.IgnoreCase) && w.Y > height * 0.12 && w.Y < height * 0.65 && w.X > width * 0.2 && w.X < width * 0.8);
        // The pot row holds the words from the label's X up to 22% of the width to its right,
        // whose Y is within max(5, 0.6 × label height) of the label. A 20-pixel-high label allows
        // 12 pixels. The label itself always qualifies, so the row is never empty.
        SharkWord[] potRow = words.Where(w => w.X >= potLabel.X && w.X < potLabel.X + width * 0.22 && Math.Abs(w.Y - potLabel.Y) < Math.Max(5, potLabel.Height * 0.6)).ToArray();
        // The horizontal anchor is the midpoint between the label's left edge and the row's
        // rightmost right edge, as a fraction of the width. Example: label X 400, row end 520,
        // width 1000 gives (400 + 520) / 2 / 1000 = 0.46. The vertical anchor is the label's top
        // edge.
        potAnchorX = (potLabel.X + potRow.Max(w => w.X + w.Width)) / 2 / width;
        potAnchorY = potLabel.Y / height;
        potHandle = handle;
        potUpdated = DateTime.UtcNow;
        potText.Text = $"Pot odds: {result.RequiredEquityPercent:0.0} %";
        potStatus.Text = $"Bote: {result.DisplayedPot} {result.Unit} · Call: {result.CallAmount} {result.Unit} · Bote final: {result.FinalPot} {result.Unit}";
        // The overlay is positioned right away instead of waiting for another caller to run
        // SyncPotOdds.
        SyncPotOdds();
    }

    /// <summary>
    /// Self-check of the subprofile designer and the deletion flow. It overwrites state with
    /// fixture data and walks the UI step by step. Each check throws an exception named after its
    /// description on failure; on success it appends a PASS line to a text file in the application
    /// folder. CaptureWindow screenshots are taken at widths 1500 and 1050. Each deletion reply is
    /// faked by setting ProfileSaveId and ProfileSaveError by hand before calling
    /// CheckProfileDeletion.
    /// </summary>
    internal void VerifyProfileDesign()
    {
        void c(bool ok, string n)
        {
            if (!ok)
            {
                throw new Exception(n);
            }

            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "orbita-profile-design-validation.txt"), "PASS " + n + Environment.NewLine);
        }
        state.Profiles = new[] { "Sesión habitual", "Otro perfil" };
        profiles.ItemsSource = state.Profiles;
        profiles.SelectedItem = "Sesión habitual";
        System.Windows.Forms.Screen s = System.Windows.Forms.Screen.PrimaryScreen; state.Monitors = new[] { new MonitorInfo { Id = s.DeviceName, Width = s.Bounds.Width, Height = s.Bounds.Height, Primary = true } };
        // Eight slots in a 4×2 grid. Example: i = 5 gives column 1 and row 1, so X = 0.05 + 0.22 =
        // 0.27 and Y = 0.08 + 0.44 = 0.52.
        LayoutSlot[] mainSlots = Enumerable.Range(0, 8).Select(i => new LayoutSlot { X = .05 + i % 4 * .22, Y = .08 + i / 4 * .44, Width = .19, Height = .35 }).ToArray();
        state.Preferences.Slots = mainSlots;
        state.Preferences.Monitors = new[] { s.DeviceName };
        state.Preferences.GraphicLayout = true;
        activeProfile = "Sesión habitual";
        // The large-tables variant gets copies of the first four slots, so editing them does not
        // change mainSlots. The compact variant shares the mainSlots array itself.
        state.Preferences.Subprofiles = new[]
        {
            new VolumeProfile { Name = "Mesas grandes", Min = 1, Max = 4, Slots = mainSlots.Take(4).Select(x => x.Copy()).ToArray() },
            new VolumeProfile { Name = "Mesas compactas", Min = 5, Max = 8, Slots = mainSlots }
        };
        UpdateSubprofileControls();
        UpdateExperience();
        OpenSettingsStep(3);
        UpdateLayout();
        c(subprofileRows.Children.Count == 2, "subprofile cards with saved design previews");
        c(subCreateButton.IsEnabled, "creation enabled only with parent");
        CaptureWindow("orbita-subprofiles-clear");
        BeginSubprofileDesign();
        c(editingSubprofile && !mainLayoutSave.IsEnabled, "subprofile editor cannot overwrite main profile");
        // Dropping one of the eight draft slots leaves seven, which the next check expects to see
        // in the guide text as 7 lugares.
        draftSlots.RemoveAt(7);
        FinishSubprofileDesign();
        c(subSaveCard.Visibility == Visibility.Visible && subGuideDesign.Text.Contains("7 lugares"), "design returns to count and name step with draft intact");
        CaptureWindow("orbita-subprofiles-step3");
        CancelSubprofileDesign();
        c(!editingSubprofile && draftSlots.Count == 8, "cancel restores parent design");
        OpenSettingsStep(2);
        UpdateExperience();
        CaptureWindow("orbita-profiles-management");
        Width = 1050;
        UpdateLayout();
        CaptureWindow("orbita-profiles-compact");
        OpenSettingsStep(3);
        UpdateLayout();
        CaptureWindow("orbita-subprofiles-compact");
        Width = 1500;
        StartProfileDeletion("Sesión habitual", "Mesas grandes");
        string p1 = pendingProfileDelete;
        // Failure case: the echoed id matches, but the non-empty error must leave both subprofiles
        // and the active profile untouched.
        state.ProfileSaveId = p1;
        state.ProfileSaveError = "Fallo de prueba";
        CheckProfileDeletion();
        c(state.Preferences.Subprofiles.Length == 2 && activeProfile == "Sesión habitual", "failed deletion keeps UI data");
        StartProfileDeletion("Sesión habitual", "Mesas grandes");
        state.ProfileSaveId = pendingProfileDelete;
        state.ProfileSaveError = "";
        // Success case: the test removes the first subprofile (Mesas grandes) itself, standing in
        // for the saved state.
        state.Preferences.Subprofiles = state.Preferences.Subprofiles.Skip(1).ToArray();
        CheckProfileDeletion();
        c(state.Preferences.Subprofiles.Length == 1 && activeProfile == "Sesión habitual", "subprofile deletion retains parent");
        StartProfileDeletion("Sesión habitual", "");
        state.ProfileSaveId = pendingProfileDelete;
        state.Profiles = new[] { "Otro perfil" };
        state.Preferences.Subprofiles = Array.Empty<VolumeProfile>();
        CheckProfileDeletion();
        // Slots still has eight entries because only Profiles and Subprofiles were replaced before
        // deleting the parent.
        c(activeProfile == "" && state.Profiles.Single() == "Otro perfil" && state.Preferences.Slots.Length == 8, "active profile deletion clears parent identity and retains current layout and other profile");
        activeProfile = "";
        UpdateSubprofileGuide();
        c(!subCreateButton.IsEnabled && !subAuto.IsEnabled, "missing parent disables subprofile creation and automatic mode");
        tray.Dispose();
    }
    /// <summary>
    /// Builds the static introduction for subprofiles. subIntroParent and subStartButton are fields
    /// that other code keeps updating. The second button scrolls the saved-subprofile list into
    /// view. The worked examples sit in an Expander, which is collapsed by default.
    /// </summary>
    private FrameworkElement BuildSubprofileIntroduction()
    {
        StackPanel root = new();

        root.Children.Add(Text("El diseño correcto para cada cantidad de mesas", 24, "#E8DBFF", true));
        root.Children.Add(
            new TextBlock
            {
                Text = "Un subperfil guarda otros tamaños y posiciones dentro de tu perfil principal. Se usa para la cantidad de mesas que vos elijas.",
                Foreground = B("#B7A8CA"),
                Margin = new Thickness(0, 8, 0, 18),
                TextWrapping = TextWrapping.Wrap
            });
        root.Children.Add(subIntroParent);

        WrapPanel actions = new();
        subStartButton = Btn("Crear un subperfil", BeginSubprofileDesign, true);
        actions.Children.Add(subStartButton);
        actions.Children.Add(Btn("Ver subperfiles guardados", () => subprofileRows.BringIntoView(), false));
        root.Children.Add(actions);

        StackPanel example = new();
        WrapPanel examples = new();
        foreach ((string label, string heading, string text) in new[]
        {
            ("PERFIL PRINCIPAL", "Tu configuración base", "Ejemplo: Sesión en dos monitores. Guarda el diseño que usás como punto de partida."),
            ("SUBPERFIL", "Una variante dentro de ese perfil", "Ejemplo: 1 a 4 mesas grandes. Guarda otros tamaños y posiciones para ese intervalo.")
        })
        {
            StackPanel content = new();
            content.Children.Add(Text(label, 10, "#B691F2", true));
            content.Children.Add(Text(heading, 17, "#E8DDF8", true));
            content.Children.Add(new TextBlock { Text = text, Foreground = B("#B7A8CA"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 9, 0, 0) });

            examples.Children.Add(
                new Border
                {
                    Width = 340,
                    Background = B("#201A2E"),
                    BorderBrush = B("#473452"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(13),
                    Padding = new Thickness(18),
                    Margin = new Thickness(0, 0, 12, 12),
                    Child = content
                });
        }
        example.Children.Add(examples);

        StackPanel changeExample = new();
        changeExample.Children.Add(Text("ASÍ FUNCIONA EL CAMBIO AUTOMÁTICO", 10, "#B691F2", true));
        changeExample.Children.Add(new TextBlock { Text = "Ejemplo ilustrativo · Las cantidades y los diseños los elegís vos.", FontSize = 12, Foreground = B("#A99DB7"), Margin = new Thickness(0, 8, 0, 12) });

        WrapPanel exampleCases = new();
        foreach ((string range, string target) in new[]
        {
            ("1–4 mesas", "Subperfil: Mesas grandes"),
            ("5–8 mesas", "Subperfil: Mesas compactas"),
            ("Sin subperfil para esa cantidad", "Diseño principal")
        })
        {
            StackPanel item = new();
            item.Children.Add(Text(range, 14, "#E8DDF8", true));
            item.Children.Add(new TextBlock { Text = target, FontSize = 12, Foreground = B("#B7A8CA"), Margin = new Thickness(0, 6, 0, 0) });

            exampleCases.Children.Add(
                new Border
                {
                    Background = B("#191D29"),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14),
                    Margin = new Thickness(0, 0, 10, 10),
                    Child = item
                });
        }
        changeExample.Children.Add(exampleCases);
        example.Children.Add(changeExample);

        root.Children.Add(
            new Expander
            {
                Header = "Entender perfiles y subperfiles · Ver ejemplo",
                Content = example,
                Margin = new Thickness(0, 8, 0, 12)
            });

        return root;
    }
    /// <summary>
    /// The actions are docked right and added before the text. Because a DockPanel fills its
    /// remaining space with the last child, the name and range text take whatever width the buttons
    /// leave.
    /// </summary>
    private FrameworkElement BuildSubprofileCard(VolumeProfile item)
    {
        StackPanel card = new();
        DockPanel top = new();

        WrapPanel actions = new();
        actions.Children.Add(Btn("Editar subperfil", () => EditVolumeProfile(item), false));
        actions.Children.Add(Btn("Eliminar", () => DeleteVolumeProfile(item), false));

        DockPanel.SetDock(actions, Dock.Right);
        top.Children.Add(actions);

        StackPanel text = new();
        text.Children.Add(new TextBlock { Text = item.Name, Tag = "UserText", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = B("#E8DDF8"), TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = $"De {item.Min} a {item.Max} mesas seleccionadas · {item.Slots.Length} lugares", FontSize = 12, Foreground = B("#B7A8CA"), Margin = new Thickness(0, 7, 0, 12), TextWrapping = TextWrapping.Wrap });
        top.Children.Add(text);
        card.Children.Add(top);
        card.Children.Add(MiniLayout(item.Slots));

        return new Border
        {
            Background = B("#191D29"),
            BorderBrush = B("#3C304E"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 12, 0, 0),
            Child = card
        };
    }
    /// <summary>
    /// Blocks a new deletion while an earlier save or deletion is still waiting for its echoed save
    /// id, and tells the user to wait.
    /// </summary>
    private bool CanDeleteProfile()
    {
        if (pendingProfileDelete.Length > 0 || pendingProfileSave.Length > 0)
        {
            CaptureFeedback("Esperá a que termine de guardarse el cambio anterior.");
            return false;
        }

        return true;
    }
    /// <summary>
    /// Lines are added to the warning only when the active profile or an unsaved subprofile edit
    /// would be affected. Only an explicit Yes proceeds. An empty subprofile name means the whole
    /// profile is deleted.
    /// </summary>
    private void DeleteMainProfile(string name)
    {
        if (!CanDeleteProfile() || !state.Profiles.Contains(name))
        {
            return;
        }

        string message = "¿Eliminar el perfil «" + name + "» y todos sus subperfiles?\n\nLos demás perfiles se conservan. Se guardará una copia de respaldo antes de eliminarlo.";

        if (name == activeProfile)
        {
            message += "\nEl diseño actual queda disponible sin pertenecer a un perfil guardado.";
        }

        if (editingSubprofile)
        {
            message += "\nLa edición del subperfil sin guardar se descartará.";
        }

        if (MessageBox.Show(this, message, OrbitaLanguage.T("Eliminar perfil"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        StartProfileDeletion(name, "");
    }
    /// <summary>
    /// RequireParent must pass first, which is why activeProfile can be used with the
    /// null-forgiving operator when the request is sent.
    /// </summary>
    private void DeleteVolumeProfile(VolumeProfile item)
    {
        if (!CanDeleteProfile() || !RequireParent())
        {
            return;
        }

        string message = $"¿Eliminar el subperfil «{item.Name}» de «{activeProfile}»?\n\nEl perfil principal y los otros subperfiles se conservan. Si estaba elegido manualmente, volverá al diseño principal.";

        if (MessageBox.Show(this, message, OrbitaLanguage.T("Eliminar subperfil"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        StartProfileDeletion(activeProfile!, item.Name);
    }

    /// <summary>
    /// Nothing local changes here. The request carries a new 32-hex-digit id, and the stored
    /// profile and subprofile names tell CheckProfileDeletion what to clean up. isCurrent reflects
    /// the active profile at the moment of sending.
    /// </summary>
    private void StartProfileDeletion(string profile, string subprofile)
    {
        pendingProfileDelete = Guid.NewGuid().ToString("N");
        deletingProfile = profile;
        deletingSubprofile = subprofile;
        Send(
            "deleteProfile",
            new
            {
                profile,
                subprofile,
                isCurrent = activeProfile == profile,
                saveId = pendingProfileDelete
            });
        CaptureFeedback("Eliminando y guardando los cambios…");
    }

    /// <summary>
    /// Does nothing until state.ProfileSaveId matches the pending id, so replies to other saves are
    /// ignored.
    /// </summary>
    private void CheckProfileDeletion()
    {
        if (pendingProfileDelete.Length == 0 || state.ProfileSaveId != pendingProfileDelete)
        {
            return;
        }

        // The pending id is cleared before the error check, so a failed deletion also unblocks
        // CanDeleteProfile.
        pendingProfileDelete = "";
        if (state.ProfileSaveError.Length > 0)
        {
            CaptureFeedback("No se pudo eliminar: " + state.ProfileSaveError);
            subFeedback.Text = "No se pudo eliminar: " + state.ProfileSaveError;
            return;
        }

        if (deletingProfile == activeProfile)
        {
            if (deletingSubprofile.Length == 0)
            {
                activeProfile = "";
                profiles.SelectedIndex = -1;
                subParentChoice.SelectedIndex = -1;
            }

            // && binds tighter than ||. The editor is reset when the whole profile was deleted, or
            // when the deleted subprofile is the one being edited. The draft then gets copies of
            // the main slots, not shared instances.
            if (deletingSubprofile.Length == 0 || editingSubprofile && subName.Text == deletingSubprofile)
            {
                editingSubprofile = false;
                subDesignReady = false;
                subEditorGuide.Visibility = Visibility.Collapsed;
                draftSlots.Clear();
                draftSlots.AddRange(state.Preferences.Slots.Select(s => s.Copy()));
                subName.Clear();
                subMin.Clear();
                subMax.Clear();
                RenderLayout();
            }
        }

        // Both keys are emptied before the refresh calls below run.
        subKey = "";
        profileOverviewKey = "";
        UpdateSubprofileControls();
        UpdateExperience();
        string message = deletingSubprofile.Length == 0
            ? "Perfil y sus subperfiles eliminados. Se guardó un respaldo de la configuración."
            : "Subperfil eliminado. Se guardó un respaldo de la configuración.";
        subFeedback.Text = message;
        CaptureFeedback(message);
    }

    /// <summary>
    /// Parses a colour string such as #EAE2FA into a brush. A new converter is created on every
    /// call.
    /// </summary>
    private static Brush B(string h) => (Brush)new BrushConverter().ConvertFromString(h)!;

    /// <summary>
    /// A plain TextBlock helper: 14-point light text by default, SemiBold when bold is set.
    /// </summary>
    private static TextBlock Text(string value, double size = 14, string color = "#EDEAF5", bool bold = false)
    {
        return new TextBlock
        {
            Text = value,
            FontSize = size,
            Foreground = B(color),
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
        };
    }
}
