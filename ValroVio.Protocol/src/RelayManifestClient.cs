/*
 * Keeps a relay configuration that starts as a compiled baseline and can be overlaid by a signed
 * manifest fetched over HTTPS or handed in as bytes. A fetched or cached manifest is used only
 * after RelayManifestV1 verifies it against the public key, a version floor and the injected
 * clock. Accepted manifests are written to a cache file through a temp-file swap and reloaded on
 * construction. GetActiveConfig merges the active manifest's nodes onto the compiled nodes while
 * taking secrets only from the compiled side. One lock guards the active manifest, the version
 * high-water mark, the failure-refresh timestamp and the background-loop state.
 */
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValroVio.Protocol;

/// <summary>
/// Relay manifest client (v1 signed JSON). Holds a verified in-memory active manifest
/// that is overlaid on the compiled <see cref="BuiltInRelayConfig"/> baseline.
/// </summary>
/// <remarks>
/// Fetch sequence (typical):
/// 1. <see cref="StartBackgroundRefresh"/> — one refresh immediately, then every 12h.
/// 2. <see cref="GetActiveConfig"/> whenever the current relay list is needed.
/// 3. <see cref="TryRefreshAfterConnectFailureAsync"/> when all candidates fail (5-minute floor).
/// 4. <see cref="Dispose"/> stops the loop.
/// </remarks>
public sealed class RelayManifestClient : IDisposable
{
    /// <summary>Default manifest URL; overridden by the constructor argument or the manifest URL in the compiled config.</summary>
    public const string DefaultManifestUrl = "https://download.relayhost.example/relays.json";

    /// <summary>Maximum manifest body size (64 KiB).</summary>
    public const int MaxManifestBodyBytes = 65_536;

    /// <summary>Background refresh cadence after startup fetch (12 h).</summary>
    public static readonly TimeSpan DefaultRefreshInterval = TimeSpan.FromHours(12);

    /// <summary>Minimum gap between failure-triggered refreshes (5 min floor).</summary>
    public static readonly TimeSpan DefaultFailureCooldown = TimeSpan.FromMinutes(5);

    /// <summary>Per-request timeout for default HTTPS fetch (5 s).</summary>
    public static readonly TimeSpan DefaultFetchTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Used for both reading and writing the cache file: case-insensitive names on load, indented
    /// JSON on save.
    /// </summary>
    private static readonly JsonSerializerOptions CacheJsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>
    /// Guards _persistedVersion, _activeManifest, _lastFailureRefreshUtc, _bgCts, _bgTask and
    /// _disposed; network fetches and signature checks run outside it.
    /// </summary>
    private readonly object _sync = new();
    private readonly BuiltInRelayConfig _compiledBaseline;
    /// <summary>
    /// Empty when the constructor argument was rejected, which turns every refresh into
    /// SkippedNoPublicKey and stops cache manifests from loading.
    /// </summary>
    private readonly byte[] _manifestPublicKey65;
    private readonly string _manifestUrl;
    private readonly string? _cachePath;
    private readonly bool _applyStrictServiceAcl;
    /// <summary>
    /// Returns the raw body for a URL; a null or empty result, or a throw other than caller
    /// cancellation, is reported as FetchFailed.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<byte[]>> _fetcher;
    /// <summary>
    /// Injected clock used for manifest expiry, the failure cooldown and the cache file's saved
    /// timestamp.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly Action<string>? _onWarn;
    private readonly TimeSpan _refreshInterval;
    private readonly TimeSpan _failureCooldown;
    /// <summary>
    /// Set only when no fetcher was supplied; disposed in Dispose.
    /// </summary>
    private readonly HttpClient? _ownedHttpClient;

    /// <summary>
    /// High-water mark of accepted manifest versions; starts at the compiled version, is raised by
    /// the cache file and by accepted manifests, and is never lowered.
    /// </summary>
    private ulong _persistedVersion;
    /// <summary>
    /// Null means only the compiled baseline is in effect; cleared by GetActiveConfig once expired.
    /// </summary>
    private RelayManifestDocument? _activeManifest;
    /// <summary>
    /// MinValue means no failure-triggered refresh has run yet, so the first one is never held back
    /// by the cooldown.
    /// </summary>
    private DateTimeOffset _lastFailureRefreshUtc = DateTimeOffset.MinValue;
    private CancellationTokenSource? _bgCts;
    private Task? _bgTask;
    private bool _disposed;

    public RelayManifestClient(
        BuiltInRelayConfig compiledBaseline,
        byte[] manifestPublicKey65,
        string? cachePath,
        bool applyStrictServiceAcl = false,
        string? manifestUrl = null,
        Func<string, CancellationToken, Task<byte[]>>? fetcher = null,
        Func<DateTimeOffset>? utcNow = null,
        Action<string>? onWarn = null,
        TimeSpan? refreshInterval = null,
        TimeSpan? failureCooldown = null)
    {
        ArgumentNullException.ThrowIfNull(compiledBaseline);
        _compiledBaseline = compiledBaseline.CloneNormalized();
        // The key is kept only when its length equals HostIdentityP256.PublicKeyLength and it
        // starts with 0x04, the uncompressed elliptic-curve point prefix; anything else, including
        // null, becomes an empty array.
        _manifestPublicKey65 = manifestPublicKey65 is { Length: HostIdentityP256.PublicKeyLength } pk && pk[0] == 0x04
            ? (byte[])pk.Clone()
            : [];
        _cachePath = cachePath;
        _applyStrictServiceAcl = applyStrictServiceAcl;
        // Precedence is the argument, then the compiled ManifestUrl, then the default; a
        // whitespace-only argument falls through to the next choice.
        _manifestUrl = !string.IsNullOrWhiteSpace(manifestUrl)
            ? manifestUrl.Trim()
            : !string.IsNullOrWhiteSpace(_compiledBaseline.ManifestUrl)
                ? _compiledBaseline.ManifestUrl.Trim()
                : DefaultManifestUrl;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _onWarn = onWarn;
        _refreshInterval = refreshInterval ?? DefaultRefreshInterval;
        _failureCooldown = failureCooldown ?? DefaultFailureCooldown;
        // Seeds the version floor so no manifest at or below the compiled version is ever
        // accepted.
        _persistedVersion = _compiledBaseline.ManifestVersion;

        if (fetcher is not null)
        {
            _fetcher = fetcher;
        }
        else
        {
            // The `!` reconciles the nullable Task<byte[]?> return with the fetcher delegate type;
            // a null body is caught by the payload check in RefreshNowAsync.
            _ownedHttpClient = CreateHardenedHttpsClient();
            _fetcher = DefaultHttpsFetchAsync!;
        }

        // Runs last because it reads the key, clock, cache path and version floor set above.
        LoadVerifiedCacheFromDisk();
    }

    /// <summary>
    /// Convenience factory using standard ValroVio paths. The manifest public key is resolved from the compiled config;
    /// without it the client keeps only the compiled baseline in memory.
    /// </summary>
    public static RelayManifestClient CreateDefault(
        BuiltInRelayConfig compiledBaseline,
        bool useServiceStorage,
        Action<string>? onWarn = null)
    {
        // Service storage also switches on the strict ACL handling used when saving the cache.
        var cachePath = useServiceStorage
            ? WindowsServiceSecurity.GetServiceRelayManifestCachePath()
            : ValroVioPaths.RelayManifestCachePath;
        // May yield no usable key, in which case the constructor stores an empty key and only the
        // baseline is used.
        var pk = RelayManifestPublicKey.TryResolvePublicKey(compiledBaseline);
        return new RelayManifestClient(
            compiledBaseline, pk, cachePath, applyStrictServiceAcl: useServiceStorage, onWarn: onWarn);
    }

    public string ManifestUrl => _manifestUrl;

    public string? CachePath => _cachePath;

    public ulong PersistedVersion
    {
        get { lock (_sync) return _persistedVersion; }
    }

    /// <summary>
    /// Returns the current effective config: verified+unexpired manifest overlay on compiled secrets,
    /// or compiled baseline only. Drop expired active manifests.
    /// </summary>
    public BuiltInRelayConfig GetActiveConfig()
    {
        RelayManifestDocument? manifest;
        lock (_sync)
        {
            manifest = _activeManifest;
            // Expiry is checked on every read; clearing the field means the warning fires once and
            // the baseline is used until a later refresh supplies a newer manifest.
            if (manifest != null && _utcNow() >= manifest.ExpiresAtUtc)
            {
                _onWarn?.Invoke(
                    $"[RelayManifest] Cached manifest v{manifest.Version} expired at {manifest.ExpiresAt}; falling back to compiled BuiltInRelay baseline.");
                _activeManifest = null;
                manifest = null;
            }
        }

        // The read happens outside the lock on a local copy; the manifest document itself is not
        // modified here.
        if (manifest is null)
            return _compiledBaseline.CloneNormalized();

        // Builds a new config each call, so callers may modify the result without affecting the
        // client.
        return MergeManifestOntoCompiled(_compiledBaseline, manifest);
    }

    /// <summary>Active primary node from <see cref="GetActiveConfig"/> (manifest-aware).</summary>
    public BuiltInRelayNode GetActivePrimaryNode() => GetActiveConfig().PrimaryNode;

    /// <summary>True when <paramref name="url"/> matches any node in the active (or compiled) config.</summary>
    public bool IsKnownBuiltInEndpoint(string? url)
        => TryMatchBuiltInNode(url, out _);

    public bool TryMatchBuiltInNode(string? url, out BuiltInRelayNode? matchedNode)
    {
        matchedNode = null;
        if (string.IsNullOrWhiteSpace(url))
            return false;

        // Falls back to the compiled baseline so a URL that only the compiled nodes contain still
        // matches after a manifest replaced the node list.
        if (BuiltInRelayEndpointResolver.TryMatchNodeInConfig(GetActiveConfig(), url, out matchedNode))
            return true;

        return BuiltInRelayEndpointResolver.TryMatchNodeInConfig(_compiledBaseline, url, out matchedNode);
    }

    /// <summary>
    /// Starts a background loop: immediate <see cref="RefreshNowAsync"/>, then every refresh interval.
    /// </summary>
    public void StartBackgroundRefresh(CancellationToken externalCt = default)
    {
        lock (_sync)
        {
            // Makes repeated calls no-ops; after Dispose the loop cannot be started again.
            if (_disposed || _bgTask is not null)
                return;
            // Linked so either the caller's token or Dispose cancels both the delay and the
            // in-flight fetch.
            _bgCts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
            var ct = _bgCts.Token;
            _bgTask = Task.Run(() => RunBackgroundLoopAsync(ct), ct);
        }
    }

    private async Task RunBackgroundLoopAsync(CancellationToken ct)
    {
        try
        {
            // Startup refresh; cancellation ends the loop at once, while other errors are logged
            // and the periodic loop still starts.
            await RefreshNowAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            _onWarn?.Invoke($"[RelayManifest] Startup refresh error: {ex.Message}");
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Cancellation during the wait ends the loop instead of triggering another
                // refresh.
                await Task.Delay(_refreshInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            try
            {
                await RefreshNowAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _onWarn?.Invoke($"[RelayManifest] Periodic refresh error: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Failure path: refresh (subject to cooldown between failure-triggered refreshes).
    /// Returns quickly if cooldown suppresses HTTP.
    /// </summary>
    public Task<RelayManifestRefreshResult> TryRefreshAfterConnectFailureAsync(CancellationToken ct = default)
    {
        var now = _utcNow();
        lock (_sync)
        {
            // Example with a 5-minute cooldown: last attempt at 10:00, a call at 10:03 is skipped,
            // a call at 10:05 proceeds.
            if (_lastFailureRefreshUtc != DateTimeOffset.MinValue &&
                now - _lastFailureRefreshUtc < _failureCooldown)
            {
                return Task.FromResult(new RelayManifestRefreshResult(
                    RelayManifestRefreshStatus.SkippedCooldown,
                    _activeManifest?.Version ?? _compiledBaseline.ManifestVersion,
                    "failure refresh cooldown active"));
            }
            // Recorded before the fetch, so a failed or slow fetch still starts the cooldown
            // window.
            _lastFailureRefreshUtc = now;
        }

        return RefreshNowAsync(ct);
    }

    /// <summary>Fetches manifest JSON and verifies before applying.</summary>
    public async Task<RelayManifestRefreshResult> RefreshNowAsync(CancellationToken ct = default)
    {
        // Without a provisioned key nothing is fetched, since nothing could be verified.
        if (_manifestPublicKey65 is not { Length: HostIdentityP256.PublicKeyLength } || _manifestPublicKey65[0] != 0x04)
        {
            return new RelayManifestRefreshResult(
                RelayManifestRefreshStatus.SkippedNoPublicKey,
                GetActiveConfig().ManifestVersion,
                "manifest public key not provisioned");
        }

        byte[]? raw;
        try
        {
            raw = await _fetcher(_manifestUrl, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates; an HttpClient timeout also surfaces
            // as a cancellation exception but falls to the next catch and becomes FetchFailed.
            throw;
        }
        catch (Exception ex)
        {
            _onWarn?.Invoke($"[RelayManifest] Fetch failed: {ex.Message}");
            return new RelayManifestRefreshResult(
                RelayManifestRefreshStatus.FetchFailed,
                GetActiveConfig().ManifestVersion,
                ex.Message);
        }

        // The default fetcher returns null for non-HTTPS URLs, non-200 responses and oversized
        // bodies, so all of those end here without touching the current config.
        if (raw is null || raw.Length == 0 || raw.Length > MaxManifestBodyBytes)
        {
            _onWarn?.Invoke("[RelayManifest] Fetch returned empty or oversized payload; keeping existing config.");
            return new RelayManifestRefreshResult(
                RelayManifestRefreshStatus.FetchFailed,
                GetActiveConfig().ManifestVersion,
                "empty or oversized payload");
        }

        return ApplyFetchedManifestBytes(raw);
    }

    /// <summary>
    /// Apply pre-fetched manifest bytes (tests / non-HTTP transports). Verifies signature and TTL.
    /// </summary>
    public RelayManifestRefreshResult ApplyFetchedManifestBytes(ReadOnlySpan<byte> rawJsonUtf8)
    {
        if (_manifestPublicKey65 is not { Length: HostIdentityP256.PublicKeyLength } || _manifestPublicKey65[0] != 0x04)
        {
            return new RelayManifestRefreshResult(
                RelayManifestRefreshStatus.SkippedNoPublicKey,
                GetActiveConfig().ManifestVersion,
                "manifest public key not provisioned");
        }

        var now = _utcNow();
        // Floor is snapshotted under the lock so verification can run without holding it.
        ulong floor;
        lock (_sync)
        {
            floor = Math.Max(_compiledBaseline.ManifestVersion, _persistedVersion);
        }

        // The verifier receives the floor and the current time; on rejection the active manifest
        // and cache file stay as they were.
        if (!RelayManifestV1.TryParseAndVerify(rawJsonUtf8, _manifestPublicKey65, floor, now,
                out var doc, out var error) ||
            doc is null)
        {
            _onWarn?.Invoke($"[RelayManifest] Rejected fetched manifest: {error}");
            return new RelayManifestRefreshResult(
                RelayManifestRefreshStatus.KeptCurrentOrFallback,
                GetActiveConfig().ManifestVersion,
                error);
        }

        // The cache stores the text of exactly the bytes that passed verification, so a later load
        // can verify the same signature again.
        var jsonText = Encoding.UTF8.GetString(rawJsonUtf8);
        lock (_sync)
        {
            // Rechecked because a concurrent refresh may have accepted a manifest since the
            // snapshot; two parallel refreshes of v7 leave the second with "7 <= 7" and no change.
            var currentFloor = Math.Max(_compiledBaseline.ManifestVersion, _persistedVersion);
            if (doc.Version <= currentFloor)
            {
                return new RelayManifestRefreshResult(
                    RelayManifestRefreshStatus.KeptCurrentOrFallback,
                    _activeManifest?.Version ?? _compiledBaseline.ManifestVersion,
                    $"manifest version {doc.Version} <= {currentFloor}");
            }

            _activeManifest = doc;
            _persistedVersion = doc.Version;
            // Saving while holding the lock serializes cache writes with the in-memory update, so
            // the file's version follows accepted versions in order.
            SaveCacheToDiskLocked(doc.Version, jsonText, now);
        }

        return new RelayManifestRefreshResult(
            RelayManifestRefreshStatus.Updated,
            doc.Version,
            $"updated to manifest v{doc.Version}");
    }

    private void LoadVerifiedCacheFromDisk()
    {
        if (string.IsNullOrWhiteSpace(_cachePath) || !File.Exists(_cachePath))
            return;
        try
        {
            var text = File.ReadAllText(_cachePath, Encoding.UTF8);
            var disk = JsonSerializer.Deserialize<PersistedManifestCache>(text, CacheJsonOpts);
            if (disk is null)
                return;

            lock (_sync)
            {
                // The version floor is taken from disk before the manifest body is checked, so an
                // invalid or expired cached manifest still cannot push the floor back down.
                if (disk.PersistedVersion > _persistedVersion)
                    _persistedVersion = disk.PersistedVersion;

                if (_manifestPublicKey65 is not { Length: HostIdentityP256.PublicKeyLength } || _manifestPublicKey65[0] != 0x04)
                    return;

                if (string.IsNullOrWhiteSpace(disk.ManifestJson))
                    return;

                // Verified against the compiled version rather than the persisted one; the
                // comparison with the persisted version follows separately.
                if (!RelayManifestV1.TryParseAndVerify(
                        Encoding.UTF8.GetBytes(disk.ManifestJson),
                        _manifestPublicKey65,
                        _compiledBaseline.ManifestVersion,
                        _utcNow(),
                        out var doc,
                        out var err) ||
                    doc is null)
                {
                    _onWarn?.Invoke($"[RelayManifest] Discarded invalid/expired cached manifest ({err}); using compiled baseline.");
                    return;
                }

                // Equal versions are accepted: persisted 9 with cached manifest v9 loads it, while
                // a cached v8 is reported as stale.
                if (doc.Version >= _persistedVersion)
                {
                    _activeManifest = doc;
                    _persistedVersion = doc.Version;
                }
                else
                {
                    _onWarn?.Invoke($"[RelayManifest] Ignored stale cached manifest v{doc.Version} < persisted v{_persistedVersion}.");
                }
            }
        }
        catch (Exception ex)
        {
            // Any read or JSON error leaves the client on the compiled baseline with the floor it
            // had.
            _onWarn?.Invoke($"[RelayManifest] Failed reading cached manifest ({ex.Message}); using compiled baseline.");
        }
    }

    /// <summary>
    /// Must be called while holding _sync; failures are logged, and the in-memory update has
    /// already taken effect.
    /// </summary>
    private void SaveCacheToDiskLocked(ulong version, string manifestJson, DateTimeOffset savedAtUtc)
    {
        if (string.IsNullOrWhiteSpace(_cachePath))
            return;
        try
        {
            var dir = Path.GetDirectoryName(_cachePath);
            if (!string.IsNullOrEmpty(dir))
            {
                // With strict ACLs the directory is handled by ApplyStrictDirectoryAcl instead of
                // a plain CreateDirectory.
                if (_applyStrictServiceAcl)
                    WindowsServiceSecurity.ApplyStrictDirectoryAcl(dir);
                else
                    Directory.CreateDirectory(dir);
            }

            var disk = new PersistedManifestCache
            {
                PersistedVersion = version,
                ManifestJson = manifestJson,
                SavedAtUtc = savedAtUtc.ToUniversalTime().ToString("O"),
            };
            // Writing to a temp file and then moving it over the target means a reader sees either
            // the old file or the complete new one; the ACL is applied to both the temp file and
            // the final path.
            var tmp = _cachePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(disk, CacheJsonOpts), Encoding.UTF8);
            if (_applyStrictServiceAcl)
                WindowsServiceSecurity.ApplyStrictFileAcl(tmp);
            File.Move(tmp, _cachePath, overwrite: true);
            if (_applyStrictServiceAcl)
                WindowsServiceSecurity.ApplyStrictFileAcl(_cachePath);
        }
        catch (Exception ex)
        {
            _onWarn?.Invoke($"[RelayManifest] Failed persisting manifest cache: {ex.Message}");
        }
    }

    private static BuiltInRelayConfig MergeManifestOntoCompiled(
        BuiltInRelayConfig compiled,
        RelayManifestDocument manifest)
    {
        // Secret fallback for manifest nodes whose Id has no compiled counterpart.
        var primary = compiled.PrimaryNode;
        var mergedNodes = new List<BuiltInRelayNode>(manifest.Nodes.Count);
        foreach (var mNode in manifest.Nodes)
        {
            // Ids match ignoring case, so manifest "EU-1" picks up the secret of compiled "eu-1".
            var compiledNode = compiled.Nodes.FirstOrDefault(n =>
                string.Equals(n.Id, mNode.Id, StringComparison.OrdinalIgnoreCase))
                ?? primary;

            mergedNodes.Add(new BuiltInRelayNode
            {
                Id = mNode.Id,
                Role = mNode.Role,
                Endpoint = mNode.Endpoint,
                // Secrets always come from the compiled config, never from the manifest.
                Secret = compiledNode?.Secret ?? string.Empty,
                SpkiPins = mNode.SpkiPins.ToList(),
            });
        }

        // Only the version and the node list come from the manifest; the manifest URL and public
        // key stay as compiled.
        var merged = new BuiltInRelayConfig
        {
            ManifestVersion = manifest.Version,
            ManifestUrl = compiled.ManifestUrl,
            ManifestPublicKeyBase64 = compiled.ManifestPublicKeyBase64,
            Nodes = mergedNodes,
        };
        merged.Normalize();
        return merged;
    }

    private static HttpClient CreateHardenedHttpsClient()
    {
        // Redirects are refused, only TLS 1.2 and 1.3 are offered, and a server certificate is
        // accepted only when the platform reports no policy errors.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            SslOptions = new SslClientAuthenticationOptions
            {
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 |
                                      System.Security.Authentication.SslProtocols.Tls13,
                RemoteCertificateValidationCallback = (_, _, _, errors) =>
                    errors == SslPolicyErrors.None,
            },
        };
        // The timeout covers the whole request, including reading the body.
        var client = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = DefaultFetchTimeout,
        };
        client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
        client.DefaultRequestHeaders.TryAddWithoutValidation("Cache-Control", "no-cache");
        return client;
    }

    private async Task<byte[]?> DefaultHttpsFetchAsync(string url, CancellationToken ct)
    {
        // A non-HTTPS URL yields null, which the caller reports as an empty payload.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return null;
        if (_ownedHttpClient is null)
            return null;

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        using var resp = await _ownedHttpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        if (resp.StatusCode != System.Net.HttpStatusCode.OK)
            return null;

        var len = resp.Content.Headers.ContentLength;
        // Rejects early only when the server declares a length; a missing or understated header is
        // caught by the counting loop below.
        if (len is > MaxManifestBodyBytes)
            return null;

        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new MemoryStream(capacity: 4096);
        var buf = new byte[4096];
        var total = 0;
        while (true)
        {
            var read = await stream.ReadAsync(buf, ct).ConfigureAwait(false);
            if (read <= 0)
                break;
            total += read;
            // Exactly 65,536 bytes is accepted; byte 65,537 aborts the read and returns null.
            if (total > MaxManifestBodyBytes)
                return null;
            ms.Write(buf, 0, read);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Dispose cancels and releases the background token and the owned HTTP client, but does not
    /// wait for the background task to finish.
    /// </summary>
    public void Dispose()
    {
        CancellationTokenSource? cts;
        lock (_sync)
        {
            // Makes Dispose idempotent; the flag also blocks StartBackgroundRefresh.
            if (_disposed)
                return;
            _disposed = true;
            cts = _bgCts;
            _bgCts = null;
        }

        // Cancel and dispose run outside the lock, and their exceptions are swallowed so disposal
        // always reaches the HTTP client.
        try { cts?.Cancel(); } catch { }
        try { cts?.Dispose(); } catch { }
        try { _ownedHttpClient?.Dispose(); } catch { }
    }

    /// <summary>
    /// Cache file layout: the version high-water mark, the verified manifest text and the save
    /// time.
    /// </summary>
    private sealed class PersistedManifestCache
    {
        [JsonPropertyName("persistedVersion")]
        public ulong PersistedVersion { get; set; }

        [JsonPropertyName("manifestJson")]
        public string? ManifestJson { get; set; }

        [JsonPropertyName("savedAtUtc")]
        public string? SavedAtUtc { get; set; }
    }
}
