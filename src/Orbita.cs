/*
 * Runs the mosaic driver against two in-memory backends and writes a pass log next to the
 * application binaries. MosaicRpcSocket stands in for a Streamlabs websocket: each sent frame is
 * decoded and answered by its MosaicFixture, and the reply is queued for the next receive, so
 * StreamlabsConnection talks to the fixture without a network. MosaicVerification.Run clears the
 * report and then runs, in order, the driver scenarios for both backends, the zero-size capture
 * scenarios, a legacy-scene case, a custom-gap layout and a settings migration. Each passing Check
 * appends a line, and the first failed one throws, which stops the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

#nullable disable

/// <summary>
/// Answers each sent request synchronously from the fixture, using SockJS-style text framing: an
/// "o" open frame first, then "a" followed by a JSON array of message strings.
/// </summary>
internal sealed class MosaicRpcSocket : WebSocket
{
    /// <summary>
    /// Frames waiting to be read, in the order they were queued; ReceiveAsync consumes them front
    /// to back.
    /// </summary>
    private readonly Queue<byte[]> frames = new Queue<byte[]>();
    /// <summary>
    /// pending is the frame being copied out and offset counts how many of its bytes have been
    /// handed out; state changes only through Abort, Dispose and the close calls.
    /// </summary>
    private byte[] pending; private int offset; private WebSocketState state = WebSocketState.Open;
    internal readonly MosaicFixture Fixture = new MosaicFixture();
    /// <summary>
    /// The open frame is queued first, so the first receive returns it before any reply.
    /// </summary>
    internal MosaicRpcSocket() { frames.Enqueue(Encoding.UTF8.GetBytes("o")); }
    public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType type, bool end, CancellationToken token)
    {
        // The buffer must hold one whole message: a JSON array whose first element is the request
        // encoded as a JSON string, hence the second parse. A partial or malformed buffer throws
        // here, and nothing is queued.
        using var packet = JsonDocument.Parse(buffer.AsMemory());
        using var request = JsonDocument.Parse(packet.RootElement[0].GetString());
        var call = request.RootElement; var parameters = call.GetProperty("params");
        var value = Fixture.Rpc(parameters.GetProperty("resource").GetString(), call.GetProperty("method").GetString(), parameters.GetProperty("args"));
        // The reply echoes the request id so the caller can match it; whatever the fixture
        // returned becomes result.
        var response = JsonSerializer.Serialize(new { jsonrpc = "2.0", id = call.GetProperty("id").GetInt64(), result = value });
        // The response is serialized twice, first as the JSON-RPC object and then as a string
        // inside a one-element array, matching the shape the request arrived in.
        frames.Enqueue(Encoding.UTF8.GetBytes("a" + JsonSerializer.Serialize(new[] { response }))); return Task.CompletedTask;
    }
    public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken token)
    {
        // A new frame is taken only when the previous one was fully read; an empty queue makes
        // Dequeue throw InvalidOperationException. n is capped by the caller's buffer, so a
        // 10-byte frame read through a 4-byte buffer comes back as 4, 4 and 2 bytes.
        if (pending == null) { pending = frames.Dequeue(); offset = 0; } int n = Math.Min(buffer.Count, pending.Length - offset);
        // EndOfMessage is true only on the chunk that finishes the frame, and that chunk also
        // clears pending for the next call.
        Array.Copy(pending, offset, buffer.Array, buffer.Offset, n); offset += n; bool end = offset == pending.Length; if (end) pending = null;
        return Task.FromResult(new WebSocketReceiveResult(n, WebSocketMessageType.Text, end));
    }
    public override WebSocketState State => state;
    public override WebSocketCloseStatus? CloseStatus => null;
    public override string CloseStatusDescription => null; public override string SubProtocol => null;
    public override void Abort() => state = WebSocketState.Aborted;
    public override void Dispose() => state = WebSocketState.Closed;
    public override Task CloseAsync(WebSocketCloseStatus s,string d,CancellationToken c){state=WebSocketState.Closed;return Task.CompletedTask;}
    public override Task CloseOutputAsync(WebSocketCloseStatus s,string d,CancellationToken c)=>CloseAsync(s,d,c);
}
internal static class MosaicVerification
{
    /// <summary>
    /// The report sits beside the application binaries and is emptied at the start of every Run.
    /// </summary>
    internal static string Report => Path.Combine(AppContext.BaseDirectory, "mosaic-validation.txt");
    /// <summary>
    /// A failure throws with the label as its message, so the report lists only the checks that
    /// passed before the first failure.
    /// </summary>
    internal static void Check(bool ok, string label) { if (!ok) throw new Exception(label); File.AppendAllText(Report, "PASS " + label + Environment.NewLine); }
    /// <summary>
    /// Blocks on the async run, so an exception from any check surfaces from Run itself.
    /// </summary>
    internal static void Run() { File.WriteAllText(Report, ""); RunAsync().GetAwaiter().GetResult(); }
    private static async Task RunAsync()
    {
        // Each backend has its own fixture: the OBS mock exposes it directly, while the Streamlabs
        // path reaches it through the socket.
        using var mock = new MosaicMockConnection();
        await VerifyDriver(mock, mock.Fixture, "OBS");
        using var socket = new MosaicRpcSocket();
        using var sl = new StreamlabsConnection(new StreamlabsRpc(socket, true));
        // Connect runs before any driver call; the fake socket answers whatever is sent, so the
        // port and token matter only to the connection code.
        await sl.Connect(59650, "fixture-token");
        await VerifyDriver(sl, socket.Fixture, "Streamlabs");
        // The zero-size runs reuse the same fixtures, so they start from the scene state that
        // VerifyDriver left behind.
        await VerifyZero(mock, mock.Fixture, "OBS");
        await VerifyZero(sl, socket.Fixture, "Streamlabs");
        using (var legacy = new MosaicMockConnection())
        {
            // Legacy layout: both mosaic sources already live in the profile's own scene before
            // Prepare runs, and the check expects Prepare to reuse them rather than add inputs or
            // scenes.
            var legacyProfile = new StreamMosaicProfile { Count = 2, Columns = 2 };
            legacy.Fixture.NewScene(legacyProfile.Scene);
            var scene = legacy.Fixture.SceneId(legacyProfile.Scene);
            foreach (int i in Enumerable.Range(0, 2)) legacy.Fixture.AddInput(scene, legacyProfile.Source(i), "window_capture", JsonSerializer.SerializeToElement(new { window = "legacy" + i }), false);
            // Counts and the foreign snapshot are taken before Prepare, so any new scene, new
            // input or change to other sources shows up in the comparison.
            int scenes = legacy.Fixture.Scenes.Count, inputs = legacy.Fixture.Inputs.Count; string foreign = legacy.Fixture.Foreign();
            await new MosaicDriver(legacy).Prepare(legacyProfile, new[] { "new A:Class:app.exe", "new B:Class:app.exe" }, "Mesa", () => { }, null);
            Check(legacy.Fixture.Scenes.Count == scenes && legacy.Fixture.Inputs.Count == inputs && legacy.Fixture.Foreign() == foreign && legacyProfile.TargetScene == "Principal", "old separate-scene inputs attach to current scene without duplication or overlay changes");
        }
        // Four aspect ratios in a 1920 by 1080 frame with two columns and gap 12: cell 0's right
        // edge plus 12 must equal cell 1's X, within floating tolerance.
        var packed = MosaicRules.Packed(new StreamMosaicProfile { Count = 4, Columns = 2, Gap = 12 }, 1920, 1080, new[] { 1.4, 1.8, 1.6, 1.5 });
        Check(Math.Abs(packed[1].X - packed[0].X - packed[0].Width - 12) < .000001, "explicit custom gap remains configurable");
        // The GUID makes the file name unique to this run, so a file from an earlier run is never
        // reused.
        string old = Path.Combine(AppContext.BaseDirectory, "qa-mosaic-old-" + Guid.NewGuid().ToString("N") + ".json");
        // Written in the older shape, with lower-case keys, gap 8, prepared true and no layout
        // version, so that Load has to migrate it.
        File.WriteAllText(old, JsonSerializer.Serialize(new { profiles = new[] { new { id = Guid.NewGuid().ToString("N"), count = 4, gap = 8, prepared = true } } }));
        var migrated = MosaicRules.Load(old);
        Check(migrated.Profiles[0].Gap == 0 && !migrated.Profiles[0].Prepared && migrated.LayoutVersion == 2, "old gap-8 separate-scene profile migrates to gap zero and requires preparation");
    }
    private static async Task VerifyZero(ObsConnection connection, MosaicFixture fixture, string provider)
    {
        // ZeroHidden makes the fixture report zero capture sizes, so Prepare must fall back to the
        // size callback, here a fixed 1100 by 760 for every slot.
        fixture.ZeroHidden = true;
        var profile = new StreamMosaicProfile { Count = 2, Columns = 2 };
        var driver = new MosaicDriver(connection);
        string foreign = fixture.Foreign();
        await driver.Prepare(profile, new[] { "Hidden A:Class:app.exe", "Hidden B:Class:app.exe" }, "Mesa", () => { }, i => (1100, 760));
        // ProvisionalSizes marks cells computed from the callback's window sizes instead of the
        // capture sizes.
        Check(profile.Prepared && profile.ProvisionalSizes && profile.LastCells.Length == 2, provider + " hidden zero-size capture prepares from native window dimensions");
        await driver.Show(profile);
        // After Show, the fixture's real capture widths must have replaced the provisional ones.
        Check(profile.Showing && !profile.ProvisionalSizes && profile.SourceWidths[0] == fixture.Find(profile.Source(0)).Width, provider + " actual capture dimensions refine automatically after activation");
        Check(fixture.Foreign() == foreign, provider + " zero-size fallback preserves camera and overlays");
        await driver.Return(profile);
        // Reset after Return so the fixture goes back to reporting real capture sizes.
        fixture.ZeroHidden = false;
    }
    private static async Task VerifyDriver(ObsConnection connection, MosaicFixture fixture, string provider)
    {
        // One driver and one fixture serve all three counts, so each pass also exercises preparing
        // over whatever the previous count left.
        var driver = new MosaicDriver(connection);
        string original = fixture.Foreign();
        foreach (int count in new[] { 2, 4, 6 })
        {
            // Columns are 2 for two and four tables and 3 for six, giving grids of 1x2, 2x2 and
            // 2x3.
            var profile = new StreamMosaicProfile { Count = count, Columns = count == 6 ? 3 : 2 };
            string[] windows = Enumerable.Range(0, count).Select(i => "Table " + i + ":PokerClass:client.exe").ToArray();
            await driver.Prepare(profile, windows, "Mesa", () => { }, null);
            Check(profile.Prepared && profile.TargetScene == "Principal" && fixture.Current == "main" && fixture.Scenes.Count == 1, provider + " prepares " + count + " tables inside current scene without creating or switching scenes");
            Check(fixture.Foreign() == original, provider + " camera, banners, background and their order/visibility/transforms unchanged");
            // Finds each mosaic source's item in the main scene; Single throws if it appears zero
            // times or more than once.
            var own = Enumerable.Range(0, count).Select(i => fixture.Nodes.Single(n => fixture.Inputs[n.Source].Name == profile.Source(i) && n.Scene == "main")).ToArray();
            Check(own.All(n => !n.Enabled), provider + " preparation leaves mosaic hidden and individual visible");
            // Layer order is judged by list index: each mosaic item must come after the individual
            // item and before the camera item in the fixture's node list.
            Check(own.All(n => fixture.Nodes.IndexOf(n) > fixture.Nodes.FindIndex(a => a.Source == "individual") && fixture.Nodes.IndexOf(n) < fixture.Nodes.FindIndex(b => b.Source == "camera")), provider + " mosaic layers are above individual and below camera/banner");
            // The bounds 100 to 1380 across and 80 to 800 down are the checks' expected individual
            // capture area, with .01 of slack for rounding.
            Check(profile.LastCells.Length == count && profile.LastCells.All(c => c.X >= 100 && c.Y >= 80 && c.X + c.Width <= 1380.01 && c.Y + c.Height <= 800.01), provider + " mosaic uses existing individual capture area");
            Check(Enumerable.Range(0, count).All(i => Math.Abs(profile.LastCells[i].Width / profile.LastCells[i].Height - (double)fixture.Find(profile.Source(i)).Width / fixture.Find(profile.Source(i)).Height) < .000001), provider + " every table preserves its actual aspect ratio");
            // Cells are row-major: with count 6 and 3 columns, cell 4 is compared with cell 3 on
            // its left and cell 1 above it, while first-column and first-row cells skip the
            // matching check.
            for (int i = 0; i < count; i++) { if (i % profile.Columns > 0) Check(Math.Abs(profile.LastCells[i - 1].X + profile.LastCells[i - 1].Width - profile.LastCells[i].X) < .000001, provider + " adjacent visible tables touch without letterbox gaps"); if (i >= profile.Columns) Check(Math.Abs(profile.LastCells[i - profile.Columns].Y + profile.LastCells[i - profile.Columns].Height - profile.LastCells[i].Y) < .000001, provider + " table rows touch with no gap"); }
            int beforeInputs = fixture.Inputs.Count;
            // Only the Streamlabs path simulates a source left force-hidden by an interrupted run,
            // which the second Prepare must clear.
            if (connection is StreamlabsConnection) fixture.Find(profile.Source(0)).ForceHidden = true;
            await driver.Prepare(profile, windows, "Mesa", () => { }, null);
            Check(fixture.Inputs.Count == beforeInputs, provider + " repeated preparation reuses dedicated inputs");
            Check(Enumerable.Range(0, count).All(i => !fixture.Find(profile.Source(i)).ForceHidden), provider + " repeated preparation clears an interrupted hidden-source lock safely");
            // In studio mode Show must fail with IOException before recording any mutation; the
            // flag is reset right after, so the regular Show below runs normally.
            if (connection is StreamlabsConnection) { fixture.Studio = true; int beforeShow = fixture.Mutations.Count; bool studioRejected = false; try { await driver.Show(profile); } catch (IOException) { studioRejected = true; } Check(studioRejected && fixture.Mutations.Count == beforeShow, provider + " studio preview does not mutate output visibility"); fixture.Studio = false; }
            await driver.Show(profile);
            Check(profile.Showing && own.All(n => n.Enabled) && !fixture.Nodes.Single(n => n.Source == "individual").Enabled && fixture.Current == "main" && fixture.Foreign() == original, provider + " show toggles only mosaic and individual, preserving complete scene");
            // Changes the individual input's window through the connection while the mosaic is
            // shown, as an outside caller would.
            await connection.Request("SetInputSettings", new { inputName = "Mesa", inputSettings = new { window = "individual-new", x = 1, y = 2 }, overlay = true });
            Check(profile.Showing && own.All(n => n.Enabled) && fixture.Current == "main", provider + " individual selection continues independently while mosaic shown");
            await driver.Prepare(profile, windows, "Mesa", () => { }, null);
            Check(profile.Showing && fixture.Foreign() == original, provider + " updating visible mosaic preserves its shown state and overlays");
            await driver.Return(profile);
            Check(!profile.Showing && own.All(n => !n.Enabled) && fixture.Nodes.Single(n => n.Source == "individual").Enabled && fixture.Foreign() == original, provider + " return restores original individual visibility without scene switch");
            // Hide on slot 0 runs after Return, when all mosaic items are already hidden, and must
            // leave the other slots untouched.
            await driver.Hide(profile, 0);
            Check(own.Skip(1).All(n => !n.Enabled), provider + " closed slot handling touches no other sources");
            int mutations = fixture.Mutations.Count; bool rejected = false;
            // Giving every slot the same window must raise IOException; comparing the mutation
            // counts from before and after shows that nothing was written.
            try { await driver.Prepare(profile, Enumerable.Repeat(windows[0], count).ToArray(), "Mesa", () => { }, null); } catch (IOException) { rejected = true; }
            Check(rejected && fixture.Mutations.Count == mutations, provider + " duplicate selection rejected before writes");
            // Scans the whole mutation log, including entries from earlier counts, for any scene
            // switch or scene creation.
            Check(!fixture.Mutations.Any(x => x.StartsWith("switch:") || x.StartsWith("createScene:")), provider + " no scene mutations");
        }
    }
}
