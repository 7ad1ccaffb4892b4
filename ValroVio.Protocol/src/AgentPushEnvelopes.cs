/*
 * Converts agent-notification messages between typed records and the JSON objects exchanged with
 * the relay: push notifications and unregister requests from the host, relay acknowledgements,
 * mobile decisions, and host decision results. Outgoing records build a JsonObject whose "type"
 * field names the message, binary fields go out as Base64, and enum values pass through
 * AgentNotifyWireCodec. The parsing methods return null instead of a record when required fields
 * are missing or fail to parse. The records share no state.
 */
using System;
using System.Text.Json.Nodes;

namespace ValroVio.Protocol;

/// <summary>Host → relay encrypted notify (ROOM-agent). Relay stores one pending entry per routeId until <see cref="AgentPushAckEnvelope"/> or TTL.</summary>
/// <param name="RouteId">Active route from RemoteDesktopActivated (hostCode:uid).</param>
public sealed record AgentPushEnvelope(string RouteId, byte[] Ciphertext, string CollapseId, AgentNotifyPushKind Kind, ulong? Expiry = null)
{
    public JsonObject ToRelayEnvelope()
    {
        var j = new JsonObject
        {
            ["type"] = "agentPush",
            ["routeId"] = RouteId,
            ["ciphertext"] = Convert.ToBase64String(Ciphertext),
            ["collapseId"] = CollapseId,
            ["kind"] = AgentNotifyWireCodec.ToWire(Kind),
        };
        // Expiry is written only when set, so an unset expiry leaves the key out rather than
        // sending JSON null.
        if (Expiry is { } e)
            j["expiry"] = e;
        return j;
    }
}

/// <summary>Relay → host acknowledgement after accepting pending or rejecting (misroute).</summary>
public sealed record AgentPushAckEnvelope(string RouteId, string CollapseId, bool Ok, string? ErrorCode = null, string? Message = null)
{
    public static AgentPushAckEnvelope? FromRelayEnvelope(JsonObject? env)
    {
        if (env is null) return null;
        var okNode = env["ok"];
        // Only "ok" is required here. If routeId or collapseId is missing, it becomes an empty
        // string, while errorCode and message stay null.
        if (okNode is null) return null;
        var ok = okNode.GetValue<bool>();
        return new AgentPushAckEnvelope(
            env["routeId"]?.GetValue<string>() ?? string.Empty,
            env["collapseId"]?.GetValue<string>() ?? string.Empty,
            ok,
            env["errorCode"]?.GetValue<string>(),
            env["message"]?.GetValue<string>());
    }
}

/// <summary>Mobile app → relay decision; relay forwards in-order to the route host.</summary>
public sealed record AgentDecisionEnvelope(
    string? CorrelationId,
    string RouteId,
    string RequestId,
    AgentNotifyDecisionKind Decision,
    ulong Expiry,
    byte[] Mac,
    string? AuthToken = null,
    string? HostCode = null)
{
    public JsonObject ToMobileRelayEnvelope()
    {
        var o = new JsonObject
        {
            ["type"] = "agentDecision",
            ["routeId"] = RouteId,
            ["requestId"] = RequestId,
            ["decision"] = AgentNotifyWireCodec.ToWire(Decision),
            ["expiry"] = Expiry,
            ["mac"] = Convert.ToBase64String(Mac),
        };
        // Optional credentials are left out when null or empty, so the relay never receives an
        // empty authToken or hostCode key.
        if (!string.IsNullOrEmpty(AuthToken))
            o["authToken"] = AuthToken;
        if (!string.IsNullOrEmpty(HostCode))
            o["hostCode"] = HostCode;
        return o;
    }

    /// <summary>Parses an <c>agentDecision</c> payload from host RELAY_FORWARD (after decryption).</summary>
    public static AgentDecisionEnvelope? FromHostRelayEnvelope(JsonObject? env)
    {
        if (env is null) return null;
        var routeId = env["routeId"]?.GetValue<string>();
        var requestId = env["requestId"]?.GetValue<string>();
        var decision = env["decision"]?.GetValue<string>();
        var mac = env["mac"]?.GetValue<string>();
        // Every required field is checked before any value is converted. The decision string must
        // map to a known kind through TryParseDecisionKind, or the whole payload is rejected.
        if (string.IsNullOrWhiteSpace(routeId)
            || string.IsNullOrWhiteSpace(requestId)
            || !AgentNotifyWireCodec.TryParseDecisionKind(decision, out var decisionKind)
            || env["expiry"] is null
            || string.IsNullOrWhiteSpace(mac))
            return null;
        ulong expiry;
        // GetValue<ulong> throws when the node is not a number that fits a ulong, such as a string
        // or -1. That case returns null like any other invalid field.
        try
        {
            expiry = env["expiry"]!.GetValue<ulong>();
        }
        catch
        {
            return null;
        }

        byte[] macBytes;
        try
        {
            // A mac that is not valid Base64 rejects the envelope instead of throwing to the
            // caller.
            macBytes = Convert.FromBase64String(mac);
        }
        catch
        {
            return null;
        }

        // routeId and requestId are trimmed, so " r1 " becomes "r1". correlationId, authToken and
        // hostCode are kept exactly as received.
        return new AgentDecisionEnvelope(
            env["correlationId"]?.GetValue<string>(),
            routeId.Trim(),
            requestId.Trim(),
            decisionKind,
            expiry,
            macBytes,
            env["authToken"]?.GetValue<string>(),
            env["hostCode"]?.GetValue<string>());
    }
}

/// <summary>Host replies on the same routed connection after each <see cref="AgentDecisionEnvelope"/> (SSREMHOST v3 fan-in).</summary>
public sealed record AgentDecisionResultEnvelope(string? CorrelationId, string RequestId, AgentNotifyDecisionStatus Status)
{
    /// <summary>
    /// correlationId is always written, so a null CorrelationId is sent as JSON null rather than
    /// left out.
    /// </summary>
    public JsonObject ToRelayEnvelope() =>
        new()
        {
            ["type"] = "agentDecisionResult",
            ["correlationId"] = CorrelationId,
            ["requestId"] = RequestId,
            ["status"] = AgentNotifyWireCodec.ToWire(Status),
        };
}

/// <summary>Host → relay unregister of the SSREMHOST hello socket, either for all routes of the host or for one route.</summary>
public sealed record PushUnregisterEnvelope(
    string? RouteId = null,
    bool? AllForHost = null,
    string? AuthToken = null,
    byte[]? RouteSecret = null)
{
    public JsonObject ToHostRelayEnvelope()
    {
        var o = new JsonObject { ["type"] = "pushUnregister" };
        // AllForHost wins over RouteId. With AllForHost true and RouteId " r1 ", only allForHost
        // is sent. With AllForHost null, the trimmed routeId "r1" is sent. With neither set, only
        // the type is sent.
        if (AllForHost == true)
            o["allForHost"] = true;
        else if (!string.IsNullOrWhiteSpace(RouteId))
            o["routeId"] = RouteId.Trim();
        return o;
    }
}
