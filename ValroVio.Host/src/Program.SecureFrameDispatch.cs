/*
 * Dispatches each control frame a viewer sends. The frame is decrypted when the peer's control
 * channel is encrypted and keyed, parsed as a JSON object with a "type" string and a "payload"
 * node, and routed through one switch to the handler for that type. Most branches first require
 * peer.Authenticated, and many also refuse viewOnly access. Authentication happens in the
 * "authResponse" branch, which checks throttling, verifies an access-code proof and then
 * establishes session keys. Handlers change both per-peer fields on ViewerPeer and shared static
 * state such as _targetFps, _preferredCodec, _privacyEnabled and _activeSharedWindowHwnd, so one
 * viewer's request can alter what every other viewer receives.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using ValroVio.Protocol;
using SIPSorcery.Net;

namespace ValroVio.Host;

public static partial class Program
{
    /// <summary>
    /// Handles one raw control frame from a viewer. A decrypt or JSON failure is logged and the
    /// frame is dropped, and a type that matches no case is ignored. Replies go through
    /// peer.SendControlAsync. The displays list is refreshed in place by RefreshDisplays in some
    /// branches, so later reads in the same call see the updated entries.
    /// </summary>
    private static async Task HandleViewerSecureFrameAsync(
        ViewerPeer peer,
        byte[] rawFrame,
        List<WinDisplayInfo> displays,
        Action<int>? onMediaPort,
        Action? onFallbackTcp,
        HostOptions opts,
        string mac)
    {
        // This is stamped before decryption, so a frame that later fails to decrypt or parse still
        // counts as activity from this peer.
        peer.LastSeenMs = Environment.TickCount64;

        // Frames are decrypted only when the peer both negotiated encrypted control and finished
        // key setup. Before that point the raw bytes are parsed as JSON directly.
        var isEncrypted = peer.EncryptedControl && peer.Crypto.IsEstablished;
        byte[] body;
        try
        {
            body = isEncrypted ? peer.Crypto.DecryptControl(rawFrame) : rawFrame;
        }
        catch (Exception ex)
        {
            // A frame that cannot be decrypted is logged and dropped without closing the peer, so
            // later frames are still processed.
            HostLog.Warn($"[Control] DecryptControl failed for peer={peer.PeerId} bytes={rawFrame.Length}: {ex.GetType().Name}: {ex.Message}");
            return;
        }

        // The one-time flag means the display list and wallpaper go out once, on the first frame
        // that decrypted successfully. That frame shows the client already holds the keys.
        if (isEncrypted && !peer.ClientConfirmedEncrypted)
        {
            peer.ClientConfirmedEncrypted = true;
            await SendDisplayListIfNeededAsync(peer, displays);
            if (peer.SupportsWallpaper)
            {
                // The call is not awaited, so handling of this frame continues without waiting for
                // the wallpaper push to finish.
                PushWallpaperToPeerAsync(peer);
            }
        }

        JsonObject? obj;
        try
        {
            // Malformed JSON is caught and the frame is dropped. A JSON literal null parses to a
            // null node and is dropped by the null check that follows.
            obj = JsonNode.Parse(body)?.AsObject();
        }
        catch (Exception ex)
        {
            HostLog.Warn($"[Control] JSON parse failed for peer={peer.PeerId} bytes={body.Length}: {ex.Message}");
            return;
        }
        if (obj is null) return;

        // A missing "type" gives null, which matches no case, so the frame is silently ignored.
        var type = obj["type"]?.GetValue<string>();
        var payload = obj["payload"];
        switch (type)
        {
            case "hello":
            {
                // hello needs no authentication. The media port goes to the caller's callback only
                // when the field is present.
                if (payload?["mediaPort"] is not null)
                    onMediaPort?.Invoke(payload!["mediaPort"]!.GetValue<int>());
                var devName = payload?["deviceName"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(devName)) peer.DeviceName = devName.Trim();
                // Capability flags are only ever set to true here and never cleared, so a later
                // hello cannot withdraw a capability the peer already advertised.
                if (payload?["capabilities"]?["supportsWallpaper"]?.GetValue<bool>() == true)
                    peer.SupportsWallpaper = true;
                if (payload?["capabilities"]?["supportsClipboardFiles"]?.GetValue<bool>() == true)
                    peer.SupportsClipboardFiles = true;
                HostLog.Info($"[Control] Received hello from peer={peer.PeerId} device=\"{peer.DeviceName}\" platform={payload?["platform"]?.GetValue<string>() ?? "?"} appVersion={payload?["appVersion"]?.GetValue<string>() ?? "?"}");
                break;
            }
            case "authResponse":
                // When the claim is refused, the peer is closed instead of processing the response
                // again. Exceptions from the close delegate are swallowed so a failing close
                // cannot abort the dispatcher.
                if (!peer.TryClaimAuthResponse())
                {
                    HostLog.Warn($"[Auth] Duplicate authResponse on peer={peer.PeerId} remote={peer.RemoteDescription}; disconnecting immediately");
                    try { peer.ForceClose?.Invoke("duplicate authResponse"); } catch { }
                    break;
                }
                var authObj = payload?.AsObject();
                // A missing payload is treated as malformed and the peer is closed without any
                // authResult reply.
                if (authObj is null) { try { peer.ForceClose?.Invoke("malformed authResponse"); } catch { } break; }
                var remoteDesc = peer.RemoteDescription;
                // Throttle state is keyed by this value and not by the peer, so separate
                // connections that map to the same key share one failure history.
                var throttleKey = AuthThrottle.AddressKey(remoteDesc);
                // A missing authVersion is treated as 2. Only exactly 3 takes the v3 path, and
                // every other value falls into the legacy v2 handling below.
                var authVer = authObj["authVersion"]?.GetValue<int>() ?? 2;
                if (authVer == 3)
                {
                    await TryHandleAuthResponseV3Async(peer, authObj, opts, throttleKey, mac);
                    break;
                }

                // Either setting shuts out the v2 flow completely. The client gets a rejected
                // authResult with errorCode legacyClientRejected, sessionID 0 and viewOnly access,
                // and is then scheduled for closing.
                if (_hostSettings.RejectLegacyClients || _hostSettings.TrustedDevicesOnly)
                {
                    HostLog.Warn($"[Auth] Rejected legacy v2 client peer={peer.PeerId} key={throttleKey} (rejectLegacy={_hostSettings.RejectLegacyClients}, trustedOnly={_hostSettings.TrustedDevicesOnly})");
                    await peer.SendControlAsync(
                        "authResult",
                        new JsonObject
                        {
                            ["accepted"] = false,
                            ["grantedAccess"] = "viewOnly",
                            ["errorCode"] = "legacyClientRejected",
                            ["reason"] = "主机已拒绝旧版客户端，请升级 ValroVio",
                            ["sessionID"] = 0,
                            ["hostCapabilities"] = BuildHostCapabilities(mac)
                        });
                    // The close is scheduled after the reply is sent, not forced immediately, so
                    // the rejection result can still reach the client.
                    SchedulePeerClose(peer, "legacy client rejected");
                    break;
                }

                var deviceName = authObj["deviceName"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(deviceName)) peer.DeviceName = deviceName!.Trim();
                if (authObj["capabilities"]?["supportsWallpaper"]?.GetValue<bool>() == true)
                    peer.SupportsWallpaper = true;
                // An absent requestedAccess defaults to fullControl. The string is stored
                // unchanged, and later branches compare it against "viewOnly" to gate control
                // actions.
                var requestedAccess = authObj["requestedAccess"]?.GetValue<string>() ?? "fullControl";

                HostLog.Warn($"[Auth] Accepting legacy v2 authResponse from peer={peer.PeerId} device=\"{peer.DeviceName}\" remote={peer.RemoteDescription} key={throttleKey}");

                // Throttle pre-check before any expensive crypto work.
                var throttleRemaining = SharedAuthThrottle.RetryAfterSeconds(throttleKey, AuthThrottleBucket.AccessCode);
                // A value comes back only while the key is locked out. In that case the client is
                // told how many seconds remain, and is closed without its proof being checked or a
                // new failure recorded.
                if (throttleRemaining is int retryRemaining)
                {
                    var throttleReason = AuthThrottle.FormatThrottleReason(retryRemaining);
                    HostLog.Warn($"[Auth] Throttled v2 peer={peer.PeerId} device=\"{peer.DeviceName}\" key={throttleKey} ({retryRemaining}s left); closing in 300ms");
                    await peer.SendControlAsync(
                        "authResult",
                        new JsonObject
                        {
                            ["accepted"] = false,
                            ["grantedAccess"] = "viewOnly",
                            ["errorCode"] = "throttled",
                            ["retryAfterSeconds"] = retryRemaining,
                            ["reason"] = throttleReason,
                            ["sessionID"] = 0,
                            ["hostCapabilities"] = BuildHostCapabilities(mac)
                        });
                    SchedulePeerClose(peer, "auth throttled");
                    break;
                }

                // An absent field leaves these null just as an undecodable one does, so both cases
                // reach the proof check in the same way.
                byte[]? clientPubForAuth = null;
                byte[]? proofRaw = null;
                try
                {
                    var clientPubB64 = authObj["clientPublicKey"]?.GetValue<string>();
                    var proofB64 = authObj["accessCodeProof"]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(clientPubB64)) clientPubForAuth = Convert.FromBase64String(clientPubB64);
                    if (!string.IsNullOrEmpty(proofB64)) proofRaw = Convert.FromBase64String(proofB64);
                }
                catch (FormatException)
                {
                    // leave null; verification will fail with lock-out
                }

                // The proof check combines the configured access code with this peer's nonce and
                // both parties' public keys.
                var hostPublicKeyRaw = peer.Crypto.PublicKey;
                var proofOk = AuthThrottle.VerifyAccessCodeProof(
                    opts.AccessCode, proofRaw, peer.Nonce, clientPubForAuth, hostPublicKeyRaw);

                if (!proofOk)
                {
                    // Only a failed proof adds to the AccessCode bucket. Relay peers are flagged
                    // so the throttle can treat them separately.
                    SharedAuthThrottle.RecordFailure(throttleKey, AuthThrottleBucket.AccessCode, isRelayPeer: peer.IsRelay);
                    HostLog.Warn($"[Auth] Rejected v2 peer={peer.PeerId} device=\"{peer.DeviceName}\" key={throttleKey} relay={peer.IsRelay}: invalid access code; closing in 300ms");
                    await peer.SendControlAsync(
                        "authResult",
                        new JsonObject
                        {
                            ["accepted"] = false,
                            ["grantedAccess"] = "viewOnly",
                            ["errorCode"] = "invalidAccessCode",
                            ["reason"] = "访问码错误，请核对 Host 端访问码",
                            ["sessionID"] = 0,
                            ["hostCapabilities"] = BuildHostCapabilities(mac)
                        });
                    SchedulePeerClose(peer, "invalid access code");
                    break;
                }

                // Success is recorded before key setup, so a crypto error in the block below is
                // charged to the ProtocolError bucket and not to the AccessCode bucket.
                SharedAuthThrottle.RecordSuccess(throttleKey, AuthThrottleBucket.AccessCode);

                // Four random bytes read big-endian give a uint session ID. For example, bytes 00
                // 00 01 02 give 258. A result of 0 is remapped to 1, because every rejected result
                // in this handler uses sessionID 0.
                var sessionId = BinaryPrimitives.ReadUInt32BigEndian(RandomNumberGenerator.GetBytes(4));
                if (sessionId == 0u) sessionId = 1u;
                // Access mode is assigned before the reply, so the accepted result reports it and
                // every later branch gates on it.
                peer.AccessMode = requestedAccess;

                try
                {
                    HostLog.Info($"[Auth] Sending v2 authResult accepted=true to peer={peer.PeerId} sessionID={sessionId} grantedAccess={peer.AccessMode}");
                    // Sends the accepted result and sets up session keys from the client's public
                    // key in one call. Only CryptographicException is caught here; any other
                    // exception propagates to the caller.
                    await peer.SendAuthResultAndEstablishAsync(
                        new JsonObject
                        {
                            ["accepted"] = true,
                            ["grantedAccess"] = peer.AccessMode,
                            ["sessionID"] = sessionId,
                            ["hostCapabilities"] = BuildHostCapabilities(mac)
                        },
                        clientPubForAuth!,
                        sessionId);
                    // Runtime status is republished only after the result was sent and keys were
                    // established.
                    PublishRuntimeStatus(true);
                    HostLog.Info($"[Auth] E2EE ready (v2) for peer={peer.PeerId}; deferring displayList/cursor/clipboard until first encrypted client frame");
                }
                catch (CryptographicException cryptoEx)
                {
                    // A key-agreement failure counts against the ProtocolError bucket and
                    // force-closes the peer without sending any authResult.
                    SharedAuthThrottle.RecordFailure(throttleKey, AuthThrottleBucket.ProtocolError, isRelayPeer: peer.IsRelay);
                    HostLog.Warn($"[Auth] Rejected v2 peer={peer.PeerId}: X25519 crypto error ({cryptoEx.Message})");
                    try { peer.ForceClose?.Invoke("cryptoError"); } catch { }
                }
                break;
            case "startStream":
            {
                if (!peer.Authenticated) break;
                var requestedMaxWidth = payload?["maxWidth"]?.GetValue<int>() ?? 0;
                var requestedMaxHeight = payload?["maxHeight"]?.GetValue<int>() ?? 0;
                var clientBitrate = payload?["maxBitrate"]?.GetValue<int>() ?? WanP2PInitialBitrate;
                var clientFps = payload?["maxFrameRate"]?.GetValue<int>() ?? 60;
                // Clamping keeps requests in range. A client asking for 100,000,000 bps is stored
                // as 60,000,000, and 10 fps becomes 15. Absent values default to
                // WanP2PInitialBitrate and 60 fps before clamping.
                var requestedBitrate = Math.Clamp(clientBitrate, 500_000, 60_000_000);
                var requestedFps = Math.Clamp(clientFps, 15, 120);

                // Store per-peer preferences. With multiple viewers we cannot tell the
                // encoder "one client wants 12 Mbps" and "another wants 8 Mbps" at the
                // same time, so we STORE the request here and recompute the shared
                // targetBitrate / fps / scale / max dims from the merged active-viewer
                // set below via RecomputeStreamingParametersForActiveViewers().
                // Single-viewer behaviour is unchanged: MergeViewerPreferences falls
                // back to peer.RequestedBitrate / peer.RequestedMaxWidth when there is
                // only one eligible peer.
                peer.RequestedMaxWidth  = requestedMaxWidth;
                peer.RequestedMaxHeight = requestedMaxHeight;
                peer.RequestedBitrate = requestedBitrate;
                peer.RequestedFps     = requestedFps;

                // Legacy globals kept in sync for any code path that still reads
                // them directly (mainly WAN P2P bitrate-cap fallbacks). The
                // authoritative values after the recompute below are
                // _targetBitrate / _targetFps / _activeResolutionScale.
                _targetFps = requestedFps;
                // 会话级编解码偏好（兼容旧客户端的缺省值）
                _preferredCodec = payload?["preferredCodec"]?.GetValue<string>() ?? "h264";
                // HDR10 is selected only for the exact string "hdr10"; any other or absent
                // dynamicRange means SDR. Codec and HDR preference are shared statics, so the
                // latest viewer to start a stream sets them for everyone.
                _preferHdr10 = (payload?["dynamicRange"]?.GetValue<string>() ?? "sdr8") == "hdr10";
                // Audio defaults to on when enableAudio is absent. Client-side cursor rendering is
                // used only when explicitly true.
                peer.WantsAudio = payload?["enableAudio"]?.GetValue<bool>() ?? true;
                peer.WantsLocalCursor = payload?["clientRendersCursor"]?.GetValue<bool>() == true;
                // Clearing these flags makes the send path emit fresh video and audio configs and
                // log the first frame again for this peer. Streaming is set only after every
                // preference above is stored.
                peer.SentVideoConfig = false;
                peer.SentAudioConfig = false;
                peer.LoggedFirstVideoFrame = false;
                peer.Streaming = true;

                // 按本 viewer 自己的传输层挑初始质量，而非用"最后一个 viewer 的
                // 档位"覆盖共享初态 —— 否则 viewer B 上线会把 viewer A 的 WAN
                // 会话打回局域网质量 (LAN 分辨率 / 5 Mbps / 直连 UDP
                // 编码器 UsesWanVideoProfile=false，而 A 此时仍在 WAN 直连 UDP
                // 上线；WanQoSController.IsWanP2PActive 按 UsesWanVideoProfile
                // 判定 → A 的 HandleQoSReport 被整段跳过，双向拥塞反馈静默失效，
                // A 被推着跑到峰值压崩)。主体主动 switchDisplay 等路径仍会走
                // ResetResolutionScaleToNative。
                if (peer.IsDirectUdpActive && peer.DirectUdpTier > 0 && peer.DirectUdpTier < 4)
                    ResetWanBweBaseline(peer, requestedBitrate, requestedFps, "wanStartStream");
                else
                    ResetResolutionScaleToNative(peer, peer.IsDirectUdpActive ? "lanStartStream" : "relayStartStream");

                // Recompute effective single-viewer state from the merged preferences.
                // Replaces the older single-client _targetBitrate = requestedBitrate;
                // etc. assignments — those values now come from the merge function
                // (which has the directUDP-tier-aware cap baked in and is viewer-count
                // aware once a 2nd viewer joins).
                RecomputeStreamingParametersForActiveViewers();

                // The log comes after the recompute, so the effective width, bitrate and scale it
                // prints are the merged values.
                HostLog.Info($"[Stream] Received startStream from peer={peer.PeerId} transport={(peer.IsDirectUdpActive ? $"directUDP({peer.DirectUdpLinkLabel},tier={peer.DirectUdpTier})" : "relayTCP")} req={requestedMaxWidth}x{requestedMaxHeight}@{requestedFps}fps reqBitrate={requestedBitrate} => effectiveMaxW={_maxEncodeWidth} effectiveBitrate={_targetBitrate} scale={Volatile.Read(ref _activeResolutionScale):F2}x relayCap={_relayRateConstrained} codec={_preferredCodec} hdr10={_preferHdr10} audio={peer.WantsAudio} matchRes={payload?["matchClientResolution"]?.GetValue<bool>()==true}");
                EnqueueSystemCommand("wakeDisplay", null, null);
                // This snapshot is taken again after a resolution match, because RefreshDisplays
                // updates the list in place.
                var display = GetDisplaySnapshot(displays, peer.ActiveDisplayID);

                if (payload?["matchClientResolution"]?.GetValue<bool>() == true)
                {
                    var clientW = payload!["clientDisplayWidth"]?.GetValue<int>() ?? 0;
                    var clientH = payload!["clientDisplayHeight"]?.GetValue<int>() ?? 0;
                    // Client sizes below 640x480 skip the mode change entirely. That includes the
                    // 0 default used when the fields are missing.
                    if (clientW >= 640 && clientH >= 480)
                    {
                        var resResult = DisplayModeManager.MatchResolution(display.Name, clientW, clientH);
                        await peer.SendControlAsync("resolutionStatus", resResult);
                        RefreshDisplays(displays);
                        display = GetDisplaySnapshot(displays, peer.ActiveDisplayID);
                    }
                }

                // The target size combines the display's current size, the merged maximum
                // dimensions and the current scale. The scale is read with Volatile.Read because
                // it is shared mutable state.
                var (targetWidth, targetHeight) = ComputeTargetEncodeSize(display.Width, display.Height, _maxEncodeWidth, _maxEncodeHeight, Volatile.Read(ref _activeResolutionScale));

                // DXGI 当前不可用但尚未被判定为永久不支持时，立即触发重建，
                // 让新串流优先尝试 DXGI DesktopDuplication 采集。
                if (!SharedDxgi.IsAvailable && !SharedDxgi.IsPermanentlyUnsupported)
                {
                    DxgiBackoff.TriggerImmediateRebuild();
                }

                // 切换桌面前，受控 Helper 可能还附着在别的桌面上。
                // 标记需要重新配对 + 强制重新扫描虚拟桌面列表。
                // 必须在 ClearToken/RequestKeyframe 之前设置，确保第一次迭代就会退出 Capture() 并重建 token。
                if (_useServiceConfig)
                {
                    Interlocked.Exchange(ref _forceDesktopCheck, 1);
                }

                // 强制下一帧为 IDR：保证新客户端能立即拿到完整参考帧，
                // 无需等待下一个自然 GOP 关键帧（最长 5 秒的画面冻结）。
                SharedEncoder.RequestKeyframe(force: true);
                CaptureWakeEvent.Set();
                // Adaptive GOP is recomputed after this peer is marked Streaming, so the new
                // viewer is included.
                UpdateAdaptiveGopForActiveViewers();

                // 新客户端开始串流说明现场是有人访问的，解除任何残留的"断开后锁屏"挂起计划，
                // 防止某个之前已断开客户端的待执行超时在新会话中把电脑锁掉。
                DisconnectLockCoordinator.CancelPendingLock($"viewer {peer.PeerId} started stream", msg => HostLog.Info(msg));

                // lockOnDisconnect changes only when it is present as a JSON boolean; an absent or
                // non-boolean value keeps the peer's previous setting. A viewOnly peer always ends
                // up with false.
                if (payload?["lockOnDisconnect"] is JsonValue lodValue && lodValue.TryGetValue<bool>(out var lodReq))
                {
                    if (!string.Equals(peer.AccessMode, "viewOnly", StringComparison.OrdinalIgnoreCase))
                    {
                        var lodEffective = LockOnDisconnectCoordinator.ResolveEffectiveLockOnDisconnect(peer.AccessMode, lodReq);
                        if (peer.LockOnDisconnect != lodEffective)
                            HostLog.Info($"[LockOnDisconnect] peer={peer.PeerId} lockOnDisconnect={lodEffective}");
                        peer.LockOnDisconnect = lodEffective;
                    }
                    else
                    {
                        if (lodReq) HostLog.Info($"[LockOnDisconnect] Ignored lockOnDisconnect=true from viewOnly peer={peer.PeerId}");
                        peer.LockOnDisconnect = false;
                    }
                }

                var privacyOnConnect = payload?["privacyOnConnect"]?.GetValue<bool>() == true;
                // The gate decides from access mode, the request and the current privacy state.
                // When it allows, the curtain is turned on and the outcome is reported to this
                // peer only.
                if (peer.PrivacyOnConnectGate.TryShouldEnablePrivacyOnConnect(peer.AccessMode, privacyOnConnect, _privacyEnabled))
                {
                    var (windowSupported, windowReason) = Win32PrivacyCurtain.SetEnabled(true);
                    // _privacyEnabled records whether the curtain actually turned on, not what was
                    // requested.
                    _privacyEnabled = windowSupported;

                    await peer.SendControlAsync(
                        "privacyScreen",
                        windowSupported
                            ? new JsonObject
                            {
                                ["enabled"] = true,
                            }
                            : new JsonObject
                            {
                                ["enabled"] = false,
                                ["reason"] = windowReason ?? "当前系统不支持防窥黑屏"
                            });
                }

                if (!_useServiceConfig)
                {
                    // Without service mode, the lock state is recomputed from whether the input
                    // desktop is non-default right now. It drives both the streamInfo log and the
                    // locked-screen error sent below.
                    var isNonDefaultNow = Win32DesktopInterop.IsInputDesktopNonDefault(out _, out _);
                    _nonServiceScreenLocked = NonServiceDesktopLockReconciler.ResolveNonServiceLockStateOnStartStream(
                        _useServiceConfig,
                        isNonDefaultNow);
                }

                HostLog.Info($"[Stream] Sending streamInfo to peer={peer.PeerId} display={display.Name} ({targetWidth}x{targetHeight}, native={display.Width}x{display.Height}) codec={SharedEncoder.ActiveCodec} fps={_targetFps} screenLocked={!_useServiceConfig && _nonServiceScreenLocked}");
                await peer.SendControlAsync(
                    "streamInfo",
                    BuildStreamInfoPayload(peer, display, targetWidth, targetHeight));
                peer.SentStreamInfo = true;

                // The cursor shape follows streamInfo and goes only to peers that draw the cursor
                // themselves.
                if (peer.WantsLocalCursor)
                {
                    await SendCurrentCursorShapeAsync(peer);
                }

                // 如果客户端刚连上时桌面被锁，发出明确提示告知用户需要开启服务模式
                if (!_useServiceConfig && _nonServiceScreenLocked)
                {
                    await peer.SendControlAsync("error", "电脑已锁屏。要远程解锁，请在 Windows 端开启\"服务模式\"");
                }

                break;
            }
            case "resolutionChange":
            {
                // Without a displayID the peer's active display is used. Without target sizes the
                // request falls back to RelayMaxEncodeWidth by 1080.
                if (!peer.Authenticated || peer.AccessMode == "viewOnly") break;
                var requestedDisplayId = payload?["displayID"]?.GetValue<uint>();
                var d = GetDisplaySnapshot(displays, requestedDisplayId ?? peer.ActiveDisplayID);
                var restore = payload?["restoreOriginal"]?.GetValue<bool>() == true;
                var result = restore
                    ? DisplayModeManager.RestoreOriginal(d.Name)
                    : DisplayModeManager.MatchResolution(
                        d.Name,
                        payload?["targetWidth"]?.GetValue<int>() ?? RelayMaxEncodeWidth,
                        payload?["targetHeight"]?.GetValue<int>() ?? 1080);
                RefreshDisplays(displays);
                // Zeroing the last encoded size and clearing SentVideoConfig on every viewer makes
                // the encoder and all viewers pick up the new mode, since a display mode change
                // affects the shared capture.
                _lastEncodedWidth = 0;
                _lastEncodedHeight = 0;
                foreach (var v in ActiveViewers.Values)
                {
                    v.SentVideoConfig = false;
                }
                // The mode result goes only to the requester, although the encoder reset above
                // affects every viewer.
                await peer.SendControlAsync("resolutionStatus", result);
                break;
            }
            case "requestWindowList":
                if (peer.Authenticated)
                {
                    var windowListPayload = new JsonObject
                    {
                        ["windows"] = WindowsPrivacyWindowManager.ListShareableWindows()
                    };
                    // activeWindowID is included only while a window is shared, sent as the
                    // handle's 64-bit value.
                    if (_activeSharedWindowHwnd != IntPtr.Zero)
                        windowListPayload["activeWindowID"] = (ulong)_activeSharedWindowHwnd.ToInt64();
                    await peer.SendControlAsync("windowList", windowListPayload);
                }
                break;
            case "selectShareWindow":
                if (!peer.Authenticated || peer.AccessMode == "viewOnly") break;
                var windowIDValue = payload?["windowID"];
                // A missing windowID clears the selection to IntPtr.Zero. Like the resolution
                // branch, this zeroes the encoded size and clears every viewer's video config.
                _activeSharedWindowHwnd = windowIDValue is not null ? new IntPtr(windowIDValue.GetValue<long>()) : IntPtr.Zero;
                // Reset encoder so it re-creates at the new window size
                _lastEncodedWidth = 0;
                _lastEncodedHeight = 0;
                foreach (var v in ActiveViewers.Values)
                    v.SentVideoConfig = false;
                // Notify all viewers that the window selection changed
                var peerNotifyPayload = new JsonObject
                {
                    ["windows"] = WindowsPrivacyWindowManager.ListShareableWindows()
                };
                if (_activeSharedWindowHwnd != IntPtr.Zero)
                    peerNotifyPayload["activeWindowID"] = (ulong)_activeSharedWindowHwnd.ToInt64();
                // Broadcast a windowList (with updated activeWindowID) to all viewers
                foreach (var viewer in ActiveViewers.Values.Where(v => v.Authenticated && v.ClientConfirmedEncrypted))
                {
                    // Each viewer gets its own DeepClone because a System.Text.Json node can have
                    // only one parent, and each send may attach the payload to its own message
                    // object.
                    await viewer.SendControlAsync("windowList", peerNotifyPayload.DeepClone());
                }
                break;
            case "requestKeyframe":
                // The request is passed on without an authentication check at this level.
                HandleKeyframeRequest(peer, payload?.AsObject());
                break;
            case "qos":
            {
                if (!peer.Authenticated) break;
                // QoS reports are ignored unless the payload is a JSON object.
                if (payload is not JsonObject qosPayload) break;
                HandleQoSReport(peer, qosPayload);
                break;
            }
            case "nack":
            {
                // Retransmission needs established media keys because resent packets on the
                // datagram path are encrypted with EncryptMedia.
                if (payload is not JsonObject nackPayload || !peer.Crypto.IsEstablished || !peer.Authenticated) break;
                var frameIdNode = nackPayload["frameID"];
                // A missing frameID looks up frame 0 in the cache.
                var frameId = frameIdNode is null ? 0u : frameIdNode.GetValue<uint>();

                if (NackCache.TryGetValue(frameId, out var packets) &&
                    nackPayload["missingChunks"] is JsonArray chunksArr)
                {
                    foreach (var node in chunksArr)
                    {
                        var idx = node!.GetValue<int>();
                        // Indexes outside the cached packet list are skipped. Each chunk is first
                        // tried over WebRTC; only when there is no WebRTC peer or TrySendMedia
                        // fails is it encrypted with a fresh wire sequence and sent as a datagram.
                        if (idx >= 0 && idx < packets.Count &&
                            peer.WebRtcPeer?.TrySendMedia(packets[idx]) != true)
                        {
                            await peer.SendMediaDatagramAsync(peer.Crypto.EncryptMedia(packets[idx], peer.NextWireSequence()));
                        }
                    }
                }
                break;
            }
            case "mediaFallback":
            {
                var reqPath = payload?["path"]?.GetValue<string>();
                var reqReason = payload?["reason"]?.GetValue<string>() ?? "peerRequestedFallback";
                HostLog.Warn($"[Transport] Received mediaFallback from peer={peer.PeerId} path={reqPath ?? "(null)"} reason=\"{reqReason}\"");
                // Only a relayUDP request with a demotion hook available demotes WAN to relay.
                // Every other path, including a missing one, calls the TCP fallback callback. This
                // branch has no authentication check.
                if (reqPath == "relayUDP" && peer.DemoteWanToRelay is not null)
                    peer.DemoteWanToRelay("peer:" + reqReason);
                else
                    onFallbackTcp?.Invoke();
                break;
            }
            case "switchDisplay":
            {
                if (!peer.Authenticated) break;
                // A missing displayID selects the first display in the list. The choice is also
                // written to the shared capture display, so it moves capture for every viewer; the
                // keyframe request here is not forced.
                peer.ActiveDisplayID = payload?["displayID"]?.GetValue<uint>() ?? displays[0].DisplayID;
                _activeCaptureDisplayId = peer.ActiveDisplayID;
                peer.SentVideoConfig = false;
                SharedEncoder.RequestKeyframe(force: false);
                break;
            }
            case "privacyScreen":
            {
                if (!peer.Authenticated || peer.AccessMode == "viewOnly") break;
                var enablePrivacy = payload?["enabled"]?.GetValue<bool>() ?? false;
                var (privacySupported, privacyReason) = Win32PrivacyCurtain.SetEnabled(enablePrivacy);
                // Privacy is reported as enabled only if it was both requested and supported. On
                // success every authenticated, encrypted viewer gets the new state; on failure
                // only the requester receives the reason.
                _privacyEnabled = enablePrivacy && privacySupported;
                var privacyPayload = new JsonObject
                {
                    ["enabled"] = _privacyEnabled
                };
                if (!privacySupported && !string.IsNullOrWhiteSpace(privacyReason))
                    privacyPayload["reason"] = privacyReason;
                if (privacySupported)
                {
                    foreach (var target in ActiveViewers.Values.Where(v => v.Authenticated && v.ClientConfirmedEncrypted))
                    {
                        await target.SendControlAsync("privacyScreen", privacyPayload.DeepClone());
                    }
                }
                else
                {
                    await peer.SendControlAsync("privacyScreen", privacyPayload);
                }
                break;
            }
            case "virtualDisplayRequest":
            {
                if (!peer.Authenticated) break;
                var enableVirtual = payload?["enable"]?.GetValue<bool>() ?? true;
                var virtualWidth = payload?["width"]?.GetValue<int>() ?? RelayMaxEncodeWidth;
                var virtualHeight = payload?["height"]?.GetValue<int>() ?? 1080;
                var virtualRefresh = payload?["refreshRate"]?.GetValue<int>() ?? 60;
                // Defaults are enable, RelayMaxEncodeWidth by 1080 at 60 Hz. The reply echoes the
                // requested size and carries the error only when activation failed.
                var (virtualActive, virtualError) = IndirectDisplayDriverBridge.RequestVirtualDisplay(enableVirtual, virtualWidth, virtualHeight, virtualRefresh);
                await peer.SendControlAsync(
                    "virtualDisplayStatus",
                    new JsonObject
                    {
                        ["active"] = virtualActive,
                        ["width"] = virtualWidth,
                        ["height"] = virtualHeight,
                        ["error"] = virtualActive ? null : virtualError
                    });
                break;
            }
            case "micAudioConfig":
            {
                if (!peer.Authenticated) break;
                if (payload is not JsonObject micPayload) break;
                // Missing fields fall back to 48000 Hz mono.
                ReverseMicRenderer.Configure(
                    micPayload["sampleRate"]?.GetValue<int>() ?? 48000,
                    micPayload["channels"]?.GetValue<int>() ?? 1);
                break;
            }
            case "printJob":
            {
                if (!peer.Authenticated || peer.AccessMode == "viewOnly") break;
                if (payload is not JsonObject printPayload) break;
                await peer.SendControlAsync("printJobResult", WindowsPenAndPrintBridge.HandlePrintJob(printPayload));
                break;
            }
            case "usbTunnel":
            {
                if (!peer.Authenticated || peer.AccessMode == "viewOnly") break;
                if (payload is not JsonObject usbPayload) break;
                // A missing tunnelID uses "default", and a missing payload decodes the empty
                // string to zero bytes. Bridge replies are Base64-encoded back into usbTunnel
                // messages for the same tunnel ID.
                var tunnelId = usbPayload["tunnelID"]?.GetValue<string>() ?? "default";
                var usbData = Convert.FromBase64String(usbPayload["payload"]?.GetValue<string>() ?? "");
                await PenPrintBridge.ForwardUsbTunnelAsync(
                    tunnelId,
                    usbData,
                    reply => peer.SendControlAsync(
                        "usbTunnel",
                        new JsonObject
                        {
                            ["tunnelID"] = tunnelId,
                            ["payload"] = Convert.ToBase64String(reply)
                        }));
                break;
            }
            case "clipboard":
            {
                if (!peer.Authenticated || peer.AccessMode == "viewOnly") break;
                if (payload is not JsonObject clipPayload) break;
                // The target bundles the peer's identity, file-sync permissions, per-peer
                // clipboard and transfer state, and a send delegate, so the controller can reply
                // to this peer.
                await HostClipboardSyncController.HandleInboundClipboardAsync(
                    new HostClipboardViewerTarget(
                        peer.PeerId,
                        peer.IsRelay,
                        peer.SupportsClipboardFiles,
                        _hostSettings.EnableClipboardFileSync,
                        peer.ClipboardState,
                        peer.FileTransfer,
                        (msgType, msgPayload) => peer.SendControlAsync(msgType, msgPayload)),
                    clipPayload);
                break;
            }
            case "fileOffer":
            {
                if (!peer.Authenticated) break;
                if (payload is not JsonObject offerPayload) break;
                // The send hook is set only if none is attached yet, so repeated offers keep the
                // first delegate. Clipboard hooks are ensured before the offer is queued.
                peer.FileTransfer.OnSendControlAsync ??= (msgType, msgPayload) => peer.SendControlAsync(msgType, msgPayload);
                HostClipboardSyncController.EnsurePeerHooks(
                    new HostClipboardViewerTarget(
                        peer.PeerId,
                        peer.IsRelay,
                        peer.SupportsClipboardFiles,
                        _hostSettings.EnableClipboardFileSync,
                        peer.ClipboardState,
                        peer.FileTransfer,
                        (msgType, msgPayload) => peer.SendControlAsync(msgType, msgPayload)));
                peer.FileTransfer.EnqueueOffer(offerPayload);
                break;
            }
            case "fileChunk":
            {
                if (!peer.Authenticated) break;
                if (payload is not JsonObject chunkPayload) break;
                // Chunks set the same hook, so a chunk that arrives before any offer attached one
                // can still send replies.
                peer.FileTransfer.OnSendControlAsync ??= (msgType, msgPayload) => peer.SendControlAsync(msgType, msgPayload);
                peer.FileTransfer.EnqueueChunk(chunkPayload);
                break;
            }
            case "fileAccept":
            {
                if (!peer.Authenticated) break;
                if (payload is not JsonObject acceptPayload) break;
                // Accept, progress and complete messages update transfers tracked in the peer's
                // clipboard state, so they go to the clipboard controller and not to the
                // FileTransfer queue.
                HostClipboardSyncController.HandleFileAccept(peer.ClipboardState, acceptPayload);
                break;
            }
            case "fileProgress":
            {
                if (!peer.Authenticated) break;
                if (payload is not JsonObject progressPayload) break;
                HostClipboardSyncController.HandleFileProgress(peer.ClipboardState, progressPayload);
                break;
            }
            case "fileComplete":
            {
                if (!peer.Authenticated) break;
                if (payload is not JsonObject completePayload) break;
                HostClipboardSyncController.HandleFileComplete(peer.ClipboardState, completePayload);
                break;
            }
            case "fileCancel":
            {
                if (!peer.Authenticated) break;
                if (payload is not JsonObject cancelPayload) break;
                var transferId = cancelPayload["transferID"]?.GetValue<string>();
                // A cancel is first offered to the clipboard controller's outbound transfers. Only
                // if the controller does not claim the ID is it queued as a cancel on the peer's
                // file transfer. An empty ID is ignored.
                if (!string.IsNullOrEmpty(transferId) &&
                    !HostClipboardSyncController.TryHandleOutboundFileCancel(peer.ClipboardState, transferId))
                {
                    peer.FileTransfer.EnqueueCancel(transferId, false);
                }
                break;
            }
            case "input":
            {
                if (!peer.Authenticated || peer.AccessMode == "viewOnly") break;
                if (payload is not JsonObject inputPayload) break;
                // A missing seq counts as 0. InputDedup decides from kind and sequence whether the
                // event is accepted; rejected events are dropped, and accepted ones are queued
                // against the peer's active display.
                var inputSeq = inputPayload["seq"]?.GetValue<ulong>() ?? 0;
                if (!peer.InputDedup.ShouldAccept(inputPayload["kind"]?.GetValue<string>(), inputSeq)) break;
                EnqueueInputEvent(inputPayload, peer.ActiveDisplayID);
                break;
            }
            case "mediaTunnel":
            {
                if (!peer.Authenticated || payload is null) break;
                // Here the payload is itself a Base64 string node, not an object.
                HandleIncomingReverseMedia(peer, Convert.FromBase64String(payload.GetValue<string>()));
                break;
            }
            case "systemCommand":
            {
                if (!peer.Authenticated || peer.AccessMode == "viewOnly") break;
                var action = payload?["action"]?.GetValue<string>();
                var commandPath = payload?["path"]?.GetValue<string>();
                // An empty action is ignored; the path is optional and may be null.
                if (string.IsNullOrEmpty(action)) break;
                HandleAuthenticatedSystemCommand(peer, action, commandPath);
                break;
            }
            case "gamepad":
            {
                if (!peer.Authenticated || peer.AccessMode == "viewOnly") break;
                HandleGamepadStateMessage(payload?.AsObject());
                break;
            }
            case "sessionClosed":
            {
                var reconnect = payload?["reconnect"]?.GetValue<bool>() ?? false;
                // reconnect=true marks the leave as Background, otherwise Explicit. Kind and
                // reason are set before ForceClose runs. No authentication is required to close.
                peer.LeavingKind = reconnect ? ViewerLeavingKind.Background : ViewerLeavingKind.Explicit;
                peer.DisconnectReason = "sessionClosed";
                HostLog.Info($"[Session] Viewer {peer.PeerId} closed session cleanly (reconnect={reconnect}, leaving={peer.LeavingKind})");
                peer.ForceClose?.Invoke("sessionClosed");
                PublishRuntimeStatus(true);
                break;
            }
            case "webrtcOffer":
            {
                if (!peer.Authenticated) break;
                if (payload is not JsonObject rtcOffer) break;
                var sdp = rtcOffer["sdp"]?.GetValue<string>();
                var iceServers = new List<string>();
                if (rtcOffer["iceServers"] is JsonArray iceArr)
                {
                    foreach (var iceNode in iceArr)
                    {
                        var iceUrl = iceNode?.GetValue<string>();
                        if (!string.IsNullOrWhiteSpace(iceUrl)) iceServers.Add(iceUrl);
                    }
                }
                // ICE URLs are collected first, but a blank SDP drops the offer before any
                // existing WebRTC peer is touched.
                if (string.IsNullOrWhiteSpace(sdp)) break;

                // Any previous WebRTC session is disposed and replaced. The ReferenceEquals check
                // in the control-data handler ignores data from a connection that is no longer the
                // peer's current one.
                peer.WebRtcPeer?.Dispose();
                var rtc = new WebRTCPeerHost(iceServers);
                // Answer and ICE sends are discarded tasks, so their failures are not observed
                // here.
                rtc.OnAnswer += answer => _ = peer.SendControlAsync(
                    "webrtcAnswer",
                    new JsonObject
                    {
                        ["sdp"] = answer
                    });
                rtc.OnIceCandidate += (candidate, sdpMid, sdpMLineIndex) => _ = peer.SendControlAsync(
                    "webrtcIceCandidate",
                    new JsonObject
                    {
                        ["candidate"] = candidate,
                        ["sdpMid"] = sdpMid,
                        ["sdpMLineIndex"] = sdpMLineIndex
                    });
                rtc.OnMediaOpenChanged += open => OnWebRtcMediaStateChanged(peer, open);
                rtc.OnMediaData += data => HandleIncomingReverseMedia(peer, data);
                rtc.OnControlData += data =>
                {
                    if (ReferenceEquals(peer.WebRtcPeer, rtc)) OnWebRtcControlData(peer, rtc, data, displays);
                };
                // The connection is assigned before HandleOffer, so callbacks fired during offer
                // handling already see it as current. On failure it is disposed and cleared, and
                // the peer keeps its existing transport.
                peer.WebRtcPeer = rtc;
                if (!rtc.HandleOffer(sdp))
                {
                    HostLog.Warn($"[WebRTC] Offer failed for {peer.PeerId}; staying on relay");
                    rtc.Dispose();
                    peer.WebRtcPeer = null;
                }
                break;
            }
            case "webrtcIceCandidate":
            {
                if (!peer.Authenticated) break;
                // Candidates that arrive with no WebRTC peer are dropped. A missing candidate
                // becomes an empty string and a missing sdpMLineIndex becomes 0.
                if (payload is not JsonObject candidatePayload || peer.WebRtcPeer is null) break;
                peer.WebRtcPeer.AddIceCandidate(
                    candidatePayload["candidate"]?.GetValue<string>() ?? "",
                    candidatePayload["sdpMid"]?.GetValue<string>(),
                    candidatePayload["sdpMLineIndex"]?.GetValue<int>() ?? 0);
                break;
            }
            case "ping":
            {
                // Ping needs no authentication. It echoes the sequence and the sender's timestamp,
                // using 0 for missing ones, and adds the host's current microsecond time so the
                // viewer can match each reply to its request and time it.
                await peer.SendControlAsync(
                    "pong",
                    new JsonObject
                    {
                        ["sequence"] = payload?["sequence"]?.GetValue<ulong>() ?? 0,
                        ["sentAtMicros"] = payload?["sentAtMicros"]?.GetValue<ulong>() ?? 0,
                        ["echoedAtMicros"] = ValroVioConstants.NowMicros()
                    });
                break;
            }
        }
    }
}
