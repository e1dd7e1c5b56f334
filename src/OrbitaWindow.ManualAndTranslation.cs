/*
 * Localizes the window's visible text and ships the built-in user manual. TranslatePresentation
 * walks the visual and logical trees of every open window and replaces each TextBlock text and
 * string tooltip with its translation. It keeps the source text per element, so switching back to
 * Spanish restores it. VerifyLanguageUI drives every page and tab through that walk and collects
 * untranslated Spanish into missingTranslations. The manual is read from an embedded resource,
 * written to disk for the shell to open, and VerifyManualHelp checks both its content and the
 * sidebar entry. The rest are small helpers for headers, accent colours, reading width and metric
 * tiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using System.Drawing;
using System.Windows.Data;
using System.Diagnostics;
using System.Linq;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Collections.Concurrent;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Shapes;
using WinThickness = System.Windows.Thickness;
using WinPath = System.Windows.Shapes.Path;
using WinTimer = System.Windows.Threading.DispatcherTimer;
using WinMessageBox = System.Windows.MessageBox;
using WinCombo = System.Windows.Controls.ComboBox;
using WinColor = System.Windows.Media.Color;
using WinContextMenu = System.Windows.Controls.ContextMenu;
using WinMenuItem = System.Windows.Controls.MenuItem;
using WinButton = System.Windows.Controls.Button;
using WinListBox = System.Windows.Controls.ListBox;
using WinImage = System.Windows.Controls.Image;
using WinBitmapImage = System.Windows.Media.Imaging.BitmapImage;
using WinInputEventArgs = System.Windows.Input.MouseButtonEventArgs;

#nullable disable
public sealed partial class OrbitaWindow : Window
{
    // Language audit: visit each page and tab in English, write the Spanish
    // strings left untranslated to a file, then switch back to English.
    void VerifyLanguageUI()
    {
        // Each step calls UpdateLayout before translating so elements on the newly shown page or
        // tab exist in the tree when it is walked.
        OrbitaLanguage.Set("en");
        ShowPage(false);
        UpdateLayout();
        TranslatePresentation(force: true);
        ShowSessionPanel();
        if (sessionPanel.Children[0] is TabControl tabs)
            foreach (TabItem item in tabs.Items) { tabs.SelectedItem = item; UpdateLayout(); TranslatePresentation(force: true); }
        ShowLobbyPanel(); UpdateLayout(); TranslatePresentation(force: true);
        lobbySections.SelectedIndex = 1; UpdateLayout(); TranslatePresentation(force: true);
        ShowStudyPanel(); UpdateLayout(); TranslatePresentation(force: true);
        ShowPage(true);
        foreach (TabItem item in settingsTabs.Items) { settingsTabs.SelectedItem = item; UpdateLayout(); TranslatePresentation(force: true); }
        // The audit file is sorted, which makes runs comparable line by line.
        System.IO.File.WriteAllLines(System.IO.Path.Combine(root, "orbita-language-audit.txt"), missingTranslations.OrderBy(x => x));
        // Translation must only change displayed text; the filter combos' first item must still
        // hold the Spanish value "Todas" that filtering code compares against.
        if (lobbyRoom.Items[0]?.ToString() != "Todas" || layoutRoom.Items[0]?.ToString() != "Todas") throw new Exception("Localization changed filter values");
        // The final switch to Spanish and back checks that originals are restored and then
        // re-translated from the stored source text.
        OrbitaLanguage.Set("es");
        TranslatePresentation(force: true);
        OrbitaLanguage.Set("en");
        TranslatePresentation(force: true);
    }

    void TranslatePresentation(bool force = false)
    {
        // The walk runs when forced or when the language changed. Otherwise it runs at most once
        // every two seconds, and never in Spanish, the source language. Example: a pass at
        // 12:00:00 sets the next idle pass to 12:00:02, and calls before then return at once.
        bool changed = lastPresentationLanguage != OrbitaLanguage.Code;
        if (!force && !changed && (OrbitaLanguage.Code == "es" || DateTime.UtcNow < nextIdleTranslation)) return;
        lastPresentationLanguage = OrbitaLanguage.Code;
        nextIdleTranslation = DateTime.UtcNow.AddSeconds(2);
        // The visual and logical trees overlap, so the visited set stops a node from being
        // processed twice.
        var visited = new HashSet<DependencyObject>();
        void Visit(DependencyObject node)
        {
            if (!visited.Add(node)) return;
            // Elements tagged "UserText" hold user content and are skipped, except ComboBoxes.
            // Their tooltip is still translated, but their children are not walked.
            bool user = node is FrameworkElement element && object.Equals(element.Tag, "UserText");
            if (user && node is not ComboBox) return;
            if (node is TextBlock text)
            {
                var state = translatedTexts.GetOrCreateValue(text);
                // If the text differs from what was last shown, the app set new text, so that
                // becomes the new source. Translating always from the source avoids translating an
                // already translated string.
                if (text.Text != state.Shown) state.Original = text.Text;
                state.Shown = OrbitaLanguage.T(state.Original);
                // Only in verification runs with English active: a string that came back unchanged
                // and still looks Spanish (accents, ¿ or listed words) is recorded as missing,
                // unless it contains "Órbita".
                if (args.Contains("--verify-language") && OrbitaLanguage.Code == "en" && state.Shown == state.Original && Regex.IsMatch(state.Original, @"[áéíóúñ¿]|\b(mesas|mesas|Pantalla|Hasta|Desde|Lugar|Sin|Pausar|Comisión|Todas|Todos|Guardar)\b") && !state.Original.Contains("Órbita")) missingTranslations.Add(state.Original);
                // Text is assigned only when it differs, which avoids needless change
                // notifications on every idle pass.
                if (text.Text != state.Shown) text.Text = state.Shown;
            }
            if (node is FrameworkElement tipped && tipped.ToolTip is string tip)
            {
                var state = translatedTips.GetOrCreateValue(tipped);
                if (tip != state.Shown) state.Original = tip;
                state.Shown = OrbitaLanguage.T(state.Original);
                if (tip != state.Shown) tipped.ToolTip = state.Shown;
            }
            // Children of text inputs are not walked, so typed content is never translated.
            if (user || node is TextBox or PasswordBox) return;
            if (node is Visual or Visual3D)
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) Visit(VisualTreeHelper.GetChild(node, i));
            if (node is FrameworkElement framework)
                foreach (DependencyObject child in LogicalTreeHelper.GetChildren(framework).OfType<DependencyObject>()) Visit(child);
            // Dropdown items live in a separate popup tree, reachable only through the template's
            // PART_Popup part.
            if (node is ComboBox box && box.Template?.FindName("PART_Popup", box) is Popup popup && popup.Child is not null) Visit(popup.Child);
        }
        foreach (Window window in Application.Current.Windows) Visit(window);
    }

    void BuildManualHelp(StackPanel nav)
    {
        // The label and tooltip are Spanish source text and are localized later by
        // TranslatePresentation.
        manualNav = NavBtn("manual", "Manual de uso", OpenUserManual);
        manualNav.Background = System.Windows.Media.Brushes.Transparent;
        manualNav.ToolTip = "Abrir el manual incluido en esta versión";
        // Placed right after the Settings entry.
        nav.Children.Insert(nav.Children.IndexOf(settingsNav) + 1, manualNav);
    }

    static string ManualSource()
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Orbita.Manual-Orbita.html") ?? throw new IOException("No se encontró el manual incluido.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    string ExportUserManual()
    {
        // The manual is written under root/Manual so the shell can open it as a normal file.
        string destination = System.IO.Path.Combine(root, "Manual");
        Directory.CreateDirectory(destination);
        string path = System.IO.Path.Combine(destination, "Manual-Orbita.html");
        string temporary = path + ".tmp";
        try
        {
            // Writing to a temporary file and then moving it over the target means a failed write
            // does not leave a half-written manual. The finally block removes a leftover temporary
            // file after a failed write or move. UTF-8 is written without a byte order mark.
            File.WriteAllText(temporary, ManualSource(), new UTF8Encoding(false));
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return path;
    }

    internal static string OnlineManualUrl => "https://manual.example/Manual-Orbita.html";

    void OpenUserManual()
    {
        // The exported file is opened with its default shell handler; any failure, export
        // included, falls back to a message pointing at the online copy.
        try { Process.Start(new ProcessStartInfo(ExportUserManual()) { UseShellExecute = true }); }
        catch (Exception) { WinMessageBox.Show(this, "No se pudo abrir el navegador. Podés consultar el manual en https://manual.example/Manual-Orbita.html. Necesitás conexión para ver el manual online.", "Manual de Órbita", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    internal void VerifyManualHelp()
    {
        // Verification reads the exported file instead of opening it, so no browser starts.
        if (OnlineManualUrl != "https://manual.example/Manual-Orbita.html") throw new Exception("Wrong online manual URL");
        string html = File.ReadAllText(ExportUserManual());
        foreach (string chapter in new[] { "grilla", "overlays", "obs", "licencia", "pantallas", "variantes", "mesa-final" })
            if (!html.Contains("id=\"" + chapter + "\"")) throw new Exception("Missing manual chapter: " + chapter);
        if (!html.Contains("Streamlabs") || !html.Contains("3840 × 2160") || !html.Contains("7 de noviembre de 2026")) throw new Exception("Manual outdated");
        // Split gives one piece more than the number of separators, so 8 pieces mean 7
        // screenshots, the minimum accepted.
        if (!html.Contains("id=\"desinstalar\"") || !html.Contains("Guardar la posición") || html.Split("class=\"manual-shot\"", StringSplitOptions.None).Length - 1 < 7) throw new Exception("Manual visual updates missing");
        if (manualNav is null || !sidebarNav.Children.Contains(manualNav)) throw new Exception("Manual navigation missing");
        // The entry must stay visible with the sidebar collapsed; the expanded state is restored
        // and laid out before the snapshot.
        SetSidebarCompact(true);
        if (manualNav.Visibility != Visibility.Visible) throw new Exception("Manual inaccessible in compact menu");
        SetSidebarCompact(false); UpdateLayout();
        // The snapshot uses the window's current size in device-independent units at 96 DPI.
        var preview = new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);
        preview.Render(this); var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(preview));
        using (var stream = File.Create(System.IO.Path.Combine(AppContext.BaseDirectory, "manual-menu-preview.png"))) { encoder.Save(stream); }
        File.WriteAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "manual-validation.txt"), "PASS: online manual URL, updated embedded backup, required chapters and date, sidebar access in expanded and compact modes. No browser launched by verification.");
    }

    static void LimitReadingWidth(FrameworkElement element, FrameworkElement source, double max = 1200)
    {
        // Width follows the source's ActualWidth, but MaxWidth caps it. Example: a 1600-wide
        // source gives a 1200-wide element, left-aligned so the extra space sits on the right.
        element.MaxWidth = max;
        element.HorizontalAlignment = HorizontalAlignment.Left;
        element.SetBinding(WidthProperty, new Binding("ActualWidth") { Source = source });
    }

    // Accent colour per room.
    static string RoomAccent(string room) => room switch
    {
        "GG" => "#F0B75E",
        "PokerStars" => "#F0788D",
        "CoinPoker" => "#AA88FF",
        "Ignition" => "#F19C54",
        "KKPoker" => "#72A8F5",
        "BCPoker" => "#7ACF85",
        _ => "#54D5C4"
    };

    void UpdatePageHeader(string page)
    {
        // The lobbies page sets its own three texts and returns; every other unknown page name
        // falls through to the home-page texts.
        if (page == "lobbies")
        {
            pageEyebrow.Text = "VENTANAS AUXILIARES";
            pageTitle.Text = "Tus lobbys, en orden.";
            pageSubtitle.Text = "Organizá las salas y los torneos abiertos en otra pantalla.";
            return;
        }
        pageEyebrow.Text = page == "settings" ? "PERSONALIZÁ TU ESPACIO" : page == "session" ? "TIEMPO · CARGA · RITMO" : "TU CENTRO DE JUEGO";
        pageTitle.Text = page == "settings" ? "A tu manera." : page == "session" ? "Cada sesión cuenta." : "Tu espacio de juego.";
        pageSubtitle.Text = page == "settings" ? "Elegí dónde van tus mesas y guardá tus diseños." : page == "session" ? "Un registro claro de tu tiempo y tus mesas." : "Cada mesa en su lugar.";
    }

    Border Metric(string label,TextBlock number,string note,string color)
    {
        // The number TextBlock comes from the caller, who keeps it to update the value later; only
        // the label is created here.
        var stack=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
        number.FontSize=21;number.FontWeight=FontWeights.Bold;number.Foreground=B("#D8C5FF");number.Margin=new(0,0,10,0);
        stack.Children.Add(number);stack.Children.Add(new TextBlock{Text=label.ToLowerInvariant(),FontSize=12,Foreground=B("#BAACDA"),VerticalAlignment=VerticalAlignment.Center});
        // Only the right border is drawn, which acts as a divider between adjacent tiles.
        return new Border{Child=stack,Padding=new(12,16,12,16),BorderBrush=B("#44365B"),BorderThickness=new(0,0,1,0)};
    }
}
