/*
 * Outcomes of establishing an auth V3 grant: success or failure reason.
 */
namespace ValroVio.Protocol;

public enum AuthV3GrantEstablishStatus
{
    Succeeded,
    PeerDisposed,
    EstablishFailed,
    GrantLimitReached,
    SendFailed
}
