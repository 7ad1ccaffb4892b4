/*
 * Sits between frame reassembly and a decode loop and decides, for each reassembled video frame,
 * whether to queue it, drop it or flush the queue, returning a MediaRecoveryAction that tells the
 * caller whether to ask the host for a keyframe and what bitrate and frame rate to request. Every
 * mutable field is guarded by one lock, while a semaphore capped at one permit wakes the async
 * consumer. After construction or a reset the queue waits for a keyframe, and it drops
 * non-keyframes until one arrives. Keyframe requests from every path share one rate-limit
 * timestamp. Backlog episodes counted in a sliding window step the adaptive targets down, and
 * TickWatchdog steps them back up and repeats missed keyframe requests.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValroVio.Protocol;

/// <summary>
/// Bounded client-side queue for reassembled video frames. Prevents decode backlog,
/// adapts bitrate/FPS downward after repeated overload, and requests keyframes when
/// the pipeline cannot continue safely without one.
/// </summary>
public sealed class ClientMediaRecoveryQueue : IDisposable
{
    public const int DefaultMaxQueuedFrames = 4;
    public const long DefaultKeyframeRequestMinIntervalMs = 1000;
    public const long DefaultOverloadWindowMs = 10000;
    public const int DefaultOverloadEpisodeThreshold = 3;
    public const long DefaultOverloadStepCooldownMs = 5000;
    public const long DefaultRecoveryStableMs = 20000;
    /// <summary>
    /// Minimum adaptive bitrate floor. Kept high to avoid degrading image quality
    /// when the root cause is network packet loss, not actual throughput pressure.
    /// The adaptive logic still reduces bitrate on overload (multiplies by 0.65),
    /// but never below this floor.
    /// </summary>
    public const int DefaultMinAdaptiveBitrate = 1600000;
    /// <summary>
    /// Minimum adaptive frame rate floor. FPS is never dropped below 15 even under
    /// severe network overload, prioritizing smoothness over other degradation.
    /// </summary>
    public const int DefaultMinAdaptiveFrameRate = 15;

    /// <summary>
    /// FPS ladder for adaptive step-down / step-up. These are the only FPS values the
    /// system will request from the host.
    /// </summary>
    private static readonly int[] FpsLadder = { 15, 20, 30, 45, 60, 120 };

    private readonly int _maxQueuedFrames;
    private readonly long _keyframeMinIntervalMs;
    private readonly long _overloadWindowMs;
    private readonly int _overloadEpisodeThreshold;
    private readonly long _overloadStepCooldownMs;
    private readonly long _recoveryStableMs;

    private readonly object _lock = new();
    private readonly Queue<AssembledFrame> _frames = new();
    /// <summary>
    /// Holds one timestamp per backlog episode; RecordBacklogEpisodeLocked prunes entries older
    /// than the overload window and compares the remaining count with the threshold.
    /// </summary>
    private readonly Queue<long> _backlogEpisodeTimestampsMs = new();
    /// <summary>
    /// Starts with no permits and is released only when its count is zero, so it acts as a wake
    /// flag rather than a frame count.
    /// </summary>
    private readonly SemaphoreSlim _frameAvailable = new(0);
    private int _baseMaxBitrate;
    private int _baseTargetFrameRate;
    private int _adaptiveBitrate; // 0 = use base target
    private int _adaptiveFrameRate; // 0 = use base target
    private bool _seenAnyVideoFrame;
    /// <summary>
    /// Gap detection compares each incoming frame ID with this; null after a reset or config reset,
    /// so the next frame is not checked.
    /// </summary>
    private uint? _lastAcceptedFrameId;
    private ulong _totalQueueDrops;
    private ulong _totalFrameSkips;
    private ulong _totalKeyframeRequests;
    /// <summary>
    /// These three hold the totals at the last ConsumeStatsInterval call, so each snapshot reports
    /// only what happened since then.
    /// </summary>
    private ulong _lastLoggedQueueDrops;
    private ulong _lastLoggedFrameSkips;
    private ulong _lastLoggedKeyframeRequests;
    /// <summary>
    /// A quarter of long.MinValue keeps nowMs minus this value far from overflow while still being
    /// large enough to pass every interval check on first use.
    /// </summary>
    private long _lastOverloadStepMs = long.MinValue / 4;
    private long _lastBacklogEpisodeMs = long.MinValue / 4;
    /// <summary>
    /// Starts true, so the first frame accepted must be a keyframe.
    /// </summary>
    private bool _awaitingKeyframe = true;
    private long _lastAutoKeyframeRequestMs = long.MinValue / 4;
    /// <summary>
    /// Set only when the queue enters the awaiting state, so the watchdog measures how long it has
    /// been waiting.
    /// </summary>
    private long _awaitingKeyframeSinceMs = long.MinValue / 4;

    public ClientMediaRecoveryQueue(
        int baseMaxBitrate = 28_000_000,
        int baseTargetFrameRate = 60,
        int maxQueuedFrames = DefaultMaxQueuedFrames,
        long keyframeRequestMinIntervalMs = DefaultKeyframeRequestMinIntervalMs,
        long overloadWindowMs = DefaultOverloadWindowMs,
        int overloadEpisodeThreshold = DefaultOverloadEpisodeThreshold,
        long overloadStepCooldownMs = DefaultOverloadStepCooldownMs,
        long recoveryStableMs = DefaultRecoveryStableMs)
    {
        // Each setting is clamped to a floor so bad input cannot disable the logic; e.g. a base
        // bitrate of 1,000,000 becomes 1,600,000 and a max queue of 0 becomes 1.
        _baseMaxBitrate = Math.Max(DefaultMinAdaptiveBitrate, baseMaxBitrate);
        _baseTargetFrameRate = Math.Max(DefaultMinAdaptiveFrameRate, baseTargetFrameRate);
        _maxQueuedFrames = Math.Max(1, maxQueuedFrames);
        _keyframeMinIntervalMs = Math.Max(100, keyframeRequestMinIntervalMs);
        // The window's floor is the keyframe-interval default, so an overload window of 500 ms
        // becomes 1000 ms.
        _overloadWindowMs = Math.Max(DefaultKeyframeRequestMinIntervalMs, overloadWindowMs);
        _overloadEpisodeThreshold = Math.Max(1, overloadEpisodeThreshold);
        _overloadStepCooldownMs = Math.Max(500, overloadStepCooldownMs);
        _recoveryStableMs = Math.Max(2000, recoveryStableMs);
    }

    public int MaxQueuedFrames => _maxQueuedFrames;
    public long KeyframeRequestMinIntervalMs => _keyframeMinIntervalMs;

    public bool IsAwaitingKeyframe
    {
        get
        {
            lock (_lock)
            {
                return _awaitingKeyframe;
            }
        }
    }

    public int QueuedFrameCount
    {
        get
        {
            lock (_lock)
            {
                return _frames.Count;
            }
        }
    }

    public ulong TotalQueueDrops
    {
        get
        {
            lock (_lock)
            {
                return _totalQueueDrops;
            }
        }
    }

    public ulong TotalFrameSkips
    {
        get
        {
            lock (_lock)
            {
                return _totalFrameSkips;
            }
        }
    }

    public ulong TotalKeyframeRequests
    {
        get
        {
            lock (_lock)
            {
                return _totalKeyframeRequests;
            }
        }
    }

    /// <summary>
    /// Returns 0 while no adaptive override is active, not the effective bitrate; the frame-rate
    /// property below works the same way.
    /// </summary>
    public int AdaptiveRequestedBitrate
    {
        get
        {
            lock (_lock)
            {
                return _adaptiveBitrate;
            }
        }
    }

    public int AdaptiveRequestedFrameRate
    {
        get
        {
            lock (_lock)
            {
                return _adaptiveFrameRate;
            }
        }
    }

    /// <summary>
    /// Update the user's chosen base targets (e.g. after settings change) while keeping
    /// adaptive overrides below those ceilings.
    /// </summary>
    public void UpdateStreamTargets(int baseMaxBitrate, int baseTargetFrameRate)
    {
        lock (_lock)
        {
            _baseMaxBitrate = Math.Max(DefaultMinAdaptiveBitrate, baseMaxBitrate);
            _baseTargetFrameRate = Math.Max(DefaultMinAdaptiveFrameRate, baseTargetFrameRate);
            // An override at or above the new ceiling is cleared to 0, e.g. an adaptive 5,000,000
            // with a new base of 4,000,000; an override below the new base is kept.
            if (_adaptiveBitrate > 0 && _adaptiveBitrate >= _baseMaxBitrate)
            {
                _adaptiveBitrate = 0;
            }
            if (_adaptiveFrameRate > 0 && _adaptiveFrameRate >= _baseTargetFrameRate)
            {
                _adaptiveFrameRate = 0;
            }
        }
    }

    public void ResetForNewSession(int baseMaxBitrate, int baseTargetFrameRate)
    {
        lock (_lock)
        {
            // Unlike OnVideoConfigReset, this also clears the adaptive overrides, the episode
            // history and every counter, including the interval baselines.
            _frames.Clear();
            _backlogEpisodeTimestampsMs.Clear();
            _baseMaxBitrate = Math.Max(DefaultMinAdaptiveBitrate, baseMaxBitrate);
            _baseTargetFrameRate = Math.Max(DefaultMinAdaptiveFrameRate, baseTargetFrameRate);
            _adaptiveBitrate = 0;
            _adaptiveFrameRate = 0;
            _lastOverloadStepMs = long.MinValue / 4;
            _lastBacklogEpisodeMs = long.MinValue / 4;
            _awaitingKeyframe = true;
            _seenAnyVideoFrame = false;
            _lastAcceptedFrameId = null;
            _lastAutoKeyframeRequestMs = long.MinValue / 4;
            _awaitingKeyframeSinceMs = long.MinValue / 4;
            _totalQueueDrops = 0;
            _totalFrameSkips = 0;
            _totalKeyframeRequests = 0;
            _lastLoggedQueueDrops = 0;
            _lastLoggedFrameSkips = 0;
            _lastLoggedKeyframeRequests = 0;
        }
    }

    /// <summary>Decoder will be rebuilt after video config reset — require a clean keyframe.</summary>
    public void OnVideoConfigReset(long nowMs)
    {
        lock (_lock)
        {
            _frames.Clear();
            _awaitingKeyframe = true;
            // The timestamp is set directly rather than through EnterAwaitingKeyframeLocked, so
            // the watchdog timer restarts even if the queue was already waiting.
            _awaitingKeyframeSinceMs = nowMs;
            _lastAcceptedFrameId = null;
        }
    }

    /// <summary>Record a keyframe request sent outside <see cref="MediaRecoveryAction"/> (resync, etc.).</summary>
    public void RecordExternalKeyframeRequest(long nowMs)
    {
        lock (_lock)
        {
            _totalKeyframeRequests++;
            // External requests share the automatic rate limit, so automatic requests are held
            // back for a full interval afterwards; Math.Max stops an older timestamp from moving
            // the window back.
            _lastAutoKeyframeRequestMs = Math.Max(_lastAutoKeyframeRequestMs, nowMs);
        }
    }

    /// <summary>
    /// Hard RTP sequence gap before reassembly — drop unusable context and demand IDR.
    /// </summary>
    public MediaRecoveryAction RecordRawQueueDrop(long nowMs)
    {
        lock (_lock)
        {
            _totalQueueDrops++;
            var wasAwaitingKeyframe = _awaitingKeyframe;
            var flushed = FlushQueueLocked();
            _totalFrameSkips += (ulong)flushed;
            EnterAwaitingKeyframeLocked(nowMs);

            var backlogOverload = false;
            // An episode is recorded only when this drop ends a running stream, so repeated drops
            // while the queue already waits for a keyframe count once.
            if (!wasAwaitingKeyframe)
            {
                backlogOverload = RecordBacklogEpisodeLocked(nowMs);
            }

            var shouldRequest = TryConsumeKeyframeRequestTokenLocked(nowMs);
            return new MediaRecoveryAction(
                shouldRequest,
                shouldRequest ? "mediaQueueDrop" : null,
                backlogOverload,
                _adaptiveBitrate,
                _adaptiveFrameRate,
                false,
                flushed,
                true);
        }
    }

    public MediaRecoveryAction RecordDecodeFailure(long nowMs)
    {
        lock (_lock)
        {
            // A decode failure flushes the queue and asks for a keyframe, but it records no
            // backlog episode, so it never changes the adaptive targets.
            var flushed = FlushQueueLocked();
            _totalFrameSkips += (ulong)flushed;
            EnterAwaitingKeyframeLocked(nowMs);
            var shouldRequest = TryConsumeKeyframeRequestTokenLocked(nowMs);
            return new MediaRecoveryAction(
                shouldRequest,
                shouldRequest ? "decodeFailure" : null,
                false,
                _adaptiveBitrate,
                _adaptiveFrameRate,
                false,
                flushed,
                true);
        }
    }

    public MediaRecoveryAction EnqueueAssembledVideoFrame(AssembledFrame frame, ulong assemblerDroppedDelta, long nowMs)
    {
        if (frame.IsAudio)
        {
            throw new ArgumentException("Audio frames must bypass video frame recovery queue", nameof(frame));
        }

        lock (_lock)
        {
            // Once set, this lets TickWatchdog send keyframe requests; it stays false until the
            // first video frame arrives, so the watchdog stays quiet before streaming starts.
            _seenAnyVideoFrame = true;

            // Logical frame ID gap — we accepted a frame but the next one skips IDs.
            // This means packets were lost somewhere between those two frame IDs.
            var frameIdGap = false;
            if (_lastAcceptedFrameId.HasValue)
            {
                // uint arithmetic wraps, so after uint.MaxValue the expected ID is 0.
                var expected = _lastAcceptedFrameId.Value + 1u;
                if (frame.FrameID != expected)
                {
                    // The subtraction is unsigned, so an older ID wraps to a huge value and is not
                    // flagged: last 100 and frame 105 gives 5 (flagged), frame 99 gives 4294967295
                    // (ignored), and last uint.MaxValue with frame 2 gives 3 (flagged). Jumps of
                    // 10000 or more are accepted without a flag.
                    var gap = frame.FrameID - _lastAcceptedFrameId.Value;
                    // Allow wrap but flag significant jumps
                    if (gap > 1 && gap < 10000)
                    {
                        frameIdGap = true;
                    }
                }
            }

            // Keyframes are handled first, so a keyframe is accepted even with an ID gap, and it
            // ends any awaiting state.
            if (frame.Keyframe)
            {
                var decodeBacklogBeforeKeyframe = _frames.Count >= _maxQueuedFrames;
                var awaitingWhenKeyframeArrived = _awaitingKeyframe;
                var flushed = 0;
                // With a max of 4, a keyframe behind one queued frame is appended, but two or more
                // queued frames are flushed so decoding starts at the keyframe; a max of 1 with
                // one frame queued also flushes.
                if (awaitingWhenKeyframeArrived || _frames.Count >= 2 || decodeBacklogBeforeKeyframe)
                {
                    flushed = FlushQueueLocked();
                    _totalFrameSkips += (ulong)flushed;
                }

                var backlogOverload = false;
                if (decodeBacklogBeforeKeyframe)
                {
                    backlogOverload = RecordBacklogEpisodeLocked(nowMs);
                }

                _awaitingKeyframe = false;
                // Gap detection restarts from the keyframe's ID.
                _lastAcceptedFrameId = frame.FrameID;
                _frames.Enqueue(frame);
                SignalFrameAvailableLocked();
                return new MediaRecoveryAction(
                    false,
                    null,
                    backlogOverload,
                    _adaptiveBitrate,
                    _adaptiveFrameRate,
                    true,
                    flushed,
                    false);
            }

            if (_awaitingKeyframe)
            {
                // While waiting, each non-keyframe is discarded as a single skip and records no
                // episode; if the rate limit denies the request here, TickWatchdog retries later.
                _totalFrameSkips++;
                var shouldRequest = TryConsumeKeyframeRequestTokenLocked(nowMs);
                return new MediaRecoveryAction(
                    shouldRequest,
                    shouldRequest ? "awaitingKeyframe" : null,
                    false,
                    _adaptiveBitrate,
                    _adaptiveFrameRate,
                    false,
                    1,
                    false);
            }

            // Loss seen by the assembler or in the IDs makes later frames undecodable until the
            // next keyframe. Skipped counts the flushed frames plus this one, e.g. 3 queued gives
            // 4, and the reason names the assembler drop when both signals are present.
            if (assemblerDroppedDelta > 0 || frameIdGap)
            {
                var flushed = FlushQueueLocked();
                var skipped = flushed + 1;
                _totalFrameSkips += (ulong)skipped;
                EnterAwaitingKeyframeLocked(nowMs);
                var shouldRequest = TryConsumeKeyframeRequestTokenLocked(nowMs);
                var assemblerDrop = assemblerDroppedDelta > 0;
                return new MediaRecoveryAction(
                    shouldRequest,
                    shouldRequest
                        ? (assemblerDrop ? "assemblerFrameDrop" : "frameGap")
                        : null,
                    false,
                    _adaptiveBitrate,
                    _adaptiveFrameRate,
                    false,
                    skipped,
                    true);
            }

            // A full queue means the decoder is behind: the queue and the current frame are
            // discarded, and the event counts as a backlog episode that may step the targets down.
            if (_frames.Count >= _maxQueuedFrames)
            {
                var flushed = FlushQueueLocked();
                var skipped = flushed + 1;
                _totalFrameSkips += (ulong)skipped;
                EnterAwaitingKeyframeLocked(nowMs);
                var backlogOverload = RecordBacklogEpisodeLocked(nowMs);
                var shouldRequest = TryConsumeKeyframeRequestTokenLocked(nowMs);
                return new MediaRecoveryAction(
                    shouldRequest,
                    shouldRequest ? "decodeBacklog" : null,
                    backlogOverload,
                    _adaptiveBitrate,
                    _adaptiveFrameRate,
                    false,
                    skipped,
                    true);
            }

            // Only frames that are actually queued advance the last accepted ID; the discard
            // branches above leave it alone, and their awaiting state rejects the next
            // non-keyframe anyway.
            _lastAcceptedFrameId = frame.FrameID;
            _frames.Enqueue(frame);
            SignalFrameAvailableLocked();
            return new MediaRecoveryAction(
                false,
                null,
                false,
                _adaptiveBitrate,
                _adaptiveFrameRate,
                true,
                0,
                false);
        }
    }

    /// <summary>
    /// This does not take a semaphore permit, so one can remain after the queue is drained;
    /// DequeueAsync then wakes once, finds nothing and waits again.
    /// </summary>
    public bool TryDequeue(out AssembledFrame? frame)
    {
        lock (_lock)
        {
            if (_frames.Count > 0)
            {
                frame = _frames.Dequeue();
                return true;
            }

            frame = null;
            return false;
        }
    }

    /// <summary>
    /// Waits for the next assembled frame using a semaphore signal instead of a Delay/poll loop,
    /// so the waiter wakes as soon as EnqueueAssembledVideoFrame signals a new frame.
    /// </summary>
    public async ValueTask<AssembledFrame> DequeueAsync(CancellationToken ct)
    {
        // The queue is checked before waiting, and one permit can stand for several frames, so the
        // loop drains all of them. A frame enqueued between a failed TryDequeue and WaitAsync
        // still releases a permit, so no wakeup is lost; cancellation ends the wait with an
        // exception from WaitAsync.
        while (true)
        {
            if (TryDequeue(out var f) && f is not null)
            {
                return f;
            }

            await _frameAvailable.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    public MediaRecoveryAction TickWatchdog(long nowMs)
    {
        lock (_lock)
        {
            var shouldRequest = false;
            string? reason = null;
            // The token is consumed only after the other checks pass, and the watchdog fires only
            // after the queue has waited at least one keyframe interval since it entered the
            // awaiting state.
            if (_seenAnyVideoFrame && _awaitingKeyframe
                && nowMs - _awaitingKeyframeSinceMs >= _keyframeMinIntervalMs
                && TryConsumeKeyframeRequestTokenLocked(nowMs))
            {
                shouldRequest = true;
                reason = "awaitingKeyframeWatchdog";
            }

            // Step adaptive bitrate/FPS back toward base targets when the link has been clean
            // for the recovery interval and no recent backlog episode occurred.
            var fpsOrBitrateChanged = false;
            if (_adaptiveBitrate > 0 || _adaptiveFrameRate > 0)
            {
                // Both step-downs and step-ups update _lastOverloadStepMs, so with defaults the
                // step-ups come at least 20000 ms apart and only after 20000 ms with no backlog
                // episode.
                if (nowMs - _lastBacklogEpisodeMs >= _recoveryStableMs
                    && nowMs - _lastOverloadStepMs >= _recoveryStableMs)
                {
                    _lastOverloadStepMs = nowMs;

                    if (_adaptiveBitrate > 0)
                    {
                        // For example 1,600,000 becomes 2,000,000. A down step (0.65) followed by
                        // an up step (1.25) gives 0.8125, so recovery takes more steps than
                        // degradation, and the override clears once it reaches the base.
                        var steppedUp = (int)Math.Round(_adaptiveBitrate * 1.25);
                        _adaptiveBitrate = steppedUp >= _baseMaxBitrate ? 0 : steppedUp;
                    }

                    if (_adaptiveFrameRate > 0)
                    {
                        var steppedUpFps = StepUpFps(_adaptiveFrameRate, _baseTargetFrameRate);
                        // With a base of 60, 30 steps to 45, and 45 steps to 60, which clears the
                        // override.
                        _adaptiveFrameRate = steppedUpFps >= _baseTargetFrameRate ? 0 : steppedUpFps;
                    }

                    fpsOrBitrateChanged = true;
                }
            }

            return new MediaRecoveryAction(
                shouldRequest,
                reason,
                fpsOrBitrateChanged,
                _adaptiveBitrate,
                _adaptiveFrameRate,
                false,
                0,
                false);
        }
    }

    public MediaRecoveryStatsSnapshot ConsumeStatsInterval()
    {
        lock (_lock)
        {
            // The interval values are differences from the baselines saved at the previous call,
            // so calling this resets the interval.
            var intervalDrops = _totalQueueDrops - _lastLoggedQueueDrops;
            var intervalSkips = _totalFrameSkips - _lastLoggedFrameSkips;
            var intervalReqs = _totalKeyframeRequests - _lastLoggedKeyframeRequests;
            _lastLoggedQueueDrops = _totalQueueDrops;
            _lastLoggedFrameSkips = _totalFrameSkips;
            _lastLoggedKeyframeRequests = _totalKeyframeRequests;
            return new MediaRecoveryStatsSnapshot(
                intervalDrops,
                _totalQueueDrops,
                intervalSkips,
                _totalFrameSkips,
                intervalReqs,
                _totalKeyframeRequests,
                _adaptiveBitrate,
                _adaptiveFrameRate,
                _frames.Count,
                _awaitingKeyframe);
        }
    }

    private int FlushQueueLocked()
    {
        var count = _frames.Count;
        if (count > 0)
        {
            _frames.Clear();
        }

        return count;
    }

    /// <summary>
    /// Signal that a frame is available for the drain loop.
    /// Called under _lock — cheap (just a CAS on the semaphore count).
    /// </summary>
    private void SignalFrameAvailableLocked()
    {
        // The check and the release both run under _lock, and the consumer only decrements, so the
        // count never exceeds one.
        if (_frameAvailable.CurrentCount == 0)
        {
            _frameAvailable.Release();
        }
    }

    public void Dispose()
    {
        _frameAvailable.Dispose();
    }

    private void EnterAwaitingKeyframeLocked(long nowMs)
    {
        // The timestamp is set only on entering the state, so repeated failures do not push the
        // watchdog deadline back.
        if (!_awaitingKeyframe)
        {
            _awaitingKeyframeSinceMs = nowMs;
        }

        _awaitingKeyframe = true;
    }

    private bool TryConsumeKeyframeRequestTokenLocked(long nowMs)
    {
        // This is the one rate limit for automatic keyframe requests. With a 1000 ms interval and
        // the last request at 5000, a request at 5600 is refused and one at 6000 is allowed and
        // counted.
        if (nowMs - _lastAutoKeyframeRequestMs < _keyframeMinIntervalMs)
        {
            return false;
        }

        _lastAutoKeyframeRequestMs = nowMs;
        _totalKeyframeRequests++;
        return true;
    }

    private bool RecordBacklogEpisodeLocked(long nowMs)
    {
        // This always updates the last-episode time, which blocks step-ups even when no step-down
        // follows.
        _lastBacklogEpisodeMs = nowMs;
        _backlogEpisodeTimestampsMs.Enqueue(nowMs);
        // Entries more than the window old are pruned; one exactly the window old stays. With
        // defaults, episodes at 1000, 4000 and 9000 reach the threshold of 3 and step down;
        // another at 12000 prunes 1000 and still has 3, but it is only 3000 ms after the last
        // step, inside the 5000 ms cooldown, so no step.
        while (_backlogEpisodeTimestampsMs.Count > 0 &&
               nowMs - _backlogEpisodeTimestampsMs.Peek() > _overloadWindowMs)
        {
            _backlogEpisodeTimestampsMs.Dequeue();
        }

        if (_backlogEpisodeTimestampsMs.Count < _overloadEpisodeThreshold)
        {
            return false;
        }

        if (nowMs - _lastOverloadStepMs < _overloadStepCooldownMs)
        {
            return false;
        }

        _lastOverloadStepMs = nowMs;
        // Gentle reduction: 0.65x of the current bitrate,
        // never below DefaultMinAdaptiveBitrate (1.6 Mbps) to avoid degrading image quality
        var baseBitrate = _adaptiveBitrate > 0 ? _adaptiveBitrate : _baseMaxBitrate;
        // Starting from 28,000,000, this gives 18,200,000, then 11,830,000, and so on until it
        // holds at 1,600,000.
        var steppedBitrate = Math.Max(DefaultMinAdaptiveBitrate, (int)Math.Round(baseBitrate * 0.65));
        var currentFps = _adaptiveFrameRate > 0 ? _adaptiveFrameRate : _baseTargetFrameRate;
        var steppedFps = StepDownFps(currentFps);
        // Once both values are at their floors, a step changes nothing and returns false even
        // though the cooldown restarts.
        var changed = steppedBitrate != _adaptiveBitrate || steppedFps != _adaptiveFrameRate;
        _adaptiveBitrate = steppedBitrate;
        _adaptiveFrameRate = steppedFps;
        return changed;
    }

    /// <summary>Step down one rung on the FPS ladder (60→45→30→20→15).</summary>
    private static int StepDownFps(int currentFps)
    {
        // Scans from the top for the largest rung below the current rate, so 60 gives 45, an
        // off-ladder 50 gives 45, and 15 finds no rung and stays at 15.
        for (var i = FpsLadder.Length - 1; i >= 0; i--)
        {
            if (FpsLadder[i] < currentFps)
            {
                return Math.Max(DefaultMinAdaptiveFrameRate, FpsLadder[i]);
            }
        }

        return DefaultMinAdaptiveFrameRate;
    }

    /// <summary>Step up one rung on the FPS ladder (20→30→45→60), capped at ceilingFps.</summary>
    private static int StepUpFps(int currentFps, int ceilingFps)
    {
        // Takes the smallest rung above the current rate, capped at the ceiling, so 45 with a
        // ceiling of 50 gives 50; with no higher rung the ceiling is returned.
        foreach (var fps in FpsLadder)
        {
            if (fps > currentFps)
            {
                return Math.Min(ceilingFps, fps);
            }
        }
        return ceilingFps;
    }
}
