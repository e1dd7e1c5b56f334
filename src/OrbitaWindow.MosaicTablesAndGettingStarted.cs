/*
 * Saves the floating panel's opacity and position, and binds poker table windows to a mosaic
 * capture profile through a MosaicDriver over the streaming connection in obs. It promotes a
 * clicked table into the main slot of a focus layout and refreshes the highlight of the table
 * shown there. It checks rendered form spacing and drives the start card and a five-step setup
 * guide. The mosaic methods share mosaicWatches, which records slot, handle and process per
 * profile, and obsShown, the handle that UpdateObsHighlights marks. The guide methods share
 * guiding and guideStep, which must stay within 0–4 because RefreshSetupGuide indexes its arrays
 * with it.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Forms = System.Windows.Forms;
using Brushes = System.Windows.Media.Brushes;
using Rectangle = System.Windows.Shapes.Rectangle;

public sealed partial class OrbitaWindow : Window
{
    void SaveFloatingOpacity()
    {
        // While floatingSync is set, nothing is stored. The slider value is truncated, so 72.8 is
        // saved as 72.
        if (floatingSync) return;
        state.Preferences.FloatingProfilesOpacity = (int)floatingOpacity.Value;
        SavePrefs();
    }
    void SaveFloatingPosition()
    {
        // There is nothing to record until the floating window exists. The stored values are the
        // window's current Left and Top.
        if (floatingProfiles == null) return;
        state.Preferences.FloatingProfilesX = floatingProfiles.Left;
        state.Preferences.FloatingProfilesY = floatingProfiles.Top;
        SavePrefs();
    }
    async Task ApplySelectedMosaicTables()
    {
        // EndMosaic in the finally block runs only after BeginMosaic has succeeded, so an early
        // return here skips it.
        if (!BeginMosaic()) return;
        try
        {
            var p = MosaicProfile();
            var selected = SelectedMosaicTables();
            // The selection is checked before any preparation. The same check is passed to Rebind
            // as a callback, so it runs again at the point Rebind calls it.
            ValidateMosaicTables(selected);
            if (!p.Prepared) await PrepareMosaicCore();
            var driver = new MosaicDriver(obs!);
            await driver.Rebind(p, [.. selected.Select(t => t.Identity)],
                () => ValidateMosaicTables(selected));
            // Old watches for this profile and provider are dropped before new ones are added, so
            // each slot has one watch. A table's slot is its index in the selection, so the first
            // selected table is slot 0.
            mosaicWatches.RemoveAll(w => w.Provider == BroadcastName && w.Profile.Token == p.Token);
            for (var i = 0; i < selected.Length; i++)
            {
                // The owning process id is recorded so TryPromoteMosaicTable can recognise a
                // window of the same process that replaced this handle.
                GetWindowThreadProcessId(new IntPtr(selected[i].Handle), out var pid);
                mosaicWatches.Add(new()
                {
                    Profile = p,
                    Slot = i,
                    Handle = selected[i].Handle,
                    Pid = pid,
                    Provider = BroadcastName
                });
            }
            // Every other showing profile is returned before this one is shown, which leaves p as
            // the only profile marked Showing.
            foreach (var other in MosaicSettings().Profiles.Where(x => x.Token != p.Token && x.Showing))
                await driver.Return(other);
            await driver.Show(p);
            SaveMosaicSettings();
            MosaicStatus("Mesas actualizadas. Se conservaron las posiciones, tamaños y recortes de las capturas.");
        }
        catch (Exception ex) { MosaicStatus(ex.Message, true); }
        finally { EndMosaic(); }
    }
    void FillMosaicTables()
    {
        // The first pass clears any combo whose item is not a table choice or whose handle an
        // earlier combo already holds. With [A, A, empty], the second A is cleared and the earlier
        // choice wins.
        RefreshMosaicTables(true);
        var used = new HashSet<long>();
        for (var i = 0; i < MosaicCount; i++)
            if (mosaicTables[i].SelectedItem is not MosaicTableChoice c || !used.Add(c.Handle))
                mosaicTables[i].SelectedItem = null;
        // The second pass gives each empty combo the first listed table that is unused and not
        // minimised. A combo stays empty when no such table remains.
        for (var i = 0; i < MosaicCount; i++)
            if (mosaicTables[i].SelectedItem == null)
            {
                var next = mosaicTables[i].Items.OfType<MosaicTableChoice>()
                    .FirstOrDefault(t => !used.Contains(t.Handle) && !IsIconic(new IntPtr(t.Handle)));
                if (next != null) { mosaicTables[i].SelectedItem = next; used.Add(next.Handle); }
            }
        MosaicStatus("Revisá las mesas elegidas y pulsá Aplicar mesas sin mover capturas.");
    }
    async Task<bool> TryPromoteMosaicTable(Table table)
    {
        if (obs?.Connected != true) return false;
        // SingleOrDefault throws if more than one profile is showing. When none is showing, or the
        // one showing has no focus layout, there is nothing to promote.
        var p = MosaicSettings().Profiles.SingleOrDefault(p => p.Showing);
        if (p == null || !p.FocusLayout) return false;
        var driver = new MosaicDriver(obs);
        // Promotion happens only while the connection's current scene is the profile's target
        // scene.
        if (await driver.Current() != p.TargetScene) return false;
        // FindIndex yields -1 when no profile window matches the table's identity.
        var slot = Array.FindIndex(p.Windows, w => WindowObsIdentity(new IntPtr(table.Handle)) == w);
        // A watch with the same process whose handle is no longer a table means the table's window
        // was recreated; its recorded slot is used when the identity lookup finds none.
        var watch = mosaicWatches.FirstOrDefault(w => w.Provider == BroadcastName && w.Profile.Token == p.Token
            && w.Pid == table.ProcessId && w.Handle != table.Handle && !state.Tables.Any(t => t.Handle == w.Handle));
        if (slot < 0 && watch != null) slot = watch.Slot;
        // With no slot, the profile is returned and saved, and the caller is told that no
        // promotion happened.
        if (slot < 0) { await driver.Return(p); SaveMosaicSettings(); return false; }
        // Watches are rebuilt from p.Windows, skipping identities that resolve to no table (0), so
        // slots match the profile before promotion.
        mosaicWatches.RemoveAll(w => w.Provider == BroadcastName && w.Profile.Token == p.Token);
        for (var i = 0; i < p.Windows.Length; i++)
        {
            var h = WindowFromObsIdentity(p.Windows[i], state.Tables); if (h == 0) continue;
            GetWindowThreadProcessId(new IntPtr(h), out var pid);
            mosaicWatches.Add(new() { Profile = p, Slot = i, Handle = h, Pid = pid, Provider = BroadcastName });
        }
        // The layout is read before promoting, so Promote works from the current positions.
        await driver.ReadLayout(p);
        await driver.Promote(p, slot, () =>
        {
            // The callback rebuilds the watches again from p.Windows as it stands when Promote
            // invokes it.
            mosaicWatches.RemoveAll(w => w.Provider == BroadcastName && w.Profile.Token == p.Token);
            for (var i = 0; i < p.Windows.Length; i++)
            {
                var h = WindowFromObsIdentity(p.Windows[i], state.Tables); if (h == 0) continue;
                GetWindowThreadProcessId(new IntPtr(h), out var pid);
                mosaicWatches.Add(new() { Profile = p, Slot = i, Handle = h, Pid = pid, Provider = BroadcastName });
            }
        });
        SaveMosaicSettings();
        // The promoted table becomes the highlighted one only after the settings are saved.
        obsShown = table.Handle;
        UpdateObsHighlights();
        CaptureFeedback("Mesa principal actualizada. Las demás mesas siguen en las miniaturas.");
        return true;
    }
    async Task<bool> RefreshFocusHighlight()
    {
        if (obs?.Connected != true) return false;
        // This runs only for a showing focus-layout profile on its target scene. Otherwise it
        // returns false without touching the highlight.
        var p = MosaicSettings().Profiles.SingleOrDefault(a => a.Showing && a.FocusLayout);
        if (p == null) return false;
        var driver = new MosaicDriver(obs);
        if (await driver.Current() != p.TargetScene) return false;
        // The first source in MosaicRules.Order is treated as the main slot whose window is
        // checked.
        var first = MosaicRules.Order(p)[0];
        var name = p.Source(first);
        var active = await obs.Request("GetSourceActive", new { sourceName = name });
        // The highlight is cleared first, so it stays cleared when the source is not video-active
        // or its window is ambiguous.
        obsShown = 0;
        if (active.TryGetProperty("videoActive", out var video) && video.ValueKind == JsonValueKind.True)
        {
            var settings = await obs.Request("GetInputSettings", new { inputName = name });
            var key = settings.GetProperty("inputSettings").GetProperty("window").GetString() ?? "";
            // Tables whose identity lookup throws count as non-matches. Only exactly one match
            // sets the highlight, so zero or two matches leave it at 0.
            var matches = state.Tables.Where(t =>
            {
                try { return WindowObsIdentity(new IntPtr(t.Handle)) == key; }
                catch { return false; }
            }).ToArray();
            if (matches.Length == 1) obsShown = matches[0].Handle;
        }
        UpdateObsHighlights();
        // True means the focus check ran, even when no table ended up highlighted.
        return true;
    }
    void VerifyFormSpacing()
    {
        // Checks every visible vertical StackPanel on each page. A label followed by a field needs
        // at least 6 px, and a field followed by a button or a row with a button needs 10 px, with
        // half a pixel of tolerance. For example, a field→button gap of 9.6 passes and 9.4 fails.
        var issues = new List<string>();
        var checkedPairs = 0;
        void CheckPage()
        {
            // UpdateLayout arranges the newly selected tab or panel, so ActualHeight and the
            // transforms reflect what is rendered.
            UpdateLayout();
            var seen = new HashSet<DependencyObject>();
            void Visit(DependencyObject node)
            {
                // The seen set stops a node from being measured or walked twice.
                if (!seen.Add(node)) return;
                if (node is StackPanel panel && panel.Orientation == Orientation.Vertical && panel.IsVisible)
                {
                    var children = panel.Children.OfType<FrameworkElement>()
                        .Where(x => x.IsVisible && x.ActualHeight > 0).ToArray();
                    for (var i = 1; i < children.Length; i++)
                    {
                        var previous = children[i - 1];
                        var current = children[i];
                        var previousIsField = previous is TextBox or ComboBox or PasswordBox;
                        var currentIsField = current is TextBox or ComboBox or PasswordBox;
                        var currentIsAction = current is Button
                            || (current is WrapPanel row && row.Children.OfType<Button>().Any());
                        if (!((previousIsField && currentIsAction) || (previous is TextBlock && currentIsField))) continue;
                        // Transforming the origin gives each child's top-left corner in panel
                        // coordinates. The gap is then measured from the previous child's bottom
                        // edge.
                        var currentTop = current.TransformToAncestor(panel).Transform(default).Y;
                        var previousBottom = previous.TransformToAncestor(panel).Transform(default).Y + previous.ActualHeight;
                        var gap = currentTop - previousBottom;
                        var minimum = previousIsField ? 10 : 6;
                        checkedPairs++;
                        if (gap < minimum - .5)
                            issues.Add($"{previous.GetType().Name} → {current.GetType().Name}: {gap:0.0} px");
                    }
                }
                // Only Visual nodes are walked, because VisualTreeHelper works on visuals.
                if (node is Visual)
                    for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                        Visit(VisualTreeHelper.GetChild(node, i));
            }
            Visit(this);
        }
        // Each settings tab, each session tab, the lobby panel and the study panel are selected in
        // turn and checked.
        ShowPage(true);
        foreach (TabItem page in settingsTabs.Items)
        {
            settingsTabs.SelectedItem = page;
            CheckPage();
        }
        ShowSessionPanel();
        if (sessionPanel.Children[0] is TabControl sessionTabs)
            foreach (TabItem page in sessionTabs.Items)
            {
                sessionTabs.SelectedItem = page;
                CheckPage();
            }
        ShowLobbyPanel();
        CheckPage();
        ShowStudyPanel();
        CheckPage();
        // The report is written under root before any exception, so the pair count and the issues
        // are kept even when the check fails.
        File.WriteAllLines(System.IO.Path.Combine(root, "orbita-form-spacing-validation.txt"),
            new[] { "Rendered field/action pairs checked: " + checkedPairs }.Concat(issues));
        if (issues.Count > 0) throw new Exception("Insufficient form spacing: " + string.Join("; ", issues));
    }
    FrameworkElement BuildStartCard()
    {
        // The button is docked right and added first. Because LastChildFill is true, the text
        // stack added last fills the remaining width.
        var row = new DockPanel { LastChildFill = true };
        startButton = Btn("Configurar mi espacio", StartGuidedSetup, true);
        startButton.Margin = new Thickness(16, 0, 0, 0);
        DockPanel.SetDock(startButton, Dock.Right);
        row.Children.Add(startButton);
        var texts = new StackPanel();
        startTitle.FontWeight = FontWeights.SemiBold;
        startTitle.FontSize = 14;
        startTitle.Foreground = B("#EAE2FA");
        startHint.FontSize = 12;
        startHint.Foreground = B("#B9ABC9");
        startHint.Margin = new Thickness(0, 6, 0, 0);
        startHint.TextWrapping = TextWrapping.Wrap;
        texts.Children.Add(startTitle);
        texts.Children.Add(startHint);
        row.Children.Add(texts);
        var box = new Border { Child = row, Padding = new Thickness(16), CornerRadius = new CornerRadius(14),
            Background = B("#1C192A"), BorderBrush = B("#443750"), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 14) };
        // The layout health block sits above the start card in the returned panel.
        var authoredPanel = new StackPanel();
        authoredPanel.Children.Add(BuildLayoutHealth());
        authoredPanel.Children.Add(box);
        return authoredPanel;
    }
    void UpdateGettingStarted()
    {
        // Until BuildStartCard has created the button, there is nothing to update.
        if (startButton == null) return;
        // The first matching state wins, in this order: no saved profiles, no active profile, no
        // open tables, no selected table, ready.
        if (state.Profiles.Length == 0)
        {
            startTitle.Text = "Bienvenido a Órbita";
            startHint.Text = "Primero elegí tus pantallas, diseñá los lugares y guardá tu primera distribución.";
            startButton.Content = "Crear mi primera distribución";
        }
        else if (string.IsNullOrEmpty(activeProfile))
        {
            startTitle.Text = "Elegí cómo querés acomodar tus mesas";
            startHint.Text = "Tenés distribuciones guardadas. Elegí una para usar sus posiciones.";
            startButton.Content = "Elegir una distribución";
        }
        else if (state.Tables.Length == 0)
        {
            startTitle.Text = "Tu distribución está preparada";
            startHint.Text = "Abrí una mesa de poker. Aparecerá acá para seleccionarla y acomodarla.";
            startButton.Content = "Revisar configuración";
        }
        else if (!state.Tables.Any(t => t.Selected))
        {
            startTitle.Text = "Seleccioná las mesas que querés acomodar";
            startHint.Text = "Marcá sus tarjetas o pulsá Seleccionar todas. Luego usá Acomodar mesas.";
            startButton.Content = "Seleccionar todas";
        }
        else
        {
            startTitle.Text = "Listo para acomodar";
            startHint.Text = "Usá Acomodar mesas. Para cambiar una mesa de posición, elegí Lugar sobre su ventana.";
            startButton.Content = "Revisar configuración";
        }
        // While the guide is on its last step, its text overrides the state-based text chosen
        // above.
        if (guiding)
        {
            RefreshSetupGuide();
            if (guideStep == 4)
            {
                startTitle.Text = "5 de 5 · Acomodá tus mesas";
                startHint.Text = "Seleccioná las mesas y pulsá Acomodar mesas. Tu distribución ya está guardada.";
                startButton.Content = "Terminar guía";
            }
        }
    }
    void StartGuidedSetup()
    {
        // The button's action follows the same states as UpdateGettingStarted. On guide step 4 it
        // ends the guide. With profiles but none active, it opens settings step 2.
        if (guiding && guideStep == 4)
        {
            guiding = false;
            RefreshSetupGuide();
            UpdateGettingStarted();
            return;
        }
        if (state.Profiles.Length > 0 && string.IsNullOrEmpty(activeProfile)) { OpenSettingsStep(2); return; }
        // With open tables and an active profile but no selection, the button sends "all" instead
        // of starting the guide.
        if (state.Tables.Length > 0 && activeProfile.Length > 0 && !state.Tables.Any(t => t.Selected))
        {
            Send("all");
            return;
        }
        // Otherwise the guide restarts from step 0.
        guiding = true;
        guideStep = 0;
        OpenSettingsStep(0);
        RefreshSetupGuide();
    }
    void RefreshSetupGuide()
    {
        // Until ConfigureGettingStarted has built guideBox, there is nothing to refresh.
        if (guideBox == null) return;
        guideBox.Visibility = guiding ? Visibility.Visible : Visibility.Collapsed;
        string[] titles =
        {
            "1 de 5 · Elegí tus pantallas",
            "2 de 5 · Diseñá los lugares",
            "3 de 5 · Probá el diseño",
            "4 de 5 · Guardá tu distribución",
            "5 de 5 · Acomodá tus mesas"
        };
        string[] hints =
        {
            "Marcá los monitores que vas a usar. Después pulsá Continuar.",
            "Creá los lugares donde van tus mesas. Podés moverlos y cambiar su tamaño; los números indican su orden.",
            "Pulsá Probar mi distribución para verla con ventanas de ejemplo. Cerrá la prueba y continuá cuando estés conforme.",
            "Escribí un nombre en el editor y pulsá Guardar distribución. Después continuá.",
            "Abrí tus mesas, seleccioná las que querés organizar y pulsá Acomodar mesas."
        };
        // The titles and hints arrays are aligned by index with guideStep.
        guideTitle.Text = titles[guideStep];
        guideHint.Text = hints[guideStep];
    }
    void NextSetupStep()
    {
        if (guideStep == 0)
        {
            // Step 0 stores the tags of the checked monitor boxes as the chosen monitors.
            state.Preferences.Monitors = [.. screenChecks.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!)];
            SavePrefs();
            guideStep = 1;
            OpenSettingsStep(1);
        }
        else if (guideStep == 1)
        {
            // Step 1 does not advance until the editor has at least one draft slot.
            if (draftSlots.Count == 0) { CaptureFeedback("Agregá al menos un lugar en el editor antes de continuar."); return; }
            guideStep = 2;
            OpenSettingsStep(1);
        }
        else if (guideStep == 2)
        {
            // Step 2 stops any running layout trial, then moves focus to the layout name box for
            // saving.
            StopLayoutTrial();
            guideStep = 3;
            OpenSettingsStep(1);
            layoutName.BringIntoView();
            layoutName.Focus();
        }
        else if (guideStep == 3)
        {
            // Step 3 waits for a completed save: no save pending, and an active profile that is
            // non-empty and present in the stored profiles.
            if (pendingProfileSave.Length > 0 || activeProfile.Length == 0 || !state.Profiles.Contains(activeProfile))
            {
                CaptureFeedback("Guardá primero tu distribución y esperá la confirmación.");
                return;
            }
            guideStep = 4;
            ShowPage(false);
        }
        else { guiding = false; ShowPage(false); }
        RefreshSetupGuide();
    }
    void ConfigureGettingStarted(TabControl tabs, StackPanel saved, StackPanel variants)
    {
        // Clearing these contents releases the elements they hold, because a WPF element can have
        // only one parent and saved and variants are re-hosted in profilePages below. Tab 3 is
        // then emptied and hidden.
        if (tabs.Items[3] is TabItem missingVariants && missingVariants.Content is ScrollViewer variantScroll) variantScroll.Content = null;
        ((TabItem)tabs.Items[3]).Content = null; ((TabItem)tabs.Items[3]).Visibility = Visibility.Collapsed;
        if (((TabItem)tabs.Items[2]).Content is ScrollViewer settingsDefinitions) settingsDefinitions.Content = null;
        profilePages = new TabControl { Margin = new Thickness(0, 8, 0, 0), UseLayoutRounding = true, SnapsToDevicePixels = true };
        // The parsed template puts the tab headers in a wrapping row above the selected content.
        profilePages.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='TabControl'>" +
            "<DockPanel><Border DockPanel.Dock='Top' BorderBrush='#30283F' BorderThickness='0,0,0,1' Padding='0,0,0,6'>" +
            "<WrapPanel IsItemsHost='True' Orientation='Horizontal'/></Border>" +
            "<ContentPresenter ContentSource='SelectedContent' Margin='0,12,0,0'/></DockPanel></ControlTemplate>");
        profilePages.Items.Add(new TabItem { Header = "Perfiles principales", Content = new ScrollViewer { Content = saved, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        profilePages.Items.Add(new TabItem { Header = "Subperfiles · Según cantidad", Content = new ScrollViewer { Content = variants, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        ((TabItem)tabs.Items[2]).Content = profilePages;
        // This style applies to TabItems inside profilePages only. It shows the selected header
        // with a coloured bottom edge.
        profilePages.Resources.Add(typeof(TabItem), (Style)System.Windows.Markup.XamlReader.Parse(
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='TabItem'>" +
            "<Setter Property='Foreground' Value='#AD9BBF'/><Setter Property='Padding' Value='12,10'/><Setter Property='Margin' Value='0,0,16,0'/>" +
            "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='TabItem'><Border x:Name='Edge' BorderThickness='0,0,0,2' BorderBrush='Transparent' Padding='{TemplateBinding Padding}'>" +
            "<ContentPresenter ContentSource='Header' Margin='2,0' RecognizesAccessKey='True' SnapsToDevicePixels='True'/></Border>" +
            "<ControlTemplate.Triggers><Trigger Property='IsSelected' Value='True'><Setter Property='Foreground' Value='#E6D5FF'/><Setter TargetName='Edge' Property='BorderBrush' Value='#A879FF'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>"));
        ((TabItem)tabs.Items[2]).Header = "Perfiles y subperfiles";
        // Checking e.Source ignores SelectionChanged events that bubble up from nested selectors
        // such as profilePages.
        tabs.SelectionChanged += (_, e) =>
        {
            // Selecting the hidden tab 3 redirects to tab 2's variants page. Selecting tab 4 or 5
            // turns advanced tools on if they are hidden.
            if (e.Source == tabs && tabs.SelectedIndex == 3) { tabs.SelectedIndex = 2; profilePages.SelectedIndex = 1; }
            else if (e.Source == tabs && tabs.SelectedIndex is >= 4 and <= 5 && !advancedVisible) SetAdvancedTools(true);
        };
        // Only a leading TextBlock is removed from saved.
        if (saved.Children.Count > 0 && saved.Children[0] is TextBlock savedTitle) saved.Children.Remove(savedTitle);
        saved.Margin = new Thickness(0, 4, 0, 10);
        var guide = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        var guideContent = new StackPanel();
        guideTitle.FontWeight = FontWeights.SemiBold;
        guideTitle.FontSize = 15;
        guideHint.Margin = new Thickness(0, 8, 0, 14);
        guideHint.TextWrapping = TextWrapping.Wrap;
        guideContent.Children.Add(guideTitle);
        guideContent.Children.Add(guideHint);
        var buttons = new WrapPanel();
        buttons.Children.Add(Btn("Volver", () => {
            // The step never goes below 0. Step 0 returns to settings page 0, and every later step
            // returns to page 1.
            if (guideStep > 0) guideStep--;
            OpenSettingsStep(guideStep == 0 ? 0 : 1);
            RefreshSetupGuide();
        }));
        buttons.Children.Add(Btn("Probar mi distribución", StartLayoutTrial));
        buttons.Children.Add(Btn("Continuar", NextSetupStep, true));
        buttons.Children.Add(Btn("Cerrar guía", () => { guiding = false; RefreshSetupGuide(); }));
        guideContent.Children.Add(buttons);
        guideBox = Box(guideContent, "#181C27", 16); guideBox.Visibility = Visibility.Collapsed;
        guide.Children.Add(guideBox);
        advancedChoice = new CheckBox { Content = "Mostrar herramientas avanzadas · Atajos, streaming y overlays",
            Margin = new Thickness(0, 12, 0, 0) };
        advancedChoice.Checked += (_, _) => SetAdvancedTools(true);
        advancedChoice.Unchecked += (_, _) => SetAdvancedTools(false);
        guide.Children.Add(advancedChoice);
        // A new top row is inserted and each existing child moves down one row, so the guide
        // appears above the settings content.
        settings.RowDefinitions.Insert(0, new RowDefinition { Height = GridLength.Auto });
        foreach (UIElement child in settings.Children) Grid.SetRow(child, Grid.GetRow(child) + 1);
        settings.Children.Add(guide);
        // Advanced tools start hidden each time this runs.
        SetAdvancedTools(false);
    }
}
