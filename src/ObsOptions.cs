/// <summary>
/// Connection settings of the streaming program, saved as root/orbita-obs.json or
/// root/orbita-streamlabs.json. The password is never stored in plain text: only its DPAPI form,
/// ProtectedPassword, is a property.
/// </summary>
public sealed class ObsOptions
{
    private string protectedPassword = "";
    public int Port { get; set; } = 4455;
    public string Source { get; set; } = "";
    public bool KeepSize { get; set; } = true;
    public bool RememberPassword { get; set; } = true;
    // Callers read its Length, so a null from an edited file is stored as "".
    public string ProtectedPassword { get => protectedPassword; set => protectedPassword = value ?? ""; }
    public bool StreamlabsModernCapture { get; set; } = true;
}
