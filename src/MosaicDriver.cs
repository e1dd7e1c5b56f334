/*
 * Places the mosaic's tiles in the scene that is on air and swaps them with the individual
 * capture. Prepare makes sure every mosaic capture is a hidden item in the program scene, stacked
 * just above the individual capture, then works out the target area, measures each capture and
 * lays the tiles out. Show and Return swap visibility between the tiles and the individual
 * capture, while RefreshDimensions, ReadLayout, Promote and Rebind adjust a layout that has
 * already been prepared. All state lives in the StreamMosaicProfile: Prepare fills TargetScene,
 * Individual, PreparedArea, LastCells and the measured sizes, and the other public methods read
 * them, so Prepare has to run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// Places the mosaic's own window captures (StreamMosaicProfile.Source) over the individual
/// capture's area in the scene that is on air. It never creates or switches scenes and writes only
/// to the mosaic's items and the individual capture's visibility, so camera, banners and overlays
/// keep their order, visibility and transforms. Streamlabs gets the same requests through
/// StreamlabsConnection.MosaicRequest.
/// </summary>
public sealed class MosaicDriver
{
    private readonly ObsConnection connection;
    private readonly StreamlabsConnection? streamlabs;

    public MosaicDriver(ObsConnection connection)
    {
        this.connection = connection;
        // The as cast yields null for any connection that is not a StreamlabsConnection. That null
        // is what sends Send, Prepare, Place and Show down the plain obs-websocket path.
        streamlabs = connection as StreamlabsConnection;
    }

    /// <summary>
    /// Every request except the window_capture input listing in Prepare goes through here. On
    /// Streamlabs it goes through MosaicRequest, and otherwise through the connection's ordinary
    /// Request.
    /// </summary>
    private Task<JsonElement> Send(string type, object? data = null) => streamlabs != null ? streamlabs.MosaicRequest(type, data) : connection.Request(type, data);

    /// <summary>
    /// A missing or non-numeric property reads as 0, and a missing or non-string property reads as
    /// "". The later "== 0" and "Length &gt; 0" tests depend on these defaults.
    /// </summary>
    private static double Number(JsonElement value, string name) => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number ? item.GetDouble() : 0;
    private static string Text(JsonElement value, string name) => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString()! : "";
    /// <summary>
    /// Only a literal JSON true counts as enabled. A missing flag reads as hidden, so Show(scene,
    /// item, true) would still send a request for such an item.
    /// </summary>
    private static bool Enabled(JsonElement item) => item.TryGetProperty("sceneItemEnabled", out var enabled) && enabled.ValueKind == JsonValueKind.True;
    // Streamlabs addresses an item by its node id, which its item list gives as resourceId.
    private static object ItemId(JsonElement item) => Text(item, "resourceId") is { Length: > 0 } node ? node : item.GetProperty("sceneItemId").GetInt32();

    private async Task<Dictionary<string, JsonElement>> Items(string scene)
    {
        var list = await Send("GetSceneItemList", new { sceneName = scene });
        // The list is keyed by source name, and when a name occurs twice only the first item is
        // kept. Items without a string sourceName all fall under "". Clone detaches each element
        // from the response document, so the dictionary can outlive it.
        return list.GetProperty("sceneItems").EnumerateArray().GroupBy(x => Text(x, "sourceName")).ToDictionary(g => g.Key, g => g.First().Clone());
    }

    /// <summary>
    /// The comparison uses the enabled flag captured when the item list was read. An item already
    /// in the requested state costs no request, but a change made since that read is not seen.
    /// </summary>
    private Task Show(string scene, JsonElement item, bool visible) =>
        Enabled(item) == visible ? Task.CompletedTask : Send("SetSceneItemEnabled", new { sceneName = scene, sceneItemId = ItemId(item), sceneItemEnabled = visible });

    /// <summary>
    /// The slot is zero-based, while the message numbers slots from 1, so slot 0 is reported as
    /// capture 1.
    /// </summary>
    private JsonElement Slot(StreamMosaicProfile p, Dictionary<string, JsonElement> items, int slot) =>
        items.TryGetValue(p.Source(slot), out var item) ? item : throw new IOException("Falta la captura " + (slot + 1) + " del mosaico en la escena. Prepará el mosaico de nuevo.");

    private static void Distinct(StreamMosaicProfile p, string[] windows)
    {
        // Requires exactly one window per slot, with none empty and no two equal when case is
        // ignored. For example, { "Mesa 1", "mesa 1" } is rejected.
        if (windows.Length != p.Count || windows.Any(string.IsNullOrEmpty) || windows.Distinct(StringComparer.OrdinalIgnoreCase).Count() != windows.Length)
            throw new IOException("Elegí una mesa distinta para cada lugar del mosaico.");
    }

    public async Task<string> Current()
    {
        var scene = await Send("GetCurrentProgramScene");
        // Prefers currentProgramSceneName and falls back to sceneName. If neither is present, the
        // result is "".
        return Text(scene, "currentProgramSceneName") is { Length: > 0 } name ? name : Text(scene, "sceneName");
    }

    public async Task Prepare(StreamMosaicProfile p, string[] windows, string individualSource, Action validate, Func<int, (double Width, double Height)>? size = null)
    {
        // The choice is checked and the caller's validate runs before any request, so a rejected
        // choice touches nothing in the streaming program.
        Distinct(p, windows);
        validate();
        var scene = await Current();
        var video = await Send("GetVideoSettings");
        // The canvas is the base resolution. A missing value leaves it 0, and that 0 feeds the
        // area defaults and the packing below.
        p.CanvasWidth = (int)Number(video, "baseWidth");
        p.CanvasHeight = (int)Number(video, "baseHeight");
        // Only window_capture inputs are listed here. A same-named input of another kind is
        // missing from the set, so the CreateInput branch is taken for it.
        var inputs = (await connection.Request("GetInputList", new { inputKind = "window_capture" })).GetProperty("inputs").EnumerateArray().Select(x => Text(x, "inputName")).ToHashSet();
        var items = await Items(scene);
        // Up to this point only reads have been sent, so a missing individual capture stops the
        // preparation before anything is created or moved.
        if (!items.TryGetValue(individualSource, out var individual)) throw new IOException("La captura individual «" + individualSource + "» no está en la escena actual.");
        for (var i = 0; i < p.Count; i++)
        {
            var name = p.Source(i);
            // An existing capture is only pointed at its table through ObsExactRouting. A missing
            // one is created hidden, directly in this scene, with its window already set.
            if (inputs.Contains(name))
            {
                await ObsExactRouting.Assign(connection, name, windows[i]);
                // An input left in an older mosaic scene is attached hidden to this one.
                if (!items.ContainsKey(name)) await Send("CreateSceneItem", new { sceneName = scene, sourceName = name, sceneItemEnabled = false });
            }
            else await Send("CreateInput", new { sceneName = scene, inputName = name, inputKind = "window_capture", inputSettings = new { window = windows[i], priority = 1, method = 2, cursor = false, client_area = false }, sceneItemEnabled = false });
            // items is the snapshot taken before the loop. A capture already in the scene keeps
            // its place in the stack, and only items added in this run are moved.
            if (items.ContainsKey(name)) continue;
            // A new item goes just above the individual capture, so camera and banners stay on top.
            if (streamlabs != null) await streamlabs.PlaceMosaicAbove(scene, name, individualSource);
            else
            {
                // The item list is read again because the new item's id is known only after it has
                // been added.
                var added = (await Items(scene))[name];
                // The index comes from the individual capture's index in the snapshot. If the
                // individual sits at index 3, the new item is sent to index 4.
                await Send("SetSceneItemIndex", new { sceneName = scene, sceneItemId = ItemId(added), sceneItemIndex = (int)Number(individual, "sceneItemIndex") + 1 });
            }
        }
        // Clears a force-hidden flag left by an interrupted run.
        if (streamlabs != null) for (var i = 0; i < p.Count; i++) await streamlabs.ReleaseMosaicPreparationLock(p.Source(i));
        // The list is read again so that it includes the items added above and their current
        // enabled flags.
        items = await Items(scene);
        // Each tile is set to p.Showing, so preparing again while the mosaic is on air leaves the
        // tiles visible, and otherwise leaves them hidden.
        for (var i = 0; i < p.Count; i++) await Show(scene, Slot(p, items, i), p.Showing);
        // The area is the box the individual capture shows on the canvas, unless one was typed in.
        var area = (await Send("GetSceneItemTransform", new { sceneName = scene, sceneItemId = ItemId(individual) })).GetProperty("sceneItemTransform");
        // When a bounds type is set, the displayed box is the bounds size. Otherwise it is the
        // item's width and height.
        var bounded = Text(area, "boundsType") is { Length: > 0 } kind && kind != "OBS_BOUNDS_NONE";
        // All four typed values at zero mean the individual capture's box is used. Otherwise a
        // zero width or height runs to the canvas edge: X=100 and Width=0 on a 1920 canvas gives a
        // width of 1820.
        p.PreparedArea = p.X == 0 && p.Y == 0 && p.Width == 0 && p.Height == 0
            ? new MosaicCell(Number(area, "positionX"), Number(area, "positionY"), Number(area, bounded ? "boundsWidth" : "width"), Number(area, bounded ? "boundsHeight" : "height"))
            : new MosaicCell(p.X, p.Y, p.Width == 0 ? p.CanvasWidth - p.X : p.Width, p.Height == 0 ? p.CanvasHeight - p.Y : p.Height);
        p.TargetScene = scene;
        p.Individual = individualSource;
        // The id is stored as text, whether it is a Streamlabs node id or an obs-websocket integer
        // id.
        p.IndividualItem = ItemId(individual).ToString()!;
        p.Windows = windows;
        var (widths, heights, provisional) = await Measure(p, items, size);
        await Layout(p, items, widths, heights, provisional);
        // Prepared is set only after the layout has been written. If any earlier step throws, the
        // flag keeps its previous value.
        p.Prepared = true;
    }

    /// <summary>
    /// Reads each tile's source size. Any tile that reports zero width or height takes the size
    /// from the callback and marks the whole set as provisional. If there is no callback, it
    /// throws.
    /// </summary>
    private async Task<(double[] Widths, double[] Heights, bool Provisional)> Measure(StreamMosaicProfile p, Dictionary<string, JsonElement> items, Func<int, (double Width, double Height)>? size)
    {
        var widths = new double[p.Count];
        var heights = new double[p.Count];
        var provisional = false;
        for (var i = 0; i < p.Count; i++)
        {
            var transform = (await Send("GetSceneItemTransform", new { sceneName = p.TargetScene, sceneItemId = ItemId(Slot(p, items, i)) })).GetProperty("sceneItemTransform");
            (widths[i], heights[i]) = (Number(transform, "sourceWidth"), Number(transform, "sourceHeight"));
            if (widths[i] > 0 && heights[i] > 0) continue;
            // A hidden capture may not render yet; the table window's own size stands in until
            // the mosaic is shown.
            if (size == null) throw new IOException("No se pudo medir la captura " + (i + 1) + " del mosaico.");
            (widths[i], heights[i]) = size(i);
            provisional = true;
        }
        return (widths, heights, provisional);
    }

    private async Task Layout(StreamMosaicProfile p, Dictionary<string, JsonElement> items, double[] widths, double[] heights, bool provisional)
    {
        var a = p.PreparedArea;
        // Builds a scratch profile that carries the layout settings and the prepared area rounded
        // to whole pixels. This is the form that MosaicRules.Packed takes, and p itself is left
        // unchanged.
        var area = new StreamMosaicProfile { Count = p.Count, Columns = p.Columns, Gap = p.Gap, Order = p.Order, FocusLayout = p.FocusLayout, X = (int)Math.Round(a.X), Y = (int)Math.Round(a.Y), Width = (int)Math.Round(a.Width), Height = (int)Math.Round(a.Height) };
        // Each capture is passed as an aspect ratio of width over height. A 1280×720 capture
        // becomes about 1.78.
        var cells = MosaicRules.Packed(area, p.CanvasWidth, p.CanvasHeight, widths.Select((w, i) => w / heights[i]).ToArray());
        for (var i = 0; i < p.Count; i++) await Place(p, items, i, cells[i], widths[i], heights[i]);
        p.LastCells = cells;
        p.SourceWidths = widths;
        p.SourceHeights = heights;
        p.ProvisionalSizes = provisional;
    }

    private Task Place(StreamMosaicProfile p, Dictionary<string, JsonElement> items, int slot, MosaicCell cell, double width, double height)
    {
        // Every placement writes the full box and resets all four crops to 0.
        // OBS_BOUNDS_SCALE_INNER fits the capture inside the cell while keeping its aspect ratio,
        // so a tile can be smaller than its cell along one axis.
        var transform = new Dictionary<string, object>
        {
            ["positionX"] = cell.X, ["positionY"] = cell.Y, ["alignment"] = 5,
            ["boundsType"] = "OBS_BOUNDS_SCALE_INNER", ["boundsAlignment"] = 0, ["boundsWidth"] = cell.Width, ["boundsHeight"] = cell.Height,
            ["cropLeft"] = 0, ["cropTop"] = 0, ["cropRight"] = 0, ["cropBottom"] = 0
        };
        // Streamlabs scales from the source size, which a capture that is not rendering reports as 0.
        if (streamlabs != null) { transform["sourceWidthHint"] = width; transform["sourceHeightHint"] = height; }
        return Send("SetSceneItemTransform", new { sceneName = p.TargetScene, sceneItemId = ItemId(Slot(p, items, slot)), sceneItemTransform = transform });
    }

    public async Task Show(StreamMosaicProfile p)
    {
        // Studio mode would put the mosaic in preview only; refused before anything changes.
        if (streamlabs != null) await streamlabs.CheckMosaicOutput();
        var items = await Items(p.TargetScene);
        // The individual capture is looked up before anything is shown, so a scene that has lost
        // it stays untouched.
        var individual = items.TryGetValue(p.Individual, out var single) ? single : throw new IOException("La captura individual ya no está en la escena del mosaico.");
        // The individual capture's visibility is recorded only when the mosaic goes from hidden to
        // showing. Calling Show a second time therefore does not overwrite it with the hidden
        // state set by the first call.
        if (!p.Showing) p.IndividualWasVisible = Enabled(individual);
        // The tables appear before the individual capture goes, so the output never goes blank.
        for (var i = 0; i < p.Count; i++) await Show(p.TargetScene, Slot(p, items, i), true);
        await Show(p.TargetScene, individual, false);
        p.Showing = true;
        // Sizes that were only provisional are measured again now that the tiles are visible,
        // which may pack the tiles again.
        if (p.ProvisionalSizes) await RefreshDimensions(p);
    }

    public async Task Return(StreamMosaicProfile p)
    {
        var items = await Items(p.TargetScene);
        // The individual capture comes back first, and only if it was visible before the mosaic
        // was shown and is still in the scene. The tiles go after it, so the output is never left
        // empty.
        if (p.Showing && p.IndividualWasVisible && items.TryGetValue(p.Individual, out var individual)) await Show(p.TargetScene, individual, true);
        // Tiles missing from the scene are skipped here. Hide, by contrast, throws through Slot.
        for (var i = 0; i < p.Count; i++) if (items.TryGetValue(p.Source(i), out var item)) await Show(p.TargetScene, item, false);
        p.Showing = false;
    }

    public async Task Hide(StreamMosaicProfile p, int slot) => await Show(p.TargetScene, Slot(p, await Items(p.TargetScene), slot), false);

    public async Task<bool> RefreshDimensions(StreamMosaicProfile p)
    {
        var items = await Items(p.TargetScene);
        // The fallback sizes are the last recorded ones, used when their count still matches. A
        // tile that still reports 0 keeps its previous size and stays provisional.
        var (widths, heights, provisional) = await Measure(p, items, p.SourceWidths.Length == p.Count ? i => (p.SourceWidths[i], p.SourceHeights[i]) : null);
        // Returns false without writing anything when the sizes and the provisional flag are
        // unchanged. It returns true only when the tiles were laid out again.
        if (provisional == p.ProvisionalSizes && widths.SequenceEqual(p.SourceWidths) && heights.SequenceEqual(p.SourceHeights)) return false;
        await Layout(p, items, widths, heights, provisional);
        return true;
    }

    /// <summary>Points each capture at another table; positions, sizes and crops stay.</summary>
    public async Task Rebind(StreamMosaicProfile p, string[] windows, Action validate)
    {
        // The same distinct-window rule and validate callback as Prepare apply, and they run
        // before any capture is rebound.
        Distinct(p, windows);
        validate();
        for (var i = 0; i < p.Count; i++) await ObsExactRouting.Assign(connection, p.Source(i), windows[i]);
        p.Windows = windows;
    }

    /// <summary>Takes boxes the user resized in the streaming program as the layout to keep.</summary>
    public async Task ReadLayout(StreamMosaicProfile p)
    {
        // Nothing is read when no layout has been recorded for the current count of tiles.
        if (p.LastCells.Length != p.Count) return;
        var items = await Items(p.TargetScene);
        var cells = p.LastCells.ToArray();
        for (var i = 0; i < p.Count; i++)
        {
            var t = (await Send("GetSceneItemTransform", new { sceneName = p.TargetScene, sceneItemId = ItemId(Slot(p, items, i)) })).GetProperty("sceneItemTransform");
            // A box is taken from the scene only when the tile has a bounds type and bounds of at
            // least 1×1. Any other tile keeps its last recorded cell. Nothing is written back to
            // the scene.
            if (Text(t, "boundsType") is { Length: > 0 } kind && kind != "OBS_BOUNDS_NONE" && Number(t, "boundsWidth") >= 1 && Number(t, "boundsHeight") >= 1)
                cells[i] = new MosaicCell(Number(t, "positionX"), Number(t, "positionY"), Number(t, "boundsWidth"), Number(t, "boundsHeight"));
        }
        p.LastCells = cells;
    }

    /// <summary>The slot takes the main tile and the table there takes the slot's box.</summary>
    public async Task Promote(StreamMosaicProfile p, int slot, Action rewatch)
    {
        // The first entry of the order is the slot that holds the main tile.
        var order = MosaicRules.Order(p).ToArray();
        var main = order[0];
        // The swap happens only when the slot is not already main and a layout has been recorded.
        // rewatch runs in every case.
        if (main != slot && p.LastCells.Length == p.Count)
        {
            // With order [2,0,1] and slot 1, main is 2, the order becomes [1,0,2], and cells 1 and
            // 2 trade boxes. Only those two tiles are placed again.
            order[Array.IndexOf(order, slot)] = main;
            order[0] = slot;
            var cells = p.LastCells.ToArray();
            (cells[slot], cells[main]) = (cells[main], cells[slot]);
            var items = await Items(p.TargetScene);
            // A slot with no recorded size passes 0, which on Streamlabs becomes a zero size hint.
            await Place(p, items, slot, cells[slot], p.SourceWidths.ElementAtOrDefault(slot), p.SourceHeights.ElementAtOrDefault(slot));
            await Place(p, items, main, cells[main], p.SourceWidths.ElementAtOrDefault(main), p.SourceHeights.ElementAtOrDefault(main));
            p.Order = order;
            p.LastCells = cells;
        }
        rewatch();
    }
}
