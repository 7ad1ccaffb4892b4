// Part of the relay stand-in (see Program.cs): one host's or viewer's tcp:// connection, framed
// as 4-byte big-endian length + UTF-8 JSON envelope.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using ValroVio.Protocol;

namespace ValroVio.Relay;

internal sealed class RelayPeerConnection : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public RelayPeerConnection(TcpClient tcp)
    {
        tcp.NoDelay = true;
        _tcp = tcp;
        _stream = tcp.GetStream();
    }

    /// <summary>The device code a host registered under; null for a viewer.</summary>
    public string? DeviceId { get; set; }

    public string Name { get; set; } = "Remote Host";

    /// <summary>The next envelope; throws when the connection closes or sends a bad frame.</summary>
    public async Task<JsonObject> ReadEnvelopeAsync(CancellationToken ct)
    {
        var header = new byte[4];
        await _stream.ReadExactlyAsync(header, ct);
        var length = BinaryPrimitives.ReadUInt32BigEndian(header);
        if (length == 0 || length > ValroVioConstants.MaxFrameBytes) throw new InvalidDataException($"bad frame length {length}");
        var body = new byte[length];
        await _stream.ReadExactlyAsync(body, ct);
        return JsonNode.Parse(body)!.AsObject();
    }

    public async Task SendAsync(JsonObject env, CancellationToken ct)
    {
        var framed = ValroVioConstants.FramePayload(Encoding.UTF8.GetBytes(env.ToJsonString()));
        await _writeLock.WaitAsync(ct);
        try
        {
            await _stream.WriteAsync(framed, ct);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public void Dispose() => _tcp.Dispose();
}
