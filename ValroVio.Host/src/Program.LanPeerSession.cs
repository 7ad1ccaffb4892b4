using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace ValroVio.Host;

public static partial class Program
{
    /// <summary>
    /// Per-connection state of one LAN viewer: the sockets and the media route agreed during the
    /// handshake. Its methods (Program.PeerSessions.cs) are the viewer's media, auth and close callbacks.
    /// </summary>
    private sealed partial class LanPeerSession
    {
        internal ViewerPeer? peerRef;
        internal ViewerPeer peer = null!;
        private readonly TcpClient client;
        private readonly UdpClient? lanUdpServer;
        private readonly UdpClient legacyUdpSender;
        private readonly IPAddress? remoteIp;
        private int peerMediaPort;
        private bool useTcpTunnel;

        internal LanPeerSession(TcpClient client, UdpClient? lanUdpServer, UdpClient legacyUdpSender, IPAddress? remoteIp, int peerMediaPort, bool useTcpTunnel)
        {
            this.client = client;
            this.lanUdpServer = lanUdpServer;
            this.legacyUdpSender = legacyUdpSender;
            this.remoteIp = remoteIp;
            this.peerMediaPort = peerMediaPort;
            this.useTcpTunnel = useTcpTunnel;
        }
    }

    /// <summary>
    /// Writes one control frame to a LAN viewer: a 4-byte big-endian length, then the frame, under
    /// the stream's send lock so frames never interleave.
    /// </summary>
    private static async Task SendLanControlFrameAsync(NetworkStream stream, SemaphoreSlim sendLock, byte[] frame, CancellationToken ct)
    {
        var header = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(header, (uint)frame.Length);
        await sendLock.WaitAsync(ct);
        try
        {
            await stream.WriteAsync(header, ct);
            await stream.WriteAsync(frame, ct);
            await stream.FlushAsync(ct);
        }
        finally
        {
            sendLock.Release();
        }
    }
}
