namespace ValroVio.Protocol;

/// <summary>Result of a relay key manifest refresh.</summary>
public sealed record RelayManifestRefreshResult(
    RelayManifestRefreshStatus Status,
    ulong ActiveVersion,
    string? Detail = null);
