namespace ValroVio.Protocol;

/// <summary>
/// NV12 frame geometry descriptor carrying both the MF no-margin coded
/// dimensions and the resolved visible display area.
/// </summary>
public sealed record Nv12FrameLayout(
    int CodedWidth,
    int CodedHeight,
    int DefaultStride,
    int CropX,
    int CropY,
    int DisplayWidth,
    int DisplayHeight,
    bool IsBt601 = false,
    bool IsFullRange = false)
{
    /// <summary>
    /// Minimum contiguous packed-NV12 carrier size suggested by the MF geometry
    /// (luma plane plus interleaved chroma plane at the given pitch).
    /// </summary>
    public long MinimumContiguousBytes(int? actualPitch = null)
    {
        // The sign of a stride only marks a bottom-up layout, so the size uses its magnitude; a
        // pitch narrower than the coded width is raised to it.
        var pitch = Math.Abs(actualPitch ?? DefaultStride);
        if (pitch < CodedWidth)
            pitch = CodedWidth;
        var lumaBytes = checked((long)pitch * CodedHeight);
        // Chroma rows round up, so an odd height of 5 needs 3 interleaved chroma rows.
        var chromaRows = (CodedHeight + 1) / 2;
        var chromaBytes = checked((long)pitch * chromaRows);
        return lumaBytes + chromaBytes;
    }

    /// <summary>
    /// Conversion reads the NV12 V byte at pairStart+1. For odd DisplayWidth
    /// the viewport visits that final odd index, so the required length uses
    /// the same pair rule: uvIndex = (CropX + DisplayWidth - 1 | 1) + 1.
    /// </summary>
    public long RequiredBytesForCrop(int actualPitch)
    {
        var pitch = Math.Abs(actualPitch);
        // A pitch that cannot hold the visible columns yields long.MaxValue, so any real buffer
        // length fails the size check.
        if (pitch < CropX + DisplayWidth)
            return long.MaxValue;
        var ySpan = checked((long)pitch * CodedHeight);
        // Only the chroma rows up to the last visible one are counted; that row adds just its
        // bytes up to the last V byte.
        var lastVisibleUvRow = (CropY + DisplayHeight - 1) >> 1;
        var uvSpan = checked((long)lastVisibleUvRow * pitch);
        // Example: CropX=0, DisplayWidth=5 gives last x=4, pair start 4|1=5 and a required end of
        // 6 bytes into the chroma row.
        var sourcePairStart = (CropX + DisplayWidth - 1) | 1;
        var lastUvIndex = sourcePairStart + 1;
        return ySpan + uvSpan + lastUvIndex;
    }

    public string FormatLogSummary() =>
        $"coded={CodedWidth}x{CodedHeight} stride={DefaultStride} display=({CropX},{CropY},{DisplayWidth}x{DisplayHeight}) matrix={(IsBt601 ? "BT.601" : "BT.709")} range={(IsFullRange ? "full" : "limited")}";

    public static Nv12FrameLayout Compute(
        int codedWidth,
        int codedHeight,
        int? defaultStride,
        MfVideoArea? minDisplayAperture,
        MfVideoArea? geometricAperture,
        int fallbackDisplayWidth,
        int fallbackDisplayHeight,
        uint? yuvMatrix = null,
        uint? nominalRange = null)
    {
        // Widths or heights below 2 cannot hold one chroma pair, so the fallback display size is
        // used, with 2 as the floor.
        var safeCodedW = codedWidth >= 2
            ? codedWidth
            : Math.Max(2, fallbackDisplayWidth);
        var safeCodedH = codedHeight >= 2
            ? codedHeight
            : Math.Max(2, fallbackDisplayHeight);

        var stride = defaultStride ?? safeCodedW;
        // A stride narrower than the coded width is widened, keeping its sign.
        if (Math.Abs(stride) < safeCodedW)
            stride = stride < 0 ? -safeCodedW : safeCodedW;

        int offsetX = 0, offsetY = 0;
        int dispW, dispH;

        // The minimum display aperture wins over the geometric aperture; either is used only when
        // it fits inside the coded size.
        if (minDisplayAperture is { } minDispAp &&
            minDispAp.IsValidWithin(safeCodedW, safeCodedH))
        {
            // MinimumDisplayAperture determines the actual display rectangle;
            // OffsetX/Y give the starting position.
            offsetX = minDispAp.OffsetX;
            offsetY = minDispAp.OffsetY;
            dispW   = minDispAp.Width;
            dispH   = minDispAp.Height;
        }
        else if (geometricAperture is { } geoAp &&
                 geoAp.IsValidWithin(safeCodedW, safeCodedH))
        {
            offsetX = geoAp.OffsetX;
            offsetY = geoAp.OffsetY;
            dispW   = geoAp.Width;
            dispH   = geoAp.Height;
        }
        else
        {
            // With no usable aperture the frame starts at the origin and the fallback size is
            // clamped to the coded size.
            dispW = fallbackDisplayWidth >= 2
                ? Math.Min(fallbackDisplayWidth, safeCodedW)
                : safeCodedW;
            dispH = fallbackDisplayHeight >= 2
                ? Math.Min(fallbackDisplayHeight, safeCodedH)
                : safeCodedH;
        }

        // MF_MT_YUV_MATRIX=2 is BT.601; anything else is treated as BT.709.
        var isBt601    = yuvMatrix   == MfConstants.MFVideoTransferMatrix_BT601;
        // MF_MT_VIDEO_NOMINAL_RANGE=1 is full range (0-255); 2 is limited (16-235). Missing -> limited.
        var isFullRange = nominalRange == MfConstants.MFNominalRange_0_255;

        return new Nv12FrameLayout(
            safeCodedW, safeCodedH, stride,
            offsetX, offsetY,
            dispW, dispH,
            isBt601, isFullRange);
    }
}
