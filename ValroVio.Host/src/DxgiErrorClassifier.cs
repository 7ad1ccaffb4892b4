using ValroVio.Protocol;

namespace ValroVio.Host;

/// <summary>
/// Sorts DXGI Desktop Duplication failures into the transient ones every desktop switch produces
/// (lock screen, UAC, RDP reconnect), which are retried for ever, and the few that mean this
/// machine or session can never duplicate, which disable DXGI so the host stays on GDI capture.
/// </summary>
internal static class DxgiErrorClassifier
{
    public static bool IsExpectedDesktopSwitchError(int hr) => hr is
        CaptureRecoveryConstants.DXGI_ERROR_ACCESS_LOST or
        CaptureRecoveryConstants.E_ACCESSDENIED or
        CaptureRecoveryConstants.DXGI_ERROR_SESSION_DISCONNECTED or
        CaptureRecoveryConstants.DXGI_ERROR_NOT_CURRENTLY_AVAILABLE or
        CaptureRecoveryConstants.DXGI_ERROR_DEVICE_REMOVED or
        CaptureRecoveryConstants.DXGI_ERROR_DEVICE_RESET;

    /// <summary>
    /// Called with hr 0 before any device is created (environment check) and with the failing
    /// HRESULT afterwards. Once duplication has worked in this process, nothing is permanent:
    /// later failures come from desktop or driver changes and are retried.
    /// </summary>
    public static bool TryGetPermanentDisableReason(uint sessionId, bool isRemoteSession, int errorHResult, bool hasEverSucceeded, out string? reason)
    {
        reason = null;
        if (hasEverSucceeded)
            return false;
        if (sessionId == 0)
        {
            reason = "session 0 (services) has no interactive display to duplicate";
            return true;
        }
        switch (errorHResult)
        {
            case CaptureRecoveryConstants.DXGI_ERROR_UNSUPPORTED:
                reason = isRemoteSession
                    ? "Desktop Duplication is not supported in this remote desktop session (DXGI_ERROR_UNSUPPORTED)"
                    : "the display adapter does not support Desktop Duplication (DXGI_ERROR_UNSUPPORTED, e.g. basic display driver)";
                return true;
            case CaptureRecoveryConstants.E_NOINTERFACE:
                reason = "IDXGIOutput1 is unavailable (Desktop Duplication needs Windows 8 or later)";
                return true;
            default:
                return false;
        }
    }
}
