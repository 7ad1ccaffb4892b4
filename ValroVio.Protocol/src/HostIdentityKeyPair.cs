/*
 * Holds one ECDSA private key and, at construction, derives its 65-byte uncompressed public key,
 * the Base64 form of that key and a formatted fingerprint through HostIdentityP256, so these
 * values are fixed for the object's lifetime. Both signing methods hand the held key to
 * HostIdentityP256 and throw ObjectDisposedException after Dispose. The instance takes ownership
 * of the key passed in and disposes it.
 */
using System.Security.Cryptography;

namespace ValroVio.Protocol;

/// <summary>
/// 主机 P-256 身份（仅用于签名 challenge）；与每会话 X25519 握手密钥分离。
/// </summary>
public sealed class HostIdentityKeyPair : IDisposable
{
    private readonly ECDsa _privateKey;
    private bool _disposed;

    public byte[] PublicKey65 { get; }

    public string PublicKeyBase64 { get; }

    public string FingerprintFormatted { get; }

    /// <summary>
    /// Callers must not dispose the key they pass in; Dispose on this object releases it.
    /// </summary>
    internal HostIdentityKeyPair(ECDsa privateKey)
    {
        _privateKey = privateKey;
        PublicKey65 = HostIdentityP256.ExportUncompressedPublicKey(privateKey);
        PublicKeyBase64 = Convert.ToBase64String(PublicKey65);
        FingerprintFormatted = HostIdentityP256.FormatFingerprint(PublicKey65);
    }

    public byte[] SignChallenge(
        ReadOnlySpan<byte> nonce32,
        ReadOnlySpan<byte> hostEphemeralPublicKey32,
        string hostDeviceId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return HostIdentityP256.SignChallenge(
            _privateKey,
            nonce32,
            hostEphemeralPublicKey32,
            hostDeviceId);
    }

    public byte[] SignP1363(ReadOnlySpan<byte> data)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return HostIdentityP256.SignP1363(_privateKey, data);
    }

    public void Dispose()
    {
        // A second Dispose returns here, so the key is released only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _privateKey.Dispose();
    }
}
