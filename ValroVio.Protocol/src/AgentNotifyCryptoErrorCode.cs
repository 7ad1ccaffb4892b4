/*
 * Failure reasons for agent-notification crypto: bad lengths, hex or JSON input, malformed blobs,
 * GCM authentication and sealing.
 */
namespace ValroVio.Protocol;

public enum AgentNotifyCryptoErrorCode
{
    InvalidKeyLength,
    InvalidRouteIdLength,
    InvalidRequestIdLength,
    InvalidRequestDigestLength,
    InvalidNonceLength,
    InvalidHex,
    UnsupportedJsonType,
    NonFiniteJsonNumber,
    TruncatedBlob,
    InvalidVersion,
    GcmAuthFailed,
    SealFailed
}
