/*
 * Reminder and hand-replay features of the main window. A self-check swaps in an empty reminder
 * list, runs adding, persisting, rendering and firing, then restores the reminder file it found.
 * Voice input copies an embedded PowerShell script to a temp file, runs it, and parses its JSON
 * output into the reminder form. Replay actions build a HandReplay over the current OBS
 * connection, journal each clip OBS saves, import it into the video library and register it as a
 * study capture. The replayPending and replayApplying flags are shared by these actions to block
 * overlapping video operations and to drive the badge buttons.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Microsoft.Win32;

public sealed partial class OrbitaWindow : Window {
    /// <summary>
    /// Snapshots the in-memory list and the raw file bytes so the finally block can put both back
    /// whether or not a check throws; a failing check surfaces as an exception with its message.
    /// </summary>
    void VerifyRemindersUI() {
        var original = reminders;
        // Null records that no file existed, so the finally block deletes the file the test
        // created instead of rewriting it.
        var originalBytes = File.Exists(ReminderPath) ? File.ReadAllBytes(ReminderPath) : null;
        try {
            // Starting from an empty list makes the count check below mean exactly one new
            // reminder was added.
            reminders = new List<OrbitaReminder>();
            AddReminder(50, "Registro GG");
            if (reminders.Count != 1 || !File.Exists(ReminderPath)) throw new Exception("Reminder not persisted");
            // Reads back from disk rather than memory, so this checks what a restart would
            // recover; a new reminder must not already be marked fired.
            var persisted = JsonSerializer.Deserialize<List<OrbitaReminder>>(File.ReadAllText(ReminderPath));
            if (persisted[0].Note != "Registro GG" || persisted[0].Fired) throw new Exception("Reminder recovery failed");
            RenderReminders();
            if (reminderRows.Children.Count != 1) throw new Exception("Reminder row missing");
            // Moving the due time one second into the past makes a single TickReminders call treat
            // it as due.
            reminders[0].Due = DateTimeOffset.Now.AddSeconds(-1);
            TickReminders();
            if (!reminders[0].Fired) throw new Exception("Due reminder not fired");
            // ToArray snapshots the window list before closing, so the collection is not changed
            // while it is being enumerated.
            foreach (var popup in Application.Current.Windows.Cast<Window>().ToArray())
                if (popup.Title == "Órbita · Recordatorio") popup.Close();
            // Only reached when every check above passed, since any throw skips it.
            File.WriteAllText(Path.Combine(root, "orbita-reminders-ui-validation.txt"), "PASS: reminder creation, persistence, countdown row, due notification.");
        } finally {
            reminders = original;
            if (originalBytes != null) File.WriteAllBytes(ReminderPath, originalBytes);
            else if (File.Exists(ReminderPath)) File.Delete(ReminderPath);
            // Re-renders so the rows show the restored list rather than the test entry.
            RenderReminders();
        }
    }

    /// <summary>
    /// Returns at once while a capture is running or the window is closing. Standard output is
    /// parsed as one JSON object holding either Error or Text; the outcome only fills the form
    /// fields and never creates a reminder.
    /// </summary>
    async void StartReminderVoice() {
        if (voiceBusy || remindersClosing) return;
        ShowSessionPanel();
        var tabs = sessionPanel.Children[0] as TabControl;
        // Index 2 is the reminders tab in the session panel.
        if (tabs != null) tabs.SelectedIndex = 2;
        voiceBusy = true;
        reminderVoiceStatus.Text = "Preparando micrófono…";
        // A GUID without dashes gives each run its own script path; the finally block deletes it.
        string script = Path.Combine(Path.GetTempPath(), "Orbita-voice-" + Guid.NewGuid().ToString("N") + ".ps1");
        try {
            // A missing resource throws here, and the outer catch shows it as a "Voz:" status
            // message.
            using (var source = typeof(OrbitaWindow).Assembly.GetManifestResourceStream("Orbita.reminder-voice.ps1") ?? throw new IOException("Falta el componente de voz.")) {
                using (var target = File.Create(script)) await source.CopyToAsync(target);
                var start = new ProcessStartInfo("powershell.exe"){CreateNoWindow=true,UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
                // ArgumentList passes each item as a separate argument, so a temp path containing
                // spaces reaches the script intact.
                foreach (var argument in new[]{"-NoProfile","-NonInteractive","-ExecutionPolicy","Bypass","-File",script,"-Language",OrbitaLanguage.Code}) start.ArgumentList.Add(argument);
                reminderVoiceProcess=Process.Start(start);
                reminderVoiceStatus.Text = "Escuchando hasta 12 segundos. Decí el tiempo y el motivo.";
                // Both reads start before waiting for exit, so the script cannot stall on a full
                // output or error pipe while nothing drains it.
                var output = reminderVoiceProcess.StandardOutput.ReadToEndAsync();
                var errors = reminderVoiceProcess.StandardError.ReadToEndAsync();
                // 18 seconds leaves room beyond the 12 seconds of listening announced above; on
                // timeout Kill(true) ends the process and its children before reporting.
                using (var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(18))) {
                    try { await reminderVoiceProcess.WaitForExitAsync(timeout.Token); }
                    catch (OperationCanceledException) { reminderVoiceProcess.Kill(true); throw new IOException("La escucha tardó demasiado. Volvé a intentarlo."); }
                    // The window may have started closing during the awaits, so the UI is left
                    // untouched in that case.
                    var result = await output; await errors; if (remindersClosing) return;
                    using (var response = JsonDocument.Parse(result)) {
                        if (response.RootElement.TryGetProperty("Error", out var error)) { reminderVoiceStatus.Text = error.GetString(); return; }
                        var text = response.RootElement.GetProperty("Text").GetString() ?? "";
                        // Parse yields whole minutes and the note text; when it fails, an example
                        // phrase is shown instead of touching the fields.
                        if (!ReminderRules.Parse(text, out int minutes, out string note)) { reminderVoiceStatus.Text = "No pude interpretar el tiempo. Probá: «En cincuenta minutos para registrarme en GG»."; return; }
                        reminderMinutes.Text = minutes.ToString(); reminderNote.Text = note; reminderVoiceStatus.Text = "Entendí: " + text + ". Presioná Crear aviso para confirmar.";
                        ShowSessionPanel(); return;
                    }
                }
            }
        } catch (Exception exception) { if (!remindersClosing) reminderVoiceStatus.Text = "Voz: " + exception.Message; }
        finally { reminderVoiceProcess?.Dispose(); reminderVoiceProcess=null; voiceBusy = false; try { File.Delete(script); } catch { } }
    }
    /// <summary>
    /// Saved replay durations live under the root's Videos folder.
    /// </summary>
    string ReplayPreferencesPath { get { return Path.Combine(root,"Videos","preferencias.json"); } }

    /// <summary>
    /// The flag makes this run once, so the Closing handler is attached only once. With no file the
    /// current preferences are kept; any failure to read, parse or validate falls back to defaults
    /// and warns the user.
    /// </summary>
    void InitializeReplay() {
        if (replayInitialized) return;
        replayInitialized = true;
        try {
            if (File.Exists(ReplayPreferencesPath)) {
                replayPreferences = JsonSerializer.Deserialize<ReplayPreferences>(File.ReadAllText(ReplayPreferencesPath)) ?? new ReplayPreferences();
                replayPreferences.Validate();
            }
        } catch { replayPreferences = new ReplayPreferences(); replayMessage.Text = "No se pudo leer la duración guardada. Revisá los tiempos antes de aplicarlos."; }
        // Cancelling replayClosing stops saves and imports that received its token.
        Closing += (_, _) => replayClosing.Cancel();
    }
    /// <summary>
    /// Validates before writing, writes a temp file and moves it over the real one so an
    /// interrupted write cannot leave a half-written file; the in-memory copy changes only after
    /// the move succeeds.
    /// </summary>
    void SaveReplayPreferences(int before, int reaction) {
        var next = new ReplayPreferences{Before=before,Reaction=reaction}; next.Validate();
        Directory.CreateDirectory(Path.GetDirectoryName(ReplayPreferencesPath)); string temp=ReplayPreferencesPath+".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(next)); File.Move(temp, ReplayPreferencesPath, true); replayPreferences=next;
    }
    /// <summary>
    /// Null overrides fall back to the saved preferences. Requests go through a wrapper that
    /// re-checks, on every call, that obs is still the same connected object captured here, so a
    /// reconnect mid-operation fails instead of sending to a different connection.
    /// </summary>
    HandReplay ReplayService(int? before = null, int? reaction = null) {
        var currentObs = obs;
        // Streamlabs connections are refused here; the message points to importing instead.
        if (currentObs?.Connected != true || currentObs is StreamlabsConnection) throw new IOException("Conectá OBS Studio para guardar videos automáticamente. En Streamlabs usá su búfer y después Importar videos.");
        Func<string,object,Task<JsonElement>> request = async (type, data) => {
            if (!ReferenceEquals(obs, currentObs) || !currentObs.Connected) throw new IOException("La conexión cambió durante la operación. Volvé a comprobar el búfer.");
            return await currentObs.Request(type,data);
        };
        return new HandReplay(request,null,null,before ?? replayPreferences.Before,reaction ?? replayPreferences.Reaction);
    }
    UIElement BuildReplayControls() {
        // Preferences are loaded first so the text boxes start with the saved values.
        InitializeReplay();
        var stack = new StackPanel();
        stack.Children.Add(Text("Videos de manos",21,"#DBC5FF",true));
        stack.Children.Add(new TextBlock{Text="Guardá la salida al aire de OBS: mesas, cámara y overlays. Los segundos de reacción se agregan después del clic. La transmisión no se detiene.",TextWrapping=TextWrapping.Wrap,Foreground=B("#A99DB7"),Margin=new Thickness(0,8,0,14)});
        var times=new WrapPanel(); var before=new TextBox{Text=replayPreferences.Before.ToString(),Width=120,Margin=new Thickness(0,0,20,10)}; var reaction=new TextBox{Text=replayPreferences.Reaction.ToString(),Width=120,Margin=new Thickness(0,0,0,10)};
        var preLabel=new StackPanel(); preLabel.Children.Add(Text("Segundos anteriores (15–600)",11,"#EDEAF5",false)); preLabel.Children.Add(before); times.Children.Add(preLabel);
        var reactionLabel=new StackPanel(); reactionLabel.Children.Add(Text("Reacción (0–60 segundos)",11,"#EDEAF5",false)); reactionLabel.Children.Add(reaction); times.Children.Add(reactionLabel);
        stack.Children.Add(times);
        stack.Children.Add(new TextBlock{Text="Habilitá Búfer de repetición en OBS una vez. Aplicar duración reinicia solo el búfer si hace falta: se pierde su historial y hay que acumular de nuevo. En Streamlabs, configurá los tiempos y guardá el replay manualmente; podés importar el archivo aquí.",TextWrapping=TextWrapping.Wrap,FontSize=12,Foreground=B("#A99DB7"),Margin=new Thickness(0,0,0,12)});
        var actions=new WrapPanel();
        // Validates both fields with the configured units, reaction allowing blank, and saves them
        // locally without contacting OBS.
        actions.Children.Add(Btn("Guardar duración",()=>{ try { int pre=OrbitaConfiguration.Current.ValidateReplaySeconds(OrbitaConfiguration.Current.ReplayHistoryUnit,before.Text); int post=OrbitaConfiguration.Current.ValidateReplaySeconds(OrbitaConfiguration.Current.ReplayReactionUnit,reaction.Text,allowBlank:true); SaveReplayPreferences(pre,post); replayMessage.Text="Duración guardada. Podés aplicarla en OBS cuando estés listo."; CaptureFeedback(replayMessage.Text);}catch(Exception exception){replayMessage.Text=exception.Message;}},false));
        // Ignored while another video operation runs. replayApplying is set before the await so
        // badge buttons disable; durations are saved only after OBS accepted them, and
        // cancellation is swallowed without a message.
        actions.Children.Add(Btn("Aplicar duración en OBS",async()=>{ if(replayPending||replayApplying)return; try { int pre=OrbitaConfiguration.Current.ValidateReplaySeconds(OrbitaConfiguration.Current.ReplayHistoryUnit,before.Text); int post=OrbitaConfiguration.Current.ValidateReplaySeconds(OrbitaConfiguration.Current.ReplayReactionUnit,reaction.Text,allowBlank:true); replayApplying=true; RefreshReplayButtons(); replayMessage.Text="Aplicando duración en OBS. Puede reiniciar el búfer sin desconectarse…"; await ReplayService(pre,post).ApplyDuration(); SaveReplayPreferences(pre,post); replayMessage.Text="OBS mantendrá ahora ese tiempo en memoria. Solo se cambió este ajuste."; CaptureFeedback(replayMessage.Text);}catch(OperationCanceledException){}catch(Exception exception){replayMessage.Text=exception.Message;}finally{replayApplying=false;RefreshReplayButtons();}},false));
        // Only starts or checks the buffer; it does not set the pending flags.
        actions.Children.Add(Btn("Iniciar / comprobar búfer",async()=>{try{await ReplayService().Prepare();replayMessage.Text="El búfer está activo. Jugá y guardá la mano actual cuando corresponda.";}catch(OperationCanceledException){}catch(Exception exception){replayMessage.Text=exception.Message;}},false));
        // A null table from Selected labels the clip as the broadcast output.
        actions.Children.Add(Btn("Guardar esta mano",()=>SaveReplayVideo(Selected()),true));
        actions.Children.Add(Btn("Importar videos",ImportStudyVideos,false));
        actions.Children.Add(Btn("Recuperar videos guardados",RecoverReplayFiles,false));
        actions.Children.Add(Btn("Guía de videos",ShowReplayGuide,false));
        stack.Children.Add(actions); stack.Children.Add(replayMessage);
        return new Border { Child = stack, Padding = new Thickness(20), Margin = new Thickness(0,0,0,24), CornerRadius = new CornerRadius(16), Background = B("#1C1729"), BorderBrush = B("#47345F"), BorderThickness = new Thickness(1) };
    }
    /// <summary>
    /// The table on air in OBS labels the clip; with none shown it is labelled as the broadcast
    /// output.
    /// </summary>
    Table? Selected() => state.Tables.FirstOrDefault(t => t.Handle == obsShown);
    /// <summary>
    /// Clip flow: guard against overlap, let OBS save with progress reports, journal the OBS path,
    /// then copy it into the library and register it. If the copy fails, the message keeps the OBS
    /// path so the file can still be found.
    /// </summary>
    async void SaveReplayVideo(Table table = null) {
        InitializeReplay();
        if (replayPending || replayApplying) { CaptureFeedback("Hay una operación de video pendiente."); return; }
        replayPending = true; RefreshReplayButtons();
        try {
            replayMessage.Text = "Comprobando el búfer de OBS…";
            // The callback receives remaining reaction seconds: 5 shows "Incluyendo reacción: 5
            // segundos…", while 0 means OBS is writing the file.
            var file = await ReplayService().Save(seconds => { replayMessage.Text=seconds>0 ? "Incluyendo reacción: " + seconds + " segundos…" : "OBS está guardando el video…"; CaptureFeedback(replayMessage.Text); }, replayClosing.Token);
            // Journaled before the import so the OBS path is recorded even if importing fails
            // afterwards.
            RememberReplayFile(file);
            // The toast is anchored to the table's window handle when a table is known, otherwise
            // to the main window.
            try { var stored=await VideoLibrary.Import(root,file,replayClosing.Token);var entry=RegisterStudyVideo(stored,table?.Title??"Salida al aire · OBS", table?.Room ?? BroadcastName,file);ShowStudyToast(entry,table!=null?new IntPtr(table.Handle):hwnd);replayMessage.Text="Video guardado en Capturas y videos.";CaptureFeedback(replayMessage.Text);}
            catch(Exception copyException){replayMessage.Text="OBS guardó el video en " + file + ". No se pudo incorporar a la biblioteca: " + copyException.Message;CaptureFeedback(replayMessage.Text);}
        }
        catch (OperationCanceledException) { if (!closing) CaptureFeedback("Guardado de video cancelado."); }
        catch (Exception exception) { replayMessage.Text = exception.Message; CaptureFeedback(exception.Message); }
        finally { replayPending = false; RefreshReplayButtons(); }
    }
    /// <summary>
    /// Opens a non-modal help window that shares this window's resources.
    /// </summary>
    void ShowReplayGuide() {
        var window = new Window { Owner=this, Title="Videos de manos · OBS y Streamlabs", Width=710, Height=600, Background=B("#15121F"), Foreground=Brushes.White, WindowStartupLocation=WindowStartupLocation.CenterOwner, Resources=Resources };
        var panel=new StackPanel{Margin=new Thickness(26)}; panel.Children.Add(Text("Guardar lo que sale al aire",24,"#D7C0FF",true));
        panel.Children.Add(new TextBlock{Text=
"OBS Studio\n\n1. Ajustes → Salida: habilitá Búfer de repetición. Elegí carpeta, formato y pistas de audio de la grabación.\n2. Volvé a Órbita, elegí segundos anteriores y de reacción y usá Aplicar duración en OBS.\n3. Iniciá / comprobá el búfer y dejá que acumule el tiempo anterior.\n4. Pulsá Guardar esta mano. Órbita espera la reacción y guarda el replay en Capturas y videos.\n\nStreamlabs Desktop\n\nHabilitá Replay Buffer en sus ajustes de salida y configurá allí la suma de los tiempos. Inicialo antes de jugar. Esperá tu reacción y guardá el replay desde Streamlabs o con su atajo. Importá después el video en Órbita.\n\nSe guarda la salida del programa de transmisión. Si la escena incluye controles mediante una captura de pantalla, esos controles también pueden quedar en el video. El formato y audio dependen de tus ajustes del programa de transmisión.",TextWrapping=TextWrapping.Wrap,FontSize=14,Margin=new Thickness(0,16,0,16)});
        window.Content = new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        window.Show();
    }
    /// <summary>
    /// Refuses when the study register could not be read. The entry is added, then the register is
    /// saved; if saving fails it is removed again so memory matches disk, and the caller gets an
    /// exception.
    /// </summary>
    StudyCapture RegisterStudyVideo(string path, string title, string room, string original = "") {
        if (!studyReadable) throw new IOException("El registro de capturas no pudo abrirse. El archivo de video se conserva.");
        var entry=new StudyCapture{File=path,OriginalFile=original,Title=title,Room=room,SessionId=sessionStore.Current?.Id??"",Thumbnail=VideoLibrary.Thumbnail(path)}; studyRecords.Add(entry); if(!SaveStudy()){studyRecords.Remove(entry);throw new IOException("No se pudo guardar el registro del video.");}
        RenderStudy(); return entry;
    }
    /// <summary>
    /// Imports each chosen file on its own: one failure is reported and the loop goes on.
    /// Cancelling the dialog does nothing.
    /// </summary>
    async void ImportStudyVideos() {
        var dialog=new OpenFileDialog{Title="Importar videos",Filter="Videos|*.mp4;*.mkv;*.mov;*.webm;*.flv;*.ts;*.avi;*.m4v",Multiselect=true}; if(dialog.ShowDialog(this)!=true)return;
        foreach(var file in dialog.FileNames){
            // Duplicates are detected by the source path, ignoring case, so the same file picked
            // from another path is imported again.
            try{if(studyRecords.Any(s=>string.Equals(s.OriginalFile,file,StringComparison.OrdinalIgnoreCase)))continue;
                RegisterStudyVideo(await VideoLibrary.Import(root,file,replayClosing.Token),Path.GetFileName(file),"Importado",file);}
            catch(Exception exception){CaptureFeedback("No se pudo importar " + Path.GetFileName(file) + ": " + exception.Message);}
        }
    }
    /// <summary>
    /// Opens a player window where a stored thumbnail stays visible under the player until the
    /// media opens.
    /// </summary>
    void OpenStudyVideo(StudyCapture entry) {
        var window = new Window { Owner=this, Title=entry.Title, Width=940, Height=680, MinWidth=620, MinHeight=450, Background=B("#111018"), Foreground=Brushes.White, WindowStartupLocation=WindowStartupLocation.CenterOwner, Resources=Resources };
        var layout = new DockPanel { Margin=new Thickness(16) }; window.Content=layout;
        var player = new MediaElement { Source=new Uri(entry.File), LoadedBehavior=MediaState.Manual, UnloadedBehavior=MediaState.Manual, Stretch=Stretch.Uniform, Volume=.5 };
        var controls = new WrapPanel { Margin=new Thickness(0,12,0,0) }; DockPanel.SetDock(controls,Dock.Bottom); layout.Children.Add(controls);
        controls.Children.Add(Btn("Reproducir",()=>player.Play(),false)); controls.Children.Add(Btn("Pausar",()=>player.Pause(),false));
        controls.Children.Add(Btn("Volver al inicio",()=>{player.Position=TimeSpan.Zero;player.Pause();},false)); controls.Children.Add(Btn("Abrir con Windows",()=>Process.Start(new ProcessStartInfo(entry.File){UseShellExecute=true}),false));
        var volume = new Slider{Minimum=0,Maximum=1,Value=.5,Width=120,Margin=new Thickness(12,0,0,0)}; volume.ValueChanged += (_,_) => player.Volume=volume.Value; controls.Children.Add(volume);
        var seek = new Slider{Minimum=0,Maximum=1,Margin=new Thickness(0,8,0,0)}; DockPanel.SetDock(seek,Dock.Bottom); layout.Children.Add(seek);
        var image = new Image{Stretch=Stretch.Uniform};
        // OnLoad reads the image fully at EndInit, so the thumbnail file is not kept open while
        // the window shows it.
        if(File.Exists(entry.Thumbnail)){var bitmap=new BitmapImage();bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;bitmap.UriSource=new Uri(entry.Thumbnail);bitmap.EndInit();image.Source=bitmap;}
        var stage=new Grid();stage.Children.Add(image);stage.Children.Add(player);layout.Children.Add(stage);
        // Set while the timer moves the slider, so that programmatic update is not taken as a user
        // seek.
        bool updating=false;
        // Seeks only on mouse release, and only once the media duration is known.
        seek.PreviewMouseLeftButtonUp += (_,_) => { if(!updating&&player.NaturalDuration.HasTimeSpan)player.Position=TimeSpan.FromSeconds(seek.Value); };
        // Loaded starts muted playback so the media opens; here it is paused back at zero, the
        // thumbnail hidden and the slider volume restored.
        player.MediaOpened += (_,_) => { image.Visibility=Visibility.Collapsed; player.Volume=0; player.Pause(); player.Position=TimeSpan.Zero; player.Volume=volume.Value; };
        player.MediaFailed += (_,_) => CaptureFeedback("Windows no pudo reproducir este formato. Usá Abrir con Windows.");
        var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(400)};
        // Every 400 ms the seek slider's maximum and value are synced, in seconds, to the media
        // length and position.
        timer.Tick += (_,_) => { if(player.NaturalDuration.HasTimeSpan){updating=true;seek.Maximum=player.NaturalDuration.TimeSpan.TotalSeconds;seek.Value=player.Position.TotalSeconds;updating=false;} };
        // On close the timer stops and the media is closed and its source cleared.
        window.Loaded += (_,_) => { player.Volume=0; player.Play(); timer.Start(); }; window.Closed += (_,_) => { timer.Stop();player.Stop();player.Close();player.Source=null; }; window.Show();
    }
    /// <summary>
    /// Journal of clip paths that OBS reported as saved.
    /// </summary>
    string ReplayJournalPath { get { return Path.Combine(root,"Videos","referencias-obs.json"); } }
    /// <summary>
    /// Walks every capture badge and updates buttons tagged "video" inside a Border holding a Grid;
    /// badges with another layout are skipped. Buttons stay disabled while either flag is set, and
    /// the tooltip shows the current replay message.
    /// </summary>
    void RefreshReplayButtons() {
        foreach (var badge in captureButtons.Values) {
            var border=badge.Window.Content as Border; var grid=border?.Child as Grid; if(grid==null)continue;
            foreach(var button in grid.Children.OfType<Button>().Where(b=>b.Tag as string=="video")){button.IsEnabled=!replayPending&&!replayApplying;button.Content=replayPending?"Video…":"Video";button.ToolTip=replayMessage.Text;}
        }
    }
    /// <summary>
    /// Read-modify-write of the journal: a missing file or null JSON starts an empty list, paths
    /// are added once ignoring case, and the list is written through a temp file and move. Failures
    /// are reported rather than thrown so the save can go on.
    /// </summary>
    void RememberReplayFile(string file) {
        try {
            var paths=File.Exists(ReplayJournalPath)?JsonSerializer.Deserialize<List<string>>(File.ReadAllText(ReplayJournalPath))??new List<string>():new List<string>();
            if(!paths.Contains(file,StringComparer.OrdinalIgnoreCase))paths.Add(file);
            Directory.CreateDirectory(Path.GetDirectoryName(ReplayJournalPath));string temp=ReplayJournalPath+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(paths));File.Move(temp,ReplayJournalPath,true);
        } catch(Exception exception){CaptureFeedback("OBS confirmó el video en " + file + ". No se pudo guardar su referencia: " + exception.Message);}
    }
}
