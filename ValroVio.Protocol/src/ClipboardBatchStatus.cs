// Per-batch clipboard file transfer progress: one indicator for the whole batch, never per-file.
// Derived purely from the coordinator's per-transfer byte counts and declared payload sizes.

using System;

namespace ValroVio.Protocol;

public sealed record ClipboardBatchStatus(
    string BatchID,
    bool IsUpload,
    int FileCount,
    long TransferredBytes,
    long TotalBytes,
    bool IsActive,
    bool Completed,
    bool Cancelled)
{
    /// <summary>
    /// With no declared size, progress jumps from 0 to 1 on completion; otherwise it is the byte
    /// ratio clamped to [0, 1], so 150 of 100 bytes still reads 1.0.
    /// </summary>
    public double Progress => TotalBytes <= 0 ? (Completed ? 1.0 : 0.0) : Math.Clamp((double)TransferredBytes / TotalBytes, 0.0, 1.0);
}
