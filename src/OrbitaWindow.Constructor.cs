/*
 * Sets up the main window: it applies the theme and a borderless frame, copies embedded resources
 * into a runtime folder under root, starts a hidden PowerShell bridge that talks to the window
 * through a per-process channel folder, builds the UI and tray icon, and wires events for the
 * native message hook, the polling timer, automated snapshots and shutdown. Resources must be
 * extracted before the icon is loaded or the bridge starts. With --verify-profile-design the
 * window uses a fresh folder, starts no engine, hides the tray and returns right after Build, so
 * none of the later handlers are wired.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

public sealed partial class OrbitaWindow : Window {
    public OrbitaWindow(string[] args) {
        this.args = args;
        // Each verification run gets its own GUID-named folder, so the settings file and runtime
        // copies start fresh. This must happen before runtime and the settings path are derived
        // from root below.
        if (args.Contains("--verify-profile-design")) {
            root = System.IO.Path.Combine(AppContext.BaseDirectory, "qa-profile-design-" + Guid.NewGuid().ToString("N"));
        }
        state.Preferences.Language = OrbitaLanguage.Code;
        Title = OrbitaLanguage.T("Órbita"); Width = 1500; Height = 960; MinWidth = 1000; MinHeight = 740;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new RadialGradientBrush((Color)ColorConverter.ConvertFromString("#1C152B"),
            (Color)ColorConverter.ConvertFromString("#0B0D14")) {
            GradientOrigin = new Point(0, .2),
            Center = new Point(0, .2), RadiusX = 1.2, RadiusY = 1.2
        };
        Foreground = B("#EDEAF5");
        FontFamily = new FontFamily("Segoe UI Variable Text"); FontSize = 14;
        // The whole Resources dictionary is replaced by the parsed Styles XAML, so any resource
        // added before this line would be lost.
        Resources = (ResourceDictionary)XamlReader.Parse(Styles);
        // With no window style and a zero caption height, the system title bar is gone, while the
        // 7-pixel resize border keeps the edges draggable.
        WindowStyle = WindowStyle.None;
        System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(7),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false
        });
        string runtime = System.IO.Path.Combine(root, ".orbita-runtime");
        Directory.CreateDirectory(runtime);
        // Each name is read from the manifest resource "Orbita." plus the name. A missing resource
        // throws and stops construction. File.Create overwrites copies left by an earlier launch.
        foreach (string file in new[] { "LicenseCommon.cs", "LicensePublicKey.cs", "WindowEvents.cs", "ClickGuard.cs", "engine.ps1", "orbita-features.ps1", "bridge.ps1", "orbita-logo.png", "orbita-symbol.ico", "orbita-symbol.png", "grid-ocr.ps1", "grid-overlay.html" }) {
            using Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Orbita." + file)
                ?? throw new Exception("Recurso faltante: " + file);
            using FileStream output = File.Create(System.IO.Path.Combine(runtime, file));
            resource.CopyTo(output);
        }
        Icon = LoadImage(System.IO.Path.Combine(runtime, "orbita-symbol.png"));
        // The channel folder is named after the process id, so two running instances never share
        // one.
        channel = System.IO.Path.Combine(runtime, "session-" + Environment.ProcessId);
        Directory.CreateDirectory(channel);
        ProcessStartInfo start = new("powershell.exe") {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
        };
        // ArgumentList passes each item as its own argument, so paths containing spaces need no
        // manual quoting.
        foreach (string argument in new[] { "-NoProfile", "-STA", "-ExecutionPolicy", "Bypass", "-File", System.IO.Path.Combine(runtime, "bridge.ps1"), "-channel", channel,
            "-settings", System.IO.Path.Combine(root,"orbita-settings.json"), "-licensePath", LicenseGate.ActivePath, "-ownerPid", Environment.ProcessId.ToString() }) start.ArgumentList.Add(argument);
        if (args.Contains("--verify-profile-design")) {
            engine = null;
            tray = new() { Visible = false };
            Build(runtime);
            return;
        }
        // Process.Start can return null, and this turns that case into an exception.
        engine = Process.Start(start) ?? throw new Exception("No se pudo iniciar el motor de mesas.");
        Build(runtime); ConfigureHelp();
        // Language and translations are applied again once the window has first rendered.
        ContentRendered += (_, _) => { ApplyLanguage(); TranslatePresentation(false); };
        tray = new() {
            Icon = new System.Drawing.Icon(System.IO.Path.Combine(runtime, "orbita-symbol.ico")), Text = "Órbita", Visible = true
        };
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Abrir Órbita", null, (_, _) => Restore());
        menu.Items.Add("Acomodar mesas", null, (_, _) => Send("arrange", null));
        menu.Items.Add("Pausar / reanudar", null, (_, _) => ToggleAuto());
        menu.Items.Add("Salir", null, (_, _) => Close());
        tray.ContextMenuStrip = menu; tray.DoubleClick += (_, _) => Restore(); ShowInTaskbar = true;
        StateChanged += (_, _) => UpdatePreviews(); Activated += (_, _) => UpdatePreviews(); Deactivated += (_, _) => UpdatePreviews();
        SourceInitialized += (_, _) => {
            // The window handle exists only after SourceInitialized, so the message hook and the
            // hotkey registration that rely on it run here rather than in the constructor body.
            hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            MesaNative.SetCurrentProcessExplicitAppUserModelID("Orbita.TableOrganizer.Wpf");
            System.Windows.Interop.HwndSource.FromHwnd(hwnd)?.AddHook(Hook);
            ApplyRegisteredShortcuts(state.Preferences.Shortcuts); RegisterSoundHotkeys(); };
        // Polling and profile sync run only while CheckLicenseLifetime returns true. Pages opened
        // from a card or a guide step, not from the sidebar, get their highlight and tabs here.
        timer.Tick += (_, _) => { if (CheckLicenseLifetime()) { Poll(); SyncFloatingProfiles(); TranslatePresentation(false); } UpdateWorkspaceNavigation(); };
        Loaded += (_, _) => {
            // Poll runs once straight away, so the first data does not wait for the first timer
            // tick.
            timer.Start(); Poll();
            // The extra snapshot flags take effect only when one of these three is present. For
            // example, with --snapshot-settings --verify-scale, five seconds after load the
            // settings page is shown, laid out and measured, then saved and the window closes.
            if (args.Contains("--snapshot") || args.Contains("--snapshot-settings") || args.Contains("--snapshot-session")) {
                var snapshot = new System.Windows.Threading.DispatcherTimer {
                    Interval = TimeSpan.FromSeconds(5)
                };
                snapshot.Tick += (_, _) => {
                    // Stopping first makes the snapshot tick run only once.
                    snapshot.Stop();
                    if (args.Contains("--snapshot-settings")) {
                        ShowPage(true);
                        UpdateLayout();
                        if (args.Contains("--verify-scale")) VerifyMeasuredLayout();
                    }
                    if (args.Contains("--snapshot-session")) {
                        if (args.Contains("--verify-session")) VerifySessionLifecycle();
                        ShowSessionPanel();
                        UpdateLayout();
                        if (args.Contains("--verify-report")) VerifyOperationalReport();
                    }
                    if (args.Contains("--snapshot-maximized")) {
                        WindowState = WindowState.Maximized;
                        UpdateLayout();
                        // Cards are laid out again between two layout passes, so they use the
                        // maximized size and are then measured with their new positions.
                        LayoutCards();
                        UpdateLayout();
                    }
                    if (args.Contains("--snapshot-compact")) {
                        SetSidebarCompact(true);
                        UpdateLayout();
                    }
                    if (args.Contains("--snapshot-lobbies")) {
                        ShowLobbyPanel();
                        if (args.Contains("--snapshot-lobby-custom")) { lobbyLayout.SelectedIndex = 2; }
                        UpdateLayout();
                    }
                    SaveSnapshot();
                    Close();
                };
                snapshot.Start();
            }
        };
        // Closing the window, whether from the tray's Salir item or otherwise, goes through
        // Shutdown.
        Closing += (_, _) => Shutdown();
        SizeChanged += (_, _) => LayoutCards();
        // Card layout follows both the window size and the scroll viewer size, and scrolling
        // refreshes the previews.
        scroll.SizeChanged += (_, _) => LayoutCards();
        scroll.ScrollChanged += (_, _) => UpdatePreviews();
    }
}
