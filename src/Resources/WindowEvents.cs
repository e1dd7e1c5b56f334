using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Tells the bridge loop to rescan at once when a window is created, destroyed, shown, hidden,
/// moved or renamed, so automatic mode reacts to tables opening and closing.
/// </summary>
public static class WindowEvents
{
    delegate void WinEventProc(IntPtr hook, uint type, IntPtr window, int objectId, int child, uint thread, uint time);
    [DllImport("user32.dll")] static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr module, WinEventProc proc, uint process, uint thread, uint flags);
    // Kept in a field so the collector does not free the callback while the hook is set.
    static WinEventProc proc;
    static volatile bool changed = true;

    public static void Start()
    {
        if (proc != null) return;
        proc = delegate(IntPtr hook, uint type, IntPtr window, int objectId, int child, uint thread, uint time) { if (objectId == 0) changed = true; };
        // Out-of-context events arrive through a message loop, which this thread runs so the
        // bridge loop can sleep. 0x8000-0x800C: object create to name change; 2: skip own process.
        Thread pump = new Thread(delegate() { SetWinEventHook(0x8000, 0x800C, IntPtr.Zero, proc, 0, 0, 2); Application.Run(); });
        pump.IsBackground = true;
        pump.Start();
    }

    public static bool TakeChanged()
    {
        bool value = changed;
        changed = false;
        return value;
    }
}
