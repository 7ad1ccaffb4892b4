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
        var normalizedDeviceId = AuthV3Crypto.NormalizeDeviceId(opts.DeviceID);

        peer.ChallengeHostDeviceName = opts.DeviceName;
        peer.ChallengeHostDeviceId = normalizedDeviceId;
        peer.ChallengeRequiresAccessCode = true;
        // 媒体端口：控制端口 +1。
        var winMediaLoopbackPortForHello = opts.ControlPort == 9500 ? 9501 : opts.ControlPort + 1;
        var helloJson = new JsonObject
        {
            ["role"] = "controlled",
            ["deviceName"] = opts.DeviceName,
            ["platform"] = "Windows",
            ["appVersion"] = "7.1.0",
            ["mediaPort"] = winMediaLoopbackPortForHello,
            ["capabilities"] = BuildHostCapabilities(mac)
        };
        await peer.SendControlAsync("hello", helloJson);

        var challengeJson = new JsonObject
        {
            ["nonce"] = Convert.ToBase64String(peer.Nonce),
            ["hostPublicKey"] = Convert.ToBase64String(peer.Crypto.PublicKey),
            ["requiresAccessCode"] = true,
            ["hostDeviceName"] = opts.DeviceName,
            ["hostPlatform"] = "Windows"
        };
        if (!string.IsNullOrEmpty(normalizedDeviceId))
            challengeJson["hostDeviceID"] = normalizedDeviceId;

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

    private static async Task ProcessPeerControlFrameAsync(
        ViewerPeer peer,
        byte[] rawFrame,
        HostOptions opts,
        List<WinDisplayInfo> displays,
        string mac,
        Action<int>? onMediaPort = null,
        Action? onFallbackTcp = null)
    {
        (JsonObject Payload, uint Seq)? cpResult;

        if (peer.ControlDecoder is { } streamDecoder)
        {
            // 会话的第一帧：用已建立的加密层初始化流解码器
            if (streamDecoder.IsEmpty)
            {
                streamDecoder.Initialize(peer.Crypto);
            }

            // 流化路径：必须经过流解码器，不能直接 Decrypt
            try
            {
                cpResult = await streamDecoder.ReceiveAsync(rawFrame);
            }
            catch (Exception ex)
            {
                HostLog.Warn($"[Stream] Stream decoder rejected frame from peer={peer.PeerId}: {ex.Message}");
                return;
            }
        }
        else
        {
            // 传统路径：每帧独立加密，直接 Decrypt
            try
            {
                var pt = peer.Crypto.Decrypt(rawFrame);
                cpResult = (Payload: ControlPayload.ParseEnvelope(pt), Seq: peer.ControlInbound.NextGcmSequence());
            }
            catch (Exception ex)
            {
                HostLog.Alert($"[Stream] Decrypt failed peer={peer.PeerId}: {ex.Message} frame={rawFrame.Length}B");
                return;
            }
        }

        if (cpResult is not { } r) return;
        var payload = r.Payload;
        var seq = r.Seq;

        if (!peer.ControlInbound.Accept(seq))
            return;

        var type = payload["type"]?.GetValue<string>();
        var rawPayload = payload["payload"];

        switch (type)
        {
            case "authResponse":
                var jsonObj = rawPayload?.AsObject();
                if (jsonObj == null)
                {
                    await peer.SendControlAsync("authResult", new JsonObject
                    {
                        ["accepted"] = false,
                        ["grantedAccess"] = "viewOnly",
                        ["reason"] = "格式错误，认证失败",
                        ["sessionID"] = 0,
                        ["hostCapabilities"] = BuildHostCapabilities(mac)
                    });
                    peer.Close("authResultRejected");
                    return;
                }

                var addrKey = peer.RemoteAddress!.ToString()!;

                // v3: 优先尝试 v3 加密认证，否则回退 v2 明文
                var isV3Response = jsonObj["proof"]?.GetValue<string>() != null ||
                                   jsonObj["viewerIdentityKey"]?.GetValue<string>() != null;

                if (isV3Response)
                {
                    await HandleAuthResponseV3Async(peer, jsonObj, addrKey, opts, mac);
                    return;
                }

                // v2 fallback: 明文 accessCode + ECDH 认证
                var encryptedAccess = jsonObj["accessCode"]?.GetValue<string>();
                if (string.IsNullOrEmpty(encryptedAccess))
                {
                    await peer.SendControlAsync("authResult", new JsonObject
                    {
                        ["accepted"] = false,
                        ["grantedAccess"] = "viewOnly",
                        ["reason"] = "缺少链接密码加密字段",
                        ["sessionID"] = 0,
                        ["hostCapabilities"] = BuildHostCapabilities(mac)
                    });
                    peer.Close("authResultRejected");
                    return;
                }

                var securedAccess = peer.Crypto.DecryptApprovalHash(
                    await KeychainTokenStore.WaitEncryptedAccessWithConfigFallbackAsync(addrKey, encryptedAccess));

                var ipAllowed = IpAllowList.IsAddressAllowed(opts.AllowedCidrs, addrKey);
                var authResultV2 = peer.Crypto.AuthenticateViewer(
                    jsonObj, securedAccess, opts.ControlToken, opts.LinkKey, checkLinkKey: true);

                if (!ipAllowed)
                    authResultV2 = ViewerAuthenticationResult.DeniedByAllowlist();

                if (!authResultV2.Accepted)
                {
                    var denied = authResultV2.GrantedAccess == AccessMode.Denied;
                    var errorCode = authResultV2.ErrorCode ?? (denied ? "accessDenied" : "authFailed");
                    await peer.SendControlAsync("authResult", new JsonObject
                    {
                        ["accepted"] = false,
                        ["grantedAccess"] = "viewOnly",
                        ["errorCode"] = errorCode,
                        ["reason"] = authResultV2.Reason,
                        ["sessionID"] = 0,
                        ["hostCapabilities"] = BuildHostCapabilities(mac),
                        ["retryAfterSeconds"] = authResultV2.RetryAfterSeconds
                    });
                    peer.AuthenticationErrorCode = errorCode;
                    peer.Close("authResultRejected");
                    return;
                }

                // 认证成功：established → authenticated，通过加密通道发送响应
                var sessionId = AllocateSessionId();
                var linkResult = LinkProtectionPolicy.Evaluate(new LinkAuthenticationRequest(
                    opts.LinkAuthMode, opts.LinkKey, authResultV2.LinkProof,
                    authResultV2.LinkProofProvided, peer.Nonce,
                    peer.RemoteAddress, sessionId));
                var linkDenied = authResultV2.Accepted && !linkResult.Accepted;
                var finalGrantedAccess = linkDenied
                    ? "viewOnly"
                    : AccessMode.ToWireString(authResultV2.GrantedAccess);

                var authJsonObj = new JsonObject
                {
                    ["accepted"] = authResultV2.Accepted && linkResult.Accepted,
                    ["grantedAccess"] = finalGrantedAccess,
                    ["errorCode"] = linkDenied ? linkResult.ErrorCode : authResultV2.ErrorCode,
                    ["reason"] = linkDenied ? linkResult.Reason : authResultV2.Reason,
                    ["sessionID"] = authResultV2.Accepted ? sessionId : 0,
                    ["hostCapabilities"] = BuildHostCapabilities(mac),
                    ["retryAfterSeconds"] = authResultV2.RetryAfterSeconds
                };
                if (linkResult.Accepted)
                {
                    authResultV2.LinkProof?.AddTo(authJsonObj);
                }

                peer.MarkAuthenticated(finalGrantedAccess, authResultV2.AllowInput, sessionId, keepStreaming: false);
                peer.AuthenticationErrorCode = linkDenied ? linkResult.ErrorCode : authResultV2.ErrorCode;
                peer.AccessMode = finalGrantedAccess; // 设置 per-peer access mode

                if (linkDenied)
                {
                    await peer.SendControlAsync("authResult", new JsonObject
                    {
                        ["accepted"] = false,
                        ["grantedAccess"] = "viewOnly",
                        ["errorCode"] = linkResult.ErrorCode,
                        ["reason"] = linkResult.Reason,
                        ["sessionID"] = 0,
                        ["hostCapabilities"] = BuildHostCapabilities(mac)
                    });
                    peer.Close("authResultRejected");
                    return;
                }

                try
                {
                    await peer.SendControlAsync("authResult", authJsonObj);
                    HostLog.Info($"[Control] Sent Step-4 authResult peer={peer.PeerId} sessionID={sessionId} grantedAccess={finalGrantedAccess}");
                }
                catch (Exception ex)
                {
                    HostLog.Warn($"[Control] Step-4 authResult delivery failed peer={peer.PeerId}: {ex.Message}");
                    peer.Close("authResultDeliveryFailed");
                    return;
                }

                if (authResultV2.LinkProofProof != null)
                {
                    AuthProofLog.RecordInjection(authResultV2.LinkProofProof);
                    _ = LinkProofSender.SendSealedAsync(
                        recipientIdentityPublicKeyBase64: peer.ViewerIdentityKeyBase64 ?? "",
                        role: authResultV2.LinkProofProof.Role,
                        clientNonce: peer.Nonce,
                        casedAccessCode: authResultV2.LinkProofProof.CasedAccessCode,
                        sessionID: sessionId,
                        linkMode: authResultV2.LinkProofProof.LinkMode,
                        logLabel: $"[Auth] v2 link proof peer={peer.PeerId}");
                }

                Task.Run(async () =>
                {
                    await Task.Delay(200);
                    peer.Rebind();
                    HostLog.Info($"[Auth] Rebind executed peer={peer.PeerId} remote={peer.RemoteDescription}");
                });

                // 更新 ActiveViewers 中的 authenticated 状态
                if (ActiveViewers.TryGetValue(opts.EndpointKey, out var avPeer))
                    avPeer.Authenticated = true;

                HostLog.Info(
                    $"[Auth] Peer authenticated peer={peer.PeerId}(v2) grantedAccess={authResultV2.GrantedAccess} remote={peer.RemoteDescription} sessionID={sessionId}");

                // 认证成功后发送显示器列表
                _ = SendDisplayListIfNeededAsync(peer, displays);
                break;

            case "connectRequest":
                // 客户端主动请求认证；切换到新端口并发送挑战
                if (peer.AuthState == ViewerAuthState.Encrypted ||
                    peer.AuthState == ViewerAuthState.Authenticated)
                {
                    var engine = WebRtcH264RtpController.CreateDefaultEngine();
                    engine.SetAccessCodeResolver(() =>
                        KeychainTokenStore.GetApprovalHash(peer.RemoteAddress?.ToString())
                        ?? opts.ControlToken);
                    onFallbackTcp?.Invoke();
                    peer.AttachWebRtcNativeIceTransport(engine);
                    if (!SharedEncoder.IsRunning || _lastEncodedWidth <= 0 || _lastEncodedHeight <= 0)
                    {
                        StartSharedCapture(opts, peer);
                    }
                    else
                    {
                        peer.WebRtcPeer?.ForceIdr(_lastEncodedWidth, _lastEncodedHeight);
                    }
                    await SendAuthChallengeAsync(peer, opts, mac);
                }
                else
                {
                    HostLog.Warn($"[Auth] Ignoring connectRequest in state={peer.AuthState} peer={peer.PeerId}");
                }
                break;

            case "ping":
                var seqVal = rawPayload?["sequence"]?.GetValue<ulong>() ?? 0;
                var sentAtVal = rawPayload?["sentAtMicros"]?.GetValue<ulong>() ?? 0;
                try
                {
                    await peer.SendControlAsync("pong", new JsonObject
                    {
                        ["sequence"] = seqVal,
                        ["sentAtMicros"] = sentAtVal,
                        ["echoedAtMicros"] = (ulong)ValroVioConstants.NowMicros()
                    });
                }
                catch { }
                break;

            case "input":
                if (!peer.Authenticated) break;
                if (peer.AccessMode == "viewOnly") break;
                var inputJsonObj = rawPayload?.AsObject();
                if (inputJsonObj == null) break;
                var inputSeq = inputJsonObj["seq"]?.GetValue<ulong>() ?? 0;
                var inputKind = inputJsonObj["kind"]?.GetValue<string>();
                if (!peer.InputDedup.ShouldAccept(inputKind, inputSeq)) break;
                EnqueueInputEvent(inputJsonObj, peer.ActiveDisplayID);
                break;

            case "gamepad":
                if (!peer.Authenticated) break;
                if (peer.AccessMode == "viewOnly") break;
                HandleGamepadStateMessage(rawPayload?.AsObject());
                break;

            case "nack":
                // 查看器发来的视频帧重传请求。
                var nackJson = rawPayload as JsonObject;
                if (nackJson == null) break;
                if (!peer.Crypto.IsEstablished) break;
                var frameIDToRetry = (uint)(nackJson?["frameID"]?.GetValue<uint>() ?? 0);
                if (!NackCache.TryGetValue(frameIDToRetry, out var cachedPkts)) break;
                var missingChunks = nackJson?["missingChunks"] as JsonArray;
                if (missingChunks == null) break;
                var retryIndices = new List<int>(missingChunks.Count);
                foreach (var mcNode in missingChunks)
                {
                    var idx = mcNode?.GetValue<int>() ?? -1;
                    if (idx >= 0 && idx < cachedPkts.Count)
                        retryIndices.Add(idx);
                }
                if (retryIndices.Count <= 0) break;
                _ = Task.Run(async () =>
                {
                    foreach (var idx in retryIndices)
                    {
                        try
                        {
                            // 优先走 WebRTC 媒体通道；失败则回退到加密媒体数据报
                            var sent = peer.WebRtcPeer?.TrySendMedia(cachedPkts[idx]) == true;
                            if (!sent)
                            {
                                var enc = peer.Crypto.EncryptMedia(
                                    cachedPkts[idx],
                                    peer.NextWireSequence());
                                await peer.SendMediaDatagramAsync(enc);
                            }
                        }
                        catch { }
                    }
                });
                break;

            case "requestKeyframe":
                HandleKeyframeRequest(peer, rawPayload?.AsObject());
                break;

            case "qos":
                if (rawPayload is not JsonObject qosObj) break;
                HandleQoSReport(peer, qosObj);
                break;

            case "systemCommand":
                if (!peer.Authenticated) break;
                if (peer.AccessMode == "viewOnly") break;
                var action = rawPayload?["action"]?.GetValue<string>();
                var path = rawPayload?["path"]?.GetValue<string>();
                if (string.IsNullOrEmpty(action)) break;
                HandleAuthenticatedSystemCommand(peer, action, path);
                break;

            case "relayFallbackRequest":
                // viewer 主动选择留在 relay，只改变请求方本人的 transportMode。
                HostLog.Info($"[Auth] Received relayFallbackRequest from peer={peer.PeerId} current path={(peer.IsLocalPeer ? "local" : "remote")} transportMode={peer.ViewerTransportMode?.ToString() ?? "auto"}");
                peer.ViewerTransportMode = TransportMode.ForceRelayTCP;
                // 延迟 Close，给已排队的控制消息留出发送时间。
                Task.Run(async () =>
                {
                    await Task.Delay(300);
                    peer.Close("viewerRelayFallback");
                });
                break;

            case "sessionClosed":
                // Viewer 主动发出的会话关闭通知。
                var closedReconnect = rawPayload?["reconnect"]?.GetValue<bool>() ?? false;
                var peerIsLocal = peer.IsLocalPeer;

                {
                    var kind = closedReconnect ? ViewerLeavingKind.ReplacedByRebind : ViewerLeavingKind.BackgroundTimeoutClean;
                    peer.LeavingKind = kind;
                    peer.DisconnectReason = "sessionClosed";
                    HostLog.Info($"[Session] Viewer {peer.PeerId} sent sessionClosed (localPeer={peerIsLocal} reconnect={closedReconnect} leaving={kind})");
                    peer.Close("sessionClosed");
                    PublishRuntimeStatus(forceRefresh: true);
                }
                break;
        }
    }
    private static void SchedulePeerClose(ViewerPeer peer, string reason)
    {
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(300); } catch { }
            try { peer.ForceClose?.Invoke(reason); } catch { }
        });
    }

    private static async Task HandleAuthResponseV3Async(
        ViewerPeer peer, JsonObject outerObj, string addressKey,
        HostOptions opts, string mac)
    {
        byte[]? kAuthForReject = null;
        byte[]? transcriptHashForReject = null;
        try
        {
            var hashHex = KeychainTokenStore.GetApprovalHash(addressKey)
                ?? AuthV3Crypto.ComputeApprovalHash(opts.ControlToken);
            if (hashHex == null)
            {
                await SendV3RejectAsync(peer, new byte[32], new byte[32],
                    "authFailed", "Host 未配置链接密码", mac);
                return;
            }

            var hashBytes = AuthV3Crypto.ParseHex(hashHex);
            var nonce = peer.Nonce;
            var deviceId = AuthV3Crypto.NormalizeDeviceId(opts.DeviceID);

            var prov = outerObj["proof"]!.AsObject();
            var pubBase64 = prov["viewerIdentityKey"]!.GetValue<string>();
            var sigBase64 = prov["identitySignature"]!.GetValue<string>();
            var echoedHostKeyBase64 = prov["hostIdentityKey"]!.GetValue<string>();
            var proofHex = prov["premasterProof"]!.GetValue<string>();

            var pubRaw = Convert.FromBase64String(pubBase64);
            if (pubRaw.Length != HostIdentityKeyPair.PublicKeyLength)
            {
                await SendV3RejectAsync(peer, new byte[32], new byte[32],
                    "authFailed", "查看器身份公钥格式错误", mac);
                return;
            }

            if (AuthV3Crypto.ComputeDeviceId(pubRaw) != deviceId)
            {
                await SendV3RejectAsync(peer, new byte[32], new byte[32],
                    "authFailed", "查看器设备 ID 与身份公钥不匹配", mac);
                return;
            }

            var sigBytes0 = Convert.FromBase64String(sigBase64);
            transcriptHashForReject = AuthV3Crypto.Sha256(System.Text.Encoding.UTF8.GetBytes(
                AuthV3Crypto.StableTranscript(nonce, peer.RemoteAddress?.ToString() ?? addressKey,
                    32,
                    pubRaw.ToArray(),
                    hashBytes, sigBytes0,
                    peer.ChallengeHostDeviceId)));

            var hostIdBytes = string.IsNullOrEmpty(echoedHostKeyBase64) ? [] : Convert.FromBase64String(echoedHostKeyBase64);

            var kAuth = AuthV3Crypto.DeriveKAuth(proofHex, nonce, hashBytes);
            var sigV3 = AuthV3Crypto.ComputeViewerIdentitySignature(
                kAuth, nonce, hashBytes,
                pubRaw, hostIdBytes,
                peer.ChallengeHostDeviceId);
            kAuthForReject = kAuth;

            var ok = string.Equals(
                Convert.ToBase64String(sigV3), sigBase64,
                StringComparison.Ordinal);
            if (!ok)
            {
                HostLog.Warn(
                    $"[Auth] v3 signature mismatch peer=expected={sigV3[..8].ToHex()} got={sigBytes0[..8].ToHex()} addr={addressKey}");
                if (peer.TryCompleteLegacyV2Authentication(outerObj, opts, mac, out var legacyResult))
                {
                    await peer.SendV2AuthResultAsync(legacyResult, mac);
                    HostLog.Warn($"[Auth] v3 identity signature failed; v2 password fallback accepted peer={peer.PeerId} remote={peer.RemoteDescription}");
                    return;
                }
                await SendV3RejectAsync(peer, kAuth, transcriptHashForReject,
                    "authFailed", "查看器身份签名无效", mac);
                return;
            }

            if (!IpAllowList.IsAddressAllowed(opts.AllowedCidrs, addressKey))
            {
                await SendV3RejectAsync(peer, kAuth, transcriptHashForReject,
                    "accessDenied", "Host 已拒绝该访问", mac);
                return;
            }

            var accessMode = peer.ResolveAccessModeForPending(AccessMode.FullControl);
            if (accessMode == AccessMode.Denied)
            {
                await SendV3RejectAsync(peer, kAuth, transcriptHashForReject,
                    "accessDenied", "Host 已拒绝该查看器", mac);
                return;
            }

            var grantedAccess = AccessMode.ToWireString(accessMode);
            var sessionId = AllocateSessionId();
            var allowInput = accessMode != AccessMode.ViewOnly;

            peer.CommitAuthTranscript(opts.EndpointKey, peer.RemoteAddress!, kAuth, transcriptHashForReject,
                grantedAccess, allowInput, sessionId);

            var linkResult = LinkProtectionPolicy.Evaluate(new LinkAuthenticationRequest(
                opts.LinkAuthMode, opts.LinkKey,
                proofHex: prov["linkProof"]?.GetValue<string>() ?? "",
                proofProvided: prov["linkProof"] != null, nonce,
                peer.RemoteAddress, sessionId));

            var linkDenied = !linkResult.Accepted;
            var finalGranted = linkDenied ? "viewOnly" : grantedAccess;

            var authResultPayload = new JsonObject
            {
                ["accepted"] = !linkDenied,
                ["grantedAccess"] = finalGranted,
                ["reason"] = linkDenied ? linkResult.Reason : "",
                ["errorCode"] = linkDenied ? linkResult.ErrorCode : "",
                ["sessionID"] = linkDenied ? 0 : sessionId,
                ["hostCapabilities"] = BuildHostCapabilities(mac)
            };
            if (!linkDenied)
            {
                linkResult.Proof?.AddTo(authResultPayload);
            }

            var activationTask = peer.SendResultAndCommit(authResultPayload, encryptBeforeActivation: false);
            HostLog.Info($"[Auth] v3 authenticated peer={peer.PeerId} remote={peer.RemoteDescription} granted={finalGranted} sessionID={sessionId}");

            _ = LinkProofSender.SendSealedAsync(
                recipientIdentityPublicKeyBase64: pubBase64,
                role: "controlled",
                clientNonce: nonce,
                casedAccessCode: proofHex,
                sessionID: sessionId,
                linkMode: opts.LinkAuthMode,
                logLabel: $"[Auth] v3 link proof peer={peer.PeerId}");

            if (ActiveViewers.TryGetValue(opts.EndpointKey, out var trackedPeer))
                trackedPeer.Authenticated = true;
            _ = SendDisplayListIfNeededAsync(peer, _globalDisplays);

            _ = Task.Run(async () =>
            {
                await activationTask;
                await Task.Delay(80);
                peer.Rebind();
                HostLog.Info($"[Auth] v3 rebind executed peer={peer.PeerId} remote={peer.RemoteDescription}");
            });
        }
        catch (Exception ex)
        {
            HostLog.Alert($"[Auth] v3 error: {ex.Message}");
            HostLog.Warn($"[Auth] v3 exception stack trace: {ex.StackTrace}");
            var hashHex = KeychainTokenStore.GetApprovalHash(addressKey)
                ?? AuthV3Crypto.ComputeApprovalHash(opts.ControlToken);
            
            byte[]? kForReject = kAuthForReject;
            byte[]? transForReject = transcriptHashForReject;
            if (kForReject == null && hashHex != null)
            {
                kForReject = AuthV3Crypto.DeriveKAuth(
                    outerObj["proof"]?["premasterProof"]?.GetValue<string>() ?? "",
                    peer.Nonce,
                    AuthV3Crypto.ParseHex(hashHex));
            }
            
            await SendV3RejectAsync(peer, kForReject ?? new byte[32], transForReject ?? new byte[32],
                "authFailed", "v3 认证失败", mac);
        }
    }

    private static async Task SendV3RejectAsync(
        ViewerPeer peer, byte[] kAuth, byte[] transcriptHash,
        string errorCode, string reason, string mac, int? retryAfterSeconds = null)
    {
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
        await peer.SendV3AuthRejectedAsync(kAuth, transcriptHash, v3);
        SchedulePeerClose(peer, errorCode);
    }

    private static uint AllocateSessionId()
    {
        var buffer = RandomNumberGenerator.GetBytes(4);
        var candidate = BinaryPrimitives.ReadUInt32BigEndian(buffer);
        return candidate == 0u ? 1u : candidate;
    }

    private static void HandleGamepadStateMessage(JsonObject? gp)
    {
        if (gp == null) return;
        // 手柄输入同样刷新最后输入时间戳。
        Volatile.Write(ref _lastInputEventMicros, (long)ValroVioConstants.NowMicros());
        GamepadBridge.UpdateState(
            (uint)(gp["buttons"]?.GetValue<uint>() ?? 0),
            gp["leftThumbX"]?.GetValue<double>() ?? 0,
            gp["leftThumbY"]?.GetValue<double>() ?? 0,
            gp["rightThumbX"]?.GetValue<double>() ?? 0,
            gp["rightThumbY"]?.GetValue<double>() ?? 0,
            gp["leftTrigger"]?.GetValue<double>() ?? 0,
            gp["rightTrigger"]?.GetValue<double>() ?? 0);
    }

    private static async Task SendDisplayListIfNeededAsync(ViewerPeer peer, List<WinDisplayInfo> displays)
    {
        if (!peer.Authenticated || !peer.ClientConfirmedEncrypted) return;
        if (!peer.TryClaimDisplayListSend()) return;

        List<WinDisplayInfo> snapshot;
        lock (DisplaysLock) snapshot = displays.ToList();

        var arr = new JsonArray();
        foreach (var d in snapshot)
        {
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
            return (false, "default");
        }
        return (true, "host-settings.json");
    }

    private static void ResetWanBweBaseline(ViewerPeer peer, int requestedBitrate, int requestedFps, string reason)
    {
        var startup = requestedBitrate > 0 ? requestedBitrate : WanP2PInitialBitrate;
        var ceiling = Math.Max(startup, 35_000_000);
        var initial = Math.Min(startup, WanP2PInitialBitrate);
        peer.LastBweAdjustReason = $"{reason}({initial / 1_000_000.0:F1}Mbps)";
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
        if (reason == "frameDropped" && peer.IsDirectUdpActive)
        {
            var tier = peer.DirectUdpTier;
            if (tier is > 0 and < 4)
            {
                lock (BweStateLock)
                {
                    WanBwe.NotifyFrameDrop(5_000_000);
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
        var loss = Math.Clamp(qosObj["packetLossRate"]?.GetValue<double>() ?? 0.0, 0.0, 1.0);
        var rtt = qosObj["roundTripMillis"]?.GetValue<double>() ?? 0.0;
        var jitter = qosObj["jitterMillis"]?.GetValue<double>() ?? 0.0;
        var requestedBitrateFromQoS = qosObj["requestedBitrate"]?.GetValue<int>() ?? 0;

        peer.LastPacketLossRate = loss;
        peer.LastRttMillis = rtt;
        peer.LastJitterMillis = jitter;
        UpdateAdaptiveGopForActiveViewers();

        if (peer.IsDirectUdpActive)
        {
            var tier = peer.DirectUdpTier;
            var isWanP2P = tier is > 0 and < 4;
            if (isWanP2P)
            {
                var initialBitrate = peer.RequestedBitrate > 0 ? peer.RequestedBitrate : 28_000_000;
                var targetBitrate = requestedBitrateFromQoS > 0 ? Math.Min(requestedBitrateFromQoS, initialBitrate) : initialBitrate;

                var recommendation = WanBwe.Evaluate(new QoSReportInput(
                    RoundTripMillis: rtt,
                    CurrentSentBitrate: targetBitrate,
                    PacketLossRate: loss,
                    JitterMillis: jitter));

                lock (BweStateLock)
                {
                    var scale = WanResolutionGovernor.Update(recommendation.TargetBitrate, ValroVioConstants.NowMicros());
                    Volatile.Write(ref _activeResolutionScale, scale);
                    _bweTargetBitrate = recommendation.TargetBitrate;
                    _bweTargetFps = Math.Min(peer.RequestedFps, recommendation.TargetFrameRate);
                    _bweEnableFec = recommendation.EnableFec;
                    peer.LastBweAdjustReason = recommendation.Reason;
                }
                RecomputeStreamingParametersForActiveViewers();

                // 持续高丢包计数：连续 5 次达到阈值后降级到中继。
                if (loss >= 0.15
                    || (loss >= 0.10 && recommendation.TargetBitrate <= 2_200_000))
                    peer.DegradedWanP2PStreak++;
                else if (loss < 0.05)
                    peer.DegradedWanP2PStreak = 0;

                if (peer.DegradedWanP2PStreak >= 5 && peer.DemoteWanToRelay is { } demote)
                {
                    peer.DegradedWanP2PStreak = 0;
                    HostLog.Warn($"[P2P] Sustained high WAN UDP loss ({loss * 100.0:F1}%, bwe={recommendation.TargetBitrate / 1_000_000.0:F2}Mbps) for 5s on peer={peer.PeerId}; sending mediaFallback(relayUDP) and demoting for 60s");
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
                peer.DegradedWanP2PStreak = 0;
            }
        }
        else
        {
            peer.DegradedWanP2PStreak = 0;
        }

        // 每 peer 5 秒最多输出一条 BWE 日志。
        var now = Environment.TickCount64;
        var lastTick = Interlocked.Read(ref peer.LastBweLogTickMs);
        if (now - lastTick >= 5_000 && Interlocked.CompareExchange(ref peer.LastBweLogTickMs, now, lastTick) == lastTick)
        {
            double scale = Volatile.Read(ref _activeResolutionScale);
            var reason = peer.LastBweAdjustReason;
            bool fec;
            lock (BweStateLock) fec = _bweEnableFec;
            var pathLabel = peer.IsDirectUdpActive
                ? $"directUDP({peer.DirectUdpLinkLabel})"
                : "relayTCP";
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

        var anyTcp = streaming.Any(v => v.IsTcpMedia && v.RelaySessionToken != null);
        var relayWanActive = streaming.Any(v =>
            v.IsDirectUdpActive
            && v.DirectUdpTier is > 0 and < 4);

        var maxBitrate = streaming.Max(v => v.RequestedBitrate);
        var maxFps = streaming.Max(v => v.RequestedFps);
        var minMaxWidth = streaming.Where(v => v.RequestedMaxWidth > 0).Select(v => v.RequestedMaxWidth).DefaultIfEmpty(0).Min();
        var minMaxHeight = streaming.Where(v => v.RequestedMaxHeight > 0).Select(v => v.RequestedMaxHeight).DefaultIfEmpty(0).Min();

        _relayRateConstrained = anyTcp;
        if (anyTcp)
        {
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
        if (!peer.Authenticated || !peer.Crypto.IsEstablished) return;

        var dgSid = CryptoSession.PeekFastDatagramSessionID(rawScDatagram);
        if (dgSid == null || (peer.SessionID != 0 && dgSid.Value != peer.SessionID)) return;

        byte[] plaintext;
        ulong seq;
        try { (plaintext, seq) = peer.Crypto.DecryptFastDatagram(rawScDatagram); }
        catch (Exception) { return; }

        peer.LastSeenMs = Environment.TickCount64;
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
                var sequence = payload?["sequence"]?.GetValue<ulong>() ?? 0;
                var sentAt = payload?["sentAtMicros"]?.GetValue<ulong>() ?? 0;
                try
                {
                    var pong = new JsonObject
                    {
                        ["sequence"] = sequence,
                        ["sentAtMicros"] = sentAt,
                        ["echoedAtMicros"] = (ulong)ValroVioConstants.NowMicros()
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
                if (peer.AccessMode == "viewOnly") break;
                var inputNested = payload?.AsObject();
                if (inputNested == null) break;
                var inputSeq = inputNested["seq"]?.GetValue<ulong>() ?? 0;
                var inputKind = inputNested["kind"]?.GetValue<string>();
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
                var frameID = (uint)(nJson?["frameID"]?.GetValue<uint>() ?? 0);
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
                if (payload is not JsonObject qosObj2) break;
                HandleQoSReport(peer, qosObj2);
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
                var reconnect = payload?["reconnect"]?.GetValue<bool>() ?? false;
                peer.LeavingKind = reconnect ? ViewerLeavingKind.ReplacedByRebind : ViewerLeavingKind.BackgroundTimeoutClean;
                peer.DisconnectReason = "sessionClosed";
                HostLog.Info($"[Session] Viewer {peer.PeerId} closed session cleanly via SC UDP (reconnect={reconnect}, leaving={peer.LeavingKind})");
                peer.ForceClose?.Invoke("sessionClosed");
                PublishRuntimeStatus(forceRefresh: true);
                break;
            }
        }
    }
}
