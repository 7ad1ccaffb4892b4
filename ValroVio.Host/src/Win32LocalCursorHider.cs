using System.Runtime.InteropServices;

namespace ValroVio.Host;

/// <summary>
/// Hides the host's own mouse pointer while the privacy curtain is up by replacing every system
/// cursor with a blank one, and puts the saved cursors back afterwards. A restore requested while
/// the secure desktop has input cannot reach the user's desktop, so it is deferred until the
/// Default desktop returns.
/// </summary>
public static class Win32LocalCursorHider
{
    private const uint SPI_SETCURSORS = 0x0057;
    // OCR_NORMAL, IBEAM, WAIT, CROSS, UP, SIZENWSE, SIZENESW, SIZEWE, SIZENS, SIZEALL, NO, HAND, APPSTARTING
    private static readonly uint[] SystemCursorIds =
        [32512, 32513, 32514, 32515, 32516, 32642, 32643, 32644, 32645, 32646, 32648, 32649, 32650];

    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetSystemCursor(nint hcur, uint id);
    [DllImport("user32.dll")] private static extern nint LoadCursorW(nint hInstance, nint cursorName);
    [DllImport("user32.dll")] private static extern nint CopyIcon(nint hIcon);
    [DllImport("user32.dll")] private static extern nint CreateCursor(nint hInst, int xHotSpot, int yHotSpot, int width, int height, byte[] andPlane, byte[] xorPlane);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SystemParametersInfoW(uint action, uint param, nint pvParam, uint winIni);

    private static readonly object Sync = new();
    private static readonly Dictionary<uint, nint> SavedCursors = new();
    private static bool _hidden;
    private static bool _restorePending;

    internal static void Hide()
    {
        lock (Sync)
        {
            _restorePending = false;
            foreach (var id in SystemCursorIds)
            {
                // The originals are copied once, before the first replacement, because
                // SetSystemCursor destroys the cursor it is given.
                if (!SavedCursors.ContainsKey(id))
                {
                    var copy = CopyIcon(LoadCursorW(0, (nint)id));
                    if (copy != 0) SavedCursors[id] = copy;
                }
                var andPlane = Enumerable.Repeat((byte)0xFF, 32 * 4).ToArray();
                var blank = CreateCursor(0, 0, 0, 32, 32, andPlane, new byte[32 * 4]);
                if (blank != 0) SetSystemCursor(blank, id);
            }
            _hidden = true;
        }
    }

    /// <summary>Restores the cursors now, or marks the restore pending while input is on a secure desktop.</summary>
    internal static bool Restore(bool serviceMode, string reason)
    {
        lock (Sync)
        {
            if (!_hidden) return true;
            if (Win32DesktopInterop.IsInputDesktopNonDefault(out var desk, out _))
            {
                _restorePending = true;
                HostLog.Info($"[Cursor] Local cursor restore deferred ({reason}, inputDesktop={desk})");
                return false;
            }
            foreach (var (id, saved) in SavedCursors)
                SetSystemCursor(saved, id);
            SavedCursors.Clear();
            // Outside service mode the user's own scheme (size, theme) is reloaded from HKCU; a
            // service's HKCU is the SYSTEM profile, so there the saved copies are the restore.
            if (!serviceMode) SystemParametersInfoW(SPI_SETCURSORS, 0, 0, 0);
            _hidden = false;
            _restorePending = false;
            HostLog.Info($"[Cursor] Local cursor restored ({reason})");
            return true;
        }
    }

    public static bool TryCompleteDeferredRestore(bool serviceMode, string reason)
    {
        lock (Sync)
        {
            if (!_restorePending) return false;
        }
        return Restore(serviceMode, reason);
    }
}
