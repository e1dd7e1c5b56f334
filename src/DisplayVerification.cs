using System.IO;
using System.Windows.Forms;

/// <summary>
/// --verify-display: checks what the layouts rest on, without a window or licence. Monitors are
/// identified by Screen.DeviceName (MonitorInfo.Id, LayoutBounds), so names must be unique, and
/// slot fractions are taken of WorkingArea or Bounds, so the working area must lie on the screen.
/// Writes display-validation.txt next to the program and throws on the first failure.
/// </summary>
public static class DisplayVerification
{
    public static void Run()
    {
        var screens = Screen.AllScreens; var lines = new List<string>(); string failure = "";
        if (screens.Length == 0) failure = "No hay pantallas conectadas.";
        else if (screens.Select(s => s.DeviceName).Distinct().Count() != screens.Length || screens.Any(s => string.IsNullOrEmpty(s.DeviceName))) failure = "Dos pantallas comparten el mismo nombre.";
        else if (screens.Count(s => s.Primary) != 1) failure = "No hay una única pantalla principal.";
        foreach (var screen in screens)
        {
            lines.Add($"{screen.DeviceName} · {(screen.Primary ? "principal" : "secundaria")} · pantalla {screen.Bounds} · área de trabajo {screen.WorkingArea}");
            if (!screen.Bounds.Contains(screen.WorkingArea) || screen.WorkingArea.Width <= 0 || screen.WorkingArea.Height <= 0) failure = $"{screen.DeviceName}: el área de trabajo queda fuera de la pantalla.";
        }
        lines.Insert(0, failure.Length == 0 ? "PASS: nombres de pantalla únicos, una principal y áreas de trabajo dentro de la pantalla." : "FAIL: " + failure);
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "display-validation.txt"), lines);
        if (failure.Length > 0) throw new InvalidOperationException(failure);
    }
}
