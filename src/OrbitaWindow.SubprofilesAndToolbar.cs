/*
 * Manages the settings step for subprofiles (alternative layouts chosen by how many tables are
 * selected) and the toolbar and capture-folder settings. UpdateSubprofileGuide derives every guide
 * control's enabled state and text from activeProfile, state.Profiles, subDesignReady and
 * editingSubprofile. SaveVolumeProfile validates the form against the draft slots and existing
 * ranges, then stores the entry and calls PersistSubprofiles, which sends an asynchronous
 * saveProfile request tagged with a fresh id. UpdateSubprofileControls rebuilds the subprofile
 * list only when a signature of the data changes. Toolbar options are loaded from a JSON file
 * beside the program and saved after every change, with positions kept as fractions of the free
 * space.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;

public sealed partial class OrbitaWindow : Window {
    /// <summary>
    /// Self-test that snapshots the profile list, the active profile and copies of the draft slots,
    /// runs the guided flow, and writes a PASS file under root. The finally block restores the
    /// snapshot and clears the form even when a check throws, and the exception still propagates.
    /// </summary>
    private void VerifySubprofileGuide() {
        var saved = state.Profiles; var savedProfile = activeProfile; var slots = draftSlots.Select(x => x.Copy()).ToArray();
        try {
            OpenSettingsStep(3); activeProfile = "";
            UpdateSubprofileGuide();
            // With activeProfile empty there is no parent, so UpdateSubprofileGuide must have
            // disabled both the save button and the automatic switch.
            if (subSaveButton.IsEnabled || subAuto.IsEnabled) throw new Exception("Parent prerequisite missing");
            SaveVolumeProfile();
            // RequireParent fails here and its message, which names "paso 1", is what lands in
            // subFeedback.
            if (!subFeedback.Text.Contains("paso 1")) throw new Exception("Missing inline parent explanation");

            state.Profiles = ["Test principal"]; activeProfile = "Test principal";
            BeginSubprofileDesign(); draftSlots.Clear(); draftSlots.Add(new LayoutSlot { X = 0, Y = 0, Width = .25, Height = .25 });
            FinishSubprofileDesign();
            // Returning from the editor must land on tab 2, page 1 with the one draft slot intact.
            // mainLayoutSave must be disabled, which UpdateSubprofileGuide does only while
            // editingSubprofile is set.
            if (settingsTabs.SelectedIndex != 2 || profilePages.SelectedIndex != 1 || draftSlots.Count != 1 || mainLayoutSave.IsEnabled)
                throw new Exception("Editor return lost draft or allowed parent overwrite");
            subName.Text = "Mesas grandes"; subMin.Text = "1"; subMax.Text = "4";
            SaveVolumeProfile();
            // This save is expected to fail: the draft has 1 slot and max is 4, so the message
            // reads "El diseño tiene 1 lugares y pediste hasta 4 mesas", which contains both
            // checked phrases.
            if (!subFeedback.Text.Contains("1 lugares") || !subFeedback.Text.Contains("4 mesas")) throw new Exception("Missing capacity explanation");
            editingSubprofile = false; subEditorGuide.Visibility = Visibility.Collapsed;
            pendingProfileName = "Test principal"; pendingProfileSave = "test-save"; activateSavedProfile = true;
            // These fields mimic a finished save whose id matches the pending one with no error.
            // Because activateSavedProfile is set, CheckProfileSave is expected to make "Test
            // principal" active.
            state.ProfileSaveId = "test-save"; state.ProfileSaveError = ""; activeProfile = ""; CheckProfileSave();
            if (activeProfile != "Test principal") throw new Exception("Saved main profile not chosen");
            File.WriteAllText(Path.Combine(root, "orbita-subprofile-guide-validation.txt"), "PASS: guided prerequisites, editor navigation retains draft, parent overwrite prevented, inline capacity error, saved principal selected.");
        }
        finally { state.Profiles = saved; activeProfile = savedProfile; draftSlots.Clear(); draftSlots.AddRange(slots); editingSubprofile = false; subEditorGuide.Visibility = Visibility.Collapsed; subName.Clear(); subMin.Clear(); subMax.Clear(); subFeedback.Text = ""; UpdateSubprofileGuide(); }
    }
    private void UpdateSubprofileGuide() {
        // The parent counts only if the name is non-blank and still present in state.Profiles, so
        // a deleted profile disables the guide.
        var hasParent = !string.IsNullOrWhiteSpace(activeProfile) && state.Profiles.Contains(activeProfile);
        // The combo's current choice is read before any rebinding so it can be put back when there
        // is no active parent.
        var selectedParent = subParentChoice.SelectedItem as string;
        // ItemsSource is replaced only when the list actually differs, which avoids resetting the
        // combo on every refresh.
        if (!state.Profiles.SequenceEqual(subParentChoice.Items.Cast<string>())) subParentChoice.ItemsSource = state.Profiles;
        subParentChoice.SelectedItem = hasParent ? activeProfile : selectedParent;
        if (subStartButton != null) subStartButton.IsEnabled = hasParent;
        if (subCreateButton != null) subCreateButton.IsEnabled = hasParent;
        // The design card stays visible until a design is ready. The save card needs both a parent
        // and a ready design.
        if (subDesignCard != null) subDesignCard.Visibility = subDesignReady ? Visibility.Collapsed : Visibility.Visible;
        if (subSaveCard != null) subSaveCard.Visibility = hasParent && subDesignReady ? Visibility.Visible : Visibility.Collapsed;
        subIntroParent.Text = hasParent ? "Perfil actual: " + activeProfile : "Primero elegí o creá un perfil principal en el paso 1.";
        subGuideParent.Text = hasParent ? "Distribución principal: " + activeProfile : "Elegí tu perfil en la lista y pulsá Usar esta distribución. Si todavía no tenés uno, pulsá Crear mi primera distribución.";
        subGuideDesign.Text = $"Perfil: {activeProfile} · Diseño preparado: {draftSlots.Count} lugares.\nEjemplo: mínimo 1 y máximo 4 significa que se usará con 1, 2, 3 o 4 mesas seleccionadas. Necesitás al menos 4 lugares. Fuera de ese intervalo, se usa otro subperfil o el diseño principal.";
        subAuto.IsEnabled = hasParent;
        // The fixed-subprofile choice is only editable when a parent exists and automatic
        // switching is not checked.
        subFixed.IsEnabled = hasParent && subAuto.IsChecked != true;
        if (subSaveButton != null) subSaveButton.IsEnabled = hasParent;
        // Saving the main layout is blocked while a subprofile draft is being edited, so that
        // draft cannot overwrite the parent's design.
        if (mainLayoutSave != null) mainLayoutSave.IsEnabled = !editingSubprofile;
    }
    private void SubprofileError(string message) { subFeedback.Text = message; subFeedback.BringIntoView(); CaptureFeedback(message); }
    private bool RequireParent() {
        if (!string.IsNullOrWhiteSpace(activeProfile) && state.Profiles.Contains(activeProfile)) return true;
        SubprofileError("Primero elegí tu perfil principal en el paso 1. Si todavía no tenés uno, pulsá Crear mi primera distribución.");
        return false;
    }
    private void PersistSubprofiles() {
        // A pending profile delete blocks the save entirely, with only a status message shown.
        if (pendingProfileDelete.Length > 0) { CaptureFeedback("Esperá a que termine de guardarse el cambio anterior."); return; }
        // activateSavedProfile is cleared so this save stays tied to the current profile, unlike
        // the self-test path, which sets it.
        pendingSubprofileSave = true; activateSavedProfile = false;
        SavePrefs(); pendingProfileSave = Guid.NewGuid().ToString("N"); pendingProfileName = activeProfile;
        // Clearing subKey forces the next UpdateSubprofileControls call to rebuild the rows and
        // the fixed list.
        Send("saveProfile", new { name = activeProfile, id = pendingProfileSave }); subKey = ""; UpdateSubprofileControls();
    }
    private void SaveVolumeProfile() {
        if (!CanDeleteProfile()) return;
        if (!RequireParent()) return;
        var name = subName.Text.Trim();
        // "Principal" is rejected because that label already stands for the main design in the
        // fixed list and the status line. Non-numeric input, min below 1, or max below min all
        // fail; for example, min 3 with max 2 is refused.
        if (name == "Principal" || name.Length == 0 || !int.TryParse(subMin.Text, out var min) || !int.TryParse(subMax.Text, out var max) || min < 1 || max < min) { SubprofileError("Escribí un nombre y las cantidades mínima y máxima. La mínima debe ser al menos 1 y la máxima no puede ser menor."); return; }
        // The draft needs at least one slot per table at the upper bound, so max 4 requires 4 or
        // more slots, and no slots may overlap.
        if (draftSlots.Count < max || DraftOverlaps()) { SubprofileError($"El diseño tiene {draftSlots.Count} lugares y pediste hasta {max} mesas. Volvé al paso 2 para agregar lugares o separar los que se superponen."); return; }
        // Ranges are inclusive and must not overlap another subprofile's. For example, an existing
        // 3–6 against a new 1–4 conflicts because 1 ≤ 6 and 4 ≥ 3, while a new 7–9 does not.
        // Entries with the same name are skipped, so re-saving one can change its own range.
        if (state.Preferences.Subprofiles.FirstOrDefault(x => x.Name != name && min <= x.Max && max >= x.Min) is { } conflict)
        { SubprofileError($"Esas cantidades ya las usa «{conflict.Name}» ({conflict.Min} a {conflict.Max} mesas). Elegí otro intervalo."); return; }
        var item = new VolumeProfile { Name = name, Min = min, Max = max, Slots = draftSlots.Select(x => x.Copy()).ToArray() };
        // Any entry with the same name is replaced rather than duplicated, and the list is kept
        // ordered by Min.
        state.Preferences.Subprofiles = state.Preferences.Subprofiles.Where(x => x.Name != name).Append(item).OrderBy(x => x.Min).ToArray();
        PersistSubprofiles();
        // The text says "Guardando" because the save result arrives asynchronously after Send.
        subFeedback.Text = $"Guardando «{name}» en «{activeProfile}» para {min} a {max} mesas…";
        editingSubprofile = false; subEditorGuide.Visibility = Visibility.Collapsed; CaptureFeedback(subFeedback.Text);
    }
    private void EditVolumeProfile(VolumeProfile item) {
        if (!CanDeleteProfile()) return;
        subName.Text = item.Name; subMin.Text = item.Min.ToString(); subMax.Text = item.Max.ToString();
        // Slots are copied in both directions so draft edits never touch the stored subprofile
        // until it is saved again. selectedSlot = -1 clears any previous selection.
        draftSlots.Clear(); draftSlots.AddRange(item.Slots.Select(x => x.Copy())); selectedSlot = -1; graphicEnabled.IsChecked = true;
        subDesignReady = false; editingSubprofile = true; subEditorGuide.Visibility = Visibility.Visible; OpenSettingsStep(1); RenderLayout();
        CaptureFeedback("Editando " + item.Name + ". Al terminar, pulsá Diseño listo para volver al paso 3.");
    }
    private void UpdateSubprofileControls() {
        // subSync stays raised while controls are set from state, and the finally block lowers it
        // even if a step throws.
        subSync = true;
        try {
            subAuto.IsChecked = state.Preferences.SubprofileAutomatic;
            // An empty ActiveSubprofile means the main design, shown as "Principal".
            var active = string.IsNullOrEmpty(state.ActiveSubprofile) ? "Principal" : state.ActiveSubprofile;
            subStatus.Text = "Ahora: " + active + " · " + state.Tables.Count(t => t.Selected) + " mesas seleccionadas · " + (state.Preferences.SubprofileAutomatic ? "Cambio automático activado" : "Elección manual");
            distributionVariant.Text = active == "Principal" ? "Diseño principal" : "Variante · " + active;

            // The signature combines the active profile with each subprofile's name, range and
            // slot count, for example "Casa|Mesas grandes:1:4:6". Rows and fixed-list items are
            // rebuilt only when this text changes.
            var key = activeProfile + "|" + string.Join("|", state.Preferences.Subprofiles.Select(x => x.Name + ":" + x.Min + ":" + x.Max + ":" + x.Slots.Length));
            if (key != subKey) {
                subKey = key;
                subFixed.Items.Clear(); subFixed.Items.Add("Principal");
                subprofileRows.Children.Clear();
                if (state.Preferences.Subprofiles.Length == 0) subprofileRows.Children.Add(new TextBlock {
                    Text = "Todavía no creaste subperfiles en este perfil. Su diseño principal se usa para todas las cantidades de mesas.",
                    TextWrapping = TextWrapping.Wrap, Foreground = B("#A99DB7"), Margin = new(0, 14, 0, 16) });
                foreach (var item in state.Preferences.Subprofiles) {
                    subFixed.Items.Add(item.Name);
                    subprofileRows.Children.Add(BuildSubprofileCard(item));
                }
            }
            // An empty FixedSubprofile selects "Principal", matching the first item added to the
            // list.
            subFixed.SelectedItem = string.IsNullOrEmpty(state.Preferences.FixedSubprofile) ? "Principal" : state.Preferences.FixedSubprofile;
            UpdateSubprofileGuide();
        } finally { subSync = false; }
    }
    /// <summary>
    /// Adds the existing keepPositions, reorderPositions and lockTableSizes controls to a new
    /// panel, with an explanatory text after each.
    /// </summary>
    private UIElement BuildAutomaticLayoutSettings() {
        var group = new StackPanel { Margin = new(0, 16, 0, 12) };
        group.Children.Add(Text("Al abrir o cerrar mesas", 16, "#EAE2FA", true));
        group.Children.Add(keepPositions);
        group.Children.Add(new TextBlock { Text = "Las mesas abiertas mantienen su lugar. Cada mesa nueva ocupa el primer lugar libre del perfil: 1, después 2, después 3… Los huecos que deja una mesa al cerrarse se vuelven a usar.", Foreground = B("#A99DB7"), TextWrapping = TextWrapping.Wrap, Margin = new(22, 0, 0, 0) });
        group.Children.Add(reorderPositions);
        group.Children.Add(new TextBlock { Text = "Las mesas activas vuelven a ocupar los lugares 1, 2, 3… del perfil cargado. Sin un perfil activo se usa la distribución automática.", Foreground = B("#A99DB7"), TextWrapping = TextWrapping.Wrap, Margin = new(22, 0, 0, 0) });
        group.Children.Add(new TextBlock { Text = "Ambos modos respetan las mesas fijadas manualmente y requieren Acomodo automático activado. Guardá las preferencias para conservar tu elección.", Foreground = B("#A99DB7"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new(0, 14, 0, 0) });
        group.Children.Add(lockTableSizes);
        group.Children.Add(new TextBlock { Text = "Evita cambios accidentales de tamaño en mesas ya acomodadas. Desmarcalo para redimensionarlas libremente. Para recuperar una sola mesa, usá Más → Restaurar tamaño.", Foreground = B("#A99DB7"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new(22, 0, 0, 0) });
        return group;
    }
    /// <summary>
    /// A blank preference falls back to a "Capturas" folder under root.
    /// </summary>
    string CapturesFolder => string.IsNullOrWhiteSpace(state.Preferences.CaptureFolder) ? Path.Combine(root, "Capturas") : state.Preferences.CaptureFolder!;
    UIElement BuildCaptureFolderSettings() {
        var group = new StackPanel { Margin = new(0, 12, 0, 0) };
        group.Children.Add(Text("Carpeta de capturas", 16, "#EAE2FA", true));
        group.Children.Add(new TextBlock { Text = "Vacío usa la carpeta Capturas junto al programa. Elegí otra carpeta y guardá las preferencias.", TextWrapping = TextWrapping.Wrap, Foreground = B("#A99DB7"), Margin = new(0, 8, 0, 10) });
        var row = new WrapPanel();
        captureFolder.Margin = new(0, 0, 8, 8);
        row.Children.Add(captureFolder);
        row.Children.Add(Btn("Elegir carpeta", () => {
            // The dialog opens at the current effective folder. Choosing OK only fills the text
            // box, and the choice is kept once preferences are saved.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = OrbitaLanguage.T("Elegí dónde guardar las capturas"), UseDescriptionForTitle = true, SelectedPath = CapturesFolder };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) captureFolder.Text = dialog.SelectedPath;
        }, false));
        row.Children.Add(Btn("Abrir carpeta", OpenCaptures, false));
        group.Children.Add(row);
        return group;
    }
    bool ValidateCaptureFolder() {
        var text = captureFolder.Text.Trim();
        // Empty text is accepted because it means the default folder.
        if (text.Length == 0) return true;
        try
        {
            // Only fully qualified paths pass, so a relative path such as "Capturas\\mesa" is
            // rejected. An ArgumentException from GetFullPath also falls through to the error.
            if (Path.IsPathFullyQualified(text)) { Path.GetFullPath(text); return true; }
        }
        catch (ArgumentException) { }
        CaptureFeedback("Elegí una ruta completa para las capturas.");
        return false;
    }
    /// <summary>
    /// The status text counts as feedback for 8 seconds from now, tracked in UTC.
    /// </summary>
    void CaptureFeedback(string text) { status.Text = text; feedbackUntil = DateTime.UtcNow.AddSeconds(8); }
    void OpenCaptures() {
        try {
            var folder = CapturesFolder;
            // The folder is created first so the shell always has a target, even for the default
            // folder.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        } catch (Exception ex) { CaptureFeedback("No se pudo abrir la carpeta: " + ex.Message); }
    }

    string ToolbarOptionsPath => Path.Combine(root, "orbita-toolbar.json");
    UIElement BuildToolbarCustomization() {
        // Options are reloaded from disk each time this section is built, and the check boxes
        // reflect that copy.
        toolbarOptions = ToolbarOptions.Load(ToolbarOptionsPath);
        var group = new StackPanel { Margin = new(0, 8, 0, 12) };
        group.Children.Add(Text("Botones de la botonera", 16, "#EAE2FA", true));
        group.Children.Add(new TextBlock { Text = "Elegí los botones que usás. La barra se ajusta al contenido y los cambios se guardan automáticamente. Sin botones marcados, se oculta; podés volver a activarla acá.", TextWrapping = TextWrapping.Wrap, Foreground = B("#A99DB7"), Margin = new(0, 8, 0, 12) });
        var buttons = new WrapPanel();
        foreach (var item in new[] { ("capture", "Captura"), ("live", "Mostrar Mesa"), ("mosaic", "Mosaico"), ("place", "Elegir lugar"), ("more", "Más acciones"), ("video", "Guardar video") }) {
            var cb = new WpfCheckBox { Content = item.Item2, Foreground = B("#EDEAF5"), IsChecked = toolbarOptions.Buttons.Contains(item.Item1), Margin = new(0, 0, 18, 12) };
            // toolbarChecks maps each action key to its box so ChangeToolbarButtons can read every
            // box's state.
            toolbarChecks[item.Item1] = cb; buttons.Children.Add(cb);
            cb.Checked += (_, _) => ChangeToolbarButtons(); cb.Unchecked += (_, _) => ChangeToolbarButtons();
        }
        group.Children.Add(buttons);
        group.Children.Add(Text("Posición al volver a abrir Órbita", 16, "#EAE2FA", true));
        var same = new WpfCheckBox { Content = "Usar la misma posición en todas las mesas", Foreground = B("#EDEAF5"), IsChecked = toolbarOptions.SamePosition, Margin = new(0, 12, 0, 8) };
        same.Checked += (_, _) => { toolbarOptions.SamePosition = true; SaveToolbarOptions(); };
        same.Unchecked += (_, _) => { toolbarOptions.SamePosition = false; SaveToolbarOptions(); };
        group.Children.Add(same);
        group.Children.Add(new TextBlock { Text = "Arrastrá la botonera desde ⋮ para ubicarla dentro de la mesa. La posición se guarda al soltarla y se recupera al abrir Órbita, aunque cambie el tamaño de la mesa. Si desmarcás la opción anterior, se recuerda una posición para cada sala.", TextWrapping = TextWrapping.Wrap, Foreground = B("#A99DB7"), Margin = new(0, 0, 0, 12) });
        // Resetting clears every stored position and each badge's live offsets, then saves.
        group.Children.Add(Btn("Volver arriba al centro", () => { toolbarOptions.Positions.Clear(); foreach (var cap in captureButtons.Values) cap.OffsetX = cap.OffsetY = null; SaveToolbarOptions(); }, false));
        return group;
    }
    /// <summary>
    /// Only IO and access errors are caught. SyncCaptureButtons runs only when the write succeeded.
    /// </summary>
    void SaveToolbarOptions() { try { toolbarOptions.Save(ToolbarOptionsPath); SyncCaptureButtons(); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { CaptureFeedback("No se pudo guardar la botonera: " + ex.Message); } }
    /// <summary>
    /// The button list follows ToolbarOptions.Actions order, not the order of the check boxes.
    /// Every strip is rebuilt before the options are saved.
    /// </summary>
    void ChangeToolbarButtons() { toolbarOptions.Buttons = ToolbarOptions.Actions.Where(k => toolbarChecks.TryGetValue(k, out var c) && c.IsChecked == true).ToArray(); foreach (var b in captureButtons.Values) RebuildTableStrip(b, b.Compact); SaveToolbarOptions(); }
    void SaveToolbarPosition(CaptureBadge badge, double width, double height, double x, double y) {
        // Position is stored as a fraction of the space left over after the toolbar's size. For
        // example, a width of 800 with a 200-wide toolbar at x 300 gives 300 / 600 = 0.5, so it
        // survives a table resize. When the toolbar is not narrower than the table, the stored
        // value is 0.
        toolbarOptions.Positions[toolbarOptions.PositionKey(badge.Table.Room)] = new ToolbarPosition { X = width > badge.Window.Width ? Math.Clamp(x / (width - badge.Window.Width), 0, 1) : 0, Y = height > badge.Window.Height ? Math.Clamp(y / (height - badge.Window.Height), 0, 1) : 0 };
        // Live offsets are cleared so the badge is placed from the stored fraction from now on.
        badge.OffsetX = badge.OffsetY = null; SaveToolbarOptions();
    }
}
