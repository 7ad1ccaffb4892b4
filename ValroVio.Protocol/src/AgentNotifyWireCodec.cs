/*
 * Converts four protocol enums to and from lowercase wire strings, joining multi-word names with
 * underscores. Each ToWire switch maps only the named members and throws
 * ArgumentOutOfRangeException for any other numeric value cast to the enum. Each TryParse method
 * inverts its ToWire exactly. The TryParse methods trim surrounding whitespace but compare with
 * exact case, so " deny " parses and "Deny" fails. On failure they return false and set the out
 * value to the enum's default, which is the zero value and may equal a real member. Callers must
 * therefore rely on the return value rather than the out value.
 */
namespace ValroVio.Protocol;

public static class AgentNotifyWireCodec
{
    public static string ToWire(AgentNotifyDecisionKind kind)
    {
        return kind switch
        {
            AgentNotifyDecisionKind.Allow => "allow",
            AgentNotifyDecisionKind.Deny => "deny",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown AgentNotifyDecisionKind"),
        };
    }

    public static bool TryParseDecisionKind(string? raw, out AgentNotifyDecisionKind kind)
    {
        // A null raw string falls to default through the null-conditional, so no null check is
        // needed before the switch.
        switch (raw?.Trim())
        {
            case "allow":
                kind = AgentNotifyDecisionKind.Allow;
                return true;
            case "deny":
                kind = AgentNotifyDecisionKind.Deny;
                return true;
            default:
                // default here is the enum's zero value and not a "none" marker, so the false
                // return is the only failure signal.
                kind = default;
                return false;
        }
    }

    public static string ToWire(AgentNotifyPushKind kind)
    {
        return kind switch
        {
            AgentNotifyPushKind.Permission => "permission",
            AgentNotifyPushKind.Info => "info",
            AgentNotifyPushKind.Resolved => "resolved",
            AgentNotifyPushKind.Clear => "clear",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown AgentNotifyPushKind"),
        };
    }

    public static bool TryParsePushKind(string? raw, out AgentNotifyPushKind kind)
    {
        // Every string this switch accepts is one that ToWire(AgentNotifyPushKind) produces, so a
        // push kind survives a round trip unchanged.
        switch (raw?.Trim())
        {
            case "permission":
                kind = AgentNotifyPushKind.Permission;
                return true;
            case "info":
                kind = AgentNotifyPushKind.Info;
                return true;
            case "resolved":
                kind = AgentNotifyPushKind.Resolved;
                return true;
            case "clear":
                kind = AgentNotifyPushKind.Clear;
                return true;
            default:
                kind = default;
                return false;
        }
    }

    public static string ToWire(AgentNotifyApnsEnvironment env)
    {
        return env switch
        {
            AgentNotifyApnsEnvironment.Sandbox => "sandbox",
            AgentNotifyApnsEnvironment.Production => "production",
            _ => throw new ArgumentOutOfRangeException(nameof(env), env, "Unknown AgentNotifyApnsEnvironment"),
        };
    }

    public static bool TryParseApnsEnvironment(string? raw, out AgentNotifyApnsEnvironment env)
    {
        // The environment names match the two ToWire outputs exactly, and other spellings or
        // casings return false.
        switch (raw?.Trim())
        {
            case "sandbox":
                env = AgentNotifyApnsEnvironment.Sandbox;
                return true;
            case "production":
                env = AgentNotifyApnsEnvironment.Production;
                return true;
            default:
                env = default;
                return false;
        }
    }

    public static string ToWire(AgentNotifyDecisionStatus status)
    {
        return status switch
        {
            AgentNotifyDecisionStatus.Accepted => "accepted",
            AgentNotifyDecisionStatus.AlreadyResolved => "already_resolved",
            AgentNotifyDecisionStatus.UnknownOrExpired => "unknown_or_expired",
            AgentNotifyDecisionStatus.Expired => "expired",
            AgentNotifyDecisionStatus.InvalidMac => "invalid_mac",
            AgentNotifyDecisionStatus.RouteRevoked => "route_revoked",
            _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Unknown AgentNotifyDecisionStatus"),
        };
    }

    public static bool TryParseDecisionStatus(string? raw, out AgentNotifyDecisionStatus status)
    {
        switch (raw?.Trim())
        {
            case "accepted":
                status = AgentNotifyDecisionStatus.Accepted;
                return true;
            case "already_resolved":
                status = AgentNotifyDecisionStatus.AlreadyResolved;
                return true;
            case "unknown_or_expired":
                status = AgentNotifyDecisionStatus.UnknownOrExpired;
                return true;
            // "expired" and "unknown_or_expired" are separate wire values, and parsing keeps them
            // as separate statuses.
            case "expired":
                status = AgentNotifyDecisionStatus.Expired;
                return true;
            case "invalid_mac":
                status = AgentNotifyDecisionStatus.InvalidMac;
                return true;
            case "route_revoked":
                status = AgentNotifyDecisionStatus.RouteRevoked;
                return true;
            default:
                status = default;
                return false;
        }
    }
}
