using System.Security.Cryptography;
using System.Text;
using ValroVio.Protocol;

namespace ValroVio.Tests.Protocol;

public class CryptoTests
{
    /// <summary>Host ("controlled") and client ("controller") sessions keyed as the host and client key them.</summary>
    internal static (CryptoSession Host, CryptoSession Client) EstablishPair(bool v3, uint sessionId = 7)
    {
        // Both v3 sides take the same nonce, secret, transcript and session id. The v2 path keys
        // from the peer's public key, nonce and session id.
        var host = new CryptoSession("controlled");
        var client = new CryptoSession("controller");
        var nonce = RandomNumberGenerator.GetBytes(32);
        if (v3)
        {
            // Any 32-byte transcript works here, as long as both sides use the same one.
            var th = RandomNumberGenerator.GetBytes(32);
            var secret = Encoding.UTF8.GetBytes("123456");
            Assert.True(X25519.TryComputeSharedSecret(host.PrivateKey, client.PublicKey, out var hs));
            Assert.True(X25519.TryComputeSharedSecret(client.PrivateKey, host.PublicKey, out var cs));
            host.EstablishV3FromSharedSecret(hs, nonce, secret, th, sessionId);
            client.EstablishV3FromSharedSecret(cs, nonce, secret, th, sessionId);
        }
        else
        {
            host.Establish(client.PublicKey, nonce, sessionId);
            client.Establish(host.PublicKey, nonce, sessionId);
        }
        return (host, client);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Control_round_trips_both_ways_and_refuses_replay_tamper_reflection_and_other_sessions(bool v3)
    {
        var (host, client) = EstablishPair(v3);
        using var _h = host; using var _c = client;

        // A frame sent by the host cannot be fed back to the host (direction-bound keys and nonces).
        Assert.ThrowsAny<CryptographicException>(() => host.DecryptControl(host.EncryptControl("echo"u8)));

        var toHost = client.EncryptControl("{\"type\":\"input\"}"u8);
        Assert.Equal("{\"type\":\"input\"}"u8.ToArray(), host.DecryptControl(toHost));
        var toClient = host.EncryptControl("{\"type\":\"authResult\"}"u8);
        Assert.Equal("{\"type\":\"authResult\"}"u8.ToArray(), client.DecryptControl(toClient));

        // Replay of an accepted frame.
        Assert.ThrowsAny<CryptographicException>(() => host.DecryptControl(toHost));

        // A tampered frame is refused and does not advance the watermark.
        var next = client.EncryptControl("second"u8);
        var bad = (byte[])next.Clone();
        // Flipping one bit must break authentication.
        bad[10] ^= 0x01;
        Assert.ThrowsAny<CryptographicException>(() => host.DecryptControl(bad));
        Assert.Equal("second"u8.ToArray(), host.DecryptControl(next));

        // 23 bytes is too short to be a control frame.
        Assert.ThrowsAny<CryptographicException>(() => host.DecryptControl(new byte[23]));
        // A frame from another session's client.
        Assert.ThrowsAny<CryptographicException>(() => host.DecryptControl(EstablishPair(v3).Client.EncryptControl("x"u8)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Media_round_trips_both_ways_and_tampered_header_is_refused(bool v3)
    {
        var (host, client) = EstablishPair(v3, sessionId: 42);
        var payload = RandomNumberGenerator.GetBytes(3000);
        // A 3000-byte frame split into packets of at most 1200 bytes, all carrying session 42.
        var packets = new VideoPacketizer(1200).PacketizeFrame(9, payload, 1234, keyframe: true, sessionID: 42);

        foreach (var p in packets)
        {
            var wire = host.EncryptMedia(p);
            // Byte 3 carries 0x20 on every encrypted packet.
            Assert.NotEqual(0, wire[3] & 0x20);
            Assert.Equal(p, client.DecryptMedia(wire));

            var bad = (byte[])wire.Clone();
            bad[5] ^= 0x01; // frame id is AAD
            Assert.ThrowsAny<CryptographicException>(() => client.DecryptMedia(bad));
        }

        var up = client.EncryptMedia(packets[0], overridePacketSequence: 777);
        var back = host.DecryptMedia(up);
        Assert.Equal(777u, VideoPacketHeader.Decode(back)!.Value.PacketSequence);
        // Only the sequence is overridden; everything past the 28-byte header is unchanged.
        Assert.Equal(packets[0].AsSpan(28).ToArray(), back.AsSpan(28).ToArray());

        // Plaintext media passes in v2 sessions only.
        if (v3)
            Assert.ThrowsAny<CryptographicException>(() => client.DecryptMedia(packets[0]));
        else
            Assert.Equal(packets[0], client.DecryptMedia(packets[0]));
    }

    [Fact]
    public void Media_encryption_refuses_v1_headers()
    {
        var (host, _) = EstablishPair(v3: false);
        var v1 = new byte[40];
        // A header of 'S','S' and version 1 is refused for encryption with an argument error.
        v1[0] = (byte)'S'; v1[1] = (byte)'S'; v1[2] = 1;
        Assert.Throws<ArgumentException>(() => host.EncryptMedia(v1));
    }

    [Fact]
    public void Fast_datagrams_round_trip_with_a_64_slot_replay_window()
    {
        var (host, client) = EstablishPair(v3: true, sessionId: 5);

        var first = client.EncryptFastDatagram("ping"u8);
        // The session id can be read before decryption, so a datagram can be routed to its
        // session.
        Assert.Equal(5u, CryptoSession.PeekFastDatagramSessionID(first));
        var (plain, seq) = host.DecryptFastDatagram(first);
        Assert.Equal("ping"u8.ToArray(), plain);
        // The first datagram in each direction carries counter 1.
        Assert.Equal(1ul, seq);
        Assert.Equal("pong"u8.ToArray(), client.DecryptFastDatagram(host.EncryptFastDatagram("pong"u8)).plaintext);

        // Out of order inside the window is fine; a repeat is not.
        var frames = Enumerable.Range(0, 70).Select(i => client.EncryptFastDatagram(new[] { (byte)i })).ToArray();
        Assert.Equal(new byte[] { 69 }, host.DecryptFastDatagram(frames[69]).plaintext);
        Assert.Equal(new byte[] { 10 }, host.DecryptFastDatagram(frames[10]).plaintext);
        Assert.ThrowsAny<CryptographicException>(() => host.DecryptFastDatagram(frames[10]));
        Assert.ThrowsAny<CryptographicException>(() => host.DecryptFastDatagram(first));
        // Counter 2 (frames[0]) is 69 below the highest (71): outside the window.
        Assert.ThrowsAny<CryptographicException>(() => host.DecryptFastDatagram(frames[0]));

        var bad = client.EncryptFastDatagram("x"u8);
        bad[4] ^= 0x01; // session id is AAD
        Assert.ThrowsAny<CryptographicException>(() => host.DecryptFastDatagram(bad));
        // Ten bytes is too short to hold a session id, so Peek returns null.
        Assert.Null(CryptoSession.PeekFastDatagramSessionID(new byte[10]));
    }

    [Fact]
    public void Sessions_refuse_work_before_establish_and_bad_key_lengths()
    {
        using var s = new CryptoSession("controlled");
        Assert.False(s.IsEstablished);
        Assert.Throws<InvalidOperationException>(() => s.EncryptControl("x"u8));
        Assert.Throws<InvalidOperationException>(() => s.EncryptFastDatagram("x"u8));
        Assert.Throws<ArgumentException>(() => s.Establish(new byte[31], new byte[32], 1));
        // A 16-byte private key is refused at construction.
        Assert.Throws<ArgumentException>(() => new CryptoSession("controller", new byte[16]));
    }

    [Fact]
    public void Legacy_access_code_proof_binds_code_and_keys()
    {
        var nonce = RandomNumberGenerator.GetBytes(32);
        var c = RandomNumberGenerator.GetBytes(32);
        var h = RandomNumberGenerator.GetBytes(32);
        var proof = CryptoSession.ComputeAccessCodeProof("123456", nonce, c, h);
        Assert.Equal(proof, CryptoSession.ComputeAccessCodeProof("123456", nonce, c, h));
        Assert.NotEqual(proof, CryptoSession.ComputeAccessCodeProof("123457", nonce, c, h));
        // Swapping the client and host keys changes the proof, so their order is bound.
        Assert.NotEqual(proof, CryptoSession.ComputeAccessCodeProof("123456", nonce, h, c));
    }
}
