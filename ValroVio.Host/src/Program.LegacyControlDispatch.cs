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

// Older copy of the control dispatch and the v3 auth handler, superseded by
// HandleViewerSecureFrameAsync (Program.SecureFrameDispatch.cs) and TryHandleAuthResponseV3Async (Program.AuthV3.cs).
// Kept out of the build (see ValroVio.Host.csproj): it calls types that exist nowhere.
public static partial class Program
{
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
                var isV3Response = jsonObj["proof"] != null ||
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
                if (!peer.Crypto.IsEstablished || !peer.Authenticated) break;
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
            if (linkDenied)
            {
                // As on the v2 path, a failed link check ends the session once the reject is out.
                await activationTask;
                peer.Close("authResultRejected");
                return;
            }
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
}
