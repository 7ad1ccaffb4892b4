using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using ValroVio.Client;
using ValroVio.Protocol;
using ValroVio.Tests.Protocol;

namespace ValroVio.Tests.Client;

/// <summary>
/// The manager punches a loopback "host" peer that holds the same K_p2p_auth; the peer then sends
/// it each SSPV packet kind and watches what comes back.
/// </summary>
public class RelayP2PClientManagerTests
{
    private const string Token = "p2p-test-session-token";

    [Fact]
    public async Task Each_incoming_auth_packet_kind_gets_its_answer_and_a_validated_ack_promotes_the_path()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var dir = new TempDir();
        using var fakeRelay = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var key = RandomNumberGenerator.GetBytes(32);
        var ctx = P2PAuthV3.ComputeRelayContextId(Token);
        var promoted = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

        using var manager = new RelayP2PClientManager(Token, "127.0.0.1", ((IPEndPoint)fakeRelay.Client.LocalEndPoint!).Port,
            RelayTransportMode.Ws, (_, _, _, _) => Task.CompletedTask,
            (active, _, tier, _) => { if (active) promoted.TrySetResult(tier); },
            _ => { }, _ => { }, new ClientRollingLog(dir.File("client.log")));
        manager.BindV3Auth(Token, key);
        manager.HandleRemoteCandidate(Token, "127.0.0.1", ((IPEndPoint)peer.Client.LocalEndPoint!).Port, false);

        // The manager's punch carries the challenge that our PunchAck must echo.
        var (punch, managerEp) = await ReceiveAsync(peer, key, ctx, P2PAuthPacketType.Punch, cts.Token);
        Assert.False(manager.IsDirectUdpActive);

        // Punch -> PunchAck echoing our challenge.
        var ourChallenge = RandomNumberGenerator.GetBytes(8);
        Send(peer, key, ctx, P2PAuthPacketType.Punch, ourChallenge, managerEp);
        Assert.Equal(ourChallenge, await ReceiveChallengeAsync(peer, key, ctx, P2PAuthPacketType.PunchAck, ourChallenge, cts.Token));

        // PunchAck with the right challenge -> the direct path is promoted (loopback ranks as LAN, tier 4).
        Send(peer, key, ctx, P2PAuthPacketType.PunchAck, punch.Challenge, managerEp);
        Assert.Equal(4, await promoted.Task.WaitAsync(cts.Token));
        Assert.True(manager.IsDirectUdpActive);

        // Keepalive -> KeepaliveAck echoing it.
        var ka = RandomNumberGenerator.GetBytes(8);
        Send(peer, key, ctx, P2PAuthPacketType.Keepalive, ka, managerEp);
        Assert.Equal(ka, await ReceiveChallengeAsync(peer, key, ctx, P2PAuthPacketType.KeepaliveAck, ka, cts.Token));

        // KeepaliveAck and LanHello (a host-only packet) get no answer and leave the path as it is.
        Send(peer, key, ctx, P2PAuthPacketType.KeepaliveAck, RandomNumberGenerator.GetBytes(8), managerEp);
        Send(peer, key, ctx, P2PAuthPacketType.LanHello, RandomNumberGenerator.GetBytes(8), managerEp);
        using var quiet = new CancellationTokenSource(TimeSpan.FromMilliseconds(600));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            ReceiveAsync(peer, key, ctx, P2PAuthPacketType.LanHelloAck, quiet.Token));
        Assert.True(manager.IsDirectUdpActive);
    }

    private static void Send(UdpClient peer, byte[] key, byte[] ctx, P2PAuthPacketType type, byte[] challenge, IPEndPoint to)
    {
        var packet = P2PAuthV3.BuildPacket(key, type, P2PSenderRole.Host, challenge, ctx);
        peer.Send(packet, packet.Length, to);
    }

    private static async Task<byte[]> ReceiveChallengeAsync(UdpClient peer, byte[] key, byte[] ctx, P2PAuthPacketType type, byte[] challenge, CancellationToken ct)
    {
        while (true)
        {
            var (packet, _) = await ReceiveAsync(peer, key, ctx, type, ct);
            if (packet.Challenge.AsSpan().SequenceEqual(challenge)) return packet.Challenge;
        }
    }

    /// <summary>The next verified controller packet of this type (punch retries and others are skipped).</summary>
    private static async Task<(P2PAuthPacket Packet, IPEndPoint From)> ReceiveAsync(UdpClient peer, byte[] key, byte[] ctx, P2PAuthPacketType type, CancellationToken ct)
    {
        while (true)
        {
            var result = await peer.ReceiveAsync(ct);
            if (P2PAuthV3.TryVerifyPacket(result.Buffer, key, ctx, P2PSenderRole.Controller, out var packet) && packet.PacketType == type)
                return (packet, result.RemoteEndPoint);
        }
    }
}
