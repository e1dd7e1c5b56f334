/*
 * Runs a scripted set of checks against HandReplay, which is driven through a fake replay-buffer
 * request handler and a fake delay, both supplied by Fixture. Each Fixture records every request
 * type and counts saves, starts, stops, one-second waits and filename polls, and its flags switch
 * on failure cases. Each check either appends a PASS line to a text file or throws with its label,
 * so a run stops at the first failed check. The checks cover saving a clip, rejecting short or
 * inactive buffers, applying a history-plus-reaction duration, and recovering from restarts,
 * failures, overlapping presses and cancellation.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public static class HandReplayVerification
{
    public static void Run()
    {
        string path = System.IO.Path.Combine(System.AppContext.BaseDirectory, "hand-replay-validation.txt");
        // Truncates the results file because Check only appends, so each run starts with an empty
        // list of PASS lines.
        System.IO.File.WriteAllText(path, "");
        #region replay saving workflow
        Fixture fixture = new();
        var service = fixture.Service();
        System.Collections.Generic.List<int> displayed = new();
        // displayed.Add serves as the countdown callback; the check below expects it to receive
        // 10, 9, …, 1 and then 0.
        var saved = service.Save(displayed.Add).GetAwaiter().GetResult();
        // Waits is ten because the service uses a ten-second reaction, and Fixture.Delay counts
        // only one-second delays.
        Check(saved.EndsWith("new.mkv") && fixture.Saves == 1 && fixture.Waits == 10,
            "waits ten reaction seconds and saves exactly one new replay");
        Check(displayed.SequenceEqual(System.Linq.Enumerable.Reverse(System.Linq.Enumerable.Range(1, 10)).Append(0)),
            "reaction countdown completes before save");
        // The fake returns new.mkv only on the third poll after a save, because Polls is
        // incremented only once Saves > 0. Polls == 3 therefore shows that the service kept
        // polling past two stale old.mkv answers.
        Check(fixture.Polls == 3 && !service.Pending, "waits for asynchronous new filename instead of reporting previous clip");
        #endregion
        #region short history is rejected
        // The default service needs 120 + 10 = 130 seconds, so a 120-second buffer must fail
        // before any save.
        var shortBuffer = new Fixture { Seconds = 120 };
        Check(Throws(() => shortBuffer.Service().Save()) && shortBuffer.Saves == 0,
            "rejects 120-second buffer because reaction would erase ten seconds of history");
        // Duration is in milliseconds: 119000 is one second short of the 120 seconds of history
        // required.
        var warming = new Fixture { Duration = 119_000 };
        Check(Throws(() => warming.Service().Save()) && warming.Waits == 0 && warming.Saves == 0,
            "requires 120 seconds accumulated before click");
        var inactive = new Fixture { Active = false };
        Check(Throws(() => inactive.Service().Save()) && inactive.Saves == 0,
            "inactive buffer cannot silently create an incomplete hand");
        inactive.Service().Prepare().GetAwaiter().GetResult();
        Check(inactive.Starts == 1 && inactive.Active, "prepare starts only replay buffer");
        // With EmptyStopped, GetOutputSettings returns empty settings while the buffer is inactive
        // and full settings once Start sets Active. Prepare must therefore read the profile, then
        // start, then read the live settings.
        Fixture bufferUsesActiveFormat = new() { Active = false, EmptyStopped = true };
        bufferUsesActiveFormat.Service().Prepare().GetAwaiter().GetResult();
        Check(bufferUsesActiveFormat.Starts == 1 && bufferUsesActiveFormat.Active &&
              bufferUsesActiveFormat.Requests.IndexOf("GetProfileParameter") is int read &&
              bufferUsesActiveFormat.Requests.IndexOf("StartReplayBuffer") is int start &&
              bufferUsesActiveFormat.Requests.IndexOf("GetOutputSettings") is int settings &&
              read < start && start < settings,
            "real user regression: empty stopped settings do not block start; profile is checked first and live settings after start");
        Fixture advancedBuffer = new() { Active = false, EmptyStopped = true, Advanced = true };
        advancedBuffer.Service().Prepare().GetAwaiter().GetResult();
        Check(advancedBuffer.Starts == 1, "advanced profile reads replay time from AdvOut");
        // The profile holds 120 seconds while 130 are needed, so Prepare must throw before
        // StartReplayBuffer.
        var badProfile = new Fixture { Active = false, EmptyStopped = true, ProfileSeconds = 120 };
        Check(Throws(() => badProfile.Service().Prepare()) && badProfile.Starts == 0,
            "unapplied short profile is rejected without starting or modifying settings");
        // EmptyActive keeps the settings empty even after a start, so Starts is 1 but Prepare
        // still fails.
        var unreadable = new Fixture { Active = false, EmptyStopped = true, EmptyActive = true };
        Check(Throws(() => unreadable.Service().Prepare()) && unreadable.Starts == 1,
            "missing active settings are reported as unavailable instead of falsely claiming configured time is wrong");
        var staleActive = new Fixture { Seconds = 120 };
        Check(Throws(() => staleActive.Service().Prepare()) && staleActive.Starts == 0,
            "already-running short buffer is not silently restarted");
        #endregion
        #region hand history duration
        Fixture sixty = new() { Seconds = 65, ProfileSeconds = 65 };
        // Constructor arguments as used throughout: request handler, delay, accepted-path
        // predicate, history seconds, reaction seconds. The fake buffer is sized to exactly 60 +
        // 5.
        HandReplay custom = new(sixty.Request, sixty.Delay, _ => true, 60, 5);
        custom.Save().GetAwaiter().GetResult();
        Check(sixty.Waits == 5 && sixty.Saves == 1, "custom 60-second history and five-second reaction use 65-second buffer");
        Fixture instant = new() { Seconds = 30, ProfileSeconds = 30 };
        new HandReplay(instant.Request, instant.Delay, _ => true, 30, 0).Save().GetAwaiter().GetResult();
        Check(instant.Waits == 0 && instant.Saves == 1, "zero reaction saves immediately with selected history");
        Fixture invalid = new();
        // The history of zero must be rejected before any request is sent, with no delay or
        // predicate supplied.
        Check(Throws(() => new HandReplay(invalid.Request, null, null, 0, 10).Save()) && invalid.Requests.Count == 0, "invalid duration is rejected before any OBS request");
        Fixture settingsChanger = new();
        bool changed = new HandReplay(settingsChanger.Request, settingsChanger.Delay, _ => true, 60, 5).ApplyDuration().GetAwaiter().GetResult();
        // Start copies ProfileSeconds into Seconds, so Seconds == 65 shows the restarted buffer
        // picked up the new 60 + 5 profile value.
        Check(changed && settingsChanger.Stops == 1 && settingsChanger.Starts == 1 && settingsChanger.Seconds == 65 && settingsChanger.ProfileSeconds == 65,
            "applying duration updates profile and restarts only replay buffer");
        Fixture sameDuration = new();
        // The default fixture already holds 130 = 120 + 10, so ApplyDuration reports false and
        // sends no SetProfileParameter.
        bool unchanged = sameDuration.Service().ApplyDuration().GetAwaiter().GetResult();
        Check(!unchanged && sameDuration.Stops == 0 && sameDuration.Starts == 0 && !sameDuration.Requests.Contains("SetProfileParameter"),
            "matching duration preserves running replay and history");
        // The first StartReplayBuffer throws and the second succeeds. The checks expect the
        // profile to be reset to 130, and the buffer to be running again with 130 live seconds,
        // after the 60-second attempt fails.
        var rolledBack = new Fixture { FailStarts = 1 };
        Check(Throws(() => new HandReplay(rolledBack.Request, rolledBack.Delay, _ => true, 60, 0).ApplyDuration()) &&
              rolledBack.ProfileSeconds == 130 && rolledBack.Active && rolledBack.Seconds == 130,
            "failed new buffer start restores old profile duration and restarts previous buffer");
        Fixture advanced = new() { Advanced = true, Active = false };
        // The buffer is inactive, so 180 + 20 = 200 is written and started without any
        // StopReplayBuffer.
        new HandReplay(advanced.Request, advanced.Delay, _ => true, 180, 20).ApplyDuration().GetAwaiter().GetResult();
        Check(advanced.ProfileSeconds == 200 && advanced.Seconds == 200 && advanced.Stops == 0,
            "advanced mode can apply 180+20 from Stream without stopping an inactive buffer");
        // Whitelist of every request type that ApplyDuration may send.
        Check(settingsChanger.Requests.All(x => new[]{
            "GetOutputList","GetProfileList","GetProfileParameter","SetProfileParameter",
            "GetOutputSettings","GetReplayBufferStatus","StopReplayBuffer","StartReplayBuffer"}.Contains(x)),
            "duration configuration never changes stream, full recording or scene");
        #endregion
        #region reliability
        var restart = new Fixture { Restart = true };
        // Restart resets Duration to zero at the third one-second wait, which the service must
        // treat as lost history.
        Check(Throws(() => restart.Service().Save()) && restart.Saves == 0, "buffer restart during reaction cancels incomplete clip");
        var missing = new Fixture { Missing = true };
        // Missing keeps the poll answer at old.mkv and makes the predicate reject every path, so
        // exactly one SaveReplayBuffer is expected.
        Check(Throws(() => missing.Service().Save()) && missing.Saves == 1, "unconfirmed file is an error without retrying SaveReplayBuffer");
        var disk = new Fixture { FailSave = true };
        var diskService = disk.Service();
        Check(Throws(() => diskService.Save()) && !diskService.Pending, "disk/save errors release pending state");
        // Repeated shortcut presses must not create multiple filename pollers or saves.
        var overlap = new Fixture();
        // The first one-second delay awaits Block, leaving firstSave suspended and Pending true.
        // RunContinuationsAsynchronously keeps SetResult from resuming that save inline on this
        // thread.
        overlap.Block = new(TaskCreationOptions.RunContinuationsAsynchronously);
        var overlapService = overlap.Service();
        var firstSave = overlapService.Save();
        // The second Save must fail with an IOException; any other exception type escapes Throws
        // and aborts the run.
        Check(Throws(() => overlapService.Save()) && overlapService.Pending, "double click does not create a second pending clip");
        overlap.Block.SetResult(true);
        firstSave.GetAwaiter().GetResult();
        Check(overlap.Saves == 1 && !overlapService.Pending, "first pending save completes once after double click");
        // Process closing cancels incomplete work; no side effects after cancellation.
        using (var closeTokenSource = new CancellationTokenSource())
        {
            // Cancelling before Save starts makes the first Delay call throw at once.
            closeTokenSource.Cancel();
            Fixture closing = new();
            var closingService = closing.Service();
            try
            {
                closingService.Save(null, closeTokenSource.Token).GetAwaiter().GetResult();
                // Reached only if Save completes without observing the cancelled token.
                throw new System.Exception("Cancellation missing");
            }
            catch (OperationCanceledException) { }
            Check(closing.Saves == 0 && !closingService.Pending, "closing cancels pending operation without saving");
        }
        // Whitelist of every request type that the first save workflow may have sent.
        Check(fixture.Requests.All(x => new[]{"GetOutputList","GetOutputSettings","GetOutputStatus","GetLastReplayBufferReplay","SaveReplayBuffer"}.Contains(x)),
            "clip saving never changes scene, table layout, stream or full recording");
        #endregion
    }
    /// <summary>
    /// Fake replay-buffer backend. Seconds is the live buffer length reported by GetOutputSettings,
    /// ProfileSeconds is the stored profile value, and Duration is the accumulated milliseconds.
    /// The defaults of 130 and 180000 satisfy the 120 + 10 service.
    /// </summary>
    private sealed class Fixture
    {
        public System.Collections.Generic.List<string> Requests = new();
        public int Saves;
        public int Starts;
        public int Waits;
        public int Polls;
        public int Seconds = 130;
        public long Duration = 180000;
        public bool Active = true;
        public int ProfileSeconds = 130;
        public bool Restart;
        public bool Missing;
        public bool FailSave;
        public bool EmptyStopped;
        public bool EmptyActive;
        public bool Advanced;
        public int Stops;
        public int FailStarts;
        /// <summary>
        /// When set, the next one-second delay waits on it and then clears it, so only one delay
        /// blocks.
        /// </summary>
        public System.Threading.Tasks.TaskCompletionSource<bool>? Block;
        #region fake OBS
        /// <summary>
        /// Records the request type and answers with an anonymous object serialized to a
        /// JsonElement. Unknown types throw a plain Exception rather than an IOException, so Throws
        /// lets it escape and the run fails.
        /// </summary>
        public System.Threading.Tasks.Task<System.Text.Json.JsonElement> Request(string type, object? data)
        {
            Requests.Add(type);
            object result = type switch
            {
                "GetOutputList" => new { outputs = new[] { new { outputName = "Replay local", outputKind = "replay_buffer" }, new { outputName = "Grabacion", outputKind = "ffmpeg_muxer" } } },
                "GetOutputSettings" => (Active || !EmptyStopped) && (!Active || !EmptyActive)
                    ? new { outputSettings = new { max_time_sec = Seconds, max_size_mb = 1024 } }
                    : new { outputSettings = new { } },
                "GetProfileParameter" => ProfileParameter(data),
                "GetOutputStatus" => new { outputActive = Active, outputDuration = Duration },
                "GetProfileList" => new { currentProfileName = "Perfil prueba" },
                "SetProfileParameter" => SetProfile(data),
                "StopReplayBuffer" => Stop(),
                "GetReplayBufferStatus" => new { outputActive = Active },
                "StartReplayBuffer" => Start(),
                "GetLastReplayBufferReplay" => new { savedReplayPath = Saves > 0 && ++Polls > 2 && !Missing ? "C:\\Clips\\new.mkv" : "C:\\Clips\\old.mkv" },
                "SaveReplayBuffer" => FailSave ? throw new System.IO.IOException("disk full") : Save(),
                _ => throw new System.Exception("Unsafe replay request " + type),
            };
            return System.Threading.Tasks.Task.FromResult(System.Text.Json.JsonSerializer.SerializeToElement(result));
        }
        /// <summary>
        /// RecRBTime must be read from AdvOut in advanced mode and from SimpleOutput otherwise.
        /// Mode reports the mode, and every other parameter returns ProfileSeconds as a string.
        /// </summary>
        object ProfileParameter(object? data)
        {
            var request = System.Text.Json.JsonSerializer.SerializeToElement(data);
            string name = request.GetProperty("parameterName").GetString()!;
            string category = request.GetProperty("parameterCategory").GetString()!;
            if (name == "RecRBTime" && category != (Advanced ? "AdvOut" : "SimpleOutput"))
                throw new System.Exception("Wrong output mode category");
            return new { parameterValue = name == "Mode" ? Advanced ? "Advanced" : "Simple" : ProfileSeconds.ToString(), defaultParameterValue = "" };
        }
        object Stop()
        {
            Stops++;
            Active = false;
            return new { };
        }
        /// <summary>
        /// Parses parameterValue as an integer without checking which parameter is being set.
        /// </summary>
        object SetProfile(object? data)
        {
            var request = System.Text.Json.JsonSerializer.SerializeToElement(data);
            ProfileSeconds = int.Parse(request.GetProperty("parameterValue").GetString()!);
            return new { };
        }
        object Save()
        {
            Saves++;
            return new { };
        }
        /// <summary>
        /// Starts is incremented before the failure check, so failed attempts are counted too. A
        /// successful start clears Duration and adopts ProfileSeconds as the live length.
        /// </summary>
        object Start()
        {
            Starts++;
            if (FailStarts > 0)
            {
                FailStarts--;
                throw new System.IO.IOException("encoder start failed");
            }
            Active = true;
            Duration = 0;
            Seconds = ProfileSeconds;
            return new { };
        }
        /// <summary>
        /// Only one-second delays are counted, and each adds 1000 ms of history. Any other delay
        /// length returns immediately once the token has been checked.
        /// </summary>
        public async System.Threading.Tasks.Task Delay(System.TimeSpan time, System.Threading.CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (time == System.TimeSpan.FromSeconds(1))
            {
                Waits++;
                if (Block != null) { await Block.Task; Block = null; }
                Duration += 1000;
                if (Restart && Waits == 3) Duration = 0;
            }
        }
        /// <summary>
        /// Builds the default service of 120 history and 10 reaction seconds; its predicate accepts
        /// only a path ending in new.mkv, and only while Missing is off.
        /// </summary>
        public HandReplay Service() => new(Request, Delay, path => !Missing && path.EndsWith("new.mkv"), 120, 10);
        #endregion
    }
    #region assertions
    /// <summary>
    /// Returns true only when the task faults with an IOException, and false on success; other
    /// exceptions propagate.
    /// </summary>
    internal static bool Throws(System.Func<System.Threading.Tasks.Task> action)
    {
        try { action().GetAwaiter().GetResult(); return false; }
        catch (System.IO.IOException) { return true; }
    }
    /// <summary>
    /// Throws with the label on failure, so no PASS line is written for that check or any later
    /// one.
    /// </summary>
    static void Check(bool value, string label)
    {
        if (!value) throw new System.Exception(label);
        System.IO.File.AppendAllText(System.IO.Path.Combine(System.AppContext.BaseDirectory,
            "hand-replay-validation.txt"), "PASS " + label + System.Environment.NewLine);
    }
    #endregion
}
