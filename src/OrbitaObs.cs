/*
 * Connects to OBS WebSocket 5 on the local machine, sends requests to it, and uses those requests
 * to point a capture source at one exact window and to size or uncrop its scene item.
 * ObsConnection holds one socket and lets one request at a time through its gate. The helper
 * classes only talk to OBS through ObsConnection.Request, and pass the work to
 * StreamlabsConnection when they are given one. A Connect call must succeed before any request.
 * ObsCredentialVault saves the OBS settings to a JSON file, with the password encrypted by Windows
 * DPAPI. Each Verify method runs a self-check against a simulated socket or temporary files,
 * throws on the first failure and writes a PASS file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Interop;

/// <summary>
/// Wraps one WebSocket for its whole life: after a timeout or a socket error it is aborted, and
/// every later Request fails because Connected is false.
/// </summary>
public class ObsConnection : IDisposable
{
    private readonly WebSocket socket;

    /// <summary>
    /// With the default ClientWebSocket, Connect dials the loopback port itself.
    /// </summary>
    public ObsConnection() : this(new ClientWebSocket()) { }
    /// <summary>
    /// Lets one Request through at a time, so two callers never send or read at once and a reply is
    /// read by the caller that is waiting for its requestId.
    /// </summary>
    private readonly SemaphoreSlim gate = new SemaphoreSlim(1,1);

    /// <summary>
    /// An injected transport is not dialed, so it must already be open before Connect is called.
    /// </summary>
    public ObsConnection(WebSocket transport) { socket = transport; }
    public virtual bool Connected => socket.State == WebSocketState.Open;

    /// <summary>
    /// Builds the obs-websocket 5 challenge answer: SHA-256 of password+salt, Base64-encoded, then
    /// SHA-256 of that text+challenge, Base64-encoded again.
    /// </summary>
    public static string Authentication(string password, string salt, string challenge)
    {
        var secret = Convert.ToBase64String(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(password + salt)));
        return Convert.ToBase64String(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret + challenge)));
    }

    /// <summary>
    /// Sends the payload as one complete UTF-8 text frame.
    /// </summary>
    private async Task Send(object payload, CancellationToken token)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        await socket.SendAsync(bytes ,WebSocketMessageType.Text, true, token);
    }

    /// <summary>
    /// Joins 8 KiB receive chunks until EndOfMessage and parses them as one JSON message. A Close
    /// frame or a message over 4 MiB (4,194,304 bytes) throws IOException.
    /// </summary>
    private async Task<JsonElement> Read(CancellationToken token)
    {
        using var bytes = new MemoryStream();
        var buffer = new byte[8192];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, token);
            if (result.MessageType == WebSocketMessageType.Close) throw new IOException("OBS cerró la conexión.");
            bytes.Write(buffer ,0 ,result.Count);
            if (bytes.Length > 4194304) throw new IOException("Respuesta de OBS demasiado grande.");
        } while (!result.EndOfMessage);
        using var document = JsonDocument.Parse(bytes.ToArray());
        // The root is cloned because the JsonDocument is disposed when the method returns.
        return document.RootElement.Clone();
    }

    public virtual async Task Connect(int port, string password)
    {
        // A single 7-second budget covers dialing, the Hello, the Identify send and the Identified
        // reply together.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(7));
        if (socket is ClientWebSocket clientSocket) await clientSocket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}") ,timeout.Token);
        else if (!Connected) throw new IOException("Transporte no conectado.");
        var hello = await Read(timeout.Token);
        // Op 0 is the server's Hello. Any other first message means the server does not speak
        // protocol 5.
        if (hello.GetProperty("op").GetInt32() != 0) throw new IOException("Se necesita OBS WebSocket 5.");
        // eventSubscriptions 0 asks for no events, so after this the server mostly sends replies
        // to requests.
        var identify=new Dictionary<string, object>{{"rpcVersion",1},{"eventSubscriptions",0}};
        // Adds an answer only when the Hello carries an authentication challenge. A server without
        // a password gets an Identify with no authentication field.
        if(hello.GetProperty("d").TryGetProperty("authentication",out var authentication))
            identify["authentication"]=Authentication(password ,authentication.GetProperty("salt").GetString(),authentication.GetProperty("challenge").GetString());
        await Send(new {op=1,d=identify},timeout.Token);
        var identified = await Read(timeout.Token);
        // Op 2 (Identified) is the only accepted reply. A rejected password ends here as an
        // IOException, and ObsAuthenticationFailure.Probe uses that exception type.
        if(identified.GetProperty("op").GetInt32()!=2)throw new IOException("OBS no aceptó la conexión. Revisá la contraseña.");
    }

    /// <summary>
    /// Sends an op-6 request with a fresh requestId. It then reads messages until the op-7 reply
    /// with the same id arrives, dropping any other message. Each call has its own 7-second
    /// timeout.
    /// </summary>
    public virtual async Task<JsonElement> Request(string type ,object data=null)
    {
        await gate.WaitAsync();
        try
        {
            if(!Connected)throw new IOException("OBS está desconectado.");
            using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(7));
            var requestId=Guid.NewGuid().ToString("N");
            // A null data is sent as an empty object, because the request needs requestData to be
            // an object.
            await Send(new{op=6,d=new{requestType=type,requestId,requestData=data??new{}}},timeout.Token);
            while(true)
            {
                var message=await Read(timeout.Token);
                if(message.GetProperty("op").GetInt32()!=7)continue;
                var payload=message.GetProperty("d");
                if(payload.GetProperty("requestId").GetString()!=requestId)continue;
                var status=payload.GetProperty("requestStatus");
                // A false result becomes InvalidOperationException, with OBS's comment when there
                // is one. This leaves the connection usable, unlike a timeout or socket error.
                if(!status.GetProperty("result").GetBoolean())throw new InvalidOperationException(status.TryGetProperty("comment",out var reason)?reason.GetString():"OBS rechazó la operación.");
                // A success without responseData still returns an empty JSON object, so callers
                // can always call GetProperty on the result without a null check.
                return payload.TryGetProperty("responseData" ,out var response)?response.Clone():JsonSerializer.SerializeToElement(new{});
            }
        }
        catch(OperationCanceledException)
        {
            // After a timeout, a late reply could still arrive and be read by the next request.
            // Aborting the socket closes the connection so that cannot happen.
            socket.Abort();
            throw new IOException("OBS no respondió a tiempo.");
        }
        catch(WebSocketException)
        {
            socket.Abort();
            throw;
        }
        finally{gate.Release();}
    }

    /// <summary>
    /// Abort comes before Dispose, so the socket is closed at once, without a close handshake.
    /// </summary>
    public virtual void Dispose(){socket.Abort();socket.Dispose();}
}

/// <summary>
/// After a failed connection, reads a fresh Hello from the server: obs-websocket 5 tells a client
/// that a password is required by an "authentication" field there. Required holds when the server
/// asks for one and the failure was its refusal of the handshake.
/// </summary>
public static class ObsAuthenticationFailure
{
    /// <summary>
    /// Required is true only when the failure was an IOException and the Hello asked for
    /// authentication.
    /// </summary>
    public sealed record Result(bool Required);

    /// <summary>
    /// Opens its own short-lived ClientWebSocket to the port and disposes it after reading the
    /// Hello.
    /// </summary>
    public static Result Probe(int port, Exception failure)
    {
        using var socket = new ClientWebSocket();
        return Probe(socket, port, failure);
    }

    /// <summary>A transport other than ClientWebSocket must already be open, as in ObsConnection.</summary>
    public static Result Probe(WebSocket socket, int port, Exception failure)
    {
        // Blocks the calling thread for at most 3 seconds while connecting and reading the Hello.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        if (socket is ClientWebSocket client) client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), timeout.Token).GetAwaiter().GetResult();
        using var hello = new MemoryStream();
        var buffer = new byte[8192];
        WebSocketReceiveResult part;
        do { part = socket.ReceiveAsync(buffer, timeout.Token).GetAwaiter().GetResult(); hello.Write(buffer, 0, part.Count); } while (!part.EndOfMessage);
        using var document = JsonDocument.Parse(hello.ToArray());
        // Only the Hello is read; no Identify is sent. A failure that is not an IOException, such
        // as a timeout on the other side, gives Required false even if a password is asked for.
        return new(failure is IOException && document.RootElement.GetProperty("d").TryGetProperty("authentication", out _));
    }

    /// <summary>
    /// Required gives the wrong-or-missing password text. Otherwise the message points to the port
    /// and the server switch.
    /// </summary>
    public static string Message(bool required, string provider) => required
        ? "La contraseña falta o no coincide. Ingresá la contraseña del servidor WebSocket de " + provider + " y volvé a conectar."
        : provider + " no pide contraseña. Revisá el puerto y que el servidor WebSocket esté activado.";
}
/// <summary>
/// Builds the three-part colon-separated key that Verify uses as a window capture identity.
/// </summary>
public static class ObsWindowKey
{
    /// <summary>
    /// "#" is escaped before ":". In the other order, the "#" inside a colon escape would be
    /// escaped a second time. This keeps a colon in a title from being read as a field separator.
    /// </summary>
    public static string Encode(string value) => value.Replace("#", "#22").Replace(":", "#3A");
    public static string Create(string title, string type, string executable) => Encode(title) + ":" + Encode(type) + ":" + Encode(executable);
}

/// <summary>
/// Matches a capture source to one exact window, with a self-check of that behaviour.
/// </summary>
public static class ObsExactRouting
{
    /// <summary>
    /// Counts the enabled items in a "window" property list whose value equals identity, ignoring
    /// case. A result of 1 means one exact match, 0 means the window is missing, and 2 or more
    /// means the choice is ambiguous.
    /// </summary>
    public static int Choices(JsonElement properties, string identity) => properties.GetProperty("propertyItems").EnumerateArray().Count(x =>
        x.TryGetProperty("itemEnabled", out var enabled) && enabled.ValueKind == JsonValueKind.True &&
        x.TryGetProperty("itemValue", out var value) && value.ValueKind == JsonValueKind.String && string.Equals(value.GetString(), identity, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Verify checks that priority 1 and method 2 reach the source settings unchanged. overlay =
    /// true merges these keys into the existing settings instead of replacing them all. client_area
    /// false captures the whole window with its title, as on Streamlabs.
    /// </summary>
    public static Task<JsonElement> Assign(ObsConnection obs, string source, string identity) =>
        obs.Request("SetInputSettings", new
        {
            inputName = source,
            inputSettings = new { window = identity, priority = 1, method = 2, cursor = false, client_area = false },
            overlay = true
        });

    /// <summary>
    /// Two checks run here. The first uses two real WPF windows with nearly equal titles. The
    /// second uses window keys that share a class and executable and differ only by title. Creating
    /// WPF windows needs an STA thread.
    /// </summary>
    public static void Verify()
    {
        ObsGeometryVerification.Run();
        // Both windows are shown without focus or a taskbar entry, so the check does not take
        // focus from the user. The finally block always closes them.
        var firstWindow = new Window { Title = "Coin QA · Table 1001 · 50/100", Width = 400, Height = 260, ShowActivated = false, ShowInTaskbar = false };
        var secondWindow = new Window { Title = "Coin QA · Table 1002 · 50/100", Width = 400, Height = 260, ShowActivated = false, ShowInTaskbar = false };
        try
        {
            firstWindow.Show(); secondWindow.Show();
            var first = OrbitaWindow.WindowObsIdentity(new WindowInteropHelper(firstWindow).Handle);
            var second = OrbitaWindow.WindowObsIdentity(new WindowInteropHelper(secondWindow).Handle);
            // Two different windows must give different identities. Otherwise choosing between
            // them could not work.
            if (first == second) throw new Exception("Own native windows not uniquely identified");
            using var liveSocket = new ObsMockSocket { PropertyWindows = new[] { first, second } };
            using var obs = new ObsConnection(liveSocket);
            obs.Connect(4455, "secret").GetAwaiter().GetResult();
            Assign(obs, "Mesa", first).GetAwaiter().GetResult();
            Assign(obs, "Mesa", second).GetAwaiter().GetResult();
            // The later assignment must be the one in effect, with priority 1.
            if (liveSocket.Window != second || liveSocket.Priority != 1) throw new Exception("Own native table selection failed");
        }
        finally { firstWindow.Close(); secondWindow.Close(); }

        using var socket = new ObsMockSocket();
        using var connection = new ObsConnection(socket);
        connection.Connect(4455, "secret").GetAwaiter().GetResult();
        // These keys are the same except for the title, so only the title tells the two apart.
        var one = ObsWindowKey.Create("₮5.50 Turbo 2090433 - 125/250 (31)", "QtWindow", "CoinPoker.exe");
        var two = ObsWindowKey.Create("₮11 Turbo 2090999 - 100/200 (15)", "QtWindow", "CoinPoker.exe");
        socket.PropertyWindows = new[] { one, two };
        var properties = connection.Request("GetInputPropertiesListPropertyItems", new{inputName="Mesa",propertyName="window"}).GetAwaiter().GetResult();
        // Each unique key must count exactly once, and an unknown key must count zero.
        if (Choices(properties, one) != 1 || Choices(properties, two) != 1 || Choices(properties, "missing") != 0) throw new Exception("Multiple Coin table resolution failed");
        Assign(connection, "Mesa", one).GetAwaiter().GetResult();
        if (socket.Window != one || socket.Priority != 1 || socket.Method != 2) throw new Exception("First exact table failed");
        Assign(connection, "Mesa", two).GetAwaiter().GetResult();
        if (socket.Window != two || socket.Priority != 1) throw new Exception("Second exact table failed");
        Assign(connection, "Mesa", one).GetAwaiter().GetResult();
        if (socket.Window != one) throw new Exception("Returning to first table failed");

        // Listing the same key twice must count 2, the ambiguous case.
        socket.PropertyWindows = new[] { one, one, two };
        properties = connection.Request("GetInputPropertiesListPropertyItems", new { inputName = "Mesa", propertyName = "window" }).GetAwaiter().GetResult();
        if (Choices(properties, one) != 2) throw new Exception("Ambiguous selection not detected");

        // A new blinds level changes the title and so the key. The source must follow the new key,
        // and no program or preview scene change may be requested.
        var blindsChanged = ObsWindowKey.Create("₮5.50 Turbo 2090433 - 150/300 (31)", "QtWindow", "CoinPoker.exe");
        socket.PropertyWindows = new[] { blindsChanged, two };
        Assign(connection, "Mesa", blindsChanged).GetAwaiter().GetResult();
        if (socket.Window != blindsChanged || socket.Requests.Any(r => r == "SetCurrentProgramScene" || r == "SetCurrentPreviewScene")) throw new Exception("Title refresh or scene preservation failed");
        // Reached only when no check above has thrown.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"orbita-obs-multi-validation.txt"),"PASS own native fixture windows + simulated OBS: two Coin tables sharing executable/class switch A/B/A, exact-title priority=1/WGC=2, changed blinds title, ambiguity rejected by selector, no scene change.");
    }
}

/// <summary>
/// Gives a capture source a fixed frame, so a resized window is scaled into the same area instead
/// of changing its layout.
/// </summary>
public static class ObsFixedArea
{
    /// <summary>
    /// Turns a scene-item transform into the keys to write. Missing or non-numeric fields count as
    /// 0. The frame size comes from the bounds fields when bounding is active, and from width and
    /// height otherwise.
    /// </summary>
    public static object Transform(JsonElement transform)
    {
        // Any missing or non-numeric field reads as 0, so an item with no size fails the size
        // check below.
        double Number(string name) => transform.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : 0;
        // A boundsType other than OBS_BOUNDS_NONE means the item already fits a frame, so its
        // bounds size is the one to keep.
        var fillsFrame=transform.TryGetProperty("boundsType",out var boundsType) && boundsType.ValueKind==JsonValueKind.String && boundsType.GetString()!="OBS_BOUNDS_NONE";
        var width=Math.Abs(Number(fillsFrame?"boundsWidth":"width"));var height=Math.Abs(Number(fillsFrame?"boundsHeight":"height"));
        // The size must be finite and from 1 to 90000 in each direction. A source not yet showing
        // a window reports 0 and fails here.
        if(!double.IsFinite(width)||!double.IsFinite(height)||width<1||height<1||width>90000||height>90000)throw new IOException("La fuente todavía no tiene un tamaño válido. Elegí una ventana y ajustá su área en OBS primero.");
        // An item already bounded returns nothing to change. It serializes to {}, which Apply then
        // treats as unchanged.
        if(fillsFrame)return new Dictionary<string,object>();
        // Example: width -1920, height 1080 and scaleX -2 with no bounds give 1920×1080
        // SCALE_INNER bounds with scaleX -1, so the flip is kept at unit scale.
        return new
        {
            boundsType = "OBS_BOUNDS_SCALE_INNER",
            boundsWidth = width,
            boundsHeight = height,
            boundsAlignment = transform.TryGetProperty("boundsAlignment", out var align) ? align.GetInt32() : 0,
            scaleX = Number("scaleX") < 0 ? -1 : 1,
            scaleY = Number("scaleY") < 0 ? -1 : 1
        };
    }

    /// <summary>
    /// Finds the one scene item showing the source and writes the fixed-area transform only if it
    /// differs. StreamlabsConnection does this in its own way.
    /// </summary>
    public static async Task Apply(ObsConnection connection, string source, string targetScene = null)
    {
        if(connection is StreamlabsConnection streamlabs)
        {
            await streamlabs.PrepareArea(source,targetScene);
            return;
        }
        var initialProgram=await connection.Request("GetCurrentProgramScene");
        var scene = targetScene ?? initialProgram.GetProperty("currentProgramSceneName").GetString();
        var found=new List<(string,int)>();
        async Task Scan(string name, bool group, HashSet<string> path, int depth)
        {
            // Limits nesting to 16 levels. Each branch gets its own copy of the path, so a cycle
            // stops, but a scene reached by two branches is scanned twice.
            if (depth > 16 || !path.Add(name)) return;
            var response = await connection.Request(group ? "GetGroupSceneItemList" : "GetSceneItemList", new { sceneName = name });
            foreach (var item in response.GetProperty("sceneItems").EnumerateArray())
            {
                string itemName = item.GetProperty("sourceName").GetString();
                // The source itself matches whether or not it is enabled. Only enabled nested
                // scenes and groups are searched.
                if (itemName == source) found.Add((name, item.GetProperty("sceneItemId").GetInt32()));
                else if (item.TryGetProperty("sceneItemEnabled", out var enabled) && enabled.ValueKind == JsonValueKind.True)
                {
                    bool realGroup = item.TryGetProperty("isGroup", out var g) && g.ValueKind == JsonValueKind.True;
                    // Groups are listed with GetGroupSceneItemList and nested scenes with
                    // GetSceneItemList.
                    if (realGroup || (item.TryGetProperty("sourceType", out var type) && type.GetString() == "OBS_SOURCE_TYPE_SCENE"))
                        await Scan(itemName, realGroup, new HashSet<string>(path), depth + 1);
                }
            }
        }
        await Scan(scene, false, new HashSet<string>(), 0);
        // Exactly one placement is required. A nested scene reached twice also counts twice here.
        if (found.Count != 1) throw new IOException(found.Count == 0 ? "La fuente de mesas debe estar en la escena actual de OBS." : "La fuente aparece más de una vez en la escena. Usá una captura dedicada para mantener un área única.");
        var target = found[0];
        var current = await connection.Request("GetSceneItemTransform", new { sceneName = target.Item1, sceneItemId = target.Item2 });
        var transform = current.GetProperty("sceneItemTransform");
        object replacement = Transform(transform);
        var desired = JsonSerializer.SerializeToElement(replacement);
        bool unchanged = true;
        // Compares each wanted key with the current value as text, so a value counts as changed
        // whenever its written form differs. With an empty result the loop does not run and
        // nothing is written.
        foreach (var property in desired.EnumerateObject()) if (!transform.TryGetProperty(property.Name, out var value) || value.ToString() != property.Value.ToString()) { unchanged = false; break; }
        if (unchanged) return;
        var postProgram=await connection.Request("GetCurrentProgramScene");
        // The scene is checked again just before writing, so a switch during the scan is reported
        // instead of writing into the wrong scene.
        if(targetScene==null && postProgram.GetProperty("currentProgramSceneName").GetString()!=scene)throw new IOException("Cambiaste de escena mientras se preparaba la mesa. Volvé a intentar.");
        await connection.Request("SetSceneItemTransform", new { sceneName = target.Item1, sceneItemId = target.Item2, sceneItemTransform = replacement });
    }
}

/// <summary>
/// Removes the top crop of a window capture wherever it appears in a scene.
/// </summary>
public static class ObsFullWindow
{
    /// <summary>
    /// Uses the same nested scan as ObsFixedArea.Apply, but this one is not strict. Any number of
    /// placements, even none, is accepted and each one is handled.
    /// </summary>
    public static async Task ClearTopCrop(ObsConnection connection, string source, string targetScene = null)
    {
        if (connection is StreamlabsConnection streamlabs) { await streamlabs.ClearTableTopCrop(source,targetScene); return; }
        var currentProgram=await connection.Request("GetCurrentProgramScene");
        var scene = targetScene ?? currentProgram.GetProperty("currentProgramSceneName").GetString();
        // A set, so an item reached by several branches is handled only once.
        var found = new HashSet<(string,int)>();
        async Task Scan(string name, bool group, HashSet<string> path, int depth)
        {
            if (depth > 16 || !path.Add(name)) return;
            var response = await connection.Request(group ? "GetGroupSceneItemList" : "GetSceneItemList", new { sceneName = name });
            foreach (var item in response.GetProperty("sceneItems").EnumerateArray())
            {
                string itemName=item.GetProperty("sourceName").GetString();
                if(itemName==source) found.Add((name,item.GetProperty("sceneItemId").GetInt32()));
                else if(item.TryGetProperty("sceneItemEnabled",out var enabled)&&enabled.ValueKind==JsonValueKind.True)
                {
                    bool realGroup=item.TryGetProperty("isGroup",out var g)&&g.ValueKind==JsonValueKind.True;
                    if(realGroup||item.TryGetProperty("sourceType",out var type)&&type.GetString()=="OBS_SOURCE_TYPE_SCENE")await Scan(itemName,realGroup,new HashSet<string>(path),depth+1);
                }
            }
        }
        await Scan(scene,false,new HashSet<string>(),0);
        foreach (var item in found)
        {
            var current = await connection.Request("GetSceneItemTransform", new { sceneName = item.Item1, sceneItemId = item.Item2 });
            var transform = current.GetProperty("sceneItemTransform");
            // A write is sent only when cropTop is present and nonzero, and it contains only
            // cropTop.
            if (transform.TryGetProperty("cropTop", out var value) && value.GetDouble() != 0)
                await connection.Request("SetSceneItemTransform", new { sceneName = item.Item1, sceneItemId = item.Item2, sceneItemTransform = new { cropTop = 0 } });
        }
    }
}

/// <summary>
/// Saves the OBS settings file, with the password encrypted by Windows DPAPI for the current user.
/// </summary>
public static class ObsCredentialVault
{
    [DllImport("crypt32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input,string description,IntPtr entropy,IntPtr reserved,IntPtr prompt,uint flags,out Blob output);
    [DllImport("crypt32.dll",SetLastError=true)]
    private static extern bool CryptUnprotectData(ref Blob input,IntPtr description,IntPtr entropy,IntPtr reserved,IntPtr prompt,uint flags,out Blob output);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr pointer);
    /// <summary>
    /// Matches the DATA_BLOB layout that the DPAPI calls take and return.
    /// </summary>
    private struct Blob{public int Length;public IntPtr Data;}

    /// <summary>
    /// Writes the settings with the password encrypted only when remembering is on and the password
    /// is not empty. Otherwise an empty string is stored. Only the fields copied here reach the
    /// file.
    /// </summary>
    public static void Persist(ObsOptions options,string password,bool remember,string path)
    {
        var protectedPassword=remember&&password.Length>0?Encrypt(password):"";
        var stored=new ObsOptions{Port=options.Port,Source=options.Source,KeepSize=options.KeepSize,RememberPassword=remember,ProtectedPassword=protectedPassword,StreamlabsModernCapture=options.StreamlabsModernCapture};
        var temporary=path+".tmp";
        // The new content goes to a .tmp file that then replaces the target, so a failed write
        // leaves the old file in place.
        File.WriteAllText(temporary,JsonSerializer.Serialize(stored));File.Move(temporary,path,true);
        // The in-memory options are updated only after the file is written, so an exception leaves
        // them as they were.
        options.RememberPassword=remember;options.ProtectedPassword=protectedPassword;
    }
    /// <summary>
    /// The server asked for a password that the stored one did not give: it is erased from the
    /// file and remembering is turned off, as "Olvidar credencial" does.
    /// </summary>
    public static void ForgetRequiredPassword(ObsOptions options,string path)=>Persist(options,"",false,path);
    /// <summary>
    /// Uses a fresh folder under the app directory so the real settings file is never touched. The
    /// folder is kept, and its path is written into the PASS file.
    /// </summary>
    public static void Verify()
    {
        var directory=Path.Combine(AppContext.BaseDirectory,"qa-obs-password-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);
        var path=Path.Combine(directory,"orbita-obs.json");
        Persist(new ObsOptions{Port=4456,Source="Mesa QA",KeepSize=false},"QA-OBS-Prueba-!123",true,path);
        var saved=File.ReadAllText(path);var loaded=JsonSerializer.Deserialize<ObsOptions>(saved);
        // The saved text must not contain the plain password, yet decrypting must give it back,
        // and the other fields must survive the round trip.
        if(!loaded.RememberPassword||saved.Contains("QA-OBS-Prueba-!123")||Decrypt(loaded.ProtectedPassword)!="QA-OBS-Prueba-!123"||loaded.Port!=4456||loaded.Source!="Mesa QA"||loaded.KeepSize)throw new Exception("Encrypted password persistence failed");
        Persist(loaded,"QA-modified",true,path);
        var updated=JsonSerializer.Deserialize<ObsOptions>(File.ReadAllText(path));if(Decrypt(updated.ProtectedPassword)!="QA-modified")throw new Exception("Password update failed");
        // With remembering off, the secret must be gone even though a password was typed.
        Persist(updated,"still in field",false,path);
        var forgotten=JsonSerializer.Deserialize<ObsOptions>(File.ReadAllText(path));if(forgotten.RememberPassword||forgotten.ProtectedPassword.Length!=0)throw new Exception("Forget password failed");
        // JSON from before password saving has neither key. The check requires the ObsOptions
        // defaults to give remembering on and an empty protected password.
        var migrated=JsonSerializer.Deserialize<ObsOptions>("{\"Port\":4455,\"Source\":\"Mesa\",\"KeepSize\":true}");
        if(!migrated.RememberPassword||migrated.ProtectedPassword.Length>0)throw new Exception("Legacy migration failed");
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"orbita-obs-password-validation.txt"),"PASS: encrypted password save/reload/update, no plaintext, opt-out removes secret, old settings compatible, port/source/size preserved. Isolated fixtures: "+directory);
    }
    /// <summary>
    /// Copies the bytes into unmanaged memory and runs them through DPAPI in either direction. The
    /// input is freed with FreeHGlobal and the DPAPI output with LocalFree.
    /// </summary>
    private static byte[] Transform(byte[] bytes,bool encrypt)
    {
        var input=new Blob{Length=bytes.Length,Data=Marshal.AllocHGlobal(bytes.Length)};var output=new Blob();
        try
        {
            Marshal.Copy(bytes,0,input.Data,bytes.Length);
            // The description and flag 1 are used only when encrypting. Decrypting passes no
            // description pointer.
            bool ok=encrypt?CryptProtectData(ref input,"Orbita OBS",IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,1,out output):CryptUnprotectData(ref input,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,1,out output);
            // A failed call, such as data encrypted under another Windows user, becomes a
            // CryptographicException with a message for the user.
            if(!ok)throw new System.Security.Cryptography.CryptographicException("Windows no pudo abrir la contraseña guardada.");
            var result=new byte[output.Length];Marshal.Copy(output.Data,result,0,result.Length);return result;
        }
        finally{Marshal.FreeHGlobal(input.Data);if(output.Data!=IntPtr.Zero)LocalFree(output.Data);}
    }
    /// <summary>
    /// UTF-8 text is encrypted and stored as Base64. Decrypt reverses the steps.
    /// </summary>
    public static string Encrypt(string value)=>Convert.ToBase64String(Transform(System.Text.Encoding.UTF8.GetBytes(value),true));
    public static string Decrypt(string value)=>System.Text.Encoding.UTF8.GetString(Transform(Convert.FromBase64String(value),false));
}
