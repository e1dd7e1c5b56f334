/*
 * Handles study captures and the subprofile settings screen. It deletes selected captures through
 * StudyDeletion, opens note-editing windows tracked in studyNotes, and shows one corner toast at a
 * time that cannot take focus. It also captures the foreground table and imports PNG files into
 * studyRecords, and a self-check routine tests the toast and study panel. The subprofile part
 * builds a three-step flow: pick a parent profile, edit a copy of its slots in draftSlots, then
 * name the result and give it a table-count range. editingSubprofile and subDesignReady track
 * progress through that flow, and subSync makes the activation handlers ignore events while it is
 * set.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

public sealed partial class OrbitaWindow : System.Windows.Window
{
    /// <summary>
    /// Index -20 selects the extended window style for Get/SetWindowLongPtr; OR-ing in
    /// WS_EX_NOACTIVATE stops the window from becoming foreground when it is clicked.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_NOACTIVATE = 0x08000000;

    private void DeleteStudyCaptures(System.Collections.Generic.HashSet<string> ids)
    {
        // targets is only used for the count shown in the dialog and the empty check; the full ids
        // set is still passed to StudyDeletion, so ids that match no record only drop out of the
        // count.
        var targets = studyRecords.Where(x => ids.Contains(x.Id)).ToArray();
        if (!studyReadable || targets.Length == 0) return;
        // The confirmation defaults to No, so pressing Enter or closing the box cancels without
        // deleting anything.
        if (MessageBox.Show(this, OrbitaLanguage.T(OrbitaLanguage.T("¿Enviar a la Papelera los archivos seleccionados?") + " (" + targets.Length + ")\n\n" + OrbitaLanguage.T("Se borran los archivos seleccionados, incluidos los videos y las imágenes importadas, y se quitan sus notas y etiquetas del archivo de estudio. Las demás capturas no cambian. Se guarda una copia del registro de notas antes de borrar.") + "\n\n" + OrbitaLanguage.T("Podés recuperar las imágenes desde la Papelera de Windows.")), OrbitaLanguage.T("Borrar capturas"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try
        {
            // Each file is sent to the Recycle Bin rather than removed outright; StudyDeletion
            // receives this callback and decides which records it applies to.
            var result = StudyDeletion.Delete(StudyPath, studyRecords, ids, file =>
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(file,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin,
                Microsoft.VisualBasic.FileIO.UICancelOption.ThrowException));
            // In-memory records, the selection, and the open note windows and toast are changed
            // only when the result reports Saved; otherwise studyRecords stays as it was, but the
            // view is still re-rendered and feedback is still shown.
            if (result.Saved)
            {
                studyRecords = result.Remaining;
                var removed = result.RemovedIds.ToHashSet();
                studySelected.ExceptWith(removed);
                // The ToArray snapshot is needed because closing a note fires its Closed handler,
                // which removes it from studyNotes; changing the list while it is being enumerated
                // would throw.
                foreach (var note in studyNotes.Where(x => x.Tag is string id && removed.Contains(id)).ToArray()) note.Close();
                // The toast carries the capture id in Tag, so a toast for a capture that was just
                // removed is closed too.
                if (studyToast?.Tag is string toastId && removed.Contains(toastId)) CloseStudyToast();
            }
            RenderStudy();
            CaptureFeedback(result.RemovedIds.Length + " captura(s) quitada(s). Respaldo de notas: " + result.Backup);
            // At most eight error lines are joined, so the dialog stays bounded even when many
            // files fail.
            if (result.Errors.Count > 0) MessageBox.Show(this, string.Join("\n", result.Errors.Take(8)) + "\n\n" + OrbitaLanguage.T("Las capturas que no se pudieron borrar siguen en el registro."), OrbitaLanguage.T("No se pudieron borrar todas las capturas"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            CaptureFeedback("No se pudo preparar el borrado. No se borraron capturas: " + ex.Message);
        }
        return;
    }

    /// <summary>
    /// Opens a non-modal note window for one capture and returns at once. Tag holds the capture id
    /// so DeleteStudyCaptures can find and close the window, and each call creates a new window.
    /// </summary>
    private void EditStudyNote(StudyCapture entry)
    {
        var window = new System.Windows.Window
        {
            Title = OrbitaLanguage.T("Nota de estudio"),
            Tag = entry.Id,
            Width = 430,
            Height = 280,
            MinWidth = 350,
            MinHeight = 230,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            Background = B("#17121F"),
            Foreground = System.Windows.Media.Brushes.White,
            ShowInTaskbar = false
        };
        // AcceptsReturn is false so Enter does not insert a newline and reaches the window's
        // KeyDown save path. MaxLength caps typed input at 2000 characters, and the text is still
        // passed through NoteRules.Sanitize before it is stored.
        var input = new System.Windows.Controls.TextBox
        {
            Text = entry.Note,
            MaxLength = 2000,
            Height = 95,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            AcceptsReturn = false,
            Margin = new System.Windows.Thickness(0, 16, 0, 16),
            Foreground = System.Windows.Media.Brushes.White,
            Background = B("#282033"),
            BorderBrush = B("#7955AA"),
            Padding = new System.Windows.Thickness(10)
        };
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
        panel.Children.Add(Text("¿Qué querés revisar?", 20, "#D8C5FF", true));
        panel.Children.Add(input);
        // The button and the Enter key run the same sequence: sanitize, save, close the window,
        // then re-render the study list.
        panel.Children.Add(Btn("Guardar · Enter", () =>
        {
            entry.Note = NoteRules.Sanitize(input.Text);
            SaveStudy();
            window.Close();
            RenderStudy();
            return;
        }, true));
        panel.Children.Add(Text("Escape cierra sin guardar", 11, "#A69ABC", false));
        window.Content = panel;
        // Escape closes without touching entry.Note. Enter saves only with no modifier held, so
        // Shift+Enter or Ctrl+Enter does nothing, and e.Handled is set only on the save path.
        window.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) window.Close();
            else if (e.Key == System.Windows.Input.Key.Enter && System.Windows.Input.Keyboard.Modifiers
                == System.Windows.Input.ModifierKeys.None)
            {
                entry.Note = NoteRules.Sanitize(input.Text);
                SaveStudy();
                window.Close();
                RenderStudy();
                e.Handled = true;
            }
            return;
        };
        // Registering the window lets deletion close it; the Closed handler removes it again, so
        // studyNotes only holds windows that are still open.
        studyNotes.Add(window);
        window.Closed += (_, _) => studyNotes.Remove(window);
        // Focus and caret are set on Loaded because the text box must be in a shown window to take
        // focus; putting the caret at the end makes typing append to the existing note.
        window.Loaded += (_, _) =>
        {
            input.Focus();
            input.CaretIndex = input.Text.Length;
            return;
        };
        window.Show();
        return;
    }

    /// <summary>
    /// Both null-conditional calls make this a no-op when no toast exists, so it can be called
    /// before every new toast. The timer is stopped first so a pending Tick cannot fire for a toast
    /// that is already gone.
    /// </summary>
    private void CloseStudyToast()
    {
        studyToastTimer?.Stop();
        studyToast?.Close();
        studyToast = null;
        return;
    }

    /// <summary>
    /// Only one toast exists at a time: any previous toast and its timer are closed before the new
    /// popup is built. The table handle only chooses which monitor the toast appears on.
    /// </summary>
    private void ShowStudyToast(StudyCapture entry, System.IntPtr table)
    {
        CloseStudyToast();
        var popup = new System.Windows.Window
        {
            Tag = entry.Id,
            Width = 390,
            Height = 240,
            WindowStyle = System.Windows.WindowStyle.None,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Background = B("#1C1529")
        };
        studyToast = popup;
        // WorkingArea is in device pixels while Left and Top are in WPF units, so the edges are
        // divided by the DPI scale read from this window. At 150% scaling, a right edge of 2880 px
        // becomes 1920, and Left is 1920 − 390 − 16 = 1514.
        var area = System.Windows.Forms.Screen.FromHandle(table).WorkingArea;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        popup.Left = area.Right / dpi.DpiScaleX - popup.Width - 16;
        popup.Top = area.Bottom / dpi.DpiScaleY - popup.Height - 16;
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(16) };
        panel.Children.Add(Text(entry.IsVideo ? "✓ Video guardado" : "✓ Captura guardada", 15, "#D8C5FF", true));
        var actions = new System.Windows.Controls.WrapPanel
        {
            Margin = new System.Windows.Thickness(0, 12, 0, 10)
        };
        actions.Children.Add(Btn("Agregar nota", () =>
        {
            CloseStudyToast();
            EditStudyNote(entry);
            return;
        }, false));
        // Btn is given an empty action and Click is wired afterwards, because the handler needs
        // the mark variable to change its caption.
        var mark = Btn("Marcar para revisar", () => { }, false);
        mark.Click += (_, _) =>
        {
            entry.Marked = true;
            SaveStudy();
            mark.Content = "✓ Marcada";
            RenderStudy();
            return;
        };
        actions.Children.Add(mark);
        panel.Children.Add(actions);
        var tags = new System.Windows.Controls.WrapPanel();
        // Each foreach iteration captures its own tag, so every button toggles its own tag. After
        // the toggle, the background shows whether entry.Tags now contains that tag.
        foreach (var tag in StudyRules.Tags)
        {
            var button = Btn(tag, () => { }, false);
            button.Padding = new System.Windows.Thickness(7, 4, 7, 4);
            button.FontSize = 10;
            button.Margin = new System.Windows.Thickness(0, 0, 5, 5);
            button.Click += (_, _) =>
            {
                StudyRules.ToggleTag(entry, tag);
                SaveStudy();
                button.Background = B(entry.Tags.Contains(tag) ? "#593391" : "#262033");
                RenderStudy();
                return;
            };
            tags.Children.Add(button);
        }
        panel.Children.Add(tags);
        popup.Content = panel;
        // SourceInitialized is the first point where the HWND exists, before the window is shown,
        // so the no-activate style is in place before the first click. The WndProc hook is also
        // attached to this popup's source here.
        popup.SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(popup).Handle;
            SetWindowLongPtr(hwnd, GWL_EXSTYLE,
                new System.IntPtr(GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64()
                | WS_EX_NOACTIVATE));
            System.Windows.Interop.HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
            return;
        };
        // A new 12-second timer is created for every toast; its Tick closes the toast through
        // CloseStudyToast.
        studyToastTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(12)
        };
        studyToastTimer.Tick += (_, _) => { CloseStudyToast(); return; };
        popup.Show();
        studyToastTimer.Start();
        return;
    }

    private void CaptureActiveStudy()
    {
        // Table handles are stored as long, so the foreground HWND is converted to compare. If the
        // focused window is not a detected table, the user gets a hint and nothing is captured.
        var handle = GetForegroundWindow();
        var active = state.Tables.FirstOrDefault(x => x.Handle == handle.ToInt64());
        if (active == null)
        {
            CaptureFeedback("Activá una mesa detectada antes de usar Ctrl + Alt + C.");
            return;
        }
        CaptureTable(active);
        return;
    }

    /// <summary>
    /// Lets the user pick several PNG files. A path is skipped if a record already has it, compared
    /// case-insensitively, and this also catches duplicates within the same selection because new
    /// records join studyRecords during the loop.
    /// </summary>
    private void ImportStudyCaptures()
    {
        var picker = new Microsoft.Win32.OpenFileDialog
        {
            Title = OrbitaLanguage.T("Importar capturas para estudiar"),
            Filter = OrbitaLanguage.T("Capturas PNG|*.png"),
            Multiselect = true
        };
        if (picker.ShowDialog() != true) return;
        foreach (var path in picker.FileNames)
            if (!studyRecords.Any(x => string.Equals(x.File, path,
                StringComparison.OrdinalIgnoreCase)))
                studyRecords.Add(new StudyCapture
                {
                    File = path,
                    Time = System.IO.File.GetLastWriteTime(path),
                    Room = "Sin identificar",
                    Title = System.IO.Path.GetFileName(path)
                });
        // Saving and rendering run even when every chosen file was already present.
        SaveStudy();
        RenderStudy();
        return;
    }

    /// <summary>
    /// Self-check that throws on the first failure and writes a PASS file only when every check
    /// passes. It needs at least one detected table, because the toast is placed on that table's
    /// screen.
    /// </summary>
    private void VerifyStudyCaptureUI()
    {
        if (state.Tables.Length == 0) throw new Exception("Study test needs a fixture table");
        var before = GetForegroundWindow();
        // The fixture entry is never added to studyRecords; it exists only to drive the toast.
        var entry = new StudyCapture { Room = "PokerStars", Title = OrbitaLanguage.T("Fixture"), Note = "Revisar river" };
        ShowStudyToast(entry, new System.IntPtr(state.Tables[0].Handle));
        var hwnd = new System.Windows.Interop.WindowInteropHelper(studyToast).Handle;
        // The HWND is read after Show, so the extended style set in SourceInitialized should
        // already be applied; both ShowActivated and the style bit are checked.
        if (studyToast.ShowActivated || (GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64()
            & WS_EX_NOACTIVATE) == 0) throw new Exception("Study toast could activate");
        if (GetForegroundWindow() != before) throw new Exception("Study toast took focus");
        CloseStudyToast();
        ShowStudyPanel();
        // UpdateLayout forces a layout pass so ActualWidth reflects the just-shown panel instead
        // of zero.
        UpdateLayout();
        if (studyPanel.ActualWidth < 200 || studyNav.ToolTip?.ToString() != "Para estudiar")
            throw new Exception("Study navigation inaccessible");
        System.IO.File.WriteAllText(System.IO.Path.Combine(root,
            "orbita-study-ui-validation.txt"),
            "PASS: no-activate notification, unchanged foreground and study navigation accessible.");
        return;
    }

    /// <summary>
    /// Tab 2 also resets profilePages to its first page. The settings page is shown only when it is
    /// hidden, and the tab is selected only when settingsTabs exists.
    /// </summary>
    private void OpenSettingsStep(int tab)
    {
        if (tab == 2 && profilePages != null) profilePages.SelectedIndex = 0;
        if (settings.Visibility != System.Windows.Visibility.Visible) ShowPage(true);
        if (settingsTabs != null) settingsTabs.SelectedIndex = tab;
        return;
    }

    /// <summary>
    /// Marks the design as done, then moves to tab 3 and focuses the name field so the user can
    /// type the name straight away.
    /// </summary>
    private void FinishSubprofileDesign()
    {
        subDesignReady = true;
        OpenSettingsStep(3);
        UpdateSubprofileGuide();
        subName.BringIntoView();
        subName.Focus();
        return;
    }

    /// <summary>
    /// Discards the draft by copying the saved slots again, so edits made in the editor never reach
    /// state.Preferences. It then clears the name and range fields and hides the editor guide.
    /// </summary>
    private void CancelSubprofileDesign()
    {
        editingSubprofile = false;
        subDesignReady = false;
        subEditorGuide.Visibility = System.Windows.Visibility.Collapsed;
        draftSlots.Clear();
        draftSlots.AddRange(state.Preferences.Slots.Select(s => s.Copy()));
        subName.Clear();
        subMin.Clear();
        subMax.Clear();
        RenderLayout();
        OpenSettingsStep(3);
        UpdateSubprofileGuide();
        subFeedback.Text = "Edición cancelada. El perfil guardado se conserva.";
        return;
    }

    private void BeginSubprofileDesign()
    {
        // Both guards must pass; if either returns false, nothing in the draft or the UI changes.
        if (!CanDeleteProfile()) return;
        if (!RequireParent()) return;
        draftSlots.Clear();
        // Copy is applied to each slot so the draft can be moved and resized without changing
        // state.Preferences.Slots.
        draftSlots.AddRange(state.Preferences.Slots.Select(s => s.Copy()));
        selectedSlot = -1;
        subName.Clear();
        subMin.Clear();
        subMax.Clear();
        subDesignReady = false;
        editingSubprofile = true;
        subEditorGuide.Visibility = System.Windows.Visibility.Visible;
        OpenSettingsStep(1);
        RenderLayout();
        UpdateSubprofileGuide();
        return;
    }

    /// <summary>
    /// Builds the three step cards and the activation section into parent, reusing controls held in
    /// fields so other methods can read and update them. In WPF an element can have only one
    /// logical parent, so adding these same controls a second time would throw.
    /// </summary>
    private void BuildSubprofileSettings(System.Windows.Controls.StackPanel parent)
    {
        var panel = new System.Windows.Controls.StackPanel
        {
            Margin = new System.Windows.Thickness(0, 18, 0, 0)
        };
        panel.Children.Add(BuildSubprofileIntroduction());
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Creá un subperfil en tres pasos. Primero elegí el perfil al que pertenece, después dibujá sus lugares y por último indicá con cuántas mesas se usa.",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 10, 0, 18)
        });
        var parentCard = new System.Windows.Controls.StackPanel();
        parentCard.Children.Add(Text("1 · Elegí el perfil al que pertenece", 16, "#EAE2FA", true));
        subGuideParent.Margin = new System.Windows.Thickness(0, 8, 0, 14);
        parentCard.Children.Add(subGuideParent);
        parentCard.Children.Add(subParentChoice);
        parentCard.Children.Add(Btn("Usar esta distribución", () =>
        {
            // Switching to another parent resets subDesignReady, since any finished design
            // belonged to the previous parent.
            var selected = subParentChoice.SelectedItem as string;
            if (selected != null)
            {
                subDesignReady = false;
                LoadNamedProfile(selected);
                UpdateSubprofileGuide();
                return;
            }
            SubprofileError("Elegí un perfil de la lista. Si no tenés uno, creá tu primer perfil.");
        }, false));
        parentCard.Children.Add(Btn("Crear mi primera distribución", () =>
        {
            // Sets returnToSubprofileAfterMainSave, then jumps to the main layout tab so a first
            // profile can be created.
            returnToSubprofileAfterMainSave = true;
            OpenSettingsStep(1);
            CaptureFeedback("Diseñá los lugares de tus mesas. Después escribí un nombre y pulsá Guardar distribución.");
            return;
        }, false));
        panel.Children.Add(Box(parentCard, "#181C27", 16));
        var designCard = new System.Windows.Controls.StackPanel();
        designCard.Children.Add(Text("2 · Diseñá los lugares del subperfil", 16, "#EAE2FA", true));
        designCard.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Empezás con una copia del diseño principal. Quitá lugares, movelos o agrandalos. El original se conserva. Después elegí para qué cantidad de mesas usar esta variante.",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 8, 0, 12)
        });
        subCreateButton = Btn("Crear subperfil · Abrir editor", BeginSubprofileDesign, true);
        designCard.Children.Add(subCreateButton);
        subDesignCard = Box(designCard, "#181C27", 16);
        subDesignCard.Margin = new System.Windows.Thickness(0, 14, 0, 14);
        panel.Children.Add(subDesignCard);
        var saveCard = new System.Windows.Controls.StackPanel();
        saveCard.Children.Add(Text("3 · Elegí la cantidad de mesas y guardá", 16, "#EAE2FA", true));
        subGuideDesign.Margin = new System.Windows.Thickness(0, 8, 0, 12);
        saveCard.Children.Add(subGuideDesign);
        AddField(saveCard, "Nombre del subperfil",
            "Por ejemplo: 1 a 4 mesas grandes. Se guarda dentro del perfil elegido.", subName);
        saveCard.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Usar este diseño cuando tenga…",
            Margin = new System.Windows.Thickness(0, 16, 0, 8)
        });
        var countRow = new System.Windows.Controls.WrapPanel();
        // Min and max fields share one layout, and each tuple pairs a label with the existing text
        // box it styles.
        foreach (var item in new[] { ("Como mínimo (mesas)", subMin), ("Como máximo (mesas)", subMax) })
        {
            var fieldPanel = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(0, 0, 18, 12)
            };
            fieldPanel.Children.Add(Text(item.Item1, 12, "#EDEAF5", false));
            item.Item2.Width = 170;
            item.Item2.Padding = new System.Windows.Thickness(10);
            item.Item2.Margin = new System.Windows.Thickness(0, 8, 0, 0);
            fieldPanel.Children.Add(item.Item2);
            countRow.Children.Add(fieldPanel);
        }
        saveCard.Children.Add(countRow);
        // The save button is kept in a field but added after the "back to design" button, so it
        // appears below it.
        subSaveButton = Btn("Guardar subperfil", SaveVolumeProfile, true);
        subSaveButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        saveCard.Children.Add(Btn("Volver a ajustar el diseño", () =>
        {
            // Reopens the editor without copying the slots again, so earlier draft edits are kept.
            editingSubprofile = true;
            subEditorGuide.Visibility = System.Windows.Visibility.Visible;
            OpenSettingsStep(1);
            RenderLayout();
            return;
        }, false));
        saveCard.Children.Add(subSaveButton);
        saveCard.Children.Add(subFeedback);
        subSaveCard = Box(saveCard, "#181C27", 16);
        subSaveCard.Margin = new System.Windows.Thickness(0, 0, 0, 14);
        panel.Children.Add(subSaveCard);
        panel.Children.Add(new System.Windows.Controls.Border { Height = 16 });
        panel.Children.Add(Text("Activación de los subperfiles", 16, "#EAE2FA", true));
        subAuto.Content = "Automático · Elegir el subperfil según las mesas seleccionadas";
        subAuto.Margin = new System.Windows.Thickness(0, 12, 0, 12);
        panel.Children.Add(subAuto);
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Si lo activás, Órbita elige el subperfil que corresponde a esa cantidad. " +
                   "Para cantidades sin subperfil se usa el diseño principal. También " +
                   "debe estar activo Acomodo automático para mover las mesas. Para que las " +
                   "mesas abiertas cambien de lugar, elegí Reacomodar según el perfil en Pantallas.",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            FontSize = 12,
            Margin = new System.Windows.Thickness(0, 0, 0, 12)
        });
        panel.Children.Add(Text("Manual · Usar siempre este diseño", 12, "#EDEAF5", false));
        subFixed.Margin = new System.Windows.Thickness(0, 8, 0, 12);
        panel.Children.Add(subFixed);
        panel.Children.Add(subStatus);
        panel.Children.Add(Text("Subperfiles de este perfil", 16, "#EAE2FA", true));
        panel.Children.Add(subprofileRows);
        parent.Children.Add(panel);
        subEditorGuide.Children.Add(Text("Diseñando un subperfil", 18, "#D8C5FF", true));
        subEditorGuide.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Mové y dimensioná los lugares. Después pulsá Continuar: elegirás la cantidad de mesas y guardarás el subperfil sin reemplazar el perfil principal.",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 8, 0, 12)
        });
        subEditorGuide.Children.Add(Btn("Continuar · Cantidad de mesas y nombre", FinishSubprofileDesign, true));
        subEditorGuide.Children.Add(Btn("Cancelar edición del subperfil", CancelSubprofileDesign, false));
        Explain(subMin, "Cantidad mínima de mesas seleccionadas para usar este subperfil.");
        Explain(subMax, "Cantidad máxima. El diseño debe tener al menos esta cantidad de lugares.");
        Explain(subName, "Nombre con el que vas a reconocer este diseño.");
        // While subSync is set, both handlers ignore the event. If there is no valid parent, the
        // checkbox is reverted to unchecked instead of saving.
        subAuto.Click += (_, _) =>
        {
            if (subSync) return;
            if (!RequireParent()) { subAuto.IsChecked = false; return; }
            state.Preferences.SubprofileAutomatic = subAuto.IsChecked == true;
            PersistSubprofiles();
            return;
        };
        subFixed.SelectionChanged += (_, _) =>
        {
            if (subSync || subFixed.SelectedItem is not string selected) return;
            if (!RequireParent()) return;
            // The "Principal" choice is stored as an empty string. Picking any fixed subprofile
            // also turns automatic selection off before persisting.
            state.Preferences.FixedSubprofile = selected == "Principal" ? "" : selected;
            state.Preferences.SubprofileAutomatic = false;
            PersistSubprofiles();
            return;
        };
        // Refreshes the guide once everything is built, so the step cards start in the current
        // state.
        UpdateSubprofileGuide();
        return;
    }
}
