/*
 * Keeps the host clipboard and the connected viewers' clipboards in step, in both directions.
 * Inbound clipboard messages are parsed and filtered by source role and last-seen hash, then
 * written into the user-session clipboard. File payloads instead register a staging directory, and
 * the peer hooks write the files to the clipboard once the batch completes. Outbound, a poll reads
 * the local clipboard when its sequence number changes and sends text, RTF or PNG to every viewer,
 * or starts one file-streaming task per viewer; accept, progress and complete replies reach those
 * tasks through per-transfer slots. The last hash and sequence number, shared under one lock, keep
 * content from echoing between the two directions.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ValroVio.Protocol;

namespace ValroVio.Host;

/// <summary>Clipboard watcher + bidirectional sync over <c>clipboard</c> / <c>fileOffer</c> channels.</summary>
internal static class HostClipboardSyncController
{
    /// <summary>
    /// Guards _lastClipboardHash and _lastClipboardSeq, which the inbound handler, the batch-ready
    /// hook and the outbound poll all read and write, possibly on different threads.
    /// </summary>
    private static readonly object SyncLock = new();
    /// <summary>
    /// Each fileChunk carries at most 65,536 raw bytes, which Base64 grows to 87,384 characters;
    /// the same size is used as the FileStream buffer.
    /// </summary>
    private const int ChunkSize = 64 * 1024;
    /// <summary>
    /// Hash of the content most recently applied from a peer or sent to peers. Matching inbound
    /// payloads are dropped and matching outbound snapshots are not resent, which stops content
    /// bouncing back and forth.
    /// </summary>
    private static string _lastClipboardHash = string.Empty;
    /// <summary>
    /// Clipboard sequence number recorded after our own writes or the last read; the poll skips
    /// work while it is unchanged. A zero reading is never stored or compared.
    /// </summary>
    private static uint _lastClipboardSeq;
    /// <summary>
    /// TickCount64 milliseconds of the last cleanup attempt; zero means none yet, so the first call
    /// always runs.
    /// </summary>
    private static long _lastCleanupTickMs;

    /// <summary>
    /// Monotonic seconds derived from Stopwatch ticks, used as the clock for the flow controller so
    /// wall-clock changes cannot distort send pacing.
    /// </summary>
    private static double MonotonicSeconds() =>
        System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency;

    /// <summary>
    /// TryMarkHooksAttached succeeds only once per peer state, so repeated calls from the inbound
    /// and outbound paths never attach duplicate handlers.
    /// </summary>
    public static void EnsurePeerHooks(HostClipboardViewerTarget peer)
    {
        if (!peer.State.TryMarkHooksAttached()) return;

        // The manifest hash is set before the write and the sequence number after it, so the next
        // poll sees the clipboard change as already known and does not send the files back.
        peer.State.Batches.IncomingBatchReady += (paths, manifestHash, batchId) =>
        {
            peer.FileTransfer.ReleaseClipboardStagingRegistration(batchId);
            if (!string.IsNullOrEmpty(manifestHash)) SetLastHash(manifestHash);
            var wrote = UserSessionClipboardBridge.WriteFiles(paths);
            UpdateLastSequence();
            HostLog.Info($"[Clipboard] Applied {paths.Count} top-level clipboard file item(s) for batch={batchId} wrote={wrote}");
        };

        // Per-file progress and completion from the transfer layer are forwarded to the batch
        // tracker, keyed by batch and transfer ID.
        peer.FileTransfer.OnClipboardFileProgress = (batchId, tid, rx, _) =>
            peer.State.Batches.RecordIncomingFileProgress(batchId, tid, rx);
        peer.FileTransfer.OnClipboardFileReceived = (batchId, tid, fileName, rel, savedPath, sha) =>
            peer.State.Batches.RecordIncomingFileCompleted(batchId, tid, fileName, rel, savedPath, sha);
        // One failed or cancelled file abandons the whole batch: the tracker cancel returns the
        // staging folder, the transfer layer is told to cancel and delete, and the folder is also
        // deleted here if one was returned.
        peer.FileTransfer.OnClipboardFileFailed = (batchId, tid, reason) =>
        {
            HostLog.Info($"[Clipboard] Incoming clipboard file failed/cancelled batch={batchId} tid={tid}: {reason}");
            var (_, staging) = peer.State.Batches.CancelBatch(batchId);
            peer.FileTransfer.CancelClipboardBatchAsync(batchId, deleteStagingDirectory: true);
            if (!string.IsNullOrEmpty(staging)) TryDeleteDirectorySafe(staging);
        };
    }

    /// <summary>
    /// Runs at most once per 30 minutes (1,800,000 ms) unless forced. For example, with the last
    /// run at 1,000,000 ms, a call at 2,000,000 ms sees a difference of 1,000,000 and returns.
    /// </summary>
    public static void CleanupExpiredStagingIfDue(bool force = false)
    {
        var now = Environment.TickCount64;
        if (!force && _lastCleanupTickMs != 0 && now - _lastCleanupTickMs < 30 * 60 * 1000) return;
        // The timestamp is taken before the work, so a disallowed or failing run still waits a
        // full interval before the next try.
        _lastCleanupTickMs = now;

        try
        {
            // Cleanup needs an allowed download root for the active user and runs in that user's
            // context. Every exception is swallowed, so cleanup can never break the poll or
            // inbound handling.
            var resolution = ActiveUserTransferStoragePolicy.Shared.ResolveCurrentDownloadRoot();
            if (!resolution.Allowed || string.IsNullOrWhiteSpace(resolution.DirectoryPath)) return;

            var stagingRoot = ClipboardPayloadModel.GetStagingRoot(resolution.DirectoryPath);
            var removed = ActiveUserTransferStoragePolicy.Shared.ExecuteWithUserContext(
                resolution,
                () => ClipboardPayloadModel.CleanupExpiredStagingDirectories(stagingRoot));
            if (removed > 0)
                HostLog.Info($"[Clipboard] Cleaned {removed} expired clipboard staging folder(s) (>24h)");
        }
        catch { }
    }

    /// <summary>
    /// Validates the payload, drops echoes and duplicates, then writes text, RTF or PNG directly,
    /// or hands file payloads to the staging path.
    /// </summary>
    public static async Task HandleInboundClipboardAsync(HostClipboardViewerTarget peer, JsonObject payloadObj)
    {
        if (payloadObj is null) return;
        EnsurePeerHooks(peer);

        // A null model is treated as invalid or oversized input and only logged.
        var clip = ClipboardPayloadModel.FromJsonObject(payloadObj);
        if (clip is null)
        {
            HostLog.Warn($"[Clipboard] Dropped invalid or oversized inbound clipboard payload from peer={peer.PeerId}");
            return;
        }
        if (clip.Kind == ClipboardPayloadKind.Unknown) return;

        // "controlled" is the role this host stamps on its own outgoing payloads, so such a
        // payload is an echo and is ignored.
        if (string.Equals(clip.SourceRole, "controlled", StringComparison.OrdinalIgnoreCase))
            return;

        // An inbound hash equal to the last applied or sent hash is skipped; payloads without a
        // hash bypass this check.
        lock (SyncLock)
        {
            if (!string.IsNullOrEmpty(clip.Sha256Hex)
                && string.Equals(clip.Sha256Hex, _lastClipboardHash, StringComparison.OrdinalIgnoreCase))
                return;
        }

        switch (clip.Kind)
        {
            // Each write records the hash first and the sequence number afterwards, so the
            // following poll neither rereads nor rebroadcasts this content.
            case ClipboardPayloadKind.Text:
                if (string.IsNullOrEmpty(clip.Text)) return;
                SetLastHash(clip.Sha256Hex);
                UserSessionClipboardBridge.WriteText(clip.Text);
                UpdateLastSequence();
                break;

            // RTF without binary data falls back to its plain-text part if present; with neither,
            // nothing is written.
            case ClipboardPayloadKind.Rtf:
                if (clip.BinaryData is null or [])
                {
                    if (!string.IsNullOrEmpty(clip.Text))
                    {
                        SetLastHash(clip.Sha256Hex);
                        UserSessionClipboardBridge.WriteText(clip.Text);
                        UpdateLastSequence();
                    }
                    return;
                }
                SetLastHash(clip.Sha256Hex);
                UserSessionClipboardBridge.WriteRtf(clip.BinaryData, clip.Text);
                UpdateLastSequence();
                break;

            case ClipboardPayloadKind.PngImage:
                if (clip.BinaryData is null or []) return;
                SetLastHash(clip.Sha256Hex);
                UserSessionClipboardBridge.WritePngImage(clip.BinaryData);
                UpdateLastSequence();
                break;

            // Files are only staged when this peer has local clipboard files enabled; the
            // clipboard write itself happens later in the IncomingBatchReady hook.
            case ClipboardPayloadKind.Files:
                if (!peer.LocalClipboardFilesEnabled) return;
                await HandleInboundClipboardFilesAsync(peer, clip).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// Needs a non-empty file list and a transfer ID. It registers the manifest, cancels any
    /// different batch still active, creates the staging folder as the user, and finally registers
    /// that folder with the transfer layer.
    /// </summary>
    private static async Task HandleInboundClipboardFilesAsync(HostClipboardViewerTarget peer, ClipboardPayloadModel clip)
    {
        if (clip.Files is null || clip.Files.Count == 0 || string.IsNullOrWhiteSpace(clip.TransferID))
            return;

        var resolution = ActiveUserTransferStoragePolicy.Shared.ResolveCurrentDownloadRoot();
        if (!resolution.Allowed || string.IsNullOrWhiteSpace(resolution.DirectoryPath))
        {
            HostLog.Info($"[Clipboard] Skipped inbound clipboard file batch {clip.TransferID}: no active logged-in console user");
            return;
        }

        CleanupExpiredStagingIfDue();
        var stagingRoot = ClipboardPayloadModel.GetStagingRoot(resolution.DirectoryPath);
        // Read before registration so the comparison below refers to the batch that was active
        // before this manifest arrived.
        var previousBatchId = peer.State.Batches.ActiveBatchID;
        if (!peer.State.Batches.TryRegisterIncomingManifest(clip, stagingRoot, out var batchId, out var stagingDir, out _))
        {
            HostLog.Warn($"[Clipboard] Rejected inbound clipboard file batch {clip.TransferID} (exceeds 100 MB cap or invalid manifest)");
            return;
        }

        // A repeated manifest that maps to the same batch ID leaves that batch running.
        if (!string.IsNullOrEmpty(previousBatchId)
            && !string.Equals(previousBatchId, batchId, StringComparison.Ordinal))
        {
            var (_, staging) = peer.State.Batches.CancelBatch(previousBatchId);
            await peer.FileTransfer.CancelClipboardBatchAsync(previousBatchId, deleteStagingDirectory: true).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(staging)) TryDeleteDirectorySafe(staging);
        }

        try
        {
            // Directory creation and ownership fixes run in the user's context, from the outermost
            // folder (the download root) down to the batch folder.
            ActiveUserTransferStoragePolicy.Shared.ExecuteWithUserContext(resolution, () =>
            {
                Directory.CreateDirectory(stagingDir);
                ActiveUserTransferStoragePolicy.Shared.EnsureUserOwnershipAndAcl(resolution.DirectoryPath, resolution);
                ActiveUserTransferStoragePolicy.Shared.EnsureUserOwnershipAndAcl(stagingRoot, resolution);
                ActiveUserTransferStoragePolicy.Shared.EnsureUserOwnershipAndAcl(stagingDir, resolution);
                return true;
            });
        }
        catch (Exception ex)
        {
            // On failure the batch is cancelled in the tracker, and the staging folder is never
            // registered.
            HostLog.Warn($"[Clipboard] Failed to create staging dir '{stagingDir}': {ex.Message}");
            peer.State.Batches.CancelBatch(batchId);
            return;
        }

        // Registration comes last, only once the folder exists with the user's ownership applied.
        peer.FileTransfer.RegisterClipboardStagingDirectory(batchId, stagingDir, resolution);
        HostLog.Info($"[Clipboard] Registered incoming file batch={batchId} files={clip.Files.Count} dir='{stagingDir}'");
    }

    /// <summary>
    /// Completes the waiting sender's accept task. Unknown transfer IDs are ignored, and missing
    /// fields default to rejected, offset 0 and no flow control. TrySetResult makes a duplicate or
    /// late accept a no-op.
    /// </summary>
    public static void HandleFileAccept(HostPeerClipboardState state, JsonObject acceptObj)
    {
        var tid = acceptObj["transferID"]?.GetValue<string>() ?? string.Empty;
        if (!state.OutboundFiles.TryGetValue(tid, out var slot)) return;
        var accepted = acceptObj["accepted"]?.GetValue<bool>() ?? false;
        var resume = acceptObj["resumeOffset"]?.GetValue<long>() ?? 0;
        var flow = acceptObj["supportsFlowControl"]?.GetValue<bool>() ?? false;
        var reason = acceptObj["reason"]?.GetValue<string>();
        slot.AcceptTcs.TrySetResult((accepted, resume, flow, reason));
    }

    /// <summary>
    /// Feeds the ack offset and optional receive window to the transfer's flow controller under the
    /// same lock the sender uses. AckSignal is released only when the ack advanced, waking a sender
    /// held in WaitForAck; before the slot has a controller, progress is ignored.
    /// </summary>
    public static void HandleFileProgress(HostPeerClipboardState state, JsonObject progressObj)
    {
        var tid = progressObj["transferID"]?.GetValue<string>() ?? string.Empty;
        if (!state.OutboundFiles.TryGetValue(tid, out var slot)) return;
        var ack = progressObj["ackOffset"]?.GetValue<long>() ?? 0;
        var window = progressObj["receiveWindow"]?.GetValue<long>();
        var flow = slot.Flow;
        if (flow is not null)
        {
            bool advanced;
            lock (flow) { advanced = flow.RecordAck(ack, window, MonotonicSeconds()); }
            if (advanced)
            {
                try { slot.AckSignal.Release(); } catch { }
            }
        }
    }

    /// <summary>
    /// Sets the completion result and also releases AckSignal, so a sender still waiting for an ack
    /// wakes promptly; exceptions from Release are ignored.
    /// </summary>
    public static void HandleFileComplete(HostPeerClipboardState state, JsonObject completeObj)
    {
        var tid = completeObj["transferID"]?.GetValue<string>() ?? string.Empty;
        if (!state.OutboundFiles.TryGetValue(tid, out var slot)) return;
        var success = completeObj["success"]?.GetValue<bool>() ?? false;
        var error = completeObj["error"]?.GetValue<string>();
        slot.CompleteTcs.TrySetResult((success, error));
        try { slot.AckSignal.Release(); } catch { }
    }

    /// <summary>
    /// Returns false for unknown transfer IDs. Otherwise it cancels the batch in the tracker and
    /// trips the slot's token, which the send loop has linked. It also cancels both pending tasks,
    /// so the sender's awaits throw OperationCanceledException and its loop breaks.
    /// </summary>
    public static bool TryHandleOutboundFileCancel(HostPeerClipboardState state, string transferId)
    {
        if (!state.OutboundFiles.TryGetValue(transferId, out var slot)) return false;
        state.Batches.CancelBatch(slot.BatchId);
        try { slot.Cts.Cancel(); } catch { }
        slot.AcceptTcs.TrySetCanceled();
        slot.CompleteTcs.TrySetCanceled();
        return true;
    }

    /// <summary>
    /// Called periodically with the current viewers; reads the clipboard only when it may have
    /// changed and broadcasts new content once.
    /// </summary>
    public static async Task PollAndBroadcastLocalClipboardAsync(
        IReadOnlyList<HostClipboardViewerTarget> viewers,
        CancellationToken ct)
    {
        if (viewers.Count == 0) return;

        CleanupExpiredStagingIfDue();

        // An unchanged nonzero sequence means nothing new. A zero reading cannot be compared, so
        // the clipboard is read every time and only the hash check prevents resends.
        var seq = UserSessionClipboardBridge.GetSequenceNumber();
        if (seq != 0)
        {
            lock (SyncLock)
            {
                if (seq == _lastClipboardSeq) return;
            }
        }

        ClipboardSnapshot? snapshot;
        try { snapshot = UserSessionClipboardBridge.ReadClipboard(); }
        catch (Exception ex) { HostLog.Warn($"[Clipboard] ReadClipboard failed: {ex.Message}"); return; }

        // The sequence is stored only after a successful read, so a failed read is retried on the
        // next poll.
        if (seq != 0)
        {
            lock (SyncLock) { _lastClipboardSeq = seq; }
        }

        if (snapshot is null) return;

        switch (snapshot.Kind)
        {
            case ClipboardPayloadKind.Text:
            {
                if (string.IsNullOrEmpty(snapshot.Text)) return;
                // The text cap is measured in UTF-8 bytes, the same encoding that is hashed below.
                if (!ClipboardPayloadGuard.IsTextWithinLimit(snapshot.Text, out var byteLen, ClipboardPayloadModel.MaxTextBytes))
                {
                    HostLog.Warn($"[Clipboard] Skipping outbound host text ({byteLen} bytes > {ClipboardPayloadModel.MaxTextBytes} cap)");
                    return;
                }
                var textHash = CryptoSession.Sha256Hex(Encoding.UTF8.GetBytes(snapshot.Text));
                // Claiming the hash both checks and records it under one lock, so concurrent paths
                // cannot both send the same content.
                if (!TryClaimOutboundHash(textHash)) return;
                var payload = new ClipboardPayloadModel(ClipboardPayloadKind.Text, snapshot.Text, null, textHash, "controlled", ValroVioConstants.NowMicros());
                var body = payload.ToJsonObject();
                // Viewers are sent to one after another, and each gets its own deep clone so no
                // JsonNode is shared between messages. A failing viewer is skipped without
                // stopping the rest.
                foreach (var viewer in viewers)
                {
                    try { await viewer.SendControlAsync("clipboard", body.DeepClone()).ConfigureAwait(false); }
                    catch { }
                }
                break;
            }

            case ClipboardPayloadKind.Rtf:
            {
                if (snapshot.BinaryData is null or []) return;
                // The RTF cap and the hash apply to the RTF bytes only; the plain-text part
                // travels alongside but does not affect dedupe.
                if (snapshot.BinaryData.Length > ClipboardPayloadModel.MaxRtfBytes)
                {
                    HostLog.Info($"[Clipboard] Skipping outbound host RTF ({snapshot.BinaryData.Length} bytes > {ClipboardPayloadModel.MaxRtfBytes} cap)");
                    return;
                }
                var rtfHash = CryptoSession.Sha256Hex(snapshot.BinaryData);
                if (!TryClaimOutboundHash(rtfHash)) return;
                var payload = new ClipboardPayloadModel(ClipboardPayloadKind.Rtf, snapshot.Text ?? string.Empty, snapshot.BinaryData, rtfHash, "controlled", ValroVioConstants.NowMicros());
                var body = payload.ToJsonObject();
                foreach (var viewer in viewers)
                {
                    try { await viewer.SendControlAsync("clipboard", body.DeepClone()).ConfigureAwait(false); }
                    catch { }
                }
                break;
            }

            case ClipboardPayloadKind.PngImage:
            {
                if (snapshot.BinaryData is null or []) return;
                // PNG data is checked against the image cap and sent without any text part.
                if (snapshot.BinaryData.Length > ClipboardPayloadModel.MaxImageBytes)
                {
                    HostLog.Info($"[Clipboard] Skipping outbound host image ({snapshot.BinaryData.Length} bytes > {ClipboardPayloadModel.MaxImageBytes} cap)");
                    return;
                }
                var pngHash = CryptoSession.Sha256Hex(snapshot.BinaryData);
                if (!TryClaimOutboundHash(pngHash)) return;
                var payload = new ClipboardPayloadModel(ClipboardPayloadKind.PngImage, string.Empty, snapshot.BinaryData, pngHash, "controlled", ValroVioConstants.NowMicros());
                var body = payload.ToJsonObject();
                foreach (var viewer in viewers)
                {
                    try { await viewer.SendControlAsync("clipboard", body.DeepClone()).ConfigureAwait(false); }
                    catch { }
                }
                break;
            }

            // Only viewers that both enable local clipboard files and support them receive file
            // batches.
            case ClipboardPayloadKind.Files when snapshot.FilePaths is not null && snapshot.FilePaths.Count > 0:
            {
                var filesViewers = viewers
                    .Where(v => v.LocalClipboardFilesEnabled && v.SupportsClipboardFiles)
                    .ToList();
                if (filesViewers.Count == 0) return;

                // The total is checked against the cap before any hashing; an empty prepared list
                // means nothing usable was found.
                var (prepared, totalBytes, exceeded) = ClipboardPayloadModel.CollectFileEntries(snapshot.FilePaths);
                if (exceeded)
                {
                    HostLog.Info($"[Clipboard] Skipping outbound host clipboard files ({totalBytes} bytes > 100 MB cap)");
                    return;
                }
                if (prepared.Count == 0) return;

                var entries = prepared.Select(p => p.Entry).ToList();
                // The manifest hash covers the entry list, so the same set of files is not offered
                // again while the hash stands.
                var manifestHash = ClipboardPayloadModel.ComputeManifestHash(entries);
                if (!TryClaimOutboundHash(manifestHash)) return;

                foreach (var viewer in filesViewers)
                {
                    // Each viewer's batch runs on its own task and is not awaited, so a slow
                    // viewer holds up neither the others nor the poll.
                    _ = Task.Run(() => StartOutboundFileBatchAsync(viewer, prepared, entries, totalBytes, manifestHash, ct), ct);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Streams one file batch to one viewer. It replaces any earlier outgoing batch, sends the
    /// manifest, then offers each file and waits for acceptance. Each file's chunks are paced by
    /// the flow controller, and a completion reply is awaited before the next file is offered.
    /// </summary>
    private static async Task StartOutboundFileBatchAsync(
        HostClipboardViewerTarget viewer,
        IReadOnlyList<PreparedClipboardFile> prepared,
        IReadOnlyList<ClipboardFileEntry> entries,
        ulong totalBytes,
        string manifestHash,
        CancellationToken ct)
    {
        EnsurePeerHooks(viewer);

        // Atomically takes the previous outgoing batch ID and cancels its remaining files; the
        // older loop stops at its next active-batch check or when its slot token trips.
        var previousBatchId = Interlocked.Exchange(ref viewer.State.ActiveOutgoingBatchId, null);
        if (!string.IsNullOrEmpty(previousBatchId))
            await CancelRemainingBatchAsync(viewer, previousBatchId).ConfigureAwait(false);

        var batchId = Guid.NewGuid().ToString();
        // Each file gets its own GUID transfer ID, separate from the batch ID used in the
        // manifest.
        var filePlans = prepared.Select(p => (TransferID: Guid.NewGuid().ToString(), Prepared: p)).ToList();

        viewer.State.ActiveOutgoingBatchId = batchId;
        // The batch is registered before the manifest goes out, so replies that arrive quickly can
        // be matched.
        viewer.State.Batches.RegisterOutgoingBatch(batchId, filePlans.Count, (long)totalBytes, filePlans.Select(x => x.TransferID));

        var payload = new ClipboardPayloadModel(
            ClipboardPayloadKind.Files,
            string.Empty,
            null,
            manifestHash,
            "controlled",
            ValroVioConstants.NowMicros(),
            entries,
            batchId,
            totalBytes);

        // If the manifest cannot be sent, the batch is cancelled and no files are offered.
        try { await viewer.SendControlAsync("clipboard", payload.ToJsonObject()).ConfigureAwait(false); }
        catch { viewer.State.Batches.CancelBatch(batchId); return; }

        HostLog.Info($"[Clipboard] Streaming outbound file batch={batchId} ({filePlans.Count} file(s), {totalBytes} bytes) to peer={viewer.PeerId}");

        foreach (var (tid, prep) in filePlans)
        {
            // Checked before each file: stops when the poll token is cancelled or the batch was
            // cancelled by a newer batch, a fileCancel or a failure.
            if (ct.IsCancellationRequested || !viewer.State.Batches.IsOutgoingBatchActive(batchId)) break;

            var slot = new HostPeerClipboardState.OutboundFileSlot
            {
                TransferId = tid,
                BatchId = batchId,
            };
            // The slot is stored before the offer is sent, so an immediate accept finds it.
            viewer.State.OutboundFiles[tid] = slot;

            // Combines the poll token with the slot's own token, which TryHandleOutboundFileCancel
            // and CancelRemainingBatchAsync trip.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, slot.Cts.Token);
            try
            {
                var offer = new JsonObject
                {
                    ["transferID"] = tid,
                    ["fileName"] = prep.Entry.Name,
                    ["fileSize"] = (long)prep.Entry.Size,
                    ["sha256Hex"] = prep.Entry.Sha256Hex,
                    ["supportsFlowControl"] = true,
                    ["clipboardTransferID"] = batchId,
                };
                if (!string.IsNullOrEmpty(prep.Entry.RelativePath))
                    offer["relativePath"] = prep.Entry.RelativePath;
                await viewer.SendControlAsync("fileOffer", offer).ConfigureAwait(false);

                // The viewer has 15 seconds to answer; a timeout throws OperationCanceledException
                // and ends the batch loop.
                using var acceptTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var acceptLinked = CancellationTokenSource.CreateLinkedTokenSource(linkedCts.Token, acceptTimeout.Token);
                var accept = await slot.AcceptTcs.Task.WaitAsync(acceptLinked.Token).ConfigureAwait(false);

                // A rejection cancels every remaining file of the batch and tells the viewer.
                if (!accept.Accepted)
                {
                    await CancelRemainingBatchAsync(viewer, batchId).ConfigureAwait(false);
                    break;
                }

                var fileSize = (long)prep.Entry.Size;
                // An empty file, or a resume offset at or past the end, has nothing to send and is
                // marked complete without awaiting fileComplete.
                if (fileSize == 0 || accept.ResumeOffset >= fileSize)
                {
                    viewer.State.Batches.RecordOutgoingFileProgress(batchId, tid, fileSize, true, false);
                    continue;
                }

                // Seeded with the resume offset, the relay flag, the receiver's flow-control
                // support and the current time; stored on the slot so HandleFileProgress can feed
                // it acks.
                var flow = new FileTransferFlowController(
                    accept.ResumeOffset,
                    viewer.IsRelay,
                    accept.SupportsFlowControl,
                    MonotonicSeconds());
                slot.Flow = flow;

                // FileShare.Read lets other readers open the file while it streams; reading then
                // resumes from the accepted offset.
                await using var fs = new FileStream(prep.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, FileOptions.SequentialScan);
                if (accept.ResumeOffset > 0)
                    fs.Seek(accept.ResumeOffset, SeekOrigin.Begin);

                var buf = new byte[ChunkSize];
                var offset = accept.ResumeOffset;

                while (offset < fileSize && !linkedCts.IsCancellationRequested)
                {
                    var read = await fs.ReadAsync(buf.AsMemory(0, ChunkSize), linkedCts.Token).ConfigureAwait(false);
                    if (read <= 0) break;

                    while (!linkedCts.IsCancellationRequested)
                    {
                        FileFlowDecision decision;
                        // Locked because HandleFileProgress updates the same controller from
                        // another thread.
                        lock (flow)
                        {
                            var now = MonotonicSeconds();
                            flow.DegradeToLegacyIfStalled(now);
                            decision = flow.NextSendDecision(read, now);
                        }
                        if (decision.Kind == FileFlowDecisionKind.SendNow) break;
                        // The wait is clamped to 5–250 ms. A delay of 0.0012 s becomes ceil(1.2) =
                        // 2 ms, raised to 5; a delay of 1.5 s becomes 1500 ms, lowered to 250. The
                        // decision is therefore re-evaluated at least every quarter second.
                        var waitMs = Math.Clamp((int)Math.Ceiling(decision.DelaySeconds * 1000), 5, 250);
                        if (decision.Kind == FileFlowDecisionKind.WaitForAck)
                        {
                            // Whether an ack arrives or the wait times out, the decision is asked
                            // again; cancellation leaves the inner loop and is caught by the check
                            // after it.
                            try { await slot.AckSignal.WaitAsync(waitMs, linkedCts.Token).ConfigureAwait(false); }
                            catch (OperationCanceledException) { break; }
                            continue;
                        }
                        await Task.Delay(waitMs, linkedCts.Token).ConfigureAwait(false);
                    }
                    if (linkedCts.IsCancellationRequested) break;

                    // isLast is true when this chunk reaches the declared size. With a size of
                    // 150,000, offset 131,072 and a read of 18,928, the sum is exactly 150,000, so
                    // it is true.
                    var isLast = offset + read >= fileSize;
                    var chunk = new JsonObject
                    {
                        ["transferID"] = tid,
                        ["offset"] = offset,
                        ["data"] = Convert.ToBase64String(buf, 0, read),
                        ["isLast"] = isLast,
                    };
                    // The chunk carries its starting offset; the offset is advanced and recorded
                    // in the controller only after a successful send.
                    await viewer.SendControlAsync("fileChunk", chunk).ConfigureAwait(false);
                    offset += read;
                    lock (flow) { flow.RecordChunkSent(offset, read, MonotonicSeconds()); }
                    viewer.State.Batches.RecordOutgoingFileProgress(batchId, tid, offset, false, false);
                }

                // After the last chunk the viewer has 30 seconds to confirm; a failure cancels the
                // rest of the batch, and a success marks the file complete.
                if (!linkedCts.IsCancellationRequested)
                {
                    using var doneTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    using var doneLinked = CancellationTokenSource.CreateLinkedTokenSource(linkedCts.Token, doneTimeout.Token);
                    var done = await slot.CompleteTcs.Task.WaitAsync(doneLinked.Token).ConfigureAwait(false);
                    if (!done.Success)
                    {
                        await CancelRemainingBatchAsync(viewer, batchId).ConfigureAwait(false);
                        break;
                    }
                    viewer.State.Batches.RecordOutgoingFileProgress(batchId, tid, fileSize, true, false);
                }
                else break;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                HostLog.Warn($"[Clipboard] Outbound clipboard file {prep.Entry.Name} failed: {ex.Message}");
                await CancelRemainingBatchAsync(viewer, batchId).ConfigureAwait(false);
                break;
            }
            finally
            {
                // The slot is always removed and disposed, so later replies for this transfer find
                // nothing and are ignored.
                viewer.State.OutboundFiles.TryRemove(tid, out _);
                slot.Dispose();
            }
        }

        // Clears the active ID only if it still names this batch, leaving a newer batch's ID
        // intact.
        Interlocked.CompareExchange(ref viewer.State.ActiveOutgoingBatchId, null, batchId);
    }

    /// <summary>
    /// The tracker cancels the batch and returns transfer IDs. For each one, the local slot's token
    /// is tripped if present and a fileCancel is sent, ignoring send errors.
    /// </summary>
    private static async Task CancelRemainingBatchAsync(HostClipboardViewerTarget viewer, string batchId)
    {
        var (remaining, _) = viewer.State.Batches.CancelBatch(batchId);
        foreach (var tid in remaining)
        {
            if (viewer.State.OutboundFiles.TryGetValue(tid, out var slot))
            {
                try { slot.Cts.Cancel(); } catch { }
            }
            try
            {
                await viewer.SendControlAsync("fileCancel", new JsonObject
                {
                    ["transferID"] = tid,
                    ["reason"] = ClipboardPayloadModel.ClipboardCancelReason,
                }).ConfigureAwait(false);
            }
            catch { }
        }
    }

    /// <summary>
    /// Check and set in one lock: returns false if the hash equals the last one (case-insensitive);
    /// otherwise it records the hash and returns true.
    /// </summary>
    private static bool TryClaimOutboundHash(string hash)
    {
        lock (SyncLock)
        {
            if (string.Equals(hash, _lastClipboardHash, StringComparison.OrdinalIgnoreCase)) return false;
            _lastClipboardHash = hash;
            return true;
        }
    }

    /// <summary>
    /// Empty hashes are ignored so they never replace a real one.
    /// </summary>
    private static void SetLastHash(string hash)
    {
        if (string.IsNullOrEmpty(hash)) return;
        lock (SyncLock) { _lastClipboardHash = hash; }
    }

    /// <summary>
    /// Read after our own clipboard write, so the poll treats that change as already seen; zero
    /// readings are not stored.
    /// </summary>
    private static void UpdateLastSequence()
    {
        var seq = UserSessionClipboardBridge.GetSequenceNumber();
        if (seq != 0) { lock (SyncLock) { _lastClipboardSeq = seq; } }
    }

    /// <summary>
    /// Best-effort recursive delete; any exception is ignored.
    /// </summary>
    private static void TryDeleteDirectorySafe(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch { }
    }
}
