using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace ValroVio.Host;

/// <summary>
/// Switches a host monitor to the display mode nearest the viewer's screen and puts it back.
/// Modes are applied dynamically (not written to the registry), so restoring re-applies the
/// registry mode, which is also what Windows shows after a reboot.
/// </summary>
public sealed class WindowsDisplayModeManager
{
    private const int ENUM_CURRENT_SETTINGS = -1;
    private const int DISP_CHANGE_SUCCESSFUL = 0;
    private const uint DM_BITSPERPEL = 0x40000, DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000, DM_DISPLAYFREQUENCY = 0x400000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODEW
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public uint dmFields;
        public int dmPositionX, dmPositionY;
        public uint dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public uint dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplaySettingsW(string deviceName, int modeNum, ref DEVMODEW devMode);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int ChangeDisplaySettingsExW(string deviceName, ref DEVMODEW devMode, nint hwnd, uint flags, nint param);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeDisplaySettingsExW")]
    private static extern int ResetDisplaySettingsExW(string deviceName, nint devMode, nint hwnd, uint flags, nint param);

    private readonly object _lock = new();
    /// <summary>Mode each changed monitor had before its first change.</summary>
    private readonly Dictionary<string, (uint Width, uint Height)> _originals = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// If the closest mode is already the current one, nothing is recorded, so a later
    /// RestoreOriginal for this display is a no-op.
    /// </summary>
    public JsonObject MatchResolution(string displayName, int width, int height)
    {
        lock (_lock)
        {
            var current = NewDevMode();
            if (!EnumDisplaySettingsW(displayName, ENUM_CURRENT_SETTINGS, ref current))
                return Status(false, 0, 0, false, "无法读取远端显示器当前分辨率");

            var best = FindClosestMode(displayName, current, width, height);
            // A zero or negative width or height filters out every mode, so this also covers bad
            // requests.
            if (best is not { } mode)
                return Status(false, (int)current.dmPelsWidth, (int)current.dmPelsHeight, false, $"远端显示器不支持接近 {width}×{height} 的分辨率");
            if (mode.dmPelsWidth == current.dmPelsWidth && mode.dmPelsHeight == current.dmPelsHeight)
                return Status(true, (int)mode.dmPelsWidth, (int)mode.dmPelsHeight, false, null);

            // TryAdd keeps the size from before the first change, even across repeated matches.
            // The entry is added before the change is tried, so it stays even when the change
            // fails.
            _originals.TryAdd(displayName, (current.dmPelsWidth, current.dmPelsHeight));
            // The enumerated mode keeps its own colour depth and refresh rate, and these flags
            // make ChangeDisplaySettingsEx apply them along with the size.
            mode.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_BITSPERPEL | DM_DISPLAYFREQUENCY;
            // Flags 0 changes the mode for now only; the registry mode stays as it was.
            var rc = ChangeDisplaySettingsExW(displayName, ref mode, 0, 0, 0);
            if (rc != DISP_CHANGE_SUCCESSFUL)
            {
                HostLog.Warn($"[Display] ChangeDisplaySettingsEx({displayName}, {mode.dmPelsWidth}x{mode.dmPelsHeight}) failed rc={rc}");
                return Status(false, (int)current.dmPelsWidth, (int)current.dmPelsHeight, false, $"切换分辨率失败 (rc={rc})");
            }
            HostLog.Info($"[Display] {displayName} {current.dmPelsWidth}x{current.dmPelsHeight} -> {mode.dmPelsWidth}x{mode.dmPelsHeight}@{mode.dmDisplayFrequency}Hz (requested {width}x{height})");
            return Status(true, (int)mode.dmPelsWidth, (int)mode.dmPelsHeight, false, null);
        }
    }

    public JsonObject RestoreOriginal(string displayName)
    {
        lock (_lock)
        {
            // An unknown or already restored display reports success with restored=true and a size
            // of 0x0.
            if (!_originals.Remove(displayName, out var original))
                return Status(true, 0, 0, true, null);
            // A null DEVMODE with flags 0 re-applies the registry mode, whatever sizes were
            // matched in between.
            var rc = ResetDisplaySettingsExW(displayName, 0, 0, 0, 0);
            if (rc != DISP_CHANGE_SUCCESSFUL)
            {
                HostLog.Warn($"[Display] Restoring {displayName} failed rc={rc}");
                return Status(false, 0, 0, false, $"还原分辨率失败 (rc={rc})");
            }
            HostLog.Info($"[Display] {displayName} restored (was {original.Width}x{original.Height} before the session)");
            return Status(true, (int)original.Width, (int)original.Height, true, null);
        }
    }

    public void RestoreAll()
    {
        List<string> changed;
        // The keys are copied under the lock because RestoreOriginal removes entries, and the live
        // key collection cannot be enumerated while that happens.
        lock (_lock) changed = _originals.Keys.ToList();
        foreach (var name in changed) RestoreOriginal(name);
    }

    /// <summary>
    /// Exact size first; otherwise the largest mode that fits inside the requested size with the
    /// nearest aspect ratio. Colour depth is kept and the highest refresh rate wins ties.
    /// </summary>
    private static DEVMODEW? FindClosestMode(string displayName, DEVMODEW current, int width, int height)
    {
        DEVMODEW? best = null;
        double bestScore = double.MaxValue;
        var targetAspect = (double)width / height;
        var mode = NewDevMode();
        for (var i = 0; EnumDisplaySettingsW(displayName, i, ref mode); i++)
        {
            if (mode.dmBitsPerPel != current.dmBitsPerPel || mode.dmPelsWidth > width || mode.dmPelsHeight > height) continue;
            var aspectError = Math.Abs((double)mode.dmPelsWidth / mode.dmPelsHeight - targetAspect);
            var areaShortfall = 1.0 - (double)mode.dmPelsWidth * mode.dmPelsHeight / ((double)width * height);
            // The exact size scores about 0, the lowest possible. For a 1920x1200 request (aspect
            // 1.6), 1920x1080 scores 0.178*4 + 0.1 = 0.81, while 1680x1050 scores 0 + 0.234 = 0.23
            // and wins. The frequency term, about 0.0001 for 144 Hz, only breaks ties.
            var score = aspectError * 4 + areaShortfall - mode.dmDisplayFrequency / 1_000_000.0;
            if (score < bestScore)
            {
                bestScore = score;
                best = mode;
            }
            // Each call starts from a fresh struct with dmSize set, and no fields are left over
            // from the previous mode.
            mode = NewDevMode();
        }
        return best;
    }

    private static DEVMODEW NewDevMode() => new()
    {
        dmDeviceName = string.Empty,
        dmFormName = string.Empty,
        dmSize = (ushort)Marshal.SizeOf<DEVMODEW>(),
    };

    private static JsonObject Status(bool success, int width, int height, bool restored, string? message)
    {
        var obj = new JsonObject
        {
            ["success"] = success,
            ["width"] = width,
            ["height"] = height,
            ["restored"] = restored,
        };
        if (message is not null) obj["message"] = message;
        return obj;
    }
}
