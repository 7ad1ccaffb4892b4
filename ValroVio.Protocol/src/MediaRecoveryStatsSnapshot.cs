namespace ValroVio.Protocol;

/// <summary>
/// Snapshot of queue/recovery counters for client logs and MediaRecoveryNotice to the host.
/// </summary>
public readonly record struct MediaRecoveryStatsSnapshot(
    ulong IntervalQueueDrops,
    ulong TotalQueueDrops,
    ulong IntervalFrameSkips,
    ulong TotalFrameSkips,
    ulong IntervalKeyframeRequests,
    ulong TotalKeyframeRequests,
    int AdaptiveRequestedBitrate,
    int AdaptiveRequestedFrameRate,
    int QueuedFrames,
    bool AwaitingKeyframe);
