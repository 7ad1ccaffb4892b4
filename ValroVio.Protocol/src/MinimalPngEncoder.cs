/*
 * Builds and checks PNG files and turns Win32 cursor masks into BGRA pixels. MinimalPngEncoder
 * writes a signature followed by IHDR, a single IDAT holding zlib-compressed filtered rows, and
 * IEND, each chunk sealed by a CRC-32 from a lookup table built once when the type initialises.
 * TryValidatePng walks the same chunk framing back and re-checks every CRC. CursorBitmapConverter
 * reads 1-bit AND and XOR planes most-significant bit first and produces or patches 4-byte BGRA
 * pixels, and HasAnyVisiblePixel reports whether any such pixel has non-zero alpha.
 */
using System;
using System.Buffers.Binary;
using System.IO.Compression;

namespace ValroVio.Protocol;

public static class MinimalPngEncoder
{
    /// <summary>
    /// Precomputes the CRC of every byte value under the reflected CRC-32 polynomial used by PNG
    /// and zlib, low bit first: each of eight steps shifts right and XORs in the polynomial
    /// whenever the bit shifted out was 1.
    /// </summary>
    private static uint[] BuildCrc32Table()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[n] = c;
        }

        return t;
    }
    private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };
    private static readonly uint[] Crc32Table = BuildCrc32Table();

    /// <summary>
    /// Table-driven, one byte per step: the low byte of the running value XOR the input byte picks
    /// an entry, which is XORed with the value shifted right by 8. The final inversion makes the
    /// default call match the CRC stored in PNG chunks; an empty span gives 0.
    /// </summary>
    public static uint ComputeCrc32(ReadOnlySpan<byte> data, uint initial = 0xFFFFFFFFu)
    {
        var crc = initial;
        for (int i = 0; i < data.Length; i++)
            crc = Crc32Table[(int)((crc ^ data[i]) & 0xFF)] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    // Structural PNG validation: signature, every chunk's length and CRC-32,
    // mandatory IHDR/IDAT/IEND presence, and exact end-of-file framing.
    public static bool TryValidatePng(ReadOnlySpan<byte> png, out int width, out int height, out byte colorType)
    {
        width = 0; height = 0; colorType = 0;
        // The smallest accepted input is the signature, three empty 12-byte chunk frames and at
        // least one more byte, 45 bytes in all; anything shorter fails before parsing.
        if (png.Length < 8 + 12 * 3 + 1) return false;
        if (!png.Slice(0, 8).SequenceEqual(PngSignature)) return false;

        int off = 8;
        bool sawIhdr = false, sawIdat = false, sawIend = false;
        // Each chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC, so
        // 12 bytes of framing surround len data bytes. A tail shorter than 12 bytes ends the loop
        // and then fails the final off check.
        while (off + 12 <= png.Length)
        {
            uint len = BinaryPrimitives.ReadUInt32BigEndian(png.Slice(off, 4));
            // Comparing as uint keeps a length with the top bit set from turning negative, and any
            // length reaching past the end rejects the file; at off 8 in a 45-byte file, len may
            // be at most 25.
            if (len > (uint)(png.Length - off - 12)) return false;
            var typeAndData = png.Slice(off + 4, 4 + (int)len);
            uint crc = BinaryPrimitives.ReadUInt32BigEndian(png.Slice(off + 8 + (int)len, 4));
            // The CRC covers the type and data but not the length field, the same span WriteChunk
            // hashes.
            if (ComputeCrc32(typeAndData) != crc) return false;

            var type = typeAndData.Slice(0, 4);
            var data = typeAndData.Slice(4);
            if (type.SequenceEqual("IHDR"u8))
            {
                if (data.Length != 13) return false;
                width = BinaryPrimitives.ReadInt32BigEndian(data.Slice(0, 4));
                height = BinaryPrimitives.ReadInt32BigEndian(data.Slice(4, 4));
                // Width and height are read as signed big-endian, so a value with the top bit set
                // comes out negative and fails the final positivity check.
                colorType = data[9];
                sawIhdr = true;
            }
            else if (type.SequenceEqual("IDAT"u8))
            {
                sawIdat = true;
            }
            else if (type.SequenceEqual("IEND"u8))
            {
                sawIend = true;
            }
            off += 12 + (int)len;
        }

        // Succeeds only if all three chunk types appeared, the last chunk ends exactly at the
        // buffer end and both dimensions are positive; the order of chunks is not checked.
        return sawIhdr && sawIdat && sawIend && off == png.Length && width > 0 && height > 0;
    }

    /// <summary>
    /// Encodes straight RGBA8 pixels (top row first) as a non-interlaced 8-bit PNG. A fully opaque
    /// image is written as RGB (colour type 2), anything else as RGBA (colour type 6). Each row
    /// takes the filter whose output has the smallest sum of absolute byte values.
    /// </summary>
    public static byte[] EncodeRgba(ReadOnlySpan<byte> rgba, int width, int height)
    {
        if (width <= 0 || height <= 0 || rgba.Length < (long)width * height * 4)
            throw new ArgumentException("RGBA buffer does not match the image size");

        // One scan of the alpha bytes decides the format for the whole image, stopping at the
        // first alpha that is not 255.
        bool opaque = true;
        for (int i = 3; i < width * height * 4; i += 4)
        {
            if (rgba[i] != 0xFF) { opaque = false; break; }
        }
        // bpp is bytes per output pixel and also the distance the left and upper-left predictors
        // look back.
        int bpp = opaque ? 3 : 4;
        int rowLen = width * bpp;

        // prev starts as zeros, standing in for the row above the first, so on row 0 Up outputs
        // the row unchanged and Average halves the left neighbour.
        var prev = new byte[rowLen];
        var cur = new byte[rowLen];
        // Each of the five filter types (0 None, 1 Sub, 2 Up, 3 Average, 4 Paeth) gets its own
        // buffer so the winner can be written without recomputing it.
        var candidates = new byte[5][];
        for (int f = 0; f < 5; f++) candidates[f] = new byte[rowLen];

        var idat = new MemoryStream();
        // Disposing the zlib stream at the end of this block flushes its final data into idat,
        // which has to happen before idat is read below; leaveOpen keeps the MemoryStream usable
        // afterwards.
        using (var z = new ZLibStream(idat, CompressionLevel.Optimal, leaveOpen: true))
        {
            for (int y = 0; y < height; y++)
            {
                var src = rgba.Slice(y * width * 4, width * 4);
                if (opaque)
                {
                    for (int x = 0; x < width; x++)
                    {
                        cur[x * 3] = src[x * 4];
                        cur[x * 3 + 1] = src[x * 4 + 1];
                        cur[x * 3 + 2] = src[x * 4 + 2];
                    }
                }
                else
                {
                    src.CopyTo(cur);
                }

                int best = 0;
                long bestScore = long.MaxValue;
                for (int f = 0; f < 5; f++)
                {
                    var outRow = candidates[f];
                    long score = 0;
                    for (int i = 0; i < rowLen; i++)
                    {
                        // a, b and c are the left, up and upper-left bytes of the same channel;
                        // positions left of the first pixel count as 0.
                        int a = i >= bpp ? cur[i - bpp] : 0;
                        int b = prev[i];
                        int c = i >= bpp ? prev[i - bpp] : 0;
                        int predictor = f switch
                        {
                            1 => a,
                            2 => b,
                            3 => (a + b) >> 1,
                            4 => Paeth(a, b, c),
                            _ => 0,
                        };
                        // The subtraction wraps modulo 256, as the PNG filter definitions require.
                        byte v = (byte)(cur[i] - predictor);
                        outRow[i] = v;
                        // Scores each byte as the magnitude of a signed value, so 250 counts as 6
                        // and 3 counts as 3; rows whose residues sit near zero score lowest.
                        score += v < 128 ? v : 256 - v;
                    }
                    // Strict less-than keeps the lowest-numbered filter on a tie, so a row scoring
                    // 0 under every filter uses None.
                    if (score < bestScore) { bestScore = score; best = f; }
                }

                // Each scanline in the compressed stream is its filter-type byte followed by
                // rowLen filtered bytes.
                z.WriteByte((byte)best);
                z.Write(candidates[best], 0, rowLen);
                (prev, cur) = (cur, prev);
            }
        }

        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(0, 4), width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4, 4), height);
        ihdr[8] = 8;                          // bit depth
        ihdr[9] = (byte)(opaque ? 2 : 6);     // colour type
        // Compression, filter method and interlace stay 0.

        var idatBytes = idat.GetBuffer().AsSpan(0, (int)idat.Length);
        // Exact size: the signature, IHDR as 13 data bytes plus 12 of framing, IDAT as the
        // compressed bytes plus framing, and an empty IEND frame.
        var output = new byte[PngSignature.Length + (12 + 13) + (12 + idatBytes.Length) + 12];
        PngSignature.CopyTo(output, 0);
        int offset = PngSignature.Length;
        WriteChunk(output, ref offset, "IHDR"u8, ihdr);
        WriteChunk(output, ref offset, "IDAT"u8, idatBytes);
        WriteChunk(output, ref offset, "IEND"u8, ReadOnlySpan<byte>.Empty);
        return output;
    }

    /// <summary>The PNG Paeth predictor: whichever of left, up and upper-left is closest to left + up - upper-left.</summary>
    internal static int Paeth(int a, int b, int c)
    {
        // p extrapolates from the gradient, and ties favour a, then b. For a=10, b=20, c=15: p=15,
        // pa=5, pb=5, pc=0, so c is returned.
        int p = a + b - c;
        int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        if (pa <= pb && pa <= pc) return a;
        return pb <= pc ? b : c;
    }

    private static void WriteChunk(byte[] output, ref int offset, ReadOnlySpan<byte> type4, ReadOnlySpan<byte> data)
    {
        // The length field counts only the data; typeStart marks where the CRC input begins.
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(offset, 4), (uint)data.Length);
        offset += 4;
        int typeStart = offset;
        type4.CopyTo(output.AsSpan(offset, 4));
        offset += 4;
        if (!data.IsEmpty)
        {
            data.CopyTo(output.AsSpan(offset, data.Length));
            offset += data.Length;
        }
        uint crc = ComputeCrc32(output.AsSpan(typeStart, 4 + data.Length));
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(offset, 4), crc);
        offset += 4;
    }
}

public static class CursorBitmapConverter
{
    // Converts a Win32 AND/XOR monochrome cursor plane pair into straight BGRA.
    // AND bit = 0: opaque cursor pixel (shape), XOR bit 0 => black, 1 => white.
    // AND bit = 1, XOR bit = 0: fully transparent.
    // AND bit = 1, XOR bit = 1: "inverted" pixel, approximated as an opaque black
    // pixel ringed by a mostly opaque white halo so the cursor stays visible on any wallpaper.
    // rowStrideBytes must already account for 4-byte DIB row padding.
    public static byte[] ConvertMonochromeToBgra32(ReadOnlySpan<byte> andPlane, ReadOnlySpan<byte> xorPlane, int width, int height, int rowStrideBytes)
    {
        if (width <= 0 || height <= 0 || rowStrideBytes <= 0)
            return Array.Empty<byte>();

        // Every output pixel starts as 0,0,0,0, so the AND=1, XOR=0 case needs no branch and stays
        // fully transparent.
        var output = new byte[width * height * 4];
        var invertedMask = new bool[width * height];
        bool anyInverted = false;

        for (int row = 0; row < height; row++)
        {
            int rowOffset = row * rowStrideBytes;
            for (int col = 0; col < width; col++)
            {
                // Column 9 reads byte rowOffset+1 under mask 0x40. Bytes past the end of either
                // plane read as 0 bits.
                int byteIdx = rowOffset + (col >> 3);
                byte bitMask = (byte)(0x80 >> (col & 7));
                bool andBit = byteIdx < andPlane.Length && (andPlane[byteIdx] & bitMask) != 0;
                bool xorBit = byteIdx < xorPlane.Length && (xorPlane[byteIdx] & bitMask) != 0;

                int dst = ((row * width) + col) * 4;
                if (!andBit && !xorBit)
                {
                    output[dst] = 0;
                    output[dst + 1] = 0;
                    output[dst + 2] = 0;
                    output[dst + 3] = 0xFF;
                }
                else if (!andBit && xorBit)
                {
                    output[dst] = 0xFF;
                    output[dst + 1] = 0xFF;
                    output[dst + 2] = 0xFF;
                    output[dst + 3] = 0xFF;
                }
                else if (andBit && xorBit)
                {
                    output[dst] = 0;
                    output[dst + 1] = 0;
                    output[dst + 2] = 0;
                    output[dst + 3] = 0xFF;
                    // The mask keeps the inverted pixels for the halo pass, which can only run
                    // once every pixel is classified.
                    invertedMask[(row * width) + col] = true;
                    anyInverted = true;
                }
            }
        }

        // Only pixels left fully transparent that touch an inverted pixel to the left, right,
        // above or below get the halo; diagonals do not count.
        if (anyInverted)
        {
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    int idx = (row * width) + col;
                    if (output[(idx * 4) + 3] != 0)
                        continue;

                    // Neighbours are tested against invertedMask rather than output, so halo
                    // pixels written earlier in this pass do not spread the halo further.
                    bool neighborInverted =
                        (col > 0 && invertedMask[idx - 1]) ||
                        (col + 1 < width && invertedMask[idx + 1]) ||
                        (row > 0 && invertedMask[idx - width]) ||
                        (row + 1 < height && invertedMask[idx + width]);

                    if (!neighborInverted)
                        continue;

                    int dst = idx * 4;
                    output[dst] = 0xFF;
                    output[dst + 1] = 0xFF;
                    output[dst + 2] = 0xFF;
                    output[dst + 3] = 0xEB; // ~92% opaque halo so it reads against black backgrounds too
                }
            }
        }

        return output;
    }

    // Some applications' custom color cursors rely entirely on the AND plane for
    // shape and transparency, leaving the 32-bit surface's alpha channel at zero
    // everywhere. ApplyAndMaskIfNoAlpha detects that case and synthesizes opacity
    // straight from the AND plane only when no pixel in the surface already carries
    // alpha, so a genuinely alpha-blended cursor is left completely untouched.
    public static void ApplyAndMaskIfNoAlpha(Span<byte> bgra, ReadOnlySpan<byte> andPlane, int width, int height, int maskRowStrideBytes)
    {
        if (width <= 0 || height <= 0 || bgra.Length < width * height * 4)
            return;

        // Any non-zero alpha anywhere counts as real alpha and leaves the whole buffer as given.
        bool hasAnyAlpha = false;
        for (int i = 3; i < (width * height) * 4; i += 4)
        {
            if (bgra[i] != 0)
            {
                hasAnyAlpha = true;
                break;
            }
        }

        if (hasAnyAlpha || andPlane.IsEmpty || maskRowStrideBytes <= 0)
            return;

        for (int row = 0; row < height; row++)
        {
            int rowOffset = row * maskRowStrideBytes;
            for (int col = 0; col < width; col++)
            {
                int byteIdx = rowOffset + (col >> 3);
                byte bitMask = (byte)(0x80 >> (col & 7));
                bool andBit = byteIdx < andPlane.Length && (andPlane[byteIdx] & bitMask) != 0;
                int dst = ((row * width) + col) * 4;
                // A set AND bit clears the pixel to transparent black; a clear bit keeps the
                // colour and makes it fully opaque.
                if (andBit)
                {
                    bgra[dst] = 0;
                    bgra[dst + 1] = 0;
                    bgra[dst + 2] = 0;
                    bgra[dst + 3] = 0;
                }
                else
                {
                    bgra[dst + 3] = 0xFF;
                }
            }
        }
    }

    /// <summary>
    /// Checks every fourth byte from index 3, the alpha of each BGRA pixel; an empty span gives
    /// false.
    /// </summary>
    public static bool HasAnyVisiblePixel(ReadOnlySpan<byte> bgra)
    {
        for (int i = 3; i < bgra.Length; i += 4)
        {
            if (bgra[i] != 0)
                return true;
        }

        return false;
    }
}
