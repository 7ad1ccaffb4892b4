/*
 * Carries one decision about keyframes, QoS and frame handling as a single value.
 */
namespace ValroVio.Protocol;

public readonly record struct MediaRecoveryAction(
    bool ShouldRequestKeyframe,
    string? KeyframeReason,
    bool ShouldSendQoS,
    int RequestedBitrate,
    int RequestedFrameRate,
    bool FrameAccepted,
    int SkippedCount,
    bool RequireDecoderKeyframe);
