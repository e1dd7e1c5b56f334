/*
 * Drives the PowerShell table engine end to end from xUnit. The constructor unpacks the embedded
 * scripts and the bridge's param line into a fresh temporary folder. Each test queues JSON command
 * files with Send, and Run writes a wrapper script that loads the scripts, handles the queue in
 * one pwsh process and writes state.json. Assertions read state.json and backup files from the
 * channel folder, settings.json from the temporary folder, and the move list the wrapper prints.
 * settings.json and the channel folder stay in place between runs of one test, so each Run sees
 * what earlier runs saved, and the order of Send and Run calls is part of every scenario.
 */
using System.Diagnostics;
using System.Text.Json;

/// <summary>
/// Runs the table engine's command and state functions (the embedded engine.ps1 and
/// orbita-features.ps1 under the bridge's own param line, not the bridge with its licence check)
/// under PowerShell 7, with the Win32 window move replaced by a recorder that returns where each
/// window was. Commands go through the channel folder as the window writes them.
/// </summary>
public class EngineTests : IDisposable
{
    /// <summary>
    /// A primary 1920x1080 monitor whose work area is 40 pixels shorter. Slot fractions are taken
    /// of the work area, so a half-size slot here is 960x520.
    /// </summary>
    const string One = @"[pscustomobject]@{ Id = '\\.\DISPLAY1'; Width = 1920; Height = 1080; Primary = $true; Bounds = @{ X = 0; Y = 0; Width = 1920; Height = 1080 }; Work = @{ X = 0; Y = 0; Width = 1920; Height = 1040 } }";
    /// <summary>
    /// Adds a 1280x1024 monitor to the right of the first, at X 1920, whose work area fills it. A
    /// half-size slot there is 640x512 and starts at 1920 plus its X fraction times 1280.
    /// </summary>
    const string Two = One + @", [pscustomobject]@{ Id = '\\.\DISPLAY2'; Width = 1280; Height = 1024; Primary = $false; Bounds = @{ X = 1920; Y = 0; Width = 1280; Height = 1024 }; Work = @{ X = 1920; Y = 0; Width = 1280; Height = 1024 } }";
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder for the
    /// extracted scripts, test.ps1 and settings.json, and Dispose removes it.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("orbita-engine-").FullName;
    string Channel => Path.Combine(dir, "channel");
    readonly string parameters;
    /// <summary>
    /// Numbers the command files. The ten-digit zero padding keeps the names' text order equal to
    /// the order they were sent, e.g. command-0000000002.json sorts before command-0000000010.json.
    /// </summary>
    int sequence;

    public EngineTests()
    {
        Directory.CreateDirectory(Channel);
        foreach (var name in new[] { "engine.ps1", "orbita-features.ps1" })
        {
            // Copies each embedded script byte for byte into the test folder so the wrapper can
            // dot-source it by path.
            using var resource = typeof(LayoutSlot).Assembly.GetManifestResourceStream("Orbita." + name)!;
            using var file = File.Create(Path.Combine(dir, name));
            resource.CopyTo(file);
        }
        using var bridge = new StreamReader(typeof(LayoutSlot).Assembly.GetManifestResourceStream("Orbita.bridge.ps1")!);
        // Keeps only the bridge's param( line, so the wrapper accepts the same -channel and
        // -settings arguments without the rest of the bridge. Single throws, failing every test,
        // if there is no such line or more than one.
        parameters = bridge.ReadToEnd().Split('\n').Single(line => line.StartsWith("param("));
    }

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Renders the open tables as PowerShell object literals joined by commas, ready to go inside
    /// @( ). Doubled braces give literal braces, so (100, "GG") becomes [pscustomobject]@{ Handle =
    /// [int64]100; Title = 'Mesa 100 - 1/2'; Room = 'GG'; ProcessId = 42 }.
    /// </summary>
    static string Tables(params (long Handle, string Room)[] tables) =>
        string.Join(", ", tables.Select(t => $"[pscustomobject]@{{ Handle = [int64]{t.Handle}; Title = 'Mesa {t.Handle} - 1/2'; Room = '{t.Room}'; ProcessId = 42 }}"));

    /// <summary>
    /// A slot covering half the width and height of a monitor's work area at fractional position X,
    /// Y. On DISPLAY2, X .5 and Y .5 give 2560,512,640,512.
    /// </summary>
    static LayoutSlot Slot(string monitor, double x, double y, string room = "") => new() { Monitor = monitor, X = x, Y = y, Width = .5, Height = .5, Room = room };

    // The same shape as OrbitaWindow.Send: the action and the payload's properties at the top level.
    void Send(string action, object? data = null)
    {
        var command = new Dictionary<string, object?> { ["Action"] = action };
        // Reflection copies every public property of the anonymous payload under its declared
        // name, so the casing chosen at each call site reaches the engine unchanged.
        if (data != null) foreach (var property in data.GetType().GetProperties()) command[property.Name] = property.GetValue(data);
        File.WriteAllText(Path.Combine(Channel, $"command-{++sequence:D10}.json"), JsonSerializer.Serialize(command));
    }

    // Loads the scripts, the monitors and the open tables, handles the queued commands, writes
    // state.json and returns what the extra lines print.
    string Run(string tables = "", string monitors = Two, string after = "")
    {
        // In this raw interpolated string single braces open holes, so literal PowerShell braces
        // are written as holes holding "{" or "}". The wrapper puts the param line first and makes
        // any error terminating, so the error reaches stderr and fails the test. It dot-sources
        // both scripts and then redefines Move-Windows over the engine's version. The replacement
        // writes out a window's earlier rectangle if this run already moved it, records the new
        // one, and appends every request to $script:Moved.
        File.WriteAllText(Path.Combine(dir, "test.ps1"), $"""
            {parameters}
            $ErrorActionPreference = 'Stop'
            . '{dir}/engine.ps1'; . '{dir}/orbita-features.ps1'
            $script:Moved = @(); $script:At = @{"{}"}
            function Move-Windows($rects) {"{"} foreach ($r in $rects) {"{"} if ($script:At.ContainsKey($r.Handle)) {"{"} $script:At[$r.Handle] {"}"}; $script:At[$r.Handle] = $r {"}"}; $script:Moved += @($rects) {"}"}
            Import-Settings '{dir}/settings.json'; $script:Channel = '{Channel}'; $script:Monitors = @({monitors})
            Update-Windows @({tables})
            Invoke-Channel; Write-State
            {after}
            """);
        // The arguments match the param line taken from the bridge. settings.json sits in the test
        // folder, not in the channel.
        return PowerShell(Path.Combine(dir, "test.ps1"), "-channel", Channel, "-settings", Path.Combine(dir, "settings.json"));
    }

    // Runs a script under PowerShell 7 and returns what it prints; any error fails the test.
    internal static string PowerShell(params string[] script)
    {
        var start = new ProcessStartInfo("pwsh") { RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each argument separately, so paths with spaces need no quoting.
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-File" }.Concat(script)) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A non-zero exit code or any text on stderr fails the test, with the stderr text as the
        // message.
        Assert.True(process.ExitCode == 0 && error.Length == 0, error);
        return output;
    }

    JsonElement Read(string name) => JsonDocument.Parse(File.ReadAllText(Path.Combine(name == "settings.json" ? dir : Channel, name))).RootElement;

    /// <summary>
    /// Turns the printed move list into Handle:X,Y,Width,Height strings in order, e.g.
    /// 100:0,0,960,520, so a whole sequence compares in one assertion.
    /// </summary>
    static string[] Rects(string json) => JsonDocument.Parse(json).RootElement.EnumerateArray()
        .Select(r => $"{r.GetProperty("Handle")}:{r.GetProperty("X")},{r.GetProperty("Y")},{r.GetProperty("Width")},{r.GetProperty("Height")}").ToArray();

    [Fact]
    public void ProfilesSaveLoadAndDelete()
    {
        // A main slot at X .25 plus a subprofile Pocas for one to two tables, fixed as the one to
        // use. The later load is checked against these values.
        Send("preferences", new { Preferences = new { Slots = new[] { Slot(@"\\.\DISPLAY1", .25, 0) }, Subprofiles = new[] { new { Name = "Pocas", Min = 1, Max = 2, Slots = new[] { Slot(@"\\.\DISPLAY1", 0, 0) } } }, FixedSubprofile = "Pocas" } });
        Run();
        var revision = Read("state.json").GetProperty("ProfileRevision").GetInt64();
        Send("saveProfile", new { name = "Uno", id = "guardar-1" });
        Run();
        var state = Read("state.json");
        Assert.Equal(("Uno", "Uno", "guardar-1", ""), (state.GetProperty("Profiles").EnumerateArray().Single().GetString(), state.GetProperty("ActiveProfile").GetString(),
            state.GetProperty("ProfileSaveId").GetString(), state.GetProperty("ProfileSaveError").GetString()));
        Assert.True(state.GetProperty("ProfileRevision").GetInt64() > revision);

        // Changes the live preferences before the load so the load can be seen to replace them:
        // the two DISPLAY2 slots must give way to the saved .25 slot.
        Send("preferences", new { Preferences = new { Slots = new[] { Slot(@"\\.\DISPLAY2", .5, .5), Slot(@"\\.\DISPLAY2", 0, 0) } } });
        Send("loadProfile", new { Name = "Uno" });
        Run();
        var preferences = Read("state.json").GetProperty("Preferences");
        Assert.Equal(.25, preferences.GetProperty("Slots").EnumerateArray().Single().GetProperty("X").GetDouble());
        Assert.Equal("Pocas", preferences.GetProperty("FixedSubprofile").GetString());

        // Deleting a subprofile of the current profile removes it from the live preferences and
        // from Profiles.Uno in settings.json. It also clears the fixed subprofile that named it.
        Send("deleteProfile", new { profile = "Uno", subprofile = "Pocas", isCurrent = true, saveId = "borrar-1" });
        Run();
        preferences = Read("state.json").GetProperty("Preferences");
        Assert.Equal((0, ""), (preferences.GetProperty("Subprofiles").GetArrayLength(), preferences.GetProperty("FixedSubprofile").GetString()));
        Assert.Equal(0, Read("settings.json").GetProperty("Profiles").GetProperty("Uno").GetProperty("Subprofiles").GetArrayLength());

        // An empty subprofile deletes the whole profile: no active profile and no profiles remain,
        // while the live preferences keep their one slot.
        Send("deleteProfile", new { profile = "Uno", subprofile = "", isCurrent = true, saveId = "borrar-2" });
        Run();
        state = Read("state.json");
        Assert.Equal(("", 0, 1, "borrar-2"), (state.GetProperty("ActiveProfile").GetString(), state.GetProperty("Profiles").GetArrayLength(),
            state.GetProperty("Preferences").GetProperty("Slots").GetArrayLength(), state.GetProperty("ProfileSaveId").GetString()));
        // Backup copies are written beside settings.json, not in the channel folder, and two are
        // expected by this point.
        Assert.Equal(2, Directory.GetFiles(dir, "orbita-respaldo-previo-*.orbita.json").Length);
    }

    [Fact]
    public void ExportAndImportConfiguration()
    {
        Send("preferences", new { Preferences = new { Slots = new[] { Slot(@"\\.\DISPLAY1", 0, 0) } } });
        Send("saveProfile", new { name = "Uno", id = "guardar-1" });
        // Handled in the same run after the save, so the export must already contain profile Uno.
        Send("exportConfiguration", new { id = "exportar", configuration = (object?)null });
        Run();
        var backup = Read("backup-exportar.json");
        Assert.Equal(1, backup.GetProperty("Preferences").GetProperty("Slots").GetArrayLength());
        Assert.Equal(1, backup.GetProperty("Profiles").GetProperty("Uno").GetProperty("Slots").GetArrayLength());

        // Kept verbatim to show that the refused imports below leave settings.json byte for byte
        // unchanged.
        var settings = File.ReadAllText(Path.Combine(dir, "settings.json"));
        Send("importConfiguration", new { id = "malo", configuration = new { Preferences = new { }, Profiles = new[] { 1 } } });
        // Profiles given as an array, and a profile named only by a space, must each be refused,
        // with a non-empty Error in backup-{id}.json.
        Send("importConfiguration", new { id = "sin-nombre", configuration = new { Preferences = new { }, Profiles = new Dictionary<string, object> { [" "] = new { } } } });
        Run();
        Assert.NotEqual("", Read("backup-malo.json").GetProperty("Error").GetString());
        Assert.NotEqual("", Read("backup-sin-nombre.json").GetProperty("Error").GetString());
        Assert.Equal(settings, File.ReadAllText(Path.Combine(dir, "settings.json")));

        // A JsonElement serialises as its own JSON, so this imports exactly the file exported
        // above.
        Send("importConfiguration", new { id = "bueno", configuration = backup });
        Run();
        Assert.Equal("", Read("backup-bueno.json").GetProperty("Error").GetString());
        Assert.Equal(("", "Uno"), (Read("state.json").GetProperty("ActiveProfile").GetString(), Read("state.json").GetProperty("Profiles")[0].GetString()));
    }

    [Fact]
    public void StateDeserialisesIntoTheWindowState()
    {
        // One slot and one table selected by "all" make EffectiveSlots and Tables hold one element
        // each.
        Send("preferences", new { Preferences = new { Slots = new[] { Slot(@"\\.\DISPLAY1", 0, 0) }, GraphicLayout = true } });
        Send("all");
        Run(Tables((100, "GG")), One);
        var json = File.ReadAllText(Path.Combine(Channel, "state.json"));
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var document = JsonDocument.Parse(json).RootElement;
        // Every list must stay a JSON array even with one element or none. PowerShell readily
        // unwraps single-element arrays, which would break the typed deserialisation below.
        foreach (var array in new[] { "Tables", "Monitors", "EffectiveSlots", "Profiles", "Lobbies", "LayoutIssues" }) Assert.Equal(JsonValueKind.Array, document.GetProperty(array).ValueKind);
        Assert.Single(JsonSerializer.Deserialize<LayoutSlot[]>(document.GetProperty("EffectiveSlots").GetRawText(), options)!);
        var state = JsonSerializer.Deserialize<Orbita.State>(json, options)!;
        // ProcessId 42 comes from Tables, and Selected comes from the "all" command.
        Assert.Equal((1, 1, 100L, 42u, true, @"\\.\DISPLAY1"), (state.Tables.Length, state.Monitors.Length, state.Tables[0].Handle,
            state.Tables[0].ProcessId, state.Tables[0].Selected, state.Monitors[0].Id));
    }

    [Fact]
    public void ArrangeBySlotsAndByGrid()
    {
        // Four slots on two monitors, the second only for PokerStars; five tables leave one over.
        Send("preferences", new { Preferences = new { GraphicLayout = true, KeepPositions = true, Slots = new[] { Slot(@"\\.\DISPLAY1", 0, 0), Slot(@"\\.\DISPLAY1", .5, 0, "PokerStars"), Slot(@"\\.\DISPLAY2", 0, 0), Slot(@"\\.\DISPLAY2", .5, .5) } } });
        Send("all");
        Send("arrange");
        // Moving 400 into occupied slot 1 swaps it with 100, which takes 400's old place in slot
        // 4.
        Send("moveToSlot", new { Handle = 400L, slot = 1, revision = 1L, subprofile = "" });
        // With revision 0 this request moves nothing: the expected list has no second entry for
        // 200, and the status text below is set instead.
        Send("moveToSlot", new { Handle = 200L, slot = 4, revision = 0L, subprofile = "" });
        // Only 300 fits the slot limited to its room, so 100 gets slot 1, 300 slot 2, 200 slot 3
        // and 400 slot 4, and 500 is left without a slot.
        var moved = Run(Tables((100, "GG"), (200, "GG"), (300, "PokerStars"), (400, "GG"), (500, "GG")), after: "ConvertTo-Json -InputObject @($script:Moved) -Compress");
        Assert.Equal(["100:0,0,960,520", "200:1920,0,640,512", "300:960,0,960,520", "400:2560,512,640,512", "400:0,0,960,520", "100:2560,512,640,512"], Rects(moved));
        var state = Read("state.json");
        // The table left without a slot is the one layout issue reported.
        Assert.Equal(500, state.GetProperty("LayoutIssues").EnumerateArray().Single().GetProperty("Handle").GetInt64());
        // Index 3 is handle 400 in the order the tables were given, pinned after its manual move.
        Assert.True(state.GetProperty("Tables")[3].GetProperty("Pinned").GetBoolean());
        Assert.Equal("La distribución cambió. Elegí el lugar de nuevo.", state.GetProperty("Status").GetString());

        // The automatic grid over both monitors: the featured table takes 40% of the first one's
        // width, every table keeps its 1.4 proportion.
        Send("preferences", new { Preferences = new { GraphicLayout = false, Monitors = new[] { @"\\.\DISPLAY1", @"\\.\DISPLAY2" }, Columns = 0, FeaturedPercent = 40 } });
        Send("all");
        Send("feature", new { handle = 200L });
        Send("arrange");
        Send("undo");
        moved = Run(Tables((100, "GG"), (200, "GG"), (300, "GG")), after: "ConvertTo-Json -InputObject @($script:Moved) -Compress");
        // Traced: 40% of 1920 is 768 wide, and 768/1.4 ≈ 548.6 rounds to 549. The remaining 1152
        // of DISPLAY1 gives 1152/1.4 ≈ 822.9, so 823. DISPLAY2's 1280 gives 914. Only these three
        // arrange moves appear in this run's list.
        Assert.Equal(["200:0,0,768,549", "100:768,0,1152,823", "300:1920,0,1280,914"], Rects(moved));
        // Undo also pauses automatic arranging ("Deshacer y pausar automático").
        Assert.False(Read("settings.json").GetProperty("Preferences").GetProperty("Automatic").GetBoolean());

        // Two slots, three tables placed by the grid first: the third gets no slot, and moved into
        // slot 1 it swaps with that slot's table, which takes the place the third one left.
        Send("preferences", new { Preferences = new { Monitors = new[] { @"\\.\DISPLAY1" } } });
        Send("all");
        // The grid on DISPLAY1 alone splits the 1920x1040 work area into 960x520 cells and fits
        // 728x520 (1.4 to 1) in each, leaving 300 at 0,520.
        Send("arrange");
        Send("preferences", new { Preferences = new { GraphicLayout = true, Slots = new[] { Slot(@"\\.\DISPLAY1", 0, 0), Slot(@"\\.\DISPLAY1", .5, 0) } } });
        // The slots now take 100 and 200, and 300 keeps its grid place because there is no third
        // slot.
        Send("arrange");
        // 100 ends up at 0,520,728,520, the rectangle the recorder holds for 300 from its grid
        // move earlier in this same run.
        Send("moveToSlot", new { Handle = 300L, slot = 1, revision = 4L, subprofile = "" });
        moved = Run(Tables((100, "GG"), (200, "GG"), (300, "GG")), after: "ConvertTo-Json -InputObject @($script:Moved) -Compress");
        Assert.Equal(["100:0,0,728,520", "200:960,0,728,520", "300:0,520,728,520", "100:0,0,960,520", "200:960,0,960,520", "300:0,0,960,520", "100:0,520,728,520"], Rects(moved));
    }

    [Fact]
    public void AutomaticLobbiesArrangeWhenTheirSelectionChanges()
    {
        Send("preferences", new { Preferences = new { LobbyAutomatic = true, LobbyLayout = "cascade", LobbyMonitor = @"\\.\DISPLAY2" } });
        // Only 7 and 8 start selected. Lobby 9 is selected later, straight in $script:Lobbies.
        foreach (var handle in new[] { 7L, 8L }) Send("selectLobby", new { handle, selected = true });
        // Each kind is arranged on its own; a pass with the same selection moves nothing.
        var moved = Run("[pscustomobject]@{ Handle = [int64]7; Title = 'GG Lobby - Torneos'; Room = 'GG'; ProcessId = 42 }, [pscustomobject]@{ Handle = [int64]8; Title = 'GG Lobby'; Room = 'GG'; ProcessId = 42 }, " +
            "[pscustomobject]@{ Handle = [int64]9; Title = 'GG Lobby - Torneo 2'; Room = 'GG'; ProcessId = 42 }",
            after: "Invoke-LobbyAutomatic; Invoke-LobbyAutomatic; $script:Lobbies[2].Selected = $true; Invoke-LobbyAutomatic; ConvertTo-Json -InputObject @($script:Moved) -Compress");
        // Lobbies 7 and 8 are of different kinds, so both sit at the DISPLAY2 cascade origin. Once
        // 9 is selected it is cascaded with 7, not with 8: 7 stays at the origin and 9 steps 32
        // pixels right and down.
        Assert.Equal(["7:1920,0,768,614", "8:1920,0,768,614", "7:1920,0,768,614", "9:1952,32,768,614"], Rects(moved));
    }
}
