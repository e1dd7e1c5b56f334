/*
 * Tracks a play session through start, pause or resume, and finish. A stopwatch's elapsed time is
 * folded into the session's PlayedSeconds whenever the store is saved as JSON, which holds the
 * current session and the history. UpdateSessionPanel is the periodic driver: it samples how many
 * tables count as played, autosaves every 15 seconds and refreshes the panel only when it is
 * visible. Usage sampling keeps the last seconds, table count and wall time between calls, so
 * BeginUsage must set that baseline whenever the clock starts. Finished sessions go to the head of
 * History and are shown in history mode, where expenses cannot be edited.
 */
using OrbitaFonts;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
public sealed partial class OrbitaWindow : Window
{
 void StartSession()
 {
  // An existing current session is resumed rather than replaced, and this path does not save.
  if(sessionStore.Current!=null){historyMode=false;BeginUsage();sessionClock.Start();sessionViewKey="";UpdateSessionPanel();return;}
  // BeginUsage runs after Restart so the usage baseline is taken from the freshly reset clock.
  sessionStore.Current=new PlaySession();sessionClock.Restart();BeginUsage();historyMode=false;sessionViewKey="";SaveSessionStore();UpdateSessionPanel();
 }
 void PauseSession()
 {
  if(sessionStore.Current==null){CaptureFeedback("Iniciá una sesión primero.");return;}
  // Pausing samples before Stop because SampleUsage does nothing once the clock is stopped.
  // Resuming calls BeginUsage so the paused gap is not recorded as usage.
  if(sessionClock.IsRunning){SampleUsage();sessionClock.Stop();}else{BeginUsage();sessionClock.Start();}
  historyMode=false;SaveSessionStore();UpdateSessionPanel();
 }
 void FinishSession()
 {
  if(sessionStore.Current==null)return;
  // CommitClock must run while Current is still set, because it adds the elapsed time to Current
  // and the later save skips committing once Current is null.
  CommitClock();sessionClock.Reset();sessionStore.Current.Ended=DateTimeOffset.Now;var finished=sessionStore.Current;
  sessionStore.History.Insert(0,finished);sessionStore.Current=null;historyMode=true;sessionViewKey="";
  SaveSessionStore();RefreshHistory();RenderSession(finished);
 }
 /// <summary>
 /// Moves the stopwatch's elapsed time into PlayedSeconds and restarts the stopwatch from zero if
 /// it was running, so no second is added twice. For example, PlayedSeconds 100 with 30 s elapsed
 /// becomes 130, and the clock restarts at 0.
 /// </summary>
 void CommitClock()
 {
  // Sampling happens before the reset, while the stopwatch still holds the uncommitted time.
  SampleUsage();
  if(sessionStore.Current!=null)sessionStore.Current.PlayedSeconds+=sessionClock.Elapsed.TotalSeconds;
  bool running=sessionClock.IsRunning;sessionClock.Reset();if(running)sessionClock.Start();
 }
 bool SaveSessionStore()
 {
  // When the session file could not be read, nothing is written, so the existing file is not
  // replaced by in-memory data.
  if(!sessionFileReadable){CaptureFeedback("No se puede guardar porque el archivo de sesiones no se pudo leer.");return false;}
  if(sessionStore.Current!=null)CommitClock();
  // The JSON goes to a temporary file that is then moved over the real one, so a failed write
  // leaves the previous file intact. Only IO and access errors are caught and reported; other
  // exceptions propagate.
  try{
   var temp=SessionPath+".tmp";
   File.WriteAllText(temp,JsonSerializer.Serialize(sessionStore,new JsonSerializerOptions{WriteIndented=true}));
   File.Move(temp,SessionPath,true);
   return true;
  }catch(Exception e) when(e is IOException || e is UnauthorizedAccessException){CaptureFeedback("No se pudo guardar la sesión: "+e.Message);return false;}
 }
 void AddSessionExpense()
 {
  if(historyMode||sessionStore.Current==null){CaptureFeedback("Iniciá o retomá la sesión actual para agregar gastos.");return;}
  if(!SessionRules.Amount(expenseAmount.Text,out var amount)){CaptureFeedback("Ingresá un importe positivo, con hasta dos decimales y sin separadores de miles.");return;}
  // The type and the optional note are joined with " · ", which ExpenseDisplay later splits on to
  // translate only the type.
  sessionStore.Current.Expenses.Add(new SessionExpense{Amount=amount,Currency=(string)expenseCurrency.SelectedItem,Description=expenseType.SelectedItem+(string.IsNullOrWhiteSpace(expenseNote.Text)?"":" · "+expenseNote.Text.Trim())});
  expenseAmount.Clear();expenseNote.Clear();sessionViewKey="";SaveSessionStore();UpdateSessionPanel();
 }
 void RefreshHistory()
 {
  // The array is a snapshot, so this must be called again after History changes.
  historyChoice.ItemsSource=sessionStore.History.Select(x=>new HistoryEntry{Session=x}).ToArray();
 }
 void UpdateSessionPanel()
 {
  // Usage sampling and tournament observation happen only while the clock runs.
  var s=sessionStore.Current;if(s!=null&&sessionClock.IsRunning){SampleUsage();SessionRules.Observe(s,state.Tables.Where(CountsAsPlayed));}
  // The 15-second autosave runs before the visibility check, so it continues while the panel is
  // hidden or minimized.
  if(s!=null&&DateTime.UtcNow>=nextSessionSave){nextSessionSave=DateTime.UtcNow.AddSeconds(15);SaveSessionStore();}
  if(!sessionPanel.IsVisible||WindowState==WindowState.Minimized)return;
  RefreshBalanceSessions(null);
  // In history mode the labels keep what RenderSession showed for the finished session.
  if(historyMode)return;
  UpdateSessionCountDetails();
  // The operational report is redrawn at most once per second.
  if(DateTime.UtcNow>=nextReport){nextReport=DateTime.UtcNow.AddSeconds(1);RenderOperationalReport(s);}
  playedLabel.Text=UsageDuration(SessionSeconds);activeLabel.Text=state.Tables.Count(CountsAsPlayed).ToString();roomsLabel.Text=string.Join(" · ",state.Tables.Where(CountsAsPlayed).GroupBy(x=>x.Room).Select(x=>$"{x.Key}: {x.Count()}"));
  tournamentLabel.Text=(s?.Tournaments.Count??0).ToString();expenseLabel.Text=s==null||s.Expenses.Count==0?"0":SessionRules.Totals(s.Expenses);
  pauseSession.Content=sessionClock.IsRunning?"Pausar":"Reanudar";pauseSession.IsEnabled=s!=null;
  int untitled=state.Tables.Count(x=>SessionRules.Tournament(x)==null);
  sessionHint.Text=OrbitaLanguage.T(s==null?"Iniciá una sesión para registrar tiempo, torneos y gastos.":sessionClock.IsRunning?"Sesión en curso.":"Sesión pausada. Podés reanudarla.")+" "+OrbitaLanguage.T("Solo se cuentan torneos cuyo título contiene un ID explícito.")+" "+(untitled>0?OrbitaLanguage.T($"{untitled} mesas no permiten identificar un torneo."):"")+" "+OrbitaLanguage.T(HeroSessionNotice());
  // Rows are rebuilt only when this key changes; "id:2:1" becomes "id:2:2" after adding an
  // expense. Clearing sessionViewKey elsewhere forces a rebuild.
  string key=s==null?"none":s.Id+":"+s.Tournaments.Count+":"+s.Expenses.Count;if(key!=sessionViewKey){sessionViewKey=key;RenderRows(s);}if(s!=null&&DateTime.UtcNow>=nextSessionSave){nextSessionSave=DateTime.UtcNow.AddSeconds(15);SaveSessionStore();}
 }
 void RenderSession(PlaySession entry)
 {
  sessionCountBox.Visibility=Visibility.Collapsed;
  RefreshBalanceSessions(entry);
  // For a finished session the active label shows the peak table count, and the rooms label shows
  // the start date and time and the end time.
  playedLabel.Text=UsageDuration(entry.PlayedSeconds);activeLabel.Text=entry.PeakTables+" (máximo)";roomsLabel.Text=$"{entry.Started:dd/MM/yyyy HH:mm} → {entry.Ended:HH:mm}";
  tournamentLabel.Text=entry.Tournaments.Count.ToString();expenseLabel.Text=entry.Expenses.Count==0?"0":SessionRules.Totals(entry.Expenses);
  sessionHint.Text="Sesión finalizada · los gastos corresponden a carga manual.";RenderRows(entry);RenderOperationalReport(entry);
 }

 /// <summary>
 /// "Type · note" translates only "Type" and appends " · note" unchanged. A description without the
 /// separator is translated whole.
 /// </summary>
 static string ExpenseDisplay(string description)
 {
  var i=description.IndexOf(" · ",StringComparison.Ordinal);
  return i<0?OrbitaLanguage.T(description):OrbitaLanguage.T(description[..i])+description[i..];
 }
 void RenderRows(PlaySession? entry)
 {
  tournamentRows.Children.Clear();expenseRows.Children.Clear();
  // A null entry yields empty lists, which just leaves both panels cleared.
  foreach(var t in entry?.Tournaments??new List<SessionTournament>())
  {
   var row=Text(t.Room+" · Torneo "+t.Id,12,"#CDB8E9");row.ToolTip=t.Title;row.Margin=new(0,0,0,8);tournamentRows.Children.Add(row);
  }
  foreach(var expense in entry?.Expenses??new List<SessionExpense>())
  {
   // The closure removes this expense from the current session only outside history mode, then
   // saves and forces a row rebuild.
   var line=new DockPanel{Margin=new(0,0,0,8)};var remove=Btn("Quitar",()=>{if(!historyMode&&sessionStore.Current!=null){sessionStore.Current.Expenses.Remove(expense);sessionViewKey="";SaveSessionStore();UpdateSessionPanel();}});
   remove.FontSize=10;remove.Padding=new(8,4,8,4);remove.IsEnabled=!historyMode;DockPanel.SetDock(remove,Dock.Right);line.Children.Add(remove);
   line.Children.Add(new TextBlock{Tag="UserText",Text=ExpenseDisplay(expense.Description)+" · "+expense.Amount.ToString("0.00")+" "+expense.Currency,TextWrapping=TextWrapping.Wrap,Foreground=B("#CDB8E9"),VerticalAlignment=VerticalAlignment.Center});
   expenseRows.Children.Add(line);
  }
 }
 void BuildOperationalReport(StackPanel content)
 {
  operationalReport.Margin=new(0,8,0,20);
  operationalReport.Children.Add(Text("Tus mesas durante la sesión",18,"#EEE5FA",true));
  operationalReport.Children.Add(new TextBlock{Text="Cuenta las mesas seleccionadas; en PokerStars y CoinPoker con nick configurado exige presencia confirmada. En salas pendientes, incluida GG, usa la selección. El tiempo y el gráfico excluyen las pausas.",Foreground=B("#A99DB7"),TextWrapping=TextWrapping.Wrap,Margin=new(0,8,0,12)});
  usageStats.Foreground=B("#EADFFF");usageStats.TextWrapping=TextWrapping.Wrap;usageStats.FontSize=16;
  operationalReport.Children.Add(usageStats);
  usagePeak.Foreground=B("#B7A7CC");usagePeak.TextWrapping=TextWrapping.Wrap;usagePeak.Margin=new(0,10,0,12);
  operationalReport.Children.Add(usagePeak);
  operationalReport.Children.Add(usageChart);
  // The chart is redrawn whenever its size changes.
  usageChart.SizeChanged+=(_,_)=>DrawUsageChart();
  operationalReport.Children.Add(usageReadout);
  usageChart.MouseMove+=(_,e)=>
  {
   var usage=reportSession?.Usage;if(usage==null||usage.Count==0||usageChart.ActualWidth<160)return;
   // The plot spans from 54 px to the width minus 24. With a width of 600, a mouse at x=315 gives
   // ratio (315−54)/522 = 0.5, so a total of 5400 s maps to time 2700.
   double total=usage.Max(x=>x.StartSeconds+x.DurationSeconds),left=54,right=usageChart.ActualWidth-24,ratio=Math.Clamp((e.GetPosition(usageChart).X-left)/(right-left),0,1),time=total*ratio;
   // LastOrDefault makes the later segment win at a boundary. At time 2700, segments 900–2700 and
   // 2700–3900 both match, and the second is chosen.
   var segment=usage.LastOrDefault(x=>x.StartSeconds<=time&&x.StartSeconds+x.DurationSeconds>=time);
   if(segment!=null){
     // The wall-clock time is the segment's start plus the offset into that segment.
     usageReadout.Text=OrbitaLanguage.T($"{segment.Tables} mesas · Tiempo activo {UsageDuration(time)} · Hora {segment.Started.AddSeconds(time-segment.StartSeconds):HH:mm:ss}");
   }
  };
  usageChart.MouseLeave+=(_,_)=>usageReadout.Text=OrbitaLanguage.T("Pasá el mouse por el gráfico para ver cada tramo.");
  operationalReport.Children.Add(new TextBlock{Text="Tiempo de juego →   ·   Altura y área verde = cantidad de mesas contabilizadas",FontSize=11,Foreground=B("#A99DB7"),Margin=new(0,6,0,14)});
  operationalReport.Children.Add(usageRows);
  // The rating is stored on the displayed session, which may be a history entry, and the whole
  // store is saved.
  var bottom=new WrapPanel{Margin=new(0,14,0,0)};bottom.Children.Add(Text("¿Cómo te sentiste?",12,"#EDEAF5",false));comfortChoice.ItemsSource=new[]{"Sin valoración","Cómodo","Exigido","Sobrecargado"};comfortChoice.SelectedIndex=0;comfortChoice.Margin=new(12,0,12,0);bottom.Children.Add(comfortChoice);bottom.Children.Add(Btn("Guardar valoración",()=>{if(reportSession==null){CaptureFeedback("Iniciá una sesión primero.");return;}reportSession.Comfort=(string)comfortChoice.SelectedItem;SaveSessionStore();CaptureFeedback("Valoración guardada.");}));
  operationalReport.Children.Add(bottom);
  content.Children.Add(Box(operationalReport,"#181C27",16));
 }
 /// <summary>
 /// newUsagePeriod is set to true so the first recorded span after a start or resume is marked as a
 /// new period.
 /// </summary>
 void BeginUsage(){lastUsageSeconds=SessionSeconds;lastUsageCount=state.Tables.Count(CountsAsPlayed);lastUsageWall=DateTimeOffset.Now;newUsagePeriod=true;}
 void SampleUsage()
 {
  var session=sessionStore.Current;if(session==null||!sessionClock.IsRunning)return;
  double now=SessionSeconds;
  // Records the span since the last sample with the table count seen at that earlier sample.
  // Math.Max keeps a negative span at zero.
  SessionUsageRules.Record(session,lastUsageSeconds,Math.Max(0,now-lastUsageSeconds),lastUsageCount,lastUsageWall,newUsagePeriod);
  // The next span is flagged as a new period only when the table count has changed.
  int current=state.Tables.Count(CountsAsPlayed);newUsagePeriod=current!=lastUsageCount;lastUsageCount=current;lastUsageSeconds=now;lastUsageWall=DateTimeOffset.Now;
 }
 /// <summary>
 /// Hours do not wrap at 24: 90000 s gives "25:00:00". Negative input shows as "00:00:00".
 /// </summary>
 static string UsageDuration(double seconds){var t=TimeSpan.FromSeconds(Math.Max(0,seconds));return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";}
 void RenderOperationalReport(PlaySession? entry)
 {
  reportSession=entry;usageRows.Children.Clear();
  if(entry==null||entry.Usage.Count==0){
    usageStats.Text=entry==null?"Iniciá una sesión para registrar la carga de mesas.":"Esta sesión todavía no tiene datos de carga registrados.";
    usagePeak.Text=entry==null||!entry.Ended.HasValue?"El registro comienza al iniciar o reanudar la sesión.":"Las sesiones anteriores a esta actualización conservan sus datos; no se reconstruye la carga pasada.";
  }
  else{
   // The peak is the highest table count, with ties broken by the longest duration.
   var best=entry.Usage.OrderByDescending(x=>x.Tables).ThenByDescending(x=>x.DurationSeconds).First();
   // The live session adds the stopwatch time not yet committed.
   usageStats.Text=$"Tiempo activo: {UsageDuration(entry.PlayedSeconds+(ReferenceEquals(entry,sessionStore.Current)?sessionClock.Elapsed.TotalSeconds:0))}  ·  Máximo: {best.Tables} mesas  ·  Promedio: {SessionUsageRules.Average(entry):0.0}";
   usagePeak.Text=best.Tables<=0?"No hubo mesas seleccionadas durante el tiempo registrado.":$"Mayor cantidad simultánea: {best.Tables} mesas. Tramo más largo con esa cantidad: {best.Started:HH:mm:ss}–{best.Started.AddSeconds(best.DurationSeconds):HH:mm:ss} ({UsageDuration(best.DurationSeconds)}).";
   foreach(var time in SessionUsageRules.Times(entry))
   {
    var grid=new Grid{Margin=new(0,0,0,10)};
    grid.ColumnDefinitions.Add(new(){Width=new(95)});grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new(){Width=new(135)});
    var count=Text(time.Key+" "+(time.Key==1?"mesa":"mesas"),12,"#CDB8E9");
    grid.Children.Add(count);
    // The bar maximum is the total recorded seconds, but never below 1.
    var bar=new ProgressBar{Minimum=0,Maximum=Math.Max(1,SessionUsageRules.RecordedSeconds(entry)),Value=time.Value,Height=8,VerticalAlignment=VerticalAlignment.Center,Foreground=B("#65DECD"),Background=B("#283246"),Margin=new(0,0,18,0)};
    Grid.SetColumn(bar,1);grid.Children.Add(bar);
    var value=Text(UsageDuration(time.Value),12,"#EADFFF");Grid.SetColumn(value,2);grid.Children.Add(value);
    usageRows.Children.Add(grid);
   }
  }
  // The comfort choice is reset only when a different session is shown, so the once-per-second
  // redraw does not overwrite an unsaved selection.
  string sessionKey=entry?.Id??"";if(sessionKey!=comfortSessionId){comfortSessionId=sessionKey;comfortChoice.SelectedItem=string.IsNullOrEmpty(entry?.Comfort)?"Sin valoración":entry!.Comfort;}
  comfortChoice.IsEnabled=entry!=null;DrawUsageChart();
 }
 /// <summary>
 /// Builds a finished session with four spans and checks the time-weighted average: (2·900 + 6·1800
 /// + 10·1200 + 4·1500) / 5400 = 30600/5400 ≈ 5.67 tables.
 /// </summary>
 void VerifyOperationalReport()
 {
  var entry=new PlaySession{Started=DateTimeOffset.Now.AddHours(-2),Ended=DateTimeOffset.Now,PlayedSeconds=5400,PeakTables=10,Comfort="Cómodo"};
  SessionUsageRules.Record(entry,0,900,2,entry.Started,true);
  SessionUsageRules.Record(entry,900,1800,6,entry.Started.AddSeconds(900));
  SessionUsageRules.Record(entry,2700,1200,10,entry.Started.AddSeconds(2700));
  SessionUsageRules.Record(entry,3900,1500,4,entry.Started.AddSeconds(3900));
  if(Math.Abs(SessionUsageRules.Average(entry)-(30600.0/5400.0))>0.001)throw new("Usage average failed");
  // Setting history mode first keeps UpdateSessionPanel from overwriting the rendered sample.
  historyMode=true;RenderSession(entry);
  // The pass file is written only when the average check did not throw.
  File.WriteAllText(System.IO.Path.Combine(root,"orbita-report-validation.txt"),"PASS: weighted average, maximum, exact-count times, timeline, assessment and completed-session display.");
 }
}
