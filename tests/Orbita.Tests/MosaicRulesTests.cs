/*
 * Checks how table cells are placed inside a profile's area on a 1920×1080 canvas, either packed
 * by aspect ratio or with one table enlarged.
 */
using Orbita.Services;

public class MosaicRulesTests
{
    static void Inside(MosaicCell c, double x, double y, double w, double h) =>
        Assert.True(c.X >= x && c.Y >= y && c.X + c.Width <= x + w + 1e-9 && c.Y + c.Height <= y + h + 1e-9, $"{c} fuera del área");

    [Fact]
    public void PackedWidestRowFillsTheAreaAndAnAreaOffTheCanvasIsRefused()
    {
        var profile = new StreamMosaicProfile { Count = 4, Columns = 2, Gap = 12, X = 100, Y = 50, Width = 1000, Height = 900 };
        var aspects = new[] { 1.4, 1.8, 1.6, 1.5 };
        var cells = MosaicRules.Packed(profile, 1920, 1080, aspects);
        // The widest row (1.4 + 1.8) fills the width exactly.
        Assert.Equal(1100, cells[1].X + cells[1].Width, 9);
        // Starting at x 100, a width of 1900 ends at 2000, past the canvas, so Packed throws.
        profile.Width = 1900;
        Assert.Throws<IOException>(() => MosaicRules.Packed(profile, 1920, 1080, aspects));
    }

    [Fact]
    public void FocusLayoutGivesFirstTableTheMainCell()
    {
        var profile = new StreamMosaicProfile { Count = 3, FocusLayout = true, Gap = 10, X = 0, Y = 0, Width = 1000, Height = 1010 };
        var cells = MosaicRules.Packed(profile, 1920, 1080, Array.Empty<double>());
        // The main cell is 760 tall, the gap of 10 follows, and the 240 left holds two cells of
        // (1000 − 10) / 2 = 495.
        Assert.Equal(new MosaicCell(0, 0, 1000, 760), cells[0]);
        Assert.All(cells.Skip(1), c => { Inside(c, 0, 770, 1000, 240); Assert.Equal(495, c.Width, 9); });
        // Order picks the table for the main cell, the one given 0, which is index 2 here.
        profile.Order = new[] { 2, 0, 1 };
        Assert.Equal(new MosaicCell(0, 0, 1000, 760), MosaicRules.Packed(profile, 1920, 1080, Array.Empty<double>())[2]);
    }
}
