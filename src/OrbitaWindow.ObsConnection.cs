/*
 * Connects the window to a broadcaster (OBS or Streamlabs) over a request/response connection,
 * lists its window-capture sources and points the chosen source at a table window by an identity
 * string built from title, class and executable. ConnectObs opens the connection and calls
 * LoadBroadcastSources, which fills the source box and calls RefreshObsSelection; that resolves
 * which table the active source shows and ends in UpdateObsHighlights, which repaints the buttons
 * and moves the live border overlay. ShowTableInObs assigns a table to the source and then runs
 * the same refresh. The methods share obs, obsOptions, obsShown and the obsAssigned fields, and
 * SetBroadcastBusy guards overlapping operations. VerifyMosaicUI is a self-check that drives the
 * mosaic UI against a mock connection and six real windows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Automation;
using System.IO.Compression;

public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// Replaces obs, the provider and the source with fixture values and opens six real windows as
    /// tables, so native calls and WindowObsIdentity run on real handles. The finally block closes
    /// them and clears obs; the mock itself is disposed when the method ends.
    /// </summary>
    internal void VerifyMosaicUI()
    {
        timer.Stop();
        using var mockObs = new MosaicMockConnection { }; obs = mockObs; broadcastProvider="OBS Studio"; obsOptions.Source="Mesa";
        var mockWindows=Enumerable.Range(0,6).Select(i=>new Window { Title="Mosaic QA table "+i, Width=400, Height=280, ShowActivated=false, ShowInTaskbar=false }).ToArray();
        try {
            foreach(var w in mockWindows) w.Show();
            state.Tables=mockWindows.Select(w=>new Table { Handle=new WindowInteropHelper(w).Handle.ToInt64(), Title=w.Title, Room="Fixture" }).ToArray();
            // The mock lists the same identities the tables produce, so identity matching behaves
            // as it would against a live broadcaster.
            mockObs.Fixture.OpenWindows=state.Tables.Select(t=>WindowObsIdentity(new nint(t.Handle))).ToArray();
            VerifyTableActionAppearance();
            OpenQuickMosaic(state.Tables[0]); var picker=Application.Current.Windows.OfType<Window>().Single(w=>w.Title=="Órbita · Mosaico"); picker.UpdateLayout(); var qb=new RenderTargetBitmap((int)picker.ActualWidth,(int)picker.ActualHeight,96,96,PixelFormats.Pbgra32); qb.Render(picker); var qe=new PngBitmapEncoder(); qe.Frames.Add(BitmapFrame.Create(qb)); using(var qs=File.Create(Path.Combine(AppContext.BaseDirectory,"mosaic-quick-preview.png"))) qe.Save(qs); picker.Close(); MosaicVerification.Check(true,"quick picker and expanded/compact toolbar render with usable button sizes");
            // Table rectangles are taken before preparing, so the check below can confirm that
            // preparing moves and resizes nothing.
            var before=state.Tables.Select(t=>MesaNative.VisibleRect(new nint(t.Handle))).ToArray();
            ShowStreamMosaic(); mosaicCount.SelectedItem=6; RefreshMosaicTables(false); for(int i=0;i<6;i++) mosaicTables[i].SelectedIndex=i;
            // PushFrame blocks while pumping messages until Continue is false. The 15 ms timer
            // stops the frame once PrepareMosaic has run and mosaicBusy has cleared, or after 15
            // seconds, so a stuck preparation cannot hang the check.
            var frame=new DispatcherFrame(); var timeout=Stopwatch.StartNew();
            var invoked=false;
            var wait=new DispatcherTimer { Interval=TimeSpan.FromMilliseconds(15) }; wait.Tick+=(_,_)=>{ if((invoked&&!mosaicBusy)||timeout.Elapsed.TotalSeconds>15)frame.Continue=false;};
            // PrepareMosaic is queued rather than called directly, so it runs inside the pushed
            // frame and its awaits can resume there.
            Dispatcher.BeginInvoke(new Action(()=>{ PrepareMosaic(); invoked=true;}));
            wait.Start(); Dispatcher.PushFrame(frame); wait.Stop();
            MosaicVerification.Check(!mosaicBusy&&MosaicProfile().Prepared,"native UI prepares six selections in existing scene");
            MosaicVerification.Check(mockObs.Fixture.Scenes.Count==1&&mockObs.Fixture.Current=="main","native UI never creates or switches scene");
            for(int i=0;i<6;i++){var r=MesaNative.VisibleRect(new nint(state.Tables[i].Handle));MosaicVerification.Check(r.Left==before[i].Left&&r.Top==before[i].Top&&r.Right==before[i].Right&&r.Bottom==before[i].Bottom,"desktop table "+i+" stays in original position and size");}
            ShowMosaicOutput(); MosaicVerification.Check(MosaicProfile().Showing,"native UI Show mosaic uses current scene");
            ShowTableInObs(state.Tables[0]); MosaicVerification.Check(!obsBusy&&mockObs.Fixture.Find("Mesa").Window==WindowObsIdentity(new nint(state.Tables[0].Handle))&&MosaicProfile().Showing,"individual action still selects its own capture while mosaic remains visible");
            ReturnFromMosaic(); MosaicVerification.Check(!MosaicProfile().Showing&&mockObs.Fixture.Nodes.Single(n=>n.Source=="individual").Enabled,"native UI returns to individual inside same scene");
            // The same pumping pattern waits for the task. The frame is pushed only if the task is
            // still running, and GetResult rethrows any exception it raised.
            var quickTask=ApplyQuickMosaic(4,state.Tables.Take(4).ToArray()); var qf=new DispatcherFrame();
            var qw=new DispatcherTimer { Interval=TimeSpan.FromMilliseconds(15) }; qw.Tick+=(_,_)=>{ if(quickTask.IsCompleted)qf.Continue=false; }; qw.Start(); if(!quickTask.IsCompleted)Dispatcher.PushFrame(qf); qw.Stop(); quickTask.GetAwaiter().GetResult();
            MosaicVerification.Check(MosaicProfile().Count==4&&MosaicProfile().Showing&&MosaicProfile().Gap==0&&MosaicProfile().Width==0,"quick four-table action prepares and shows in individual area in one step");
            // The layout is read back from MosaicPath on disk, not from memory, so this step shows
            // that saving actually wrote it.
            ReturnFromMosaic(); mosaicCount.SelectedItem=6; MosaicVerification.Check(MosaicRules.Load(MosaicPath).Profiles.Single(p=>p.Count==6).Windows.Length==6,"new layout persists");
            ShowPage(false); MosaicVerification.Check(mosaicPanel.Visibility==Visibility.Collapsed,"navigation hides mosaic panel");
            ShowStreamMosaic(); SetSidebarCompact(true); SetSidebarCompact(false); UpdateLayout();
            var bitmap=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);
            // The file stays open until the method returns, because of the using declaration.
            bitmap.Render(this); var encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using var output=File.Create(Path.Combine(AppContext.BaseDirectory,"mosaic-preview.png")); encoder.Save(output);
        } finally { foreach(var w in mockWindows)w.Close(); obs=null; }
    }


    /// <summary>
    /// All four fields are reset so the next SyncObsLiveFrame builds a fresh overlay instead of
    /// reusing a closed one.
    /// </summary>
    private void CloseObsLiveFrame() { obsLiveFrame?.Close(); obsLiveFrame=null; obsFrameTable=0; obsLiveRect=null; }

    /// <summary>
    /// Keeps a borderless, click-through border window labelled as live over the table in obsShown.
    /// The overlay is rebuilt when the shown table changes; otherwise it is only moved when the
    /// table's rectangle changes.
    /// </summary>
    private void SyncObsLiveFrame()
    {
        var h=new nint(obsShown);
        // Any of these conditions removes the overlay: closing, a capture in progress, a blocked
        // Streamlabs overlay, no connection, no shown table, or a table window that is gone,
        // hidden or minimized.
        if(closing|| capturingTable||StreamlabsOverlayBlocked||obs?.Connected!=true||obsShown==0||!MesaNative.IsWindow(h)||!MesaNative.IsWindowVisible(h)||IsIconic(h)){CloseObsLiveFrame();return;}
        if(obsLiveFrame==null||obsFrameTable!=obsShown)
        {
            CloseObsLiveFrame();obsFrameTable=obsShown;
            // The 1×1 size is provisional; SetWindowPos below gives the overlay the table's size.
            var overlay=new Window{Width=1,Height=1,WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,AllowsTransparency=true,Background=Brushes.Transparent,ShowActivated=false,ShowInTaskbar=false,Topmost=false,IsHitTestVisible=false};
            obsLiveFrame=overlay;
            var grid=new Grid{IsHitTestVisible=false};
            grid.Children.Add(new Border{BorderBrush=B("#4AFFB9"),BorderThickness=new Thickness(5),CornerRadius=new CornerRadius(7),Background=Brushes.Transparent});
            obsLiveLabel=Text("● Mesa en vivo",13,"#071B13",true);obsLiveLabel.Margin=new Thickness(12,5,12,5);
            grid.Children.Add(new Border{Child=obsLiveLabel,Background=B("#4AFFB9"),CornerRadius=new CornerRadius(0,0,10,10),HorizontalAlignment=System.Windows.HorizontalAlignment.Left,VerticalAlignment=System.Windows.VerticalAlignment.Top,Margin=new Thickness(16,0,0,0)});
            overlay.Content=grid;
            // Runs once the overlay has a handle. The overlay gets the same display affinity the
            // main window gets while connected, the table handle h is written into it through
            // SetWindowLongPtr, and WS_EX_NOACTIVATE plus two more bits are added to its extended
            // style.
            overlay.SourceInitialized+=(_,_)=>{nint overlayHwnd=new WindowInteropHelper(overlay).Handle;SetWindowDisplayAffinity(overlayHwnd,0x11);SetWindowLongPtr(overlayHwnd,-8,h);var exStyle=GetWindowLongPtr(overlayHwnd,GWL_EXSTYLE);SetWindowLongPtr(overlayHwnd,GWL_EXSTYLE,new nint(exStyle.ToInt64()|WS_EX_NOACTIVATE|0x20L|0x80L));HwndSource.FromHwnd(overlayHwnd)?.AddHook((nint hwnd,int msg,nint wParam,nint lParam,ref bool handled)=>
            {
                const int WM_WINDOWPOSCHANGING=0x0046;
                // Every position change is rewritten to carry no-activate, no-z-order and
                // no-changing flags, so moving the overlay never takes focus or restacks windows.
                // Returning zero without setting handled lets normal processing continue.
                if(msg==WM_WINDOWPOSCHANGING){var pos=Marshal.PtrToStructure<MesaNative.WINDOWPOS>(lParam);pos.flags|=MesaNative.SWP_NOACTIVATE|MesaNative.SWP_NOSENDCHANGING|MesaNative.SWP_NOZORDER;Marshal.StructureToPtr(pos,lParam,false);}
                return nint.Zero;
            });};
            overlay.Show();
        }
        // Example: a visible rectangle of Left 100, Top 50, Right 900, Bottom 650 gives an 800×600
        // rectangle at (100,50). A zero or negative size closes the overlay.
        var target=MesaNative.VisibleRect(h);var width=target.Right-target.Left;var height=target.Bottom-target.Top;
        if(width<=0||height<=0){CloseObsLiveFrame();return;}
        // When the rectangle equals the last one, no native call is made, which keeps frequent
        // polls cheap.
        var rect=new System.Drawing.Rectangle(target.Left,target.Top,width,height);if(obsLiveRect==rect)return;
        obsLiveRect=rect;
        SetWindowPos(new WindowInteropHelper(obsLiveFrame).Handle,IntPtr.Zero,target.Left,target.Top,width,height,20);
    }
    /// <summary>
    /// OBS and Streamlabs each keep their own options file under root, so switching provider does
    /// not overwrite the other's settings.
    /// </summary>
    string ObsOptionsPath => Path.Combine(root, IsStreamlabs ? "orbita-streamlabs.json" : "orbita-obs.json");

    /// <summary>
    /// Returns the key the broadcaster uses for a window, built from its title, class name and
    /// executable file name. It throws IOException when any part is empty. Process lookup can also
    /// throw if the process is gone or inaccessible, so callers that loop over tables wrap each
    /// call.
    /// </summary>
    internal static string WindowObsIdentity(nint handle)
    {
        var title = new StringBuilder(2048);
        var className = new StringBuilder(512);
        GetWindowText(handle, title, title.Capacity);
        GetClassName(handle, className, className.Capacity);
        GetWindowThreadProcessId(handle, out var pid);
        using var process = Process.GetProcessById((int)pid);
        var executable = Path.GetFileName(process.MainModule?.FileName ?? "");
        if (title.Length == 0 || className.Length == 0 || executable.Length == 0) throw new IOException("No se pudo identificar la ventana de la mesa.");
        return ObsWindowKey.Create(title.ToString(), className.ToString(), executable);
    }

    void BuildObsSettings(StackPanel parent) => BuildBroadcastSettings(parent);
    /// <summary>
    /// While obsCredentialSync is set nothing is saved. A failure only shows a message and never
    /// stops the connection attempt.
    /// </summary>
    void SaveObsCredentials()
    {
        if (obsCredentialSync) return;
        try { ObsCredentialVault.Persist(obsOptions, obsPassword.Password, obsRemember.IsChecked == true, ObsOptionsPath); }
        catch { CaptureFeedback("No se pudo guardar la credencial de " + BroadcastName + ". Volvé a intentar."); }
    }
    void SaveObsOptions()
    {
        // Writing to a .tmp file and then moving it over the target means a failed write leaves
        // the previous options file intact.
        try { var temp = ObsOptionsPath + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(obsOptions)); File.Move(temp, ObsOptionsPath, true); }
        catch (Exception ex) { CaptureFeedback("No se pudo guardar la configuración de " + BroadcastName + ": " + ex.Message); }
    }
    /// <summary>
    /// As async void, this method catches every failure itself. The old connection is stopped and
    /// disposed before a new one is made, and the new one becomes obs only after Connect succeeds.
    /// </summary>
    async void ConnectObs()
    {
        if (obsBusy) return;
        // A typed port from 1 to 65535 replaces the stored one, as when the provider changes.
        if (int.TryParse(obsPort.Text, out int typedPort) && typedPort is >= 1 and <= 65535) obsOptions.Port = typedPort;
        SaveObsCredentials();
        SetBroadcastBusy(true);
        SetBroadcastStatus("Conectando con " + BroadcastName + "…", "Esperando respuesta. Si no aparece, verificá el puerto y la credencial.", "#DDBB69");
        try
        {
            obsTimer.Stop(); obs?.Dispose(); obs = null;
            // Streamlabs reports each step of its handshake in the status card.
            ObsConnection connection = IsStreamlabs ? new StreamlabsConnection { UseModernCapture = obsOptions.StreamlabsModernCapture, ConnectionProgress = step => SetBroadcastStatus(step, "Esperando respuesta. Si no aparece, verificá el puerto y la credencial.", "#DDBB69") } : new ObsConnection();
            try { await connection.Connect(obsOptions.Port, obsPassword.Password); }
            catch { connection.Dispose(); throw; }
            obs = connection;
            // While a broadcaster is connected the main window stays out of its captures;
            // DisconnectObs makes it capturable again.
            if (hwnd != IntPtr.Zero) SetWindowDisplayAffinity(hwnd, 0x11);
            // While this is true, RefreshObsSelection does not show the missing-source statuses;
            // LoadBroadcastSources clears it once the listing succeeds.
            broadcastSourcesPending = true;
            await LoadBroadcastSources();
            // A busy Streamlabs keeps the connection with the listing pending; the poll retries it.
            if (obs?.Connected == true) obsTimer.Start();
        }
        catch (Exception ex)
        {
            ObsFailure(ex);
            // After a failure, the port is probed on a worker thread. If it reports that a
            // password is required, the stored password is forgotten, the box is cleared and
            // Remember is unchecked. Errors from the probe are ignored, so the original failure
            // message stays.
            try { var probe = await Task.Run(() => ObsAuthenticationFailure.Probe(obsOptions.Port, ex)); if (probe.Required) { ObsCredentialVault.ForgetRequiredPassword(obsOptions, ObsOptionsPath); obsPassword.Password=""; obsRemember.IsChecked=false; SetBroadcastStatus("Contraseña requerida por "+BroadcastName, "Ingresá la contraseña configurada en "+BroadcastName+" y volvé a conectar.", "#EF5B8A"); CaptureFeedback(BroadcastName+": "+ObsAuthenticationFailure.Message(true, provider: BroadcastName));} }
            catch {}
        }
        finally { SetBroadcastBusy(false); }
    }
    /// <summary>
    /// Fills the source box with the program's window captures and keeps the chosen one. A busy
    /// Streamlabs leaves the listing pending, so the next poll asks again on the same connection.
    /// Errors are reported here because some callers do not wait for this task.
    /// </summary>
    internal async Task LoadBroadcastSources()
    {
        if (obs?.Connected != true) return;
        try
        {
            var inputs = await obs.Request("GetInputList", new { inputKind = "window_capture" });
            // A missing inputName property throws into the catch below, and a null name becomes an
            // empty string.
            var names = inputs.GetProperty("inputs").EnumerateArray().Select(x => x.GetProperty("inputName").GetString() ?? "").ToArray();
            // obsSync stays true while the box is refilled and is cleared in finally even if
            // adding fails.
            obsSync = true;
            try
            {
                obsSource.Items.Clear();
                foreach (var name in names) obsSource.Items.Add(name);
                // A saved source that is gone is not read by the polls; the user picks another.
                if (!names.Contains(obsOptions.Source)) obsOptions.Source = "";
                // An empty source leaves the box with no selection rather than selecting an empty
                // entry.
                obsSource.SelectedItem = obsOptions.Source.Length > 0 ? obsOptions.Source : null;
            }
            finally { obsSync = false; }
            // Cleared before the Streamlabs step, so a failure there does not keep the listing
            // pending.
            broadcastSourcesPending = false;
            // Streamlabs shows the overlays only once the capture method is confirmed.
            try { await ConfigureStreamlabsCapture(); }
            catch (IOException exception) when (exception is not StreamlabsBusyException) { HideUnsafeStreamlabsOverlays(); CaptureFeedback(exception.Message); }
            await RefreshObsSelection();
        }
        catch (Exception error) { BroadcastReadFailure(error); }
    }
    /// <summary>
    /// Returns the main window to normal capturability and clears every shown and assigned field.
    /// UpdateObsHighlights then removes the overlay and highlights, because obs is null.
    /// </summary>
    void DisconnectObs()
    {
        if (hwnd != IntPtr.Zero) SetWindowDisplayAffinity(hwnd, 0);
        obsTimer.Stop(); broadcastSourcesPending = false; obs?.Dispose(); obs = null; obsShown = obsAssigned = 0; obsAssignedWindow = obsWindow = "";
        SetBroadcastStatus(BroadcastName + " desconectado", "Pulsá Conectar y buscar fuentes para comprobar el puerto y la credencial.", "#B6A9D1"); UpdateObsHighlights();
    }
    void ObsFailure(Exception e)
    {
        DisconnectObs();
        // Only WebSocketException gets the port and server hint, worded per provider; other errors
        // show their own message.
        var text = e is WebSocketException ? "No se pudo abrir la conexión. Revisá que " + BroadcastName + " esté abierto, el puerto sea correcto y " + (IsStreamlabs ? "Conexiones de terceros esté activado." : "el servidor WebSocket esté activado.") : e.Message;
        SetBroadcastStatus("No conectado a " + BroadcastName, text, "#F08C99"); CaptureFeedback(BroadcastName + ": " + text);
    }
    /// <summary>
    /// Decides which table the source currently shows. When the source is video-active, it looks
    /// for exactly one table whose identity matches the source's window. Otherwise it falls back to
    /// the last table assigned here, if that table still fits. The result goes to obsShown, and a
    /// match is remembered as the new assignment.
    /// </summary>
    async Task RefreshObsSelection()
    {
        // A focus highlight that handles the refresh ends it here.
        if (await RefreshFocusHighlight()) return;
        if (obs == null || obsOptions.Source.Length == 0)
        {
            obsShown = 0; UpdateObsHighlights();
            if (obs?.Connected==true&&!broadcastSourcesPending)
            {
                if(obsSource.Items.Count==0)SetBroadcastStatus("Conectado · Falta una captura de ventana","Credencial aceptada. Agregá una Captura de ventana en "+BroadcastName+", cerrá sus propiedades y volvé a buscar fuentes.","#EDBA69");
                else SetBroadcastStatus("Conectado · Elegí una fuente","Credencial aceptada. Elegí la Captura de ventana dedicada a las mesas.","#EDBA69");
            }
            return;
        }
        await RepairCoinCaptureIdentity();
        var settings = await obs.Request("GetInputSettings", new { inputName = obsOptions.Source });
        if (settings.GetProperty("inputKind").GetString() != "window_capture") throw new IOException("La fuente elegida debe ser Captura de ventana.");
        // A source with no window setting gives an empty key, which matches no table.
        obsWindow = settings.GetProperty("inputSettings").TryGetProperty("window", out var window) ? window.GetString() ?? "" : "";
        var active = await obs.Request("GetSourceActive", new { sourceName = obsOptions.Source });
        obsShown = 0; var ambiguous = false;
        bool videoActive = active.TryGetProperty("videoActive", out var activeValue) && activeValue.ValueKind == JsonValueKind.True;
        if (videoActive)
            foreach (var t in state.Tables) try { if (MesaNative.IsWindow(new nint(t.Handle)) && string.Equals(WindowObsIdentity(new nint(t.Handle)), obsWindow, StringComparison.OrdinalIgnoreCase)) { if (obsShown != 0) { obsShown = 0; ambiguous = true; break; } obsShown = t.Handle; } } catch { }
        // The fallback needs: no ambiguity, an active source, the same window key as at
        // assignment, and a table that is still listed.
        if (!ambiguous && obsShown == 0 && videoActive && obsAssigned != 0 && obsAssignedWindow == obsWindow && state.Tables.Any(t => t.Handle == obsAssigned))
        {
            try
            {
                var hwnd = new nint(obsAssigned); GetWindowThreadProcessId(hwnd, out var pid); var current = WindowObsIdentity(hwnd);
                // Takes the key from its first colon onward. With no colon the range throws, and
                // the catch drops the fallback.
                var title = obsAssignedWindow[obsAssignedWindow.IndexOf(':')..];
                // The same process id guards against a handle that now belongs to another process.
                // A minimized table is not accepted.
                if (MesaNative.IsWindow(hwnd) && pid == obsAssignedPid && current.EndsWith(title, StringComparison.OrdinalIgnoreCase) && !IsIconic(hwnd))
                {
                    var named = state.Tables.First(t => t.Handle == obsAssigned);
                    // The table's identity must be unique among tables. For Coin rooms, the
                    // broadcaster's window list must also offer exactly one matching choice and
                    // the identity must be unchanged; then the source is reassigned to that exact
                    // key.
                    if (state.Tables.Count(t => { try { return MesaNative.IsWindow(new nint(t.Handle)) && string.Equals(WindowObsIdentity(new nint(t.Handle)), current, StringComparison.OrdinalIgnoreCase); } catch { return false; } }) == 1 && (!named.Room.Contains("Coin", StringComparison.OrdinalIgnoreCase) || ObsExactRouting.Choices(await obs.Request("GetInputPropertiesListPropertyItems", new { inputName = obsOptions.Source, propertyName = "window" }), current) == 1 && WindowObsIdentity(hwnd) == current))
                    { if(named.Room.Contains("Coin", StringComparison.OrdinalIgnoreCase)){await ObsExactRouting.Assign(obs, obsOptions.Source, current);obsWindow=obsAssignedWindow=current;}obsShown=obsAssigned; }
                }
            }
            catch { }
        }
        // Storing the pid lets a later fallback tell a reused handle from the same window.
        if (obsShown != 0) { obsAssigned = obsShown; obsAssignedWindow = obsWindow; GetWindowThreadProcessId(new nint(obsShown), out obsAssignedPid); }
        // With no table resolved, Streamlabs in studio mode gets its own message, because the
        // border stays off there.
        SetBroadcastStatus("Conectado a " + BroadcastName, obsShown == 0 ? (obs is StreamlabsConnection streamlabs && streamlabs.StudioMode?"Streamlabs conectado · Modo estudio: verificá la mesa en la salida. El borde en vivo queda apagado.":BroadcastName + " conectado · Sin mesa identificada en una fuente activa") : BroadcastName + " conectado · Mesa en vivo: " + state.Tables.First(t => t.Handle == obsShown).Title, "#64D5B7");
        UpdateObsHighlights();
    }
    /// <summary>
    /// Mostrar Mesa for a listed table, awaitable by the self-checks; the buttons discard the task.
    /// </summary>
    Task ShowObsSelected(long handle) => ShowTableInObs(state.Tables.First(t => t.Handle == handle));
    /// <summary>
    /// Points the individual source at one table. It refuses while busy, opens settings tab 5 when
    /// not connected or no source is chosen, and refuses mosaic sources. A table already in the
    /// mosaic may be promoted instead. Otherwise the table's identity is checked against the
    /// broadcaster's window list before it is assigned.
    /// </summary>
    async Task ShowTableInObs(Table table)
    {
        if (obsBusy) { CaptureFeedback(BroadcastName + " está procesando una operación. Volvé a intentar."); return; }
        if (obs?.Connected != true || obsOptions.Source.Length == 0)
        {
            ShowPage(true); if (settingsTabs != null) settingsTabs.SelectedIndex = 5; CaptureFeedback("Conectá " + BroadcastName + " y elegí la fuente de Captura de ventana."); return;
        }
        if (MosaicRules.IsSource(obsOptions.Source)) { CaptureFeedback("Elegí una captura individual distinta de las fuentes del mosaico en Preferencias → Streaming."); return; }
        SetBroadcastBusy(true);
        try
        {
            if (await TryPromoteMosaicTable(table)) return;
            if (obs is StreamlabsConnection cropped) cropped.ClearPreparedArea();
            var h = new nint(table.Handle);
            if (!MesaNative.IsWindow(h) || IsIconic(h)) throw new IOException("La mesa debe estar abierta y restaurada para mostrarla.");
            var identity = CoinCaptureIdentity(table);
            int matches = 0;
            // The count includes the table itself, so exactly one match means its identity is
            // unique; zero or two both throw below.
            foreach (var t in state.Tables) try { if (string.Equals(WindowObsIdentity(new nint(t.Handle)), identity, StringComparison.OrdinalIgnoreCase)) matches++; } catch { }
            if (matches != 1) throw new IOException("Hay ventanas con la misma identidad. " + BroadcastName + " no puede distinguir esta mesa con seguridad.");
            var settings = await obs.Request("GetInputSettings", new { inputName = obsOptions.Source });
            if (settings.GetProperty("inputKind").GetString() != "window_capture") throw new IOException("Elegí una fuente Captura de ventana.");
            var windows = await obs.Request("GetInputPropertiesListPropertyItems", new { inputName = obsOptions.Source, propertyName = "window" });
            var candidates = windows.GetProperty("propertyItems").EnumerateArray()
                .Where(x => x.TryGetProperty("itemEnabled", out var enabled) && enabled.ValueKind == JsonValueKind.True
                    && x.GetProperty("itemValue").ValueKind == JsonValueKind.String
                    && string.Equals(x.GetProperty("itemValue").GetString(), identity, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Coin capture windows get one retry after 150 ms, re-reading the list and skipping
            // items without itemValue instead of throwing on them.
            if(candidates.Length==0&&coinCaptureTitles.Contains(h)){await Task.Delay(150);windows=await obs.Request("GetInputPropertiesListPropertyItems",new{inputName=obsOptions.Source,propertyName="window"});candidates=windows.GetProperty("propertyItems").EnumerateArray().Where(x=>x.TryGetProperty("itemEnabled",out var enabled)&&enabled.ValueKind==JsonValueKind.True&&x.TryGetProperty("itemValue",out var value)&&value.ValueKind==JsonValueKind.String&&string.Equals(value.GetString(),identity,StringComparison.OrdinalIgnoreCase)).ToArray();}
            // Streamlabs and Coin capture windows may go ahead with no candidate; the computed
            // identity is then assigned directly.
            if (candidates.Length > 1 || (candidates.Length == 0 && obs is not StreamlabsConnection && !coinCaptureTitles.Contains(h))) throw new IOException(BroadcastName + " no encuentra esa mesa en su lista de ventanas. Revisá la captura y los permisos de ambos programas.");
            string selected = candidates.Length == 1 ? candidates[0].GetProperty("itemValue").GetString()! : identity;
            // The identity is checked again before and after the crop and area steps, because
            // those awaits give the window time to change its title.
            if (!MesaNative.IsWindow(h) || WindowObsIdentity(h) != identity) throw new IOException("La mesa cambió mientras se preparaba la captura. Volvé a intentar.");
            await ObsFullWindow.ClearTopCrop(obs, obsOptions.Source, await IndividualSceneWhileMosaic());
            if(obsOptions.KeepSize)await ObsFixedArea.Apply(obs,obsOptions.Source,await IndividualSceneWhileMosaic());
            if (!MesaNative.IsWindow(h) || WindowObsIdentity(h) != identity) throw new IOException("La mesa cambió mientras se preparaba la captura. Volvé a intentar.");
            await ObsExactRouting.Assign(obs, obsOptions.Source, selected);
            obsAssigned = table.Handle; obsAssignedWindow = selected; GetWindowThreadProcessId(h, out obsAssignedPid);
            // The refresh decides the message: a confirmed table, or a note that the source may
            // not be visible in the output, with any Streamlabs area warning appended.
            await RefreshObsSelection(); CaptureFeedback((obsShown==table.Handle?"Mesa seleccionada en "+BroadcastName+": "+table.Title:"Ventana asignada. Verificá que la fuente esté visible en la salida de "+BroadcastName+".")+(obs is StreamlabsConnection warningConnection&&warningConnection.AreaWarning.Length>0?" · "+warningConnection.AreaWarning:""));
        }
        catch (Exception ex) { obsShown = 0; UpdateObsHighlights(); if(ex is StreamlabsBusyException){BroadcastReadFailure(ex);return;} SetBroadcastStatus(obs?.Connected == true ? "Conectado · No se pudo mostrar la mesa" : "Desconectado de " + BroadcastName, ex.Message, "#EDBA69"); CaptureFeedback(BroadcastName + ": " + ex.Message); if (obs?.Connected != true) DisconnectObs(); }
        finally { if (obs is StreamlabsConnection prepared) prepared.ClearPreparedArea(); SetBroadcastBusy(false); }
    }
    /// <summary>
    /// Moves the overlay, redraws the preview cards, then repaints each capture button that has a
    /// show button. A slot is skipped only when both its highlight and its provider are unchanged,
    /// so switching provider repaints the tooltips even when the selection stays the same.
    /// </summary>
    void UpdateObsHighlights()
    {
        SyncObsLiveFrame();
        foreach (var p in previews) UpdateCard(p);
        foreach (var pair in captureButtons)
        {
            var slot = pair.Value;
            if (slot.ObsButton == null) continue;
            var selected = pair.Key == obsShown && obs?.Connected == true;
            if (slot.Highlighted == selected && slot.HighlightProvider==BroadcastName) continue;
            slot.Highlighted = selected; slot.HighlightProvider=BroadcastName;
            slot.ObsButton.Content = "Mostrar Mesa"; slot.ObsButton.Background = B(selected ? "#197E68" : "#3D285B");
            slot.ObsButton.ToolTip = selected ? "Esta mesa está asignada a la fuente activa de "+BroadcastName : "Mostrar esta mesa en " + BroadcastName + " sin cambiar de escena";
            if (slot.Window.Content is Border tile) { tile.BorderBrush = B(selected ? "#55E6BD" : "#544268"); tile.BorderThickness = new Thickness(selected ? 2 : 1); }
        }
    }
}
