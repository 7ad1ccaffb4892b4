using System;
using System.Collections.Generic;

namespace ValroVio.Protocol;

/// <summary>
/// Windowed flow-control for chunked file transfer (the v1.0.2 "real fix" for
/// VIP relay / non-VIP send interruptions).
///
/// Before v1.0.2 the sender pumped chunks in a bare async loop with no
/// outstanding-bytes limit, while the receiver decoded/decrypted/appended/
/// progress-scanned every chunk synchronously before reading the next WebSocket
/// frame. A big file therefore filled the per-client 8 MiB queue and got a 1006
/// abort after ~40 s (and kind=save overwrite=false even retried from 0).
///
/// This controller is sender-side only. It limits unacknowledged in-flight
/// bytes (MaxWindowBytes), adapts the window from receiver file_flow_ack
/// feedback (RTT / throughput / min-RTT / timeout pressure), uses relay<->relay
/// or VIP endpoints (IsRelayPath) as a token-bucket path, and keeps the legacy
/// token bucket / fixed pace delay for compatibility. Any new field in a
/// flow-ack is optional; if the peer never sends one the caller must treat the
/// transfer as legacy and call DegradeToLegacyIfStalled.
/// </summary>
public sealed class FileTransferFlowController
{
    public const long InitialWindowBytes = 256L * 1024;
    public const long MinWindowBytes = 128L * 1024;
    public const long MaxWindowBytes = 4L * 1024 * 1024;
    public const long AckByteInterval = 512L * 1024;
    public const int AckTimeIntervalMs = 200;
    public const double DefaultRelayMaxBytesPerSecond = 2.0 * 1024 * 1024;
    public const double LegacyRelayMaxBytesPerSecond = 512.0 * 1024;
    public const double LegacyLanChunkDelaySeconds = 0.004;
    public const double AckStallWatchdogSeconds = 6.0;

    private readonly Queue<(long EndOffset, double SentAt)> _sentMarks = new();
    private double _lastAckAt;
    private double _lastSendAt;
    private double? _windowBlockedSince;
    private double _tokenBucketBytes;
    private double _lastTokenRefillAt;

    public FileTransferFlowController(
        long startOffset,
        bool isRelayPath,
        bool peerSupportsFlowControl,
        double nowSeconds,
        double relayMaxBytesPerSecond = DefaultRelayMaxBytesPerSecond,
        double legacyRelayMaxBytesPerSecond = LegacyRelayMaxBytesPerSecond)
    {
        IsRelayPath = isRelayPath;
        PeerSupportsFlowControl = peerSupportsFlowControl;
        // Rates are floored at 64 KiB/s so that a zero or negative setting cannot stall pacing or
        // divide by zero in EvaluateTokenBucket.
        RelayMaxBytesPerSecond = Math.Max(64 * 1024, relayMaxBytesPerSecond);
        LegacyRelayCapBytesPerSecond = Math.Max(64 * 1024, legacyRelayMaxBytesPerSecond);
        // Both offsets start at the resume point, so a resumed transfer begins with nothing in
        // flight.
        SentOffset = Math.Max(0, startOffset);
        AckedOffset = Math.Max(0, startOffset);
        _lastAckAt = nowSeconds;
        // The bucket starts full at 256 KiB, so the first relay chunks go out without waiting.
        // RefillTokens trims it to the burst cap on first use.
        _tokenBucketBytes = InitialWindowBytes;
        _lastTokenRefillAt = nowSeconds;
    }

    /// <summary>True when the peer announced support for flow-control acks.</summary>
    public bool PeerSupportsFlowControl { get; }

    public bool IsRelayPath { get; set; }

    /// <summary>True after the peer never answered in-flight data for too long and
    /// the transfer fell back to relayMaxBytesPerSecond / LAN ChunkDelay.</summary>
    public bool DegradedToLegacy { get; private set; }

    public bool IsLegacyMode => !PeerSupportsFlowControl || DegradedToLegacy;

    /// <summary>Dynamic window. Grows when ACKs arrive without RTT pressure,
    /// shrinks when RTT rises well above min-RTT.</summary>
    public long WindowBytes { get; private set; } = InitialWindowBytes;

    public long EffectiveWindowBytes
    {
        get
        {
            var limit = Math.Min(WindowBytes, PeerReceiveWindowBytes);

            if (IsRelayPath)
            {
                var flooredRttSeconds = Math.Max(SmoothedRttSeconds ?? 0.2, 0.15);
                // On relay paths the window is capped near 1.5x the bandwidth-delay product of the
                // rate cap, with RTT floored at 0.15 s. At 2 MiB/s and 0.2 s that is about 600
                // KiB.
                var bdp = (long)Math.Max(InitialWindowBytes, RelayMaxBytesPerSecond * flooredRttSeconds * 1.5);
                limit = Math.Min(limit, bdp);
            }

            // The final clamp wins over every cap above, so the result never drops below 128 KiB
            // even when the peer advertises less.
            return Math.Clamp(limit, MinWindowBytes, MaxWindowBytes);
        }
    }

    public long PeerReceiveWindowBytes { get; private set; } = MaxWindowBytes;
    public double RelayMaxBytesPerSecond { get; set; } = DefaultRelayMaxBytesPerSecond;
    public double LegacyRelayCapBytesPerSecond { get; set; } = LegacyRelayMaxBytesPerSecond;
    public long SentOffset { get; private set; }
    public long AckedOffset { get; private set; }
    public double? SmoothedRttSeconds { get; private set; }
    public double? MinRttSeconds { get; private set; }
    public double EstimatedThroughputBps { get; private set; }

    /// <summary>Bytes sent but not acknowledged (for relay windowing and diagnostics).</summary>
    public long InFlightBytes => SentOffset <= AckedOffset ? 0L : SentOffset - AckedOffset;

    /// <summary>Decide what the send pump may do now. <paramref name="nowSeconds"/>
    /// is a monotonically increasing time in seconds.</summary>
    public FileFlowDecision NextSendDecision(long chunkBytes, double nowSeconds)
    {
        var bytes = Math.Max(1L, chunkBytes);

        if (IsLegacyMode)
        {
            // relay<->relay / VIP relay paths use a per-account byte rate cap (ACK stall
            // degrades here once, but the cap stays — it's the VIP QoS rate). Non-relay
            // (same-LAN) keeps the original fixed delay after a reconnect/legacy mark.
            if (IsRelayPath)
                return EvaluateTokenBucket(bytes, LegacyRelayCapBytesPerSecond, nowSeconds);

            // Zero means nothing has been sent yet, so the first chunk is never delayed.
            if (_lastSendAt > 0)
            {
                var elapsed = nowSeconds - _lastSendAt;
                if (elapsed < LegacyLanChunkDelaySeconds)
                    return new FileFlowDecision(FileFlowDecisionKind.WaitForPace, LegacyLanChunkDelaySeconds - elapsed);
            }

            return new FileFlowDecision(FileFlowDecisionKind.SendNow, 0);
        }

        // Windowed mode: conservative windowing so VIP relay never over-commits in-flight
        // bytes (that was the 5-10 s mid-transfer stall: huge acked batches then pause).
        if (InFlightBytes >= EffectiveWindowBytes)
        {
            // Only the first blocked call sets the start time. The same timestamp drives both the
            // wait hint here and the stall check in DegradeToLegacyIfStalled.
            _windowBlockedSince ??= nowSeconds;
            var waited = nowSeconds - _windowBlockedSince.Value;
            // The wait hint counts down to the watchdog deadline, with a floor of 50 ms so the
            // pump never busy-spins.
            var remaining = Math.Max(0.05, AckStallWatchdogSeconds - waited);
            return new FileFlowDecision(FileFlowDecisionKind.WaitForAck, remaining);
        }

        // Once the window has room, the stall timer resets, so only continuous blocking counts
        // toward degrading.
        _windowBlockedSince = null;

        // For relay/VIP paths, pace with a token bucket clamped to RelayMaxBytesPerSecond.
        // Without this, an advertised 4 MiB window would blast ~16 MiB in the first
        // second and then sit idle waiting for ACK -> the 102 KiB/s dribble.
        if (IsRelayPath)
            return EvaluateTokenBucket(bytes, RelayMaxBytesPerSecond, nowSeconds);

        return new FileFlowDecision(FileFlowDecisionKind.SendNow, 0);
    }

    public void RecordChunkSent(long endOffset, long bytes, double nowSeconds)
    {
        if (endOffset > SentOffset)
            SentOffset = endOffset;

        _lastSendAt = nowSeconds;
        _windowBlockedSince = null;

        if (IsRelayPath)
        {
            var rate = IsLegacyMode ? LegacyRelayCapBytesPerSecond : RelayMaxBytesPerSecond;
            RefillTokens(rate, nowSeconds);
            // The bucket may go negative by at most one chunk. That debt lengthens the next wait
            // instead of being forgiven.
            _tokenBucketBytes = Math.Max(-bytes, _tokenBucketBytes - bytes);
        }
        if (!IsLegacyMode)
        {
            // Sent marks are kept only in windowed mode, because only acks consume them for RTT
            // samples. Capping them at 256 drops the oldest marks, which costs samples but never
            // correctness.
            _sentMarks.Enqueue((endOffset, nowSeconds));
            while (_sentMarks.Count > 256)
                _sentMarks.Dequeue();
        }
    }

    /// <summary>Returns true if the ack advanced AckedOffset (caller should then
    /// retry the outer window loop and resume pumping).</summary>
    public bool RecordAck(long ackOffset, long? receiverWindow, double nowSeconds)
    {
        // Advertised windows below 128 KiB are ignored rather than trusted, and larger ones are
        // capped at 4 MiB.
        if (receiverWindow is { } advertisedWindow && advertisedWindow >= MinWindowBytes)
            PeerReceiveWindowBytes = Math.Min(MaxWindowBytes, advertisedWindow);

        // Duplicate or stale acks change only the peer window, never offsets or estimates.
        if (ackOffset <= AckedOffset)
            return false;

        var deliveredBytes = ackOffset - AckedOffset;
        // The ack interval is floored at 5 ms so that two acks at the same instant cannot give an
        // unbounded throughput.
        var ackInterval = Math.Max(0.005, nowSeconds - _lastAckAt);
        AckedOffset = ackOffset;
        _lastAckAt = nowSeconds;
        _windowBlockedSince = null;

        double? rttSample = null;
        // The latest fully covered mark yields the RTT sample. Marks past the ack stay queued for
        // later acks.
        while (_sentMarks.Count > 0 && _sentMarks.Peek().EndOffset <= ackOffset)
        {
            var mark = _sentMarks.Dequeue();
            rttSample = Math.Clamp(nowSeconds - mark.SentAt, 0.005, 5.0);
        }

        if (rttSample is { } sample)
        {
            // The smoothed RTT is an EWMA with weight 0.2 on each new sample. For example, 0.1 s
            // then 0.3 s gives 0.14 s.
            SmoothedRttSeconds = SmoothedRttSeconds is { } previous
                ? previous * 0.8 + sample * 0.2
                : sample;
            MinRttSeconds = MinRttSeconds is { } previousMin
                ? Math.Min(previousMin, sample)
                : sample;
        }

        var ackThroughput = deliveredBytes / ackInterval;
        EstimatedThroughputBps = EstimatedThroughputBps <= 0
            ? ackThroughput
            : EstimatedThroughputBps * 0.7 + ackThroughput * 0.3;

        // Keep real BDP pressure signal instead of resetting to initial window.
        var rtt = SmoothedRttSeconds ?? 0.1;
        var minRtt = MinRttSeconds ?? rtt;
        // The window is penalised when RTT exceeds 600 ms, or when it exceeds 2.5x the minimum RTT
        // and 250 ms. A minimum RTT of 20 ms or less skips the ratio test.
        var rttPenalty = rtt > 0.6 || (minRtt > 0.020 && rtt > minRtt * 2.5 && rtt > 0.25);

        if (rttPenalty)
        {
            // On a penalty the window shrinks to three quarters: 1 MiB becomes 768 KiB, never
            // below 128 KiB.
            WindowBytes = Math.Max(MinWindowBytes, WindowBytes * 3 / 4);
        }
        else
        {
            var bdp = (long)Math.Max(InitialWindowBytes, EstimatedThroughputBps * Math.Max(rtt, 0.05) * 1.5);
            // Growth is at least +128 KiB per advancing ack and at most double, aiming for 1.5x
            // BDP. Because of the first term the window grows even when BDP is lower.
            var target = Math.Max(WindowBytes + MinWindowBytes, Math.Min(bdp, WindowBytes * 2));
            WindowBytes = Math.Clamp(target, MinWindowBytes, MaxWindowBytes);
        }

        return true;
    }

    /// <summary>Legacy/old-peer feature degrade: waited too long with data in
    /// flight and acks stalled. Returns true the first time it fires (caller may
    /// then send <c>feature_downgrade</c> / start legacy relay rate).</summary>
    public bool DegradeToLegacyIfStalled(double nowSeconds)
    {
        if (IsLegacyMode || _windowBlockedSince is null)
            return false;

        if (nowSeconds - _windowBlockedSince.Value >= AckStallWatchdogSeconds)
        {
            DegradedToLegacy = true;
            _windowBlockedSince = null;
            // The bucket is emptied on degrade, so legacy relay pacing starts from zero credit at
            // the lower cap instead of bursting.
            _tokenBucketBytes = 0;
            _lastTokenRefillAt = nowSeconds;
            return true;
        }

        return false;
    }

    private void RefillTokens(double rateBps, double nowSeconds)
    {
        var elapsed = Math.Max(0, nowSeconds - _lastTokenRefillAt);
        _lastTokenRefillAt = nowSeconds;
        // Small burst so the first chunks are not artificially delayed, but the
        // whole transfer cannot run far above the path cap.
        var maxBurst = Math.Max(64 * 1024, Math.Min(InitialWindowBytes, rateBps * 0.25));
        _tokenBucketBytes = Math.Min(maxBurst, _tokenBucketBytes + elapsed * rateBps);
    }

    private FileFlowDecision EvaluateTokenBucket(long bytes, double rateBps, double nowSeconds)
    {
        RefillTokens(rateBps, nowSeconds);
        if (_tokenBucketBytes >= bytes)
            return new FileFlowDecision(FileFlowDecisionKind.SendNow, 0);

        var shortage = bytes - _tokenBucketBytes;
        // The wait is the time to earn the missing bytes at the given rate, at least 5 ms. For
        // example, a 64 KiB shortage at 512 KiB/s waits 0.125 s.
        var wait = Math.Max(0.005, shortage / rateBps);
        return new FileFlowDecision(FileFlowDecisionKind.WaitForPace, wait);
    }
}
