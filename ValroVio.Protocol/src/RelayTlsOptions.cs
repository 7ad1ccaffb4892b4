/*
 * Holds the relay trust policy and its SPKI pins. BuiltInPinned turns a null list into an empty
 * one, and HasValidSpkiPins is true once at least one pin passes the lowercase format check.
 */
namespace ValroVio.Protocol;

/// <summary>Relay client trust policy (TlsHandshake v1.0 §6).</summary>
public sealed record RelayTlsOptions(
    RelayTlsPolicyKind Policy,
    IReadOnlyList<string> SpkiPins)
{
    public static RelayTlsOptions SelfHosted { get; } =
        new(RelayTlsPolicyKind.SelfHosted, Array.Empty<string>());

    public static RelayTlsOptions BuiltInPinned(IReadOnlyList<string> spkiPins) =>
        new(RelayTlsPolicyKind.BuiltInPinned, spkiPins ?? Array.Empty<string>());

    public bool HasValidSpkiPins =>
        SpkiPins.Count > 0 && SpkiPins.Any(TlsSpkiPinning.IsValidLowercaseSpkiPin);
}
