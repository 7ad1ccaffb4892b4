/*
 * Separates a trust-store miss from a storage or integrity failure during lookup.
 */
namespace ValroVio.Protocol;

public enum TrustStoreLookupStatus
{
    Found = 0,
    NotFound = 1,
    StorageOrIntegrityError = 2,
}
