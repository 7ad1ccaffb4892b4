using System.Text.Json.Serialization;

namespace ValroVio.Protocol;

/// <summary>
/// One request line on the local host pipe. Commands: getStatus, regenerateAccessCode,
/// listTrustedDevices, revokeTrustedDevice, revokeAllTrustedDevices, updateSecuritySettings, sendSAS.
/// </summary>
public sealed class HostLocalIpcRequest
{
    [JsonPropertyName("command")]
    public string Command { get; set; } = string.Empty;

    /// <summary>Target of revokeTrustedDevice.</summary>
    [JsonPropertyName("trustedDeviceID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TrustedDeviceID { get; set; }

    /// <summary>updateSecuritySettings: null leaves the host's value unchanged.</summary>
    [JsonPropertyName("rejectLegacyClients")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? RejectLegacyClients { get; set; }

    [JsonPropertyName("trustedDevicesOnly")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? TrustedDevicesOnly { get; set; }
}
