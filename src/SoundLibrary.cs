using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

public sealed class SoundClip
{
    /// <summary>
    /// Bundled clips keep their catalog id ("seed-01"); imported ones get a new unique id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    /// <summary>
    /// Path relative to the library folder, e.g. audio/35.mp3.
    /// </summary>
    public string File { get; set; } = "";
    public string Hash { get; set; } = "";
    public string Color { get; set; } = SoundLibrary.Colors[0];
    public double Volume { get; set; } = 1;
    /// <summary>
    /// Key 0 means the clip has no global shortcut.
    /// </summary>
    public ShortcutBinding Shortcut { get; set; } = new();
    public string Source { get; set; } = "";
}

public sealed class SoundBook
{
    /// <summary>
    /// 1 (or none) predates SeenSeeds, 2 has SeenSeeds, 3 is the current format.
    /// </summary>
    public int Version { get; set; }
    public double Master { get; set; } = .5;
    public bool Overlap { get; set; }
    /// <summary>
    /// Catalog ids already offered to the user, so a bundled clip the user removed is not added
    /// again on the next start.
    /// </summary>
    public List<string> SeenSeeds { get; set; } = [];
    public List<SoundClip> Clips { get; set; } = [];
}

public sealed class SoundLibrary
{
    /// <summary>
    /// Brushes for Violeta, Turquesa, Cobre, Rosa, Azul and Verde, in the order of the edit
    /// dialog's list.
    /// </summary>
    public static readonly string[] Colors = ["#6D4BC3", "#1F8A84", "#A85A32", "#B0457E", "#3460B8", "#2F8A4C"];

    // The bundled catalog is seed-01 to seed-58 without seed-35, which was retired as a duplicate.
    // Its audio ships as Orbita.Sounds.NN.mp3 and is copied to audio/NN.mp3 in the library.
    static readonly string[] SeedNames =
    [
        "Aplausos", "Redoble de tambor", "Campana de ring", "Bocina", "Risas", "Suspenso", "Error", "Victoria", "Derrota", "Ovación",
        "Grillos", "Sirena", "Trompeta triunfal", "Trombón triste", "Caja registradora", "Monedas", "Whoosh", "Golpe", "Explosión", "Latido",
        "Reloj", "Alarma", "Notificación", "Campanita", "Silbato", "Gong", "Platillo", "Abucheo", "Festejo", "Sorpresa",
        "Tensión", "Ding", "Boing", "Láser", "Pasos", "Puerta", "Viento", "Lluvia", "Trueno", "Fichas",
        "Barajar cartas", "All-in", "Crónica TV", "Gol", "Muchedumbre", "Beso", "Suspiro", "Bostezo", "Tos", "Aplauso lento",
        "Fanfarria", "Arpa mágica", "Cuenta regresiva", "Zumbido", "Pop", "Click", "Fin",
    ];
    const string RetiredSeed = "seed-35";
    readonly string folder;

    public SoundLibrary() : this(Path.Combine(AppContext.BaseDirectory, "Sonidos")) { }
    public SoundLibrary(string folder) => this.folder = Path.GetFullPath(folder);

    string BookPath => Path.Combine(folder, "biblioteca.json");

    static IEnumerable<SoundClip> Seeds() => SeedNames.Select((name, i) =>
    {
        int number = i < 34 ? i + 1 : i + 2;
        // Every bundled clip gets its own shortcut: Ctrl + Alt + Shift with A-Z, 0-9 and F1-F12,
        // then Ctrl + Alt with F1-F9. None of them is a table-action default or the stop-all key.
        uint key = i < 26 ? 0x41 + (uint)i : i < 36 ? 0x30 + (uint)(i - 26) : 0x70 + (uint)((i - 36) % 12);
        return new SoundClip { Id = $"seed-{number:00}", Name = name, File = Path.Combine("audio", $"{number:00}.mp3"), Shortcut = new() { Modifiers = i < 48 ? 7u : 3u, Key = key } };
    });

    /// <summary>
    /// Reads the library and adds the bundled clips the user has not been offered yet, after the
    /// user's own order. A read or parse error is thrown so that the caller keeps the file.
    /// </summary>
    public SoundBook Load()
    {
        var book = File.Exists(BookPath) ? JsonSerializer.Deserialize<SoundBook>(File.ReadAllText(BookPath)) ?? throw new IOException("La biblioteca de sonidos está vacía.") : new SoundBook { Version = 3 };
        // Version 1 shipped the first 23 clips and did not record which ones were offered.
        var seen = book.Version >= 2 ? book.SeenSeeds : Seeds().Take(23).Select(s => s.Id).ToList();
        book.Clips.RemoveAll(c => c.Id == RetiredSeed);
        foreach (var clip in Seeds())
        {
            if (seen.Contains(clip.Id) || book.Clips.Any(c => c.Id == clip.Id)) continue;
            // A combination the user already gave to another clip stays theirs; the new clip
            // starts without a shortcut.
            if (book.Clips.Any(c => c.Shortcut.Key == clip.Shortcut.Key && c.Shortcut.Modifiers == clip.Shortcut.Modifiers)) clip.Shortcut = new() { Key = 0 };
            book.Clips.Add(clip);
        }
        book.SeenSeeds = seen.Union(Seeds().Select(s => s.Id)).ToList();
        book.Version = 3;
        foreach (var clip in Seeds())
        {
            string path = AudioPath(clip.File);
            if (!book.Clips.Any(c => c.File == clip.File) || File.Exists(path)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var source = typeof(SoundLibrary).Assembly.GetManifestResourceStream("Orbita.Sounds." + Path.GetFileName(clip.File)) ?? throw new IOException("Falta el audio incluido " + clip.Name + ".");
            using (var target = File.Create(path + ".tmp")) source.CopyTo(target);
            File.Move(path + ".tmp", path, true);
        }
        return book;
    }

    public void Save(SoundBook book)
    {
        Directory.CreateDirectory(folder);
        // Written to a temporary file first, so a failed write leaves the previous library.
        File.WriteAllText(BookPath + ".tmp", JsonSerializer.Serialize(book, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(BookPath + ".tmp", BookPath, true);
    }

    /// <summary>
    /// The full path of a clip's audio. A path that leaves the library folder ("../x.mp3" or an
    /// absolute path from an edited file) is refused.
    /// </summary>
    public string AudioPath(string relative)
    {
        string path = Path.GetFullPath(Path.Combine(folder, relative));
        if (!path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("El audio está fuera de la carpeta de sonidos.");
        return path;
    }

    /// <summary>
    /// Copies an audio file into the library under its content hash, so importing the same audio
    /// twice gives the same path and keeps one copy.
    /// </summary>
    public (string RelativePath, string Hash) CopyAudio(string source)
    {
        string hash;
        using (var stream = File.OpenRead(source)) hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        string relative = Path.Combine("audio", hash + Path.GetExtension(source).ToLowerInvariant());
        string target = AudioPath(relative);
        if (!File.Exists(target))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target + ".tmp", true);
            File.Move(target + ".tmp", target, true);
        }
        return (relative, hash);
    }
}
