/*
 * Runs the streaming self-checks and drives the Streamlabs, mosaic and OBS code against mock
 * sockets, then asserts on the state each mock records. Each test builds and disposes its own
 * sockets and connections with using, so the tests share no state.
 */
using JalroRex;
using Orbita;

/// <summary>
/// The streaming self-checks and the OBS connection against the project's own mock sockets.
/// </summary>
public class StreamingVerificationTests
{
    [Fact]
    public void StreamlabsSelfCheckPasses() => StreamlabsVerification.Run();

    [Fact]
    public void MosaicSelfCheckPasses() => MosaicVerification.Run();

    [Fact]
    public async Task StreamlabsPlacesANodeJustAboveItsAnchorFromBelow()
    {
        using var socket = new MosaicRpcSocket();
        using var sl = new StreamlabsConnection(new StreamlabsRpc(socket, true));
        await sl.Connect(59650, "fixture-token");
        // The background lies below the camera with the individual capture between them.
        await sl.PlaceMosaicAbove("Principal", "Fondo", "Cámara");
        // The whole node list is compared in order, so any other node that moves also fails the
        // test.
        Assert.Equal(["single", "camera", "background", "banner"], socket.Fixture.Nodes.Select(n => n.Id));
    }

    [Fact]
    public async Task WrongPasswordIsProbedAndTheStoredOneForgotten()
    {
        Exception failure;
        using (var refused = new ObsConnection(new ObsMockSocket()))
            failure = await Assert.ThrowsAsync<IOException>(() => refused.Connect(4455, "otra"));
        using (var hello = new ObsMockSocket())
            Assert.True(ObsAuthenticationFailure.Probe(hello, 4455, failure).Required);
        var path = Path.Combine(Directory.CreateTempSubdirectory("orbita-obs-").FullName, "orbita-obs.json");
        var options = new ObsOptions { Source = "Mesa", ProtectedPassword = "guardada" };
        // The two asserts below check both effects: the file at path is rewritten with the
        // password cleared and Source kept, and the options object is cleared in memory.
        ObsCredentialVault.ForgetRequiredPassword(options, path);
        var stored = System.Text.Json.JsonSerializer.Deserialize<ObsOptions>(File.ReadAllText(path))!;
        Assert.Equal(("", false, "Mesa"), (stored.ProtectedPassword, stored.RememberPassword, stored.Source));
        Assert.Equal(("", false), (options.ProtectedPassword, options.RememberPassword));
    }

    [Fact]
    public async Task MosaicTilesKeepTheirCaptureSettingsAfterRebind()
    {
        using var obs = new MosaicMockConnection();
        var profile = new Orbita.Services.StreamMosaicProfile { Count = 2, Columns = 2 };
        var driver = new MosaicDriver(obs);
        await driver.Prepare(profile, ["A:Class:app.exe", "B:Class:app.exe"], "Mesa", () => { });
        var tile = obs.Fixture.Find(profile.Source(0));
        // The capture settings are taken as a value tuple before the rebind, so the later assert
        // compares the values they had when the tile was created.
        var created = (tile.ClientArea, tile.Method);
        await driver.Rebind(profile, ["B:Class:app.exe", "A:Class:app.exe"], () => { });
        Assert.Equal((created, "B:Class:app.exe"), ((tile.ClientArea, tile.Method), tile.Window));
    }

    [Fact]
    public async Task ExactRoutingAssignsTheOneWindow()
    {
        var one = ObsWindowKey.Create("Mesa 1001 · 50/100", "QtWindow", "CoinPoker.exe");
        var two = ObsWindowKey.Create("Mesa 1002 · 50/100", "QtWindow", "CoinPoker.exe");
        using var socket = new ObsMockSocket { PropertyWindows = [one, two] };
        using var obs = new ObsConnection(socket);
        await obs.Connect(4455, "secret");
        var items = await obs.Request("GetInputPropertiesListPropertyItems", new { inputName = "Mesa", propertyName = "window" });
        // Window two appears once in the listed items, so exactly one choice matches it.
        Assert.Equal(1, ObsExactRouting.Choices(items, two));
        await ObsExactRouting.Assign(obs, "Mesa", two);
        Assert.Equal((two, 1, 2, false), (socket.Window, socket.Priority, socket.Method, socket.ClientArea));
        // A window listed twice is ambiguous: Mostrar Mesa refuses more than one candidate.
        socket.PropertyWindows = [one, one, two];
        items = await obs.Request("GetInputPropertiesListPropertyItems", new { inputName = "Mesa", propertyName = "window" });
        // Window one is listed twice here, so Choices counts two candidates.
        Assert.Equal(2, ObsExactRouting.Choices(items, one));
    }
}
