using System.Security.Cryptography;
using ValroVio.Protocol;

namespace ValroVio.Tests.Protocol;

/// <summary>A temp directory removed on dispose.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "vv-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch { }
    }
}

/// <summary>
/// Stands in for DPAPI (Windows-only): AES-GCM under a per-instance key, with the entropy as AAD,
/// so a blob opens only with the same protector and the same entropy.
/// </summary>
public sealed class TestSecretProtector : ISecretDataProtector
{
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    public List<(string Entropy, bool LocalMachine)> ProtectCalls { get; } = new();

    public byte[] Protect(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> entropy, bool localMachine)
    {
        ProtectCalls.Add((System.Text.Encoding.UTF8.GetString(entropy), localMachine));
        var blob = new byte[12 + plaintext.Length + 16];
        RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
        using var gcm = new AesGcm(_key, 16);
        gcm.Encrypt(blob.AsSpan(0, 12), plaintext, blob.AsSpan(12, plaintext.Length), blob.AsSpan(12 + plaintext.Length), entropy);
        return blob;
    }

    public byte[] Unprotect(ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> entropy)
    {
        if (ciphertext.Length < 28) throw new CryptographicException("blob too short");
        var plain = new byte[ciphertext.Length - 28];
        using var gcm = new AesGcm(_key, 16);
        gcm.Decrypt(ciphertext[..12], ciphertext[12..^16], ciphertext[^16..], plain, entropy);
        return plain;
    }
}
