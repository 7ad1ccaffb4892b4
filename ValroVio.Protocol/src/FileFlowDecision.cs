namespace ValroVio.Protocol;

/// <summary>
/// DelaySeconds holds the wait that goes with a deferral; Continue and FailRejected carry no wait.
/// </summary>
public readonly record struct FileFlowDecision(FileFlowDecisionKind Kind, double DelaySeconds);
