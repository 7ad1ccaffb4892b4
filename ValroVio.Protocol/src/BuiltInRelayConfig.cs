using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValroVio.Protocol;

/// <summary>
/// Compiled baseline of the official relay: nodes with their secrets and pins, the signed-manifest
/// URL and key, and the manifest version that is the starting rollback floor. Node secrets come only
/// from here, never from the manifest.
/// </summary>
public sealed class BuiltInRelayConfig
{
    /// <summary>
    /// The baseline compiled into the library. Official nodes, secrets, pins and the manifest key
    /// are provisioned here for a release; this build ships none.
    /// </summary>
    private const string CompiledBaselineJson = """
        {
          "manifestVersion": 0,
          "manifestUrl": null,
          "manifestPublicKeyBase64": null,
          "nodes": []
        }
        """;

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    [JsonPropertyName("manifestVersion")]
    public ulong ManifestVersion { get; set; }

    [JsonPropertyName("manifestUrl")]
    public string? ManifestUrl { get; set; }

    /// <summary>Base64 of the 65-byte uncompressed P-256 key that signs the relay manifest.</summary>
    [JsonPropertyName("manifestPublicKeyBase64")]
    public string? ManifestPublicKeyBase64 { get; set; }

    [JsonPropertyName("nodes")]
    public List<BuiltInRelayNode> Nodes { get; set; } = new();

    /// <summary>Legacy single endpoint, from configs written before the node list.</summary>
    [JsonPropertyName("endpoint")]
    public string Endpoint { get; set; } = string.Empty;

    [JsonPropertyName("secret")]
    public string Secret { get; set; } = string.Empty;

    [JsonPropertyName("spkiPins")]
    public List<string> PrimarySpkiPins { get; set; } = new();

    /// <summary>The first node with role "primary", otherwise the first node; null without nodes.</summary>
    [JsonIgnore]
    public BuiltInRelayNode? PrimaryNode =>
        Nodes.FirstOrDefault(n => string.Equals(n.Role, "primary", StringComparison.OrdinalIgnoreCase))
        ?? Nodes.FirstOrDefault();

    /// <summary>
    /// Loads a fresh, normalized copy of the compiled baseline (null only if it does not parse).
    /// Without provisioned nodes it has none, and the resolver then finds no built-in relay.
    /// </summary>
    public static BuiltInRelayConfig? Load()
    {
        var config = JsonSerializer.Deserialize<BuiltInRelayConfig>(CompiledBaselineJson, JsonOpts);
        config?.Normalize();
        return config;
    }

    /// <summary>
    /// Trims every field, lower-cases and de-duplicates pins, drops null nodes, and turns a legacy
    /// single endpoint into the primary node when the node list is empty.
    /// </summary>
    public void Normalize()
    {
        ManifestUrl = string.IsNullOrWhiteSpace(ManifestUrl) ? null : ManifestUrl.Trim();
        ManifestPublicKeyBase64 = string.IsNullOrWhiteSpace(ManifestPublicKeyBase64) ? null : ManifestPublicKeyBase64.Trim();
        Endpoint = (Endpoint ?? string.Empty).Trim();
        Secret = (Secret ?? string.Empty).Trim();
        PrimarySpkiPins = NormalizePins(PrimarySpkiPins);

        Nodes = (Nodes ?? new()).Where(n => n is not null).ToList();
        foreach (var node in Nodes)
        {
            node.Id = string.IsNullOrWhiteSpace(node.Id) ? "primary-cn-hz" : node.Id.Trim();
            node.Role = string.IsNullOrWhiteSpace(node.Role) ? "primary" : node.Role.Trim();
            node.Endpoint = (node.Endpoint ?? string.Empty).Trim();
            node.Secret = (node.Secret ?? string.Empty).Trim();
            node.SpkiPins = NormalizePins(node.SpkiPins);
        }

        if (Nodes.Count == 0 && Endpoint.Length > 0)
        {
            Nodes.Add(new BuiltInRelayNode
            {
                Endpoint = Endpoint,
                Secret = Secret,
                SpkiPins = PrimarySpkiPins.ToList(),
            });
        }
    }

    /// <summary>Deep copy (nodes and pin lists included), normalized; this instance is untouched.</summary>
    public BuiltInRelayConfig CloneNormalized()
    {
        var clone = new BuiltInRelayConfig
        {
            ManifestVersion = ManifestVersion,
            ManifestUrl = ManifestUrl,
            ManifestPublicKeyBase64 = ManifestPublicKeyBase64,
            Nodes = (Nodes ?? new()).Where(n => n is not null).Select(n => n.Clone()).ToList(),
            Endpoint = Endpoint,
            Secret = Secret,
            PrimarySpkiPins = (PrimarySpkiPins ?? new()).ToList(),
        };
        clone.Normalize();
        return clone;
    }

    private static List<string> NormalizePins(List<string>? pins) =>
        (pins ?? new())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim().ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToList();
}
