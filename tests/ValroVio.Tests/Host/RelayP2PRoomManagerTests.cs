using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ValroVio.Host;
using ValroVio.Protocol;

namespace ValroVio.Tests.Host;

/// <summary>
/// A loopback "viewer" plays the client side of relay P2P with the protocol's own tracker (the
/// Controller role of RelayP2PClientManager): it reads the room's candidate, punches it, and answers
/// whatever the room sends until the room promotes the path.
/// </summary>
public class RelayP2PRoomManagerTests
{
    /// <summary>
    /// The relay context ID is derived from this token, so the room and the viewer share it.
    /// </summary>
    private const string Token = "relay-session-token-for-p2p";

    private sealed class Harness : IDisposable
    {
        /// <summary>
        /// FakeRelay only receives the room's reflexive probe and never answers it.
        /// </summary>
        public readonly UdpClient FakeRelay = new(new IPEndPoint(IPAddress.Loopback, 0));
        public readonly UdpClient Viewer = new(new IPEndPoint(IPAddress.Loopback, 0));
        public readonly ConcurrentQueue<(string Host, int Port, bool Reflexive)> Candidates = new();
        /// <summary>
        /// Continuations run asynchronously so the manager's callbacks never run test code inline.
        /// </summary>
        public readonly TaskCompletionSource<(int Tier, IPEndPoint? Ep)> Promoted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<byte[]> FastControl = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<byte[]> Media = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// One 15 s cap bounds every wait in a test.
        /// </summary>
        public readonly CancellationTokenSource Cts = new(TimeSpan.FromSeconds(15));
        public readonly RelayP2PRoomManager Manager;

        public Harness()
        {
            // Only direct promotions complete Promoted. The fast-control handler answers each SC
            // datagram with "SC-reply".
            Manager = new RelayP2PRoomManager(
                (tok, host, port, refl) => { Candidates.Enqueue((host, port, refl)); return Task.CompletedTask; },
                (tok, direct, label, tier, ep) => { if (direct) Promoted.TrySetResult((tier, ep)); },
                (tok, raw, reply) => { FastControl.TrySetResult(raw); reply(Encoding.ASCII.GetBytes("SC-reply")); },
                (tok, raw) => Media.TrySetResult(raw));
            Manager.SetRelayUdpPort(((IPEndPoint)FakeRelay.Client.LocalEndPoint!).Port);
            Manager.OpenRoom(Token, "peer1", "127.0.0.1", null);
        }

        public int ViewerPort => ((IPEndPoint)Viewer.Client.LocalEndPoint!).Port;

        /// <summary>The room's loopback candidate, advertised because the relay is on loopback.</summary>
        public async Task<IPEndPoint> RoomEndPointAsync()
        {
            // Poll every 20 ms until the candidate appears. The 15 s token ends the wait
            // otherwise.
            while (true)
            {
                foreach (var c in Candidates)
                    if (c.Host == "127.0.0.1" && !c.Reflexive) return new IPEndPoint(IPAddress.Loopback, c.Port);
                await Task.Delay(20, Cts.Token);
            }
        }

        public void Dispose()
        {
            Manager.Dispose();
            FakeRelay.Dispose();
            Viewer.Dispose();
            Cts.Dispose();
        }
    }

    [Fact]
    public async Task Room_punches_a_v3_viewer_on_loopback_and_carries_datagrams_both_ways()
    {
        using var h = new Harness();
        var room = await h.RoomEndPointAsync();
        var roomKey = P2PReturnRoutabilityTracker.NormalizeEndpointKey(room);

        // The room asks the relay for its reflexive address with STUN and an SSRP probe.
        var probe = await h.FakeRelay.ReceiveAsync(h.Cts.Token);
        // The probe comes from the room's socket, so its port is the advertised candidate's.
        Assert.Equal(room.Port, probe.RemoteEndPoint.Port);

        // The viewer's candidate arrives before auth and is held until the key is bound.
        var key = RandomNumberGenerator.GetBytes(32);
        h.Manager.HandleRemoteCandidate(Token, "127.0.0.1", h.ViewerPort, false);
        h.Manager.BindSessionAuth(Token, 3, key);
        // Controller role, with the same context ID and key the room was bound with.
        using var viewer = new P2PReturnRoutabilityTracker(P2PSenderRole.Controller, P2PAuthV3.ComputeRelayContextId(Token), key);
        var punch = viewer.BuildPunchForEndpoint(roomKey);
        await h.Viewer.SendAsync(punch, punch.Length, room);

        var viewerValidated = false;
        // Keep answering until the room has promoted and the viewer has validated the punch ack.
        // Acks and reverse challenges go back to the room.
        while (!h.Promoted.Task.IsCompleted || !viewerValidated)
        {
            var rx = await h.Viewer.ReceiveAsync(h.Cts.Token);
            Assert.Equal(room, rx.RemoteEndPoint);
            if (!viewer.HandleIncomingPacket(roomKey, rx.Buffer, out var action)) continue;
            viewerValidated |= action.Kind == P2PIncomingActionKind.PunchAckValidated;
            foreach (var reply in new[] { action.ReplyAck, action.ReverseChallengePunch })
                if (reply != null) await h.Viewer.SendAsync(reply, reply.Length, room);
        }
        var (tier, ep) = await h.Promoted.Task;
        Assert.Equal(4, tier);
        // The promoted endpoint is the viewer's punched port.
        Assert.Equal(h.ViewerPort, ep!.Port);

        // Media goes out on the direct path; SC and SS datagrams come in to their handlers.
        var media = Encoding.ASCII.GetBytes("SS-media-datagram-for-the-viewer");
        Assert.True(h.Manager.TrySendDirectDatagram(Token, media));
        // Auth packets may still arrive after promotion, so skip them to reach the payload.
        Assert.Equal(media, await ReceiveSkippingAuthAsync(h));
        var sc = Encoding.ASCII.GetBytes("SC" + new string('x', 30));
        await h.Viewer.SendAsync(sc, sc.Length, room);
        Assert.Equal(sc, await h.FastControl.Task.WaitAsync(h.Cts.Token));
        Assert.Equal("SC-reply", Encoding.ASCII.GetString(await ReceiveSkippingAuthAsync(h)));
        var ss = Encoding.ASCII.GetBytes("SS" + new string('m', 30));
        await h.Viewer.SendAsync(ss, ss.Length, room);
        Assert.Equal(ss, await h.Media.Task.WaitAsync(h.Cts.Token));

        // A LAN path is not WAN, so a WAN demotion leaves it; closing the room ends it.
        h.Manager.DemoteWanToRelay(Token, 60, "test");
        Assert.True(h.Manager.TrySendDirectDatagram(Token, media));
        h.Manager.CloseRoom(Token, "test");
        Assert.False(h.Manager.TrySendDirectDatagram(Token, media));
    }

    [Fact]
    public async Task Packets_under_a_wrong_key_get_no_answer_and_a_v2_session_punches_with_the_token()
    {
        using var h = new Harness();
        var room = await h.RoomEndPointAsync();
        h.Manager.BindSessionAuth(Token, 3, RandomNumberGenerator.GetBytes(32));
        using var wrong = new P2PReturnRoutabilityTracker(P2PSenderRole.Controller, P2PAuthV3.ComputeRelayContextId(Token), RandomNumberGenerator.GetBytes(32));
        var forged = wrong.BuildPunchForEndpoint(P2PReturnRoutabilityTracker.NormalizeEndpointKey(room));
        await h.Viewer.SendAsync(forged, forged.Length, room);
        using (var quiet = CancellationTokenSource.CreateLinkedTokenSource(h.Cts.Token))
        {
            quiet.CancelAfter(500);
            // Getting no reply within 500 ms is the expected outcome.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => h.Viewer.ReceiveAsync(quiet.Token).AsTask());
        }
        // Nothing was promoted, so there is no direct path.
        Assert.False(h.Manager.TrySendDirectDatagram(Token, new byte[1]));

        // Legacy v2: no P2P key, the room punches SSPUNCH|token and promotes on SSPUNCH-ACK|token.
        h.Manager.CloseRoom(Token, "rejoin");
        h.Manager.OpenRoom(Token, "peer1", "127.0.0.1", null);
        h.Manager.BindSessionAuth(Token, 2, Array.Empty<byte>());
        h.Manager.HandleRemoteCandidate(Token, "127.0.0.1", h.ViewerPort, false);
        while (true)
        {
            var rx = await h.Viewer.ReceiveAsync(h.Cts.Token);
            // Skip anything that is not a punch for this token.
            if (!P2PPunchCodec.TryParse(rx.Buffer, Token, out var kind) || kind != P2PPunchKind.Punch) continue;
            var ack = P2PPunchCodec.BuildPunchAck(Token);
            await h.Viewer.SendAsync(ack, ack.Length, rx.RemoteEndPoint);
            break;
        }
        Assert.Equal(4, (await h.Promoted.Task.WaitAsync(h.Cts.Token)).Tier);
    }

    private static async Task<byte[]> ReceiveSkippingAuthAsync(Harness h)
    {
        while (true)
        {
            var rx = await h.Viewer.ReceiveAsync(h.Cts.Token);
            // SSPV packets are auth traffic; anything else is returned as payload.
            if (!P2PAuthV3.IsSspvPacket(rx.Buffer)) return rx.Buffer;
        }
    }
}
