/*
 * Holds one captured cursor image: pixel and logical sizes and hot spots, BGRA32 and PNG bytes, a
 * hash and a hint.
 */
namespace ValroVio.Host;

/// <summary>
/// Record equality compares the two byte arrays by reference, not by their contents.
/// </summary>
public sealed record CapturedCursorAsset(
    int PixelWidth,
    int PixelHeight,
    int PixelHotSpotX,
    int PixelHotSpotY,
    double LogicalWidth,
    double LogicalHeight,
    double LogicalHotSpotX,
    double LogicalHotSpotY,
    byte[] Bgra32,
    byte[] PngBytes,
    string Hash,
    string SystemHint);
