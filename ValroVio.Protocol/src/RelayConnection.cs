/*
 * Connects to a relay over either a WebSocket (ws/wss) or a TCP stream, optionally wrapped in TLS,
 * then sends and receives length-prefixed UTF-8 JSON envelopes over that transport. ConnectAsync
 * must run first. It sets either _ws or _stream (with _tcp), and each send and receive method
 * branches on whichever is non-null. Control envelopes pass through a priority queue and then take
 * _sendLock, while media batches take _sendLock directly, so concurrent writers never interleave
 * bytes on the wire. ReceiveLoopAsync reassembles frames and hands each parsed object to a
 * callback, and Dispose releases and nulls the transport objects so IsOpen turns false.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValroVio.Protocol;

/// <summary>
/// Multiplexed connection to the relay over <b>WebSocket</b> or raw TCP/TLS
/// length-prefixed frames (<c>tcp://</c> / <c>tls://</c> direct mode).
/// Wire format inside the stream is always: 4-byte big-endian length + UTF-8 JSON.
/// </summary>
public sealed class RelayConnection : IDisposable
{
    /// <summary>
    /// Pre-encoded JSON suffix for media envelopes: <c>"}</c> (closing string quote + object brace).
    /// </summary>
    private static readonly byte[] MediaEnvelopeSuffix = "\"}"u8.ToArray();

    /// <summary>
    /// Serializes every transport write. ClientWebSocket allows only one outstanding send, and on a
    /// raw stream two overlapping writes would split a length prefix from its payload.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Envelope sends are queued here with High or Bulk priority, and each queued job still takes
    /// _sendLock before writing.
    /// </summary>
    private readonly PriorityControlSendQueue _envelopeQueue = new();
    /// <summary>
    /// Only the most recent session token's JSON prefix is cached, so a batch for a different token
    /// rebuilds it and replaces it.
    /// </summary>
    private string? _cachedPrefixToken;
    private byte[]? _cachedPrefixBytes;
    /// <summary>
    /// Guards the token/bytes pair so concurrent media batches never see a token paired with
    /// another token's prefix.
    /// </summary>
    private readonly object _prefixCacheLock = new();
    private TcpClient? _tcp;
    private Stream? _stream;
    private ClientWebSocket? _ws;
    private SocketsHttpHandler? _wsHttpHandler;
    private HttpMessageInvoker? _wsHttpInvoker;

    public RelayEndpointSpec? Endpoint { get; private set; }

    /// <summary>TLS protocol negotiated for a <c>tls://</c> connection (e.g. TLS 1.3), or None.</summary>
    public SslProtocols NegotiatedTlsProtocol { get; private set; }

    /// <summary>
    /// A TCP connection counts as open only when the socket reports connected and a stream (raw or
    /// TLS) has been assigned, so it is not open mid-handshake.
    /// </summary>
    public bool IsOpen =>
        _ws?.State == WebSocketState.Open ||
        (_tcp is { Connected: true } && _stream is not null);

    public Task ConnectAsync(string rawEndpoint, CancellationToken ct)
        => ConnectAsync(rawEndpoint, RelayTlsOptions.SelfHosted, ct);

    public async Task ConnectAsync(string rawEndpoint, RelayTlsOptions tlsOptions, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(tlsOptions);
        // DefaultRelayPort is handed to Parse for endpoints that carry no explicit port.
        var spec = RelayEndpointSpec.Parse(rawEndpoint, ValroVioConstants.DefaultRelayPort);
        // Fail closed on scheme/TLS mismatch before opening any socket.
        RelayTlsValidator.EnsureTransportAllowed(spec, tlsOptions);
        // Endpoint is set before any socket opens, and Dispose does not clear it, so it still
        // names the target after a failed connect.
        Endpoint = spec;
        // Reset here so a WebSocket connection, or any attempt that fails before the TLS check,
        // reports None.
        NegotiatedTlsProtocol = SslProtocols.None;

        try
        {
            switch (spec.Mode)
            {
                case RelayTransportMode.Ws:
                case RelayTransportMode.Wss:
                    _ws = new ClientWebSocket();
                    // These are WebSocket-level pings, separate from the keepAlive envelopes sent
                    // by SendKeepAliveAsync.
                    _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
                    if (spec.Mode == RelayTransportMode.Wss)
                    {
                        // Certificate validation for WSS goes through a SocketsHttpHandler
                        // configured with the relay's TLS client options.
                        _wsHttpHandler = new SocketsHttpHandler
                        {
                            SslOptions = RelayTlsValidator.CreateClientAuthOptions(
                                spec.Host, tlsOptions),
                        };
                        // disposeHandler is false because Dispose disposes _wsHttpHandler itself,
                        // after the invoker.
                        _wsHttpInvoker = new HttpMessageInvoker(_wsHttpHandler, disposeHandler: false);
                        await _ws.ConnectAsync(new Uri(spec.NormalizedUrl), _wsHttpInvoker, ct)
                                 .ConfigureAwait(false);
                    }
                    else
                    {
                        await _ws.ConnectAsync(new Uri(spec.NormalizedUrl), ct).ConfigureAwait(false);
                    }
                    break;

                default:
                    // NoDelay turns off Nagle batching so small control frames leave without
                    // waiting for more data.
                    _tcp = new TcpClient { NoDelay = true };
                    await _tcp.ConnectAsync(spec.Host, spec.Port, ct).ConfigureAwait(false);
                    Stream raw = _tcp.GetStream();
                    if (spec.Mode == RelayTransportMode.Tls)
                    {
                        // leaveInnerStreamOpen false means disposing the SslStream also closes the
                        // underlying network stream.
                        var ssl = new SslStream(raw, leaveInnerStreamOpen: false);
                        try
                        {
                            var authOptions = RelayTlsValidator.CreateClientAuthOptions(
                                spec.Host, tlsOptions);
                            await ssl.AuthenticateAsClientAsync(authOptions, ct).ConfigureAwait(false);
                            // Fail closed: never start relay protocol frames on TLS 1.0/1.1.
                            if (!RelayTlsValidator.IsAllowedNegotiatedProtocol(ssl.SslProtocol))
                            {
                                throw new AuthenticationException(
                                    $"Relay negotiated disallowed TLS protocol: {ssl.SslProtocol} (TLS 1.2+ required).");
                            }
                            NegotiatedTlsProtocol = ssl.SslProtocol;
                            _stream = ssl;
                        }
                        catch
                        {
                            // The SslStream is disposed here because _stream has not been assigned
                            // yet, so the outer Dispose would not reach it.
                            ssl.Dispose();
                            throw;
                        }
                    }
                    else
                    {
                        _stream = raw;
                    }
                    break;
            }
        }
        catch
        {
            // Any failure, including cancellation, tears everything down, leaving IsOpen false
            // before the exception propagates.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// The envelope is serialized and framed at call time, so later edits to env do not change what
    /// is sent. When the connection is not open, the call returns a completed task and nothing is
    /// sent.
    /// </summary>
    public Task SendEnvelopeAsync(JsonObject env, CancellationToken ct, bool isBulk = false)
    {
        if (!IsOpen) return Task.CompletedTask;
        var payload = Encoding.UTF8.GetBytes(env.ToJsonString());
        var framed = ValroVioConstants.FramePayload(payload);
        var priority = isBulk
            ? ControlSendPriority.Bulk
            : ControlSendPriority.High;
        return _envelopeQueue.EnqueueAsync(priority, async () =>
        {
            // Rechecked inside the job because it may run after the connection has closed or ct
            // was cancelled, in which case it returns without writing.
            if (!IsOpen || ct.IsCancellationRequested)
                return;
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (_ws is { } ws)
                {
                    // Each framed envelope goes out as one complete binary WebSocket message.
                    await ws.SendAsync(framed, WebSocketMessageType.Binary, endOfMessage: true, ct)
                            .ConfigureAwait(false);
                }
                else if (_stream is { } s)
                {
                    await s.WriteAsync(framed, ct).ConfigureAwait(false);
                    // Flushing pushes any bytes buffered by the SslStream or network stream out
                    // immediately.
                    await s.FlushAsync(ct).ConfigureAwait(false);
                }
            }
            finally
            {
                _sendLock.Release();
            }
        });
    }

    /// <summary>
    /// Wrap and send multiple media datagrams as <c>mediaData</c> envelopes in one framed write.
    /// </summary>
    public async Task SendMediaBatchAsync(
        string sessionToken,
        IReadOnlyList<byte[]> datagrams,
        CancellationToken ct)
    {
        // Media bypasses the envelope queue and goes straight to _sendLock. An empty list returns
        // before any buffer is rented.
        if (!IsOpen || datagrams.Count == 0)
            return;

        // Rent buffer for all framed envelopes (4-byte prefix + JSON prefix + base64 + suffix per datagram),
        // then perform a single Send/WriteAsync under _sendLock.
        // Cache the encoded JSON prefix per sessionToken.
        byte[] prefix;
        // The lock covers only the cache lookup or rebuild below, not the encoding and send.
        lock (_prefixCacheLock)
        if (string.Equals(_cachedPrefixToken, sessionToken, StringComparison.Ordinal)
            && _cachedPrefixBytes is not null)
        {
            prefix = _cachedPrefixBytes;
        }
        else
        {
            // Escaping keeps quotes or control characters in the token from ending the JSON string
            // early.
            var encodedToken = JsonEncodedText.Encode(sessionToken).ToString();
            prefix = Encoding.UTF8.GetBytes(
                "{\"type\":\"mediaData\",\"sessionToken\":\"" + encodedToken + "\",\"payload\":\"");
            _cachedPrefixToken = sessionToken;
            _cachedPrefixBytes = prefix;
        }

        var suffix = MediaEnvelopeSuffix;

        // Worst-case size for the buffer. For example, a 10-byte datagram has a maximum base64
        // length of 16, so with a prefix of P bytes it needs 4 + P + 16 + 2 bytes.
        var maxByteCount = 0;
        for (var i = 0; i < datagrams.Count; i++)
        {
            var maxB64 = Base64.GetMaxEncodedToUtf8Length(datagrams[i].Length);
            maxByteCount += 4 + prefix.Length + maxB64 + suffix.Length;
        }

        // Rent may return a larger array, so only the first offset bytes are ever sent.
        var combined = ArrayPool<byte>.Shared.Rent(maxByteCount);
        try
        {
            var offset = 0;
            for (var i = 0; i < datagrams.Count; i++)
            {
                var frame = datagrams[i];
                var frameStart = offset;
                // Four bytes are reserved for the length prefix, which is written once the payload
                // size is known.
                offset += 4;

                Buffer.BlockCopy(prefix, 0, combined, offset, prefix.Length);
                offset += prefix.Length;

                // isFinalBlock true emits padded base64, so each payload string is complete on its
                // own.
                Base64.EncodeToUtf8(frame, combined.AsSpan(offset), out _, out var written, isFinalBlock: true);
                offset += written;

                Buffer.BlockCopy(suffix, 0, combined, offset, suffix.Length);
                offset += suffix.Length;

                // The length covers JSON only, excluding its own 4 bytes. For example, P = 60 and
                // a 10-byte datagram give 60 + 16 + 2 = 78.
                var payloadLength = offset - frameStart - 4;
                BinaryPrimitives.WriteUInt32BigEndian(
                    combined.AsSpan(frameStart, 4),
                    (uint)payloadLength);
            }

            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (_ws is { } ws)
                {
                    // All frames travel in a single WebSocket message, and the receive loop drains
                    // several frames from one message.
                    await ws.SendAsync(new ReadOnlyMemory<byte>(combined, 0, offset), WebSocketMessageType.Binary,
                        endOfMessage: true, ct).ConfigureAwait(false);
                }
                else if (_stream is { } s)
                {
                    await s.WriteAsync(new ReadOnlyMemory<byte>(combined, 0, offset), ct).ConfigureAwait(false);
                    await s.FlushAsync(ct).ConfigureAwait(false);
                }
            }
            finally
            {
                _sendLock.Release();
            }
        }
        finally
        {
            // The buffer goes back to the pool after the send finishes or fails, and its contents
            // are not cleared.
            ArrayPool<byte>.Shared.Return(combined);
        }
    }

    /// <summary>
    /// isBulk defaults to false, so keepAlive envelopes are queued at High priority.
    /// </summary>
    public Task SendKeepAliveAsync(CancellationToken ct)
        => SendEnvelopeAsync(new JsonObject { ["type"] = "keepAlive" }, ct);

    /// <summary>
    /// Continuous reader that surfaces every received JSON envelope to
    /// <paramref name="onEnvelope"/>. Returns only when the connection drops or
    /// cancellation is requested.
    /// </summary>
    public async Task ReceiveLoopAsync(Func<JsonObject, Task> onEnvelope, CancellationToken ct)
    {
        if (_ws is { } ws)
        {
            // Messages larger than 64 KiB arrive over several ReceiveAsync calls and build up in
            // acc.
            var buf = new byte[64 * 1024];
            using var acc = new MemoryStream();
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                // EndOfMessage is not consulted. Frames are found by their length prefix alone, so
                // a frame may span WebSocket messages.
                var r = await ws.ReceiveAsync(buf, ct).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close) break;
                acc.Write(buf, 0, r.Count);

                // Drain complete frames that may have been packed in this WS message.
                var data = acc.ToArray();
                var off = 0;
                while (data.Length - off >= 4)
                {
                    var len = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(off, 4));
                    // A zero or oversized length ends the receive loop, as on the TCP path: the
                    // stream can no longer be trusted as a frame boundary.
                    if (len <= 0 || len > ValroVioConstants.MaxFrameBytes) return;
                    // A partial frame stops draining, and its bytes are carried into the next
                    // pass.
                    if (data.Length - off < 4 + len) break;
                    // A JSON null payload yields null and is skipped. Malformed JSON, or a
                    // non-object value, throws out of the loop.
                    var obj = JsonNode.Parse(Encoding.UTF8.GetString(data, off + 4, len))?.AsObject();
                    off += 4 + len;
                    if (obj is not null) await onEnvelope(obj).ConfigureAwait(false);
                }
                acc.SetLength(0);
                // Leftover bytes are kept for the next message. For example, with 100 bytes
                // received and 70 consumed, the last 30 bytes are rewritten into acc.
                if (off < data.Length) acc.Write(data, off, data.Length - off);
            }
        }
        else if (_stream is { } s)
        {
            var hdr = new byte[4];
            while (!ct.IsCancellationRequested)
            {
                // End of stream during the header ends the loop quietly, like a closed WebSocket.
                if (!await ReadExactAsync(s, hdr, ct).ConfigureAwait(false)) break;
                var len = (int)BinaryPrimitives.ReadUInt32BigEndian(hdr);
                if (len <= 0 || len > ValroVioConstants.MaxFrameBytes) break;
                // A fresh array is allocated for each frame because the parsed object is handed to
                // the callback.
                var payload = new byte[len];
                if (!await ReadExactAsync(s, payload, ct).ConfigureAwait(false)) break;
                var obj = JsonNode.Parse(payload)?.AsObject();
                if (obj is not null) await onEnvelope(obj).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Fills buf completely, returning false if the stream ends first. Bytes read before that point
    /// are dropped.
    /// </summary>
    private static async Task<bool> ReadExactAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        var read = 0;
        while (read < buf.Length)
        {
            var n = await s.ReadAsync(buf.AsMemory(read, buf.Length - read), ct).ConfigureAwait(false);
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }

    /// <summary>
    /// Each release sits in its own try so one failure does not stop the rest. The null assignments
    /// make IsOpen false and turn later sends into no-ops, while Endpoint and NegotiatedTlsProtocol
    /// keep their values.
    /// </summary>
    public void Dispose()
    {
        try { _envelopeQueue.Dispose(); } catch { }
        try { _ws?.Dispose(); } catch { }
        try { _wsHttpInvoker?.Dispose(); } catch { }
        try { _wsHttpHandler?.Dispose(); } catch { }
        try { _stream?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        _ws = null;
        _wsHttpInvoker = null;
        _wsHttpHandler = null;
        _stream = null;
        _tcp = null;
    }
}
