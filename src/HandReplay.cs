/*
 * Drives the replay buffer through a request callback that takes a request name and payload and
 * returns the JSON response. ApplyDuration writes Before+After seconds into the active profile,
 * stopping the buffer and restarting it, and rolls back on failure. Prepare starts the buffer if
 * needed and checks the running length. Save waits out the reaction seconds, confirms the buffer
 * was not reset, sends one save request and polls for a new file. The pending flag allows one save
 * at a time and blocks ApplyDuration and Prepare meanwhile. delay and exists can be injected and
 * default to Task.Delay and a non-empty file check.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

// Controls OBS's rolling replay buffer.
public sealed class HandReplay
{
    /// <summary>
    /// 1 while a Save runs, 0 otherwise; changed only through Interlocked.
    /// </summary>
    private int pending;
    private readonly Func<string, object?, Task<JsonElement>> request;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly Func<string, bool> exists;

    public int Before { get; }
    public int After { get; }
    /// <summary>
    /// The buffer length the profile and the running output must both hold; the defaults give 130
    /// seconds.
    /// </summary>
    public int Total => Before + After;
    public bool Pending => pending != 0;

    public HandReplay(Func<string, object?, Task<JsonElement>> request,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<string, bool>? exists = null, int before = 120, int after = 10)
    {
        // Before must be 15–600 seconds and After 0–60, or construction fails.
        if (before < 15 || before > 600 || after < 0 || after > 60)
            throw new IOException("Elegí entre 15 y 600 segundos anteriores y entre 0 y 60 de reacción.");
        Before = before; After = after;
        this.request = request;
        this.delay = delay ?? Task.Delay;
        this.exists = exists ?? (path => File.Exists(path) && new FileInfo(path).Length > 0);
    }

    /// <summary>
    /// Missing properties read as an empty string, which callers treat as absent.
    /// </summary>
    private static string S(JsonElement j, string key) =>
        j.TryGetProperty(key, out var v) ? v.ToString() : "";

    private async Task<string> Output()
    {
        var list = await request("GetOutputList", null);
        var outputs = list.GetProperty("outputs").EnumerateArray()
            .Where(x => S(x, "outputKind") == "replay_buffer").ToArray();
        // Exactly one replay_buffer output must exist; its name is passed to the status and
        // settings requests.
        if (outputs.Length != 1)
            throw new IOException("Habilitá Búfer de repetición en OBS. Después usá Aplicar duración en OBS desde Stream (" + Total + " segundos).");
        return S(outputs[0], "outputName");
    }

    private async Task<long> Status(string name)
    {
        var status = await request("GetOutputStatus", new { outputName = name });
        if (!status.TryGetProperty("outputActive", out var active) || active.ValueKind != JsonValueKind.True)
            throw new IOException("El búfer de OBS está detenido. Iniciá el búfer antes de jugar.");
        // The duration is treated as milliseconds by every caller, and the output must be active
        // to read it.
        if (!status.TryGetProperty("outputDuration", out var duration) || !duration.TryGetInt64(out var value) || value < 0)
            throw new IOException("OBS no informó el tiempo del búfer.");
        return value;
    }

    /// <summary>
    /// Checks the running output's own max_time_sec, which is read apart from the profile value
    /// CheckProfile reads.
    /// </summary>
    private async Task CheckSettings(string name)
    {
        var settings = await request("GetOutputSettings", new { outputName = name });
        var values = settings.GetProperty("outputSettings");
        if (!values.TryGetProperty("max_time_sec", out var raw) || !int.TryParse(raw.ToString(), out var current))
            throw new IOException("OBS no informó la duración del búfer activo. Detené e iniciá solo el búfer y volvé a comprobarlo.");
        if (current != Total)
            throw new IOException("El búfer activo de OBS conserva " + current + " segundos. Usá Aplicar duración en OBS desde Stream para aplicar " + Total + " segundos.");
    }

    private async Task CheckProfile()
    {
        var mode = await Setting("Output", "Mode");
        // The mode is matched without regard to case here and picks which category holds
        // RecRBTime.
        var category = string.Equals(mode, "Simple", StringComparison.OrdinalIgnoreCase) ? "SimpleOutput"
            : string.Equals(mode, "Advanced", StringComparison.OrdinalIgnoreCase) ? "AdvOut"
            : throw new IOException("OBS no informó un modo de salida compatible para leer el búfer.");
        if (!int.TryParse(await Setting(category, "RecRBTime"), out var duration) || duration != Total)
            throw new IOException("El perfil de OBS no tiene " + Total + " segundos aplicados. Usá Aplicar duración en OBS desde Stream.");
    }

    /// <summary>
    /// Returns true only when the buffer was running beforehand and was stopped and restarted; an
    /// already matching running buffer, or a stopped one, gives false.
    /// </summary>
    public async Task<bool> ApplyDuration()
    {
        if (Pending) throw new IOException("Esperá que termine la mano pendiente.");
        var name = await Output();
        async Task<string> Profile()
        {
            var names = await request("GetProfileList", null);
            return S(names, "currentProfileName");
        }
        async Task<string> ProfileSetting(string category, string key)
        {
            var value = await request("GetProfileParameter", new { parameterCategory = category, parameterName = key });
            var stored = S(value, "parameterValue");
            return stored.Length > 0 ? stored : S(value, "defaultParameterValue");
        }
        // Polls up to 100 times at 100 ms, about 10 seconds, before giving up.
        async Task WaitForInactive()
        {
            for (var i = 0; i < 100; i++)
            {
                var status = await request("GetReplayBufferStatus", null);
                if (status.GetProperty("outputActive").ValueKind != JsonValueKind.True) return;
                await delay(TimeSpan.FromMilliseconds(100), CancellationToken.None);
            }
            throw new IOException("OBS no confirmó la detención del búfer.");
        }
        var profile = await Profile();
        // Compares with the profile captured at the start, so a profile switch mid-way aborts
        // before a value is written to or restored into another profile.
        async Task EnsureProfile()
        {
            if (await Profile() != profile) throw new IOException("Cambiaste de perfil en OBS durante la configuración. Volvé a aplicar la duración.");
        }
        if (profile.Length == 0) throw new IOException("OBS no identificó el perfil activo.");
        var mode = await ProfileSetting("Output", "Mode");
        // Unlike CheckProfile, this needs the exact case.
        var category = mode == "Simple" ? "SimpleOutput" : mode == "Advanced" ? "AdvOut" : throw new IOException("Modo de salida de OBS desconocido.");
        var key = "RecRBTime";
        var previous = await ProfileSetting(category, key);
        // The prior value must be a positive integer because rollback writes it back.
        if (!int.TryParse(previous, out var prior) || prior <= 0) throw new IOException("No pude leer el tiempo anterior de OBS. No se cambió su configuración.");
        var replayStatus = await request("GetReplayBufferStatus", null);
        var running = replayStatus.GetProperty("outputActive").ValueKind == JsonValueKind.True;
        // When the profile already holds Total and the running output confirms it, nothing
        // changes; if the output check fails, the code goes on to restart the buffer.
        if (running && prior == Total)
        {
            try { await CheckSettings(name); return false; }
            catch (IOException) { }
        }
        // changed is set just before the write and stopped just before the stop request, so
        // rollback undoes only steps that may have happened.
        var changed = false;
        var stopped = false;
        try
        {
            await EnsureProfile();
            if (running) { stopped = true; await request("StopReplayBuffer", null); await WaitForInactive(); }
            await EnsureProfile();
            changed = true;
            await request("SetProfileParameter", new
            {
                parameterCategory = category,
                parameterName = key,
                parameterValue = Total.ToString(CultureInfo.InvariantCulture)
            });
            await EnsureProfile();
            // After writing, the profile is re-read and Prepare restarts the buffer and checks the
            // running length; Prepare is not blocked because Pending was checked at entry.
            await CheckProfile();
            await Prepare();
            return running;
        }
        catch (Exception error)
        {
            try
            {
                await EnsureProfile();
                // The buffer must be stopped again before the previous value is written back, then
                // restarted only if this call had stopped it.
                if (changed)
                {
                    var current = await request("GetReplayBufferStatus", null);
                    if (current.GetProperty("outputActive").ValueKind == JsonValueKind.True)
                    {
                        await request("StopReplayBuffer", null);
                        await WaitForInactive();
                    }
                    await request("SetProfileParameter", new
                    {
                        parameterCategory = category,
                        parameterName = key,
                        parameterValue = previous
                    });
                }
                if (running && stopped)
                {
                    var current = await request("GetReplayBufferStatus", null);
                    if (current.GetProperty("outputActive").ValueKind != JsonValueKind.True)
                        await request("StartReplayBuffer", null);
                }
            }
            catch (Exception rollback)
            {
                // The rollback also failed, so both messages are joined and the first error is
                // kept as the inner exception.
                throw new IOException("No pude aplicar la duración: " + error.Message + ". Revisá el búfer en OBS: " + rollback.Message, error);
            }
            // Rollback succeeded, so the message says the previous value is back.
            throw new IOException("No pude aplicar la duración. Se recuperó el valor anterior de OBS. " + error.Message, error);
        }
    }

    public async Task<int> SecondsUntilReady()
    {
        var name = await Output();
        var age = await Status(name);
        await CheckSettings(name);
        // With Before 120 and a duration of 90500 ms this gives ceil(29.5) = 30; it never goes
        // below 0.
        return (int)Math.Max(0, Math.Ceiling(Before - age / 1000.0));
    }

    public async Task Prepare()
    {
        if (Pending) throw new IOException("Ya se está guardando una mano.");
        var name = await Output();
        var status = await request("GetReplayBufferStatus", null);
        // A stopped buffer is started only after the profile holds Total, then polled up to 100
        // times at 100 ms. The running length is checked in both cases.
        if (status.GetProperty("outputActive").ValueKind != JsonValueKind.True)
        {
            await CheckProfile();
            await request("StartReplayBuffer", null);
            var ready = false;
            for (var i = 0; i < 100; i++)
            {
                status = await request("GetReplayBufferStatus", null);
                if (status.GetProperty("outputActive").ValueKind == JsonValueKind.True)
                {
                    ready = true;
                    break;
                }
                await delay(TimeSpan.FromMilliseconds(100), CancellationToken.None);
            }
            if (!ready) throw new IOException("OBS aceptó iniciar el búfer, pero no confirmó que esté activo.");
        }
        await CheckSettings(name);
    }

    public async Task<string> Save(Action<int>? progress = null, CancellationToken cancellation = default)
    {
        // Claims the flag in one atomic step; a second concurrent Save throws here without
        // touching the flag.
        if (Interlocked.CompareExchange(ref pending, 1, 0) != 0)
            throw new IOException("Ya hay una mano pendiente. Esperá a que termine de guardarse.");
        try
        {
            cancellation.ThrowIfCancellationRequested();
            var name = await Output();
            var start = await Status(name);
            await CheckSettings(name);
            // The buffer must already hold Before seconds; at 100000 ms with Before 120 the
            // message says 20 seconds are missing.
            if (start < Before * 1000)
                throw new IOException("El búfer todavía se está llenando. Faltan " + Math.Ceiling(Before - start / 1000.0) + " segundos para disponer de los " + Before + " anteriores.");
            // Remembered so the poll below can tell a new file from the last one saved.
            var previous = S(await request("GetLastReplayBufferReplay", null), "savedReplayPath");
            for (var second = After; second > 0; second--)
            {
                progress?.Invoke(second);
                await delay(TimeSpan.FromSeconds(1), cancellation);
                // A duration below the starting one means the buffer restarted during the
                // countdown.
                if (await Status(name) < start)
                    throw new IOException("El búfer se reinició durante la reacción. No se guardó un clip incompleto.");
            }
            cancellation.ThrowIfCancellationRequested();
            await CheckSettings(name);
            // With After 10 and a start of 130000 ms, the same output must now report at least
            // 139000 ms.
            if (await Output() != name || await Status(name) < start + Math.Max(0, After - 1) * 1000L)
                throw new IOException("Cambió el búfer mientras se guardaba la mano.");
            // Progress 0 marks that the save request is about to go out.
            progress?.Invoke(0);
            // The save is requested once. Polling runs up to 40 times at 500 ms for a fully
            // qualified path that differs, ignoring case, from the previous one and passes exists.
            await request("SaveReplayBuffer", null);
            for (var attempt = 0; attempt < 40; attempt++)
            {
                cancellation.ThrowIfCancellationRequested();
                var last = S(await request("GetLastReplayBufferReplay", null), "savedReplayPath");
                if (last.Length > 0 && !string.Equals(last, previous, StringComparison.OrdinalIgnoreCase)
                    && Path.IsPathFullyQualified(last) && exists(last)) return last;
                await delay(TimeSpan.FromMilliseconds(500), cancellation);
            }
            throw new IOException("OBS recibió la orden, pero no confirmó un archivo nuevo. Revisá la carpeta de grabaciones de OBS; no se repitió la orden de guardado.");
        }
        finally
        {
            // Cleared on every exit, including cancellation and errors.
            Interlocked.Exchange(ref pending, 0);
        }
    }

    /// <summary>
    /// Falls back to the default value when the stored one is empty, as ProfileSetting inside
    /// ApplyDuration does.
    /// </summary>
    private async Task<string> Setting(string category, string name)
    {
        var value = await request("GetProfileParameter", new { parameterCategory = category, parameterName = name });
        var stored = S(value, "parameterValue");
        return stored.Length > 0 ? stored : S(value, "defaultParameterValue");
    }

}
