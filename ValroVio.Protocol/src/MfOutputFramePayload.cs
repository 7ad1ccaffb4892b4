namespace ValroVio.Protocol;

/// <summary>
/// Pure-managed snapshot of a single ProcessOutput frame, extracted before
/// the sample/media buffer reference is released.
/// </summary>
public sealed record MfOutputFramePayload(byte[] Nv12Bytes, int Pitch);
