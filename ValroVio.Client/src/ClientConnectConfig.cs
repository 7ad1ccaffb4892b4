using ValroVio.Protocol;

namespace ValroVio.Client;

/// <summary>
/// Options for a remote connection (relay or direct).
/// </summary>
public sealed record ClientConnectConfig(
    bool UseRelay,
    string RelayUrl,
    string DeviceID,
    string RelaySecret,
    string DirectHost,
    int DirectPort,
    int DirectMediaPort,
    string AccessCode,
    string QualityPreset,
    int TargetFps,
    int MaxBitrate,
    int MaxWidth,
    int MaxHeight,
    string ColorMode,
    bool EnableHdr10,
    bool EnableAudio,
    bool LocalCursor,
    bool ViewOnly,
    /// <summary>
    /// When <c>true</c>, force access-code pairing even if the host already trusts this PC.
    /// </summary>
    bool ForceAccessCodePairing = false,
    RelayTlsOptions? RelayTls = null,
    /// <summary>
    /// Optional: invoked when a built-in relay connect fails, so the client can switch to a backup on the next attempt.
    /// </summary>
    Func<Task>? OnBuiltInRelayConnectFailed = null);
