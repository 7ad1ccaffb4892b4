using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using ValroVio.Protocol;

namespace ValroVio.Host;

/// <summary>
/// Small JPEG of the interactive user's desktop wallpaper (or of the solid desktop colour when no
/// picture is set) for viewers to show behind the stream. Scaling and encoding go through GDI+.
/// In service mode the user's settings are read from their hive under HKEY_USERS.
/// </summary>
public static class WindowsWallpaperSnapshot
{
    private const uint SPI_GETDESKWALLPAPER = 0x0073;
    private const int PixelFormat24bppRGB = 0x00021808;
    private const int InterpolationModeHighQualityBicubic = 7;
    private const uint EncoderParameterValueTypeLong = 4;
    private const int JpegQuality = 82;
    private static readonly Guid JpegEncoderClsid = new("557cf401-1a04-11d3-9a73-0000f81ef32e");
    private static readonly Guid EncoderQuality = new("1d5be4b5-fa4a-452d-9cdd-5db35105e7eb");

    [StructLayout(LayoutKind.Sequential)] private struct GdiplusStartupInput { public uint GdiplusVersion; public nint DebugEventCallback; public int SuppressBackgroundThread; public int SuppressExternalCodecs; }
    [StructLayout(LayoutKind.Sequential)] private struct EncoderParameter { public Guid Guid; public uint NumberOfValues; public uint Type; public nint Value; }
    [StructLayout(LayoutKind.Sequential)] private struct EncoderParameters { public uint Count; public EncoderParameter Parameter; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool SystemParametersInfoW(uint action, uint param, char[] pvParam, uint winIni);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("gdiplus.dll")] private static extern int GdiplusStartup(out nint token, ref GdiplusStartupInput input, nint output);
    [DllImport("gdiplus.dll")] private static extern void GdiplusShutdown(nint token);
    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)] private static extern int GdipLoadImageFromFile(string file, out nint image);
    [DllImport("gdiplus.dll")] private static extern int GdipGetImageWidth(nint image, out uint width);
    [DllImport("gdiplus.dll")] private static extern int GdipGetImageHeight(nint image, out uint height);
    [DllImport("gdiplus.dll")] private static extern int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, nint scan0, out nint bitmap);
    [DllImport("gdiplus.dll")] private static extern int GdipGetImageGraphicsContext(nint image, out nint graphics);
    [DllImport("gdiplus.dll")] private static extern int GdipSetInterpolationMode(nint graphics, int mode);
    [DllImport("gdiplus.dll")] private static extern int GdipDrawImageRectI(nint graphics, nint image, int x, int y, int width, int height);
    [DllImport("gdiplus.dll")] private static extern int GdipGraphicsClear(nint graphics, uint argb);
    [DllImport("gdiplus.dll")] private static extern int GdipDeleteGraphics(nint graphics);
    [DllImport("gdiplus.dll")] private static extern int GdipDisposeImage(nint image);
    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)]
    private static extern int GdipSaveImageToFile(nint image, string file, ref Guid clsidEncoder, ref EncoderParameters parameters);

    /// <summary>
    /// Returns null on any failure: GDI+ does not start, no picture or colour is usable, the JPEG
    /// is empty or over the size cap, or an exception is thrown and logged. GDI+ is started and
    /// shut down on every call.
    /// </summary>
    public static HostWallpaperPayload? Capture(bool serviceMode)
    {
        try
        {
            var (path, colour) = ReadUserWallpaperSettings(serviceMode);
            var input = new GdiplusStartupInput { GdiplusVersion = 1 };
            if (GdiplusStartup(out var token, ref input, 0) != 0) return null;
            try
            {
                // A configured path whose file is missing falls back to the solid colour instead
                // of failing.
                var jpeg = !string.IsNullOrWhiteSpace(path) && File.Exists(path)
                    ? RenderPicture(path, out var w, out var h)
                    : RenderSolidColour(colour, out w, out h);
                // Output over MaxWallpaperJpegBytes gives null rather than a truncated image.
                if (jpeg is null || jpeg.Length == 0 || jpeg.Length > HostWallpaperPayload.MaxWallpaperJpegBytes) return null;
                // Lowercase hex SHA-256 of the exact JPEG bytes, always 64 characters.
                var sha = Convert.ToHexString(SHA256.HashData(jpeg)).ToLowerInvariant();
                return new HostWallpaperPayload(jpeg, sha, w, h);
            }
            finally { GdiplusShutdown(token); }
        }
        catch (Exception ex)
        {
            HostLog.Warn($"[Wallpaper] Capture failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private static (string? Path, string? Colour) ReadUserWallpaperSettings(bool serviceMode)
    {
        if (!serviceMode)
        {
            // The buffer starts zero-filled, so TrimEnd('\0') removes everything after the path's
            // terminator.
            var buffer = new char[260];
            // A failed call gives a null path, which Capture treats as no picture set.
            var path = SystemParametersInfoW(SPI_GETDESKWALLPAPER, (uint)buffer.Length, buffer, 0)
                ? new string(buffer).TrimEnd('\0')
                : null;
            using var colours = Registry.CurrentUser.OpenSubKey(@"Control Panel\Colors");
            return (path, colours?.GetValue("Background") as string);
        }

        // A service's HKCU is SYSTEM's; the console user's settings live in their loaded hive.
        if (!ActiveUserTransferStoragePolicy.TryGetActiveUserSid(out var sid)) return (null, null);
        // When no hive is loaded under that SID, both keys are null and both settings come back
        // null.
        using var desktop = Registry.Users.OpenSubKey(sid + @"\Control Panel\Desktop");
        using var colourKey = Registry.Users.OpenSubKey(sid + @"\Control Panel\Colors");
        return (desktop?.GetValue("WallPaper") as string, colourKey?.GetValue("Background") as string);
    }

    private static byte[]? RenderPicture(string path, out int width, out int height)
    {
        width = height = 0;
        // A file GDI+ cannot load gives null, with width and height left at zero.
        if (GdipLoadImageFromFile(path, out var image) != 0) return null;
        try
        {
            GdipGetImageWidth(image, out var srcW);
            GdipGetImageHeight(image, out var srcH);
            (width, height) = WindowsHostInfoParser.ScaledEvenWallpaperSize((int)srcW, (int)srcH);
            // Copied into locals because a lambda cannot capture out parameters.
            var (w, h) = (width, height);
            // The whole source image is stretched into the scaled rectangle, so its aspect follows
            // ScaledEvenWallpaperSize.
            return EncodeJpeg(width, height, g => GdipDrawImageRectI(g, image, 0, 0, w, h));
        }
        finally { GdipDisposeImage(image); }
    }

    private static byte[]? RenderSolidColour(string? colour, out int width, out int height)
    {
        if (!WindowsHostInfoParser.TryParseWindowsColorString(colour, out var r, out var g, out var b))
        {
            width = height = 0;
            return null;
        }
        // Shaped like the primary screen (SM_CXSCREEN/SM_CYSCREEN).
        (width, height) = WindowsHostInfoParser.ScaledEvenWallpaperSize(GetSystemMetrics(0), GetSystemMetrics(1));
        // Opaque alpha with the channels packed as 0xAARRGGBB. Example: r=0, g=128, b=255 gives
        // 0xFF0080FF.
        var argb = 0xFF000000u | ((uint)r << 16) | ((uint)g << 8) | b;
        return EncodeJpeg(width, height, gfx => GdipGraphicsClear(gfx, argb));
    }

    private static byte[]? EncodeJpeg(int width, int height, Func<nint, int> draw)
    {
        // With stride 0 and a null scan0, GDI+ allocates the pixel memory and owns it.
        // GdipDisposeImage below releases it.
        if (GdipCreateBitmapFromScan0(width, height, 0, PixelFormat24bppRGB, 0, out var bitmap) != 0) return null;
        var quality = Marshal.AllocHGlobal(sizeof(int));
        // A unique file name per call, because the encoder writes to a path here. The bytes are
        // read back and the file is removed in the finally block.
        var tempFile = Path.Combine(Path.GetTempPath(), $"valrovio-wallpaper-{Guid.NewGuid():N}.jpg");
        try
        {
            if (GdipGetImageGraphicsContext(bitmap, out var graphics) != 0) return null;
            try
            {
                // Bicubic matters only on the picture path, where the source is scaled. A plain
                // clear does not use it.
                GdipSetInterpolationMode(graphics, InterpolationModeHighQualityBicubic);
                // draw returns a GDI+ status, and any non-zero status ends the encode with null.
                if (draw(graphics) != 0) return null;
            }
            finally { GdipDeleteGraphics(graphics); }

            // The quality value is a 32-bit ULONG (EncoderParameterValueTypeLong).
            Marshal.WriteInt32(quality, JpegQuality);
            var parameters = new EncoderParameters
            {
                Count = 1,
                Parameter = new EncoderParameter { Guid = EncoderQuality, NumberOfValues = 1, Type = EncoderParameterValueTypeLong, Value = quality },
            };
            // Copied to a local because a static readonly field cannot be passed by ref.
            var clsid = JpegEncoderClsid;
            if (GdipSaveImageToFile(bitmap, tempFile, ref clsid, ref parameters) != 0) return null;
            return File.ReadAllBytes(tempFile);
        }
        finally
        {
            // This cleanup runs on every path, the early null returns included. Errors from
            // deleting the temp file are ignored, so they never turn a good capture into a
            // failure.
            GdipDisposeImage(bitmap);
            Marshal.FreeHGlobal(quality);
            try { File.Delete(tempFile); } catch { }
        }
    }
}
