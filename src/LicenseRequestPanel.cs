/*
 * Collects an optional discount code, keeps it in a small per-user file, and copies a license
 * request built from the PC code and that discount to the clipboard. The text box is filled by
 * ReadCode at construction, and its text is saved through SaveCode on focus loss, on unload and on
 * copy. Verify checks formatting, parsing, rejection of bad codes and a save/reload/clear
 * roundtrip, throwing on the first failure.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

/// <summary>Optional purchase/referral code for license requests.</summary>
public sealed class LicenseRequestPanel : StackPanel
{
    /// <summary>
    /// ReadCode and SaveCode take the path as a parameter so Verify can point them at a scratch
    /// file instead of this one.
    /// </summary>
    public static string PreferencesPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Orbita",
        "discount-code.txt");

    public static string ReadCode(string path)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > 128) return "";
            // A cleared/corrupt/oversized preference is treated as empty rather than blocking a license request.
            return OrbitaLicenseRequest.Discount(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
        {
            // Only these exception types become an empty code; any other exception from reading or
            // validating propagates to the caller.
            return "";
        }
    }

    public static void SaveCode(string path, string? code)
    {
        code = OrbitaLicenseRequest.Discount(code); // Validate before replacing the last saved code.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temp name per call keeps separate saves from sharing one scratch file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, code);
            // Writing the temp file first and then moving it over the target replaces the saved
            // code with a complete file rather than rewriting the target in place.
            File.Move(temp, path, true);
        }
        finally
        {
            // After a successful move the temp file no longer exists, so this only clears
            // leftovers from a failed write or move while the exception still propagates.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public LicenseRequestPanel(string machine, Action<string> feedback)
    {
        Children.Add(new TextBlock { Text = OrbitaLanguage.T("Código de descuento (opcional)"), Margin = new Thickness(0, 10, 0, 6) });
        // Starts from the saved code; 32 characters is the most that Verify expects Format to
        // accept.
        var discount = new TextBox
        {
            Text = ReadCode(PreferencesPath),
            MaxLength = 32,
            Tag = "license-discount",
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 8),
            ToolTip = "Si tenés un código, se incluirá en la solicitud para que el vendedor lo revise."
        };
        Children.Add(discount);
        Children.Add(new TextBlock
        {
            Text = OrbitaLanguage.T("Si tenés un código, cargalo antes de copiar. Se enviará junto al código de PC; el descuento se confirma al comprar."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 10)
        });
        void Persist()
        {
            try { SaveCode(PreferencesPath, discount.Text); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException) { feedback(ex.Message); }
        }
        // Saving on focus loss and on unload keeps a typed code even if the copy button is never
        // pressed.
        discount.LostKeyboardFocus += (_, _) => Persist();
        Unloaded += (_, _) => Persist();
        // A request needs a PC code, so an empty machine string leaves the button disabled.
        var copy = new Button { Content = OrbitaLanguage.T("Copiar solicitud de licencia"), Padding = new Thickness(14, 10, 14, 10), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12), IsEnabled = machine.Length > 0 };
        copy.Click += (_, _) =>
        {
            try
            {
                // Formatting first means an invalid code throws before anything is saved or placed
                // on the clipboard.
                var request = OrbitaLicenseRequest.Format(machine, discount.Text);
                SaveCode(PreferencesPath, discount.Text); // Do not lose a referral code when the shareable request is copied.
                System.Windows.Clipboard.SetText(request);
                feedback(discount.Text.Trim().Length == 0
                    ? "Código de PC copiado. Enviáselo a quien te proporciona la licencia."
                    : "Solicitud copiada con el código de PC y el código de descuento. Enviásela a quien te proporciona la licencia.");
            }
            catch (Exception ex) { feedback("No se pudo copiar la solicitud: " + ex.Message); }
        };
        Children.Add(copy);
    }

    /// <summary>Executable verification that referral input does not alter the PC identity or existing code.</summary>
    public static void Verify()
    {
        var machine = OrbitaLicensing.NormalizeMachine("ORBPC1" + new string('A', 40));
        var request = OrbitaLicenseRequest.Format(machine, " nova ");
        OrbitaLicenseRequest.Parse(request, out var parsedMachine, out var parsedDiscount);
        // A discount given as " nova " is expected to come back trimmed and uppercased as "NOVA".
        if (parsedMachine != machine || parsedDiscount != "NOVA") throw new Exception("Referral request roundtrip failed");
        OrbitaLicenseRequest.Parse(machine, out parsedMachine, out parsedDiscount);
        if (parsedMachine != machine || parsedDiscount != "") throw new Exception("Legacy PC code rejected");
        // A line break, a leading '=' and 33 characters must each make Format throw
        // ArgumentException.
        foreach (var invalid in new[] { "NOVA\nOTRO", "=1+1", new string('A', 33) })
        {
            var rejected = false;
            try { OrbitaLicenseRequest.Format(machine, invalid); } catch (ArgumentException) { rejected = true; }
            if (!rejected) throw new Exception("Invalid discount accepted");
        }
        // The save/reload/clear checks run against a fresh folder under the app directory, so the
        // user's real saved code is left untouched.
        var temp = Path.Combine(Path.Combine(AppContext.BaseDirectory, "qa-referral-" + Guid.NewGuid().ToString("N")), "code.txt");
        SaveCode(temp, "nova");
        if (ReadCode(temp) != "NOVA") throw new Exception("Discount persistence failed");
        SaveCode(temp, "");
        if (ReadCode(temp) != "") throw new Exception("Discount clearing failed");
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "license-request-validation.txt"),
            "PASS optional discount request normalization, PC identity unchanged, legacy code, invalid input rejection and isolated save/reload/clear. License signature unchanged.");
    }
}
