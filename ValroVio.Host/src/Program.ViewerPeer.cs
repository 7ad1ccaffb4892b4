/*
 * Holds one viewer peer's connection state and the code that moves it into and out of v3
 * authentication. Both v3 auth sends take the same one-slot semaphore, so an authResult and an
 * authRejected for one peer never go out interleaved. The pairing transaction gets callbacks that
 * commit or roll back the peer's auth fields, a disposed check and the raw control sender. Dispose
 * runs once, stops inbound work and tears down transport state, and delays disposing Crypto and
 * the token source while the inbound worker is still running. Two records group the fields of an
 * input work item and of an encoded frame.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ValroVio.Protocol;

namespace ValroVio.Host
{
    public static partial class Program
    {
        /// <summary>Per-peer connection state.</summary>
        private sealed partial class ViewerPeer : IDisposable
        {
            public string DeviceName = "Remote Controller";
            public string ClientPlatform = "unknown";
            public string ChallengeHostDeviceName = string.Empty;
            public string ChallengeHostDeviceId = string.Empty;
            public bool ChallengeRequiresAccessCode = true;
            public string? RemoteDescription = string.Empty;
            public string DirectUdpLinkLabel = "Relay";
            /// <summary>
            /// Defaults ask for 12,000,000 bits per second, that is 12 Mbit/s, at 60 frames per
            /// second.
            /// </summary>
            public int RequestedBitrate = 12_000_000;
            public int RequestedFps = 60;
            public FileTransferManager FileTransfer = new(null, ActiveUserTransferStoragePolicy.Shared);
            public volatile string LastBweAdjustReason = "init";
            public string AccessMode = "fullControl";
            public uint ActiveDisplayID = 1;
            public bool WantsAudio = true;     // per-viewer opt-in
            public readonly PeerStartStreamPrivacyGate PrivacyOnConnectGate = new();
            public HostPeerClipboardState ClipboardState = new();
            /// <summary>
            /// TickCount64 counts milliseconds since system start and never goes backwards, so this
            /// is a monotonic stamp, not a wall-clock time; it starts at the moment the peer object
            /// is built.
            /// </summary>
            public long LastSeenMs = Environment.TickCount64;

            // WebRTC packetizer.
            public VideoPacketizer WebRtcPacketizer = new(16000);
            public InputEventDeduplicator InputDedup = new();

            // Inbound work is serialized through one single-reader queue per peer.
            private readonly Channel<Func<Task>> _inboundQueue = Channel.CreateUnbounded<Func<Task>>(new UnboundedChannelOptions
            {
                SingleReader = true, SingleWriter = false,
            });

            /// <summary>Serializes the v3 authResult / authRejected control sends.</summary>
            private readonly SemaphoreSlim _controlSendLock = new(1, 1);

            /// <summary>
            /// Disposed in Dispose together with the other per-peer resources.
            /// </summary>
            private readonly PriorityControlSendQueue _prioritySendQueue = new();

            // Cancelled on Dispose.
            private readonly CancellationTokenSource _peerCts = new();

            /// <summary>Runs the v3 pairing transaction under the per-peer send lock.</summary>
            public async Task<AuthV3GrantEstablishResult> SendV3AuthResultAndEstablishAsync(
                JsonObject authResultPayload,
                byte[] sharedSecret,
                byte[] secret,
                byte[] transcriptHash,
                uint sid,
                HostTrustedDeviceStore? trustedDeviceStore = null,
                bool issueTrustedDeviceGrant = false,
                string? replacesTrustedDeviceId = null,
                Action<TrustedDeviceGrant>? onGrantCommitted = null)
            {
                // No cancellation token is passed, so this call waits as long as another auth send
                // holds the lock.
                await _controlSendLock.WaitAsync();
                try
                {
                    // Captured before the transaction so the rollback callback can restore the
                    // trusted id that was in place before this attempt.
                    string? previousTrustedId = AuthenticatedTrustedDeviceId;
                    return await AuthV3PairingTransaction.ExecuteAsync(
                        Crypto, sharedSecret, Nonce, secret, transcriptHash, sid, authResultPayload,
                        () => Volatile.Read(ref _disposed) != 0,
                        issuedTrustedId =>
                        {
                            // Commit callback: sets the session id, switches control to encrypted
                            // and marks the peer authenticated, then cancels any pending
                            // disconnect lock.
                            SessionID = sid;
                            EncryptedControl = true;
                            Authenticated = true;
                            DisconnectLockCoordinator.CancelPendingLock("viewer " + PeerId + " authenticated (v3)", HostLog.Info);
                            // When no trusted id was issued, the earlier value is kept instead of
                            // being cleared.
                            if (issuedTrustedId != null)
                                AuthenticatedTrustedDeviceId = issuedTrustedId;
                            // The 32-byte kAuth copy is zeroed in finally whether the copy fails,
                            // the handler runs or the handler throws. A throwing handler is
                            // swallowed so the commit still completes.
                            var kAuth = new byte[32];
                            try
                            {
                                if (Crypto.TryCopyP2PAuthKey(kAuth))
                                    OnAuthEstablished?.Invoke(3, kAuth);
                            }
                            catch { }
                            finally
                            {
                                CryptographicOperations.ZeroMemory(kAuth);
                            }
                        },
                        () =>
                        {
                            // Rollback callback: undoes each field the commit callback set,
                            // including the trusted id captured earlier.
                            Authenticated = false;
                            EncryptedControl = false;
                            SessionID = 0;
                            AuthenticatedTrustedDeviceId = previousTrustedId;
                        },
                        SendRawControlAsync,
                        trustedDeviceStore,
                        issueTrustedDeviceGrant,
                        DeviceName,
                        ClientPlatform,
                        replacesTrustedDeviceId,
                        onGrantCommitted);
                }
                finally
                {
                    // Released in finally so a throwing transaction doesn't leave the lock held
                    // and block every later auth send.
                    _controlSendLock.Release();
                }
            }

            /// <summary>Wrong access code after the host committed v3: seals the rejected authResult under kAuth
            /// and sends it as authRejected.</summary>
            public async Task SendV3AuthRejectedAsync(byte[] kAuth, byte[] transcriptHash, JsonObject authResultPayload)
            {
                await _controlSendLock.WaitAsync();
                try
                {
                    // After disposal this returns quietly and sends nothing.
                    if (Volatile.Read(ref _disposed) != 0)
                        return;
                    // The plaintext JSON bytes are zeroed once sealing is done, even when sealing
                    // throws.
                    var resultInner = Encoding.UTF8.GetBytes(authResultPayload.ToJsonString());
                    byte[] sealed_;
                    try
                    {
                        sealed_ = AuthV3Crypto.SealAuthRejected(kAuth, resultInner, transcriptHash);
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(resultInner);
                    }
                    // The sealed bytes are Base64-encoded into the encryptedResult field of an
                    // authRejected control message.
                    var rejJson = ValroVioConstants.BuildControlJson("authRejected", new JsonObject { ["encryptedResult"] = Convert.ToBase64String(sealed_) });
                    await SendRawControlAsync(rejJson);
                }
                finally
                {
                    _controlSendLock.Release();
                }
            }

            public void Dispose()
            {
                // Writer-side idempotence: only one thread wins the compare-and-exchange. Later calls return
                // so CancellationTokenSource.Dispose and queue/session teardown run at most once.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                    return;

                _inboundQueue.Writer.TryComplete();
                // Each teardown step has its own try, so one failure doesn't skip the steps after
                // it.
                try { _peerCts.Cancel(); } catch { }
                try { _prioritySendQueue.Dispose(); } catch { }
                try { FileTransfer.Dispose(); } catch { }
                try { ClipboardState.Dispose(); } catch { }

                // Setting the fields to null after disposing them means later reads find no
                // transport instead of a disposed one.
                WebRtcPeer?.Dispose(); WebRtcPeer = null;
                LanUdpTracker?.Dispose(); LanUdpTracker = null;
                ValidatedLanUdpEndPoint = null;

                // Crypto and the token source may still be in use by a running inbound worker.
                // They are disposed at once only when there is no worker or it has already
                // finished.
                var worker = _inboundWorker;
                if (worker == null || worker.IsCompleted)
                {
                    try { Crypto.Dispose(); } catch { }
                    try { _peerCts.Dispose(); } catch { }
                }
                else
                {
                    // Otherwise disposal waits for the worker to end. The continuation runs on the
                    // default scheduler, and the returned task is discarded.
                    _ = worker.ContinueWith(_ =>
                    {
                        try { Crypto.Dispose(); } catch { }
                        try { _peerCts.Dispose(); } catch { }
                    }, TaskScheduler.Default);
                }
            }
        }

        /// <summary>
        /// DoneSignal defaults to null, so an item can be built without a wait handle.
        /// </summary>
        private sealed record InputWorkItem(
            InputWorkKind Kind,
            JsonObject EventObj,
            uint ActiveDisplayId,
            string CommandAction,
            string CommandPath,
            string AllowedRoot,
            ManualResetEventSlim? DoneSignal = null);

        /// <summary>
        /// Keeps the encoded size and the captured size as separate fields, together with the frame
        /// id, target frame rate and an HDR10 flag.
        /// </summary>
        private sealed record EncodedFanOutFrame(
            EncodedWinFrame Encoded,
            uint FrameId,
            int EncWidth,
            int EncHeight,
            int CapWidth,
            int CapHeight,
            int TargetFps,
            bool IsHdr10);
    }
}
