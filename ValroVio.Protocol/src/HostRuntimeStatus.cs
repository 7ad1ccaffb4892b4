using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValroVio.Protocol;

/// <summary>
/// Snapshot of a running host, served over the local status pipe and, for a per-user host, also
/// written every few seconds to a status file in the user's profile that the local viewer reads.
/// </summary>
public sealed class HostRuntimeStatus
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>%LOCALAPPDATA%\ValroVio\host-status.json.</summary>
    public static string StatusFilePath => Path.Combine(ValroVioPaths.LocalAppDataDir, "host-status.json");

    [JsonPropertyName("pid")]
    public int Pid { get; set; }

    [JsonPropertyName("running")]
    public bool Running { get; set; }

    [JsonPropertyName("relayConnected")]
    public bool RelayConnected { get; set; }

    [JsonPropertyName("isServiceMode")]
    public bool IsServiceMode { get; set; }

    [JsonPropertyName("deviceID")]
    public string? DeviceID { get; set; }

    [JsonPropertyName("accessCode")]
    public string? AccessCode { get; set; }

    [JsonPropertyName("deviceName")]
    public string? DeviceName { get; set; }

    [JsonPropertyName("identityFingerprint")]
    public string? IdentityFingerprint { get; set; }

    [JsonPropertyName("rejectLegacyClients")]
    public bool RejectLegacyClients { get; set; }

    [JsonPropertyName("trustedDevicesOnly")]
    public bool TrustedDevicesOnly { get; set; }

    [JsonPropertyName("trustedDeviceCount")]
    public int TrustedDeviceCount { get; set; }

    /// <summary>Device names of the authenticated viewers.</summary>
    [JsonPropertyName("activeViewers")]
    public List<string>? ActiveViewers { get; set; }

    [JsonPropertyName("recentPairings")]
    public List<PairingNotificationEvent>? RecentPairings { get; set; }

    [JsonPropertyName("updatedAtUnixMs")]
    public long UpdatedAtUnixMs { get; set; }

    /// <summary>
    /// Writes this snapshot to <see cref="StatusFilePath"/> through a temporary file, so a reader
    /// never sees half a file. Failures are ignored: the next snapshot tries again.
    /// </summary>
    public void Save()
    {
        try
        {
            var path = StatusFilePath;
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOpts), Encoding.UTF8);
            File.Move(tmp, path, overwrite: true);
        }
        catch { }
    }

    /// <summary>
    /// Reads the per-user status file; null when it is missing or unreadable. Callers judge
    /// staleness from <see cref="UpdatedAtUnixMs"/> and <see cref="Pid"/>.
    /// </summary>
    public static HostRuntimeStatus? TryLoad()
    {
        try
        {
            var path = StatusFilePath;
            return File.Exists(path)
                ? JsonSerializer.Deserialize<HostRuntimeStatus>(File.ReadAllText(path, Encoding.UTF8), JsonOpts)
                : null;
        }
        catch
        {
            return null;
        }
    }
}
