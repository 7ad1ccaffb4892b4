/*
 * Handles a viewer's version-3 encrypted authentication response and ends in one of three
 * outcomes: the peer is closed, it gets a reject, or it gets an accepted session. The outer JSON
 * first passes several checks: a host identity and challenge signature must exist, the pre-decrypt
 * throttle must allow it, the base64 client key and ciphertext must be well formed, and X25519
 * must succeed. After that, a transcript hash over the challenge state becomes the AAD, a key
 * derived from the shared secret and nonce opens the inner JSON, and the inner "method" picks the
 * trusted-device, access-code or "none" path. Each accepting path checks a proof against the AAD
 * and then hands a path-specific secret to SendV3AuthResultAndEstablishAsync, whose status decides
 * between success, an encrypted reject or a scheduled close. Secret byte arrays are wiped in
 * finally blocks once the call that needs them has finished.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Linq;
using SIPSorcery.Net;
using ValroVio.Protocol;
using System.Text.Encodings.Web;
using IOPath = System.IO.Path;

namespace ValroVio.Host;

public static partial class Program
{
    /// <summary>
    /// Reads the challenge state already stored on the peer (nonce, ephemeral key pair, challenge
    /// flags, host device fields, identity signature) and the host-wide _hostIdentity,
    /// _hostSettings and _trustedDeviceStore. addressKey is the throttle key for every bucket, and
    /// mac is only passed on to capability building and rejects. Results reach the peer only
    /// through sends and closes, and the task returns no value.
    /// </summary>
    private static async Task TryHandleAuthResponseV3Async(ViewerPeer peer, JsonObject outerObj, HostOptions opts, string addressKey, string mac)
    {
        // Stays null unless both decryption and JSON parsing succeed; that null check is the
        // single gate into the method dispatch.
        JsonObject? innerObj = null;
        // The transcript hash needs both the identity public key and the challenge signature, so
        // without them no AAD can be built. The peer is closed with no throttle entry and no
        // reply.
        if (_hostIdentity == null || peer.ChallengeIdentitySignature == null)
        {
            HostLog.Warn("[AuthV3] Host identity missing for peer=" + peer.PeerId + "; closing");
            try
            {
                // ForceClose may be unset, and any exception it throws is caught so the handler
                // still returns normally.
                peer.ForceClose?.Invoke("host identity unavailable");
            }
            catch
            {
            }
        }
        else
        {
            // Runs before any base64 decoding or key agreement, so a blocked address costs no
            // crypto work. A non-null result is the number of seconds left, and the relay flag is
            // passed through to the gate.
            int? retryAfterSeconds = SharedAuthThrottle.CheckAndRecordPreDecryptAttempt(addressKey, peer.IsRelay);
            if (retryAfterSeconds.HasValue)
            {
                // The peer is only closed here, with no reject message, because no kAuth exists
                // yet to protect one.
                HostLog.Warn($"[AuthV3] Pre-decrypt gate blocked peer={peer.PeerId} key={addressKey} ({retryAfterSeconds.Value}s left)");
                try
                {
                    peer.ForceClose?.Invoke("pre-decrypt throttled");
                }
                catch
                {
                }
            }
            else
            {
                // Both arrays stay null when their field is missing, empty or not valid base64
                // (FormatException is caught), and the length check below then rejects them.
                byte[] clientPub = null;
                byte[] encryptedAuth = null;
                try
                {
                    string clientPubB64 = outerObj["clientPublicKey"]?.GetValue<string>();
                    string encAuthB64 = outerObj["encryptedAuth"]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(clientPubB64))
                    {
                        clientPub = Convert.FromBase64String(clientPubB64);
                    }
                    if (!string.IsNullOrEmpty(encAuthB64))
                    {
                        encryptedAuth = Convert.FromBase64String(encAuthB64);
                    }
                }
                catch (FormatException)
                {
                }
                // 32 bytes is the X25519 public key size. Ciphertext shorter than 16 bytes is
                // turned away before any key agreement is tried.
                if (clientPub == null || clientPub.Length != 32 || encryptedAuth == null || encryptedAuth.Length < 16)
                {
                    // Failures before decryption go to the ProtocolError bucket, because no credential
                    // has been tried yet.
                    SharedAuthThrottle.RecordFailure(addressKey, AuthThrottleBucket.ProtocolError, peer.IsRelay);
                    HostLog.Warn($"[AuthV3] Malformed outer authResponse from peer={peer.PeerId} key={addressKey}; closing");
                    try
                    {
                        peer.ForceClose?.Invoke("malformed v3 authResponse");
                    }
                    catch
                    {
                    }
                }
                else if (!X25519.TryComputeSharedSecret(peer.Crypto.PrivateKey, clientPub, out byte[] shared) || shared == null)
                {
                    // Failed or null key agreement is counted as a protocol error and closes the
                    // peer without a reply, for the same reason as the pre-decrypt gate: there is
                    // no auth key yet.
                    SharedAuthThrottle.RecordFailure(addressKey, AuthThrottleBucket.ProtocolError, peer.IsRelay);
                    HostLog.Warn($"[AuthV3] Rejected low-order X25519 clientPublicKey from peer={peer.PeerId} key={addressKey}");
                    try
                    {
                        peer.ForceClose?.Invoke("low-order X25519 key");
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // Declared outside the try so the finally can wipe them. The null checks there
                    // cover an exception thrown before either is assigned.
                    byte[] kAuth = null;
                    byte[] innerBytes = null;
                    try
                    {
                        // Binds every challenge value the client saw plus its own public key, with
                        // protocol version 3. This same aad is passed to decryption, to every
                        // proof check, to every reject and to the session establish call. If one
                        // input differs from what the client used, those steps disagree with the
                        // client.
                        byte[] aad = AuthV3Crypto.ComputeTranscriptHash(3u, peer.Nonce, peer.Crypto.PublicKey, peer.ChallengeRequiresAccessCode, peer.ChallengeHostDeviceName, peer.ChallengeHostDeviceId, _hostIdentity.PublicKey65, peer.ChallengeIdentitySignature, clientPub);
                        // kAuth depends on the X25519 shared secret and the challenge nonce. It
                        // opens encryptedAuth and is handed to every SendV3RejectAsync call below,
                        // so rejects from here on go through it instead of a bare close.
                        kAuth = AuthV3Crypto.DeriveKAuth(shared, peer.Nonce);
                        // Decryption and parse errors are folded into innerObj == null. A wrong key, a
                        // tampered ciphertext, a non-object JSON and a JSON syntax error then all
                        // get the same reject.
                        try
                        {
                            innerBytes = AuthV3Crypto.OpenEncryptedAuth(kAuth, encryptedAuth, aad);
                            innerObj = JsonNode.Parse(innerBytes)?.AsObject();
                        }
                        catch
                        {
                            innerObj = null;
                        }
                        if (innerObj == null)
                        {
                            SharedAuthThrottle.RecordFailure(addressKey, AuthThrottleBucket.ProtocolError, peer.IsRelay);
                            HostLog.Warn($"[AuthV3] Failed to decrypt/parse encryptedAuth from peer={peer.PeerId} key={addressKey}");
                            // From this point every failure answers with a reject carrying a code
                            // and a message, rather than closing silently.
                            await SendV3RejectAsync(peer, kAuth, aad, "cryptoError", "加密认证数据校验失败", mac);
                        }
                        else
                        {
                            // A missing method becomes the empty string and ends in the
                            // unsupported-method branch. A missing requestedAccess defaults to
                            // "fullControl", and every accepting path copies this value into
                            // peer.AccessMode as given.
                            string method = innerObj["method"]?.GetValue<string>() ?? string.Empty;
                            string requestedAccess = innerObj["requestedAccess"]?.GetValue<string>() ?? "fullControl";
                            string deviceName = innerObj["deviceName"]?.GetValue<string>();
                            // Device name and platform replace the peer's values only when
                            // non-blank, trimmed. This happens before any proof check, so logs for
                            // rejected attempts already show the claimed name.
                            if (!string.IsNullOrWhiteSpace(deviceName))
                            {
                                peer.DeviceName = deviceName.Trim();
                            }
                            string platform = innerObj["platform"]?.GetValue<string>();
                            if (!string.IsNullOrWhiteSpace(platform))
                            {
                                peer.ClientPlatform = platform.Trim();
                            }
                            // Only an explicit true sets the flag; false or absent leaves the
                            // peer's current value untouched.
                            if (innerObj["capabilities"]?["supportsWallpaper"]?.GetValue<bool>() == true)
                            {
                                peer.SupportsWallpaper = true;
                            }
                            // Decoded like the outer fields: a missing, empty or non-base64 proof
                            // stays null.
                            byte[] proof = null;
                            try
                            {
                                string proofB64 = innerObj["proof"]?.GetValue<string>();
                                if (!string.IsNullOrEmpty(proofB64))
                                {
                                    proof = Convert.FromBase64String(proofB64);
                                }
                            }
                            catch (FormatException)
                            {
                            }
                            // Every method, "none" included, must carry a 32-byte proof, otherwise
                            // the attempt counts as a protocol error.
                            if (proof == null || proof.Length != 32)
                            {
                                SharedAuthThrottle.RecordFailure(addressKey, AuthThrottleBucket.ProtocolError, peer.IsRelay);
                                HostLog.Warn($"[AuthV3] Missing/invalid proof length from peer={peer.PeerId} method={method}");
                                await SendV3RejectAsync(peer, kAuth, aad, "cryptoError", "认证凭证格式无效", mac);
                            }
                            else
                            {
                                HostLog.Info($"[AuthV3] Received encrypted authResponse peer={peer.PeerId} method={method} device=\"{peer.DeviceName}\" platform={peer.ClientPlatform} key={addressKey}");
                                // The access-code, "none" and unknown methods are handled inside
                                // this block, which ends in the return below. Only "trustedDevice"
                                // falls through to the trusted-device code after it.
                                if (!(method == "trustedDevice"))
                                {
                                    if (!(method == "accessCode"))
                                    {
                                        if (!(method == "none"))
                                        {
                                            // Any method string other than the three known ones
                                            // counts as a protocol error.
                                            SharedAuthThrottle.RecordFailure(addressKey, AuthThrottleBucket.ProtocolError, peer.IsRelay);
                                            await SendV3RejectAsync(peer, kAuth, aad, "cryptoError", "不支持的认证方式", mac);
                                        }
                                        else if (peer.ChallengeRequiresAccessCode || _hostSettings.TrustedDevicesOnly)
                                        {
                                            // When both conditions hold, the trusted-devices-only
                                            // code and message take priority. No throttle failure
                                            // is recorded, because this is a policy refusal and
                                            // not a wrong credential.
                                            string code = (_hostSettings.TrustedDevicesOnly ? "trustedDevicesOnly" : "invalidAccessCode");
                                            string message = (_hostSettings.TrustedDevicesOnly ? "主机已开启「只允许已信任设备连接」" : "主机要求输入访问码");
                                            await SendV3RejectAsync(peer, kAuth, aad, code, message, mac);
                                        }
                                        else if (!AuthV3Crypto.VerifyProofConstantTime(ReadOnlySpan<byte>.Empty, aad, proof))
                                        {
                                            // For "none" the proof is checked against an empty
                                            // secret, so the client must still have derived the
                                            // same aad. A mismatch is charged to the AccessCode
                                            // bucket.
                                            SharedAuthThrottle.RecordFailure(addressKey, AuthThrottleBucket.AccessCode, peer.IsRelay);
                                            await SendV3RejectAsync(peer, kAuth, aad, "cryptoError", "认证凭证无效", mac);
                                        }
                                        else
                                        {
                                            // The session id is taken before the send. The empty
                                            // secret given to the establish call matches the empty
                                            // secret the proof was checked against.
                                            uint grantSessionId = AllocateSessionId();
                                            peer.AccessMode = requestedAccess;
                                            AuthV3GrantEstablishResult authV3GrantEstablishResult = await peer.SendV3AuthResultAndEstablishAsync(new JsonObject
                                            {
                                                ["accepted"] = true,
                                                ["grantedAccess"] = peer.AccessMode,
                                                ["sessionID"] = grantSessionId,
                                                ["hostCapabilities"] = BuildHostCapabilities(mac),
                                                ["hostInfo"] = WindowsHostInfoCollector.GetCached().ToJsonObject()
                                            }, shared, Array.Empty<byte>(), aad, grantSessionId).ConfigureAwait(continueOnCapturedContext: false);
                                            // Any status other than Succeeded ends the attempt: a
                                            // reject for EstablishFailed, a scheduled close for
                                            // anything else.
                                            if (authV3GrantEstablishResult.Status != AuthV3GrantEstablishStatus.Succeeded)
                                            {
                                                HostLog.Warn($"[AuthV3] method=none establish/send aborted peer={peer.PeerId} status={authV3GrantEstablishResult.Status}: {authV3GrantEstablishResult.Exception?.Message ?? "disposed"}");
                                                // Only EstablishFailed still has a usable channel for
                                                // an encrypted reject. Any other non-success status
                                                // means the send failed or the peer was disposed, so
                                                // the peer is closed instead.
                                                if (authV3GrantEstablishResult.Status == AuthV3GrantEstablishStatus.EstablishFailed)
                                                {
                                                    await SendV3RejectAsync(peer, kAuth, aad, "cryptoError", "会话密钥协商失败", mac);
                                                }
                                                else
                                                {
                                                    // The close reason carries the status name, for
                                                    // example "auth_" followed by the status.
                                                    SchedulePeerClose(peer, $"auth_{authV3GrantEstablishResult.Status}");
                                                }
                                            }
                                            else
                                            {
                                                // Success is recorded in the AccessCode bucket, the
                                                // same bucket that takes failed "none" proofs.
                                                SharedAuthThrottle.RecordSuccess(addressKey, AuthThrottleBucket.AccessCode);
                                                PublishRuntimeStatus(true);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Trusted-devices-only mode refuses access codes before
                                        // any throttle lookup or proof check, and records no
                                        // failure.
                                        if (_hostSettings.TrustedDevicesOnly)
                                        {
                                            HostLog.Warn("[AuthV3] Rejected accessCode peer=" + peer.PeerId + ": trustedDevicesOnly enabled");
                                            await SendV3RejectAsync(peer, kAuth, aad, "trustedDevicesOnly", "主机已开启「只允许已信任设备连接」", mac);
                                        }
                                        else
                                        {
                                            // This only reads the AccessCode bucket's remaining
                                            // wait; failures are added separately when a proof is
                                            // rejected. The wait is also sent to the client as the
                                            // reject's extra argument.
                                            int? accessCodeRetryAfter = SharedAuthThrottle.RetryAfterSeconds(addressKey, AuthThrottleBucket.AccessCode);
                                            if (accessCodeRetryAfter.HasValue)
                                            {
                                                string reason = AuthThrottle.FormatThrottleReason(accessCodeRetryAfter.Value);
                                                HostLog.Warn($"[AuthV3] Bucket A throttled peer={peer.PeerId} key={addressKey} ({accessCodeRetryAfter.Value}s left)");
                                                await SendV3RejectAsync(peer, kAuth, aad, "throttled", reason, mac, accessCodeRetryAfter.Value);
                                            }
                                            else
                                            {
                                            // A blank or whitespace-only configured code maps to
                                            // an empty array, and the check below rejects that
                                            // without calling the verifier. So the access-code
                                            // method cannot succeed while no code is set.
                                            byte[] expected = (string.IsNullOrWhiteSpace(opts.AccessCode) ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(opts.AccessCode));
                                            // expected is zeroed in finally. When the code is
                                            // blank it is the shared Array.Empty instance, which
                                            // has no bytes to clear.
                                            try
                                            {
                                                // Short-circuits on an empty expected value.
                                                // Otherwise the proof is compared in constant time
                                                // against one computed from the code bytes and the
                                                // aad.
                                                if (expected.Length == 0 || !AuthV3Crypto.VerifyProofConstantTime(expected, aad, proof))
                                                {
                                                    SharedAuthThrottle.RecordFailure(addressKey, AuthThrottleBucket.AccessCode, peer.IsRelay);
                                                    HostLog.Warn($"[AuthV3] Rejected accessCode peer={peer.PeerId} device=\"{peer.DeviceName}\" key={addressKey} relay={peer.IsRelay}");
                                                    await SendV3RejectAsync(peer, kAuth, aad, "invalidAccessCode", "访问码错误，请核对 Host 端访问码", mac);
                                                }
                                                else
                                                {
                                                    // Optional. It is passed unchanged to the establish
                                                    // call together with the trusted-device store.
                                                    string replacesId = innerObj["replacesTrustedDeviceID"]?.GetValue<string>();
                                                    uint sessionId = AllocateSessionId();
                                                    peer.AccessMode = requestedAccess;
                                                        // Unlike the other paths, this call also receives
                                                        // the store, a flag allowing a grant only when the
                                                        // challenge required an access code and a store
                                                        // exists, and a callback. The callback records the
                                                        // committed grant's device id on the peer and runs
                                                        // OnTrustedDeviceGrantCommitted.
                                                        var sendResult = await peer.SendV3AuthResultAndEstablishAsync(new JsonObject
                                                    {
                                                        ["accepted"] = true,
                                                        ["grantedAccess"] = peer.AccessMode,
                                                        ["sessionID"] = sessionId,
                                                        ["hostCapabilities"] = BuildHostCapabilities(mac),
                                                        ["hostInfo"] = WindowsHostInfoCollector.GetCached().ToJsonObject()
                                                    }, shared, expected, aad, sessionId, _trustedDeviceStore, peer.ChallengeRequiresAccessCode && _trustedDeviceStore != null, replacesId, delegate(TrustedDeviceGrant g)
                                                    {
                                                        peer.AuthenticatedTrustedDeviceId = g.TrustedDeviceID;
                                                        OnTrustedDeviceGrantCommitted(peer, g);
                                                    }).ConfigureAwait(continueOnCapturedContext: false);
                                                    // Checked before the general non-success case, so
                                                    // reaching the grant limit gets its own reject. The
                                                    // fallback code and message are used only when the
                                                    // result provides none.
                                                    if (sendResult.Status == AuthV3GrantEstablishStatus.GrantLimitReached)
                                                    {
                                                        HostLog.Warn("[AuthV3] Rejected pairing for peer=" + peer.PeerId + ": " + sendResult.ErrorCode);
                                                        await SendV3RejectAsync(peer, kAuth, aad, sendResult.ErrorCode ?? "trustedDeviceLimitReached", sendResult.ErrorReason ?? "主机已信任设备已达上限（64 台），请在主机设置中撤销不再使用的设备后再试", mac);
                                                    }
                                                    else if (sendResult.Status != AuthV3GrantEstablishStatus.Succeeded)
                                                    {
                                                        HostLog.Warn($"[AuthV3] accessCode establish/send aborted peer={peer.PeerId} status={sendResult.Status} (no orphan grant persisted): {sendResult.Exception?.Message ?? "disposed"}");
                                                        if (sendResult.Status == AuthV3GrantEstablishStatus.EstablishFailed)
                                                        {
                                                            await SendV3RejectAsync(peer, kAuth, aad, "cryptoError", "会话密钥协商失败", mac);
                                                        }
                                                        else
                                                        {
                                                            // As on the other paths, only EstablishFailed is
                                                            // answered with a reject; every other failure
                                                            // schedules a close.
                                                            SchedulePeerClose(peer, $"auth_{sendResult.Status}");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Recorded in the AccessCode bucket, the same bucket
                                                        // the failed proof above counts against.
                                                        SharedAuthThrottle.RecordSuccess(addressKey, AuthThrottleBucket.AccessCode);
                                                        HostLog.Info($"[AuthV3] Accepted accessCode peer={peer.PeerId} sessionID={sessionId} grantedAccess={peer.AccessMode}");
                                                        PublishRuntimeStatus(true);
                                                    }
                                                }
                                            }
                                            finally
                                            {
                                                CryptographicOperations.ZeroMemory(expected);
                                            }
                                            }
                                        }
                                    }
                                    // Ends the non-trusted-device methods so none of them reaches
                                    // the trusted-device code below.
                                    return;
                                }

                                // The TrustedDevice bucket is checked separately from the
                                // AccessCode bucket. As with access codes, this only reads the
                                // wait, and failures are recorded below.
                                int? trustedDeviceRetryAfter = SharedAuthThrottle.RetryAfterSeconds(addressKey, AuthThrottleBucket.TrustedDevice);
                                if (trustedDeviceRetryAfter.HasValue)
                                {
                                    string reason = AuthThrottle.FormatThrottleReason(trustedDeviceRetryAfter.Value);
                                    HostLog.Warn($"[AuthV3] Bucket B throttled peer={peer.PeerId} key={addressKey} ({trustedDeviceRetryAfter.Value}s left)");
                                    await SendV3RejectAsync(peer, kAuth, aad, "throttled", reason, mac, trustedDeviceRetryAfter.Value);
                                    return;
                                }
                                // May be null. It is passed as is, and the store lookup decides
                                // the outcome.
                                string trustedDeviceID = innerObj["trustedDeviceID"]?.GetValue<string>();
                                // A missing store, a failed verification and a null stored secret
                                // all give the same "revoked" reject and the same
                                // TrustedDevice-bucket failure.
                                if (_trustedDeviceStore == null || !_trustedDeviceStore.TryVerifyAndTouch(trustedDeviceID, aad, proof, out byte[] storedSecret, out var matchedRecord, null) || storedSecret == null)
                                {
                                    SharedAuthThrottle.RecordFailure(addressKey, AuthThrottleBucket.TrustedDevice, peer.IsRelay);
                                    HostLog.Warn($"[AuthV3] Rejected trustedDevice peer={peer.PeerId} device=\"{peer.DeviceName}\" key={addressKey}: unknown or revoked");
                                    await SendV3RejectAsync(peer, kAuth, aad, "trustedDeviceRevoked", "此设备已被主机撤销信任，请重新输入访问码", mac);
                                }
                                else
                                {
                                    // The try makes sure the stored secret is wiped after the
                                    // establish call, whatever its outcome.
                                    try
                                    {
                                        uint sessionId = AllocateSessionId();
                                        peer.AccessMode = requestedAccess;
                                        // Set before the send so it is in place during
                                        // establishment. It is cleared again below if
                                        // establishment does not succeed.
                                        peer.AuthenticatedTrustedDeviceId = trustedDeviceID;
                                        // Passes the stored per-device secret instead of the
                                        // access code, and no store, grant flag or callback, so
                                        // this path creates no new grant.
                                        var sendResult = await peer.SendV3AuthResultAndEstablishAsync(new JsonObject
                                        {
                                            ["accepted"] = true,
                                            ["grantedAccess"] = peer.AccessMode,
                                            ["sessionID"] = sessionId,
                                            ["hostCapabilities"] = BuildHostCapabilities(mac),
                                            ["hostInfo"] = WindowsHostInfoCollector.GetCached().ToJsonObject()
                                        }, shared, storedSecret, aad, sessionId).ConfigureAwait(continueOnCapturedContext: false);
                                        if (sendResult.Status != AuthV3GrantEstablishStatus.Succeeded)
                                        {
                                            // Undoes the earlier assignment so a failed attempt
                                            // leaves no authenticated device id on the peer.
                                            peer.AuthenticatedTrustedDeviceId = null;
                                            HostLog.Warn($"[AuthV3] trustedDevice establish/send aborted peer={peer.PeerId} status={sendResult.Status}: {sendResult.Exception?.Message ?? "disposed"}");
                                            if (sendResult.Status == AuthV3GrantEstablishStatus.EstablishFailed)
                                            {
                                                await SendV3RejectAsync(peer, kAuth, aad, "cryptoError", "会话密钥协商失败", mac);
                                            }
                                            else
                                            {
                                                SchedulePeerClose(peer, $"auth_{sendResult.Status}");
                                            }
                                        }
                                        else
                                        {
                                            SharedAuthThrottle.RecordSuccess(addressKey, AuthThrottleBucket.TrustedDevice);
                                            // Logs the name from the matched store record when
                                            // there is one, otherwise the name the client claimed.
                                            HostLog.Info($"[AuthV3] Accepted trustedDevice peer={peer.PeerId} device=\"{matchedRecord?.DeviceName ?? peer.DeviceName}\" sessionID={sessionId}");
                                            PublishRuntimeStatus(true);
                                        }
                                    }
                                    finally
                                    {
                                        CryptographicOperations.ZeroMemory(storedSecret);
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // shared is known to be non-null here because the key-agreement check
                        // before this try rejects a null result, so it is wiped on every path that
                        // reached decryption.
                        CryptographicOperations.ZeroMemory(shared);
                        if (kAuth != null)
                        {
                            CryptographicOperations.ZeroMemory(kAuth);
                        }
                        if (innerBytes != null)
                        {
                            CryptographicOperations.ZeroMemory(innerBytes);
                        }
                    }
                }
            }
        }
    }
}
