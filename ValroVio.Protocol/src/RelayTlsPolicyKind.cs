/*
 * Chooses between a self-hosted and a built-in pinned TLS policy for relays.
 */
namespace ValroVio.Protocol;

public enum RelayTlsPolicyKind
{
    SelfHosted = 0,
    BuiltInPinned = 1,
}
