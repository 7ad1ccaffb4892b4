/*
 * Builds and recognises the plain-text UDP hole-punch datagrams. Each builder joins a keyword, a
 * bar and the token, then encodes the result as UTF-8; TryParse reverses this for the four SSPUNCH
 * kinds. A datagram is accepted only when its token part equals the expected token byte for byte,
 * so packets from other sessions are ignored. SSRP probes are only built here: TryParse returns
 * false for them because their third byte is not 'P'.
 */
using System.Text;

namespace ValroVio.Protocol;

/// <summary>
/// UDP 打洞 datagram 编解码：纯内存 ASCII，不与 TCP JSON 信令混用（接收端需先按 "SSPUNCH" 关键字分流）。
/// 格式：<c>SSPUNCH|token</c>（发起端探测）、<c>SSPUNCH-ACK|token</c>（对端回复，证明双向可收发）、
/// <c>SSPUNCH-KA|token</c> / <c>SSPUNCH-KA-ACK|token</c>（打洞 socket 上的保活，防止 NAT 映射过期）、
/// <c>SSRP|sessionToken|role</c>（反射地址请求，role 默认 controlled）。
/// </summary>
public static class P2PPunchCodec
{
    public static byte[] BuildPunch(string sessionToken)
    {
        return Encoding.UTF8.GetBytes("SSPUNCH|" + sessionToken);
    }

    public static byte[] BuildPunchAck(string sessionToken)
    {
        return Encoding.UTF8.GetBytes("SSPUNCH-ACK|" + sessionToken);
    }

    public static byte[] BuildKeepAlive(string sessionToken)
    {
        return Encoding.UTF8.GetBytes("SSPUNCH-KA|" + sessionToken);
    }

    public static byte[] BuildKeepAliveAck(string sessionToken)
    {
        return Encoding.UTF8.GetBytes("SSPUNCH-KA-ACK|" + sessionToken);
    }

    /// <summary>构造 SSRP 反射地址请求 datagram。</summary>
    public static byte[] BuildSsrpReflexiveProbe(string sessionToken, string role = "controlled")
    {
        return Encoding.UTF8.GetBytes("SSRP|" + sessionToken + "|" + role);
    }

    /// <summary>
    /// 按会话 token 解析 datagram 类型；长度、关键字或 token 不匹配时返回 false。
    /// 长度只作为前置保护阈值（9..256 字节）。
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> datagram, string expectedSessionToken, out P2PPunchKind kind)
    {
        kind = P2PPunchKind.None;
        // The shortest valid datagram is "SSPUNCH|" (8 bytes) plus a one-byte token, which is 9
        // bytes. The upper bound caps the work spent on oversized input.
        if (datagram.Length < 9 || datagram.Length > 256)
        {
            return false;
        }

        // 先按 "SSP" 前缀快速分流，关键字本身在后面用 SequenceEqual 精确匹配
        if (datagram[0] != (byte)'S' || datagram[1] != (byte)'S' || datagram[2] != (byte)'P')
        {
            return false;
        }

        var barIndex = datagram.IndexOf((byte)'|');
        // The first bar must come after at least four keyword bytes and be followed by at least
        // one token byte. Because the first bar is used, the token itself may contain bars.
        if (barIndex <= 3 || barIndex >= datagram.Length - 1)
        {
            return false;
        }

        var tokenBytes = datagram[(barIndex + 1)..];
        // The expected token is re-encoded on every call, and the comparison is exact and
        // case-sensitive.
        var expectedBytes = Encoding.UTF8.GetBytes(expectedSessionToken);
        if (!tokenBytes.SequenceEqual(expectedBytes))
        {
            return false;
        }

        // Keywords are compared whole, so "SSPUNCH-KA" does not match "SSPUNCH" even though it
        // shares the prefix.
        var keyword = datagram[..barIndex];
        if (keyword.SequenceEqual("SSPUNCH"u8))
        {
            kind = P2PPunchKind.Punch;
            return true;
        }

        if (keyword.SequenceEqual("SSPUNCH-ACK"u8))
        {
            kind = P2PPunchKind.PunchAck;
            return true;
        }

        if (keyword.SequenceEqual("SSPUNCH-KA"u8))
        {
            kind = P2PPunchKind.KeepAlive;
            return true;
        }

        if (keyword.SequenceEqual("SSPUNCH-KA-ACK"u8))
        {
            kind = P2PPunchKind.KeepAliveAck;
            return true;
        }

        return false;
    }

}
