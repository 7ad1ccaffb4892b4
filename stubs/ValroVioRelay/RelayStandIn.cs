// Stand-in for the relay server, which is not part of this code (see Program.cs). Hosts register
// on it under a device code, viewers reach them with connectToDevice, and it forwards each
// session's envelopes between the two; on its UDP port it answers STUN Binding Requests, so the
// P2P code learns its reflexive address. tcp:// only; state lives in memory.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ValroVio.Protocol;

namespace ValroVio.Relay;

public sealed class RelayStandIn : IDisposable
{
    private readonly TcpListener _listener;
    private readonly UdpClient _udp;
    private readonly string? _secret;
    private readonly ConcurrentDictionary<string, RelayPeerConnection> _hosts = new();
    private readonly ConcurrentDictionary<string, (RelayPeerConnection Host, RelayPeerConnection Viewer)> _sessions = new();

    public RelayStandIn(IPAddress address, int tcpPort, int udpPort, string? secret)
    {
        _listener = new TcpListener(address, tcpPort);
        _udp = new UdpClient(new IPEndPoint(address, udpPort));
        _secret = string.IsNullOrEmpty(secret) ? null : secret;
    }

    public int TcpPort => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public int UdpPort => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public void Start() => _listener.Start();

    /// <summary>Serves relay connections and STUN until cancelled.</summary>
    public Task RunAsync(CancellationToken ct) => Task.WhenAll(AcceptLoopAsync(ct), StunLoopAsync(ct));

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener.AcceptTcpClientAsync(ct); }
            catch (OperationCanceledException) { break; }
            _ = ServeAsync(new RelayPeerConnection(tcp), ct);
        }
    }

    private async Task ServeAsync(RelayPeerConnection conn, CancellationToken ct)
    {
        try
        {
            while (await HandleAsync(conn, await conn.ReadEnvelopeAsync(ct), ct))
            {
            }
        }
        catch (Exception)
        {
            // A closed, broken or malformed connection ends like a clean close.
        }
        finally
        {
            conn.Dispose();
            await DropAsync(conn);
        }
    }

    /// <summary>Answers or forwards one envelope; false closes the connection.</summary>
    private async Task<bool> HandleAsync(RelayPeerConnection conn, JsonObject env, CancellationToken ct)
    {
        var type = env["type"]?.GetValue<string>();
        switch (type)
        {
            case "register":
            case "connectToDevice":
                if (_secret is not null && env["authToken"]?.GetValue<string>() != _secret)
                {
                    await conn.SendAsync(new JsonObject { ["type"] = "error", ["message"] = "relay secret mismatch" }, ct);
                    return false;
                }
                if (type == "register") await RegisterAsync(conn, env, ct);
                else await ConnectToDeviceAsync(conn, env, ct);
                break;
            case "controlData":
            case "mediaData":
            case "peerCandidate":
            case "peerDisconnected":
                var token = env["sessionToken"]?.GetValue<string>();
                if (token is null || !_sessions.TryGetValue(token, out var session)) break;
                var other = conn == session.Host ? session.Viewer : conn == session.Viewer ? session.Host : null;
                if (other is null) break;
                if (type == "peerDisconnected") _sessions.TryRemove(token, out _);
                await TrySendAsync(other, env, ct);
                break;
        }
        return true;
    }

    private async Task RegisterAsync(RelayPeerConnection host, JsonObject env, CancellationToken ct)
    {
        var deviceId = env["deviceID"]?.GetValue<string>();
        host.DeviceId = string.IsNullOrWhiteSpace(deviceId)
            ? ValroVioConstants.NormalizeDeviceID(RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString())
            : ValroVioConstants.NormalizeDeviceID(deviceId);
        host.Name = env["deviceName"]?.GetValue<string>() ?? "Remote Host";
        _hosts[host.DeviceId] = host;
        var ownerToken = env["ownerToken"]?.GetValue<string>() ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        Console.WriteLine($"[Relay] Host \"{host.Name}\" registered as {host.DeviceId}");
        await host.SendAsync(new JsonObject
        {
            ["type"] = "registered",
            ["deviceID"] = host.DeviceId,
            ["ownerToken"] = ownerToken,
            ["udpRelayPort"] = UdpPort,
        }, ct);
    }

    private async Task ConnectToDeviceAsync(RelayPeerConnection viewer, JsonObject env, CancellationToken ct)
    {
        var deviceId = ValroVioConstants.NormalizeDeviceID(env["deviceID"]?.GetValue<string>() ?? "");
        if (!_hosts.TryGetValue(deviceId, out var host))
        {
            await viewer.SendAsync(new JsonObject { ["type"] = "error", ["message"] = $"device {deviceId} is not online" }, ct);
            return;
        }
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _sessions[token] = (host, viewer);
        var viewerName = env["controllerName"]?.GetValue<string>() ?? "Viewer";
        Console.WriteLine($"[Relay] \"{viewerName}\" connected to {deviceId}");
        // The host learns the token first, so the viewer's first controlData finds its session.
        await TrySendAsync(host, new JsonObject { ["type"] = "peerJoined", ["sessionToken"] = token, ["peerName"] = viewerName }, ct);
        await viewer.SendAsync(new JsonObject
        {
            ["type"] = "peerJoined",
            ["sessionToken"] = token,
            ["peerName"] = host.Name,
            ["udpRelayPort"] = UdpPort,
        }, ct);
    }

    /// <summary>Unregisters a closed connection and tells the other side of each of its sessions.</summary>
    private async Task DropAsync(RelayPeerConnection conn)
    {
        if (conn.DeviceId is { } id) _hosts.TryRemove(new KeyValuePair<string, RelayPeerConnection>(id, conn));
        foreach (var (token, session) in _sessions)
        {
            if ((session.Host == conn || session.Viewer == conn) && _sessions.TryRemove(token, out _))
            {
                var other = session.Host == conn ? session.Viewer : session.Host;
                await TrySendAsync(other, new JsonObject { ["type"] = "peerDisconnected", ["sessionToken"] = token }, CancellationToken.None);
            }
        }
    }

    /// <summary>Sends to the other side of a session; a peer whose connection broke is closed.</summary>
    private static async Task TrySendAsync(RelayPeerConnection peer, JsonObject env, CancellationToken ct)
    {
        try { await peer.SendAsync(env, ct); }
        catch (Exception) { peer.Dispose(); }
    }

    private async Task StunLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try { received = await _udp.ReceiveAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }
            if (BuildBindingSuccess(received.Buffer, received.RemoteEndPoint) is { } reply)
            {
                try { await _udp.SendAsync(reply, received.RemoteEndPoint, ct); }
                catch (SocketException) { }
            }
        }
    }

    /// <summary>
    /// A STUN Binding Success for a Binding Request: the same transaction id and the sender's
    /// address as XOR-MAPPED-ADDRESS. Null for any other datagram.
    /// </summary>
    private static byte[]? BuildBindingSuccess(byte[] request, IPEndPoint from)
    {
        if (request.Length < 20
            || BinaryPrimitives.ReadUInt16BigEndian(request) != 0x0001
            || BinaryPrimitives.ReadUInt32BigEndian(request.AsSpan(4)) != StunCodec.MagicCookie)
        {
            return null;
        }
        var address = from.Address.IsIPv4MappedToIPv6 ? from.Address.MapToIPv4() : from.Address;
        var addressBytes = address.GetAddressBytes();
        var reply = new byte[20 + 8 + addressBytes.Length];
        BinaryPrimitives.WriteUInt16BigEndian(reply, 0x0101);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), (ushort)(4 + 4 + addressBytes.Length));
        request.AsSpan(4, 16).CopyTo(reply.AsSpan(4));
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(20), 0x0020);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(22), (ushort)(4 + addressBytes.Length));
        reply[25] = addressBytes.Length == 4 ? (byte)0x01 : (byte)0x02;
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(26), (ushort)(from.Port ^ (StunCodec.MagicCookie >> 16)));
        // The address is XORed with the cookie, then (IPv6) the transaction id: header bytes 4..20.
        for (var i = 0; i < addressBytes.Length; i++)
        {
            reply[28 + i] = (byte)(addressBytes[i] ^ reply[4 + i]);
        }
        return reply;
    }

    public void Dispose()
    {
        _listener.Stop();
        _udp.Dispose();
    }
}
