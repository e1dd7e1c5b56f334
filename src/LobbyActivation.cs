/*
 * Restores a window given by its handle if it is minimized or hidden, waits for that to take
 * effect, then tries to bring it to the foreground and reports whether it got there.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;

/// <summary>Brings the existing lobby window forward.</summary>
public static class LobbyActivation
{
    [DllImport("user32.dll")] private static extern bool IsWindow(nint handle);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint handle);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint handle);
    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(nint handle, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint handle);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();

    public static async Task<bool> Show(nint handle)
    {
        if (!IsWindow(handle)) return false;
        if (IsIconic(handle) || !IsWindowVisible(handle))
        {
            // Requesting restore before foreground activation lets Windows complete the transition
            // from any minimized position.
            ShowWindowAsync(handle, IsIconic(handle) ? 9 : 5); // SW_RESTORE / SW_SHOW
            // Polls up to ten times at 50 ms, about half a second in all, stopping early once the
            // window is restored and visible, or returning false if it was destroyed.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                await Task.Delay(50);
                if (!IsWindow(handle)) return false;
                if (!IsIconic(handle) && IsWindowVisible(handle)) break;
            }
        }
        if (IsIconic(handle) || !IsWindow(handle)) return false;
        SetForegroundWindow(handle);
        // SetForegroundWindow can be refused, so success is judged by which window is in the
        // foreground afterwards.
        return GetForegroundWindow() == handle;
    }
}
