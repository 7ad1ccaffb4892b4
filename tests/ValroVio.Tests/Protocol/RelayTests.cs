using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using ValroVio.Protocol;

namespace ValroVio.Tests.Protocol;

public class RelayTests
{
    /// <summary>
    /// Both pins are 64 lowercase hex characters, the length of a SHA-256 hex digest. The "bad pin"
    /// manifest case shows that the upper-case form of the same pin is refused.
    /// </summary>
    private static readonly string PinA = new('a', 64), PinB = new('b', 64);
    /// <summary>
    /// Fixed clock, so expiry checks do not depend on the real date. The "expired" manifest case
    /// ends one second before this instant.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);

    private static BuiltInRelayConfig Config(string endpoint = "wss://relay.test:9502/ws", string secret = "node-secret")
    {
        var c = new BuiltInRelayConfig { Nodes = { new BuiltInRelayNode { Endpoint = endpoint, Secret = secret, SpkiPins = { PinA } } } };
        // Normalize runs before the config is used, as it would for a loaded config.
        c.Normalize();
        return c;
    }

    // ---- endpoint resolution ----

    [Fact]
    public void Resolve_uses_the_built_in_node_upgrades_its_plaintext_urls_and_keeps_self_hosted_ones()
    {
        var cfg = Config();

        // With no saved URL and no saved secret, the first built-in node is used along with its
        // own secret and pins.
        var dflt = BuiltInRelayEndpointResolver.Resolve(null, null, cfg)!;
        Assert.Equal(("wss://relay.test:9502/ws", "node-secret", true, false), (dflt.EndpointUrl, dflt.Secret, dflt.IsBuiltIn, dflt.WasUpgradedFromPlaintext));
        Assert.Equal(RelayTlsPolicyKind.BuiltInPinned, dflt.TlsOptions.Policy);
        Assert.Equal(new[] { PinA }, dflt.TlsOptions.SpkiPins);

        // A saved ws:// address of the official node is forced to TLS and takes the node's secret.
        var old = BuiltInRelayEndpointResolver.Resolve("ws://RELAY.test:9502/ws", "typed-secret", cfg)!;
        // The host's case is kept as typed, but the host still matches the official node, so the
        // URL is upgraded to wss and the typed secret is replaced by the node's.
        Assert.Equal(("wss://RELAY.test:9502/ws", "node-secret", true, true), (old.EndpointUrl, old.Secret, old.IsBuiltIn, old.WasUpgradedFromPlaintext));
        Assert.Equal(new[] { PinA }, old.TlsOptions.SpkiPins);

        // A bare official host gets the node's scheme, port and path, and counts as an upgrade.
        var bare = BuiltInRelayEndpointResolver.Resolve("relay.test", null, cfg)!;
        Assert.Equal(("wss://relay.test:9502/ws", true, true), (bare.EndpointUrl, bare.IsBuiltIn, bare.WasUpgradedFromPlaintext));

        var own = BuiltInRelayEndpointResolver.Resolve(" ws://my.relay.test:7000 ", " mine ", cfg)!;
        Assert.Equal(("ws://my.relay.test:7000", "mine", false, false), (own.EndpointUrl, own.Secret, own.IsBuiltIn, own.WasUpgradedFromPlaintext));
        Assert.Equal(RelayTlsOptions.SelfHosted, own.TlsOptions);

        // No config, or an empty config with a blank URL, gives no target at all.
        Assert.Null(BuiltInRelayEndpointResolver.Resolve(null, null, null));
        Assert.Null(BuiltInRelayEndpointResolver.Resolve("  ", null, new BuiltInRelayConfig()));
    }

    /// <summary>
    /// Only entries whose host and port match a built-in node are upgraded, so port 9503 is left
    /// alone. A list separated by ';' comes back joined with ',' and is upgraded entry by entry.
    /// </summary>
    [Theory]
    [InlineData("ws://relay.test:9502/ws", "wss://relay.test:9502/ws", true)]
    [InlineData("wss://relay.test:9502/ws", "wss://relay.test:9502/ws", false)]
    [InlineData("ws://relay.test:9502;ws://mine.test:1", "wss://relay.test:9502,ws://mine.test:1", true)]
    [InlineData("ws://mine.test:9502", "ws://mine.test:9502", false)]
    [InlineData("ws://relay.test:9503", "ws://relay.test:9503", false)]
    public void Saved_official_urls_are_migrated_to_tls(string raw, string expected, bool migrated)
    {
        Assert.Equal(migrated, BuiltInRelayEndpointResolver.TryMigrateEndpointUrl(raw, Config(), null, out var result));
        Assert.Equal(expected, result);
    }

    /// <summary>
    /// Default ports are 443 for tls and wss and 9502 for raw TCP; wss also gets the default path
    /// /ws. Scheme matching ignores case, and a host with no scheme means raw TCP.
    /// </summary>
    [Theory]
    [InlineData("tls://relay.test", RelayTransportMode.Tls, 443, "tls://relay.test:443")]
    [InlineData("WSS://relay.test", RelayTransportMode.Wss, 443, "wss://relay.test:443/ws")]
    [InlineData("ws://relay.test:8080/custom", RelayTransportMode.Ws, 8080, "ws://relay.test:8080/custom")]
    [InlineData("relay.test:7000", RelayTransportMode.RawTcp, 7000, "tcp://relay.test:7000")]
    [InlineData("[::1]:7000", RelayTransportMode.RawTcp, 7000, "tcp://[::1]:7000")]
    [InlineData("relay.test", RelayTransportMode.RawTcp, 9502, "tcp://relay.test:9502")]
    public void Endpoint_specs_parse_schemes_ports_and_paths(string raw, RelayTransportMode mode, int port, string url)
    {
        var spec = RelayEndpointSpec.Parse(raw);
        Assert.Equal((mode, port, url), (spec.Mode, spec.Port, spec.NormalizedUrl));
    }

    // ---- signed manifest ----

    private static byte[] SignedManifest(ECDsa key, ulong version, string endpoint = "wss://new.relay.test:443/ws",
        string? pin = null, string issuedAt = "2026-01-01T00:00:00Z", string expiresAt = "2099-01-01T00:00:00Z",
        int schema = 1, bool badSignature = false)
    {
        // The default pin differs from the compiled PinA, so the tests can tell which pin set is
        // active.
        pin ??= PinB;
        var nodes = new List<RelayManifestNode> { new("primary-cn-hz", "primary", endpoint, new[] { pin }) };
        // The signature covers the canonical input built from these fields, not the JSON bytes
        // below. P1363 format gives a fixed r||s of 64 bytes for P-256.
        var sig = key.SignData(RelayManifestV1.BuildCanonicalSigInput(schema, version, issuedAt, expiresAt, nodes),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // Flipping one bit keeps the signature's length and encoding but makes it fail
        // verification.
        if (badSignature) sig[^1] ^= 1;
        var doc = new JsonObject
        {
            ["schemaVersion"] = schema,
            ["version"] = version,
            ["issuedAt"] = issuedAt,
            ["expiresAt"] = expiresAt,
            ["nodes"] = new JsonArray(new JsonObject
            {
                ["id"] = "primary-cn-hz", ["role"] = "primary", ["endpoint"] = endpoint, ["spkiPins"] = new JsonArray(pin),
            }),
            ["signature"] = Convert.ToBase64String(sig),
        };
        return Encoding.UTF8.GetBytes(doc.ToJsonString());
    }

    private static byte[] PublicKey65(ECDsa key)
    {
        var p = key.ExportParameters(false);
        // Uncompressed SEC1 point: 0x04, then X, then Y, which is 1 + 32 + 32 = 65 bytes for
        // P-256.
        return [0x04, .. p.Q.X!, .. p.Q.Y!];
    }

    /// <summary>Minimal loopback HTTP/1.1 server answering every GET with the current body.</summary>
    private sealed class LoopbackHttp : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, and Url reads it back.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// The timeout ends the accept loop even if Dispose is never reached.
        /// </summary>
        private readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(30));
        /// <summary>
        /// Tests swap Body between refreshes, and each request serves whatever is current at that
        /// moment.
        /// </summary>
        public byte[] Body = Array.Empty<byte>();
        public int Requests;
        public string Url { get; }

        public LoopbackHttp()
        {
            _listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/relays.json";
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            try
            {
                while (!_cts.IsCancellationRequested)
                {
                    using var c = await _listener.AcceptTcpClientAsync(_cts.Token);
                    var s = c.GetStream();
                    var buf = new byte[8192];
                    var req = "";
                    // Only the request headers are read. A GET carries no body, so nothing is left
                    // unread.
                    while (!req.Contains("\r\n\r\n"))
                    {
                        var n = await s.ReadAsync(buf, _cts.Token);
                        if (n == 0) break;
                        req += Encoding.ASCII.GetString(buf, 0, n);
                    }
                    Interlocked.Increment(ref Requests);
                    // Content-Length plus Connection: close tells the client where the body ends.
                    // The connection is disposed after this one response.
                    var head = $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {Body.Length}\r\nConnection: close\r\n\r\n";
                    await s.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(Body).ToArray(), _cts.Token);
                }
            }
            catch { }
        }

        public void Dispose() { _cts.Cancel(); _listener.Stop(); }
    }

    [Fact]
    public async Task Manifest_is_fetched_verified_applied_over_compiled_secrets_persisted_and_rollback_refused()
    {
        using var dir = new TempDir();
        using var http = new LoopbackHttp();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var cfg = Config("wss://old.relay.test:443/ws");
        // The compiled version is the rollback floor: manifest 6 is accepted and manifest 4 is
        // refused.
        cfg.ManifestVersion = 5;
        cfg.ManifestUrl = http.Url;
        cfg.ManifestPublicKeyBase64 = Convert.ToBase64String(PublicKey65(key));
        var cache = dir.File("relay-manifest.json");
        Func<string, CancellationToken, Task<byte[]>> fetch = (url, ct) => httpClient.GetByteArrayAsync(url, ct);

        using var client = new RelayManifestClient(cfg, RelayManifestPublicKey.TryResolvePublicKey(cfg), cache, fetcher: fetch, utcNow: () => Now);
        Assert.Equal(http.Url, client.ManifestUrl);

        http.Body = SignedManifest(key, 6);
        var r = await client.RefreshNowAsync();
        Assert.Equal((RelayManifestRefreshStatus.Updated, 6ul), (r.Status, r.ActiveVersion));
        var active = client.GetActiveConfig();
        // The manifest carries no secret, so the compiled node's secret is kept with the new
        // endpoint.
        Assert.Equal(("wss://new.relay.test:443/ws", "node-secret"), (active.PrimaryNode!.Endpoint, active.PrimaryNode.Secret));
        Assert.Equal(new[] { PinB }, active.PrimaryNode.SpkiPins);
        var target = BuiltInRelayEndpointResolver.Resolve(null, null, cfg, client)!;
        Assert.Equal("wss://new.relay.test:443/ws", target.EndpointUrl);
        // The dropped old endpoint is still recognized as official (compiled baseline).
        Assert.True(client.IsKnownBuiltInEndpoint("ws://old.relay.test:443"));

        // A bad signature is refused even though its version is newer.
        http.Body = SignedManifest(key, 7, endpoint: "wss://evil.test/ws", badSignature: true);
        Assert.Equal(RelayManifestRefreshStatus.KeptCurrentOrFallback, (await client.RefreshNowAsync()).Status);
        // Replaying the active version is refused, because a newer manifest must be strictly
        // greater.
        http.Body = SignedManifest(key, 6, endpoint: "wss://replayed.test/ws");
        Assert.Equal(RelayManifestRefreshStatus.KeptCurrentOrFallback, (await client.RefreshNowAsync()).Status);
        http.Body = SignedManifest(key, 4, endpoint: "wss://replayed.test/ws");
        Assert.Equal(RelayManifestRefreshStatus.KeptCurrentOrFallback, (await client.RefreshNowAsync()).Status);
        Assert.Equal("wss://new.relay.test:443/ws", client.GetActivePrimaryNode().Endpoint);
        // One accepted fetch plus three refused ones. Refused manifests are still fetched; they
        // are just not applied.
        Assert.Equal(4, http.Requests);

        // A restart loads the verified cache, and its version stays the rollback floor.
        using var restarted = new RelayManifestClient(cfg, PublicKey65(key), cache, fetcher: fetch, utcNow: () => Now);
        Assert.Equal(6ul, restarted.PersistedVersion);
        Assert.Equal("wss://new.relay.test:443/ws", restarted.GetActivePrimaryNode().Endpoint);
        // After a restart, an equal version is still refused.
        Assert.Equal(RelayManifestRefreshStatus.KeptCurrentOrFallback, restarted.ApplyFetchedManifestBytes(SignedManifest(key, 6)).Status);

        // Once it expires the compiled baseline is used again.
        using var later = new RelayManifestClient(cfg, PublicKey65(key), cache, fetcher: fetch, utcNow: () => new DateTimeOffset(2100, 1, 1, 0, 0, 0, TimeSpan.Zero));
        // The clock is past the cached manifest's 2099 expiry.
        Assert.Equal("wss://old.relay.test:443/ws", later.GetActivePrimaryNode().Endpoint);
    }

    [Fact]
    public async Task Manifest_client_without_a_key_never_fetches_and_failure_refresh_has_a_cooldown()
    {
        var fetches = 0;
        var cfg = Config();
        // Config() sets no manifest key, and the cache path is null, so nothing is persisted.
        using var noKey = new RelayManifestClient(cfg, RelayManifestPublicKey.TryResolvePublicKey(cfg), null,
            fetcher: (_, _) => { fetches++; return Task.FromResult(Array.Empty<byte>()); });
        Assert.Equal(RelayManifestRefreshStatus.SkippedNoPublicKey, (await noKey.RefreshNowAsync()).Status);
        Assert.Equal(0, fetches);

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var now = Now;
        using var c = new RelayManifestClient(cfg, PublicKey65(key), null,
            fetcher: (_, _) => { fetches++; throw new HttpRequestException("down"); }, utcNow: () => now);
        // The first attempt fetches and fails. The second falls inside the cooldown and does not
        // fetch. Once a full cooldown has passed, it fetches again.
        Assert.Equal(RelayManifestRefreshStatus.FetchFailed, (await c.TryRefreshAfterConnectFailureAsync()).Status);
        Assert.Equal(RelayManifestRefreshStatus.SkippedCooldown, (await c.TryRefreshAfterConnectFailureAsync()).Status);
        now += RelayManifestClient.DefaultFailureCooldown;
        Assert.Equal(RelayManifestRefreshStatus.FetchFailed, (await c.TryRefreshAfterConnectFailureAsync()).Status);
        // Both counted fetches come from the keyed client; the keyless client never called its
        // fetcher.
        Assert.Equal(2, fetches);
    }

    public static TheoryData<string, Func<ECDsa, byte[]>> BadManifests => new()
    {
        { "plaintext", k => SignedManifest(k, 9, endpoint: "ws://relay.test/ws") },
        { "bad pin", k => SignedManifest(k, 9, pin: PinB.ToUpperInvariant()) },
        { "schema", k => SignedManifest(k, 9, schema: 2) },
        { "expired", k => SignedManifest(k, 9, expiresAt: "2026-05-31T23:59:59Z") },
        { "issued after expiry", k => SignedManifest(k, 9, issuedAt: "2099-02-01T00:00:00Z") },
        { "local time", k => SignedManifest(k, 9, expiresAt: "2099-01-01T00:00:00") },
        { "not json", _ => "{nodes"u8.ToArray() },
    };

    [Theory]
    [MemberData(nameof(BadManifests))]
    public void Manifest_verification_refuses(string why, Func<ECDsa, byte[]> make)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The unaltered manifest must pass with the same key and clock, so each refusal comes only
        // from the altered property.
        Assert.True(RelayManifestV1.TryParseAndVerify(SignedManifest(key, 9), PublicKey65(key), 3, Now, out _, out _));
        Assert.False(RelayManifestV1.TryParseAndVerify(make(key), PublicKey65(key), 3, Now, out var doc, out var error), why);
        Assert.Null(doc);
        Assert.False(string.IsNullOrEmpty(error));
    }

    // ---- relay connection ----

    private static async Task<JsonObject> ReadFrame(Stream s)
    {
        // Each frame is a 4-byte big-endian length followed by that many bytes of JSON.
        var hdr = new byte[4];
        await s.ReadExactlyAsync(hdr);
        var body = new byte[BinaryPrimitives.ReadUInt32BigEndian(hdr)];
        await s.ReadExactlyAsync(body);
        return JsonNode.Parse(body)!.AsObject();
    }

    [Fact]
    public async Task Relay_connection_over_loopback_tcp_frames_envelopes_and_media_both_ways()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var accept = listener.AcceptTcpClientAsync(cts.Token).AsTask();

        using var relay = new RelayConnection();
        await relay.ConnectAsync($"tcp://127.0.0.1:{port}", RelayTlsOptions.SelfHosted, cts.Token);
        Assert.True(relay.IsOpen);
        // Raw TCP negotiates no TLS.
        Assert.Equal(SslProtocols.None, relay.NegotiatedTlsProtocol);
        using var server = await accept;
        var ss = server.GetStream();

        await relay.SendEnvelopeAsync(new JsonObject { ["type"] = "connectToDevice", ["deviceID"] = "123-456-789" }, cts.Token);
        Assert.Equal("connectToDevice", (await ReadFrame(ss))["type"]!.GetValue<string>());

        var d1 = RandomNumberGenerator.GetBytes(1200);
        var d2 = RandomNumberGenerator.GetBytes(7);
        // The quote in the token checks that it is JSON-escaped rather than spliced in raw. Each
        // payload goes out as its own base64 mediaData frame.
        await relay.SendMediaBatchAsync("tok\"en", new[] { d1, d2 }, cts.Token);
        foreach (var d in new[] { d1, d2 })
        {
            var env = await ReadFrame(ss);
            Assert.Equal(("mediaData", "tok\"en"), (env["type"]!.GetValue<string>(), env["sessionToken"]!.GetValue<string>()));
            Assert.Equal(d, Convert.FromBase64String(env["payload"]!.GetValue<string>()));
        }

        // Two frames in one write, then one split across writes; then the relay hangs up.
        var received = new List<string>();
        var loop = relay.ReceiveLoopAsync(e => { received.Add(e["type"]!.GetValue<string>()); return Task.CompletedTask; }, cts.Token);
        var a = ValroVioConstants.FramePayload("{\"type\":\"peerConnected\"}"u8);
        var b = ValroVioConstants.FramePayload("{\"type\":\"keepAlive\"}"u8);
        var c = ValroVioConstants.FramePayload("{\"type\":\"peerDisconnected\"}"u8);
        await ss.WriteAsync(a.Concat(b).ToArray(), cts.Token);
        // The first 6 bytes are the 4-byte header plus 2 body bytes, so the reader has to hold a
        // partial body until the rest arrives.
        await ss.WriteAsync(c.AsMemory(0, 6), cts.Token);
        // The pause makes it likely that the two halves arrive in separate reads.
        await Task.Delay(50, cts.Token);
        await ss.WriteAsync(c.AsMemory(6), cts.Token);
        // The half-close ends the receive loop, so awaiting it finishes after the third frame.
        server.Client.Shutdown(SocketShutdown.Send);
        await loop.WaitAsync(cts.Token);
        Assert.Equal(new[] { "peerConnected", "keepAlive", "peerDisconnected" }, received);
    }

    [Fact]
    public async Task Relay_connection_over_loopback_websocket_drains_packed_and_split_frames()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var serve = Task.Run(async () =>
        {
            using var ws = await AcceptWebSocketAsync(listener, cts.Token);
            var buf = new byte[4096];
            var r = await ws.ReceiveAsync(buf, cts.Token);
            // The client's envelope also carries the 4-byte length prefix inside the WebSocket
            // message, so it is skipped here.
            var first = JsonNode.Parse(buf.AsSpan(4, r.Count - 4).ToArray())!["type"]!.GetValue<string>();
            var a = ValroVioConstants.FramePayload("{\"type\":\"peerConnected\"}"u8);
            var b = ValroVioConstants.FramePayload("{\"type\":\"mediaData\",\"payload\":\"AQ==\"}"u8);
            var bin = System.Net.WebSockets.WebSocketMessageType.Binary;
            // The first message holds frame a plus b's header and one body byte; the second holds
            // the rest of b. Length-prefix framing must be independent of message boundaries.
            await ws.SendAsync(a.Concat(b.Take(5)).ToArray(), bin, true, cts.Token);
            await ws.SendAsync(b.Skip(5).ToArray(), bin, true, cts.Token);
            await ws.CloseOutputAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "bye", cts.Token);
            return first;
        });

        using var relay = new RelayConnection();
        await relay.ConnectAsync($"ws://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/ws", cts.Token);
        Assert.True(relay.IsOpen);
        await relay.SendEnvelopeAsync(new JsonObject { ["type"] = "registerDevice" }, cts.Token);
        var received = new List<string>();
        await relay.ReceiveLoopAsync(e => { received.Add(e["type"]!.GetValue<string>()); return Task.CompletedTask; }, cts.Token)
            .WaitAsync(cts.Token);
        Assert.Equal("registerDevice", await serve);
        Assert.Equal(new[] { "peerConnected", "mediaData" }, received);
    }

    /// <summary>Accepts one loopback connection and answers its WebSocket upgrade as a server.</summary>
    private static async Task<System.Net.WebSockets.WebSocket> AcceptWebSocketAsync(TcpListener listener, CancellationToken ct)
    {
        var s = (await listener.AcceptTcpClientAsync(ct)).GetStream();
        var buf = new byte[4096];
        var req = "";
        // The client sends nothing else until it sees the 101 response, so reading up to the blank
        // line loses no data.
        while (!req.Contains("\r\n\r\n"))
            req += Encoding.ASCII.GetString(buf, 0, await s.ReadAsync(buf, ct));
        // "Sec-WebSocket-Key:" is 18 characters, so [18..] leaves just the value.
        var key = req.Split("\r\n").First(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))[18..].Trim();
        // The accept value is base64(SHA-1(key + the fixed GUID the WebSocket handshake defines)).
        var acceptKey = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await s.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {acceptKey}\r\n\r\n"), ct);
        return System.Net.WebSockets.WebSocket.CreateFromStream(s, new System.Net.WebSockets.WebSocketCreationOptions { IsServer = true });
    }

    [Fact]
    public async Task Websocket_receive_loop_stops_on_a_zero_length_prefix()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var accept = AcceptWebSocketAsync(listener, cts.Token);
        using var relay = new RelayConnection();
        await relay.ConnectAsync($"ws://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/ws", cts.Token);
        using var ws = await accept;
        var got = 0;
        var loop = relay.ReceiveLoopAsync(_ => { got++; return Task.CompletedTask; }, cts.Token);
        var frame = ValroVioConstants.FramePayload("{\"type\":\"x\"}"u8);
        // Four zero bytes form a length-0 prefix. The loop stops there, before the valid frame
        // that follows, so no handler call is made.
        await ws.SendAsync(new byte[4].Concat(frame).ToArray(), System.Net.WebSockets.WebSocketMessageType.Binary, true, cts.Token);
        await loop.WaitAsync(cts.Token); // returns with the socket still open
        Assert.Equal(0, got);
    }

    [Fact]
    public async Task Receive_loop_stops_on_an_oversized_length_prefix()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var accept = listener.AcceptTcpClientAsync(cts.Token).AsTask();
        using var relay = new RelayConnection();
        // A bare host:port is parsed as raw TCP.
        await relay.ConnectAsync($"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}", cts.Token);
        using var server = await accept;
        var got = 0;
        var loop = relay.ReceiveLoopAsync(_ => { got++; return Task.CompletedTask; }, cts.Token);
        var hdr = new byte[4];
        // 17 MiB is more than the loop accepts, so it stops without reading the body.
        BinaryPrimitives.WriteUInt32BigEndian(hdr, 17 * 1024 * 1024);
        await server.GetStream().WriteAsync(hdr.Concat(ValroVioConstants.FramePayload("{\"type\":\"x\"}"u8)).ToArray(), cts.Token);
        await loop.WaitAsync(cts.Token); // returns without the server closing
        Assert.Equal(0, got);
    }

    [Fact]
    public async Task Queued_control_envelopes_go_ahead_of_queued_bulk_ones()
    {
        using var q = new PriorityControlSendQueue();
        var order = new List<string>();
        var gate = new TaskCompletionSource();
        // Asynchronous continuations stop SetResult from running the test's continuation inline on
        // the queue's writer.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // This item blocks on the gate, so the next two wait in the queue together.
        var first = q.EnqueueAsync(ControlSendPriority.Bulk, async () => { started.SetResult(); await gate.Task; order.Add("chunk1"); });
        await started.Task.WaitAsync(TimeSpan.FromSeconds(5)); // the writer is busy with a bulk item
        // The bulk item is enqueued first, so the expected order shows that "input" overtakes it.
        var bulk = q.EnqueueAsync(PriorityControlSendQueue.PriorityForControlType("fileChunk"), () => { order.Add("chunk2"); return Task.CompletedTask; });
        var high = q.EnqueueAsync(PriorityControlSendQueue.PriorityForControlType("input"), () => { order.Add("input"); return Task.CompletedTask; });
        gate.SetResult();
        await Task.WhenAll(first, bulk, high).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(new[] { "chunk1", "input", "chunk2" }, order);

        // After Dispose, an enqueue completes without running its action.
        q.Dispose();
        var after = false;
        await q.EnqueueAsync(ControlSendPriority.High, () => { after = true; return Task.CompletedTask; });
        Assert.False(after);
    }

    private static X509Certificate2 SelfSignedServerCert()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=relay.test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The PFX round-trip gives a certificate whose private key SslStream can use on the server
        // side.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Tls_relay_connects_only_when_the_server_key_matches_a_pin(bool pinMatches)
    {
        using var cert = SelfSignedServerCert();
        // On a mismatch, PinA is used, which is not this certificate's key hash.
        var pin = pinMatches ? TlsSpkiPinning.ComputeSpkiSha256Hex(cert) : PinA;
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var serve = Task.Run(async () =>
        {
            using var c = await listener.AcceptTcpClientAsync(cts.Token);
            using var ssl = new SslStream(c.GetStream());
            try
            {
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = cert }, cts.Token);
                return (await ReadFrame(ssl))["type"]!.GetValue<string>();
            }
            catch { return null; }
        });

        using var relay = new RelayConnection();
        var url = $"tls://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        if (pinMatches)
        {
            await relay.ConnectAsync(url, RelayTlsOptions.BuiltInPinned(new[] { pin }), cts.Token);
            Assert.True(relay.NegotiatedTlsProtocol is SslProtocols.Tls12 or SslProtocols.Tls13);
            await relay.SendKeepAliveAsync(cts.Token);
            Assert.Equal("keepAlive", await serve);
        }
        else
        {
            await Assert.ThrowsAnyAsync<AuthenticationException>(() => relay.ConnectAsync(url, RelayTlsOptions.BuiltInPinned(new[] { pin }), cts.Token));
            Assert.False(relay.IsOpen);
            // The server side sees the handshake fail and returns null.
            Assert.Null(await serve);
        }
    }

    [Theory]
    [InlineData("tcp://127.0.0.1:1", true)]   // plaintext to an official node
    [InlineData("ws://127.0.0.1:1/ws", true)]
    [InlineData("tls://127.0.0.1:1", false)]  // no valid pin
    public async Task Built_in_relay_refuses_plaintext_or_pinless_targets_before_dialing(string url, bool validPins)
    {
        // Port 1 is never dialed, and Endpoint staying null shows the refusal came first.
        var opts = RelayTlsOptions.BuiltInPinned(validPins ? new[] { PinA } : new[] { "NOT-A-PIN" });
        using var relay = new RelayConnection();
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => relay.ConnectAsync(url, opts, CancellationToken.None));
        Assert.True(ex is InvalidOperationException or CryptographicException, ex.GetType().Name);
        Assert.Null(relay.Endpoint);
    }
}
