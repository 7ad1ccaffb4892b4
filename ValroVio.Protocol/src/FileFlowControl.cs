/*
 * Defines four named outcomes for a file flow-control decision.
 */
namespace ValroVio.Protocol;

public enum FileFlowDecisionKind
{
    Continue,
    DeferBackpressure,
    DeferRetryAfter,
    FailRejected
}
