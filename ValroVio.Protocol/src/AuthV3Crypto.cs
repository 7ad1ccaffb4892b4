using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ValroVio.Protocol;

/// <summary>
/// Auth v3 cryptographic helpers: transcript binding, HKDF derivation,
/// AES-256-GCM sealing and constant-time proof verification primitives.
/// </summary>
public static class AuthV3Crypto
{
    public const uint ProtocolVersion = 3;
    public const int GcmTagLength = 16;

    private static readonly byte[] TranscriptDomainBytes =
        Encoding.ASCII.GetBytes("valrovio-auth-v3-transcript");
    private static readonly byte[] AuthHkdfInfoBytes =
        Encoding.ASCII.GetBytes("valrovio-v3-auth");
    private static readonly byte[] SessionHmacDomainBytes =
        Encoding.ASCII.GetBytes("valrovio-v3-session");
    private static readonly byte[] H2cControlInfoBytes =
        Encoding.ASCII.GetBytes("valrovio-v3-h2c-control");
    private static readonly byte[] C2hControlInfoBytes =
        Encoding.ASCII.GetBytes("valrovio-v3-c2h-control");
    private static readonly byte[] H2cMediaInfoBytes =
        Encoding.ASCII.GetBytes("valrovio-v3-h2c-media");
    private static readonly byte[] C2hMediaInfoBytes =
        Encoding.ASCII.GetBytes("valrovio-v3-c2h-media");
    private static readonly byte[] P2pAuthInfoBytes =
        Encoding.ASCII.GetBytes("valrovio-v3-p2p-auth");

    /// <summary>
    /// Fixed 12-byte AES-GCM nonce for sealed auth replies. Each K_auth must seal at most one
    /// message under this nonce, and it must differ from NonceAuthRejectV3 so a reply and a
    /// rejection under the same key never share a nonce.
    /// </summary>
    private static readonly byte[] NonceAuthV3 = [
        0x03, 0x41, 0x55, 0x54, 0x48, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01
    ];
    /// <summary>
    /// Differs from NonceAuthV3, so SealAuthRejected and SealEncryptedAuth can both use one K_auth
    /// without reusing a GCM nonce.
    /// </summary>
    private static readonly byte[] NonceAuthRejectV3 = [
        0x03, 0x52, 0x45, 0x4A, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01
    ];

    /// <summary>
    /// Normalizes a Device ID. Extracts exactly 9 ASCII digits and formats them as 123-456-789.
    /// Input strings that do not contain exactly 9 digits are returned as the trimmed
    /// original string so downstream validation can emit a stable error.
    /// </summary>
    public static string NormalizeDeviceId(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return string.Empty;

        // One slot beyond the nine needed, so a tenth digit is still counted. Digits past the
        // tenth are counted but not stored.
        Span<char> digits = stackalloc char[10];
        var count = 0;
        foreach (var ch in raw)
        {
            if (ch is >= '0' and <= '9')
            {
                if (count < 10)
                    digits[count] = ch;
                // Counting continues past the buffer, so input with ten or more digits ends with
                // count != 9 and is returned trimmed, not truncated.
                count++;
            }
        }

        // Example: " 123 456 789 " gives "123-456-789". "12-34" has 4 digits and comes back as
        // "12-34".
        return count == 9
            ? $"{new string(digits[..3])}-{new string(digits[3..6])}-{new string(digits[6..9])}"
            : raw.Trim();
    }

    /// <summary>
    /// Validates a trusted-device identifier: exactly 32 lowercase ASCII hex characters.
    /// </summary>
    public static bool IsValidTrustedDeviceId(string id)
    {
        if (id is null || id.Length != 32)
            return false;

        foreach (var ch in id)
        {
            // Uppercase hex is rejected, so the ID has a single canonical spelling.
            var isLowerHex = ch is >= '0' and <= '9' || ch is >= 'a' and <= 'f';
            if (!isLowerHex)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Constructs the canonical auth v3 key-confirmation transcript byte sequence.
    /// Ordering:
    /// <list type="number">
    ///   <item>Domain separator (<c>valrovio-auth-v3-transcript</c>, ASCII).</item>
    ///   <item>Auth version (uint32 BE).</item>
    ///   <item>Nonce (BE length-prefixed).</item>
    ///   <item>Host X25519 public key (BE length-prefixed).</item>
    ///   <item>Requires access code flag (0 or 1).</item>
    ///   <item>Host device name (UTF-8, BE length-prefixed).</item>
    ///   <item>Normalized host device ID (UTF-8, BE length-prefixed).</item>
    ///   <item>Host identity key (BE length-prefixed).</item>
    ///   <item>Identity signature (BE length-prefixed).</item>
    ///   <item>Client X25519 public key (BE length-prefixed).</item>
    /// </list>
    /// </summary>
    public static byte[] BuildTranscriptInput(
        uint authVersion,
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> hostPublicKey,
        bool requiresAccessCode,
        string hostDeviceName,
        string hostDeviceId,
        ReadOnlySpan<byte> hostIdentityKey,
        ReadOnlySpan<byte> identitySignature,
        ReadOnlySpan<byte> clientPublicKey)
    {
        // A null host name hashes like an empty one: a zero length prefix with no bytes.
        var hostNameBytes = Encoding.UTF8.GetBytes(hostDeviceName ?? string.Empty);
        // The ID is normalized before hashing, so "123456789" and "123-456-789" give the same
        // transcript on both sides.
        var hostIdBytes = Encoding.UTF8.GetBytes(NormalizeDeviceId(hostDeviceId));

        // Must match the writes below exactly. Each variable field takes a 4-byte length prefix
        // plus its bytes, and the flag takes one byte. Example with 32-byte nonce and keys: 27 + 4
        // + 36 + 36 + 1 + ...
        var capacity = TranscriptDomainBytes.Length
                       + sizeof(uint) // authVersion
                       + sizeof(uint) + nonce.Length
                       + sizeof(uint) + hostPublicKey.Length
                       + 1 // requires-access-code byte
                       + sizeof(uint) + hostNameBytes.Length
                       + sizeof(uint) + hostIdBytes.Length
                       + sizeof(uint) + hostIdentityKey.Length
                       + sizeof(uint) + identitySignature.Length
                       + sizeof(uint) + clientPublicKey.Length;

        var buffer = new byte[capacity];
        var offset = 0;

        TranscriptDomainBytes.CopyTo(buffer.AsSpan(offset));
        offset += TranscriptDomainBytes.Length;

        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(offset, 4), authVersion);
        offset += 4;

        // The order of fields is part of the wire format. Reordering or adding a field changes
        // every transcript hash, and peers will no longer agree.
        WriteLengthPrefixed(buffer, ref offset, nonce);
        WriteLengthPrefixed(buffer, ref offset, hostPublicKey);

        // The flag is a single byte with no length prefix, because it is always exactly 1 byte.
        buffer[offset++] = (byte)(requiresAccessCode ? 1 : 0);

        // Length prefixes keep field boundaries unambiguous. Without them, name "ab" + id "c"
        // would hash the same as name "a" + id "bc".
        WriteLengthPrefixed(buffer, ref offset, hostNameBytes);
        WriteLengthPrefixed(buffer, ref offset, hostIdBytes);
        WriteLengthPrefixed(buffer, ref offset, hostIdentityKey);
        WriteLengthPrefixed(buffer, ref offset, identitySignature);
        WriteLengthPrefixed(buffer, ref offset, clientPublicKey);

        return buffer;
    }

    /// <summary>
    /// Computes SHA-256 over the canonical transcript bytes.
    /// </summary>
    public static byte[] ComputeTranscriptHash(ReadOnlySpan<byte> transcriptInput)
    {
        return SHA256.HashData(transcriptInput);
    }

    /// <summary>
    /// Convenience: builds the transcript bytes and hashes them in one call.
    /// </summary>
    public static byte[] ComputeTranscriptHash(
        uint authVersion,
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> hostPublicKey,
        bool requiresAccessCode,
        string hostDeviceName,
        string hostDeviceId,
        ReadOnlySpan<byte> hostIdentityKey,
        ReadOnlySpan<byte> identitySignature,
        ReadOnlySpan<byte> clientPublicKey)
    {
        var transcriptInput = BuildTranscriptInput(
            authVersion,
            nonce,
            hostPublicKey,
            requiresAccessCode,
            hostDeviceName,
            hostDeviceId,
            hostIdentityKey,
            identitySignature,
            clientPublicKey);
        return ComputeTranscriptHash(transcriptInput);
    }

    /// <summary>
    /// Derives the auth v3 authentication key:
    /// <c>K_auth = HKDF-SHA256(shared_secret_32B, salt: nonce_32B, info: "valrovio-v3-auth", 32B)</c>.
    /// </summary>
    public static byte[] DeriveKAuth(ReadOnlySpan<byte> sharedSecret32, ReadOnlySpan<byte> nonce32)
    {
        if (sharedSecret32.Length != 32)
            throw new ArgumentException("Shared secret must be 32 bytes", nameof(sharedSecret32));
        if (nonce32.Length != 32)
            throw new ArgumentException("Nonce must be 32 bytes", nameof(nonce32));
        // Constant-time zero-secret guard: a non-contributory X25519 result
        // would make the derived key publicly recomputable.
        if (X25519.IsAllZeroConstantTime(sharedSecret32))
            throw new CryptographicException("Refusing to derive K_auth from all-zero shared secret");

        // HKDF with the 32-byte nonce as salt, so each handshake's nonce gives a different K_auth
        // even if the shared secret repeats.
        var kAuth = new byte[32];
        HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            ikm: sharedSecret32,
            output: kAuth,
            salt: nonce32,
            info: AuthHkdfInfoBytes);
        return kAuth;
    }

    /// <summary>
    /// Computes the 32-byte auth v3 handshake proof: <c>HMAC-SHA256(secret, transcriptHash32)</c>.
    /// </summary>
    public static byte[] ComputeProof(ReadOnlySpan<byte> secret, ReadOnlySpan<byte> transcriptHash32)
    {
        if (transcriptHash32.Length != 32)
            throw new ArgumentException("Transcript hash must be 32 bytes", nameof(transcriptHash32));
        // The secret may be any length, since HMAC accepts keys of any size. Only the hash length
        // is enforced.
        return HMACSHA256.HashData(secret, transcriptHash32);
    }

    /// <summary>
    /// Constant-time comparison of a candidate proof against the expected HMAC.
    /// Uses <see cref="CryptographicOperations.FixedTimeEquals"/> so callers cannot
    /// accidentally regress to a variable-time memcmp.
    /// </summary>
    public static bool VerifyProofConstantTime(
        ReadOnlySpan<byte> secret,
        ReadOnlySpan<byte> transcriptHash32,
        ReadOnlySpan<byte> candidateProof)
    {
        // Wrong lengths return false instead of throwing, so malformed peer input is just a failed
        // proof.
        if (transcriptHash32.Length != 32 || candidateProof.Length != 32)
            return false;

        var expected = ComputeProof(secret, transcriptHash32);
        try
        {
            return CryptographicOperations.FixedTimeEquals(expected, candidateProof);
        }
        finally
        {
            // The expected proof is wiped whatever FixedTimeEquals returns.
            CryptographicOperations.ZeroMemory(expected);
        }
    }

    /// <summary>
    /// Encrypts the trusted-device response with AES-256-GCM.
    /// Key: <c>K_auth</c> from <see cref="DeriveKAuth"/>. Nonce: <c>authResponseNonce</c> (12B).
    /// AAD: 32-byte transcript hash. Returns ciphertext || tag.
    /// </summary>
    public static byte[] SealEncryptedAuth(
        ReadOnlySpan<byte> kAuth32,
        ReadOnlySpan<byte> plaintextUtf8,
        ReadOnlySpan<byte> transcriptHash32)
    {
        return SealAead(kAuth32, NonceAuthV3, plaintextUtf8, transcriptHash32);
    }

    /// <summary>
    /// Decrypts AES-256-GCM (ciphertext || tag) with fixed nonce <c>authResponseNonce</c> (12B)
    /// and transcript hash AAD.
    /// </summary>
    public static byte[] OpenEncryptedAuth(
        ReadOnlySpan<byte> kAuth32,
        ReadOnlySpan<byte> ciphertextAndTag,
        ReadOnlySpan<byte> transcriptHash32)
    {
        return OpenAead(kAuth32, NonceAuthV3, ciphertextAndTag, transcriptHash32);
    }

    /// <summary>
    /// Encrypts host-side auth rejection details with AES-256-GCM.
    /// Nonce: <c>authRejectNonce</c> (12B). AAD: 32-byte transcript hash.
    /// </summary>
    public static byte[] SealAuthRejected(
        ReadOnlySpan<byte> kAuth32,
        ReadOnlySpan<byte> plaintextUtf8,
        ReadOnlySpan<byte> transcriptHash32)
    {
        return SealAead(kAuth32, NonceAuthRejectV3, plaintextUtf8, transcriptHash32);
    }

    /// <summary>
    /// Decrypts an encrypted <c>AuthRejected</c> payload sealed with
    /// <c>authRejectNonce</c> (12B) and transcript hash AAD.
    /// </summary>
    public static byte[] OpenAuthRejected(
        ReadOnlySpan<byte> kAuth32,
        ReadOnlySpan<byte> ciphertextAndTag,
        ReadOnlySpan<byte> transcriptHash32)
    {
        return OpenAead(kAuth32, NonceAuthRejectV3, ciphertextAndTag, transcriptHash32);
    }

    /// <summary>
    /// Derives the auth v3 per-direction session keys.
    /// <para>Derivation chain:</para>
    /// <list type="number">
    ///   <item><c>session_hmac = HMAC-SHA256(key=secret, data=valrovio-v3-session || transcriptHash32)</c>.</item>
    ///   <item><c>IKM_session = sharedSecret32 || session_hmac</c> (64 bytes total).</item>
    ///   <item><c>PRK_session = HKDF-Extract(IKM_session, salt=nonce32)</c>.</item>
    ///   <item>Five 32-byte keys are derived via HKDF-Expand from PRK_session.</item>
    /// </list>
    /// </summary>
    public static AuthV3SessionKeys DeriveSessionKeys(
        ReadOnlySpan<byte> sharedSecret32,
        ReadOnlySpan<byte> nonce32,
        ReadOnlySpan<byte> secret,
        ReadOnlySpan<byte> transcriptHash32)
    {
        if (sharedSecret32.Length != 32)
            throw new ArgumentException("Shared secret must be 32 bytes", nameof(sharedSecret32));
        if (nonce32.Length != 32)
            throw new ArgumentException("Nonce must be 32 bytes", nameof(nonce32));
        if (transcriptHash32.Length != 32)
            throw new ArgumentException("Transcript hash must be 32 bytes", nameof(transcriptHash32));
        // Constant-time zero-secret guard: without it a peer could force a
        // non-contributory X25519 result, making every derived session key
        // publicly recomputable from the nonce and transcript hash.
        if (X25519.IsAllZeroConstantTime(sharedSecret32))
            throw new CryptographicException("Refusing to derive session keys from all-zero shared secret");

        // Preimage is the domain string followed by the 32-byte hash. Example: 19 + 32 = 51 bytes
        // on the stack.
        Span<byte> preimage = stackalloc byte[SessionHmacDomainBytes.Length + 32];
        SessionHmacDomainBytes.CopyTo(preimage);
        transcriptHash32.CopyTo(preimage[SessionHmacDomainBytes.Length..]);

        // Mixing the HMAC of the secret into the IKM makes session keys depend on the secret as
        // well as the X25519 output.
        var sessionHmac = HMACSHA256.HashData(secret, preimage);

        // The order of the 64-byte IKM is fixed as shared secret first, then session HMAC.
        // Swapping them changes every key.
        var ikmSession = new byte[64];
        sharedSecret32.CopyTo(ikmSession.AsSpan(0, 32));
        sessionHmac.CopyTo(ikmSession.AsSpan(32, 32));

        var prkSession = new byte[32];
        HKDF.Extract(HashAlgorithmName.SHA256, ikmSession, nonce32, prkSession);

        try
        {
            var h2cControlSession = new byte[32];
            var c2hControlSession = new byte[32];
            var h2cMediaSession = new byte[32];
            var c2hMediaSession = new byte[32];
            var p2pAuthKey = new byte[32];

            // Each direction and purpose has its own info label, so the five keys are independent.
            // Host-to-client and client-to-host traffic never share a key.
            HKDF.Expand(HashAlgorithmName.SHA256, prkSession, h2cControlSession, H2cControlInfoBytes);
            HKDF.Expand(HashAlgorithmName.SHA256, prkSession, c2hControlSession, C2hControlInfoBytes);
            HKDF.Expand(HashAlgorithmName.SHA256, prkSession, h2cMediaSession, H2cMediaInfoBytes);
            HKDF.Expand(HashAlgorithmName.SHA256, prkSession, c2hMediaSession, C2hMediaInfoBytes);
            HKDF.Expand(HashAlgorithmName.SHA256, prkSession, p2pAuthKey, P2pAuthInfoBytes);

            return new AuthV3SessionKeys(
                sessionHmac,
                ikmSession,
                h2cControlSession,
                c2hControlSession,
                h2cMediaSession,
                c2hMediaSession,
                p2pAuthKey);
        }
        finally
        {
            // The PRK is wiped even if an Expand call throws. The returned keys and the IKM belong
            // to the caller.
            CryptographicOperations.ZeroMemory(prkSession);
        }
    }
    
    static byte[] SealAead(ReadOnlySpan<byte> key32, ReadOnlySpan<byte> nonce12, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> aad32)
    {
        if (key32.Length != 32) throw new ArgumentException("AES-256-GCM key must be 32 bytes", nameof(key32));
        if (aad32.Length != 32) throw new ArgumentException("Transcript AAD must be 32 bytes", nameof(aad32));

        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[GcmTagLength];

        using var gcm = new AesGcm(key32, GcmTagLength);
        gcm.Encrypt(nonce12, plaintext, ciphertext, tag, aad32);

        // Output layout is ciphertext then the 16-byte tag. Example: a 10-byte plaintext gives 26
        // bytes.
        var output = new byte[plaintext.Length + GcmTagLength];
        ciphertext.CopyTo(output.AsSpan(0, ciphertext.Length));
        tag.CopyTo(output.AsSpan(ciphertext.Length, GcmTagLength));
        return output;
    }

    static byte[] OpenAead(ReadOnlySpan<byte> key32, ReadOnlySpan<byte> nonce12, ReadOnlySpan<byte> ciphertextAndTag, ReadOnlySpan<byte> aad32)
    {
        if (key32.Length != 32) throw new ArgumentException("AES-256-GCM key must be 32 bytes", nameof(key32));
        if (aad32.Length != 32) throw new ArgumentException("Transcript AAD must be 32 bytes", nameof(aad32));
        // At least the tag must be present. Exactly 16 bytes opens to an empty plaintext.
        if (ciphertextAndTag.Length < GcmTagLength)
            throw new CryptographicException("AES-256-GCM ciphertext too short");

        var cipherLen = ciphertextAndTag.Length - GcmTagLength;
        var plaintext = new byte[cipherLen];

        using var gcm = new AesGcm(key32, GcmTagLength);
        // Decrypt throws CryptographicException on a tag or AAD mismatch, so a wrong transcript
        // hash fails instead of returning data.
        gcm.Decrypt(
            nonce12,
            ciphertextAndTag[..cipherLen],
            ciphertextAndTag.Slice(cipherLen, GcmTagLength),
            plaintext,
            aad32);
        return plaintext;
    }

    internal static void WriteLengthPrefixed(byte[] buffer, ref int offset, ReadOnlySpan<byte> data)
    {
        // 4-byte big-endian length first, then the data. Example: 32 bytes are written as 00 00 00
        // 20 followed by the payload.
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(offset, 4), (uint)data.Length);
        offset += 4;
        data.CopyTo(buffer.AsSpan(offset));
        offset += data.Length;
    }

}
