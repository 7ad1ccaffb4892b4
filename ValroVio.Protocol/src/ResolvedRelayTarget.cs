namespace ValroVio.Protocol;

/// <summary>
/// Result of resolving a configured relay endpoint URL.
/// </summary>
public sealed record ResolvedRelayTarget(
    string EndpointUrl,
    string Secret,
    bool IsBuiltIn,
    RelayTlsOptions TlsOptions,
    BuiltInRelayNode? MatchedBuiltInNode,
    bool WasUpgradedFromPlaintext);
