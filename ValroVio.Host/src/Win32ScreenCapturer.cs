using System.Runtime.InteropServices;

namespace ValroVio.Host;

public sealed class Win32ScreenCapturer : IDisposable {
    private const int SRCCOPY = 0x00CC0020; private const int CAPTUREBLT = 0x40000000; private const uint DIB_RGB_COLORS = 0;
    private nint _screenDC; private nint _memDC; private nint _dibBitmap; private nint _oldBitmap; private unsafe byte* _dibBits;
    private int _width; private int _height; private byte[] _nv12Buffer = Array.Empty<byte>();
    // Throttle log lỗi GDI 5 giây để tránh flood khi BitBlt fail liên tục.
    private readonly ValroVio.Protocol.GdiErrorLogThrottle _errorThrottle = new(5000);
    public int Width => _width;
    public int Height => _height;
    public int LastErrorCode { get; private set; }

    [DllImport("user32.dll", SetLastError = true)] private static extern nint GetDC(nint hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hWnd, nint hDC);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint hdc, nint h);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint ho);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern bool BitBlt(nint hdcDest, int x, int y, int cx, int cy, nint hdcSrc, int x1, int y1, int rop);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER pbmi, uint usage, out nint ppvBits, nint hSection, uint offset);
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint hwnd, nint hdcBlt, uint nFlags);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hWnd, out WINRECT lpRect);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);

    [StructLayout(LayoutKind.Sequential)] private struct BITMAPINFOHEADER {
        public uint biSize; public int biWidth; public int biHeight; public ushort biPlanes;
        public ushort biBitCount; public uint biCompression; public uint biSizeImage;
        public int biXPelsPerMeter; public int biYPelsPerMeter; public uint biClrUsed; public uint biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)] private struct WINRECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Drop all GDI handles and forget the configured size so the next Configure()
    /// rebuilds the DC and DIB section from scratch.
    /// </summary>
    public void ResetForDesktopSwitch() {
        ReleaseResources();
        _width = 0;
        _height = 0;
    }

    public unsafe void Configure(int width, int height) {
        // Width and height are rounded down to even and kept at least 2, because NV12 takes one
        // chroma sample per 2x2 block; for example 1365x767 becomes 1364x766.
        width = Math.Max(2, width & ~1);
        height = Math.Max(2, height & ~1);
        // Nothing is rebuilt when the size matches and every handle is live, so repeated calls per
        // frame cost nothing.
        if (_width == width && _height == height && _dibBitmap != nint.Zero && _screenDC != nint.Zero && _memDC != nint.Zero && _dibBits != null) return;
        ReleaseResources();
        _width = width; _height = height;
        _screenDC = GetDC(nint.Zero);
        if (_screenDC == nint.Zero) {
            LastErrorCode = Marshal.GetLastWin32Error();
            if (_errorThrottle.ShouldLog(LastErrorCode, Environment.TickCount64)) {
                ValroVio.Host.HostLog.Warn($"[GDI] GetDC(NULL) failed err={LastErrorCode}");
            }
            return;
        }
        _memDC = CreateCompatibleDC(_screenDC);
        if (_memDC == nint.Zero) {
            LastErrorCode = Marshal.GetLastWin32Error();
            if (_errorThrottle.ShouldLog(LastErrorCode, Environment.TickCount64)) {
                ValroVio.Host.HostLog.Warn($"[GDI] CreateCompatibleDC failed err={LastErrorCode}");
            }
            ReleaseResources();
            return;
        }

        var info = new BITMAPINFOHEADER {
            biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = width, biHeight = -height,
            biPlanes = 1, biBitCount = 32, biCompression = 0
        };
        _dibBitmap = CreateDIBSection(_memDC, ref info, DIB_RGB_COLORS, out nint bits, nint.Zero, 0);
        if (_dibBitmap == nint.Zero || bits == nint.Zero) {
            LastErrorCode = Marshal.GetLastWin32Error();
            if (_errorThrottle.ShouldLog(LastErrorCode, Environment.TickCount64)) {
                ValroVio.Host.HostLog.Warn($"[GDI] CreateDIBSection({width}x{height}) failed err={LastErrorCode}");
            }
            ReleaseResources();
            return;
        }
        _oldBitmap = SelectObject(_memDC, _dibBitmap); 
        _dibBits = (byte*)bits;
        // The NV12 buffer holds a full Y plane plus half again for the interleaved UV plane;
        // 1920x1080 needs 3,110,400 bytes.
        if (_nv12Buffer.Length != (width * height * 3 / 2)) _nv12Buffer = new byte[width * height * 3 / 2];
    }

    public unsafe byte[]? CaptureNV12(WinDisplayInfo display) {
        Configure(display.Width, display.Height);
        // Configure() may have failed partway (e.g. resource exhaustion); rebuild
        // once from scratch before giving up on this frame.
        if (_dibBits == null || _screenDC == nint.Zero || _memDC == nint.Zero) {
            // A partial Configure leaves the size set, so the size is cleared first to force a
            // full rebuild rather than an early return.
            ResetForDesktopSwitch();
            Configure(display.Width, display.Height);
            if (_dibBits == null || _screenDC == nint.Zero || _memDC == nint.Zero) return null;
        }
        if (!BitBlt(_memDC, 0, 0, _width, _height, _screenDC, display.OriginX, display.OriginY, SRCCOPY | CAPTUREBLT)) {
            int err = Marshal.GetLastWin32Error();
            LastErrorCode = err;
            if (_errorThrottle.ShouldLog(err, Environment.TickCount64)) {
                ValroVio.Host.HostLog.Warn($"[GDI] BitBlt failed err={err}; recreating GetDC(NULL) and DIBSection");
            }
            // Force a full rebuild of GetDC + DIBSection and retry once.
            ResetForDesktopSwitch();
            Configure(display.Width, display.Height);
            if (_dibBits == null || _screenDC == nint.Zero || _memDC == nint.Zero) return null;
            if (!BitBlt(_memDC, 0, 0, _width, _height, _screenDC, display.OriginX, display.OriginY, SRCCOPY | CAPTUREBLT)) {
                int err2 = Marshal.GetLastWin32Error();
                LastErrorCode = err2;
                if (_errorThrottle.ShouldLog(err2, Environment.TickCount64)) {
                    ValroVio.Host.HostLog.Warn($"[GDI] BitBlt retry after DC rebuild failed err={err2}");
                }
                return null;
            }
        }
        LastErrorCode = 0;
        ConvertBgraToNv12(_dibBits, _width, _height, _nv12Buffer);
        // The same buffer is returned every call and is overwritten by the next capture, so
        // callers must use or copy it first.
        return _nv12Buffer;
    }

    public unsafe byte[]? CaptureWindowNV12(nint hwnd, out int originX, out int originY, out int width, out int height) {
        originX = 0;
        originY = 0;
        width = 0;
        height = 0;
        if (hwnd == nint.Zero || !IsWindow(hwnd) || IsIconic(hwnd)) return null;
        if (!GetWindowRect(hwnd, out var rect)) return null;
        int w = Math.Max(2, (rect.Right - rect.Left) & ~1);
        int h = Math.Max(2, (rect.Bottom - rect.Top) & ~1);
        // Windows below 64 pixels either way are skipped and produce no frame.
        if (w < 64 || h < 64) return null;
        Configure(w, h);
        if (_dibBits == null || _memDC == nint.Zero) return null;
        // Flag 2 is tried first, then 0 if it fails; the frame is dropped only when both fail.
        if (!PrintWindow(hwnd, _memDC, 2) && !PrintWindow(hwnd, _memDC, 0)) return null;
        // The origin comes from the raw window rect, while width and height are the even-rounded
        // size actually captured.
        originX = rect.Left;
        originY = rect.Top;
        width = _width;
        height = _height;
        ConvertBgraToNv12(_dibBits, _width, _height, _nv12Buffer);
        return _nv12Buffer;
    }

    private static unsafe void ConvertBgraToNv12(byte* bgra, int w, int h, byte[] nv12) {
        int stride = w * 4;
        int uvStart = w * h;
        // Mỗi pair-of-rows output độc lập (Y ở 2 row, UV ở row pairY) nên có
        // thể chia band cho nhiều luồng. Chỉ dùng Parallel khi có ít nhất 64
        // pair-rows để bù overhead tạo task; tối đa 8 band.
        int rowPairs = h >> 1;
        // With fewer than 64 row pairs one band runs inline; 1080 rows give 540 pairs and up to 8
        // bands.
        int bands = rowPairs >= 64 ? Math.Clamp(Environment.ProcessorCount, 1, 8) : 1;

        fixed (byte* outPtr = nv12) {
            // Pointers are passed as nint because lambdas cannot capture pointer locals; the fixed
            // block stays open until Parallel.For returns.
            nint srcAddr = (nint)bgra;
            nint dstAddr = (nint)outPtr;
            if (bands <= 1) {
                ConvertBgraBand(srcAddr, dstAddr, stride, w, uvStart, 0, rowPairs);
            } else {
                System.Threading.Tasks.Parallel.For(0, bands, band => {
                    // Integer split of the pairs; 540 pairs over 8 bands gives bands of 67 or 68
                    // pairs covering 0 to 540 with no gaps or overlap.
                    int p0 = band * rowPairs / bands;
                    int p1 = (band + 1) * rowPairs / bands;
                    ConvertBgraBand(srcAddr, dstAddr, stride, w, uvStart, p0, p1);
                });
            }
        }
    }

    /// <summary>
    /// Convert pair-of-rows [startPair, endPair) từ BGRA → NV12 với hệ số integer
    /// limited-range (>> 8):
    ///   Y = (47·R + 157·G + 16·B + 128) >> 8, + 16
    ///   U = (-26·R - 86·G + 112·B + 128) >> 8, + 128
    ///   V = (112·R - 102·G - 10·B + 128) >> 8, + 128
    /// U/V dùng trung bình làm tròn của khối 2x2 pixel.
    /// </summary>
    private static unsafe void ConvertBgraBand(nint srcAddr, nint dstAddr, int stride, int w, int uvStart, int startPair, int endPair) {
        byte* bgra = (byte*)srcAddr;
        byte* outPtr = (byte*)dstAddr;
        byte* uvPtr = outPtr + uvStart;
        for (int pairY = startPair; pairY < endPair; pairY++) {
            int y2 = pairY << 1;
            byte* topBgra = bgra + (long)y2 * stride;
            byte* botBgra = topBgra + (long)stride;
            byte* topY = outPtr + (long)y2 * w;
            byte* botY = topY + w;
            // Each UV row is w bytes, U and V interleaved for w/2 blocks, so row pairY starts at
            // pairY times w inside the UV plane.
            byte* uvRow = uvPtr + (long)pairY * w;
            for (int x = 0; x < w; x += 2) {
                int i0 = x << 2;
                int i1 = i0 + 4;
                // Top row: pixels x and x+1 (R, G, B)
                int r0T = topBgra[i0 + 2];
                int g0T = topBgra[i0 + 1];
                int b0T = topBgra[i0];
                int r1T = topBgra[i1 + 2];
                int g1T = topBgra[i1 + 1];
                int b1T = topBgra[i1];
                // Bottom row: pixels x and x+1 (R, G, B)
                int r0B = botBgra[i0 + 2];
                int g0B = botBgra[i0 + 1];
                int b0B = botBgra[i0];
                int r1B = botBgra[i1 + 2];
                int g1B = botBgra[i1 + 1];
                int b1B = botBgra[i1];
                // Luma calculations
                topY[x]     = (byte)(((47 * r0T + 157 * g0T + 16 * b0T + 128) >> 8) + 16);
                topY[x + 1] = (byte)(((47 * r1T + 157 * g1T + 16 * b1T + 128) >> 8) + 16);
                botY[x]     = (byte)(((47 * r0B + 157 * g0B + 16 * b0B + 128) >> 8) + 16);
                botY[x + 1] = (byte)(((47 * r1B + 157 * g1B + 16 * b1B + 128) >> 8) + 16);
                // Chroma calculations
                int avgR = (r0T + r1T + r0B + r1B + 2) >> 2;
                int avgG = (g0T + g1T + g0B + g1B + 2) >> 2;
                int avgB = (b0T + b1T + b0B + b1B + 2) >> 2;
                // Cb (U) and Cr (V)
                uvRow[x]     = (byte)(((-26 * avgR - 86 * avgG + 112 * avgB + 128) >> 8) + 128);
                uvRow[x + 1] = (byte)(((112 * avgR - 102 * avgG - 10 * avgB + 128) >> 8) + 128);
            }
        }
    }

    private unsafe void ReleaseResources() {
        // The original bitmap is selected back before deletion, because GDI will not delete a
        // bitmap still selected into a DC.
        if (_memDC != nint.Zero && _oldBitmap != nint.Zero) SelectObject(_memDC, _oldBitmap);
        if (_dibBitmap != nint.Zero) { DeleteObject(_dibBitmap); _dibBitmap = nint.Zero; }
        if (_memDC != nint.Zero) { DeleteDC(_memDC); _memDC = nint.Zero; }
        if (_screenDC != nint.Zero) { ReleaseDC(nint.Zero, _screenDC); _screenDC = nint.Zero; }
        // Clearing the bits pointer marks the capturer unconfigured, which is what the capture
        // methods check before using it.
        _dibBits = null;
    }

    public void Dispose() => ReleaseResources();
}
