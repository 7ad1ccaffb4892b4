namespace ValroVio.Protocol;

/// <summary>
/// Outcome of an AuthV3 grant setup: the status, the exception that stopped it if any, and the
/// error code and reason to send in the reject when a precheck refused the pairing.
/// </summary>
public sealed record AuthV3GrantEstablishResult(
    AuthV3GrantEstablishStatus Status,
    Exception? Exception = null,
    string? ErrorCode = null,
    string? ErrorReason = null);
