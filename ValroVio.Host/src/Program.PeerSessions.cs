/*
 * Handles host-side session plumbing: sending and receiving media and control for LAN and relay
 * viewers, WebRTC signalling callbacks, worker-thread shutdown, and a local named-pipe command
 * channel. LAN peers pick UDP or a base64 "mediaTunnel" control message based on the auth version.
 * Relay peers are created from relay envelopes as ViewerPeer objects whose send delegates try a
 * direct P2P datagram first and fall back to relay envelopes. Relay peers are kept in RelayPeers
 * by full session token and in ActiveViewers by PeerId. The pipe handler reads one JSON request
 * line, changes the shared _hostSettings, trusted-device store and live viewers, then writes one
 * response.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ValroVio.Protocol;

namespace ValroVio.Host;

public static partial class Program
{
    // ===========================================================================
    //  LAN PEER
    // ===========================================================================
    private sealed partial class LanPeerSession
    {
        /// <summary>
        /// Drops the datagram when there is no peerRef. With auth version 3 it uses the LAN UDP
        /// server only if the tunnel is off and a validated endpoint exists; otherwise it
        /// base64-encodes the datagram into a "mediaTunnel" control message. Older auth versions
        /// send through the legacy UDP sender instead.
        /// </summary>
        internal async Task SendMediaDatagramAsync(byte[] datagram)
        {
            if (peerRef == null)
            {
                return;
            }

            if (peerRef.Crypto.AuthVersion == 3)
            {
                // The validated endpoint is read once into a local, so the null check and the send
                // use the same value.
                IPEndPoint? lanEndPoint = peerRef.ValidatedLanUdpEndPoint;
                if (!useTcpTunnel && lanUdpServer != null && lanEndPoint != null)
                {
                    await lanUdpServer.SendAsync(datagram, datagram.Length, lanEndPoint);
                }
                else
                {
                    await peerRef.SendControlAsync("mediaTunnel", Convert.ToBase64String(datagram));
                }
                return;
            }

            // The destination is built on each call from remoteIp and peerMediaPort, so a port set
            // by SetPeerMediaPort takes effect on the next datagram.
            if (!useTcpTunnel && remoteIp != null)
            {
                await legacyUdpSender.SendAsync(datagram, datagram.Length, new IPEndPoint(remoteIp, peerMediaPort));
            }
            else
            {
                await peerRef.SendControlAsync("mediaTunnel", Convert.ToBase64String(datagram));
            }
        }

        /// <summary>
        /// Installs a return-routability tracker only for auth version 3 with a key of exactly 32
        /// bytes; any other combination leaves the peer untouched. Any earlier tracker is disposed
        /// before being replaced, so a repeated call swaps it rather than keeping two.
        /// </summary>
        internal void OnAuthEstablished(int authVer, byte[]? kP2p)
        {
            if (authVer == 3 && kP2p != null && kP2p.Length == 32)
            {
                peer.IsTcpMedia = true;
                peer.LanUdpTracker?.Dispose();
                peer.LanUdpTracker = new P2PReturnRoutabilityTracker(
                    P2PSenderRole.Host,
                    P2PAuthV3.ComputeLanContextId(peer.SessionID),
                    kP2p);
            }
        }

        internal void ForceClose(string reason)
        {
            // ??= keeps the first reason recorded, so a later ForceClose cannot overwrite why the
            // session ended.
            peer.DisconnectReason ??= reason;
            HostLog.Info("[LAN] ForceClose peer=" + peer.PeerId + " reason=" + reason);
            try
            {
                // Any exception from Close is swallowed, so callers never see a failure from
                // closing.
                client.Close();
            }
            catch
            {
            }
        }

        internal void SetPeerMediaPort(int port)
        {
            peerMediaPort = port;
        }

        /// <summary>
        /// No method here sets useTcpTunnel back to false, so once switched, SendMediaDatagramAsync
        /// keeps taking the control-message branch.
        /// </summary>
        internal void SwitchToTcpTunnel()
        {
            useTcpTunnel = true;
            peer.IsTcpMedia = true;
        }
    }

    // ===========================================================================
    //  RELAY SESSION
    // ===========================================================================
    private sealed class RelaySessionState
    {
        /// <summary>
        /// Fields initialised with null! must be assigned before any handler runs; HandleEnvelope
        /// and the callbacks dereference Relay, ActiveP2p, Opts and Displays without null checks.
        /// </summary>
        public RelayConnection Relay = null!;
        public RelayP2PRoomManager ActiveP2p = null!;
        public CancellationTokenSource KeepAliveCts = null!;
        /// <summary>
        /// Keyed by the full relay session token. The same peer is also stored in ActiveViewers
        /// under its shorter PeerId.
        /// </summary>
        public ConcurrentDictionary<string, ViewerPeer> RelayPeers = new();
        public List<WinDisplayInfo> Displays = null!;
        public HostOptions Opts = null!;
        public CancellationToken Ct;
        public string Mac = "";
        /// <summary>
        /// Set to true on the "registered" envelope; nothing in this class resets it.
        /// </summary>
        public bool RelayRegistered;

        /// <summary>
        /// Ignores unknown tokens. The tier is kept only for direct UDP; for example,
        /// isDirectUdp=false with tier=2 stores DirectUdpTier 0 and IsTcpMedia true.
        /// LoggedFirstVideoFrame is reset so the first frame on the new path is logged again. After
        /// streaming parameters are recomputed, an authenticated, streaming peer gets a keyframe
        /// request so the new path starts from a full frame.
        /// </summary>
        internal void OnTransportPathChanged(string tok, bool isDirectUdp, string linkLabel, int tier, IPEndPoint? remoteEp)
        {
            if (!RelayPeers.TryGetValue(tok, out var peer))
            {
                return;
            }

            peer.IsDirectUdpActive = isDirectUdp;
            peer.DirectUdpTier = isDirectUdp ? tier : 0;
            peer.IsTcpMedia = !isDirectUdp;
            peer.DirectUdpLinkLabel = linkLabel;
            peer.LoggedFirstVideoFrame = false;
            HostLog.Info("[Transport] Viewer peer=" + peer.PeerId + " path=" +
                (isDirectUdp ? $"directUDP ({linkLabel}, tier={tier}) remote={remoteEp}" : "relayTCP"));
            OnViewerTransportPathChanged(peer, isDirectUdp, tier);
            RecomputeStreamingParametersForActiveViewers();
            if (peer.Authenticated && peer.Streaming)
            {
                SharedEncoder.RequestKeyframe(true);
            }
        }

        /// <summary>
        /// Fast-control datagrams for tokens not in RelayPeers are dropped silently.
        /// </summary>
        internal void OnFastControlDatagram(string tok, byte[] rawSc, Action<byte[]> sendReply)
        {
            if (!RelayPeers.TryGetValue(tok, out var peer))
            {
                return;
            }
            HandleIncomingFastControlDatagram(peer, rawSc, sendReply, Displays);
        }

        /// <summary>
        /// Reverse media for an unknown token is dropped silently, as in the fast-control path.
        /// </summary>
        internal void OnReverseMedia(string tok, byte[] rawMedia)
        {
            if (!RelayPeers.TryGetValue(tok, out var peer))
            {
                return;
            }
            HandleIncomingReverseMedia(peer, rawMedia);
        }

        /// <summary>
        /// Returns without sending when the relay is closed. The send uses KeepAliveCts.Token, so
        /// cancelling the keep-alive source also cancels candidate sends in flight.
        /// </summary>
        internal async Task SendLocalCandidateAsync(string tok, string host, int port, bool isReflexive)
        {
            if (!Relay.IsOpen)
            {
                return;
            }

            await Relay.SendEnvelopeAsync(new JsonObject
            {
                ["type"] = "peerCandidate",
                ["sessionToken"] = tok,
                ["endpoint"] = new JsonObject
                {
                    ["host"] = host,
                    ["port"] = port,
                    ["isReflexive"] = isReflexive,
                },
            }, KeepAliveCts.Token, false);
        }

        /// <summary>
        /// Waits 20 seconds before each keep-alive, so the first one goes out 20 seconds after
        /// start. The loop ends on cancellation (Delay throws), on any send failure, or once the
        /// relay reports closed.
        /// </summary>
        internal async Task KeepAliveLoopAsync()
        {
            while (!KeepAliveCts.IsCancellationRequested && Relay.IsOpen)
            {
                try
                {
                    await Task.Delay(20000, KeepAliveCts.Token);
                }
                catch
                {
                    break;
                }

                try
                {
                    await Relay.SendKeepAliveAsync(KeepAliveCts.Token);
                }
                catch
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Dispatches on the envelope's "type"; unknown types fall through and are ignored. All
        /// work is done synchronously or queued on a peer's inbound worker, so the returned task is
        /// always already complete.
        /// </summary>
        internal Task HandleEnvelope(JsonObject env)
        {
            string? type = env["type"]?.GetValue<string>();

            if (type == "registered")
            {
                string? deviceId = env["deviceID"]?.GetValue<string>();
                string? ownerToken = env["ownerToken"]?.GetValue<string>();
                // Falls back to port 9503 when the envelope has no udpRelayPort.
                int udpRelayPort = env["udpRelayPort"]?.GetValue<int>() ?? 9503;
                ActiveP2p.SetRelayUdpPort(udpRelayPort);
                RelayRegistered = true;

                bool settingsChanged = false;
                // Settings are saved only when DeviceID or OwnerToken actually differ from the
                // stored values. A blank deviceID leaves Opts.DeviceID and the active ID
                // unchanged.
                if (!string.IsNullOrWhiteSpace(deviceId))
                {
                    Opts.DeviceID = deviceId;
                    _activeDeviceId = deviceId;
                    if (_hostSettings.DeviceID != deviceId)
                    {
                        _hostSettings.DeviceID = deviceId;
                        settingsChanged = true;
                    }
                }
                if (!string.IsNullOrWhiteSpace(ownerToken) && _hostSettings.OwnerToken != ownerToken)
                {
                    _hostSettings.OwnerToken = ownerToken;
                    settingsChanged = true;
                }
                if (settingsChanged)
                {
                    SaveActiveHostSettings();
                }

                PublishRuntimeStatus(true);
                HostLog.Info($"[Relay] Registered ({Relay.Endpoint?.Mode}) Device ID: {Opts.DeviceID} udpRelayPort={udpRelayPort}");
            }
            else if (type == "peerJoined")
            {
                string? token = env["sessionToken"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(token))
                {
                    HostLog.Warn("[Relay] Received peerJoined without sessionToken; ignoring");
                    return Task.CompletedTask;
                }

                string peerName = env["peerName"]?.GetValue<string>() ?? "Remote Controller";
                // A second peerJoined for a live token first closes the existing peer with reason
                // "replaced". The new ViewerPeer is then stored under the same token.
                if (RelayPeers.ContainsKey(token))
                {
                    CloseRelayPeer(Relay, ActiveP2p, RelayPeers, token, "replaced", false, Ct);
                }

                string relayLabel = Relay.Endpoint?.NormalizedUrl ?? Opts.RelayUrl ?? "relay";
                // The description uses the first 6 characters of the token and PeerId uses the
                // first 8. Math.Min keeps short tokens whole; for example, the token "abc" gives
                // PeerId "abc" and the suffix "#abc".
                string tokenPrefix = token.Substring(0, Math.Min(6, token.Length));

                var peer = new ViewerPeer
                {
                    PeerId = token.Substring(0, Math.Min(8, token.Length)),
                    RemoteDescription = relayLabel + "#" + tokenPrefix,
                    IsRelay = true,
                    RelaySessionToken = token,
                    Crypto = new CryptoSession("controlled"),
                    Nonce = RandomNumberGenerator.GetBytes(32),
                    SendRawControlAsync = raw => Relay.SendEnvelopeAsync(new JsonObject
                    {
                        ["type"] = "controlData",
                        ["sessionToken"] = token,
                        ["payload"] = Convert.ToBase64String(raw),
                    }, Ct, false),
                    SendMediaDatagramAsync = dg =>
                    {
                        // Media goes direct first. Only when TrySendDirectDatagram returns false
                        // is the datagram wrapped as a base64 "mediaData" envelope over the relay.
                        if (ActiveP2p.TrySendDirectDatagram(token, dg))
                        {
                            return Task.CompletedTask;
                        }
                        return Relay.SendEnvelopeAsync(new JsonObject
                        {
                            ["type"] = "mediaData",
                            ["sessionToken"] = token,
                            ["payload"] = Convert.ToBase64String(dg),
                        }, Ct, false);
                    },
                };
                // A new relay peer starts flagged as TCP media; OnTransportPathChanged clears the
                // flag once a direct UDP path is reported.
                peer.IsTcpMedia = true;
                peer.DeviceName = peerName;
                // Requires at least one display; an empty Displays list would throw here.
                peer.ActiveDisplayID = Displays[0].DisplayID;
                peer.SendMediaBatchAsync = batch => Relay.SendMediaBatchAsync(token, batch, Ct);
                peer.TrySendFastControl = scDatagram => ActiveP2p.TrySendDirectDatagram(token, scDatagram);
                // Closes pass true here, while the "replaced" and peerDisconnected paths pass
                // false for the same parameter.
                peer.ForceClose = reason => CloseRelayPeer(Relay, ActiveP2p, RelayPeers, token, reason, true, Ct);
                peer.DemoteWanToRelay = reason => ActiveP2p.DemoteWanToRelay(token, 60, reason);
                // A null key is passed on as an empty array, so BindSessionAuth always receives a
                // non-null buffer.
                peer.OnAuthEstablished = (authVer, kP2p) =>
                    ActiveP2p.BindSessionAuth(token, authVer, kP2p ?? Array.Empty<byte>());

                // The peer is registered in both maps before its worker starts and the room opens,
                // so envelopes for this token that arrive afterwards find it.
                RelayPeers[token] = peer;
                ActiveViewers[peer.PeerId] = peer;
                HostLog.Info($"[Relay] peerJoined peer={peer.PeerId} token={ShortToken(token)} peerName=\"{peer.DeviceName}\"");
                peer.StartInboundWorker("Relay", Ct);
                // The auth challenge is enqueued before any controlData for this token can be
                // enqueued on the same worker.
                peer.EnqueueInbound(() => SendAuthChallengeAsync(peer, Opts, Mac));
                ActiveP2p.OpenRoom(token, peer.PeerId, Relay.Endpoint?.Host, null);
            }
            else if (type == "peerCandidate")
            {
                string? token = env["sessionToken"]?.GetValue<string>();
                JsonObject? endpoint = env["endpoint"]?.AsObject();
                string? host = endpoint?["host"]?.GetValue<string>();
                int port = endpoint?["port"]?.GetValue<int>() ?? 0;
                bool isReflexive = endpoint?["isReflexive"]?.GetValue<bool>() ?? false;
                // A candidate is used only with a non-blank token, a non-blank host and a positive
                // port. A missing port becomes 0 and the candidate is dropped silently.
                if (!string.IsNullOrWhiteSpace(token) && !string.IsNullOrWhiteSpace(host) && port > 0)
                {
                    ActiveP2p.HandleRemoteCandidate(token, host, port, isReflexive);
                }
            }
            else if (type == "controlData")
            {
                string? token = env["sessionToken"]?.GetValue<string>();
                string? payload = env["payload"]?.GetValue<string>();
                // Base64 is decoded here, before queuing, so a malformed payload is logged and
                // dropped without reaching the inbound worker. The frame itself is handled on that
                // worker.
                if (token != null && payload != null && RelayPeers.TryGetValue(token, out var peer))
                {
                    byte[] rawFrame;
                    try
                    {
                        rawFrame = Convert.FromBase64String(payload);
                    }
                    catch (FormatException ex)
                    {
                        HostLog.Warn("[Relay] Invalid base64 controlData for peer=" + peer.PeerId + ": " + ex.Message);
                        return Task.CompletedTask;
                    }
                    peer.EnqueueInbound(() => HandleViewerSecureFrameAsync(peer, rawFrame, Displays, null, null, Opts, Mac));
                }
                else if (token != null)
                {
                    // Known-token failures are handled above; a null token is dropped without a
                    // log line.
                    HostLog.Warn("[Relay] Dropping controlData for unknown token=" + ShortToken(token));
                }
            }
            else if (type == "mediaData")
            {
                string? token = env["sessionToken"]?.GetValue<string>();
                string? payload = env["payload"]?.GetValue<string>();
                // Reverse media is handled inline rather than queued. Unknown or missing tokens
                // are dropped without logging.
                if (token != null && payload != null && RelayPeers.TryGetValue(token, out var peer))
                {
                    try
                    {
                        byte[] rawMedia = Convert.FromBase64String(payload);
                        HandleIncomingReverseMedia(peer, rawMedia);
                    }
                    catch (FormatException ex)
                    {
                        HostLog.Warn("[Relay] Invalid base64 mediaData for peer=" + peer.PeerId + ": " + ex.Message);
                    }
                }
            }
            else if (type == "peerDisconnected")
            {
                string? token = env["sessionToken"]?.GetValue<string>();
                // The reason defaults to "peer disconnected" when the relay omits it; a null token
                // is logged but closes nothing.
                string reason = env["reason"]?.GetValue<string>() ?? "peer disconnected";
                HostLog.Info("[Relay] peerDisconnected received token=" + ShortToken(token) + " reason=" + reason);
                if (token != null)
                {
                    CloseRelayPeer(Relay, ActiveP2p, RelayPeers, token, reason, false, Ct);
                }
            }
            else if (type == "error")
            {
                // Logs the message field if present, otherwise the whole envelope as JSON.
                HostLog.Warn("[Relay] Server error envelope: " + (env["message"]?.GetValue<string>() ?? env.ToJsonString()));
            }

            return Task.CompletedTask;
        }
    }

    // ===========================================================================
    //  WEBRTC PEER CALLBACKS
    // ===========================================================================
    private static void SendWebRtcAnswer(ViewerPeer peer, string ansSdp)
    {
        // Wraps the SDP answer in a "webrtcAnswer" control message on the peer's control channel.
        peer.SendControlAsync("webrtcAnswer", new JsonObject { ["sdp"] = ansSdp });
    }

    private static void SendWebRtcIceCandidate(ViewerPeer peer, string cand, string mid, int mline)
    {
        // Maps the ICE candidate parts to the sdpMid and sdpMLineIndex field names used in the
        // control message.
        peer.SendControlAsync("webrtcIceCandidate", new JsonObject
        {
            ["candidate"] = cand,
            ["sdpMid"] = mid,
            ["sdpMLineIndex"] = mline,
        });
    }

    private static void OnWebRtcMediaStateChanged(ViewerPeer peer, bool isOpen)
    {
        HostLog.Info("[WebRTC] Viewer " + peer.PeerId + " P2P media " + (isOpen ? "OPEN" : "CLOSED"));
        // A keyframe is requested only on open, so the new P2P media channel starts with a
        // decodable frame; closing just logs.
        if (isOpen)
        {
            SharedEncoder.RequestKeyframe(false);
        }
    }

    private static void OnWebRtcControlData(ViewerPeer peer, WebRTCPeerHost rtc, byte[] data, List<WinDisplayInfo> displays)
    {
        HandleWebRtcControlMessageAsync(peer, rtc, data, displays);
    }

    private static async Task SendUsbTunnelResponseAsync(ViewerPeer peer, string tid, byte[] resp)
    {
        // Sends the USB tunnel reply as base64 under the given tunnelID, awaiting the control
        // send.
        await peer.SendControlAsync("usbTunnel", new JsonObject
        {
            ["tunnelID"] = tid,
            ["payload"] = Convert.ToBase64String(resp),
        });
    }

    // ===========================================================================
    //  TRUSTED DEVICE PAIRING
    // ===========================================================================
    private static void OnTrustedDeviceGrantCommitted(ViewerPeer peer, TrustedDeviceGrant committedGrant)
    {
        // Records the pairing notification before logging. The logged total shows 0 when the
        // trusted-device store is null.
        RecordPairingNotification(peer.DeviceName, peer.ClientPlatform);
        HostLog.Info($"[AuthV3] Paired trusted device for peer={peer.PeerId} device=\"{peer.DeviceName}\" platform={peer.ClientPlatform} replaced={committedGrant.ReplacedExisting} total={_trustedDeviceStore?.Count ?? 0}/{HostTrustedDeviceStore.MaxTrustedDevices}");
    }

    // ===========================================================================
    //  HOST THREADS & SHUTDOWN
    // ===========================================================================
    private sealed class HostThreadContext
    {
        /// <summary>
        /// One cancellation source is shared by both worker threads and the exit watcher;
        /// cancelling it stops all three.
        /// </summary>
        public CancellationTokenSource Cts = null!;
        public List<WinDisplayInfo> Displays = null!;
        public TaskCompletionSource InputThreadDone = null!;
        public TaskCompletionSource CaptureThreadDone = null!;
        public EventWaitHandle GracefulExitEvent = null!;

        internal void OnCancelKeyPress(object? sender, ConsoleCancelEventArgs e)
        {
            // Setting Cancel keeps Ctrl+C from ending the process at once, so shutdown goes
            // through Cts and the threads can finish.
            e.Cancel = true;
            Cts.Cancel();
        }

        internal void RunInputThread()
        {
            try
            {
                RunDedicatedInputThread(Displays, Cts.Token);
            }
            finally
            {
                // Completes in finally, so anyone waiting on InputThreadDone is released even if
                // the input thread throws; TrySetResult tolerates a repeat.
                InputThreadDone.TrySetResult();
            }
        }

        internal void RunCaptureThread()
        {
            try
            {
                RunDedicatedCaptureAndEncodeThread(Displays, Cts.Token);
            }
            finally
            {
                // Same as the input thread: CaptureThreadDone completes even when capture or
                // encoding throws.
                CaptureThreadDone.TrySetResult();
            }
        }

        internal void WatchGracefulExit(string exitEventName)
        {
            // Index 0 means the exit event fired. The extra check skips the log and a second
            // Cancel when shutdown is already under way; if the token fires first, the method
            // simply returns.
            if (WaitHandle.WaitAny(new WaitHandle[] { GracefulExitEvent, Cts.Token.WaitHandle }) == 0 &&
                !Cts.IsCancellationRequested)
            {
                HostLog.Info("[Host] Received " + exitEventName + " signal; shutting down cleanly");
                Cts.Cancel();
            }
        }
    }

    // ===========================================================================
    //  LOCAL STATUS PIPE
    // ===========================================================================
    private static async Task HandleLocalStatusPipeClientAsync(NamedPipeServerStream connectedPipe, HostOptions opts, CancellationToken ct)
    {
        // Serves one request per connection: it reads one line, dispatches the command, and writes
        // one serialized response. Every exception, including a read timeout, is swallowed, so a
        // bad client just loses the connection without a reply.
        try
        {
            using (connectedPipe)
            using (var reader = new StreamReader(connectedPipe, Encoding.UTF8, false, 4096, true))
            using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The 2-second limit applies to the read and also to the later write and flush,
                // because they use the same token.
                readCts.CancelAfter(2000);
                string? line = await reader.ReadLineAsync(readCts.Token);
                // Blank lines and lines longer than 65536 characters are dropped without any
                // response.
                if (string.IsNullOrWhiteSpace(line) || line.Length > 65536)
                {
                    return;
                }

                HostLocalIpcRequest? request = HostLocalStatusChannel.DeserializeRequest(line);
                HostLocalIpcResponse response;

                if (request is null)
                {
                    response = new HostLocalIpcResponse { Ok = false, Error = "invalid request" };
                }
                else if (request.Command.Equals("getStatus", StringComparison.OrdinalIgnoreCase))
                {
                    response = new HostLocalIpcResponse { Ok = true, Status = BuildRuntimeStatus(true) };
                }
                else if (request.Command.Equals("regenerateAccessCode", StringComparison.OrdinalIgnoreCase))
                {
                    // The new code is saved to settings first, then copied into opts and the
                    // active static, so new authentications use it. The response returns the code.
                    string newCode = ValroVioPaths.GenerateAccessCode();
                    _hostSettings.AccessCode = newCode;
                    SaveActiveHostSettings();
                    opts.AccessCode = newCode;
                    _activeAccessCode = newCode;
                    PublishRuntimeStatus(true);
                    HostLog.Info("[IPC] Rotated 6-digit access code via local status channel");
                    response = new HostLocalIpcResponse
                    {
                        Ok = true,
                        AccessCode = newCode,
                        Status = BuildRuntimeStatus(true),
                    };
                }
                else if (request.Command.Equals("listTrustedDevices", StringComparison.OrdinalIgnoreCase))
                {
                    response = new HostLocalIpcResponse
                    {
                        Ok = true,
                        IdentityFingerprint = _hostIdentity?.FingerprintFormatted,
                        TrustedDevices = _trustedDeviceStore?.ListMetadata() ?? new List<TrustedDeviceInfo>(),
                        MaxTrustedDevices = HostTrustedDeviceStore.MaxTrustedDevices,
                        Status = BuildRuntimeStatus(true),
                    };
                }
                else if (request.Command.Equals("revokeTrustedDevice", StringComparison.OrdinalIgnoreCase))
                {
                    // Live sessions are matched by ordinal comparison and closed even when the
                    // store reports nothing removed. A ForceClose that throws is ignored, so the
                    // loop still reaches the other viewers.
                    string? trustedDeviceId = request.TrustedDeviceID?.Trim();
                    bool removed = _trustedDeviceStore?.Revoke(trustedDeviceId) ?? false;
                    int disconnected = 0;
                    if (!string.IsNullOrEmpty(trustedDeviceId))
                    {
                        foreach (ViewerPeer viewer in ActiveViewers.Values)
                        {
                            if (string.Equals(viewer.AuthenticatedTrustedDeviceId, trustedDeviceId, StringComparison.Ordinal))
                            {
                                disconnected++;
                                HostLog.Info("[Auth] Disconnecting live session peer=" + viewer.PeerId + " due to trusted device revocation");
                                try
                                {
                                    viewer.ForceClose?.Invoke("trustedDeviceRevoked");
                                }
                                catch
                                {
                                }
                            }
                        }
                    }

                    PublishRuntimeStatus(true);
                    HostLog.Info($"[IPC] revokeTrustedDevice removed={removed} disconnectedSessions={disconnected}");
                    // Ok mirrors removed, so RevokedCount is 1 or 0, and the fixed error text is
                    // sent only when nothing was removed.
                    response = new HostLocalIpcResponse
                    {
                        Ok = removed,
                        RevokedCount = removed ? 1 : 0,
                        TrustedDevices = _trustedDeviceStore?.ListMetadata() ?? new List<TrustedDeviceInfo>(),
                        Status = BuildRuntimeStatus(true),
                        Error = removed ? null : "未找到对应的已信任设备",
                    };
                }
                else if (request.Command.Equals("revokeAllTrustedDevices", StringComparison.OrdinalIgnoreCase))
                {
                    // Every viewer with any non-empty trusted device ID is disconnected, whatever
                    // the store returned. The response is always Ok with an empty device list.
                    List<string> revoked = _trustedDeviceStore?.RevokeAll() ?? new List<string>();
                    int disconnected = 0;
                    foreach (ViewerPeer viewer in ActiveViewers.Values)
                    {
                        if (!string.IsNullOrEmpty(viewer.AuthenticatedTrustedDeviceId))
                        {
                            disconnected++;
                            HostLog.Info("[Auth] Disconnecting live session peer=" + viewer.PeerId + " due to revokeAllTrustedDevices");
                            try
                            {
                                viewer.ForceClose?.Invoke("trustedDeviceRevoked");
                            }
                            catch
                            {
                            }
                        }
                    }

                    PublishRuntimeStatus(true);
                    HostLog.Info($"[IPC] revokeAllTrustedDevices removed={revoked.Count} disconnectedSessions={disconnected}");
                    response = new HostLocalIpcResponse
                    {
                        Ok = true,
                        RevokedCount = revoked.Count,
                        TrustedDevices = new List<TrustedDeviceInfo>(),
                        Status = BuildRuntimeStatus(true),
                    };
                }
                else if (request.Command.Equals("updateSecuritySettings", StringComparison.OrdinalIgnoreCase))
                {
                    // Only fields present in the request that differ from current settings are
                    // applied. Saving and publishing happen only on a change, yet the response is
                    // Ok either way.
                    bool changed = false;
                    if (request.RejectLegacyClients.HasValue &&
                        _hostSettings.RejectLegacyClients != request.RejectLegacyClients.Value)
                    {
                        _hostSettings.RejectLegacyClients = request.RejectLegacyClients.Value;
                        changed = true;
                    }
                    if (request.TrustedDevicesOnly.HasValue &&
                        _hostSettings.TrustedDevicesOnly != request.TrustedDevicesOnly.Value)
                    {
                        _hostSettings.TrustedDevicesOnly = request.TrustedDevicesOnly.Value;
                        changed = true;
                    }
                    if (changed)
                    {
                        SaveActiveHostSettings();
                        PublishRuntimeStatus(true);
                        HostLog.Info($"[IPC] Updated security settings: rejectLegacyClients={_hostSettings.RejectLegacyClients}, trustedDevicesOnly={_hostSettings.TrustedDevicesOnly}");
                    }
                    response = new HostLocalIpcResponse { Ok = true, Status = BuildRuntimeStatus(true) };
                }
                else
                {
                    // Any other command gets Ok=false with "unknown command".
                    response = new HostLocalIpcResponse { Ok = false, Error = "unknown command" };
                }

                byte[] payload = HostLocalStatusChannel.SerializeResponse(response);
                // The write and flush share the 2-second deadline with the read, so a slow reader
                // on the client side ends the exchange through the swallowed cancellation.
                await connectedPipe.WriteAsync(payload, readCts.Token);
                await connectedPipe.FlushAsync(readCts.Token);
            }
        }
        catch
        {
        }
    }
}
