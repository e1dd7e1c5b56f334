using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// Asks for a licence when neither a licence file nor the trial lets Órbita start. A licence is
/// accepted only after OrbitaLicensing.VerifyFile passes for this PC; LicenseGate verifies the
/// saved file once more.
/// </summary>
public sealed class ActivationWindow : Window
{
    readonly string machine;
    readonly TextBox pasted;
    readonly TextBlock feedback;

    /// <summary>
    /// Stays empty unless a licence passed verification and was moved into place.
    /// </summary>
    public string SavedPath { get; private set; } = "";

    static Brush Brush(string value) => (Brush)new BrushConverter().ConvertFromString(value)!;

    public ActivationWindow(string machine, string error)
    {
        this.machine = machine;
        Title = OrbitaLanguage.T("Activar Órbita"); Width = 620; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen; Background = Brush("#15111F"); Foreground = Brushes.White;
        var panel = new StackPanel { Margin = new(24) };
        Content = panel;
        panel.Children.Add(new TextBlock { Text = OrbitaLanguage.T("Activá tu licencia"), FontSize = 23, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 10) });
        if (error.Length > 0) panel.Children.Add(new TextBlock { Text = error, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#FF8A9A"), Margin = new(0, 0, 0, 12) });
        panel.Children.Add(new TextBlock { Text = OrbitaLanguage.T("Código de esta PC"), FontSize = 11, Foreground = Brush("#B9ABC9"), Margin = new(0, 0, 0, 7) });
        // Read-only but selectable, so the code can also be copied by hand.
        panel.Children.Add(new TextBox { Text = machine.Length > 0 ? machine : OrbitaLanguage.T("No disponible"), IsReadOnly = true, Padding = new(10) });
        // Created before the request panel so that panel's callback can write to it, but added to
        // the layout later, below the pasted text.
        feedback = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush("#C9B4FF"), Margin = new(0, 0, 0, 10) };
        panel.Children.Add(new LicenseRequestPanel(machine, text => feedback.Text = text));
        panel.Children.Add(new TextBlock { Text = OrbitaLanguage.T("Elegí el archivo de licencia que recibiste o pegá su contenido."), TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8) });
        pasted = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, Padding = new(10), Margin = new(0, 0, 0, 10) };
        panel.Children.Add(pasted);
        panel.Children.Add(feedback);
        var actions = new WrapPanel();
        actions.Children.Add(Btn("Elegir archivo…", Pick));
        actions.Children.Add(Btn("Activar texto pegado", () => Accept(pasted.Text)));
        // Setting DialogResult closes the window, so leaving here ends activation without saving
        // anything.
        actions.Children.Add(Btn("Salir", () => DialogResult = false));
        panel.Children.Add(actions);
    }

    Button Btn(string label, Action action)
    {
        var b = new Button { Content = OrbitaLanguage.T(label), Background = Brush("#292337"), Foreground = Brushes.White, BorderBrush = Brush("#554168"), Margin = new(0, 6, 10, 0), Padding = new(14, 9, 14, 9), Height = 40 };
        b.Click += (_, _) => action(); return b;
    }

    void Pick()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = OrbitaLanguage.T("Licencia de Órbita") + " (*.orbita-license)|*.orbita-license|" + OrbitaLanguage.T("Todos los archivos") + " (*.*)|*.*" };
        // A cancelled dialog changes nothing and keeps the window open.
        if (dialog.ShowDialog(this) != true) return;
        try { Accept(File.ReadAllText(dialog.FileName)); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { feedback.Text = "No se pudo leer el archivo: " + ex.Message; }
    }

    /// <summary>
    /// The text is written to a temp file beside the licence path and verified there, so only a
    /// licence that passes replaces the saved one, in one move.
    /// </summary>
    void Accept(string text)
    {
        var target = OrbitaLicensing.DefaultLicensePath();
        // The temp file sits in the licence's own folder, so the move below replaces the saved
        // licence in one step. The GUID keeps two attempts from sharing a file.
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Pasted text often carries blank lines or spaces around it, so the file holds the
            // trimmed text.
            File.WriteAllText(temp, text.Trim());
            // Verified against this PC's code before the move, so a failing licence leaves any
            // saved licence untouched.
            if (!OrbitaLicensing.VerifyFile(temp, machine, out _, out var error)) { feedback.Text = error; return; }
            File.Move(temp, target, true);
            SavedPath = target;
            DialogResult = true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { feedback.Text = "No se pudo guardar la licencia: " + ex.Message; }
        finally
        {
            // After a successful move the temp is gone already. On a failed check or any exception
            // it is removed here.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
