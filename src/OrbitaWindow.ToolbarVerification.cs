/*
 * Self-test for the capture toolbar that throws on the first failed check, naming that check.
 * First it lays out every subset of toolbar actions at both sizes through the real bar builder.
 * Then it drives live badges over owned fixture windows: it hides and shrinks the bar, saves its
 * relative position to disk, reloads it, and reopens over a differently sized window. It also
 * checks per-room saving and reset-to-center, and renders the customization panel to a PNG. The
 * routine replaces `toolbarOptions`, `state.Tables` and `hwnd` as it goes, and its `finally` block
 * closes every badge and fixture and disposes the tray.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using System.Web;
using Microsoft.Win32;
using WebSocket=System.Net.WebSockets.WebSocket;
using File=System.IO.File; using Path=System.IO.Path; using Point=System.Windows.Point; using Size=System.Windows.Size; using Rect=System.Windows.Rect; using Brushes=System.Windows.Media.Brushes; using Binding=System.Windows.Data.Binding; using MessageBoxButton=System.Windows.MessageBoxButton; using Application=System.Windows.Application; using Window=System.Windows.Window; using Orientation=System.Windows.Controls.Orientation; using Button=System.Windows.Controls.Button; using ProgressBar=System.Windows.Controls.ProgressBar; using TextBox=System.Windows.Controls.TextBox; using CheckBox=System.Windows.Controls.CheckBox; using ComboBox=System.Windows.Controls.ComboBox; using MessageBox=System.Windows.MessageBox; using MessageBoxImage=System.Windows.MessageBoxImage; using Stream=System.IO.Stream; using MessageBoxResult=System.Windows.MessageBoxResult; using RadioButton=System.Windows.Controls.RadioButton; using ContextMenu=System.Windows.Controls.ContextMenu; using MenuItem=System.Windows.Controls.MenuItem; using Cursors=System.Windows.Input.Cursors; using Cursor=System.Windows.Input.Cursor; using Timer=System.Threading.Timer; using ContextMenuStrip=System.Windows.Forms.ContextMenuStrip; using ToolStripMenuItem=System.Windows.Forms.ToolStripMenuItem; using ToolStripSeparator=System.Windows.Forms.ToolStripSeparator; using NotifyIcon=System.Windows.Forms.NotifyIcon; using ToolTipIcon=System.Windows.Forms.ToolTipIcon; using DragEventArgs=System.Windows.DragEventArgs; using Clipboard=System.Windows.Clipboard; using MouseEventArgs=System.Windows.Input.MouseEventArgs; using TextDataFormat=System.Windows.TextDataFormat;
using OrbitaSchedule;

public sealed partial class OrbitaWindow {
 internal void VerifyToolbarOptions(){
  // Local assertion: a false condition throws an `Exception` whose message is the check's name,
  // which ends the run at that point.
  void Check(bool ok,string name){ if(!ok) throw new Exception(name); }
  // Two hidden-from-taskbar fixtures with different sizes (900×650 and 1100×750), so the reopen
  // step restores placement onto a table of another size.
  Window windowA=new Window{Title="Toolbar owned fixture",Width=900,Height=650,ShowActivated=false,ShowInTaskbar=false}; Window windowB=new Window{Title="Toolbar reopened fixture",Width=1100,Height=750,ShowActivated=false,ShowInTaskbar=false};
  try{
   // Exhaustively measure every selected-subset/size combination through the real bar template.
   for(int mask=0;mask<64;mask++) foreach(bool large in new[]{false,true}){
    // Bit i of mask selects ToolbarOptions.Actions[i], so 0..63 covers every subset of the six
    // actions. With the two sizes that gives 128 layouts. An empty mask is measured too.
    toolbarOptions.Buttons=ToolbarOptions.Actions.Where((_,i)=>(mask&(1<<i))!=0).ToArray();
    // A throwaway badge with an empty `Table` is enough to build a strip. `Compact` takes the
    // current `large` flag as it stands.
    var probe=new CaptureBadge{Table=new Table(),Compact=large};
    // The available width comes from `toolbarOptions.Width(large)`, so each layout is measured in
    // the width the options give for that size.
    var strip=BuildTableActionStrip(probe); double width=toolbarOptions.Width(large);
    // The strip is measured, arranged and updated at a fixed 36-DIP height so that `ActualWidth`
    // on each button holds real laid-out values.
    strip.Measure(new Size(width,36));strip.Arrange(new Rect(0,0,width,36));strip.UpdateLayout();
    var rendered=((Grid)strip.Child).Children.OfType<Button>().ToArray();
    // The button `Tag` values must equal the requested ids in the same order. An empty mask must
    // produce no buttons at all.
    Check(rendered.Select(b=>(string)b.Tag!).SequenceEqual(toolbarOptions.Buttons),"only requested buttons are built");
    // Each built button must end up at least 50 DIP wide.
    Check(rendered.All(b=>b.ActualWidth>=50),"configured buttons keep readable widths");
   }
   // The fixture must be shown so it owns a native handle that the table entry can point at.
   windowA.Show();hwnd=new WindowInteropHelper(this).Handle;
   // One table targets the fixture, and its handle becomes the key for the badge in
   // `captureButtons`.
   state.Tables=new[]{new Table{Handle=new WindowInteropHelper(windowA).Handle.ToInt64(),Title=windowA.Title,Room="GG"}};
   // Every toolbar checkbox is cleared before syncing, so the badge is created with an empty
   // selection.
   foreach(var check in toolbarChecks.Values) check.IsChecked=false;SyncCaptureButtons();
   var badge=captureButtons[state.Tables[0].Handle];Check(!badge.Window.IsVisible,"empty selection hides the bar");
   toolbarChecks["capture"].IsChecked=true;toolbarChecks["live"].IsChecked=true;SyncCaptureButtons();
   // With exactly the "capture" and "live" controls checked, the live badge window must be 208 DIP
   // wide and visible.
   Check(badge.Window.Width==208&&badge.Window.IsVisible,"two selected controls shrink the live toolbar");
   // Real disk round trip: a fresh loaded instance (separate object, read from file) retains
   // the selected controls and relative table/size placement, and the reopened bar applies them.
   var visiblePoint=MesaNative.VisibleRect(new IntPtr(badge.Table.Handle));var scale=VisualTreeHelper.GetDpi(badge.Window);
   double tableWidth=(visiblePoint.Right-visiblePoint.Left)/scale.DpiScaleX,tableHeight=(visiblePoint.Bottom-visiblePoint.Top)/scale.DpiScaleY;
   // The position is saved from offsets 125 and 80 against the table's DIP size. The file is then
   // loaded into a separate object, so the check reads what reached disk and not the in-memory
   // options.
   SaveToolbarPosition(badge,tableWidth,tableHeight,125,80);var saved=ToolbarOptions.Load(ToolbarOptionsPath);
   // Under the shared-position setting, the saved entry is keyed "all".
   Check(saved.Buttons.SequenceEqual(new[]{"capture","live"})&&saved.Positions.ContainsKey("all"),"buttons and relative position persist to disk");
   // `expected` holds the relative X/Y fractions that the reopened bar is compared against.
   var expected=saved.Positions["all"];
   windowA.Close();
   // A brand-new native window of a different size gets a new badge that restores the saved placement.
   toolbarOptions=saved;windowB.Show();
   state.Tables=new[]{new Table{Handle=new WindowInteropHelper(windowB).Handle.ToInt64(),Title=windowB.Title,Room="GG"}};
   SyncCaptureButtons();
   var badgeB=captureButtons[state.Tables[0].Handle];
   visiblePoint=MesaNative.VisibleRect(new IntPtr(badgeB.Table.Handle));scale=VisualTreeHelper.GetDpi(badgeB.Window);
   double widthB=visiblePoint.Right/scale.DpiScaleX-visiblePoint.Left/scale.DpiScaleX,heightB=visiblePoint.Bottom/scale.DpiScaleY-visiblePoint.Top/scale.DpiScaleY;
   // Left must equal the table's left plus X times the free width, within 1 DIP, and Top is
   // checked the same way. For example, with a table 1000 DIP wide, a bar 208 DIP wide and X=0.25,
   // Left sits 198 DIP from the table edge.
   Check(Math.Abs(badgeB.Window.Left-visiblePoint.Left/scale.DpiScaleX-expected.X*(widthB-badgeB.Window.Width))<1&&Math.Abs(badgeB.Window.Top-visiblePoint.Top/scale.DpiScaleY-expected.Y*(heightB-badgeB.Window.Height))<1,"reopened native window restores relative placement at a different size");
   // Per room and reset-to-center.
   toolbarOptions.SamePosition=false;SaveToolbarPosition(badgeB,widthB,heightB,40,45);
   Check(ToolbarOptions.Load(ToolbarOptionsPath).Positions.ContainsKey("room:GG"),"per-room positioning persists independently");
   // Clearing all positions and saving the options must put the open badge back at its default.
   toolbarOptions.Positions.Clear();SaveToolbarOptions();
   // The default is horizontally centered. For example, a table 1000 DIP wide with a bar 208 DIP
   // wide puts Left 396 DIP from the table edge.
   Check(Math.Abs(badgeB.Window.Left-visiblePoint.Left/scale.DpiScaleX-(widthB-badgeB.Window.Width)/2)<1,"reset restores top center");
   // Real customization surface, 700 DIP width.
   var custom=(StackPanel)BuildToolbarCustomization();custom.Width=700;custom.Measure(new Size(700,1000));
   custom.Arrange(new Rect(0,0,700,custom.DesiredSize.Height));custom.UpdateLayout();
   // The panel is rendered at 96 DPI, so one pixel equals one DIP. The height is rounded up so no
   // row is clipped.
   var renderTarget=new System.Windows.Media.Imaging.RenderTargetBitmap(700,(int)Math.Ceiling(custom.ActualHeight),96,96,PixelFormats.Pbgra32);
   renderTarget.Render(custom);
   var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderTarget));
   using(var stream=File.Create(Path.Combine(AppContext.BaseDirectory,"toolbar-options-preview.png")))encoder.Save(stream);
   // This summary is written only when every check above has passed, because any failure throws
   // first.
   File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"toolbar-options-validation.txt"),"PASS: 128 button subset/size layouts; selected controls only, readable widths; hidden-all recovery; two-button native bar shrinks to 208 DIP; real disk reload retains selected controls and relative placement across new native handles and table sizes; per-room saved position and reset to center. Owned fixtures only.");
  } finally {
    // The loop runs over an array snapshot of the badges, so the dictionary is not enumerated
    // while windows close.
    foreach(var badge in captureButtons.Values.ToArray())badge.Window.Close();
    state.Tables=Array.Empty<Table>();windowA.Close();windowB.Close();tray.Dispose();
  }
 }
}
