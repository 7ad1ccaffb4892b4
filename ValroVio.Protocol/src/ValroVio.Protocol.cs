/*
 * Enumerations for agent notifications: the push environment (Sandbox or Production), an
 * Allow/Deny decision, the possible decision statuses, and the kind of push.
 */
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace ValroVio.Protocol;

public enum AgentNotifyApnsEnvironment
{
    Sandbox,
    Production
}

public enum AgentNotifyDecisionKind
{
    Allow,
    Deny
}

public enum AgentNotifyDecisionStatus
{
    Accepted,
    AlreadyResolved,
    UnknownOrExpired,
    Expired,
    InvalidMac,
    RouteRevoked
}

public enum AgentNotifyPushKind
{
    Permission,
    Info,
    Resolved,
    Clear
}
