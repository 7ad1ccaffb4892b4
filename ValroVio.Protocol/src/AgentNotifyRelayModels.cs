/*
 * Defines the JSON shapes for a relay's agent-notify exchange: a capability flag set, register and
 * unregister requests, the register response, and a config update. Each record writes itself to a
 * JsonObject with camelCase keys through ToJsonObject, and reads one back through a static
 * FromJsonObject. A null or incomplete input makes FromJsonObject return null instead of throwing.
 * A field whose JSON type does not match, such as a string where a bool is expected, makes
 * GetValue throw.
 */
using System.Text.Json.Nodes;

namespace ValroVio.Protocol;

public sealed record RelayCapabilities(
    bool? AgentNotify = null,
    int? AgentNotifyVersion = null
)
{
    /// <summary>
    /// A missing version counts as 1. (true, null) and (true, 3) support v1, (true, 0) does not,
    /// and a null or false AgentNotify never does.
    /// </summary>
    public bool SupportsAgentNotifyV1 => AgentNotify == true && (AgentNotifyVersion ?? 1) >= 1;

    public static RelayCapabilities? FromJsonObject(JsonObject? obj)
    {
        if (obj == null) return null;
        var agentNotify = obj["agentNotify"]?.GetValue<bool>();
        var agentNotifyVersion = obj["agentNotifyVersion"]?.GetValue<int>();
        // An object carrying neither key gives null rather than a record with both fields null, so
        // callers cannot tell that case apart from a missing object.
        if (agentNotify == null && agentNotifyVersion == null) return null;
        return new RelayCapabilities(agentNotify, agentNotifyVersion);
    }
}

public sealed record AgentNotifyRegisterRequest(
    string RouteId,
    string DeviceName,
    string Platform,
    bool? ShowCommandDetails = true
)
{
    public JsonObject ToJsonObject()
    {
        var obj = new JsonObject
        {
            ["routeId"] = RouteId,
            ["deviceName"] = DeviceName,
            ["platform"] = Platform,
        };
        // A null ShowCommandDetails omits the key, and FromJsonObject then reads it back as null.
        // The constructor default of true is not restored on parse.
        if (ShowCommandDetails != null) obj["showCommandDetails"] = ShowCommandDetails.Value;
        return obj;
    }

    public static AgentNotifyRegisterRequest? FromJsonObject(JsonObject? obj)
    {
        if (obj == null) return null;
        var routeId = obj["routeId"]?.GetValue<string>();
        // A blank or whitespace-only routeId rejects the whole request. The other fields fall back
        // to an empty device name, to "unknown" for platform, or to null.
        if (routeId == null || string.IsNullOrWhiteSpace(routeId)) return null;
        var deviceName = obj["deviceName"]?.GetValue<string>() ?? string.Empty;
        var platform = obj["platform"]?.GetValue<string>() ?? "unknown";
        bool? show = obj["showCommandDetails"]?.GetValue<bool>();
        // Only routeId is trimmed, and deviceName and platform keep their whitespace.
        return new AgentNotifyRegisterRequest(routeId.Trim(), deviceName, platform, show);
    }
}

public sealed record AgentNotifyRegisterResponse(
    bool Accepted,
    string RouteId,
    string? HostDeviceId = null,
    byte[]? KAgent = null,
    string? BindProof = null,
    string? ErrorCode = null,
    string? Reason = null
)
{
    public JsonObject ToJsonObject()
    {
        var obj = new JsonObject
        {
            ["accepted"] = Accepted,
            ["routeId"] = RouteId,
        };
        if (HostDeviceId != null) obj["hostDeviceId"] = HostDeviceId;
        // The key bytes go out as standard base64 text, and FromJsonObject decodes the same form.
        if (KAgent != null) obj["kAgent"] = Convert.ToBase64String(KAgent);
        if (BindProof != null) obj["bindProof"] = BindProof;
        if (ErrorCode != null) obj["errorCode"] = ErrorCode;
        if (Reason != null) obj["reason"] = Reason;
        return obj;
    }

    public static AgentNotifyRegisterResponse? FromJsonObject(JsonObject? obj)
    {
        if (obj == null) return null;
        // "accepted" is the only required key here, and a missing routeId becomes an empty string
        // rather than a rejection.
        if (obj["accepted"] == null) return null;
        var accepted = obj["accepted"]!.GetValue<bool>();
        var routeId = obj["routeId"]?.GetValue<string>() ?? string.Empty;
        var hostDeviceId = obj["hostDeviceId"]?.GetValue<string>();

        byte[]? kAgent = null;
        var sKAgent = obj["kAgent"]?.GetValue<string>();
        // An empty or whitespace kAgent is treated as absent. Text that is not valid base64
        // rejects the entire response through the catch below, so no partly built record is
        // returned.
        if (sKAgent != null && !string.IsNullOrWhiteSpace(sKAgent))
        {
            try
            {
                kAgent = Convert.FromBase64String(sKAgent);
            }
            catch
            {
                return null;
            }
        }

        var bindProof = obj["bindProof"]?.GetValue<string>();
        var errorCode = obj["errorCode"]?.GetValue<string>();
        var reason = obj["reason"]?.GetValue<string>();
        return new AgentNotifyRegisterResponse(
            accepted,
            routeId,
            hostDeviceId,
            kAgent,
            bindProof,
            errorCode,
            reason);
    }
}

public sealed record AgentNotifyUnregisterRequest(string RouteId)
{
    public JsonObject ToJsonObject()
    {
        return new JsonObject { ["routeId"] = RouteId };
    }

    public static AgentNotifyUnregisterRequest? FromJsonObject(JsonObject? obj)
    {
        // The null-conditional on obj lets a null input reach the whitespace check below and
        // return null there.
        var routeId = obj?["routeId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(routeId)) return null;
        return new AgentNotifyUnregisterRequest(routeId.Trim());
    }
}

public sealed record AgentNotifyConfigUpdate(
    string RouteId,
    bool Enabled,
    bool ShowCommandDetails
)
{
    public JsonObject ToJsonObject()
    {
        return new JsonObject
        {
            ["routeId"] = RouteId,
            ["enabled"] = Enabled,
            ["showCommandDetails"] = ShowCommandDetails,
        };
    }

    public static AgentNotifyConfigUpdate? FromJsonObject(JsonObject? obj)
    {
        if (obj == null) return null;
        var routeId = obj["routeId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(routeId)) return null;
        // Unlike the register request, both booleans are mandatory, and either one missing rejects
        // the update.
        if (obj["enabled"] == null || obj["showCommandDetails"] == null) return null;
        return new AgentNotifyConfigUpdate(
            routeId.Trim(),
            obj["enabled"]!.GetValue<bool>(),
            obj["showCommandDetails"]!.GetValue<bool>());
    }
}
