namespace ValroVio.Protocol;

/// <summary>
/// Limits repeated GDI failure logs: a new error code is logged at once, the same code again only
/// after the interval has passed since it was last logged.
/// </summary>
public sealed class GdiErrorLogThrottle
{
    private readonly long _intervalMs;
    private bool _hasLogged;
    private int _lastError;
    private long _lastLogMs;

    public GdiErrorLogThrottle(long intervalMs)
    {
        _intervalMs = Math.Max(0L, intervalMs);
    }

    public bool ShouldLog(int err, long nowMs)
    {
        if (_hasLogged && err == _lastError && nowMs - _lastLogMs < _intervalMs)
            return false;
        _hasLogged = true;
        _lastError = err;
        _lastLogMs = nowMs;
        return true;
    }
}
