/*
 * Exports and imports the configuration backup, and lets the user edit and register the global
 * shortcuts. It also refines the OCR of the pot amount and of the call amount. The backup flow
 * hands requests to the engine through `Send` and waits for the reply file in `channel`. Shortcut
 * editing works on `draftShortcuts`; only `ApplyRegisteredShortcuts` changes
 * `registeredShortcuts`, and it keeps the previous set if any registration fails.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Interop;
using System.Windows.Input;
using System.Collections.Generic;
using System.Linq;

public sealed partial class OrbitaWindow : Window
{
  /// <summary>
  /// Reruns OCR on the two amount regions at 8x scale to replace the first-pass words there. It
  /// does nothing unless exactly one pot label lies in the central band and exactly one call/pay
  /// button lies in the bottom 22% of the image.
  /// </summary>
  async Task<SharkWord[]> EnhanceCoinPotAsync(string image,SharkWord[] words,double width,double height){
    var pot=words.Where(w=>Regex.IsMatch(w.Text,"^(Pot|Bote):?$",RegexOptions.IgnoreCase)&&w.Y>height*.12&&w.Y<height*.65&&w.X>width*.2&&w.X<width*.8).ToArray();
    var call=words.Where(w=>Regex.IsMatch(w.Text,"^(Call|Cali|Igualar|Pagar)$",RegexOptions.IgnoreCase)&&w.Y>height*.78).ToArray();
    if(pot.Length!=1||call.Length!=1) return words;
    // First region: words to the right of the pot label, on its row, up to 22% of the image width
    // away. For example, with width 1000 and a label at X=400, Width=40, it takes X from 440 to
    // 620. Second region: words just below the call button whose centres are within 7.5% of the
    // width of its centre.
    var regions=new[]{
      words.Where(w=>w.X>pot[0].X+pot[0].Width&&w.X<pot[0].X+width*.22&&Math.Abs(w.Y-pot[0].Y)<Math.Max(5,pot[0].Height*.6)).ToArray(),
      words.Where(w=>w.Y>call[0].Y+call[0].Height*.6&&w.Y<call[0].Y+height*.07&&Math.Abs(w.X+w.Width/2-call[0].X-call[0].Width/2)<width*.075).ToArray()
    };
    var output=words.ToList();
    foreach(var region in regions){
      if(region.Length==0) continue;
      // Pads the bounding box by 6 px horizontally and 5 px vertically, clamped to the image, so
      // glyph edges are not cut off.
      var left=Math.Max(0,(int)region.Min(w=>w.X)-6);
      var top=Math.Max(0,(int)region.Min(w=>w.Y)-5);
      var right=Math.Min((int)width,(int)Math.Ceiling(region.Max(w=>w.X+w.Width))+6);
      var bottom=Math.Min((int)height,(int)Math.Ceiling(region.Max(w=>w.Y+w.Height))+5);
      var crop=new System.Drawing.Rectangle(left,top,right-left,bottom-top);
      if(crop.Width<=0||crop.Height<=0) continue;
      // Scratch image next to the source; the finally block deletes it whether OCR succeeds or
      // not.
      var amount=image+".amount.png";
      try{
      using(var source=System.Drawing.Image.FromFile(image))
      using(var scaled=new System.Drawing.Bitmap(crop.Width*8,crop.Height*8))
      using(var graphics=System.Drawing.Graphics.FromImage(scaled))
      using(var attributes=new System.Drawing.Imaging.ImageAttributes()){
        // The three colour columns are identical, so R, G and B come out equal (grey). The
        // negative weights and the constant row make brighter input darker.
        attributes.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix(new[]{
          new[]{-1.2f,-1.2f,-1.2f,0f,0f}, new[]{-2.36f,-2.36f,-2.36f,0f,0f},
          new[]{-.44f,-.44f,-.44f,0f,0f}, new[]{0f,0f,0f,1f,0f},
          new[]{2.6f,2.6f,2.6f,0f,1f}}));
        graphics.DrawImage(source,new System.Drawing.Rectangle(0,0,scaled.Width,scaled.Height),crop.Left,crop.Top,crop.Width,crop.Height,System.Drawing.GraphicsUnit.Pixel,attributes);
        scaled.Save(amount,System.Drawing.Imaging.ImageFormat.Png);
      }
      // A reply that is not a JSON array leaves this region's original words in place.
      using var document=JsonDocument.Parse(await ReadOcrAsync(amount));
      if(document.RootElement.ValueKind!=JsonValueKind.Array) continue;
      // Maps OCR boxes back to source coordinates by dividing by the scale of 8 and adding the
      // crop origin. For example, an X of 80 in a crop with left=444 becomes 444+10=454.
      var recognized=document.RootElement.EnumerateArray().Select(w=>new SharkWord(w.GetProperty("Text").GetString()??"",left+w.GetProperty("X").GetDouble()/8,top+w.GetProperty("Y").GetDouble()/8,w.GetProperty("Width").GetDouble()/8,w.GetProperty("Height").GetDouble()/8)).ToArray();
      if(recognized.Length==0) continue;
      // Original words are dropped only when the new OCR found something, so an empty result never
      // erases a region.
      foreach(var word in region) output.Remove(word);
      output.AddRange(recognized);
      }
      finally{try{File.Delete(amount);}catch(IOException){}}
    }
    return output.ToArray();
  }
  void BuildBackupSettings(StackPanel parent){
    var group=new StackPanel{Margin=new Thickness(0,28,0,12)};
    group.Children.Add(Text("Respaldo de configuración",18,"#D8C5FF",true));
    group.Children.Add(new TextBlock{Text="Exportá tus perfiles, subperfiles y preferencias a un archivo. Incluye tus combinaciones de atajos personalizadas. El respaldo no incluye capturas, sesiones ni contraseñas. Al importar se reemplaza la configuración y se guarda una copia previa automáticamente.",TextWrapping=TextWrapping.Wrap,Foreground=B("#A69ABC"),Margin=new Thickness(0,10,0,12)});
    var actions=new WrapPanel();
    actions.Children.Add(Btn("Exportar configuración",()=>BackupConfiguration(false),false));
    actions.Children.Add(Btn("Importar configuración",()=>BackupConfiguration(true),false));
    group.Children.Add(actions);
    parent.Children.Add(group);
  }
  /// <summary>
  /// Sends an engine request tagged with a fresh id, then polls for `backup-&lt;id&gt;.json` in the
  /// channel folder. It tries 100 times at 100 ms, about 10 s, before giving up.
  /// </summary>
  async Task<JsonElement> BackupRequest(string action,object configuration=null){
    var id=Guid.NewGuid().ToString("N");
    var path=Path.Combine(channel,"backup-"+id+".json");
    Send(action,new{id,configuration});
    for(var i=0;i<100;i++){
      await Task.Delay(100);
      // IO and JSON errors are swallowed and retried, since the file can exist before it is
      // completely written or while it is still locked.
      if(File.Exists(path)) try{
        using var document=JsonDocument.Parse(File.ReadAllText(path));
        // Cloned so the result outlives the disposed document.
        var result=document.RootElement.Clone();
        File.Delete(path);
        return result;
      }catch(IOException){} catch(JsonException){}
    }
    throw new IOException("El motor no respondió al respaldo. Intentá nuevamente.");
  }
  /// <summary>
  /// Checks the backup's shape before the engine is asked to import anything. Any failure surfaces
  /// as an IOException with a user-facing message.
  /// </summary>
  static void ValidateBackupConfiguration(JsonElement data){
    if(data.ValueKind!=JsonValueKind.Object||!data.TryGetProperty("Preferences",out var preferences)||preferences.ValueKind!=JsonValueKind.Object||!data.TryGetProperty("Profiles",out var profiles)||profiles.ValueKind!=JsonValueKind.Object) throw new IOException("El respaldo no contiene preferencias y perfiles válidos.");
    var options=new JsonSerializerOptions{PropertyNameCaseInsensitive=true};
    // Deserializing is done only so that a shape mismatch throws here, before anything is changed;
    // the preferences also get their range, lobby design and slot checks.
    ValidatePreferenceBackup(preferences,options);
    foreach(var profile in profiles.EnumerateObject()){
      // Profile keys must be non-blank and each value must be an object. Each one is then
      // deserialized to ProfileData to catch type mismatches.
      if(string.IsNullOrWhiteSpace(profile.Name)||profile.Value.ValueKind!=JsonValueKind.Object) throw new IOException("Perfil inválido.");
      JsonSerializer.Deserialize<ProfileData>(profile.Value.GetRawText(),options);
    }
  }
  /// <summary>
  /// `async void` UI handler. `backupBusy` stops a second click from starting an overlapping export
  /// or import. Every error ends up as a feedback message instead of propagating.
  /// </summary>
  async void BackupConfiguration(bool importing){
    if(backupBusy) return;
    backupBusy=true;
    try{
      if(importing){
        var dialog=new Microsoft.Win32.OpenFileDialog{Title=OrbitaLanguage.T("Importar configuración de Órbita"),Filter=OrbitaLanguage.T("Respaldo de Órbita (*.orbita.json)|*.orbita.json|Archivos JSON (*.json)|*.json")};
        if(dialog.ShowDialog(this)!=true) return;
        var info=new FileInfo(dialog.FileName);
        // Rejects files over 10 MiB before they are read into memory.
        if(info.Length>10*1024*1024) throw new IOException("El archivo de respaldo es demasiado grande.");
        using var document=JsonDocument.Parse(File.ReadAllText(dialog.FileName));
        var file=document.RootElement;
        // Only the Format marker "Orbita.Configuration" with Version 1 is accepted.
        if(!file.TryGetProperty("Format",out var format)||format.GetString()!="Orbita.Configuration"||!file.TryGetProperty("Version",out var version)||version.GetInt32()!=1) throw new IOException("El archivo no es un respaldo compatible de Órbita.");
        var configuration=file.GetProperty("Configuration");
        ValidateBackupConfiguration(configuration);
        // Saves the current configuration to a timestamped file in `root` before importing. If
        // that export times out, the import never starts.
        var currentBackup=await BackupRequest("exportConfiguration");
        var restore=Path.Combine(root,"orbita-respaldo-previo-"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+".orbita.json");
        WriteConfigurationBackup(restore,currentBackup);
        var response=await BackupRequest("importConfiguration",configuration);
        var error=response.GetProperty("Error").GetString()??"";
        // A non-empty Error from the engine aborts the operation after the pre-import copy has
        // already been written.
        if(error.Length>0) throw new IOException(error);
        // Clears the active profile and then refreshes state and settings, so the UI reflects the
        // imported data.
        activeProfile="";Poll();SyncSettings();
        CaptureFeedback("Configuración importada. Revisá las pantallas y la carpeta de capturas. Copia anterior: "+restore);
      } else {
        var dialog=new Microsoft.Win32.SaveFileDialog{Title=OrbitaLanguage.T("Exportar configuración de Órbita"),Filter=OrbitaLanguage.T("Respaldo de Órbita (*.orbita.json)|*.orbita.json"),FileName="Orbita-configuracion-"+DateTime.Now.ToString("yyyy-MM-dd")+".orbita.json",DefaultExt=".orbita.json"};
        if(dialog.ShowDialog(this)!=true) return;
        var backup=await BackupRequest("exportConfiguration");
        WriteConfigurationBackup(dialog.FileName,backup);
        CaptureFeedback("Respaldo guardado: "+dialog.FileName);
      }
    }catch(Exception ex){CaptureFeedback("Respaldo: "+ex.Message);}
    finally{backupBusy=false;}
  }
  /// <summary>
  /// Writes to a uniquely named temp file and then moves it over the target, so an existing backup
  /// is replaced only by a completely written file. The finally block removes the temp file if the
  /// move did not happen.
  /// </summary>
  static void WriteConfigurationBackup(string path,JsonElement configuration){
    var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
    try{
      File.WriteAllText(temporary,JsonSerializer.Serialize(new{Format="Orbita.Configuration",Version=1,Created=DateTimeOffset.Now,Configuration=configuration},new JsonSerializerOptions{WriteIndented=true}));
      File.Move(temporary,path,true);
    }finally{if(File.Exists(temporary))File.Delete(temporary);}
  }
  /// <summary>
  /// Renders a binding in the order Ctrl, Alt, Shift, Windows, then the key, using the Win32
  /// modifier bits Alt=1, Ctrl=2, Shift=4, Win=8. For example, Modifiers=3 with Key=0x41 gives
  /// "Ctrl + Alt + A". Page Up and Page Down get localized names.
  /// </summary>
  static string ShortcutText(ShortcutBinding value){
    if(value.Key==0) return OrbitaLanguage.T("Sin atajo");
    var parts=new List<string>();if((value.Modifiers&2)!=0)parts.Add("Ctrl");if((value.Modifiers&1)!=0)parts.Add("Alt");if((value.Modifiers&4)!=0)parts.Add("Shift");if((value.Modifiers&8)!=0)parts.Add("Windows");
    parts.Add(value.Key==0x21?OrbitaLanguage.T("Re Pág"):value.Key==0x22?OrbitaLanguage.T("Av Pág"):KeyInterop.KeyFromVirtualKey((int)value.Key).ToString());
    return string.Join(" + ",parts);
  }
  /// <summary>
  /// Hotkey ids 1 to 9 match the nine actions offered in the settings.
  /// </summary>
  void UnregisterShortcuts(){for(int i=1;i<=9;i++)UnregisterHotKey(hwnd,i);}
  /// <summary>
  /// Normalizes and validates the set, then registers it as a whole. Returns false and restores the
  /// previous registrations if the OS refuses any single combination.
  /// </summary>
  bool ApplyRegisteredShortcuts(Dictionary<int,ShortcutBinding> values){
    var next=ShortcutRules.Normalize(values);ShortcutRules.Validate(next);
    // Ctrl+Alt+Shift+Space and any combination already assigned to a sound clip are refused.
    if(next.Values.Any(k=>k.Key==0x20&&k.Modifiers==7)||soundBook.Clips.Any(c=>c.Shortcut.Key!=0&&next.Values.Any(k=>k.Key==c.Shortcut.Key&&k.Modifiers==c.Shortcut.Modifiers))) throw new IOException("Una combinación ya pertenece a la botonera de sonidos.");
    UnregisterShortcuts();
    int failed=0;
    foreach(var item in next){
      if(item.Value.Key==0) continue;
      // 0x4000 adds the no-repeat flag, so holding the keys fires only once. The loop stops at the
      // first failure and remembers its id for the message.
      if(!RegisterHotKey(hwnd,item.Key,item.Value.Modifiers|0x4000,item.Value.Key)){failed=item.Key;break;}
    }
    if(failed!=0){
      UnregisterShortcuts();
      // Reinstates the last successful set, which is not yet overwritten at this point.
      foreach(var item in registeredShortcuts)if(item.Value.Key!=0)RegisterHotKey(hwnd,item.Key,item.Value.Modifiers|0x4000,item.Value.Key);
      CaptureFeedback("El atajo "+ShortcutText(next[failed])+" está ocupado por otro programa. Se conservaron los anteriores.");
      return false;
    }
    registeredShortcuts=next;
    // The serialized set serves as a signature that `SyncRegisteredShortcuts` compares against the
    // saved preferences.
    shortcutSignature=JsonSerializer.Serialize(next);
    arrangeShortcutLabel.Text=dashboardShortcutLabel.Text=ShortcutText(next[1]);
    profilesShortcutLabel.Text=ShortcutText(next[5])+" / "+ShortcutText(next[6]);
    return true;
  }
  /// <summary>
  /// Re-registers shortcuts when the saved preferences differ from what is registered. This is
  /// skipped while a shortcut box is being edited.
  /// </summary>
  void SyncRegisteredShortcuts(){
    if(capturingShortcut)return;
    try{
      var values=ShortcutRules.Normalize(state.Preferences.Shortcuts);
      var signature=JsonSerializer.Serialize(values);
      // If applying fails, the signature is still recorded, so the same rejected set is not
      // retried on every sync.
      if(signature!=shortcutSignature&&ApplyRegisteredShortcuts(values)){
        draftShortcuts=ShortcutRules.Normalize(values);
        UpdateShortcutInputs();
      }else shortcutSignature=signature;
    }catch(Exception ex){CaptureFeedback("Atajos: "+ex.Message);}
  }
  void UpdateShortcutInputs(){foreach(var item in shortcutInputs)item.Value.Text=ShortcutText(draftShortcuts[item.Key]);}
  void BuildShortcutSettings(StackPanel panel){
    panel.Children.Add(new TextBlock{Text="Hacé clic en una combinación y presioná las teclas que quieras usar. Incluí Ctrl, Alt o Windows. Supr quita el atajo; Escape cancela la edición. Guardá para aplicar.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,16)});
    var names=new[]{(1,"Acomodar mesas"),(7,"Capturar mesa activa"),(8,"Dictar recordatorio"),(9,"Marcar momento del stream"),(2,"Deshacer y pausar automático"),(3,"Pausar / reanudar automático"),(4,"Mostrar Órbita"),(5,"Perfil anterior y acomodar"),(6,"Perfil siguiente y acomodar")};
    foreach(var action in names){
      var group=new StackPanel{Margin=new Thickness(0,0,0,12)};group.Children.Add(Text(action.Item2,12,"#EDEAF5",false));
      var input=new TextBox{IsReadOnly=true,Width=330,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,6,0,0)};shortcutInputs[action.Item1]=input;
      var original=draftShortcuts[action.Item1].Copy();
      // Hotkeys are unregistered during editing so that pressing a combination is captured here
      // instead of triggering its action. `original` is refreshed on each focus so Escape can
      // revert to it.
      input.GotKeyboardFocus+=(_,__)=>{original=draftShortcuts[action.Item1].Copy();capturingShortcut=true;UnregisterShortcuts();input.SelectAll();};
      // Re-registers the last applied set, not the draft; drafts take effect only through "Guardar
      // atajos".
      input.LostKeyboardFocus+=(_,__)=>{capturingShortcut=false;ApplyRegisteredShortcuts(registeredShortcuts);};
      input.PreviewKeyDown+=(_,e)=>{
        // With Alt held, WPF reports `Key.System` and the real key in `SystemKey`.
        e.Handled=true;var key=e.Key==Key.System?e.SystemKey:e.Key;
        // Tab is passed through so keyboard focus can still leave the box.
        if(key==Key.Tab){e.Handled=false;return;}
        if(key==Key.Escape){draftShortcuts[action.Item1]=original.Copy();UpdateShortcutInputs();Keyboard.ClearFocus();return;}
        if(key==Key.Delete){draftShortcuts[action.Item1]=new ShortcutBinding{Key=0,Modifiers=0};UpdateShortcutInputs();return;}
        var virtualKey=(uint)KeyInterop.VirtualKeyFromKey(key);
        // A lone Shift, Ctrl, Alt or Windows key is ignored while the user is still building the
        // combination.
        if(new uint[]{0x10,0x11,0x12,0x5B,0x5C}.Contains(virtualKey))return;
        var active=Keyboard.Modifiers;uint modifiers=(uint)((active.HasFlag(ModifierKeys.Alt)?1:0)|(active.HasFlag(ModifierKeys.Control)?2:0)|(active.HasFlag(ModifierKeys.Shift)?4:0)|(active.HasFlag(ModifierKeys.Windows)?8:0));
        // Mask 11 covers Alt, Ctrl and Windows. Shift alone is not enough.
        if((modifiers&11)==0){CaptureFeedback("Incluí Ctrl, Alt o Windows en la combinación.");return;}
        draftShortcuts[action.Item1]=new ShortcutBinding{Modifiers=modifiers,Key=virtualKey};UpdateShortcutInputs();
      };
      group.Children.Add(input);panel.Children.Add(group);
    }
    var actions=new WrapPanel();
    actions.Children.Add(Btn("Guardar atajos",()=>{
      // The draft is validated and registered before anything is saved, so preferences never store
      // a set the OS refused.
      try{ShortcutRules.Validate(draftShortcuts);if(ApplyRegisteredShortcuts(draftShortcuts)){state.Preferences.Shortcuts=ShortcutRules.Normalize(draftShortcuts);SavePrefs();CaptureFeedback("Atajos guardados.");}}catch(Exception ex){CaptureFeedback(ex.Message);}
    },true));
    // Only the draft is reset. Nothing is registered or saved until "Guardar atajos" is pressed.
    actions.Children.Add(Btn("Restaurar predeterminados",()=>{draftShortcuts=ShortcutRules.Defaults();UpdateShortcutInputs();CaptureFeedback("Combinaciones predeterminadas cargadas. Guardá para aplicarlas.");},false));
    panel.Children.Add(actions);UpdateShortcutInputs();
  }
}
