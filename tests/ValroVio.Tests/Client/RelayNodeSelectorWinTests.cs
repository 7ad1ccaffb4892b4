using System.Net;
using System.Net.Sockets;
using ValroVio.Client;
using ValroVio.Protocol;

namespace ValroVio.Tests.Client;

public class RelayNodeSelectorWinTests
{
    /// <summary>
    /// The listener is stopped before returning, so the port is briefly free and a connect to it is
    /// refused.
    /// </summary>
    private static int ClosedPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public async Task Picks_the_candidate_that_answers_and_skips_refused_ones()
    {
        var live = new TcpListener(IPAddress.Loopback, 0);
        live.Start();
        try
        {
            var liveUrl = $"tcp://127.0.0.1:{((IPEndPoint)live.LocalEndpoint).Port}";
            var (url, latency) = await RelayNodeSelectorWin.SelectFastestAsync(
                $"tcp://127.0.0.1:{ClosedPort()} ; {liveUrl}", 2000, RelayTlsOptions.SelfHosted);
            Assert.Equal(liveUrl, url);
            Assert.True(double.IsFinite(latency) && latency > 0);
        }
        finally
        {
            live.Stop();
        }
    }

    [Fact]
    public async Task Hands_back_the_first_candidate_without_latency_when_none_is_usable()
    {
        var live = new TcpListener(IPAddress.Loopback, 0);
        live.Start();
        try
        {
            // The pinned policy refuses a plaintext relay even though it answers.
            var first = $"tcp://127.0.0.1:{ClosedPort()}";
            var (url, latency) = await RelayNodeSelectorWin.SelectFastestAsync(
                $"{first},tcp://127.0.0.1:{((IPEndPoint)live.LocalEndpoint).Port}", 2000,
                RelayTlsOptions.BuiltInPinned(new[] { new string('a', 64) }));
            Assert.Equal(first, url);
            // NaN latency marks that the first candidate came back unmeasured, not chosen by
            // timing.
            Assert.True(double.IsNaN(latency));
        }
        finally
        {
            live.Stop();
        }
    }
}
