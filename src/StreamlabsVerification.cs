/*
 * StreamlabsMockSocket is an in-memory WebSocket that parses each JSON-RPC request the client
 * sends, logs it as resource.method in Calls, answers from flag-driven state and queues the
 * replies, which ReceiveAsync hands back in chunks. StreamlabsVerification.Run drives
 * StreamlabsConnection, StreamlabsRpc, ObsFixedArea and ObsExactRouting against that socket,
 * flipping its flags between steps to provoke busy errors, promise ordering, silent refusals,
 * ambiguity and bad tokens. Each check either throws or appends a PASS line to a text report, so
 * the report lists the checks passed before the first failure. Order matters because most later
 * checks reuse one socket and connection whose window, scale and capture method were left by
 * earlier steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Replies exist only once SendAsync has queued them, so every ReceiveAsync must be preceded by
/// enough sends or by the opening frame.
/// </summary>
internal sealed class StreamlabsMockSocket:WebSocket
{
 /// <summary>
 /// frames holds queued replies; fragment is the reply currently being read and offset is how far
 /// into it the reads have got.
 /// </summary>
 readonly Queue<byte[]> frames=new();byte[] fragment;int offset;WebSocketState state=WebSocketState.Open;
 /// <summary>
 /// BusyReads and BusyWrites count how many coming getSources and updateSettings calls get a busy
 /// error before normal replies resume; the checks expect CaptureMethod 2 after modern
 /// configuration and 1 for compatible mode.
 /// </summary>
 internal bool MissingArea,DuplicateArea,BadAuth,Studio,Hidden,Duplicate,Ambiguous,EarlyPromise=true,WrongOpening,RejectPromise;internal string[] Windows={"Coin A:QtWindow:CoinPoker.exe","Coin B:QtWindow:CoinPoker.exe"};internal string Window="Coin A:QtWindow:CoinPoker.exe";internal bool IgnoreWindowUpdate,IgnoreMethodUpdate;internal int CaptureMethod=2;internal int BusyReads,BusyWrites;
 internal string StreamingStatus="live",StreamingStatusTime=DateTimeOffset.UtcNow.AddSeconds(-3600).ToString("O");internal bool NoSources;
 internal int Updates;internal int Refreshes;internal double ScaleX=.5,ScaleY=.5;internal readonly List<string>Calls=new();
 readonly bool framed;
 /// <summary>
 /// When framed, the SockJS opening frame "o" (or a different string for wrongOpening) is queued
 /// first, so the client's first read sees the handshake before any reply.
 /// </summary>
 internal StreamlabsMockSocket(bool wrongOpening=false,bool sockJs=true){framed=sockJs;WrongOpening=wrongOpening;if(framed)Raw(wrongOpening?"not-sockjs":"o");}
 void Raw(string value)=>frames.Enqueue(Encoding.UTF8.GetBytes(value));
 /// <summary>
 /// Framed replies are double-serialized: the JSON plus newline becomes a string inside a
 /// one-element array prefixed with "a"; unframed replies are the JSON plus newline.
 /// </summary>
 void Reply(object value)=>Raw(framed?"a"+JsonSerializer.Serialize(new[]{JsonSerializer.Serialize(value)+"\n"}):JsonSerializer.Serialize(value)+"\n");
 /// <summary>
 /// The source size follows the bound window (1000x700 for the first, 1600x1200
 /// otherwise), which is what drives the fixed-area scale checks.
 /// </summary>
 object Source(string id,string name,string type)=>new{id,sourceId=id,name,type,resourceId="Source"+JsonSerializer.Serialize(new[]{id}),width=Window==Windows[0]?1000:1600,height=Window==Windows[0]?700:1200};
 /// <summary>
 /// Position stays at 120,80 and only ScaleX and ScaleY vary, so setTransform is the only way
 /// geometry changes.
 /// </summary>
 object Transform()=>new{position=new{x=120,y=80},scale=new{x=ScaleX,y=ScaleY},crop=new{top=0,right=0,bottom=0,left=0},rotation=0};
 object Item()=>new{id="item",sceneItemId="item",sourceId="table",name="Mesa",resourceId="SceneItem[\"scene\",\"item\",\"table\"]",transform=Transform(),visible=!Hidden,locked=true};
 object Scene()=>new{id="scene",name="Principal",resourceId="Scene[\"scene\"]",nodes=new[]{Item()}};
 /// <summary>
 /// Exceptions thrown here reach the client's send call directly instead of becoming JSON-RPC
 /// errors, which is how a forbidden or unexpected request fails the run.
 /// </summary>
 public override Task SendAsync(ArraySegment<byte>bytes,WebSocketMessageType kind,bool end,CancellationToken cancellation)
 {
  using var root=JsonDocument.Parse(bytes.AsMemory());
  if(framed&&root.RootElement.ValueKind!=JsonValueKind.Array)throw new Exception("Expected SockJS framing");
  if(!framed&&root.RootElement.ValueKind!=JsonValueKind.Object)throw new Exception("Raw Streamlabs endpoint requires JSON-RPC object, without SockJS envelope");
  // In SockJS framing the first array element is a string holding the JSON-RPC text, which needs a
  // second parse.
  string text=framed?root.RootElement[0].GetString():root.RootElement.GetRawText();
  using var request=JsonDocument.Parse(text);var envelope=request.RootElement;long id=envelope.GetProperty("id").GetInt64();string method=envelope.GetProperty("method").GetString();var p=envelope.GetProperty("params");string resource=p.GetProperty("resource").GetString();Calls.Add(resource+"."+method);var args=p.GetProperty("args");
  object result=null;bool promise=false;
  // Busy read errors carry a null id, so the client must tie them to the pending request without
  // id matching; busy write errors below keep the id.
  if(method=="getSources"&&BusyReads>0){BusyReads--;Reply(new{jsonrpc="2.0",id=(long?)null,error=new{code=-32603,message="INTERNAL_JSON_RPC_ERROR API server is busy. Try again later"}});return Task.CompletedTask;}
  if(method=="updateSettings"&&BusyWrites>0){BusyWrites--;Reply(new{jsonrpc="2.0",id,error=new{code=-32603,message="API server is busy. Try again later"}});return Task.CompletedTask;}
  if(resource=="StreamingService"&&method=="getModel")result=new{streamingStatus=StreamingStatus,streamingStatusTime=StreamingStatusTime};
  else if(method=="auth"){if(resource!="TcpServerService"||BadAuth||args[0].GetString()!="fixture-token"){Reply(new{jsonrpc="2.0",id,error=new{code=-32603,message="Invalid token"}});return Task.CompletedTask;}result=true;}
  else if(resource=="SourcesService"&&method=="getSources")result=NoSources?Array.Empty<object>():Duplicate?new object[]{Source("table","Mesa","window_capture"),Source("other","Mesa","window_capture"),Source("grid","Grilla","browser_source")}:new object[]{Source("table","Mesa","window_capture"),Source("cam","Camara","dshow_input"),Source("grid","Grilla","browser_source")};
  else if(resource=="TransitionsService"&&method=="getModel")result=new{studioMode=Studio};
  else if(resource=="ScenesService"&&method=="activeScene")result=Scene();
  else if(resource=="Scene[\"scene\"]"&&method=="getNodes")result=MissingArea?Array.Empty<object>():DuplicateArea?new object[]{Item(),Item()}:new object[]{Item()};
  else if(resource.StartsWith("SceneItem[")&&method=="getModel")result=Item();
  else if(resource.StartsWith("SceneItem[")&&method=="setTransform"){var set=args[0];if(set.EnumerateObject().Any(x=>x.Name!="scale"))throw new Exception("Do not move position/crop/rotation");ScaleX=set.GetProperty("scale").GetProperty("x").GetDouble();ScaleY=set.GetProperty("scale").GetProperty("y").GetDouble();result=null;}
  else if(resource=="Source[\"table\"]"&&method=="getSettings"){result=new{window=Window,priority=1,method=CaptureMethod,cursor=true};promise=true;}
  else if(resource=="Source[\"grid\"]"&&method=="getSettings")result=new{reload=true,url="fixture-grid.html"};
  else if(resource=="Source[\"table\"]"&&method=="getModel")result=Source("table","Mesa","window_capture");
  else if(resource=="Source[\"table\"]"&&method=="getPropertiesFormData")result=new[]{new{name="window",value=Window,options=(Ambiguous?new[]{Windows[0],Windows[0],Windows[1]}:Windows).Select(x=>new{description=x,value=x})}};
  else if(resource=="Source[\"table\"]"&&method=="updateSettings"){var set=args[0];if(set.GetProperty("priority").GetInt32()!=1||(set.GetProperty("method").GetInt32()!=2&&set.GetProperty("method").GetInt32()!=1)||!set.GetProperty("cursor").GetBoolean())throw new Exception("Exact window matching required");if(!IgnoreWindowUpdate)Window=set.GetProperty("window").GetString();if(!IgnoreMethodUpdate)CaptureMethod=set.GetProperty("method").GetInt32();Updates++;}
  else if(resource=="Source[\"grid\"]"&&method=="refresh")Refreshes++;
  else throw new Exception("Unexpected fixture call "+resource+"."+method);
  // A heartbeat frame "h" precedes each framed reply, so the client has to skip it.
  if(framed)Raw("h");
  // Both messages share the name promise-<id>, for example promise-7 for request 7; the event
  // carries the settings as data and isError from RejectPromise.
  if(promise){var promiseReply=new{jsonrpc="2.0",rpcEvent=new{type="EVENT",resourceId="PROMISE",resourceName="promise-"+id,isError=RejectPromise,data=result}};var resultReply=new{jsonrpc="2.0",id,result=(object)new{type="SUBSCRIPTION",resourceId="PROMISE",resourceName="promise-"+id}};
   // EarlyPromise queues the event before the subscription result, so the client must hold an
   // event for a promise it has not yet seen announced.
   if(EarlyPromise){Reply(promiseReply);Reply(resultReply);}else{Reply(resultReply);Reply(promiseReply);}
  }else Reply(new{jsonrpc="2.0",id,result});
  return Task.CompletedTask;
 }
 public override Task<WebSocketReceiveResult>ReceiveAsync(ArraySegment<byte>buffer,CancellationToken token)
 {
  // An empty queue throws, so reading more messages than were replied fails loudly.
  if(fragment==null){if(frames.Count==0)throw new Exception("No fixture response");fragment=frames.Dequeue();offset=0;}
  // Chunks are at most 97 bytes and end-of-message is flagged only on the last one; a 250-byte
  // reply arrives as 97, 97 and 56 bytes.
  int count=Math.Min(Math.Min(buffer.Count,97),fragment.Length-offset);Array.Copy(fragment,offset,buffer.Array,buffer.Offset,count);offset+=count;bool end=offset==fragment.Length;if(end)fragment=null;return Task.FromResult(new WebSocketReceiveResult(count,WebSocketMessageType.Text,end));
 }
 public override WebSocketState State=>state;public override WebSocketCloseStatus?CloseStatus=>null;public override string CloseStatusDescription=>null;public override string SubProtocol=>null;
 public override void Abort()=>state=WebSocketState.Aborted;
 /// <summary>
 /// Close, abort and dispose only change the reported state; no frames are touched.
 /// </summary>
 public override void Dispose()=>state=WebSocketState.Closed;
 public override Task CloseAsync(WebSocketCloseStatus status,string description,CancellationToken token){state=WebSocketState.Closed;return Task.CompletedTask;}
 public override Task CloseOutputAsync(WebSocketCloseStatus status,string description,CancellationToken token)=>CloseAsync(status,description,token);
}
internal static class StreamlabsVerification
{
 internal static void Run()
 {
  // The report is emptied at the start, so it reflects only this run.
  string report=Path.Combine(AppContext.BaseDirectory,"orbita-streamlabs-validation.txt");File.WriteAllText(report,"");
  // A failed check throws with its label as the message, ending the run; a passed one appends a
  // PASS line.
  void ok(bool ok,string label){if(!ok)throw new Exception(label);File.AppendAllText(report,"PASS "+label+Environment.NewLine);}
  // Only an IOException counts as the expected failure; any other exception propagates out of Run,
  // and no exception fails the check.
  void expectIo(Action action,string label){bool threw=false;try{action();}catch(IOException){threw=true;}ok(threw,label);}
  foreach(bool duplicates in new[]{false,true})
  {
   // The first pass has no scene item for the source, the second has two identical ones.
   using var partial=new StreamlabsMockSocket{MissingArea=!duplicates,DuplicateArea=duplicates};using var partialConnection=new StreamlabsConnection(new StreamlabsRpc(partial));
   partialConnection.Connect(59650,"fixture-token").GetAwaiter().GetResult();ObsFixedArea.Apply(partialConnection,"Mesa",null).GetAwaiter().GetResult();
   ObsExactRouting.Assign(partialConnection,"Mesa",partial.Windows[1]).GetAwaiter().GetResult();
   // Assignment must still rebind the window and set a warning, while the scale stays 0.5 and no
   // setTransform is sent.
   ok(partial.Window==partial.Windows[1]&&partialConnection.AreaWarning.Length>0&&partial.ScaleX==.5&&!partial.Calls.Any(c=>c.EndsWith("setTransform")),"missing/duplicate direct scene item does not block window assignment or alter geometry");
  }
  {
   // A one-millisecond retry delay keeps the busy retries fast.
   using var busySocket=new StreamlabsMockSocket{BusyReads=2};using var busyConnection=new StreamlabsConnection(new StreamlabsRpc(busySocket){RetryDelayMilliseconds=1});
   busyConnection.Connect(59650,"fixture-token").GetAwaiter().GetResult();
   busyConnection.Request("GetInputList",new{inputKind="window_capture"}).GetAwaiter().GetResult();
   // Two busy replies then success means exactly three getSources calls on the same connection.
   ok(busyConnection.Connected&&busySocket.Calls.Count(x=>x=="SourcesService.getSources")==3,"screenshot busy response with null request id retries read and recovers on same authenticated connection");
   // Twenty busy replies exceed the retry bound, so the request must end with an IOException.
   busySocket.BusyReads=20;
   expectIo(()=>busyConnection.Request("GetInputList",new{inputKind="window_capture"}).GetAwaiter().GetResult(),"persistent busy response ends bounded retry with actionable message");
   ok(busyConnection.Connected,"busy response does not disconnect authenticated Streamlabs");
   busySocket.BusyReads=0;busySocket.BusyWrites=1;var writesBeforeBusy=busySocket.Calls.Count(x=>x.EndsWith("updateSettings"));
   // A busy write must fail without retry; the count check expects exactly one extra
   // updateSettings.
   expectIo(()=>ObsExactRouting.Assign(busyConnection,"Mesa",busySocket.Windows[0]).GetAwaiter().GetResult(),"busy mutation is not automatically replayed");
   ok(busySocket.Calls.Count(x=>x.EndsWith("updateSettings"))==writesBeforeBusy+1,"window assignment sent only once while server busy");
  }
  // From here one socket and connection carry state through every remaining check.
  using var socket=new StreamlabsMockSocket();using var connection=new StreamlabsConnection(new StreamlabsRpc(socket));
  connection.Connect(59650,"fixture-token").GetAwaiter().GetResult();
  // Authentication must be the first call the connection makes.
  ok(connection.Connected&&socket.Calls[0]=="TcpServerService.auth","SockJS token authentication with fragmented replies");
  var list=connection.Request("GetInputList",new{inputKind="window_capture"}).GetAwaiter().GetResult();
  // Of the three listed sources only one is window_capture, so the filter must return one input.
  ok(list.GetProperty("inputs").GetArrayLength()==1,"window capture filtering excludes camera/browser");
  var before=connection.Request("GetInputSettings",new{inputName="Mesa"}).GetAwaiter().GetResult();
  ok(before.GetProperty("inputSettings").GetProperty("window").GetString()==socket.Windows[0],"early asynchronous promise resolved");
  // With EarlyPromise off the subscription result arrives before the event.
  socket.EarlyPromise=false;connection.Request("GetInputSettings",new{inputName="Mesa"}).GetAwaiter().GetResult();ok(true,"normal asynchronous promise resolved");
  var properties=connection.Request("GetInputPropertiesListPropertyItems",new{inputName="Mesa",propertyName="window"}).GetAwaiter().GetResult();
  ok(ObsExactRouting.Choices(properties,socket.Windows[1])==1,"source property window identities resolved");
  ObsFixedArea.Apply(connection,"Mesa",null).GetAwaiter().GetResult();ObsExactRouting.Assign(connection,"Mesa",socket.Windows[1]).GetAwaiter().GetResult();
  // 0.2916666… equals 0.5 × 700/1200, the first window's height over the second's; the width ratio
  // would give 0.3125.
  ok(socket.Window==socket.Windows[1]&&Math.Abs(socket.ScaleX-.2916666666666667)<.00001,"second Coin table assigned with exact title and fixed proportional area");
  ObsFixedArea.Apply(connection,"Mesa",null).GetAwaiter().GetResult();ObsExactRouting.Assign(connection,"Mesa",socket.Windows[0]).GetAwaiter().GetResult();
  // Returning must restore 0.5 rather than shrinking again, after exactly two accepted updates.
  ok(Math.Abs(socket.ScaleX-.5)<.00001&&socket.Updates==2,"returning to first table retains original area without cumulative shrink");
  // Windows[0] is already bound at 1000x700, so no new setTransform is expected.
  int prior=socket.Calls.Count(c=>c.EndsWith("setTransform"));ObsFixedArea.Apply(connection,"Mesa",null).GetAwaiter().GetResult();ObsExactRouting.Assign(connection,"Mesa",socket.Windows[0]).GetAwaiter().GetResult();
  ok(socket.Calls.Count(c=>c.EndsWith("setTransform"))==prior,"same-size table switch avoids redundant scale mutation");
  // Capture method 0 and new window identities test that assignment sets method 2 and that the
  // identity format is not tied to the first pair.
  socket.CaptureMethod=0;socket.Windows=new[]{"ACR tournament 100:ACRClass:ACR.exe","ACR tournament 200:ACRClass:ACR.exe"};socket.Window=socket.Windows[0];
  ObsExactRouting.Assign(connection,"Mesa",socket.Windows[1]).GetAwaiter().GetResult();
  ok(socket.Window==socket.Windows[1]&&socket.CaptureMethod==2,"ACR switch uses WGC like OBS and preserves unrelated settings");
  socket.CaptureMethod=1;var boundBeforeUpgrade=socket.Window;
  // Method 1 before configuration checks an upgrade to 2 that leaves the bound window alone and
  // enables overlay readiness.
  connection.ConfigureCaptureMode("Mesa").GetAwaiter().GetResult();
  ok(socket.CaptureMethod==2&&socket.Window==boundBeforeUpgrade&&connection.OverlayExclusionReady,"legacy source upgraded to WGC without rebinding its window");
  connection.UseModernCapture=false;connection.ConfigureCaptureMode("Mesa").GetAwaiter().GetResult();
  ok(socket.CaptureMethod==1&&socket.Window==boundBeforeUpgrade&&!connection.OverlayExclusionReady,"explicit compatible capture disables unsafe floating overlays");
  connection.UseModernCapture=true;socket.IgnoreMethodUpdate=true;
  // With method updates ignored, the unchanged read-back must raise an IOException and keep
  // readiness off.
  expectIo(()=>connection.ConfigureCaptureMode("Mesa").GetAwaiter().GetResult(),"silently refused modern capture is detected");
  ok(!connection.OverlayExclusionReady,"refused modern capture cannot enable floating overlays");
  socket.IgnoreMethodUpdate=false;connection.ConfigureCaptureMode("Mesa").GetAwaiter().GetResult();
  ok(connection.OverlayExclusionReady,"verified modern capture restores overlay readiness");
  const string acrTable="ACR tournament 100 Table 16 4000/8000:ACRClass:ACR.exe";
  // This identity is not among the socket's property options, yet assignment must still succeed.
  ObsExactRouting.Assign(connection,"Mesa",acrTable).GetAwaiter().GetResult();
  ok(socket.Window==acrTable,"stale Streamlabs dropdown does not block assigning current exact ACR identity");
  socket.Window=socket.Windows[1];socket.IgnoreWindowUpdate=true;var updatesBeforeSilentRefusal=socket.Updates;
  // The update is sent once but the window stays unchanged, so assignment must throw rather than
  // report success.
  expectIo(()=>ObsExactRouting.Assign(connection,"Mesa",socket.Windows[0]).GetAwaiter().GetResult(),"silent refusal keeping previous ACR window surfaces an error");
  ok(socket.Updates==updatesBeforeSilentRefusal+1&&socket.Window==socket.Windows[1],"unconfirmed change is not replayed or reported successful");
  socket.IgnoreWindowUpdate=false;
  var active=connection.Request("GetSourceActive",new{sourceName="Mesa"}).GetAwaiter().GetResult();ok(active.GetProperty("videoActive").GetBoolean(),"active scene source detected");
  // Hidden makes the scene item invisible, so the source must not report active video.
  socket.Hidden=true;active=connection.Request("GetSourceActive",new{sourceName="Mesa"}).GetAwaiter().GetResult();ok(!active.GetProperty("videoActive").GetBoolean(),"hidden capture does not light live frame");
  // Studio mode must make the source read as inactive and set StudioMode on the connection.
  socket.Hidden=false;socket.Studio=true;active=connection.Request("GetSourceActive",new{sourceName="Mesa"}).GetAwaiter().GetResult();ok(!active.GetProperty("videoActive").GetBoolean()&&connection.StudioMode,"studio preview does not falsely confirm live output");
  socket.Studio=false;
  int updates=socket.Updates;socket.Ambiguous=true;
  // Two identical options must be rejected before any updateSettings is sent, as the unchanged
  // Updates count confirms.
  expectIo(()=>ObsExactRouting.Assign(connection,"Mesa",socket.Windows[0]).GetAwaiter().GetResult(),"ambiguous window choice rejected before changing capture");
  ok(socket.Updates==updates,"ambiguity preserves previous assignment");
  socket.Ambiguous=false;socket.Duplicate=true;
  expectIo(()=>connection.Request("GetInputSettings",new{inputName="Mesa"}).GetAwaiter().GetResult(),"duplicate source names rejected");
  socket.Duplicate=false;connection.Request("PressInputPropertiesButton",new{inputName="Grilla",propertyName="refreshnocache"}).GetAwaiter().GetResult();
  // A refresh must call only refresh on the browser source, with no scene, visibility or streaming
  // calls in the log.
  ok(socket.Refreshes==1&&!socket.Calls.Any(c=>c.EndsWith("makeSceneActive")||c.EndsWith("setVisibility")||c.EndsWith("startStreaming")),"browser refresh preserves scene, visibility and streaming state");
  // With RejectPromise the event is flagged as an error, which must surface as an IOException.
  socket.RejectPromise=true;expectIo(()=>connection.Request("GetInputSettings",new{inputName="Mesa"}).GetAwaiter().GetResult(),"rejected asynchronous promise surfaced");
  using var bad=new StreamlabsConnection(new StreamlabsRpc(new StreamlabsMockSocket{BadAuth=true}));expectIo(()=>bad.Connect(59650,"fixture-token").GetAwaiter().GetResult(),"invalid token rejected");ok(!bad.Connected,"failed authentication stays disconnected");
  // Passing true queues a non-SockJS opening frame, so connecting must fail with an IOException.
  using var wrong=new StreamlabsConnection(new StreamlabsRpc(new StreamlabsMockSocket(true)));
  expectIo(()=>wrong.Connect(4455,"fixture-token").GetAwaiter().GetResult(),"OBS port cannot be mistaken for Streamlabs protocol");
  // A fresh socket with default framing checks that a connection handles heartbeats and promise
  // replies from its first request.
  using var raw=new StreamlabsMockSocket(); using var rawConnection=new StreamlabsConnection(new StreamlabsRpc(raw));
  rawConnection.Connect(59650,"fixture-token").GetAwaiter().GetResult();rawConnection.Request("GetInputSettings",new{inputName="Mesa"}).GetAwaiter().GetResult();
  ok(rawConnection.Connected,"legacy SockJS compatibility handles heartbeat and promise replies");
  ok(StreamlabsRpc.Endpoint(59650).AbsolutePath.StartsWith("/api/000/"),"existing Streamlabs SockJS endpoint retained");
  // Disposing must leave Connected false.
  connection.Dispose();ok(!connection.Connected,"disconnect clears connection state");
 }
}
