/*
 * Builds and reads STUN Binding messages on raw byte buffers. Each message has a 20-byte header
 * (big-endian type, attribute length, magic cookie, 12-byte transaction ID), followed by
 * 4-byte-aligned attributes. BuildBindingRequest creates a request and hands back its random
 * transaction ID, which the caller must pass to TryParseBindingResponse so only the matching reply
 * is accepted. TryExtractUsername reads the USERNAME of an incoming request, and StripChannelData
 * removes a length-prefixed header before parsing.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace ValroVio.Protocol;

public static class StunCodec
{
    public const uint MagicCookie = 0x2112A442;

    private const ushort BindingRequestType = 0x0001;
    private const ushort BindingResponseType = 0x0101;

    private const ushort AttrMappedAddress = 0x0001;
    private const ushort AttrUsername = 0x0006;
    private const ushort AttrXorMappedAddress = 0x0020;

    public static byte[] BuildBindingRequest(out byte[] transactionId) =>
        BuildBindingRequest(out transactionId, usernameSessionToken: null);

    /// <summary>Build a STUN Binding Request, optionally including a USERNAME attribute
    /// containing the session token.</summary>
    public static byte[] BuildBindingRequest(out byte[] transactionId, string? usernameSessionToken)
    {
        // Twelve random bytes from the cryptographic generator; the caller keeps them to match the
        // response.
        transactionId = System.Security.Cryptography.RandomNumberGenerator.GetBytes(12);

        // With no token the request is the bare header with attribute length 0.
        if (string.IsNullOrEmpty(usernameSessionToken))
        {
            var msg = new byte[20];
            BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(0, 2), BindingRequestType);
            BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(2, 2), 0);
            BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(4, 4), MagicCookie);
            Buffer.BlockCopy(transactionId, 0, msg, 8, 12);
            return msg;
        }

        var tokenBytes = Encoding.UTF8.GetBytes(usernameSessionToken);
        var usernameValueLen = tokenBytes.Length;
        // The value is padded to a multiple of 4 while its own length field keeps the real size: a
        // 5-byte token pads to 8, so attrSize is 12, the header length is 12 and the message 32
        // bytes, with the padding left zero from the new array.
        var paddedLen = (usernameValueLen + 3) & ~3;
        var attrSize = 4 + paddedLen;
        if (attrSize > ushort.MaxValue)
            throw new ArgumentException("STUN USERNAME exceeds maximum attribute size", nameof(usernameSessionToken));

        var requestWithUsername = new byte[20 + attrSize];
        BinaryPrimitives.WriteUInt16BigEndian(requestWithUsername.AsSpan(0, 2), BindingRequestType);
        BinaryPrimitives.WriteUInt16BigEndian(requestWithUsername.AsSpan(2, 2), (ushort)attrSize);
        BinaryPrimitives.WriteUInt32BigEndian(requestWithUsername.AsSpan(4, 4), MagicCookie);
        Buffer.BlockCopy(transactionId, 0, requestWithUsername, 8, 12);
        BinaryPrimitives.WriteUInt16BigEndian(requestWithUsername.AsSpan(20, 2), AttrUsername);
        BinaryPrimitives.WriteUInt16BigEndian(requestWithUsername.AsSpan(22, 2), (ushort)usernameValueLen);
        Buffer.BlockCopy(tokenBytes, 0, requestWithUsername, 24, usernameValueLen);
        return requestWithUsername;
    }

    /// <summary>Strip a 4-byte channel header (big-endian length) if present.</summary>
    public static byte[] StripChannelData(byte[] buf)
    {
        if (buf.Length < 4) return buf;
        // The first two bytes are read as a length; the prefix is stripped only when length + 4
        // equals the buffer size, e.g. 0x0014 in a 24-byte buffer, otherwise the buffer comes back
        // unchanged.
        var len = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(0, 2));
        if (len + 4 == buf.Length)
            return buf[4..];
        return buf;
    }

    /// <summary>Extract the USERNAME string from a STUN Binding Request.
    /// Returns false if not a valid Binding Request or USERNAME is missing.</summary>
    public static bool TryExtractUsername(ReadOnlySpan<byte> datagram, out string username)
    {
        username = string.Empty;
        if (datagram.Length < 20) return false;

        var type = BinaryPrimitives.ReadUInt16BigEndian(datagram[..2]);
        if (type != BindingRequestType) return false;

        var cookie = BinaryPrimitives.ReadUInt32BigEndian(datagram.Slice(4, 4));
        if (cookie != MagicCookie) return false;

        var attrLen = BinaryPrimitives.ReadUInt16BigEndian(datagram.Slice(2, 2));
        // The attribute length must be a multiple of 4 and fit the datagram; the transaction ID
        // isn't checked, and bytes past the declared length are ignored.
        if ((attrLen & 3) != 0 || 20 + attrLen > datagram.Length) return false;

        var msgEnd = 20 + attrLen;
        var offset = 20;

        while (offset + 4 <= msgEnd)
        {
            var attrType = BinaryPrimitives.ReadUInt16BigEndian(datagram.Slice(offset, 2));
            var valLen = BinaryPrimitives.ReadUInt16BigEndian(datagram.Slice(offset + 2, 2));
            offset += 4;
            // An attribute running past the message rejects the whole datagram; only the first
            // USERNAME is returned.
            if (offset + valLen > msgEnd) return false;

            if (attrType == AttrUsername)
            {
                username = Encoding.UTF8.GetString(datagram.Slice(offset, valLen));
                return true;
            }

            offset += (valLen + 3) & ~3;
        }

        return false;
    }

    /// <summary>Parse a Binding Success Response and return the XOR-MAPPED-ADDRESS (port).
    /// If XOR-MAPPED-ADDRESS is absent, falls back to MAPPED-ADDRESS.</summary>
    /// <remarks>STUN attributes are 4-byte aligned; iterate with <c>(n + 3) &amp; ~3</c>,
    /// not <c>n + (n % 4)</c> (wrong for n ≡ 3 mod 4).</remarks>
    public static bool TryParseBindingResponse(
        ReadOnlySpan<byte> datagram,
        ReadOnlySpan<byte> expectedTransactionId,
        out string host,
        out int port)
    {
        host = string.Empty;
        port = 0;
        if (datagram.Length < 20 || expectedTransactionId.Length != 12)
            return false;

        var type = BinaryPrimitives.ReadUInt16BigEndian(datagram[..2]);
        if (type != BindingResponseType)
            return false;

        var cookie = BinaryPrimitives.ReadUInt32BigEndian(datagram.Slice(4, 4));
        if (cookie != MagicCookie)
            return false;

        // A reply to any other request is rejected.
        if (!datagram.Slice(8, 12).SequenceEqual(expectedTransactionId))
            return false;

        var attrLen = BinaryPrimitives.ReadUInt16BigEndian(datagram.Slice(2, 2));
        // Unlike TryExtractUsername, a declared length past the datagram is clamped, and an
        // overrunning attribute just ends the scan, keeping any MAPPED-ADDRESS fallback found
        // before it.
        var msgEnd = Math.Min(datagram.Length, 20 + attrLen);

        string? mappedHost = null;
        int mappedPort = 0;
        Span<byte> magic = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(magic, MagicCookie);
        Span<byte> addr4 = stackalloc byte[4];
        Span<byte> addr6 = stackalloc byte[16];

        var offset = 20;
        while (offset + 4 <= msgEnd)
        {
            var attrType = BinaryPrimitives.ReadUInt16BigEndian(datagram.Slice(offset, 2));
            var valLen = BinaryPrimitives.ReadUInt16BigEndian(datagram.Slice(offset + 2, 2));
            offset += 4;

            if (offset + valLen > msgEnd)
                break;

            var isXorMapped = attrType == AttrXorMappedAddress;
            var isMapped = attrType == AttrMappedAddress;

            if ((isXorMapped || isMapped) && valLen >= 8)
            {
                // Address values hold a family byte at offset 1 (0x01 for IPv4, 0x02 for IPv6),
                // the port at 2 and the address from 4. The XOR form masks the port with the
                // cookie's top 16 bits: encoded 0xE112 XOR 0x2112 gives 49152.
                var addrType = datagram[offset + 1];
                var decodedPort = BinaryPrimitives.ReadUInt16BigEndian(datagram.Slice(offset + 2, 2));
                if (isXorMapped)
                    decodedPort ^= (ushort)(MagicCookie >> 16);

                IPAddress? parsed = null;
                if (addrType == 0x01 && valLen >= 8)
                {
                    for (var i = 0; i < 4; i++)
                        addr4[i] = isXorMapped
                            ? (byte)(datagram[offset + 4 + i] ^ magic[i])
                            : datagram[offset + 4 + i];
                    parsed = new IPAddress(addr4);
                }
                else if (addrType == 0x02 && valLen >= 20)
                {
                    for (var i = 0; i < 16; i++)
                    {
                        // IPv6 uses the cookie for the first 4 bytes and the transaction ID for
                        // the other 12.
                        var maskByte = i < 4 ? magic[i] : expectedTransactionId[i - 4];
                        addr6[i] = isXorMapped
                            ? (byte)(datagram[offset + 4 + i] ^ maskByte)
                            : datagram[offset + 4 + i];
                    }
                    parsed = new IPAddress(addr6);
                }

                // Port 0 or an unrecognised family is skipped.
                if (parsed is not null && decodedPort > 0 && decodedPort <= 65535)
                {
                    var h = P2PAddressClassifier.FormatCleanAddress(parsed);
                    // The first XOR-MAPPED-ADDRESS wins at once; a plain MAPPED-ADDRESS is only
                    // remembered, the first one seen, in case no XOR form follows.
                    if (isXorMapped)
                    {
                        host = h;
                        port = decodedPort;
                        return true;
                    }

                    mappedHost ??= h;
                    mappedPort = mappedPort == 0 ? decodedPort : mappedPort;
                }
            }

            offset += (valLen + 3) & ~3;
        }

        if (!string.IsNullOrEmpty(mappedHost) && mappedPort > 0)
        {
            host = mappedHost;
            port = mappedPort;
            return true;
        }

        return false;
    }
}
