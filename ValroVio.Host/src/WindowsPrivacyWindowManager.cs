using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace ValroVio.Host;

/// <summary>
/// Top-level windows a viewer can pick for single-window sharing, and the screen bounds used to
/// map that viewer's input onto the shared window.
/// </summary>
public static class WindowsPrivacyWindowManager
{
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TOOLWINDOW = 0x00000080;
    private const uint GW_OWNER = 4;
    private const int DWMWA_CLOAKED = 14;

    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc proc, nint lParam);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hWnd, out RECT rect);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint hWnd, uint cmd);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint hWnd, int index);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextW(nint hWnd, StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern int GetWindowTextLengthW(nint hWnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hWnd, int attr, out int value, int size);

    /// <summary>
    /// Returns false with all outputs zero for a zero handle, a destroyed or minimized window, or a
    /// rectangle with no area. The bounds are screen coordinates as GetWindowRect reports them,
    /// frame included.
    /// </summary>
    public static bool TryGetWindowBounds(nint hwnd, out int x, out int y, out int width, out int height)
    {
        x = y = width = height = 0;
        // Same rectangle the window capturer reads, so input lands where the viewer sees it.
        if (hwnd == 0 || !IsWindow(hwnd) || IsIconic(hwnd) || !GetWindowRect(hwnd, out var r)) return false;
        x = r.Left;
        y = r.Top;
        width = r.Right - r.Left;
        height = r.Bottom - r.Top;
        return width > 0 && height > 0;
    }

    /// <summary>
    /// Builds one JSON object per window that passes the filters. Windows owned by this process are
    /// skipped, and so is any window whose rectangle has no area.
    /// </summary>
    public static JsonArray ListShareableWindows()
    {
        var list = new JsonArray();
        var ownPid = (uint)Environment.ProcessId;
        // Process names are cached per pid, so several windows of one app cost a single process
        // lookup.
        var processNames = new Dictionary<uint, string>();
        EnumWindows((hwnd, _) =>
        {
            // Alt-Tab style filter: visible, unowned, not a tool window, not cloaked (hidden
            // UWP frames, other virtual desktops), with a title.
            if (!IsWindowVisible(hwnd) || GetWindow(hwnd, GW_OWNER) != 0) return true;
            if ((GetWindowLongPtr(hwnd, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0) return true;
            // If the DWM query fails, the window counts as not cloaked and stays in the list.
            if (DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out var cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
            var len = GetWindowTextLengthW(hwnd);
            if (len == 0) return true;
            GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == ownPid) return true;
            if (!GetWindowRect(hwnd, out var r) || r.Right - r.Left <= 0 || r.Bottom - r.Top <= 0) return true;

            // One extra slot for the terminating null. If the title grew after its length was
            // read, GetWindowTextW truncates it to fit.
            var title = new StringBuilder(len + 1);
            GetWindowTextW(hwnd, title, title.Capacity);
            if (!processNames.TryGetValue(pid, out var appName))
            {
                // A process that has exited or cannot be opened gets the name "App", and that
                // fallback is cached for the pid as well.
                try { using var p = Process.GetProcessById((int)pid); appName = p.ProcessName; }
                catch { appName = "App"; }
                processNames[pid] = appName;
            }
            list.Add(new JsonObject
            {
                ["windowID"] = (ulong)hwnd.ToInt64(),
                ["title"] = title.ToString(),
                ["appName"] = appName,
                ["width"] = r.Right - r.Left,
                ["height"] = r.Bottom - r.Top,
            });
            // Returning true keeps the enumeration going, and every filter above also returns
            // true, so no single window ends the walk early.
            return true;
        }, 0);
        return list;
    }
}
