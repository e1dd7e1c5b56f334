/*
 * Holds one placement record made of plain settable values with defaults. Copy creates a separate
 * instance with every property carried over, so later edits to the copy leave the source
 * unchanged.
 */
using System.Windows;

public sealed class LayoutSlot
{
    public bool LockAspect { get; set; } = true;
    public double MinWidth { get; set; }
    public double MinHeight { get; set; }
    public string Room { get; set; } = "";
    public double Ratio { get; set; } = 1.4;
    public double FrameW { get; set; }
    public double FrameH { get; set; }
    public string Monitor { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; } = 0.30;
    public double Height { get; set; } = 0.40;
    public LayoutSlot Copy() => new()
    {
        LockAspect = LockAspect,
        MinWidth = MinWidth,
        MinHeight = MinHeight,
        Room = Room,
        Ratio = Ratio,
        FrameW = FrameW,
        FrameH = FrameH,
        Monitor = Monitor,
        X = X,
        Y = Y,
        Width = Width,
        Height = Height
    };
}
