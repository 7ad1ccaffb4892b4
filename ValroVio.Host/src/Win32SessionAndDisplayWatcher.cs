using System.Runtime.InteropServices;

namespace ValroVio.Host;

public static partial class Program
{
    /// <summary>
    /// Hidden top-level window on its own thread that turns WM_DISPLAYCHANGE, session lock/unlock
    /// (WTSRegisterSessionNotification) and wallpaper changes (WM_SETTINGCHANGE) into the capture
    /// loop's pending flags and wakes it. A message-only window would miss these broadcasts.
    /// </summary>
    private sealed class Win32SessionAndDisplayWatcher : IDisposable
    {
        private const uint WM_DESTROY = 0x0002;
        private const uint WM_CLOSE = 0x0010;
        private const uint WM_SETTINGCHANGE = 0x001A;
        private const uint WM_DISPLAYCHANGE = 0x007E;
        private const uint WM_WTSSESSION_CHANGE = 0x02B1;
        private const int WTS_SESSION_LOCK = 7;
        private const int WTS_SESSION_UNLOCK = 8;
        private const uint SPI_SETDESKWALLPAPER = 0x0014;
        private const uint NOTIFY_FOR_THIS_SESSION = 0;
        private const uint NOTIFY_FOR_ALL_SESSIONS = 1;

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
        [DllImport("user32.dll")] private static extern int GetMessageW(out MSG msg, nint hWnd, uint min, uint max);
        [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
        [DllImport("user32.dll")] private static extern nint DispatchMessageW(ref MSG msg);
        [DllImport("user32.dll")] private static extern bool PostMessageW(nint hWnd, uint msg, nint wParam, nint lParam);
        [DllImport("user32.dll")] private static extern void PostQuitMessage(int exitCode);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string? name);
        [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSRegisterSessionNotification(nint hWnd, uint flags);
        [DllImport("wtsapi32.dll")] private static extern bool WTSUnRegisterSessionNotification(nint hWnd);

        // Held in a field so the delegate handed to Win32 is not collected while the window lives.
        private readonly WndProc _wndProc;
        private readonly Thread _thread;
        private readonly ManualResetEventSlim _created = new(false);
        private nint _hwnd;

        /// <summary>
        /// Returns once the window exists or after 5 s, whichever comes first. A timed-out wait is
        /// ignored, so _hwnd may still be 0 here, and Dispose then posts nothing.
        /// </summary>
        public Win32SessionAndDisplayWatcher()
        {
            // Must be assigned before the thread starts, because Run turns this delegate into the
            // class's window procedure.
            _wndProc = OnMessage;
            _thread = new Thread(Run) { IsBackground = true, Name = "ValroVio session/display watcher" };
            _thread.Start();
            _created.Wait(TimeSpan.FromSeconds(5));
        }

        private void Run()
        {
            var className = "ValroVioSessionWatcher_" + Environment.ProcessId;
            var wc = new WNDCLASSEXW
            {
                cbSize = Marshal.SizeOf<WNDCLASSEXW>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
                hInstance = GetModuleHandleW(null),
                lpszClassName = className,
            };
            // Each failure path sets _created so the constructor stops waiting at once. _hwnd
            // stays 0, so Dispose only joins the already finished thread.
            if (RegisterClassExW(ref wc) == 0)
            {
                HostLog.Warn($"[Watcher] RegisterClassEx failed err={Marshal.GetLastWin32Error()}");
                _created.Set();
                return;
            }
            // A never-shown top-level window (no WS_VISIBLE) still receives broadcasts.
            _hwnd = CreateWindowExW(0, className, "ValroVio Watcher", 0, 0, 0, 0, 0, 0, 0, wc.hInstance, 0);
            if (_hwnd == 0)
            {
                HostLog.Warn($"[Watcher] CreateWindowEx failed err={Marshal.GetLastWin32Error()}");
                _created.Set();
                return;
            }
            // A failed registration is only logged. Display and wallpaper messages still arrive;
            // only lock and unlock are lost.
            if (!WTSRegisterSessionNotification(_hwnd, _useServiceConfig ? NOTIFY_FOR_ALL_SESSIONS : NOTIFY_FOR_THIS_SESSION))
                HostLog.Warn($"[Watcher] WTSRegisterSessionNotification failed err={Marshal.GetLastWin32Error()}");
            // Set only after _hwnd and the session registration are in place, so the constructor
            // sees a fully set-up window.
            _created.Set();

            // GetMessageW returns 0 for WM_QUIT and -1 on error. Both end the loop and the thread.
            while (GetMessageW(out var msg, 0, 0, 0) > 0)
            {
                TranslateMessage(ref msg);
                DispatchMessageW(ref msg);
            }
        }

        /// <summary>
        /// Runs on the watcher thread. The capture loop runs on another thread, so flags are set
        /// with Interlocked before CaptureWakeEvent wakes it.
        /// </summary>
        private nint OnMessage(nint hWnd, uint msg, nint wParam, nint lParam)
        {
            switch (msg)
            {
                case WM_DISPLAYCHANGE:
                    // lParam holds the width in its low word and the height in its high word. For
                    // example, 0x04380780 logs 1920x1080.
                    HostLog.Info($"[Watcher] WM_DISPLAYCHANGE {(int)lParam & 0xFFFF}x{((int)lParam >> 16) & 0xFFFF}");
                    Interlocked.Exchange(ref _pendingDisplayChange, 1);
                    CaptureWakeEvent.Set();
                    break;
                case WM_WTSSESSION_CHANGE:
                    if ((int)wParam == WTS_SESSION_LOCK)
                    {
                        HandleNonServiceLockStateChanged(true, "WTS_SESSION_LOCK");
                        CaptureWakeEvent.Set();
                    }
                    else if ((int)wParam == WTS_SESSION_UNLOCK)
                    {
                        // The flag is raised before the wake, so the woken capture loop already
                        // sees the unlock.
                        Interlocked.Exchange(ref _pendingSessionUnlock, 1);
                        HandleNonServiceLockStateChanged(false, "WTS_SESSION_UNLOCK");
                        CaptureWakeEvent.Set();
                    }
                    break;
                case WM_SETTINGCHANGE:
                    // For WM_SETTINGCHANGE, wParam is the SPI_ action. All other setting changes
                    // fall through to DefWindowProcW.
                    if ((uint)wParam == SPI_SETDESKWALLPAPER)
                    {
                        RefreshWallpaperForConnectedViewers();
                        CaptureWakeEvent.Set();
                    }
                    break;
                case WM_CLOSE:
                    // Unregister while the handle is still valid; DestroyWindow then sends
                    // WM_DESTROY.
                    WTSUnRegisterSessionNotification(hWnd);
                    DestroyWindow(hWnd);
                    return 0;
                case WM_DESTROY:
                    // Posts WM_QUIT, which ends the GetMessageW loop in Run.
                    PostQuitMessage(0);
                    return 0;
            }
            return DefWindowProcW(hWnd, msg, wParam, lParam);
        }

        public void Dispose()
        {
            // Teardown is posted rather than called directly, because DestroyWindow only works on
            // the thread that created the window.
            if (_hwnd != 0) PostMessageW(_hwnd, WM_CLOSE, 0, 0);
            // The join is bounded. The thread is a background thread, so it cannot hold the
            // process open if it is still running.
            _thread.Join(TimeSpan.FromSeconds(2));
            _created.Dispose();
        }
    }
}
