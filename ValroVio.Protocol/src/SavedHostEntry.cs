using System.Text.Json.Serialization;

namespace ValroVio.Protocol;

/// <summary>
/// One recent host in the client settings (RecentHosts, newest first). The access code is kept in
/// memory as plaintext and on disk only as DPAPI ciphertext.
/// </summary>
public sealed class SavedHostEntry
{
    /// <summary>"relay" (reached by device code) or "direct" (reached by address and port).</summary>
    public string Mode { get; set; } = "direct";
    public string DeviceID { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int ControlPort { get; set; } = ValroVioConstants.DefaultControlPort;
    public int MediaPort { get; set; } = ValroVioConstants.DefaultMediaPort;
    public string? RelayUrl { get; set; }
    public string? RelaySecret { get; set; }

    public string? CustomNickname { get; set; }
    public string? HostName { get; set; }
    public string? MacAddress { get; set; }
    public string? Platform { get; set; }
    public string? Model { get; set; }
    public string? MachineType { get; set; }
    public string? OsVersion { get; set; }
    public string? WallpaperSha256 { get; set; }
    public DateTime LastConnectedUtc { get; set; }

    /// <summary>Plaintext access code; memory only.</summary>
    [JsonIgnore]
    public string? SavedAccessCode { get; set; }

    /// <summary>Base64 of the protected access code, as stored on disk.</summary>
    public string? SavedAccessCodeEncrypted { get; set; }

    /// <summary>
    /// Plaintext code from files written before encryption, under the name they used. Read on load;
    /// cleared before every save, so it is never written.
    /// </summary>
    [JsonPropertyName("SavedAccessCode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyPlaintextAccessCode { get; set; }

    [JsonIgnore]
    public bool HasLoadedEncryptedAccessCode { get; set; }

    [JsonIgnore]
    public string? LoadedEncryptedAccessCode { get; set; }

    [JsonIgnore]
    public string? LoadedDecryptedAccessCode { get; set; }

    /// <summary>Identity of the entry: the device code for relay hosts, Host:ControlPort otherwise.</summary>
    [JsonIgnore]
    public string Id => Mode == "relay"
        ? (DeviceID ?? string.Empty).Trim()
        : $"{(Host ?? string.Empty).Trim()}:{ControlPort}";

    [JsonIgnore]
    public string DisplayTitle =>
        !string.IsNullOrWhiteSpace(CustomNickname) ? CustomNickname.Trim()
        : !string.IsNullOrWhiteSpace(HostName) ? HostName.Trim()
        : DisplaySubtitle;

    [JsonIgnore]
    public string DisplaySubtitle => Mode == "relay"
        ? ValroVioPaths.FormatDottedDeviceID(DeviceID)
        : $"{(Host ?? string.Empty).Trim()}:{ControlPort}";
}
