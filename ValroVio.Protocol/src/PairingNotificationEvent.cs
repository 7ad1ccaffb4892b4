using System.Text.Json.Serialization;

namespace ValroVio.Protocol;

/// <summary>
/// One successful pairing, carried in <see cref="HostRuntimeStatus.RecentPairings"/> so the local
/// viewer can announce new ones; Sequence only ever grows within a host run.
/// </summary>
public sealed class PairingNotificationEvent
{
    [JsonPropertyName("sequence")]
    public long Sequence { get; set; }

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = string.Empty;

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = string.Empty;

    [JsonPropertyName("pairedAtUnixMs")]
    public long PairedAtUnixMs { get; set; }
}
