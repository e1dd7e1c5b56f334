/*
 * Translates OBS-style requests into Streamlabs RPC calls made through a StreamlabsRpc transport,
 * and reshapes the JSON replies into the objects OBS readers expect. Sources, scenes and scene
 * nodes are fetched again for each operation and matched by name or sourceId. A missing or
 * repeated match raises an IOException. Two pieces of state persist between calls:
 * managedCaptureMethods records the capture method confirmed per source and drives
 * OverlayExclusionReady, while pendingArea is filled by PrepareArea and consumed by the next
 * SetInputSettings. That SetInputSettings call rescales the scene item through RestoreArea and
 * records the result in areas. MosaicRequest serves a separate set of scene and item operations
 * for named mosaic scenes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace JalroRex;

public sealed class StreamlabsConnection : ObsConnection
{
    /// <summary>
    /// Stays true for the whole of ConfigureCaptureMode, so OverlayExclusionReady reads false while
    /// entries are being filled in, even if some already hold 2.
    /// </summary>
    private bool configuringCaptureMode;
    private readonly StreamlabsRpc rpc;
    /// <summary>
    /// Resets only the top crop of every node in the active scene, or in the named mosaic scene,
    /// that shows the named source. Right, bottom and left are sent back unchanged. Nodes with no
    /// resourceId, no transform or crop, or a top crop already at 0 are skipped.
    /// </summary>
    internal async Task ClearTableTopCrop(string name, string? sceneName)
    {
        var source = await Source(name);
        var scene = sceneName is null ? await ActiveScene() : await MosaicScene(sceneName);
        foreach (var node in (await Nodes(scene)).Where(n => Str(n, "sourceId") == Str(source, "sourceId")))
        {
            if (Str(node, "resourceId").Length == 0 || !node.TryGetProperty("transform", out var transform) || !transform.TryGetProperty("crop", out var crop) || Num(crop, "top") == 0) continue;
            await rpc.Call(Str(node, "resourceId"), "setTransform", new { crop = new { top = 0, right = Num(crop, "right"), bottom = Num(crop, "bottom"), left = Num(crop, "left") } });
        }
    }
    /// <summary>
    /// Requires modern capture, no configuration in progress, at least one tracked source, and
    /// every tracked method equal to 2, the value written when UseModernCapture is set. An empty
    /// dictionary, for example after InvalidateCaptureMode, gives false.
    /// </summary>
    public bool OverlayExclusionReady => UseModernCapture && !configuringCaptureMode && managedCaptureMethods.Count > 0 && managedCaptureMethods.Values.All(m => m == 2);
    /// <summary>
    /// Set only as a side effect of SourceActive; CheckMosaicOutput reads studio mode without
    /// updating it.
    /// </summary>
    public bool StudioMode { get; private set; }
    public bool UseModernCapture { get; set; } = true;
    /// <summary>
    /// Maps a source name to the last capture method seen for it; -1 marks a source whose method is
    /// unknown or unconfirmed.
    /// </summary>
    private readonly Dictionary<string, int> managedCaptureMethods = new();
    public void InvalidateCaptureMode() => managedCaptureMethods.Clear();
    /// <summary>
    /// Updates only names already tracked or accepted by MosaicRules.IsSource. A missing or
    /// non-integer method is stored as -1, which is enough to make OverlayExclusionReady false.
    /// </summary>
    private void ObserveCaptureMethod(string name, JsonElement settings)
    {
        if (!managedCaptureMethods.ContainsKey(name) && !MosaicRules.IsSource(name)) return;
        managedCaptureMethods[name] = settings.TryGetProperty("method", out var method) && method.TryGetInt32(out var value) ? value : -1;
    }
    /// <summary>
    /// Selects window_capture sources named selected or accepted as mosaic sources, requires the
    /// selected one to exist and all names to be unique, then writes method 2 (modern) or 1 to
    /// each. Each source is then polled until Streamlabs reports that method. The flag is reset in
    /// finally, so a throw does not leave configuration marked in progress.
    /// </summary>
    internal async Task ConfigureCaptureMode(string selected)
    {
        configuringCaptureMode = true;
        // Clearing first means sources removed from Streamlabs no longer count toward readiness.
        managedCaptureMethods.Clear();
        try
        {
            var sources = (await Sources()).Where(s => Str(s, "type") == "window_capture" && (Str(s, "name") == selected || MosaicRules.IsSource(Str(s, "name")))).ToArray();
            if (!sources.Any(s => Str(s, "name") == selected)) throw new IOException("La captura dedicada ya no existe en Streamlabs.");
            if (sources.GroupBy(s => Str(s, "name")).Any(g => g.Count() > 1)) throw new IOException("Hay capturas con nombres repetidos en Streamlabs. Asignales nombres distintos antes de conectar.");
            foreach (var source in sources)
            {
                var name = Str(source, "name");
                // Starting at -1 keeps readiness false for this source if confirmation fails and
                // the method throws.
                managedCaptureMethods[name] = -1;
                var current = await rpc.Call(Resource(source), "getSettings");
                // Every existing setting is kept and only method is replaced, so the update
                // carries the complete settings object.
                var settings = current.EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value.Clone());
                var method = UseModernCapture ? 2 : 1;
                settings["method"] = method;
                if (!current.TryGetProperty("method", out var confirmed) || confirmed.GetInt32() != method)
                    await rpc.Call(Resource(source), "updateSettings", new object[] { settings });
                var confirmed_method = false;
                // Up to four reads with a 150 ms pause after each miss, so roughly 600 ms of
                // waiting before giving up.
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    var observed = await rpc.Call(Resource(source), "getSettings");
                    if (observed.TryGetProperty("method", out var value) && value.TryGetInt32(out var actual) && actual == method)
                    {
                        managedCaptureMethods[name] = actual;
                        confirmed_method = true;
                        break;
                    }
                    await Task.Delay(150);
                }
                if (!confirmed_method) throw new IOException("Streamlabs no aplicó el método de captura. Cerrá las propiedades de la fuente y volvé a conectar.");
            }
        }
        finally { configuringCaptureMode = false; }
    }
    /// <summary>
    /// Explains why PrepareArea left no prepared area; empty when an area was prepared or after
    /// ClearPreparedArea.
    /// </summary>
    public string AreaWarning { get; private set; } = "";
    public void ClearPreparedArea() { pendingArea = null; AreaWarning = ""; }
    /// <summary>
    /// Width and Height are the target on-canvas size after crop and scale, and SignX and SignY
    /// keep the flip direction. Transform is the raw transform JSON at preparation time, compared
    /// later to detect edits. CheckActive is true when the area came from the active scene rather
    /// than a named one.
    /// </summary>
    private sealed record Area(string SourceId, string SceneId, string ItemResource, double Width, double Height, double SignX, double SignY, string Transform, bool CheckActive = true);
    /// <summary>
    /// Keyed by scene item resource; holds the area and the transform measured after the last
    /// restore. Reusing the stored size keeps the box from shrinking. For example, an 800x450 box
    /// fitted with a 1000x1000 window gives scale min(0.8, 0.45) = 0.45 and 450x450 on screen;
    /// recomputing from that would lose the 800 width.
    /// </summary>
    private readonly Dictionary<string, (Area Area, string Transform)> areas = new();
    internal StreamlabsConnection(StreamlabsRpc transport) { rpc = transport; }
    public StreamlabsConnection() : this(new StreamlabsRpc()) { }
    /// <summary>
    /// Passes straight through to the transport's Progress callback.
    /// </summary>
    public Action<string>? ConnectionProgress { get => rpc.Progress; set => rpc.Progress = value; }
    public override bool Connected => rpc.Connected;
    public override Task Connect(int port, string token) => rpc.Connect(port, token);
    public override void Dispose() { rpc.Dispose(); base.Dispose(); }
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);
    /// <summary>
    /// Returns an empty string for a non-object value, a missing property or a non-string property.
    /// </summary>
    private static string Str(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : "";
    /// <summary>
    /// True only for a literal false, so a missing property counts as not false.
    /// </summary>
    private static bool False(JsonElement value, string name) => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.False;
    private static double Num(JsonElement value, string name, double fallback = 0) => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number && item.TryGetDouble(out var number) ? number : fallback;
    /// <summary>
    /// Prefers resourceId and otherwise builds a Source[...] reference with the sourceId
    /// JSON-quoted; a sourceId abc yields Source["abc"].
    /// </summary>
    private static string Resource(JsonElement source)
    {
        var resource = Str(source, "resourceId");
        return resource.Length > 0 ? resource : "Source[" + JsonSerializer.Serialize(Str(source, "sourceId")) + "]";
    }
    /// <summary>
    /// Each element is cloned so it stays usable on its own after the list is enumerated.
    /// </summary>
    private async Task<JsonElement[]> Sources()
    {
        var list = await rpc.Call("SourcesService", "getSources");
        if (list.ValueKind != JsonValueKind.Array) throw new IOException("Streamlabs no devolvió la lista de fuentes.");
        return list.EnumerateArray().Select(x => x.Clone()).ToArray();
    }
    /// <summary>
    /// Exact-name match; zero or several matches throw with different messages so the user knows
    /// whether to rescan or rename.
    /// </summary>
    private async Task<JsonElement> Source(string name)
    {
        var matches = (await Sources()).Where(x => Str(x, "name") == name).ToArray();
        if (matches.Length != 1) throw new IOException(matches.Length == 0 ? "La fuente ya no existe en Streamlabs. Volvé a buscar fuentes." : "Hay fuentes con el mismo nombre en Streamlabs. Asignales nombres diferentes.");
        return matches[0];
    }
    /// <summary>
    /// A non-object reply is treated as no scene being open.
    /// </summary>
    private async Task<JsonElement> ActiveScene()
    {
        var scene = await rpc.Call("ScenesService", "activeScene");
        if (scene.ValueKind != JsonValueKind.Object) throw new IOException("Abrí una escena en Streamlabs.");
        return scene;
    }
    /// <summary>
    /// Same fallback as Resource, but built from the scene id as Scene[...].
    /// </summary>
    private static string SceneResource(JsonElement scene)
    {
        var resource = Str(scene, "resourceId");
        return resource.Length > 0 ? resource : "Scene[" + JsonSerializer.Serialize(Str(scene, "id")) + "]";
    }
    private async Task<JsonElement[]> Nodes(JsonElement scene) => (await rpc.Call(SceneResource(scene), "getNodes")).EnumerateArray().Select(x => x.Clone()).ToArray();
    /// <summary>
    /// An item is hidden if visible or streamVisible is false, or display is vertical; a missing
    /// visible property counts as visible. The item's parentId chain is then followed, with each
    /// parent matched by id or sceneItemId. A parent that matches more or fewer than one node, is
    /// hidden, or repeats in the chain makes the item invisible.
    /// </summary>
    private static bool Visible(JsonElement item, JsonElement[] nodes)
    {
        if (False(item, "visible") || False(item, "streamVisible") || Str(item, "display") == "vertical") return false;
        var parent = Str(item, "parentId");
        var seen = new HashSet<string>();
        while (parent.Length > 0)
        {
            if (!seen.Add(parent)) return false;
            var node = nodes.Where(n => Str(n, "id") == parent || Str(n, "sceneItemId") == parent).ToArray();
            if (node.Length != 1 || False(node[0], "visible")) return false;
            parent = Str(node[0], "parentId");
        }
        return true;
    }
    /// <summary>
    /// Stores the studio mode flag and returns false in studio mode without searching. Otherwise it
    /// runs a depth-first search from the active scene over visible nodes, descending into nested
    /// scene sources through getScene. The visited set and the depth limit of 16 stop repeated or
    /// runaway descent.
    /// </summary>
    private async Task<bool> SourceActive(JsonElement source)
    {
        var model = await rpc.Call("TransitionsService", "getModel");
        StudioMode = model.TryGetProperty("studioMode", out var studio) && studio.ValueKind == JsonValueKind.True;
        if (StudioMode) return false;
        var all = await Sources();
        var visited = new HashSet<string>();
        async Task<bool> Walk(JsonElement scene, int depth)
        {
            if (depth > 16 || !visited.Add(Str(scene, "id"))) return false;
            var nodes = await Nodes(scene);
            foreach (var node in nodes)
            {
                if (!Visible(node, nodes)) continue;
                if (Str(node, "sourceId") == Str(source, "sourceId")) return true;
                // A node is a nested scene when a source with its sourceId has type scene.
                // FirstOrDefault on this struct yields a default element whose ValueKind is
                // Undefined, which the next line tests.
                var child = all.FirstOrDefault(x => Str(x, "sourceId") == Str(node, "sourceId") && Str(x, "type") == "scene");
                if (child.ValueKind == JsonValueKind.Undefined) continue;
                var childScene = await rpc.Call("ScenesService", "getScene", Str(child, "sourceId"));
                if (childScene.ValueKind == JsonValueKind.Object && await Walk(childScene, depth + 1)) return true;
            }
            return false;
        }
        var root = await ActiveScene();
        return await Walk(root, 0);
    }
    /// <summary>
    /// Searches form data recursively for an object named window, reading its options directly or
    /// under metadata. Each option with a string value becomes an item, enabled unless it is
    /// disabled or its value is empty. Other objects are searched further, but a window object's
    /// children are not. Items from several window objects accumulate in one list.
    /// </summary>
    internal static JsonElement WindowProperties(JsonElement properties)
    {
        var found = new List<object>();
        void Find(JsonElement node)
        {
            if (node.ValueKind == JsonValueKind.Array) foreach (var child in node.EnumerateArray()) Find(child);
            else if (node.ValueKind == JsonValueKind.Object)
            {
                if (Str(node, "name") == "window")
                {
                    var options = default(JsonElement);
                    if (node.TryGetProperty("options", out var direct)) options = direct;
                    else if (node.TryGetProperty("metadata", out var meta) && meta.TryGetProperty("options", out var nested)) options = nested;
                    if (options.ValueKind == JsonValueKind.Array) foreach (var option in options.EnumerateArray())
                    {
                        if (option.ValueKind == JsonValueKind.Object && option.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.String)
                        {
                            var disabled = option.TryGetProperty("disabled", out var isDisabled) && isDisabled.ValueKind == JsonValueKind.True;
                            found.Add(new { itemName = Str(option, "description"), itemValue = value.GetString(), itemEnabled = !disabled && value.GetString()!.Length > 0 });
                        }
                    }
                }
                else foreach (var child in node.EnumerateObject()) Find(child.Value);
            }
        }
        Find(properties);
        // The shape of OBS's GetInputPropertiesListPropertyItems, which every reader expects.
        return Json(new { propertyItems = found });
    }
    /// <summary>
    /// The data is serialized to JSON so anonymous request objects can be read by property name.
    /// inputName is read once for the cases that need it. Request types not listed throw.
    /// </summary>
    public override async Task<JsonElement> Request(string type, object? data = null)
    {
        var d = Json(data ?? new { });
        var name = Str(d, "inputName");
        switch (type)
        {
            case "GetStreamStatus":
                var stream = StreamMomentRules.FromStreamlabs(await rpc.Call("StreamingService", "getModel"), DateTimeOffset.UtcNow);
                // The stream is always reported as active and not reconnecting. Only the duration
                // comes from the streaming model.
                return Json(new { outputActive = true, outputReconnecting = false, outputDuration = stream.Milliseconds });
            case "GetInputList":
                // An empty inputKind means no filter, so every source is listed.
                var filter = Str(d, "inputKind");
                return Json(new { inputs = (await Sources()).Where(x => filter.Length == 0 || Str(x, "type") == filter).Select(x => new { inputName = Str(x, "name"), inputKind = Str(x, "type") }) });
            case "GetInputSettings":
                var source = await Source(name);
                var settings = await rpc.Call(Resource(source), "getSettings");
                // Reading settings also refreshes the tracked capture method for managed sources.
                ObserveCaptureMethod(name, settings);
                return Json(new { inputKind = Str(source, "type"), inputSettings = settings });
            case "GetInputPropertiesListPropertyItems":
                if (Str(d, "propertyName") != "window") throw new IOException("Propiedad de Streamlabs no compatible.");
                return WindowProperties(await rpc.Call(Resource(await Source(name)), "getPropertiesFormData"));
            case "GetSourceActive":
                return Json(new { videoActive = await SourceActive(await Source(Str(d, "sourceName"))) });
            // The pending area is taken and cleared before any check, so a failure discards it.
            // The target must be a window capture, the window must not resolve to more than one
            // choice per ObsExactRouting.Choices, and the area must belong to the same source. The
            // full settings are then rewritten and confirmed before the area is restored.
            case "SetInputSettings":
                var area = pendingArea;
                pendingArea = null;
                var target = await Source(name);
                if (Str(target, "type") != "window_capture") throw new IOException("Elegí una fuente Captura de ventana de Streamlabs.");
                var inputSettings = d.GetProperty("inputSettings");
                var identity = Str(inputSettings, "window");
                if (ObsExactRouting.Choices(WindowProperties(await rpc.Call(Resource(target), "getPropertiesFormData")), identity) > 1) throw new IOException("Streamlabs no encuentra una única ventana para esa mesa.");
                if (area is not null && area.SourceId != Str(target, "sourceId")) throw new IOException("La fuente cambió durante la selección. Volvé a intentar.");
                var current = await rpc.Call(Resource(target), "getSettings");
                var next = current.EnumerateObject().ToDictionary(x => x.Name, x => (object)x.Value.Clone());
                next["window"] = identity;
                next["priority"] = 1;
                next["client_area"] = false;
                next["method"] = UseModernCapture ? 2 : 1;
                await rpc.Call(Resource(target), "updateSettings", next);
                var confirmed = false;
                // The first read is immediate and each retry waits 75 ms. The window is compared
                // case-insensitively and the method must match exactly.
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    if (attempt > 0) await Task.Delay(75);
                    var current_settings = await rpc.Call(Resource(target), "getSettings");
                    if (string.Equals(Str(current_settings, "window"), identity, StringComparison.OrdinalIgnoreCase)
                        && current_settings.TryGetProperty("method", out var method) && method.TryGetInt32(out var expected)
                        && expected == (UseModernCapture ? 2 : 1))
                    {
                        managedCaptureMethods[name] = expected;
                        confirmed = true;
                        break;
                    }
                }
                if (!confirmed) throw new IOException("Streamlabs no confirmó la ventana y el método de captura. Cerrá las propiedades de la captura y verificá que no haya otra herramienta cambiando esa fuente. Volvé a intentar.");
                // Rescaling runs only after the new window is confirmed, because RestoreArea
                // measures the source's new size.
                if (area is not null) await RestoreArea(target, area);
                return Json(new { });
            case "PressInputPropertiesButton":
                var browser = await Source(name);
                // Only the browser source's refreshnocache button is supported; it maps to a
                // single refresh call.
                if (Str(browser, "type") != "browser_source" || Str(d, "propertyName") != "refreshnocache") throw new IOException("Solo se puede actualizar la fuente Navegador de la grilla.");
                await rpc.Call(Resource(browser), "refresh");
                return Json(new { });
            default: throw new IOException("Esta operación no está disponible en la conexión de Streamlabs: " + type);
        }
    }
    private Area? pendingArea;
    /// <summary>
    /// Clears any earlier preparation, then measures the source's on-canvas size in the chosen
    /// scene. The capture must appear exactly once there with a resourceId and a plausible size.
    /// Any failure sets AreaWarning and returns with nothing prepared, so the later window change
    /// leaves the transform alone.
    /// </summary>
    public async Task PrepareArea(string name, string? sceneName = null)
    {
        pendingArea = null;
        AreaWarning = "";
        var source = await Source(name);
        var scene = sceneName is null ? await ActiveScene() : await MosaicScene(sceneName);
        var nodes = (await Nodes(scene)).Where(n => Str(n, "sourceId") == Str(source, "sourceId")).ToArray();
        if (nodes.Length != 1)
        {
            AreaWarning = "No se ajustó el área: la captura no aparece una sola vez directamente en la escena. Se conserva su transformación actual.";
            return;
        }
        var node = nodes[0];
        var transform = node.GetProperty("transform");
        var scale = transform.GetProperty("scale");
        var crop = transform.GetProperty("crop");
        // Example: width 1920, crop left 100 and right 20, scale x -0.5 gives (1920 - 120) * 0.5 =
        // 900, with the sign -1 kept separately.
        var width = Num(source, "width") - Num(crop, "left") - Num(crop, "right");
        var height = Num(source, "height") - Num(crop, "top") - Num(crop, "bottom");
        var signX = Num(scale, "x", 1);
        var signY = Num(scale, "y", 1);
        width *= Math.Abs(signX); height *= Math.Abs(signY);
        if (!double.IsFinite(width) || !double.IsFinite(height) || width < 1 || height < 1 || width > 90_000 || height > 90_000)
        {
            AreaWarning = "No se ajustó el área: Streamlabs no informa dimensiones válidas. Se conserva la transformación actual.";
            return;
        }
        var item = Str(node, "resourceId");
        if (item.Length == 0)
        {
            AreaWarning = "No se ajustó el área: Streamlabs no identificó el elemento de la escena. Se conserva su transformación actual.";
            return;
        }
        // CheckActive is true only when no scene name was given, meaning the area was taken from
        // the active scene.
        var prepared = new Area(Str(source, "sourceId"), Str(scene, "id"), item, width, height, Math.Sign(signX), Math.Sign(signY), transform.GetRawText(), sceneName is null);
        // When the transform still equals the one recorded after the last restore, the stored box
        // is reused instead of the freshly measured, already fitted size.
        if (areas.TryGetValue(item, out var known) && known.Transform == prepared.Transform) prepared = prepared with { Width = known.Area.Width, Height = known.Area.Height };
        pendingArea = prepared;
    }
    /// <summary>
    /// Throws, leaving the item as it is, if the active scene changed (when checked) or the item's
    /// transform no longer equals the prepared raw text. Otherwise it fits the source's new cropped
    /// size into the stored box with one uniform scale. Example: box 900x506 and new content
    /// 1280x720 give min(0.703, 0.703), about 0.703.
    /// </summary>
    private async Task RestoreArea(JsonElement source, Area area)
    {
        // Source model read after the window change; its width and height are the new content
        // size.
        var current = await rpc.Call(Resource(source), "getModel");
        if (area.CheckActive && Str(await ActiveScene(), "id") != area.SceneId) throw new IOException("La mesa fue asignada, pero cambiaste de escena. Revisá su tamaño en Streamlabs.");
        var model = await rpc.Call(area.ItemResource, "getModel");
        if (model.GetProperty("transform").GetRawText() != area.Transform) throw new IOException("La mesa fue asignada. El tamaño se conserva como lo acabás de ajustar en Streamlabs.");
        var transform = model.GetProperty("transform");
        var crop = transform.GetProperty("crop");
        var contentWidth = Num(current, "width") - Num(crop, "left") - Num(crop, "right");
        var contentHeight = Num(current, "height") - Num(crop, "top") - Num(crop, "bottom");
        if (contentWidth < 1 || contentHeight < 1) throw new IOException("La mesa fue asignada, pero Streamlabs todavía no informa su tamaño. Revisá la fuente.");
        var scale = Math.Min(area.Width / contentWidth, area.Height / contentHeight);
        if (!double.IsFinite(scale) || scale <= 0) throw new IOException("Streamlabs no informó un tamaño válido.");
        var old = model.GetProperty("transform").GetProperty("scale");
        // setTransform is skipped when both scale axes already match within 0.000001, signs
        // included.
        if (Math.Abs(Num(old, "x") - area.SignX * scale) > 0.000001 || Math.Abs(Num(old, "y") - area.SignY * scale) > 0.000001)
            await rpc.Call(area.ItemResource, "setTransform", new { scale = new { x = area.SignX * scale, y = area.SignY * scale } });
        var measured = await rpc.Call(area.ItemResource, "getModel");
        // The transform read back here is what a later PrepareArea compares against to reuse this
        // box.
        areas[area.ItemResource] = (area, measured.GetProperty("transform").GetRawText());
    }
    /// <summary>
    /// Scenes arrive as an object keyed by id; only the values are returned.
    /// </summary>
    private async Task<JsonElement[]> MosaicScenes()
    {
        var model = await rpc.Call("ScenesService", "getModel");
        if (!model.TryGetProperty("scenes", out var scenes) || scenes.ValueKind != JsonValueKind.Object) throw new IOException("Streamlabs no devolvió sus escenas.");
        return scenes.EnumerateObject().Select(x => x.Value.Clone()).ToArray();
    }
    private async Task<JsonElement> MosaicScene(string name)
    {
        var matches = (await MosaicScenes()).Where(x => Str(x, "name") == name).ToArray();
        if (matches.Length != 1) throw new IOException("La escena del mosaico falta o tiene un nombre repetido.");
        return matches[0];
    }
    /// <summary>
    /// The requested sceneItemId is converted to text so numeric and string ids both compare
    /// against a node's id or sceneItemId. The single match must carry a resourceId for later
    /// calls.
    /// </summary>
    private async Task<JsonElement> MosaicItem(JsonElement d)
    {
        var scene = await MosaicScene(Str(d, "sceneName"));
        var id = d.GetProperty("sceneItemId").ToString();
        var matches = (await Nodes(scene)).Where(x => Str(x, "id") == id || Str(x, "sceneItemId") == id).ToArray();
        if (matches.Length != 1 || Str(matches[0], "resourceId").Length == 0) throw new IOException("Streamlabs no identificó el lugar del mosaico.");
        return matches[0];
    }
    /// <summary>
    /// Clears the force-hidden flag that CreateInput and CreateSceneItem set while adding a
    /// capture, and works only on mosaic sources.
    /// </summary>
    internal async Task ReleaseMosaicPreparationLock(string name)
    {
        if (!MosaicRules.IsSource(name)) throw new IOException("La fuente no pertenece al mosaico.");
        await rpc.Call(Resource(await Source(name)), "setForceHidden", false);
    }
    internal async Task CheckMosaicOutput()
    {
        var model = await rpc.Call("TransitionsService", "getModel");
        if (model.TryGetProperty("studioMode", out var studio) && studio.ValueKind == JsonValueKind.True) throw new IOException("Desactivá Modo estudio en Streamlabs para mostrar el mosaico en la salida actual.");
    }
    /// <summary>
    /// Single throws if zero or several sources carry either name. Both sources must also appear
    /// exactly once in the scene before the mosaic node is placed before the anchor node.
    /// </summary>
    internal async Task PlaceMosaicAbove(string sceneName, string sourceName, string anchorName)
    {
        var scene = await MosaicScene(sceneName);
        var sources = await Sources();
        var source = sources.Single(s => Str(s, "name") == sourceName);
        var anchor = sources.Single(s => Str(s, "name") == anchorName);
        var nodes = await Nodes(scene);
        var mosaic = nodes.Where(n => Str(n, "sourceId") == Str(source, "sourceId")).ToArray();
        var main = nodes.Where(n => Str(n, "sourceId") == Str(anchor, "sourceId")).ToArray();
        if (mosaic.Length != 1 || main.Length != 1) throw new IOException("No se pudo ubicar el mosaico junto a la captura individual.");
        await rpc.Call(SceneResource(scene), "placeBefore", Str(mosaic[0], "id"), Str(main[0], "id"));
    }
    internal async Task<JsonElement> MosaicRequest(string type, object? data)
    {
        var d = Json(data ?? new { });
        switch (type)
        {
            case "GetVideoSettings":
                var video = await rpc.Call("VideoSettingsService", "getModel");
                // When the model has a horizontal section, the base size is read from it.
                if (video.TryGetProperty("horizontal", out var horizontal)) video = horizontal;
                return Json(new { baseWidth = Num(video, "baseWidth"), baseHeight = Num(video, "baseHeight") });
            case "GetSceneList":
                return Json(new { scenes = (await MosaicScenes()).Select(x => new { sceneName = Str(x, "name") }) });
            case "CreateScene":
                await rpc.Call("ScenesService", "createScene", Str(d, "sceneName"), new { duplicateSourceItems = false });
                return Json(new { });
            case "GetCurrentProgramScene":
                var active = await ActiveScene();
                return Json(new { sceneName = Str(active, "name") });
            // Refused in studio mode; otherwise the scene is resolved by unique name, and a false
            // reply from makeSceneActive throws.
            case "SetCurrentProgramScene":
                var model = await rpc.Call("TransitionsService", "getModel");
                if (model.TryGetProperty("studioMode", out var studio) && studio.ValueKind == JsonValueKind.True) throw new IOException("Streamlabs está en Modo estudio. Seleccioná el mosaico manualmente en la salida o desactivá ese modo para alternar desde Órbita.");
                var switched = await MosaicScene(Str(d, "sceneName"));
                var result = await rpc.Call("ScenesService", "makeSceneActive", Str(switched, "id"));
                if (result.ValueKind == JsonValueKind.False) throw new IOException("Streamlabs no pudo activar esa escena.");
                return Json(new { });
            // The new window capture is force-hidden, added at the bottom of the scene, and its
            // node is made invisible before force-hidden is lifted. A throw in between leaves the
            // source force-hidden until ReleaseMosaicPreparationLock clears it.
            case "CreateInput":
                var inputScene = await MosaicScene(Str(d, "sceneName"));
                var source = await rpc.Call("SourcesService", "createSource", Str(d, "inputName"), "window_capture", d.GetProperty("inputSettings"));
                await rpc.Call(Resource(source), "setForceHidden", true);
                var node = await rpc.Call(SceneResource(inputScene), "addSource", Str(source, "sourceId"), new { addToTop = false });
                if (Str(node, "resourceId").Length == 0) throw new IOException("Streamlabs no confirmó la captura del mosaico.");
                await rpc.Call(Str(node, "resourceId"), "setVisibility", false);
                await rpc.Call(Resource(source), "setForceHidden", false);
                return Json(new { });
            // Same sequence as CreateInput, but for an existing source found by name.
            case "CreateSceneItem":
                var attachScene = await MosaicScene(Str(d, "sceneName"));
                var attachSource = await Source(Str(d, "sourceName"));
                await rpc.Call(Resource(attachSource), "setForceHidden", true);
                var attached = await rpc.Call(SceneResource(attachScene), "addSource", Str(attachSource, "sourceId"), new { addToTop = false });
                if (Str(attached, "resourceId").Length == 0) throw new IOException("Streamlabs no confirmó la captura del mosaico.");
                await rpc.Call(Str(attached, "resourceId"), "setVisibility", false);
                await rpc.Call(Resource(attachSource), "setForceHidden", false);
                return Json(new { });
            // Looks up the node's source by the node's name to get the live size. Width and height
            // are the cropped size times the absolute scale, so a flipped item still reports a
            // positive size.
            case "GetSceneItemTransform":
                var transformItem = await MosaicItem(d);
                var transformSource = await Source(Str(transformItem, "name"));
                var sourceModel = await rpc.Call(Resource(transformSource), "getModel");
                var transform = transformItem.GetProperty("transform");
                var crop = transform.GetProperty("crop");
                var scale = transform.GetProperty("scale");
                var position = transform.GetProperty("position");
                return Json(new
                {
                    sceneItemTransform = new
                    {
                        sourceWidth = Num(sourceModel, "width"),
                        sourceHeight = Num(sourceModel, "height"),
                        width = (Num(sourceModel, "width") - Num(crop, "left") - Num(crop, "right")) * Math.Abs(Num(scale, "x", 1)),
                        height = (Num(sourceModel, "height") - Num(crop, "top") - Num(crop, "bottom")) * Math.Abs(Num(scale, "y", 1)),
                        positionX = Num(position, "x"), positionY = Num(position, "y"),
                        scaleX = Num(scale, "x", 1), scaleY = Num(scale, "y", 1),
                        alignment = 5, boundsType = "OBS_BOUNDS_NONE",
                        rotation = Num(transform, "rotation")
                    }
                });
            case "GetSceneItemList":
                var scenes = await Sources();
                var nodes = await Nodes(await MosaicScene(Str(d, "sceneName")));
                // Ids are node positions reversed: with three nodes, the first gets 2 and the last
                // gets 0. A node whose source is not found gets an empty name, and a missing
                // visible property counts as enabled.
                return Json(new { sceneItems = nodes.Select((n, index) => new { sceneItemId = nodes.Length - index - 1, sourceName = scenes.Where(x => Str(x, "sourceId") == Str(n, "sourceId")).Select(x => Str(x, "name")).FirstOrDefault() ?? "", resourceId = Str(n, "id"), sceneItemEnabled = !False(n, "visible") }) });
            case "SetSceneItemEnabled":
                var showItem = await MosaicItem(d);
                // The enabled value is passed through unchanged as the visibility argument.
                await rpc.Call(Str(showItem, "resourceId"), "setVisibility", d.GetProperty("sceneItemEnabled"));
                return Json(new { });
            // Uses the live source size, or the request's size hints when Streamlabs reports none.
            // The source is fitted uniformly into the bounds and centred, with crop and rotation
            // reset. Example: bounds 640x360 and source 1000x1000 give scale 0.36, a 360x360
            // image, and an x offset of (640 - 360) / 2 = 140 with y offset 0.
            case "SetSceneItemTransform":
                var setItem = await MosaicItem(d);
                var setSource = await Source(Str(setItem, "name"));
                var liveModel = await rpc.Call(Resource(setSource), "getModel");
                var requested = d.GetProperty("sceneItemTransform");
                var sourceWidth = Num(liveModel, "width");
                var sourceHeight = Num(liveModel, "height");
                if (sourceWidth <= 0 || sourceHeight <= 0)
                {
                    sourceWidth = Num(requested, "sourceWidthHint");
                    sourceHeight = Num(requested, "sourceHeightHint");
                }
                if (sourceWidth <= 0 || sourceHeight <= 0) throw new IOException("No se pudo medir la ventana de esa mesa.");
                var boundsWidth = Num(requested, "boundsWidth");
                var boundsHeight = Num(requested, "boundsHeight");
                var baseScale = Math.Min(boundsWidth / sourceWidth, boundsHeight / sourceHeight);
                // `position` de Streamlabs es el punto de control superior izquierdo.
                var adjusted = new
                {
                    position = new { x = Num(requested, "positionX") + (boundsWidth - sourceWidth * baseScale) / 2, y = Num(requested, "positionY") + (boundsHeight - sourceHeight * baseScale) / 2 },
                    scale = new { x = baseScale, y = baseScale },
                    crop = new { top = 0, right = 0, bottom = 0, left = 0 },
                    rotation = 0
                };
                await rpc.Call(Str(setItem, "resourceId"), "setTransform", adjusted);
                return Json(new { });
            default: throw new IOException("Operación de mosaico no compatible.");
        }
    }
}
