/*
 * Checks ObsFixedArea and ObsFullWindow against Scenes, an ObsConnection kept in memory that
 * answers the few request types they use and records every SetSceneItemTransform as
 * "scene:id:transform" in Writes. Run first gives ObsFixedArea.Transform single transforms, then
 * builds scene sets with a capture inside a group, a capture listed twice, a missing capture and a
 * program scene that changes mid-scan, and checks both what Apply writes and what it refuses. The
 * last check reuses the duplicate set for ClearTopCrop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// Self-check of the rules that keep a table capture's area (ObsFixedArea) and clear its top crop
/// (ObsFullWindow), against scenes held in memory. Throws at the first rule that fails.
/// </summary>
internal static class ObsGeometryVerification
{
    private sealed class Scenes : ObsConnection
    {
        /// <summary>
        /// Item tuples are keyed by scene name. Group marks a group item, and Scene marks an item
        /// whose source is itself a scene.
        /// </summary>
        internal readonly Dictionary<string, (string Source, int Id, bool Group, bool Scene)[]> Items = new();
        /// <summary>
        /// Transforms are keyed by item id across all scenes, so ids must not repeat within one set
        /// of scenes.
        /// </summary>
        internal readonly Dictionary<int, object> Transforms = new();
        internal readonly List<string> Writes = new();
        // The program scene reported from the second read on, to stand for a switch mid-scan.
        internal string? SwitchTo;
        /// <summary>
        /// Counts program scene reads. The first read always answers Principal, and later reads
        /// answer SwitchTo when it is set.
        /// </summary>
        private int programReads;
        public override bool Connected => true;
        public override Task<JsonElement> Request(string type, object? data = null)
        {
            var d = JsonSerializer.SerializeToElement(data ?? new { });
            var scene = d.TryGetProperty("sceneName", out var name) ? name.GetString()! : "";
            // Any request type other than those listed throws IOException.
            object answer = type switch
            {
                "GetCurrentProgramScene" => new { currentProgramSceneName = programReads++ > 0 && SwitchTo != null ? SwitchTo : "Principal" },
                "GetSceneItemList" or "GetGroupSceneItemList" => new { sceneItems = Items[scene].Select(x => new { sourceName = x.Source, sceneItemId = x.Id, sceneItemEnabled = true, isGroup = x.Group, sourceType = x.Scene ? "OBS_SOURCE_TYPE_SCENE" : "OBS_SOURCE_TYPE_INPUT" }) },
                "GetSceneItemTransform" => new { sceneItemTransform = Transforms[d.GetProperty("sceneItemId").GetInt32()] },
                "SetSceneItemTransform" => Write(scene + ":" + d.GetProperty("sceneItemId").GetInt32() + ":" + d.GetProperty("sceneItemTransform").GetRawText()),
                _ => throw new IOException("Solicitud no simulada: " + type)
            };
            return Task.FromResult(JsonSerializer.SerializeToElement(answer));
        }
        private object Write(string change) { Writes.Add(change); return new { }; }
    }

    /// <summary>
    /// An unbounded 1280×720 transform with a top crop of 28. Every item in a set starts with it.
    /// </summary>
    private static readonly object Plain = new { boundsType = "OBS_BOUNDS_NONE", width = 1280, height = 720, scaleX = 1, scaleY = 1, cropTop = 28 };

    private static void Check(bool ok, string label) { if (!ok) throw new Exception("Geometría OBS: " + label); }
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);
    /// <summary>
    /// Only IOException counts as a refusal. Any other exception propagates out of Run.
    /// </summary>
    private static bool Refused(Func<Task> action)
    {
        try { action().GetAwaiter().GetResult(); return false; }
        catch (IOException) { return true; }
    }
    private static Scenes Fixture(params (string Scene, (string Source, int Id, bool Group, bool Scene)[] Items)[] scenes)
    {
        var fixture = new Scenes();
        foreach (var (scene, items) in scenes)
        {
            fixture.Items[scene] = items;
            foreach (var item in items) fixture.Transforms[item.Id] = Plain;
        }
        return fixture;
    }

    public static void Run()
    {
        // A mirrored capture with scaleX -0.5 must come back with bounds of 1280×720, the bounds
        // type SCALE_INNER, and scales -1 and 1, so the mirroring keeps its sign.
        var mirrored = Json(ObsFixedArea.Transform(Json(new { boundsType = "OBS_BOUNDS_NONE", width = 1280, height = 720, scaleX = -0.5, scaleY = 0.5 })));
        Check(mirrored.GetProperty("boundsType").GetString() == "OBS_BOUNDS_SCALE_INNER" && mirrored.GetProperty("boundsWidth").GetDouble() == 1280 && mirrored.GetProperty("boundsHeight").GetDouble() == 720
            && mirrored.GetProperty("scaleX").GetInt32() == -1 && mirrored.GetProperty("scaleY").GetInt32() == 1, "un área espejada conserva tamaño y espejo");
        Check(!Json(ObsFixedArea.Transform(Json(new { boundsType = "OBS_BOUNDS_SCALE_INNER", boundsWidth = 800, boundsHeight = 560 }))).EnumerateObject().Any(), "un área ya fija no cambia");
        // Widths of 0 and 90001 sit just outside the accepted range of 1 to 90000.
        Check(Refused(() => Task.FromResult(ObsFixedArea.Transform(Json(new { width = 0, height = 720 })))) && Refused(() => Task.FromResult(ObsFixedArea.Transform(Json(new { width = 90001, height = 720 })))), "un tamaño fuera de 1..90000 se rechaza");

        // Mesa is item 3 inside group Grupo, which is item 2 of Principal. The one expected write
        // goes to Grupo, not to Principal.
        var nested = Fixture(("Principal", new[] { ("Fondo", 1, false, false), ("Grupo", 2, true, false) }), ("Grupo", new[] { ("Mesa", 3, false, false) }));
        ObsFixedArea.Apply(nested, "Mesa").GetAwaiter().GetResult();
        Check(nested.Writes.Count == 1 && nested.Writes[0].StartsWith("Grupo:3:") && nested.Writes[0].Contains("OBS_BOUNDS_SCALE_INNER"), "la captura dentro de un grupo recibe el área");
        // Once item 3 has bounds, a second Apply must write nothing more.
        nested.Transforms[3] = new { boundsType = "OBS_BOUNDS_SCALE_INNER", boundsWidth = 1280, boundsHeight = 720 };
        ObsFixedArea.Apply(nested, "Mesa").GetAwaiter().GetResult();
        Check(nested.Writes.Count == 1, "un área ya fija no se vuelve a escribir");

        // Mesa appears both directly in Principal and inside the nested scene "Escena 2". Apply
        // must refuse this without writing.
        var twice = Fixture(("Principal", new[] { ("Mesa", 1, false, false), ("Escena 2", 2, false, true) }), ("Escena 2", new[] { ("Mesa", 3, false, false) }));
        Check(Refused(() => ObsFixedArea.Apply(twice, "Mesa")) && twice.Writes.Count == 0, "una captura repetida se rechaza");
        var missing = Fixture(("Principal", new[] { ("Fondo", 1, false, false) }));
        Check(Refused(() => ObsFixedArea.Apply(missing, "Mesa")), "una captura ausente se rechaza");
        var switched = Fixture(("Principal", new[] { ("Mesa", 1, false, false) }));
        switched.SwitchTo = "Otra";
        Check(Refused(() => ObsFixedArea.Apply(switched, "Mesa")) && switched.Writes.Count == 0, "un cambio de escena durante la búsqueda detiene el ajuste");

        // ClearTopCrop, by contrast, accepts the repeated capture and writes cropTop 0 to both
        // appearances, Principal:1 and Escena 2:3.
        ObsFullWindow.ClearTopCrop(twice, "Mesa").GetAwaiter().GetResult();
        Check(twice.Writes.Count == 2 && twice.Writes.All(x => x.EndsWith(":{\"cropTop\":0}")), "se quita el recorte superior de cada aparición");
    }
}
