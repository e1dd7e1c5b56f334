/*
 * Covers several pieces of app logic, each persisted as JSON. Stream markers take elapsed
 * broadcast time from OBS or Streamlabs status JSON and group it into runs by start time. They can
 * be exported as text and saved through a temp file that keeps a ".previous" copy. Study captures
 * are tagged and filtered. Deleting captures first backs up the whole register, then sends each
 * file through a caller-supplied recycle action, then rewrites the register. Toolbar options drop
 * unknown buttons on load and compute the bar width from the chosen buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;

namespace Orbita;

#region src/OrbitaAssistant/Domain/StreamMomentBook.cs

/// <summary>
/// Milliseconds is elapsed broadcast time, SampledUtc is when it was read, and Reference is a
/// user-facing text naming the source of the time.
/// </summary>
public sealed record StreamMomentTime(long Milliseconds, DateTimeOffset SampledUtc, string Reference);

public static class StreamMomentRules
{
    /// <summary>
    /// Negative input counts as zero and hours do not wrap at 24, so 3,723,000 ms gives "01:02:03"
    /// and 90 hours gives "90:00:00".
    /// </summary>
    public static string Time(long ms) => $"{Math.Max(0, ms) / 3600000:00}:{Math.Max(0, ms) / 60000 % 60:00}:{Math.Max(0, ms) / 1000 % 60:00}";
    /// <summary>
    /// The run's offset shifts every marker, and the result is clamped at zero: a marker at 10,000
    /// ms with an offset of -15 s gives max(0, -5,000) = 0.
    /// </summary>
    public static long Video(StreamMomentRun run, StreamMoment marker) => Math.Max(0, marker.Milliseconds + run.OffsetSeconds * 1000L);
    /// <summary>
    /// Steps back BeforeSeconds from the shifted position, clamped at zero: a video time of 60,000
    /// ms with 30 seconds before gives 30,000 ms.
    /// </summary>
    public static long Review(StreamMomentRun run, StreamMoment marker) => Math.Max(0, Video(run, marker) - marker.BeforeSeconds * 1000L);

    public static StreamMomentTime FromObs(JsonElement model, DateTimeOffset now)
    {
        // Marking needs an active output that is not reconnecting. It also needs an integer
        // duration between zero and 31,536,000,000 ms, which is 365 days. Otherwise an IOException
        // carries a message for the user.
        if (!model.TryGetProperty("outputActive", out var active) || active.ValueKind != JsonValueKind.True)
        {
            throw new IOException("No hay una transmisión activa. Iniciá el stream en OBS y volvé a marcar.");
        }

        if (model.TryGetProperty("outputReconnecting", out var retry) && retry.ValueKind == JsonValueKind.True)
        {
            throw new IOException("OBS está reconectando. Esperá a que vuelva la emisión antes de marcar.");
        }

        if (!model.TryGetProperty("outputDuration", out var duration) || !duration.TryGetInt64(out var ms) || ms < 0 || ms > 31_536_000_000)
        {
            throw new IOException("OBS no informó un tiempo válido de transmisión.");
        }

        return new StreamMomentTime(ms, now, "Tiempo de emisión informado por OBS");
    }

    public static StreamMomentTime FromStreamlabs(JsonElement model, DateTimeOffset now)
    {
        if (!model.TryGetProperty("streamingStatus", out var status) || status.GetString() != "live")
        {
            throw new IOException("Streamlabs no está emitiendo o está reconectando. Esperá a que la transmisión esté en vivo.");
        }
        // AssumeUniversal makes a timestamp with no offset count as UTC rather than local time.
        if (!model.TryGetProperty("streamingStatusTime", out var started) 
            || !DateTimeOffset.TryParse(started.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var start))
        {
            throw new IOException("Streamlabs no informó el inicio de su transmisión. No se guardó una marca aproximada.");
        }

        // Su API devuelve UTC sin Z.
        var ms = (now - start).TotalMilliseconds;
        // A start time later than now gives a negative span and is rejected, as is anything over a
        // year. The cast to long drops the fractional milliseconds.
        if (!double.IsFinite(ms) || ms < 0 || ms > 31_536_000_000D)
        {
            throw new IOException("El reloj de Streamlabs no es válido. Revisá la hora de Windows.");
        }
        return new StreamMomentTime((long)ms, now, "Tiempo desde el estado en vivo de Streamlabs; revisar tras reconexiones");
    }

    /// <summary>Al reconectar se elige otro segmento, pero se seleccionan los marcadores que pertenecen al mismo video.</summary>
    public static StreamMomentRun Add(StreamMomentBook book, string provider, StreamMomentTime sample, bool newSegment = false)
    {
        // The derived stream start is the same for every sample of one continuous broadcast:
        // sampled at T with 10,000 ms elapsed gives T minus 10 s. Runs whose start lies within 5
        // seconds of this value are treated as the same broadcast.
        var origin = sample.SampledUtc - TimeSpan.FromMilliseconds(sample.Milliseconds);
        var run = newSegment ? null : book.Runs.LastOrDefault(r => r.Provider == provider && Math.Abs((r.OriginUtc - origin).TotalSeconds) <= 5);
        // A sample up to 3 seconds earlier than the last marker is still accepted into the run.
        // For example, with a last marker at 50,000 ms, a new sample at 46,000 ms gives 49,000 <
        // 50,000 and opens a new run.
        if (run?.Moments.LastOrDefault() is { } last && sample.Milliseconds + 3000 < last.Milliseconds)
        {
            run = null;    // Un valor menor sólo ocurre si la cuenta ya no es continua.
        }

        if (run == null)
        {
            run = new StreamMomentRun { Provider = provider, OriginUtc = origin };
            book.Runs.Add(run);
        }
        // Each marker keeps its own copy of the book's lead time, clamped to 0–600 s, so changing
        // the book default later does not move existing markers.
        run.Moments.Add(new StreamMoment { MarkedUtc = sample.SampledUtc, Milliseconds = sample.Milliseconds, BeforeSeconds = Math.Clamp(book.BeforeSeconds, 0, 600) });
        return run;
    }

    /// <summary>
    /// For each marker it writes a blank line, then the shifted video time, the review start and
    /// the unshifted time, then the note.
    /// </summary>
    public static string Export(StreamMomentRun run)
    {
        var text = new StringBuilder("Órbita · Momentos del stream\n");
        text.AppendLine(run.ToString());
        text.AppendLine("Desfase aplicado al video: " + run.OffsetSeconds + " segundos. Hora original conservada.");
        foreach (var moment in run.Moments)
        {
            text.AppendLine();
            text.AppendLine("Video " + Time(Video(run, moment)) + " · Revisar desde " + Time(Review(run, moment)) + " · Original " + Time(moment.Milliseconds));
            text.AppendLine(moment.Note);
        }
        return text.ToString();
    }

    /// <summary>
    /// A missing file gives an empty book, and a file holding JSON null throws. A single invalid
    /// run or marker rejects the whole file, so nothing is partly loaded. Offsets must lie within
    /// ±86,400 s, and lead times within 0–600 s.
    /// </summary>
    public static StreamMomentBook Load(string path)
    {
        if (!File.Exists(path))
        {
            return new StreamMomentBook();
        }

        var book = JsonSerializer.Deserialize<StreamMomentBook>(File.ReadAllText(path))
            ?? throw new IOException("El archivo de momentos está vacío.");
        if (book.Runs == null || book.BeforeSeconds < 0 || book.BeforeSeconds > 600
            || book.Runs.Any(r => r == null || r.Id == null || r.Id.Length < 4 || r.Moments == null || r.OffsetSeconds < -86400 || r.OffsetSeconds > 86400
                || r.Moments.Any(m => m == null || m.Milliseconds < 0 || m.BeforeSeconds < 0 || m.BeforeSeconds > 600)))
        {
            throw new IOException("El archivo de momentos no es válido.");
        }
        return book;
    }

    /// <summary>
    /// The new content goes to ".tmp" as UTF-8 without a BOM, and the current file is copied to
    /// ".previous". Only then is the temp moved over the target. The finally block removes a
    /// leftover temp if any step threw.
    /// </summary>
    public static void Save(string path, StreamMomentBook book)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(book, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                File.Copy(path, path + ".previous", true);
            }

            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}

#endregion

#region src/OrbitaAssistant/Domain/OriginalStreamSetup.cs

public sealed class OriginalStreamSetup
{
    public int Step { get; set; }
    public bool Completed { get; set; }
    public bool Paused { get; set; }
}

#endregion

#region src/OrbitaAssistant/Domain/StudyLibrary.cs

/// <summary>
/// Id defaults to a 32-character hex GUID and Time to the local clock at creation.
/// </summary>
public sealed class StudyCapture
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset Time { get; set; } = DateTimeOffset.Now;
    public string File { get; set; } = "";
    public string Room { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>Separa clases y grupos al revisar la misma mesa en varios días.</summary>
    public string SessionId { get; set; } = "";
    public string Note { get; set; } = "";
    public string[] Tags { get; set; } = [];
    /// <summary>PNG rápido visible en vivo o miniatura estática para un video.</summary>
    public string Thumbnail { get; set; } = "";
    public string OriginalFile { get; set; } = "";
    /// <summary>
    /// Recomputed from File through VideoLibrary.Supported on each read and left out of the JSON.
    /// </summary>
    [JsonIgnore] public bool IsVideo => VideoLibrary.Supported(File);
    public bool Marked { get; set; }
    public bool Reviewed { get; set; }
}

public static class StudyRules
{
    /// <summary>
    /// Only these six tags can be toggled; Matches compares the tag filter against entry tags
    /// as-is.
    /// </summary>
    public static readonly string[] Tags = ["Preflop", "Flop", "Turn", "River", "ICM", "Bounty"];

    /// <summary>
    /// Tags outside the fixed list are ignored and leave Marked unchanged. For a valid tag, the
    /// array is replaced rather than changed in place. Marked is set even when the tag is removed.
    /// </summary>
    public static void ToggleTag(StudyCapture entry, string tag)
    {
        if (!Tags.Contains(tag))
        {
            return;
        }

        entry.Tags = entry.Tags.Contains(tag)
            ? entry.Tags.Where(x => x != tag).ToArray()
            : entry.Tags.Append(tag).ToArray();
        entry.Marked = true;
    }

    /// <summary>
    /// All four filters must pass. "Todas" turns off the tag or review filter, and an empty session
    /// or text turns off those filters. "Marcadas" excludes reviewed entries, and an unrecognised
    /// review value matches nothing. Text is searched case-insensitively in Room, Title and Note
    /// joined by spaces.
    /// </summary>
    public static bool Matches(StudyCapture entry, string tag, string review, string text, string session) =>
        (tag == "Todas" || entry.Tags.Contains(tag)) &&
        (review == "Todas" || (review == "Pendientes" && !entry.Reviewed) || (review == "Revisadas" && entry.Reviewed) || (review == "Marcadas" && entry.Marked && !entry.Reviewed)) &&
        (session.Length == 0 || entry.SessionId == session) &&
        (text.Length == 0 || (entry.Room + " " + entry.Title + " " + entry.Note).Contains(text, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Writes to a ".tmp" file, then moves it over the register. Unlike the marker save, it keeps
    /// no previous copy and creates no directory.
    /// </summary>
    public static void Save(string path, List<StudyCapture> records)
    {
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, path, true);
    }
}

/// <summary>
/// Saved is true only when nothing was selected or the register was rewritten. If the rewrite
/// fails, Remaining stays a copy of the input list and RemovedIds stays empty.
/// </summary>
public sealed class StudyDeletionResult
{
    public List<StudyCapture> Remaining { get; set; } = [];
    public string[] RemovedIds { get; set; } = [];
    public List<string> Errors { get; set; } = [];
    public string Backup { get; set; } = "";
    public bool Saved { get; set; }
}

/// <summary>Copia el estado completo antes de modificar el registro.</summary>
public static class StudyDeletion
{
    public static StudyDeletionResult Delete(string path, List<StudyCapture> records, ISet<string> selected, Action<string> recycle)
    {
        var result = new StudyDeletionResult { Remaining = [.. records] };
        // Duplicate Ids abort before any backup or file change, because removal works by Id and
        // could drop the wrong entry.
        if (records.GroupBy(x => x.Id).Any(g => g.Count() > 1))
        {
            throw new IOException("El registro tiene identificadores duplicados. No se borraron capturas.");
        }
        var doomed = records.Where(x => selected.Contains(x.Id)).ToArray();
        if (doomed.Length == 0)
        {
            result.Saved = true;
            return result;
        }

        // The backup sits beside the register. A millisecond timestamp plus eight GUID hex
        // characters keeps repeated deletions from overwriting each other.
        result.Backup = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "orbita-estudio-antes-de-borrar-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N")[..8] + ".json");
        StudyRules.Save(result.Backup, records);
        var removed = new HashSet<string>();
        // Captures sharing a file, compared case-insensitively, form one group, so that file is
        // recycled once. A failure anywhere in a group keeps all its entries.
        foreach (var group in doomed.GroupBy(x => x.File, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var file = Path.GetFullPath(group.Key);
                // Only absolute paths to PNG files or supported videos may be removed.
                if (!Path.IsPathFullyQualified(group.Key) || (!string.Equals(Path.GetExtension(file), ".png", StringComparison.OrdinalIgnoreCase)
                    && !VideoLibrary.Supported(file)))
                {
                    throw new IOException("Solo se pueden borrar imágenes PNG o videos de la biblioteca.");
                }
                if (Directory.Exists(file))
                {
                    throw new IOException("El destino no es un archivo de captura.");
                }
                // Entries with an empty File are skipped here, because Path.GetFullPath rejects an
                // empty string.
                if (records.Any(x => !selected.Contains(x.Id) && x.File.Length > 0 && string.Equals(Path.GetFullPath(x.File), file, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new IOException("Otra captura sin seleccionar usa el mismo archivo. Seleccioná ambas para borrarlo.");
                }
                // A file already gone still lets its entries leave the register.
                if (File.Exists(file))
                {
                    recycle(file);
                }
                foreach (var entry in group)
                {
                    removed.Add(entry.Id);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException or OperationCanceledException or System.ComponentModel.Win32Exception or NotSupportedException)
            {
                // The error keeps only the file name and the message, and the loop continues with
                // the next group.
                result.Errors.Add(Path.GetFileName(group.Key) + ": " + ex.Message);
            }
        }

        // Entries whose group failed or was never selected remain, and selected Ids absent from
        // the register are ignored.
        var remaining = records.Where(x => !removed.Contains(x.Id)).ToList();
        try
        {
            StudyRules.Save(path, remaining);
            result.Remaining = remaining;
            result.RemovedIds = [.. removed];
            result.Saved = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Recycled files cannot be restored from here, so the message tells the user they are
            // still in the Recycle Bin.
            result.Errors.Add("Los archivos enviados a la Papelera se conservan allí, pero no se pudo actualizar el registro: " + ex.Message);
        }
        return result;
    }
}

#endregion

#region src/OrbitaAssistant/Domain/ToolbarOptions.cs

public sealed class ToolbarPosition
{
    public double X { get; set; }
    public double Y { get; set; }
}

public sealed class ToolbarOptions
{
    /// <summary>
    /// The order here decides the order of buttons on the bar.
    /// </summary>
    public static readonly string[] Actions = ["capture", "live", "mosaic", "place", "more", "video"];
    public string[] Buttons { get; set; } = ["capture", "live", "mosaic", "place"];
    public bool SamePosition { get; set; } = true;
    public Dictionary<string, ToolbarPosition> Positions { get; set; } = new();
    /// <summary>
    /// A missing or unreadable file gives the default bar; keys no longer offered are dropped so
    /// the bar builds only known buttons.
    /// </summary>
    public static ToolbarOptions Load(string path)
    {
        try
        {
            var options = File.Exists(path) ? JsonSerializer.Deserialize<ToolbarOptions>(File.ReadAllText(path)) ?? new() : new();
            // Keeps this list's order and drops unknown names and duplicates: saved ["place",
            // "capture", "x"] becomes ["capture", "place"].
            options.Buttons = Actions.Where(options.Buttons.Contains).ToArray();
            options.Positions ??= new();
            return options;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentNullException)
        {
            return new();
        }
    }
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        // Unlike the marker save, this writes unindented JSON and keeps no ".previous" copy.
        File.WriteAllText(temporary, JsonSerializer.Serialize(this));
        File.Move(temporary, path, true);
    }
    /// <summary>
    /// With SamePosition, every room shares the "all" entry; otherwise each room has its own key.
    /// </summary>
    public string PositionKey(string room) => SamePosition ? "all" : "room:" + room;
    /// <summary>
    /// Adds 26 plus each button's width and a 4-pixel gap, then removes the last gap. The four
    /// default buttons give 26 + (74+104+74+64) + 16 − 4 = 354, or 300 when compact. An empty bar
    /// gives 26.
    /// </summary>
    public double Width(bool compact) => 26 + Buttons.Sum(b => (b == "live" ? compact ? 78 : 104 : b == "capture" ? compact ? 60 : 74 : b == "mosaic" ? compact ? 60 : 74 : 64) + 4) - (Buttons.Length > 0 ? 4 : 0);
}

#endregion
