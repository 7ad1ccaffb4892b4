namespace ValroVio.Host;

/// <summary>
/// Spaces out DXGI Desktop Duplication re-initialisation attempts while DXGI is unavailable
/// (secure desktop, lock screen, mode change, driver reset). Each failed attempt doubles the wait,
/// from 250 ms up to 5 s; a loss starts a fresh, short series; a success or an explicit rebuild
/// request (new stream, stall watchdog, desktop switch) allows the next attempt at once.
/// Called from the capture thread and from control handlers, hence the lock.
/// </summary>
internal sealed class DxgiRetryBackoff
{
    private const long InitialDelayMs = 250;
    private const long MaxDelayMs = 5_000;
    /// <summary>Grace after a loss, so the new desktop has settled before the first rebuild.</summary>
    private const long AfterLossDelayMs = 100;

    private readonly object _lock = new();
    private int _consecutiveFailures;
    private long _nextAttemptMs = long.MinValue;

    public bool ShouldAttempt(long nowMs)
    {
        lock (_lock) return nowMs >= _nextAttemptMs;
    }

    public void RecordSuccess()
    {
        lock (_lock)
        {
            _consecutiveFailures = 0;
            _nextAttemptMs = long.MinValue;
        }
    }

    public void RecordFailure(long nowMs)
    {
        lock (_lock)
        {
            // 250, 500, 1000, 2000, 4000, then 5000 ms for every later failure.
            int doublings = Math.Min(_consecutiveFailures, 5);
            _consecutiveFailures++;
            _nextAttemptMs = nowMs + Math.Min(InitialDelayMs << doublings, MaxDelayMs);
        }
    }

    public void NotifyLost(long nowMs)
    {
        lock (_lock)
        {
            _consecutiveFailures = 0;
            _nextAttemptMs = nowMs + AfterLossDelayMs;
        }
    }

    public void TriggerImmediateRebuild()
    {
        lock (_lock) _nextAttemptMs = long.MinValue;
    }
}
