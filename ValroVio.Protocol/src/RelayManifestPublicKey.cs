namespace ValroVio.Protocol;

/// <summary>
/// Resolves the relay-manifest signing key from the compiled config. No key is embedded here: a
/// config without one yields an empty array, and the manifest client then keeps the compiled baseline.
/// </summary>
public static class RelayManifestPublicKey
{
    /// <summary>
    /// Returns the 65-byte uncompressed P-256 key (0x04 || X || Y) from
    /// <see cref="BuiltInRelayConfig.ManifestPublicKeyBase64"/>, or an empty array when it is
    /// missing, not base64, or not of that shape.
    /// </summary>
    public static byte[] TryResolvePublicKey(BuiltInRelayConfig config)
    {
        var b64 = config?.ManifestPublicKeyBase64?.Trim();
        if (string.IsNullOrEmpty(b64))
            return [];

        var buf = new byte[(b64.Length * 3 + 3) / 4];
        if (!Convert.TryFromBase64String(b64, buf, out var written) || written != HostIdentityP256.PublicKeyLength || buf[0] != 0x04)
            return [];

        return buf[..HostIdentityP256.PublicKeyLength];
    }
}
