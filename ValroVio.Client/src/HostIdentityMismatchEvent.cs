namespace ValroVio.Client;

/// <summary>
/// Raised when this client connected to a host whose identity key matches a previously pinned identity, but the
/// certificate fingerprint the host presented now differs. This is the in-band detection of a possible
/// man-in-the-middle / impersonation event.
/// </summary>
/// <param name="PinKey">The stable identity key the mismatch is for.</param>
/// <param name="HostDisplayName">Best-known host name, for the UI to display.</param>
/// <param name="PreviousFingerprint">The fingerprint that was previously trusted for this identity.</param>
/// <param name="PresentedFingerprint">The fingerprint the host presented on this connection.</param>
public sealed record HostIdentityMismatchEvent(
    string PinKey,
    string HostDisplayName,
    string PreviousFingerprint,
    string PresentedFingerprint);
