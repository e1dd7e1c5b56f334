/*
 * Builds and refreshes the window's lobby panel and its language settings. UpdateLobbyPanel reads
 * state.Monitors, state.Lobbies and state.Preferences, and rebuilds the per-lobby rows only when a
 * composite key changes. Its buttons call Send with commands such as selectLobby, classifyLobby
 * and moveLobbySlot. The list field lobbyOrder holds the user's ordering: OrderedLobbies
 * reconciles it with state.Lobbies and ReorderLobby swaps entries in it. The sizing fields are
 * parsed and range-checked by ReadLobbySizing before they are saved or sent with an arrange
 * request. ApplyLanguage switches the active language and redraws rows, charts and tray menu text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using Text = System.Windows.Documents;

public sealed partial class OrbitaWindow : Window
{
    void UpdateLobbyPanel()
    {
        // The previous value of syncing is saved and restored in the finally block, so a nested
        // call cannot clear the flag while an outer call is still running.
        bool previous = syncing; syncing = true;
        try
        {
            var signature = string.Join("|", state.Monitors.Select(x=>x.Id));
            // The monitor items are replaced only when the ordered id list differs. With ids "A|B"
            // both before and after, the items and the current selection are left alone.
            if(signature!=string.Join("|", lobbyScreen.Items.Cast<MonitorInfo>().Select(x=>x.Id))) { lobbyScreen.Items.Clear(); foreach(var x in state.Monitors) lobbyScreen.Items.Add(x); }
            // Falls back to the first monitor when the saved one is gone. The selection is null
            // when there are no monitors.
            lobbyScreen.SelectedItem = state.Monitors.FirstOrDefault(x=>x.Id==state.Preferences.LobbyMonitor) ?? state.Monitors.FirstOrDefault();
            // Maps the stored layout string to a combo index: "profile" gives 3, "custom" gives 2,
            // "cascade" gives 1, and any other value gives 0.
            lobbyLayout.SelectedIndex = state.Preferences.LobbyLayout == "profile" ? 3 : state.Preferences.LobbyLayout == "custom" ? 2 : state.Preferences.LobbyLayout == "cascade" ? 1 : 0;
            // "Pendiente" marks the section for unidentified windows. It hides the design tools,
            // and the sizing fields appear only in classified sections with layout index 2.
            bool unclassified = CurrentLobbyKind=="Pendiente";
            lobbySizing.Visibility=!unclassified && lobbyLayout.SelectedIndex==2?Visibility.Visible:Visibility.Collapsed;
            lobbyDesignTools.Visibility=unclassified?Visibility.Collapsed:Visibility.Visible;
            SyncLobbySizing();
            var profileNames=state.Preferences.LobbyDesigns.Where(d=>d.Kind==CurrentLobbyKind).Select(d=>d.Name).ToArray();
            // ItemsSource is reassigned only when the names change, so an unchanged list is not
            // reset on every refresh.
            if(!profileNames.SequenceEqual(lobbyProfileChoice.Items.Cast<string>())) lobbyProfileChoice.ItemsSource=profileNames;
            lobbyProfileChoice.SelectedItem=LobbyProfileName;
            lobbyAutomaticChoice.IsChecked=state.Preferences.LobbyAutomatic;
            lobbySelectNewChoice.IsChecked=state.Preferences.LobbySelectNew;
            var visible=VisibleLobbies(); int unclassifiedCount=state.Lobbies.Count(l=>l.Kind=="Pendiente");
            lobbyCount.Text = unclassified ? $"{visible.Length} ventanas de salas pendientes de identificar" : $"{visible.Length} lobbys detectados · {visible.Count(x=>x.Selected)} seleccionados · {unclassifiedCount} sin clasificar";
            // The key combines the kind, the profile name, the design's slot count, and each
            // visible lobby's handle, title and selection in display order. When the key matches
            // lobbyKey, the row rebuild is skipped, but everything above still runs on each call.
            // Clearing lobbyKey forces a rebuild.
            var design=CurrentLobbyDesign; string key = CurrentLobbyKind + ":" + LobbyProfileName + ":" + (design?.Slots.Length ?? 0) + ":" + string.Join("|", visible.Select(l=>$"{l.Handle}:{l.Title}:{l.Selected}"));
            if(key==lobbyKey) return; lobbyKey=key; lobbyRows.Children.Clear();
            if(unclassified) lobbyRows.Children.Add(new TextBlock { Text = "Si tu lobby no tiene un título reconocible, identificá su ventana con Mostrar y elegí su tipo. Esta elección vale mientras siga abierta. No se analizan nombres de jugadores ni el contenido de la mesa.", TextWrapping = TextWrapping.Wrap, Foreground = B("#B9ABC9"), Margin = new Thickness(0,0,0,16) });
            if(visible.Length==0) lobbyRows.Children.Add(new TextBlock { Text = unclassified ? "No hay ventanas pendientes de identificar." : CurrentLobbyKind=="Torneo" && lobbyRoom.SelectedItem as string=="BCPoker" ? "BCPoker muestra los torneos dentro del lobby principal. Buscalo en Lobbys de salas." : "Abrí un lobby y actualizá. Si no aparece, revisá Sin clasificar.", TextWrapping=TextWrapping.Wrap, Foreground=B("#96A4BC"), Margin=new Thickness(0,8,0,16) });
            foreach(var lobby in visible)
            {
                // The Mostrar button is docked right. In classified sections a checkbox is docked
                // left and sends selectLobby with its new checked state.
                var row=new StackPanel(); var top=new DockPanel(); var show=Btn("Mostrar",()=>ShowLobbyWindow(lobby.Handle),false); DockPanel.SetDock(show,Dock.Right); top.Children.Add(show);
                if(!unclassified){var check=new CheckBox{IsChecked=lobby.Selected,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,14,0)}; check.Click+=(_,_)=>Send("selectLobby",new { handle=lobby.Handle, selected=check.IsChecked==true }); DockPanel.SetDock(check,Dock.Left); top.Children.Add(check);}
                // The row number comes from the lobby's position in the visible array, so the
                // third lobby shows "03 · " followed by its room.
                var text=new StackPanel{VerticalAlignment=VerticalAlignment.Center}; text.Children.Add(Text($"{Array.IndexOf(visible,lobby)+1:00} · {lobby.Room}",11,RoomAccent(lobby.Room),true)); text.Children.Add(new TextBlock{Tag="UserText",Text=lobby.Title,ToolTip=lobby.Title,TextTrimming=TextTrimming.CharacterEllipsis,Foreground=B("#EDF0F9"),Margin=new Thickness(0,5,0,0)}); top.Children.Add(text); row.Children.Add(top);
                if(lobby.Room=="BCPoker") row.Children.Add(new TextBlock{Text="Lobby compartido de sala y torneos",FontSize=11,Foreground=B("#A99DB7"),Margin=new Thickness(0,8,0,0)});
                var actions=new WrapPanel{Margin=new Thickness(0,12,0,0)};
                if(unclassified)
                {
                    // BCPoker windows cannot be marked as tournament lobbies, which matches the
                    // empty-state hint that BCPoker shows tournaments inside its main lobby.
                    if(lobby.Room!="BCPoker") actions.Children.Add(Btn("Es lobby de torneo",()=>Send("classifyLobby",new { handle=lobby.Handle, kind="Torneo" }),false));
                    actions.Children.Add(Btn("Es lobby de sala",()=>Send("classifyLobby",new { handle=lobby.Handle, kind="Sala" }),false));
                }
                else
                {
                actions.Children.Add(Btn("Subir",()=>ReorderLobby(lobby.Handle,-1),false));
                actions.Children.Add(Btn("Bajar",()=>ReorderLobby(lobby.Handle,1),false));
                // Lists slots 1 to N of the current design. A 3-slot design gives 1, 2, 3 with 1
                // preselected. Without a design the list is empty and the index is -1.
                var destination=new ComboBox{Width=100,Margin=new Thickness(8,0,12,0),ItemsSource=Enumerable.Range(1,design?.Slots.Length ?? 0).ToArray(),ToolTip=OrbitaLanguage.T("Lugar del diseño de lobbys")}; destination.SelectedIndex=destination.Items.Count>0?0:-1; actions.Children.Add(destination);
                // Enabled only when a design exists and the lobby is selected. The slot sent is
                // the 1-based number picked in the combo.
                var move=Btn("Mover a lugar",()=>{if(destination.SelectedItem is int slot&&design!=null) Send("moveLobbySlot",new{handle=lobby.Handle,design=design.Name,kind=design.Kind,slot}); },false); move.IsEnabled=design!=null&&lobby.Selected; actions.Children.Add(move);}
                // KKPoker windows in any section can be reclassified as a table ("Mesa").
                if(lobby.Room=="KKPoker") actions.Children.Add(Btn("Tratar como mesa",()=>Send("classifyLobby",new{handle=lobby.Handle,kind="Mesa"}),false));
                row.Children.Add(actions);
                var box=Box(row,"#181C27",16); box.Padding=new Thickness(16); box.Margin=new Thickness(0,0,0,12); lobbyRows.Children.Add(box);
            }
        }
        finally { syncing=previous; }
    }
    UIElement BuildLobbySizing()
    {
        // Each tuple pairs a label with an existing text box. The box is placed inside a labelled
        // panel within lobbySizing.
        foreach(var field in new[]{("Ancho (px)",lobbyWidth),("Alto (px)",lobbyHeight),("Lobbys por fila",lobbyColumns),("Separación (px)",lobbyGap)})
        {
            var panel=new StackPanel{Margin=new Thickness(0,0,16,10)}; panel.Children.Add(Text(field.Item1,12,"#EDEAF5",false)); field.Item2.Margin=new Thickness(0,8,0,0); panel.Children.Add(field.Item2); lobbySizing.Children.Add(panel);
        }
        var save=Btn("Guardar tamaños",SaveLobbySizing,false); save.Height=42; save.VerticalAlignment=VerticalAlignment.Bottom; save.Margin=new Thickness(0,0,0,10); lobbySizing.Children.Add(save);
        lobbySizing.Children.Add(new TextBlock{Text="Se colocan de izquierda a derecha y de arriba hacia abajo. Cambiá el orden con las flechas de cada lobby. Los tamaños se miden en píxeles de la pantalla.",TextWrapping=TextWrapping.Wrap,MaxWidth=620,Margin=new Thickness(0,8,0,0)});
        return lobbySizing;
    }
    IEnumerable<LobbyWindow> OrderedLobbies()
    {
        // Handles of closed lobbies are dropped and new lobbies are appended at the end, then
        // lobbies are sorted by position. Order [5,7] with lobbies {7,9} becomes [7,9].
        lobbyOrder.RemoveAll(id=>!state.Lobbies.Any(x=>x.Handle==id));
        foreach(var lobby in state.Lobbies) if(!lobbyOrder.Contains(lobby.Handle)) lobbyOrder.Add(lobby.Handle);
        return state.Lobbies.OrderBy(x=>lobbyOrder.IndexOf(x.Handle));
    }
    void ReorderLobby(long handle,int direction)
    {
        // Direction -1 moves up and +1 moves down within the visible list. An unknown handle or a
        // move past either end does nothing.
        var lobbies=VisibleLobbies(); int index=Array.FindIndex(lobbies,x=>x.Handle==handle), next=index+direction;
        if(index<0||next<0||next>=lobbies.Length) return;
        // Swaps the two handles' positions in lobbyOrder, so lobbies that are not visible keep
        // their places.
        int a=lobbyOrder.IndexOf(handle), b=lobbyOrder.IndexOf(lobbies[next].Handle); (lobbyOrder[a],lobbyOrder[b])=(lobbyOrder[b],lobbyOrder[a]);
        lobbyKey=""; UpdateLobbyPanel();
    }
    void SyncLobbySizing()
    {
        // Leaves the fields alone while the user is typing in any of them.
        if(lobbyWidth.IsKeyboardFocusWithin || lobbyHeight.IsKeyboardFocusWithin || lobbyColumns.IsKeyboardFocusWithin || lobbyGap.IsKeyboardFocusWithin) return;
        // Fills the fields from preferences only while the width box is empty, so edits persist
        // across refreshes until they are saved or arranged.
        if(lobbyWidth.Text.Length>0) return;
        var p=state.Preferences; lobbyWidth.Text=p.LobbyWidth.ToString(); lobbyHeight.Text=p.LobbyHeight.ToString(); lobbyColumns.Text=p.LobbyColumns.ToString(); lobbyGap.Text=p.LobbyGap.ToString();
    }
    bool ReadLobbySizing()
    {
        // Accepted ranges are width and height 100 to 20000, columns 1 to 32, and gap 0 to 200.
        // Any failure shows one message and returns before preferences are touched, so partial
        // input never leaks into them.
        if(!int.TryParse(lobbyWidth.Text,out int width)||width<100||width>20000 || !int.TryParse(lobbyHeight.Text,out int height)||height<100||height>20000 || !int.TryParse(lobbyColumns.Text,out int columns)||columns<1||columns>32 || !int.TryParse(lobbyGap.Text,out int gap)||gap<0||gap>200) { CaptureFeedback("Usá ancho y alto entre 100 y 20000 px, de 1 a 32 lobbys por fila y separación entre 0 y 200 px."); return false; }
        var p=state.Preferences; p.LobbyWidth=width; p.LobbyHeight=height; p.LobbyColumns=columns; p.LobbyGap=gap; return true;
    }
    /// <summary>
    /// Only stores the sizes. Windows move when an arrange request is sent.
    /// </summary>
    void SaveLobbySizing() { if(!ReadLobbySizing()) return; SavePrefs(); CaptureFeedback("Tamaños de lobbys guardados. Pulsá Organizar lobbys para aplicarlos."); }
    void ArrangeLobbySelection()
    {
        // Windows that are not yet classified cannot be arranged.
        if(CurrentLobbyKind=="Pendiente") { CaptureFeedback("Identificá primero la ventana como lobby de torneo o de sala."); return; }
        // The profile layout sends the design name, its kind and the selected visible handles. The
        // sizing fields are not read.
        if(lobbyLayout.SelectedIndex==3)
        {
            var design=CurrentLobbyDesign; if(design==null) { CaptureFeedback("Creá o elegí un diseño de lobbys."); return; }
            Send("arrangeLobbyDesign",new{design=design.Name,kind=design.Kind,handles=VisibleLobbies().Where(l=>l.Selected).Select(l=>l.Handle).ToArray()});
            return;
        }
        // The custom layout needs valid fields, which ReadLobbySizing copies into preferences
        // before they are saved. Other layouts send the stored sizes unchanged. The monitor id is
        // null when nothing is selected.
        if(lobbyLayout.SelectedIndex==2 && !ReadLobbySizing()) return;
        var p=state.Preferences; SavePrefs(); Send("arrangeLobbies",new{monitor=(lobbyScreen.SelectedItem as MonitorInfo)?.Id,layout=lobbyLayout.SelectedIndex==2?"custom":lobbyLayout.SelectedIndex==1?"cascade":"tile",handles=VisibleLobbies().Where(x=>x.Selected).Select(x=>x.Handle).ToArray(),size=new{width=p.LobbyWidth,height=p.LobbyHeight,columns=p.LobbyColumns,gap=p.LobbyGap}});
    }
    /// <summary>
    /// Self-check that throws on the first unmet expectation. It replaces
    /// state.Preferences.LobbyDesigns and state.Lobbies with fixtures and writes a preview PNG and
    /// a result file under root.
    /// </summary>
    void VerifyLobbyExperience() {
        var screen=WinForms.Screen.AllScreens.First();
        var area=screen.WorkingArea;
        // Slots are fractions of the monitor. The first spans x 0 to .35 and the second starts at
        // .40, which leaves a .05 gap. Validate must accept this pair, reject a duplicate of the
        // first, and reject an unknown monitor name.
        var first=new LayoutSlot{Monitor=screen.DeviceName,X=0,Y=0,Width=.35,Height=.45,LockAspect=false};
        var second=new LayoutSlot{Monitor=screen.DeviceName,X=.40,Y=0,Width=.35,Height=.45,LockAspect=false};
        if(LobbyDesignEditor.Validate(new[]{first,second}).Length>0) throw new Exception("Valid lobby design rejected");
        if(LobbyDesignEditor.Validate(new[]{first,first.Copy()}).Length==0) throw new Exception("Overlapping lobby design accepted");
        if(LobbyDesignEditor.Validate(new[]{new LayoutSlot{Monitor="disconnected",Width=.4,Height=.5}}).Length==0) throw new Exception("Disconnected lobby monitor accepted");
        state.Preferences.LobbyDesigns=new[]{new LobbyDesign{Name="Torneos · Dos lugares",Kind="Torneo",Slots=new[]{first,second}},new LobbyDesign{Name="Salas · Principal",Kind="Sala",Slots=new[]{first.Copy()}}};
        state.Preferences.LobbyTournamentProfile=state.Preferences.LobbyDesigns[0].Name; state.Preferences.LobbyRoomProfile=state.Preferences.LobbyDesigns[1].Name; state.Preferences.LobbyLayout="profile";
        // Negative fixture handles: two tournament lobbies, one pending window and one room lobby.
        state.Lobbies=new[]{
            new LobbyWindow{Handle=-11,Room="GG",Kind="Torneo",Title="$108 Satellite to GGMasters High Rollers $1,050, 3 Seats",Selected=true},
            new LobbyWindow{Handle=-12,Room="PokerStars",Kind="Torneo",Title="Tournament #123456 · Lobby",Selected=true},
            new LobbyWindow{Handle=-13,Room="GG",Kind="Pendiente",Title="GG · Ventana sin título"},
            new LobbyWindow{Handle=-14,Room="CoinPoker",Kind="Sala",Title="CoinPoker Lobby"}};
        ShowLobbyPanel(); UpdateLayout();
        // The starting section must list only the tournament design and show just the two
        // tournament fixtures.
        if(lobbyProfileChoice.Items.Count!=1 || VisibleLobbies().Length!=2) throw new Exception("Lobby profile and kind separation failed");
        // Section 2 must show only the pending window and hide the design tools.
        lobbySections.SelectedIndex=2; UpdateLayout();
        if(VisibleLobbies().Length!=1 || lobbyDesignTools.Visibility!=Visibility.Collapsed) throw new Exception("Unclassified lobby controls failed");
        lobbySections.SelectedIndex=0; UpdateLayout();
        var editor=new LobbyDesignEditor(this,"Torneo",state.Preferences.LobbyDesigns[0],_=>{}); editor.Show(); editor.UpdateLayout();
        // Renders the editor at its laid-out size, rounded up, at 96 DPI.
        var image=new RenderTargetBitmap((int)Math.Ceiling(editor.ActualWidth),(int)Math.Ceiling(editor.ActualHeight),96,96,PixelFormats.Pbgra32); image.Render(editor);
        var encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image));
        using(var stream=File.Create(Path.Combine(root,"orbita-lobby-editor-preview.png"))) encoder.Save(stream);
        editor.Close();
        // Reached only when every earlier check passed.
        File.WriteAllText(Path.Combine(root,"orbita-lobby-experience-validation.txt"),"PASS: independent room/tournament profiles, unclassified windows, editor rendering, overlapping and disconnected-monitor rejection. Fixture titles only; no poker clients moved.");
    }
    UIElement BuildLanguageSettings()
    {
        var panel=new StackPanel{Margin=new Thickness(0,0,0,20)};
        panel.Children.Add(Text("Idioma de Órbita",16,"#EAE2FA",true));
        // The item order Spanish, English, Portuguese maps to the codes es, en and pt. Any other
        // current code selects Spanish.
        languageChoice.Items.Add("Español");languageChoice.Items.Add("English");languageChoice.Items.Add("Português");
        languageChoice.SelectedIndex=OrbitaLanguage.Code=="en"?1:OrbitaLanguage.Code=="pt"?2:0;
        languageChoice.Margin=new Thickness(0,8,0,14);panel.Children.Add(languageChoice);
        panel.Children.Add(Btn("Aplicar idioma",()=>{
            // The preference is set before ApplyLanguage reads it, and it is saved afterwards.
            state.Preferences.Language=languageChoice.SelectedIndex==1?"en":languageChoice.SelectedIndex==2?"pt":"es";
            ApplyLanguage();UpdateShortcutInputs();SavePrefs();
        },true));
        panel.Children.Add(new TextBlock{Text="Elegí el idioma y pulsá Guardar preferencias. Se aplica a la app y se conserva al reiniciar.",TextWrapping=TextWrapping.Wrap,Foreground=B("#A99DB7")});
        return panel;
    }
    void ApplyLanguage()
    {
        OrbitaLanguage.Set(state.Preferences.Language);
        // Gives WPF the matching culture for language-dependent formatting.
        Language=System.Windows.Markup.XmlLanguage.GetLanguage(OrbitaLanguage.Culture.Name);
        UpdateShortcutInputs();
        // Clearing sessionViewKey forces RenderRows to redraw. In history mode it redraws the
        // chosen entry's session, otherwise the current one.
        sessionViewKey="";RenderRows(historyMode?(historyChoice.SelectedItem as HistoryEntry)?.Session:sessionStore.Current);
        RenderBalanceRows();DrawBalanceChart();
        DrawUsageChart();
        TranslatePresentation(true);
        // A verification window has a tray icon without a menu.
        if(tray.ContextMenuStrip!=null)foreach(WinForms.ToolStripItem item in tray.ContextMenuStrip.Items)
        {
            // The untranslated text is stored in Tag on the first pass, so each later switch
            // translates from it rather than from an earlier translation. For example, after
            // es→en→pt the item still translates from its Spanish text.
            string name=item.Tag as string??item.Text??"";item.Tag=name;item.Text=OrbitaLanguage.T(name);
        }
    }
}
