namespace ValroVio.Protocol;

/// <summary>
/// Pure-managed snapshot of a Media Foundation MFT output media type candidate.
/// Geometry and color fields are plain CLR types; the native COM object is
/// carried as an opaque token. The type is an immutable record.
/// </summary>
public sealed record MfOutputTypeCandidate(
    Guid Subtype,
    int CodedWidth,
    int CodedHeight,
    int? DefaultStride,
    MfVideoArea? MinDisplayAperture,
    MfVideoArea? GeometricAperture,
    uint? YuvMatrix,
    uint? NominalRange,
    object? NativeToken = null);
