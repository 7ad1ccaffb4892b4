/*
 * Names hole-punch message kinds, with None as zero for no message.
 */
namespace ValroVio.Protocol;

public enum P2PPunchKind
{
    None = 0,
    Punch = 1,
    PunchAck = 2,
    KeepAlive = 3,
    KeepAliveAck = 4,
}
