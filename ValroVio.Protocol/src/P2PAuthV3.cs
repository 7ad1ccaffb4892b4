using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ValroVio.Protocol;

public readonly record struct P2PAuthPacket(
    P2PAuthPacketType PacketType,
    P2PSenderRole SenderRole,
    byte Flags,
    byte[] Challenge,
    byte[] ContextId,
    byte[] Mac);

/// <summary>
/// P2P media socket authentication. Provides the auth v3 48-byte control
/// datagram (<c>SSPV</c> magic) used to prove possession of
/// <c>K_p2p_auth</c> on the media path.
/// </summary>
/// <remarks>
/// <para>The SSPV MAC input is exactly the first 32 bytes of the 48-byte
/// packet (the header), and the truncated 16-byte MAC is appended at
/// offsets 32..48.</para>
/// <para>Relay <c>ContextID</c> is the 128-bit truncation of
/// <c>SHA256(UTF8(SessionToken))</c>; LAN <c>ContextID</c> is the
/// 4-byte SessionID padded with 12 leading zero bytes.</para>
/// </remarks>
public static class P2PAuthV3
{
    public const int PacketLength = 48;
    public const int HeaderLength = 32;
    public const int ChallengeLength = 8;
    public const int ContextIdLength = 16;
    public const int MacLength = 16;
    public const byte WireVersion = 3;

    /// <summary>
    /// Computes the 16-byte ContextID for a Relay session: the first 16 bytes
    /// of <c>SHA256(UTF8(SessionToken))</c>.
    /// </summary>
    public static byte[] ComputeRelayContextId(string sessionToken)
    {
        if (string.IsNullOrEmpty(sessionToken))
            throw new ArgumentException("Session token must be non-empty", nameof(sessionToken));
        // SHA-256 is 32 bytes and only the first 16 are kept as the ContextID.
        var sha = SHA256.HashData(Encoding.UTF8.GetBytes(sessionToken));
        return sha[..ContextIdLength];
    }

    /// <summary>
    /// Computes the 16-byte ContextID for a LAN session: twelve zero bytes
    /// followed by the big-endian 4-byte SessionID.
    /// </summary>
    public static byte[] ComputeLanContextId(uint sessionId)
    {
        var buffer = new byte[ContextIdLength];
        // Bytes 0..11 stay zero from allocation. SessionID 1 gives twelve zeros then 00 00 00 01.
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(12, 4), sessionId);
        return buffer;
    }

    /// <summary>
    /// Returns <c>true</c> when the buffer looks like an auth v3 48-byte SSPV
    /// control datagram (<c>SSPV</c> magic, version 3, length 48).
    /// </summary>
    public static bool IsSspvPacket(ReadOnlySpan<byte> datagram)
    {
        return datagram.Length == PacketLength &&
               datagram[0] == (byte)'S' &&
               datagram[1] == (byte)'S' &&
               datagram[2] == (byte)'P' &&
               datagram[3] == (byte)'V' &&
               datagram[4] == WireVersion;
    }

    /// <summary>
    /// Builds a 48-byte SSPV control datagram bound to
    /// <paramref name="kP2pAuth32"/>, with the 8-byte challenge and 16-byte
    /// ContextID prefilled.
    /// </summary>
    public static byte[] BuildPacket(
        ReadOnlySpan<byte> kP2pAuth32,
        P2PAuthPacketType packetType,
        P2PSenderRole senderRole,
        ReadOnlySpan<byte> challenge8,
        ReadOnlySpan<byte> contextId16)
    {
        // HeaderLength is 32, which is also the required key length here.
        if (kP2pAuth32.Length != HeaderLength)
            throw new ArgumentException("K_p2p_auth must be 32 bytes", nameof(kP2pAuth32));
        if (challenge8.Length != ChallengeLength)
            throw new ArgumentException("Challenge must be 8 bytes", nameof(challenge8));
        if (contextId16.Length != ContextIdLength)
            throw new ArgumentException("ContextID must be 16 bytes", nameof(contextId16));

        var packet = new byte[PacketLength];
        packet[0] = (byte)'S';
        packet[1] = (byte)'S';
        packet[2] = (byte)'P';
        packet[3] = (byte)'V';
        packet[4] = WireVersion;
        packet[5] = (byte)packetType;
        packet[6] = (byte)senderRole;
        // Flags are always zero on send. TryVerifyPacket rejects any other value.
        packet[7] = 0;
        challenge8.CopyTo(packet.AsSpan(8, ChallengeLength));
        contextId16.CopyTo(packet.AsSpan(16, ContextIdLength));

        // The MAC covers bytes 0..31: magic, version, type, role, flags, challenge and ContextID.
        // Changing any of them invalidates the packet.
        var fullMac = HMACSHA256.HashData(kP2pAuth32, packet.AsSpan(0, HeaderLength));
        try
        {
            // Only the first 16 bytes of the 32-byte HMAC are sent. They fill bytes 32..47.
            fullMac.AsSpan(0, MacLength).CopyTo(packet.AsSpan(HeaderLength, MacLength));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(fullMac);
        }
        return packet;
    }

    /// <summary>
    /// Verifies an SSPV datagram. Rejects wrong magic / wrong version /
    /// unknown packetType / unknown or unexpected senderRole / non-zero flags /
    /// wrong contextId / MAC mismatch. On success exposes the parsed packet
    /// via the <paramref name="packet"/> out parameter.
    /// </summary>
    public static bool TryVerifyPacket(
        ReadOnlySpan<byte> datagram,
        ReadOnlySpan<byte> kP2pAuth32,
        ReadOnlySpan<byte> expectedContextId16,
        P2PSenderRole? expectedSenderRole,
        out P2PAuthPacket packet)
    {
        packet = default;
        if (!IsSspvPacket(datagram)) return false;
        if (kP2pAuth32.Length != HeaderLength) return false;
        if (expectedContextId16.Length != ContextIdLength) return false;

        var ptRaw = datagram[5];
        // Type must lie in the range Punch..LanHelloAck, which assumes the enum values in between are
        // contiguous.
        if (ptRaw < (byte)P2PAuthPacketType.Punch ||
            ptRaw > (byte)P2PAuthPacketType.LanHelloAck)
            return false;

        var roleRaw = datagram[6];
        if (roleRaw != (byte)P2PSenderRole.Controller &&
            roleRaw != (byte)P2PSenderRole.Host) return false;

        // A null expected role accepts either known role. A set role rejects packets sent by the
        // other side.
        if (expectedSenderRole is { } requiredRole && roleRaw != (byte)requiredRole)
            return false;

        if (datagram[7] != 0) return false;

        var contextId = datagram.Slice(16, ContextIdLength);
        // The ContextID is compared in constant time before the MAC, so a packet from another
        // session fails without revealing where the bytes differ.
        if (!CryptographicOperations.FixedTimeEquals(contextId, expectedContextId16))
            return false;

        var fullMac = HMACSHA256.HashData(kP2pAuth32, datagram.Slice(0, HeaderLength));
        bool macOk;
        try
        {
            // Compares against the same truncated 16 bytes the sender appended.
            macOk = CryptographicOperations.FixedTimeEquals(fullMac.AsSpan(0, MacLength), datagram.Slice(HeaderLength, MacLength));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(fullMac);
        }
        if (!macOk) return false;

        packet = new P2PAuthPacket(
            (P2PAuthPacketType)ptRaw,
            (P2PSenderRole)roleRaw,
            datagram[7],
            datagram.Slice(8, ChallengeLength).ToArray(),
            contextId.ToArray(),
            datagram.Slice(HeaderLength, MacLength).ToArray());
        return true;
    }
}
