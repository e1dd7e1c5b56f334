/*
 * Dialogs for recording a tournament result, editing its details, reviewing tournaments recognized
 * from text or image words, and opening a separate OBS preview window. The result and detail
 * dialogs check every input first, and only then write to the Tournament, call Save() and
 * RefreshGrid(), and close. BuildImportDialog assigns the shared fields count, input, advanced,
 * importConfirm and preview, so BuildPreview, ConfirmImport and OpenImageParser work only after it
 * has run. OpenStreamPreview keeps at most one preview window open through the streamPreview
 * field.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
namespace OrbitaSchedule;
public partial class TournamentGridView : UserControl
{
    /// <summary>
    /// Returns the window without showing it. paid picks between entering winnings (taller layout
    /// with the ITM question and cash box) and simply marking the player out.
    /// </summary>
    internal Window BuildResultDialog(Tournament item, bool paid)
    {
        var dialog = Dialog(paid?"Cargar resultado y confirmar ITM":"Marcar afuera", 500, paid?650:440);
        var panel = new StackPanel{Margin=new Thickness(24)}; dialog.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        panel.Children.Add(T(item.Name,18));
        // A null PrizeItm maps to index -1, so nothing is preselected; true maps to 0 and false to
        // 1. The combo is always built because the save handler reads it, but it is only shown
        // when paid.
        var prize=new ComboBox{ItemsSource=new[]{"Sí, cobré premio por posición (ITM)","No, cobré solo bounties"},SelectedIndex=item.PrizeItm.HasValue?(item.PrizeItm.Value?0:1):-1,Tag="prize-itm"};
        if(paid){panel.Children.Add(Field("¿COBRASTE PREMIO POR TU POSICIÓN FINAL?",prize));panel.Children.Add(T("Los bounties por eliminar jugadores no cuentan como ITM. Indicá si entraste en premios y después cargá todo lo que cobraste.",12));}
        // When not paid the cash box starts from Amount(0) and is never shown. A Place of zero or
        // less shows an empty box.
        var cash=new TextBox{Text=Amount(paid?item.Cash:0),Tag="cash"}; var place=new TextBox{Text=item.Place>0?item.Place.ToString():"",Tag="place"};
        if(paid)panel.Children.Add(Field($"TOTAL COBRADO · {item.Currency} · PREMIOS + BOUNTIES",cash));
        panel.Children.Add(Field("PUESTO FINAL · OPCIONAL",place));
        var error=new TextBlock{Foreground=B("#FF9EA9"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)};
        panel.Children.Add(error);
        // Checks run in order: the ITM choice (only when paid), then the total through
        // ScheduleImport.Money (it must be above zero when paid), then the place (blank is
        // allowed, and "0" or "-2" are rejected). Fields change only after all checks pass. Not
        // paid forces Cash to 0 and PrizeItm to false, not null; a blank place is stored as 0.
        var save=Btn("Guardar resultado",()=>{if(paid&&prize.SelectedIndex<0){error.Text="Indicá si cobraste premio por posición o solamente bounties.";return;}if(!ScheduleImport.Money(cash.Text,out var total)||paid&&total<=0){error.Text="Ingresá el total cobrado. Podés usar punto o coma decimal.";return;}if(place.Text.Length>0&&(!int.TryParse(place.Text,out var value)||value<1)){error.Text="El puesto debe ser un número mayor que cero.";return;}item.Cash=paid?total:0;item.Place=int.TryParse(place.Text,out var parsedPlace)?parsedPlace:0;SetStatus(item,paid?"Cobré":"Afuera");item.PrizeItm=paid&&prize.SelectedIndex==0;Save();RefreshGrid();dialog.Close();feedback.Text="Resultado guardado: el total incluye bounties y el ITM solo premios por posición.";});save.Tag="save-result";save.Background=B("#8054E6");
        panel.Children.Add(save); return dialog;
    }
    /// <summary>
    /// Unlike the builder methods, this shows its own dialog modally and returns only after it
    /// closes.
    /// </summary>
    private void EditTournamentDetails(Tournament item)
    {
        var dialog=Dialog("Detalles del torneo",470,540);var panel=new StackPanel{Margin=new Thickness(24)};dialog.Content=panel;panel.Children.Add(T(item.Name,18));
        // A currency missing from this list leaves nothing selected, and saving then stores "USD".
        var currency=new ComboBox{ItemsSource=new[]{"USD","EUR","USDT","GBP","CAD","BRL"},SelectedItem=item.Currency};
        // The date is written in the same yyyy-MM-dd form the save handler parses exactly, so an
        // unedited date always round-trips.
        var date=new TextBox{Text=item.Date.ToString("yyyy-MM-dd")};var entries=new TextBox{Text=item.Entries.ToString()};
        panel.Children.Add(Field("MONEDA DEL TORNEO · CONVERSIÓN A USD SOLO EN EL RESUMEN",currency));panel.Children.Add(Field("FECHA · AAAA-MM-DD",date));panel.Children.Add(Field("ENTRADAS TOTALES · INCLUYE RECOMPRAS",entries));
        panel.Children.Add(T("El buy-in y el horario se editan directamente en la fila. El botón $ permite corregir el cobro y el puesto.",12));
        var error=new TextBlock{Foreground=B("#FF9EA9"),TextWrapping=TextWrapping.Wrap};panel.Children.Add(error);
        panel.Children.Add(Btn("Guardar detalles",()=>{
            // The date must match the format exactly under the invariant culture, and the entry
            // count must be a whole number of at least 1, so "0" or "1.5" are rejected.
            if(!DateTime.TryParseExact(date.Text,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var when)
             ||!int.TryParse(entries.Text,out var entryCount)||entryCount<1){
                error.Text="Revisá la fecha y la cantidad de entradas.";return;
            }
            item.Currency=currency.SelectedItem as string??"USD";item.Date=when;item.Entries=entryCount;
            Save();RefreshGrid();dialog.Close();
        }));
        dialog.ShowDialog();
    }
    /// <summary>
    /// The column-choosing button appears only when both imagePath and imageWords are given.
    /// </summary>
    internal Window BuildImportDialog(string text,string? imagePath=null,JsonElement? imageWords=null)
    {
        var dialog=Dialog("Revisar torneos reconocidos",900,680);var shell=new DockPanel{Margin=new Thickness(24)};dialog.Content=shell;
        var header=new StackPanel();header.Children.Add(T("Revisá los torneos antes de agregarlos",22));
        count=new TextBlock{Foreground=B("#C4AFDF"),Margin=new Thickness(0,0,0,14)};header.Children.Add(count);DockPanel.SetDock(header,Dock.Top);shell.Children.Add(header);
        var footer=new StackPanel();DockPanel.SetDock(footer,Dock.Bottom);shell.Children.Add(footer);
        input=new TextBox{Text=text,AcceptsReturn=true,Height=140,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,TextWrapping=TextWrapping.Wrap};
        advanced=new Expander{Header="Corregir el texto reconocido",Foreground=B("#B9A3D0"),Margin=new Thickness(0,12,0,8)};var advancedPanel=new StackPanel();advancedPanel.Children.Add(input);advanced.Content=advancedPanel;footer.Children.Add(advanced);
        // The button is created with an empty action so it can be placed before the preview
        // exists; its real handler is attached through Click when the dialog is finished.
        importConfirm=Btn("Agregar torneos",()=>{});importConfirm.Background=B("#8054E6");footer.Children.Add(importConfirm);
        var scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto};preview=new StackPanel();scroll.Content=preview;shell.Children.Add(scroll);
        if(imagePath!=null&&imageWords.HasValue)header.Children.Add(Btn("Elegir columnas / formato de otra sala",()=>OpenImageParser(imagePath,imageWords.Value)));
        advancedPanel.Children.Add(Btn("Volver a detectar torneos",()=>BuildPreview()));
        // BuildPreview runs once here so the dialog opens already showing the rows parsed from
        // text.
        importConfirm.Click+=(_,_)=>ConfirmImport();BuildPreview();return dialog;
    }
    // Rebuilds the review rows from the text: the same editors as the grid, without row actions.
    void BuildPreview()
    {
        // The editor list is replaced, not extended, so each re-detection starts fresh and
        // ConfirmImport sees only the latest rows.
        importEditors=[];preview.Children.Clear();
        foreach(var t in Store.Parse(input.Text))
        {
            var fields=CreateRowFields(t);importEditors.Add(fields);
            var row=new StackPanel{Margin=new Thickness(0,0,0,12)};row.Children.Add(RowInputs(fields,false));
            // The caption always starts with the currency; room and warning are appended with " ·
            // " only when non-empty, and a warning also turns the caption amber.
            row.Children.Add(new TextBlock{Text=t.Currency+(t.Room.Length>0?" · "+t.Room:"")+(t.ImportWarning.Length>0?" · "+t.ImportWarning:""),FontSize=11,Foreground=B(t.ImportWarning.Length>0?"#E8BC6D":"#A99ABC"),Margin=new Thickness(0,4,0,0)});
            preview.Children.Add(row);
        }
        // The same count line later carries any error message from ConfirmImport.
        count.Text=importEditors.Count==0?"No se reconocieron torneos. Corregí el texto o elegí las columnas.":$"{importEditors.Count} torneo(s) reconocidos. Revisá hora, nombre y buy-in antes de agregarlos.";
    }
    void ConfirmImport()
    {
        // Every row is read before any is added, so one bad row leaves the dialog open and the grid
        // unchanged.
        List<(Tournament item,string time,string name,decimal buyIn)> staged;
        // The first ReadRow exception stops staging, and its message replaces the count text.
        try{staged=importEditors.Select(ReadRow).ToList();}
        catch(Exception ex){count.Text=ex.Message;return;}
        foreach(var (t,time,name,buyIn) in staged)
        {
            // The rows join the current session; their warning only guided this review, and left in
            // place it would blank the buy-in in the grid.
            t.Time=time;t.Name=name;t.BuyIn=buyIn;t.SessionId=settings.CurrentSessionId;t.ImportWarning="";
            settings.Tournaments.Add(t);
        }
        Save();RefreshGrid();feedback.Text=staged.Count+" torneo(s) agregados a la grilla.";
        // Closes whichever window hosts the confirm button, which is the import dialog.
        Window.GetWindow(importConfirm)?.Close();
    }
    // Reads the words again with the columns the player marks on the image.
    void OpenImageParser(string imagePath,JsonElement words)
    {
        // A null mapping ends here, leaving the text and rows unchanged.
        var mapping=ChooseImportColumns(imagePath);if(mapping==null)return;
        // The "Automático" setting detects the room from the words; any other value is used as the
        // room itself.
        string room=settings.ImportRoom=="Automático"?ScheduleImport.DetectRoom(words):settings.ImportRoom;
        // A null result from ReadColumns becomes an empty string. Replacing input.Text discards
        // any manual edits, and BuildPreview then parses the new text.
        input.Text=ScheduleImport.WithRoomMetadata(ScheduleImport.ReadColumns(words,mapping,ReadImageWidth(imagePath))??"",room);
        BuildPreview();
    }

    void OpenStreamPreview()
    {
        // A second request only brings the open window forward.
        if(streamPreview!=null){streamPreview.Activate();return;}
        streamPreview=BuildStreamPreview();
        // Clearing the field on close lets the next call build a new window.
        streamPreview.Closed+=(_,_)=>streamPreview=null;
        streamPreview.Show();
    }
    /// <summary>
    /// Returns the window unshown; OpenStreamPreview shows it without blocking, so the main window
    /// stays usable.
    /// </summary>
    internal Window BuildStreamPreview()
    {
        var preview=Dialog("Órbita · Vista para OBS",960,900);preview.FontSize=16;preview.MinWidth=780;preview.MinHeight=550;var shell=new DockPanel{Margin=new Thickness(20)};preview.Content=shell;
        var actions=new DockPanel{Margin=new Thickness(0,0,0,12)};DockPanel.SetDock(actions,Dock.Top);shell.Children.Add(actions);
        var copyPath=Btn("Copiar ruta para OBS",CopyStreamPath);DockPanel.SetDock(copyPath,Dock.Right);actions.Children.Add(copyPath);
        actions.Children.Add(new TextBlock{Text="VISTA PREVIA · SESIÓN ACTUAL",FontSize=12,Foreground=B("#BBA9CE"),VerticalAlignment=VerticalAlignment.Center});
        var cycleOptions=new WrapPanel{Margin=new Thickness(0,0,0,12)};DockPanel.SetDock(cycleOptions,Dock.Top);shell.Children.Add(cycleOptions);
        // The window's state and handlers live in its own xl, so two previews never share a clock.
        var x=new xl{fmh=this};
        x.alternate=new CheckBox{Content="Alternar resumen, grilla y mesa final",IsChecked=settings.OverlayAlternate,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,18,8)};cycleOptions.Children.Add(x.alternate);
        cycleOptions.Children.Add(new TextBlock{Text="Resumen (s)",FontSize=12,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,8,8)});
        // The boxes start from the stored durations as returned by OverlayCycle.Seconds.
        x.summaryTime=new TextBox{Text=OverlayCycle.Seconds(settings.OverlaySummarySeconds).ToString(),Width=65,Margin=new Thickness(0,0,14,8)};cycleOptions.Children.Add(x.summaryTime);
        cycleOptions.Children.Add(new TextBlock{Text="Grilla (s)",FontSize=12,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,8,8)});
        x.gridTime=new TextBox{Text=OverlayCycle.Seconds(settings.OverlayGridSeconds).ToString(),Width=65,Margin=new Thickness(0,0,12,8)};cycleOptions.Children.Add(x.gridTime);
        x.notice=new TextBlock{FontSize=11,Foreground=B("#AF9AC5"),MaxWidth=220,TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center};cycleOptions.Children.Add(x.notice);
        // Phase, clock and cached keys are reset for each new window. oldPhase starts at -2, which
        // is never a phase number, so the first build always draws.
        x.clock=Stopwatch.StartNew();x.signature="";x.dataKey="";x.oldPhase=-2;x.forcedPhase=null;x.syncingOptions=false;
        x.host=new StackPanel();x.scroll=new ScrollViewer{Content=x.host,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};shell.Children.Add(x.scroll);
        // The timer ticks every 250 ms, four times a second, and is started only at the end, after
        // every handler is attached.
        x.timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(250)};
        x.alternate.Checked+=x.fml;x.alternate.Unchecked+=x.fmm;
        cycleOptions.Children.Add(Btn("Aplicar",x.fmk));
        cycleOptions.Children.Add(Btn("Editar mesa final",x.fmn));
        cycleOptions.Children.Add(Btn("Ver mesa final",x.fmo));
        cycleOptions.Children.Add(Btn("Reanudar alternancia",x.fmp));
        cycleOptions.Children.Add(Btn("Actualizar vista en OBS",x.fmq));
        x.timer.Tick+=x.fmr;preview.Closed+=x.fms;
        x.fmj();x.timer.Start();return preview;
    }
    /// <summary>
    /// Always formats in en-US currency style with two decimals, whatever the user's culture:
    /// 1234.5 becomes "$1,234.50".
    /// </summary>
    string Dollars(decimal amount)=>amount.ToString("C2",CultureInfo.GetCultureInfo("en-US"));
}
