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
    public async Task WrongPasswordIsRefusedAndExactRoutingAssignsTheOneWindow()
    {
        using (var refused = new ObsConnection(new ObsMockSocket()))
            await Assert.ThrowsAsync<IOException>(() => refused.Connect(4455, "otra"));
        var one = ObsWindowKey.Create("Mesa 1001 · 50/100", "QtWindow", "CoinPoker.exe");
        var two = ObsWindowKey.Create("Mesa 1002 · 50/100", "QtWindow", "CoinPoker.exe");
        using var socket = new ObsMockSocket { PropertyWindows = [one, two] };
        using var obs = new ObsConnection(socket);
        await obs.Connect(4455, "secret");
        var items = await obs.Request("GetInputPropertiesListPropertyItems", new { inputName = "Mesa", propertyName = "window" });
        Assert.Equal(1, ObsExactRouting.Choices(items, two));
        await ObsExactRouting.Assign(obs, "Mesa", two);
        Assert.Equal((two, 1, 2, false), (socket.Window, socket.Priority, socket.Method, socket.ClientArea));
        // A window listed twice is ambiguous: Mostrar Mesa refuses more than one candidate.
        socket.PropertyWindows = [one, one, two];
        items = await obs.Request("GetInputPropertiesListPropertyItems", new { inputName = "Mesa", propertyName = "window" });
        Assert.Equal(2, ObsExactRouting.Choices(items, one));
    }
}
