using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using ValroVio.Protocol;

namespace ValroVio.Tests.Protocol;

public class P2PTests
{
    /// <summary>A STUN binding success response carrying (XOR-)MAPPED-ADDRESS, as a relay's STUN port sends it.</summary>
    private static byte[] BindingResponse(byte[] txId, IPEndPoint mapped, bool xor = true)
    {
        var addr = mapped.Address.GetAddressBytes();
        var valLen = 4 + addr.Length;
        var msg = new byte[20 + 4 + valLen];
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(0), 0x0101);
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(2), (ushort)(4 + valLen));
        BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(4), StunCodec.MagicCookie);
        txId.CopyTo(msg, 8);
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(20), (ushort)(xor ? 0x0020 : 0x0001));
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(22), (ushort)valLen);
        msg[25] = (byte)(addr.Length == 4 ? 1 : 2);
        var mask = new byte[16];
        BinaryPrimitives.WriteUInt32BigEndian(mask, StunCodec.MagicCookie);
        txId.CopyTo(mask, 4);
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(26), (ushort)(mapped.Port ^ (xor ? 0x2112 : 0)));
        for (var i = 0; i < addr.Length; i++)
            msg[28 + i] = (byte)(addr[i] ^ (xor ? mask[i] : 0));
        return msg;
    }

    /// <summary>Answers one binding request with the sender's own endpoint and returns that request.</summary>
    private static async Task<UdpReceiveResult> AnswerOneBindingAsync(UdpClient server)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var req = await server.ReceiveAsync(cts.Token);
        await server.SendAsync(BindingResponse(req.Buffer.AsSpan(8, 12).ToArray(), req.RemoteEndPoint), req.RemoteEndPoint, cts.Token);
        return req;
    }

    [Fact]
    public async Task Stun_discovery_over_loopback_returns_the_mapped_endpoint_and_carries_the_session_token()
    {
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)server.Client.LocalEndPoint!).Port;
        var serve = AnswerOneBindingAsync(server);

        var ep = await STUNClient.DiscoverReflexiveEndpointAsync("127.0.0.1", port, 3000, "sess-token-1");
        var req = await serve;
        StunCodec.TryExtractUsername(req.Buffer, out var user);
        Assert.Equal("sess-token-1", user);
        Assert.Equal(req.RemoteEndPoint, ep);

        // Loopback maps each socket to its own port, so both servers must be asked from one socket
        // for the NAT to be labelled cone.
        using var second = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var serveBoth = Task.WhenAll(AnswerOneBindingAsync(server), AnswerOneBindingAsync(second));
        var (type, mapped) = await STUNClient.ClassifyNATAsync("127.0.0.1", port, "127.0.0.1", ((IPEndPoint)second.Client.LocalEndPoint!).Port);
        await serveBoth;
        Assert.StartsWith("Cone NAT", type);
        Assert.NotNull(mapped);
    }

    [Fact]
    public void Stun_codec_parses_xor_ipv6_and_plain_mapped_addresses_and_refuses_foreign_transactions()
    {
        var req = StunCodec.BuildBindingRequest(out var tx);
        Assert.Equal(20, req.Length);
        Assert.False(StunCodec.TryExtractUsername(req, out _));

        var v4 = new IPEndPoint(IPAddress.Parse("203.0.113.7"), 54321);
        Assert.True(StunCodec.TryParseBindingResponse(BindingResponse(tx, v4), tx, out var h, out var p));
        Assert.Equal(("203.0.113.7", 54321), (h, p));
        Assert.True(StunCodec.TryParseBindingResponse(BindingResponse(tx, v4, xor: false), tx, out h, out p));
        Assert.Equal(("203.0.113.7", 54321), (h, p));

        var v6 = new IPEndPoint(IPAddress.Parse("2001:db8::42"), 40000);
        Assert.True(StunCodec.TryParseBindingResponse(BindingResponse(tx, v6), tx, out h, out p));
        Assert.Equal(IPAddress.Parse("2001:db8::42"), IPAddress.Parse(h));
        Assert.Equal(40000, p);

        var otherTx = RandomNumberGenerator.GetBytes(12);
        Assert.False(StunCodec.TryParseBindingResponse(BindingResponse(otherTx, v4), tx, out _, out _));
        Assert.False(StunCodec.TryParseBindingResponse(req, tx, out _, out _)); // a request is not a response
        Assert.False(StunCodec.TryParseBindingResponse(new byte[19], tx, out _, out _));

        // TURN ChannelData framing is stripped only when its length matches.
        var framed = new byte[4 + 20];
        BinaryPrimitives.WriteUInt16BigEndian(framed.AsSpan(0), 20);
        Assert.Equal(20, StunCodec.StripChannelData(framed).Length);
        Assert.Equal(req, StunCodec.StripChannelData(req));
    }

    [Theory]
    [InlineData(P2PPunchKind.Punch)]
    [InlineData(P2PPunchKind.PunchAck)]
    [InlineData(P2PPunchKind.KeepAlive)]
    [InlineData(P2PPunchKind.KeepAliveAck)]
    public void Punch_messages_parse_back_only_for_their_own_session_token(P2PPunchKind kind)
    {
        const string token = "abc123";
        var wire = kind switch
        {
            P2PPunchKind.Punch => P2PPunchCodec.BuildPunch(token),
            P2PPunchKind.PunchAck => P2PPunchCodec.BuildPunchAck(token),
            P2PPunchKind.KeepAlive => P2PPunchCodec.BuildKeepAlive(token),
            _ => P2PPunchCodec.BuildKeepAliveAck(token),
        };
        Assert.True(P2PPunchCodec.TryParse(wire, token, out var parsed));
        Assert.Equal(kind, parsed);
        Assert.False(P2PPunchCodec.TryParse(wire, "abc124", out _));
    }

    [Theory]
    [InlineData("SSRP|abc123|controlled")]
    [InlineData("SSPUNCH-XX|abc123")]
    [InlineData("SSPUNCH|")]
    [InlineData("SS")]
    public void Punch_codec_refuses_other_datagrams(string raw)
        => Assert.False(P2PPunchCodec.TryParse(System.Text.Encoding.UTF8.GetBytes(raw), "abc123", out _));

    [Fact]
    public void P2P_auth_packets_from_the_peer_verify_and_reflections_or_foreign_contexts_do_not()
    {
        var (host, client) = CryptoTests.EstablishPair(v3: true);
        var ctx = P2PAuthV3.ComputeRelayContextId("relay-session-token");
        var challenge = RandomNumberGenerator.GetBytes(8);

        var punch = host.BuildP2PAuthPacket(P2PAuthPacketType.Punch, challenge, ctx);
        Assert.True(P2PAuthV3.IsSspvPacket(punch));
        Assert.True(client.TryVerifyPeerP2PAuthPacket(punch, ctx, out var pkt));
        Assert.Equal(P2PAuthPacketType.Punch, pkt.PacketType);
        Assert.Equal(P2PSenderRole.Host, pkt.SenderRole);
        Assert.Equal(challenge, pkt.Challenge);

        Assert.False(host.TryVerifyPeerP2PAuthPacket(punch, ctx, out _));           // own packet reflected
        Assert.False(client.TryVerifyPeerP2PAuthPacket(punch, P2PAuthV3.ComputeLanContextId(7), out _));
        var (_, otherClient) = CryptoTests.EstablishPair(v3: true);
        Assert.False(otherClient.TryVerifyPeerP2PAuthPacket(punch, ctx, out _));     // another session's key

        var ack = client.BuildP2PAuthPacket(P2PAuthPacketType.LanHelloAck, challenge, ctx);
        Assert.True(host.TryVerifyPeerP2PAuthPacket(ack, ctx, out var ackPkt));
        Assert.Equal(P2PSenderRole.Controller, ackPkt.SenderRole);

        // v2 sessions have no P2P auth key.
        var (v2Host, _) = CryptoTests.EstablishPair(v3: false);
        Assert.False(v2Host.HasP2PAuthKey);
        Assert.Throws<InvalidOperationException>(() => v2Host.BuildP2PAuthPacket(P2PAuthPacketType.Punch, challenge, ctx));
    }

    [Theory]
    [InlineData(5, 0x00)]  // packet type 0
    [InlineData(5, 0x07)]  // packet type past LanHelloAck
    [InlineData(6, 0x03)]  // unknown sender role
    [InlineData(7, 0x01)]  // non-zero flags
    [InlineData(9, 0x01)]  // challenge byte (MAC covers it)
    [InlineData(40, 0x01)] // MAC byte
    [InlineData(4, 0x02)]  // wire version
    public void P2P_auth_packet_with_any_altered_byte_is_refused(int index, byte value)
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var ctx = P2PAuthV3.ComputeLanContextId(1234);
        var packet = P2PAuthV3.BuildPacket(key, P2PAuthPacketType.Keepalive, P2PSenderRole.Controller, new byte[8], ctx);
        Assert.True(P2PAuthV3.TryVerifyPacket(packet, key, ctx, P2PSenderRole.Controller, out _));
        Assert.False(P2PAuthV3.TryVerifyPacket(packet, key, ctx, P2PSenderRole.Host, out _));

        if (index is 9 or 40) packet[index] ^= value; else packet[index] = value;
        Assert.False(P2PAuthV3.TryVerifyPacket(packet, key, ctx, null, out _));
    }
}
