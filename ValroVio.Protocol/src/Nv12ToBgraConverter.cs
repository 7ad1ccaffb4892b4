/*
 * Converts the cropped display rectangle of an NV12 frame into packed 4-byte BGRA pixels with
 * opaque alpha, using integer fixed-point arithmetic. The span overload pins the buffer and hands
 * its length to the pointer overload. That overload validates pitch, destination size and, unless
 * the length is negative, source size against the layout's crop requirement. It then converts
 * rows, split into parallel bands for frames at least 720 rows tall. Failures return false with a
 * message in error instead of throwing.
 */
namespace ValroVio.Protocol;

/// <summary>
/// Converts the visible area of an NV12 frame into a packed BGRA buffer.
/// </summary>
public static class Nv12ToBgraConverter
{
    public static unsafe bool Convert(
        ReadOnlySpan<byte> nv12,
        int pitch,
        Nv12FrameLayout layout,
        byte[] dstBgra,
        out string? error)
    {
        // Rejected before pinning so the caller gets a message about the empty span rather than
        // the null-pointer check below.
        if (nv12.IsEmpty)
        {
            error = "NV12 source span is empty";
            return false;
        }

        fixed (byte* source = nv12)
        {
            return Convert(source, nv12.Length, pitch, layout, dstBgra, out error);
        }
    }

    /// <summary>
    /// Pointer-based conversion. A negative <paramref name="bufferLength"/>
    /// skips the source length check.
    /// </summary>
    public static unsafe bool Convert(
        byte* scanline0,
        int bufferLength,
        int pitch,
        Nv12FrameLayout layout,
        byte[] dstBgra,
        out string? error)
    {
        error = null;
        if (scanline0 == null)
        {
            error = "NV12 scanline0 pointer is null";
            return false;
        }
        if (pitch <= 0)
        {
            error = $"Unsupported non-positive NV12 pitch={pitch}";
            return false;
        }
        // This check runs even when the length check is skipped, because every visible row reads
        // up to column CropX+DisplayWidth-1 within a single pitch.
        if (pitch < layout.CropX + layout.DisplayWidth)
        {
            error = $"NV12 pitch={pitch} is narrower than cropX({layout.CropX})+displayWidth({layout.DisplayWidth})";
            return false;
        }

        // Destination rows are packed with no padding, DisplayWidth*4 bytes each; for example,
        // 1920x1080 needs 8,294,400 bytes.
        var requiredDst = (long)layout.DisplayWidth * layout.DisplayHeight * 4L;
        if (dstBgra.Length < requiredDst)
        {
            error = $"Destination BGRA buffer too small ({dstBgra.Length} < {requiredDst})";
            return false;
        }

        if (bufferLength >= 0)
        {
            var requiredSrc = layout.RequiredBytesForCrop(pitch);
            if (bufferLength < requiredSrc)
            {
                error = $"NV12 buffer too small ({bufferLength} < required {requiredSrc} for pitch={pitch} {layout.FormatLogSummary()})";
                return false;
            }
        }

        var yPlane = scanline0;
        // The interleaved UV plane begins after CodedHeight luma rows, not DisplayHeight rows, so
        // the coded height must match the buffer's real layout.
        var uvPlane = scanline0 + (long)pitch * layout.CodedHeight;
        var dispW = layout.DisplayWidth;
        var dispH = layout.DisplayHeight;
        var cropX = layout.CropX;
        var cropY = layout.CropY;
        var isBt601 = layout.IsBt601;
        var isFullRange = layout.IsFullRange;

        fixed (byte* dst = dstBgra)
        {
            // Addresses are carried as nint because fixed locals cannot be captured by the
            // Parallel.For lambda. Parallel.For returns before the fixed block ends, so the buffer
            // stays pinned.
            var yAddr = (nint)yPlane;
            var uvAddr = (nint)uvPlane;
            var dstAddr = (nint)dst;

            var bandCount = dispH >= 720
                ? Math.Clamp(Environment.ProcessorCount, 1, 8)
                : 1;

            if (bandCount == 1)
            {
                ConvertRowRange(yAddr, uvAddr, dstAddr, pitch, cropX, cropY, dispW, 0, dispH, isBt601, isFullRange);
            }
            else
            {
                // Ceiling division covers every row. For example, 721 rows over 8 bands gives 91
                // rows per band, and the last band covers rows 637 to 720.
                var rowsPerBand = (dispH + bandCount - 1) / bandCount;
                Parallel.For(0, bandCount, band =>
                {
                    var start = band * rowsPerBand;
                    var end = Math.Min(dispH, start + rowsPerBand);
                    if (start < end)
                        ConvertRowRange(yAddr, uvAddr, dstAddr, pitch, cropX, cropY, dispW, start, end, isBt601, isFullRange);
                });
            }
        }

        return true;
    }

    private static unsafe void ConvertRowRange(
        nint yPlaneAddr,
        nint uvPlaneAddr,
        nint dstBaseAddr,
        int pitch,
        int cropX,
        int cropY,
        int dispW,
        int yStart,
        int yEnd,
        bool isBt601,
        bool isFullRange)
    {
        var yPlane = (byte*)yPlaneAddr;
        var uvPlane = (byte*)uvPlaneAddr;
        var dstBase = (byte*)dstBaseAddr;

        // 8.8 fixed-point coefficients.
        var lumaOffset = isFullRange ? 0 : 16;
        // Traced example: in limited range Y=235 with neutral chroma gives (298*219+128)>>8 = 255.
        // In full range Y=255 gives (256*255+128)>>8 = 255.
        var lumaScale = isFullRange ? 256 : 298;
        int crToR, cbToG, crToG, cbToB;
        if (isFullRange)
        {
            if (isBt601)
            {
                crToR = 359; cbToG = 88; crToG = 183; cbToB = 454;
            }
            else
            {
                crToR = 403; cbToG = 48; crToG = 120; cbToB = 475;
            }
        }
        else if (isBt601)
        {
            crToR = 409; cbToG = 100; crToG = 208; cbToB = 516;
        }
        else
        {
            crToR = 459; cbToG = 55; crToG = 136; cbToB = 541;
        }

        for (var row = yStart; row < yEnd; row++)
        {
            var srcRow = cropY + row;
            var yRow = yPlane + (long)srcRow * pitch;
            // Each chroma row serves two luma rows, so source rows 6 and 7 both read UV row 3.
            var uvRow = uvPlane + (long)(srcRow >> 1) * pitch;
            var dstRow = dstBase + (long)row * dispW * 4L;

            for (var col = 0; col < dispW; col++)
            {
                var x = cropX + col;
                // Cb and Cr are interleaved per pixel pair, so x=5 reads Cb at index 4 and Cr at
                // index 5.
                var pairStart = x & ~1;
                var luma = yRow[x] - lumaOffset;
                var cb = uvRow[pairStart] - 128;
                var cr = uvRow[pairStart + 1] - 128;
                // The added 128 rounds to nearest before the 8-bit shift drops the fraction.
                var scaledLuma = lumaScale * luma + 128;

                var r = (scaledLuma + crToR * cr) >> 8;
                var g = (scaledLuma - cbToG * cb - crToG * cr) >> 8;
                var b = (scaledLuma + cbToB * cb) >> 8;

                var pixel = dstRow + col * 4;
                // Clamping is needed because the chroma terms can push results below 0 or above
                // 255. Output bytes go in B, G, R, A order.
                pixel[0] = (byte)Math.Clamp(b, 0, 255);
                pixel[1] = (byte)Math.Clamp(g, 0, 255);
                pixel[2] = (byte)Math.Clamp(r, 0, 255);
                pixel[3] = 255;
            }
        }
    }
}
