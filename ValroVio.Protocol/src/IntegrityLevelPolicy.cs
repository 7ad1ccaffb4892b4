namespace ValroVio.Protocol;

/// <summary>
/// 把 "当前是否应该跳过对 admin 窗口的 input 注入" 这条 Win32 决策提取为跨平台纯函数。
/// 服务模式整体不拦截；交互进程则按 `SECURITY_MANDATORY_*_RID` 比较 foreground 进程与自身。
/// </summary>
public static class IntegrityLevelPolicy
{
    /// <summary>
    /// mandatory label RIDs（winnt.h）。低 → 高：
    /// Untrusted (0x0000) / Low (0x1000) / Medium (0x2000) / MediumPlus (0x2100) /
    /// High (0x3000) / System (0x4000) / ProtectedProcess (0x5000)。
    /// </summary>
    public const uint UntrustedRid = 0x0000;
    public const uint LowRid = 0x1000;
    public const uint MediumRid = 0x2000;
    public const uint MediumPlusRid = 0x2100;
    public const uint HighRid = 0x3000;
    public const uint SystemRid = 0x4000;
    public const uint ProtectedProcessRid = 0x5000;

    /// <summary>
    /// 判断 input 注入是否会被完整性级别拦截。
    ///
    /// isServiceMode: 服务模式下一律返回 false。
    /// selfIntegrityRid: 本进程的完整性级别。
    /// foregroundIntegrityRid: foreground 进程的完整性级别；已知时，大于 self rid → true，否则 false。
    /// accessDeniedOnForegroundProcess: foreground 级别未知且打开 foreground 进程被拒绝时，
    ///   若 self rid 低于 High 则保守认为被拦截，否则认为不被拦截。
    /// </summary>
    public static bool IsInputBlockedByIntegrity(
        bool isServiceMode,
        uint selfIntegrityRid,
        uint? foregroundIntegrityRid,
        bool accessDeniedOnForegroundProcess)
    {
        if (isServiceMode)
        {
            return false;
        }

        if (foregroundIntegrityRid is not null)
        {
            // When the foreground level is known, only a strictly higher level blocks; an equal
            // level, such as Medium against Medium, does not.
            return foregroundIntegrityRid.Value > selfIntegrityRid;
        }

        // A denied open usually means a more privileged foreground process; a process at High or
        // above is assumed able to inject anyway.
        if (accessDeniedOnForegroundProcess && selfIntegrityRid < HighRid)
        {
            return true;
        }

        return false;
    }
}

/// <summary>
/// 一次 foreground 完整性检查的结果：是否真正探测、状态是否变化、当前是否被拦截及原因。
/// </summary>
public readonly record struct ForegroundIntegrityCheckResult(
    bool Probed,
    bool Changed,
    bool IsBlocked,
    string? BlockedReason);

/// <summary>
/// 把 throttle/probe/transition 逻辑封装为可测的类型。消费方拿到
/// <see cref="ForegroundIntegrityCheckResult"/> 后：
///   - <c>Probed == false</c>：throttle 节流中，保持上次状态；
///   - <c>Probed == true 且 Changed == true</c>：拦截状态发生了变化；
///   - <c>Probed == true 且 Changed == false</c>：状态未变化。
/// </summary>
public sealed class ForegroundIntegrityMonitor
{
    public const long DefaultThrottleIntervalMs = 500;

    private readonly object _lock = new();
    private readonly bool _isServiceMode;
    private readonly uint _selfIntegrityRid;
    private readonly long _throttleMs;
    /// <summary>
    /// MinValue marks that no probe has happened yet, so the first check always probes.
    /// </summary>
    private long _lastProbeMs = long.MinValue;
    private bool _isBlocked;

    public bool IsBlocked
    {
        get
        {
            lock (_lock)
            {
                return _isBlocked;
            }
        }
    }

    /// <summary>当前锁状态的人可读原因；非锁状态返回 null。</summary>
    public string? CurrentBlockedReason
    {
        get
        {
            lock (_lock)
            {
                return _isBlocked ? AdminDesktopBlockedReason : null;
            }
        }
    }

    private const string AdminDesktopBlockedReason =
        "电脑当前在操作一个管理员权限窗口，远程点击会被系统拦截。请在 ValroVio 设置里开启'以服务模式运行'，或者先在电脑上切到其他窗口。";

    public ForegroundIntegrityMonitor(bool isServiceMode, uint selfIntegrityRid, long throttleIntervalMs = DefaultThrottleIntervalMs)
    {
        _isServiceMode = isServiceMode;
        _selfIntegrityRid = selfIntegrityRid;
        // A negative interval is clamped to 0, which means every call probes.
        _throttleMs = Math.Max(0L, throttleIntervalMs);
    }

    /// <summary>
    /// 当 nowMs 距上次探测 ≥ throttle 时调用 probeForeground 一次（返回 (rid, denied)）。
    /// </summary>
    public ForegroundIntegrityCheckResult CheckIfDue(
        long nowMs,
        Func<(uint? foregroundRid, bool accessDenied)> probeForeground)
    {
        ArgumentNullException.ThrowIfNull(probeForeground);
        if (_isServiceMode)
        {
            return new ForegroundIntegrityCheckResult(false, false, false, null);
        }

        uint? foregroundRid;
        bool accessDenied;
        lock (_lock)
        {
            // The subtraction only runs after the MinValue guard, which avoids overflow from the
            // sentinel.
            if (_lastProbeMs != long.MinValue && (nowMs - _lastProbeMs) < _throttleMs)
            {
                return new ForegroundIntegrityCheckResult(false, false, _isBlocked, CurrentReasonLocked());
            }
            // The timestamp is claimed under the lock before probing, so concurrent callers inside
            // the window skip the probe instead of all probing at once.
            _lastProbeMs = nowMs;
        }

        (foregroundRid, accessDenied) = probeForeground();

        var wouldBlock = IntegrityLevelPolicy.IsInputBlockedByIntegrity(_isServiceMode, _selfIntegrityRid, foregroundRid, accessDenied);
        lock (_lock)
        {
            var changed = wouldBlock != _isBlocked;
            _isBlocked = wouldBlock;
            return new ForegroundIntegrityCheckResult(true, changed, _isBlocked, CurrentReasonLocked());
        }
    }

    /// <summary>
    /// 强制清除锁状态并重置 throttle 窗口，让下一次检查立即重新 probe。
    /// 返回 true 表示状态发生了变化（之前是 locked，现在 unlocked）。
    /// </summary>
    public bool Reset()
    {
        lock (_lock)
        {
            var wasBlocked = _isBlocked;
            _isBlocked = false;
            // Clearing the timestamp makes the next CheckIfDue probe immediately, whatever time
            // has passed.
            _lastProbeMs = long.MinValue;
            return wasBlocked;
        }
    }

    /// <summary>
    /// 仅在当前已锁定时才按 throttle 重新探测；未锁定时直接返回 Probed=false，
    /// 避免常规工作时的探测成本。
    /// </summary>
    public ForegroundIntegrityCheckResult CheckIfBlockedAndDue(
        long nowMs,
        Func<(uint? foregroundRid, bool accessDenied)> probeForeground)
    {
        if (_isServiceMode)
        {
            return new ForegroundIntegrityCheckResult(false, false, false, null);
        }

        lock (_lock)
        {
            // 非锁状态下跳过 probe。
            if (!_isBlocked)
            {
                return new ForegroundIntegrityCheckResult(false, false, false, null);
            }
        }

        // 已锁定时交给 CheckIfDue，让 "解锁成功" 能以 Changed==true 的结果传出。
        return CheckIfDue(nowMs, probeForeground);
    }

    /// <summary>
    /// Must be called with _lock held; it reads _isBlocked without taking the lock itself.
    /// </summary>
    private string? CurrentReasonLocked()
    {
        if (!_isBlocked)
        {
            return null;
        }

        return AdminDesktopBlockedReason;
    }
}
