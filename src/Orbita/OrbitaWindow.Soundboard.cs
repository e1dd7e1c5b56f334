/*
 * Runs the window's soundboard. Clips from the sound book play through one MediaPlayer each, held
 * in soundPlayers under the clip id, with a status label per pad. Clips are imported and edited
 * through dialogs. Each clip can have a global hotkey registered with the Win32 RegisterHotKey
 * call on the window handle, plus one fixed stop-all hotkey. Any change to the clip list must be
 * followed by SaveSoundBook, RegisterSoundHotkeys and RenderSoundPads, because hotkey ids are tied
 * to list positions.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using WinRect = System.Drawing.Rectangle;


public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// Looks up the clip by id and does nothing if it is unknown. Any failure, including the caps
    /// below, ends up as text in soundMessage instead of propagating.
    /// </summary>
    void PlaySound(string id)
    {
        var clip = soundBook.Clips.FirstOrDefault(c => c.Id == id);
        if (clip is null) return;
        try
        {
            string file = soundLibrary.AudioPath(clip.File);
            if (!File.Exists(file)) throw new IOException("No se encontró el archivo. Usá Editar → Reemplazar audio.");
            // Without overlap, every playing clip stops first. With overlap, only this clip stops,
            // so pressing it again restarts it rather than stacking a second copy.
            if (!soundBook.Overlap) StopAllSounds(); else StopSound(id);
            // The cap is checked after stopping, so replaying one of eight playing clips still
            // succeeds.
            if (soundPlayers.Count >= 8) throw new IOException("Ya hay ocho sonidos reproduciéndose. Detenelos antes de agregar otro.");
            var player = new MediaPlayer();
            soundPlayers[id] = player;
            // Effective volume is master times clip volume, clamped to 0–1. For example, 0.8 × 0.5
            // gives 0.4.
            player.Volume = Math.Clamp(soundBook.Master * clip.Volume, 0, 1);
            // Natural end and playback failure both run StopSound, which removes and closes the
            // player and resets the label.
            player.MediaEnded += (_,_) => StopSound(id);
            player.MediaFailed += (_,_) => StopSound(id);
            player.Open(new Uri(file));
            player.Play();
            if (soundPlayLabels.TryGetValue(id, out var label)) label.Text = "Reproduciendo…";
        }
        catch (Exception e) { soundMessage.Text = e.Message; }
    }

    void StopSound(string id)
    {
        // Remove both tests and detaches the player, so a second call for the same id only resets
        // the label.
        if (soundPlayers.Remove(id, out var player))
        {
            player.Stop();
            player.Close();
        }
        // An idle pad shows its hotkey problem, if any, otherwise "Listo".
        if (soundPlayLabels.TryGetValue(id, out var label)) label.Text = soundKeyIssues.GetValueOrDefault(id, "Listo");
    }

    void StopAllSounds()
    {
        // Snapshots the keys because StopSound removes entries while the loop runs.
        foreach (string id in soundPlayers.Keys.ToArray()) StopSound(id);
    }

    /// <summary>
    /// Recomputes live volumes after a master or clip change, with the same formula PlaySound uses.
    /// </summary>
    void ApplySoundVolumes()
    {
        foreach (var pair in soundPlayers)
        {
            var clip = soundBook.Clips.FirstOrDefault(c => c.Id == pair.Key);
            if (clip is not null) pair.Value.Volume = Math.Clamp(soundBook.Master * clip.Volume, 0, 1);
        }
    }

    void ImportSounds()
    {
        // Import is blocked while the sound book failed to load, so a half-read library is not
        // extended and saved.
        if (soundReadFailed) return;
        var dialog = new OpenFileDialog { Filter = "Audios MP3 o WAV|*.mp3;*.wav", Multiselect = true, Title = "Agregar audios a Órbita" };
        if (dialog.ShowDialog(this) != true) return;
        int added = 0, repeated = 0;
        var issues = new List<string>();
        foreach (string source in dialog.FileNames)
        {
            try
            {
                // The 200-clip limit is checked per file, so files after the limit fail
                // individually and appear in the issue list.
                if (soundBook.Clips.Count >= 200) throw new IOException("La biblioteca admite hasta 200 sonidos.");
                var copy = soundLibrary.CopyAudio(source);
                // Duplicates are found by content hash, not name. They are counted as repeated and
                // not added.
                if (soundBook.Clips.Any(c => c.Hash == copy.Hash)) { repeated++; continue; }
                // A file "mi_sonido.mp3" becomes the name "mi sonido". The color cycles through
                // SoundLibrary.Colors by the current clip count.
                soundBook.Clips.Add(new SoundClip { Name = Path.GetFileNameWithoutExtension(source).Replace('_', ' ').Trim(), File = copy.RelativePath, Hash = copy.Hash, Color = SoundLibrary.Colors[soundBook.Clips.Count % SoundLibrary.Colors.Length] });
                added++;
            }
            catch (Exception e) { issues.Add(Path.GetFileName(source) + ": " + e.Message); }
        }
        // Save, hotkey rebinding and redraw run even when nothing was added.
        SaveSoundBook();
        RegisterSoundHotkeys();
        RenderSoundPads();
        soundMessage.Text = $"{added} audios agregados · {repeated} repetidos" + (issues.Count > 0 ? "\n" + string.Join("\n", issues) : "");
    }

    void UnregisterSoundHotkeys()
    {
        foreach (int id in soundHotkeys.Keys.ToArray()) UnregisterHotKey(hwnd, id);
        soundHotkeys.Clear();
    }

    /// <summary>
    /// Rebuilds every sound hotkey from scratch. It skips if the window has no handle yet.
    /// </summary>
    void RegisterSoundHotkeys()
    {
        if (hwnd == IntPtr.Zero || soundReadFailed) return;
        UnregisterSoundHotkeys();
        soundKeyIssues.Clear();
        // Id 999 is stop-all: Ctrl+Alt+Shift+Space. 0x4000 is MOD_NOREPEAT, so holding the keys
        // does not repeat.
        if (RegisterHotKey(hwnd, 999, 0x4000 | 0x0001 | 0x0002 | 0x0004, 0x20)) soundHotkeys[999] = "stop-all";
        // Clip hotkeys use id 1000 plus the list index, which is why removing or reordering clips
        // requires a full re-registration.
        for (int i = 0; i < soundBook.Clips.Count; i++)
        {
            var clip = soundBook.Clips[i];
            if (clip.Shortcut.Key == 0) continue;
            // A combination already held by the window's other shortcuts is refused without
            // calling Windows. Error code 5 (access denied) gets its own message.
            if (registeredShortcuts.Values.Any(s => s.Key == clip.Shortcut.Key && s.Modifiers == clip.Shortcut.Modifiers) || !RegisterHotKey(hwnd, 1000 + i, clip.Shortcut.Modifiers | 0x4000, clip.Shortcut.Key))
                soundKeyIssues[clip.Id] = Marshal.GetLastWin32Error() == 5 ? "Windows bloqueó el atajo · Usá el botón" : "Atajo ocupado · Cambialo en Editar";
            else soundHotkeys[1000 + i] = clip.Id;
        }
        // Redraws only when the panel is shown, so the pads display the new hotkey issues.
        if (soundPanel.Visibility == Visibility.Visible) RenderSoundPads();
    }

    /// <summary>
    /// Returns false for ids this soundboard did not register, so the caller can handle them
    /// elsewhere.
    /// </summary>
    bool HandleSoundHotkey(int id)
    {
        if (!soundHotkeys.TryGetValue(id, out var value)) return false;
        if (id == 999) StopAllSounds(); else PlaySound(value);
        return true;
    }

    /// <summary>
    /// Stops the pending save timer before saving directly, so no delayed save runs after shutdown.
    /// </summary>
    void CloseSoundboard()
    {
        soundSaveTimer.Stop();
        SaveSoundBook();
        StopAllSounds();
        UnregisterSoundHotkeys();
    }

    /// <summary>
    /// Opens a modal editor. Edits reach the clip only when Guardar validates; closing the window
    /// discards them.
    /// </summary>
    void EditSound(SoundClip clip)
    {
        var dialog = new Window { Owner = this, Title = "Editar sonido", Width = 560, Height = 650, MinWidth = 480, MinHeight = 600, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = B("#14111F"), Foreground = B("#EDEAF5"), FontFamily = FontFamily, FontSize = 14, Resources = Resources };
        var panel = new StackPanel { Margin = new Thickness(26) };
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(Text("Personalizá el botón.", 23, "#D8C5FF", true));
        panel.Children.Add(Text("Nombre", 12, "#EDEAF5", false));
        var name = new TextBox { Text = clip.Name, MaxLength = 100, Margin = new Thickness(0, 8, 0, 16) };
        panel.Children.Add(name);
        panel.Children.Add(Text("Color", 12, "#EDEAF5", false));
        // The index is -1 when the clip's color is not in SoundLibrary.Colors. Saving then falls
        // back to the first color.
        var color = new ComboBox { ItemsSource = new[]{"Violeta", "Turquesa", "Cobre", "Rosa", "Azul", "Verde"}, SelectedIndex = Array.IndexOf(SoundLibrary.Colors, clip.Color), Margin = new Thickness(0,8,0,16) };
        panel.Children.Add(color);
        panel.Children.Add(Text("Volumen de este sonido", 12, "#EDEAF5", false));
        var volume = new Slider { Minimum = 0, Maximum = 100, Value = clip.Volume * 100, Margin = new Thickness(0,10,0,16) };
        panel.Children.Add(volume);
        panel.Children.Add(Text("Atajo global", 12, "#EDEAF5", false));
        var mod = new WrapPanel { Margin = new Thickness(0,10,0,10) };
        // Modifier bits follow RegisterHotKey: Alt 1, Ctrl 2, Shift 4.
        var ctrl = new CheckBox { Content = "Ctrl", IsChecked=(clip.Shortcut.Modifiers & 2)!=0, Foreground=B("#EDEAF5"), Margin=new Thickness(0,0,18,0) };
        var alt = new CheckBox { Content = "Alt", IsChecked=(clip.Shortcut.Modifiers & 1)!=0, Foreground=B("#EDEAF5"), Margin=new Thickness(0,0,18,0) };
        var shift = new CheckBox { Content = "Shift", IsChecked=(clip.Shortcut.Modifiers & 4)!=0, Foreground=B("#EDEAF5") };
        mod.Children.Add(ctrl); mod.Children.Add(alt); mod.Children.Add(shift);
        panel.Children.Add(mod);
        // Selectable keys are none (0), A–Z (65–90), 0–9 (48–57) and F1–F12 (112–123), as virtual
        // key codes.
        int[] keys = new[]{0}.Concat(Enumerable.Range(65,26)).Concat(Enumerable.Range(48,10)).Concat(Enumerable.Range(112,12)).ToArray();
        var key = new ComboBox { ItemsSource = keys.Select(k => k == 0 ? "Sin atajo" : KeyInterop.KeyFromVirtualKey(k).ToString()).ToArray(), SelectedIndex = Array.IndexOf(keys,(int)clip.Shortcut.Key), Margin=new Thickness(0,0,0,14) };
        panel.Children.Add(key);
        // The replacement file and hash are kept in locals and written to the clip only on save.
        string file = clip.File, hash = clip.Hash;
        var filename = Text(Path.GetFileName(file), 11, "#A99DB7", false);
        filename.Margin=new Thickness(0,8,0,12);
        panel.Children.Add(filename);
        panel.Children.Add(Btn("Reemplazar audio", () =>
        {
            var dlg = new OpenFileDialog { Filter = "Audios MP3 o WAV|*.mp3;*.wav" };
            if (dlg.ShowDialog(dialog) == true) try { var copy = soundLibrary.CopyAudio(dlg.FileName); file = copy.RelativePath; hash = copy.Hash; filename.Text=Path.GetFileName(dlg.FileName); } catch (Exception e){ MessageBox.Show(dialog,e.Message,"Sonidos"); }
        }));
        var error = new TextBlock { Foreground = B("#FFBEA7"), TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,8,0,12) };
        panel.Children.Add(error);
        var buttons = new WrapPanel();
        buttons.Children.Add(Btn("Guardar", () => {
            try
            {
                if (string.IsNullOrWhiteSpace(name.Text)) throw new IOException("Escribí un nombre para el sonido.");
                // An unselected key saves as 0, meaning no shortcut.
                var binding = new ShortcutBinding { Key=(uint)(key.SelectedIndex>=0?keys[key.SelectedIndex]:0), Modifiers=(uint)((ctrl.IsChecked==true?2:0)|(alt.IsChecked==true?1:0)|(shift.IsChecked==true?4:0)) };
                ShortcutRules.Validate(new Dictionary<int, ShortcutBinding>{ [0]=binding });
                // The combination must not match another clip or any of the window's other
                // shortcuts. The clip's own current binding is excluded.
                if (binding.Key != 0 && (soundBook.Clips.Any(c => c.Id != clip.Id && c.Shortcut.Key == binding.Key && c.Shortcut.Modifiers == binding.Modifiers) || registeredShortcuts.Values.Any(c => c.Key==binding.Key && c.Modifiers==binding.Modifiers))) throw new IOException("Esa combinación ya se usa en Órbita. Elegí otra.");
                // Stops playback first, since the file or volume may change under a running
                // player.
                StopSound(clip.Id);
                clip.Name = name.Text.Trim(); clip.Color = SoundLibrary.Colors[Math.Max(0, color.SelectedIndex)]; clip.Volume = volume.Value/100; clip.Shortcut = binding;
                // Source is cleared only when the audio file was replaced.
                if (clip.File != file) clip.Source = "";
                clip.File = file; clip.Hash = hash; SaveSoundBook(); RegisterSoundHotkeys(); RenderSoundPads(); dialog.Close();
            }
            catch (Exception e) { error.Text = e.Message; }
        }, true));
        buttons.Children.Add(Btn("Quitar de la botonera", () => {
            StopSound(clip.Id);
            // Keeps the clip and its former index so the last removal can be undone at the same
            // position.
            soundUndo = clip; soundUndoIndex = soundBook.Clips.IndexOf(clip); soundBook.Clips.Remove(clip);
            SaveSoundBook(); RegisterSoundHotkeys(); RenderSoundPads();
            soundMessage.Text = "Sonido quitado. Podés recuperarlo con Deshacer última eliminación; el archivo de audio se conserva.";
            dialog.Close();
        }));
        panel.Children.Add(buttons);
        dialog.ShowDialog();
    }
}
