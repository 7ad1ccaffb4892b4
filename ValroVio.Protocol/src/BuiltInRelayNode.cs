/*
 * Holds one relay endpoint's JSON-bound settings (id, role, endpoint, secret and SPKI pins) and
 * turns its pins into pinned TLS options through RelayTlsOptions.BuiltInPinned.
 */
using System.Text.Json.Serialization;

namespace ValroVio.Protocol;

/// <summary>Built-in relay endpoint config.</summary>
public sealed class BuiltInRelayNode
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "primary-cn-hz";

    [JsonPropertyName("role")]
    public string Role { get; set; } = "primary";

    [JsonPropertyName("endpoint")]
    public string Endpoint { get; set; } = string.Empty;

    [JsonPropertyName("secret")]
    public string Secret { get; set; } = string.Empty;

    [JsonPropertyName("spkiPins")]
    public List<string> SpkiPins { get; set; } = new();

    public RelayTlsOptions CreateTlsOptions() => RelayTlsOptions.BuiltInPinned(SpkiPins);

    /// <summary>
    /// Builds the pin list anew, so adding or removing pins on the clone leaves this instance's
    /// list unchanged.
    /// </summary>
    public BuiltInRelayNode Clone() => new()
    {
        Id = Id,
        Role = Role,
        Endpoint = Endpoint,
        Secret = Secret,
        SpkiPins = SpkiPins.ToList()
    };
}
