namespace ValroVio.Protocol;

/// <summary>
/// The embedded Ed25519 public key used to verify update manifests.
/// </summary>
public static class WindowsUpdatePublicKey
{
    /// <summary>32-byte raw Ed25519 public key (Base64).</summary>
    public const string Base64 = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";

    /// <summary>
    /// Callers must check length 32, as TryParseAndVerify does.
    /// </summary>
    public static ReadOnlySpan<byte> Bytes => RawBytes;

    // 32 bytes.
    private static readonly byte[] RawBytes =
    [
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    ];

    /// <summary>
    /// Display value only; it is not used in verification in this file.
    /// </summary>
    public const string Fingerprint = "0000000000000000";
}
