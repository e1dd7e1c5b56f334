/*
 * Mirrors a table engine's state into the window: a timer drives Poll, which rereads state.json
 * from the shared channel folder when it changes and pushes the result into lists, metrics,
 * profile pickers and table cards. BuildCards creates one card per table and registers a DWM live
 * thumbnail for it, and UpdateCard restyles a card from its table flags. LayoutCards sizes the
 * cards to the scroll viewer, then queues UpdatePreviews, which places each thumbnail in device
 * pixels. The shared syncing flag stays raised while state is written into controls, so card click
 * handlers do not send commands back to the engine. Shutdown closes the helper windows, sends exit
 * to the engine and waits for it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Forms = System.Windows.Forms;
using Point = System.Windows.Point;
using IOPath = System.IO.Path;
using Microsoft.Win32;
using Timer = System.Windows.Threading.DispatcherTimer;

public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// Runs once per timer tick. If the state file's write time and length are unchanged, it only
    /// refreshes the panels that depend on time or window state. Otherwise it parses the file and
    /// pushes it into every view.
    /// </summary>
    void Poll()
    {
        SyncCaptureButtons();
        try
        {
            // Stopping the timer here keeps a dead engine from being polled again and leaves this
            // message on screen.
            if (engine.HasExited)
            {
                timer.Stop();
                status.Text = "El motor de mesas se cerró. Reiniciá Órbita.";
                return;
            }
            var path = IOPath.Combine(channel, "state.json");
            if (!File.Exists(path))
            {
                // The engine has 15 seconds after start to create the file before the wait is
                // reported as a possible failure.
                if ((DateTime.UtcNow - started).TotalSeconds > 15) status.Text = "El motor está tardando en iniciar. Revisá orbita-app-error.txt.";
                return;
            }
            var info = new FileInfo(path);
            var current = state;
            // Write time and length together stand in for a content hash, so an unchanged file is
            // never parsed twice.
            bool changed = info.LastWriteTimeUtc != lastStateWrite || info.Length != lastStateLength;
            if (!changed)
            {
                UpdateSessionPanel();
                // Until feedbackUntil passes, a transient feedback message keeps the status line
                // instead of the engine's own status.
                if (DateTime.UtcNow >= feedbackUntil) status.Text = state.Status;
                if (IsVisible && WindowState != WindowState.Minimized && session.Visibility == Visibility.Visible) UpdateDistributionPanel();
                UpdatePreviews();
                return;
            }
            if (changed)
            {
                // Sharing read, write and delete lets the engine keep replacing the file while it
                // is read. A read that races a write throws IOException, and the empty catch below
                // retries on the next tick.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                current = JsonSerializer.Deserialize<State>(reader.ReadToEnd(), new JsonSerializerOptions {
                    PropertyNameCaseInsensitive = true
                });
                // The stamps are recorded only after a successful parse, so a null result is read
                // again on the next tick.
                if (current == null) return;
                lastStateWrite = info.LastWriteTimeUtc;
                lastStateLength = info.Length;
            }
            state = current;
            // The engine's active profile is adopted only on the first successful read. After that
            // the window's own choice wins.
            if (!startupProfileSynced)
            {
                startupProfileSynced = true;
                if (state.Profiles.Contains(state.ActiveProfile)) activeProfile = state.ActiveProfile;
            }
            if (OrbitaLanguage.Code != state.Preferences.Language) ApplyLanguage();
            SyncRegisteredShortcuts();
            CheckProfileDeletion();
            CheckProfileSave();
            // From here until syncing is cleared, setting IsChecked and SelectedItem raises no
            // select commands in the card handlers.
            syncing = true;
            ApplySidebarPreference();
            UpdateLobbyPanel();
            automatic.IsChecked = state.Preferences.Automatic;
            // The check boxes are rebuilt only when the ordered list of monitor ids changes, so
            // ticks with no monitor change keep the user's focus and checks.
            string monitorSignature = string.Join("|", state.Monitors.Select(x => x.Id));
            if (monitorSignature != monitorKey)
            {
                monitorKey = monitorSignature;
                monitor.ItemsSource = state.Monitors;
                monitorChecks.Children.Clear();
                screenChecks.Clear();
                foreach (var item in state.Monitors)
                {
                    var check = new CheckBox {
                        Content = item.ToString(),
                        Tag = item.Id,
                        IsChecked = state.Preferences.Monitors.Contains(item.Id),
                        Margin = new Thickness(0, 8, 0, 8)
                    };
                    screenChecks.Add(check); monitorChecks.Children.Add(check);
                }
            }
            // If the saved monitor id is gone, the first monitor is selected, or nothing when the
            // list is empty.
            monitor.SelectedItem = state.Monitors.FirstOrDefault(x => x.Id == state.Preferences.Monitor)
                ?? state.Monitors.FirstOrDefault();
            string nextProfileKey = string.Join("|", state.Profiles);
            // The joined names detect added, removed or renamed profiles. Both pickers show the
            // names sorted without regard to case.
            if (nextProfileKey != profileKey)
            {
                profileKey = nextProfileKey;
                profiles.Tag = "UserText";
                quickProfiles.Tag = "UserText";
                profiles.ItemsSource = state.Profiles.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
                if (state.Profiles.Contains(activeProfile)) profiles.SelectedItem = activeProfile;
                quickProfiles.ItemsSource = state.Profiles.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
            }
            counter.Text = $"{state.Tables.Length} mesas disponibles";
            detectedMetric.Text = state.Tables.Length.ToString("00");
            selectedMetric.Text = state.Tables.Count(x => x.Selected).ToString("00");
            roomsMetric.Text = state.Tables.Select(x => x.Room).Distinct().Count().ToString("00");
            quickProfiles.SelectedItem = state.Profiles.Contains(activeProfile) ? activeProfile : null;
            profilePlaceholder.Visibility = quickProfiles.SelectedItem == null ? Visibility.Visible : Visibility.Collapsed;
            quickProfiles.IsEnabled = state.Profiles.Length > 0;
            screenSummary.Text = state.Preferences.Monitors.Length > 1
                ? $"{state.Preferences.Monitors.Length} pantallas activas" : "Proporciones originales";
            if (DateTime.UtcNow >= feedbackUntil) status.Text = state.Status;
            // The handle list is the card topology. A new, removed or reordered table rebuilds
            // every card and thumbnail, while a flag or title change only updates the existing
            // cards in place.
            string topo = string.Join("|", state.Tables.Select(x => x.Handle));
            if (topo != topology) { topology = topo; BuildCards(); }
            else foreach (var p in previews)
            {
                // Topology matches, so every preview's handle is still in the table list and First
                // cannot miss.
                var t = state.Tables.First(x => x.Handle == p.Table.Handle);
                p.Table = t; p.Selected.IsChecked = t.Selected; p.Title.Tag = "UserText"; p.Title.Text = t.Title; UpdateCard(p);
            }
            // SyncSettings runs only when the engine reports a new profile revision, not on every
            // file change.
            if (state.ProfileRevision != lastProfileRevision)
            {
                lastProfileRevision = state.ProfileRevision;
                SyncSettings();
            }
            syncing = false;
            UpdateSessionPanel();
            UpdateDistributionPanel();
            UpdateSubprofileControls();
            UpdateGettingStarted();
            UpdateExperience();
            SyncHeroDetection();
            UpdatePreviews();
        }
        catch (IOException) { }
        catch (Exception ex)
        {
            // syncing is cleared here too, so a failure after it was raised does not leave the
            // card handlers muted.
            syncing = false;
            File.WriteAllText(IOPath.Combine(root, "orbita-app-error.txt"), ex.ToString());
            status.Text = "No se pudo actualizar la sesión. Intentá Actualizar.";
        }
    }

    /// <summary>
    /// Drops every old card and its DWM thumbnail, then builds one card per table in state order.
    /// </summary>
    void BuildCards()
    {
        // Thumbnails are native DWM registrations and must be unregistered before their cards are
        // dropped.
        foreach (var p in previews) if (p.Thumbnail != nint.Zero) MesaPreview.DwmUnregisterThumbnail(p.Thumbnail);
        previews.Clear(); cards.Children.Clear();
        emptyState.Visibility = state.Tables.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var t in state.Tables)
        {
            var body = new StackPanel();
            var surface = new Border { Height = 145, Background = B("#0B0E16"), CornerRadius = new CornerRadius(6), Margin = new Thickness(0,12,0,0),
                Child = new TextBlock { Text = "Vista en vivo", Foreground = B("#736783"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            var meta = new DockPanel { Margin = new Thickness(0, 12, 0, 8) };
            var room = Text(t.Room.ToUpperInvariant(), 10, RoomAccent(t.Room), true);
            room.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(room, Dock.Left);
            meta.Children.Add(room);
            // UpdateCard finds this block by position as the second child of the first panel, so
            // the order of these children must not change.
            var flags = Text("", 10, "#CFB7FF", false); flags.Tag = "flags"; flags.TextWrapping = TextWrapping.Wrap;
            meta.Children.Add(flags);
            body.Children.Add(meta);
            var select = new CheckBox { IsChecked = t.Selected };
            var title = Text(t.Title, 12, "#EDEAF5", false); title.Tag = "UserText"; title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.ToolTip = t.Title; select.Content = title;
            body.Children.Add(select); body.Children.Add(surface);
            body.Children.Add(BuildCardActions(t));
            body.Children.Add(BuildCardSlotChoice(t));
            body.Children.Add(new TextBlock { FontSize = 10, TextWrapping = TextWrapping.Wrap, Foreground = B("#A99DB7"), Margin = new Thickness(0,8,0,0) });
            var card = Box(body, "#181C27", 16); card.Padding = new Thickness(12); card.Margin = new Thickness(0,0,14,14);
            card.BorderThickness = new Thickness(1); card.Width = 260;
            cards.Children.Add(card);
            var preview = new Preview { Card = card, Surface = surface, Table = t, Selected = select, Title = title };
            previews.Add(preview);
            // The thumbnail is registered on this window's handle with the table's window as its
            // source. On success the "Vista en vivo" placeholder is removed so the live image
            // shows through.
            preview.Thumbnail = MesaPreview.Register(hwnd, new nint(t.Handle));
            if (preview.Thumbnail != nint.Zero) surface.Child = null;
            // The check box has already toggled when Click fires, so its new IsChecked value is
            // sent as is.
            select.Click += (_, _) => { if (!syncing) Send("select", new { handle = t.Handle, selected = select.IsChecked == true }); };
            // It reads preview.Table rather than the captured t, because Poll replaces Table on
            // each update and the click must toggle the latest selection.
            surface.MouseLeftButtonUp += (_, _) => { if (!syncing) Send("select", new { handle = t.Handle, selected = !preview.Table.Selected }); };
            UpdateCard(preview);
        }
        LayoutCards();
    }

    /// <summary>
    /// The slot choice and hero parts refresh on every call. Borders, background and flags are
    /// redrawn only when the visual key changes.
    /// </summary>
    void UpdateCard(Preview p)
    {
        UpdateCardSlotChoice(p);
        UpdateHeroCard(p);
        // The key covers every input to the styling below, including the language, so switching
        // language retranslates the flags even when no flag changed.
        var visualKey = $"{p.Table.Selected}|{p.Table.Pinned}|{p.Table.Featured}|{p.Table.Handle == obsShown && (obs?.Connected ?? false)}|{OrbitaLanguage.Code}";
        if (p.VisualKey == visualKey) return;
        p.VisualKey = visualKey;
        // Priority runs from the table shown live over a connected OBS (green), to selected
        // (purple), to idle.
        p.Card.BorderBrush = B(p.Table.Handle == obsShown && (obs?.Connected ?? false) ? "#55E6BD" : p.Table.Selected ? "#9B65F5" : "#3D3454");
        p.Card.Background = new LinearGradientBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(p.Table.Selected ? "#1C172B" : "#171621"), (Color)System.Windows.Media.ColorConverter.ConvertFromString("#10121B"), 90);
        var flags = (TextBlock)((DockPanel)((StackPanel)p.Card.Child).Children[0]).Children[1];
        // Empty entries are dropped before joining. A table that is selected and pinned gives
        // "Seleccionada · Fija", and each part is translated separately.
        flags.Text = string.Join(" · ", ((string[])[
            p.Table.Selected ? "Seleccionada" : "Sin seleccionar",
            p.Table.Pinned ? "Fija" : "",
            p.Table.Featured ? "Destacada" : "",
            p.Table.Handle == obsShown && (obs?.Connected ?? false) ? "● Mesa en vivo" : ""
        ]).Where(x => x.Length > 0).Select(OrbitaLanguage.T));
    }

    /// <summary>
    /// Example: a scroll width of 1000 leaves 980 available and fits 4 columns of 240 with six
    /// tables. Each card is then floor(245) − 14 = 231 wide, and its surface is (231 − 24) / 1.55 ≈
    /// 133.5 high, clamped between 90 and 250.
    /// </summary>
    void LayoutCards()
    {
        double available = scroll.ActualWidth - 20;
        // Before layout, or in a very narrow window, the sizes are left as they are.
        if (available < 200) return;
        // Columns never exceed the number of cards, and there is at least one even when there are
        // none.
        int columns = Math.Max(1, Math.Min(previews.Count, (int)(available / 240)));
        // The 14 subtracted matches each card's right margin.
        double width = Math.Min(400, Math.Floor(available / columns) - 14);
        foreach (var p in previews)
        {
            p.Card.Width = width;
            p.Surface.Height = Math.Clamp(Math.Min((width - 24) / 1.55, scroll.ActualHeight - 175), 90, 250);
        }
        // Deferred so the new sizes have been laid out before UpdatePreviews measures the
        // surfaces.
        Dispatcher.BeginInvoke(new Action(UpdatePreviews));
    }

    /// <summary>
    /// Moves each DWM thumbnail onto its card's surface, converting layout units to device pixels.
    /// The clip is the scroll viewer's rectangle, so off-screen parts are cut.
    /// </summary>
    void UpdatePreviews()
    {
        if (hwnd == IntPtr.Zero) return;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        var scrollOrigin = scroll.TransformToAncestor(this).Transform(new Point(0, 0));
        var clip = new Rectangle((int)(scrollOrigin.X * dpi.DpiScaleX), (int)(scrollOrigin.Y * dpi.DpiScaleY),
            (int)(scroll.ActualWidth * dpi.DpiScaleX), (int)(scroll.ActualHeight * dpi.DpiScaleY));
        // An empty clip marks every case where no preview should show: previews turned off, paused
        // while the window is inactive, window hidden or minimized, or session panel hidden.
        if (!performanceOptions.LivePreviews ||
            (performanceOptions.PauseInBackground && !IsActive) ||
            !IsVisible || session.Visibility != Visibility.Visible || WindowState == WindowState.Minimized)
            clip = Rectangle.Empty;
        foreach (var p in previews)
        {
            if (p.Thumbnail == nint.Zero) continue;
            if (clip.IsEmpty)
            {
                // DWM thumbnails bypass WPF's drawing tree, so visibility,
                // scrolling and DPI changes would otherwise keep the live
                // preview projected over neighboring panels.
                string paused = performanceOptions.LivePreviews
                    ? "Miniatura pausada en segundo plano" : "Miniatura desactivada";
                // The placeholder is replaced only when its text differs, so repeated ticks do not
                // recreate it.
                if (p.Surface.Child is not TextBlock tb || tb.Text != paused)
                    p.Surface.Child = new TextBlock {
                        Text = paused, Foreground = B("#A99DB7"), FontSize = 11,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                    };
            }
            else if (p.Surface.Child != null)
                p.Surface.Child = null;
            var origin = p.Surface.TransformToAncestor(this).Transform(new Point(0, 0));
            var dest = new Rectangle((int)(origin.X * dpi.DpiScaleX), (int)(origin.Y * dpi.DpiScaleY),
                (int)(p.Surface.ActualWidth * dpi.DpiScaleX), (int)(p.Surface.ActualHeight * dpi.DpiScaleY));
            // The source size is tracked so a resized table window triggers a new update even when
            // the card has not moved.
            var source = MesaNative.VisibleRect(new nint(p.Table.Handle));
            var sourceSize = new System.Drawing.Size(source.Right - source.Left, source.Bottom - source.Top);
            // DWM is called only when destination, clip or source size changed since the last
            // update.
            if (p.LastPreviewDestination == dest && p.LastPreviewClip == clip &&
                p.LastPreviewSourceSize == sourceSize) continue;
            MesaPreview.Update(p.Thumbnail, dest, clip);
            p.LastPreviewDestination = dest;
            p.LastPreviewClip = clip;
            p.LastPreviewSourceSize = sourceSize;
        }
    }

    /// <summary>
    /// The thumbnails sit outside WPF's drawing tree, so they are repositioned right after the
    /// window comes back.
    /// </summary>
    void Restore() { Show(); WindowState = WindowState.Normal; Activate(); UpdatePreviews(); }
    void Shutdown()
    {
        // The flag is set only after the exit command is sent, so a later call returns at once.
        if (closing) return;
        CloseSoundboard();
        try { tournamentGridView?.CloseGrid(); } catch (Exception ex) { CaptureFeedback(ex.Message); }
        StopLayoutTrial();
        heroDetectionActive = false;
        ShutdownPotOdds();
        StopShark();
        floatingProfiles?.Close();
        DisconnectObs();
        coinCaptureTitles.Dispose();
        CloseStudyToast();
        // The snapshot keeps the loop independent of the collection changing while notes close.
        // The badge loop below works the same way.
        foreach (var note in studyNotes.ToArray()) note.Close();
        SampleUsage();
        sessionClock.Stop();
        SaveSessionStore();
        foreach (var badge in captureButtons.Values.ToArray()) badge.Window.Close();
        // The timer stops before the exit is sent, so Poll does not report the engine's closing as
        // a failure.
        timer.Stop(); Send("exit", null); closing = true;
        foreach (var p in previews) if (p.Thumbnail != nint.Zero) MesaPreview.DwmUnregisterThumbnail(p.Thumbnail);
        // Hotkey ids 1 to 9 are released against this window's handle.
        for (int i = 1; i <= 9; i++) UnregisterHotKey(hwnd, i);
        tray.Visible = false; tray.Dispose();
        // The engine gets 2.5 seconds to exit on its own, then it and its child processes are
        // killed.
        if (!engine.WaitForExit(2500)) engine.Kill(true);
        engine.Dispose();
    }
}
