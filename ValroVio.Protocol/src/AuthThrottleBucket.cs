/*
 * Three throttle buckets: access code, trusted device and protocol error.
 */
namespace ValroVio.Protocol;

public enum AuthThrottleBucket { AccessCode, TrustedDevice, ProtocolError }
