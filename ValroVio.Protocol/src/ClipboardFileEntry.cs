/*
 * Converts a clipboard file descriptor to and from a JsonObject. ToJsonObject writes name, size
 * and hash, and adds relativePath only when it is non-empty. FromJsonObject reads the same keys
 * back leniently and rejects only a null object or a missing or blank name.
 */
using System.Text.Json.Nodes;

namespace ValroVio.Protocol;

/// <summary>
/// Single file entry advertised in the lightweight clipboard listing.
/// Descriptor only, no payload bytes attached.
///
/// Wire JSON sample:
///   { "name": "report.pdf", "size": 123, "sha256Hex": "abc..." }
/// Folder entries may add "relativePath": "subfolder/report.pdf".
/// </summary>
public sealed record ClipboardFileEntry(
    string Name,
    ulong Size,
    string Sha256Hex,
    string? RelativePath = null)
{
    public JsonObject ToJsonObject()
    {
        var obj = new JsonObject
        {
            ["name"] = Name,
            ["size"] = Size,
            ["sha256Hex"] = Sha256Hex
        };
        if (!string.IsNullOrEmpty(RelativePath))
        {
            obj["relativePath"] = RelativePath;
        }
        return obj;
    }

    public static ClipboardFileEntry? FromJsonObject(JsonObject? obj)
    {
        if (obj == null)
        {
            return null;
        }
        var name = obj["name"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        // Size defaults to 0 when it is missing or not a number. A value is taken as ulong first
        // and then as a non-negative long, so a negative size such as -5 fails both checks and
        // stays 0.
        ulong size = 0;
        if (obj["size"] is JsonValue v)
        {
            if (v.TryGetValue<ulong>(out var asU))
            {
                size = asU;
            }
            else if (v.TryGetValue<long>(out var asL) && asL >= 0)
            {
                size = (ulong)asL;
            }
        }
        // The hash is trimmed and lower-cased, so " ABC " becomes "abc". A missing hash becomes an
        // empty string instead of rejecting the entry.
        var sha = (obj["sha256Hex"]?.GetValue<string>() ?? string.Empty).Trim().ToLowerInvariant();
        var rel = obj["relativePath"]?.GetValue<string>();
        // A blank relativePath collapses to null, which matches ToJsonObject leaving the key out
        // for null or empty values.
        if (string.IsNullOrWhiteSpace(rel))
        {
            rel = null;
        }
        return new ClipboardFileEntry(name, size, sha, rel);
    }
}
