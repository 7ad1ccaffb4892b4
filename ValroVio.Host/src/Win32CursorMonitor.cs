using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ValroVio.Protocol;

namespace ValroVio.Host;

/// <summary>
/// Reads the host's current pointer (GetCursorInfo/GetIconInfo) and turns each new cursor handle
/// into a CapturedCursorAsset: straight-alpha BGRA for compositing into video, PNG for viewers
/// that draw the cursor themselves. Assets are cached per handle, since handles are reused.
/// </summary>
public sealed class Win32CursorMonitor
{
    private const uint CURSOR_SHOWING = 0x1;
    private const uint DIB_RGB_COLORS = 0;

    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct CURSORINFO { public int cbSize; public uint flags; public nint hCursor; public POINT ptScreenPos; }
    [StructLayout(LayoutKind.Sequential)] private struct ICONINFO { public bool fIcon; public int xHotspot; public int yHotspot; public nint hbmMask; public nint hbmColor; }
    [StructLayout(LayoutKind.Sequential)] private struct BITMAP { public int bmType, bmWidth, bmHeight, bmWidthBytes; public ushort bmPlanes, bmBitsPixel; public nint bmBits; }
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize; public int biWidth; public int biHeight; public ushort biPlanes; public ushort biBitCount;
        public uint biCompression; public uint biSizeImage; public int biXPelsPerMeter; public int biYPelsPerMeter; public uint biClrUsed; public uint biClrImportant;
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool GetCursorInfo(ref CURSORINFO pci);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool GetIconInfo(nint hIcon, out ICONINFO info);
    [DllImport("user32.dll")] private static extern nint LoadCursorW(nint hInstance, nint cursorName);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hWnd, nint hDC);
    [DllImport("user32.dll")] private static extern uint GetDpiForSystem();
    [DllImport("gdi32.dll")] private static extern int GetObjectW(nint h, int size, out BITMAP bmp);
    [DllImport("gdi32.dll")] private static extern int GetBitmapBits(nint hbmp, int size, byte[] bits);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(nint hdc, nint hbm, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER bmi, uint usage);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint h);

    /// <summary>Standard system cursors and the hint name viewers map to a native cursor.</summary>
    private static readonly (int Id, string Hint)[] SystemCursors =
    [
        (32512, "arrow"), (32513, "iBeam"), (32514, "wait"), (32515, "crosshair"), (32516, "upArrow"),
        (32642, "resizeNWSE"), (32643, "resizeNESW"), (32644, "resizeLeftRight"), (32645, "resizeUpDown"),
        (32646, "resizeAll"), (32648, "operationNotAllowed"), (32649, "pointingHand"), (32650, "progress"),
        (32651, "help"),
    ];

    private readonly object _lock = new();
    private readonly Dictionary<nint, CapturedCursorAsset?> _assetCache = new();
    private nint _lastPolledHandle = -1;
    private bool _lastPolledHidden = true;

    public bool TryGetLiveCursorForCompositing(out CapturedCursorAsset? asset, out int x, out int y, out bool hidden)
    {
        asset = null; x = 0; y = 0; hidden = true;
        if (!TryReadCursor(out var info)) return false;
        x = info.ptScreenPos.X;
        y = info.ptScreenPos.Y;
        hidden = IsHidden(info);
        if (!hidden) asset = GetAsset(info.hCursor);
        return true;
    }

    /// <summary>The current shape for a viewer that just started, whether or not it changed.</summary>
    public (bool HasShape, bool Hidden, CapturedCursorAsset? Asset) CaptureCurrentForNewViewer()
    {
        if (!TryReadCursor(out var info)) return (false, false, null);
        if (IsHidden(info)) return (true, true, null);
        var asset = GetAsset(info.hCursor);
        return (asset is not null, false, asset);
    }

    /// <summary>Reports a change when the pointer was shown/hidden or its handle changed since the last poll.</summary>
    public (bool Changed, bool Hidden, CapturedCursorAsset? Asset) Poll()
    {
        if (!TryReadCursor(out var info)) return (false, _lastPolledHidden, null);
        var hidden = IsHidden(info);
        lock (_lock)
        {
            var changed = hidden != _lastPolledHidden || (!hidden && info.hCursor != _lastPolledHandle);
            _lastPolledHidden = hidden;
            if (!hidden) _lastPolledHandle = info.hCursor;
            if (!changed) return (false, hidden, null);
        }
        return (true, hidden, hidden ? null : GetAsset(info.hCursor));
    }

    private static bool TryReadCursor(out CURSORINFO info)
    {
        info = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
        return GetCursorInfo(ref info);
    }

    private static bool IsHidden(CURSORINFO info) => (info.flags & CURSOR_SHOWING) == 0 || info.hCursor == 0;

    private CapturedCursorAsset? GetAsset(nint handle)
    {
        lock (_lock)
        {
            if (_assetCache.TryGetValue(handle, out var cached)) return cached;
            var asset = BuildAsset(handle);
            // Apps can create cursors without end; the cache is kept small by starting over.
            if (_assetCache.Count >= 64) _assetCache.Clear();
            _assetCache[handle] = asset;
            return asset;
        }
    }

    private static CapturedCursorAsset? BuildAsset(nint handle)
    {
        if (!GetIconInfo(handle, out var ii)) return null;
        try
        {
            if (GetObjectW(ii.hbmMask, Marshal.SizeOf<BITMAP>(), out var mask) == 0) return null;
            var maskBits = new byte[mask.bmWidthBytes * mask.bmHeight];
            GetBitmapBits(ii.hbmMask, maskBits.Length, maskBits);

            int width = mask.bmWidth, height;
            byte[] bgra;
            if (ii.hbmColor != 0)
            {
                if (GetObjectW(ii.hbmColor, Marshal.SizeOf<BITMAP>(), out var color) == 0) return null;
                height = color.bmHeight;
                bgra = new byte[width * height * 4];
                var bmi = new BITMAPINFOHEADER
                {
                    biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = width, biHeight = -height,
                    biPlanes = 1, biBitCount = 32,
                };
                var hdc = GetDC(0);
                try
                {
                    if (GetDIBits(hdc, ii.hbmColor, 0, (uint)height, bgra, ref bmi, DIB_RGB_COLORS) == 0) return null;
                }
                finally { ReleaseDC(0, hdc); }
                // Old-style colour cursors carry no alpha; their AND mask supplies transparency.
                CursorBitmapConverter.ApplyAndMaskIfNoAlpha(bgra, maskBits, width, height, mask.bmWidthBytes);
            }
            else
            {
                // Monochrome cursor: the mask holds the AND plane above the XOR plane.
                height = mask.bmHeight / 2;
                var planeBytes = mask.bmWidthBytes * height;
                bgra = CursorBitmapConverter.ConvertMonochromeToBgra32(
                    maskBits.AsSpan(0, planeBytes), maskBits.AsSpan(planeBytes, planeBytes), width, height, mask.bmWidthBytes);
            }
            if (width <= 0 || height <= 0 || bgra.Length == 0) return null;

            var rgba = new byte[bgra.Length];
            for (var i = 0; i < bgra.Length; i += 4)
            {
                rgba[i] = bgra[i + 2]; rgba[i + 1] = bgra[i + 1]; rgba[i + 2] = bgra[i]; rgba[i + 3] = bgra[i + 3];
            }
            var png = CursorBitmapConverter.HasAnyVisiblePixel(bgra)
                ? MinimalPngEncoder.EncodeRgba(rgba, width, height)
                : Array.Empty<byte>();
            var scale = Math.Max(1u, GetDpiForSystem()) / 96.0;
            var hash = Convert.ToHexString(SHA256.HashData(bgra)).Substring(0, 16).ToLowerInvariant() + $"-{width}x{height}-{ii.xHotspot},{ii.yHotspot}";
            return new CapturedCursorAsset(
                width, height, ii.xHotspot, ii.yHotspot,
                width / scale, height / scale, ii.xHotspot / scale, ii.yHotspot / scale,
                bgra, png, hash, SystemHintFor(handle));
        }
        finally
        {
            if (ii.hbmMask != 0) DeleteObject(ii.hbmMask);
            if (ii.hbmColor != 0) DeleteObject(ii.hbmColor);
        }
    }

    private static string SystemHintFor(nint handle)
    {
        foreach (var (id, hint) in SystemCursors)
        {
            if (LoadCursorW(0, id) == handle) return hint;
        }
        return string.Empty;
    }
}
