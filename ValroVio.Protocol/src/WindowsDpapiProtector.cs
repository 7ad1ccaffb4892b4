using System.Security.Cryptography;

namespace ValroVio.Protocol;

/// <summary>
/// <see cref="ISecretDataProtector"/> over Windows DPAPI: user scope by default, machine scope when
/// <c>localMachine</c> is set (service-mode stores). DPAPI exists only on Windows; elsewhere every
/// call throws <see cref="PlatformNotSupportedException"/>, so callers there hand in their own.
/// </summary>
public sealed class WindowsDpapiProtector : ISecretDataProtector
{
    public static WindowsDpapiProtector Instance { get; } = new();

    private WindowsDpapiProtector()
    {
    }

    public byte[] Protect(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> entropy, bool localMachine)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI is only available on Windows.");

        var data = plaintext.ToArray();
        try
        {
            return ProtectedData.Protect(
                data,
                entropy.IsEmpty ? null : entropy.ToArray(),
                localMachine ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(data);
        }
    }

    /// <summary>The blob records its own scope, so no scope is passed here.</summary>
    public byte[] Unprotect(ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> entropy)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI is only available on Windows.");

        return ProtectedData.Unprotect(
            ciphertext.ToArray(),
            entropy.IsEmpty ? null : entropy.ToArray(),
            DataProtectionScope.CurrentUser);
    }
}
