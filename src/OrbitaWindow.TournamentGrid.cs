/*
 * Adds the tournament grid page to the main window and connects it to OBS. The grid view itself is
 * created the first time the page is shown, inside a panel that is already attached to the body.
 * Showing the page collapses the other pages and nav highlights, while hiding it first flushes the
 * view if the page was on screen. The refresh callback passed to the view asks OBS to reload every
 * browser source whose local file is the current grid file. A self-test walks through navigation,
 * a mocked OBS refresh and window captures, and records each passed check to a text file.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using Drawing = System.Drawing;
using Window = System.Windows.Window;
using WpfBinding = System.Windows.Data.Binding;
using CheckBox = System.Windows.Controls.CheckBox;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Orientation = System.Windows.Controls.Orientation;
using MessageBoxResult = System.Windows.MessageBoxResult;
using OrbitaSchedule;
using File = System.IO.File; using Path = System.IO.Path; using Point=System.Windows.Point; using Size=System.Windows.Size; using Rect=System.Windows.Rect; using Brushes=System.Windows.Media.Brushes; using Binding=System.Windows.Data.Binding; using Application=System.Windows.Application; using ProgressBar=System.Windows.Controls.ProgressBar; using Stream=System.IO.Stream; using RadioButton=System.Windows.Controls.RadioButton; using ContextMenu=System.Windows.Controls.ContextMenu; using MenuItem=System.Windows.Controls.MenuItem; using Cursors=System.Windows.Input.Cursors; using Cursor=System.Windows.Input.Cursor; using Timer=System.Threading.Timer; using ContextMenuStrip=System.Windows.Forms.ContextMenuStrip; using ToolStripMenuItem=System.Windows.Forms.ToolStripMenuItem; using ToolStripSeparator=System.Windows.Forms.ToolStripSeparator; using NotifyIcon=System.Windows.Forms.NotifyIcon; using ToolTipIcon=System.Windows.Forms.ToolTipIcon; using DragEventArgs=System.Windows.DragEventArgs; using Clipboard=System.Windows.Clipboard; using MouseEventArgs=System.Windows.Input.MouseEventArgs; using TextDataFormat=System.Windows.TextDataFormat; using System.Collections; using System.Web; using WebSocket=System.Net.WebSockets.WebSocket; using System.Net.WebSockets; using System.Runtime.InteropServices; using System.ComponentModel; using System.Windows.Data;
public sealed partial class OrbitaWindow:Window{
 /// <summary>
 /// The nav button goes in at child index 5, and the empty panel is added to the body now. Its
 /// content arrives later in `ShowTournamentGrid`.
 /// </summary>
 void BuildTournamentGridPanel(Grid body,StackPanel nav,string assets){
  tournamentAssets=assets;
  // `tournamentGridNav` must exist before other pages position their nav buttons relative to it.
  tournamentGridNav=NavBtn("grid","Grilla de torneos",ShowTournamentGrid);tournamentGridNav.Background=Brushes.Transparent;tournamentGridNav.Margin=new Thickness(0,8,0,0);nav.Children.Insert(5,tournamentGridNav);
  body.Children.Add(tournamentGridPanel);
 }
 void ShowTournamentGrid(){
  // Other pages are hidden and every other nav button is reset, so only the grid page and its
  // button end up active.
  HideStudy();
  sessionPanel.Visibility=lobbyPanel.Visibility=settings.Visibility=session.Visibility=Visibility.Collapsed;
  sessionNav.Background=settingsNav.Background=panelNav.Background=lobbyNav.Background=studyNav.Background=Brushes.Transparent;
  try{
   // The view is built once and reused on later visits, with its data under the "Grilla" folder of
   // `root`.
   if(tournamentGridView==null){
    tournamentGridView=new OrbitaSchedule.TournamentGridView(this,Path.Combine(root,"Grilla"),tournamentAssets,RefreshOriginalGridInObs);
    tournamentGridPanel.Children.Add(tournamentGridView);
   }
   tournamentGridPanel.Visibility=Visibility.Visible;
   tournamentGridNav.Background=B("#2C2541");
   pageEyebrow.Text="TORNEOS · RESULTADOS · OBS";
   pageTitle.Text="La grilla de tu sesión.";
   pageSubtitle.Text="Programá los torneos y compartí el progreso en tu transmisión.";
   UpdatePreviews();
  }catch(Exception ex){
   ShowPage(false);
   CaptureFeedback(ex.Message);
  }
 }
 /// <summary>
 /// The flush runs only if the grid was visible, and its errors are reported rather than thrown, so
 /// hiding always completes.
 /// </summary>
 void HideTournamentGrid(){if(tournamentGridPanel.Visibility==Visibility.Visible){try{tournamentGridView?.Flush();}catch(Exception ex){CaptureFeedback(ex.Message);}}tournamentGridPanel.Visibility=Visibility.Collapsed;
  if(tournamentGridNav!=null)tournamentGridNav.Background=Brushes.Transparent;}
 // Refreshes every OBS browser source whose local file is the given grid file.
 async Task RefreshOriginalGridInObs(string currentFile){
  // The method needs a live OBS connection and throws a user-facing message otherwise.
  if(obs?.Connected!=true)throw new InvalidOperationException("Conectá OBS Studio o Streamlabs Desktop en Preferencias → Streaming, o copiá la ruta de la grilla en una fuente Navegador con Archivo local.");
  // Only inputs of kind "browser_source" are examined, and each one's settings are fetched one
  // request at a time.
  var inputs=await obs.Request("GetInputList",new{inputKind="browser_source"});int count=0;
  foreach(var input in inputs.GetProperty("inputs").EnumerateArray()){
   var name=input.GetProperty("inputName").GetString()!;var settings=await obs.Request("GetInputSettings",new{inputName=name});
   var current=settings.GetProperty("inputSettings");
   // A source qualifies only when `is_local_file` is literally true and a `local_file` value is
   // present.
   if(current.TryGetProperty("is_local_file",out var local)&&local.ValueKind==JsonValueKind.True&&current.TryGetProperty("local_file",out var file)){
    // Paths are compared after full-path normalization and without regard to case. A path that
    // cannot be normalized counts as no match rather than an error.
    var match=false;try{match=string.Equals(Path.GetFullPath(file.GetString()??""),Path.GetFullPath(currentFile),StringComparison.OrdinalIgnoreCase);}catch{}
    // The "refreshnocache" button reloads the source without changing its settings. For example,
    // two matching sources give the message "Grilla actualizada en 2 fuentes de OBS."
    if(match){await obs.Request("PressInputPropertiesButton",new{inputName=name,propertyName="refreshnocache"});count++;}
   }
  }
  // Finding no matching source is treated as an error, so the caller learns the grid is not wired
  // into OBS.
  if(count==0)throw new InvalidOperationException("Agregá en OBS una fuente Navegador y pegá la ruta de esta grilla en Archivo local.");
  CaptureFeedback($"Grilla actualizada en {count} fuentes de OBS.");
 }
 internal void VerifyOriginalGrid(){
  // Each passing check is appended to the validation file, so earlier runs' lines stay in it. A
  // failing check throws before anything is written.
  void Check(bool ok,string name){if(!ok)throw new Exception(name);File.AppendAllText(System.IO.Path.Combine(AppContext.BaseDirectory,"orbita-grid-validation.txt"),"PASS "+name+Environment.NewLine);}
  ShowTournamentGrid();Check(tournamentGridView!=null&&tournamentGridPanel.Visibility==Visibility.Visible&&settings.Visibility==Visibility.Collapsed&&session.Visibility==Visibility.Collapsed,"new left navigation opens grid inside original app");
  // The view runs its own integration checks before the window-level ones continue.
  tournamentGridView.VerifyIntegration();
  // Real OBS refresh: the request list written to the mock must contain ONLY browser-source
  // reloads of the exact grid file — no scene switch, no source creation/settings call.
  var mock=new ObsMockSocket{BrowserMode=true,BrowserFile=OrbitaSchedule.Store.OverlayPath};
  // The async calls are blocked on so the checks run in order. Afterwards the connection is
  // disposed and `obs` set to null, so nothing later uses the mock.
  using(mock){obs=new ObsConnection(mock);obs.Connect(4455,"secret").GetAwaiter().GetResult();RefreshOriginalGridInObs(OrbitaSchedule.Store.OverlayPath).GetAwaiter().GetResult();Check(mock.BrowserRefreshes==1&&!mock.Requests.Contains("SetInputSettings")&&!mock.Requests.Contains("SetCurrentProgramScene"),"OBS refresh only targets original grid browser source and preserves table capture/scene");obs.Dispose();obs=null;}
  // Captures are taken at 1050 DIP width for the compact layout, and the width is then set back to
  // 1500.
  CaptureWindow("orbita-grid-tournaments");Width=1050;UpdateLayout();CaptureWindow("orbita-grid-compact");Width=1500;
  // Showing the regular page must also hide the grid.
  HideTournamentGrid();ShowPage(false);Check(tournamentGridPanel.Visibility==Visibility.Collapsed&&session.Visibility==Visibility.Visible,"table navigation hides grid");
  ShowTournamentGrid();Check(tournamentGridPanel.Visibility==Visibility.Visible,"returning to grid restores view");
  SetSidebarCompact(true);CaptureWindow("orbita-grid-sidebar-compact");SetSidebarCompact(false);
  // The grid and tray are closed, so this test ends the window's working state.
  tournamentGridView.CloseGrid();tray.Dispose();
 }
}
