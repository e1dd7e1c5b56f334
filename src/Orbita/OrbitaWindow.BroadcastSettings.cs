/*
 * Builds and runs the broadcast settings card, where the user picks OBS Studio or Streamlabs
 * Desktop and each program keeps its own port, remembered credential, capture source and capture
 * flags. BuildBroadcastSettings reads the saved program choice, lays out the shared controls,
 * loads the options and only then attaches change handlers. LoadBroadcastOptions raises the
 * obsSync and obsCredentialSync flags while it writes into controls. Handlers that see obsSync set
 * do not save. SetBroadcastBusy sets obsBusy, which blocks a program switch and overlapping timer
 * polls. VerifyBroadcastSettings is a scripted self-check against mock sockets that appends PASS
 * lines to a report and saves a screenshot of the page.
 */
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Panel = System.Windows.Controls.Panel;
using WpfImage = System.Windows.Controls.Image;
using WpfPoint = System.Windows.Point;
using TabBtn = System.Windows.Controls.Primitives.ToggleButton;
using Tray = System.Windows.Forms.NotifyIcon;
using GdiColor = System.Drawing.Color;
using BitmapData = System.Drawing.Imaging.BitmapData;
using ImageLockMode = System.Drawing.Imaging.ImageLockMode;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseEventHandler = System.Windows.Input.MouseEventHandler;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using SizeChangedEventArgs = System.Windows.SizeChangedEventArgs;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using RoutedPropertyChangedEventArgs = System.Windows.RoutedPropertyChangedEventArgs<double>;
using TextBox = System.Windows.Controls.TextBox;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Binding = System.Windows.Data.Binding;


public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// Only the exact string "Streamlabs Desktop" selects Streamlabs; any other provider value,
    /// including a null or unknown one, is treated as OBS everywhere below.
    /// </summary>
    bool IsStreamlabs => broadcastProvider == "Streamlabs Desktop";

    string BroadcastName => IsStreamlabs ? "Streamlabs" : "OBS";
    /// <summary>
    /// Holds only the chosen program name, stored under root and separate from the per-program
    /// options file.
    /// </summary>
    string BroadcastChoicePath => Path.Combine(root, "orbita-streaming.json");

    /// <summary>Restores persisted controls without uploading either provider's secret.</summary>
    void LoadBroadcastOptions()
    {
        // Both flags stay raised while the controls below are set, so guarded handlers do not save
        // half-loaded values; the finally clears them even when loading throws.
        obsCredentialSync = obsSync = true;
        try
        {
            // Defaults apply when no file exists or the file deserializes to null: port 59650 for
            // Streamlabs, 4455 for OBS.
            obsOptions = new ObsOptions { Port = IsStreamlabs ? 59650 : 4455 };
            if (File.Exists(ObsOptionsPath))
                obsOptions = JsonSerializer.Deserialize<ObsOptions>(File.ReadAllText(ObsOptionsPath)) ?? obsOptions;
            obsPort.Text = obsOptions.Port.ToString();
            // Clearing first means a program with no remembered secret, or a failed decrypt, shows
            // an empty box instead of the previous program's secret.
            obsPassword.Clear();
            obsRemember.IsChecked = obsOptions.RememberPassword;
            // Decryption runs only when Remember is on and a protected value exists; a decrypt
            // failure only asks for the credential again and loading continues.
            if (obsOptions.RememberPassword && obsOptions.ProtectedPassword.Length > 0)
                try { obsPassword.Password = ObsCredentialVault.Decrypt(obsOptions.ProtectedPassword); }
                catch { CaptureFeedback($"Volvé a escribir la credencial guardada de {BroadcastName}."); }
            // Sources belong to the previous connection, so the list starts empty after every
            // load.
            obsSource.Items.Clear();
            broadcastKeepSize.IsChecked = obsOptions.KeepSize;
            streamlabsModernCapture.IsChecked = obsOptions.StreamlabsModernCapture;
        }
        catch { CaptureFeedback($"No se pudo leer la configuración de {BroadcastName}."); }
        finally { obsCredentialSync = obsSync = false; }
        // Runs outside the try, so labels and guide text match the program even when loading
        // failed; it also resets the status to disconnected.
        UpdateBroadcastCopy();
    }

    void UpdateBroadcastCopy()
    {
        // The modern-capture checkbox and its help text are Streamlabs-only and collapse for OBS.
        streamlabsModernCapture.Visibility = streamlabsCaptureHelp.Visibility = IsStreamlabs ? Visibility.Visible : Visibility.Collapsed;
        streamlabsCaptureHelp.Foreground = B("#A69ABC");
        streamlabsCaptureHelp.Text = "Activa la captura moderna de Windows para excluir la botonera sin recuadros negros. Hasta conectar y verificar este método, los controles flotantes quedan ocultos. Al desactivarla se usa BitBlt compatible: la barra y el borde flotantes se ocultan durante la conexión; podés usar Mostrar Mesa y Captura desde Mis mesas. En Windows anterior a 10 versión 2004 también se ocultan esos controles para evitar bloques negros.";
        broadcastSecretLabel.Text = IsStreamlabs ? "Token de Streamlabs Desktop" : "Contraseña de OBS Studio";
        obsRemember.Content = IsStreamlabs ? "Recordar token en esta PC" : "Recordar contraseña en esta PC";
        broadcastKeepSize.Content = $"Mantener área de la mesa en {BroadcastName}";
        broadcastGuide.Foreground = B("#A69ABC");
        broadcastGuide.Text = IsStreamlabs
            ? "1. En Streamlabs Desktop: Ajustes → Mobile / Móvil → Third Party Connections / Conexiones de terceros. Activá Allow third party connections y copiá el API token.\n2. Cerrá los Ajustes y las Propiedades de fuentes de Streamlabs. Pegá el token acá y usá el puerto que muestra (59650 por defecto). En versiones anteriores: Control remoto → Mostrar detalles.\n3. Agregá una fuente Captura de ventana dedicada a las mesas en la escena que usás. Conectá y elegí esa fuente."
            : "1. En OBS Studio: Herramientas → Ajustes del servidor WebSocket → activar servidor. Copiá el puerto y la contraseña.\n2. Agregá una fuente Captura de ventana dedicada a las mesas en la escena que usás.\n3. Conectá y elegí esa fuente.";
        // Every load, including each program switch, therefore shows a disconnected status until a
        // new connection succeeds.
        SetBroadcastStatus($"{BroadcastName} desconectado", "Ingresá la credencial y pulsá Conectar y buscar fuentes.");
    }

    /// <summary>
    /// Locks every action button and input while a broadcast operation is running; obsBusy is also
    /// read by ChangeBroadcastProvider and the poll timer.
    /// </summary>
    void SetBroadcastBusy(bool busy)
    {
        obsBusy = busy;
        // The cast assumes each child of broadcastActions is a UIElement; BuildBroadcastSettings
        // adds only buttons there.
        foreach (object child in broadcastActions.Children) ((UIElement)child).IsEnabled = !busy;
        obsRemember.IsEnabled = broadcastChoice.IsEnabled = obsPort.IsEnabled = obsPassword.IsEnabled =
            obsSource.IsEnabled = broadcastKeepSize.IsEnabled = streamlabsModernCapture.IsEnabled = !busy;
    }

    /// <summary>
    /// Switches programs by saving the outgoing program's state, disconnecting, then loading the
    /// incoming program's options.
    /// </summary>
    void ChangeBroadcastProvider()
    {
        // broadcastLoading blocks the re-entrant SelectionChanged raised when the selection is
        // reverted below.
        if (broadcastLoading) return;
        // A null selection falls back to OBS Studio.
        string next = broadcastChoice.SelectedItem as string ?? "OBS Studio";
        if (next == broadcastProvider) return;
        // While busy, the dropdown is put back to the current program and nothing is saved or
        // disconnected.
        if (obsBusy)
        {
            broadcastLoading = true;
            broadcastChoice.SelectedItem = broadcastProvider;
            broadcastLoading = false;
            CaptureFeedback("Esperá a que termine la operación de transmisión.");
            return;
        }
        // Only a whole number from 1 to 65535 is kept; "70000" or "abc" leaves the previous stored
        // port.
        if (int.TryParse(obsPort.Text, out int typedPort) && typedPort is >= 1 and <= 65535)
            obsOptions.Port = typedPort;
        // These saves run while broadcastProvider still names the old program, before
        // LoadBroadcastOptions replaces obsOptions, so the outgoing program keeps its typed port,
        // credential and source.
        SaveObsCredentials();
        SaveObsOptions();
        DisconnectObs();
        broadcastProvider = next;
        LoadBroadcastOptions();
        // Only the program name is persisted; a write failure shows feedback but the switch stays
        // in effect for this session.
        try { File.WriteAllText(BroadcastChoicePath, JsonSerializer.Serialize(new { Provider = broadcastProvider })); }
        catch { CaptureFeedback("No se pudo guardar el programa de transmisión elegido."); }
    }

    /// <summary>
    /// Assembles the card once. Option loading and handler wiring come after layout, so the initial
    /// load fires no handlers at all.
    /// </summary>
    void BuildBroadcastSettings(StackPanel parent)
    {
        try
        {
            // Only a stored "Streamlabs Desktop" changes the provider; a missing file, other value
            // or parse error is swallowed and keeps the current provider.
            if (File.Exists(BroadcastChoicePath))
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(BroadcastChoicePath));
                if (document.RootElement.TryGetProperty("Provider", out JsonElement provider) &&
                    provider.GetString() == "Streamlabs Desktop")
                    broadcastProvider = "Streamlabs Desktop";
            }
        }
        catch { }
        StackPanel card = new() { Margin = new Thickness(0, 18, 0, 10) };
        card.Children.Add(Text("Conexión de transmisión", 20, "#D8C5FF", true));
        card.Children.Add(new TextBlock { Text = "Elegí el programa que usás para transmitir. Cada conexión conserva su propia fuente, puerto y credencial.", TextWrapping = TextWrapping.Wrap, Foreground = B("#A69ABC"), Margin = new Thickness(0, 10, 0, 18) });
        card.Children.Add(Text("Programa", 12, "#EDEAF5", false));
        // Items are the same strings used for broadcastProvider, so the SelectedItem assignment
        // matches; it runs before the SelectionChanged handler is attached and does not trigger a
        // switch.
        broadcastChoice.Items.Add("OBS Studio");
        broadcastChoice.Items.Add("Streamlabs Desktop");
        broadcastChoice.SelectedItem = broadcastProvider;
        card.Children.Add(broadcastChoice);
        StackPanel connectionStatus = new();
        connectionStatus.Children.Add(broadcastStateTitle);
        obsStatus.Margin = new Thickness(0, 8, 0, 0);
        connectionStatus.Children.Add(obsStatus);
        // The status card holds broadcastStateTitle and obsStatus, which SetBroadcastStatus
        // colours and fills.
        broadcastStateCard.Child = connectionStatus;
        card.Children.Add(broadcastStateCard);
        Expander guide = new() { Header = "Cómo preparar OBS Studio o Streamlabs", Foreground = B("#BDA4E8"), Margin = new Thickness(0, 0, 0, 16), Content = broadcastGuide };
        card.Children.Add(guide);
        card.Children.Add(Text("Puerto local · 127.0.0.1", 12, "#EDEAF5", false));
        obsPort.Margin = new Thickness(0, 8, 0, 16); obsPort.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        card.Children.Add(obsPort);
        broadcastSecretLabel.Foreground = B("#EDEAF5"); broadcastSecretLabel.FontSize = 12;
        card.Children.Add(broadcastSecretLabel);
        obsPassword.Background = B("#1C2232"); obsPassword.Foreground = Brushes.White; obsPassword.BorderBrush = B("#3B354F");
        obsPassword.Padding = new Thickness(12, 9, 12, 9); obsPassword.FontSize = 14; obsPassword.Height = 42;
        obsPassword.Margin = new Thickness(0, 8, 0, 14); obsPassword.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        card.Children.Add(obsPassword);
        card.Children.Add(obsRemember);
        card.Children.Add(new TextBlock { Text = "Al activar Recordar, la credencial se guarda cifrada para tu usuario de Windows y se recupera al abrir Órbita. Desmarcá para olvidarla. Usá el API token de Conexiones de terceros de Streamlabs, no tu contraseña de cuenta ni tu clave de transmisión.", FontSize = 11, Foreground = B("#A69ABC"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,16) });
        // broadcastActions is the panel whose children SetBroadcastBusy enables and disables.
        WrapPanel wrap = broadcastActions;
        wrap.Children.Add(Btn("Conectar y buscar fuentes", ConnectObs, true));
        wrap.Children.Add(Btn("Desconectar", DisconnectObs, false));
        // Unchecking Remember also raises the Unchecked handler, so SaveObsCredentials can run
        // twice; the explicit call comes after the password is cleared.
        wrap.Children.Add(Btn("Olvidar credencial", () => { obsRemember.IsChecked = false; obsPassword.Clear(); SaveObsCredentials(); }, false));
        card.Children.Add(wrap);
        card.Children.Add(Text("Fuente de Captura de ventana", 12, "#EDEAF5", false));
        obsSource.Margin = new Thickness(0, 10, 0, 14); obsSource.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        card.Children.Add(obsSource);
        card.Children.Add(broadcastKeepSize);
        card.Children.Add(streamlabsModernCapture);
        card.Children.Add(streamlabsCaptureHelp);
        TextBlock broadcastStatus = new() { TextWrapping = TextWrapping.Wrap, Foreground = B("#B9BED0"), Margin = new Thickness(0,0,0,16) };
        // The binding mirrors obsStatus text into a second line lower on the card, so it follows
        // every SetBroadcastStatus call without extra code.
        broadcastStatus.SetBinding(TextBlock.TextProperty, new Binding(nameof(TextBlock.Text)) { Source = obsStatus });
        card.Children.Add(broadcastStatus);
        card.Children.Add(new TextBlock { Text = "Mostrar Mesa usa la conexión seleccionada y cambia la ventana de la fuente dedicada. El borde verde indica una mesa identificada en una fuente visible de la escena activa; no confirma la imagen emitida. En Streamlabs con Modo estudio, el borde queda apagado porque la escena de edición puede diferir de la salida. Para mantener el área en Streamlabs, colocá la captura directamente en la escena, una sola vez; el contenido se ajusta proporcionalmente dentro de su área actual.", TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = B("#A69ABC") });
        parent.Children.Add(card);
        // Handlers are attached after this first load; later loads from a program switch rely on
        // obsSync instead.
        LoadBroadcastOptions();
        broadcastChoice.SelectionChanged += (_, _) => ChangeBroadcastProvider();
        obsRemember.Checked += (_, _) => SaveObsCredentials();
        obsRemember.Unchecked += (_, _) => SaveObsCredentials();
        // Typing changes the saved secret only while Remember is checked.
        obsPassword.PasswordChanged += (_, _) => { if (obsRemember.IsChecked == true) SaveObsCredentials(); };
        broadcastKeepSize.Checked += (_, _) => { if (obsSync) return; obsOptions.KeepSize = true; SaveObsOptions(); };
        broadcastKeepSize.Unchecked += (_, _) => { if (obsSync) return; obsOptions.KeepSize = false; SaveObsOptions(); };
        streamlabsModernCapture.Checked += (_, _) => { if (obsSync) return; obsOptions.StreamlabsModernCapture = true; SaveObsOptions(); ApplyStreamlabsCaptureChoice(); };
        streamlabsModernCapture.Unchecked += (_, _) => { if (obsSync) return; obsOptions.StreamlabsModernCapture = false; SaveObsOptions(); ApplyStreamlabsCaptureChoice(); };
        obsSource.SelectionChanged += (_, _) =>
        {
            if (obsSync) return;
            obsOptions.Source = obsSource.SelectedItem as string ?? "";
            // The shown and assigned table markers referred to the old source, so they are reset
            // before saving and redrawing highlights.
            obsShown = obsAssigned = 0; obsAssignedWindow = "";
            SaveObsOptions(); UpdateObsHighlights();
            ApplyStreamlabsCaptureChoice();
        };
        // Ticks do nothing while an operation runs or when there is no connected client;
        // obs?.Connected != true also covers a null obs.
        obsTimer.Tick += async (_, _) =>
        {
            if (obsBusy || obs?.Connected != true) return;
            // Marking busy for the whole poll stops the next tick from overlapping a slow poll;
            // failures go to BroadcastReadFailure and the finally always unlocks the controls.
            SetBroadcastBusy(true);
            try { await PollBroadcast(); }
            catch (Exception error) { BroadcastReadFailure(error); }
            finally { SetBroadcastBusy(false); }
        };
    }

    /// <summary>
    /// The title text and the card border share one colour, with a lavender default; the detail
    /// text always uses a fixed grey.
    /// </summary>
    void SetBroadcastStatus(string title, string detail, string color = "#B6A9D1")
    {
        broadcastStateTitle.Text = title; broadcastStateTitle.Foreground = B(color);
        broadcastStateCard.BorderBrush = B(color); broadcastStateCard.Background = B("#191C28");
        obsStatus.Text = detail; obsStatus.Foreground = B("#B9BED0");
    }

    void BroadcastReadFailure(Exception error)
    {
        // A busy Streamlabs reply while still connected is treated as temporary: the live table
        // marker is cleared and an amber status shown without disconnecting. Any other error, or
        // busy without a connection, goes to ObsFailure.
        if (error is StreamlabsBusyException && (obs?.Connected ?? false))
        {
            obsShown = 0; UpdateObsHighlights();
            SetBroadcastStatus("Conectado · Streamlabs ocupado", error.Message, "#EDBA69");
            CaptureFeedback("Streamlabs está conectado. Cerrá sus ajustes; Órbita vuelve a buscar las fuentes automáticamente.");
        }
        else ObsFailure(error);
    }

    /// <summary>
    /// While a source listing is pending, a tick only retries the listing and skips the selection
    /// refresh and mosaic check until a later tick.
    /// </summary>
    async Task PollBroadcast()
    {
        if (broadcastSourcesPending) { await LoadBroadcastSources(); return; }
        await RefreshObsSelection();
        await CheckMosaicClosed();
    }

    /// <summary>
    /// Runs the provider, credential, source-listing and table-selection paths against mock sockets
    /// and real fixture windows.
    /// </summary>
    internal void VerifyBroadcastSettings()
    {
        string report = Path.Combine(AppContext.BaseDirectory, "orbita-streamlabs-validation.txt");
        // StreamlabsVerification.Run has already started the report; these checks append to it.
        void Check(bool ok, string label) { if (!ok) throw new Exception(label); File.AppendAllText(report, "PASS " + label + Environment.NewLine); }
        obsRemember.IsChecked = true; obsPassword.Password = "fixture-obs-password"; obsOptions.Source = "Mesa OBS"; SaveObsCredentials();
        // Assigning SelectedItem raises SelectionChanged, so this saves the OBS fixture values and
        // loads Streamlabs through ChangeBroadcastProvider.
        broadcastChoice.SelectedItem = "Streamlabs Desktop";
        Check(IsStreamlabs && obsPort.Text == "59650" && obsPassword.Password.Length == 0, "provider selector opens dedicated Streamlabs port and token");
        obsPassword.Password = "fixture-token"; obsOptions.Source = "Mesa"; SaveObsCredentials();
        // Captured while Streamlabs is selected; the final forget-token check reads this same
        // file.
        string optionsPath = ObsOptionsPath;
        Check(!File.ReadAllText(optionsPath).Contains("fixture-token"), "Streamlabs token stored encrypted in independent configuration");
        broadcastChoice.SelectedItem = "OBS Studio";
        Check(obsPort.Text == "4455" && obsPassword.Password == "fixture-obs-password" && obsOptions.Source == "Mesa OBS", "switching back restores original OBS credentials and source");
        broadcastChoice.SelectedItem = "Streamlabs Desktop";
        Check(obsPassword.Password == "fixture-token" && obsOptions.Source == "Mesa", "Streamlabs token and source restored");
        LoadBroadcastOptions();
        Check(obsPassword.Password == "fixture-token", "saved token survives reload");

        // The mock answers busy for its first reads (BusyReads = 20), and a 1 ms retry delay keeps
        // the retries fast.
        using (StreamlabsMockSocket mock = new(false, true) { BusyReads = 20 })
        {
            // Prove the complete Streamlabs listing and selection path against the
            // supported RPC shape without requiring a live desktop app.
            obs = new StreamlabsConnection(new StreamlabsRpc(mock, true) { RetryDelayMilliseconds = 1 });
            obs.Connect(59650, "fixture-token").GetAwaiter().GetResult();
            broadcastSourcesPending = true;
            // Work is queued on the dispatcher and Flush runs before each check, so the async load
            // has finished when the status is inspected.
            Dispatcher.BeginInvoke(() => _ = LoadBroadcastSources());
            Flush();
            Check(obs.Connected && broadcastSourcesPending && broadcastStateTitle.Text.Contains("ocupado"), "busy source listing preserves authentication and exposes amber occupied status");
            mock.BusyReads = 0;
            // broadcastSourcesPending is still set, so this poll goes through LoadBroadcastSources
            // again, now with busy replies turned off.
            Dispatcher.BeginInvoke(() => _ = PollBroadcast());
            Flush();
            Check(!broadcastSourcesPending && obsSource.Items.Count == 1 && broadcastStateTitle.Text.Contains("Conectado"), "next source poll recovers after Streamlabs closes its modal without reconnecting");

            mock.NoSources = true;
            broadcastSourcesPending = true;
            Dispatcher.BeginInvoke(() => _ = LoadBroadcastSources());
            Flush();
            // An empty source list must leave the connection up and show the "Falta" status
            // instead of a failure.
            Check(obs.Connected && obsSource.Items.Count == 0 && broadcastStateTitle.Text.Contains("Falta"), "empty capture list is distinguished from connection failure");
            DisconnectObs();
        }

        // Real windows are shown so WindowObsIdentity can build native identities for the mock to
        // list.
        Window first = new() { Title = "Coin fixture Streamlabs A", Width = 700, Height = 480, ShowActivated = false, ShowInTaskbar = false };
        Window second = new() { Title = "Coin fixture Streamlabs B", Width = 700, Height = 480, ShowActivated = false, ShowInTaskbar = false };
        try
        {
            first.Show(); second.Show();
            nint firstHandle = new System.Windows.Interop.WindowInteropHelper(first).Handle;
            nint secondHandle = new System.Windows.Interop.WindowInteropHelper(second).Handle;
            string firstIdentity = WindowObsIdentity(firstHandle);
            string secondIdentity = WindowObsIdentity(secondHandle);
            using StreamlabsMockSocket nativeSocket = new(false, true) { Windows = new[] { firstIdentity, secondIdentity }, Window = firstIdentity };
            obs = new StreamlabsConnection(new StreamlabsRpc(nativeSocket, true));
            obs.Connect(59650, "fixture-token").GetAwaiter().GetResult();
            state.Tables = new[]
            {
                new Table { Handle = firstHandle.ToInt64(), Title = first.Title, Room = "CoinPoker" },
                new Table { Handle = secondHandle.ToInt64(), Title = second.Title, Room = "CoinPoker" }
            };
            obsOptions.Source = "Mesa";
            Dispatcher.BeginInvoke(async () => await ShowObsSelected(secondHandle.ToInt64()));
            Flush();
            Check(nativeSocket.Window == secondIdentity && obsShown == secondHandle.ToInt64(), "existing Mostrar Mesa button selects exact native fixture table in Streamlabs");

            // Streamlabs can report /known_windows one update late right after clicking
            // Mostrar Mesa. The click is authoritative only while another visible table
            // shares the dropdown entry, and only while that entry is still stale. Use the
            // same native identity comparison to prove the live frame lands on the clicked
            // table instead of being cleared by a reverse Hwnd->entry lookup.
            nativeSocket.Windows = new[] { firstIdentity, "Previous ACR title:Chrome_WidgetWin_1:ACRPoker.exe" };
            nativeSocket.Window = firstIdentity;
            Dispatcher.BeginInvoke(async () => await ShowObsSelected(secondHandle.ToInt64()));
            Flush();
            Check(nativeSocket.Window == secondIdentity && obsShown == secondHandle.ToInt64(), "shared table button uses actual unique native identity when Streamlabs dropdown is stale");

            nativeSocket.Windows = new[] { firstIdentity, secondIdentity };
            Table[] stableTables = state.Tables;
            state.Tables = new[] { stableTables[0], stableTables[1], stableTables[1] }; // attachment count temporarily exceeds source count
            Dispatcher.BeginInvoke(async () => await ShowObsSelected(firstHandle.ToInt64()));
            // The original two-table list is restored right after the click is processed.
            Flush(); state.Tables = stableTables;
            nativeSocket.Hidden = true;
            // Called synchronously so the hidden-source result is visible to the next check.
            RefreshObsSelection().GetAwaiter().GetResult();
            Check(obsShown == 0, "existing live frame turns off for hidden Streamlabs source");
            DisconnectObs();
            Check(obsShown == 0 && obs == null, "disconnect clears original table indicators");
        }
        finally { first.Close(); second.Close(); }

        // Unchecking raises the Unchecked handler, which saves credentials for Streamlabs, the
        // program still selected from the last switch.
        obsRemember.IsChecked = false;
        Check(JsonSerializer.Deserialize<ObsOptions>(File.ReadAllText(optionsPath))!.ProtectedPassword.Length == 0, "forget token removes persisted Streamlabs secret");
        ShowPage(true);
        // Selects a fixed tab index before rendering the screenshot.
        if (settingsTabs is not null) settingsTabs.SelectedIndex = 5;
        UpdateLayout();
        // Renders the whole window at 96 DPI to a PNG in the application directory.
        RenderTargetBitmap bitmap = new((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(this);
        PngBitmapEncoder encoder = new(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (FileStream output = File.Create(Path.Combine(AppContext.BaseDirectory, "orbita-streamlabs-settings.png")))
            encoder.Save(output);
        tray.Dispose();
    }

    /// <summary>
    /// Builds the opacity slider for the table button bar, with a live preview and the toolbar
    /// customization section after it.
    /// </summary>
    UIElement BuildTableBarSettings()
    {
        var stack = new StackPanel { Margin = new Thickness(0, 24, 0, 0) };
        stack.Children.Add(Text("Visibilidad de los botones sobre las mesas", 16, "#EAE2FA", true));
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = "Deslizá para elegir cuánto se ve la barra Captura / Mostrar Mesa. El cambio se previsualiza al instante; pulsá Guardar preferencias para conservarlo.", TextWrapping = TextWrapping.Wrap, Foreground = B("#A99DB7"), Margin = new Thickness(0, 8, 0, 12) });
        stack.Children.Add(tableBarOpacity);
        tableBarOpacityLabel.Margin = new Thickness(0, 8, 0, 12);
        tableBarOpacityLabel.Text = "100 % · Totalmente visible";
        stack.Children.Add(tableBarOpacityLabel);
        Explain(tableBarOpacity, "20 %: más transparente. 100 %: totalmente visible. Los botones siguen funcionando.");
        tableBarOpacity.ValueChanged += (_, _) =>
        {
            // The slider is in percent and opacity is a fraction: 40 becomes 0.4. It is applied to
            // every capture badge window at once; nothing is saved here.
            tableBarPreviewOpacity = tableBarOpacity.Value / 100d;
            // The label reads "Totalmente visible" only at exactly 100; any other value shows the
            // generic text.
            tableBarOpacityLabel.Text = $"{tableBarOpacity.Value:0} % · {(tableBarOpacity.Value == 100 ? "Totalmente visible" : "Visibilidad de la barra")}";
            foreach (CaptureBadge badge in captureButtons.Values) badge.Window.Opacity = tableBarPreviewOpacity.Value;
        };
        stack.Children.Add(BuildToolbarCustomization());
        return stack;
    }
}
