/*
 * Computes where each table's video goes on the streaming program's canvas and stores those
 * layouts as JSON. A profile holds one mosaic's settings, and Load rejects two profiles with the
 * same Count. MosaicRules offers three layouts: a uniform grid (Cells), one large cell above a row
 * of thumbnails (FocusCells), and rows sized from each source's aspect ratio (Packed). Packed
 * calls Cells first, and Cells hands focus profiles to FocusCells, so the same checks run
 * whichever entry point is used. Load and Save persist the settings, and Load resets older files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Orbita.Services;

public sealed class StreamMosaicProfile
{
    /// <summary>
    /// Scene and Source use the first 12 characters of the token, and Load rejects any token that
    /// is not a GUID in "N" format, so it always has 32 characters.
    /// </summary>
    public string Token { get; set; } = Guid.NewGuid().ToString("N");
    public int Count { get; set; } = 4;
    public int Columns { get; set; } = 2;
    public int Gap { get; set; }
    /// <summary>
    /// Maps a layout position to a slot. MosaicRules.Order uses it only when it is a full
    /// permutation of 0..Count-1.
    /// </summary>
    public int[] Order { get; set; } = Array.Empty<int>();
    public bool FocusLayout { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    /// <summary>
    /// A Width or Height of 0 means the area stretches from X or Y to the edge of the canvas.
    /// </summary>
    public int Width { get; set; }
    public int Height { get; set; }
    public int CanvasWidth { get; set; } = 1920;
    public int CanvasHeight { get; set; } = 1080;
    public bool Prepared { get; set; }
    public bool ProvisionalSizes { get; set; }
    public bool Showing { get; set; }
    public bool IndividualWasVisible { get; set; }
    public string[] Windows { get; set; } = Array.Empty<string>();
    public double[] SourceWidths { get; set; } = Array.Empty<double>();
    public double[] SourceHeights { get; set; } = Array.Empty<double>();
    public MosaicCell PreparedArea { get; set; } = new(0, 0, 0, 0);
    public string TargetScene { get; set; } = "";
    public string Scene => TargetScene.Length > 0 ? TargetScene : "Órbita · Mosaico " + Count + " [" + Token[..12] + "]";
    public string Individual { get; set; } = "";
    public string IndividualItem { get; set; } = "";
    public MosaicCell[] LastCells { get; set; } = Array.Empty<MosaicCell>();
    /// <summary>
    /// The slot number is zero-based, but the name shows slot + 1. IsSource matches the fixed
    /// prefix of this name.
    /// </summary>
    public string Source(int slot) => "Órbita Mosaico [" + Token[..12] + "] · Mesa " + (slot + 1);
}

public sealed class StreamMosaicSettings
{
    public int LayoutVersion { get; set; } = 2;
    public string PreviousScene { get; set; } = "";
    public List<StreamMosaicProfile> Profiles { get; set; } = new();
}

public sealed record MosaicCell(double X, double Y, double Width, double Height);

public static class MosaicRules
{
    /// <summary>
    /// Falls back to the identity order when Order is missing, the wrong length, has repeats or is
    /// out of range. For example, Count 4 with [0,2,2,3] has only 3 distinct values and gives
    /// [0,1,2,3].
    /// </summary>
    public static int[] Order(StreamMosaicProfile p) =>
        p.Order is null || p.Order.Length != p.Count || p.Order.Distinct().Count() != p.Count ||
        !p.Order.All(i => i >= 0 && i < p.Count)
            ? Enumerable.Range(0, p.Count).ToArray()
            : p.Order;
    public static MosaicCell[] FocusCells(StreamMosaicProfile p, int width, int height)
    {
        if (p.Count is < 2 or > 6 || width is < 64 or > 16384 || height is < 64 or > 16384 ||
            p.Gap is < 0 or > 200 || p.X < 0 || p.Y < 0)
            throw new IOException("Revisá cantidad, separación y tamaño del lienzo.");
        var w = p.Width == 0 ? width - p.X : p.Width;
        var h = p.Height == 0 ? height - p.Y : p.Height;
        if (w < 128 || h < 128 || p.X + w > width || p.Y + h > height)
            throw new IOException("El área debe entrar en el lienzo y medir al menos 128 × 128.");
        // The large cell takes 76% of the height left after one gap. For h = 1080 and Gap = 10:
        // primary = 813.2 and footer = 256.8.
        var primary = (h - p.Gap) * .76;
        var footer = h - p.Gap - primary;
        // The remaining Count - 1 thumbnails share the width, with gaps between them. For w =
        // 1920, Gap 10 and Count 4: (1920 - 20) / 3 ≈ 633.3.
        var small = (w - (p.Count - 2) * p.Gap) / (double)(p.Count - 1);
        if (small < 32 || footer < 24) throw new IOException("El área es muy pequeña para estas miniaturas.");
        var cells = new List<MosaicCell> { new(p.X, p.Y, w, primary) };
        for (var i = 0; i < p.Count - 1; i++)
            cells.Add(new(p.X + i * (small + p.Gap), p.Y + primary + p.Gap, small, footer));
        var r = new MosaicCell[p.Count]; var o = Order(p);
        // Position s goes to slot o[s]. With Order [2,0,1,3], slot 2 gets the large cell.
        for (var s = 0; s < p.Count; s++) r[o[s]] = cells[s]; return r;
    }
    public static bool IsSource(string name) => name.StartsWith("Órbita Mosaico [", StringComparison.Ordinal);
    public static MosaicCell[] Cells(StreamMosaicProfile p, int width, int height)
    {
        if (p.FocusLayout) return FocusCells(p, width, height);
        var validCount = p.Count is 2 or 4 or 6;
        // Unlike the focus layout, the grid allows only 2, 4 or 6 cells, and Columns must divide
        // Count evenly.
        if (!validCount || p.Columns < 1 || p.Columns > p.Count || p.Count % p.Columns != 0 ||
            width is < 64 or > 16384 || height is < 64 or > 16384 || p.Gap is < 0 or > 200 ||
            p.X < 0 || p.Y < 0)
            throw new IOException("Revisá cantidad, columnas, separación y tamaño del lienzo.");
        var rows = p.Count / p.Columns;
        var w = p.Width == 0 ? width - p.X : p.Width;
        var h = p.Height == 0 ? height - p.Y : p.Height;
        if (w < 64 || h < 64 || p.X + w > width || p.Y + h > height)
            throw new IOException("El área del mosaico debe entrar en el lienzo del programa de transmisión.");
        var cw = (w - (p.Columns - 1) * p.Gap) / (double)p.Columns;
        var ch = (h - (rows - 1) * p.Gap) / (double)rows;
        if (cw < 32 || ch < 32) throw new IOException("El área es muy pequeña para esa separación.");
        // Cells are filled row by row and ignore Order. For Count 4, Columns 2, a 1920×1080 area
        // and no gap, cell 3 is at (960, 540) and measures 960×540.
        return Enumerable.Range(0, p.Count).Select(i =>
            new MosaicCell(p.X + (i % p.Columns) * (cw + p.Gap), p.Y + (i / p.Columns) * (ch + p.Gap), cw, ch)).ToArray();
    }
    public static MosaicCell[] Packed(StreamMosaicProfile p, int width, int height, double[] aspects)
    {
        // Runs the grid checks even though the grid cells are thrown away for non-focus profiles.
        var fixedCells = Cells(p, width, height);
        if (p.FocusLayout) return fixedCells;
        if (aspects.Length != p.Count || aspects.Any(a => !double.IsFinite(a) || a <= 0))
            throw new IOException("No se pudo obtener la proporción de cada mesa.");
        var rows = p.Count / p.Columns;
        double w = p.Width == 0 ? width - p.X : p.Width;
        double h = p.Height == 0 ? height - p.Y : p.Height;
        // A row's width in units of cell height is the sum of its aspect ratios, and the widest
        // row limits the shared height.
        var unitsPerRow = Enumerable.Range(0, rows).Max(r => aspects.Skip(r * p.Columns).Take(p.Columns).Sum());
        // Example: aspects [16/9, 16/9, 4/3, 4/3] in 2 columns give 3.556 units. In a 1920×1080
        // area with no gap, min(540, 1920/3.556) = 540.
        var cellH = Math.Min((h - (rows - 1) * p.Gap) / rows, (w - (p.Columns - 1) * p.Gap) / unitsPerRow);
        if (cellH < 16) throw new IOException("El área es muy pequeña para las mesas elegidas.");
        var cells = new List<MosaicCell>();
        for (var r = 0; r < rows; r++)
        {
            // Every row starts at X, so narrower rows leave empty space on their right.
            var x = (double)p.X;
            for (var c = 0; c < p.Columns; c++)
            {
                var cw = cellH * aspects[r * p.Columns + c];
                cells.Add(new MosaicCell(x, p.Y + r * (cellH + p.Gap), cw, cellH));
                x += cw + p.Gap;
            }
        }
        return cells.ToArray();
    }
    public static StreamMosaicSettings Load(string path)
    {
        // A missing file gives defaults with LayoutVersion 2, so no reset is needed.
        if (!File.Exists(path)) return new();
        // Older files were written in camelCase, so names are matched without case.
        var s = JsonSerializer.Deserialize<StreamMosaicSettings>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new IOException("Configuración vacía.");
        if (s.Profiles is null || s.Profiles.Any(p => p is null || !Guid.TryParseExact(p.Token, "N", out _) ||
            (p.FocusLayout ? p.Count is < 2 or > 6 : p.Count is not (2 or 4 or 6))) ||
            s.Profiles.GroupBy(p => p.Count).Any(g => g.Count() > 1))
            throw new IOException("Configuración de mosaico inválida.");
        // The file is read again because deserialization leaves the default of 2 when
        // LayoutVersion is absent. Only the raw JSON shows whether it was written.
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var version = doc.RootElement.EnumerateObject().FirstOrDefault(x => string.Equals(x.Name, "LayoutVersion", StringComparison.OrdinalIgnoreCase)).Value;
        // For files without a version, or with one below 2, the gap and prepared/scene state are
        // cleared. The new version is set only in memory until Save is called.
        if (version.ValueKind != JsonValueKind.Number || version.GetInt32() < 2)
        {
            foreach (var p in s.Profiles)
            {
                p.Gap = 0;
                p.Prepared = false;
                p.TargetScene = "";
                p.Showing = false;
            }
            s.LayoutVersion = 2;
        }
        return s;
    }
    public static void Save(string path, StreamMosaicSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        try
        {
            // The data is written to a temporary file first. The current file is kept as
            // ".previous" and then replaced by a move.
            File.WriteAllText(tmp, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            if (File.Exists(path)) File.Copy(path, path + ".previous", true);
            File.Move(tmp, path, true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
