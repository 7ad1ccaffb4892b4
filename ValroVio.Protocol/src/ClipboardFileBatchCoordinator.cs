// Batch-level coordinator for clipboard-copied file transfers. It sits strictly above the
// per-transfer FileTransferManager and tracks cross-file batch state only.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ValroVio.Protocol;

/// <summary>
/// Tracks clipboard file-transfer batches in both directions, keyed by batch id. Per-file callers
/// report progress and completion, and each update becomes a ClipboardBatchStatus that is raised
/// through StatusChanged after the lock is released. Only one batch id is held as active, and
/// registering any new batch replaces it.
/// </summary>
public sealed class ClipboardFileBatchCoordinator
{
    /// <summary>
    /// Receiving-side state built from a manifest. ExpectedFiles decides when the batch is
    /// complete, and TopLevelNames decides which staging paths are handed out once it is.
    /// </summary>
    private sealed class IncomingBatch
    {
        public required string BatchID;
        public required string ManifestHash;
        public required string StagingDir;
        public required long TotalBytes;
        public required List<string> TopLevelNames;
        public required Dictionary<string, (string Sha256Hex, long Size, bool Completed, string? SavedPath)> ExpectedFiles; // keyed by normalized relative path (see EntryMatchKey) — path identity, not fileName alone
        /// <summary>
        /// Holds the latest byte count reported for each transfer id, replaced on each report
        /// rather than added to; the sum of the values is the batch's transferred total.
        /// </summary>
        public readonly Dictionary<string, long> PerTransferProgress = new(StringComparer.Ordinal);
        /// <summary>
        /// Once set, later progress and completion calls for this batch return early.
        /// </summary>
        public bool Completed;
        public bool Cancelled;
    }

    /// <summary>
    /// Send-side state. Completion is counted by transfer id, not by manifest entry, so FileCount
    /// is only reported and never compared.
    /// </summary>
    private sealed class OutgoingBatch
    {
        public required string BatchID;
        public required int FileCount;
        public required long TotalBytes;
        public readonly HashSet<string> TransferIds = new(StringComparer.Ordinal);
        public readonly Dictionary<string, long> PerTransferProgress = new(StringComparer.Ordinal);
        /// <summary>
        /// Failed transfers are added here too, so a batch counts as finished when every transfer
        /// has ended either way.
        /// </summary>
        public readonly HashSet<string> CompletedTransferIds = new(StringComparer.Ordinal);
        public bool Cancelled;
    }

    /// <summary>
    /// Guards both dictionaries and _activeBatchId; every event in this class is raised after the
    /// lock is released, so handlers run without holding it.
    /// </summary>
    private readonly object _sync = new();
    private readonly Dictionary<string, IncomingBatch> _incoming = new(StringComparer.Ordinal);
    private readonly Dictionary<string, OutgoingBatch> _outgoing = new(StringComparer.Ordinal);
    /// <summary>
    /// Id of the most recently registered batch. It is cleared only when that same batch finishes
    /// or is cancelled; finishing any other batch leaves it as it is.
    /// </summary>
    private string? _activeBatchId;

    public string? ActiveBatchID { get { lock (_sync) return _activeBatchId; } }

    // True iff an outgoing (upload) batch is currently tracked, not cancelled, and either has no
    // registered transfers yet or still has at least one transfer that has not finished.
    public bool IsOutgoingBatchActive(string batchId)
    {
        lock (_sync)
        {
            return _outgoing.TryGetValue(batchId, out var batch) && !batch.Cancelled
                && (batch.TransferIds.Count == 0 || batch.CompletedTransferIds.Count < batch.TransferIds.Count);
        }
    }
    public event Action<ClipboardBatchStatus>? StatusChanged;
    public event Action<IReadOnlyList<string>, string, string>? IncomingBatchReady; // stagingDirEntries, manifestHash, batchId

    // Normalized identity of one manifest entry — relative dir path + basename, forward slashes, trimmed.
    // Two same-basename entries in DIFFERENT subfolders stay distinct.
    public static string EntryMatchKey(string? relativePath, string fileName)
    {
        // Backslashes become slashes and only leading and trailing slashes are cut, so "Docs\Sub\"
        // becomes "Docs/Sub".
        var normalized = (relativePath ?? string.Empty).Replace('\\', '/').Trim('/');
        var file = FileTransferManager.SanitizePathComponent(fileName);
        // Lowercasing both parts makes lookups in the Ordinal-keyed dictionary case-insensitive. A
        // null, empty or slash-only relative path yields the file name alone.
        return string.IsNullOrEmpty(normalized) ? file.ToLowerInvariant() : (normalized.ToLowerInvariant() + "/" + file.ToLowerInvariant());
    }

    // Registers the incoming batch as soon as its manifest arrives — before any per-file transfer
    // can complete. BatchID = TransferID; the manifest hash is taken from the payload or computed
    // from its entries. Batches over 100 MB total are refused.
    public bool TryRegisterIncomingManifest(ClipboardPayloadModel payload, string stagingRoot, out string batchId, out string stagingDir, out string manifestHash, DateTimeOffset? now = null)
    {
        batchId = string.Empty; stagingDir = string.Empty; manifestHash = string.Empty;
        // Non-file payloads, empty file lists and blank transfer ids are refused, and the out
        // values stay empty.
        if (payload.Kind != ClipboardPayloadKind.Files || payload.Files is null || payload.Files.Count == 0 || string.IsNullOrWhiteSpace(payload.TransferID))
        {
            return false;
        }
        // The larger of the declared payload total and the per-entry sum is used; for example,
        // entries of 40 MB and 70 MB sum to 110 MB and the batch is refused.
        var entryBytes = payload.Files.Aggregate(0UL, (acc, e) => acc + e.Size);
        var totalBytes = Math.Max(payload.TotalFileBytes ?? 0UL, entryBytes);
        // The limit is 104,857,600 bytes, and a total exactly equal to it is accepted.
        if (totalBytes > 100UL * 1024 * 1024)
        {
            return false;
        }
        // Registering a manifest with an id already tracked replaces that batch, discarding its
        // progress and completion state.
        batchId = payload.TransferID!.Trim();
        // A declared hash is trimmed and lowercased; only when none is declared is one computed
        // from the entries.
        manifestHash = string.IsNullOrWhiteSpace(payload.Sha256Hex) ? ClipboardPayloadModel.ComputeManifestHash(payload.Files) : payload.Sha256Hex!.Trim().ToLowerInvariant();
        stagingDir = ClipboardPayloadModel.MakeStagingBatchDirectory(stagingRoot, batchId, now);
        var topLevelNames = new List<string>();
        var seenTopLevel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var expectedFiles = new Dictionary<string, (string Sha256Hex, long Size, bool Completed, string? SavedPath)>(StringComparer.Ordinal);
        foreach (var entry in payload.Files)
        {
            var normalizedRel = entry.RelativePath?.Replace('\\', '/').Trim('/');
            // An entry's top-level name is the first segment of its relative directory, or its own
            // name when it sits at the root. For example, entries under "Photos/Trip" and "Photos"
            // add "Photos" once. Because the set ignores case, "photos" then collapses into the
            // first spelling seen, and the order of first appearance is kept.
            var topLevel = string.IsNullOrEmpty(normalizedRel) ? FileTransferManager.SanitizePathComponent(entry.Name) : FileTransferManager.SanitizePathComponent(normalizedRel!.Split('/')[0]);
            if (seenTopLevel.Add(topLevel))
            {
                topLevelNames.Add(topLevel);
            }
            // Entries that normalize to the same key overwrite one another, so the reported file
            // count can be lower than payload.Files.Count.
            var key = EntryMatchKey(normalizedRel, entry.Name);
            // Path identity, not basename identity.
            expectedFiles[key] = (entry.Sha256Hex.Trim().ToLowerInvariant(), (long)entry.Size, false, null);
        }
        // The entry map is built outside the lock; only publishing the batch and moving the active
        // id need it.
        lock (_sync)
        {
            _incoming[batchId] = new IncomingBatch { BatchID = batchId, ManifestHash = manifestHash, StagingDir = stagingDir, TotalBytes = (long)totalBytes, TopLevelNames = topLevelNames, ExpectedFiles = expectedFiles };
            _activeBatchId = batchId;
        }
        StatusChanged?.Invoke(new ClipboardBatchStatus(batchId, false, expectedFiles.Count, 0, (long)totalBytes, true, false, false));
        return true;
    }

    /// <summary>
    /// Completion is later counted against the transfer ids given here. Duplicate ids collapse in
    /// the set, and a batch already tracked under the same id is replaced.
    /// </summary>
    public void RegisterOutgoingBatch(string batchId, int fileCount, long totalBytes, IEnumerable<string> transferIds)
    {
        ClipboardBatchStatus status;
        lock (_sync)
        {
            var batch = new OutgoingBatch { BatchID = batchId, FileCount = fileCount, TotalBytes = totalBytes };
            foreach (var id in transferIds)
            {
                batch.TransferIds.Add(id);
            }
            _outgoing[batchId] = batch;
            _activeBatchId = batchId;
            status = new ClipboardBatchStatus(batchId, true, fileCount, 0, totalBytes, true, false, false);
        }
        StatusChanged?.Invoke(status);
    }

    public void RecordOutgoingFileProgress(string batchId, string transferId, long transferredBytes, bool completed, bool failed)
    {
        ClipboardBatchStatus? status = null;
        lock (_sync)
        {
            if (!_outgoing.TryGetValue(batchId, out var batch) || batch.Cancelled)
            {
                return;
            }
            // Negative counts are clamped to 0, and each report overwrites the previous value for
            // that transfer.
            batch.PerTransferProgress[transferId] = Math.Max(0, transferredBytes);
            if (completed || failed)
            {
                batch.CompletedTransferIds.Add(transferId);
            }
            var total = 0L;
            foreach (var value in batch.PerTransferProgress.Values)
            {
                total += value;
            }
            // For example, with 3 registered ids the batch is done once 3 have finished. With no
            // registered ids it is never done here.
            var allDone = batch.CompletedTransferIds.Count >= batch.TransferIds.Count && batch.TransferIds.Count > 0;
            if (allDone && _activeBatchId == batchId)
            {
                _activeBatchId = null;
            }
            // The transferred value is capped at TotalBytes. Completed depends only on this final
            // call not failing: if the first of two transfers fails and the second completes
            // normally, Completed is true.
            status = new ClipboardBatchStatus(batchId, true, batch.FileCount, Math.Min(batch.TotalBytes, total), batch.TotalBytes, !allDone, allDone && !failed, false);
        }
        if (status is not null)
        {
            StatusChanged?.Invoke(status);
        }
    }

    public void RecordIncomingFileProgress(string batchId, string transferId, long receivedBytes)
    {
        ClipboardBatchStatus? status = null;
        lock (_sync)
        {
            // Reports for unknown, cancelled or already completed batches are dropped without
            // raising an event.
            if (!_incoming.TryGetValue(batchId, out var batch) || batch.Cancelled || batch.Completed)
            {
                return;
            }
            batch.PerTransferProgress[transferId] = Math.Max(0, receivedBytes);
            var total = 0L;
            foreach (var value in batch.PerTransferProgress.Values)
            {
                total += value;
            }
            // Incoming progress always reports the batch as active; only
            // RecordIncomingFileCompleted moves it to completed.
            status = new ClipboardBatchStatus(batchId, false, batch.ExpectedFiles.Count, Math.Min(batch.TotalBytes, total), batch.TotalBytes, true, false, false);
        }
        if (status is not null)
        {
            StatusChanged?.Invoke(status);
        }
    }

    // Per-file completion, attributed by explicit BatchID. Every entry of the batch must report a
    // SHA-256-verified completion before the last one fires IncomingBatchReady.
    // Returns true iff this call completed the whole batch.
    public bool RecordIncomingFileCompleted(string batchId, string transferId, string fileName, string? relativePath, string? savedPath, string actualSha256Hex)
    {
        List<string>? readyPaths = null;
        string? readyManifestHash = null;
        ClipboardBatchStatus? status = null;
        lock (_sync)
        {
            if (!_incoming.TryGetValue(batchId, out var batch) || batch.Cancelled || batch.Completed)
            {
                return false;
            }
            // The reported name and path are normalized the same way as the manifest entries, so a
            // match is by full relative path.
            var key = EntryMatchKey(relativePath, fileName);
            if (!batch.ExpectedFiles.TryGetValue(key, out var entry))
            {
                // Fallback: the first not-yet-completed entry whose declared SHA-256 matches the received file.
                var fallback = batch.ExpectedFiles.FirstOrDefault(kv => !kv.Value.Completed && !string.IsNullOrEmpty(kv.Value.Sha256Hex) && string.Equals(kv.Value.Sha256Hex, actualSha256Hex, StringComparison.OrdinalIgnoreCase));
                // If no pending entry declares a matching hash, the completion is rejected and no
                // state changes.
                if (fallback.Key is null)
                {
                    return false;
                }
                key = fallback.Key;
                entry = fallback.Value;
            }
            // An entry with no declared hash accepts any file. Otherwise the comparison ignores
            // case, so upper-case hex from the caller still matches.
            if (!string.IsNullOrEmpty(entry.Sha256Hex) && !string.Equals(entry.Sha256Hex, actualSha256Hex, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            batch.ExpectedFiles[key] = (entry.Sha256Hex, entry.Size, true, savedPath);
            // Progress for this transfer jumps to the declared size, so the summed total counts
            // the whole file even when its last progress report was lower.
            batch.PerTransferProgress[transferId] = entry.Size;
            if (!batch.ExpectedFiles.Values.All(v => v.Completed))
            {
                var total = 0L;
                foreach (var value in batch.PerTransferProgress.Values)
                {
                    total += value;
                }
                status = new ClipboardBatchStatus(batchId, false, batch.ExpectedFiles.Count, Math.Min(batch.TotalBytes, total), batch.TotalBytes, true, false, false);
            }
            else
            {
                // The flag is set inside the lock, so any later completion call for this batch
                // returns early, and IncomingBatchReady fires at most once per registration.
                batch.Completed = true;
                if (_activeBatchId == batchId)
                {
                    _activeBatchId = null;
                }
                var paths = new List<string>();
                // Only top-level names that exist under the staging directory are kept. For
                // example, staging dir "S" with names "Photos" and "a.txt" yields "S/Photos" and
                // "S/a.txt" when both exist.
                foreach (var name in batch.TopLevelNames)
                {
                    var candidate = Path.Combine(batch.StagingDir, name);
                    if (File.Exists(candidate) || Directory.Exists(candidate))
                    {
                        paths.Add(candidate);
                    }
                }
                // When none of those names exist under the staging directory, the paths the files
                // were actually saved to are used instead.
                if (paths.Count == 0)
                {
                    // Fallback: the exact saved paths
                    foreach (var v in batch.ExpectedFiles.Values)
                    {
                        if (!string.IsNullOrEmpty(v.SavedPath))
                        {
                            paths.Add(v.SavedPath!);
                        }
                    }
                }
                readyPaths = paths;
                readyManifestHash = batch.ManifestHash;
                // The final status reports the full total as transferred, whatever the
                // per-transfer sums were.
                status = new ClipboardBatchStatus(batchId, false, batch.ExpectedFiles.Count, batch.TotalBytes, batch.TotalBytes, false, true, false);
            }
        }
        if (status is not null)
        {
            StatusChanged?.Invoke(status);
        }
        if (readyPaths is not null && readyManifestHash is not null)
        {
            // This is the only place that returns true, and it does so only after the handlers
            // have run.
            IncomingBatchReady?.Invoke(readyPaths, readyManifestHash, batchId);
            return true;
        }
        return false;
    }

    // User-initiated batch cancel: marks the batch cancelled so later per-file progress is ignored,
    // drops the active pointer, and returns the unfinished outgoing transfer ids the caller must
    // cancel plus the incoming staging directory the caller may erase. Never touches the clipboard.
    public (List<string> TransferIdsToCancel, string? IncomingStagingDirToErase) CancelBatch(string batchId)
    {
        var ids = new List<string>();
        string? stagingDir = null;
        ClipboardBatchStatus? status = null;
        lock (_sync)
        {
            // The active id is cleared even when no batch is tracked under this id.
            if (_activeBatchId == batchId)
            {
                _activeBatchId = null;
            }
            // If the id is tracked in both directions, both batches are cancelled, and the
            // outgoing status is the one raised.
            if (_outgoing.TryGetValue(batchId, out var outgoing))
            {
                outgoing.Cancelled = true;
                foreach (var id in outgoing.TransferIds)
                {
                    if (!outgoing.CompletedTransferIds.Contains(id))
                    {
                        // Only transfers not yet counted as finished are returned, so failed ones
                        // are left out.
                        ids.Add(id);
                    }
                }
                status = new ClipboardBatchStatus(batchId, true, outgoing.FileCount, 0, outgoing.TotalBytes, false, false, true);
            }
            if (_incoming.TryGetValue(batchId, out var incoming))
            {
                // The batch stays in the dictionary, so FindIncomingStagingDir still returns its
                // directory after the cancel.
                incoming.Cancelled = true;
                stagingDir = incoming.StagingDir;
                status ??= new ClipboardBatchStatus(batchId, false, incoming.ExpectedFiles.Count, 0, incoming.TotalBytes, false, false, true);
            }
        }
        if (status is not null)
        {
            StatusChanged?.Invoke(status);
        }
        // For an unknown id the result is an empty list and null, and no event is raised.
        return (ids, stagingDir);
    }

    /// <summary>
    /// Returns the staging directory of any tracked incoming batch, whether it is pending,
    /// completed or cancelled, and null for an unknown id.
    /// </summary>
    public string? FindIncomingStagingDir(string batchId)
    {
        lock (_sync)
        {
            return _incoming.TryGetValue(batchId, out var batch) ? batch.StagingDir : null;
        }
    }
}
