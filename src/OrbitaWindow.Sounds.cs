/*
 * Runs the soundboard page. BuildSoundboard loads the clip library from the Sonidos folder under
 * root, adds a navigation entry and builds the controls. RenderSoundPads then draws one card for
 * each clip whose name matches the search box. Changes to soundBook are written through
 * SaveSoundBook, and reorders and restores also re-register hotkeys and redraw the cards. If
 * loading throws, soundReadFailed is set, and from then on saving and reordering do nothing, so
 * the unreadable file on disk is kept while an empty book is shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinDrawing = System.Drawing;
using WinForms = System.Windows.Forms;

public sealed partial class OrbitaWindow
{
    private void BuildSoundboard(Grid body, StackPanel nav)
    {
        soundLibrary = new SoundLibrary(System.IO.Path.Combine(root, "Sonidos"));
        // When loading throws, an empty SoundBook is used instead, and soundReadFailed blocks
        // every later save so the file on disk is not overwritten.
        try { soundBook = soundLibrary.Load(); }
        catch (Exception ex) { soundReadFailed = true; soundBook = new SoundBook(); soundMessage.Text = "No se pudo cargar la biblioteca. Se conserva el archivo original. " + ex.Message; }
        soundNav = NavBtn("sounds", "Sonidos", ShowSoundboard); soundNav.Background = Brushes.Transparent; soundNav.ToolTip = "Sonidos para la transmisión";
        // The sounds entry is placed directly after streamMomentsNav.
        nav.Children.Insert(nav.Children.IndexOf(streamMomentsNav) + 1, soundNav);
        body.Children.Add(soundPanel);

        var stack = new StackPanel { Margin = new Thickness(0, 8, 16, 16) };
        soundPanel.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var bar = new WrapPanel();
        bar.Children.Add(Btn("Agregar audios", ImportSounds, true));
        var stopAll = Btn("Detener todos", StopAllSounds); stopAll.ToolTip = "Ctrl + Alt + Shift + Espacio";
        bar.Children.Add(stopAll);
        // Restores the last deleted clip at its old index, clamped to the current count because
        // the list may have shrunk since then; clearing soundUndo makes a second press do nothing.
        bar.Children.Add(Btn("Deshacer última eliminación", () => {
            if (soundUndo == null) return;
            soundBook.Clips.Insert(Math.Min(soundUndoIndex, soundBook.Clips.Count), soundUndo);
            soundUndo = null; SaveSoundBook(); RegisterSoundHotkeys(); RenderSoundPads();
        }));
        stack.Children.Add(bar);

        var control = new StackPanel();
        control.Children.Add(Text("CONTROL DE SONIDOS", 11, "#AD9AC8", true));
        var volumeRow = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // The slider works in percent while Master is stored from 0 to 1, so 75 on the slider sets
        // 0.75.
        var volume = new Slider { Minimum = 0, Maximum = 100, Value = soundBook.Master * 100, Width = 220, Margin = new Thickness(10, 0, 15, 10) };
        var value = Text($"{volume.Value:0} %", 13, "#EDEAF5", false);
        volumeRow.Children.Add(Text("Volumen general", 13, "#EDEAF5", false));
        volumeRow.Children.Add(volume); volumeRow.Children.Add(value);
        // Each change restarts soundSaveTimer, so a drag writes the library once, on the first
        // Tick after movement stops, instead of on every step.
        volume.ValueChanged += (_, _) => { soundBook.Master = volume.Value / 100; value.Text = $"{volume.Value:0} %"; ApplySoundVolumes(); soundSaveTimer.Stop(); soundSaveTimer.Start(); };
        var overlap = new CheckBox { Content = "Permitir sonidos simultáneos", IsChecked = soundBook.Overlap, Foreground = B("#EDEAF5"), Margin = new Thickness(20, 0, 0, 10) };
        overlap.Checked += (_, _) => { soundBook.Overlap = true; SaveSoundBook(); };
        // Turning off simultaneous playback also stops whatever is already playing.
        overlap.Unchecked += (_, _) => { soundBook.Overlap = false; StopAllSounds(); SaveSoundBook(); };
        volumeRow.Children.Add(overlap);
        control.Children.Add(volumeRow);
        stack.Children.Add(Box(control, "#181C27", 16));
        var source = new Expander { Header = "Cómo hacer que se escuchen en OBS / Streamlabs", Foreground = B("#C5AFE4"), Margin = new Thickness(0, 16, 0, 12), Content = new TextBlock { Text = "Los sonidos se reproducen por la salida de audio predeterminada de Windows. Si tu escena captura Audio del escritorio de esa salida, también se escucharán en el stream. Si usás captura de audio por aplicación, agregá Órbita como fuente de audio de aplicación cuando esté reproduciendo un sonido. Usá una sola ruta para evitar eco. Probá con una grabación corta y verificá el mezclador: estar conectado por WebSocket no envía audio por sí solo.\n\nPodés importar varios MP3 o WAV propios juntos con Agregar audios. La reproducción es local y no necesita Internet.", TextWrapping = TextWrapping.Wrap, Foreground = B("#A9A1BA"), Margin = new Thickness(0, 10, 0, 0) } };
        stack.Children.Add(source);
        stack.Children.Add(soundMessage);
        var filter = new WrapPanel();
        filter.Children.Add(Text("Buscar", 12, "#EDEAF5", false));
        soundSearch.Margin = new Thickness(12, 0, 0, 14); filter.Children.Add(soundSearch);
        soundSearch.TextChanged += (_, _) => RenderSoundPads();
        var orderToggle = new CheckBox { Content = "Ordenar botones", Foreground = B("#EDEAF5"), Margin = new Thickness(18, 8, 0, 10), ToolTip = "Mostrá los controles para cambiar de lugar los audios. El orden se guarda automáticamente." };
        orderToggle.Checked += (_, _) => { soundOrdering = true; RenderSoundPads(); };
        orderToggle.Unchecked += (_, _) => { soundOrdering = false; RenderSoundPads(); };
        filter.Children.Add(orderToggle);
        stack.Children.Add(filter);
        stack.Children.Add(soundPads);
        // The tick stops the timer before saving, so it fires once for each burst of volume
        // changes.
        soundSaveTimer.Tick += (_, _) => { soundSaveTimer.Stop(); SaveSoundBook(); };
        RenderSoundPads();
    }

    private void ShowSoundboard()
    {
        HideStudy();
        // Collapses the other pages and clears their navigation highlights before showing this
        // page and refreshing the previews.
        sessionPanel.Visibility = lobbyPanel.Visibility = settings.Visibility = session.Visibility = Visibility.Collapsed;
        sessionNav.Background = settingsNav.Background = panelNav.Background = lobbyNav.Background = Brushes.Transparent;
        soundPanel.Visibility = Visibility.Visible; soundNav.Background = B("#2C2541");
        pageTitle.Text = "Sonidos para el stream."; pageSubtitle.Text = "Una reacción, en el momento justo.";
        pageEyebrow.Text = "BOTONERA · AUDIO LOCAL · ATAJOS";
        UpdatePreviews();
    }

    private void HideSoundboard()
    {
        soundPanel.Visibility = Visibility.Collapsed;
        // The null check lets this run before BuildSoundboard has assigned soundNav.
        if (soundNav != null) soundNav.Background = Brushes.Transparent;
    }

    /// <summary>
    /// Rebuilds every card from scratch and refills soundPlayLabels, so the map only holds labels
    /// for clips shown by the current search.
    /// </summary>
    private void RenderSoundPads()
    {
        soundPads.Children.Clear(); soundPlayLabels.Clear();
        // Matching uses es-AR comparison that ignores case and diacritics, so cancion finds
        // Canción; an empty search matches every clip because an empty string is found at index 0.
        foreach (SoundClip clip in soundBook.Clips.Where(c => System.Globalization.CultureInfo.GetCultureInfo("es-AR").CompareInfo.IndexOf(c.Name, soundSearch.Text.Trim(), System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0))
        {
            var card = new StackPanel();
            if (soundOrdering)
            {
                // Positions come from the full list rather than the filtered one, so the controls
                // and the caption show library order even while a search is active.
                int position = soundBook.Clips.IndexOf(clip);
                var move = new WrapPanel();
                var actions = new[]
                {
                    ("«", 0, "Poner primero"),
                    ("←", position - 1, "Mover un lugar antes"),
                    ("→", position + 1, "Mover un lugar después"),
                    ("»", soundBook.Clips.Count - 1, "Poner último")
                };
                for (int i = 0; i < actions.Length; i++)
                {
                    (string arrow, int destination, string tip) = actions[i];
                    // The deconstructed locals are new on each pass, so each button's lambda keeps
                    // its own destination.
                    Button b = Btn(arrow, () => MoveSound(clip, destination));
                    b.ToolTip = tip;
                    AutomationProperties.SetName(b, tip);
                    b.FontSize = 17; b.Padding = new Thickness(10, 2, 10, 2); b.MinHeight = 30; b.Margin = new Thickness(0, 0, 6, 6);
                    // A button is disabled when its target lies outside the list or equals the
                    // current place; for the first of three clips, « and ← are off, → targets 1
                    // and » targets 2.
                    b.IsEnabled = destination >= 0 && destination < soundBook.Clips.Count && destination != position;
                    move.Children.Add(b);
                }
                card.Children.Add(Text($"Lugar {position + 1} de {soundBook.Clips.Count}", 11, "#C5AFE4", false));
                card.Children.Add(move);
            }
            var pad = Btn("", () => PlaySound(clip.Id));
            pad.Margin = new Thickness(0, 0, 0, 10); pad.Padding = new Thickness(12); pad.MinHeight = 104; pad.HorizontalAlignment = HorizontalAlignment.Stretch; pad.Background = B(clip.Color);
            var padStack = new StackPanel();
            TextBlock name = Text("▶  " + clip.Name, 16, "#FFFFFF", true);
            name.Tag = "UserText";
            name.TextWrapping = TextWrapping.Wrap;
            padStack.Children.Add(name);
            TextBlock key = Text(ShortcutText(clip.Shortcut), 10, "#F0E8FF", false);
            key.Margin = new Thickness(0, 10, 0, 0);
            padStack.Children.Add(key);
            pad.Content = padStack;
            card.Children.Add(pad);
            WrapPanel actionBar = new WrapPanel();
            var edit = Btn("Editar", () => EditSound(clip));
            edit.FontSize = 12; edit.MinHeight = 32; edit.Padding = new Thickness(12, 5, 12, 5);
            actionBar.Children.Add(edit);
            card.Children.Add(actionBar);
            // A hotkey problem recorded in soundKeyIssues is shown instead of the playing or ready
            // state.
            var state = Text(soundKeyIssues.GetValueOrDefault(clip.Id, soundPlayers.ContainsKey(clip.Id) ? "Reproduciendo…" : "Listo"), 11, "#B6A8C9", false);
            state.TextWrapping = TextWrapping.Wrap; card.Children.Add(state); soundPlayLabels[clip.Id] = state;
            var shell = Box(card, "#181C27", 16);
            shell.Width = 250; shell.Padding = new Thickness(14); shell.Margin = new Thickness(0, 0, 14, 14); shell.BorderBrush = B(clip.Color);
            soundPads.Children.Add(shell);
        }
    }

    /// <summary>
    /// Moves by removing and then inserting, so destination is the clip's final index: with four
    /// clips, moving index 0 to 3 removes it and inserts it at 3 among the remaining three, which
    /// is the end. Targets outside the list are clamped, and nothing happens after a failed load or
    /// when the clip is not in the list.
    /// </summary>
    private void MoveSound(SoundClip clip, int destination)
    {
        int from = soundBook.Clips.IndexOf(clip);
        if (soundReadFailed || from < 0) return;
        destination = Math.Clamp(destination, 0, soundBook.Clips.Count - 1);
        if (from == destination) return;
        soundBook.Clips.RemoveAt(from);
        soundBook.Clips.Insert(destination, clip);
        SaveSoundBook(); RegisterSoundHotkeys(); RenderSoundPads();
    }

    private void SaveSoundBook()
    {
        // Skipped after a failed load so the empty book never replaces the original file; write
        // errors are shown in soundMessage instead of being thrown.
        if (soundReadFailed) return;
        try { soundLibrary.Save(soundBook); }
        catch (Exception ex) { soundMessage.Text = "No se pudo guardar la biblioteca: " + ex.Message; }
    }

    private void OpenSoundSite(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host == "www.myinstants.com")
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { soundMessage.Text = ex.Message; }
        }
    }
}
