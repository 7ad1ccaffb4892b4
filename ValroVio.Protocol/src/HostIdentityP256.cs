/*
 * Manages the host's long-term ECDSA P-256 identity. It creates, rebuilds and imports keys,
 * derives a truncated SHA-256 fingerprint of the uncompressed public key, and signs and verifies a
 * challenge. The challenge ties a nonce, the host's ephemeral X25519 public key and the normalized
 * device id together. Signatures stay in 64-byte r||s form; ConvertP1363ToDer and
 * TryConvertDerToP1363 move between that form and DER. The same (0, n) range check is applied to
 * private scalars and to r and s on every path that accepts them. Verification failures return
 * false, while malformed input to signing or building throws.
 */
using System.Security.Cryptography;
using System.Text;

namespace ValroVio.Protocol;

/// <summary>
/// Host 静态身份：ECDSA P-256，指纹 = SHA256(uncompressed pub)[:16]。
/// 公钥 X9.63 未压缩 65 字节（0x04 || X || Y）；签名为 IEEE P-1363 64 字节 fixed-field。
/// </summary>
public static class HostIdentityP256
{
    /// <summary>X9.63 未压缩 P-256 公钥长度（0x04 || X || Y）。</summary>
    public const int PublicKeyLength = 65;

    /// <summary>IEEE P-1363 fixed-field 签名长度（r || s）。</summary>
    public const int SignatureLength = 64;

    /// <summary>P-256 私钥 scalar 长度。</summary>
    public const int PrivateScalarLength = 32;

    /// <summary>指纹截断长度（SHA256 后取前 16 字节）。</summary>
    public const int FingerprintByteLength = 16;

    /// <summary>Challenge 签名输入的域分隔常量。</summary>
    public const string ChallengeDomain = "valrovio-auth-v3-challenge-p256";

    /// <summary>
    /// The ASCII encoding is computed once and placed at the front of every challenge input, so a
    /// signature over a challenge cannot be reused as a signature over other data.
    /// </summary>
    private static readonly byte[] ChallengeDomainBytes = Encoding.ASCII.GetBytes(ChallengeDomain);

    // IEEE P1363 fixed-field: r / s 均为 32 字节大端，值需严格小于 P-256 的曲线阶 n
    // n = FFFFFFFF 00000000 FFFFFFFF FFFFFFFF BCE6FAAD A7179E84 F3B9CAC2 FC632551
    private static readonly byte[] CurveOrderN =
    [
        0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0x00, 0x00, 0x00,
        0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
        0xBC, 0xE6, 0xFA, 0xAD, 0xA7, 0x17, 0x9E, 0x84,
        0xF3, 0xB9, 0xCA, 0xC2, 0xFC, 0x63, 0x25, 0x51,
    ];

    // ECPrivateKey 的 DER 固定骨架（总长 51 字节，仅 d 位置可变）：
    //   30 31            SEQUENCE, len 49
    //     02 01 01       INTEGER 1 (version)
    //     04 20 <32>     OCTET STRING (32)  <- d
    //     A0 0A 06 08 2A 86 48 CE 3D 03 01 07  [0] OID prime256v1 (1.2.840.10045.3.1.7)
    private static readonly byte[] EcPrivateKeyDerPrefix = [0x30, 0x31, 0x02, 0x01, 0x01, 0x04, 0x20];
    /// <summary>
    /// Prefix, scalar and suffix together are 7 + 32 + 12 = 51 bytes: the 49-byte SEQUENCE body
    /// plus its two header bytes. CreateFromPrivateScalar relies on this when it checks the
    /// consumed count.
    /// </summary>
    private static readonly byte[] EcPrivateKeyDerSuffix =
    [
        0xA0, 0x0A, 0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07,
    ];

    public static ECDsa GenerateKeyPair() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// 用 32 字节 P-256 私钥 scalar 重建 ECDsa 对象。
    /// 通过构造 ECPrivateKey DER 导入；scalar 越界或导入异常时 throw。
    /// </summary>
    public static ECDsa CreateFromPrivateScalar(ReadOnlySpan<byte> privateScalar32)
    {
        // The range check runs before the DER is built, so out-of-range or wrong-length input
        // never reaches the platform import.
        if (!IsScalarInRange(privateScalar32))
        {
            throw new CryptographicException("Invalid P-256 private scalar (must be 32 bytes with 0 < d < n)");
        }

        // der holds a copy of the secret scalar; the finally block zeroes it on both success and
        // failure.
        var der = new byte[EcPrivateKeyDerPrefix.Length + PrivateScalarLength + EcPrivateKeyDerSuffix.Length];
        try
        {
            EcPrivateKeyDerPrefix.CopyTo(der.AsSpan(0));
            privateScalar32.CopyTo(der.AsSpan(EcPrivateKeyDerPrefix.Length));
            EcPrivateKeyDerSuffix.CopyTo(der.AsSpan(EcPrivateKeyDerPrefix.Length + PrivateScalarLength));

            var key = ECDsa.Create();
            try
            {
                // Requiring every byte to be consumed rejects an import that stopped before the
                // end of the buffer.
                key.ImportECPrivateKey(der, out var consumed);
                if (consumed != der.Length)
                {
                    throw new CryptographicException("Trailing bytes while importing P-256 ECPrivateKey");
                }

                return key;
            }
            catch
            {
                // On a failed import the half-built key is disposed before rethrowing, so the
                // caller never gets a key and nothing leaks.
                key.Dispose();
                throw;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(der);
        }
    }

    public static byte[] ExportUncompressedPublicKey(ECDsa key)
    {
        var parameters = key.ExportParameters(includePrivateParameters: false);
        // The exported coordinates can be shorter than 32 bytes but never longer, and both must be
        // present.
        if (parameters.Q.X == null || parameters.Q.Y == null
            || parameters.Q.X.Length > PrivateScalarLength
            || parameters.Q.Y.Length > PrivateScalarLength)
        {
            throw new CryptographicException("Invalid NIST P-256 public key coordinates");
        }

        var pub = new byte[PublicKeyLength];
        pub[0] = 0x04;
        // Short coordinates are right-aligned and the new array already holds zeros, which gives
        // left zero-padding. For example, a 31-byte X is copied starting at offset 2, and pub[1]
        // stays 0.
        Buffer.BlockCopy(parameters.Q.X, 0, pub, 1 + (PrivateScalarLength - parameters.Q.X.Length), parameters.Q.X.Length);
        Buffer.BlockCopy(parameters.Q.Y, 0, pub, 1 + PrivateScalarLength + (PrivateScalarLength - parameters.Q.Y.Length), parameters.Q.Y.Length);
        return pub;
    }

    public static ECDsa ImportUncompressedPublicKey(ReadOnlySpan<byte> publicKey65)
    {
        // Only the 0x04 uncompressed form is accepted; compressed or wrong-length input throws
        // rather than returning a key.
        if (publicKey65.Length != PublicKeyLength || publicKey65[0] != 0x04)
        {
            throw new CryptographicException(
                "P-256 public key must be 65-byte uncompressed X9.63 (0x04 || X || Y)");
        }

        return ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = publicKey65.Slice(1, PrivateScalarLength).ToArray(),
                Y = publicKey65.Slice(1 + PrivateScalarLength, PrivateScalarLength).ToArray(),
            },
        });
    }

    /// <summary>
    /// 检查 32 字节大端值是否严格在 (0, n) 开区间内。
    /// </summary>
    public static bool IsScalarInRange(ReadOnlySpan<byte> scalar32)
    {
        if (scalar32.Length != PrivateScalarLength)
        {
            return false;
        }

        // Zero is rejected before the loop, so the loop only has to establish d < n.
        if (X25519.IsAllZeroConstantTime(scalar32))
        {
            return false;
        }

        // This is a big-endian comparison from the most significant byte. The first differing byte
        // decides; a smaller byte means the value is below n.
        for (var i = 0; i < PrivateScalarLength; i++)
        {
            if (scalar32[i] < CurveOrderN[i]) return true;
            if (scalar32[i] > CurveOrderN[i]) return false;
        }

        // Reaching the end means every byte equals n, and n itself is out of range.
        return false;
    }

    public static byte[] ComputeFingerprintRaw(ReadOnlySpan<byte> publicKey65)
    {
        if (publicKey65.Length != PublicKeyLength || publicKey65[0] != 0x04)
        {
            throw new ArgumentException("P-256 public key must be 65-byte uncompressed X9.63", nameof(publicKey65));
        }

        var hash = SHA256.HashData(publicKey65);
        // Only the first 16 of the 32 hash bytes are kept.
        return hash[..FingerprintByteLength];
    }

    public static string FormatFingerprint(ReadOnlySpan<byte> publicKey65)
    {
        var raw = ComputeFingerprintRaw(publicKey65);
        var hex = Convert.ToHexString(raw);
        // The 16 raw bytes give 32 hex characters. Eight groups of four need seven spaces, so the
        // array holds 39 chars, e.g. "ABCD 1234 ...".
        var sb = new char[hex.Length + (hex.Length / 4 - 1)];
        var j = 0;
        for (var i = 0; i < hex.Length; i++)
        {
            if (i > 0 && (i % 4) == 0) sb[j++] = ' ';
            sb[j++] = hex[i];
        }

        return new string(sb);
    }

    /// <summary>
    /// Challenge 签名输入字节布局：
    /// "valrovio-auth-v3-challenge-p256" || Nonce(32) || HostX25519Pub(32) || NormalizedHostDeviceId(UTF-8)
    /// 签名算法：ECDSA P-256 + SHA256，IEEE P-1363 fixed-field（r || s 各 32 字节）。
    /// 签名字节绑定 hostDeviceId。
    /// </summary>
    public static byte[] BuildChallengeSigInput(ReadOnlySpan<byte> nonce32, ReadOnlySpan<byte> hostEphemeralPublicKey32, string hostDeviceId)
    {
        if (nonce32.Length != PrivateScalarLength)
        {
            throw new ArgumentException("Nonce must be 32 bytes", nameof(nonce32));
        }

        if (hostEphemeralPublicKey32.Length != PrivateScalarLength)
        {
            throw new ArgumentException("Host X25519 public key must be 32 bytes", nameof(hostEphemeralPublicKey32));
        }

        // Both SignChallenge and VerifyChallenge build their input here, so the device id is
        // normalized identically on both sides before its UTF-8 bytes are appended.
        var normalized = AuthV3Crypto.NormalizeDeviceId(hostDeviceId);
        var devBytes = Encoding.UTF8.GetBytes(normalized);
        // The length is the domain bytes plus 32 + 32 plus the device id bytes. The device id
        // comes last and has no length prefix, so the fixed-size fields before it mark where it
        // starts.
        var output = new byte[ChallengeDomainBytes.Length + PrivateScalarLength + PrivateScalarLength + devBytes.Length];
        var offset = 0;
        ChallengeDomainBytes.CopyTo(output, offset);
        offset += ChallengeDomainBytes.Length;
        nonce32.CopyTo(output.AsSpan(offset));
        offset += PrivateScalarLength;
        hostEphemeralPublicKey32.CopyTo(output.AsSpan(offset));
        offset += PrivateScalarLength;
        devBytes.CopyTo(output.AsSpan(offset));
        return output;
    }

    public static byte[] SignP1363(ECDsa privateKey, ReadOnlySpan<byte> data)
    {
        var signature = privateKey.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // Only a 64-byte result is returned; any other length throws.
        if (signature.Length != SignatureLength)
        {
            throw new CryptographicException($"Expected {SignatureLength}-byte IEEE P1363 signature, got {signature.Length}");
        }

        return signature;
    }

    public static byte[] SignChallenge(ECDsa privateKey, ReadOnlySpan<byte> nonce32, ReadOnlySpan<byte> hostEphemeralPublicKey32, string hostDeviceId)
    {
        var input = BuildChallengeSigInput(nonce32, hostEphemeralPublicKey32, hostDeviceId);
        return SignP1363(privateKey, input);
    }

    public static bool VerifyP1363(ReadOnlySpan<byte> publicKey65, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature64)
    {
        // Bad inputs return false rather than throwing, so callers get a single boolean result.
        if (publicKey65.Length != PublicKeyLength || publicKey65[0] != 0x04)
        {
            return false;
        }

        if (signature64.Length != SignatureLength)
        {
            return false;
        }

        // r and s must each lie in (0, n) before the platform verifier is called; a zero or
        // oversized half fails here.
        if (!IsScalarInRange(signature64[..PrivateScalarLength]) || !IsScalarInRange(signature64[PrivateScalarLength..]))
        {
            return false;
        }

        // A public key the platform cannot import raises CryptographicException, which is reported
        // as a failed verification.
        try
        {
            using var key = ImportUncompressedPublicKey(publicKey65);
            return key.VerifyData(data, signature64, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    public static bool VerifyChallenge(ReadOnlySpan<byte> publicKey65, ReadOnlySpan<byte> nonce32, ReadOnlySpan<byte> hostEphemeralPublicKey32, string hostDeviceId, ReadOnlySpan<byte> signature64)
    {
        // These lengths are checked here because BuildChallengeSigInput throws on them. Checking
        // first keeps this method's failures as false.
        if (nonce32.Length != PrivateScalarLength || hostEphemeralPublicKey32.Length != PrivateScalarLength)
        {
            return false;
        }

        var input = BuildChallengeSigInput(nonce32, hostEphemeralPublicKey32, hostDeviceId);
        return VerifyP1363(publicKey65, input, signature64);
    }

    /// <summary>
    /// P1363 64 字节 → 标准 DER（SEQUENCE { INTEGER r, INTEGER s }）。
    /// 整数按最小编码写出，最高位为 1 时补 0x00 以保持正数。
    /// </summary>
    public static byte[] ConvertP1363ToDer(ReadOnlySpan<byte> p1363)
    {
        if (p1363.Length != SignatureLength)
        {
            throw new CryptographicException("P1363 signature must be 64 bytes");
        }

        var r = p1363[..PrivateScalarLength];
        var s = p1363[PrivateScalarLength..];
        // 要求 0 < r, s < n。
        if (!IsScalarInRange(r) || !IsScalarInRange(s))
        {
            throw new CryptographicException("P1363 signature scalar out of range (0 < r, s < n)");
        }

        var rDer = EncodeUnsignedInteger(r);
        var sDer = EncodeUnsignedInteger(s);
        // Each encoded INTEGER is at most 2 + 33 bytes, so the body is at most 70 bytes. That fits
        // the single short-form length byte written next.
        var der = new byte[2 + rDer.Length + sDer.Length];
        der[0] = 0x30;
        der[1] = (byte)(rDer.Length + sDer.Length);
        Buffer.BlockCopy(rDer, 0, der, 2, rDer.Length);
        Buffer.BlockCopy(sDer, 0, der, 2 + rDer.Length, sDer.Length);
        return der;
    }

    /// <summary>
    /// 解析 DER SEQUENCE { INTEGER r, INTEGER s } → IEEE P-1363 fixed-field (64 字节)。
    /// 严格遵守 DER 规范：拒绝长度畸形、非最小整数编码、越界编码或 trailing 字节。
    /// </summary>
    public static bool TryConvertDerToP1363(ReadOnlySpan<byte> der, out byte[] p1363)
    {
        p1363 = [];
        // Eight bytes is the smallest valid input: a 2-byte sequence header plus two INTEGERs of
        // at least 3 bytes each.
        if (der.Length < 8 || der[0] != 0x30)
        {
            return false;
        }

        var seqLen = der[1];
        // Only short-form lengths are accepted, and the declared length must cover the buffer
        // exactly.
        if ((seqLen & 0x80) != 0 || (2 + seqLen) != der.Length)
        {
            return false;
        }

        var offset = 2;
        var result = new byte[SignatureLength];
        if (!ReadDerUnsignedInteger(der, ref offset, result.AsSpan(0, PrivateScalarLength)))
        {
            return false;
        }

        if (!ReadDerUnsignedInteger(der, ref offset, result.AsSpan(PrivateScalarLength, PrivateScalarLength)))
        {
            return false;
        }

        // Any bytes left after s inside the sequence cause rejection.
        if (offset != der.Length)
        {
            return false;
        }

        // The decoded halves face the same (0, n) check as ConvertP1363ToDer, so a conversion
        // there and back round-trips.
        if (!IsScalarInRange(result.AsSpan(0, PrivateScalarLength))
            || !IsScalarInRange(result.AsSpan(PrivateScalarLength, PrivateScalarLength)))
        {
            return false;
        }

        p1363 = result;
        return true;
    }

    // DER INTEGER (unsigned BE → minimal DER INTEGER, 正确处理 leading zero / sign-extension padding)
    internal static byte[] EncodeUnsignedInteger(ReadOnlySpan<byte> unsignedBE)
    {
        var first = 0;
        // Leading zeros are stripped, but the last byte is always kept, so an all-zero input
        // encodes as a single 0x00 content byte.
        while (first < unsignedBE.Length - 1 && unsignedBE[first] == 0)
        {
            first++;
        }

        var significant = unsignedBE[first..];
        // A set high bit would read as negative in DER, so one 0x00 is prepended. For example, 32
        // bytes starting 0x80 encode as 02 21 00 80 ..., with 33 content bytes.
        var needsPadding = (significant[0] & 0x80) != 0;
        var content = new byte[2 + (needsPadding ? 1 : 0) + significant.Length];
        content[0] = 0x02;
        content[1] = (byte)(significant.Length + (needsPadding ? 1 : 0));
        var contentOffset = 2;
        if (needsPadding)
        {
            content[contentOffset++] = 0x00;
        }

        significant.CopyTo(content.AsSpan(contentOffset));
        return content;
    }

    // DER INTEGER (→ unsigned BE，去掉可选零填充，并按 DER 规范检查最小编码/非负)
    internal static bool ReadDerUnsignedInteger(ReadOnlySpan<byte> buf, ref int offset, Span<byte> dest32)
    {
        if (offset + 2 > buf.Length || buf[offset] != 0x02)
        {
            return false;
        }

        var len = buf[offset + 1];
        offset += 2;
        // A zero length or a long-form length is rejected, as is content that runs past the
        // buffer.
        if (len <= 0 || ((len & 0x80) != 0) || offset + len > buf.Length)
        {
            return false;
        }

        var content = buf.Slice(offset, len);
        offset += len;

        // DER 规范里不得使用非最小编码。
        if (content.Length > 1 && content[0] == 0 && (content[1] & 0x80) == 0)
        {
            return false;
        }

        // A set high bit in the first byte means a negative INTEGER, which cannot be a valid r or
        // s.
        if ((content[0] & 0x80) != 0)
        {
            return false;
        }

        // Only the single sign-padding byte of a full 32-byte value is stripped here. Any other
        // content longer than 32 bytes fails the next check.
        if (content.Length == 33 && content[0] == 0)
        {
            content = content[1..];
        }

        if (content.Length > PrivateScalarLength)
        {
            return false;
        }

        // Shorter values are right-aligned into the cleared destination, so, for example, 31
        // content bytes land at offsets 1 through 31 with a leading zero.
        dest32.Clear();
        content.CopyTo(dest32[(PrivateScalarLength - content.Length)..]);
        return true;
    }
}
