/*
 * Adds a tournament statistics page that reads history from a JSON file under `root`, with a
 * currency filter, a date range, a detail table and import and delete actions. If loading fails,
 * the page enters a protected mode in which `SaveHistory` refuses to write, so the unreadable file
 * is left untouched. Currency changes re-render at once, while date changes wait for an explicit
 * apply. `BuildTournamentHistory` places its nav button right after the grid button, so the grid
 * panel must be built first.
 */
using System; using System.Collections.Generic; using System.Linq;using System.IO;using System.Net.Http;using System.Globalization;
using System.Text; using System.Text.Json; using System.Threading.Tasks; using System.Windows;
using System.Windows.Controls; using System.Windows.Media; using OrbitaSchedule; using File=System.IO.File;
using Brushes=System.Windows.Media.Brushes; using Binding=System.Windows.Data.Binding; using MessageBoxButton=System.Windows.MessageBoxButton;
using Window=System.Windows.Window; using RadioButton=System.Windows.Controls.RadioButton; using MessageBox=System.Windows.MessageBox; using MessageBoxImage=System.Windows.MessageBoxImage; using MessageBoxResult=System.Windows.MessageBoxResult;
public sealed partial class OrbitaWindow {
 string HistoryPath=>Path.Combine(root,"HistorialTorneos","historial.json");
 void BuildTournamentHistory(Grid body,StackPanel nav){
  // On a read failure `historyBook` keeps its previous value. `historyFailed` then blocks every
  // later save.
  try{historyBook=TournamentHistoryRules.Load(HistoryPath);}
  catch{historyFailed=true;historyMessage.Text="No se pudo leer el historial. No se sobrescribirá. Conservá el archivo y su copia .bak.";}
  historyNav=NavBtn("history","Estadísticas",ShowTournamentHistory);historyNav.Background=Brushes.Transparent;
  // If the grid button were absent, `IndexOf` would return -1 and the button would go in at
  // position 0.
  nav.Children.Insert(nav.Children.IndexOf(tournamentGridNav)+1,historyNav);body.Children.Add(historyPanel);
  var stack=new StackPanel{Margin=new Thickness(0,0,16,0)};historyPanel.Children.Add(new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
  stack.Children.Add(Text("El historial de tus torneos, en números.",23,"#D8C5FF",true));
  stack.Children.Add(new TextBlock{Text="Importá resúmenes de torneos en ZIP. Cada carga suma torneos nuevos y omite los repetidos por sala + ID. Los archivos se procesan y guardan en esta PC.",TextWrapping=TextWrapping.Wrap,Foreground=B("#ACB4C8"),Margin=new Thickness(0,10,0,16)});
  var actions=new WrapPanel();actions.Children.Add(Btn("Importar ZIP",ImportTournamentHistory,true));actions.Children.Add(Btn("Ver criterios de cálculo",()=>MessageBox.Show(HistoryCriteria,"Criterios de cálculo",MessageBoxButton.OK,MessageBoxImage.Information),false));stack.Children.Add(actions);stack.Children.Add(historyMessage);
  StyleHistoryCalendar(historyFrom);StyleHistoryCalendar(historyTo);
  var filters=new WrapPanel{Margin=new Thickness(0,8,0,6)};
  void AddField(string label,Control control){var field=new StackPanel{Margin=new Thickness(0,0,14,12)};field.Children.Add(Text(label,10,"#ADA7BF",true));field.Children.Add(control);filters.Children.Add(field);}
  AddField("MONEDA",historyCurrency);AddField("DESDE",historyFrom);AddField("HASTA",historyTo);var buttonsBar=new WrapPanel{VerticalAlignment=System.Windows.VerticalAlignment.Bottom,Margin=new Thickness(0,0,0,12)};buttonsBar.Children.Add(Btn("Aplicar período",RenderTournamentHistory,true));buttonsBar.Children.Add(Btn("Últimos 30 días",()=>{historyFrom.SelectedDate=DateTime.Today.AddDays(-29);historyTo.SelectedDate=DateTime.Today;RenderTournamentHistory();},false));buttonsBar.Children.Add(Btn("Todo el historial",()=>{var days=(historyBook?.Tournaments??[]).Select(t=>t.DateKey).ToArray();historyFrom.SelectedDate=days.Length==0?DateTime.Today:DateTime.TryParseExact(days.Min(),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var s)?s:DateTime.Today;historyTo.SelectedDate=days.Length==0?DateTime.Today:DateTime.TryParseExact(days.Max(),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var e)?e:DateTime.Today;RenderTournamentHistory();},false));filters.Children.Add(buttonsBar);
  stack.Children.Add(new Border{Child=filters,Padding=new Thickness(18,12,6,0),Margin=new Thickness(0,0,0,22),CornerRadius=new CornerRadius(14),Background=B("#181B29"),BorderBrush=B("#302B40"),BorderThickness=new Thickness(1)});
  // Changing the currency re-renders at once, while date changes wait for "Aplicar período".
  // While RefreshHistoryCurrencies refills the list (historySync), it renders once by itself.
  historyCurrency.SelectionChanged+=(_,_)=>{if(!historySync)RenderTournamentHistory();};stack.Children.Add(historyContent);
  stack.Children.Add(Text("Detalle de torneos",21,"#E8DDF8",true));
  stack.Children.Add(new TextBlock{Text="Cada fila representa un torneo. Importes en la moneda seleccionada, con todas las entradas y reentradas incluidas.",TextWrapping=TextWrapping.Wrap,Foreground=B("#A9B3C8"),Margin=new Thickness(0,8,0,16)});
  // Money columns use "N2" with the es-AR culture, so 1234.5 shows as "1.234,50". The "Name"
  // column is widest, at 300 with a floor of 240, and every other column keeps at least 80.
  foreach(var (title,property)in new[]{("Fecha","Day"),("Torneo","Name"),("Puesto / field","Result"),("Velocidad","Speed"),("Entradas","Entries"),("Invertido","Cost"),("Rake","Rake"),("Cobrado","Cash"),("Tickets","Tickets"),("Neto efectivo","Net")})historyTable.Columns.Add(new DataGridTextColumn{Header=title,Binding=new Binding(property){StringFormat=new[]{"Cost","Rake","Cash","Tickets","Net"}.Contains(property)?"N2":null,ConverterCulture=CultureInfo.GetCultureInfo("es-AR")},Width=new DataGridLength(property=="Name"?300:property=="Result"?110:property=="Day"?100:property=="Speed"||property=="Entries"?85:90),ElementStyle=HistoryCellStyle(property),MinWidth=property=="Name"?240:80});
  var headerStyle=new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));headerStyle.Setters.Add(new Setter(Control.BackgroundProperty,B("#292336")));headerStyle.Setters.Add(new Setter(Control.ForegroundProperty,B("#DDD4EC")));headerStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(10,6,10,6)));headerStyle.Setters.Add(new Setter(Control.BorderBrushProperty,B("#443750")));historyTable.ColumnHeaderStyle=headerStyle;
  stack.Children.Add(new Border{Child=historyTable,CornerRadius=new CornerRadius(14),BorderBrush=B("#393047"),BorderThickness=new Thickness(1),Padding=new Thickness(1),Margin=new Thickness(0,0,0,4)});
  // Deleting acts on the row currently selected in the table.
  var danger=new WrapPanel{Margin=new Thickness(0,12,0,12)};danger.Children.Add(Btn("Eliminar torneo seleccionado",DeleteHistoryTournament,false));stack.Children.Add(danger);
  stack.Children.Add(new Expander{Header="Cómo se calculan estas estadísticas",Content=new TextBlock{Text=HistoryCriteria,TextWrapping=TextWrapping.Wrap,Foreground=B("#939DB6"),FontSize=12,Margin=new Thickness(0,12,0,24)},Margin=new Thickness(0,14,0,24)});
  // This fills the currency list, and the guarded handler above leaves the first render to this
  // call.
  RefreshHistoryCurrencies();
 }
 /// <summary>
 /// Numeric columns, including "Entries", are right-aligned so digits line up. Every cell is
 /// vertically centered and trimmed with an ellipsis, and the tournament name gets medium weight.
 /// </summary>
 Style HistoryCellStyle(string property){var style=new Style(typeof(TextBlock));style.Setters.Add(new Setter(MarginProperty,new Thickness(10,0,10,0)));style.Setters.Add(new Setter(VerticalAlignmentProperty,System.Windows.VerticalAlignment.Center));style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis));if(new[]{"Cost","Rake","Cash","Tickets","Net","Entries"}.Contains(property))style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty,TextAlignment.Right));if(property=="Name")style.Setters.Add(new Setter(TextBlock.FontWeightProperty,FontWeights.Medium));return style;}
 /// <summary>
 /// In protected mode this throws `IOException` instead of writing, so a history that failed to
 /// load is never overwritten.
 /// </summary>
 void SaveHistory(){if(historyFailed)throw new IOException("Historial en modo protegido: no se pudo leer el archivo existente.");TournamentHistoryRules.Save(HistoryPath,historyBook);}
}
