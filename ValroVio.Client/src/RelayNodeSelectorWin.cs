using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using ValroVio.Protocol;

namespace ValroVio.Client;

/// <summary>
/// Picks the relay node to use when the relay address lists several endpoints (separated by ','
/// or ';'). Each candidate is probed at once: a TCP connect, plus the TLS handshake under the
/// same trust policy the session uses for tls:// and wss://. The first candidate to finish its
/// probe is the fastest and wins.
/// </summary>
internal static class RelayNodeSelectorWin
{
    public static async Task<(string HostUrl, double LatencyMs)> SelectFastestAsync(string relayUrl, int timeoutMs, RelayTlsOptions tls)
    {
        var candidates = (relayUrl ?? string.Empty)
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (candidates.Length == 0) return (relayUrl?.Trim() ?? string.Empty, double.NaN);

        using var cts = new CancellationTokenSource(Math.Max(1, timeoutMs));
        var probes = candidates.Select(c => ProbeAsync(c, tls, cts.Token)).ToList();
        while (probes.Count > 0)
        {
            var done = await Task.WhenAny(probes).ConfigureAwait(false);
            probes.Remove(done);
            var (url, latency) = await done.ConfigureAwait(false);
            if (double.IsFinite(latency))
            {
                cts.Cancel();
                return (url, latency);
            }
        }

        // No candidate answered in time: the first one is handed on, so the connect reports the
        // real error.
        return (candidates[0], double.NaN);
    }

    private static async Task<(string Url, double LatencyMs)> ProbeAsync(string candidate, RelayTlsOptions tls, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var spec = RelayEndpointSpec.Parse(candidate, ValroVioConstants.DefaultRelayPort);
            // A candidate the trust policy forbids (e.g. plaintext under pinning) is never chosen.
            RelayTlsValidator.EnsureTransportAllowed(spec, tls);
            using var tcp = new TcpClient { NoDelay = true };
            await tcp.ConnectAsync(spec.Host, spec.Port, ct).ConfigureAwait(false);
            if (spec.IsTlsMode)
            {
                using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
                await ssl.AuthenticateAsClientAsync(RelayTlsValidator.CreateClientAuthOptions(spec.Host, tls), ct)
                    .ConfigureAwait(false);
                if (!RelayTlsValidator.IsAllowedNegotiatedProtocol(ssl.SslProtocol))
                    return (candidate, double.NaN);
            }
            return (candidate, sw.Elapsed.TotalMilliseconds);
        }
        catch
        {
            return (candidate, double.NaN);
        }
    }
}
