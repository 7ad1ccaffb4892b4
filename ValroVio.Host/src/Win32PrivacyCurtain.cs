using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ValroVio.Host;

/// <summary>
/// Privacy screen: an opaque, click-through, topmost black window over the whole virtual desktop
/// on the user's Default desktop, excluded from screen capture (WDA_EXCLUDEFROMCAPTURE, Windows 10
/// 2004+), so people at the host see black while the viewer still sees and controls the desktop.
/// The local pointer is hidden while it is up.
/// </summary>
public static class Win32PrivacyCurtain
{
    private const uint WS_POPUP = 0x80000000;
    private const uint WS_EX_TOPMOST = 0x00000008, WS_EX_TRANSPARENT = 0x00000020, WS_EX_TOOLWINDOW = 0x00000080;
    private const uint WS_EX_LAYERED = 0x00080000, WS_EX_NOACTIVATE = 0x08000000;
    private const uint LWA_ALPHA = 0x2;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    private const int SW_SHOWNOACTIVATE = 4;
    private const uint SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;
    private const uint WM_CLOSE = 0x0010, WM_DESTROY = 0x0002;
    private const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;
    private const int BLACK_BRUSH = 4;
    private const uint DesktopAccess = 0x01FF;
    private static readonly nint HWND_TOPMOST = -1;

    private delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEXW
    {
        public int cbSize; public uint style; public nint lpfnWndProc; public int cbClsExtra; public int cbWndExtra;
        public nint hInstance; public nint hIcon; public nint hCursor; public nint hbrBackground;
        public string? lpszMenuName; public string lpszClassName; public nint hIconSm;
    }
    [StructLayout(LayoutKind.Sequential)] private struct MSG { public nint hwnd; public uint message; public nint wParam; public nint lParam; public uint time; public int x; public int y; }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern ushort RegisterClassExW(ref WNDCLASSEXW wc);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(uint exStyle, string className, string windowName, uint style, int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] private static extern nint DefWindowProcW(nint hWnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int cmd);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetLayeredWindowAttributes(nint hWnd, uint key, byte alpha, uint flags);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowDisplayAffinity(nint hWnd, uint affinity);
    [DllImport("user32.dll")] private static extern int GetMessageW(out MSG msg, nint hWnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern nint DispatchMessageW(ref MSG msg);
    [DllImport("user32.dll")] private static extern bool PostMessageW(nint hWnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern void PostQuitMessage(int exitCode);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern nint OpenDesktopW(string name, uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetThreadDesktop(nint hDesktop);
    [DllImport("gdi32.dll")] private static extern nint GetStockObject(int obj);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string? name);

    private static readonly object Sync = new();
    private static readonly WndProc CurtainProc = OnMessage;
    private static Thread? _thread;
    private static nint _hwnd;

    public static bool IsEnabled => _hwnd != 0;

    /// <summary>Capture exclusion needs Windows 10 2004 (build 19041) or later.</summary>
    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041);

    public static (bool Supported, string? Reason) SetEnabled(bool enabled)
    {
        if (!IsSupported)
            return (false, "当前系统不支持防窥黑屏（需要 Windows 10 2004 或更高版本）");
        lock (Sync)
        {
            if (!enabled)
            {
                Close();
                Win32LocalCursorHider.Restore(IsSystemProcess(), "privacyOff");
                return (true, null);
            }
            if (_hwnd != 0) return (true, null);

            string? error = null;
            using var ready = new ManualResetEventSlim(false);
            _thread = new Thread(() => RunCurtain(ready, e => error = e)) { IsBackground = true, Name = "ValroVio privacy curtain" };
            _thread.Start();
            ready.Wait(TimeSpan.FromSeconds(5));
            if (_hwnd == 0)
                return (false, error ?? "防窥黑屏窗口创建失败");
            Win32LocalCursorHider.Hide();
            return (true, null);
        }
    }

    /// <summary>Re-covers the desktop after the lock screen: geometry may have changed and the pointer scheme been reloaded.</summary>
    public static void RefreshAfterUnlock()
    {
        lock (Sync)
        {
            if (_hwnd == 0) return;
            PlaceOverVirtualScreen(_hwnd);
            Win32LocalCursorHider.Hide();
        }
    }

    private static void RunCurtain(ManualResetEventSlim ready, Action<string> fail)
    {
        // The curtain belongs on the user's desktop even when the host thread started elsewhere.
        var desk = OpenDesktopW("Default", 0, false, DesktopAccess);
        if (desk != 0) SetThreadDesktop(desk);

        var className = "ValroVioPrivacyCurtain_" + Environment.ProcessId;
        var wc = new WNDCLASSEXW
        {
            cbSize = Marshal.SizeOf<WNDCLASSEXW>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(CurtainProc),
            hInstance = GetModuleHandleW(null),
            hbrBackground = GetStockObject(BLACK_BRUSH),
            lpszClassName = className,
        };
        // Registering again after an earlier curtain fails with "class exists", which is fine.
        RegisterClassExW(ref wc);
        var hwnd = CreateWindowExW(
            WS_EX_TOPMOST | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_LAYERED | WS_EX_NOACTIVATE,
            className, "ValroVio Privacy", WS_POPUP, 0, 0, 0, 0, 0, 0, wc.hInstance, 0);
        if (hwnd == 0)
        {
            fail($"防窥黑屏窗口创建失败 (err={Marshal.GetLastWin32Error()})");
            ready.Set();
            return;
        }
        if (!SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE))
        {
            // Without capture exclusion the viewer would see only black, so the curtain is refused.
            fail($"系统拒绝将防窥窗口排除在采集之外 (err={Marshal.GetLastWin32Error()})");
            DestroyWindow(hwnd);
            ready.Set();
            return;
        }
        SetLayeredWindowAttributes(hwnd, 0, 255, LWA_ALPHA);
        PlaceOverVirtualScreen(hwnd);
        ShowWindow(hwnd, SW_SHOWNOACTIVATE);
        _hwnd = hwnd;
        ready.Set();

        while (GetMessageW(out var msg, 0, 0, 0) > 0)
            DispatchMessageW(ref msg);
    }

    private static void PlaceOverVirtualScreen(nint hwnd) =>
        SetWindowPos(hwnd, HWND_TOPMOST,
            GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_YVIRTUALSCREEN),
            GetSystemMetrics(SM_CXVIRTUALSCREEN), GetSystemMetrics(SM_CYVIRTUALSCREEN),
            SWP_NOACTIVATE | SWP_SHOWWINDOW);

    private static void Close()
    {
        var hwnd = _hwnd;
        if (hwnd == 0) return;
        _hwnd = 0;
        PostMessageW(hwnd, WM_CLOSE, 0, 0);
        _thread?.Join(TimeSpan.FromSeconds(2));
        _thread = null;
    }

    private static nint OnMessage(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case WM_CLOSE:
                DestroyWindow(hWnd);
                return 0;
            case WM_DESTROY:
                PostQuitMessage(0);
                return 0;
        }
        return DefWindowProcW(hWnd, msg, wParam, lParam);
    }

    private static bool IsSystemProcess()
    {
        using var id = WindowsIdentity.GetCurrent();
        return id.IsSystem;
    }
}
