// Stand-in for the relay server, which is not part of this code. Started as
//   dotnet run --project stubs/ValroVioRelay -- [--port 9502] [--secret S]
// it serves tcp:// relay connections on the port and STUN Binding on UDP port+1 (see RelayStandIn).
using System.Net;
using ValroVio.Protocol;

namespace ValroVio.Relay;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var port = ValroVioConstants.DefaultRelayPort;
        string? secret = null;
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--secret": secret = args[i + 1]; break;
                default: Console.Error.WriteLine($"Unknown switch {args[i]}"); return 2;
            }
        }

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        using var relay = new RelayStandIn(IPAddress.Any, port, port + 1, secret);
        relay.Start();
        Console.WriteLine($"Relay stand-in on tcp://0.0.0.0:{relay.TcpPort} (STUN on UDP {relay.UdpPort}){(secret is null ? "" : ", secret required")}; Ctrl+C stops it");
        await relay.RunAsync(cts.Token);
        return 0;
    }
}
