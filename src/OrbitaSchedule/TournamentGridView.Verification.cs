/*
 * Holds an end-to-end self-check and the OCR image import. The self-check drives the real import,
 * result, stream-preview and final-table dialogs by finding controls by Tag or content, setting
 * their values and raising Click events. It then checks the in-memory settings, what Store.Load
 * reads back and the SessionSummary totals. Later steps reuse state from earlier ones: the first
 * imported tournament is edited, given a result and counted again, and session and root changes
 * are undone before the end. ImportImage runs a PowerShell OCR script and sends its JSON either to
 * the final-table flow or to the import preview.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Generic; using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
// User control for grid editing, results, import and stream output.
namespace OrbitaSchedule;
public partial class TournamentGridView:UserControl{
    /// <summary>
    /// Check throws on the first failing condition, so no later steps run, and it appends a PASS
    /// line only for passing ones, so the log file grows across runs.
    /// </summary>
    internal void VerifyIntegration(){ void Check(bool ok,string name){ if(!ok)throw new Exception(name);
        File.AppendAllText(Path.Combine(AppContext.BaseDirectory,"orbita-grid-validation.txt"),"PASS "+name+Environment.NewLine);}
    // Expected ITM percentages: one finished tournament with a positional prize gives 1/1 = 100,
    // and the legacy pair with one of two paid gives 1/2 = 50.
    const int FinalStats=100;const int ItmStats=50;
    // Money must read both comma-thousands ("1,050.50") and dot-thousands ("1.050,50") as 1050.50,
    // and ignore a currency sign.
    Check(ScheduleImport.Money("$1,050",out decimal amount) && amount==1050 && ScheduleImport.Money("1.050,50",out amount) && amount==1050.50m && ScheduleImport.Money("1,050.50",out amount) && amount==1050.50m,"buy-ins support thousands and decimal separators");
    // The OCR fixture is optional; when the file is absent, every final-table screenshot check in
    // this block is skipped without logging.
    string ft=Path.Combine(Environment.CurrentDirectory,"work","ft-ocr-check-v2.json");
    // Expected prizes are given in cents and divided by 100, so 172440 becomes 1724.40.
    if(File.Exists(ft)){using var doc=JsonDocument.Parse(File.ReadAllText(ft));var parsed=ParseFinalTable(FinalTableOcr(doc.RootElement));var expected=new[]{172440,172364,136960,108828,86474,68712,54598,43384,34472}.Select(n=>(decimal)n/100);
    Check(parsed.Select(p=>p.Prize).SequenceEqual(expected),"actual GG FT screenshot: all nine prizes match without zeros");
    // Keeps only array properties of the root and only words with Y of 150 or more, which imitates
    // a screenshot whose top rows were cut off.
    var cropped=new Dictionary<string,object>();foreach(var item in doc.RootElement.EnumerateObject()){if(item.Value.ValueKind==JsonValueKind.Array)cropped[item.Name]=item.Value.EnumerateArray().Where(w=>w.GetProperty("Y").GetDouble()>=150).ToArray();}
    // Places must stay 7, 8 and 9 rather than being renumbered from 1.
    Check(ParseFinalTable(FinalTableOcr(JsonSerializer.SerializeToElement(cropped))).Select(p=>p.Place).SequenceEqual(new[]{7,8,9}),"cropped FT retains actual 7th/8th/9th positions");
    // Drops every word containing "Recompensa" and every bare "+", turning the bounty screenshot
    // into a regular final table.
    var noBounty=new Dictionary<string,object>();foreach(var item in doc.RootElement.EnumerateObject()){if(item.Value.ValueKind==JsonValueKind.Array)noBounty[item.Name]=item.Value.EnumerateArray().Where(w=>!w.GetProperty("Text").GetString().Contains("Recompensa") && w.GetProperty("Text").GetString()!="+").ToArray();}
    var regularParsed=ParseFinalTable(FinalTableOcr(JsonSerializer.SerializeToElement(noBounty)));Check(regularParsed.Count==9 && regularParsed.All(p=>p.Bounty=="" ),"regular FT screenshot imports without invented bounties");}
    // Plain-text input where "+ Recompensa" follows each prize; the amount before it must become
    // the prize.
    var parsedPrizes=ParseFinalTable("Puesto Premio\n1 $1,724.40 + Recompensa\n2 $1,723.64 + Recompensa\n9 $344.72 + Recompensa");
    Check(parsedPrizes.Count==3 && parsedPrizes[0].Prize==1724.40m && parsedPrizes[2].Place==9,"FT prizes parse GG amounts without treating bounty as prize");
    // Binding FinalTableSession to the current session is what makes the final table eligible for
    // the overlay cycle.
    var ftSettings=new Settings{OverlayAlternate=true,FinalTableEnabled=true,FinalTableName="FT",FinalTablePrizes=parsedPrizes};ftSettings.FinalTableSession=ftSettings.CurrentSessionId;
    // Phase 2 (final table) at 20 s and phase 0 at 30 s; once the session id differs, 20 s falls
    // back to phase 0.
    Check(OverlayCycle.Phase(ftSettings,20)==2&&OverlayCycle.Phase(ftSettings,30)==0,"FT alternates after grid for ten seconds");ftSettings.FinalTableSession="previous";Check(OverlayCycle.Phase(ftSettings,20)==0,"previous session FT stays hidden");
    VerifyAutomaticStart();
    // Check(true) cannot fail; it only records the PASS line after VerifyAutomaticStart returns.
    Check(true,"automatic start: exact minute, dates, off switch, current session, final status and persisted preference");
    // Free text with three time, name, price and amount groups, and no image path or OCR root;
    // showing and laying out the dialog fills importEditors.
    var dialog=BuildImportDialog("13:30 Torneo Alpha $10 10 14:00 Torneo Beta $20 20 15:00 Torneo Gamma $5 5",null,null);
    dialog.Show();dialog.UpdateLayout();Check(importEditors.Count==3,"import preview recognizes multiple tournaments");
    // Edits before confirming must be honoured; "12,50" with a comma decimal has to become 12.5.
    importEditors[0].Name.Text="Alpha corregido";importEditors[0].BuyIn.Text="12,50";
    importConfirm.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    Check(settings.Tournaments.Count==3 && settings.Tournaments[0].BuyIn==12.5m,"review edits and all rows import");
    var first=settings.Tournaments[0];
    // Grid editor rows are matched to tournaments by Item; SaveGrid writes the text back and
    // Store.Load proves it reached disk.
    scheduleEditors.First(r=>r.Item==first).Name.Text="Torneo editado";
    SaveGrid();Check(Store.Load().Tournaments[0].Name=="Torneo editado","inline edits persist");
    foreach(var tournament in settings.Tournaments)SetStatus(tournament,"Jugando");Save();
    // With every tournament still "Jugando", no buy-in is deducted, so net stays 0.
    Check(SessionSummary.Calculate(settings).Net==0,"live buy-ins do not lower partial net");
    var resultDlg=BuildResultDialog(first,true);resultDlg.Show();resultDlg.UpdateLayout();
    var resultControls=VisualTree(resultDlg).ToList();
    ((Button)resultControls.First(c=>c.Tag as string=="save-result")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    // Saving before choosing prize versus bounty must leave the dialog open and the status
    // unchanged.
    Check(resultDlg.IsVisible && first.Status=="Jugando","result requires explicit prize versus bounty choice");
    ((ComboBox)resultControls.First(c=>c.Tag as string=="prize-itm")).SelectedIndex=0;
    ((TextBox)resultControls.First(c=>c.Tag as string=="cash")).Text="42,50";((TextBox)resultControls.First(c=>c.Tag as string=="place")).Text="12";
    ((Button)resultControls.First(c=>c.Tag as string=="save-result")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    // Net 30 is cash 42.50 minus the 12.50 buy-in of the only finished tournament; the two still
    // playing are not deducted.
    Check(first.Status=="Cobré" && first.Cash==42.5m && first.Place==12 && SessionSummary.Calculate(settings).Net==30,"cash and place save; net only deducts finished tournament");
    // Index 0 of prize-itm sets PrizeItm true, so one ITM out of one finished gives FinalStats.
    Check(first.PrizeItm==true && SessionSummary.Calculate(settings).Itm==FinalStats,"positional prize counts as ITM");
    var reopen=BuildResultDialog(first,true);reopen.Show();
    // Reopening and choosing index 1 marks the cash as bounty-only.
    var reopenControls=VisualTree(reopen).ToList();((ComboBox)reopenControls.First(c=>c.Tag as string=="prize-itm")).SelectedIndex=1;
    ((Button)reopenControls.First(c=>c.Tag as string=="save-result")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    // Cash and net stay at 42.5 and 30 while ITM drops to 0, and the flag must also come back from
    // disk.
    Check(first.PrizeItm==false && Store.Load().Tournaments[0].PrizeItm==false && SessionSummary.Calculate(settings).Itm==0 && SessionSummary.Calculate(settings).Cash==42.5m && SessionSummary.Calculate(settings).Net==30,"bounty-only cash preserves winnings and net but not ITM; survives reload");
    // Restored so later summary and reload checks see a positional prize again.
    first.PrizeItm=true;Save();
    // Legacy session: a paid tournament with PrizeItm left unset and a bust-out marked false.
    var legacy=new Settings{CurrentSessionId="old-test",Tournaments=new(){new(){SessionId="old-test",Status="Cobré",Cash=20,BuyIn=10},new(){SessionId="old-test",Status="Afuera",BuyIn=10,PrizeItm=false}}};
    // An unset flag gives no ITM figure and one unconfirmed payout; net 0 is 20 cash minus 10 + 10
    // buy-ins.
    Check(SessionSummary.Calculate(legacy).Itm==null && SessionSummary.Calculate(legacy).UnconfirmedItm==1 && SessionSummary.Calculate(legacy).Net==0,"unclassified legacy payouts retain cash and require review instead of guessed ITM");
    legacy.Tournaments[0].PrizeItm=true;Check(SessionSummary.Calculate(legacy).Itm==ItmStats,"ITM denominator includes every finished tournament");
    var stream=BuildStreamPreview();stream.Show();stream.UpdateLayout();
    // The preview checkbox is found by its Spanish caption, so renaming that text breaks this
    // lookup.
    var check=VisualTree(stream).OfType<CheckBox>().First(c=>c.Content as string=="Alternar resumen, grilla y mesa final");
    // Ticking the box must persist OverlayAlternate; phase 1 at 10 s and phase 0 at 20 s here.
    check.IsChecked=true;Check(Store.Load().OverlayAlternate && OverlayCycle.Phase(settings,10)==1 && OverlayCycle.Phase(settings,20)==0,"OBS alternation settings persist at 10 second boundaries");
    Check(VisualTree(stream).OfType<TextBlock>().Any(t=>t.Text=="Órbita"),"original branding on OBS preview");
    // Sets up a current-session final table with the parsed prizes before pressing the preview
    // button.
    settings.FinalTableName="FT de prueba";settings.FinalTablePrizes=parsedPrizes;settings.FinalTableSession=settings.CurrentSessionId;settings.FinalTableEnabled=true;Save();
    ((Button)VisualTree(stream).First(c=>c is Button b && b.Content as string=="Ver mesa final")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    // The rendered prize must appear as "1,724.40", which fails if formatting changes.
    Check(VisualTree(stream).OfType<TextBlock>().Any(t=>t.Text=="FT de prueba") && VisualTree(stream).OfType<TextBlock>().Any(t=>t.Text.Contains("1,724.40")),"OBS preview FT button renders tournament name and real prize rows");
    var ftDialog=BuildFinalTableEditor(null);ftDialog.Show();var ftControls=VisualTree(ftDialog).ToList();
    ((CheckBox)ftControls.First(c=>c.Tag as string=="ft-ko")).IsChecked=false;((ComboBox)ftControls.First(c=>c.Tag as string=="ft-remaining")).SelectedItem=2;
    ((TextBox)ftControls.First(c=>c.Tag as string=="ft-name")).Text="Regular editado";
    ((Button)ftControls.First(c=>c is Button b && b.Content as string=="Guardar premios FT")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    // In regular mode the saved prizes must carry no bounty text.
    var savedFT=Store.Load();Check(savedFT.FinalTableName=="Regular editado" && savedFT.FinalTableRemaining==2 && savedFT.FinalTablePrizes.All(p=>p.Bounty==""),"edit saved FT name, regular mode and remaining players persist");
    // With two players remaining, the other prize positions show as ELIMINADO.
    Check(VisualTree(BuildFinalTablePreview()).OfType<TextBlock>().Any(t=>t.Text=="ELIMINADO"),"FT preview marks eliminated prize positions");
    // Changes the setting in memory only, then pumps a nested dispatcher frame for 400 ms so
    // pending UI work can run; the timer stops itself and ends the frame.
    settings.OverlayAlternate=false;var dispatcherFrame=new System.Windows.Threading.DispatcherFrame();var syncTimer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(400)};syncTimer.Tick+=(_,_)=>{syncTimer.Stop();dispatcherFrame.Continue=false;};syncTimer.Start();System.Windows.Threading.Dispatcher.PushFrame(dispatcherFrame);
    // The checkbox must follow the outside change without writing it back.
    Check(check.IsChecked==false && !settings.OverlayAlternate,"preview checkbox follows external settings without overwriting them");
    // A final table from another session must not be shown even with alternation on.
    settings.OverlayAlternate=true;settings.FinalTableSession="old-session";Check(VisualTree(BuildFinalTablePreview()).OfType<TextBlock>().Any(t=>t.Text.Contains("No hay una mesa final")),"native FT preview does not expose previous session prizes");
    // Leaves the final table bound to the current session but disabled, and saves it, before
    // closing the preview.
    settings.FinalTableSession=settings.CurrentSessionId;settings.FinalTableEnabled=false;Save();stream.Close();
    string mix=Path.Combine(Environment.CurrentDirectory,"work","stream-ocr-mixed-start.json");
    // Optional fixture: a multi-column screenshot must yield 16 tournaments, none named after
    // registration or start labels.
    if(File.Exists(mix))using(var doc=JsonDocument.Parse(File.ReadAllText(mix))){var parsedOcr=Store.Parse(Store.OcrText(doc.RootElement));Check(parsedOcr.Count==16 && parsedOcr.All(t=>!System.Text.RegularExpressions.Regex.IsMatch(t.Name,"registro|minuto|^3 de 8",System.Text.RegularExpressions.RegexOptions.IgnoreCase)),"multi-column import excludes registration/start status labels");}
    settings.ImportProfiles["Formato de prueba"]=new(){NameLeft=0.20,NameRight=0.70,BuyLeft=0.72,BuyRight=0.80};Save();
    Check(Store.Load().ImportProfiles.ContainsKey("Formato de prueba"),"saved import column formats persist");
    string overlayData=File.ReadAllText(Path.Combine(Store.Root,"overlay-data.js"));
    // The overlay export must carry grid names but none of the credential fields.
    Check(overlayData.Contains("Torneo editado") && !overlayData.Contains("Secret") && !overlayData.Contains("ProtectedPassword"),"OBS export contains grid data without OBS credentials");
    Check(File.Exists(Store.OverlayPath) && File.Exists(Path.Combine(assetFolder,"grid-ocr.ps1")),"OBS HTML and Windows OCR resources deployed");
    // A paid tournament from another session; its 999 must not reach the current summary.
    var oldTarget=new Tournament{SessionId="old",Name="History",Status="Cobré",Cash=999};settings.Tournaments.Add(oldTarget);Save();
    Check(SessionSummary.Calculate(settings).Cash==42.5m,"other sessions excluded from current summary");
    // Saves the session id and start time so the new session can be undone afterwards.
    string current=settings.CurrentSessionId;var started=settings.SessionStarted;int before=settings.Tournaments.Count;StartNewSession();
    // A new session keeps every stored tournament but starts with none counted.
    Check(settings.Tournaments.Count==before && SessionSummary.Calculate(settings).Tournaments==0,"new grid session retains prior history");
    settings.CurrentSessionId=current;settings.SessionStarted=started;Save();SchedulePage();var saved=Store.Load();
    // Four tournaments: the three imported plus the history entry, with place 12 kept on the
    // first.
    Check(saved.Tournaments.Count==4 && saved.Tournaments[0].Place==12,"reopen retains results and history");
    // Snapshot used to undo the clear below and to prove a failed clear changed nothing.
    string beforeClear=JsonSerializer.Serialize(settings);
    // ClearTournamentGrid returns the backup path and removes only current-session tournaments.
    Check(File.Exists(ClearTournamentGrid()) && settings.Tournaments.All(t=>t.SessionId!=settings.CurrentSessionId) && settings.Tournaments.Any(t=>t.SessionId=="old"),"clear current schedule backs up full data and retains other sessions");
    settings=JsonSerializer.Deserialize<Settings>(beforeClear)!;
    string originalRoot=Store.Root;
    // A file named "Respaldos" occupies the backup folder's path, so creating the backup fails
    // with an IOException.
    try{Store.Root=Path.Combine(originalRoot,"failed-clear");Directory.CreateDirectory(Store.Root);File.WriteAllText(Path.Combine(Store.Root,"Respaldos"),"blocked");
        bool failed=false;try{ClearTournamentGrid();}catch(IOException){failed=true;}
        // The finally block restores the real root, and Save then writes the restored snapshot.
        Check(failed && JsonSerializer.Serialize(settings)==beforeClear,"backup failure refuses schedule deletion");
    }finally{Store.Root=originalRoot;}Save();
}
/// <summary>
/// Reports progress in feedback while the OCR script runs; it throws on timeout or a nonzero exit
/// code.
/// </summary>
async Task ImportImage(string path,bool finalTable=false){ feedback.Text="Leyendo imagen con OCR de Windows…";
 // Uses the full path to Windows PowerShell rather than searching PATH.
 var start=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32","WindowsPowerShell","v1.0","powershell.exe"));
 // Both streams are redirected, and UTF-8 keeps accented OCR text intact.
 start.UseShellExecute=false;start.CreateNoWindow=true;start.RedirectStandardOutput=true;start.RedirectStandardError=true;start.StandardOutputEncoding=System.Text.Encoding.UTF8;
 // Room is "FinalTable" for final tables, "Auto" for "Automático" or "GG / Otro formato", and
 // otherwise the stored room name as is.
 foreach(var arg in new[]{"-NoProfile","-ExecutionPolicy","Bypass","-File",Path.Combine(assetFolder,"grid-ocr.ps1"),"-ImagePath",path,"-Room",finalTable ? "FinalTable" : settings.ImportRoom == "Automático" || settings.ImportRoom == "GG / Otro formato" ? "Auto" : settings.ImportRoom})start.ArgumentList.Add(arg);
 // Both streams are read at once before waiting, so a full pipe cannot stall the script while the
 // wait runs.
 using var proc=Process.Start(start);var outputTask=proc.StandardOutput.ReadToEndAsync();var errorTask=proc.StandardError.ReadToEndAsync();
 // After 60 s, or on any failure while waiting, the whole process tree is killed and a readable
 // error is thrown.
 using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(60));try{await proc.WaitForExitAsync(deadline.Token);}catch{proc.Kill(true);throw new Exception("La lectura tardó demasiado. Probá una imagen más pequeña.");}
 string output=await outputTask;string error=await errorTask;if(proc.ExitCode!=0)throw new Exception("No se pudo leer la imagen. "+error);
 // The final-table path returns early; Clone keeps the root usable apart from the document, which
 // is disposed when the method ends.
 using var doc=JsonDocument.Parse(output);if(finalTable){OpenFinalTable(FinalTableOcr(doc.RootElement));return;}var room=ScheduleImport.ReadRoom(doc.RootElement,settings.ImportRoom);
 BuildImportDialog(room,path,doc.RootElement.Clone()).ShowDialog();}
/// <summary>
/// Up to two decimals, no trailing zeros and a dot separator: 12.50 gives "12.5" and 1050 gives
/// "1050".
/// </summary>
static string Amount(decimal value)=>value.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture);}
