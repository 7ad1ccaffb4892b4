/*
 * Sends STUN binding requests over UDP to learn the public address a NAT maps a local socket to,
 * then compares two such mappings to label the NAT. QueryBindingAsync does one send and one timed
 * receive. ClassifyNATAsync reuses one socket for both servers, so both mapped ports describe the
 * same local port.
 */
using System.Net;
using System.Net.Sockets;

namespace ValroVio.Protocol;

public static class STUNClient
{
    public static async Task<IPEndPoint?> DiscoverReflexiveEndpointAsync(
        string stunHost,
        int stunPort = 9503,
        int timeoutMs = 2000,
        string? usernameSessionToken = null)
    {
        // Port 0 lets the OS choose an ephemeral local port, and the socket is disposed once the
        // query ends.
        using var udp = new UdpClient(0);
        return await QueryBindingAsync(udp, stunHost, stunPort, timeoutMs, usernameSessionToken);
    }

    private static async Task<IPEndPoint?> QueryBindingAsync(
        UdpClient udp,
        string stunHost,
        int stunPort,
        int timeoutMs,
        string? usernameSessionToken)
    {
        byte[] request = StunCodec.BuildBindingRequest(out byte[] txId, usernameSessionToken);

        await udp.SendAsync(request, request.Length, stunHost, stunPort);

        using var cts = new CancellationTokenSource(timeoutMs);
        UdpReceiveResult result;
        try
        {
            // Only one datagram is read. A reply that fails to parse or carries another
            // transaction ID yields null, with no wait for a further packet.
            result = await udp.ReceiveAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            return null;
        }

        if (StunCodec.TryParseBindingResponse(result.Buffer, txId, out string? ip, out int port) &&
            IPAddress.TryParse(ip, out IPAddress? addr))
        {
            return new IPEndPoint(addr, port);
        }

        return null;
    }

    /// <summary>
    /// Labels the NAT by comparing mapped ports seen by two servers from one socket; any
    /// failure is reported as UDP restricted.
    /// </summary>
    public static async Task<(string Type, IPEndPoint? Ep)> ClassifyNATAsync(
        string primaryHost,
        int primaryPort = 9503,
        string? secondaryHost = null,
        int secondaryPort = 9503,
        string? primaryUsernameSessionToken = null)
    {
        try
        {
            using var udp = new UdpClient(0);
            var ep1 = await QueryBindingAsync(
                udp,
                primaryHost,
                primaryPort,
                1500,
                primaryUsernameSessionToken);
            if (ep1 is null)
                return ("UDP 受限 (WSS/TCP 中继)", null);

            if (string.IsNullOrWhiteSpace(secondaryHost))
                return ("Cone NAT (P2P 友好)", ep1);

            // Equal mapped ports from both servers give the cone label and different ports give
            // symmetric. With no secondary host, or no answer from it, the cone label is reported
            // from the primary result alone.
            var ep2 = await QueryBindingAsync(udp, secondaryHost!, secondaryPort, 1500, null);
            if (ep2 is null)
                return ("Cone NAT (P2P 友好)", ep1);
            return ep1.Port == ep2.Port ? ("Cone NAT (P2P 友好)", ep1) : ("Symmetric NAT (需中继)", ep1);
        }
        catch
        {
            return ("UDP 受限 (WSS/TCP 中继)", null);
        }
    }
}
