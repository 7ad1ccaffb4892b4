/*
 * Applies the relay TLS rules at two points: EnsureTransportAllowed runs before connecting, and
 * ValidateServerCertificate runs inside the handshake through the callback built by
 * CreateClientAuthOptions. Under the pinned policy only the leaf's SPKI hash decides the outcome;
 * otherwise the platform's chain verdict does. Both checks use HasValidSpkiPins, so a pinned
 * policy with malformed pins fails both before and during the handshake.
 */
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ValroVio.Protocol;

/// <summary>
/// Wire validation for relay TLS client (TlsHandshake v1.0 §6):
/// - TLS 1.2+ only (SSL3/TLS1.0/TLS1.1 rejected explicitly).
/// - BuiltInPinned policy requires SPKI SHA-256 pin match; never trusts built-in CA.
/// - SelfHosted policy uses standard .NET x509 chain validation.
/// </summary>
public static class RelayTlsValidator
{
    public const SslProtocols AllowedTlsProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;

    public static bool IsAllowedNegotiatedProtocol(SslProtocols protocol) =>
        protocol is SslProtocols.Tls12 or SslProtocols.Tls13;

    public static void EnsureTransportAllowed(RelayEndpointSpec spec, RelayTlsOptions options)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(options);

        if (options.Policy == RelayTlsPolicyKind.BuiltInPinned)
        {
            if (spec.Mode is not (RelayTransportMode.Tls or RelayTransportMode.Wss))
            {
                throw new InvalidOperationException(
                    $"Built-in relay requires TLS (tls:// or wss://); plaintext mode '{spec.Mode}' is forbidden.");
            }

            if (!options.HasValidSpkiPins)
            {
                throw new CryptographicException(
                    "Built-in relay requires at least one valid 64-char lowercase hex SPKI SHA-256 pin.");
            }
        }
    }

    public static bool ValidateServerCertificate(
        X509Certificate? certificate,
        SslPolicyErrors sslPolicyErrors,
        RelayTlsOptions options,
        out string? failureReason)
    {
        ArgumentNullException.ThrowIfNull(options);

        failureReason = null;

        if (certificate is null)
        {
            failureReason = "missing server certificate";
            return false;
        }

        // Under pinning, sslPolicyErrors is not consulted. A pin match accepts the certificate
        // even when chain building reported errors, and a mismatch rejects it even when the chain
        // was fine.
        if (options.Policy == RelayTlsPolicyKind.BuiltInPinned)
        {
            if (!options.HasValidSpkiPins)
            {
                failureReason = "no valid SPKI pins configured";
                return false;
            }

            X509Certificate2? owned = null;
            try
            {
                // A new X509Certificate2 is created only when the callback passes a base
                // X509Certificate. Only that created copy is disposed in finally, so the caller's
                // object is left alone.
                X509Certificate2 leaf = certificate as X509Certificate2
                    ?? (owned = new X509Certificate2(certificate));

                string observed = TlsSpkiPinning.ComputeSpkiSha256Hex(leaf);
                if (TlsSpkiPinning.MatchesAnyPinConstantTime(observed, options.SpkiPins))
                {
                    return true;
                }

                failureReason = "server leaf certificate SPKI SHA-256 pin mismatch";
                return false;
            }
            catch (Exception ex)
            {
                failureReason = "SPKI extraction failed: " + ex.Message;
                return false;
            }
            finally
            {
                owned?.Dispose();
            }
        }

        if (sslPolicyErrors == SslPolicyErrors.None)
        {
            return true;
        }

        failureReason = $"TLS certificate validation failed ({sslPolicyErrors})";
        return false;
    }

    public static SslClientAuthenticationOptions CreateClientAuthOptions(string targetHost, RelayTlsOptions tlsOptions) =>
        new()
        {
            TargetHost = targetHost,
            EnabledSslProtocols = AllowedTlsProtocols,
            RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                ValidateServerCertificate(cert, errors, tlsOptions, out _),
        };
}
