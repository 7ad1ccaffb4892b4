/*
 * Protects and unprotects secret bytes with caller-supplied entropy, and scope is chosen only when
 * protecting.
 */
using System;

namespace ValroVio.Protocol;

public interface ISecretDataProtector
{
    byte[] Protect(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> entropy, bool localMachine);
    byte[] Unprotect(ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> entropy);
}
