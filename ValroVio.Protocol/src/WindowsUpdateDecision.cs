/*
 * Gives an update check's result: up to date, unsupported system, or an update available.
 */
namespace ValroVio.Protocol;

public enum WindowsUpdateDecision
{
    UpToDate = 0,
    UnsupportedSystem = 1,
    Available = 2,
}
