using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;

namespace ValroVio.Protocol;

/// <summary>
/// Converts clipboard images between PNG and the Win32 CF_DIB / CF_DIBV5 layouts. RGBA buffers
/// here are straight (not premultiplied) 8-bit R, G, B, A with the top row first.
/// </summary>
public static class ClipboardImageCodec
{
    private const uint BI_RGB = 0;
    private const uint BI_BITFIELDS = 3;
    private const uint BI_ALPHABITFIELDS = 6;
    private const uint LCS_sRGB = 0x73524742;
    private const uint LCS_GM_IMAGES = 4;

    /// <summary>
    /// Returns a PNG of at most <paramref name="maxBytes"/> bytes. PNG input that already fits is
    /// returned as it is; larger PNG input and DIB/DIBV5 input are re-encoded, and scaled down
    /// step by step while the encoding is still over the cap. Returns null when the input cannot be
    /// decoded or no size fits.
    /// </summary>
    public static byte[]? FitToPngCap(byte[] src, bool pngInput, int maxBytes)
    {
        if (src is null || src.Length == 0 || maxBytes <= 0)
            return null;
        if (pngInput && src.Length <= maxBytes)
            return src;

        int width, height;
        byte[]? rgba;
        bool decoded = pngInput
            ? TryDecodePngToRgba(src, out width, out height, out rgba)
            : TryDecodeDibToRgba(src, out width, out height, out rgba);
        if (!decoded || rgba is null)
            return null;

        var png = MinimalPngEncoder.EncodeRgba(rgba, width, height);
        int w = width, h = height;
        // Each step aims a little under the cap, assuming the size falls with the pixel count.
        for (int attempt = 0; png.Length > maxBytes; attempt++)
        {
            if ((w == 1 && h == 1) || attempt >= 12)
                return null;
            double scale = Math.Sqrt((double)maxBytes / png.Length) * 0.9;
            w = Math.Max(1, (int)(w * scale));
            h = Math.Max(1, (int)(h * scale));
            png = MinimalPngEncoder.EncodeRgba(Downscale(rgba, width, height, w, h), w, h);
        }
        return png;
    }

    /// <summary>
    /// Decodes a non-interlaced 8-bit greyscale, grey+alpha, RGB or RGBA PNG (filters 0-4).
    /// Other bit depths, palettes and interlaced images return false.
    /// </summary>
    public static bool TryDecodePngToRgba(byte[] png, out int width, out int height, [NotNullWhen(true)] out byte[]? rgba)
    {
        rgba = null;
        if (png is null || !MinimalPngEncoder.TryValidatePng(png, out width, out height, out byte colorType))
        {
            width = 0; height = 0;
            return false;
        }

        int channels = colorType switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
        long pixelBytes = (long)width * height * 4;
        long rowLenLong = (long)width * channels;
        if (channels == 0 || pixelBytes > Array.MaxLength || (rowLenLong + 1) * height > Array.MaxLength)
            return false;

        // The chunks were validated above, so this walk only gathers IHDR fields and IDAT data.
        var idat = new MemoryStream();
        int off = 8;
        while (off + 12 <= png.Length)
        {
            int len = (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(off, 4));
            var type = png.AsSpan(off + 4, 4);
            var data = png.AsSpan(off + 8, len);
            if (type.SequenceEqual("IHDR"u8))
            {
                // Bit depth 8, deflate, adaptive filtering, no interlace.
                if (data[8] != 8 || data[10] != 0 || data[11] != 0 || data[12] != 0)
                    return false;
            }
            else if (type.SequenceEqual("IDAT"u8))
            {
                idat.Write(data);
            }
            off += 12 + len;
        }

        int rowLen = (int)rowLenLong;
        var raw = new byte[(rowLen + 1) * height];
        try
        {
            idat.Position = 0;
            using var z = new ZLibStream(idat, CompressionMode.Decompress);
            z.ReadExactly(raw);
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException)
        {
            return false;
        }

        var prev = new byte[rowLen];
        var pixels = new byte[pixelBytes];
        for (int y = 0; y < height; y++)
        {
            int filter = raw[y * (rowLen + 1)];
            var cur = raw.AsSpan(y * (rowLen + 1) + 1, rowLen);
            for (int i = 0; i < rowLen; i++)
            {
                int a = i >= channels ? cur[i - channels] : 0;
                int b = prev[i];
                int c = i >= channels ? prev[i - channels] : 0;
                int predictor;
                switch (filter)
                {
                    case 0: predictor = 0; break;
                    case 1: predictor = a; break;
                    case 2: predictor = b; break;
                    case 3: predictor = (a + b) >> 1; break;
                    case 4: predictor = MinimalPngEncoder.Paeth(a, b, c); break;
                    default: return false;
                }
                cur[i] = (byte)(cur[i] + predictor);
            }

            int dst = y * width * 4;
            for (int x = 0; x < width; x++, dst += 4)
            {
                int s = x * channels;
                switch (channels)
                {
                    case 1:
                        pixels[dst] = pixels[dst + 1] = pixels[dst + 2] = cur[s];
                        pixels[dst + 3] = 0xFF;
                        break;
                    case 2:
                        pixels[dst] = pixels[dst + 1] = pixels[dst + 2] = cur[s];
                        pixels[dst + 3] = cur[s + 1];
                        break;
                    case 3:
                        pixels[dst] = cur[s];
                        pixels[dst + 1] = cur[s + 1];
                        pixels[dst + 2] = cur[s + 2];
                        pixels[dst + 3] = 0xFF;
                        break;
                    default:
                        cur.Slice(s, 4).CopyTo(pixels.AsSpan(dst, 4));
                        break;
                }
            }
            cur.CopyTo(prev);
        }

        rgba = pixels;
        return true;
    }

    /// <summary>
    /// CF_DIBV5 block: BITMAPV5HEADER (sRGB, BI_BITFIELDS with an alpha mask) and bottom-up 32-bit
    /// BGRA rows with straight alpha.
    /// </summary>
    public static byte[] BuildDibV5FromRgba(ReadOnlySpan<byte> rgba, int width, int height)
    {
        const int headerSize = 124;
        var dib = new byte[headerSize + checked(width * height * 4)];
        WriteInfoHeader(dib, headerSize, width, height, BI_BITFIELDS);
        var h = dib.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(h.Slice(40), 0x00FF0000); // red mask
        BinaryPrimitives.WriteUInt32LittleEndian(h.Slice(44), 0x0000FF00); // green mask
        BinaryPrimitives.WriteUInt32LittleEndian(h.Slice(48), 0x000000FF); // blue mask
        BinaryPrimitives.WriteUInt32LittleEndian(h.Slice(52), 0xFF000000); // alpha mask
        BinaryPrimitives.WriteUInt32LittleEndian(h.Slice(56), LCS_sRGB);
        BinaryPrimitives.WriteUInt32LittleEndian(h.Slice(108), LCS_GM_IMAGES);
        WriteBottomUpBgra(rgba, width, height, h.Slice(headerSize));
        return dib;
    }

    /// <summary>
    /// CF_DIB block: BITMAPINFOHEADER, 32-bit BI_RGB, bottom-up BGRA rows (the fourth byte keeps
    /// the alpha for readers that use it).
    /// </summary>
    public static byte[] BuildDibFromRgba(ReadOnlySpan<byte> rgba, int width, int height)
    {
        const int headerSize = 40;
        var dib = new byte[headerSize + checked(width * height * 4)];
        WriteInfoHeader(dib, headerSize, width, height, BI_RGB);
        WriteBottomUpBgra(rgba, width, height, dib.AsSpan(headerSize));
        return dib;
    }

    private static void WriteInfoHeader(byte[] dib, int headerSize, int width, int height, uint compression)
    {
        var h = dib.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(h, (uint)headerSize);
        BinaryPrimitives.WriteInt32LittleEndian(h.Slice(4), width);
        BinaryPrimitives.WriteInt32LittleEndian(h.Slice(8), height);   // positive: bottom-up
        BinaryPrimitives.WriteUInt16LittleEndian(h.Slice(12), 1);      // planes
        BinaryPrimitives.WriteUInt16LittleEndian(h.Slice(14), 32);     // bits per pixel
        BinaryPrimitives.WriteUInt32LittleEndian(h.Slice(16), compression);
        BinaryPrimitives.WriteUInt32LittleEndian(h.Slice(20), (uint)(width * height * 4));
    }

    private static void WriteBottomUpBgra(ReadOnlySpan<byte> rgba, int width, int height, Span<byte> dst)
    {
        if (width <= 0 || height <= 0 || rgba.Length < (long)width * height * 4)
            throw new ArgumentException("RGBA buffer does not match the image size");
        int stride = width * 4;
        for (int y = 0; y < height; y++)
        {
            var src = rgba.Slice(y * stride, stride);
            var row = dst.Slice((height - 1 - y) * stride, stride);
            for (int x = 0; x < stride; x += 4)
            {
                row[x] = src[x + 2];
                row[x + 1] = src[x + 1];
                row[x + 2] = src[x];
                row[x + 3] = src[x + 3];
            }
        }
    }

    /// <summary>
    /// Reads a packed DIB (BITMAPINFOHEADER, V4 or V5 header) of 16, 24 or 32 bits per pixel,
    /// BI_RGB or bit fields, either row order. When a 32-bit image carries no non-zero alpha at
    /// all, the alpha bytes are taken as unused and the image as opaque.
    /// </summary>
    private static bool TryDecodeDibToRgba(byte[] dib, out int width, out int height, [NotNullWhen(true)] out byte[]? rgba)
    {
        width = 0; height = 0; rgba = null;
        if (dib.Length < 40)
            return false;
        var d = dib.AsSpan();
        uint headerSize = BinaryPrimitives.ReadUInt32LittleEndian(d);
        int w = BinaryPrimitives.ReadInt32LittleEndian(d.Slice(4));
        int rawHeight = BinaryPrimitives.ReadInt32LittleEndian(d.Slice(8));
        int bitCount = BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(14));
        uint compression = BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(16));
        uint clrUsed = BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(32));
        if (headerSize < 40 || headerSize > dib.Length || w <= 0 || rawHeight == 0 || rawHeight == int.MinValue)
            return false;
        bool topDown = rawHeight < 0;
        int h = Math.Abs(rawHeight);

        uint rMask, gMask, bMask, aMask;
        long pixelOffset = headerSize;
        if (compression is BI_BITFIELDS or BI_ALPHABITFIELDS && bitCount is 16 or 32)
        {
            // A 40-byte header is followed by the masks; V2 and later headers hold them inside.
            int maskCount = compression == BI_ALPHABITFIELDS ? 4 : 3;
            int maskBase = 40;
            if (headerSize == 40)
                pixelOffset += maskCount * 4;
            else if (headerSize < 52)
                return false;
            if (pixelOffset > dib.Length || maskBase + maskCount * 4 > dib.Length)
                return false;
            rMask = BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(maskBase));
            gMask = BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(maskBase + 4));
            bMask = BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(maskBase + 8));
            aMask = maskCount == 4 || headerSize >= 56
                ? BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(maskBase + 12))
                : 0;
        }
        else if (compression == BI_RGB && bitCount == 32)
        {
            (rMask, gMask, bMask, aMask) = (0x00FF0000u, 0x0000FF00u, 0x000000FFu, 0xFF000000u);
        }
        else if (compression == BI_RGB && bitCount == 16)
        {
            (rMask, gMask, bMask, aMask) = (0x7C00u, 0x03E0u, 0x001Fu, 0u);
        }
        else if (compression == BI_RGB && bitCount == 24)
        {
            (rMask, gMask, bMask, aMask) = (0, 0, 0, 0);
        }
        else
        {
            return false;
        }

        // An optional colour table may sit before the pixels even at 16 bits and above.
        pixelOffset += (long)clrUsed * 4;
        long stride = ((long)w * bitCount + 31) / 32 * 4;
        if ((long)w * h * 4 > Array.MaxLength || pixelOffset + stride * h > dib.Length)
            return false;

        var pixels = new byte[w * h * 4];
        bool anyAlpha = false;
        for (int y = 0; y < h; y++)
        {
            int srcRow = topDown ? y : h - 1 - y;
            var row = d.Slice((int)(pixelOffset + stride * srcRow), (int)stride);
            int dst = y * w * 4;
            for (int x = 0; x < w; x++, dst += 4)
            {
                if (bitCount == 24)
                {
                    pixels[dst] = row[x * 3 + 2];
                    pixels[dst + 1] = row[x * 3 + 1];
                    pixels[dst + 2] = row[x * 3];
                    pixels[dst + 3] = 0xFF;
                    continue;
                }
                uint px = bitCount == 32
                    ? BinaryPrimitives.ReadUInt32LittleEndian(row.Slice(x * 4))
                    : BinaryPrimitives.ReadUInt16LittleEndian(row.Slice(x * 2));
                pixels[dst] = ExtractChannel(px, rMask);
                pixels[dst + 1] = ExtractChannel(px, gMask);
                pixels[dst + 2] = ExtractChannel(px, bMask);
                byte alpha = aMask == 0 ? (byte)0xFF : ExtractChannel(px, aMask);
                pixels[dst + 3] = alpha;
                anyAlpha |= aMask != 0 && alpha != 0;
            }
        }

        if (aMask != 0 && !anyAlpha)
        {
            for (int i = 3; i < pixels.Length; i += 4)
                pixels[i] = 0xFF;
        }

        width = w; height = h; rgba = pixels;
        return true;
    }

    /// <summary>Extracts the masked bits and scales them to 0..255 (a 5-bit 31 becomes 255).</summary>
    private static byte ExtractChannel(uint px, uint mask)
    {
        if (mask == 0)
            return 0;
        int shift = System.Numerics.BitOperations.TrailingZeroCount(mask);
        uint max = mask >> shift;
        uint v = (px & mask) >> shift;
        return (byte)(max == 255 ? v : (v * 255 + max / 2) / max);
    }

    /// <summary>Box-filter reduction: each target pixel averages the source pixels it covers.</summary>
    private static byte[] Downscale(byte[] rgba, int srcW, int srcH, int dstW, int dstH)
    {
        var output = new byte[dstW * dstH * 4];
        for (int y = 0; y < dstH; y++)
        {
            int y0 = (int)((long)y * srcH / dstH);
            int y1 = Math.Max(y0 + 1, (int)((long)(y + 1) * srcH / dstH));
            for (int x = 0; x < dstW; x++)
            {
                int x0 = (int)((long)x * srcW / dstW);
                int x1 = Math.Max(x0 + 1, (int)((long)(x + 1) * srcW / dstW));
                long r = 0, g = 0, b = 0, a = 0;
                for (int sy = y0; sy < y1; sy++)
                {
                    int s = (sy * srcW + x0) * 4;
                    for (int sx = x0; sx < x1; sx++, s += 4)
                    {
                        r += rgba[s]; g += rgba[s + 1]; b += rgba[s + 2]; a += rgba[s + 3];
                    }
                }
                long n = (long)(y1 - y0) * (x1 - x0);
                int o = (y * dstW + x) * 4;
                output[o] = (byte)(r / n);
                output[o + 1] = (byte)(g / n);
                output[o + 2] = (byte)(b / n);
                output[o + 3] = (byte)(a / n);
            }
        }
        return output;
    }
}
