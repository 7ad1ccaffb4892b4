using System.Collections.Concurrent;
using ValroVio.Protocol;

namespace ValroVio.Host;

/// <summary>
/// Clipboard sync state of one viewer: the batch coordinator for clipboard file sets in both
/// directions, the outbound file slots keyed by transfer id, and the id of the outgoing batch
/// currently streaming (swapped with Interlocked by the controller).
/// </summary>
internal sealed class HostPeerClipboardState : IDisposable
{
    public readonly ClipboardFileBatchCoordinator Batches = new();
    public readonly ConcurrentDictionary<string, OutboundFileSlot> OutboundFiles = new(StringComparer.Ordinal);
    public string? ActiveOutgoingBatchId;

    private int _hooksAttached;
    private int _disposed;

    /// <summary>True only for the first caller, so the batch handlers are attached once per peer.</summary>
    public bool TryMarkHooksAttached() => Interlocked.Exchange(ref _hooksAttached, 1) == 0;

    /// <summary>
    /// Ends every outbound file of a departing viewer: the streaming loops see their token
    /// cancelled and the accept/complete waits end, and the outgoing batch is cancelled. Each
    /// slot is disposed by the loop that owns it.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        foreach (var slot in OutboundFiles.Values)
        {
            try { slot.Cts.Cancel(); } catch (ObjectDisposedException) { }
            slot.AcceptTcs.TrySetCanceled();
            slot.CompleteTcs.TrySetCanceled();
        }
        var batchId = Interlocked.Exchange(ref ActiveOutgoingBatchId, null);
        if (!string.IsNullOrEmpty(batchId))
            Batches.CancelBatch(batchId);
    }

    /// <summary>One clipboard file being offered to the viewer.</summary>
    internal sealed class OutboundFileSlot : IDisposable
    {
        public required string TransferId { get; init; }
        public required string BatchId { get; init; }
        public readonly TaskCompletionSource<(bool Accepted, long ResumeOffset, bool SupportsFlowControl, string? Reason)> AcceptTcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<(bool Success, string? Error)> CompleteTcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>Released by each progress ack that advances the flow window.</summary>
        public readonly SemaphoreSlim AckSignal = new(0);
        public FileTransferFlowController? Flow;
        public readonly CancellationTokenSource Cts = new();

        public void Dispose()
        {
            AcceptTcs.TrySetCanceled();
            CompleteTcs.TrySetCanceled();
            Cts.Dispose();
            AckSignal.Dispose();
        }
    }
}
