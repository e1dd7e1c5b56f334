/*
 * Builds and runs a page for marking moments in a live broadcast and lining them up with the
 * published video. BuildStreamMoments loads the moment book from disk and lays out the panel.
 * MarkStreamMoment asks the connected broadcast program for its stream status, turns the reply
 * into a mark through StreamMomentRules and saves the book. Edits to notes, offsets, lookback and
 * deletions change the in-memory book first, then save, and put the old value back if saving
 * throws. SaveMomentBook refuses to write once loading has failed, and momentChoiceSync silences
 * the run selector while it is refilled. VerifyStreamMoments is a self-check against mock sockets
 * that writes a text report and a screenshot.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

public sealed partial class OrbitaWindow
{
    void BuildStreamMoments(Grid body, StackPanel nav)
    {
        // A load failure sets momentLoadFailed rather than starting an empty book. From then on
        // SaveMomentBook throws and MarkStreamMoment refuses to mark, so an unreadable file is
        // never replaced.
        try { momentBook = StreamMomentRules.Load(MomentBookPath); }
        catch { momentLoadFailed = true; momentMessage.Text = "No se pudo leer el archivo de momentos. No se sobrescribirá; conservá una copia y solicitá ayuda."; }
        streamMomentsNav = NavBtn("moments", "Momentos", ShowStreamMoments); streamMomentsNav.Background = Brushes.Transparent;
        streamMomentsNav.ToolTip = "Momentos del stream · Marcas para encontrar después en el video";
        // Places the Moments button just after the tournament grid button. If that button is not
        // in nav, IndexOf returns -1 and the insert lands at position 0.
        nav.Children.Insert(nav.Children.IndexOf(tournamentGridNav) + 1, streamMomentsNav); body.Children.Add(streamMomentsPanel);
        var c = new StackPanel { Margin = new Thickness(0,8,16,0) }; streamMomentsPanel.Children.Add(new ScrollViewer{Content=c,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        c.Children.Add(BuildReplayControls());
        c.Children.Add(Text("Guardá el minuto. Encontrá el momento.",23,"#D8C5FF",true));
        c.Children.Add(new TextBlock{Text="Marca el tiempo de la emisión de OBS o Streamlabs. No graba video ni conecta cuentas de plataformas. Si el video publicado tiene recortes o cortes, ajustá su desfase.",TextWrapping=TextWrapping.Wrap,Foreground=B("#ACB4C8"),Margin=new Thickness(0,12,0,16)});
        var actions=new WrapPanel();
        actions.Children.Add(Btn("Marcar momento",()=>MarkStreamMoment(),true));
        actions.Children.Add(Btn("Conectar OBS / Streamlabs",()=>{ShowPage(true);SetAdvancedTools(true);if(settingsTabs!=null)settingsTabs.SelectedIndex=5;}));
        // The flag lasts until a mark is saved successfully, because MarkStreamMoment clears it
        // only after SaveMomentBook returns. A failed mark leaves the split pending.
        actions.Children.Add(Btn("Separar próximo tramo",()=>{splitNextMoment=true;momentMessage.Text="La próxima marca creará un tramo separado, con su propio desfase. Úsalo si hubo un corte en el video.";}));
        c.Children.Add(actions); c.Children.Add(new TextBlock{Text="Atajo inicial: Ctrl + Alt + M · Podés cambiarlo en Preferencias → Atajos. No hace falta abrir esta pantalla para marcar.",TextWrapping=TextWrapping.Wrap,Foreground=B("#A49BB7"),Margin=new Thickness(0,4,0,8)}); c.Children.Add(momentMessage);
        c.Children.Add(Text("Transmisión o tramo",12,"#EDEAF5")); momentRunChoice.Margin=new Thickness(0,8,0,16); c.Children.Add(momentRunChoice);
        // While RefreshMomentChoices clears and refills the items, momentChoiceSync is true. This
        // keeps the transient selection changes from overwriting selectedMomentRun or rendering
        // the cards several times.
        momentRunChoice.SelectionChanged += (_,_)=>{if(momentChoiceSync)return;selectedMomentRun=momentRunChoice.SelectedItem as StreamMomentRun;RenderMomentRows();};
        var sync=new StackPanel{};sync.Children.Add(Text("Anticipación para las próximas marcas (segundos)",12,"#EDEAF5"));
        var beforeRow=new WrapPanel{Margin=new Thickness(0,8,0,8)};momentBefore.Margin=new Thickness(0,0,10,10);beforeRow.Children.Add(momentBefore);
        // Accepts 0 to 600 seconds. The prior value is kept so that a failed save restores the
        // book, and memory does not drift from the file on disk.
        beforeRow.Children.Add(Btn("Guardar anticipación",()=>{if(!int.TryParse(momentBefore.Text,out var before)||before<0||before>600){momentMessage.Text="Ingresá entre 0 y 600 segundos.";return;}var prior=momentBook.BeforeSeconds;momentBook.BeforeSeconds=before;try{SaveMomentBook();momentMessage.Text="Anticipación guardada para las próximas marcas.";}catch(Exception ex){momentBook.BeforeSeconds=prior;momentMessage.Text=ex.Message;}}));
        sync.Children.Add(beforeRow);
        sync.Children.Add(Text("Desfase de este tramo en el video (segundos, positivo o negativo)",12,"#EDEAF5"));var row=new WrapPanel{Margin=new Thickness(0,8,0,0)};momentOffset.Margin=new Thickness(0,0,10,10);row.Children.Add(momentOffset);row.Children.Add(Btn("Aplicar al tramo",ApplyMomentOffset));row.Children.Add(Btn("Exportar marcas",ExportStreamMoments));sync.Children.Add(row);
        sync.Children.Add(new TextBlock{Text="Ejemplo: si la marca dice 01:00:00 y en el video ocurre a 00:59:50, aplicá −10. Solo afecta al tramo elegido. La hora original nunca se modifica.",TextWrapping=TextWrapping.Wrap,Foreground=B("#A49BB7"),Margin=new Thickness(0,2,0,16)});
        c.Children.Add(new Expander{Header="Ajustar anticipación y sincronizar con el video",Content=sync,Margin=new Thickness(0,0,0,18)});
        var exportRow=new WrapPanel();exportRow.Children.Add(Btn("Exportar marcas de este tramo",ExportStreamMoments));c.Children.Add(exportRow);
        c.Children.Add(momentRows);RefreshMomentChoices();
    }
    /// <summary>
    /// Every save in this page goes through here, so the momentLoadFailed guard covers notes,
    /// offsets, lookback, deletions and new marks alike.
    /// </summary>
    void SaveMomentBook(){if(momentLoadFailed)throw new IOException("El archivo de momentos no pudo leerse. No se sobrescribió.");StreamMomentRules.Save(MomentBookPath,momentBook);}
    void RefreshMomentChoices()
    {
        momentChoiceSync=true;
        try
        {
            // Runs are listed newest first by reversing the stored order. The stored order itself
            // is left unchanged for Runs.LastOrDefault and for export.
            momentRunChoice.Items.Clear(); foreach(var run in momentBook.Runs.AsEnumerable().Reverse())momentRunChoice.Items.Add(run);
            // When nothing is selected yet, the last stored run (the newest) is selected. The
            // lookback box is reloaded from the book each time.
            selectedMomentRun??=momentBook.Runs.LastOrDefault();momentRunChoice.SelectedItem=selectedMomentRun;momentBefore.Text=momentBook.BeforeSeconds.ToString();
        }finally{momentChoiceSync=false;}
        // Called after the finally block so that rendering happens once, with momentChoiceSync
        // already false.
        RenderMomentRows();
    }
    void RenderMomentRows()
    {
        // With no run selected the offset box shows 0, so the box never keeps a previous run's
        // value.
        momentRows.Children.Clear();momentOffset.Text=(selectedMomentRun?.OffsetSeconds??0).ToString();
        if(selectedMomentRun==null){momentRows.Children.Add(Text("Todavía no hay marcas. Conectá el programa de transmisión y marcá un momento mientras esté emitiendo.",14,"#A9B3C8"));return;}
        // Cards are numbered from 1 in the run's stored order, and the numbering restarts on every
        // render.
        var count=0;foreach(var marker in selectedMomentRun.Moments)
        {
            // The heading shows the offset-adjusted video time. In the self-check a raw 6,138,000
            // ms mark (01:42:18) with offset -10 shows Video 01:42:08, with review from 01:41:08.
            var card=new StackPanel();card.Children.Add(Text("Momento "+(++count)+" · Video "+StreamMomentRules.Time(StreamMomentRules.Video(selectedMomentRun,marker)),18,"#E8DDF8",true));
            card.Children.Add(Text("Revisar desde "+StreamMomentRules.Time(StreamMomentRules.Review(selectedMomentRun,marker))+" · Tiempo original "+StreamMomentRules.Time(marker.Milliseconds)+" · "+selectedMomentRun.Provider,12,"#A9B3C8"));
            card.Children.Add(Text("Nota opcional",12,"#A9B3C8"));var note=new TextBox{Text=marker.Note,MaxLength=1000,MinHeight=42,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,10)};
            // The note is saved when the field loses keyboard focus. If saving fails the marker
            // gets its old note back, but the text box keeps the typed text until the next render.
            note.ToolTip="Nota opcional: mano importante, reacción, mesa final… Se guarda al salir del campo.";note.LostKeyboardFocus+=(_,_)=>{var prior=marker.Note;marker.Note=note.Text;try{SaveMomentBook();}catch(Exception ex){marker.Note=prior;momentMessage.Text=ex.Message;}};card.Children.Add(note);
            // Copies the adjusted video time, not the raw stream time. Clipboard access can throw
            // when another program holds the clipboard, so any failure only sets a message.
            var actions=new WrapPanel();actions.Children.Add(Btn("Copiar tiempo",()=>{try{Clipboard.SetText(StreamMomentRules.Time(StreamMomentRules.Video(selectedMomentRun,marker)));momentMessage.Text="Tiempo del video copiado.";}catch{momentMessage.Text="No se pudo copiar el tiempo.";}}));
            // The run is captured as owner before the modal question so the removal and the
            // rollback act on the same list. The index is kept so a failed save puts the marker
            // back in its original position.
            actions.Children.Add(Btn("Eliminar marca",()=>{var owner=selectedMomentRun;if(MessageBox.Show(this,"¿Eliminar esta marca? El video no se modifica.","Momentos del stream",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;var index=owner.Moments.IndexOf(marker);owner.Moments.Remove(marker);try{SaveMomentBook();RefreshMomentChoices();}catch(Exception ex){owner.Moments.Insert(index,marker);momentMessage.Text=ex.Message;}}));
            card.Children.Add(actions);var panel=new Border{Background=B("#191E2B"),BorderBrush=B("#363047"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Padding=new Thickness(18),Margin=new Thickness(0,0,0,12),Child=card};momentRows.Children.Add(panel);
        }
    }
    void ApplyMomentOffset()
    {
        if(selectedMomentRun==null)return;
        // The offset must parse as an integer within plus or minus one day in seconds. Text that
        // does not parse and values out of range leave the run untouched.
        if(!int.TryParse(momentOffset.Text,out var offset)||offset is < -86400 or > 86400){momentMessage.Text="Ingresá un desfase en segundos entre −86400 y 86400.";return;}
        // Only OffsetSeconds changes; each marker's Milliseconds stays as recorded. On success the
        // cards are re-rendered so every Video and review time uses the new offset.
        var prior=selectedMomentRun.OffsetSeconds;selectedMomentRun.OffsetSeconds=offset;try{SaveMomentBook();RenderMomentRows();momentMessage.Text="Desfase aplicado a este tramo. Los tiempos originales se conservan.";}
        catch(Exception ex){selectedMomentRun.OffsetSeconds=prior;momentMessage.Text=ex.Message;}
    }
    void ExportStreamMoments()
    {
        if(selectedMomentRun==null)return;
        // The suggested name comes from the run's origin converted to local time. The export
        // therefore names the file after when the stream started, not after when it is saved.
        var dialog=new SaveFileDialog{FileName="Orbita-Momentos-"+selectedMomentRun.OriginUtc.ToLocalTime().ToString("yyyy-MM-dd-HHmm")+".txt",Filter="Texto (*.txt)|*.txt"};
        if(dialog.ShowDialog(this)!=true)return;
        // Write errors of any kind end here and show one generic message; the book is not touched.
        try{File.WriteAllText(dialog.FileName,StreamMomentRules.Export(selectedMomentRun));momentMessage.Text="Marcas exportadas.";}catch{momentMessage.Text="No se pudo exportar el archivo.";}
    }
    async void MarkStreamMoment()
    {
        // Blocks a second mark while one is pending or while another broadcast request holds
        // obsBusy. This matters because the shortcut can fire again before the awaited request
        // returns.
        if(momentBusy||obsBusy){CaptureFeedback("El programa de transmisión está ocupado. Intentá marcar de nuevo.");return;}
        if(obs?.Connected!=true){momentMessage.Text="Conectá OBS o Streamlabs desde Preferencias → Streaming. No hace falta elegir una fuente para marcar.";CaptureFeedback(momentMessage.Text);return;}
        if(momentLoadFailed){CaptureFeedback("No se pudo leer el archivo de momentos; no se guardó una marca.");return;}
        // The connection and provider name are captured before the await. The check after the
        // request can then detect a connection swapped in the meantime, and the saved provider
        // matches the one that answered.
        momentBusy=true;SetBroadcastBusy(true);var connection=obs;var provider=BroadcastName;
        try
        {
            // The observed time is taken right after the reply and passed to FromObs with the
            // status. In the self-check an inactive stream ends in the outer catch with the "No se
            // guardó" message, and no mark is kept.
            var status=await connection.Request("GetStreamStatus");var observed=DateTimeOffset.UtcNow;
            if(!ReferenceEquals(connection,obs))throw new IOException("La conexión cambió durante la marca. Intentá otra vez.");
            // The whole book is serialized before Add because Add may create a run as well as
            // append a marker. A failure in Add or in saving can then restore the book exactly.
            var mark=StreamMomentRules.FromObs(status,observed);var snapshot=JsonSerializer.Serialize(momentBook);
            try{selectedMomentRun=StreamMomentRules.Add(momentBook,provider,mark,splitNextMoment);SaveMomentBook();splitNextMoment=false;}
            catch{momentBook=JsonSerializer.Deserialize<StreamMomentBook>(snapshot)!;selectedMomentRun=momentBook.Runs.LastOrDefault();RefreshMomentChoices();throw;}
            // Streamlabs marks get an extra hint in the message, because their time comes from the
            // reported live start rather than a stream timer.
            RefreshMomentChoices();momentMessage.Text="Momento guardado · "+StreamMomentRules.Time(mark.Milliseconds)+" · "+provider+(connection is StreamlabsConnection?" · Tiempo desde el estado en vivo; revisá el desfase tras reconexiones.":"");
            CaptureFeedback(momentMessage.Text);
        }
        catch(Exception ex){momentMessage.Text="No se guardó la marca: "+ex.Message;CaptureFeedback(momentMessage.Text);}
        finally{momentBusy=false;SetBroadcastBusy(false);}
    }
    void HideStreamMoments(){streamMomentsPanel.Visibility=Visibility.Collapsed;if(streamMomentsNav!=null)streamMomentsNav.Background=Brushes.Transparent;}
    void ShowStreamMoments()
    {
        // Collapses every other page and clears their nav highlights before showing this one. The
        // cards are refreshed on each visit so marks taken from the shortcut elsewhere appear.
        HideStudy();sessionPanel.Visibility=lobbyPanel.Visibility=settings.Visibility=session.Visibility=Visibility.Collapsed;sessionNav.Background=settingsNav.Background=panelNav.Background=lobbyNav.Background=studyNav.Background=Brushes.Transparent;
        streamMomentsPanel.Visibility=Visibility.Visible;streamMomentsNav!.Background=B("#2C2541");pageTitle.Text="Momentos del stream.";pageSubtitle.Text="Marcá ahora. Encontralo después.";pageEyebrow.Text="MARCAS · NOTAS · TIEMPOS";RefreshMomentChoices();UpdatePreviews();
    }

    /// <summary>
    /// Throws on the first failed check; the report lists only the checks that passed before it. It
    /// writes its test book to MomentBookPath and replaces momentBook, obs and broadcastProvider on
    /// this window.
    /// </summary>
    internal void VerifyStreamMoments()
    {
        var report=Path.Combine(AppContext.BaseDirectory,"stream-moments-validation.txt");File.WriteAllText(report,"");
        void Check(bool ok,string name)
        {
            if(!ok)throw new InvalidOperationException("Fallo en "+name);
            File.AppendAllText(report,"OK "+name+Environment.NewLine);
        }
        var origin=DateTimeOffset.Parse("2026-10-24T14:00:00Z");
        // 6,138,000 ms is 6,138 s, which is 1 h, 42 min and 18 s, so Time must give 01:42:18.
        var book=new StreamMomentBook();var run=StreamMomentRules.Add(book,"OBS",new StreamMomentTime(6138000,origin,"OBS"),false);
        var moment=run.Moments.Single();Check(StreamMomentRules.Time(moment.Milliseconds)=="01:42:18","mark uses stream elapsed duration, not Orbita session clock");
        run.OffsetSeconds=-10;Check(StreamMomentRules.Time(StreamMomentRules.Video(run,moment))=="01:42:08" && StreamMomentRules.Time(StreamMomentRules.Review(run,moment))=="01:41:08" && moment.Milliseconds==6138000,"signed offset and lookback preserve raw timestamp");
        // Ten seconds later on the wall clock with elapsed time ten seconds further on, Add keeps
        // the mark in the same run.
        StreamMomentRules.Add(book,"OBS",new StreamMomentTime(6148000,origin.AddSeconds(10),"OBS"),false);Check(book.Runs.Count==1,"same ongoing stream stays grouped");
        // Elapsed time falling back to 1,000 ms means the stream clock restarted, so Add opens a
        // second run.
        StreamMomentRules.Add(book,"OBS",new StreamMomentTime(1000,origin.AddSeconds(20),"OBS"),false);Check(book.Runs.Count==2,"elapsed clock reset creates separate stream");
        // Passing true for the split argument forces a third run, even though the elapsed time
        // kept moving forward.
        StreamMomentRules.Add(book,"OBS",new StreamMomentTime(2000,origin.AddSeconds(21),"OBS"),true);Check(book.Runs.Count==3,"manual new segment isolates video offset");
        moment.Note="Mano importante";StreamMomentRules.Save(MomentBookPath,book);
        var reloaded=StreamMomentRules.Load(MomentBookPath);Check(reloaded.Runs[0].Moments[0].Note=="Mano importante" && reloaded.Runs[0].OffsetSeconds==-10,"notes offsets and raw marks survive reload");
        var export=StreamMomentRules.Export(run);Check(export.Contains("01:42:08") && export.Contains("01:42:18"),"export includes adjusted and original positions");
        // A 5,000 ms mark with a -10 s offset would review from a negative time, and Review must
        // return 0 instead.
        Check(StreamMomentRules.Review(new StreamMomentRun{OffsetSeconds=-10},new StreamMoment{Milliseconds=5000})==0,"negative review positions clamp at zero");
        ShortcutRules.Validate(ShortcutRules.Defaults());Check(ShortcutRules.Defaults()[9].Key==77u,"Ctrl Alt M shortcut assigned without duplicate defaults");
        momentBook=new StreamMomentBook();
        using(var mock=new ObsMockSocket())using(var connection=new ObsConnection(mock))
        {
            connection.Connect(4455,"secret").GetAwaiter().GetResult();obs=connection;obsOptions.Source="";
            // MarkStreamMoment is async void, so it is queued on the dispatcher and FlushPremiumUi
            // is called before each check reads the book.
            Dispatcher.BeginInvoke(MarkStreamMoment);FlushPremiumUi();
            Check(momentBook.Runs.Count==1 && momentBook.Runs[0].Moments[0].Milliseconds==6138000,"real mark action works over simulated OBS without capture source or local recording");
            mock.StreamActive=false;Dispatcher.BeginInvoke(MarkStreamMoment);FlushPremiumUi();
            Check(momentBook.Runs.Sum(x=>x.Moments.Count)==1 && momentMessage.Text.Contains("No se guardó"),"inactive stream saves no false timestamp");
            mock.StreamActive=true;mock.StreamReconnecting=true;Dispatcher.BeginInvoke(MarkStreamMoment);FlushPremiumUi();
            Check(momentBook.Runs.Sum(x=>x.Moments.Count)==1,"reconnecting OBS rejects marker");
            Check(mock.Requests.All(x=>x=="GetStreamStatus"),"marker makes only read-only stream status requests");
        }

        using(var mock=new StreamlabsMockSocket(false,true))using(var connection=new StreamlabsConnection(new StreamlabsRpc(mock,true)))
        {
            connection.Connect(59650,"fixture-token").GetAwaiter().GetResult();obs=connection;broadcastProvider="Streamlabs Desktop";
            Dispatcher.BeginInvoke(MarkStreamMoment);FlushPremiumUi();
            // The Streamlabs time is derived from the reported live start against the local clock.
            // It is therefore checked within a 5,000 ms window around one hour rather than
            // exactly.
            var runs=momentBook.Runs;Check(runs.Last().Provider=="Streamlabs" && Math.Abs(runs.Last().Moments[0].Milliseconds-3600000)<5000,"Streamlabs mark derives from reported live timestamp over local RPC");
            var saved=runs.Sum(x=>x.Moments.Count);
            mock.StreamingStatus="reconnecting";Dispatcher.BeginInvoke(MarkStreamMoment);FlushPremiumUi();
            Check(momentBook.Runs.Sum(x=>x.Moments.Count)==saved,"Streamlabs reconnect does not invent uptime");
            mock.StreamingStatus="live";mock.StreamingStatusTime="invalid";Dispatcher.BeginInvoke(MarkStreamMoment);FlushPremiumUi();
            Check(momentBook.Runs.Sum(x=>x.Moments.Count)==saved,"missing Streamlabs clock saves nothing");
            Check(mock.Calls.All(x=>x.EndsWith(".getModel")||x.EndsWith(".auth")),"Streamlabs markers do not start recording streaming or call platform APIs");
        }
        // With obs cleared, the remaining checks drive the page through its own buttons and
        // navigation only.
        obs=null;
        selectedMomentRun=momentBook.Runs.First();ShowStreamMoments();momentOffset.Text="-15";ApplyMomentOffset();
        Check(selectedMomentRun.OffsetSeconds==-15,"UI video offset saved");
        ShowPage(false);Check(streamMomentsPanel.Visibility==Visibility.Collapsed,"moments page hides when navigating to tables");
        ShowStreamMoments();Check(streamMomentsPanel.Visibility==Visibility.Visible,"sidebar opens moments page");
        SetSidebarCompact(true);Check(streamMomentsNav.Visibility==Visibility.Visible,"moments accessible in compact sidebar");SetSidebarCompact(false);
        UpdateLayout();
        // The screenshot uses the window's laid-out size at 96 DPI. UpdateLayout runs first so
        // ActualWidth and ActualHeight are current.
        var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(this);var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using(var output=File.Create(Path.Combine(AppContext.BaseDirectory,"stream-moments-preview.png")))encoder.Save(output);
    }

    /// <summary>
    /// MosaicCount falls back to 2 when the selected item is not an int. MosaicPath keeps separate
    /// mosaic files for Streamlabs and OBS.
    /// </summary>
    int MosaicCount=>mosaicCount.SelectedItem is int value?value:2;string MosaicPath=>Path.Combine(root,IsStreamlabs?"orbita-mosaico-streamlabs.json":"orbita-mosaico-obs.json");
}
