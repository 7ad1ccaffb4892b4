using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ValroVio.Protocol;

/// <summary>
/// Lower-case hex SHA-256 over X.509 SubjectPublicKeyInfo (SPKI) DER: 64 hex chars.
/// </summary>
public static class TlsSpkiPinning
{
    /// <summary>
    /// Exports the SubjectPublicKeyInfo (SPKI) DER bytes for the given certificate.
    /// </summary>
    public static byte[] ExportSpkiDer(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        return certificate.PublicKey.ExportSubjectPublicKeyInfo();
    }

    /// <summary>
    /// SHA-256 over SPKI DER, lower-case hex, 64 ASCII characters.
    /// </summary>
    public static string ComputeSpkiSha256Hex(X509Certificate2 certificate)
    {
        var spki = ExportSpkiDer(certificate);
        var hash = SHA256.HashData(spki);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Computes the SPKI SHA-256 pin from a DER-encoded X.509 certificate.
    /// </summary>
    public static string ComputeSpkiSha256HexFromCertDer(ReadOnlySpan<byte> certDer)
    {
        using var x509 = new X509Certificate2(certDer);
        return ComputeSpkiSha256Hex(x509);
    }

    /// <summary>
    /// Returns true only when <paramref name="pin"/> is exactly 64 lower-case ASCII hex characters.
    /// </summary>
    public static bool IsValidLowercaseSpkiPin(string? pin)
    {
        if (pin is null || pin.Length != 64)
            return false;

        foreach (var ch in pin)
        {
            var isHex = ch is >= '0' and <= '9' || ch is >= 'a' and <= 'f';
            if (!isHex)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Constant-time comparison of actual pin hex string against a list of allowed pins.
    /// Returns true if at least one pin matches exactly.
    /// </summary>
    public static bool MatchesAnyPinConstantTime(string actualSpkiSha256Hex, IReadOnlyList<string> allowedPins)
    {
        if (!IsValidLowercaseSpkiPin(actualSpkiSha256Hex) || allowedPins is null || allowedPins.Count == 0)
            return false;

        // Pins are compared as 32 decoded bytes, and the length check above ensures FromHexString
        // succeeds.
        var actualBytes = Convert.FromHexString(actualSpkiSha256Hex);
        var match = false;

        // Every pin is checked and the loop never stops at the first match, so timing does not
        // reveal which entry matched.
        for (var i = 0; i < allowedPins.Count; i++)
        {
            var pin = allowedPins[i];
            // Malformed or uppercase entries are skipped and never match. A list with only invalid
            // pins returns false.
            if (!IsValidLowercaseSpkiPin(pin))
                continue;

            var pinBytes = Convert.FromHexString(pin);
            if (CryptographicOperations.FixedTimeEquals(actualBytes, pinBytes))
                match = true;
        }

        return match;
    }
}
