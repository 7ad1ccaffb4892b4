using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ValroVio.Protocol;

/// <summary>
/// Key and MAC helpers for agent-notify decisions sent back from a phone through the relay.
/// </summary>
public static class AgentNotifyCrypto
{
    private const int KeyLength = 32;
    private const int RouteIdLength = 16;
    private const int RequestIdLength = 16;
    private const int RequestDigestLength = 32;
    private const int MacLength = 32;

    private static readonly byte[] DecisionMacDomain = Encoding.ASCII.GetBytes("valrovio-agent-notify-decision-v1");

    /// <summary>Host device ids are bound in the 123-456-789 form, as in the auth v3 transcript.</summary>
    public static string NormalizeHostDeviceId(string hostDeviceId) =>
        AuthV3Crypto.NormalizeDeviceId(hostDeviceId ?? string.Empty);

    /// <summary>
    /// Parses hex of either case after trimming. Null, odd-length or non-hex text returns false
    /// with an empty array.
    /// </summary>
    public static bool TryParseHex(string hex, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        var s = hex?.Trim();
        if (string.IsNullOrEmpty(s) || s.Length % 2 != 0)
            return false;
        try
        {
            bytes = Convert.FromHexString(s);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// MAC = HMAC-SHA256(K_decision, domain || u32 BE len || UTF8(normalized hostDeviceId) ||
    /// routeId16 || requestId16 || requestDigest32 || u32 BE len || UTF8(wire decision) || u64 BE expiry).
    /// </summary>
    internal static byte[] ComputeDecisionMac(
        byte[] kDecision,
        string hostDeviceId,
        byte[] routeId16,
        byte[] requestId16,
        byte[] requestDigest,
        AgentNotifyDecisionKind decision,
        ulong expiry)
    {
        if (kDecision is not { Length: KeyLength })
            throw new AgentNotifyCryptoException(AgentNotifyCryptoErrorCode.InvalidKeyLength, "K_decision must be 32 bytes");
        if (routeId16 is not { Length: RouteIdLength })
            throw new AgentNotifyCryptoException(AgentNotifyCryptoErrorCode.InvalidRouteIdLength, "Route id must be 16 bytes");
        if (requestId16 is not { Length: RequestIdLength })
            throw new AgentNotifyCryptoException(AgentNotifyCryptoErrorCode.InvalidRequestIdLength, "Request id must be 16 bytes");
        if (requestDigest is not { Length: RequestDigestLength })
            throw new AgentNotifyCryptoException(AgentNotifyCryptoErrorCode.InvalidRequestDigestLength, "Request digest must be 32 bytes");

        var hostIdBytes = Encoding.UTF8.GetBytes(NormalizeHostDeviceId(hostDeviceId));
        var decisionBytes = Encoding.UTF8.GetBytes(AgentNotifyWireCodec.ToWire(decision));
        var input = new byte[DecisionMacDomain.Length + 4 + hostIdBytes.Length + RouteIdLength + RequestIdLength
                             + RequestDigestLength + 4 + decisionBytes.Length + 8];
        var span = input.AsSpan();
        DecisionMacDomain.CopyTo(span);
        span = span[DecisionMacDomain.Length..];
        BinaryPrimitives.WriteUInt32BigEndian(span, (uint)hostIdBytes.Length);
        hostIdBytes.CopyTo(span[4..]);
        span = span[(4 + hostIdBytes.Length)..];
        routeId16.CopyTo(span);
        requestId16.CopyTo(span[RouteIdLength..]);
        requestDigest.CopyTo(span[(RouteIdLength + RequestIdLength)..]);
        span = span[(RouteIdLength + RequestIdLength + RequestDigestLength)..];
        BinaryPrimitives.WriteUInt32BigEndian(span, (uint)decisionBytes.Length);
        decisionBytes.CopyTo(span[4..]);
        BinaryPrimitives.WriteUInt64BigEndian(span[(4 + decisionBytes.Length)..], expiry);
        return HMACSHA256.HashData(kDecision, input);
    }

    /// <summary>Recomputes the decision MAC and compares it in constant time; a MAC of another length fails.</summary>
    public static bool VerifyDecisionMac(
        ReadOnlySpan<byte> mac,
        byte[] kDecision,
        string hostDeviceId,
        byte[] routeId16,
        byte[] requestId16,
        byte[] requestDigest,
        AgentNotifyDecisionKind decision,
        ulong expiry)
    {
        if (mac.Length != MacLength)
            return false;
        var expected = ComputeDecisionMac(kDecision, hostDeviceId, routeId16, requestId16, requestDigest, decision, expiry);
        return CryptographicOperations.FixedTimeEquals(mac, expected);
    }
}
