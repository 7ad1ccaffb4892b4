/*
 * Fans each encoded video frame out to authenticated, streaming viewers over one of three paths:
 * WebRTC when its media channel is open, relay TCP, or direct UDP with Reed-Solomon parity chosen
 * from measured loss. It also sizes and downsamples NV12 frames for the encoder, and pushes cursor
 * shapes, clipboard changes and wallpaper snapshots on timed loops. A reaper force-closes silent
 * viewers. Relay close paths remove peers from the shared ActiveViewers map, then restore host
 * state once no authenticated viewer remains. NackCache and the wallpaper cache are shared between
 * these loops and tasks.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using ValroVio.Protocol;
using SIPSorcery.Net;

namespace ValroVio.Host;

public static partial class Program
{
    /// <summary>
    /// Runs until the channel completes or the token cancels. For each frame it sends a one-time
    /// videoConfig to viewers that lack it, then splits viewers with established crypto into WebRTC
    /// and relay groups. Viewers whose crypto is not yet established may get the config but no
    /// media for that frame.
    /// </summary>
    private static async Task RunVideoFanOutConsumerLoopAsync(CancellationToken ct)
    {
        await foreach (var e in EncodedFrameChannel.Reader.ReadAllAsync(ct))
        {
            // ToList takes a snapshot, so viewers added or removed during the awaits below do not
            // change this frame's target set.
            var viewers = ActiveViewers.Values.Where(v => v.Authenticated && v.Streaming).ToList();
            if (viewers.Count == 0) continue;

            var encoded = e.Encoded;
            var frameId = e.FrameId;
            var encW = e.EncWidth;
            var encH = e.EncHeight;
            var capW = e.CapWidth;  // source capture size (for logging only)
            var capH = e.CapHeight;
            var targetFps = e.TargetFps;
            var isHdr10 = e.IsHdr10;
            // AV1 needs no parameter sets; other codecs wait until both SPS and PPS are present,
            // so a config is never sent without them.
            if (encoded.Codec == "av1" || (encoded.Sps != null && encoded.Pps != null))
            {
                foreach (var v in viewers.Where(viewer => !viewer.SentVideoConfig))
                {
                    // The flag is set before the send, so each viewer receives this block at most
                    // once, even if the send below throws.
                    v.SentVideoConfig = true;
                    var parameterSets = new JsonArray();
                    if (encoded.Vps != null) parameterSets.Add(Convert.ToBase64String(encoded.Vps));
                    if (encoded.Sps != null) parameterSets.Add(Convert.ToBase64String(encoded.Sps));
                    if (encoded.Pps != null) parameterSets.Add(Convert.ToBase64String(encoded.Pps));
                    HostLog.Info($"[Stream] Sending videoConfig to peer={v.PeerId} codec={encoded.Codec} {encW}x{encH} (src={capW}x{capH}) fps={targetFps} paramSets={parameterSets.Count} hdr10={isHdr10} transport={(v.IsDirectUdpActive ? "directUDP(" + v.DirectUdpLinkLabel + ")" : "relayTCP")}");
                    // Width and height are the encode size, not the capture size.
                    // nalUnitHeaderLength 4 tells the viewer that each NAL unit in the payload
                    // carries a 4-byte length prefix.
                    var videoCfgPayload = new JsonObject
                    {
                        ["codec"] = encoded.Codec,
                        ["width"] = encW,    // encode resolution (post-downscale)
                        ["height"] = encH,
                        ["nalUnitHeaderLength"] = 4,
                        ["parameterSets"] = parameterSets,
                        ["frameRate"] = targetFps,
                        ["colorMode"] = "yuv420",
                        ["dynamicRange"] = isHdr10 ? "hdr10" : "sdr8"
                    };
                    try
                    {
                        await v.SendControlAsync("videoConfig", videoCfgPayload);
                    }
                    catch (Exception ex)
                    {
                        HostLog.Warn("[Stream] Failed to send videoConfig to peer=" + v.PeerId + ": " + ex.Message);
                    }
                    // Also sends a copy over the fast encrypted datagram path. DeepClone is needed
                    // because a System.Text.Json node can have only one parent, and the original
                    // may already be attached by the control send.
                    if (v.IsDirectUdpActive && v.Crypto.IsEstablished && v.TrySendFastControl != null)
                    {
                        try
                        {
                            var cfgWire = ValroVioConstants.BuildControlJson(
                                "videoConfig", videoCfgPayload.DeepClone());
                            // Only configs that fit in 1100 bytes go as a single fast datagram;
                            // larger ones rely on the control channel alone. Errors here are
                            // swallowed.
                            if (cfgWire.Length <= 1100)
                                v.TrySendFastControl(v.Crypto.EncryptFastDatagram(cfgWire));
                        }
                        catch { }
                    }
                }
            }

            // The two groups are disjoint, and both require Crypto.IsEstablished.
            var webRtcViewers = viewers
                .Where(v => v.Crypto.IsEstablished && v.WebRtcPeer != null && v.WebRtcPeer.IsMediaOpen)
                .ToList();
            var relayViewers = viewers
                .Where(v => v.Crypto.IsEstablished && !(v.WebRtcPeer != null && v.WebRtcPeer.IsMediaOpen))
                .ToList();

            foreach (var v in webRtcViewers)
            {
                var rtc = v.WebRtcPeer!;
                var bufferedBytes = rtc.BufferedMediaBytes;
                // Backpressure per WebRTC viewer. A delta frame is skipped when a keyframe is
                // already owed or more than 512 KiB is buffered. A keyframe is requested only once
                // the buffer drops below 192 KiB, e.g. at 300 KiB the frame is skipped with no
                // request, and at 100 KiB a request is made.
                if (!encoded.IsKeyframe)
                {
                    if (v.WebRtcNeedsKeyframe || bufferedBytes > 512 * 1024)
                    {
                        v.WebRtcNeedsKeyframe = true;
                        if (bufferedBytes < 192 * 1024)
                        {
                            SharedEncoder.RequestKeyframe();
                        }
                        continue;
                    }
                }
                else if (bufferedBytes > 2 * 1024 * 1024)
                {
                    v.WebRtcNeedsKeyframe = true;
                    continue;
                }

                // Each viewer has its own packetizer; no parity shards are added on this path.
                var webrtcPackets = v.WebRtcPacketizer.PacketizeFrame(
                    frameId, encoded.AvccPayload, encoded.TimestampMicros, encoded.IsKeyframe,
                    sessionID: 0, rsParityCount: 0);
                var sentAll = true;
                foreach (var p in webrtcPackets)
                {
                    // Stops at the first refused packet, so the rest of the frame is not sent to
                    // this viewer.
                    if (!rtc.TrySendMedia(p))
                    {
                        sentAll = false;
                        break;
                    }
                }
                if (sentAll && !v.LoggedFirstVideoFrame)
                {
                    v.LoggedFirstVideoFrame = true;
                    HostLog.Info($"[Stream] First WebRTC video frame sent to peer={v.PeerId} frameId={frameId} codec={encoded.Codec} keyframe={encoded.IsKeyframe} bytes={encoded.AvccPayload.Length} packets={webrtcPackets.Count}");
                }
                // Net result of this and the two branches below: the flag ends up true when any
                // packet was refused, otherwise false. A fully sent delta frame only reaches here
                // when the flag was already clear.
                v.WebRtcNeedsKeyframe = !sentAll && (v.WebRtcNeedsKeyframe || !encoded.IsKeyframe);
                if (sentAll && encoded.IsKeyframe)
                {
                    v.WebRtcNeedsKeyframe = false;
                }
                else if (!sentAll)
                {
                    v.WebRtcNeedsKeyframe = true;
                }
            }

            var tcpViewers = relayViewers.Where(v => v.IsTcpMedia).ToList();
            var udpViewers = relayViewers.Where(v => !v.IsTcpMedia).ToList();

            if (tcpViewers.Count > 0)
            {
                // TCP viewers share one packetization with zero parity shards.
                var tcpPackets = Packetizer.PacketizeFrame(
                    frameId, encoded.AvccPayload, encoded.TimestampMicros, encoded.IsKeyframe, sessionID: 0, rsParityCount: 0);
                // Caches the TCP packets for NACK only when no UDP viewers exist, because the UDP
                // block below stores its own parity-bearing packets under the same frameId.
                if (udpViewers.Count == 0)
                {
                    NackCache[frameId] = tcpPackets;
                    // Pruning keeps frame ids within 24 of the current one: at frameId 100, keys
                    // below 76 are removed, leaving 76..100.
                    if (NackCache.Count > 24)
                    {
                        foreach (var key in NackCache.Keys.Where(k => k + 24 < frameId).ToList())
                            NackCache.TryRemove(key, out _);
                    }
                }

                foreach (var v in tcpViewers)
                {
                    // The timestamp is read only until the first frame is logged; it measures
                    // encryption plus send time for that log line.
                    var sendStartTicks = v.LoggedFirstVideoFrame ? 0 : Stopwatch.GetTimestamp();
                    var sentAny = false;
                    try
                    {
                        // Batch path: all packets are encrypted first, each consuming the next
                        // wire sequence, then handed over in one call. Sequence numbers are
                        // consumed even if the batch send throws, and sentAny then stays false.
                        if (v.SendMediaBatchAsync != null)
                        {
                            var encryptedBatch = new List<byte[]>(tcpPackets.Count);
                            for (var packetIndex = 0; packetIndex < tcpPackets.Count; packetIndex++)
                            {
                                encryptedBatch.Add(v.Crypto.EncryptMedia(
                                    tcpPackets[packetIndex], v.NextWireSequence()));
                            }
                            await v.SendMediaBatchAsync(encryptedBatch);
                            sentAny = encryptedBatch.Count > 0;
                        }
                        else
                        {
                            // Without a batch sender, packets go one by one; an exception stops
                            // the remaining packets for this viewer.
                            foreach (var packet in tcpPackets)
                            {
                                await v.SendMediaDatagramAsync(
                                    v.Crypto.EncryptMedia(packet, v.NextWireSequence()));
                                sentAny = true;
                            }
                        }
                    }
                    catch { }
                    if (sentAny && !v.LoggedFirstVideoFrame)
                    {
                        v.LoggedFirstVideoFrame = true;
                        var sendMs = (Stopwatch.GetTimestamp() - sendStartTicks) * 1000.0 / Stopwatch.Frequency;
                        HostLog.Info($"[Stream] First video frame sent to peer={v.PeerId} (TCP batched, fec=0) frameId={frameId} codec={encoded.Codec} keyframe={encoded.IsKeyframe} bytes={encoded.AvccPayload.Length} packets={tcpPackets.Count} sendMs={sendMs:F1}");
                    }
                }
            }

            if (udpViewers.Count > 0)
            {
                // One packetization serves every UDP viewer, so parity follows the worst loss
                // rate. Example with 20 packets: at 6% loss a keyframe gets ceil(3.0)=3 shards and
                // a delta frame ceil(1.6)=2; at 1% loss a keyframe gets 2 and a delta frame 1.
                var bottleneck = udpViewers.Max(v => v.LastPacketLossRate);
                // enableFec needs the bandwidth estimator's flag and at least one viewer whose
                // DirectUdpTier is between 1 and 3; it only matters when loss is below 0.8%.
                var wanTierPathSeen = udpViewers.Any(v => v.DirectUdpTier > 0 && v.DirectUdpTier < 4);
                var enableFec = Volatile.Read(ref _bweEnableFec) && wanTierPathSeen;
                // Ceiling division of payload by datagram size, at least 1; a payload one byte
                // over a multiple adds a packet.
                var approxPktCount = Math.Max(1, (encoded.AvccPayload.Length + ValroVioConstants.MaxDatagramPayload - 1) / ValroVioConstants.MaxDatagramPayload);
                int fecShards = 0;
                if (bottleneck >= 0.05)
                {
                    fecShards = encoded.IsKeyframe
                        ? Math.Clamp((int)Math.Ceiling(approxPktCount * 0.15), 2, 8)
                        : Math.Clamp((int)Math.Ceiling(approxPktCount * 0.08), 1, 4);
                }
                else if (bottleneck >= 0.008 || enableFec)
                {
                    fecShards = encoded.IsKeyframe
                        ? Math.Clamp((int)Math.Ceiling(approxPktCount * 0.08), 2, 6)
                        : 1;
                }

                // These packets overwrite any TCP entry cached for this frameId.
                var packets = Packetizer.PacketizeFrame(
                    frameId, encoded.AvccPayload, encoded.TimestampMicros, encoded.IsKeyframe, sessionID: 0, rsParityCount: fecShards);

                // Track for NACK
                NackCache[frameId] = packets;
                if (NackCache.Count > 24)
                {
                    foreach (var key in NackCache.Keys.Where(k => k + 24 < frameId).ToList())
                        NackCache.TryRemove(key, out _);
                }

                foreach (var v in udpViewers)
                {
                    var sentAny = false;
                    // Each packet has its own try, so one failed send does not stop the rest,
                    // unlike the WebRTC path.
                    foreach (var p in packets)
                    {
                        try
                        {
                            await v.SendMediaDatagramAsync(v.Crypto.EncryptMedia(p, v.NextWireSequence()));
                            sentAny = true;
                        }
                        catch { }
                    }
                    if (sentAny && !v.LoggedFirstVideoFrame)
                    {
                        v.LoggedFirstVideoFrame = true;
                        HostLog.Info($"[Stream] First video frame sent to peer={v.PeerId} (directUDP {v.DirectUdpLinkLabel}, fec={fecShards}) frameId={frameId} codec={encoded.Codec} keyframe={encoded.IsKeyframe} bytes={encoded.AvccPayload.Length} packets={packets.Count}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns an even-sized encode resolution. The scale is clamped to [0.5, 1] and then lowered
    /// to fit maxW and maxH, where a value of 0 or less means no limit. Example: 3840x2160 with max
    /// 1920x1080 gives scale 0.5 and returns 1920x1080. At 0.999 or above, the evened source size
    /// is returned unchanged.
    /// </summary>
    private static (int W, int H) ComputeTargetEncodeSize(
        int srcW, int srcH,
        int maxW, int maxH,
        double resolutionScale = 1.0)
    {
        // &~1 clears the low bit to make the size even; sizes below 64 are raised to 64.
        srcW = Math.Max(64, srcW & ~1);
        srcH = Math.Max(64, srcH & ~1);

        var scale = Math.Clamp(resolutionScale, 0.5, 1.0);
        if (maxW > 0 && srcW > maxW) scale = Math.Min(scale, (double)maxW / srcW);
        if (maxH > 0 && srcH > maxH) scale = Math.Min(scale, (double)maxH / srcH);
        if (scale >= 0.999) return (srcW, srcH);

        // The 320x180 floors are applied to each axis separately, so aspect is not kept at the
        // floor: 640x400 at scale 0.5 gives 320x200.
        var w = Math.Max(320, ((int)Math.Round(srcW * scale)) & ~1);
        var h = Math.Max(180, ((int)Math.Round(srcH * scale)) & ~1);
        return (w, h);
    }

    /// <summary>
    /// Nearest-neighbour NV12 resize. It treats the row stride as equal to the width for both
    /// planes. dst is reallocated only when its length differs, so the caller can reuse one buffer
    /// across frames through the ref.
    /// </summary>
    private static void DownscaleNv12(byte[] src, int srcW, int srcH, int dstW, int dstH, ref byte[] dst)
    {
        // NV12 uses 12 bits per pixel: a w*h luma plane followed by w*h/2 bytes of interleaved
        // chroma.
        var dstSize = dstW * dstH * 3 / 2;
        if (dst.Length != dstSize) dst = new byte[dstSize];

        var srcYStride = srcW;
        var dstYStride = dstW;
        var srcUvOffset = srcW * srcH;
        var dstUvOffset = dstW * dstH;

        // Y plane
        for (var dy = 0; dy < dstH; dy++)
        {
            // long arithmetic keeps dy*srcH from overflowing int on large frames.
            var sy = (int)((long)dy * srcH / dstH);
            var srcRow = sy * srcYStride;
            var dstRow = dy * dstYStride;
            for (var dx = 0; dx < dstW; dx++)
            {
                var sx = (int)((long)dx * srcW / dstW);
                dst[dstRow + dx] = src[srcRow + sx];
            }
        }

        // UV plane (interleaved U,V pairs at half resolution)
        var dstUvH = dstH >> 1;
        // Chroma has half the rows and half the pairs of luma, but each chroma row is still srcW
        // bytes, so the Y stride is reused below.
        var dstUvW = dstW >> 1;
        var srcUvH = srcH >> 1;
        var srcUvW = srcW >> 1;
        for (var dy = 0; dy < dstUvH; dy++)
        {
            var sy = (int)((long)dy * srcUvH / dstUvH);
            var srcRow = srcUvOffset + sy * srcYStride;
            var dstRow = dstUvOffset + dy * dstYStride;
            for (var dx = 0; dx < dstUvW; dx++)
            {
                // Maps to a source pair and shifts to its byte offset. Example: 1920 to 1280 wide,
                // dx=1 maps to pair 1*960/640=1, which is byte 2.
                var sx = (int)((long)dx * srcUvW / dstUvW) << 1;
                var di = dx << 1;
                dst[dstRow + di] = src[srcRow + sx];
                dst[dstRow + di + 1] = src[srcRow + sx + 1];
            }
        }
    }

    /// <summary>
    /// A hidden cursor uses hash "hidden". With no asset, the hash is "arrow-fallback" with a 24x24
    /// size and a 0,0 hotspot. PNG data and the system hint are added only for a visible cursor
    /// with an asset.
    /// </summary>
    private static JsonObject BuildCursorShapePayload(bool hidden, CapturedCursorAsset? asset)
    {
        var payload = new JsonObject
        {
            ["hash"] = hidden ? "hidden" : asset?.Hash ?? "arrow-fallback",
            ["width"] = asset?.LogicalWidth ?? 24.0,
            ["height"] = asset?.LogicalHeight ?? 24.0,
            ["hotSpotX"] = asset?.LogicalHotSpotX ?? 0.0,
            ["hotSpotY"] = asset?.LogicalHotSpotY ?? 0.0,
            ["isHidden"] = hidden
        };
        if (!hidden && asset is not null)
        {
            if (asset.PngBytes.Length != 0)
                payload["pngData"] = Convert.ToBase64String(asset.PngBytes);
            if (!string.IsNullOrEmpty(asset.SystemHint))
                payload["systemHint"] = asset.SystemHint;
        }
        return payload;
    }

    /// <summary>
    /// Sends the current cursor once to a newly ready viewer. It requires cursor interest,
    /// authentication and confirmed encryption, and send errors are swallowed.
    /// </summary>
    private static async Task SendCurrentCursorShapeAsync(ViewerPeer peer)
    {
        if (!peer.WantsLocalCursor || !peer.Authenticated || !peer.ClientConfirmedEncrypted) return;
        var (hasShape, hidden, asset) = CursorMonitor.CaptureCurrentForNewViewer();
        if (!hasShape) return;
        try { await peer.SendControlAsync("cursorShape", BuildCursorShapePayload(hidden, asset)); } catch { }
    }

    /// <summary>
    /// Ticks about every 33 ms; Task.Delay throws on cancellation, which ends the loop. The
    /// stuck-button check runs every 30 ticks even with no viewers, because it comes before the
    /// viewer check. Clipboard polling runs every 20 ticks, about 660 ms.
    /// </summary>
    private static async Task RunCursorAndClipboardLoopAsync(CancellationToken ct)
    {
        var tick = 0;
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(33, ct);
            tick++;
            if (tick % 30 == 0 && MouseButtons.HasPressedButtons)
                EnqueueCheckStuckMouseButtons();

            var viewers = ActiveViewers.Values.Where(v => v.Authenticated && v.ClientConfirmedEncrypted).ToList();
            if (viewers.Count == 0) continue;

            var (changed, hidden, asset) = CursorMonitor.Poll();
            if (changed)
            {
                var shape = BuildCursorShapePayload(hidden, asset);
                foreach (var viewer in viewers.Where(v => v.WantsLocalCursor))
                {
                    // Each viewer gets its own clone, since one JSON node cannot be attached to
                    // several parents.
                    try { await viewer.SendControlAsync("cursorShape", shape.DeepClone()); } catch { }
                }
            }

            if (tick % 20 == 0)
            {
                // Each target wraps its viewer's state and a send delegate, so the clipboard
                // controller can reply per viewer.
                await HostClipboardSyncController.PollAndBroadcastLocalClipboardAsync(
                    viewers.Select(v => new HostClipboardViewerTarget(
                        v.PeerId,
                        v.IsRelay,
                        v.SupportsClipboardFiles,
                        _hostSettings.EnableClipboardFileSync,
                        v.ClipboardState,
                        v.FileTransfer,
                        (t, p) => v.SendControlAsync(t, p))).ToList(),
                    ct);
            }
        }
    }

    /// <summary>
    /// Checks once per second and only invokes ForceClose on silent peers; removing them is left to
    /// the close path. Cancellation during the delay exits the loop cleanly.
    /// </summary>
    private static async Task RunViewerHeartbeatReaperAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { break; }
            // TickCount64 is a monotonic millisecond counter; the integer division truncates to
            // whole seconds for the log.
            var now = Environment.TickCount64;
            foreach (var peer in ActiveViewers.Values)
            {
                if (now - peer.LastSeenMs <= ViewerIdleTimeoutMs) continue;
                var deltaSec = (now - peer.LastSeenMs) / 1000;
                HostLog.Warn($"[Heartbeat] Viewer {peer.PeerId} silent for {deltaSec}s; disconnecting");
                try { peer.ForceClose?.Invoke("heartbeatTimeout"); } catch { }
            }
        }
    }

    /// <summary>Log-safe prefix of a wire token.</summary>
    internal static string ShortToken(string? token) =>
        string.IsNullOrEmpty(token) ? "(null)"
        : token.Substring(0, Math.Min(8, token.Length));

    /// <summary>
    /// Does nothing while any authenticated viewer remains. Otherwise it releases held inputs,
    /// clears the shared window, restores display modes, then either lets the lock coordinator
    /// decide on locking and the curtain or lifts the curtain directly.
    /// </summary>
    private static void RestoreHostStateIfNoViewers(
        ViewerPeer? removedPeer = null, string? disconnectReason = null)
    {
        if (ActiveViewers.Values.Any(v => v.Authenticated))
        {
            // Viewers remain.
            return;
        }

        // Clears both the flag and the native curtain if either reports it enabled; failures
        // disabling it are ignored.
        void LiftPrivacyCurtain()
        {
            if (_privacyEnabled || Win32PrivacyCurtain.IsEnabled)
            {
                _privacyEnabled = false;
                try { Win32PrivacyCurtain.SetEnabled(false); } catch { }
            }
        }
        EnqueueReleaseAllInputs();
        _activeSharedWindowHwnd = IntPtr.Zero;
        DisplayModeManager.RestoreAll();

        // Captured before anything lifts the curtain, so the coordinator sees whether it was on.
        var hadPrivacyCurtain = _privacyEnabled || Win32PrivacyCurtain.IsEnabled;
        if (removedPeer is not null)
        {
            // The coordinator receives callbacks to recheck viewers, lock the screen and lift the
            // curtain, so it decides when each runs.
            DisconnectLockCoordinator.HandleLastViewerDisconnected(
                removedPeer.Authenticated,
                removedPeer.AccessMode,
                removedPeer.LockOnDisconnect,
                removedPeer.LeavingKind,
                disconnectReason ?? removedPeer.DisconnectReason,
                hadPrivacyCurtain,
                () => ActiveViewers.Values.Any(v => v.Authenticated),
                () => EnqueueSystemCommand("lockScreen", null, null),
                LiftPrivacyCurtain,
                HostLog.Info);
        }
        else
        {
            // With no removed peer, there is no lock decision and the curtain is simply lifted.
            LiftPrivacyCurtain();
        }
    }

    private static void CloseRelayPeer(
        RelayConnection relay,
        RelayP2PRoomManager p2pManager,
        ConcurrentDictionary<string, ViewerPeer> relayPeers,
        string token,
        string reason,
        bool notifyRelay,
        CancellationToken ct)
    {
        // The P2P room is closed even when the token is no longer in relayPeers.
        p2pManager.CloseRoom(token, reason);
        if (!relayPeers.TryRemove(token, out var peer))
            return;
        // An earlier reason is kept; this reason fills it only when none was set.
        if (peer.DisconnectReason == null)
            peer.DisconnectReason = reason;

        // Removal happens before recomputing and restoring, so both see the updated viewer set.
        ActiveViewers.TryRemove(peer.PeerId, out _);
        HostLog.Info($"[Relay] Closing viewer peer={peer.PeerId} token={ShortToken(token)} reason={reason} leaving={peer.LeavingKind} notifyRelay={notifyRelay}");
        peer.Dispose();
        RecomputeStreamingParametersForActiveViewers();
        RestoreHostStateIfNoViewers(removedPeer: peer, disconnectReason: peer.DisconnectReason);
        PublishRuntimeStatus(true);

        if (notifyRelay && relay.IsOpen)
        {
            // Fire-and-forget, so the caller is not blocked on the relay; failures are only
            // logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    await relay.SendEnvelopeAsync(new JsonObject
                    {
                        ["type"] = "peerDisconnected",
                        ["sessionToken"] = token,
                        ["reason"] = reason
                    }, ct, isBulk: false);
                    HostLog.Info($"[Relay] Sent peerDisconnected peer={peer.PeerId} token={ShortToken(token)} reason={reason}");
                }
                catch (Exception ex)
                {
                    HostLog.Warn("[Relay] Failed to send peerDisconnected peer=" + peer.PeerId + ": " + ex.Message);
                }
            });
        }
    }

    /// <summary>
    /// Runs when the relay socket closes. It removes every relay peer, then recomputes, restores
    /// and publishes once. ToList snapshots the keys so removal during iteration is allowed.
    /// </summary>
    private static void DropRelayPeers(ConcurrentDictionary<string, ViewerPeer> relayPeers)
    {
        ViewerPeer? authenticatedPeer = null;
        foreach (var key in relayPeers.Keys.ToList())
        {
            if (relayPeers.TryRemove(key, out var peer))
            {
                ActiveViewers.TryRemove(peer.PeerId, out _);
                // Picks one authenticated peer for the lock decision, preferring one with
                // LockOnDisconnect: with A (no lock) then B (lock), B is chosen; otherwise the
                // first authenticated peer wins.
                if (peer.Authenticated &&
                    (authenticatedPeer is null || (peer.LockOnDisconnect && !authenticatedPeer.LockOnDisconnect)))
                {
                    authenticatedPeer = peer;
                }
                HostLog.Info("[Relay] Dropped viewer peer=" + peer.PeerId + " (relay socket closed)");
                try { peer.Dispose(); } catch { }
            }
        }
        RecomputeStreamingParametersForActiveViewers();
        RestoreHostStateIfNoViewers(authenticatedPeer, "relayDisconnected");
        PublishRuntimeStatus(true);
    }

    /// <summary>Caches the latest wallpaper snapshot.</summary>
    private static void SetCachedWallpaper(HostWallpaperPayload? wp)
    {
        // The lock lets background tasks and callers read and write the cache concurrently.
        lock (WallpaperCacheLock) _cachedWallpaper = wp;
    }
    private static HostWallpaperPayload? GetCachedWallpaper()
    {
        lock (WallpaperCacheLock) return _cachedWallpaper;
    }

    /// <summary>Sends the (cached or freshly captured) wallpaper to one peer.
    /// Skipped for viewers without wallpaper support or that already received it.</summary>
    private static void PushWallpaperToPeerAsync(ViewerPeer peer)
    {
        if (!peer.SupportsWallpaper || peer.SentWallpaper) return;
        // The flag is set before the background capture, so repeated calls do not send twice; it
        // stays set even if nothing is finally sent.
        peer.SentWallpaper = true;
        _ = Task.Run(async () =>
        {
            // prefer a live capture; fall back to the cached snapshot
            var fresh = WindowsWallpaperSnapshot.Capture(_useServiceConfig);
            // A successful capture also refreshes the cache that later calls fall back on.
            if (fresh is not null) SetCachedWallpaper(fresh);
            var wp = fresh ?? GetCachedWallpaper();
            if (wp is null) return;
            try { await peer.SendControlAsync("hostWallpaper", wp.ToJsonObject()); } catch { }
        });
    }

    /// <summary>
    /// Recaptures after a 600 ms delay and sends a clone to every authenticated, encrypted viewer
    /// that supports wallpaper. A failed capture sends nothing and leaves the cache unchanged.
    /// </summary>
    private static void RefreshWallpaperForConnectedViewers()
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(600);
            var wp = WindowsWallpaperSnapshot.Capture(_useServiceConfig);
            if (wp is null) return;
            SetCachedWallpaper(wp);
            var payload = wp.ToJsonObject();
            foreach (var viewer in ActiveViewers.Values.Where(v => v.Authenticated && v.ClientConfirmedEncrypted && v.SupportsWallpaper))
            {
                try { await viewer.SendControlAsync("hostWallpaper", payload.DeepClone()); } catch { }
            }
        });
    }
}
