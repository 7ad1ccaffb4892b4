/*
 * Tracks whether captured frames keep reaching viewers and decides when a stall should be logged
 * and the capture rebuilt. RecordFrame marks a delivered frame and clears any stall. CheckNoFrame
 * is polled while nothing was delivered and compares elapsed ticks against the threshold.
 * ResetIdle returns everything to the no-viewer starting state. All three share the last-frame and
 * last-rebuild tick fields, so callers should pass ticks from the same millisecond clock.
 */
namespace ValroVio.Protocol;

public readonly record struct CaptureHealthCheckResult(
    bool IsStalled,
    bool BecameStalled,
    bool ShouldLogAndRebuild);

public sealed class CaptureHealthTracker
{
    private readonly long _stallThresholdMs;
    private bool _hadViewers;
    private long _lastFrameTickMs;
    private bool _isStalled;
    private long _lastForcedRebuildTickMs;

    public CaptureHealthTracker(long stallThresholdMs = 2000)
    {
        // Clamped to at least 200 ms, so a requested 50 becomes 200; this also bounds how often a
        // stall can ask for a rebuild.
        _stallThresholdMs = Math.Max(200, stallThresholdMs);
    }

    public bool IsStalled => _isStalled;

    /// <summary>
    /// 配信キューへ送れたフレーム。stall 中なら unstall してログ対象とする。
    /// </summary>
    public bool RecordFrame(long nowTickMs)
    {
        // A delivered frame counts as having viewers, so the next CheckNoFrame measures from this
        // tick instead of treating itself as the first check.
        _hadViewers = true;
        _lastFrameTickMs = nowTickMs;
        if (_isStalled)
        {
            _isStalled = false;
            _lastForcedRebuildTickMs = 0;
            // True only on the stalled-to-flowing transition, so the caller logs the recovery
            // once.
            return true;
        }

        return false;
    }

    public void ResetIdle()
    {
        _hadViewers = false;
        _lastFrameTickMs = 0;
        _isStalled = false;
        _lastForcedRebuildTickMs = 0;
    }

    /// <summary>
    /// 視聴側へ流せたフレームがない間の定期チェック。
    /// 初回は閾値で stall にせず基準のみ置く（初回フレーム前の無駄な rebuild を避ける）。
    /// stall 開始直後に 1 回強制 rebuild。stall 中は閾値ごとに 1 回だけ rebuild を促す。
    /// </summary>
    public CaptureHealthCheckResult CheckNoFrame(long nowTickMs)
    {
        if (!_hadViewers)
        {
            _hadViewers = true;
            _lastFrameTickMs = nowTickMs;
            return new CaptureHealthCheckResult(
                IsStalled: false,
                BecameStalled: false,
                ShouldLogAndRebuild: false);
        }

        // Example with threshold 2000: last frame at 10000 and a check at 11500 give 1500, which
        // is below the threshold, so the stall flag is reported unchanged.
        var elapsedMs = nowTickMs - _lastFrameTickMs;
        if (elapsedMs < _stallThresholdMs)
            return new CaptureHealthCheckResult(
                IsStalled: _isStalled,
                BecameStalled: false,
                ShouldLogAndRebuild: false);

        if (!_isStalled)
        {
            _isStalled = true;
            _lastForcedRebuildTickMs = nowTickMs;
            return new CaptureHealthCheckResult(
                IsStalled: true,
                BecameStalled: true,
                ShouldLogAndRebuild: true);
        }

        // Example: a stall that began at 12000 asks for its next rebuild at 14000 or later,
        // however many checks happen in between.
        if (nowTickMs - _lastForcedRebuildTickMs >= _stallThresholdMs)
        {
            _lastForcedRebuildTickMs = nowTickMs;
            return new CaptureHealthCheckResult(
                IsStalled: true,
                BecameStalled: false,
                ShouldLogAndRebuild: true);
        }

        return new CaptureHealthCheckResult(
            IsStalled: true,
            BecameStalled: false,
            ShouldLogAndRebuild: false);
    }
}
