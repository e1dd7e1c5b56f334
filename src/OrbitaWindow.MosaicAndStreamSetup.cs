/*
 * Drives a multi-table mosaic in OBS or Streamlabs, and a three-step streaming setup walkthrough.
 * The mosaic actions (prepare, show, return) are each wrapped in BeginMosaic/EndMosaic, which
 * require a live connection and no other running operation. Each action checks the chosen tables
 * again with ValidateMosaicTables before passing the profile to MosaicDriver. Preparing records
 * one MosaicWatch per slot, and CheckMosaicClosed later walks those watches to hide slots whose
 * window closed, minimized or changed process. The walkthrough keeps its progress in a JSON file
 * under root and reads it again each time it is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
public sealed partial class OrbitaWindow : Window
{
    /// <summary>
    /// Each chosen table must still be a live, non-minimized window listed in state.Tables, with
    /// the same identity it had when chosen. Otherwise an IOException is thrown. An empty array
    /// passes.
    /// </summary>
    void ValidateMosaicTables(MosaicTableChoice[] tables)
    {
        foreach(var table in tables){var handle=new IntPtr(table.Handle);
            if(!MesaNative.IsWindow(handle)||IsIconic(handle)||!state.Tables.Any(t=>t.Handle==table.Handle)||WindowObsIdentity(handle)!=table.Identity)throw new IOException("Una mesa se cerró, minimizó o cambió su título. Actualizá las mesas y prepará de nuevo.");
            // Counts distinct handles in state.Tables whose identity equals this table's. Two
            // windows with the same identity give a count of 2 and reject the whole selection.
            // Identity lookups that throw count as non-matching.
            if(state.Tables.Select(t=>t.Handle).Distinct().Count(handle=>{try{return WindowObsIdentity(new IntPtr(handle))==table.Identity;}catch{return false;}})!=1)throw new IOException("Hay mesas con la misma identidad. El mosaico no puede distinguirlas con seguridad.");
        }
    }
    /// <summary>
    /// Returns false and changes nothing when disconnected or when another broadcast or mosaic
    /// operation runs. A true result must be paired with EndMosaic, which every caller does in
    /// finally.
    /// </summary>
    bool BeginMosaic(){if(obs?.Connected!=true){MosaicStatus("Conectá OBS o Streamlabs en Preferencias → Streaming.",true);return false;}
        if(obsBusy||mosaicBusy){MosaicStatus("Esperá a que termine la operación de transmisión.",true);return false;}
        mosaicBusy=true;SetBroadcastBusy(true);mosaicCopy.IsEnabled=mosaicActions.IsEnabled=false;return true;}
    void EndMosaic(){mosaicBusy=false;SetBroadcastBusy(false);mosaicCopy.IsEnabled=mosaicActions.IsEnabled=true;}
    async Task PrepareMosaicCore()
    {
        // Prepared is cleared before the driver runs, so a failure partway leaves the profile
        // marked unprepared.
        var profile=MosaicProfile();var selected=SelectedMosaicTables();ValidateMosaicTables(selected);ReadMosaicArea(profile,false);
        profile.Prepared=false;MosaicStatus($"Preparando {profile.Count} capturas independientes en {BroadcastName}…");
        // A Streamlabs connection drops its previously prepared area before the new layout is
        // built.
        if(obs is StreamlabsConnection streamlabs)streamlabs.ClearPreparedArea();
        // Both callbacks validate the tables again during the driver's work. The size callback
        // returns the visible width and height of slot i, e.g. Left 100, Right 900, Top 50, Bottom
        // 650 gives (800, 600).
        await new MosaicDriver(obs!).Prepare(profile,selected.Select(t=>t.Identity).ToArray(),obsOptions.Source,()=>ValidateMosaicTables(selected),i=>{ValidateMosaicTables(selected);var r=MesaNative.VisibleRect(new IntPtr(selected[i].Handle));return (r.Right-r.Left,r.Bottom-r.Top);});
        SaveMosaicSettings();mosaicSceneLabel.Text=$"{BroadcastName} · Escena: {profile.TargetScene}";
        // Old watches for this provider and profile token are removed first, so re-preparing does
        // not duplicate them. The process id is stored so a handle later reused by another process
        // is noticed.
        mosaicWatches.RemoveAll(w=>w.Provider==BroadcastName&&w.Profile.Token==profile.Token);for(int i=0;i<selected.Length;i++){GetWindowThreadProcessId(new IntPtr(selected[i].Handle),out var pid);mosaicWatches.Add(new MosaicWatch{Profile=profile,Slot=i,Handle=selected[i].Handle,Pid=pid,Provider=BroadcastName});}
        DrawMosaicPreview();MosaicStatus(profile.Showing?"Mosaico actualizado en la misma escena. Cámara, banners y overlays se conservan.":"Mosaico preparado. Cámara, banners y overlays se conservan. Pulsá Mostrar mosaico para verlo en esta misma escena.");
    }
    async void PrepareMosaic()
    {
        // Confirmation is asked only when the profile is already prepared, and No is the default
        // button.
        if(MosaicProfile().Prepared&&System.Windows.MessageBox.Show(this,"Rehacer la distribución puede cambiar las posiciones y tamaños de sus capturas. Para cambiar solo las mesas, usá Aplicar mesas sin mover capturas. ¿Rehacer?","Distribución del mosaico",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
        if(!BeginMosaic())return;try{await PrepareMosaicCore();}catch(Exception ex){MosaicStatus(ex.Message,true);}finally{EndMosaic();}
    }
    async void ShowMosaicOutput()
    {
        if(!BeginMosaic())return;
        // Showing needs a prepared profile that also has watches for the current provider.
        try{var p=MosaicProfile();if(!p.Prepared||!mosaicWatches.Any(w=>w.Profile.Token==p.Token&&w.Provider==BroadcastName))throw new IOException("Prepará el mosaico antes de mostrarlo.");
            // The selection must list the same identities as p.Windows, in the same order, and no
            // slot of this profile may have been hidden.
            var tables=SelectedMosaicTables();ValidateMosaicTables(tables);if(!tables.Select(t=>t.Identity).SequenceEqual(p.Windows)||mosaicWatches.Any(w=>w.Profile.Token==p.Token&&w.Hidden))throw new IOException("Las mesas cambiaron. Prepará el mosaico de nuevo.");
            // Other profiles showing in the same target scene are returned first, so only this
            // mosaic occupies that scene.
            var driver=new MosaicDriver(obs!);foreach(var other in MosaicSettings().Profiles.Where(x=>x.Token!=p.Token&&x.Showing&&x.TargetScene==p.TargetScene))await driver.Return(other);
            // Settings are saved on success and in the catch as well, so a partial show or return
            // is still written.
            await driver.Show(p);SaveMosaicSettings();MosaicStatus("Mosaico visible en la misma escena. Cámara, banners y overlays conservan sus lugares.");
        }catch(Exception ex){SaveMosaicSettings();MosaicStatus(ex.Message,true);}finally{EndMosaic();}
    }
    async void ReturnFromMosaic()
    {
        if(!BeginMosaic())return;
        // Every profile marked Showing is returned, not just the current one.
        try{var driver=new MosaicDriver(obs!);foreach(var p in MosaicSettings().Profiles.Where(x=>x.Showing))await driver.Return(p);SaveMosaicSettings();MosaicStatus("Captura individual restaurada. La escena y los overlays siguen iguales.");}
        catch(Exception ex){SaveMosaicSettings();MosaicStatus(ex.Message,true);}finally{EndMosaic();}
    }
    /// <summary>
    /// Does nothing when disconnected. It first refreshes showing profiles whose sizes are
    /// provisional, saving and redrawing only when the driver reports true.
    /// </summary>
    async Task CheckMosaicClosed()
    {
        if(obs?.Connected!=true)return;
        foreach(var p in MosaicSettings().Profiles.Where(p=>p.Showing&&p.ProvisionalSizes)){if(await new MosaicDriver(obs!).RefreshDimensions(p)){SaveMosaicSettings();DrawMosaicPreview();}
        }
        // The watch list is copied before the loop. A watch whose Hide call throws keeps Hidden
        // false, so it is tried again on the next check.
        foreach(var watch in mosaicWatches.Where(w=>w.Provider==BroadcastName&&!w.Hidden).ToArray()){
            var handle=new IntPtr(watch.Handle);GetWindowThreadProcessId(handle,out var pid);
            if(!MesaNative.IsWindow(handle)||pid!=watch.Pid||IsIconic(handle)){try{await new MosaicDriver(obs!).Hide(watch.Profile,watch.Slot);watch.Hidden=true;MosaicStatus($"Se ocultó el lugar {watch.Slot+1} porque su mesa se cerró o minimizó. Elegí un reemplazo y actualizá el mosaico.",true);}catch(Exception ex){MosaicStatus($"No se pudo ocultar una mesa cerrada: {ex.Message}",true);}}
        }
    }
    /// <summary>
    /// Always completes with null.
    /// </summary>
    Task<string?> IndividualSceneWhileMosaic() => Task.FromResult<string?>(null);
    void HideStreamMosaic(){mosaicPanel.Visibility=Visibility.Collapsed;if(mosaicNav!=null)mosaicNav.Background=Brushes.Transparent;}
    /// <summary>
    /// Other panels are collapsed and their nav highlights cleared. The profile is reloaded when
    /// the mosaic UI was built for another provider; otherwise only the table list is refreshed.
    /// </summary>
    void ShowStreamMosaic(){HideStudy();session.Visibility=settings.Visibility=sessionPanel.Visibility=lobbyPanel.Visibility=Visibility.Collapsed;sessionNav!.Background=settingsNav!.Background=panelNav!.Background=lobbyNav!.Background=studyNav.Background=Brushes.Transparent;mosaicPanel.Visibility=Visibility.Visible;mosaicNav!.Background=B("#2C2541");pageTitle.Text="Varias mesas, en tu escena.";pageSubtitle.Text="Prepará un mosaico sin cambiar la captura individual.";pageEyebrow.Text="MOSAICO · OBS · STREAMLABS";if(mosaicUiProvider!=BroadcastName)LoadMosaicProfile();else RefreshMosaicTables(true);UpdatePreviews();}
    string StreamingSetupPath=>Path.Combine(root,"streaming-recorrido.json");
    /// <summary>
    /// A missing file, unreadable JSON or a null result all give a fresh default setup.
    /// </summary>
    OriginalStreamSetup ReadStreamSetup(){try{return File.Exists(StreamingSetupPath)?JsonSerializer.Deserialize<OriginalStreamSetup>(File.ReadAllText(StreamingSetupPath))??new():new();}catch{return new();}}
    /// <summary>
    /// The JSON is written to a .tmp file, then moved over the target, so a reader never sees a
    /// half-written file.
    /// </summary>
    void SaveStreamSetup(OriginalStreamSetup value){Directory.CreateDirectory(root);var temp=StreamingSetupPath+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(value));File.Move(temp,StreamingSetupPath,true);}
    /// <summary>
    /// A finished walkthrough starts over from a new state; an unfinished one resumes at its saved
    /// step.
    /// </summary>
    void StartStreamSetup(){var s=ReadStreamSetup();if(s.Completed)s=new();s.Paused=false;SaveStreamSetup(s);ShowStreamSetup();}
    /// <summary>
    /// Step is clamped to 0..2, so a saved 5 shows "Paso 3 de 3" and a negative value shows the
    /// first step.
    /// </summary>
    void ShowStreamSetup(){workspaceNavKey="";var s=ReadStreamSetup();s.Step=Math.Clamp(s.Step,0,2);BeginWorkspace("stream","Prepará tu transmisión, paso a paso.",$"Paso {s.Step+1} de 3 · podés continuar después sin perder tus datos.");
        string[] titles={"1 · Conectá tu programa","2 · Elegí cómo mostrar las mesas","3 · Comprobá la salida"};string[] help={"Podés usar OBS Studio o Streamlabs Desktop. Elegí tu programa, conectalo y seleccioná la Captura de ventana dedicada a mesas.","Abrí las mesas y elegí una para mostrar. Si querés varias juntas, seleccioná Principal grande y miniaturas y completá los lugares libres.","Revisá que la mesa correcta esté en la salida Programa. Tu cámara, banners y overlays deben conservar sus lugares. No hace falta iniciar una transmisión."};
        var actions=WorkspaceActions(s.Step==0?("Conectar OBS / Streamlabs",OpenStreamingSettings):s.Step==1?("Elegir mesas del stream",ShowStreamMosaic):("Ver salida del stream",ShowStreamingWorkspace));
        var notice=Text("",12,"#E7B766");var confirmed=new CheckBox{Content="Comprobé en mi programa que se ve la mesa correcta y se escucha lo esperado",Margin=new Thickness(0,8,0,16)};
        // Each step has its own gate. Step 0 needs a connection and a capture source. Step 1 needs
        // obsShown nonzero or a showing profile. Step 2 needs the checkbox. The lambda mutates the
        // captured s, saves it and renders again; finishing sets Completed and opens the streaming
        // workspace.
        var next=Btn(s.Step<2?"Continuar":"Finalizar configuración",() =>{if(s.Step==0&&(obs?.Connected!=true||string.IsNullOrWhiteSpace(obsOptions.Source))){notice.Text="Primero conectá el programa y elegí la fuente de captura.";return;}if(s.Step==1&&obsShown==0&&!MosaicSettings().Profiles.Exists(p=>p.Showing)){notice.Text="Mostrá una mesa o aplicá el mosaico para continuar.";return;}if(s.Step==2&&confirmed.IsChecked!=true){notice.Text="Comprobá la salida en OBS o Streamlabs y marcá la casilla.";return;}if(s.Step<2)s.Step++;else{s.Completed=true;s.Paused=false;}SaveStreamSetup(s);if(s.Completed)ShowStreamingWorkspace();else ShowStreamSetup();});
        // Continuing later marks the setup paused and saves it, keeping the current step.
        var content=new List<UIElement>{actions};if(s.Step==2)content.Add(confirmed);content.Add(notice);content.Add(next);content.Add(Btn("Continuar después",() =>{s.Paused=true;SaveStreamSetup(s);ShowHomeWorkspace();},false));
        workspaceBody.Children.Add(WorkspaceCard(titles[s.Step],help[s.Step],content.ToArray()));
    }
    /// <summary>
    /// Replaces studyRecords and the selection with two sample captures sharing one file, and
    /// selects only the first. UpdateLayout makes the rows, button state and count text current
    /// before the check. The check throws unless there are two rows, the delete button is enabled
    /// and the count starts with "1 ". On success it writes a PASS marker file in root.
    /// </summary>
    void VerifyStudyDeletionUI()
    {
        studyRecords=new(){new StudyCapture{Id="preview-a",File=Path.Combine(root,"capture-fixture.png"),Room="PokerStars",Title="Captura de ejemplo · River",Note="Revisar esta mano después de la sesión."},new StudyCapture{Id="preview-b",File=Path.Combine(root,"capture-fixture.png"),Room="GG",Title="Captura de ejemplo · Flop"}};studySelected.Clear();studySelected.Add("preview-a");ShowStudyPanel();UpdateLayout();
        if(studyRows.Children.Count!=2||!studyDeleteSelected.IsEnabled||!studySelectionCount.Text.StartsWith("1 "))throw new Exception("Capture deletion selection is inaccessible");
        File.WriteAllText(Path.Combine(root,"study-deletion-ui-validation.txt"),"PASS: two capture cards, independent selected state, enabled batch action and selection count.");
    }
    /// <summary>
    /// Study captures are stored as JSON beside the walkthrough file in root.
    /// </summary>
    string StudyPath=>Path.Combine(root,"orbita-estudio.json");
}
