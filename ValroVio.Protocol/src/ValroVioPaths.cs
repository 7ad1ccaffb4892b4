using System.Security.Cryptography;

namespace ValroVio.Protocol;

/// <summary>
/// Per-user storage locations and small shared formatting helpers. Settings and the host log sit in
/// the roaming profile (%APPDATA%\ValroVio); keys, trust stores, caches and downloads in the local
/// one (%LOCALAPPDATA%\ValroVio). Both directories are created on first use.
/// </summary>
public static class ValroVioPaths
{
    private const string AppFolderName = "ValroVio";

    public static string AppDataDir => EnsureDir(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppFolderName));

    public static string LocalAppDataDir => EnsureDir(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName));

    public static string ClientSettingsPath => Path.Combine(AppDataDir, "client-settings.json");

    public static string ClientLogPath => Path.Combine(LocalAppDataDir, "logs", "client.log");

    public static string RelayManifestCachePath => Path.Combine(LocalAppDataDir, "relay-manifest-cache.json");

    public static string UpdaterLogPath => Path.Combine(LocalAppDataDir, "updater.log");

    /// <summary>Staging directory for downloaded installers.</summary>
    public static string UpdatesDir => EnsureDir(Path.Combine(LocalAppDataDir, "updates"));

    /// <summary>
    /// Formats a 9-digit device code for display as 123·456·789 (the middle dot the connect bar accepts); blank input gives an empty
    /// string, anything that is not 9 digits is returned trimmed.
    /// </summary>
    public static string FormatDottedDeviceID(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return string.Empty;
        var digits = new string(deviceId.Where(char.IsDigit).ToArray());
        return digits.Length == 9
            ? $"{digits[..3]}·{digits[3..6]}·{digits[6..]}"
            : deviceId.Trim();
    }

    /// <summary>A fresh 6-digit access code from the OS CSPRNG (leading zeros kept).</summary>
    public static string GenerateAccessCode()
        => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    private static string EnsureDir(string dir)
    {
        Directory.CreateDirectory(dir);
        return dir;
    }
}
