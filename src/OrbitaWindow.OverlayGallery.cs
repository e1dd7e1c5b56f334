/*
 * Adds an overlay gallery page to the main window, along with a long-lived PowerShell OCR worker
 * and two self-check routines that drive the real UI. Every overlay path starts from OverlayBytes,
 * which reads an embedded PNG resource. OverlayBitmap decodes those bytes for display, and
 * SaveOverlayFile writes them to disk unchanged. The gallery content is built once, on the first
 * ShowOverlayGallery call, and reused after that. ReadOcrAsync and CloseOcrWorker share one worker
 * process and its temporary script file. VerifyObsUI and VerifyOverlayGallery throw on the first
 * failed expectation and write report files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
public sealed partial class OrbitaWindow:Window
{
 /// <summary>
 /// Drives the OBS selection UI against ObsMockSocket and throws on the first failed expectation,
 /// so the pass file is written only when every check holds.
 /// </summary>
 void VerifyObsUI()
 {
 // First throws if no table has a nonzero handle; the mock is told to report that table's window
 // identity as the current source.
 var table=state.Tables.First(x=>x.Handle!=0);
 var socket=new ObsMockSocket{Window=WindowObsIdentity(new IntPtr(table.Handle))};
 obs=new ObsConnection(socket);
 obs.Connect(4455,"secret").GetAwaiter().GetResult();
 obsOptions.Source="Mesa";
 // The foreground window is recorded before showing the table, so the check below can prove that
 // ShowTableInObs did not steal focus.
 var fore=GetForegroundWindow();
 ShowTableInObs(table);
 if(socket.Method!=2)throw new Exception("OBS must use isolated Windows Graphics Capture");
 // The captured window must differ from the mock's property window, and at least one request must
 // carry the escaped "window" key that appears inside a nested JSON string.
 if(obsShown!=table.Handle||socket.Window==socket.PropertyWindow||!socket.Requests.Any(x=>x.Contains("\\\"window\\\":")))throw new Exception("OBS source selection failed");
 if(!socket.FixedArea||socket.BoundsWidth!=800||socket.BoundsHeight!=560)throw new Exception("OBS source must be 800x560 and non-resizable");
 if(GetForegroundWindow()!=fore)throw new Exception("OBS button took focus");
 if(obsLiveFrame is null||obsLiveLabel?.Text!= "● Mesa en vivo")throw new Exception("Live frame/label missing");
 var owner=new WindowInteropHelper(obsLiveFrame).Handle;
 var liveStyle=GetWindowLongPtr(owner,GWL_EXSTYLE);
 // The mask combines WS_EX_NOACTIVATE (0x08000000) and WS_EX_TRANSPARENT (0x20), and index -8
 // reads the owner window, which must be the table itself.
 if((liveStyle.ToInt64()&0x08000020)!=0x08000020||GetWindowLongPtr(owner,-8)!=new IntPtr(table.Handle))throw new Exception("Live frame must be click-through, no-activate and owned by table");
 var card=captureButtons[table.Handle];
 if(card.ObsButton?.Content.ToString()!="Mostrar Mesa"||card.ObsButton.Background.ToString()!=B("#197E68").ToString())throw new Exception("OBS button highlight failed");
 if(previews.First(new TablePreviewMatch{table=table}.Matches).Card.BorderBrush.ToString()!=B("#55E6BD").ToString())throw new Exception("Table card highlight failed");
 // A second call on the same table must leave the 800x560 bounds untouched.
 ShowTableInObs(table);
 if(socket.BoundsWidth!=800||socket.BoundsHeight!=560)throw new Exception("OBS area changed after source size changed");
 // Each of the three refresh scenarios (null activity, inactive source, source switched to another
 // window) must clear obsShown; the inactive case must also remove the live frame.
 socket.NullActivity=true;RefreshObsSelection().GetAwaiter().GetResult();if(obsShown!=0)throw new Exception("Null activity incorrectly highlighted");
 socket.NullActivity=false;socket.Active=false;RefreshObsSelection().GetAwaiter().GetResult();if(obsShown!=0||obsLiveFrame is not null)throw new Exception("Inactive source still highlighted");
 socket.Active=true;socket.Window="other:Class:client.exe";RefreshObsSelection().GetAwaiter().GetResult();if(obsShown!=0)throw new Exception("External source change left stale highlight");
 DisconnectObs();if(obsShown!=0)throw new Exception("Disconnect left highlight");
 File.WriteAllText(Path.Combine(root,"orbita-obs-ui-validation.txt"),"PASS (simulated OBS): native window identity, exact source update, no focus/scene change, button/card/live frame highlights and click-through label and clearing on inactive source/change/disconnect.");
 }
 /// <summary>
 /// Can be called when no worker exists; it kills, disposes and forgets the process, then deletes
 /// the temporary script, leaving both fields empty for the next start.
 /// </summary>
 void CloseOcrWorker()
 {
  if(sharedOcr!=null)
  {
   // HasExited and Kill throw InvalidOperationException when the process has no live handle, for
   // example when it exits between the check and the kill; that case is ignored.
   try{if(!sharedOcr.HasExited)sharedOcr.Kill();}catch(InvalidOperationException){}
   sharedOcr.Dispose();sharedOcr=null;
  }
  if(sharedOcrScript.Length>0)
  {
   // A delete failure is ignored and the path is still cleared, so the file is not retried.
   try{File.Delete(sharedOcrScript);}catch(IOException){}
   sharedOcrScript="";
  }
 }
 /// <summary>
 /// The protocol is one JSON string line in and one Base64 line out. The output decodes to UTF-8
 /// JSON, and an object holding an "Error" property is turned into an exception.
 /// </summary>
 async Task<string>ReadOcrAsync(string image)
 {
  // A worker is started lazily and restarted when it has exited; CloseOcrWorker runs first so any
  // stale script is removed.
  if(sharedOcr==null||sharedOcr.HasExited)
  {
   CloseOcrWorker();
   // A GUID-based name gives each worker its own script file in the temp folder.
   sharedOcrScript=Path.Combine(Path.GetTempPath(),"orbita-ocr-worker-"+Guid.NewGuid().ToString("N")+".ps1");
   var assembly=typeof(OrbitaWindow).Assembly;
   // Single throws unless exactly one resource name ends with the script name.
   var name=assembly.GetManifestResourceNames().Single(x=>x.EndsWith("sharkscope-ocr.ps1"));
   using(var source=assembly.GetManifestResourceStream(name)!)using(var target=File.Create(sharedOcrScript))source.CopyTo(target);
   var starting=new ProcessStartInfo("powershell.exe"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};
   foreach(var argument in new[]{"-NoProfile","-ExecutionPolicy","Bypass","-File",sharedOcrScript,"-Worker"})starting.ArgumentList.Add(argument);
   sharedOcr=Process.Start(starting)!;
   // Redirected stderr is drained with a no-op handler, because an unread pipe can fill and block
   // the child process.
   sharedOcr.ErrorDataReceived+=(_,_)=>{};
   sharedOcr.BeginErrorReadLine();
  }
  // Serializing the path as JSON escapes quotes and backslashes, so the request stays on a single
  // line.
  await sharedOcr.StandardInput.WriteLineAsync(JsonSerializer.Serialize(image));
  await sharedOcr.StandardInput.FlushAsync();
  var read=sharedOcr.StandardOutput.ReadLineAsync();
  // The worker is given three seconds. On timeout it is killed, because the late reply would
  // otherwise be read as the answer to the next request.
  var completed=await Task.WhenAny(read,Task.Delay(3000));
  if(completed!=read){CloseOcrWorker();throw new Exception("La lectura OCR superó los tres segundos.");}
  var raw=await read;
  // A null line means the worker's stdout closed, so the dead process is cleaned up before the
  // exception is thrown.
  if(raw==null){CloseOcrWorker();throw new Exception("El lector OCR se cerró.");}
  raw=Encoding.UTF8.GetString(Convert.FromBase64String(raw));
  using var response=JsonDocument.Parse(raw);
  if(response.RootElement.ValueKind==JsonValueKind.Object&&response.RootElement.TryGetProperty("Error",out var error))throw new Exception(error.GetString());
  // The decoded JSON text is returned rather than the parsed document, which is disposed when the
  // method ends.
  return raw;
 }
 /// <summary>
 /// The resource name is the prefix plus the design Id plus ".png"; for example, Id "neon" gives
 /// "Orbita.OverlayAssets.neon.png". A missing resource raises FileNotFoundException naming the
 /// design.
 /// </summary>
 static byte[] OverlayBytes(OverlayDesign design)
 {
  var assembly=Assembly.GetExecutingAssembly();
  const string prefix="Orbita.OverlayAssets.";
  using var source=assembly.GetManifestResourceStream(prefix+design.Id+".png")?? throw new FileNotFoundException("No se encontró el overlay "+design.Name);
  using var output=new MemoryStream();source.CopyTo(output);return output.ToArray();
 }

 /// <summary>
 /// A decodeWidth of 0 keeps the full pixel size; otherwise only the width is set, so WPF scales
 /// the height to keep the aspect ratio.
 /// </summary>
 static BitmapImage OverlayBitmap(OverlayDesign design,int decodeWidth=0)
 {
  using var input=new MemoryStream(OverlayBytes(design));
  var image=new BitmapImage();
  image.BeginInit();
  // OnLoad reads the whole stream during EndInit, which lets the using block dispose the
  // MemoryStream after the method returns.
  image.CacheOption=BitmapCacheOption.OnLoad;
  if(decodeWidth>0)image.DecodePixelWidth=decodeWidth;
  image.StreamSource=input;
  image.EndInit();
  // Freezing makes the bitmap read-only and usable from other threads.
  image.Freeze();
  return image;
 }

 /// <summary>
 /// Builds a 20x20 tile with a dark base and two lighter 10x10 squares on its diagonal, which
 /// repeats as a checkerboard. Absolute viewport units keep the squares at 10 px whatever the
 /// element size.
 /// </summary>
 static Brush TransparencyBrush()
 {
  var drawing=new DrawingGroup();
  drawing.Children.Add(new GeometryDrawing(B("#242735"),null,new RectangleGeometry(new Rect(0,0,20,20))));
  drawing.Children.Add(new GeometryDrawing(B("#323646"),null,new RectangleGeometry(new Rect(0,0,10,10))));
  drawing.Children.Add(new GeometryDrawing(B("#323646"),null,new RectangleGeometry(new Rect(10,10,10,10))));
  return new DrawingBrush(drawing){TileMode=TileMode.Tile,Viewport=new Rect(0,0,20,20),ViewportUnits=BrushMappingMode.Absolute,Stretch=Stretch.None};
 }

 static TextBlock OverlayCopy(string text,int size=13,string color="#AAB3C9")
 {
  var block=Text(text,size,color,false);
  block.TextWrapping=TextWrapping.Wrap;
  // Line height is 1.5 times the font size; for example, size 13 gives 19.5.
  block.LineHeight=size*1.5;
  return block;
 }

 void BuildOverlayGallery(Grid body,StackPanel nav)
 {
  overlayGalleryNav=NavBtn("overlays","Overlays",ShowOverlayGallery);
  overlayGalleryNav.Background=Brushes.Transparent;
  overlayGalleryNav.Margin=new Thickness(0,8,0,0);
  overlayGalleryNav.ToolTip="Ver y descargar overlays para OBS";
  // Insert at index 6 throws ArgumentOutOfRangeException unless the nav panel already holds at
  // least six children.
  nav.Children.Insert(6,overlayGalleryNav);
  // Only the empty panel is added here; its content is built on the first visit.
  body.Children.Add(overlayGalleryPanel);
 }

 void ShowOverlayGallery()
 {
  HideStudy();
  lobbyPanel.Visibility=sessionPanel.Visibility=Visibility.Collapsed;
  settings.Visibility=session.Visibility=Visibility.Collapsed;
  // Every other nav button is reset so that only the gallery button shows as selected.
  sessionNav.Background=settingsNav.Background=panelNav.Background=lobbyNav.Background=studyNav.Background=Brushes.Transparent;
  if(!overlayGalleryBuilt)
  {
   BuildOverlayGalleryContent();
   overlayGalleryBuilt=true;
  }
  overlayGalleryPanel.Visibility=Visibility.Visible;
  overlayGalleryNav.Background=B("#2C2541");
  pageTitle.Text="Un marco para tu transmisión.";
  pageSubtitle.Text="Explorá los diseños y descargá el PNG listo para OBS.";
  pageEyebrow.Text="RECURSOS PARA STREAM";
  UpdatePreviews();
 }

 void HideOverlayGallery()
 {
  // The nav button may not exist yet, so it is null-checked; the panel itself is used directly.
  overlayGalleryPanel.Visibility=Visibility.Collapsed;
  if(overlayGalleryNav!=null)overlayGalleryNav.Background=Brushes.Transparent;
 }

 void BuildOverlayGalleryContent()
 {
  var content=new StackPanel();
  var heading=new StackPanel();
  heading.Children.Add(Text("8 DISEÑOS  ·  PNG CON TRANSPARENCIA",11,"#C1A2FF",true));
  var intro=OverlayCopy("Un mismo diseño, tres espacios: usalos para la cámara, la grilla y la mesa. Las aberturas transparentes dejan ver las fuentes que coloques debajo en OBS.");
  intro.Margin=new Thickness(0,10,0,12);
  heading.Children.Add(intro);
  var expander=new Expander{Header="Cómo usar los PNG y acomodar las fuentes en OBS",Foreground=B("#E5D8FF"),Margin=new Thickness(0,0,0,4)};
  var guide=new StackPanel{Margin=new Thickness(0,12,0,0)};
  foreach(var step in new[]
  {
   "1. Descargá el diseño. En OBS, elegí Fuentes → + → Imagen y seleccioná el PNG. Se descarga el original de 1672 × 941 píxeles, con su transparencia intacta.",
   "2. Colocá la fuente Imagen por encima de las capturas de mesa, la cámara y la fuente Navegador de la grilla. Las zonas transparentes muestran el contenido de abajo: no necesitás quitar un fondo ni usar un filtro de color.",
   "3. Mové y ajustá el tamaño de cada fuente de contenido por separado hasta encajarla en una abertura. Conservá las proporciones para evitar deformaciones; si sobra contenido, recortá sus bordes (Alt + arrastrar el borde en OBS).",
   "4. Ajustá el overlay completo al lienzo manteniendo sus proporciones y bloqueá su fuente cuando esté ubicado. Las mesas, la cámara y la grilla siguen pudiendo moverse de forma independiente debajo.",
   "El PNG es una imagen única: sus marcos y adornos no se separan ni se mueven individualmente. La transparencia permite acomodar el contenido detrás de ellos. Al ser una imagen de píxeles, ampliarla mucho puede reducir su nitidez.",
   "El damero de las vistas previas indica las zonas transparentes. No forma parte del archivo que descargás."
  })
  {
   var text=OverlayCopy(step);
   text.Margin=new Thickness(0,0,0,12);
   guide.Children.Add(text);
  }
  expander.Content=guide;
  heading.Children.Add(expander);
  var introBox=Box(heading,"#1B1A2B",16);
  introBox.Margin=new Thickness(0,0,0,22);
  content.Children.Add(introBox);
  var cards=new System.Windows.Controls.Primitives.UniformGrid{Columns=2};
  content.Children.Add(cards);
  // Below 760 px of panel width the cards collapse to one column. The handler is attached once,
  // because this method runs only once.
  overlayGalleryPanel.SizeChanged+=(_,_)=>cards.Columns=overlayGalleryPanel.ActualWidth<760?1:2;
  foreach(var design in OverlayDesigns)
  {
   var stack=new StackPanel();
   var preview=new Border{Background=TransparencyBrush(),CornerRadius=new CornerRadius(8),ClipToBounds=true,
    Child=new System.Windows.Controls.Image{Source=OverlayBitmap(design,720),Stretch=Stretch.Uniform}};
   preview.Cursor=Cursors.Hand;
   preview.ToolTip="Ver "+design.Name+" en grande";
   preview.MouseLeftButtonUp+=(_,_)=>ShowOverlayPreview(design);
   stack.Children.Add(preview);
   var title=Text(design.Name,19,"#F1EAFB",true);
   title.Margin=new Thickness(0,16,0,5);
   stack.Children.Add(title);
   var copy=OverlayCopy(design.Description);
   copy.MinHeight=40;
   stack.Children.Add(copy);
   var meta=Text("PNG transparente  ·  1672 × 941",11,"#B29ACE");
   meta.Margin=new Thickness(0,8,0,14);
   stack.Children.Add(meta);
   var actions=new WrapPanel();
   actions.Children.Add(Btn("Ver en grande",()=>ShowOverlayPreview(design)));
   actions.Children.Add(Btn("Descargar PNG",()=>DownloadOverlay(design),true));
   stack.Children.Add(actions);
   var card=Box(stack,"#181C27",16);
   // The right margin of 14 provides the gap between the two grid columns.
   card.Margin=new Thickness(0,0,14,18);
   card.BorderBrush=B("#303246");card.BorderThickness=new Thickness(1);
   cards.Children.Add(card);
  }
  // Disabling horizontal scrolling makes the wrapped text follow the panel width instead of
  // growing sideways.
  overlayGalleryPanel.Children.Add(new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Padding=new Thickness(0,0,6,0)});
 }

 Window CreateOverlayPreview(OverlayDesign design)
 {
  // Sharing the main window's Resources applies its styles here; Owner lets CenterOwner place the
  // preview over this window.
  var window=new Window{Owner=this,Title=design.Name+" · Overlay PNG",Width=1100,Height=750,MinWidth=600,MinHeight=450,
  WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=B("#11101D"),Foreground=Brushes.White,Resources=Resources};
  var dock=new DockPanel{Margin=new Thickness(24)};
  var footer=new StackPanel{Margin=new Thickness(0,18,0,0)};
  footer.Children.Add(OverlayCopy("PNG original · 1672 × 941 · Las áreas con damero son transparentes.",13,"#AAB3C9"));
  var actions=new WrapPanel{Margin=new Thickness(0,12,0,0)};
  actions.Children.Add(Btn("Descargar PNG",()=>DownloadOverlay(design),true));
  actions.Children.Add(Btn("Cerrar",window.Close));
  footer.Children.Add(actions);
  DockPanel.SetDock(footer,Dock.Bottom);
  // The footer is docked and added before the image, so the image, as the last child, fills the
  // remaining space.
  dock.Children.Add(footer);
  dock.Children.Add(new Border{Background=TransparencyBrush(),
   Child=new System.Windows.Controls.Image{Source=OverlayBitmap(design),Stretch=Stretch.Uniform}});
  window.Content=dock;
  window.KeyDown+=(_,e)=>{if(e.Key==Key.Escape)window.Close();};
  return window;
 }

 void ShowOverlayPreview(OverlayDesign design)
 {
  // Failures while building the preview, such as a missing resource, become a feedback message
  // instead of an unhandled exception.
  try{CreateOverlayPreview(design).Show();}
  catch(Exception error){CaptureFeedback("No se pudo abrir el overlay: "+error.Message);}
 }

 /// <summary>
 /// The file is written from the raw resource bytes, so nothing is re-encoded.
 /// </summary>
 static void SaveOverlayFile(OverlayDesign design,string path)=>File.WriteAllBytes(path,OverlayBytes(design));

 void DownloadOverlay(OverlayDesign design)
 {
  var save=new Microsoft.Win32.SaveFileDialog
  {
   Title="Descargar overlay PNG",
   Filter="Imagen PNG con transparencia|*.png",
   DefaultExt=".png",
   AddExtension=true,
   FileName="Overlay OBS - "+design.Name+".png"
  };
  // ShowDialog returns a nullable bool; both cancel and null end the method without writing.
  if(save.ShowDialog(this)!=true)return;
  try
  {
   SaveOverlayFile(design,save.FileName);
   CaptureFeedback("Overlay guardado en "+save.FileName);
  }
  catch(Exception error)
  {
   MessageBox.Show(this,"No se pudo guardar el PNG: "+error.Message,"Descargar overlay",MessageBoxButton.OK,MessageBoxImage.Error);
  }
 }

 /// <summary>
 /// Check appends a PASS line and throws on the first failure, so the report lists everything that
 /// passed before the failing step.
 /// </summary>
 internal void VerifyOverlayGallery()
 {
  var report=Path.Combine(AppContext.BaseDirectory,"orbita-overlays-validation.txt");
  void Check(bool ok,string label)
  {
   if(!ok)throw new Exception(label);
   File.AppendAllText(report,"PASS "+label+Environment.NewLine);
  }
  // The report is truncated first, so PASS lines from earlier runs do not remain.
  File.WriteAllText(report,"");
  var proof=Path.Combine(root,"overlay-download-test");
  Directory.CreateDirectory(proof);
  foreach(var design in OverlayDesigns)
  {
   var image=OverlayBitmap(design);
   Check(image.PixelWidth==1672&&image.PixelHeight==941,design.Id+" full resolution");
   // Converting to Bgra32 puts alpha at every fourth byte, starting at offset 3. The stride is
   // 1672 × 4 = 6688 bytes, and the buffer is 1672 × 941 × 4 = 6,293,408 bytes.
   var pixels=new FormatConvertedBitmap(image,PixelFormats.Bgra32,null,0);
   var bytes=new byte[1672*941*4];
   pixels.CopyPixels(bytes,1672*4,0);
   bool transparent=false,opaque=false;
   // The design must contain at least one fully transparent pixel (alpha 0) and one fully opaque
   // pixel (alpha 255).
   for(int i=3;i<bytes.Length;i+=4)
   {
    transparent|=bytes[i]==0;
    opaque|=bytes[i]==255;
   }
   Check(transparent&&opaque,design.Id+" real transparent and opaque pixels");
   var target=Path.Combine(proof,design.Id+".png");
   SaveOverlayFile(design,target);
   // Comparing SHA-256 hashes of the saved file and the resource bytes confirms the download is
   // byte-identical.
   Check(SHA256.HashData(File.ReadAllBytes(target)).SequenceEqual(SHA256.HashData(OverlayBytes(design))),design.Id+" download preserves exact original bytes");
  }

  ShowOverlayGallery();
  UpdateLayout();
  Check(overlayGalleryPanel.Visibility==Visibility.Visible&&session.Visibility==Visibility.Collapsed,"gallery opens in original app");
  RenderToPng(this,"orbita-overlays-gallery",(int)ActualWidth,(int)ActualHeight);
  // Index 1 requires at least two overlay designs.
  var preview=CreateOverlayPreview(OverlayDesigns[1]);
  preview.Show();preview.UpdateLayout();
  RenderToPng(preview,"orbita-overlays-preview",(int)preview.ActualWidth,(int)preview.ActualHeight);
  preview.Close();
  // The width and compact sidebar are changed before this render, so the capture shows the narrow
  // layout.
  Width=1050;SetSidebarCompact(true);UpdateLayout();
  RenderToPng(this,"orbita-overlays-compact",(int)ActualWidth,(int)ActualHeight);
  // Opening other pages must collapse the gallery; the tables page must also show the session
  // view.
  ShowStudyPanel();
  Check(overlayGalleryPanel.Visibility==Visibility.Collapsed,"study navigation hides gallery");
  ShowOverlayGallery();ShowPage(false);
  Check(overlayGalleryPanel.Visibility==Visibility.Collapsed&&session.Visibility==Visibility.Visible,"tables navigation hides gallery");
  tray.Dispose();
 }
 /// <summary>
 /// Performance data lives as JSON under root.
 /// </summary>
 string PerformancePath=>Path.Combine(root,"orbita-performance.json");
}
