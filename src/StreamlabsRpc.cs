/*
 * Runs JSON-RPC calls against Streamlabs Desktop over one websocket. Connect dials Endpoint when
 * the transport is a ClientWebSocket (any other transport must already be open), expects the
 * SockJS "o" frame and sends TcpServerService.auth. Call then runs one Exchange at a time. Each
 * Exchange sends a request and pulls parsed messages from Next, which fills a shared queue from
 * ReadFrame, until the reply with its id or the promise event it subscribed to arrives. A close,
 * timeout or socket error clears the authenticated flag, so later calls fail through Connected
 * until a new Connect succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Streamlabs answered "API server is busy"; the connection stays open.</summary>
public sealed class StreamlabsBusyException : IOException
{
    /// <summary>
    /// Derives from IOException, so callers that catch IOException also get it; Call catches this
    /// type to repeat reads.
    /// </summary>
    public StreamlabsBusyException(string message) : base(message) { }
}

/// <summary>
/// JSON-RPC 2.0 client of Streamlabs Desktop's remote-control API. Over its websocket the messages
/// travel in SockJS frames: "o" opens, "h" is a heartbeat, "a[...]" carries messages and "c[...]"
/// closes. Without SockJS each message is a JSON object ended by a line feed.
/// </summary>
public sealed class StreamlabsRpc : IDisposable
{
    private readonly WebSocket socket;
    private readonly bool sockJs;
    /// <summary>
    /// Only one exchange may read the socket at a time, because replies are matched by consuming
    /// the shared message stream and two readers would take each other's messages.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// A SockJS "a" frame can carry several messages, and a message several lines; what one
    /// Exchange does not use waits here for the next.
    /// </summary>
    private readonly Queue<JsonElement> incoming = new();
    // Promise events may come before the result that names them, so they wait here by name.
    private readonly Dictionary<string, JsonElement> promises = new();
    /// <summary>
    /// Incremented before each send, so the first request of a connection has id 1.
    /// </summary>
    private long nextId;
    private bool authenticated;

    public StreamlabsRpc() : this(new ClientWebSocket()) { }
    public StreamlabsRpc(WebSocket transport, bool sockJs = true) { socket = transport; this.sockJs = sockJs; }
    public Action<string>? Progress { get; set; }
    public int RetryDelayMilliseconds { get; set; } = 400;
    /// <summary>
    /// Needs both a successful auth and an open socket.
    /// </summary>
    public bool Connected => authenticated && socket.State == WebSocketState.Open;

    /// <summary>SockJS's raw websocket path: server 000 and a random session.</summary>
    public static Uri Endpoint(int port) => new($"ws://127.0.0.1:{port}/api/000/{Guid.NewGuid().ToString("N")[..8]}/websocket");

    public async Task Connect(int port, string token)
    {
        // One 7-second budget covers the dial, the open frame and the auth reply together.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(7));
        try
        {
            Progress?.Invoke("Conectando con Streamlabs…");
            if (socket is ClientWebSocket client) await client.ConnectAsync(Endpoint(port), timeout.Token);
            else if (socket.State != WebSocketState.Open) throw new IOException("Transporte no conectado.");
            // The first frame must be exactly "o"; a heartbeat or any other text arriving first
            // fails the connect.
            if (sockJs && await ReadFrame(timeout.Token) != "o") throw new IOException("Ese puerto no responde como Streamlabs. Revisá el puerto de Control remoto.");
            Progress?.Invoke("Verificando el token…");
            var accepted = await Exchange("TcpServerService", "auth", [token], timeout.Token);
            // Only a JSON false counts as a rejection; an error reply throws from Exchange
            // instead.
            if (accepted.ValueKind == JsonValueKind.False) throw new IOException("Streamlabs rechazó el token. Copialo otra vez desde Control remoto.");
            authenticated = true;
            Progress?.Invoke("Conectado con Streamlabs.");
        }
        catch (OperationCanceledException)
        {
            socket.Abort();
            throw new IOException("Streamlabs no respondió a tiempo.");
        }
        catch (WebSocketException error)
        {
            throw new IOException("No se pudo conectar con Streamlabs: " + error.Message, error);
        }
    }

    /// <summary>
    /// A busy read is asked again, up to five times; a change is sent only once, because a busy
    /// reply does not prove that Streamlabs did not apply it.
    /// </summary>
    public async Task<JsonElement> Call(string resource, string method, params object?[] args)
    {
        // "getScenes" and "activeScene" count as reads; a name such as "makeSceneActive" is a
        // change and is never repeated.
        var read = method.StartsWith("get", StringComparison.Ordinal) || method == "activeScene";
        // Busy on attempts 1 to 4 of a read waits and loops; on attempt 5 the filter fails and the
        // busy exception reaches the caller, so a read is sent at most five times.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await gate.WaitAsync();
                // Each attempt gets a fresh 7 seconds.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(7));
                try
                {
                    // Checked after taking the gate, so a connection dropped by the previous call
                    // is seen here.
                    if (!Connected) throw new IOException("Streamlabs está desconectado.");
                    return await Exchange(resource, method, args, timeout.Token);
                }
                catch (OperationCanceledException)
                {
                    // A late reply could be taken for the next call's, so the socket is dropped.
                    authenticated = false;
                    socket.Abort();
                    throw new IOException("Streamlabs no respondió a tiempo.");
                }
                catch (WebSocketException)
                {
                    authenticated = false;
                    socket.Abort();
                    throw;
                }
                finally { gate.Release(); }
            }
            catch (StreamlabsBusyException) when (read && attempt < 5)
            {
                // The gate was already released in the finally, so other calls can run during this
                // wait.
                await Task.Delay(RetryDelayMilliseconds);
            }
        }
    }

    private async Task<JsonElement> Exchange(string resource, string method, object?[] args, CancellationToken token)
    {
        var id = ++nextId;
        var request = JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = new { resource, args } });
        // With SockJS the request text is wrapped in a JSON array of strings, giving
        // ["{\"jsonrpc\":…}"]; without it the text ends with a line feed.
        var bytes = Encoding.UTF8.GetBytes(sockJs ? JsonSerializer.Serialize(new[] { request }) : request + "\n");
        await socket.SendAsync(bytes, WebSocketMessageType.Text, true, token);
        // Stays null until our result names a promise, so no event can match before then.
        string? promise = null;
        while (true)
        {
            var message = await Next(token);
            // Promise events come as rpcEvent {resourceName, isError} from the self-checks' mock,
            // and as a result {_type:"EVENT", emitter:"PROMISE", resourceId, isRejected} with a null
            // id in Streamlabs's API documents.
            var (name, rpcEvent) = message.TryGetProperty("rpcEvent", out var mocked) ? (Text(mocked, "resourceName"), mocked)
                : message.TryGetProperty("result", out var documented) && documented.ValueKind == JsonValueKind.Object && Text(documented, "_type") == "EVENT" && Text(documented, "emitter") == "PROMISE" ? (Text(documented, "resourceId"), documented) : ("", default);
            // Events are checked before the id, because they may carry a null id or none.
            if (name.Length > 0)
            {
                if (name == promise) return Settle(rpcEvent);
                // An event for another name, or one that precedes our subscription, is kept; a
                // later event with the same name replaces it.
                promises[name] = rpcEvent.Clone();
                continue;
            }
            if (!message.TryGetProperty("id", out var replyId)) continue;
            var ours = replyId.ValueKind == JsonValueKind.Number && replyId.GetInt64() == id;
            if (message.TryGetProperty("error", out var error))
            {
                // A busy server answers a read with a null id; it stands for the pending call.
                if (ours || replyId.ValueKind == JsonValueKind.Null) throw Failure(error);
                continue;
            }
            if (!ours) continue;
            // A reply without a result yields a JSON null element.
            var result = message.TryGetProperty("result", out var value) ? value.Clone() : JsonSerializer.SerializeToElement<object?>(null);
            // Two subscription shapes are accepted: {type:"SUBSCRIPTION", resourceId:"PROMISE"}
            // names the promise in resourceName, {_type:"SUBSCRIPTION", emitter:"PROMISE"} names
            // it in resourceId.
            if (result.ValueKind == JsonValueKind.Object && (Text(result, "type") == "SUBSCRIPTION" && Text(result, "resourceId") == "PROMISE" || Text(result, "_type") == "SUBSCRIPTION" && Text(result, "emitter") == "PROMISE"))
            {
                promise = Text(result, Text(result, "_type") == "SUBSCRIPTION" ? "resourceId" : "resourceName");
                // An event that arrived early settles at once; otherwise reading continues until
                // it comes.
                if (promises.Remove(promise, out var early)) return Settle(early);
                continue;
            }
            return result;
        }
    }

    /// <summary>
    /// Gives an empty string when the property is missing or not a string.
    /// </summary>
    private static string Text(JsonElement value, string name) => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString()! : "";

    private static JsonElement Settle(JsonElement rpcEvent)
    {
        var data = rpcEvent.TryGetProperty("data", out var value) ? value.Clone() : JsonSerializer.SerializeToElement<object?>(null);
        // A true isError or isRejected throws, using data.message when data is an object and the
        // data's text otherwise; anything else returns data, or JSON null when absent.
        if ((rpcEvent.TryGetProperty("isError", out var failed) || rpcEvent.TryGetProperty("isRejected", out failed)) && failed.ValueKind == JsonValueKind.True)
            throw new IOException("Streamlabs no completó la operación: " + (data.ValueKind == JsonValueKind.Object ? Text(data, "message") : data.ToString()));
        return data;
    }

    private static IOException Failure(JsonElement error)
    {
        var message = Text(error, "message");
        // Busy is recognized only by code -32603 together with "busy" in the message, in any case.
        if (error.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.Number && code.GetInt32() == -32603 && message.Contains("busy", StringComparison.OrdinalIgnoreCase))
            return new StreamlabsBusyException("Streamlabs está ocupado. Volvé a intentar en unos segundos.");
        return new IOException("Streamlabs rechazó la operación: " + message);
    }

    private async Task<JsonElement> Next(CancellationToken token)
    {
        // Frames are read only when nothing is queued; "o" and "h" frames add no messages and the
        // loop reads again.
        while (incoming.Count == 0)
        {
            var frame = await ReadFrame(token);
            var messages = new List<string>();
            if (!sockJs) messages.Add(frame);
            else if (frame.StartsWith('c'))
            {
                authenticated = false;
                throw new IOException("Streamlabs cerró la conexión.");
            }
            else if (frame.StartsWith('a')) messages.AddRange(JsonSerializer.Deserialize<string[]>(frame[1..]) ?? []);
            foreach (var text in messages)
                foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    using var document = JsonDocument.Parse(line);
                    // Cloned so the element outlives the disposed document.
                    incoming.Enqueue(document.RootElement.Clone());
                }
        }
        return incoming.Dequeue();
    }

    private async Task<string> ReadFrame(CancellationToken token)
    {
        using var bytes = new MemoryStream();
        var buffer = new byte[8192];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, token);
            if (result.MessageType == WebSocketMessageType.Close) { authenticated = false; throw new IOException("Streamlabs cerró la conexión."); }
            bytes.Write(buffer, 0, result.Count);
            // Frames above 4 MiB are refused instead of being assembled further.
            if (bytes.Length > 4194304) throw new IOException("Respuesta de Streamlabs demasiado grande.");
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    public void Dispose()
    {
        // Cleared first so Connected is false even if Abort or Dispose throws.
        authenticated = false;
        socket.Abort();
        socket.Dispose();
    }
}
