namespace ValroVio.Protocol;

/// <summary>
/// Snapshot of an MFT output stream's info flags and buffer size.
/// </summary>
public readonly record struct MfStreamInfoSnapshot(uint Flags, uint CbSize);
