using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Swallows mouse clicks on a table for a short time after the engine moved it, so a click aimed
/// at what was there before does not act on the table that just arrived.
/// </summary>
public static class ClickGuard
{
    delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);
    [DllImport("user32.dll")] static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint thread);
    [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
    [DllImport("kernel32.dll")] static extern IntPtr GetModuleHandle(string name);
    struct Shield { public int Left, Top, Right, Bottom; public DateTime Until; }
    static readonly List<Shield> shields = new List<Shield>();
    static HookProc proc;
    static IntPtr hook;
    public static volatile bool Enabled;

    public static void Start()
    {
        if (proc != null) return;
        proc = Filter;
        // A low-level hook is called on the thread that set it; its own message loop keeps the
        // mouse responsive while the bridge loop sleeps. 14 = WH_MOUSE_LL.
        Thread pump = new Thread(delegate() { hook = SetWindowsHookEx(14, proc, GetModuleHandle(null), 0); Application.Run(); });
        pump.IsBackground = true;
        pump.Start();
    }

    public static void Protect(int left, int top, int right, int bottom, int milliseconds)
    {
        lock (shields) shields.Add(new Shield { Left = left, Top = top, Right = right, Bottom = bottom, Until = DateTime.UtcNow.AddMilliseconds(milliseconds) });
    }

    static IntPtr Filter(int code, IntPtr message, IntPtr data)
    {
        int kind = message.ToInt32();
        // 0x201-0x209: left, right and middle button down, up and double click.
        if (code >= 0 && Enabled && kind >= 0x201 && kind <= 0x209)
        {
            int x = Marshal.ReadInt32(data), y = Marshal.ReadInt32(data, 4);
            lock (shields)
            {
                shields.RemoveAll(delegate(Shield s) { return s.Until < DateTime.UtcNow; });
                foreach (Shield s in shields) if (x >= s.Left && x < s.Right && y >= s.Top && y < s.Bottom) return (IntPtr)1;
            }
        }
        return CallNextHookEx(hook, code, message, data);
    }
}
