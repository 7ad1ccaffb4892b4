/*
 * Mutable state for one upload or download: identity is fixed at creation, while byte counts and
 * status flags change.
 */
using System;

namespace ValroVio.Client;

public sealed class TransferRecord
{
    public required string TransferID { get; init; }
    public required string FileName { get; init; }
    public required bool IsUpload { get; init; }
    public long TotalBytes { get; set; }
    public long TransferredBytes { get; set; }
    public long ResumedFromOffset { get; set; }
    public string Status { get; set; } = "传输中";
    public bool IsCompleted { get; set; }
    public bool IsFailed { get; set; }
    public bool CanResume { get; set; }
    public string? SavedPath { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Ratio clamped to 0..1, so 50 of 200 bytes gives 0.25; with no total, it reports 1 only once
    /// completed.
    /// </summary>
    public double Progress => TotalBytes > 0 ? Math.Clamp((double)TransferredBytes / TotalBytes, 0, 1) : IsCompleted ? 1 : 0;
}
