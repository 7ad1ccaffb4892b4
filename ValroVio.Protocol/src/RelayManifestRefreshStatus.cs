/*
 * Reports the five outcomes of a relay manifest refresh attempt, including two skip reasons.
 */
namespace ValroVio.Protocol;

public enum RelayManifestRefreshStatus
{
    Updated = 0,
    KeptCurrentOrFallback = 1,
    SkippedNoPublicKey = 2,
    SkippedCooldown = 3,
    FetchFailed = 4,
}
