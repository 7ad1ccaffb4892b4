namespace ValroVio.Client;

/// <summary>Outcome of an attempt to push clipboard files.</summary>
public enum ClipboardFilesPushStatus
{
    /// <summary>
    /// The push began; every other value means nothing was sent.
    /// </summary>
    Started,
    Disabled,
    PeerUnsupported,
    ExceedsSizeLimit,
    Duplicate,
    Empty,
}
