namespace ValroVio.Client;

/// <summary>
/// Whether the installed host service runs the same binary as the host bundled with this client.
/// An outdated service is one whose binary differs (or is missing) while a bundled host exists.
/// </summary>
internal sealed record ServiceBinarySyncStatus(
    bool ServiceInstalled,
    bool IsOutdated,
    string? ServiceBinaryPath,
    string Detail);
