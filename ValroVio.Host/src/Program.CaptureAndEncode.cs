/*
 * Runs the host's single capture-and-encode loop on a thread bound to a Windows desktop until the
 * token is cancelled. Setup binds the thread to its desktop, makes a first DXGI attempt and then
 * always signals CaptureInitialReady. Each pass of the loop follows desktop switches, display
 * changes and unlock flags, idles while no viewer is streaming, and picks a frame from window
 * capture, DXGI duplication or the Win32 fallback. It then tracks capture health, may blend the
 * cursor in, configures or updates the shared encoder, and queues encoded frames for fan-out.
 * Pacing waits can end early when CaptureWakeEvent or the cancellation handle fires. Cleanup
 * disposes the shared encoder, DXGI and capturer before the binder itself is disposed at the end
 * of the method.
 */
using System.Diagnostics;
using ValroVio.Protocol;

namespace ValroVio.Host;

public static partial class Program
{
    // Dedicated capture+encode thread. DXGI/WGC/D3D11/Media Foundation resources are bound to
    // the thread desktop, so the thread binds itself through DesktopThreadBinder and, in
    // service mode, follows the current input desktop.
    private static void RunDedicatedCaptureAndEncodeThread(
        List<WinDisplayInfo> displays,
        CancellationToken ct)
    {
        // The binder lives for the whole method, so the thread stays bound until after the finally
        // block below has disposed the capture and encode resources.
        using var capBinder = new DesktopThreadBinder("capture");
        try
        {
            // In service mode the thread moves onto the current input desktop first, and the
            // resulting name is stored as both the capture-thread desktop and the current input
            // desktop. Otherwise the thread keeps its existing desktop, and only its name is
            // recorded.
            if (_useServiceConfig)
            {
                capBinder.EnsureOnInputDesktop(out _, out var capDesk, out _);
                _captureThreadDesktopName = capDesk;
                _currentInputDesktopName = capDesk;
            }
            else
            {
                _captureThreadDesktopName = Win32DesktopInterop.GetCurrentThreadDesktopName();
            }

            // Initial DXGI attempt on self-bound desktop.
            if (SharedDxgi.TryInitialize(outputIndex: 0))
            {
                // A permanently unsupported DXGI records neither a success nor a failure, so the
                // backoff only paces retries that can still succeed.
                DxgiBackoff.RecordSuccess();
            }
            else if (!SharedDxgi.IsPermanentlyUnsupported)
            {
                DxgiBackoff.RecordFailure(Environment.TickCount64);
            }
        }
        finally
        {
            // Set in finally so that threads waiting on initial readiness are released even if
            // binding or DXGI setup throws.
            CaptureInitialReady.Set();
        }

        // The int.MinValue positions, empty hash and hidden flag are the starting cursor state, so
        // the first live cursor that is visible at any real position counts as a change.
        long lastDesktopCheckMs = Environment.TickCount64;
        int lastCursorX = int.MinValue;
        int lastCursorY = int.MinValue;
        string lastCursorHash = string.Empty;
        bool lastCursorHidden = true;
        // WaitAny on these handles ends a wait early when the wake event is signalled or
        // cancellation is requested.
        WaitHandle[] captureWaitHandles = [CaptureWakeEvent, ct.WaitHandle];

        try
        {
            while (!ct.IsCancellationRequested)
            {
                long tickNowCheck = Environment.TickCount64;
                // The desktop check runs at most every 100 ms unless something set the force flag.
                // Because || short-circuits, a force flag is left set when the interval alone
                // triggered the check, so it causes one more check on the next pass.
                if (_useServiceConfig
                    && (tickNowCheck - lastDesktopCheckMs >= 100
                        || Interlocked.Exchange(ref _forceDesktopCheck, 0) != 0))
                {
                    lastDesktopCheckMs = tickNowCheck;
                    // A true result is handled as a desktop change, with the old and new names
                    // given by the out values.
                    if (capBinder.EnsureOnInputDesktop(
                            out var oldCapDesk, out var newCapDesk, out _))
                    {
                        _captureThreadDesktopName = newCapDesk;
                        _currentInputDesktopName = newCapDesk;
                        // The input thread is asked to rebind, with 80 as the wait argument,
                        // before the capture objects are rebuilt, so both threads follow the new
                        // desktop.
                        RequestInputThreadRebindAndWait(80);
                        HostLog.Info(
                            $"[Desktop] input desktop {oldCapDesk} -> {newCapDesk}, rebound capture+input threads");
                        // The DXGI duplication, the fallback capturer and the display list are all
                        // rebuilt for the new desktop, and a forced keyframe gives viewers a full
                        // picture from the new surfaces.
                        SharedDxgi.ResetForRebuild("desktopSwitch:" + oldCapDesk + "->" + newCapDesk);
                        SharedCapturer.ResetForDesktopSwitch();
                        DxgiBackoff.TriggerImmediateRebuild();
                        RefreshDisplays(displays);
                        SharedEncoder.RequestKeyframe(force: true);

                        // Returning to the Default desktop after lock/UAC.
                        if (!oldCapDesk.Equals("Default", StringComparison.OrdinalIgnoreCase)
                            && newCapDesk.Equals("Default", StringComparison.OrdinalIgnoreCase))
                        {
                            if (_privacyEnabled)
                            {
                                Win32PrivacyCurtain.RefreshAfterUnlock();
                            }
                            else
                            {
                                Win32LocalCursorHider.TryCompleteDeferredRestore(_useServiceConfig, "desktopReturnToDefault");
                            }
                        }
                    }
                }

                // Both flags are swapped to zero on every pass, so each signal is handled once.
                // When both are set, one rebuild covers them and the reason logged is
                // WM_DISPLAYCHANGE.
                var displayGeometryChanged =
                    Interlocked.Exchange(ref _pendingDisplayChange, 0) != 0;
                var sessionUnlocked =
                    Interlocked.Exchange(ref _pendingSessionUnlock, 0) != 0;
                if (displayGeometryChanged || sessionUnlocked)
                {
                    var reason = displayGeometryChanged ? "WM_DISPLAYCHANGE" : "WTS_SESSION_UNLOCK";
                    RefreshDisplays(displays);
                    SharedDxgi.ResetForRebuild(reason);
                    SharedCapturer.ResetForDesktopSwitch();
                    DxgiBackoff.TriggerImmediateRebuild();
                    SharedEncoder.RequestKeyframe(force: true);
                }

                // A snapshot taken on each pass; only authenticated viewers that are streaming
                // decide whether capture runs.
                var streamingViewers = ActiveViewers.Values.Where(v => v.Authenticated && v.Streaming).ToList();
                // With no streaming viewer, nothing is captured. Health and the integrity monitor
                // are reset so idle time is not counted as a stall, and the stalled-notice latch
                // is cleared if a stall was active.
                if (streamingViewers.Count == 0)
                {
                    if (CaptureHealth.IsStalled)
                    {
                        CaptureHealth.ResetIdle();
                        Interlocked.Exchange(ref _captureStalledNoticeActive, 0);
                    }
                    else
                    {
                        CaptureHealth.ResetIdle();
                    }
                    _integrityMonitor.Reset();
                    // In non-service mode, a stale lock flag is cleared here when the reconciler
                    // agrees from the current input desktop state, since no frame arrives to clear
                    // it while idle.
                    if (!_useServiceConfig
                        && _nonServiceScreenLocked
                        && NonServiceDesktopLockReconciler.ShouldClearNonServiceLockOnDefaultDesktop(
                            _useServiceConfig,
                            _nonServiceScreenLocked,
                            Win32DesktopInterop.IsInputDesktopNonDefault(out _, out _)))
                    {
                        _nonServiceScreenLocked = false;
                    }
                    // Idle polling waits 100 ms in service mode and 80 ms otherwise, or less if
                    // woken or cancelled; continue skips all capture and encode work.
                    WaitHandle.WaitAny(captureWaitHandles, millisecondsTimeout: _useServiceConfig ? 100 : 80);
                    continue;
                }

                CheckForegroundIntegrityRecoveryIfBlocked(tickNowCheck);

                // The display is resolved once per pass from the active capture display id, and
                // its size and origin are used for sizing and cursor placement below.
                var display = GetDisplaySnapshot(displays, _activeCaptureDisplayId);
                var checkStartedTicks = Stopwatch.GetTimestamp();
                // A frame is forced while any viewer still lacks the video config or its first
                // logged frame, or while the encoder has a pending keyframe. This lets a static
                // screen still produce a frame.
                bool viewerNeedsInitialVideoBootstrap = streamingViewers.Any(v => !v.SentVideoConfig || !v.LoggedFirstVideoFrame);
                bool forceNextEncode = viewerNeedsInitialVideoBootstrap || SharedEncoder.HasPendingKeyframe;

                byte[]? nv12 = null;
                ulong captureTimestampMicros = 0;
                // Masking with ~1 rounds down to an even value, e.g. 1365 becomes 1364, because
                // NV12 stores chroma at half resolution in both directions.
                var captureWidth = display.Width & ~1;
                var captureHeight = display.Height & ~1;
                bool refineStillFrame = false;
                bool hasFrameToEncode = false;
                // The DXGI GPU path returns frames already scaled to the target size.
                bool frameAtTargetSize = false;

                // ── Target-window capture: per-window surface when Win32-owned ──
                if (_activeSharedWindowHwnd != IntPtr.Zero)
                {
                    captureTimestampMicros = ValroVioConstants.NowMicros();
                    nv12 = SharedCapturer.CaptureWindowNV12(
                        _activeSharedWindowHwnd,
                        out _,
                        out _,
                        out var tw,
                        out var th);
                    // A window smaller than 64x64 on either side is not encoded. Its buffer still
                    // counts as a captured frame for health tracking, though.
                    if (nv12 != null && tw >= 64 && th >= 64)
                    {
                        captureWidth = tw;
                        captureHeight = th;
                        hasFrameToEncode = true;
                    }
                }

                // DXGI is re-created lazily, but only for the main display while it is unavailable
                // and still supported, and only as often as the backoff allows.
                if (_activeSharedWindowHwnd == IntPtr.Zero
                    && display.IsMain
                    && !SharedDxgi.IsAvailable
                    && !SharedDxgi.IsPermanentlyUnsupported)
                {
                    tickNowCheck = Environment.TickCount64;
                    if (DxgiBackoff.ShouldAttempt(tickNowCheck))
                    {
                        // After a successful re-create, a forced keyframe and a forced encode make
                        // sure the first duplicated frame reaches viewers even if the screen is
                        // static.
                        if (SharedDxgi.TryInitialize(outputIndex: 0))
                        {
                            DxgiBackoff.RecordSuccess();
                            SharedEncoder.RequestKeyframe(force: true);
                            forceNextEncode = true;
                        }
                        else
                        {
                            DxgiBackoff.RecordFailure(tickNowCheck);
                        }
                    }
                }

                // ── Primary path: DXGI desktop duplication ───────────────────
                if (nv12 == null && _activeSharedWindowHwnd == IntPtr.Zero
                    && display.IsMain
                    && SharedDxgi.IsAvailable)
                {
                    // Keyframe / first-frame: 4 ms timeout. Normal path: 16 ms.
                    var (encW, encH) = ComputeTargetEncodeSize(
                        display.Width,
                        display.Height,
                        _maxEncodeWidth,
                        _maxEncodeHeight,
                        Volatile.Read(ref _activeResolutionScale));
                    // A forced encode waits at most 4 ms for a new DXGI frame so the keyframe goes
                    // out quickly; otherwise up to 16 ms.
                    var dxgiTimeout = forceNextEncode ? 4 : 16;
                    nv12 = SharedDxgi.CaptureNV12(dxgiTimeout, encW, encH);
                    // DXGI is checked again after the capture call, because the call itself can
                    // lose access, for example on a desktop switch.
                    if (!SharedDxgi.IsAvailable && !SharedDxgi.IsPermanentlyUnsupported)
                    {
                        DxgiBackoff.NotifyLost(Environment.TickCount64);
                        // DXGI access lost:
                        //   service: request a forced desktop check.
                        //   non-service: if we are no longer on the interactive Default
                        //            desktop, treat this as a non-service lock.
                        if (_useServiceConfig)
                        {
                            // Setting the flag makes the next pass run the desktop check at once,
                            // without waiting for the 100 ms interval.
                            Interlocked.Exchange(ref _forceDesktopCheck, 1);
                        }
                        else if (Win32DesktopInterop.IsInputDesktopNonDefault(out var lostDesk, out var lostErr))
                        {
                            HandleNonServiceLockStateChanged(
                                locked: true,
                                source: $"DxgiLost(desk={lostDesk},err={lostErr})");
                        }
                    }
                    else if (nv12 != null && SharedDxgi.Width > 0 && SharedDxgi.Height > 0)
                    {
                        // Update dimensions + timestamp from DXGI (authoritative).
                        captureWidth = SharedDxgi.Width;
                        captureHeight = SharedDxgi.Height;
                        // DXGI was asked for encW x encH. If it returned exactly that size, the
                        // later size calculation and CPU downscale are skipped.
                        frameAtTargetSize = captureWidth == encW && captureHeight == encH;

                        // A new frame marks content as changed and re-arms the one-time
                        // still-frame refinement.
                        if (SharedDxgi.LastFrameWasNew)
                        {
                            captureTimestampMicros = SharedDxgi.LastCaptureTimestampMicros;
                            _lastContentChangeMicros = captureTimestampMicros;
                            _stillFrameRefined = false;
                            hasFrameToEncode = true;
                        }
                        else if (forceNextEncode)
                        {
                            // Keyframe request on static screen: re-submit last frame.
                            if (viewerNeedsInitialVideoBootstrap && !SharedEncoder.HasPendingKeyframe)
                            {
                                SharedEncoder.RequestKeyframe(force: true);
                            }
                            captureTimestampMicros = ValroVioConstants.NowMicros();
                            hasFrameToEncode = true;
                        }
                        else if (!_stillFrameRefined)
                        {
                            // Static refinement — only escalate when truly idle.
                            var nowRefineMicros = ValroVioConstants.NowMicros();
                            var lastInputMicros =
                                (ulong)Volatile.Read(ref _lastInputEventMicros);
                            if (_lastContentChangeMicros > 0
                                && nowRefineMicros >= _lastContentChangeMicros + StaticRefinementDelayMicros
                                && nowRefineMicros >= lastInputMicros + StaticRefinementDelayMicros)
                            {
                                _stillFrameRefined = true;
                                refineStillFrame = true;
                                captureTimestampMicros = nowRefineMicros;
                                hasFrameToEncode = true;
                            }
                        }
                    }
                }

                // ── Fallback: Win32ScreenCapturer ──────────────
                if (nv12 == null && _activeSharedWindowHwnd == IntPtr.Zero)
                {
                    captureTimestampMicros = ValroVioConstants.NowMicros();
                    nv12 = SharedCapturer.CaptureNV12(display);
                    captureWidth = SharedCapturer.Width;
                    captureHeight = SharedCapturer.Height;

                    if (nv12 != null)
                    {
                        _lastContentChangeMicros = captureTimestampMicros;
                        _stillFrameRefined = false;
                        hasFrameToEncode = true;
                    }
                    else if (!_useServiceConfig
                        && Win32DesktopInterop.IsInputDesktopNonDefault(out var gdiDesk, out var gdiErr))
                    {
                        HandleNonServiceLockStateChanged(
                            locked: true,
                            source: $"GdiFailed(desk={gdiDesk},err={gdiErr})");
                    }
                }

                // Reset the stalled-notice latch once we actually produce a frame so the
                // restored notice fires again on the next stall episode.
                tickNowCheck = Environment.TickCount64;
                if (nv12 != null)
                {
                    // RecordFrame returns true when this frame ends a stall. The notice latch is
                    // then cleared and a forced keyframe restarts viewers' decoding cleanly.
                    bool recovered = CaptureHealth.RecordFrame(tickNowCheck);
                    if (recovered)
                    {
                        Interlocked.Exchange(ref _captureStalledNoticeActive, 0);
                        SharedEncoder.RequestKeyframe(force: true);
                        HostLog.Info($"[Capture] Recovered from stall (desktop={_captureThreadDesktopName}, dxgiAvail={SharedDxgi.IsAvailable}); clearing client notice");
                    }

                    bool nonServiceLockCleared = false;
                    // A frame captured in non-service mode while the lock flag is set lets the
                    // reconciler decide whether the lock is over.
                    if (!_useServiceConfig
                        && _nonServiceScreenLocked
                        && NonServiceDesktopLockReconciler.ShouldClearNonServiceLockOnDefaultDesktop(
                            _useServiceConfig,
                            _nonServiceScreenLocked,
                            Win32DesktopInterop.IsInputDesktopNonDefault(out _, out _)))
                    {
                        nonServiceLockCleared = true;
                        HandleNonServiceLockStateChanged(false, "CaptureResumedOnDefaultDesktop");
                    }

                    // Re-broadcast status after stall recovery unless the lock-clear path ran.
                    if (recovered && !nonServiceLockCleared)
                    {
                        // The status broadcast is skipped when the lock-clear call has already run
                        // on this pass.
                        BroadcastHostStatusStreamInfoAsync(null, null, null, null);
                    }
                }
                else
                {
                    // With no buffer this pass, the health tracker decides whether the gap is long
                    // enough to log and rebuild, and whether it has just turned into a stall.
                    var stall = CaptureHealth.CheckNoFrame(tickNowCheck);
                    if (stall.ShouldLogAndRebuild)
                    {
                        var inputName = Win32DesktopInterop.QueryCurrentInputDesktopName(out var queryErr);
                        var threadName = Win32DesktopInterop.GetCurrentThreadDesktopName();
                        var sessionId = Win32DesktopInterop.GetCurrentSessionId();
                        HostLog.Warn(
                            $"[Capture] stalled: dxgiHr=0x{SharedDxgi.LastErrorHResult:X8} (avail={SharedDxgi.IsAvailable}, permDisabled={SharedDxgi.IsPermanentlyUnsupported}), gdiErr={SharedCapturer.LastErrorCode}, inputDesktop={inputName} (err={queryErr}), threadDesktop={threadName}, sessionId={sessionId}; forcing full capture rebuild");
                        // Service mode only: force a desktop re-check so the next iteration
                        // tries DesktopThreadBinder.EnsureOnInputDesktop and can recover when
                        // a UAC/lock desktop just appeared.
                        if (_useServiceConfig)
                        {
                            Interlocked.Exchange(ref _forceDesktopCheck, 1);
                        }
                        // The rebuild mirrors a desktop switch: DXGI and the fallback capturer are
                        // reset, the backoff is told to rebuild at once, displays are refreshed
                        // and a keyframe is forced.
                        SharedDxgi.ResetForRebuild("captureStalledWatchdog");
                        SharedCapturer.ResetForDesktopSwitch();
                        DxgiBackoff.TriggerImmediateRebuild();
                        RefreshDisplays(displays);
                        SharedEncoder.RequestKeyframe(force: true);

                        // The client notice is sent only when the stall begins, not on every later
                        // rebuild in the same stall. The second text depends on whether a
                        // non-service lock is known, and the first text is fixed.
                        if (stall.BecameStalled)
                        {
                            Interlocked.Exchange(ref _captureStalledNoticeActive, 1);
                            var notice = (!_useServiceConfig && _nonServiceScreenLocked)
                                ? "电脑已锁屏。要远程解锁，请在 Windows 端开启\"服务模式\""
                                : "远端画面采集中断，正在恢复…";
                            BroadcastHostStatusStreamInfoAsync(
                                null,
                                null,
                                "远端画面采集中断，正在恢复…",
                                notice);
                        }
                    }
                }

                // Passes that produced no timestamp, such as a fallback frame that failed, get the
                // current time so later steps never see zero.
                if (captureTimestampMicros == 0) captureTimestampMicros = ValroVioConstants.NowMicros();

                // ── Cursor compositing + encode ─────────────────────────
                var compositeCursor = _compositeCursorInVideo;
                CapturedCursorAsset? compositeCursorBitmap = null;
                var compositeScreenX = 0;
                var compositeScreenY = 0;
                if (compositeCursor
                    && nv12 != null
                    && CursorMonitor.TryGetLiveCursorForCompositing(
                        out var liveCursor,
                        out var liveCursorX,
                        out var liveCursorY,
                        out var liveCursorHidden))
                {
                    // Hidden cursors hash as "hidden", so showing or hiding the cursor counts as a
                    // shape change even at the same position.
                    var liveCursorHash = liveCursorHidden ? "hidden" : liveCursor?.Hash ?? string.Empty;
                    var positionOrShapeChanged =
                        liveCursorX != lastCursorX
                        || liveCursorY != lastCursorY
                        || liveCursorHidden != lastCursorHidden
                        || !string.Equals(liveCursorHash, lastCursorHash, StringComparison.Ordinal);
                    // Outside window mode, cursor movement alone on a static screen re-encodes the
                    // last captured frame so the blended cursor moves for viewers.
                    if (positionOrShapeChanged && !hasFrameToEncode && _activeSharedWindowHwnd == IntPtr.Zero)
                    {
                        captureTimestampMicros = ValroVioConstants.NowMicros();
                        hasFrameToEncode = true;
                    }

                    if (!liveCursorHidden && liveCursor is not null)
                    {
                        compositeCursorBitmap = liveCursor;
                        compositeScreenX = liveCursorX;
                        compositeScreenY = liveCursorY;
                    }

                    // The last-cursor state is updated on every pass that gets a live cursor,
                    // whether or not the cursor is drawn.
                    lastCursorX = liveCursorX;
                    lastCursorY = liveCursorY;
                    lastCursorHash = liveCursorHash;
                    lastCursorHidden = liveCursorHidden;
                }

                if (hasFrameToEncode && nv12 != null)
                {
                    var scale = Volatile.Read(ref _activeResolutionScale);
                    // Frames that are not already at the target size are sized by
                    // ComputeTargetEncodeSize from the capture size, the max encode limits and the
                    // current resolution scale.
                    var (encWidth, encHeight) = frameAtTargetSize ? (captureWidth, captureHeight) : ComputeTargetEncodeSize(
                        captureWidth,
                        captureHeight,
                        _maxEncodeWidth,
                        _maxEncodeHeight,
                        scale);
                    var nv12ForEncode = nv12;
                    if (encWidth != captureWidth || encHeight != captureHeight)
                    {
                        // Scaled output goes into a reused field buffer, so the original capture
                        // buffer stays as it is.
                        DownscaleNv12(nv12, captureWidth, captureHeight, encWidth, encHeight, ref _scaledNv12Buffer);
                        nv12ForEncode = _scaledNv12Buffer;
                    }

                    if (compositeCursor
                        && compositeCursorBitmap is not null
                        && _activeSharedWindowHwnd == IntPtr.Zero)
                    {
                        // NV12 uses 1.5 bytes per pixel; 1920x1080 gives 2,073,600 luma plus
                        // 1,036,800 chroma, or 3,110,400 bytes. The buffer is replaced only when
                        // that size changes.
                        var nv12Bytes = encWidth * encHeight * 3 / 2;
                        if (_cursorCompositedNv12Buffer.Length != nv12Bytes)
                        {
                            _cursorCompositedNv12Buffer = new byte[nv12Bytes];
                        }

                        // The cursor is blended into a copy, so the source buffer is left without
                        // the cursor.
                        System.Buffer.BlockCopy(nv12ForEncode, 0, _cursorCompositedNv12Buffer, 0, nv12Bytes);
                        // Screen coordinates are mapped to encoded pixels. With a 2560-wide
                        // display encoded at 1280, scaleX is 0.5, so a cursor at x 1000 with
                        // origin 0 and hotspot 4 lands at (1000 - 0 - 4) * 0.5 = 498.
                        var scaleX = display.Width > 0 ? (double)encWidth / display.Width : 1.0;
                        var scaleY = display.Height > 0 ? (double)encHeight / display.Height : 1.0;
                        var encCursorX = (int)Math.Round(
                            (compositeScreenX - display.OriginX - compositeCursorBitmap.PixelHotSpotX) * scaleX);
                        var encCursorY = (int)Math.Round(
                            (compositeScreenY - display.OriginY - compositeCursorBitmap.PixelHotSpotY) * scaleY);
                        Nv12CursorCompositor.BlendBgraCursorOntoNv12(
                            _cursorCompositedNv12Buffer,
                            encWidth,
                            encHeight,
                            compositeCursorBitmap.Bgra32,
                            compositeCursorBitmap.PixelWidth,
                            compositeCursorBitmap.PixelHeight,
                            encCursorX,
                            encCursorY,
                            scaleX,
                            scaleY);
                        nv12ForEncode = _cursorCompositedNv12Buffer;
                    }

                    // The encoder is fully reconfigured when it is not ready or when the codec,
                    // size, fps or relay cap differ from the last configuration. A change in
                    // bitrate alone goes through UpdateBitrate instead.
                    if (!SharedEncoder.IsReady
                        || SharedEncoder.RequestedCodec != _preferredCodec
                        || encWidth != _lastEncodedWidth
                        || encHeight != _lastEncodedHeight
                        || SharedEncoder.ConfiguredFps != _targetFps
                        || SharedEncoder.ConfiguredRelayCap != _relayRateConstrained)
                    {
                        var ok = SharedEncoder.Configure(encWidth, encHeight, _targetFps, _targetBitrate, _preferredCodec, _preferHdr10, _relayRateConstrained);
                        if (ok)
                        {
                            _lastEncodedWidth = encWidth;
                            _lastEncodedHeight = encHeight;
                            _lastEncoderGeneration = SharedEncoder.Generation;
                            // After a reconfigure, every streaming viewer is marked as needing the
                            // video config again, and the generation is saved for the check below.
                            foreach (var v in streamingViewers) v.SentVideoConfig = false;
                            HostLog.Info(
                                $"[Stream] SharedEncoder.Configure({encWidth}x{encHeight}, "
                                + $"{_targetFps}fps, {_targetBitrate}bps, {_preferredCodec}, relayCap={_relayRateConstrained}) => "
                                + $"True (mode={(SharedEncoder.IsHardware ? "HARDWARE" : "SOFTWARE")}({(SharedEncoder.IsAsync ? "async" : "sync")}), "
                                + $"name=\"{SharedEncoder.EncoderName}\", vendor={SharedEncoder.EncoderVendor}, "
                                + $"activeCodec={SharedEncoder.ActiveCodec}, gop={SharedEncoder.KeyframeIntervalSeconds}s)");
                        }
                    }
                    else if (SharedEncoder.ConfiguredBitrate != _targetBitrate)
                    {
                        SharedEncoder.UpdateBitrate(_targetBitrate);
                    }

                    if (SharedEncoder.IsReady)
                    {
                        // Refinement frames use the dedicated refinement encode with 24 when
                        // relay-constrained and 18 otherwise; all other frames use the normal
                        // encode.
                        var encFrame = refineStillFrame
                            ? SharedEncoder.EncodeRefinementNV12(nv12ForEncode, captureTimestampMicros, _relayRateConstrained ? 24u : 18u)
                            : SharedEncoder.EncodeNV12(nv12ForEncode, captureTimestampMicros);
                        // If the encoder's generation changed during the encode call, viewers are
                        // marked to receive the config again, just as after Configure.
                        if (SharedEncoder.Generation != _lastEncoderGeneration)
                        {
                            _lastEncoderGeneration = SharedEncoder.Generation;
                            foreach (var v in streamingViewers) v.SentVideoConfig = false;
                        }

                        if (encFrame != null)
                        {
                            // The frame index only advances for frames the encoder actually
                            // returned. The frame is queued without blocking, so this thread goes
                            // on capturing.
                            var frameIndex = ++_frameCounter;
                            EnqueueEncodedFrameNonBlocking(new EncodedFanOutFrame(
                                encFrame, frameIndex, encWidth, encHeight, captureWidth, captureHeight, _targetFps, SharedEncoder.IsHdr10));
                        }
                    }
                }

                // Pacing uses fps clamped to 15..120. At 60 fps a frame lasts 16.67 ms, so a pass
                // that took 5 ms waits floor(11.67) = 11 ms.
                var refreshFrameDurationMs = 1000.0 / Math.Clamp(_targetFps, 15, 120);
                var checkElapsedMs = (Stopwatch.GetTimestamp() - checkStartedTicks) * 1000.0 / Stopwatch.Frequency;
                if (!hasFrameToEncode)
                {
                    // With nothing to encode, a short 4 ms wait is added only if the pass took
                    // under 4 ms, which stops a tight spin on a static screen.
                    if (checkElapsedMs < 4)
                    {
                        WaitHandle.WaitAny(captureWaitHandles, millisecondsTimeout: 4);
                    }
                }
                else
                {
                    // If the pass already used the whole frame time, the remainder is below 1 and
                    // the next pass starts at once.
                    var remainingFrameMs = (int)Math.Floor(refreshFrameDurationMs - checkElapsedMs);
                    if (remainingFrameMs >= 1)
                    {
                        WaitHandle.WaitAny(captureWaitHandles, millisecondsTimeout: remainingFrameMs);
                    }
                }
            }
        }
        finally
        {
            // Runs on cancellation or on an exception, releasing the encoder, DXGI and capturer
            // while the thread is still bound to its desktop.
            SharedEncoder.Dispose();
            SharedDxgi.Dispose();
            SharedCapturer.Dispose();
        }
    }
}
