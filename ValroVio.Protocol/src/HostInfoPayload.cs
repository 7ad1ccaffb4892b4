/*
 * Converts a host description to and from a JsonObject. On write, blank strings are omitted and
 * others are trimmed. On read, blank values become null and an object with no usable field yields
 * null, so an empty payload round-trips to null.
 */
using System.Text.Json.Nodes;

namespace ValroVio.Protocol;

/// <summary>
/// 主机环境描述（平台、型号、机型、系统版本）的 JSON 编解码。
/// </summary>
public sealed record HostInfoPayload(
    string? Platform,
    string? Model,
    HostMachineType? MachineType,
    string? OsVersion)
{
    public JsonObject ToJsonObject()
    {
        var obj = new JsonObject();
        if (!string.IsNullOrWhiteSpace(Platform))
        {
            obj["platform"] = Platform.Trim();
        }

        if (!string.IsNullOrWhiteSpace(Model))
        {
            obj["model"] = Model.Trim();
        }

        // A set MachineType is always written, so Unknown appears on the wire as "unknown".
        if (MachineType is { } mt)
        {
            obj["machineType"] = HostMachineTypeCodec.ToWire(mt);
        }

        if (!string.IsNullOrWhiteSpace(OsVersion))
        {
            obj["osVersion"] = OsVersion.Trim();
        }

        return obj;
    }

    public static HostInfoPayload? FromJsonObject(JsonObject? obj)
    {
        if (obj == null)
        {
            return null;
        }

        // GetValue<string> throws if a field holds a non-string JSON value, so such input fails
        // rather than being ignored.
        var platform = NormalizeOptional(obj["platform"]?.GetValue<string>());
        var model = NormalizeOptional(obj["model"]?.GetValue<string>());
        // A present but unrecognized machineType decodes to Unknown, not null, which alone keeps
        // the result non-null.
        var machineType = obj["machineType"] == null
            ? (HostMachineType?)null
            : HostMachineTypeCodec.FromWire(obj["machineType"]?.GetValue<string>());
        var osVersion = NormalizeOptional(obj["osVersion"]?.GetValue<string>());

        if (platform == null && model == null && machineType == null && osVersion == null)
        {
            return null;
        }

        return new HostInfoPayload(platform, model, machineType, osVersion);
    }

    private static string? NormalizeOptional(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim();
    }
}
