/*
 * Starts the app in one of two ways. A verification or preview flag runs a single check in a
 * throwaway window and reports failures through a text file and the exit code. Without such a
 * flag, Main takes a single-instance mutex, passes the license gate and runs the main window until
 * it closes. Flags are tested in a fixed order and the first match returns, so at most one check
 * runs per launch. The check windows are built with "--verify-profile-design" instead of the real
 * arguments, except in the profile-design check itself.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

public static class Program {
  [STAThread] public static void Main(string[] args) {
    // The fixture mode reads the argument that follows the flag and runs without creating a WPF
    // application.
    if (args.Contains("--coin-window-fixture")) {
      CoinWindowFixture.Run(args[Array.IndexOf(args, "--coin-window-fixture") + 1]); return;
    }
    // Runs the asynchronous workspace check on the UI thread with no app message loop. A nested
    // dispatcher frame keeps pumping until the task ends or 45 seconds pass.
    if (args.Contains("--verify-workspace")) {
      var app = new Application(); var w = new OrbitaWindow(new[] { "--verify-profile-design" }); w.Show();
      // Installing the dispatcher context makes awaits inside VerifyWorkspaceIntegration resume on
      // the window's thread.
      try { SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(w.Dispatcher));
        var task = w.VerifyWorkspaceIntegration(); var frame = new DispatcherFrame(); var timeout = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
        // Every 20 ms the timer checks the task and the stopwatch, and stops the frame once either
        // the task has completed or more than 45 seconds have elapsed.
        var watch = Stopwatch.StartNew(); timeout.Tick += (_, _) => { if (task.IsCompleted || watch.Elapsed.TotalSeconds > 45) frame.Continue = false; };
        // A frame that ended by timeout throws TimeoutException. Otherwise GetResult rethrows any
        // failure of the task, and the catch below writes it to workspace-error.txt.
        timeout.Start(); Dispatcher.PushFrame(frame); timeout.Stop(); if (!task.IsCompleted) throw new TimeoutException("Workspace QA timed out"); task.GetAwaiter().GetResult();
      } catch (Exception error) { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "workspace-error.txt"), error.ToString()); Environment.ExitCode = 1; }
      finally { w.Close(); app.Shutdown(); } return;
    }
    if (args.Contains("--verify-hand-replay")) { HandReplayVerification.Run(); return; }
    // The mutex is declared here so the finally block at the end can dispose it; the verification
    // branches return before it is ever assigned.
    Mutex? mutex = null;
    if (args.Contains("--verify-license-request")) { LicenseRequestPanel.Verify(); return; }
    // Each checked branch follows the same shape. It builds an Application and a window, runs one
    // verifier, and on an exception writes the full text to a named file beside the executable and
    // sets exit code 1. The window is then closed and the application shut down.
    if (args.Contains("--verify-soundboard")) { var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }) { ShowActivated = false }; win.Show(); try { win.VerifySoundboard(); } catch (Exception error) { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "soundboard-validation.txt"), error.ToString()); Environment.ExitCode = 1; } win.Close(); app.Shutdown(); return; }
    // The idle check window is placed at far-off coordinates and not activated, so it runs without
    // taking focus.
    if (args.Contains("--verify-idle-performance")) { var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }) { ShowActivated = false, WindowStartupLocation = WindowStartupLocation.Manual, Left = 20000, Top = 20000 }; win.Show(); try { win.VerifyIdlePerformance(); } catch (Exception error) { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "idle-performance-error.txt"), error.ToString()); Environment.ExitCode = 1; } win.Close(); app.Shutdown(); return; }
    if (args.Contains("--verify-visual-manual")) { var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }); win.Show(); try { win.VerifyManualHelp(); } catch (Exception error) { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "manual-validation.txt"), error.ToString()); Environment.ExitCode = 1; } win.Close(); app.Shutdown(); return; }
    if (args.Contains("--verify-toolbar-options")) { var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }); win.Show(); try { win.VerifyToolbarOptions(); } catch (Exception error) { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "toolbar-options-validation.txt"), error.ToString()); Environment.ExitCode = 1; } win.Close(); app.Shutdown(); return; }
    if (args.Contains("--verify-live-title")) { var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }); win.Show(); try { win.VerifyLiveTitleContinuity(); } catch (Exception error) { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "live-title-validation.txt"), error.ToString()); Environment.ExitCode = 1; } win.Close(); app.Shutdown(); return; }
    // The coin-capture branch appends to its file rather than overwriting it, so failures from
    // several runs build up in one file.
    if (args.Contains("--verify-coin-capture")) { var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }); win.Show(); try { win.VerifyCoinCapture(); } catch (Exception error) { File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "coin-capture-validation.txt"), error.ToString()); Environment.ExitCode = 1; } win.Close(); app.Shutdown(); return; }
    // The coin-hands check takes the three arguments after its flag and never shows the window.
    if (args.Contains("--verify-coin-hands")) { var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }); try { int index = Array.IndexOf(args, "--verify-coin-hands"); win.VerifyCoinHands(args[index + 1], args[index + 2], args[index + 3]); } catch (Exception error) { File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "coin-hands-validation.txt"), error.ToString()); Environment.ExitCode = 1; } win.Close(); app.Shutdown(); return; }
    if (args.Contains("--verify-hand-stats-image")) { var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }); try { win.VerifyHandStatsImage(args[Array.IndexOf(args, "--verify-hand-stats-image") + 1]); } catch (Exception error) { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "hand-stats-image-validation.txt"), error.ToString()); Environment.ExitCode = 1; } win.Close(); app.Shutdown(); return; }
    if (args.Contains("--preview-hand-presentation")) { var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }); win.Show(); try { win.PreviewHandPresentation(args[Array.IndexOf(args, "--preview-hand-presentation") + 1]); } catch (Exception error) { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "hand-presentation-error.txt"), error.ToString()); Environment.ExitCode = 1; } win.Close(); app.Shutdown(); return; }
    if (args.Contains("--verify-hand-profits")) { var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }); win.Show(); try { win.VerifyHandProfits(args[Array.IndexOf(args, "--verify-hand-profits") + 1]); } catch (Exception error) { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "hand-profit-validation.txt"), error.ToString()); Environment.ExitCode = 1; } win.Close(); app.Shutdown(); return; }
    if (args.Contains("--verify-hands")) { var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }); win.Show(); try { win.VerifyHandAnalysis(args[Array.IndexOf(args, "--verify-hands") + 1]); } catch (Exception error) { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "hands-validation.txt"), error.ToString()); Environment.ExitCode = 1; } win.Close(); app.Shutdown(); return; }
    if (args.Contains("--verify-history")) { var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }); win.Show(); try { win.VerifyTournamentHistory(args[Array.IndexOf(args, "--verify-history") + 1]); } catch (Exception error) { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "history-validation.txt"), error.ToString()); Environment.ExitCode = 1; } win.Close(); app.Shutdown(); return; }
    // Several branches, including this one, have no catch, so an exception from the verifier ends
    // the process without a result file.
    if (args.Contains("--verify-mosaic")) { MosaicVerification.Run(); var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }); win.Show(); win.VerifyMosaicUI(); win.Close(); app.Shutdown(); return; }
    if (args.Contains("--verify-stream-moments")) { var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }); win.Show(); win.VerifyStreamMoments(); win.Close(); app.Shutdown(); return; }
    if (args.Contains("--verify-manual")) { var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }); win.Show(); win.VerifyManualHelp(); win.Close(); app.Shutdown(); return; }
    if (args.Contains("--verify-display")) { DisplayVerification.Run(); return; }
    if (args.Contains("--verify-capture-exclusion")) { var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }); win.Show(); try { win.VerifyCaptureExclusion(); } catch (Exception error) { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "capture-exclusion-validation.txt"), error.ToString()); Environment.ExitCode = 1; } win.Close(); app.Shutdown(); return; }
    if (args.Contains("--verify-obs-multi")) { ObsExactRouting.Verify(); return; }
    if (args.Contains("--verify-obs-password")) { ObsCredentialVault.Verify(); return; }
    if (args.Contains("--verify-streamlabs")) { StreamlabsVerification.Run(); var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }); win.Show(); win.VerifyBroadcastSettings(); win.Close(); app.Shutdown(); return; }
    if (args.Contains("--verify-overlays")) { var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }); win.Show(); win.VerifyOverlayGallery(); win.Close(); app.Shutdown(); return; }
    if (args.Contains("--verify-grid-formats")) { OrbitaSchedule.RoomImportVerification.Run(); return; }
    if (args.Contains("--verify-grid")) { var app = new Application(); var win = new OrbitaWindow(new[] { "--verify-profile-design" }); win.Show(); win.VerifyOriginalGrid(); win.Close(); app.Shutdown(); return; }
    // Only the profile-design check receives the real arguments, so other flags passed with it
    // reach the window.
    if (args.Contains("--verify-profile-design")) { var app = new Application(); var win = new OrbitaWindow(args); win.Show(); win.VerifyProfileDesign(); win.Close(); app.Shutdown(); return; }
    // Snapshot runs add ".Test." and the process id to the mutex name, so they never collide with
    // a running normal instance or with each other.
    string mutexName = "Orbita.Desktop.Wpf" + (args.Any(x => x.StartsWith("--snapshot")) ? ".Test." + Environment.ProcessId : "");
    // The mutex is requested with initial ownership; firstInstance is false when another process
    // already holds the same name.
    mutex = new Mutex(true, mutexName, out bool firstInstance);
    try {
      if (!firstInstance) { MessageBox.Show(OrbitaLanguage.T("Órbita ya está abierta. Buscá su ícono junto al reloj."), "Órbita"); return; }
      // The app stays alive through the license gate by using explicit shutdown; only after
      // activation succeeds does closing the main window end the app.
      try { var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown }; if (!LicenseGate.EnsureActivated(args)) { app.Shutdown(); return; } var win = new OrbitaWindow(args); app.MainWindow = win; app.ShutdownMode = ShutdownMode.OnMainWindowClose; app.Run(win); }
      catch (Exception error) { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "orbita-app-error.txt"), error.ToString()); MessageBox.Show(OrbitaLanguage.T("No se pudo iniciar Órbita. El detalle se guardó en orbita-app-error.txt.\n") + error.Message, "Órbita"); }
    } finally { mutex?.Dispose(); }
  }
}
