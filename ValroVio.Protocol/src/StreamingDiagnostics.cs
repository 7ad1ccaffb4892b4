/*
 * Declares immutable records: one holds video packet, frame and decode-failure counts, the other
 * bundles a tick's keyframe request, retry attempt, diagnosis and stats.
 */
namespace ValroVio.Protocol;

/// <summary>
/// Records compare by value, so snapshots with identical counts and codec are equal.
/// </summary>
public sealed record PeriodicVideoStatsSnapshot(
    long ElapsedMs,
    long IntervalRxPackets,
    long IntervalAssembledFrames,
    long IntervalDecodedFrames,
    long IntervalDecodeFailures,
    long TotalRxPackets,
    long TotalAssembledFrames,
    long TotalDecodedFrames,
    long TotalDecodeFailures,
    bool FirstFrameReceived,
    string ActiveCodec);

public sealed record FirstFrameTickActions(
    bool ShouldRequestKeyframe,
    int KeyframeRetryAttempt,
    FirstFrameDiagnosis UpdatedDiagnosis,
    PeriodicVideoStatsSnapshot PeriodicStats);
