/*
 * Implements Ed25519 key derivation, signing and verification using BigInteger arithmetic modulo
 * the field prime, with points held in extended projective coordinates. Sign and PublicKeyFromSeed
 * both hash the 32-byte seed, clamp its first half into the secret scalar and multiply the base
 * point by it. Verify decodes the key and R, rejects small-order or out-of-subgroup input, and
 * checks the group equation. Every point operation goes through Add, ScalarMult, PointsEqual,
 * EncodePoint and TryDecodePoint, which share the ModP and ModInverse helpers.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace ValroVio.Protocol;

/// <summary>
/// Pure Ed25519 signing and verification. .NET 8 has no built-in Ed25519. Implemented
/// against RFC 8032 with text-form constants (P, L, d).
/// </summary>
public static class Ed25519
{
    private static readonly BigInteger P = (BigInteger.One << 255) - 19;
    private static readonly BigInteger L = (BigInteger.One << 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    /// <summary>
    /// The curve constant d = -121665/121666 mod P, computed with the modular inverse rather than
    /// stored as a literal.
    /// </summary>
    private static readonly BigInteger D = ModP(BigInteger.Parse("-121665") * ModInverse(121666));
    /// <summary>
    /// Precomputed because Add needs 2d on every call.
    /// </summary>
    private static readonly BigInteger TwoD = ModP(2 * D);
    /// <summary>
    /// A square root of -1 mod P, since 2 is a non-residue for this prime; TryDecodePoint uses it
    /// to correct a wrong square-root candidate.
    /// </summary>
    private static readonly BigInteger SqrtMinus1 = BigInteger.ModPow(2, (P - 1) / 4, P);
    /// <summary>
    /// Exponent for the candidate square root, which is valid because P ≡ 5 (mod 8).
    /// </summary>
    private static readonly BigInteger PPlus3Div8 = (P + 3) / 8;

    /// <summary>
    /// Affine coordinates of the base point; BasePoint below sets Z = 1 and T = x·y.
    /// </summary>
    private static readonly BigInteger Bx = BigInteger.Parse("15112221349535400772501151409588531511454012693041857206046113283949847762202");
    private static readonly BigInteger By = BigInteger.Parse("46316835694926478169428394003475163141307993866256225615783033603165251855960");

    private static readonly ExtPoint Identity = new(BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero);
    private static readonly ExtPoint BasePoint = new(Bx, By, BigInteger.One, ModP(Bx * By));

    /// <summary>
    /// Returns true iff `signature` (64 bytes, R || s little-endian) verifies `message` under
    /// `publicKey` (32 bytes). Checks [s]B = R + [k]A without the cofactor, and rejects a public
    /// key or R of small order, and a public key outside the prime-order subgroup.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        if (publicKey.Length != 32 || signature.Length != 64) return false;
        if (!TryDecodePoint(publicKey, out var pk)) return false;
        {
            // [8]A equal to the identity means the key's order divides the cofactor 8.
            var small_order_a = ScalarMult(8, pk); if (PointsEqual(in small_order_a, in Identity)) return false;
        }
        {
            // A key whose order is not exactly L is rejected: [L]A must be the identity.
            var l_times_a = ScalarMult(L, pk); if (!PointsEqual(in l_times_a, in Identity)) return false;
        }
        var rBytes = signature.Slice(0, 32);
        var sBytes = signature.Slice(32, 32);
        if (!TryDecodePoint(rBytes, out var r)) return false;
        {
            var small_order_r = ScalarMult(8, r); if (PointsEqual(in small_order_r, in Identity)) return false;
        }
        // s is read little-endian and must be reduced below L, so the same signature cannot also
        // be written as s + L.
        var s = new BigInteger(sBytes, isUnsigned: true, isBigEndian: false);
        if (s >= L) return false;
        // k = SHA-512(R || A || M) mod L
        var hashInput = new byte[64 + message.Length];
        // R and A are hashed exactly as received, so the hash matches the one Sign computes from
        // its own encodings.
        rBytes.CopyTo(hashInput.AsSpan(0, 32));
        publicKey.CopyTo(hashInput.AsSpan(32, 32));
        message.CopyTo(hashInput.AsSpan(64));
        var hashK = SHA512.HashData(hashInput);
        var k = new BigInteger(hashK, isUnsigned: true, isBigEndian: false) % L;

        // verification equation:
        //   [s]B = R + [k]A
        var sB = ScalarMult(s, BasePoint);
        var kA = ScalarMult(k, pk);
        var rPlusKA = Add(in r, in kA);
        // Compared projectively, so neither side needs normalising with an inverse.
        return PointsEqual(in sB, in rPlusKA);
    }

    /// <summary>SHA-512(seed) first 32 bytes → clamp → public key = [clamped]B in RFC 8032 encoding.</summary>
    public static byte[] PublicKeyFromSeed(ReadOnlySpan<byte> seed32)
    {
        if (seed32.Length != 32) throw new ArgumentException("Ed25519 seed must be 32 bytes.", nameof(seed32));
        // Only the first 32 bytes of the hash matter here; Sign derives its public key the same
        // way, so both results match.
        var hashed = SHA512.HashData(seed32);
        var clampedScalar = ClampScalar(hashed.AsSpan(0, 32));
        var point = ScalarMult(clampedScalar, BasePoint);
        return EncodePoint(in point);
    }

    /// <summary>Ed25519 sign (RFC 8032).</summary>
    public static byte[] Sign(ReadOnlySpan<byte> seed32, ReadOnlySpan<byte> message)
    {
        if (seed32.Length != 32) throw new ArgumentException("Ed25519 seed must be 32 bytes.", nameof(seed32));
        var hashedSeed = SHA512.HashData(seed32);
        var scalar = ClampScalar(hashedSeed.AsSpan(0, 32));
        // The second hash half seeds a deterministic nonce, so the same seed and message always
        // give the same signature.
        var prefix = hashedSeed[32..64];
        var pub = ScalarMult(scalar, BasePoint);
        var pubEncoded = EncodePoint(in pub);
        var rInput = new byte[32 + message.Length];
        prefix.CopyTo(rInput.AsSpan(0, 32));
        message.CopyTo(rInput.AsSpan(32));
        var r = new BigInteger(SHA512.HashData(rInput), isUnsigned: true, isBigEndian: false) % L;
        var rpoint = ScalarMult(r, BasePoint);
        var rEncoded = EncodePoint(in rpoint);

        var rExtended = new byte[64 + message.Length];
        rEncoded.CopyTo(rExtended.AsSpan(0, 32));
        pubEncoded.CopyTo(rExtended.AsSpan(32, 32));
        message.CopyTo(rExtended.AsSpan(64));
        // Hashes R || A || M in the same layout that Verify uses for k.
        var h = new BigInteger(SHA512.HashData(rExtended), isUnsigned: true, isBigEndian: false) % L;
        // s = r + h·a mod L; all three terms are non-negative, so the result lies in [0, L).
        var s = (r + h * scalar) % L;
        if (s.Sign < 0) s += L;
        var signature = new byte[64];
        rEncoded.CopyTo(signature.AsSpan(0, 32));
        var sBytes = s.ToByteArray(isUnsigned: true, isBigEndian: false);
        // s < L < 2^253 fits in 32 bytes; a shorter array leaves the upper bytes zero, which is
        // correct little-endian padding, for example s = 5 fills only byte 32.
        Array.Copy(sBytes, 0, signature, 32, Math.Min(sBytes.Length, 32));
        return signature;
    }

    private static BigInteger ClampScalar(ReadOnlySpan<byte> first32)
    {
        // RFC 8032: clear low 3 bits of byte 0, clear the high bit of byte 31, set bit 6 of byte 31.
        var hashed = first32.ToArray();
        // Clearing the low 3 bits makes the scalar a multiple of 8, and the next two steps place
        // it in [2^254, 2^255).
        hashed[0] &= 248;
        hashed[31] &= 127;
        hashed[31] |= 64;
        return new BigInteger(hashed, isUnsigned: true, isBigEndian: false);
    }

    private static BigInteger ModP(BigInteger v)
    {
        var m = v % P;
        // C# % keeps the dividend's sign, so -3 % P is -3, and adding P gives P - 3.
        return m.Sign < 0 ? m + P : m;
    }

    /// <summary>
    /// Inversion by Fermat's little theorem (v^(P-2)) because P is prime; an input ≡ 0 returns 0.
    /// </summary>
    private static BigInteger ModInverse(BigInteger v) => BigInteger.ModPow(ModP(v), P - 2, P);

    /// <summary>
    /// Extended coordinates: x = X/Z, y = Y/Z, T = X·Y/Z.
    /// </summary>
    private readonly record struct ExtPoint(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);

    /// <summary>
    /// Unified twisted Edwards addition; ScalarMult also calls it to double a point.
    /// </summary>
    private static ExtPoint Add(in ExtPoint p1, in ExtPoint p2)
    {
        var a = ModP((p1.Y - p1.X) * (p2.Y - p2.X));
        var b = ModP((p1.Y + p1.X) * (p2.Y + p2.X));
        var c = ModP(p1.T * TwoD * p2.T);
        var d = ModP(p1.Z * 2 * p2.Z);
        var e = ModP(b - a);
        var f = ModP(d - c);
        var g = ModP(d + c);
        var h = ModP(b + a);
        return new ExtPoint(ModP(e * f), ModP(g * h), ModP(f * g), ModP(e * h));
    }

    private static ExtPoint ScalarMult(BigInteger scalar, ExtPoint point)
    {
        var result = Identity;
        var addend = point;
        // Right-to-left double-and-add; for scalar 6 (110b) the loop doubles addend to 2P, adds
        // 2P, doubles to 4P, adds 4P, and returns 6P. A zero or negative scalar returns Identity.
        for (var bits = scalar; bits > 0; bits >>= 1)
        {
            if (!bits.IsEven) result = Add(in result, in addend);
            addend = Add(in addend, in addend);
        }
        return result;
    }

    private static bool PointsEqual(in ExtPoint p1, in ExtPoint p2)
    {
        // (X1/Z1, Y1/Z1) ≡ (X2/Z2, Y2/Z2)
        if (ModP(p1.X * p2.Z - p2.X * p1.Z) != 0) return false;
        // Cross-multiplying by the other Z compares affine coordinates without an inversion.
        return ModP(p1.Y * p2.Z - p2.Y * p1.Z) == 0;
    }

    private static byte[] EncodePoint(in ExtPoint p)
    {
        // Normalises to affine coordinates before encoding.
        var zInv = ModInverse(p.Z);
        var x = ModP(p.X * zInv);
        var y = ModP(p.Y * zInv);
        var output = new byte[32];
        var yBytes = y.ToByteArray(isUnsigned: true, isBigEndian: false);
        Array.Copy(yBytes, 0, output, 0, Math.Min(yBytes.Length, 32));
        // y < P < 2^255, so bit 255 is free to hold the parity of x.
        if (!x.IsEven) output[31] |= 0x80;
        return output;
    }

    private static bool TryDecodePoint(ReadOnlySpan<byte> encoded, out ExtPoint point)
    {
        point = Identity;
        if (encoded.Length != 32) return false;
        var signBit = (encoded[31] >> 7) & 1;
        var yBytes = encoded.ToArray();
        // Clears the sign bit so that y is read from the low 255 bits only.
        yBytes[31] &= 0x7f;
        var y = new BigInteger(yBytes, isUnsigned: true, isBigEndian: false);
        // Non-canonical encodings with y ≥ P are rejected.
        if (y >= P) return false;

        var ySq = ModP(y * y);
        // x² = (y² - 1) / (d·y² + 1) from the curve equation.
        var num = ModP(ySq - 1);
        var den = ModP(D * ySq + 1);
        var xSq = ModP(num * ModInverse(den));
        if (xSq.IsZero)
        {
            // x = 0 has no negative form, so a set sign bit is a non-canonical encoding.
            if (signBit == 1) return false;
            point = new ExtPoint(BigInteger.Zero, y, BigInteger.One, BigInteger.Zero);
            return true;
        }

        var x = BigInteger.ModPow(xSq, PPlus3Div8, P);
        // If the candidate squares to -xSq, multiplying by √-1 corrects it; if it still fails, the
        // point is not on the curve.
        if (ModP(x * x) != xSq) x = ModP(x * SqrtMinus1);
        if (ModP(x * x) != xSq) return false;

        var xBit = x.IsEven ? 0 : 1;
        // Chooses the root whose parity matches the encoded sign bit.
        if (xBit != signBit) x = P - x;
        point = new ExtPoint(x, y, BigInteger.One, ModP(x * y));
        return true;
    }
}
