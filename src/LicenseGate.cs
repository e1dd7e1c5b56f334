/*
 * Decides at startup whether the application may run, and ValidNow rechecks that decision later.
 * EnsureActivated reads the machine code and license path and accepts a license file that
 * verifies. It falls back to an online or local trial only when no file exists, and otherwise
 * shows the activation dialog. The snapshot flag instead renders that dialog to a PNG and returns
 * false. Each success sets Current and ActivePath and calls StartClock, whose start time and
 * stopwatch ValidNow passes to StillValid.
 */
using System;
using System.Linq;
using System.Windows;

public static class LicenseGate
{
    private static readonly System.Diagnostics.Stopwatch lifetime = new();
    private static long started, trialCheck;
    public static bool IsTrial => Current?.Id is "trial" or "online-trial";
    public static bool ValidNow(out string error)
    {
        // Only the local trial is reopened, at most once per 60 seconds. trialCheck is set before
        // the reopen, so a failed reopen is not retried within that window either.
        if (Current?.Id == "trial" && OrbitaLicensing.UnixNow() - trialCheck >= 60)
        {
            trialCheck = OrbitaLicensing.UnixNow();
            if (!OrbitaTrial.Open(Machine, false, out _, out error)) return false;
        }
        return OrbitaLicensing.StillValid(Current, started, lifetime.Elapsed.TotalSeconds, out error);
    }
    private static void StartClock()
    {
        started = OrbitaLicensing.UnixNow();
        lifetime.Restart();
    }
    public static OrbitaLicenseData Current { get; private set; }
    public static string ActivePath { get; private set; } = "";
    public static string Machine { get; private set; } = "";

    public static bool EnsureActivated(string[] args)
    {
        string error = "";
        // If the machine code cannot be read, Machine stays empty, the file and trial paths are
        // skipped, and the error message is shown in the dialog.
        try { Machine = OrbitaLicensing.MachineCode(); }
        catch (Exception exception) { error = exception.Message; }
        string path = OrbitaLicensing.DefaultLicensePath();
        int pathFlag = Array.IndexOf(args, "--license-file");
        // A --license-file flag with no following value is ignored.
        if (pathFlag >= 0 && pathFlag + 1 < args.Length) path = System.IO.Path.GetFullPath(args[pathFlag + 1]);
        if (args.Contains("--snapshot-activation"))
        {
            var preview = new ActivationWindow(Machine, error);
            preview.Loaded += (_, _) =>
            {
                preview.UpdateLayout();
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)preview.ActualWidth, (int)preview.ActualHeight, 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(preview);
                var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
                png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                using (var stream = System.IO.File.Create(
                    System.IO.Path.Combine(AppContext.BaseDirectory, "orbita-activation-preview.png")))
                    png.Save(stream);
                preview.Close();
            };
            preview.ShowDialog();
            return false;
        }
        // --activate-license forces the dialog even when a valid license file exists.
        bool requested = args.Contains("--activate-license");
        if (!requested && Machine.Length > 0 && OrbitaLicensing.VerifyFile(path, Machine, out var stored, out error))
        {
            ActivePath = path;
            Current = stored;
            StartClock();
            return true;
        }
        // An existing file that fails verification skips the trials and reaches the dialog with
        // VerifyFile's error.
        if (!requested && Machine.Length > 0 && !System.IO.File.Exists(path))
        {
            // When the online trial is enabled and fails, the local trial is not tried.
            if (OrbitaTrialSettings.Enabled)
            {
                if (OrbitaOnlineTrial.Open(Machine, out var online, out error))
                {
                    ActivePath = OrbitaOnlineTrial.PathName;
                    Current = online;
                    StartClock();
                    return true;
                }
            }
            else if (OrbitaTrial.Open(Machine, true, out var trial, out error))
            {
                ActivePath = OrbitaTrial.PathName;
                Current = trial;
                StartClock();
                return true;
            }
        }
        var dialog = new ActivationWindow(Machine, error);
        bool? accepted = dialog.ShowDialog();
        if (accepted != true) return false;
        // The file the dialog saved is verified again against Machine before it becomes Current.
        if (!OrbitaLicensing.VerifyFile(dialog.SavedPath, Machine, out var current, out error)) return false;
        ActivePath = dialog.SavedPath;
        Current = current;
        StartClock();
        return true;
    }
}
