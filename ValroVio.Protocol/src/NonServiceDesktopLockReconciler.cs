namespace ValroVio.Protocol;

/// <summary>
/// Pure-logic decisions for clearing a non-service (UAC/lock) latch on the host.
/// </summary>
public static class NonServiceDesktopLockReconciler
{
    /// <summary>
    /// True when a previous non-service latch should be cleared after switching to the default desktop.
    /// </summary>
    public static bool ShouldClearNonServiceLockOnDefaultDesktop(
        bool isServiceMode,
        bool currentNonServiceLocked,
        bool inputDesktopIsNonDefault)
    {
        // Service mode never clears here; only a latched non-service lock is cleared, and only
        // once input is back on the default desktop.
        return !isServiceMode && currentNonServiceLocked && !inputDesktopIsNonDefault;
    }

    /// <summary>
    /// True when <c>startStream</c> should latch non-service mode because the input desktop is non-default.
    /// </summary>
    public static bool ResolveNonServiceLockStateOnStartStream(
        bool isServiceMode,
        bool inputDesktopIsNonDefault)
    {
        return !isServiceMode && inputDesktopIsNonDefault;
    }

    /// <summary>
    /// Compute the single UI status slot from concurrent host notices.
    /// Precedence: explicit capture status message &gt; capture stalled notice &gt; input-blocked
    /// reason &gt; audio status. Returns null when no notice should be shown.
    /// </summary>
    public static string? ResolveEffectiveCaptureStatus(
        string? explicitCaptureStatus,
        bool captureStalledNoticeActive,
        string? inputBlockedReason,
        string? audioStatus)
    {
        // Empty strings count as absent, so an empty higher-priority message falls through to the
        // next notice.
        if (!string.IsNullOrEmpty(explicitCaptureStatus))
        {
            return explicitCaptureStatus;
        }

        // The stalled notice outranks input-blocked and audio notices but not an explicit status
        // message.
        if (captureStalledNoticeActive)
        {
            return "远端画面采集中断，正在恢复…";
        }

        if (!string.IsNullOrEmpty(inputBlockedReason))
        {
            return inputBlockedReason;
        }

        if (!string.IsNullOrEmpty(audioStatus))
        {
            return audioStatus;
        }

        return null;
    }
}
