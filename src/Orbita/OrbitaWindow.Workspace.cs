/*
 * Builds the sidebar and tab navigation for the window's workspace pages, plus the home and
 * streaming pages that render into a shared body panel. BuildWorkspace fills the sidebar once and
 * sets workspaceReady. After that, UpdateWorkspaceNavigation works out the active section from
 * which panels are visible, highlights the matching sidebar entry and rebuilds the tab strip. Page
 * builders call BeginWorkspace first, which collapses other panels, clears workspaceBody and
 * refreshes navigation, and then add cards built by WorkspaceCard and WorkspaceActions. The
 * streaming page can pull a screenshot of OBS's current program scene through the connection's
 * request API.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>Inicio funcional: todas las acciones usan los paneles existentes.</summary>
public sealed partial class OrbitaWindow
{
    /// <summary>
    /// Clearing sidebarNav first means the sidebar ends up holding only the group headers and
    /// buttons added here, followed by manualNav.
    /// </summary>
    private void BuildWorkspace(Grid body)
    {
        body.Children.Add(workspacePanel);
        var layout = workspacePanel.Children;
        var workspaceScroll = new ScrollViewer { Content = workspaceBody, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        layout.Add(workspaceScroll);
        ((Panel)pageSubtitle.Parent).Children.Add(workspaceTabs);
        sidebarNav.Children.Clear();
        // Each header is both shown in the sidebar and recorded in sidebarExpandedOnly.
        void Group(string text) { var header = Text(text, 9, "#8C7EAA", true); header.Margin = new Thickness(14, 18, 0, 10); sidebarNav.Children.Add(header); sidebarExpandedOnly.Add(header); }
        Group("ESPACIO DE TRABAJO"); AddWorkspaceNavButton("home","🏠","Inicio", ShowHomeWorkspace);
        AddWorkspaceNavButton("tables","🃏","Mesas", () => ShowPage(false)); AddWorkspaceNavButton("stream","📡","Streaming", ShowStreamingWorkspace);
        AddWorkspaceNavButton("grid","🏆","Torneos", ShowTournamentGrid); AddWorkspaceNavButton("media","📷","Capturas y videos", ShowStudyPanel);
        AddWorkspaceNavButton("stats","📊","Estadísticas", ShowTournamentHistory); AddWorkspaceNavButton("sounds","🔊","Sonidos", ShowSoundboard);
        Group("PERSONALIZACIÓN"); AddWorkspaceNavButton("settings","⚙","Preferencias", () => ShowPage(true));
        // manualNav has to be detached from its current panel first, because WPF throws when an
        // element that still has a logical parent is added to another panel.
        if (manualNav.Parent is Panel manualOwner) manualOwner.Children.Remove(manualNav);
        sidebarNav.Children.Add(manualNav); workspaceNav["help"] = manualNav;
        // workspaceReady is set last, so any UpdateWorkspaceNavigation call made before this point
        // returns without doing anything.
        workspaceReady = true; UpdateWorkspaceNavigation();
    }
    /// <summary>
    /// Checks run in a fixed priority order, and the first visible match wins. For example, if
    /// historyPanel and mosaicPanel are both visible, the result is "stats" because that check
    /// comes first. The workspace panel returns whichever page key BeginWorkspace stored, and the
    /// method falls back to "tables" when no listed panel is visible.
    /// </summary>
    private string WorkspaceSection()
    {
        if (workspacePanel.Visibility == Visibility.Visible) return workspacePage;
        if (settings.Visibility == Visibility.Visible) return "settings";
        if (session.Visibility == Visibility.Visible || sessionPanel.Visibility == Visibility.Visible || lobbyPanel.Visibility == Visibility.Visible) return "tables";
        if (tournamentGridPanel.Visibility == Visibility.Visible) return "grid";
        if (studyPanel.Visibility == Visibility.Visible || streamMomentsPanel.Visibility == Visibility.Visible) return "media";
        if (historyPanel.Visibility == Visibility.Visible || handsPanel.Visibility == Visibility.Visible) return "stats";
        if (mosaicPanel.Visibility == Visibility.Visible || overlayGalleryPanel.Visibility == Visibility.Visible) return "stream";
        if (soundPanel.Visibility == Visibility.Visible) return "sounds";
        return "tables";
    }
    private void UpdateWorkspaceNavigation()
    {
        if (!workspaceReady) return;
        void Tab(string label, Action action, bool selected)
        {
            // A tab click runs its action and then refreshes navigation, so the highlighted tab
            // follows the panel that was just shown.
            var button = Btn(label, () => { action(); UpdateWorkspaceNavigation(); }, false);
            button.MinHeight = 34; button.Padding = new Thickness(12, 7, 12, 7);
            button.FontSize = 12; button.Margin = new Thickness(0,0,8,0);
            button.Background = selected ? B("#6F4AAD") : B("#211C2E"); workspaceTabs.Children.Add(button);
        }
        // The key combines the section with the visibility of each sub-panel. Switching tabs
        // inside one section still changes it: going from Biblioteca to Videos y marcas turns
        // "media:True:…:False:…" into "media:False:…:True:…", which forces a rebuild.
        var state = WorkspaceSection() + ":" + (studyPanel.Visibility == Visibility.Visible) + ":" + (sessionPanel.Visibility == Visibility.Visible) + ":" + (lobbyPanel.Visibility == Visibility.Visible) + ":" + (handsPanel.Visibility == Visibility.Visible) + ":" + (streamMomentsPanel.Visibility == Visibility.Visible) + ":" + (mosaicPanel.Visibility == Visibility.Visible) + ":" + (overlayGalleryPanel.Visibility == Visibility.Visible);
        var current = WorkspaceSection();
        // When nothing relevant has changed, all restyling and tab rebuilding is skipped, so
        // repeated calls cost little.
        if (state == workspaceNavKey) return;
        foreach (var item in workspaceNav)
            item.Value.Background = item.Key == current ? new LinearGradientBrush(Color.FromRgb(102,69,151), Color.FromRgb(54,36,80), 0) : Brushes.Transparent;
        // The automatic control is shown only while the tables section is active.
        automatic.Visibility = current == "tables" ? Visibility.Visible : Visibility.Collapsed;
        foreach (var item in workspaceNav)
            item.Value.BorderBrush = item.Key == current ? B("#A783E7") : Brushes.Transparent;
        // The key is stored before the tabs are rebuilt. Sections with no branch below, such as
        // home, grid, sounds and settings, are left with an empty tab strip.
        workspaceNavKey = state;
        workspaceTabs.Children.Clear();
        if (current == "tables")
        {
            Tab("Mesas abiertas", () => ShowPage(false), session.Visibility == Visibility.Visible);
            Tab("Mi sesión", ShowSessionPanel, sessionPanel.Visibility == Visibility.Visible);
            Tab("Lobbys", ShowLobbyPanel, lobbyPanel.Visibility == Visibility.Visible);
            // This tab opens settings at tab index 1 and is never marked as selected. The null
            // check covers settingsTabs not being created yet.
            Tab("Diseños y perfiles", () => { ShowPage(true); if (settingsTabs is not null) settingsTabs.SelectedIndex = 1; }, false);
        }
        if (current == "stream")
        {
            // The resume tab appears only when the stored setup is not completed and its file
            // exists on disk.
            if (!ReadStreamSetup().Completed && File.Exists(StreamingSetupPath)) Tab("Retomar configuración", ShowStreamSetup, false);
            // Within the stream section, a visible workspacePanel means the streaming page itself
            // is showing, so that tab is the selected one.
            Tab("Vista del stream", ShowStreamingWorkspace, workspacePanel.Visibility == Visibility.Visible);
            Tab("Principal y miniaturas", ShowStreamMosaic, mosaicPanel.Visibility == Visibility.Visible);
            Tab("Overlays", ShowOverlayGallery, overlayGalleryPanel.Visibility == Visibility.Visible);
            Tab("Conexión", OpenStreamingSettings, false);
        }
        if (current == "media")
        {
            Tab("Biblioteca", ShowStudyPanel, studyPanel.Visibility == Visibility.Visible);
            Tab("Videos y marcas", ShowStreamMoments, streamMomentsPanel.Visibility == Visibility.Visible);
        }
        if (current == "stats")
        {
            Tab("Torneos", ShowTournamentHistory, historyPanel.Visibility == Visibility.Visible);
            Tab("Manos", ShowHandAnalysis, handsPanel.Visibility == Visibility.Visible);
        }
    }
    /// <summary>
    /// Only buttons whose content is a two-column grid are changed. In compact mode the first
    /// column takes the full width, the second shrinks to zero and its child is collapsed. Expanded
    /// mode restores a 30-pixel first column and a star-sized second column.
    /// </summary>
    private void ApplyWorkspaceCompact(bool compact)
    {
        foreach (var button in workspaceNav.Values)
            if (button.Content is Grid grid && grid.ColumnDefinitions.Count == 2)
            {
                grid.ColumnDefinitions[0].Width = compact ? new GridLength(1, GridUnitType.Star) : new GridLength(30);
                grid.ColumnDefinitions[1].Width = compact ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
                grid.Children[1].Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
                button.Padding = compact ? new Thickness(0) : new Thickness(14, 0, 14, 0);
            }
    }
    /// <summary>
    /// Every workspace page starts here. Other panels are hidden first so that only workspacePanel
    /// stays visible for WorkspaceSection.
    /// </summary>
    private void BeginWorkspace(string key, string title, string subtitle)
    {
        HideStudy();
        sessionPanel.Visibility = lobbyPanel.Visibility = settings.Visibility = session.Visibility = Visibility.Collapsed;
        // The page key must be stored before UpdateWorkspaceNavigation runs, because
        // WorkspaceSection returns it while workspacePanel is visible.
        workspacePage = key;
        workspacePanel.Visibility = Visibility.Visible;
        workspaceBody.Children.Clear();
        // Only the home page gets the workspace eyebrow. Every other key shows the streaming
        // eyebrow.
        pageEyebrow.Text = key == "home" ? "ÓRBITA · ESPACIO DE TRABAJO" : "OBS · STREAMLABS · MESAS EN VIVO";
        pageTitle.Text = title; pageSubtitle.Text = subtitle;
        UpdateWorkspaceNavigation();
        UpdatePreviews();
    }
    /// <summary>
    /// The title is always added, but the description block is skipped when the description is
    /// empty. Controls are stacked in the order given.
    /// </summary>
    private Border WorkspaceCard(string title, string description, params UIElement[] controls)
    {
        var panel = new StackPanel();
        panel.Children.Add(Text(title, 20, "#EEE4FF", true));
        if (description.Length > 0) panel.Children.Add(new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap, Foreground = B("#B2A4C5"), Margin = new Thickness(0, 8, 0, 18) });
        foreach (var control in controls) panel.Children.Add(control);
        return new Border { Child = panel, Padding = new Thickness(24), CornerRadius = new CornerRadius(18), Margin = new Thickness(0, 0, 0, 20), Background = new LinearGradientBrush(Color.FromRgb(38,31,51), Color.FromRgb(23,20,33),90), BorderBrush = B("#4F3D66"), BorderThickness = new Thickness(1) };
    }
    private WrapPanel WorkspaceActions(params (string Label, Action Action)[] actions)
    {
        var row = new WrapPanel();
        // Only the first button in the row receives true as Btn's third argument, because the row
        // is still empty when it is created.
        foreach (var action in actions) row.Children.Add(Btn(action.Label, action.Action, row.Children.Count == 0));
        return row;
    }
    /// <summary>
    /// SetAdvancedTools(true) runs before tab index 5 is selected. The null check covers
    /// settingsTabs being absent.
    /// </summary>
    private void OpenStreamingSettings() { ShowPage(true); SetAdvancedTools(true); if (settingsTabs is not null) settingsTabs.SelectedIndex = 5; }
    private void ShowHomeWorkspace()
    {
        BeginWorkspace("home", "Todo listo para tu próxima sesión.", "Organizá las mesas, prepará el stream y revisá tus resultados desde un solo lugar.");
        workspaceBody.Children.Add(WorkspaceCard("Juego y organización", "Abrí tus salas, elegí el diseño y dejá tus mesas en orden.", WorkspaceActions(("🃏 Mesas abiertas", () => ShowPage(false)), ("Diseños y perfiles", () => { ShowPage(true); if (settingsTabs is not null) settingsTabs.SelectedIndex = 1; }), ("Mi sesión", ShowSessionPanel), ("Configurar paso a paso", StartGuidedSetup))));
        // The description reflects the OBS connection state at the moment the page is built, and
        // it only changes when the page is built again.
        workspaceBody.Children.Add(WorkspaceCard("Tu transmisión", obs?.Connected == true ? BroadcastName + " conectado. Elegí qué querés mostrar o guardar." : "Conectá OBS Studio o Streamlabs Desktop para mostrar tus mesas. Los videos automáticos usan el búfer de OBS.", WorkspaceActions(("📡 Abrir streaming", ShowStreamingWorkspace), ("Configurar stream paso a paso", StartStreamSetup), ("🏆 Grilla y premios", ShowTournamentGrid), ("📷 Capturas y videos", ShowStudyPanel))));
        workspaceBody.Children.Add(WorkspaceCard("Análisis y herramientas", "Importá tus historiales, revisá manos y tené tus sonidos a mano.", WorkspaceActions(("Estadísticas de torneos", ShowTournamentHistory), ("Análisis de manos", ShowHandAnalysis), ("🔊 Sonidos", ShowSoundboard), ("Manual de uso", OpenUserManual))));
    }
    private void ShowStreamingWorkspace()
    {
        BeginWorkspace("stream", "Tu transmisión, bajo control.", "Elegí la mesa principal, prepará miniaturas y guardá los mejores momentos.");
        workspaceBody.Children.Add(WorkspaceCard("Mesas del stream", obs?.Connected == true ? "Conectado a " + BroadcastName : "Elegí y conectá OBS Studio o Streamlabs Desktop para empezar.", WorkspaceActions(("Conexión y fuente", OpenStreamingSettings), ("Configuración guiada", StartStreamSetup), ("Principal y miniaturas", ShowStreamMosaic), ("Volver a una sola mesa", () => ReturnFromMosaic()), ("Elegir mesa en vivo", () => ShowPage(false)))));
        var preview = new Image { Stretch = Stretch.Uniform, MaxHeight = 330, Margin = new Thickness(0,0,0,18) };
        var notice = Text("Actualizá para consultar la salida Programa de OBS. En Streamlabs comprobala en su ventana.", 12, "#B1A0C4", false);
        // The handler reports every failure by writing its message into the notice text instead of
        // letting the exception escape.
        workspaceBody.Children.Add(WorkspaceCard("Vista del stream", "Muestra la salida real de OBS, con tu cámara y overlays.", notice, preview, Btn("Actualizar vista del stream", async () => {
            try
            {
                // Preconditions are thrown as IOException so they reach the same catch block and
                // show up as readable messages.
                if (obs?.Connected != true) throw new IOException("Conectá OBS Studio primero.");
                if (obs is StreamlabsConnection) throw new IOException("La vista local está disponible en OBS Studio. Revisá la salida al aire directamente en Streamlabs.");
                // Two requests run in sequence: one reads the current program scene name, and the
                // next asks for a 900-pixel-wide PNG screenshot of that scene.
                var scene = await obs.Request("GetCurrentProgramScene", null);
                var image = await obs.Request("GetSourceScreenshot", new { sourceName = scene.GetProperty("currentProgramSceneName").GetString(), imageFormat = "png", imageWidth = 900 });
                // imageData arrives as a data URI, so only the text after the first comma is
                // Base64. If there is no comma, the response is rejected before any decoding.
                var encoded = image.GetProperty("imageData").GetString() ?? ""; int i = encoded.IndexOf(',');
                if (i < 0) throw new IOException("OBS no devolvió una imagen válida.");
                using var stream = new MemoryStream(Convert.FromBase64String(encoded[(i + 1)..]));
                // The OnLoad cache option reads the whole stream during EndInit, so the image
                // stays usable after the using statement disposes the stream. Freeze then makes
                // the bitmap read-only.
                var bitmap = new System.Windows.Media.Imaging.BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bitmap.StreamSource = stream; bitmap.EndInit(); bitmap.Freeze();
                preview.Source = bitmap; notice.Text = "Salida Programa · imagen al aire";
            }
            catch (Exception exception) { notice.Text = exception.Message; }
        }, false)));
        // SaveReplayVideo is called with null here.
        workspaceBody.Children.Add(WorkspaceCard("Accesos de transmisión", "Guardar video automático requiere OBS. En Streamlabs, usá su replay e importá el archivo.", WorkspaceActions(("Guardar esta mano", () => SaveReplayVideo(null)), ("Configurar videos y marcas", ShowStreamMoments), ("Overlays PNG", ShowOverlayGallery), ("Torneos y premios", ShowTournamentGrid))));
    }
}
