using System;
using System.Windows;
using System.Windows.Controls;

public sealed partial class OrbitaWindow : Window {
    bool licenseWarned;

    /// <summary>
    /// Runs on every tick before Poll. While the licence or trial is not valid, the reason stays
    /// in the status line and polling stops; the engine is sent "exit" and the message box is
    /// shown once, and the flag is set first because ticks keep coming while it is open.
    /// </summary>
    bool CheckLicenseLifetime() {
        if (LicenseGate.ValidNow(out string error)) return true;
        status.Text = error;
        if (!licenseWarned) {
            licenseWarned = true;
            Send("exit", null);
            System.Windows.MessageBox.Show(this, error, "Licencia de Órbita", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        return false;
    }

    /// <summary>
    /// The licence part of the "Pantallas" tab. Verify runs start without activation, so Current
    /// may be null there.
    /// </summary>
    UIElement BuildLicenseInformation() {
        var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        var license = LicenseGate.Current;
        string end = license == null ? "" : DateTimeOffset.FromUnixTimeSeconds(license.Expires).ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        panel.Children.Add(Text(license == null ? "Sin licencia activa."
            : LicenseGate.IsTrial ? "Prueba gratuita hasta el " + end + "."
            : "Licencia de " + license.Customer + " (" + license.Id + "), válida hasta el " + end + ".", 13, "#EAE2FA"));
        panel.Children.Add(new TextBox { Text = "Código de PC: " + LicenseGate.Machine, IsReadOnly = true, Tag = "UserText", Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(new TextBlock { Text = "Archivo: " + LicenseGate.ActivePath, TextWrapping = TextWrapping.Wrap, Foreground = B("#A99DB7"), Tag = "UserText", Margin = new Thickness(0, 6, 0, 0) });
        panel.Children.Add(new LicenseRequestPanel(LicenseGate.Machine, CaptureFeedback));
        return new Expander { Header = "Licencia", Content = panel, Margin = new Thickness(0, 20, 0, 0) };
    }
}
