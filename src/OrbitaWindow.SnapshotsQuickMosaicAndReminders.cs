/*
 * Renders the main window to a PNG after running whichever verification or preview steps the
 * command-line flags ask for, and routes window messages such as registered hotkeys to app
 * actions. It also builds the quick mosaic picker, which hands the chosen tables to
 * ApplyQuickMosaic and from there to a MosaicDriver and the watch list. The reminders page loads
 * reminders from a JSON file, a dispatcher timer fires them, and every change is saved before the
 * list is redrawn. State shared with other parts of the window includes state.Tables, the
 * reminders list, remindersReadable, mosaicWatches and the mosaic settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using C = System.Windows.Controls;
using WF = System.Windows.Forms;
using D = System.Windows.Data;
using M = System.Windows.Media;
using W = System.Windows;

public sealed partial class OrbitaWindow : W.Window
{
    /// <summary>
    /// Runs the requested checks in source order, then captures the window. Later page-changing
    /// flags override earlier ones, so the page in the PNG is set by the last matching step. Any
    /// exception thrown by a check stops the method before the PNG is written.
    /// </summary>
    void SaveSnapshot()
    {
        if (args.Contains("--verify-capture-deletion")) VerifyStudyDeletionUI();
        if (args.Contains("--verify-lobbies")) VerifyLobbyExperience();
        if (args.Contains("--verify-story")) VerifySessionStory();
        // Each key becomes its own flag, such as "--snapshot-ux-editor", so one run can prepare
        // several previews in sequence.
        foreach (var key in new[]{"profiles","editor","guide","tables","session"})
            if (args.Contains("--snapshot-ux-" + key)) PrepareExperiencePreview(key);
        if (args.Contains("--verify-trial")) VerifyLayoutTrial();
        if (args.Contains("--verify-experience")) VerifyExperience();
        if (args.Contains("--verify-hero")) VerifyHeroIdentity();
        if (args.Contains("--snapshot-hero")) { OpenSettingsStep(6); UpdateLayout(); }
        if (args.Contains("--verify-coin-pot")) VerifyCoinPotRead();
        if (args.Contains("--snapshot-guide")) StartGuidedSetup();
        if (args.Contains("--verify-first-use")) VerifyGettingStarted();
        if (args.Contains("--snapshot-profiles")) { ShowPage(true); settingsTabs.SelectedIndex=2; UpdateLayout(); }
        if (args.Contains("--verify-floating-profiles")) VerifyFloatingProfiles();
        if (args.Contains("--verify-language")) VerifyLanguageUI();
        if (args.Contains("--snapshot-monitors")) { ShowPage(true); settingsTabs.SelectedIndex=0; UpdateLayout(); }
        if (args.Contains("--verify-table-actions")) VerifyTableActionAppearance();
        // Shrinks the window before later steps lay out, so the snapshot shows the layout at 1100
        // by 820.
        if (args.Contains("--snapshot-narrow")) { Width=1100; Height=820; UpdateLayout(); }
        if (args.Contains("--verify-form-spacing")) {
            VerifyFormSpacing();
            // Repeats the profiles-tab selection after VerifyFormSpacing, which may have moved to
            // another page, so a combined run still captures the profiles tab.
            if (args.Contains("--snapshot-profiles")) { ShowPage(true); settingsTabs.SelectedIndex=2; UpdateLayout(); }
        }
        if (args.Contains("--verify-subprofile-guide")) VerifySubprofileGuide();
        if (args.Contains("--snapshot-subprofiles")) { ShowPage(true); settingsTabs.SelectedIndex=3; UpdateLayout(); }
        if (args.Contains("--verify-reminders")) VerifyRemindersUI();
        if (args.Contains("--verify-balances")) VerifyBalancesUI();
        if (args.Contains("--verify-obs")) VerifyObsUI();
        if (args.Contains("--verify-study")) VerifyStudyCaptureUI();
        // Only acts when the first child of sessionPanel is a TabControl whose selected content is
        // a ScrollViewer; otherwise the flag is silently ignored.
        if (args.Contains("--snapshot-balance-chart")) { if(sessionPanel.Children[0] is C.TabControl t && t.SelectedContent is C.ScrollViewer v){ v.ScrollToVerticalOffset(500); UpdateLayout(); } }
        if (args.Contains("--verify-layout")) {
            // The layout check needs at least three detected tables and exactly one capture button
            // per table.
            if (state.Tables.Length < 3) throw new Exception("Test fixtures were not detected.");
            if (captureButtons.Count != state.Tables.Length) throw new Exception("A table capture button is missing.");
            // For each badge window, the value read at index -8 must equal its table's handle, and
            // the extended style must carry WS_EX_NOACTIVATE; the first badge to fail either test
            // throws.
            foreach (var badge in captureButtons.Values) { var h=new W.Interop.WindowInteropHelper(badge.Window).Handle; if (GetWindowLongPtr(h,-8)!=new IntPtr(badge.Table.Handle)) throw new Exception("Capture button is not owned by its table."); if((GetWindowLongPtr(h,GWL_EXSTYLE).ToInt64()&WS_EX_NOACTIVATE)==0) throw new Exception("Capture button could steal focus."); }
            // Forces the minimum size and lays out twice, once before LayoutCards and once after,
            // so the card positions read below reflect the relaid cards.
            Width=MinWidth; Height=MinHeight; UpdateLayout();
            LayoutCards(); UpdateLayout();
            // Each card's left edge is mapped into the scroll viewer's coordinates; a card
            // narrower than 200 or whose right edge passes the viewport width fails the check.
            foreach (var p in previews) { var point=p.Card.TransformToAncestor(scroll).Transform(new W.Point()); if (p.Card.ActualWidth<200||point.X+p.Card.ActualWidth>scroll.ActualWidth) throw new Exception("A card exceeds the viewport at minimum width."); }
            // The PASS file is written only if every check above passed, because any failure
            // throws first.
            File.WriteAllText(Path.Combine(root,"orbita-ui-validation.txt"), "PASS: responsive cards, one capture button per table, native ownership and no-activate style.");
        }
        // TranslatePresentation runs before the render so the captured text matches the
        // presentation state it sets.
        TranslatePresentation(false); UpdateLayout();
        // Renders at 96 DPI using the window's actual pixel size, so the PNG has the same
        // dimensions as the laid-out window.
        var target = new M.Imaging.RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, M.PixelFormats.Pbgra32); target.Render(this);
        var encoder = new M.Imaging.PngBitmapEncoder(); encoder.Frames.Add(M.Imaging.BitmapFrame.Create(target));
        using var file = File.Create(Path.Combine(root, "orbita-wpf-preview.png")); encoder.Save(file);
    }
    /// <summary>
    /// Returns IntPtr.Zero on every path; handled is set only for the two messages below, so other
    /// messages continue to default processing.
    /// </summary>
    IntPtr Hook(IntPtr h, int msg, IntPtr w, IntPtr l, ref bool handled)
    {
        // Message 0x0024 is marked handled only when SetChromeMaxBounds reports that it applied
        // bounds; otherwise it falls through unhandled.
        if (msg == 0x0024 && SetChromeMaxBounds(h, l)) { handled = true; return IntPtr.Zero; }
        if (msg == 0x0312)
        {
            // Every message 0x0312 is marked handled, even when its id matches no case below.
            handled = true;
            // Sound hotkeys are checked before the fixed ids, so an id claimed by
            // HandleSoundHotkey never reaches the switch.
            if (HandleSoundHotkey(w.ToInt32())) return IntPtr.Zero;
            switch (w.ToInt32())
            {
                case 1: Send("arrange"); break;
                case 2: Send("undo"); break;
                case 3: ToggleAuto(); break;
                case 4: Restore(); break;
                case 5: CycleProfile(-1); break;
                case 6: CycleProfile(1); break;
                case 7: CaptureActiveStudy(); break;
                case 8: StartReminderVoice(); break;
                case 9: MarkStreamMoment(); break;
            }
        }
        return IntPtr.Zero;
    }
    /// <summary>
    /// Builds a non-modal picker for a mosaic of 2 to 6 tables, with the clicked table listed first
    /// and pre-checked. The count box limits how many boxes can be checked, and the show button
    /// passes the checked tables to ApplyQuickMosaic.
    /// </summary>
    void OpenQuickMosaic(Table clicked)
    {
        var popup = new W.Window { Title = "Órbita · Mosaico", Width = 660, Height = 650, MinWidth = 520, MinHeight = 430, Background = B("#12111D"), Foreground = B("#EEE8FA") };
        var root = new C.StackPanel { Margin = new W.Thickness(24) }; popup.Content = root; popup.WindowStartupLocation = W.WindowStartupLocation.CenterScreen;
        // Shares the main window's resource dictionary, so styles used by Text and Btn resolve in
        // the popup too.
        popup.Resources = Resources;
        // Ownership and centering on the main window apply only when it is visible and not
        // minimized; otherwise the popup centers on the screen without an owner.
        if (IsVisible && WindowState != W.WindowState.Minimized) { popup.Owner = this; popup.WindowStartupLocation = W.WindowStartupLocation.CenterOwner; }
        // The native handle exists only once SourceInitialized fires, so the extended-style bit is
        // ORed in here rather than at construction.
        popup.SourceInitialized += (_, _) =>
        {
            int exStyle=(int)GetWindowLongPtr(new W.Interop.WindowInteropHelper(popup).Handle,GWL_EXSTYLE);
            SetWindowLongPtr(new W.Interop.WindowInteropHelper(popup).Handle,GWL_EXSTYLE,new nint(exStyle|0x00080000));
        };
        root.Children.Add(Text("Elegí las mesas del mosaico",23,"#EEE8FA",true));
        root.Children.Add(new C.TextBlock{Text="Se muestran juntas en el espacio de la mesa individual. La cámara, los banners y la escena se conservan.",TextWrapping=W.TextWrapping.Wrap,Foreground=B("#ABA5BF"),Margin=new W.Thickness(0,8,0,18)});
        var amount=new C.ComboBox{Width=120,HorizontalAlignment=W.HorizontalAlignment.Left,Margin=new W.Thickness(0,8,0,14)};
        foreach(var n in new[]{2,3,4,5,6}) amount.Items.Add(n);
        amount.SelectedItem=2;
        root.Children.Add(Text("Cantidad de mesas",12,"#EDEAF5",false));root.Children.Add(amount);
        // Sorting by a bool in descending order puts the clicked table (true) first; the order of
        // the others is kept, because OrderByDescending is a stable sort.
        var list=new C.StackPanel();var tables=state.Tables.OrderByDescending(t=>t.Handle==clicked.Handle).ToArray();
        // Tag holds the index into the sorted tables array, which the show and count handlers use
        // to map a checkbox back to its table.
        var checks=tables.Select((t,i)=>new C.CheckBox{Content=$"{i+1}. {t.Title} · {t.Room}",Tag=i,IsChecked=t.Handle==clicked.Handle,Margin=new W.Thickness(0,4,0,4),Foreground=B("#EDEAF5")}).ToArray();
        foreach(var check in checks)list.Children.Add(check);
        var scroll=new C.ScrollViewer{Content=list,VerticalScrollBarVisibility=C.ScrollBarVisibility.Auto,MaxHeight=300};root.Children.Add(scroll);
        var feedback=new C.TextBlock{TextWrapping=W.TextWrapping.Wrap,Foreground=B("#BFB4D8"),Margin=new W.Thickness(0,12,0,12)};root.Children.Add(feedback);
        var actions=new C.WrapPanel();root.Children.Add(actions);
        var show=Btn("Mostrar mosaico",()=>{},true);actions.Children.Add(show);
        var back=Btn("Volver a mesa individual",()=>{},false);actions.Children.Add(back);
        // The show button is enabled for 2 to 6 checked boxes, regardless of the chosen count;
        // ApplyQuickMosaic rejects a selection whose size differs from the count.
        void updateChecks(){int selected=checks.Count(c=>c.IsChecked==true);show.IsEnabled=selected>=2&&selected<=6;feedback.Text=$"{selected} de {amount.SelectedItem} seleccionadas. Cambiar la cantidad limpia la selección anterior.";}
        // When a new check would exceed the chosen count, the check is undone at once. For
        // example, with a count of 3 and three boxes checked, a fourth check is cleared and the
        // "maximum reached" message is shown.
        foreach(var check in checks)check.Checked+=(_,_)=>{if(checks.Count(c=>c.IsChecked==true)>(int)amount.SelectedItem){check.IsChecked=false;feedback.Text="Ya elegiste el máximo para este formato.";}updateChecks();};
        foreach(var check in checks)check.Unchecked+=(_,_)=>updateChecks();
        // Changing the count clears every box, then re-checks the clicked table and the next
        // tables in list order until the new count is reached. For example, picking 4 checks the
        // clicked table and the first three others.
        amount.SelectionChanged+=(_,_)=>{int desired=(int)amount.SelectedItem;int kept=0;foreach(var check in checks)check.IsChecked=false;foreach(var check in checks){if(check.Tag is int i&&tables[i].Handle==clicked.Handle&&kept<desired){check.IsChecked=true;kept=1;continue;}if(check.Tag is int j&&tables[j].Handle!=clicked.Handle&&kept<desired){check.IsChecked=true;kept++;}}updateChecks();};
        updateChecks();
        // Any exception from ApplyQuickMosaic, including its count validation, is shown in the
        // feedback line and leaves the popup open.
        show.Click+=async(_,_)=>{try{var chosen=checks.Where(c=>c.IsChecked==true).Select(c=>tables[(int)c.Tag]).ToArray();await ApplyQuickMosaic((int)amount.SelectedItem,chosen);popup.Close();}catch(Exception error){feedback.Text=error.Message;}};
        // Returns every showing mosaic to the individual capture, as the mosaic page's button does.
        back.Click+=(_,_)=>{ReturnFromMosaic();popup.Close();};
        popup.Show();
    }
    /// <summary>
    /// Validates the chosen tables, reuses or creates the mosaic profile for this count, and forces
    /// it into a focus layout. It prepares the driver and replaces the watches for that profile,
    /// returns other showing mosaics on the same scene, then shows this one and saves. Exceptions
    /// thrown here reach the caller's feedback text.
    /// </summary>
    async Task ApplyQuickMosaic(int count,Table[] chosen)
    {
        // Both the count range and an exact match between count and selection are required; for
        // example, a count of 3 with only two tables chosen throws.
        if(chosen.Length!=count||count<2||count>6)throw new InvalidOperationException("Elegí entre 2 y 6 mesas diferentes.");
        var selected=chosen.Select(t=>new MosaicTableChoice(t.Handle,CoinCaptureIdentity(t),t.Title,t.Room)).ToArray();
        ValidateMosaicTables(selected);
        // At most one profile per count is looked up; if none exists, a new one is added to the
        // settings so SaveMosaicSettings persists it.
        var settings=MosaicSettings();var p=settings.Profiles.FirstOrDefault(k=>k.Count==count);if(p==null){p=new StreamMosaicProfile{Count=count};settings.Profiles.Add(p);}
        // Even counts get two columns and odd counts one; for example, 4 gives two columns and 5
        // gives one. Position, size and gap are zeroed for the focus layout.
        p.FocusLayout=true;p.Columns=count%2==0?2:1;p.X=p.Y=p.Width=p.Height=p.Gap=0;
        if(obs is StreamlabsConnection stream)stream.ClearPreparedArea();
        var driver=new MosaicDriver(obs);
        // The driver receives two callbacks: one revalidates the tables, and one revalidates and
        // returns slot i's visible width and height. So geometry is read from the live window
        // whenever the driver asks for it.
        await driver.Prepare(p,selected.Select(t=>t.Identity).ToArray(),obsOptions.Source,()=>ValidateMosaicTables(selected),i=>{ValidateMosaicTables(selected);var r=MesaNative.VisibleRect(new IntPtr(selected[i].Handle));return(r.Right-r.Left,r.Bottom-r.Top);});
        // Drops earlier watches for this provider and profile token, so re-applying the same count
        // does not leave duplicate watches.
        mosaicWatches.RemoveAll(w=>w.Provider==BroadcastName&&w.Profile.Token==p.Token);
        // Each slot records its table handle and the process id behind that window, in slot order.
        for(int i=0;i<selected.Length;i++){GetWindowThreadProcessId(new IntPtr(selected[i].Handle),out var pid);mosaicWatches.Add(new MosaicWatch{Profile=p,Slot=i,Handle=selected[i].Handle,Pid=pid,Provider=BroadcastName});}
        // Other profiles that are showing on the same target scene are returned first, so only
        // this mosaic remains visible there.
        foreach(var other in settings.Profiles.Where(x=>x.Token!=p.Token&&x.Showing&&x.TargetScene==p.TargetScene))await driver.Return(other);
        // mosaicLoading is raised only while mosaicCount is set from code, then the mosaic page
        // reloads the profile to match the new count.
        await driver.Show(p);SaveMosaicSettings();mosaicLoading=true;mosaicCount.SelectedItem=count;mosaicLoading=false;LoadMosaicProfile();MosaicStatus("Mosaico visible en el espacio de la mesa individual. Cámara y overlays conservados.",false);
    }
    /// <summary>
    /// The reminders file sits in the same root folder as the snapshot and validation outputs.
    /// </summary>
    string ReminderPath=>Path.Combine(root,"orbita-recordatorios.json");
    /// <summary>
    /// Builds the reminders page and loads saved reminders. It also starts the tick timer and ties
    /// its shutdown to the window's Closing event.
    /// </summary>
    C.StackPanel BuildRemindersPanel()
    {
        var page = new C.StackPanel();
        page.Children.Add(Text("Recordatorios", 24, "#EADFF6", true));
        page.Children.Add(Text("Creá un aviso sin interrumpir tus mesas. Voz local bajo demanda · Ctrl + Alt + T", 12, "#EDEAF5"));
        var inputs = new C.WrapPanel { Margin = new W.Thickness(0, 18, 0, 12) };
        reminderMinutes.Margin = new W.Thickness(0, 8, 0, 0);
        inputs.Children.Add(new C.StackPanel { Margin = new W.Thickness(0, 0, 16, 12), Children = { Text("En cuántos minutos",12,"#EDEAF5"), reminderMinutes } });
        reminderNote.Margin = new W.Thickness(0, 8, 0, 0);
        inputs.Children.Add(new C.StackPanel { Margin = new W.Thickness(0, 0, 16, 12), Children = { Text("Motivo del aviso",12,"#EDEAF5"), reminderNote } });
        page.Children.Add(inputs);
        var buttons = new C.WrapPanel();
        buttons.Children.Add(Btn("Crear aviso", () =>
        {
            // The minutes must parse as an integer from 1 to 1440; any other text only shows a
            // message and creates nothing.
            if (!int.TryParse(reminderMinutes.Text, out int minutes) || minutes < 1 || minutes > 1440) { CaptureFeedback("Elegí entre 1 y 1440 minutos."); return; }
            AddReminder(minutes, reminderNote.Text);
        },true));
        buttons.Children.Add(Btn("Dictar aviso", StartReminderVoice));
        // Kills the voice process along with its child processes; a missing or already exited
        // process is ignored.
        buttons.Children.Add(Btn("Cancelar escucha", () => { try { reminderVoiceProcess?.Kill(true); } catch { } }));
        page.Children.Add(buttons);
        page.Children.Add(reminderVoiceStatus);
        page.Children.Add(Text("Ejemplo: «Avisame en cincuenta minutos para registrarme en GG». La escucha dura hasta 12 segundos.", 12, "#EDEAF5"));
        page.Children.Add(reminderRows);
        // A missing file keeps the current list, and a file holding JSON null yields an empty
        // list. A read or parse failure clears remindersReadable, which blocks every later save so
        // the unreadable file is not overwritten.
        try { if (File.Exists(ReminderPath)) reminders = JsonSerializer.Deserialize<List<OrbitaReminder>>(File.ReadAllText(ReminderPath)) ?? []; }
        catch (Exception) { remindersReadable = false; reminderVoiceStatus.Text = "No se pudo leer el archivo de recordatorios. Se conserva el original."; }
        // The timer is started here, so reminders fire only after this page has been built.
        reminderClock.Tick += (_, _) => TickReminders();
        reminderClock.Start();
        RenderReminders();
        // On window close, the flag is set, the timer is stopped and any voice capture still
        // running is killed.
        Closing += (_, _) =>
        {
            remindersClosing = true;
            reminderClock.Stop();
            try { reminderVoiceProcess?.Kill(true); } catch { }
        };
        return page;
    }
    /// <summary>
    /// Returns false without writing while the file is marked unreadable. Callers use the result to
    /// undo their in-memory change.
    /// </summary>
    bool SaveReminders()
    {
        if (!remindersReadable) { CaptureFeedback("No se puede guardar porque el archivo de recordatorios no se pudo leer."); return false; }
        var temporary = ReminderPath + ".tmp";
        // Writes to a .tmp file and then moves it over the real path, so a failed write leaves the
        // previous file untouched.
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(reminders)); File.Move(temporary, ReminderPath, true); return true; }
        catch (Exception ex) { CaptureFeedback("No se pudieron guardar los recordatorios: " + ex.Message); return false; }
    }
    void AddReminder(int minutes, string note)
    {
        // A blank note falls back to a translated default label, and the due time is fixed from
        // the current local time.
        var reminder = new OrbitaReminder { Note = string.IsNullOrWhiteSpace(note) ? OrbitaLanguage.T("Recordatorio") : note.Trim(), Due = DateTimeOffset.Now.AddMinutes(minutes) };
        reminders.Add(reminder);
        // If saving fails, the new reminder is removed again, so the list never holds an entry the
        // file lacks.
        if (!SaveReminders()) { reminders.Remove(reminder); return; }
        RenderReminders();
        CaptureFeedback($"Aviso creado: {minutes} minutos · {reminder.Note}");
    }
    void RenderReminders()
    {
        reminderRows.Children.Clear();
        // Pending reminders sort before fired ones (false before true), and within each group the
        // earliest due time comes first.
        foreach (var entry in reminders.OrderBy(x => x.Fired).ThenBy(x => x.Due))
        {
            var row = new C.WrapPanel { Margin = new W.Thickness(0, 14, 0, 0) };
            var remaining = entry.Due - DateTimeOffset.Now;
            // Hours come from TotalHours, so a countdown over a day keeps counting. For example,
            // 26 h 5 min 9 s shows as 26:05:09. Zero or negative remaining time shows "Vencido".
            row.Children.Add(Text((entry.Fired ? "Finalizado" : remaining <= TimeSpan.Zero ? "Vencido" : $"{(int)remaining.TotalHours:00}:{remaining.Minutes:00}:{remaining.Seconds:00}") + " · " + entry.Note, 15, "#EDEAF5"));
            // Removal is undone if saving fails, and the list is redrawn either way.
            row.Children.Add(Btn("Quitar", () => { reminders.Remove(entry); if (!SaveReminders()) reminders.Add(entry); RenderReminders(); }));
            reminderRows.Children.Add(row);
        }
    }
    void TickReminders()
    {
        // Takes a snapshot of the due, unfired reminders before any of them is changed. Each
        // reminder is marked fired and saved before the sound and toast, so a reminder whose save
        // fails is reset and retried on the next tick.
        foreach (var reminder in reminders.Where(x => !x.Fired && x.Due <= DateTimeOffset.Now).ToArray())
        {
            reminder.Fired = true;
            if (!SaveReminders()) { reminder.Fired = false; continue; }
            System.Media.SystemSounds.Exclamation.Play();
            ShowReminderToast(reminder.Note);
        }
        // Countdowns are redrawn only while the rows are visible, so an open page updates on each
        // tick.
        if (reminderRows.IsVisible) RenderReminders();
    }
    void ShowReminderToast(string note)
    {
        var toast = new W.Window
        {
            Width = 390, Height = 165, WindowStyle = W.WindowStyle.None, ResizeMode = W.ResizeMode.NoResize,
            ShowInTaskbar = false, ShowActivated = false, Topmost = true, Background = B("#191727"),
            Foreground = B("#F4F0FF"), Title = OrbitaLanguage.T("Órbita · Recordatorio")
        };
        // Places the toast 20 pixels in from the bottom-right corner of the work area, which keeps
        // it clear of the taskbar.
        var work = W.SystemParameters.WorkArea;
        toast.Left = work.Right - toast.Width - 20;
        toast.Top = work.Bottom - toast.Height - 20;
        var panel = new C.StackPanel { Margin = new W.Thickness(18) };
        panel.Children.Add(Text("Órbita · Es momento", 18, "#AA88FF", true));
        panel.Children.Add(new C.TextBlock { Tag = "UserText", Text = note, TextWrapping = W.TextWrapping.Wrap, Margin = new W.Thickness(0, 8, 0, 8) });
        panel.Children.Add(Btn("Listo", toast.Close));
        toast.Content = panel;
        toast.Show();
        // The toast closes itself after 20 seconds. The Closed handler stops the timer when the
        // user closes it earlier with "Listo".
        var timeout = new W.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        timeout.Tick += (_, _) => { timeout.Stop(); toast.Close(); };
        toast.Closed += (_, _) => timeout.Stop();
        timeout.Start();
    }
}
