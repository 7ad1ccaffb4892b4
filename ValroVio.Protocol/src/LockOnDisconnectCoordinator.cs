/*
 * Decides whether the last authenticated viewer leaving should lock the workstation, and then
 * carries that out. EvaluateLastViewerRemoved applies its gates in a fixed order and otherwise
 * takes a delay from ComputeGraceDelay. HandleLastViewerDisconnected first cancels earlier timers.
 * It then does one of three things: lifts the curtain and returns, locks at once, or schedules a
 * lock on a background task. The two CancellationTokenSource fields, guarded by _sync, are the
 * shared state; CancelPendingLock and Dispose cancel them, and each task clears its field only
 * while it still owns it.
 */
namespace ValroVio.Protocol;

/// <summary>
/// Result of evaluating whether the connecting peer's <c>LockOnDisconnect</c> preference
/// should produce a workstation lock when the last authenticated viewer session ends.
/// </summary>
/// <param name="ShouldLock">True when the host should arm a lock (immediately or after grace).</param>
/// <param name="GraceDelay">Delay before locking; zero for immediate path.</param>
/// <param name="HoldPrivacyCurtainBriefly">Keep curtain up briefly after lock on immediate path.</param>
/// <param name="Reason">Diagnostics (e.g. <c>hostInitiated</c>, <c>disabled</c>).</param>
public readonly record struct LockOnDisconnectDecision(
    bool ShouldLock,
    TimeSpan GraceDelay,
    bool HoldPrivacyCurtainBriefly,
    string Reason);

/// <summary>
/// Cross-platform coordinator for <c>LockOnDisconnect</c> — maps viewer leaving semantics
/// to immediate vs grace-bound lock actions.
/// </summary>
public sealed class LockOnDisconnectCoordinator : IDisposable
{
    /// <summary>Backgrounded viewer — give the user time to re-foreground or reconnect.</summary>
    public static readonly TimeSpan DefaultBackgroundGrace = TimeSpan.FromSeconds(10);

    /// <summary>Clean peer disconnect — short courtesy before lock.</summary>
    public static readonly TimeSpan DefaultCleanCloseGrace = TimeSpan.FromSeconds(1);

    /// <summary>Network drop / other reasons — wait for a possible reconnect.</summary>
    public static readonly TimeSpan DefaultNetworkDropGrace = TimeSpan.FromSeconds(15);

    /// <summary>Brief extra curtain delay after locking on the immediate explicit path.</summary>
    public static readonly TimeSpan DefaultPrivacyPostLockDelay = TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// Set once in the constructor; ComputeGraceDelay picks one of these three by leaving kind.
    /// </summary>
    private readonly TimeSpan _backgroundGrace;
    private readonly TimeSpan _cleanCloseGrace;
    private readonly TimeSpan _networkDropGrace;
    private readonly TimeSpan _privacyPostLockDelay;
    /// <summary>
    /// Guards both pending-token fields and _disposed; it is taken by caller threads and by the
    /// background tasks' finally blocks.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Non-null while a grace-delayed lock is armed; HasPendingLock and the return value of
    /// CancelPendingLock read only this field.
    /// </summary>
    private CancellationTokenSource? _pendingLockCts;
    /// <summary>
    /// Non-null while the post-lock curtain lift is waiting on the immediate path.
    /// </summary>
    private CancellationTokenSource? _pendingCurtainLiftCts;
    /// <summary>
    /// Once true, no new timer token is stored, so no new background task starts.
    /// </summary>
    private bool _disposed;

    public LockOnDisconnectCoordinator(
        TimeSpan? backgroundGrace = null,
        TimeSpan? cleanCloseGrace = null,
        TimeSpan? networkDropGrace = null,
        TimeSpan? privacyPostLockDelay = null)
    {
        // Each null argument falls back to its default, e.g. only backgroundGrace = 5s gives
        // 5s/1s/15s/600ms. Values are not checked, and a zero background or network grace would
        // take the immediate path, because HandleLastViewerDisconnected tests GraceDelay <=
        // TimeSpan.Zero.
        _backgroundGrace = backgroundGrace ?? DefaultBackgroundGrace;
        _cleanCloseGrace = cleanCloseGrace ?? DefaultCleanCloseGrace;
        _networkDropGrace = networkDropGrace ?? DefaultNetworkDropGrace;
        _privacyPostLockDelay = privacyPostLockDelay ?? DefaultPrivacyPostLockDelay;
    }

    /// <summary>
    /// Resolve effective <c>LockOnDisconnect</c> for StartStream / EnableLockOnDisconnectChanged.
    /// </summary>
    public static bool ResolveEffectiveLockOnDisconnect(string? accessMode, bool requestedLockOnDisconnect)
    {
        // A "viewOnly" mode, matched case-insensitively, overrides the request; a null or any
        // other mode passes the requested value through.
        if (string.Equals(accessMode, "viewOnly", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return requestedLockOnDisconnect;
    }

    /// <summary>
    /// True when the viewer tagged this departure as host-initiated — never lock the
    /// workstation on host-close paths.
    /// </summary>
    public static bool IsHostInitiatedDisconnect(string? reason)
    {
        // A null, empty or whitespace-only reason never counts as host-initiated.
        if (string.IsNullOrWhiteSpace(reason))
        {
            return false;
        }

        string trimmed = reason.Trim();
        // "by host" matches anywhere in the trimmed text, and the other tags must match whole; all
        // are case-insensitive. For example, "Closed by Host" matches, but "hostShuttingDownNow"
        // does not.
        return trimmed.Contains("by host", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("disconnectedByHost", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("hostDisconnect", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("hostShuttingDown", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("trustedDeviceRevoked", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("replaced", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Grace delay to apply when the last viewer leaves.
    /// </summary>
    public TimeSpan ComputeGraceDelay(ViewerLeavingKind leaving, string? reason)
    {
        // The reason is ignored for explicit and background departures.
        if (leaving == ViewerLeavingKind.Explicit)
        {
            return TimeSpan.Zero;
        }

        if (leaving == ViewerLeavingKind.Background)
        {
            return _backgroundGrace;
        }

        // A null reason becomes empty and falls through to the network-drop grace. For example,
        // "Peer disconnected: eof" gets the clean-close grace (1s by default), while "timeout"
        // gets 15s.
        string trimmed = reason?.Trim() ?? string.Empty;
        if (trimmed.Equals("disconnected", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("peer disconnected", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("peerDisconnected", StringComparison.OrdinalIgnoreCase))
        {
            return _cleanCloseGrace;
        }

        return _networkDropGrace;
    }

    /// <summary>
    /// Evaluate what should happen when the last authenticated viewer session ends.
    /// </summary>
    public LockOnDisconnectDecision EvaluateLastViewerRemoved(
        bool wasAuthenticated,
        string? accessMode,
        bool lockOnDisconnectRequested,
        ViewerLeavingKind leaving,
        string? disconnectReason,
        bool privacyCurtainEnabled)
    {
        // A blank reason becomes "unknown", which matches no host-initiated or clean-close tag, so
        // a non-explicit, non-background departure gets the network-drop grace.
        string reason = string.IsNullOrWhiteSpace(disconnectReason)
            ? "unknown"
            : disconnectReason.Trim();

        // The first gate that matches wins, so an unauthenticated view-only peer reports
        // "unauthenticated".
        if (!wasAuthenticated)
        {
            return new LockOnDisconnectDecision(false, TimeSpan.Zero, false, "unauthenticated");
        }

        if (string.Equals(accessMode, "viewOnly", StringComparison.OrdinalIgnoreCase))
        {
            return new LockOnDisconnectDecision(false, TimeSpan.Zero, false, "viewOnly");
        }

        if (!lockOnDisconnectRequested)
        {
            return new LockOnDisconnectDecision(false, TimeSpan.Zero, false, "disabled");
        }

        // Checked after the preference, so a disabled preference reports "disabled" even on a
        // host-close reason.
        if (IsHostInitiatedDisconnect(reason))
        {
            return new LockOnDisconnectDecision(false, TimeSpan.Zero, false, $"hostInitiated:{reason}");
        }

        TimeSpan graceDelay = ComputeGraceDelay(leaving, reason);
        // Curtain holding follows only the immediate path. Explicit with the curtain on gives
        // (true, 0, true, reason); Background gives (true, 10s, false, reason).
        bool holdCurtain = privacyCurtainEnabled && graceDelay <= TimeSpan.Zero;
        return new LockOnDisconnectDecision(true, graceDelay, holdCurtain, reason);
    }

    /// <summary>
    /// Apply <see cref="LockOnDisconnectDecision"/> when the last authenticated viewer departs.
    /// </summary>
    /// <param name="hasAuthenticatedViewers">Re-check when grace expires (viewer may have reconnected).</param>
    /// <param name="lockWorkstation">Host-specific lock call.</param>
    /// <param name="liftPrivacyCurtain">Lift shield when lock is skipped or after locking.</param>
    /// <param name="log">Optional host log sink.</param>
    public LockOnDisconnectDecision HandleLastViewerDisconnected(
        bool wasAuthenticated,
        string? accessMode,
        bool lockOnDisconnectRequested,
        ViewerLeavingKind leaving,
        string? disconnectReason,
        bool privacyCurtainEnabled,
        Func<bool> hasAuthenticatedViewers,
        Action lockWorkstation,
        Action liftPrivacyCurtain,
        Action<string>? log = null)
    {
        // Checked before anything else, so a null callback throws without cancelling existing
        // timers.
        ArgumentNullException.ThrowIfNull(hasAuthenticatedViewers);
        ArgumentNullException.ThrowIfNull(lockWorkstation);
        ArgumentNullException.ThrowIfNull(liftPrivacyCurtain);

        LockOnDisconnectDecision decision = EvaluateLastViewerRemoved(
            wasAuthenticated,
            accessMode,
            lockOnDisconnectRequested,
            leaving,
            disconnectReason,
            privacyCurtainEnabled);

        // A new departure always supersedes earlier timers. Their tasks then find the fields no
        // longer pointing at their own tokens and only dispose them.
        lock (_sync)
        {
            CancelPendingTimersLocked();
        }

        if (!decision.ShouldLock)
        {
            // The skip is logged only when an authenticated peer asked for the lock, so
            // "unauthenticated" and "disabled" decisions stay silent.
            if (lockOnDisconnectRequested && wasAuthenticated)
            {
                log?.Invoke($"[LockOnDisconnect] Skipped workstation lock (reason={decision.Reason})");
            }

            // With no lock, an enabled curtain is lifted straight away.
            if (privacyCurtainEnabled)
            {
                liftPrivacyCurtain();
            }

            return decision;
        }

        if (decision.GraceDelay <= TimeSpan.Zero)
        {
            log?.Invoke($"[LockOnDisconnect] Locking workstation immediately (explicit disconnect; reason={decision.Reason})");
            // The lock call runs synchronously on the caller's thread before any curtain timer is
            // set up.
            lockWorkstation();
            if (decision.HoldPrivacyCurtainBriefly)
            {
                // The token is created outside the lock. If Dispose ran meanwhile, it is discarded
                // and the method returns with the workstation locked and the curtain left as it
                // is.
                var liftCts = new CancellationTokenSource();
                lock (_sync)
                {
                    if (_disposed)
                    {
                        liftCts.Dispose();
                        return decision;
                    }

                    _pendingCurtainLiftCts = liftCts;
                }

                // The task is not awaited; it runs on the thread pool, and the method returns
                // before the delay ends.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(_privacyPostLockDelay, liftCts.Token).ConfigureAwait(false);
                        // Checking again catches a cancel that lands just after the delay ends,
                        // and a viewer who reconnected keeps the curtain up.
                        if (!liftCts.IsCancellationRequested && !hasAuthenticatedViewers())
                        {
                            liftPrivacyCurtain();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    finally
                    {
                        // A later call may already have stored a newer token, so the field is
                        // cleared only when it still holds this task's token; the token is
                        // disposed either way.
                        lock (_sync)
                        {
                            if (ReferenceEquals(_pendingCurtainLiftCts, liftCts))
                            {
                                _pendingCurtainLiftCts = null;
                            }
                        }

                        liftCts.Dispose();
                    }
                });
            }
            else if (privacyCurtainEnabled)
            {
                liftPrivacyCurtain();
            }

            return decision;
        }

        // On the grace path the curtain comes down at once, before the wait, rather than after the
        // lock.
        if (privacyCurtainEnabled)
        {
            liftPrivacyCurtain();
        }

        // The token is stored under _sync only if the coordinator has not been disposed; otherwise
        // nothing is scheduled.
        var cts = new CancellationTokenSource();
        lock (_sync)
        {
            if (_disposed)
            {
                cts.Dispose();
                return decision;
            }

            _pendingLockCts = cts;
        }

        // The delay prints with one decimal, e.g. the 15s network grace prints as "15.0s".
        log?.Invoke(
            $"[LockOnDisconnect] Scheduled workstation lock in {decision.GraceDelay.TotalSeconds:F1}s " +
            $"(leaving={leaving}, reason={decision.Reason})");

        _ = Task.Run(async () =>
        {
            try
            {
                // Cancelling the token makes Task.Delay throw OperationCanceledException, which
                // the catch below absorbs so no lock happens.
                await Task.Delay(decision.GraceDelay, cts.Token).ConfigureAwait(false);
                if (cts.IsCancellationRequested)
                {
                    return;
                }

                // Covers a reconnect that never called CancelPendingLock: a connected viewer at
                // expiry suppresses the lock.
                if (hasAuthenticatedViewers())
                {
                    log?.Invoke("[LockOnDisconnect] Grace period elapsed but a viewer is connected; skipped lock");
                    return;
                }

                log?.Invoke(
                    $"[LockOnDisconnect] Grace period ({decision.GraceDelay.TotalSeconds:F1}s) expired with no reconnect; " +
                    $"locking workstation (reason={decision.Reason})");
                lockWorkstation();
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // The task releases ownership the same way as the curtain task, then disposes its
                // token.
                lock (_sync)
                {
                    if (ReferenceEquals(_pendingLockCts, cts))
                    {
                        _pendingLockCts = null;
                    }
                }

                cts.Dispose();
            }
        });

        return decision;
    }

    /// <summary>
    /// Cancel any pending grace lock (viewer reconnected, peer replaced, shutdown).
    /// </summary>
    public bool CancelPendingLock(string cancelReason, Action<string>? log = null)
    {
        bool hadPending;
        lock (_sync)
        {
            // True only for an armed grace lock; a pending curtain lift is cancelled too but does
            // not count.
            hadPending = _pendingLockCts is not null;
            CancelPendingTimersLocked();
        }

        if (hadPending && log is not null)
        {
            log($"[LockOnDisconnect] Cancelled pending workstation lock ({cancelReason})");
        }

        return hadPending;
    }

    public bool HasPendingLock
    {
        get
        {
            lock (_sync)
            {
                return _pendingLockCts is not null;
            }
        }
    }

    /// <summary>
    /// Caller must hold _sync.
    /// </summary>
    private void CancelPendingTimersLocked()
    {
        // Any exception from Cancel is swallowed, so both fields are always cleared.
        if (_pendingLockCts is not null)
        {
            try
            {
                _pendingLockCts.Cancel();
            }
            catch
            {
            }

            // Clearing the field here is why the cancelled task's finally block does not touch it.
            _pendingLockCts = null;
        }

        if (_pendingCurtainLiftCts is not null)
        {
            try
            {
                _pendingCurtainLiftCts.Cancel();
            }
            catch
            {
            }

            _pendingCurtainLiftCts = null;
        }
    }

    /// <summary>
    /// Cancel any in-flight grace / curtain-lift tasks. Idempotent.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            // A second call returns at once, so Dispose may be called more than once.
            if (_disposed)
            {
                return;
            }

            // The flag is set under the same lock that stores tokens. A racing
            // HandleLastViewerDisconnected therefore either sees the flag or has stored a token
            // that this call cancels.
            _disposed = true;
            CancelPendingTimersLocked();
        }
    }
}
