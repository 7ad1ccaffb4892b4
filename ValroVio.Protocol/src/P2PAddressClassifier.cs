/*
 * Stateless helpers that turn candidate IP addresses into numeric tiers, display labels and yes/no
 * filters for P2P path selection. String inputs are cleaned by StripZoneAndBrackets, parsed, and
 * routed by address family to ClassifyIPv4 or ClassifyIPv6. Those two read the raw bytes and test
 * prefixes in a fixed order. Most public predicates are thin checks on the resulting tier numbers,
 * and LinkLabel maps a tier back to a label. Adapter names are matched against a lowercase keyword
 * list. Tier 0 means an address to skip, not an error.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace ValroVio.Protocol;

/// <summary>
/// P2P 候选地址分类工具，所有函数无状态，供会话层、监听层、诊断层共用，
/// 统一虚拟网卡（Tailscale/WireGuard/ZeroTier/Hyper-V/VPN/WSL 等）识别、tier 分类与展示标签口径，
/// 避免 Host 与 Controller 两端出现分类不一致。
/// 不包含业务判断（何时发送、何时接受由调用方决定）。
/// </summary>
public static class P2PAddressClassifier
{
    /// <summary>
    /// tier 分级：
    /// 1=overlay（CGNAT 100.64.0.0/10、IPv6 ULA） 2=普通公网单播/NAT reflexive 3=IPv6 GUA 4=私网 LAN/环回。
    /// 空、非法格式或不可用地址返回 0。
    /// </summary>
    public static int ClassifyPeerTier(string host, bool isReflexive = false)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return 0;
        }

        // A host that is not an IP literal, such as a DNS name, yields 0. No lookup is performed.
        if (!IPAddress.TryParse(StripZoneAndBrackets(host), out var ip))
        {
            return 0;
        }

        return ClassifyPeerTier(ip, isReflexive);
    }

    /// <summary>
    /// IPAddress 重载。
    /// isReflexive 为 true 时，任何可用的 IPv4 地址（tier 非 0）均改判 tier=2（公网单播/NAT reflexive）。
    /// </summary>
    public static int ClassifyPeerTier(IPAddress ip, bool isReflexive = false)
    {
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var ipv4Tier = ClassifyIPv4(ip);
            if (ipv4Tier == 0)
            {
                return 0;
            }

            return isReflexive ? 2 : ipv4Tier;
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return ClassifyIPv6(ip);
        }

        return 0;
    }

    /// <summary>
    /// 判定是否为 RFC1918 私有局域网 IPv4：10.0.0.0/8、172.16.0.0/12、192.168.0.0/16。
    /// </summary>
    public static bool IsRfc1918LanIPv4(IPAddress ip)
    {
        if (ip.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        Span<byte> bytes = stackalloc byte[4];
        if (!ip.TryWriteBytes(bytes, out _))
        {
            return false;
        }

        var value = BinaryPrimitives.ReadUInt32BigEndian(bytes);
        if ((value & 0xFF000000u) == 0x0A000000u) // 10.0.0.0/8
        {
            return true;
        }

        if ((value & 0xFFF00000u) == 0xAC100000u) // 172.16.0.0/12
        {
            return true;
        }

        if ((value & 0xFFFF0000u) == 0xC0A80000u) // 192.168.0.0/16
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// 判定不应参与真实路径 probe 的 IPv4 观测候选（非 IPv4 地址同样返回 true）：
    /// 0.0.0.0、169.254.0.0/16（链路本地/APIPA）、198.18.0.0/15（基准测试）、224.0.0.0/4（组播）、240.0.0.0/4（含 255.255.255.255）。
    /// 这类地址无法通过常规 socket 与其他机器达成路径，发送只会浪费路径配额并误导排序。
    /// </summary>
    public static bool IsSyntheticOrLinkLocalIPv4(IPAddress ip)
    {
        if (ip.AddressFamily != AddressFamily.InterNetwork)
        {
            // Every non-IPv4 address counts as synthetic here, so a caller using this as a skip
            // filter also skips all IPv6.
            return true;
        }

        Span<byte> bytes = stackalloc byte[4];
        if (!ip.TryWriteBytes(bytes, out _))
        {
            return true;
        }

        var value = BinaryPrimitives.ReadUInt32BigEndian(bytes);
        if (value == 0u)
        {
            return true; // 0.0.0.0
        }

        if ((value & 0xFFFF0000u) == 0xA9FE0000u) // 169.254.0.0/16：链路本地/APIPA
        {
            return true;
        }

        if ((value & 0xFFFE0000u) == 0xC6120000u) // 198.18.0.0/15：基准测试
        {
            return true;
        }

        if ((value & 0xF0000000u) == 0xE0000000u) // 224.0.0.0/4：组播
        {
            return true;
        }

        if ((value & 0xF0000000u) == 0xF0000000u) // 240.0.0.0/4（含 255.255.255.255）
        {
            return true;
        }

        // Loopback and RFC1918 addresses are not filtered by this check.
        return false;
    }

    /// <summary>
    /// 判定虚拟/隧道网卡的名称/描述关键字（Hyper-V vEthernet、VMware/VirtualBox、Tailscale/WireGuard/ZeroTier/Hamachi/OpenVPN/Radmin/NordLynx、
    /// Clash/mihomo/sing-box/v2ray、wintun/tap-windows、WSL、Teredo/ISATAP/6to4 等），名称与描述统一转小写后匹配。
    /// </summary>
    public static bool IsVirtualOrTunnelAdapterName(string? name, string? description)
    {
        // Null parts become empty strings. Matching is an ordinal substring test on the lowercased
        // text, so "vEthernet (WSL)" matches both "vethernet" and "wsl".
        var combined = ((name ?? string.Empty) + " " + (description ?? string.Empty)).ToLowerInvariant();
        foreach (var keyword in VirtualAdapterKeywords)
        {
            if (combined.Contains(keyword, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 按 tier 直接给 UI 展示标签，便于各端用同一口径展示文字（LAN / NAT-P2P / Overlay-P2P / Overlay-IPv6 / IPv6）。
    /// Overlay-P2P 与 NAT-P2P 只按地址类型区分，不区分具体厂商。
    /// </summary>
    public static string LinkLabel(IPAddress ip, int tier)
    {
        // IPv6 is tested first, so a tier 3 GUA and a tier 4 ::1 both get "IPv6".
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return tier == 1 ? "Overlay-IPv6" : "IPv6";
        }

        if (tier >= 4)
        {
            return "LAN";
        }

        if (tier == 2)
        {
            return "NAT-P2P";
        }

        // For IPv4, tier 1 lands here, and so does any other unexpected value such as 0 or 3.
        return "Overlay-P2P";
    }

    /// <summary>
    /// 剥掉 IP 字符串两端的方括号（如 "[fe80::1%12]"）与 IPv6 zone id（"fe80::1%12" -> "fe80::1"）。
    /// 不做 IP 合法性校验。
    /// </summary>
    public static string StripZoneAndBrackets(string host)
    {
        var trimmed = host.Trim();
        // The length check leaves a bare "[]" unchanged.
        if (trimmed.StartsWith('[') && trimmed.EndsWith(']') && trimmed.Length > 2)
        {
            trimmed = trimmed[1..^1];
        }

        // Everything from the first % onward is cut, so "fe80::1%eth0" becomes "fe80::1". The same
        // cut applies to any string, not just IPv6.
        var percent = trimmed.IndexOf('%');
        if (percent >= 0)
        {
            trimmed = trimmed[..percent];
        }

        return trimmed;
    }

    /// <summary>
    /// 输出去掉方括号与 zone id 的 IP 字符串，便于两端对候选地址做一致的比较与匹配。
    /// </summary>
    public static string FormatCleanAddress(IPAddress ip)
    {
        // IPAddress.ToString appends a scope id for scoped IPv6 addresses; it is removed here so
        // both ends compare the same text.
        return StripZoneAndBrackets(ip.ToString());
    }

    public static bool IsGlobalUnicastIPv6(IPAddress ip)
    {
        // True only for tier 3, which is 2000::/3 minus the documentation and Teredo prefixes.
        return ip.AddressFamily == AddressFamily.InterNetworkV6 && ClassifyIPv6(ip) == 3;
    }

    public static bool IsUniqueLocalIPv6(IPAddress ip)
    {
        // True only for tier 1 IPv6, which is fc00::/7.
        return ip.AddressFamily == AddressFamily.InterNetworkV6 && ClassifyIPv6(ip) == 1;
    }

    /// <summary>
    /// 判定是否为运营商级 NAT / Tailscale-style overlay 共享空间 100.64.0.0/10（RFC6598），
    /// 在 P2P 协议层需要与 LAN / 真正公网 IPv4 区分开。
    /// </summary>
    public static bool IsOverlayOrCgnatIPv4(IPAddress ip)
    {
        if (ip.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        return ClassifyIPv4(ip) == 1;
    }

    /// <summary>
    /// 判定是否为公网单播 IPv4：
    /// 不是 0.0.0.0、127/8、链路本地、198.18.0.0/15、224.0.0.0/3、RFC1918 或 CGNAT。
    /// </summary>
    public static bool IsPublicRoutableIPv4(IPAddress ip)
    {
        // Tier 2 is the fallback in ClassifyIPv4, so any IPv4 address outside the ranges tested
        // before it counts as public.
        return ip.AddressFamily == AddressFamily.InterNetwork && ClassifyIPv4(ip) == 2;
    }

    public static bool IsPublicRoutableIPv4(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        // Non-literal hosts and IPv6 addresses give false.
        return IPAddress.TryParse(StripZoneAndBrackets(host), out var ip) && IsPublicRoutableIPv4(ip);
    }

    /// <summary>IPv4 tier：0=不可用，1=CGNAT/overlay，2=公网单播，4=私网 LAN/环回。</summary>
    private static int ClassifyIPv4(IPAddress ip)
    {
        Span<byte> bytes = stackalloc byte[4];
        if (!ip.TryWriteBytes(bytes, out _))
        {
            return 0;
        }

        var value = BinaryPrimitives.ReadUInt32BigEndian(bytes);

        if (value == 0u)
        {
            return 0; // 0.0.0.0
        }

        if ((value & 0xFFFF0000u) == 0xA9FE0000u)
        {
            return 0; // 169.254.0.0/16: link-local / APIPA
        }

        if ((value & 0xFFFE0000u) == 0xC6120000u)
        {
            return 0; // 198.18.0.0/15: benchmarking
        }

        // The mask 0xE0000000 keeps the top three bits, so first octets 224 to 255 all match. That
        // covers multicast plus the 240/4 block, including 255.255.255.255.
        if ((value & 0xE0000000u) == 0xE0000000u)
        {
            return 0; // 224.0.0.0/3: multicast/reserved
        }

        if ((value & 0xFF000000u) == 0x0A000000u)
        {
            return 4; // 10.0.0.0/8
        }

        if ((value & 0xFFF00000u) == 0xAC100000u)
        {
            return 4; // 172.16.0.0/12
        }

        if ((value & 0xFFFF0000u) == 0xC0A80000u)
        {
            return 4; // 192.168.0.0/16
        }

        if ((value & 0xFF000000u) == 0x7F000000u)
        {
            return 4; // 127.0.0.0/8: loopback
        }

        // 100.64.0.0/10 是 RFC6598 运营商级 NAT / Tailscale 等 overlay 共享空间，
        // 必须归入 Overlay-P2P，不得落到私网 LAN，否则绕路场景被错报为 LAN。
        if ((value & 0xFFC00000u) == 0x64400000u)
        {
            return 1; // 100.64.0.0/10
        }

        // Every other address reaches here, including 100.x addresses outside the /10.
        return 2;
    }

    private static int ClassifyIPv6(IPAddress ip)
    {
        Span<byte> bytes = stackalloc byte[16];
        if (!ip.TryWriteBytes(bytes, out _))
        {
            return 0;
        }

        // Detects the all-zero unspecified address "::".
        var unspecified = true;
        for (var i = 0; i < 16; i++)
        {
            if (bytes[i] != 0)
            {
                unspecified = false;
                break;
            }
        }

        if (unspecified)
        {
            return 0; // ::
        }

        // ::1 means bytes 0 to 14 are zero and byte 15 equals 1.
        var isLoopback = bytes[15] == 0x01;
        for (var i = 0; i < 15 && isLoopback; i++)
        {
            if (bytes[i] != 0)
            {
                isLoopback = false;
            }
        }

        if (isLoopback)
        {
            return 4; // ::1
        }

        var b0 = bytes[0];
        var b1 = bytes[1];
        var b2 = bytes[2];
        var b3 = bytes[3];

        if (b0 == 0xff)
        {
            return 0; // multicast ff::/8
        }

        if (b0 == 0xfe && (b1 & 0xc0) == 0x80)
        {
            return 0; // fe80::/10 link-local
        }

        // The IPv4-mapped form is 80 zero bits, then 0xffff in bytes 10 and 11, then the IPv4
        // address in bytes 12 to 15.
        var isV4Mapped = bytes[10] == 0xff && bytes[11] == 0xff;
        for (var i = 0; i < 10 && isV4Mapped; i++)
        {
            if (bytes[i] != 0)
            {
                isV4Mapped = false;
            }
        }

        if (isV4Mapped)
        {
            return 0; // ::ffff:a.b.c.d 映射地址不单独发候选
        }

        // A top-three-bit pattern of 001 selects 2000::/3. For example, 2400:: has b0 = 0x24, and
        // 0x24 & 0xe0 = 0x20.
        if ((b0 & 0xe0) == 0x20)
        {
            if (b0 == 0x20 && b1 == 0x01 && b2 == 0x0d && b3 == 0xb8)
            {
                return 0; // 2001:db8::/32 documentation
            }

            if (b0 == 0x20 && b1 == 0x01 && b2 == 0x00 && b3 == 0x00)
            {
                return 0; // 2001::/32 Teredo
            }

            return 3; // 2000::/3 GUA
        }

        // Both fc and fd pass the 0xfe mask.
        if ((b0 & 0xfe) == 0xfc)
        {
            return 1; // fc00::/7 ULA
        }

        // Any prefix outside 2000::/3 and fc00::/7 that was not handled above is treated as
        // unusable.
        return 0;
    }

    /// <summary>
    /// 虚拟/隧道/WSL 等网卡显示名匹配关键字集（均为小写）。
    /// </summary>
    private static readonly string[] VirtualAdapterKeywords = new[]
    {
        "wintun", "tap-windows", "clash", "mihomo", "sing-box", "v2ray", "tailscale",
        "zerotier", "wireguard", "hyper-v", "vethernet", "vmware", "virtualbox",
        "wsl", "radmin", "hamachi", "nordlynx", "openvpn", "loopback", "teredo",
        "isatap", "6to4", "km-test",
    };
}
