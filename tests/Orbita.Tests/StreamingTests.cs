/*
 * Checks stream moments taken from broadcast status, study capture tags, filters and deletion,
 * video import, older mosaic settings and replay-second limits. Moments are grouped in runs inside
 * a StreamMomentBook, and a run's offset shifts both exported and review times. The file tests
 * each use a fresh temp folder from Folder.
 */
using System.Text.Json;
using Orbita;

public class StreamingTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 1, 20, 0, 10, TimeSpan.Zero);

    static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "orbita-streaming-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void MomentsMarkFromObsStatusAndExportWithRunOffset()
    {
        // outputDuration is in milliseconds, so 90000 becomes the Original 00:01:30 in the export.
        var status = JsonDocument.Parse("{\"outputActive\":true,\"outputReconnecting\":false,\"outputDuration\":90000}").RootElement;
        var book = new StreamMomentBook { BeforeSeconds = 30 };
        var run = StreamMomentRules.Add(book, "OBS", StreamMomentRules.FromObs(status, Now));
        // A second sample of the same broadcast joins the run; a jump back starts a new one.
        Assert.Same(run, StreamMomentRules.Add(book, "OBS", new StreamMomentTime(95000, Now.AddSeconds(5), "")));
        Assert.NotSame(run, StreamMomentRules.Add(book, "OBS", new StreamMomentTime(1000, Now.AddSeconds(6), "")));
        // An offset of −100 s puts the 90 s and 95 s moments before zero. Both video and review
        // times then show 00:00:00 instead of going negative.
        run.OffsetSeconds = -100;
        run.Moments[0].Note = "River dudoso";
        var text = StreamMomentRules.Export(run);
        Assert.Contains("Video 00:00:00 · Revisar desde 00:00:00 · Original 00:01:30\nRiver dudoso", text.Replace("\r", ""));
        Assert.Contains("Video 00:00:00 · Revisar desde 00:00:00 · Original 00:01:35", text);
        run.OffsetSeconds = 10;
        // With offset +10 and BeforeSeconds 30, the review point is 90000 + 10000 − 30000 = 70000
        // ms.
        Assert.Equal(70000, StreamMomentRules.Review(run, run.Moments[0]));
        // An inactive output, a reconnecting one, and one with only a timecode and no
        // outputDuration are all refused.
        foreach (var bad in new[] { "{\"outputActive\":false,\"outputDuration\":1}", "{\"outputActive\":true,\"outputReconnecting\":true,\"outputDuration\":1}", "{\"outputActive\":true,\"outputTimecode\":\"00:01:30.000\"}" })
        {
            Assert.Throws<IOException>(() => StreamMomentRules.FromObs(JsonDocument.Parse(bad).RootElement, Now));
        }
    }

    [Fact]
    public void StudyFilterAndTagToggle()
    {
        var entry = new StudyCapture { Room = "GG", Title = "Mesa 7", SessionId = "s1" };
        // River toggled twice is gone and Otra is not added, leaving Flop, and the entry ends up
        // Marked.
        StudyRules.ToggleTag(entry, "River");
        StudyRules.ToggleTag(entry, "Flop");
        StudyRules.ToggleTag(entry, "River");
        StudyRules.ToggleTag(entry, "Otra");
        Assert.Equal(new[] { "Flop" }, entry.Tags);
        Assert.True(entry.Marked);
        // The arguments are tag, state, text and session. "mesa" finds "Mesa 7" regardless of
        // case, Todas as the tag passes any tag, and an empty text or session passes.
        Assert.True(StudyRules.Matches(entry, "Flop", "Marcadas", "mesa", "s1"));
        Assert.False(StudyRules.Matches(entry, "Turn", "Todas", "", ""));
        Assert.False(StudyRules.Matches(entry, "Todas", "Revisadas", "", ""));
        Assert.False(StudyRules.Matches(entry, "Todas", "Todas", "", "s2"));
    }

    [Fact]
    public void StudyDeletionRemovesCaptureWhoseFileIsMissing()
    {
        var folder = Folder();
        var store = Path.Combine(folder, "orbita-estudio.json");
        var gone = new StudyCapture { Id = "a", File = Path.Combine(folder, "gone.png") };
        var kept = new StudyCapture { Id = "b", File = Path.Combine(folder, "kept.png") };
        var shared = new StudyCapture { Id = "c", File = kept.File };
        // A record without a file must not block the deletion of the others.
        var empty = new StudyCapture { Id = "d" };
        // Only kept.png exists. Record a is removed with nothing recycled for its missing file.
        // Record b, whose file c also uses, stays and gives the one error, and the store is
        // rewritten with a backup.
        File.WriteAllBytes(kept.File, [1]);
        var recycled = new List<string>();
        var result = StudyDeletion.Delete(store, [gone, kept, shared, empty], new HashSet<string> { "a", "b" }, recycled.Add);
        Assert.Equal(new[] { "a" }, result.RemovedIds);
        Assert.Empty(recycled);
        Assert.Single(result.Errors);
        Assert.True(result.Saved && File.Exists(result.Backup));
        Assert.Equal(new[] { "b", "c", "d" }, JsonSerializer.Deserialize<List<StudyCapture>>(File.ReadAllText(store))!.Select(x => x.Id));
    }

    [Fact]
    public async Task VideoImportCopiesUnderNewNameAndRefusesOtherFiles()
    {
        var folder = Folder();
        var source = Path.Combine(folder, "mano.MP4");
        File.WriteAllBytes(source, [1, 2, 3, 4]);
        // Importing the same source twice gives two names under Videos, each a byte copy, and the
        // source remains. Upper-case .MP4 is accepted and .txt is refused.
        var first = await VideoLibrary.Import(folder, source);
        var second = await VideoLibrary.Import(folder, source);
        Assert.NotEqual(first, second);
        Assert.Equal(Path.Combine(folder, "Videos"), Path.GetDirectoryName(first));
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(first));
        Assert.True(File.Exists(source));
        File.WriteAllBytes(Path.Combine(folder, "nota.txt"), [1]);
        await Assert.ThrowsAsync<IOException>(() => VideoLibrary.Import(folder, Path.Combine(folder, "nota.txt")));
    }

    [Fact]
    public void MosaicSettingsReadOlderCamelCaseFiles()
    {
        var current = Path.Combine(Folder(), "current.json");
        var token = Guid.NewGuid().ToString("N");
        // camelCase names from older files still bind, so gap 8 reads back as Gap.
        File.WriteAllText(current, "{\"layoutVersion\":2,\"profiles\":[{\"token\":\"" + token + "\",\"count\":4,\"gap\":8,\"prepared\":true}]}");
        Assert.Equal(8, Orbita.Services.MosaicRules.Load(current).Profiles.Single().Gap);
    }

    // The study panel's replay-buffer fields: the history needs 15–600 s, the reaction may be blank (0).
    [Fact]
    public void ReplaySecondsKeepTheirRangesAndOnlyReactionMayBeBlank()
    {
        var configuration = OrbitaConfiguration.Current;
        // Input is trimmed. History refuses blank and 14, and 61 is past the reaction field's
        // range.
        Assert.Equal(120, configuration.ValidateReplaySeconds(configuration.ReplayHistoryUnit, " 120 "));
        Assert.Equal(0, configuration.ValidateReplaySeconds(configuration.ReplayReactionUnit, "", allowBlank: true));
        Assert.Throws<IOException>(() => configuration.ValidateReplaySeconds(configuration.ReplayHistoryUnit, ""));
        Assert.Throws<IOException>(() => configuration.ValidateReplaySeconds(configuration.ReplayHistoryUnit, "14"));
        Assert.Throws<IOException>(() => configuration.ValidateReplaySeconds(configuration.ReplayReactionUnit, "61", allowBlank: true));
    }
}
