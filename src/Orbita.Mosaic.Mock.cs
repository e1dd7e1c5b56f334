/*
 * Keeps an in-memory model of inputs, scenes and scene nodes, and answers two request styles
 * against it: Obs takes OBS request types by name, and Rpc takes resource and method calls. Both
 * go through shared helpers such as AddInput, NewScene, Update and Move, so a change made through
 * one style shows up in the other. Most changes also append a "kind:name" entry to Mutations, in
 * call order. The constructor seeds four inputs, each with one node in scene "main", and
 * MosaicMockConnection sends every ObsConnection request to Obs. A request or call the model does
 * not know throws IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

internal sealed class MosaicFixture
{
    /// <summary>
    /// Inputs are keyed by Id, but Find looks them up by Name. Window, Method and ClientArea are
    /// window-capture settings that the settings queries echo back.
    /// </summary>
    internal sealed class Input
    {
        public string Id = "", Name = "", Kind = "window_capture", Window = "";
        public bool ClientArea = true;
        /// <summary>
        /// Read only by the addSource RPC: a true value makes the node it creates start disabled.
        /// </summary>
        public bool ForceHidden;
        public int Width = 1280, Height = 720;
        public int Method;
    }

    /// <summary>
    /// A scene item. RPC calls address it by the string Id, while OBS requests use Number as
    /// sceneItemId. Its position in the Nodes list is its stacking order.
    /// </summary>
    internal sealed class Node
    {
        public string Id = "", Scene = "", Source = "";
        public int Number;
        public bool Enabled;

        public JsonElement Transform = JsonSerializer.SerializeToElement(new
        {
            position = new { x = 100, y = 80 },
            scale = new { x = 1, y = 1 },
            crop = new { top = 0, right = 0, bottom = 0, left = 0 },
            rotation = 0
        });

        /// <summary>
        /// For Scene "main", Id "single" and Source "individual" this gives
        /// SceneItem["main","single","individual"], which the SceneItem RPC branch splits back into
        /// parts.
        /// </summary>
        public string Resource => "SceneItem" + JsonSerializer.Serialize(new[] { Scene, Id, Source });
    }

    /// <summary>
    /// Studio is reported by the TransitionsService model. ZeroHidden makes some inputs report a
    /// size of 0 until an enabled node shows them.
    /// </summary>
    internal bool Studio, ZeroHidden;
    internal readonly Dictionary<string, Input> Inputs = [];
    /// <summary>
    /// Maps scene id to display name. SceneId does the reverse lookup, so display names need to be
    /// unique.
    /// </summary>
    internal readonly Dictionary<string, string> Scenes = new() { ["main"] = "Principal" };
    internal readonly List<Node> Nodes = [];
    internal readonly List<string> Mutations = [];
    internal string Current = "main";
    internal int Width = 3840, Height = 2160;
    // The desktop's open windows, which a window capture lists beside the ones already captured.
    internal string[] OpenWindows = [];

    internal MosaicFixture()
    {
        Inputs["background"] = new() { Id = "background", Name = "Fondo", Kind = "image_source" };
        Inputs["individual"] = new() { Id = "individual", Name = "Mesa", Window = "individual-old", Method = 2 };
        Inputs["camera"] = new() { Id = "camera", Name = "Cámara", Kind = "dshow_input" };
        Inputs["banner"] = new() { Id = "banner", Name = "Banners", Kind = "browser_source" };
        // The seeded nodes are numbered 1 to 4. The "individual" input's node gets the id
        // "single", so node id and source id differ only for that one.
        int number = 1;
        foreach (string id in new[] { "background", "individual", "camera", "banner" })
            Nodes.Add(new() { Id = id == "individual" ? "single" : id, Number = number++, Scene = "main", Source = id, Enabled = true });
    }

    /// <summary>
    /// Serializes the nodes of the three sources other than "individual", with each transform as
    /// raw JSON text, so two calls can be compared as plain strings.
    /// </summary>
    internal string Foreign()
    {
        return JsonSerializer.Serialize(Nodes.Where(n => n.Source is "background" or "camera" or "banner")
            .Select(n => new { n.Id, n.Scene, n.Source, n.Enabled, transform = n.Transform.GetRawText() }));
    }

    /// <summary>
    /// Index counts positions among the node's scene after the node is removed, so list order in
    /// other scenes is left alone. Example: scene [a,b,c,d], Move(a,2) removes a, finds d at list
    /// index 2, and gives [b,c,a,d]. An index at or past the end puts the node after the scene's
    /// last node, or at the end of the list if the scene is empty. A negative index counts as 0.
    /// </summary>
    internal void Move(Node node, int index)
    {
        Nodes.Remove(node);
        var scene = Nodes.Where(n => n.Scene == node.Scene).ToArray();
        int place = index >= scene.Length
            ? scene.Length == 0 ? Nodes.Count : Nodes.IndexOf(scene.Last()) + 1
            : Nodes.IndexOf(scene[Math.Max(0, index)]);
        Nodes.Insert(place, node);
        Mutations.Add("index:" + Inputs[node.Source].Name);
    }

    /// <summary>
    /// Boxes every switch arm in Obs to object, so arms of different anonymous types can share one
    /// switch expression.
    /// </summary>
    internal object J(object x) => x;
    /// <summary>
    /// A missing key gives "". For a non-string value, ToString returns its raw JSON text, which is
    /// why callers can int.Parse numeric ids.
    /// </summary>
    internal static string S(JsonElement x, string key) =>
        x.TryGetProperty(key, out JsonElement v) ? v.ToString() : "";
    internal Input Find(string name)
    {
        // Single throws when no input, or more than one, has the name. Scenes also register as
        // inputs, so scene names are searched too.
        return Inputs.Values.Single(x => x.Name == name);
    }

    internal string SceneId(string name)
    {
        return Scenes.Single(x => x.Value == name).Key;
    }

    /// <summary>
    /// Reports 0 only when ZeroHidden is set, MosaicRules.IsSource accepts the name, and no enabled
    /// node in any scene shows the input.
    /// </summary>
    int ReportWidth(Input x) =>
        ZeroHidden && MosaicRules.IsSource(x.Name) && !Nodes.Any(n => n.Source == x.Id && n.Enabled) ? 0 : x.Width;

    /// <summary>
    /// Height follows width, so a hidden input reports 0x0 rather than 0 wide and full height.
    /// </summary>
    int ReportHeight(Input x) => ReportWidth(x) == 0 ? 0 : x.Height;

    /// <summary>
    /// resourceId takes the form Source["id"], the prefix that the Source branch of Rpc strips back
    /// off.
    /// </summary>
    internal object Source(Input x) => new
    {
        id = x.Id,
        sourceId = x.Id,
        name = x.Name,
        type = x.Kind,
        resourceId = "Source" + JsonSerializer.Serialize(new[] { x.Id }),
        width = ReportWidth(x),
        height = ReportHeight(x)
    };

    internal object Item(Node x)
    {
        return new
        {
            id = x.Id,
            sceneItemId = x.Id,
            sourceId = x.Source,
            name = Inputs[x.Source].Name,
            sourceName = Inputs[x.Source].Name,
            resourceId = x.Resource,
            transform = x.Transform,
            visible = x.Enabled,
            parentVisible = x.Enabled
        };
    }

    /// <summary>
    /// Nodes are listed in Nodes order. The getNodes RPC returns them reversed.
    /// </summary>
    internal object Scene(string id) => new
    {
        id,
        name = Scenes[id],
        resourceId = "Scene" + JsonSerializer.Serialize(new[] { id }),
        nodes = Nodes.Where(n => n.Scene == id).Select(Item)
    };

    /// <summary>
    /// The id comes from the scene count, so with only "main" present the first new scene is
    /// "scene1". The scene is also registered as an input of kind "scene", so Find and addSource
    /// can treat it as a source.
    /// </summary>
    internal void NewScene(string name)
    {
        string id = "scene" + Scenes.Count;
        Scenes[id] = name;
        Inputs[id] = new() { Id = id, Name = name, Kind = "scene" };
        Mutations.Add("createScene:" + name);
    }

    /// <summary>
    /// Ids come from the current counts. With the seeded four inputs and four nodes, the first call
    /// creates "input4" and node "node4" with Number 5. The size alternates by input-count parity:
    /// 1280x720 when the count is even, 1000x700 when odd. Scenes add inputs too, so they shift
    /// that parity.
    /// </summary>
    internal Node AddInput(string scene, string name, string kind, JsonElement settings, bool enabled)
    {
        Input input = new()
        {
            Id = "input" + Inputs.Count,
            Name = name,
            Kind = kind,
            Window = S(settings, "window"),
            // Settings the request leaves out keep OBS's defaults for a new window capture.
            Method = settings.TryGetProperty("method", out var method) ? method.GetInt32() : 0,
            ClientArea = !settings.TryGetProperty("client_area", out var area) || area.GetBoolean(),
            Width = Inputs.Count % 2 == 0 ? 1280 : 1000,
            Height = Inputs.Count % 2 == 0 ? 720 : 700
        };
        Inputs[input.Id] = input;
        Node node = new() { Id = "node" + Nodes.Count, Number = Nodes.Count + 1, Scene = scene, Source = input.Id, Enabled = enabled };
        Nodes.Add(node);
        Mutations.Add("create:" + name);
        return node;
    }

    /// <summary>
    /// Only keys present in the patch change, and the rest keep their values. A mutation is logged
    /// even when the patch changes nothing.
    /// </summary>
    internal void Update(Input input, JsonElement patch)
    {
        if (patch.TryGetProperty("method", out var method)) input.Method = method.GetInt32();
        if (patch.TryGetProperty("client_area", out var area)) input.ClientArea = area.GetBoolean();
        if (patch.TryGetProperty("window", out var window)) input.Window = window.GetString();
        Mutations.Add("settings:" + input.Name);
    }

    /// <summary>
    /// Missing data becomes an empty object, so S returns "" for every key. Arms that need
    /// statements are lambdas called at once, and only the matching arm runs.
    /// </summary>
    internal JsonElement Obs(string type, object? data)
    {
        JsonElement o = JsonSerializer.SerializeToElement(data ?? new());
        return JsonSerializer.SerializeToElement(type switch
        {
            "GetVideoSettings" => J(new { baseWidth = Width, baseHeight = Height }),
            "GetSceneItemList" => ((Func<object>)(() =>
            {
                // A missing or unknown sceneName makes SceneId throw.
                string scene = SceneId(S(o, "sceneName"));
                return J(new
                {
                    sceneItems = Nodes.Where(n => n.Scene == scene).Select(n => new
                    {
                        sourceName = Inputs[n.Source].Name,
                        sceneItemId = n.Number,
                        sceneItemIndex = Nodes.Where(x => x.Scene == scene).ToList().IndexOf(n),
                        sceneItemEnabled = n.Enabled
                    })
                });
            }))(),
            "GetInputSettings" => ((Func<object>)(() => { var x = Find(S(o, "inputName")); return J(new { inputKind = x.Kind, inputSettings = new { window = x.Window, priority = 1, method = x.Method, client_area = x.ClientArea } }); }))(),
            "SetInputSettings" => ((Func<object>)(() => { Update(Find(S(o, "inputName")), o.GetProperty("inputSettings")); return J(new { }); }))(),
            "GetInputList" => J(new
            {
                inputs = Inputs.Values.Where(x => S(o, "inputKind") == "" || x.Kind == S(o, "inputKind"))
                    .Select(x => new { inputName = x.Name, unversionedInputKind = x.Kind })
            }),
            "GetSceneList" => J(new { scenes = Scenes.Values.Select(x => new { sceneName = x }) }),
            "GetSourceActive" => J(new
            {
                videoActive = Nodes.Any(n => n.Scene == Current && n.Enabled &&
                    Inputs[n.Source].Name == S(o, "sourceName"))
            }),
            "CreateSceneItem" => ((Func<object>)(() => {
                // Unlike AddInput, this adds a node for an existing input and logs no mutation.
                Input input = Find(S(o, "sourceName"));
                Node node = new() { Id = "node" + Nodes.Count, Number = Nodes.Count + 1, Scene = SceneId(S(o, "sceneName")), Source = input.Id, Enabled = o.GetProperty("sceneItemEnabled").GetBoolean() };
                Nodes.Add(node);
                return J(new { sceneItemId = node.Number });
            }))(),
            "GetSceneItemTransform" => ((Func<object>)(() => {
                // Only the size fields depend on the input. Position, scale and crop are fixed
                // values, whatever Transform holds.
                Node node = Nodes.Single(n => n.Number == int.Parse(S(o, "sceneItemId")));
                Input input = Inputs[node.Source];
                return J(new { sceneItemTransform = new { boundsType = "OBS_BOUNDS_NONE", positionX = 100, positionY = 80, width = ReportWidth(input), height = ReportHeight(input), sourceWidth = ReportWidth(input), sourceHeight = ReportHeight(input), scaleX = 1, scaleY = 1, cropLeft = 100, cropTop = 80, cropRight = 5 } });
            }))(),
            "SetSceneItemTransform" => ((Func<object>)(() => { var n = Nodes.Single(x => x.Number == int.Parse(S(o, "sceneItemId"))); n.Transform = o.GetProperty("sceneItemTransform").Clone(); Mutations.Add("transform:" + Inputs[n.Source].Name); return J(new { }); }))(),
            "CreateScene" => ((Func<object>)(() => { NewScene(S(o, "sceneName")); return J(new { }); }))(),
            "CreateInput" => J(new { sceneItemId = AddInput(SceneId(S(o, "sceneName")), S(o, "inputName"), S(o, "inputKind"), o.GetProperty("inputSettings"), o.GetProperty("sceneItemEnabled").GetBoolean()).Number }),
            "GetCurrentProgramScene" => J(new { currentProgramSceneName = Scenes[Current] }),
            "SetCurrentProgramScene" => ((Func<object>)(() => { Current = SceneId(S(o, "sceneName")); Mutations.Add("switch:" + Scenes[Current]); return J(new { }); }))(),
            "GetInputPropertiesListPropertyItems" => J(new
            {
                propertyItems = Inputs.Values.Where(x => x.Kind == "window_capture").Select(x => x.Window).Concat(OpenWindows).Distinct()
                    .Select(x => new { itemValue = x, itemEnabled = true })
            }),
            "SetSceneItemIndex" => ((Func<object>)(() => { Move(Nodes.Single(n => n.Number == int.Parse(S(o, "sceneItemId"))), o.GetProperty("sceneItemIndex").GetInt32()); return J(new { }); }))(),
            "SetSceneItemEnabled" => ((Func<object>)(() => { var n = Nodes.Single(x => x.Number == int.Parse(S(o, "sceneItemId"))); n.Enabled = o.GetProperty("sceneItemEnabled").GetBoolean(); Mutations.Add("visible:" + Inputs[n.Source].Name); return J(new { }); }))(),
            _ => throw new IOException("Unexpected OBS fixture request " + type)
        });
    }

    /// <summary>
    /// args is a JSON array of positional arguments. "auth" is answered for any resource and
    /// returns true only for the expected token.
    /// </summary>
    internal object? Rpc(string resource, string method, JsonElement args)
    {
        if (method == "auth") return args[0].GetString() == "fixture-token";
        if (resource == "SourcesService" && method == "createSource")
        {
            // Only the window setting is copied from args[2]. Method and ClientArea keep the Input
            // defaults, and the size uses the same parity rule as AddInput.
            Input x = new() { Id = "input" + Inputs.Count, Name = args[0].GetString()!, Kind = args[1].GetString()!, Window = S(args[2], "window"), Width = Inputs.Count % 2 == 0 ? 1280 : 1000, Height = Inputs.Count % 2 == 0 ? 720 : 700 };
            Inputs[x.Id] = x; Mutations.Add("create:" + x.Name); return Source(x);
        }
        if (resource == "SourcesService" && method == "getSources") return Inputs.Values.Select(Source).ToArray();
        if (resource == "ScenesService" && method == "getModel") return new { scenes = Scenes.Keys.ToDictionary(x => x, Scene) };
        if (resource == "ScenesService" && method == "activeScene") return Scene(Current);
        if (resource == "VideoSettingsService" && method == "getModel") return new { baseWidth = Width, baseHeight = Height };
        if (resource == "TransitionsService" && method == "getModel") return new { studioMode = Studio };
        if (resource == "ScenesService" && method == "createScene")
        {
            // args[1] must be a JSON object. Asking for the new scene to become active throws
            // instead of creating it.
            if (args[1].TryGetProperty("makeActive", out var makeActive) && makeActive.GetBoolean())
                throw new Exception("Mosaic creation must not activate scene");
            NewScene(args[0].GetString()!);
            // Returns the scene NewScene just inserted, read as the last key of Scenes.
            return Scene(Scenes.Last().Key);
        }
        // Takes a scene id, not a display name as SetCurrentProgramScene does. The id must already
        // be in Scenes, or the mutation lookup throws.
        if (resource == "ScenesService" && method == "makeSceneActive") { Current = args[0].GetString()!; Mutations.Add("switch:" + Scenes[Current]); return true; }
        if (resource.StartsWith("Scene["))
        {
            // "Scene" is five characters, so the rest is the JSON array ["id"]. "SceneItem["
            // resources do not match "Scene[" and fall through to their own branch.
            string id = JsonSerializer.Deserialize<string[]>(resource[5..])![0];
            // Returned in the reverse of Nodes list order.
            if (method == "getNodes") return Nodes.Where(n => n.Scene == id).Reverse().Select(Item).ToArray();
            if (method == "placeBefore")
            {
                Node first = Nodes.Single(n => n.Id == args[0].GetString());
                Node second = Nodes.Single(n => n.Id == args[1].GetString());
                var scene = Nodes.Where(n => n.Scene == id && n != first).ToList();
                // The second node's position is counted without first, as Move counts once it has
                // removed first, so adding one lands first just above second. Example: scene
                // [a,b,c,d], placeBefore(a,c) gives index 2, so the result is [b,c,a,d].
                Move(first, scene.IndexOf(second) + 1);
                return null;
            }
            if (method == "addSource")
            {
                    // The node starts enabled unless setForceHidden(true) was called on its source
                    // first.
                    Node node = new() { Id = "node" + Nodes.Count, Number = Nodes.Count + 1, Scene = id, Source = args[0].GetString()!, Enabled = !Inputs[args[0].GetString()!].ForceHidden };
                // So sources that MosaicRules.IsSource accepts must be force-hidden before they
                // are added.
                if (MosaicRules.IsSource(Inputs[node.Source].Name) && node.Enabled) throw new Exception("Mosaic must be attached hidden");
                Nodes.Add(node); return Item(node);
            }
            if (method == "createAndAddSource")
            {
                // args[3] must carry a "select" flag, and true throws. The node AddInput creates
                // here is always enabled.
                if (args[3].GetProperty("select").GetBoolean()) throw new Exception("Do not select source in editor");
                return Item(AddInput(id, args[0].GetString()!, args[1].GetString()!, args[2], true));
            }
        }
        if (resource.StartsWith("Source["))
        {
            // "Source" is six characters, leaving ["id"]. An unknown id throws
            // KeyNotFoundException from the dictionary.
            string id = JsonSerializer.Deserialize<string[]>(resource[6..])![0];
            Input x = Inputs[id];
            if (method == "setForceHidden") { x.ForceHidden = args[0].GetBoolean(); return null; }
            if (method == "getModel") return Source(x);
            if (method == "getSettings") return new { window = x.Window, priority = 1, method = x.Method, client_area = x.ClientArea };
            // Options come only from the windows of existing window captures. Unlike the OBS
            // property-items arm, OpenWindows is not included.
            if (method == "getPropertiesFormData") return new[]
            {
                new
                {
                    name = "window",
                    value = x.Window,
                    options = Inputs.Values.Where(x => x.Kind == "window_capture").Select(x => x.Window).Distinct()
                        .Select(x => new { description = x, value = x })
                }
            };
            if (method == "updateSettings") { Update(x, args[0]); return null; }
        }
        if (resource.StartsWith("SceneItem["))
        {
            // "SceneItem" is nine characters, leaving [scene, id, source]. Only the first two are
            // used to find the node.
            string[] ids = JsonSerializer.Deserialize<string[]>(resource[9..])!;
            Node n = Nodes.Single(x => x.Scene == ids[0] && x.Id == ids[1]);
            if (method == "getModel") return Item(n);
            if (method == "setVisibility") { n.Enabled = args[0].GetBoolean(); Mutations.Add("visible:" + Inputs[n.Source].Name); return null; }
            if (method == "setTransform")
            {
                // Top-level keys from args[0] replace the stored ones and the others are kept. A
                // partial nested object, such as position with only x, replaces the whole stored
                // object. Clone keeps the values alive apart from their source documents.
                var values = n.Transform.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.Clone());
                foreach (var item in args[0].EnumerateObject()) values[item.Name] = item.Value.Clone();
                n.Transform = JsonSerializer.SerializeToElement(values);
                Mutations.Add("transform:" + Inputs[n.Source].Name); return null;
            }
        }
        throw new IOException("Unexpected Streamlabs mosaic RPC " + resource + "." + method);
    }
}

/// <summary>
/// Always reports a connection and answers each request synchronously with a completed task.
/// Fixture stays exposed so a caller can seed the model or read Mutations.
/// </summary>
internal sealed class MosaicMockConnection : ObsConnection
{
    internal readonly MosaicFixture Fixture = new();
    public override bool Connected => true;
    public override Task<JsonElement> Request(string type, object? data = null) => Task.FromResult(Fixture.Obs(type, data));
    public override void Dispose() { }
}
