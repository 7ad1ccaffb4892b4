using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using ValroVio.Protocol;

namespace ValroVio.Host;

public static partial class Program
{
    /// <summary>
    /// Serves one viewer connected over LAN TCP: sends the auth challenge, then reads
    /// length-prefixed control frames until the connection ends or the host shuts down.
    /// </summary>
    private static async Task HandleLanViewerAsync(
        CancellationToken ct,
        UdpClient? lanUdpServer,
        TcpClient client,
        List<WinDisplayInfo> displays,
        HostOptions opts,
        string mac)
    {
        client.NoDelay = true;
        using var stream = client.GetStream();
        // Control frames and tunnelled media datagrams share this stream, so every write holds
        // this lock to keep frames from interleaving.
        var sendLock = new SemaphoreSlim(1, 1);
        var remoteIp = (client.Client.RemoteEndPoint as IPEndPoint)?.Address;
        var lanRemoteIp = remoteIp != null ? P2PReturnRoutabilityTracker.NormalizeIp(remoteIp) : null;
        var peerMediaPort = ValroVioConstants.DefaultMediaPort;
        var useTcpTunnel = false;
        using var legacyUdpSender = new UdpClient();

        // The session's media send reads peerRef, not peer, because peer is still being built when
        // it is handed over; peerRef is assigned right after construction.
        var session = new LanPeerSession(client, lanUdpServer, legacyUdpSender, remoteIp, peerMediaPort, useTcpTunnel);
        var remoteDescription = client.Client.RemoteEndPoint?.ToString() ?? "lan";
        var peer = new ViewerPeer
        {
            PeerId = Guid.NewGuid().ToString("N").Substring(0, 8),
            RemoteDescription = remoteDescription,
            IsRelay = false,
            LanTcpRemoteIp = lanRemoteIp,
            Crypto = new CryptoSession("controlled"),
            Nonce = RandomNumberGenerator.GetBytes(32),
            ActiveDisplayID = displays[0].DisplayID,
            SendRawControlAsync = frame => SendLanControlFrameAsync(stream, sendLock, frame, ct),
            SendMediaDatagramAsync = session.SendMediaDatagramAsync,
        };
        session.peer = session.peerRef = peer;
        // The session holds peerMediaPort and useTcpTunnel; the hello and fallback callbacks below
        // write them and the media send reads them, so later datagrams use the port and tunnel
        // choice agreed during the handshake.
        peer.OnAuthEstablished = session.OnAuthEstablished;
        peer.ForceClose = session.ForceClose;
        ActiveViewers[peer.PeerId] = peer;
        HostLog.Info($"[LAN] Viewer {peer.PeerId} connected from {client.Client.RemoteEndPoint}");

        var lengthBuffer = new byte[4];
        try
        {
            try
            {
                await SendAuthChallengeAsync(peer, opts, mac);
                while (!ct.IsCancellationRequested)
                {
                    if (!await ReadExactAsync(stream, lengthBuffer, ct))
                    {
                        // ??= keeps a reason that ForceClose or frame handling set earlier.
                        peer.DisconnectReason ??= "disconnected";
                        break;
                    }

                    var length = (int)BinaryPrimitives.ReadUInt32BigEndian(lengthBuffer);
                    // A negative length from the uint cast or a frame over 16 MiB ends the session
                    // without setting a reason, so the finally block reports it as "disconnected".
                    if (length <= 0 || length > ValroVioConstants.MaxFrameBytes)
                        break;

                    var frame = new byte[length];
                    if (!await ReadExactAsync(stream, frame, ct))
                    {
                        peer.DisconnectReason ??= "disconnected";
                        break;
                    }

                    await HandleViewerSecureFrameAsync(
                        peer,
                        frame,
                        displays,
                        session.SetPeerMediaPort,
                        session.SwitchToTcpTunnel,
                        opts,
                        mac);
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                peer.DisconnectReason ??= "networkError";
                HostLog.Info($"[LAN] Viewer {peer.PeerId} loop ended: {ex.GetType().Name}: {ex.Message}");
            }
        }
        finally
        {
            var reason = peer.DisconnectReason ?? (ct.IsCancellationRequested ? "hostShuttingDown" : "disconnected");
            // The viewer leaves ActiveViewers before the streaming parameters are recomputed and
            // the host state is restored, so both only see the viewers that remain.
            ActiveViewers.TryRemove(peer.PeerId, out _);
            peer.Dispose();
            client.Dispose();
            RecomputeStreamingParametersForActiveViewers();
            RestoreHostStateIfNoViewers(peer, reason);
            PublishRuntimeStatus(true);
            HostLog.Info($"[LAN] Viewer {peer.PeerId} disconnected (reason={reason}, leaving={peer.LeavingKind})");
        }
    }
}
