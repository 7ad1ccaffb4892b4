using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Org.BouncyCastle.Security;
using Rfc7748 = Org.BouncyCastle.Math.EC.Rfc7748;

namespace ValroVio.Protocol;

/// <summary>
/// X25519 (RFC 7748) key agreement over BouncyCastle. Keys and shared secrets are 32 bytes.
/// </summary>
public static class X25519
{
    private const int KeyLength = 32;

    /// <summary>Creates a fresh clamped private scalar and its public key.</summary>
    public static (byte[] privateKey, byte[] publicKey) GenerateKeyPair()
    {
        var privateKey = new byte[KeyLength];
        Rfc7748.X25519.GeneratePrivateKey(new SecureRandom(), privateKey);
        return (privateKey, PublicKeyFromPrivate(privateKey));
    }

    public static byte[] PublicKeyFromPrivate(ReadOnlySpan<byte> privateKey)
    {
        if (privateKey.Length != KeyLength)
            throw new ArgumentException("X25519 private key must be 32 bytes", nameof(privateKey));
        var k = privateKey.ToArray();
        var publicKey = new byte[KeyLength];
        try
        {
            Rfc7748.X25519.ScalarMultBase(k, 0, publicKey, 0);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(k);
        }
        return publicKey;
    }

    /// <summary>
    /// Raw X25519 output. A low-order peer key yields all zeros here; callers that must refuse it
    /// check <see cref="IsAllZeroConstantTime"/> or use <see cref="TryComputeSharedSecret"/>.
    /// </summary>
    public static byte[] ComputeSharedSecret(ReadOnlySpan<byte> privateKey, ReadOnlySpan<byte> peerPublicKey)
    {
        if (privateKey.Length != KeyLength)
            throw new ArgumentException("X25519 private key must be 32 bytes", nameof(privateKey));
        if (peerPublicKey.Length != KeyLength)
            throw new ArgumentException("X25519 public key must be 32 bytes", nameof(peerPublicKey));
        var k = privateKey.ToArray();
        var shared = new byte[KeyLength];
        try
        {
            Rfc7748.X25519.ScalarMult(k, 0, peerPublicKey.ToArray(), 0, shared, 0);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(k);
        }
        return shared;
    }

    /// <summary>
    /// Returns false for keys of the wrong length and for a non-contributory (all-zero) result,
    /// which a low-order peer point produces.
    /// </summary>
    public static bool TryComputeSharedSecret(byte[] privateKey, byte[] peerPublicKey, [NotNullWhen(true)] out byte[]? sharedSecret)
    {
        sharedSecret = null;
        if (privateKey is not { Length: KeyLength } || peerPublicKey is not { Length: KeyLength })
            return false;
        var shared = ComputeSharedSecret(privateKey, peerPublicKey);
        if (IsAllZeroConstantTime(shared))
        {
            return false;
        }
        sharedSecret = shared;
        return true;
    }

    /// <summary>True when every byte is zero; the time taken depends only on the length.</summary>
    public static bool IsAllZeroConstantTime(ReadOnlySpan<byte> data)
    {
        int acc = 0;
        for (int i = 0; i < data.Length; i++)
            acc |= data[i];
        return acc == 0;
    }
}
