/*
 * Reports what happened to a queued peer candidate: ignored, deferred until authentication, or
 * ready to punch.
 */
namespace ValroVio.Protocol;

public enum P2PCandidateEnqueueKind
{
    Ignored = 0,
    DeferredUntilAuth = 1,
    ReadyToPunch = 2,
}
