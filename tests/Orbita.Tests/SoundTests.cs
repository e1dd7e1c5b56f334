/*
 * Checks the sound library in a per-test temp folder that Dispose removes: seeding a fresh folder,
 * upgrading a version-1 book, and copying audio in.
 */
using System.IO;

public class SoundTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "orbita-sounds-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    [Fact]
    public void AFreshFolderSeedsTheBundledClipsWithTheirOwnShortcuts()
    {
        var library = new SoundLibrary(folder);
        var book = library.Load();
        // A fresh folder gives 57 distinct clips, each bound and with its audio present. No
        // shortcut is repeated, and none is shared with the default actions or with Modifiers 7
        // and key 0x20.
        Assert.Equal(57, book.Clips.Select(c => c.Name).Distinct().Count());
        Assert.All(book.Clips, c => Assert.True(c.Shortcut.Key != 0 && File.Exists(library.AudioPath(c.File))));
        ShortcutRules.Validate(book.Clips.Select((c, i) => (c, i)).ToDictionary(p => p.i, p => p.c.Shortcut));
        var actions = ShortcutRules.Defaults().Values.Select(s => (s.Modifiers, s.Key)).Append((7u, 0x20u));
        Assert.Empty(book.Clips.Select(c => (c.Shortcut.Modifiers, c.Shortcut.Key)).Intersect(actions));
    }

    [Fact]
    public void AVersionOneBookKeepsTheUsersEditsAndRemovals()
    {
        var library = new SoundLibrary(folder);
        // The first 23 seeds of a separate folder, without seed-02, make 22 clips, with the first
        // one renamed and rebound.
        var clips = new SoundLibrary(Path.Combine(folder, "seeds")).Load().Clips.Take(23).Where(c => c.Id != "seed-02").ToList();
        clips[0].Name = "Mi aplauso";
        clips[0].Shortcut = new() { Modifiers = 7, Key = 0x58 };
        library.Save(new SoundBook { Version = 1, Master = .27, Clips = clips });
        var upgraded = library.Load();
        // The upgrade adds the 34 seeds past the first 23 but not the removed seed-02, giving 56,
        // and keeps the master volume and the edits.
        Assert.Equal((56, .27, "Mi aplauso"), (upgraded.Clips.Count, upgraded.Master, upgraded.Clips[0].Name));
        Assert.DoesNotContain(upgraded.Clips, c => c.Id == "seed-02");
        var bound = upgraded.Clips.Where(c => c.Shortcut.Key != 0).Select(c => (c.Shortcut.Modifiers, c.Shortcut.Key)).ToList();
        Assert.Equal(bound.Count, bound.Distinct().Count());
        // The book is current now, so a removed seed stays removed and 55 clips remain.
        upgraded.Clips.RemoveAll(c => c.Id == "seed-24");
        library.Save(upgraded);
        Assert.Equal(55, library.Load().Clips.Count);
    }

    [Fact]
    public void CopyAudioKeepsOneFileAndAudioPathStaysInTheFolder()
    {
        var library = new SoundLibrary(folder);
        string source = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
        File.WriteAllBytes(source, [1, 2, 3]);
        try
        {
            // Copying one source twice returns the same name and leaves one file, and a path that
            // climbs out of the folder throws.
            Assert.Equal(library.CopyAudio(source), library.CopyAudio(source));
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "audio")));
        }
        finally { File.Delete(source); }
        Assert.Throws<IOException>(() => library.AudioPath("../x"));
    }
}
