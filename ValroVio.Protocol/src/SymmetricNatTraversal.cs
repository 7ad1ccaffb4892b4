/*
 * Works with the mapped addresses that two STUN servers report for this host to guess ports for a
 * connection. ClassifyLocalNat compares those results, and the port delta it returns for a
 * symmetric NAT feeds ComputePredictedSymmetricPorts, which lists candidate ports.
 * GenerateBirthdayRandomPorts supplies random ports that skip a given set.
 * DefaultSecondaryStunServers holds four host and port pairs, each on port 3478.
 */
using System.Security.Cryptography;

namespace ValroVio.Protocol;

/// <summary>
/// Symmetric-NAT traversal utilities.
/// </summary>
public static class SymmetricNatTraversal
{
    public static readonly (string Host, int Port)[] DefaultSecondaryStunServers =
    [
        ("162.159.207.0", 3478),
        ("stun.miwifi.com", 3478),
        ("stun.qq.com", 3478),
        ("stun.cloudflare.com", 3478),
    ];

    public static (LocalNatType Type, int? LocalPortDelta) ClassifyLocalNat(
        IReadOnlyCollection<string> localLanIps,
        string primaryHost,
        int primaryPort,
        string secondaryHost,
        int secondaryPort)
    {
        // The primary result is sampled when present; if it equals a local LAN address exactly,
        // the host is OpenInternet.
        var sampleHost = !string.IsNullOrEmpty(primaryHost) ? primaryHost : secondaryHost;
        if (string.IsNullOrEmpty(sampleHost))
            return (LocalNatType.Unknown, null);

        foreach (var ip in localLanIps)
        {
            if (string.Equals(ip, sampleHost, StringComparison.Ordinal))
                return (LocalNatType.OpenInternet, null);
        }

        if (!string.IsNullOrEmpty(primaryHost) && primaryPort > 0
            && !string.IsNullOrEmpty(secondaryHost) && secondaryPort > 0)
        {
            // Same mapped host from both servers with different ports means a symmetric NAT, with
            // delta secondary minus primary: 50000 then 50004 gives 4.
            if (string.Equals(primaryHost, secondaryHost, StringComparison.Ordinal))
            {
                return primaryPort == secondaryPort
                    ? (LocalNatType.ConeNat, null)
                    : (LocalNatType.SymmetricNat, secondaryPort - primaryPort);
            }

            return (LocalNatType.ConeNat, null);
        }

        return (LocalNatType.ConeNat, null);
    }

    public static List<int> ComputePredictedSymmetricPorts(
        int basePort,
        IEnumerable<int>? observedPeerPorts,
        int? localPortDelta)
    {
        var result = new List<int>(24);
        // basePort is seeded into seen so it is never returned, and candidates outside 1024–65535
        // are dropped.
        var seen = new HashSet<int> { basePort };

        void AppendIfValid(int candidate)
        {
            if (candidate < 1024 || candidate > 65535)
                return;
            if (seen.Add(candidate))
                result.Add(candidate);
        }

        if (observedPeerPorts is not null)
        {
            // Only the lowest and highest observed ports matter: 40010 and 40014 give delta 4,
            // yielding 40018, 40006, 40022, 40002 and so on, six steps each way; deltas above 16
            // are ignored.
            var ports = observedPeerPorts.Distinct().OrderBy(p => p).ToList();
            if (ports.Count >= 2)
            {
                var delta = ports[^1] - ports[0];
                if (delta > 0 && delta <= 16)
                {
                    for (var i = 1; i <= 6; i++)
                    {
                        AppendIfValid(ports[^1] + delta * i);
                        AppendIfValid(ports[0] - delta * i);
                    }
                }
            }
        }

        // Then up to four steps of the local delta, then offsets +1..+12 and -1..-4; the first 24
        // in this order are kept.
        if (localPortDelta is { } d and not 0 && Math.Abs(d) <= 16)
        {
            for (var i = 1; i <= 4; i++)
                AppendIfValid(basePort + d * i);
        }

        for (var offset = 1; offset <= 12; offset++)
        {
            AppendIfValid(basePort + offset);
            if (offset <= 4)
                AppendIfValid(basePort - offset);
        }

        if (result.Count > 24)
            result.RemoveRange(24, result.Count - 24);

        return result;
    }

    public static List<int> GenerateBirthdayRandomPorts(
        int count,
        IReadOnlySet<int> excluding,
        Random? rng = null)
    {
        int NextPort(int minInclusive, int maxInclusive)
        {
            if (rng is null)
                return RandomNumberGenerator.GetInt32(minInclusive, maxInclusive + 1);

            return rng.Next(minInclusive, maxInclusive + 1);
        }

        var ports = new List<int>(count);
        var used = new HashSet<int>(excluding);
        // About 85% come from 10000–65535 and the rest from 1024–9999, e.g. count 100 gives 85 and
        // 15; each loop stops after count * 8 draws, so repeats can leave the list short.
        var highRangeTarget = count * 85 / 100;

        var guard = 0;
        while (ports.Count < highRangeTarget && guard < count * 8)
        {
            guard++;
            var p = NextPort(10000, 65535);
            if (used.Add(p))
                ports.Add(p);
        }

        guard = 0;
        while (ports.Count < count && guard < count * 8)
        {
            guard++;
            var p = NextPort(1024, 9999);
            if (used.Add(p))
                ports.Add(p);
        }

        return ports;
    }
}
