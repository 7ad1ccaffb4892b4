/*
 * Keeps one JPEG thumbnail per device key in an in-memory dictionary backed by a .jpg and .sha256
 * file pair under a base directory. BuildCacheKey prefers a normalized device id, falls back to
 * the trimmed host, and replaces unsafe characters. Save writes both files and then updates
 * memory, TryLoad serves memory first and fills it from disk, and Remove clears both. One lock
 * serializes these three methods, and I/O errors become false or null.
 */
using System.Collections.Concurrent;
using System.Text;

namespace ValroVio.Protocol;

/// <summary>
/// Client-side cache that remembers each controlled device's latest wallpaper
/// thumbnail, both in memory and on disk. Keys are the device's normalized
/// `deviceId` (fallback: sanitized host) so the preview survives reconnections.
/// </summary>
public sealed class ClientWallpaperCache
{
    public static ClientWallpaperCache Default { get; } =
        new(Path.Combine(ValroVioPaths.LocalAppDataDir, "wallpapers"));

    private readonly string _baseDir;
    private readonly object _sync = new();
    private readonly Dictionary<string, byte[]> _memory = new(StringComparer.Ordinal);

    public ClientWallpaperCache(string baseDir)
    {
        _baseDir = baseDir;
    }

    /// <summary>
    /// Maps the canonical device id to a filesystem-safe cache key. Falls back to the
    /// sanitized host when the device id is unavailable.
    /// </summary>
    public static string? BuildCacheKey(string? deviceId, string? host)
    {
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            var normalized = AuthV3Crypto.NormalizeDeviceId(deviceId);
            // If normalization yields an empty string, the host fallback below is used instead.
            if (!string.IsNullOrEmpty(normalized)) return SanitizeKey(normalized);
        }
        if (!string.IsNullOrWhiteSpace(host))
        {
            return SanitizeKey(host.Trim());
        }
        return null;
    }

    private static string SanitizeKey(string raw)
    {
        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            // Non-ASCII letters and digits pass too, since IsLetterOrDigit is Unicode-aware; for
            // example "pc:01/a" becomes "pc_01_a".
            sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '.' ? ch : '_');
        }
        return sb.ToString();
    }

    private string JpegPath(string key) => Path.Combine(_baseDir, key + ".jpg");
    private string HashPath(string key) => Path.Combine(_baseDir, key + ".sha256");

    public bool Save(byte[] jpegData, string sha256, string? deviceId, string? host)
    {
        if (jpegData is null || jpegData.Length == 0 || jpegData.Length > HostWallpaperPayload.MaxWallpaperJpegBytes) return false;
        var key = BuildCacheKey(deviceId, host);
        if (key is null) return false;
        lock (_sync)
        {
            try
            {
                var hashPath = HashPath(key);
                // A save is skipped only when the stored hash matches (ignoring case) and memory
                // already holds the key, so after a restart the same image is written once more
                // and lands in memory.
                if (File.Exists(hashPath) &&
                    string.Equals(File.ReadAllText(hashPath).Trim(), sha256, StringComparison.OrdinalIgnoreCase) &&
                    _memory.ContainsKey(key))
                {
                    return false;
                }
                Directory.CreateDirectory(_baseDir);
                var jpgPath = JpegPath(key);
                var tmpJpg = jpgPath + ".tmp";
                // Writing to a .tmp file and then moving it over the target means the .jpg is
                // replaced whole; the hash file is only replaced after the JPEG move succeeds.
                File.WriteAllBytes(tmpJpg, jpegData);
                File.Move(tmpJpg, jpgPath, overwrite: true);
                var tmpHash = hashPath + ".tmp";
                File.WriteAllText(tmpHash, sha256, Encoding.UTF8);
                File.Move(tmpHash, hashPath, overwrite: true);
                // Storing a clone keeps the caller's later changes to jpegData out of the cache.
                _memory[key] = (byte[])jpegData.Clone();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public byte[]? TryLoad(string? deviceId, string? host)
    {
        var key = BuildCacheKey(deviceId, host);
        if (key is null) return null;
        lock (_sync)
        {
            // The cached array itself is returned, not a copy.
            if (_memory.TryGetValue(key, out var cached)) return cached;
            try
            {
                var jpgPath = JpegPath(key);
                if (!File.Exists(jpgPath)) return null;
                var data = File.ReadAllBytes(jpgPath);
                // A file that is empty or over the payload size limit is treated as a miss and is
                // not cached.
                if (data.Length == 0 || data.Length > HostWallpaperPayload.MaxWallpaperJpegBytes) return null;
                _memory[key] = data;
                return data;
            }
            catch
            {
                return null;
            }
        }
    }

    public void Remove(string? deviceId, string? host)
    {
        var key = BuildCacheKey(deviceId, host);
        if (key is null) return;
        lock (_sync)
        {
            _memory.Remove(key);
            // Delete errors are ignored; the memory entry is already gone either way.
            try { if (File.Exists(JpegPath(key))) File.Delete(JpegPath(key)); } catch { }
            try { if (File.Exists(HashPath(key))) File.Delete(HashPath(key)); } catch { }
        }
    }
}
