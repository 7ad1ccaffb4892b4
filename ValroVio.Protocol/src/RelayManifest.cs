/*
 * Parses a relay manifest from UTF-8 JSON and accepts it only if its structure, ECDSA P-256
 * signature, version and time window all pass. TryParseAndVerify checks the key shape, then the
 * JSON fields and each node, using IsAllowedTlsEndpoint for endpoints and TryParseRfc3339Utc for
 * timestamps. It then rebuilds the signed bytes with BuildCanonicalSigInput and verifies them.
 * Rollback and expiry checks follow. A signer must produce the same byte layout, because
 * verification rebuilds it from the parsed values rather than reading it from the JSON.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace ValroVio.Protocol;

/// <summary>Single relay node entry inside a signed manifest.</summary>
public sealed record RelayManifestNode(
    string Id,
    string Role,
    string Endpoint,
    IReadOnlyList<string> SpkiPins);

/// <summary>Parsed and verified relay manifest document.</summary>
public sealed record RelayManifestDocument(
    int SchemaVersion,
    ulong Version,
    string IssuedAt,
    string ExpiresAt,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    IReadOnlyList<RelayManifestNode> Nodes,
    string SignatureBase64);

/// <summary>Signed relay manifest v1 parsing and verification (ECDSA P-256).</summary>
public static class RelayManifestV1
{
    public const int ExpectedSchemaVersion = 1;
    /// <summary>
    /// Placed first in every canonical input, so the signed bytes are bound to this manifest
    /// format.
    /// </summary>
    public const string ManifestDomain = "valrovio-relay-manifest-v1";
    private static readonly byte[] ManifestDomainBytes = Encoding.ASCII.GetBytes(ManifestDomain);

    /// <summary>Canonical verify input.</summary>
    public static byte[] BuildCanonicalSigInput(
        int schemaVersion,
        ulong version,
        string issuedAt,
        string expiresAt,
        IReadOnlyList<RelayManifestNode> nodes)
    {
        // A first pass encodes every string and sums its size, so the second pass can write into
        // one array sized exactly to that total.
        var issuedAtBytes = Encoding.UTF8.GetBytes(issuedAt);
        var expiresAtBytes = Encoding.UTF8.GetBytes(expiresAt);
        var nodeRows = new List<(byte[] Id, byte[] Role, byte[] Endpoint, List<byte[]> Pins)>(nodes.Count);
        // Fixed part: domain bytes, 4 for schemaVersion, 8 for version, a 4-byte length before
        // each timestamp and 4 for the node count. With the 26-byte domain and two 20-byte
        // timestamps this is 26+4+8+4+20+4+20+4 = 90.
        var total = ManifestDomainBytes.Length + 4 + 8 + 4 + issuedAtBytes.Length + 4 + expiresAtBytes.Length + 4;
        foreach (var node in nodes)
        {
            var idBytes = Encoding.UTF8.GetBytes(node.Id);
            var roleBytes = Encoding.UTF8.GetBytes(node.Role);
            var endpointBytes = Encoding.UTF8.GetBytes(node.Endpoint);
            var pins = new List<byte[]>(node.SpkiPins.Count);
            // Each node adds 4-byte lengths for id, role and endpoint plus a 4-byte pin count.
            // Each pin then adds 4 plus its length, so a 64-character pin adds 68.
            total += 4 + idBytes.Length + 4 + roleBytes.Length + 4 + endpointBytes.Length + 4;
            foreach (var pin in node.SpkiPins)
            {
                var pinBytes = Encoding.UTF8.GetBytes(pin);
                pins.Add(pinBytes);
                total += 4 + pinBytes.Length;
            }

            nodeRows.Add((idBytes, roleBytes, endpointBytes, pins));
        }

        var output = new byte[total];
        var offset = 0;
        ManifestDomainBytes.AsSpan().CopyTo(output.AsSpan(offset));
        offset += ManifestDomainBytes.Length;
        // Big-endian fixed-width integers keep the layout independent of the machine's byte order.
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(offset, 4), (uint)schemaVersion);
        offset += 4;
        BinaryPrimitives.WriteUInt64BigEndian(output.AsSpan(offset, 8), version);
        offset += 8;
        AuthV3Crypto.WriteLengthPrefixed(output, ref offset, issuedAtBytes);
        AuthV3Crypto.WriteLengthPrefixed(output, ref offset, expiresAtBytes);
        // Writing the counts ahead of the rows keeps row boundaries unambiguous. Node order and
        // pin order are part of the signed bytes, so reordering either one changes the input and
        // fails verification.
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(offset, 4), (uint)nodeRows.Count);
        offset += 4;
        foreach (var (id, role, endpoint, pins) in nodeRows)
        {
            AuthV3Crypto.WriteLengthPrefixed(output, ref offset, id);
            AuthV3Crypto.WriteLengthPrefixed(output, ref offset, role);
            AuthV3Crypto.WriteLengthPrefixed(output, ref offset, endpoint);
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(offset, 4), (uint)pins.Count);
            offset += 4;
            foreach (var pin in pins)
            {
                AuthV3Crypto.WriteLengthPrefixed(output, ref offset, pin);
            }
        }

        // offset now equals total, since the first pass counted every byte written here.
        return output;
    }

    /// <summary>Parse JSON and verify signature, schema, version monotonic, and time window.</summary>
    public static bool TryParseAndVerify(
        ReadOnlySpan<byte> jsonUtf8,
        ReadOnlySpan<byte> manifestPublicKey65,
        ulong localVersion,
        DateTimeOffset nowUtc,
        out RelayManifestDocument? manifest,
        out string? error)
    {
        manifest = null;
        error = null;
        // Accepts only a key of HostIdentityP256.PublicKeyLength bytes whose first byte is 0x04,
        // the marker for an uncompressed point.
        if (manifestPublicKey65.Length != HostIdentityP256.PublicKeyLength || manifestPublicKey65[0] != 0x04)
        {
            error = "invalid manifest public key";
            return false;
        }

        JsonDocument document;
        try
        {
            // The span is copied into an array because JsonDocument.Parse takes memory rather than
            // a span.
            document = JsonDocument.Parse(jsonUtf8.ToArray());
        }
        catch (JsonException ex)
        {
            error = $"invalid JSON: {ex.Message}";
            return false;
        }

        // Disposing the document on every return path releases its pooled buffers.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                error = "manifest root must be a JSON object";
                return false;
            }

            // schemaVersion must be a JSON number that fits an int, so a string "1" or the number
            // 1.5 is rejected.
            if (!root.TryGetProperty("schemaVersion", out var schemaEl) ||
                schemaEl.ValueKind != JsonValueKind.Number ||
                !schemaEl.TryGetInt32(out var schemaVersion))
            {
                error = "missing or invalid schemaVersion";
                return false;
            }

            if (schemaVersion != ExpectedSchemaVersion)
            {
                error = $"unsupported schemaVersion {schemaVersion}";
                return false;
            }

            // TryGetUInt64 rejects negative, fractional and out-of-range numbers.
            if (!root.TryGetProperty("version", out var versionEl) ||
                versionEl.ValueKind != JsonValueKind.Number ||
                !versionEl.TryGetUInt64(out var manifestVersion))
            {
                error = "missing or invalid version";
                return false;
            }

            // All four fields must be present with these exact kinds, and any miss yields the same
            // error.
            if (!root.TryGetProperty("issuedAt", out var issuedAtEl) ||
                issuedAtEl.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("expiresAt", out var expiresAtEl) ||
                expiresAtEl.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("signature", out var signatureEl) ||
                signatureEl.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("nodes", out var nodesEl) ||
                nodesEl.ValueKind != JsonValueKind.Array)
            {
                error = "missing required manifest fields";
                return false;
            }

            var issuedAt = issuedAtEl.GetString() ?? string.Empty;
            var expiresAt = expiresAtEl.GetString() ?? string.Empty;
            var signature = signatureEl.GetString() ?? string.Empty;
            // Both timestamps must carry a Z or a numeric offset. The original strings, not the
            // parsed values, go into the signed input, so the text must match what was signed byte
            // for byte.
            if (!TryParseRfc3339Utc(issuedAt, out var issuedAtUtc) ||
                !TryParseRfc3339Utc(expiresAt, out var expiresAtUtc))
            {
                error = "invalid RFC 3339 UTC timestamp";
                return false;
            }

            var nodes = new List<RelayManifestNode>();
            foreach (var nodeEl in nodesEl.EnumerateArray())
            {
                if (nodeEl.ValueKind != JsonValueKind.Object ||
                    !nodeEl.TryGetProperty("id", out var idEl) ||
                    idEl.ValueKind != JsonValueKind.String ||
                    !nodeEl.TryGetProperty("role", out var roleEl) ||
                    roleEl.ValueKind != JsonValueKind.String ||
                    !nodeEl.TryGetProperty("endpoint", out var endpointEl) ||
                    endpointEl.ValueKind != JsonValueKind.String ||
                    !nodeEl.TryGetProperty("spkiPins", out var pinsEl) ||
                    pinsEl.ValueKind != JsonValueKind.Array)
                {
                    error = "invalid relay node entry";
                    return false;
                }

                var id = idEl.GetString() ?? string.Empty;
                var role = roleEl.GetString() ?? string.Empty;
                var endpoint = endpointEl.GetString() ?? string.Empty;
                // A blank or whitespace id or role rejects the whole manifest; the endpoint is
                // checked separately below.
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(role))
                {
                    error = "relay node id/role must be non-empty";
                    return false;
                }

                // One bad node rejects the whole manifest; it is not skipped.
                if (!IsAllowedTlsEndpoint(endpoint))
                {
                    error = $"plaintext or unsupported relay endpoint scheme rejected: {endpoint}";
                    return false;
                }

                var pins = new List<string>();
                foreach (var pinEl in pinsEl.EnumerateArray())
                {
                    if (pinEl.ValueKind != JsonValueKind.String)
                    {
                        error = "spkiPins entries must be strings";
                        return false;
                    }

                    var pin = pinEl.GetString() ?? string.Empty;
                    if (!TlsSpkiPinning.IsValidLowercaseSpkiPin(pin))
                    {
                        error = "invalid SPKI pin format (expected 64 lowercase hex chars)";
                        return false;
                    }

                    pins.Add(pin);
                }

                // An empty spkiPins array is rejected, so every accepted node carries at least one
                // pin.
                if (pins.Count == 0)
                {
                    error = "relay node must include at least one SPKI pin";
                    return false;
                }

                nodes.Add(new RelayManifestNode(id, role, endpoint, pins));
            }

            if (nodes.Count == 0)
            {
                error = "manifest must include at least one relay node";
                return false;
            }

            byte[] signatureBytes;
            try
            {
                // The signature is decoded only after every structural check passes. The signature
                // string itself is not part of the signed input.
                signatureBytes = Convert.FromBase64String(signature);
            }
            catch (FormatException)
            {
                error = "invalid base64 signature";
                return false;
            }

            // The canonical bytes are rebuilt from the parsed values and checked against the
            // decoded signature with the supplied key.
            var sigInput = BuildCanonicalSigInput(
                schemaVersion,
                manifestVersion,
                issuedAt,
                expiresAt,
                nodes);
            if (!HostIdentityP256.VerifyP1363(manifestPublicKey65, sigInput, signatureBytes))
            {
                error = "manifest ECDSA P-256 signature verification failed";
                return false;
            }

            // The version must rise strictly: with localVersion 5, a manifest of version 5 is
            // rejected and version 6 is accepted. This check and the time checks run only after
            // the signature has verified.
            if (manifestVersion <= localVersion)
            {
                error = $"manifest rollback rejected (version {manifestVersion} <= localVersion {localVersion})";
                return false;
            }

            // Equal issuedAt and expiresAt pass this check.
            if (issuedAtUtc > expiresAtUtc)
            {
                error = "manifest issuedAt is after expiresAt";
                return false;
            }

            // Expiry is exclusive: when nowUtc equals expiresAt, the manifest is already rejected.
            if (nowUtc >= expiresAtUtc)
            {
                error = $"manifest expired at {expiresAt}";
                return false;
            }

            // The result keeps both the exact signed timestamp strings and their parsed UTC
            // values, along with the base64 signature as received.
            manifest = new RelayManifestDocument(
                schemaVersion,
                manifestVersion,
                issuedAt,
                expiresAt,
                issuedAtUtc,
                expiresAtUtc,
                nodes,
                signature);
            return true;
        }
    }

    public static bool IsAllowedTlsEndpoint(string endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return false;
        }

        if (!endpoint.StartsWith("tls://", StringComparison.Ordinal) &&
            !endpoint.StartsWith("wss://", StringComparison.Ordinal))
        {
            return false;
        }

        return Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host);
    }

    private static bool TryParseRfc3339Utc(string value, out DateTimeOffset dto)
    {
        dto = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Requires a trailing Z or a numeric offset. For a value ending in "+08:00", value[^6] is
        // '+' and value[^3] is ':'. A time with no zone at all never reaches the parser.
        if (!value.EndsWith("Z", StringComparison.Ordinal) &&
            !(value.Length >= 6 && (value[^6] == '+' || value[^6] == '-') && value[^3] == ':'))
        {
            return false;
        }

        // Parsing uses the invariant culture, so the result does not depend on the machine's
        // locale settings.
        if (!DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.RoundtripKind,
                out var parsed))
        {
            return false;
        }

        // The offset becomes zero, so stored values and later comparisons are all in UTC.
        dto = parsed.ToUniversalTime();
        return true;
    }
}
