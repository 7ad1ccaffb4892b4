namespace ValroVio.Host;

/// <summary>
/// One encoded video access unit as produced by a platform encoder (avcc NAL framing,
/// with parameter sets attached for keyframes).
/// </summary>
public sealed record EncodedWinFrame(
    byte[] AvccPayload,
    bool IsKeyframe,
    ulong TimestampMicros,
    byte[]? Sps,
    byte[]? Pps,
    byte[]? Vps = null,
    string Codec = "h264");
