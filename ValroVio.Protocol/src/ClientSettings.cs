/*
 * Holds the client's preferences and recent-host list and moves them between memory and a JSON
 * file. Loading deserializes the file, converts legacy plaintext access codes, unprotects each
 * stored access code with the secret protector, rewrites relay URLs through the built-in endpoint
 * resolver, and saves straight back if any of that changed something. Saving re-protects only
 * access codes whose text differs from what was last loaded or saved, then writes through a
 * temporary file. RecordHost and UpdateHostMetadata edit RecentHosts in place and call Save unless
 * told not to. Load and save swallow every exception, so callers never see I/O or parse failures.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValroVio.Protocol;

/// <summary>Client settings persisted as JSON.</summary>
public sealed class ClientSettings
{
    /// <summary>
    /// Passed as the extra entropy on every Protect and Unprotect of a saved access code, so a code
    /// protected with other entropy does not unprotect here.
    /// </summary>
    private static readonly byte[] SavedAccessCodeEntropy =
        Encoding.UTF8.GetBytes("valrovio-client-saved-access-code-v1");

    /// <summary>
    /// Case-insensitive matching lets the file load whatever casing its property names use;
    /// indented output keeps it readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    public bool EnableHdr10 { get; set; }

    /// <summary>
    /// These initializers are the values a fresh instance gets, which is also what LoadFromPath
    /// returns when the file is missing or cannot be read.
    /// </summary>
    public string QualityPreset { get; set; } = "balancedHD";
    public bool Color444 { get; set; } = false;
    public int TargetFps { get; set; } = 60;
    public int MaxBitrateMbps { get; set; } = 28;
    public bool EnableAudio { get; set; } = true;
    public bool ViewOnly { get; set; } = false;
    public bool LocalCursor { get; set; } = true;
    public bool PrivacyOnConnect { get; set; } = true;
    public bool LockOnDisconnect { get; set; } = true;
    public bool ClipboardAutoSync { get; set; } = true;
    public bool EnableClipboardFileSync { get; set; } = false;
    public bool MapCtrlToCmdOnMac { get; set; } = true;
    public bool AutoUpdate { get; set; } = true;
    public string CustomRelayUrl { get; set; } = string.Empty;
    /// <summary>
    /// Optional relay secret. Empty = unset.
    /// </summary>
    public string CustomRelaySecret { get; set; } = string.Empty;
    public double HudFractionX { get; set; } = 0.5;
    public bool HudDockBottom { get; set; } = false;
    public bool HudPinned { get; set; } = false;
    /// <summary>
    /// Kept newest first and capped at 24 entries by RecordHost; both RecordHost and
    /// UpdateHostMetadata match entries by Id, ignoring case.
    /// </summary>
    public System.Collections.Generic.List<SavedHostEntry> RecentHosts { get; set; } = new();

    /// <summary>
    /// Protector is null, so the platform default is used. When no relay config is passed,
    /// BuiltInRelayConfig.Load supplies one, so relay migration here always has a config, unlike a
    /// bare LoadFromPath call whose default is null.
    /// </summary>
    public static ClientSettings Load(
        BuiltInRelayConfig? builtInRelay = null,
        RelayManifestClient? manifestClient = null)
        => LoadFromPath(ValroVioPaths.ClientSettingsPath, null, builtInRelay ?? BuiltInRelayConfig.Load(), manifestClient);

    /// <summary>
    /// Rewrites persisted Relay URLs through the built-in endpoint resolver.
    /// Returns true when any URL was changed.
    /// </summary>
    public bool MigrateBuiltInRelayUrls(
        BuiltInRelayConfig? builtInRelay,
        RelayManifestClient? manifestClient = null)
    {
        // With neither source there is nothing to resolve against, so no URL is touched.
        if (builtInRelay is null && manifestClient is null)
            return false;

        bool changed = false;

        // Blank URLs are skipped, and the value is replaced only when TryMigrateEndpointUrl
        // reports a migrated result.
        if (!string.IsNullOrWhiteSpace(CustomRelayUrl) &&
            BuiltInRelayEndpointResolver.TryMigrateEndpointUrl(
                CustomRelayUrl, builtInRelay, manifestClient, out string migratedCustom))
        {
            CustomRelayUrl = migratedCustom;
            changed = true;
        }

        // Each recent host carries its own relay URL and is migrated on its own; the result is
        // true if the custom URL or at least one entry was rewritten.
        foreach (SavedHostEntry entry in RecentHosts)
        {
            if (!string.IsNullOrWhiteSpace(entry.RelayUrl) &&
                BuiltInRelayEndpointResolver.TryMigrateEndpointUrl(
                    entry.RelayUrl, builtInRelay, manifestClient, out string migratedEntry))
            {
                entry.RelayUrl = migratedEntry;
                changed = true;
            }
        }

        return changed;
    }

    public static ClientSettings LoadFromPath(
        string path,
        ISecretDataProtector? protector = null,
        BuiltInRelayConfig? builtInRelay = null,
        RelayManifestClient? manifestClient = null)
    {
        // Without an explicit protector, Windows uses DPAPI and other platforms get none. In that
        // case encrypted access codes are recorded as loaded but not decrypted.
        ISecretDataProtector? secretProtector =
            protector ?? (OperatingSystem.IsWindows() ? WindowsDpapiProtector.Instance : null);
        try
        {
            if (File.Exists(path))
            {
                // A JSON literal null yields null here and falls through to the defaults, as a
                // missing file does.
                ClientSettings? s = JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(path), JsonOpts);
                if (s is not null)
                {
                    bool changed = false;
                    foreach (SavedHostEntry entry in s.RecentHosts)
                    {
                        // A legacy plaintext code wins over any encrypted one. It becomes the
                        // working SavedAccessCode and the load-tracking fields are reset, so the
                        // next save treats it as new text and protects it if a protector exists.
                        if (!string.IsNullOrWhiteSpace(entry.LegacyPlaintextAccessCode))
                        {
                            entry.SavedAccessCode = entry.LegacyPlaintextAccessCode;
                            entry.LegacyPlaintextAccessCode = null;
                            entry.HasLoadedEncryptedAccessCode = false;
                            entry.LoadedEncryptedAccessCode = null;
                            entry.LoadedDecryptedAccessCode = null;
                            changed = true;
                            continue;
                        }

                        if (string.IsNullOrWhiteSpace(entry.SavedAccessCodeEncrypted))
                            continue;

                        // The ciphertext is recorded as loaded before decrypting. SaveToPath
                        // writes this exact ciphertext back while SavedAccessCode still equals
                        // LoadedDecryptedAccessCode, so an unchanged code is not re-protected on
                        // every save.
                        entry.HasLoadedEncryptedAccessCode = true;
                        entry.LoadedEncryptedAccessCode = entry.SavedAccessCodeEncrypted;
                        entry.LoadedDecryptedAccessCode = null;

                        if (secretProtector is null)
                            continue;

                        byte[]? ciphertext = null;
                        byte[]? plaintext = null;
                        try
                        {
                            ciphertext = Convert.FromBase64String(entry.SavedAccessCodeEncrypted);
                            plaintext = secretProtector.Unprotect(ciphertext, SavedAccessCodeEntropy);
                            entry.SavedAccessCode = Encoding.UTF8.GetString(plaintext);
                            entry.LoadedDecryptedAccessCode = entry.SavedAccessCode;
                        }
                        catch
                        {
                            // Invalid Base64 or a failed unprotect leaves both SavedAccessCode and
                            // LoadedDecryptedAccessCode null. On save the two nulls compare equal,
                            // so the original ciphertext is written back unchanged rather than
                            // dropped.
                            entry.SavedAccessCode = null;
                        }
                        finally
                        {
                            // Only the byte buffer is zeroed here.
                            if (plaintext is not null)
                                CryptographicOperations.ZeroMemory(plaintext);
                        }
                    }

                    // Relay migration runs after access-code handling so that one save covers both
                    // kinds of change, and the file is rewritten only when something differs from
                    // it.
                    bool relayMigrated = s.MigrateBuiltInRelayUrls(builtInRelay, manifestClient);
                    if (changed || relayMigrated)
                        s.SaveToPath(path, secretProtector);
                    return s;
                }
            }
        }
        catch { }
        // A missing file, null JSON, or unreadable or malformed content all end here with default
        // settings, and the file on disk is left as it was.
        return new ClientSettings();
    }

    /// <summary>
    /// A null protector selects the same platform default as LoadFromPath, so codes loaded through
    /// Load can be protected again here.
    /// </summary>
    public void Save() => SaveToPath(ValroVioPaths.ClientSettingsPath, null);

    public void SaveToPath(string path, ISecretDataProtector? protector = null)
    {
        ISecretDataProtector? secretProtector =
            protector ?? (OperatingSystem.IsWindows() ? WindowsDpapiProtector.Instance : null);
        try
        {
            foreach (SavedHostEntry entry in RecentHosts)
            {
                // The legacy field is always cleared, so the written JSON never carries a
                // plaintext code through it.
                entry.LegacyPlaintextAccessCode = null;
                // The code still matches what was decrypted at load or at the last save, so the
                // stored ciphertext is kept as it is. Example: a code loaded as "1234" and left
                // alone reuses its old Base64; edited to "5678", it fails the equality test and is
                // protected anew below.
                if (entry.HasLoadedEncryptedAccessCode &&
                    !string.IsNullOrWhiteSpace(entry.LoadedEncryptedAccessCode) &&
                    string.Equals(entry.SavedAccessCode, entry.LoadedDecryptedAccessCode, StringComparison.Ordinal))
                {
                    entry.SavedAccessCodeEncrypted = entry.LoadedEncryptedAccessCode;
                    continue;
                }

                // Protected in user scope, so only the same user account can unprotect it.
                if (!string.IsNullOrWhiteSpace(entry.SavedAccessCode) && secretProtector is not null)
                {
                    byte[] plaintext = Encoding.UTF8.GetBytes(entry.SavedAccessCode);
                    try
                    {
                        byte[] ciphertext = secretProtector.Protect(
                            plaintext,
                            SavedAccessCodeEntropy,
                            localMachine: false);
                        entry.SavedAccessCodeEncrypted = Convert.ToBase64String(ciphertext);
                        entry.HasLoadedEncryptedAccessCode = true;
                        entry.LoadedEncryptedAccessCode = entry.SavedAccessCodeEncrypted;
                        entry.LoadedDecryptedAccessCode = entry.SavedAccessCode;
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(plaintext);
                    }
                }
                else
                {
                    // Reached when the code is blank or no protector is available. The entry is
                    // saved without an encrypted code and its tracking is reset, so an access code
                    // is only ever written in protected form.
                    entry.SavedAccessCodeEncrypted = null;
                    entry.HasLoadedEncryptedAccessCode = false;
                    entry.LoadedEncryptedAccessCode = null;
                    entry.LoadedDecryptedAccessCode = null;
                }
            }

            // Creates the parent directory on the first save.
            var dir = Path.GetDirectoryName(path); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Writing a sibling .tmp file and moving it over the target means a failed write
            // leaves the previous settings file intact instead of half-written.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOpts), Encoding.UTF8);
            File.Move(tmp, path, overwrite: true);
        }
        catch { }
    }

    public void RecordHost(SavedHostEntry entry, bool save = true)
    {
        // Stamped on every call, so the entry recorded last is always the newest.
        entry.LastConnectedUtc = DateTime.UtcNow;
        // Preserve previously stored nickname and metadata if the caller didn't supply them.
        var previous = RecentHosts.FirstOrDefault(h => h.Id.Equals(entry.Id, StringComparison.OrdinalIgnoreCase));
        // Blank fields on the incoming entry take the earlier record's values, and non-blank ones
        // replace them. Only the listed fields carry over. The old record is then removed so the
        // Id appears only once.
        if (previous is not null)
        {
            if (string.IsNullOrWhiteSpace(entry.CustomNickname))
                entry.CustomNickname = previous.CustomNickname;
            if (string.IsNullOrWhiteSpace(entry.HostName))
                entry.HostName = previous.HostName;
            if (string.IsNullOrWhiteSpace(entry.MacAddress))
                entry.MacAddress = previous.MacAddress;
            if (string.IsNullOrWhiteSpace(entry.Platform))
                entry.Platform = previous.Platform;
            if (string.IsNullOrWhiteSpace(entry.Model))
                entry.Model = previous.Model;
            if (string.IsNullOrWhiteSpace(entry.MachineType))
                entry.MachineType = previous.MachineType;
            if (string.IsNullOrWhiteSpace(entry.OsVersion))
                entry.OsVersion = previous.OsVersion;
            if (string.IsNullOrWhiteSpace(entry.WallpaperSha256))
                entry.WallpaperSha256 = previous.WallpaperSha256;
            RecentHosts.Remove(previous);
        }
        // Insert at the front, then trim. With 24 stored hosts and a new Id, the list grows to 25
        // and the entry at index 24, the oldest, is dropped.
        RecentHosts.Insert(0, entry);
        if (RecentHosts.Count > 24)
            RecentHosts.RemoveRange(24, RecentHosts.Count - 24);
        // Passing save false lets a caller batch several edits before a single Save.
        if (save) Save();
    }

    /// <summary>
    /// Updates host metadata of an existing recent-host entry. Blank incoming fields
    /// leave existing persisted values intact.
    /// </summary>
    public void UpdateHostMetadata(string id,
        string? hostName = null,
        string? macAddress = null,
        string? platform = null,
        string? model = null,
        string? machineType = null,
        string? osVersion = null,
        string? wallpaperSha256 = null,
        bool save = true)
    {
        // An unknown Id makes the call a silent no-op.
        var entry = RecentHosts.FirstOrDefault(h => h.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
            return;

        bool changed = false;
        // Each incoming value is trimmed before comparing and storing. Blank input never clears a
        // field, and changed becomes true only when a stored value actually differs, so repeating
        // identical metadata skips the save.
        if (!string.IsNullOrWhiteSpace(hostName) && entry.HostName != hostName.Trim())
        {
            entry.HostName = hostName.Trim();
            changed = true;
        }
        if (!string.IsNullOrWhiteSpace(macAddress) && entry.MacAddress != macAddress.Trim())
        {
            entry.MacAddress = macAddress.Trim();
            changed = true;
        }
        // The resolver both normalizes and filters; a null result keeps the stored platform.
        string? normPlatform = HostPlatformResolver.NormalizePlatform(platform);
        if (normPlatform is not null && entry.Platform != normPlatform)
        {
            entry.Platform = normPlatform;
            changed = true;
        }
        if (!string.IsNullOrWhiteSpace(model) && entry.Model != model.Trim())
        {
            entry.Model = model.Trim();
            changed = true;
        }
        // "unknown" is rejected twice: once on the raw input, and again after the round trip
        // through HostMachineTypeCodec. Any input the codec turns into "unknown" therefore leaves
        // the stored type alone. Any other input is stored in the codec's wire form.
        if (!string.IsNullOrWhiteSpace(machineType) &&
            !machineType.Trim().Equals("unknown", StringComparison.OrdinalIgnoreCase))
        {
            string normalizedMachine = HostMachineTypeCodec.ToWire(
                HostMachineTypeCodec.FromWire(machineType));
            if (normalizedMachine != "unknown" && entry.MachineType != normalizedMachine)
            {
                entry.MachineType = normalizedMachine;
                changed = true;
            }
        }
        if (!string.IsNullOrWhiteSpace(osVersion) && entry.OsVersion != osVersion.Trim())
        {
            entry.OsVersion = osVersion.Trim();
            changed = true;
        }
        if (!string.IsNullOrWhiteSpace(wallpaperSha256) &&
            entry.WallpaperSha256 != wallpaperSha256.Trim())
        {
            entry.WallpaperSha256 = wallpaperSha256.Trim();
            changed = true;
        }

        if (changed && save)
            Save();
    }
}
