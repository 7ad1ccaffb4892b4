namespace ValroVio.Protocol;

/// <summary>
/// One-shot guard for <see cref="MessageType.StartStream"/> privacy-on-connect decisions.
/// </summary>
public sealed class PeerStartStreamPrivacyGate
{
    private int _consumed;

    /// <summary>
    /// Evaluated only on the first call; every later call returns false.
    /// </summary>
    public bool TryShouldEnablePrivacyOnConnect(string? accessMode, bool requestedPrivacyOnConnect, bool privacyAlreadyEnabled)
    {
        // Atomically marks the gate used; the first caller wins even under concurrent StartStream
        // handling, and later calls never re-enable privacy.
        if (Interlocked.Exchange(ref _consumed, 1) != 0)
        {
            return false;
        }

        // The gate is consumed even when view-only returns false, so a later call cannot enable
        // privacy either.
        if (string.Equals(accessMode, "viewOnly", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // No request is sent when privacy is already on, avoiding a redundant enable.
        return requestedPrivacyOnConnect && !privacyAlreadyEnabled;
    }
}
