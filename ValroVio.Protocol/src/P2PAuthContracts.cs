/*
 * Defines the byte-sized sender roles and packet types of peer-to-peer authentication, plus the
 * action kinds an incoming packet resolves to.
 */
namespace ValroVio.Protocol;

public enum P2PSenderRole : byte
{
    /// <summary>
    /// Roles start at one, so a zero byte matches no role.
    /// </summary>
    Host = 1,
    Controller = 2,
}

public enum P2PAuthPacketType : byte
{
    Punch = 1,
    PunchAck = 2,
    Keepalive = 3,
    KeepaliveAck = 4,
    LanHello = 5,
    LanHelloAck = 6,
}

public enum P2PIncomingActionKind
{
    /// <summary>
    /// Zero is Invalid, so an unset value never reads as a valid action.
    /// </summary>
    Invalid = 0,
    PunchReceived = 1,
    PunchAckValidated = 2,
    LanHelloReceived = 3,
    LanHelloAckValidated = 4,
    KeepaliveReceived = 5,
    KeepaliveAckReceived = 6,
}
