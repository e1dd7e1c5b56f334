using System.Runtime.InteropServices;

// Win32 and DWM calls on poker table windows, shared by the window, the lobby design editor and
// the mosaic.
public class MesaWindow { public IntPtr Handle; public int Pid; public override string ToString() => Title; public string Title = "", Room = ""; }
public class MesaNative
{
    public delegate bool EnumProc(IntPtr h, IntPtr p);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr p);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, System.Text.StringBuilder s, int n);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out int pid);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] public static extern bool GetClientRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int height, uint flags);
    [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] public static extern int SetCurrentProcessExplicitAppUserModelID(string id);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr h, int attribute, out RECT rect, int size);
    [DllImport("user32.dll", CharSet = CharSet.Auto)] private static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, IntPtr w, IntPtr l, uint flags, uint timeout, out IntPtr result);
    public struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] public struct WINDOWPOS { public IntPtr hwnd, hwndInsertAfter; public int x, y, cx, cy; public uint flags; }
    public const uint SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_NOSENDCHANGING = 0x400;
    public static MesaWindow[] List(bool includeUntitled = false)
    {
        var found = new List<MesaWindow>();
        EnumWindows((IntPtr h, IntPtr p) =>
        {
            var sb = new System.Text.StringBuilder(1024); GetWindowText(h, sb, sb.Capacity);
            int pid; GetWindowThreadProcessId(h, out pid);
            RECT r; GetWindowRect(h, out r);
            // Untitled windows count only when requested and at least 200x120, which keeps tiny
            // helper windows out. Invisible windows are always skipped.
            if (IsWindowVisible(h) && (sb.Length > 0 || (includeUntitled && r.Right - r.Left >= 200 && r.Bottom - r.Top >= 120))) found.Add(new MesaWindow { Handle = h, Title = sb.ToString(), Pid = pid });
            return true;
        }, IntPtr.Zero);
        return found.ToArray();
    }
    public static RECT MinimumVisible(IntPtr h)
    {
        IntPtr buffer = Marshal.AllocHGlobal(40);
        try
        {
            // The buffer is zeroed first so fields the window leaves untouched read as zero rather
            // than leftover memory.
            for (int i = 0; i < 40; i += 4) Marshal.WriteInt32(buffer, i, 0);
            // Message 36 is WM_GETMINMAXINFO; the 40-byte buffer holds the MINMAXINFO structure,
            // and flag 2 (SMTO_ABORTIFHUNG) with a 200 ms timeout keeps a hung table window from
            // blocking the caller. On failure or timeout an all-zero RECT is returned, so callers
            // get no minimum.
            if (SendMessageTimeout(h, 36, IntPtr.Zero, buffer, 2, 200, out _) == IntPtr.Zero) return new RECT();
            // Offsets 24 and 28 are ptMinTrackSize.x and .y, the smallest outer size the window
            // accepts.
            int minWidth = Marshal.ReadInt32(buffer, 24), minHeight = Marshal.ReadInt32(buffer, 28);
            GetWindowRect(h, out RECT outer); RECT visible = VisibleRect(h);
            // The minimum is for the outer window, so the invisible frame (outer size minus DWM
            // visible size) is subtracted to express it in visible pixels. For example, a
            // 500-pixel minimum with 1016 outer and 1000 visible gives 484. The result is clamped
            // at zero and only Right and Bottom are set, so it is a size, not a position.
            return new RECT { Right = Math.Max(0, minWidth - ((outer.Right - outer.Left) - (visible.Right - visible.Left))), Bottom = Math.Max(0, minHeight - ((outer.Bottom - outer.Top) - (visible.Bottom - visible.Top))) };
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
    /// <summary>
    /// Attribute 9 is DWMWA_EXTENDED_FRAME_BOUNDS, which excludes the invisible resize border. If
    /// DWM fails or reports an empty rect, the plain window rect is used instead.
    /// </summary>
    public static RECT VisibleRect(IntPtr h) { RECT r; if (DwmGetWindowAttribute(h, 9, out r, Marshal.SizeOf(typeof(RECT))) == 0 && r.Right > r.Left && r.Bottom > r.Top) return r; GetWindowRect(h, out r); return r; }
}
public class MesaPreview
{
    [DllImport("dwmapi.dll")] private static extern int DwmRegisterThumbnail(IntPtr dest, IntPtr source, out IntPtr thumb);
    [StructLayout(LayoutKind.Sequential)] private struct PROPS { public uint Flags; public MesaNative.RECT Destination, Source; public byte Opacity; [MarshalAs(UnmanagedType.Bool)] public bool Visible, ClientOnly; }
    [DllImport("dwmapi.dll")] private static extern int DwmUpdateThumbnailProperties(IntPtr thumb, ref PROPS props);
    [StructLayout(LayoutKind.Sequential)] public struct SIZE { public int Width, Height; }
    [DllImport("dwmapi.dll")] private static extern int DwmQueryThumbnailSourceSize(IntPtr thumb, out SIZE size);
    [DllImport("dwmapi.dll")] public static extern int DwmUnregisterThumbnail(IntPtr thumb);
    /// <summary>
    /// Returns IntPtr.Zero when DWM refuses registration; callers must check for it before calling
    /// Update.
    /// </summary>
    public static IntPtr Register(IntPtr dest, IntPtr source) { IntPtr t; return DwmRegisterThumbnail(dest, source, out t) == 0 ? t : IntPtr.Zero; }
    public static void Update(IntPtr t, System.Drawing.Rectangle dest, System.Drawing.Rectangle clip)
    {
        // Flags 0x1f set the destination, source, opacity, visibility and client-only fields
        // together. The thumbnail starts hidden and stays hidden if the size query fails or the
        // fitted image lies wholly outside clip.
        var p = new PROPS { Flags = 0x1f, Opacity = 255, ClientOnly = false, Visible = false };
        SIZE size;
        if (DwmQueryThumbnailSourceSize(t, out size) == 0 && size.Width > 0 && size.Height > 0)
        {
            // Uniform scale to fit the source inside dest while keeping its aspect ratio. For
            // example, a 1600x900 source in an 800x600 dest gives zoom 0.5, which draws 800x450,
            // centred with 75 pixels above and below.
            double zoom = Math.Min(dest.Width / (double)size.Width, dest.Height / (double)size.Height);
            int width = (int)(size.Width * zoom), height = (int)(size.Height * zoom);
            var source = new System.Drawing.Rectangle(dest.X + (dest.Width - width) / 2, dest.Y + (dest.Height - height) / 2, width, height);
            var visible = System.Drawing.Rectangle.Intersect(source, clip);
            // Only the part inside clip is drawn, so a preview scrolled partly out of view does
            // not paint over neighbouring controls.
            if (visible.Width > 0 && visible.Height > 0) { p.Visible = true; p.Destination = new MesaNative.RECT { Left = visible.Left, Top = visible.Top, Right = visible.Right, Bottom = visible.Bottom };
                // Maps the clipped destination back into source pixels. Left and top are
                // truncated, while right and bottom are rounded up and capped at the source size,
                // so the shown part never overruns the source.
                p.Source = new MesaNative.RECT { Left = (int)((visible.Left - source.Left) / zoom), Top = (int)((visible.Top - source.Top) / zoom), Right = Math.Min(size.Width, (int)Math.Ceiling((visible.Right - source.Left) / zoom)), Bottom = Math.Min(size.Height, (int)Math.Ceiling((visible.Bottom - source.Top) / zoom)) }; }
        }
        DwmUpdateThumbnailProperties(t, ref p);
    }
}
