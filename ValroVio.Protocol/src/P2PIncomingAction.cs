namespace ValroVio.Protocol;

/// <summary>
/// Describes what the P2P listener should do with an inbound packet.
/// </summary>
public readonly record struct P2PIncomingAction(
    P2PIncomingActionKind Kind,
    byte[]? ReplyAck,
    byte[]? ReverseChallengePunch,
    bool ShouldPromote,
    bool IsFromValidatedEndpoint);
