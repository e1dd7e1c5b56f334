using System.IO;
using System.Text.Json;
using WinForms = System.Windows.Forms;

/// <summary>
/// The --coin-window-fixture process of the CoinPoker capture check: two real top-level windows
/// with the same title, class and executable, as two CoinPoker tables look to OBS. Windows Forms
/// is used because both forms share one window class, while each WPF window registers its own.
/// </summary>
public static class CoinWindowFixture
{
    public static void Run(string path)
    {
        var forms = Enumerable.Range(0, 2).Select(i => new WinForms.Form { Text = "CoinPoker QA · Mesa", StartPosition = WinForms.FormStartPosition.Manual, Left = 40 + i * 420, Top = 40, Width = 400, Height = 300 }).ToArray();
        foreach (var form in forms) form.Show();
        // The handle file is written last and moved into place, so the checker never reads it
        // before both windows exist.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(forms.Select(f => (long)f.Handle).ToArray()));
        File.Move(temp, path, true);
        // The windows keep answering WM_SETTEXT and WM_GETTEXT until the checker kills the process.
        WinForms.Application.Run();
    }
}
