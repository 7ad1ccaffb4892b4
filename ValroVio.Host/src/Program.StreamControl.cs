/*
 * Runs the host side of a viewer session once its control channel is open. It sends hello and an
 * auth challenge, which is signed when a host identity exists, rejects v3 auth attempts with a
 * delayed close, and sends the display list once the viewer has confirmed encryption. Viewer QoS
 * reports and keyframe requests update bandwidth-estimator fields shared under BweStateLock.
 * Encoder targets are then recomputed across all streaming viewers, because they share one video
 * stream. Fast control datagrams from direct UDP are decrypted, checked against the session and
 * dispatched to the input, gamepad, NACK, QoS, system-command and session-close paths.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ValroVio.Protocol;

namespace ValroVio.Host;

public static partial class Program
{
    // ── 认证状态机 ────────────────────────────────────────────────────────────────

    private static async Task SendAuthChallengeAsync(ViewerPeer peer, HostOptions opts, string mac)
    {
        // Normalized once and reused for the stored peer fields, the challenge JSON and the
        // identity signature, so all three carry the same form of the ID.
        var normalizedDeviceId = AuthV3Crypto.NormalizeDeviceId(opts.DeviceID);

        // The values sent in the challenge are recorded on the peer, and an access code is always
        // required here whatever the options say.
        peer.ChallengeHostDeviceName = opts.DeviceName;
        peer.ChallengeHostDeviceId = normalizedDeviceId;
        peer.ChallengeRequiresAccessCode = true;
        // 媒体端口：控制端口 +1。
        var mediaPort = opts.ControlPort == ValroVioConstants.DefaultControlPort ? ValroVioConstants.DefaultMediaPort : opts.ControlPort + 1;
        var helloJson = new JsonObject
        {
            ["role"] = "controlled",
            ["deviceName"] = opts.DeviceName,
            ["platform"] = "Windows",
            ["appVersion"] = "7.1.0",
            ["mediaPort"] = mediaPort,
            ["capabilities"] = BuildHostCapabilities(mac)
        };
        // Hello goes out before the challenge on the same control channel, so the viewer learns
        // the media port and capabilities first.
        await peer.SendControlAsync("hello", helloJson);

        var challengeJson = new JsonObject
        {
            ["nonce"] = Convert.ToBase64String(peer.Nonce),
            ["hostPublicKey"] = Convert.ToBase64String(peer.Crypto.PublicKey),
            ["requiresAccessCode"] = true,
            ["hostDeviceName"] = opts.DeviceName,
            ["hostPlatform"] = "Windows"
        };
        // The device ID field is omitted when normalization leaves it empty.
        if (!string.IsNullOrEmpty(normalizedDeviceId))
            challengeJson["hostDeviceID"] = normalizedDeviceId;

        // A host identity upgrades the challenge to authVersion 3: the signature covers the nonce,
        // the session public key and the device ID, and is also kept on the peer. Without an
        // identity no authVersion is sent and the log reports v2.
        if (_hostIdentity is { } identity)
        {
            var identitySignature = identity.SignChallenge(
                peer.Nonce,
                peer.Crypto.PublicKey,
                normalizedDeviceId);
            peer.ChallengeIdentitySignature = identitySignature;
            challengeJson["authVersion"] = 3;
            challengeJson["hostIdentityKey"] = identity.PublicKeyBase64;
            challengeJson["identitySignature"] = Convert.ToBase64String(identitySignature);
        }

        HostLog.Info(
            $"[Auth] Sending hello + authChallenge(v{(_hostIdentity is null ? 2 : 3)}) to peer={peer.PeerId} remote={peer.RemoteDescription} requiresAccessCode=True");
        await peer.SendControlAsync("authChallenge", challengeJson);
    }

    private static void SchedulePeerClose(ViewerPeer peer, string reason)
    {
        // Fire-and-forget close: the 300 ms delay gives an already-sent reply, such as a
        // rejection, time to leave before the peer is closed, and every exception is swallowed so
        // a throwing or null ForceClose cannot fault the task.
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(300); } catch { }
            try { peer.ForceClose?.Invoke(reason); } catch { }
        });
    }

    private static async Task SendV3RejectAsync(
        ViewerPeer peer, byte[] kAuth, byte[] transcriptHash,
        string errorCode, string reason, string mac, int? retryAfterSeconds = null)
    {
        // A rejection always says not accepted, view-only and session 0, and still carries host
        // capabilities; retryAfterSeconds is added only when the caller supplies it.
        var v3 = new JsonObject
        {
            ["accepted"] = false,
            ["grantedAccess"] = "viewOnly",
            ["errorCode"] = errorCode,
            ["reason"] = reason,
            ["sessionID"] = 0,
            ["hostCapabilities"] = BuildHostCapabilities(mac)
        };
        if (retryAfterSeconds != null)
            v3["retryAfterSeconds"] = retryAfterSeconds.Value;
        // Encrypted with the auth key and transcript hash, then the peer is closed after the short
        // delay with the error code as the close reason.
        await peer.SendV3AuthRejectedAsync(kAuth, transcriptHash, v3);
        SchedulePeerClose(peer, errorCode);
    }

    private static uint AllocateSessionId()
    {
        // Four random bytes read big-endian give a 32-bit ID; 0 is remapped to 1 because
        // HandleIncomingFastControlDatagram treats a SessionID of 0 as unset and skips its session
        // check.
        var buffer = RandomNumberGenerator.GetBytes(4);
        var candidate = BinaryPrimitives.ReadUInt32BigEndian(buffer);
        return candidate == 0u ? 1u : candidate;
    }

    private static void HandleGamepadStateMessage(JsonObject? gp)
    {
        if (gp == null) return;
        // 手柄输入同样刷新最后输入时间戳。
        Volatile.Write(ref _lastInputEventMicros, (long)ValroVioConstants.NowMicros());
        // Every missing field becomes 0, so a partial payload zeroes the omitted buttons, sticks
        // and triggers instead of keeping their old values.
        GamepadBridge.UpdateState(
            gp["buttons"]?.GetValue<uint>() ?? 0,
            gp["leftThumbX"]?.GetValue<double>() ?? 0,
            gp["leftThumbY"]?.GetValue<double>() ?? 0,
            gp["rightThumbX"]?.GetValue<double>() ?? 0,
            gp["rightThumbY"]?.GetValue<double>() ?? 0,
            gp["leftTrigger"]?.GetValue<double>() ?? 0,
            gp["rightTrigger"]?.GetValue<double>() ?? 0);
    }

    private static async Task SendDisplayListIfNeededAsync(ViewerPeer peer, List<WinDisplayInfo> displays)
    {
        // Nothing is sent until the peer is authenticated and has proven it can encrypt, and the
        // claim call must succeed before a list goes out.
        if (!peer.Authenticated || !peer.ClientConfirmedEncrypted) return;
        if (!peer.TryClaimDisplayListSend()) return;

        List<WinDisplayInfo> snapshot;
        // The list is copied under DisplaysLock so that building JSON and awaiting the send happen
        // outside the lock.
        lock (DisplaysLock) snapshot = displays.ToList();

        var arr = new JsonArray();
        foreach (var d in snapshot)
        {
            // The scale factor is always reported as 1.0 whatever the display's actual scaling.
            arr.Add(new JsonObject
            {
                ["displayID"] = d.DisplayID,
                ["name"] = d.Name,
                ["width"] = d.Width,
                ["height"] = d.Height,
                ["scaleFactor"] = 1.0,
                ["originX"] = d.OriginX,
                ["originY"] = d.OriginY,
                ["isMain"] = d.IsMain
            });
        }
        await peer.SendControlAsync("displayList", new JsonObject
        {
            ["displays"] = arr,
            ["activeDisplayID"] = peer.ActiveDisplayID
        });
        HostLog.Info($"[Auth] Sent displayList to peer={peer.PeerId} count={snapshot.Count} activeDisplayID={peer.ActiveDisplayID}");
    }

    // ── QoS 驱动的实时视频调参 ────────────────────────────────────────────────────

    /// <summary>
    /// 判定是否启用硬件编码器。优先级：
    /// <list type="number">
    ///   <item>环境变量 <c>VALROVIO_ENABLE_HW_ENCODER</c> 显式 1/0 直接生效。</item>
    ///   <item>否则取 HostSettings.EnableHardwareEncoder。</item>
    /// </list>
    /// 返回 (enabled, source)：source 方便写到 log，标明这次启动由哪条路径决定。
    /// </summary>
    private static (bool Enabled, string Source) ResolveHardwareEncoderSetting(HostSettings settings)
    {
        var raw = Environment.GetEnvironmentVariable("VALROVIO_ENABLE_HW_ENCODER");
        // Matching is trimmed and case-insensitive; any unrecognized value such as "2" falls
        // through to the settings file as if the variable were unset.
        if (!string.IsNullOrWhiteSpace(raw))
        {
            var trimmed = raw.Trim();
            if (trimmed.Equals("1", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("true", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase))
            {
                return (true, $"env VALROVIO_ENABLE_HW_ENCODER={trimmed}");
            }
            if (trimmed.Equals("0", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("false", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("no", StringComparison.OrdinalIgnoreCase))
            {
                return (false, $"env VALROVIO_ENABLE_HW_ENCODER={trimmed}");
            }
        }

        if (!settings.EnableHardwareEncoder)
        {
            // A disabled setting is reported with source "default".
            return (false, "default");
        }
        return (true, "host-settings.json");
    }

    private static void ResetWanBweBaseline(ViewerPeer peer, int requestedBitrate, int requestedFps, string reason)
    {
        // The requested bitrate, or the WAN default when none was requested, sets the ceiling of
        // at least 35 Mbps, and the start never exceeds the WAN default. For example, a 50 Mbps
        // request gives a 50 Mbps ceiling starting at the default.
        var startup = requestedBitrate > 0 ? requestedBitrate : WanP2PInitialBitrate;
        var ceiling = Math.Max(startup, 35_000_000);
        var initial = Math.Min(startup, WanP2PInitialBitrate);
        peer.LastBweAdjustReason = $"{reason}({initial / 1_000_000.0:F1}Mbps)";
        // All shared estimator state resets together under the lock: resolution scale back to 1.0,
        // FEC off, and the fps clamped to 15–120, so 144 becomes 120.
        lock (BweStateLock)
        {
            WanBwe.ResetBaseline(initial, ceiling);
            WanResolutionGovernor.Reset();
            Volatile.Write(ref _activeResolutionScale, 1.0);
            _bweTargetBitrate = initial;
            _bweTargetFps = Math.Clamp(requestedFps, 15, 120);
            _bweEnableFec = false;
        }
    }

    private static void ResetResolutionScaleToNative(ViewerPeer peer, string reason)
    {
        peer.LastBweAdjustReason = reason;
        // The shared governor and scale are left alone while another authenticated, streaming
        // viewer is on WAN direct UDP (tier 1–3), because they still shape its stream; the reason
        // is recorded on this peer either way.
        if (ActiveViewers.Values.Any(v => !ReferenceEquals(v, peer) && v.Authenticated && v.Streaming && v.IsDirectUdpActive
                && v.DirectUdpTier is > 0 and < 4))
            return;

        lock (BweStateLock)
        {
            WanResolutionGovernor.Reset();
            Volatile.Write(ref _activeResolutionScale, 1.0);
            _bweEnableFec = false;
        }
    }

    private static void OnViewerTransportPathChanged(ViewerPeer peer, bool isDirectUdp, int tier)
    {
        // Tiers 1–3 are treated as WAN direct UDP and get a fresh estimator baseline, tier 4 and
        // above as LAN, and anything else as relay; every branch clears the loss streak.
        if (isDirectUdp && tier > 0 && tier < 4)
        {
            peer.DegradedWanP2PStreak = 0;
            ResetWanBweBaseline(peer, peer.RequestedBitrate, peer.RequestedFps, $"wanUpgrade(tier={tier})");
        }
        else if (isDirectUdp && tier >= 4)
        {
            peer.DegradedWanP2PStreak = 0;
            ResetResolutionScaleToNative(peer, "lanUpgrade");
        }
        else
        {
            peer.DegradedWanP2PStreak = 0;
            ResetResolutionScaleToNative(peer, "relayFallback");
        }
    }

    private static void HandleKeyframeRequest(ViewerPeer peer, JsonObject? payload)
    {
        var reason = payload?["reason"]?.GetValue<string>();
        // Only frame drops on WAN direct UDP lower the bitrate and turn FEC on; every request,
        // whatever its reason, ends in a keyframe request.
        if (reason == "frameDropped" && peer.IsDirectUdpActive)
        {
            var tier = peer.DirectUdpTier;
            if (tier is > 0 and < 4)
            {
                lock (BweStateLock)
                {
                    WanBwe.NotifyFrameDrop(5_000_000);
                    // The estimator's new bitrate is copied into the shared target inside the
                    // lock, and the recompute runs after the lock is released.
                    _bweTargetBitrate = WanBwe.Bitrate;
                    _bweEnableFec = true;
                    peer.LastBweAdjustReason = WanBwe.LastReason;
                }
                RecomputeStreamingParametersForActiveViewers();
            }
        }
        SharedEncoder.RequestKeyframe(false);
    }

    private static void HandleQoSReport(ViewerPeer peer, JsonObject qosObj)
    {
        // Loss is clamped to 0–1 and absent fields read as 0, so an empty report looks like a
        // perfect link.
        var loss = Math.Clamp(qosObj["packetLossRate"]?.GetValue<double>() ?? 0.0, 0.0, 1.0);
        var rtt = qosObj["roundTripMillis"]?.GetValue<double>() ?? 0.0;
        var jitter = qosObj["jitterMillis"]?.GetValue<double>() ?? 0.0;
        var requestedBitrateFromQoS = qosObj["requestedBitrate"]?.GetValue<int>() ?? 0;

        peer.LastPacketLossRate = loss;
        peer.LastRttMillis = rtt;
        peer.LastJitterMillis = jitter;
        // GOP adaptation runs for every report, regardless of transport path.
        UpdateAdaptiveGopForActiveViewers();

        if (peer.IsDirectUdpActive)
        {
            var tier = peer.DirectUdpTier;
            var isWanP2P = tier is > 0 and < 4;
            if (isWanP2P)
            {
                // The send-rate input is the viewer's request, or 28 Mbps without one, lowered to
                // the QoS-reported request: no request plus a 10 Mbps report gives 10 Mbps, and a
                // 40 Mbps report stays at 28 Mbps.
                var initialBitrate = peer.RequestedBitrate > 0 ? peer.RequestedBitrate : 28_000_000;
                var targetBitrate = requestedBitrateFromQoS > 0 ? Math.Min(requestedBitrateFromQoS, initialBitrate) : initialBitrate;

                var recommendation = WanBwe.Evaluate(new QoSReportInput(
                    RoundTripMillis: rtt,
                    CurrentSentBitrate: targetBitrate,
                    PacketLossRate: loss,
                    JitterMillis: jitter));

                lock (BweStateLock)
                {
                    // The resolution scale follows the recommended bitrate and is written with
                    // Volatile because the log path reads it without the lock; the fps never
                    // exceeds what this viewer requested.
                    var scale = WanResolutionGovernor.Update(recommendation.TargetBitrate, ValroVioConstants.NowMicros());
                    Volatile.Write(ref _activeResolutionScale, scale);
                    _bweTargetBitrate = recommendation.TargetBitrate;
                    _bweTargetFps = Math.Min(peer.RequestedFps, recommendation.TargetFrameRate);
                    _bweEnableFec = recommendation.EnableFec;
                    peer.LastBweAdjustReason = recommendation.Reason;
                }
                // Called after the lock is released, since the recompute takes BweStateLock
                // itself.
                RecomputeStreamingParametersForActiveViewers();

                // 持续高丢包计数：连续 5 次达到阈值后降级到中继。
                if (loss >= 0.15
                    || (loss >= 0.10 && recommendation.TargetBitrate <= 2_200_000))
                    peer.DegradedWanP2PStreak++;
                else if (loss < 0.05)
                    peer.DegradedWanP2PStreak = 0;

                // The streak grows on loss of at least 15%, or at least 10% when the
                // recommendation is at or below 2.2 Mbps, resets below 5%, and holds in between.
                // Demotion needs five such reports and a demote callback, and the streak is
                // cleared first so the next one needs five more.
                if (peer.DegradedWanP2PStreak >= 5 && peer.DemoteWanToRelay is { } demote)
                {
                    peer.DegradedWanP2PStreak = 0;
                    HostLog.Warn($"[P2P] Sustained high WAN UDP loss ({loss * 100.0:F1}%, bwe={recommendation.TargetBitrate / 1_000_000.0:F2}Mbps) for 5s on peer={peer.PeerId}; sending mediaFallback(relayUDP) and demoting for 60s");
                    // The fallback notice is sent without awaiting, before the demote callback
                    // runs.
                    _ = peer.SendControlAsync("mediaFallback", new JsonObject
                    {
                        ["path"] = "relayUDP",
                        ["reason"] = "跨运营商 UDP 丢包较高，已自动切换至低丢包中继专线"
                    });
                    demote($"highWanLoss({loss * 100.0:F0}%)");
                }
            }
            else
            {
                // Streak tracking applies only to WAN direct UDP, so LAN tiers clear it.
                peer.DegradedWanP2PStreak = 0;
            }
        }
        else
        {
            // Off direct UDP there is no WAN loss to track, so the streak is cleared.
            peer.DegradedWanP2PStreak = 0;
        }

        // 每 peer 5 秒最多输出一条 BWE 日志。
        var now = Environment.TickCount64;
        var lastTick = Interlocked.Read(ref peer.LastBweLogTickMs);
        // The compare-exchange lets only the caller that wins the timestamp update log, so
        // concurrent reports for one peer produce at most one line per 5 s.
        if (now - lastTick >= 5_000 && Interlocked.CompareExchange(ref peer.LastBweLogTickMs, now, lastTick) == lastTick)
        {
            double scale = Volatile.Read(ref _activeResolutionScale);
            var reason = peer.LastBweAdjustReason;
            bool fec;
            lock (BweStateLock) fec = _bweEnableFec;
            var pathLabel = peer.IsDirectUdpActive
                ? $"directUDP({peer.DirectUdpLinkLabel})"
                : "relayTCP";
            // The logged target bitrate and fps are the shared encoder targets, not this peer's
            // own request.
            HostLog.Info(
                $"[BWE] peer={peer.PeerId} path={pathLabel} target={_targetBitrate / 1_000_000.0:F2}Mbps " +
                $"scale={scale:F2}x ({_lastEncodedWidth}x{_lastEncodedHeight}) fps={_targetFps} " +
                $"loss={loss * 100.0:F1}% rtt={rtt:F1}ms jitter={jitter:F1}ms fec={fec} reason={reason}");
        }
    }

    /// <summary>
    /// 基于所有已认证且在推流的 peer 计算 _targetBitrate/_targetFps/_maxEncodeWidth/_maxEncodeHeight/_relayRateConstrained。
    /// </summary>
    private static void RecomputeStreamingParametersForActiveViewers()
    {
        var streaming = ActiveViewers.Values
            .Where(v => v.Authenticated && v.Streaming)
            .ToList();

        // With nobody streaming, only cursor compositing is turned off; the previous bitrate, fps
        // and size limits are left in place.
        if (streaming.Count == 0)
        {
            _compositeCursorInVideo = false;
            return;
        }

        // 所有 peer 共享同一个视频流：
        //   - 任一 peer 关闭本地光标渲染或为只看模式 -> 开启画面内光标合成；
        //   - 其余情况关闭 Host 端视频光标合成。
        var wantsHostComposite = streaming.Any(v => !v.WantsLocalCursor
                                                    || string.Equals(v.AccessMode, "viewOnly", StringComparison.OrdinalIgnoreCase));
        _compositeCursorInVideo = wantsHostComposite;

        // Any TCP-media viewer holding a relay token constrains the whole shared stream, and it
        // takes priority over WAN direct UDP.
        var anyTcp = streaming.Any(v => v.IsTcpMedia && v.RelaySessionToken != null);
        var relayWanActive = streaming.Any(v =>
            v.IsDirectUdpActive
            && v.DirectUdpTier is > 0 and < 4);

        // Bitrate and fps follow the most demanding viewer, while size follows the smallest
        // positive limit: limits 1920, 0 and 1280 give 1280, and no positive limit gives 0.
        var maxBitrate = streaming.Max(v => v.RequestedBitrate);
        var maxFps = streaming.Max(v => v.RequestedFps);
        var minMaxWidth = streaming.Where(v => v.RequestedMaxWidth > 0).Select(v => v.RequestedMaxWidth).DefaultIfEmpty(0).Min();
        var minMaxHeight = streaming.Where(v => v.RequestedMaxHeight > 0).Select(v => v.RequestedMaxHeight).DefaultIfEmpty(0).Min();

        _relayRateConstrained = anyTcp;
        if (anyTcp)
        {
            // Relay caps the bitrate and the width with relay constants; the height keeps the
            // viewers' smallest limit uncapped.
            _targetBitrate = Math.Min(maxBitrate, RelayMaxBitrate);
            _targetFps = maxFps;
            _maxEncodeWidth = minMaxWidth > 0 ? Math.Min(minMaxWidth, RelayMaxEncodeWidth) : RelayMaxEncodeWidth;
            _maxEncodeHeight = minMaxHeight;
        }
        else if (relayWanActive)
        {
            // WAN P2P 直连 UDP：按 BWE 推荐值限定码率与帧率。
            int bwe;
            int bweFps;
            lock (BweStateLock)
            {
                bwe = _bweTargetBitrate;
                bweFps = _bweTargetFps;
            }
            // The estimator value is clamped between 1.2 Mbps and the largest request: 0.8 Mbps
            // becomes 1.2 Mbps, 30 Mbps against a 20 Mbps request becomes 20 Mbps, and with no
            // requests the result is 1.2 Mbps.
            _targetBitrate = Math.Clamp(bwe, 1_200_000, Math.Max(maxBitrate, 1_200_000));
            _targetFps = Math.Clamp(Math.Min(maxFps, bweFps), 15, 120);
            _maxEncodeWidth = minMaxWidth;
            _maxEncodeHeight = minMaxHeight;
        }
        else
        {
            _targetBitrate = maxBitrate;
            _targetFps = maxFps;
            _maxEncodeWidth = minMaxWidth;
            _maxEncodeHeight = minMaxHeight;
        }
    }

    private static void HandleIncomingFastControlDatagram(
        ViewerPeer peer,
        byte[] rawScDatagram,
        Action<byte[]> sendReply,
        List<WinDisplayInfo> displays)
    {
        // Datagrams arriving before authentication and key establishment are dropped silently.
        if (!peer.Authenticated || !peer.Crypto.IsEstablished) return;

        var dgSid = CryptoSession.PeekFastDatagramSessionID(rawScDatagram);
        // The session ID is read before decryption; an unreadable header is dropped, and while the
        // peer's SessionID is still 0 any ID passes.
        if (dgSid == null || (peer.SessionID != 0 && dgSid.Value != peer.SessionID)) return;

        byte[] plaintext;
        ulong seq;
        // Decryption failures are dropped without logging or a reply.
        try { (plaintext, seq) = peer.Crypto.DecryptFastDatagram(rawScDatagram); }
        catch (Exception) { return; }

        peer.LastSeenMs = Environment.TickCount64;
        // The first datagram that decrypts counts as the viewer confirming encryption, which
        // unblocks the display list; the send is queued on the peer because this method is
        // synchronous.
        if (!peer.ClientConfirmedEncrypted)
        {
            peer.ClientConfirmedEncrypted = true;
            peer.EnqueueInbound(() => SendDisplayListIfNeededAsync(peer, displays));
        }

        JsonObject? json;
        try { json = JsonNode.Parse(plaintext)?.AsObject(); }
        catch (Exception ex)
        {
            HostLog.Warn($"[P2P] SC JSON parse failed peer={peer.PeerId} seq={seq}: {ex.Message}");
            return;
        }
        if (json == null) return;
        var type = json["type"]?.GetValue<string>();
        var payload = json["payload"];

        switch (type)
        {
            case "ping":
            {
                // The pong echoes the viewer's sequence and timestamp and adds the host's echo
                // time, so the viewer can measure RTT; missing fields echo as 0 and send failures
                // are ignored.
                var sequence = payload?["sequence"]?.GetValue<ulong>() ?? 0;
                var sentAt = payload?["sentAtMicros"]?.GetValue<ulong>() ?? 0;
                try
                {
                    var pong = new JsonObject
                    {
                        ["sequence"] = sequence,
                        ["sentAtMicros"] = sentAt,
                        ["echoedAtMicros"] = ValroVioConstants.NowMicros()
                    };
                    var encryptedPong = peer.Crypto.EncryptFastDatagram(
                        ValroVioConstants.BuildControlJson("pong", pong));
                    sendReply(encryptedPong);
                    if (!peer.LoggedFirstFastPong)
                    {
                        peer.LoggedFirstFastPong = true;
                        HostLog.Info($"[P2P] Echoed first SC pong over directUDP ({peer.DirectUdpLinkLabel}) peer={peer.PeerId} pingSeq={sequence} scSeq={seq}");
                    }
                }
                catch { /* ignore */ }
                break;
            }
            case "input":
            {
                // View-only peers may not inject input, gamepad state or system commands.
                if (peer.AccessMode == "viewOnly") break;
                var inputNested = payload?.AsObject();
                if (inputNested == null) break;
                var inputSeq = inputNested["seq"]?.GetValue<ulong>() ?? 0;
                var inputKind = inputNested["kind"]?.GetValue<string>();
                // Duplicates are filtered by kind and sequence, and accepted events are mapped
                // onto the peer's active display.
                if (!peer.InputDedup.ShouldAccept(inputKind, inputSeq)) break;
                EnqueueInputEvent(inputNested, peer.ActiveDisplayID);
                break;
            }
            case "gamepad":
                if (peer.AccessMode == "viewOnly") break;
                HandleGamepadStateMessage(payload?.AsObject());
                break;
            case "nack":
            {
                // Viewer 在 SC 上发来的丢包重传请求，复用缓存重发。
                if (payload is not JsonObject nJson) break;
                if (!peer.Crypto.IsEstablished) break;
                var frameID = nJson?["frameID"]?.GetValue<uint>() ?? 0;
                // Only frames still in NackCache can be resent, and out-of-range indices are
                // skipped: with 10 cached packets, missing [2, 12, -1] resends only chunk 2.
                if (!NackCache.TryGetValue(frameID, out var cachedPkts)) break;
                var missing = nJson?["missingChunks"] as JsonArray;
                if (missing == null) break;
                var retryIndices = new List<int>(missing.Count);
                foreach (var mcNode in missing)
                {
                    var idx = mcNode?.GetValue<int>() ?? -1;
                    if (idx >= 0 && idx < cachedPkts.Count) retryIndices.Add(idx);
                }
                if (retryIndices.Count <= 0) break;
                // Resends run off the receive path, trying the WebRTC path first and otherwise
                // sending an encrypted media datagram with a fresh wire sequence; per-packet
                // failures are dropped.
                _ = Task.Run(async () =>
                {
                    foreach (var idx in retryIndices)
                    {
                        try
                        {
                            if (peer.WebRtcPeer?.TrySendMedia(cachedPkts[idx]) != true)
                                await peer.SendMediaDatagramAsync(peer.Crypto.EncryptMedia(cachedPkts[idx], peer.NextWireSequence()));
                        }
                        catch { /* drop */ }
                    }
                });
                break;
            }
            case "requestKeyframe":
                HandleKeyframeRequest(peer, payload?.AsObject());
                break;
            case "qos":
            {
                if (payload is not JsonObject qosPayload) break;
                HandleQoSReport(peer, qosPayload);
                break;
            }
            case "systemCommand":
            {
                if (peer.AccessMode == "viewOnly") break;
                var action = payload?["action"]?.GetValue<string>();
                var path = payload?["path"]?.GetValue<string>();
                if (string.IsNullOrEmpty(action)) break;
                HandleAuthenticatedSystemCommand(peer, action, path);
                break;
            }
            case "sessionClosed":
            {
                // A reconnect flag marks the leave as background rather than explicit before the
                // peer is closed and runtime status is published.
                var reconnect = payload?["reconnect"]?.GetValue<bool>() ?? false;
                peer.LeavingKind = reconnect ? ViewerLeavingKind.Background : ViewerLeavingKind.Explicit;
                peer.DisconnectReason = "sessionClosed";
                HostLog.Info($"[Session] Viewer {peer.PeerId} closed session cleanly via SC UDP (reconnect={reconnect}, leaving={peer.LeavingKind})");
                peer.ForceClose?.Invoke("sessionClosed");
                PublishRuntimeStatus(true);
                break;
            }
        }
    }
}
