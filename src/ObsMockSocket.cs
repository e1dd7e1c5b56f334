/*
 * Implements a WebSocket in memory that follows the obs-websocket 5 message flow. The constructor
 * queues Hello, and SendAsync handles Identify (op 1) and Request (op 6) by queueing Identified, a
 * close frame or a RequestResponse (op 7). ReceiveAsync then hands the queued frames back in
 * pieces that fit the caller's buffer. Answer reads and changes the public fields, which the
 * checks set before a run and inspect after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Stand-in for OBS Studio's obs-websocket 5 server, used by the self-checks: it answers each
/// SendAsync at once from its own state and queues the reply for ReceiveAsync. Hello asks for the
/// real authentication, which it checks from Password on its own; the requests that Órbita sends
/// act on one window capture "Mesa" in scene "Principal" (or browser sources in BrowserMode).
/// Requests lists each request type and, after it, the data sent with it as an escaped JSON string.
/// </summary>
internal sealed class ObsMockSocket : WebSocket
{
    /// <summary>
    /// Frames are waiting to be received, in the order they were queued.
    /// </summary>
    private readonly Queue<(byte[] Bytes, WebSocketMessageType Type)> frames = new();
    /// <summary>
    /// Holds the frame currently being received, with offset marking how much of it has been copied
    /// out. It is null between frames.
    /// </summary>
    private byte[]? pending;
    private WebSocketMessageType pendingType;
    private int offset;
    private WebSocketState state = WebSocketState.Open;
    /// <summary>
    /// The salt and challenge are random for each instance, so a correct answer has to be computed
    /// from Password every time.
    /// </summary>
    private readonly string salt = Convert.ToBase64String(Guid.NewGuid().ToByteArray()), challenge = Convert.ToBase64String(Guid.NewGuid().ToByteArray());

    internal string Password = "secret";
    internal string Window = "";
    internal int Priority, Method;
    // OBS's own default for a new window capture.
    internal bool ClientArea = true;
    /// <summary>
    /// The window list comes from WindowPropertyProvider first, then PropertyWindows, and finally
    /// the pair of PropertyWindow and the current Window.
    /// </summary>
    internal string[]? PropertyWindows;
    internal Func<string[]>? WindowPropertyProvider;
    // Listed with the current window, so a reader that takes the first entry picks the wrong one.
    internal string PropertyWindow = "Otra mesa:OtherClass:other.exe";
    /// <summary>
    /// NullActivity makes videoActive come back as JSON null, while videoShowing still follows
    /// Active.
    /// </summary>
    internal bool Active = true, NullActivity;
    internal double TopCrop;
    internal bool FixedArea;
    internal double BoundsWidth, BoundsHeight;
    // The size of the captured window; choosing another window changes it.
    internal double SourceWidth = 800, SourceHeight = 560;
    internal bool StreamActive = true, StreamReconnecting;
    internal bool BrowserMode;
    internal string BrowserFile = "";
    internal int BrowserRefreshes;
    internal readonly List<string> Requests = new();
    /// <summary>
    /// Relaxed escaping leaves accented and other non-ASCII characters unescaped in the Requests
    /// log, so its entries stay readable.
    /// </summary>
    private static readonly JsonSerializerOptions Escaped = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// The Hello frame is queued at construction, so the first ReceiveAsync returns it.
    /// </summary>
    internal ObsMockSocket() => Reply(new { op = 0, d = new { obsWebSocketVersion = "5.5.0", rpcVersion = 1, authentication = new { challenge, salt } } });

    private void Reply(object message) => frames.Enqueue((JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text));

    public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
    {
        // Each SendAsync is parsed as one whole message, and endOfMessage is not checked.
        using var document = JsonDocument.Parse(buffer.AsMemory());
        var message = document.RootElement;
        var d = message.GetProperty("d");
        switch (message.GetProperty("op").GetInt32())
        {
            case 1:
                // obs-websocket 5: base64(sha256(base64(sha256(password + salt)) + challenge)). A
                // wrong answer ends the session like OBS does, with close code 4009.
                var secret = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Password + salt)));
                // A missing authentication field fails the same way as a wrong one. The close is
                // queued as an empty frame and turned into close code 4009 in ReceiveAsync.
                if (!d.TryGetProperty("authentication", out var answer) || answer.GetString() != Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret + challenge))))
                    frames.Enqueue((Array.Empty<byte>(), WebSocketMessageType.Close));
                else Reply(new { op = 2, d = new { negotiatedRpcVersion = 1 } });
                break;
            case 6:
                var type = d.GetProperty("requestType").GetString()!;
                Requests.Add(type);
                var data = d.TryGetProperty("requestData", out var value) ? value : default;
                // Data is logged only when it is a non-empty object. A request without data
                // therefore adds one entry to Requests, and a request with data adds two.
                if (data.ValueKind == JsonValueKind.Object && data.EnumerateObject().Any()) Requests.Add(JsonSerializer.Serialize(data.GetRawText(), Escaped));
                var response = Answer(type, data);
                // A null answer yields result false with code 204 and a comment naming the type.
                // Any other answer yields result true with code 100.
                Reply(new { op = 7, d = new { requestType = type, requestId = d.GetProperty("requestId").GetString(), requestStatus = new { result = response != null, code = response != null ? 100 : 204, comment = response != null ? null : "Solicitud no simulada: " + type }, responseData = response } });
                break;
        }
        return Task.CompletedTask;
    }

    private static string Text(JsonElement data, string name) => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    private object? Answer(string type, JsonElement data)
    {
        // In BrowserMode, every input name other than Mesa, including an absent name, is answered
        // as a browser source.
        var browser = BrowserMode && Text(data, "inputName") != "Mesa";
        switch (type)
        {
            case "GetInputList":
                var inputs = new[] { new { inputName = "Mesa", inputKind = "window_capture" }, new { inputName = "Grilla", inputKind = "browser_source" }, new { inputName = "Web", inputKind = "browser_source" } };
                // Without BrowserMode, only Mesa is listed. A given inputKind filters the list
                // further, so a browser_source filter outside BrowserMode returns an empty list.
                return new { inputs = inputs.Where(x => (BrowserMode || x.inputKind == "window_capture") && (Text(data, "inputKind").Length == 0 || x.inputKind == Text(data, "inputKind"))) };
            case "GetInputSettings":
                if (browser) return new { inputKind = "browser_source", inputSettings = new { is_local_file = Text(data, "inputName") == "Grilla", local_file = Text(data, "inputName") == "Grilla" ? BrowserFile : "" } };
                return new { inputKind = "window_capture", inputSettings = new { window = Window, priority = Priority, method = Method, client_area = ClientArea } };
            case "SetInputSettings":
                var settings = data.GetProperty("inputSettings");
                // Choosing a different window grows the source by 224×208, taking 800×560 to
                // 1024×768. Setting the same window leaves the size unchanged.
                if (settings.TryGetProperty("window", out var window) && window.GetString() != Window) { Window = window.GetString()!; (SourceWidth, SourceHeight) = (SourceWidth + 224, SourceHeight + 208); }
                if (settings.TryGetProperty("priority", out var priority)) Priority = priority.GetInt32();
                if (settings.TryGetProperty("method", out var method)) Method = method.GetInt32();
                if (settings.TryGetProperty("client_area", out var area)) ClientArea = area.GetBoolean();
                return new { };
            case "GetInputPropertiesListPropertyItems":
                var windows = WindowPropertyProvider?.Invoke() ?? PropertyWindows ?? new[] { PropertyWindow, Window };
                return new { propertyItems = windows.Select(x => new { itemName = x, itemValue = x, itemEnabled = true }) };
            case "GetSourceActive":
                return new { videoActive = NullActivity ? (bool?)null : Active, videoShowing = Active };
            case "GetCurrentProgramScene":
                return new { currentProgramSceneName = "Principal", sceneName = "Principal" };
            case "GetSceneItemList":
                // Every scene answers with the same single item, Mesa with id 1.
                return new { sceneItems = new[] { new { sourceName = "Mesa", sceneItemId = 1, sceneItemIndex = 0, sceneItemEnabled = true, sourceType = "OBS_SOURCE_TYPE_INPUT", isGroup = false } } };
            case "GetSceneItemTransform":
                // The reported height subtracts the top crop, while the width does not. With a
                // crop of 28 on 560, the height is 532.
                return new { sceneItemTransform = new { positionX = 0, positionY = 0, alignment = 5, boundsType = FixedArea ? "OBS_BOUNDS_SCALE_INNER" : "OBS_BOUNDS_NONE", boundsAlignment = 0, boundsWidth = BoundsWidth, boundsHeight = BoundsHeight, sourceWidth = SourceWidth, sourceHeight = SourceHeight, width = SourceWidth, height = SourceHeight - TopCrop, scaleX = 1, scaleY = 1, cropTop = TopCrop } };
            case "SetSceneItemTransform":
                var transform = data.GetProperty("sceneItemTransform");
                // Any bounds type other than OBS_BOUNDS_NONE counts as a fixed area.
                if (transform.TryGetProperty("boundsType", out var bounds)) FixedArea = bounds.GetString() != "OBS_BOUNDS_NONE";
                if (transform.TryGetProperty("boundsWidth", out var width)) BoundsWidth = width.GetDouble();
                if (transform.TryGetProperty("boundsHeight", out var height)) BoundsHeight = height.GetDouble();
                if (transform.TryGetProperty("cropTop", out var crop)) TopCrop = crop.GetDouble();
                return new { };
            case "GetStreamStatus":
                return new { outputActive = StreamActive, outputReconnecting = StreamReconnecting, outputDuration = 6138000, outputTimecode = "01:42:18.000" };
            case "PressInputPropertiesButton":
                // Only refreshnocache on a browser input succeeds and counts a refresh. Anything
                // else gets a failed response.
                if (!browser || Text(data, "propertyName") != "refreshnocache") return null;
                BrowserRefreshes++;
                return new { };
            default:
                return null;
        }
    }

    public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
    {
        if (pending == null)
        {
            // A receive with nothing queued throws, so each receive needs an earlier frame to be
            // waiting.
            if (frames.Count == 0) throw new WebSocketException("El OBS simulado no tiene respuesta pendiente.");
            (pending, pendingType) = frames.Dequeue();
            offset = 0;
            // A close frame ends the read with close status 4009 and moves the state to
            // CloseReceived.
            if (pendingType == WebSocketMessageType.Close) { pending = null; state = WebSocketState.CloseReceived; return Task.FromResult(new WebSocketReceiveResult(0, WebSocketMessageType.Close, true, (WebSocketCloseStatus)4009, "Authentication failed.")); }
        }
        // A frame larger than the buffer takes several calls. A 10000-byte frame read with a
        // 4096-byte buffer returns 4096, 4096 and 1808 bytes, and only the last call reports end
        // of message.
        var count = Math.Min(buffer.Count, pending.Length - offset);
        Array.Copy(pending, offset, buffer.Array!, buffer.Offset, count);
        offset += count;
        var end = offset == pending.Length;
        if (end) pending = null;
        return Task.FromResult(new WebSocketReceiveResult(count, pendingType, end));
    }

    public override WebSocketState State => state;
    public override WebSocketCloseStatus? CloseStatus => null;
    public override string? CloseStatusDescription => null;
    public override string? SubProtocol => null;
    public override void Abort() => state = WebSocketState.Aborted;
    public override void Dispose() => state = WebSocketState.Closed;
    /// <summary>
    /// Closing only changes the state. Frames still queued stay in the queue.
    /// </summary>
    public override Task CloseAsync(WebSocketCloseStatus closeStatus, string? statusDescription, CancellationToken cancellationToken) { state = WebSocketState.Closed; return Task.CompletedTask; }
    public override Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string? statusDescription, CancellationToken cancellationToken) => CloseAsync(closeStatus, statusDescription, cancellationToken);
}
