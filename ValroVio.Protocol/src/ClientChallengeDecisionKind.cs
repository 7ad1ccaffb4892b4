/*
 * Client decisions on a challenge: three ways to proceed and six reasons to abort.
 */
namespace ValroVio.Protocol;

public enum ClientChallengeDecisionKind
{
    ProceedV3Tofu,
    ProceedV3Pinned,
    ProceedLegacyV2,
    AbortStorageError,
    AbortTargetMismatch,
    AbortInvalidSignature,
    AbortIdentityChanged,
    AbortAntiDowngrade,
    AbortUnsupportedVersion
}
