/*
 * Lists three file-flow outcomes: send now, or wait for pacing or for an acknowledgement.
 */
namespace ValroVio.Protocol;

public enum FileFlowDecisionKind
{
    SendNow = 0,
    WaitForPace = 1,
    WaitForAck = 2,
}
