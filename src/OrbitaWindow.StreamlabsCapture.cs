/*
 * Runs an end-to-end self-check of the soundboard and decides when Streamlabs capture overlays
 * must be hidden. VerifySoundboard works on the shared soundBook and soundLibrary. It tests
 * version upgrades in throwaway library folders under root, plays an imported silent WAV and
 * drives the real pad buttons and the edit dialog. It puts the first clip's edits and the pad
 * order back, then writes a screenshot and a pass note next to the executable. The Streamlabs
 * members reconfigure capture mode, hiding overlays before they await the connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static System.IO.Path;

public sealed partial class OrbitaWindow : Window
{
  internal void VerifySoundboard()
  {
    // The first failed check throws with its label as the message, which ends the run and names
    // the broken expectation.
    void Check(bool ok, string name) { if(!ok) throw new Exception(name); }
    try {
      // The window handle is stored here, before RegisterSoundHotkeys runs further down.
      hwnd=new System.Windows.Interop.WindowInteropHelper(this).Handle;
      Check(!soundReadFailed&&soundBook.Clips.Count==57,"57 bundled clips load");
      Check(soundPlayers.Count==0,"opening soundboard must not create audio players");
      // Distinct names counting 57 means no two clips share a title, and every file must resolve
      // through AudioPath to an existing file.
      Check(soundBook.Clips.Select(c=>c.Name).Distinct().Count()==57&&soundBook.Clips.All(c=>File.Exists(soundLibrary.AudioPath(c.File))),"readable unique titles and bundled files");
      ShortcutRules.Validate(soundBook.Clips.Select((c,i)=>(c,i)).ToDictionary(p=>p.i,p=>p.c.Shortcut));
      // A bundled shortcut conflicts only when both its Key and its Modifiers equal a registered
      // table action.
      foreach(var c in soundBook.Clips) Check(!registeredShortcuts.Values.Any(k=>k.Key==c.Shortcut.Key&&k.Modifiers==c.Shortcut.Modifiers),"bundled shortcuts do not conflict with table actions");
      // A version 1 book keeps the first 23 clips minus seed-02, so 22 clips. Loading must give 22
      // + 34 = 56, keeping the renamed clip and leaving seed-02 out. Removing seed-24 afterwards
      // must give 55 across reloads. The old book shares clip objects with soundBook, so soundBook
      // is reloaded from Sonidos to drop the rename.
      var migration=new SoundLibrary(Combine(root,"sound-migration-test")); var old=new SoundBook{Version=1,Master=.27,Clips=soundBook.Clips.Take(23).Where(c=>c.Id!="seed-02").ToList()}; old.Clips[0].Name="Nombre conservado"; old.Clips[0].Shortcut=new() { Modifiers=MOD_ALT|MOD_CONTROL|MOD_SHIFT,Key=0x58}; migration.Save(old); var upgraded=migration.Load(); Check(upgraded.Clips.Count==56&&upgraded.Master==.27&&upgraded.Clips[0].Name=="Nombre conservado"&&!upgraded.Clips.Any(c=>c.Id=="seed-02"),"upgrade adds thirty-four new clips and preserves edits and old removals"); Check(upgraded.Clips.Where(c=>c.Shortcut.Key!=0).Select(c=>(c.Shortcut.Modifiers,c.Shortcut.Key)).Distinct().Count()==upgraded.Clips.Count(c=>c.Shortcut.Key!=0),"upgrade avoids shortcut collisions"); upgraded.Clips.RemoveAll(c=>c.Id=="seed-24"); migration.Save(upgraded); Check(migration.Load().Clips.Count==55&&!migration.Load().Clips.Any(c=>c.Id=="seed-24"),"removed new clips stay removed after restart"); soundBook=new SoundLibrary(Combine(root,"Sonidos")).Load();
      // With seed-01..seed-32 already seen, loading adds the other 25 to reach 57, and a second
      // load must not add more. The retired seed-35 must vanish on load. Reversing the first 42
      // clips checks that the 15 new ones are appended after the user's order.
      var existing=new SoundLibrary(Combine(root,"sound-32-upgrade-test")); SoundBook legacy=new SoundBook{Version=2,SeenSeeds=Enumerable.Range(1,32).Select(i=>$"seed-{i:00}").ToList(),Clips=soundBook.Clips.Take(32).ToList()}; existing.Save(legacy); Check(existing.Load().Clips.Count==57&&existing.Load().Clips.Count==57,"upgrading 32 sounds adds exactly twenty-five once"); legacy.Clips.Add(new(){Id="seed-35",Name="Andá para allá, bobo",File=Combine("audio","35.mp3")}); existing.Save(legacy); Check(!existing.Load().Clips.Any(c=>c.Id=="seed-35"),"retired duplicate removed from existing installations"); var orderUpgrade=new SoundLibrary(Combine(root,"sound-42-order-upgrade-test")); var v2Order=soundBook.Clips.Take(42).Reverse().ToList(); orderUpgrade.Save(new(){Version=2,SeenSeeds=v2Order.Select(c=>c.Id).ToList(),Clips=v2Order}); var preserved=orderUpgrade.Load(); Check(preserved.Clips.Count==57&&preserved.Clips.Take(42).Select(c=>c.Id).SequenceEqual(v2Order.Select(c=>c.Id)),"fifteen additions retain user's previous order");
      Check(soundBook.Clips.All(c=>c.Shortcut.Key!=0),"all 57 bundled sounds have shortcut assignments");
      var first=soundBook.Clips[0]; var originalName=first.Name; first.Name="Mi sonido personalizado";first.Volume=.30;first.Color=SoundLibrary.Colors[1];
      // A new SoundLibrary instance reads from disk, so the check cannot pass on in-memory state.
      soundLibrary.Save(soundBook); var reloaded=new SoundLibrary(Combine(root,"Sonidos")).Load(); Check(reloaded.Clips[0].Name==first.Name&&reloaded.Clips[0].Volume==.30&&reloaded.Clips[0].Color==first.Color,"names, volume, color and shortcuts survive disk reload");
      // These restored values reach disk at the SaveSoundBook call after playback.
      first.Name=originalName;first.Volume=1;first.Color=SoundLibrary.Colors[0];
      // Writes a PCM WAV: mono, 8000 Hz, 16-bit, so the byte rate is 8000 × 2 = 16000. Its 16000
      // zero bytes make one second of silence, and the RIFF size is 36 header bytes plus that
      // data.
      var silent=Combine(root,"owned-silent.wav");using(var w=new BinaryWriter(File.Create(silent))){w.Write(Encoding.ASCII.GetBytes("RIFF"));w.Write(36+16000);w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));w.Write(16);w.Write((short)1);w.Write((short)1);w.Write(8000);w.Write(16000);w.Write((short)2);w.Write((short)16);w.Write(Encoding.ASCII.GetBytes("data"));w.Write(16000);w.Write(new byte[16000]);}
      // Importing the same file twice must return the same copied path (Item1) and hash (Item2).
      var first15=soundLibrary.CopyAudio(silent); var second15=soundLibrary.CopyAudio(silent);var firstCopy=first15;var secondCopy=second15;Check(firstCopy.Item1==secondCopy.Item1&&firstCopy.Item2==secondCopy.Item2,"reimport uses the same copied audio hash");
      // A relative path climbing out of the library must raise IOException.
      var pathEscaped=false;try{soundLibrary.AudioPath("../outside.mp3");}catch(System.IO.IOException){pathEscaped=true;}Check(pathEscaped,"audio files cannot escape the library directory");
      var user=new SoundClip{Name="Mi sonido",File=first15.Item1,Hash=first15.Item2};soundBook.Clips.Add(user);soundBook.Master=0;
      // Master is 0, so playback is silent. The nested dispatcher frame keeps the UI thread
      // pumping while a 30 ms timer checks whether the player was released, giving up after 4
      // seconds. The user clip is then removed, master set to 0.5 and the book saved.
      PlaySound(user.Id);Check(soundPlayers.Count==1,"on-demand player created for user WAV");var playbackWait=new System.Windows.Threading.DispatcherFrame();var clock=Stopwatch.StartNew();var poll=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(30)};poll.Tick+=(_,_)=>{if(soundPlayers.Count==0||clock.Elapsed.TotalSeconds>4)playbackWait.Continue=false;};poll.Start();System.Windows.Threading.Dispatcher.PushFrame(playbackWait);poll.Stop();Check(soundPlayers.Count==0,"ended sound releases player without idle polling");Check(!soundMessage.Text.Contains("No se pudo reproducir"),"Windows audio playback succeeds without codec error");StopAllSounds();soundBook.Clips.Remove(user);soundBook.Master=.5;SaveSoundBook();
      // Every clip must either be in soundHotkeys or have an entry in soundKeyIssues.
      RegisterSoundHotkeys();Check(soundBook.Clips.All(c=>soundHotkeys.Values.Contains(c.Id)||soundKeyIssues.ContainsKey(c.Id)),"each shortcut is registered or explicitly reports a conflict");
      ShowSoundboard();
      // "cronica" must match only "Crónica TV", so exactly one pad shows.
      soundSearch.Text="cronica";Check(soundPads.Children.Count==1,"search ignores accent and case");soundSearch.Clear();Check(soundPads.Children.Count==57,"all 57 pads visible after clearing search");
      Check(!VisualDescendants(soundPads).OfType<Button>().Any(b=>b.Content as string=="Origen ↗"),"source buttons removed");
      // Verify the real accessible command, including modal opening before saving.
      bool edited=false;var timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)};
      // Clicking Editar opens a modal dialog that blocks until closed, so this timer fires inside
      // the modal loop. It fills the first text box, picks the third colour, sets the slider to 42
      // and presses Guardar. It closes the dialog itself if it is still open.
      timer.Tick+=(_,_)=>{timer.Stop();var dialog=Application.Current.Windows.OfType<Window>().FirstOrDefault(w=>w.Owner==this&&w.Title=="Editar sonido");if(dialog is null)return;try{var controls=VisualDescendants(dialog).ToArray();controls.OfType<TextBox>().First().Text="Sonido editado desde el botón";controls.OfType<ComboBox>().First().SelectedIndex=2;controls.OfType<Slider>().First().Value=42;controls.OfType<Button>().First(e=>e.Content as string=="Guardar").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));edited=true;}finally{if(dialog.IsVisible)dialog.Close();}};timer.Start();
      // Stopping the timer covers the case where no dialog appeared. The slider value 42 must come
      // back as volume 0.42, both in memory and on disk.
      VisualDescendants(soundPads).OfType<Button>().First(b=>b.Content as string=="Editar").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));timer.Stop();Check(edited&&soundBook.Clips[0].Name=="Sonido editado desde el botón"&&soundBook.Clips[0].Volume==.42&&soundLibrary.Load().Clips[0].Name==soundBook.Clips[0].Name,"real Edit button opens modal and Save persists form changes");
      soundBook.Clips[0].Name=originalName;soundBook.Clips[0].Volume=1;soundBook.Clips[0].Color=SoundLibrary.Colors[0];SaveSoundBook();RenderSoundPads();
      // Turning soundOrdering on renders the order controls. The last clip's shortcut is copied so
      // it can be compared after the move.
      var originalOrder=soundBook.Clips.Select(c=>c.Id).ToArray();var last=soundBook.Clips.Last();var originalShortcut=last.Shortcut.Copy();soundOrdering=true;RenderSoundPads();
      VisualDescendants(soundPads.Children[^1]).OfType<Button>().First(b=>b.Content as string=="«").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
      Check(soundBook.Clips[0].Id==last.Id&&soundLibrary.Load().Clips[0].Id==last.Id&&last.Shortcut.Key==originalShortcut.Key&&last.Shortcut.Modifiers==originalShortcut.Modifiers,"move-to-first control persists order and preserves shortcut identity");
      // While filtered, the only "«" belongs to Crónica TV, and it must land at index 0 of the
      // full list, not the filtered one.
      soundSearch.Text="cronica";var search=soundBook.Clips.Single(c=>c.Name=="Crónica TV");VisualDescendants(soundPads).OfType<Button>().First(b=>b.Content as string=="«").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));Check(soundBook.Clips[0].Id==search.Id,"reordering from search uses the complete library");soundSearch.Clear();
      // Moving ids to the front in reverse order rebuilds the original order. For [A,B,C], moving
      // C, then B, then A to 0 gives [A,B,C] again.
      foreach(var id in originalOrder.Reverse()) MoveSound(soundBook.Clips.Single(c=>c.Id==id),0);Check(soundBook.Clips.Select(c=>c.Id).SequenceEqual(originalOrder),"all order positions restore without duplicates or lost sounds");soundOrdering=false;RenderSoundPads();
      HideSoundboard();Check(soundPanel.Visibility==Visibility.Collapsed,"navigation hides soundboard");ShowSoundboard();
      SetSidebarCompact(true);Check(soundNav.Visibility==Visibility.Visible,"soundboard remains accessible in compact sidebar");SetSidebarCompact(false);
      // The window is rendered at 96 DPI into a Pbgra32 bitmap and saved as soundboard-preview.png
      // beside the pass note.
      UpdateLayout();var bmp=new System.Windows.Media.Imaging.RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);bmp.Render(this);var png=new System.Windows.Media.Imaging.PngBitmapEncoder();png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));using(var f=File.Create(Combine(AppContext.BaseDirectory,"soundboard-preview.png")))png.Save(f);File.WriteAllText(Combine(AppContext.BaseDirectory,"soundboard-validation.txt"),"PASS: 57 bundled local audios, unique readable names, shortcut collision checks and registration reporting; no players at startup; user WAV import and hash deduplication; copied paths confined to library; volume/color/name persistence; silent on-demand playback completes and releases player; accented search; full and compact navigation; real modal editing; order controls persist positions without changing shortcuts. No real broadcaster changed.");
    }finally{CloseSoundboard();tray.Dispose();}
  }
  /// <summary>
  /// Overlays are blocked whenever Streamlabs is involved and the connection is missing or
  /// disconnected, Windows is older than build 10.0.19041, or overlay exclusion is not ready.
  /// </summary>
  bool StreamlabsOverlayBlocked=>(IsStreamlabs||obs is StreamlabsConnection)&&(obs is not StreamlabsConnection sl||!sl.Connected||!OperatingSystem.IsWindowsVersionAtLeast(10,0,19041,0)||!sl.OverlayExclusionReady);
  /// <summary>
  /// Hides every capture button's window and the live frame whenever overlays are blocked.
  /// </summary>
  void HideUnsafeStreamlabsOverlays(){if(!StreamlabsOverlayBlocked)return;foreach(var b in captureButtons.Values)b.Window.Hide();CloseObsLiveFrame();}
  async System.Threading.Tasks.Task ConfigureStreamlabsCapture(){
    if(obs is not StreamlabsConnection sl||!sl.Connected||obsOptions.Source.Length==0)return;
    // Overlays are hidden before the 100 ms pause, so none stay visible while the capture mode is
    // invalidated and rebuilt for the source.
    sl.UseModernCapture=obsOptions.StreamlabsModernCapture;sl.InvalidateCaptureMode();HideUnsafeStreamlabsOverlays();
    await System.Threading.Tasks.Task.Delay(100);
    await sl.ConfigureCaptureMode(obsOptions.Source);
  }
  async void ApplyStreamlabsCaptureChoice(){
    // The obsBusy guard stops overlapping runs. Because the method is async void, every exception
    // is caught here, and the busy state is cleared in finally.
    if(obsBusy||obs is not StreamlabsConnection sl||!sl.Connected)return;SetBroadcastBusy(true);
    try{await ConfigureStreamlabsCapture();await RefreshObsSelection();}
    catch(Exception exception){HideUnsafeStreamlabsOverlays();SetBroadcastStatus("Conectado · Revisá la captura de Streamlabs",exception.Message,"#EDBA69");CaptureFeedback(exception.Message);}
    finally{SetBroadcastBusy(false);}
  }
  /// <summary>
  /// Resolves to root/Momentos/momentos.json.
  /// </summary>
  string MomentBookPath=>Combine(root,"Momentos","momentos.json");
}
