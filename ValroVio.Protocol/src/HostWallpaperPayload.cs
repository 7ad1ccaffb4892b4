/*
 * Carries a JPEG wallpaper with its SHA-256 hex digest and dimensions, and converts it to and from
 * a JsonObject with the image as Base64. Parsing returns null for missing, malformed, empty,
 * oversized or hash-mismatched data rather than throwing on these cases.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ValroVio.Protocol;

/// <summary>
/// 经信道向手机同步主机桌面壁纸（Base64 JPEG）；字节数超限时返回 null（视为不发壁纸）。
/// </summary>
public sealed record HostWallpaperPayload(
    byte[] JpegData,
    string Sha256,
    int Width,
    int Height)
{
    /// <summary>
    /// 1 MiB, checked against the decoded byte count; ToJsonObject does not enforce it.
    /// </summary>
    public const int MaxWallpaperJpegBytes = 1_048_576;

    public JsonObject ToJsonObject()
    {
        return new JsonObject
        {
            ["jpegData"] = Convert.ToBase64String(JpegData),
            ["sha256"] = Sha256,
            ["width"] = Width,
            ["height"] = Height,
        };
    }

    public static HostWallpaperPayload? FromJsonObject(JsonObject? obj)
    {
        if (obj == null)
        {
            return null;
        }

        var b64 = obj["jpegData"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(b64))
        {
            return null;
        }

        byte[] data;
        try
        {
            data = Convert.FromBase64String(b64);
        }
        catch (FormatException)
        {
            return null;
        }

        if (data.Length == 0 || data.Length > MaxWallpaperJpegBytes)
        {
            return null;
        }

        // The hash is recomputed from the decoded bytes as lowercase hex; a declared hash is
        // optional but must match if present, and the computed value is what gets stored.
        var sha = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        var declared = obj["sha256"]?.GetValue<string>()?.Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(declared)
            && !string.Equals(declared, sha, StringComparison.Ordinal))
        {
            return null;
        }

        // Missing width or height becomes 0, and the values are not checked against the image.
        var width = obj["width"]?.GetValue<int>() ?? 0;
        var height = obj["height"]?.GetValue<int>() ?? 0;
        return new HostWallpaperPayload(data, sha, width, height);
    }
}
