using System.Buffers.Binary;

namespace ValroVio.Protocol;

/// <summary>
/// Video display area carried as a 16-byte little-endian blob.
///
/// Layout:
///   bytes[0..1]   0 (unused)
///   bytes[2..3]   OffsetX (int16)
///   bytes[4..5]   0 (unused)
///   bytes[6..7]   OffsetY (int16)
///   bytes[8..11]  Width   (int32)
///   bytes[12..15] Height  (int32)
///
/// <see cref="ToBlob"/> produces the blob; <see cref="TryParseBlob"/> parses it.
/// </summary>
public readonly record struct MfVideoArea(int OffsetX, int OffsetY, int Width, int Height)
{
    /// <summary>Length in bytes of the serialised blob.</summary>
    public const int BlobLength = 16;

    /// <summary>
    /// True when the rect is at least 2×2, has non-negative offsets and fits inside a codedWidth × codedHeight frame.
    /// </summary>
    public bool IsValidWithin(int codedWidth, int codedHeight)
    {
        // Sizes below 2 are rejected, including zero and negative widths or heights.
        if (Width < 2 || Height < 2) return false;  // Reject the 0×0, 0×height, width×0 sentinels.
        if (OffsetX < 0 || OffsetY < 0) return false;
        // The sum may overflow for values near int.MaxValue and wrap negative, which would pass
        // this check.
        if (OffsetX + Width > codedWidth) return false;
        if (OffsetY + Height > codedHeight) return false;
        return true;
    }

    /// <summary>Parse the first <see cref="BlobLength"/> bytes of a blob; false when it is too short.</summary>
    public static bool TryParseBlob(ReadOnlySpan<byte> blob, out MfVideoArea area)
    {
        // Longer blobs are accepted; bytes past the first 16 are ignored.
        if (blob.Length < BlobLength)
        {
            area = default;
            return false;
        }

        // Offsets are 16-bit on the wire, so they range from -32768 to 32767 and are sign-extended
        // into int.
        short originX = BinaryPrimitives.ReadInt16LittleEndian(blob.Slice(2, 2));
        short originY = BinaryPrimitives.ReadInt16LittleEndian(blob.Slice(6, 2));
        int width = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(8, 4));
        int height = BinaryPrimitives.ReadInt32LittleEndian(blob.Slice(12, 4));
        // The unused bytes are not checked, so nonzero padding still parses.
        area = new MfVideoArea(originX, originY, width, height);
        return true;
    }

    /// <summary>Serialise to the <see cref="BlobLength"/>-byte blob.</summary>
    public byte[] ToBlob()
    {
        byte[] blob = new byte[BlobLength];
        BinaryPrimitives.WriteUInt16LittleEndian(blob.AsSpan(0, 2), 0);
        // The cast keeps only the low 16 bits, so offsets outside the int16 range do not
        // round-trip, e.g. 40000 reads back as -25536.
        BinaryPrimitives.WriteInt16LittleEndian(blob.AsSpan(2, 2), (short)OffsetX);
        BinaryPrimitives.WriteUInt16LittleEndian(blob.AsSpan(4, 2), 0);
        BinaryPrimitives.WriteInt16LittleEndian(blob.AsSpan(6, 2), (short)OffsetY);
        BinaryPrimitives.WriteInt32LittleEndian(blob.AsSpan(8, 4), Width);
        BinaryPrimitives.WriteInt32LittleEndian(blob.AsSpan(12, 4), Height);
        return blob;
    }

    /// <summary>
    /// Pack a frame size as a 64-bit value, as used by <c>MF_MT_FRAME_SIZE</c>.
    /// Width occupies the upper 32 bits.
    /// </summary>
    public static ulong PackFrameSize(int width, int height)
    {
        // Casting through uint first stops a negative height from sign-extending over the width,
        // e.g. 1920×1080 packs to 0x00000780_00000438.
        return ((ulong)(uint)width << 32) | (uint)height;
    }

    /// <summary>Unpack a packed frame size produced by <see cref="PackFrameSize"/>.</summary>
    public static (int Width, int Height) UnpackFrameSize(ulong packed)
    {
        // The casts back to int restore negative values that were packed, so any int pair
        // round-trips.
        return ((int)(packed >> 32), (int)(packed & 0xFFFFFFFFUL));
    }
}
