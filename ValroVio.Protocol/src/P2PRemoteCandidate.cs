namespace ValroVio.Protocol;

/// <summary>
/// Describes a remote P2P endpoint discovered through WAN signaling.
/// </summary>
public readonly record struct P2PRemoteCandidate(string Host, int Port, bool IsReflexive, int Tier);
