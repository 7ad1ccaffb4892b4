namespace ValroVio.Protocol;

/// <summary>
/// Which lane a control frame uses on the viewer host's serialized writer.
/// </summary>
public enum ControlSendPriority
{
    /// <summary>Input, keyframe requests, and other time-sensitive control frames.</summary>
    High,

    /// <summary>Clipboard items and file chunks. May queue behind any High frame.</summary>
    Bulk
}
