/*
 * Reads and writes a gzip-compressed JSON hand book, and imports GG and CoinPoker text hand
 * histories from a TXT file or a ZIP of TXT files. Import builds an id-keyed dictionary from the
 * book's hands and passes it, together with a running byte total, to Read for each text source.
 * Read splits the text into hands, skips ids already seen, parses the rest and fills the report.
 * New records go only into the report and that dictionary; the book itself is not changed here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

public static class HandAnalysisStore
{
    public static HandAnalysisBook Load(string path)
    {
        if (!File.Exists(path)) return new HandAnalysisBook();
        using var source = File.OpenRead(path);
        using var gzip = new GZipStream(source, CompressionMode.Decompress);
        var book = JsonSerializer.Deserialize<HandAnalysisBook>(gzip) ?? throw new InvalidDataException("Historial vacío");
        // Ids must be unique because Import builds a dictionary keyed by id, and duplicate keys
        // would make that step throw.
        if (book.Version != 1 || book.Hands.Select(h => h.Id).Distinct().Count() != book.Hands.Count)
            throw new InvalidDataException("Historial de manos no válido");
        return book;
    }

    public static void Save(string path, HandAnalysisBook book)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Se escribe completo y luego se reemplaza para no dejar un JSON comprimido roto si la aplicación se cierra.
        string tmp = path + ".tmp";
        using (var target = File.Create(tmp))
        using (var gzip = new GZipStream(target, CompressionLevel.Optimal))
            JsonSerializer.Serialize(gzip, book);
        // The previous file is kept as a .bak copy before the temporary file replaces it.
        if (File.Exists(path)) File.Copy(path, path + ".bak", true);
        File.Move(tmp, path, true);
    }

    public static HandAnalysisImport Import(string path, HandAnalysisBook book)
    {
        var report = new HandAnalysisImport();
        // Hands added during this import go into this same dictionary, so a hand repeated in later
        // entries of the same upload also counts as a duplicate.
        var known = book.Hands.ToDictionary(h => h.Id);
        long total = 0;
        if (Path.GetExtension(path).Equals(".txt", StringComparison.OrdinalIgnoreCase))
        {
            var file = new FileInfo(path);
            Read(file.OpenRead(), file.Length, file.Name, report, known, ref total);
        }
        else if (Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(path);
            if (zip.Entries.Count > 20000) throw new InvalidDataException("Demasiados archivos en el ZIP.");
            // Entries with an empty name are folders and are skipped.
            foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
            {
                if (!entry.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) report.Issues.Add(entry.Name + ": se esperan historiales TXT de GG o CoinPoker.");
                else Read(entry.Open(), entry.Length, entry.Name, report, known, ref total);
            }
        }
        else throw new InvalidDataException("Elegí un archivo TXT o ZIP de historiales.");
        return report;
    }

    private static void Read(Stream stream, long length, string name, HandAnalysisImport report, Dictionary<string, HandAnalysisRecord> known, ref long total)
    {
        using (stream)
        {
            // The total grows only when the per-file check passes. For example, nine 30 MB files
            // reach 270 MB, so the ninth throws.
            if (length > 32 * 1024 * 1024 || (total += length) > 256 * 1024 * 1024) throw new InvalidDataException("Hasta 32 MB por TXT y 256 MB por carga.");
            using var reader = new StreamReader(stream, Encoding.UTF8, true);
            // The lookahead keeps each header at the start of its chunk, and the filter drops any
            // text before the first header.
            var chunks = Regex.Split(reader.ReadToEnd(), @"(?=^(?:Poker Hand #|CoinPoker Hand #))", RegexOptions.Multiline)
                .Where(t => t.StartsWith("Poker Hand #") || t.StartsWith("CoinPoker Hand #")).ToArray();
            if (chunks.Length == 0) { report.Issues.Add(name + ": no contiene manos compatibles de GG o CoinPoker."); return; }
            // Hand IDs are room-local, so keep the room prefix to avoid collisions.
            foreach (string raw in chunks)
            {
                var text = raw.Trim();
                bool coin = text.StartsWith("CoinPoker Hand #");
                // The id is the text between the '#' and the first colon.
                var idMatch = Regex.Match(text, @"^(?:Poker Hand #|CoinPoker Hand #)([^:]+):");
                if (!idMatch.Success) { report.Issues.Add(name + ": mano sin ID."); continue; }
                string id = (coin ? "COIN:" : "GG:") + idMatch.Groups[1].Value;
                // Carriage returns are removed so that CRLF and LF copies of the same hand are not
                // reported as different.
                if (known.TryGetValue(id, out var previous)) { report.Duplicates++; if (previous.Raw.Replace("\r", "") != text.Replace("\r", "")) report.Issues.Add(id + ": contenido diferente; se conservó la mano anterior."); continue; }
                HandAnalysisRecord record;
                try { record = HandAnalysisEngine.Parse(text); }
                catch (Exception ex) when (ex is InvalidDataException or FormatException or OverflowException) { record = new HandAnalysisRecord { Id = id, Raw = text, Exclusion = "No analizada: " + ex.Message }; report.Issues.Add(id + ": " + ex.Message); }
                known.Add(id, record);
                if (record.Exclusion.Length > 0) report.Discarded++; else report.Added.Add(record);
            }
        }
    }
}
