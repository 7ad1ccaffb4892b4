/*
 * Follows one remote video session from start to its first rendered frame and turns event counters
 * into user-facing diagnoses and periodic stats. The caller resets all state with StartSession,
 * then reports events through the Record methods and calls Tick regularly, passing the same
 * millisecond clock to every call. Tick returns whether to request a keyframe, any changed timeout
 * diagnosis and an interval stats snapshot; the caller performs the actual network request. Public
 * members share one lock, and packet, frame and decode-failure events are ignored while no session
 * is active. An HEVC or AV1 configuration failure triggers one H.264 fallback per session, which
 * also clears the HDR request and restarts the timeout window.
 */
using System;
using System.Collections.Generic;

namespace ValroVio.Protocol;

/// <summary>
/// Tracks first video frame lifecycle and produces user-facing diagnostics for
/// the Windows ↔ Mac remote-desktop video pipeline.
///
/// The tracker is intentionally pure (no Win32/Direct3D/WPF dependencies) so
/// it can be unit-tested without a Windows runtime.
/// </summary>
public sealed class FirstFrameDiagnosticTracker
{
    /// <summary>
    /// Defaults for the constructor. MaxAutoKeyframeRetries caps how many keyframe requests Tick
    /// may ask for in one session.
    /// </summary>
    public const long DefaultFirstFrameTimeoutMs = 8000L;
    public const int MaxAutoKeyframeRetries = 3;
    public const long KeyframeRetryIntervalMs = 2000L;
    public const long PeriodicStatsIntervalMs = 10000L;

    private readonly long _timeoutMs;
    private readonly long _retryIntervalMs;
    private readonly long _statsIntervalMs;

    private readonly object _sync = new();

    private bool _active;
    /// <summary>
    /// _sessionStartMs stays fixed for the session and anchors first-frame latency and stats
    /// elapsed time. _streamStartMs anchors the timeout window and is moved forward when a codec
    /// fallback starts.
    /// </summary>
    private long _sessionStartMs;
    private long _streamStartMs;          // when the control loop is considered "stream-live"
    private string _remotePlatform = "unknown";
    private bool _hdr10Requested;
    private WindowsEditionInfo _edition = WindowsEditionClassifier.Classify("Windows", "", null, null, 0);

    private bool _videoConfigReceived;
    private string _lastVideoConfigCodec = string.Empty;
    private int _lastVideoConfigWidth;
    private int _lastVideoConfigHeight;
    private DecoderConfigureResult? _lastConfigureResult;
    /// <summary>
    /// _codecFallbackAttempted allows only one fallback per session. _fallbackFromCodec keeps the
    /// original codec so a later H.264 failure can name it. _codecFallbackInProgress is cleared by
    /// a successful configuration, by a failure that does not fall back, or by the first decoded
    /// frame.
    /// </summary>
    private bool _codecFallbackAttempted;
    private string? _fallbackFromCodec;
    private bool _codecFallbackInProgress;

    private long _rxVideoPackets;
    private long _assembledVideoFrames;
    private long _decodedVideoFrames;
    private long _decodeFailures;
    /// <summary>
    /// -1 means the event has not happened yet; FirstFrameReceived and the checks in Tick test the
    /// sign.
    /// </summary>
    private long _firstPacketMs = -1;
    private long _firstFrameMs = -1;

    private int _autoKeyframeRetriesSent;
    /// <summary>
    /// Spaces automatic keyframe requests apart. It is reset when the first packet arrives, so the
    /// first retry waits a full interval after packets start flowing.
    /// </summary>
    private long _lastKeyframeRetryMs;

    /// <summary>
    /// Counter values at the last stats snapshot. Tick subtracts them from the running totals to
    /// get per-interval deltas.
    /// </summary>
    private long _lastStatsTickMs;
    private long _lastStatsRxPackets;
    private long _lastStatsAssembledFrames;
    private long _lastStatsDecodedFrames;
    private long _lastStatsDecodeFailures;

    private FirstFrameDiagnosis _currentDiagnosis = MakeWaiting();

    public FirstFrameDiagnosticTracker(
        long firstFrameTimeoutMs = DefaultFirstFrameTimeoutMs,
        long keyframeRetryIntervalMs = KeyframeRetryIntervalMs,
        long periodicStatsIntervalMs = PeriodicStatsIntervalMs)
    {
        // Each interval is clamped to at least 100 ms, so a zero or negative argument becomes 100.
        _timeoutMs = Math.Max(100L, firstFrameTimeoutMs);
        _retryIntervalMs = Math.Max(100L, keyframeRetryIntervalMs);
        _statsIntervalMs = Math.Max(100L, periodicStatsIntervalMs);
    }

    public bool FirstFrameReceived
    {
        get { lock (_sync) return _firstFrameMs >= 0; }
    }

    public long FirstFrameLatencyMs
    {
        // Milliseconds from StartSession to the first decoded frame, or -1 before that frame
        // arrives.
        get { lock (_sync) return _firstFrameMs; }
    }

    public bool CodecFallbackAttempted
    {
        get { lock (_sync) return _codecFallbackAttempted; }
    }

    public bool CodecFallbackInProgress
    {
        get { lock (_sync) return _codecFallbackInProgress; }
    }

    public int AutoKeyframeRetriesSent
    {
        get { lock (_sync) return _autoKeyframeRetriesSent; }
    }

    public FirstFrameDiagnosis CurrentDiagnosis
    {
        get { lock (_sync) return _currentDiagnosis; }
    }

    /// <summary>Called when the control loop receives the first chance to stream (e.g. after authed).</summary>
    public void StartSession(
        long nowMs,
        string remotePlatform,
        bool hdr10Requested,
        WindowsEditionInfo edition)
    {
        // Resets every counter, flag and anchor, so a reused tracker starts clean. Both time
        // anchors, the retry clock and the stats clock all start at nowMs.
        lock (_sync)
        {
            _active = true;
            _sessionStartMs = nowMs;
            _streamStartMs = nowMs;
            _remotePlatform = string.IsNullOrWhiteSpace(remotePlatform) ? "unknown" : remotePlatform.Trim();
            _hdr10Requested = hdr10Requested;
            _edition = edition;

            _videoConfigReceived = false;
            _lastVideoConfigCodec = string.Empty;
            _lastVideoConfigWidth = 0;
            _lastVideoConfigHeight = 0;
            _lastConfigureResult = null;
            _codecFallbackAttempted = false;
            _fallbackFromCodec = null;
            _codecFallbackInProgress = false;

            _rxVideoPackets = 0;
            _assembledVideoFrames = 0;
            _decodedVideoFrames = 0;
            _decodeFailures = 0;
            _firstPacketMs = -1;
            _firstFrameMs = -1;

            _autoKeyframeRetriesSent = 0;
            _lastKeyframeRetryMs = nowMs;

            _lastStatsTickMs = nowMs;
            _lastStatsRxPackets = 0;
            _lastStatsAssembledFrames = 0;
            _lastStatsDecodedFrames = 0;
            _lastStatsDecodeFailures = 0;

            _currentDiagnosis = MakeWaiting();
        }
    }

    public void StopSession()
    {
        // Only deactivates the session. Counters, the current diagnosis and the first-frame time
        // stay readable afterwards.
        lock (_sync)
        {
            _active = false;
        }
    }

    public void UpdateRemotePlatform(string remotePlatform)
    {
        // A blank value is ignored and the previous platform is kept. The timeout diagnosis
        // searches this string for "mac" or "win".
        if (string.IsNullOrWhiteSpace(remotePlatform))
        {
            return;
        }

        lock (_sync)
        {
            _remotePlatform = remotePlatform.Trim();
        }
    }

    public void UpdateHdrRequested(bool hdr10Requested)
    {
        lock (_sync)
        {
            _hdr10Requested = hdr10Requested;
        }
    }

    /// <summary>
    /// Records the result of decoder configuration for the **current** host codec declaration.
    /// Automatically triggers an HEVC/AV1 → H.264 fallback decision when the failure is codec-level.
    /// </summary>
    public (bool FallbackTriggered, FirstFrameDiagnosis Diagnosis) RecordVideoConfigResult(
        string codec,
        int width,
        int height,
        DecoderConfigureResult configureResult,
        long nowMs)
    {
        lock (_sync)
        {
            _videoConfigReceived = true;
            var normalized = DecoderConfigureResult.NormalizeCodecName(codec);
            _lastVideoConfigCodec = normalized;
            _lastVideoConfigWidth = width;
            _lastVideoConfigHeight = height;
            _lastConfigureResult = configureResult;

            // On success, any fallback in progress is cancelled. If no frame has rendered and a
            // non-Waiting diagnosis was showing, the diagnosis resets to Waiting and is returned
            // so the caller can clear it; otherwise the diagnosis slot is null because nothing
            // changed.
            if (configureResult.Success)
            {
                _codecFallbackInProgress = false;
                if (_firstFrameMs < 0 && _currentDiagnosis.Kind != FirstFrameDiagnosisKind.Waiting)
                {
                    _currentDiagnosis = MakeWaiting();
                    return (false, _currentDiagnosis);
                }
                return (false, null!);
            }

            var failure = configureResult;
            // Any failure for HEVC or AV1 qualifies here, whatever its Step or HResult. Only the
            // first such failure in a session returns FallbackTriggered true, which tells the
            // caller to ask the remote side for H.264.
            var isHighEfficiencyDecoderMissing =
                normalized == "hevc" || normalized == "av1";
            if (isHighEfficiencyDecoderMissing && !_codecFallbackAttempted)
            {
                _codecFallbackAttempted = true;
                _fallbackFromCodec = normalized;
                _codecFallbackInProgress = true;
                // HDR is turned off together with the fallback. This also changes later
                // suggestions that test _hdr10Requested.
                _hdr10Requested = false;

                // Reset stream-live timer so the new H.264 codec configuration
                // gets a fresh timeout window for first-frame detection.
                _streamStartMs = nowMs;

                var codecDisplayName = normalized.ToUpperInvariant();
                var diag = new FirstFrameDiagnosis(
                    FirstFrameDiagnosisKind.CodecFallbackInProgress,
                    $"系统缺少 {codecDisplayName} 解码器，正在自动切换为 H.264…",
                    $"Media Foundation {codecDisplayName} 解码器初始化失败（{failure.Step}, 0x{(uint)failure.HResult:X8}），已自动关闭 HDR 并请求远端切换为 H.264 视频流。",
                    new[] { "通常 1–3 秒内会自动恢复画面；如仍无画面，请检查下方诊断提示。" },
                    false,
                    false,
                    true,
                    normalized);
                _currentDiagnosis = diag;
                return (true, diag);
            }

            // Reached for H.264 or any other codec, or for an HEVC/AV1 failure after the single
            // fallback was already used. For example, H.264 failing after an HEVC fallback
            // produces a diagnosis that mentions HEVC.
            _codecFallbackInProgress = false;
            var diagnosis = BuildDecoderFailureDiagnosis(failure, _fallbackFromCodec);
            _currentDiagnosis = diagnosis;
            return (false, diagnosis);
        }
    }

    public void RecordVideoPacketReceived(long nowMs)
    {
        lock (_sync)
        {
            if (!_active) return;
            _rxVideoPackets++;
            // The first packet resets the retry clock, so Tick measures retries from packet
            // arrival rather than from stream start.
            if (_firstPacketMs < 0)
            {
                _firstPacketMs = nowMs;
                _lastKeyframeRetryMs = nowMs;
            }
        }
    }

    public void RecordVideoFrameAssembled()
    {
        lock (_sync)
        {
            if (!_active) return;
            _assembledVideoFrames++;
        }
    }

    public void RecordDecodeFailure()
    {
        lock (_sync)
        {
            if (!_active) return;
            _decodeFailures++;
        }
    }

    /// <summary>
    /// Records a freshly rendered frame. Returns true exactly once: on the first rendered frame.
    /// </summary>
    public (bool FirstFrame, long FirstFrameMs, FirstFrameDiagnosis Diagnosis) RecordVideoFrameDecoded(long nowMs)
    {
        lock (_sync)
        {
            if (!_active) return (false, -1, null!);
            _decodedVideoFrames++;
            // Latency is measured from session start, not from the fallback-adjusted stream start,
            // and is clamped at 0. For example, a start at 1000 and a first frame at 3500 gives
            // 2500.
            if (_firstFrameMs < 0)
            {
                _firstFrameMs = Math.Max(0L, nowMs - _sessionStartMs);
                _codecFallbackInProgress = false;
                _currentDiagnosis = new FirstFrameDiagnosis(
                    FirstFrameDiagnosisKind.FirstFrameRendered,
                    string.Empty,
                    string.Empty,
                    Array.Empty<string>(),
                    false,
                    false,
                    false,
                    null);
                return (true, _firstFrameMs, _currentDiagnosis);
            }
            // Later frames only increment the counter; the diagnosis slot is null because nothing
            // changed.
            return (false, _firstFrameMs, null!);
        }
    }

    /// <summary>
    /// Ticks the tracker to drive periodic stats and automatic keyframe retries.
    /// The caller is responsible for actually dispatching the keyframe request
    /// (the tracker does not perform I/O).
    /// </summary>
    public FirstFrameTickActions Tick(long nowMs)
    {
        lock (_sync)
        {
            if (!_active)
            {
                return new FirstFrameTickActions(false, 0, null, null);
            }

            PeriodicVideoStatsSnapshot? stats = null;
            // A snapshot is taken once a full interval has passed since the last one. With a 10000
            // ms interval, ticks at 5000 and 9999 produce nothing and a tick at 10000 produces
            // one. The anchor then moves to nowMs, so a late tick does not trigger catch-up
            // snapshots.
            if (nowMs - _lastStatsTickMs >= _statsIntervalMs)
            {
                stats = new PeriodicVideoStatsSnapshot(
                    Math.Max(0L, nowMs - _sessionStartMs),
                    IntervalRxPackets: _rxVideoPackets - _lastStatsRxPackets,
                    IntervalAssembledFrames: _assembledVideoFrames - _lastStatsAssembledFrames,
                    IntervalDecodedFrames: _decodedVideoFrames - _lastStatsDecodedFrames,
                    IntervalDecodeFailures: _decodeFailures - _lastStatsDecodeFailures,
                    TotalRxPackets: _rxVideoPackets,
                    TotalAssembledFrames: _assembledVideoFrames,
                    TotalDecodedFrames: _decodedVideoFrames,
                    TotalDecodeFailures: _decodeFailures,
                    FirstFrameReceived: _firstFrameMs >= 0,
                    ActiveCodec: string.IsNullOrEmpty(_lastVideoConfigCodec) ? "none" : _lastVideoConfigCodec);
                _lastStatsTickMs = nowMs;
                _lastStatsRxPackets = _rxVideoPackets;
                _lastStatsAssembledFrames = _assembledVideoFrames;
                _lastStatsDecodedFrames = _decodedVideoFrames;
                _lastStatsDecodeFailures = _decodeFailures;
            }

            // After the first frame renders, Tick reports only stats; keyframe retries and timeout
            // diagnoses stop.
            if (_firstFrameMs >= 0)
            {
                return new FirstFrameTickActions(false, 0, null, stats);
            }

            // Automatic keyframe retry: only when decoder looks alive yet no
            // frame has rendered and we still have retry budget left.
            var shouldRetryKeyframe = false;
            var keyframeRetryCount = 0;
            // A retry needs a successful decoder configuration, at least one packet and no decoded
            // frame yet, and the per-session retry budget must not be used up.
            if (_videoConfigReceived
                && _lastConfigureResult?.Success == true
                && _rxVideoPackets > 0
                && _decodedVideoFrames == 0
                && _autoKeyframeRetriesSent < MaxAutoKeyframeRetries)
            {
                // Packets have arrived by this point, so the reference is normally the last retry
                // time, which starts at the first packet. For example, with the first packet at
                // 1000 and a 2000 ms interval, retries fire on the first ticks at or after 3000,
                // 5000 and 7000, and then the budget is exhausted.
                var referenceMs = _firstPacketMs >= 0 ? _lastKeyframeRetryMs : _streamStartMs;
                if (nowMs - referenceMs >= _retryIntervalMs)
                {
                    _autoKeyframeRetriesSent++;
                    _lastKeyframeRetryMs = nowMs;
                    shouldRetryKeyframe = true;
                    keyframeRetryCount = _autoKeyframeRetriesSent;
                }
            }

            // Stream timeout diagnosis. Even after the deadline is exceeded we
            // keep ticking so we can keep emitting periodic stats and the
            // session view can react to a late-arriving keyframe.
            FirstFrameDiagnosis? timeoutDiagnosis = null;
            // The timeout is measured from _streamStartMs, so a fallback gets a fresh window. A
            // diagnosis is emitted only when its Kind, Title or Detail differs from the current
            // one, so repeated ticks stay quiet. Because Detail embeds counters, new packets or
            // retries can cause it to be emitted again.
            if (nowMs - _streamStartMs >= _timeoutMs)
            {
                var diag = EvaluateTimeoutDiagnosisLocked();
                if (diag.Kind != _currentDiagnosis.Kind
                    || diag.Title != _currentDiagnosis.Title
                    || diag.Detail != _currentDiagnosis.Detail)
                {
                    _currentDiagnosis = diag;
                    timeoutDiagnosis = diag;
                }
            }

            return new FirstFrameTickActions(
                shouldRetryKeyframe,
                keyframeRetryCount,
                timeoutDiagnosis,
                stats);
        }
    }

    private FirstFrameDiagnosis EvaluateTimeoutDiagnosisLocked()
    {
        // Cases are checked in order: no videoConfig, a failed decoder configuration, packets
        // without decoded frames, and otherwise no packets. The advice list is chosen by substring
        // match on the platform, with "mac" tested before "win".
        if (!_videoConfigReceived)
        {
            var isMac = _remotePlatform.Contains("mac", StringComparison.OrdinalIgnoreCase);
            var isWin = _remotePlatform.Contains("win", StringComparison.OrdinalIgnoreCase);
            var actions = isMac
                ? new[]
                {
                    "在 Mac 上打开「系统设置 → 隐私与安全性 → 屏幕录制」，确认已勾选并开启 ValroVio 权限（重新勾选后请重启 ValroVio）。",
                    "确认 Mac 已连接实体显示器、开启虚拟显示器，或使用 HDMI/DP 显卡欺骗器（无显示器且未启用虚拟屏时系统不会输出画面）。",
                    "如果刚升级完 Mac 被控端，请在 Mac 菜单栏退出并重新打开 ValroVio。"
                }
                : isWin
                    ? new[]
                    {
                        "检查远端 Windows 主机是否正常运行并已开启屏幕共享。",
                        "如果远端电脑已锁屏，请在远端 Windows 端开启「服务模式」后再连接。"
                    }
                    : new[]
                    {
                        "如果远端是 Mac：请检查「系统设置 → 隐私与安全性 → 屏幕录制」权限，以及是否接了显示器或虚拟显示器。",
                        "确认远端 ValroVio 被控端正常运行且未处于采集异常状态。"
                    };

            return new FirstFrameDiagnosis(
                FirstFrameDiagnosisKind.NoVideoConfig,
                "远端主机尚未开始推流",
                "已建立加密控制连接，但 8 秒内未收到远端的视频参数（videoConfig）。",
                actions,
                false,
                true,
                true,
                null);
        }

        // A failed configuration takes priority over packet counts and reuses the same diagnosis
        // that RecordVideoConfigResult builds.
        if (_lastConfigureResult != null && !_lastConfigureResult.Success)
        {
            return BuildDecoderFailureDiagnosis(_lastConfigureResult, _fallbackFromCodec);
        }

        if (_rxVideoPackets > 0 && _decodedVideoFrames == 0)
        {
            // An empty codec name is shown as H.264; any other codec is shown upper-cased.
            var codecDisplayName = string.IsNullOrEmpty(_lastVideoConfigCodec)
                ? "H.264"
                : _lastVideoConfigCodec.ToUpperInvariant();
            var requiresHighEfficiencyDecoder =
                _lastVideoConfigCodec == "hevc" || _lastVideoConfigCodec == "av1";
            var actions = new List<string>
            {
                $"已收到 {_rxVideoPackets} 个视频数据包（组装 {_assembledVideoFrames} 帧），并已自动请求关键帧 {_autoKeyframeRetriesSent} 次，但解码器仍未输出首帧。",
                "请点击下方「刷新关键帧」重试，或在控制栏将画质切换为「流畅优先」。"
            };
            // An HEVC or AV1 codec, or an active HDR request, selects the H.264/HDR suggestion
            // instead of the driver-update suggestion.
            if (requiresHighEfficiencyDecoder || _hdr10Requested)
            {
                actions.Add("当前使用了 HEVC/HDR 流，建议点击下方「关闭 HDR 并切回 H.264」或安装 Microsoft Store「HEVC 视频扩展」。");
            }
            else
            {
                actions.Add("如果问题持续，请点击「导出诊断日志」并更新本机显卡驱动。");
            }
            return new FirstFrameDiagnosis(
                FirstFrameDiagnosisKind.PacketsReceivedNoFramesDecoded,
                "已收到视频流但 " + codecDisplayName + " 解码未出帧",
                $"已接收 {_rxVideoPackets} 个视频包，解码成功 0 帧（解码失败 {_decodeFailures} 次，已自动重试关键帧 {_autoKeyframeRetriesSent}/{MaxAutoKeyframeRetries} 次）。",
                actions,
                requiresHighEfficiencyDecoder || _hdr10Requested,
                true,
                true,
                _lastVideoConfigCodec);
        }

        return new FirstFrameDiagnosis(
            FirstFrameDiagnosisKind.NoVideoPacketsReceived,
            "未收到远端视频数据包（网络链路受阻）",
            $"已收到远端视频参数（{_lastVideoConfigCodec.ToUpperInvariant()} {_lastVideoConfigWidth}×{_lastVideoConfigHeight}），但 8 秒内收到 0 个视频数据包。",
            new[]
            {
                "检查当前网络或公司防火墙是否拦截了视频流传输，尝试切换网络（如 Wi-Fi / 热点）后重连。",
                "如果是局域网直连，请确认远端与本机防火墙放行了 ValroVio（TCP 9500 / UDP 9501）。",
                "可点击下方「导出诊断日志」提供给技术支持排查。"
            },
            false,
            true,
            true,
            null);
    }

    private FirstFrameDiagnosis BuildDecoderFailureDiagnosis(DecoderConfigureResult failed, string? priorFallbackFrom)
    {
        // Title and actions depend on the normalized codec: hevc, av1, or anything else, which is
        // treated as H.264. Detail always includes the OS edition, the decoder CLSID in literal
        // braces, the failing step, and the HResult as unsigned eight-digit hex, so an HResult of
        // -1 prints as 0xFFFFFFFF.
        var codec = failed.NormalizedCodec;
        var actions = new List<string>();
        string title;
        var detail = $"当前系统：{_edition.OsVersionDisplay}（{_edition.EditionId}）；解码器 CLSID {{{failed.Clsid}}} 初始化失败（{failed.Step}, HRESULT 0x{(uint)failed.HResult:X8}）。";

        if (codec == "hevc")
        {
            title = "系统缺少 HEVC (H.265) 视频解码器";
            actions.Add("点击下方「关闭 HDR 并切回 H.264」，即可在无需额外插件的情况下恢复画面。");
            actions.Add("如需使用 10-bit HDR10 / HEVC，请在 Microsoft Store 安装「来自设备制造商的 HEVC 视频扩展」。");
            if (_edition.IsNOrKnEdition)
            {
                actions.Add("检测到当前为 Windows N/KN 版本，请同时在「设置 → 系统 → 可选功能」安装「媒体功能包（Media Feature Pack）」。");
            }
        }
        else if (codec == "av1")
        {
            title = "系统缺少 AV1 视频解码器";
            actions.Add("点击下方「切回 H.264」恢复画面，或在 Microsoft Store 安装「AV1 视频扩展」。");
        }
        else
        {
            title = "系统缺少 H.264 视频解码器（Media Foundation 不可用）";
            // The fallback origin is prefixed only in the H.264 branch, so the message says that
            // the fallback from the earlier codec also failed.
            if (!string.IsNullOrEmpty(priorFallbackFrom))
            {
                detail = $"尝试从 {priorFallbackFrom!.ToUpperInvariant()} 自动回退到 H.264 后仍失败。" + detail;
            }
            // N and KN editions get the media feature pack instruction instead of the generic
            // system-repair advice.
            if (_edition.IsNOrKnEdition)
            {
                actions.Add("检测到您正在使用 Windows N / KN 版本（默认不含媒体编解码组件）：请打开「设置 → 系统 → 可选功能 → 查看功能」，搜索并安装「媒体功能包（Media Feature Pack）」，安装后重启电脑。");
            }
            else
            {
                actions.Add("本机 Windows Media Foundation H.264 解码组件未能初始化，请检查 Windows 更新或系统完整性（管理员命令提示符运行 sfc /scannow）。");
                actions.Add("如果是精简版 / LTSC / Server 系统，请确认已启用「媒体基础（Media Foundation）」功能并更新显卡驱动。");
            }
            actions.Add("可点击「导出诊断日志」查看详细错误码。");
        }

        return new FirstFrameDiagnosis(
            FirstFrameDiagnosisKind.DecoderInitFailed,
            title,
            detail,
            actions,
            (codec == "hevc" || codec == "av1") || _hdr10Requested,
            false,
            true,
            codec);
    }

    /// <summary>
    /// Static so that it can initialize the _currentDiagnosis field. This placeholder stays in
    /// place until a frame renders or a different diagnosis replaces it.
    /// </summary>
    private static FirstFrameDiagnosis MakeWaiting()
    {
        return new FirstFrameDiagnosis(
            FirstFrameDiagnosisKind.Waiting,
            "正在等待远端首帧画面…",
            string.Empty,
            Array.Empty<string>(),
            false,
            false,
            false,
            null);
    }
}
