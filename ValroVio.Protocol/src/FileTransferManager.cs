/*
 * Receives files offered by a peer and writes them under a download directory, or a clipboard
 * batch's staging directory, resuming from a hidden .part file when a matching one with its
 * .meta.json is found. Every offer, chunk, cancel, pause and delayed ACK runs as a delegate on one
 * unbounded channel, and a single worker awaits each delegate before the next, so the transfer
 * table and file streams are touched one step at a time. Each transfer runs from an offer that
 * opens the .part stream and hasher, through chunks that append bytes and send coalesced progress
 * ACKs, to finalization. Finalization checks the SHA-256, moves the file to a unique final name
 * and reports through the control-send delegate and the callbacks. When a storage policy is given,
 * directory and file work runs inside the policy's user context and ownership/ACLs are corrected
 * after creation.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace ValroVio.Protocol;

/// <summary>
/// 文件接收管理器（resume-first）：
/// 落盘到当前会话解析出的下载目录；断点续传以 .part 为事实来源，
/// .meta.json 仅用于加速；SHA-256 增量校验；
/// 所有 IO 操作通过 Channel 串行化（禁止并发写同一文件）。
/// ACK 按阈值/时序合并减少控制面压力。
/// </summary>
public sealed class FileTransferManager : IDisposable {
    /// <summary>
    /// 2 * 1024^3 = 2,147,483,648 bytes; an offer with a larger fileSize is rejected with the "2
    /// GiB" reason before any file is opened.
    /// </summary>
    public const long MaxFileSize = 2L * 1024 * 1024 * 1024; // 2 GB
    private readonly string _downloadRoot;
    private readonly IFileTransferStoragePolicy? _storagePolicy;
    /// <summary>
    /// Active transfers keyed by transferID (ordinal). An entry lives from an accepted offer until
    /// finalize, cancel, a chunk error or a pause removes and disposes it; an unknown ID makes
    /// chunks return null.
    /// </summary>
    private readonly Dictionary<string, IncomingTransfer> _incoming =
        new(StringComparer.Ordinal);
    /// <summary>
    /// batchId → staging directory plus the resolution used to enter the user context for it;
    /// filled by registration or by the offer fallback, emptied by release or batch cancel.
    /// </summary>
    private readonly Dictionary<string, (string StagingDir, TransferDirectoryResolution Resolution)> _clipboardStagingDirs =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _clipboardStagingDirs, which the session layer changes from its own threads while
    /// offers on the IO worker read and may add to it.
    /// </summary>
    private readonly object _clipboardStagingLock = new();

    // IO 串行队列
    private readonly Channel<Func<Task>> _ioChannel = Channel.CreateUnbounded<Func<Task>>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
    /// <summary>
    /// Cancelled only in Dispose, which ends the worker's ReadAllAsync loop even if items are still
    /// queued.
    /// </summary>
    private readonly CancellationTokenSource _workerCts = new();
    /// <summary>
    /// The single consumer of _ioChannel, started by the constructor.
    /// </summary>
    private readonly Task _workerTask;
    private bool _disposed;

    /// <summary>
    /// 有存储策略时按当前会话解析落盘根目录（不可用时返回空串）；
    /// 否则为构造时确定的目录。
    /// </summary>
    public string DownloadRoot {
        // Re-resolved on every read, so the value can change between reads as the policy's current
        // session changes.
        get {
            if (_storagePolicy is not null) {
                var res = _storagePolicy.ResolveCurrentDownloadRoot();
                if (!res.Allowed || string.IsNullOrWhiteSpace(res.DirectoryPath)) {
                    return string.Empty;
                }
                return res.DirectoryPath;
            }
            return _downloadRoot;
        }
    }

    /// <summary>
    /// 解析当前新任务应落盘的目标目录（按 Session ID 绑定）。
    /// </summary>
    public TransferDirectoryResolution ResolveCurrentTargetDirectory() {
        // Without a policy every target is allowed and points at the directory fixed at
        // construction.
        return _storagePolicy?.ResolveCurrentDownloadRoot()
               ?? TransferDirectoryResolution.Allow(_downloadRoot);
    }

    /// <summary>由会话层注入：发送控制消息（fileAccept / fileProgress / fileComplete）。</summary>
    public Func<string, JsonObject, Task>? OnSendControlAsync { get; set; }
    /// <summary>
    /// 普通文件接收进度/完成回调：(transferId, ReceivedBytes, TotalSize, CompletePayload?)。
    /// 剪贴板批次文件（带 clipboardTransferID）不会触发本回调。
    /// </summary>
    public Action<string, long, long, JsonObject?>? OnIncomingUpdated { get; set; }

    // ─── 剪贴板批次文件事件（IO 线程外回调） ───

    /// <summary>单个剪贴板批次文件校验通过并落盘暂存目录。</summary>
    public Action<string, string, string, string?, string, string>? OnClipboardFileReceived { get; set; }

    /// <summary>剪贴板批次文件接收进度。(batchId, fileTransferId, received, total)</summary>
    public Action<string, string, long, long>? OnClipboardFileProgress { get; set; }

    /// <summary>单个剪贴板批次文件接收失败。</summary>
    public Action<string, string, string>? OnClipboardFileFailed { get; set; }

    /// <summary>
    /// 会话层注册当前连接的剪贴板暂存目录。
    /// 若 batchId 已存在则覆盖（同 batchId 幂等）。
    /// resolution 同时记录落盘 Token，用于跨 IO 线程 / 清理时切换用户上下文。
    /// </summary>
    public void RegisterClipboardStagingDirectory(string batchId, string stagingDir,
        TransferDirectoryResolution? resolution = null) {
        // Blank input is ignored rather than stored, so a later offer for that batch falls back to
        // creating its own staging directory.
        if (string.IsNullOrWhiteSpace(batchId) || string.IsNullOrWhiteSpace(stagingDir)) return;
        // Without an explicit resolution the staging dir itself becomes the allowed root, e.g. for
        // local use without a policy.
        var res = resolution ?? TransferDirectoryResolution.Allow(stagingDir);
        lock (_clipboardStagingLock) {
            _clipboardStagingDirs[batchId] = (stagingDir, res);
        }
    }

    /// <summary>
    /// 暂存批次处理完成后取消登记（不删磁盘）。
    /// </summary>
    public void ReleaseClipboardStagingRegistration(string batchId) {
        // Only the in-memory mapping is removed; files already written stay, and a later offer for
        // the same batch would create a fresh mapping through the fallback.
        if (string.IsNullOrWhiteSpace(batchId)) return;
        lock (_clipboardStagingLock) {
            _clipboardStagingDirs.Remove(batchId);
        }
    }

    /// <summary>取消并清理属于指定剪贴板批次的所有接收中传输。</summary>
    public void CancelClipboardBatch(string batchId, bool deleteStagingDirectory = true) {
        // The returned task is discarded, so the caller does not wait for the cleanup to finish.
        if (string.IsNullOrWhiteSpace(batchId)) return;
        _ = CancelClipboardBatchAsync(batchId, deleteStagingDirectory);
    }

    /// <summary>
    /// Queues the cleanup behind any pending chunks of the batch, so none of them is written after
    /// the batch's entries are removed; the task completes once the cleanup has run.
    /// </summary>
    public Task CancelClipboardBatchAsync(string batchId, bool deleteStagingDirectory = true) {
        if (string.IsNullOrWhiteSpace(batchId)) return Task.CompletedTask;
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // On an unbounded channel TryWrite fails only after the writer has been completed
        // (Dispose), and then the cleanup runs inline on the caller's thread instead.
        if (!_ioChannel.Writer.TryWrite(() => {
            try {
                CancelClipboardBatchCore(batchId, deleteStagingDirectory);
            } finally {
                tcs.TrySetResult();
            }
            return Task.CompletedTask;
        })) {
            CancelClipboardBatchCore(batchId, deleteStagingDirectory);
            tcs.TrySetResult();
        }
        return tcs.Task;
    }

    /// <summary>
    /// With a policy the download root is resolved per offer; otherwise the given directory or
    /// UserProfile/Downloads/ValroVio is created up front.
    /// </summary>
    public FileTransferManager(string? downloadRoot = null, IFileTransferStoragePolicy? storagePolicy = null) {
        _storagePolicy = storagePolicy;
        // 有 storagePolicy 时落盘根在运行时解析（按会话 Token）；构造目录仅作兜底
        if (storagePolicy is not null) {
            _downloadRoot = string.Empty;
        } else {
            _downloadRoot = downloadRoot ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads", "ValroVio");
            // Created here so offers without a policy find the root in place.
            Directory.CreateDirectory(_downloadRoot);
        }
        // The worker starts immediately; work queued before the first offer is processed in order.
        _workerTask = Task.Run(RunIoWorkerAsync);
    }

    /// <summary>
    /// 传输恢复主键：以内容哈希前缀为基础，辅以文件名 SHA256 前 8 位防止碰撞。
    /// 格式: sspart-{hash16}-{nameHash8}
    /// </summary>
    public static string ComputeResumeKey(string sha256Hex, string fileName) {
        // 截取 SHA256 前 16 位（64 bit）
        var hashPrefix = (sha256Hex ?? string.Empty).Trim().ToLowerInvariant();
        // E.g. "ABCDEF0123456789AA..." becomes "abcdef0123456789"; shorter or empty hashes are
        // kept whole, so an empty hash gives "sspart--" followed by the name suffix.
        if (hashPrefix.Length >= 16) hashPrefix = hashPrefix[..16];

        // 文件名 SHA256 前 8 位（32 bit）防碰撞
        var nameHash = CryptoSession.Sha256Hex(Encoding.UTF8.GetBytes(fileName));
        // The 8-character name suffix separates two files with the same content prefix but
        // different names into different .part files.
        var nameSuffix = nameHash.Length >= 8 ? nameHash[..8] : nameHash;

        // The key is the same for the same content hash and name across offers, which is what lets
        // a later offer find the earlier .part/.meta.json pair.
        return $"sspart-{hashPrefix}-{nameSuffix}";
    }

    // ─── 外部入队 API（ControlSession 调用）───

    public void EnqueueOffer(JsonObject offer) {
        // The queued delegate reads its own deep copy, so later changes to the caller's object
        // cannot alter what is processed.
        var copy = (JsonObject)offer.DeepClone();
        // The TryWrite result is not checked; after Dispose completes the channel the offer is not
        // processed and no fileAccept is sent.
        _ioChannel.Writer.TryWrite(async () => {
            var resp = HandleOfferCore(copy, out var immediateComplete, out var tid,
                out var resumeOff, out var totalSize, out var clipBatchId);
            // fileAccept is awaited first so the peer sees the accept before any fileComplete
            // produced for an empty or already complete file.
            if (OnSendControlAsync is not null) await OnSendControlAsync("fileAccept", resp).ConfigureAwait(false);
            // An empty transferID means the offer was invalid, so no progress callback fires; for
            // clipboard files only the clipboard callback fires, otherwise the general one with
            // the immediate completion payload.
            if (!string.IsNullOrEmpty(tid)) {
                if (!string.IsNullOrEmpty(clipBatchId)) {
                    OnClipboardFileProgress?.Invoke(clipBatchId, tid, resumeOff, totalSize);
                } else {
                    OnIncomingUpdated?.Invoke(tid, resumeOff, totalSize, immediateComplete);
                }
            }
            // Non-null only when the offer finalized at once: a zero-byte file or a resume offset
            // already at the full size.
            if (immediateComplete is not null && OnSendControlAsync is not null)
                await OnSendControlAsync("fileComplete", immediateComplete).ConfigureAwait(false);
        });
    }

    public void EnqueueChunk(JsonObject chunk) {
        // Deep copy for the same reason as in EnqueueOffer; the base64 data stays in the copy
        // until the delegate runs.
        var copy = (JsonObject)chunk.DeepClone();
        _ioChannel.Writer.TryWrite(async () => {
            // scheduleDelayedAck is true only here, so timer-based ACKs exist only on the queued
            // path.
            var res = HandleChunkCore(copy, scheduleDelayedAck: true,
                out var clipBatchId);
            // Null means no transfer with this ID is active (finished, cancelled or never
            // offered); the chunk is dropped without a reply.
            if (res is null) return;
            // Re-read from the copy because HandleChunkCore exposes only the result, not the ID.
            var tid = copy["transferID"]?.GetValue<string>() ?? string.Empty;
            if (res.ProgressPayload is not null && OnSendControlAsync is not null)
                await OnSendControlAsync("fileProgress", res.ProgressPayload).ConfigureAwait(false);
            // A failed or completed transfer still reports its final counts once through exactly
            // one of the two callbacks.
            if (!string.IsNullOrEmpty(clipBatchId)) {
                OnClipboardFileProgress?.Invoke(clipBatchId, tid, res.ReceivedBytes,
                    res.TotalBytes);
            } else {
                OnIncomingUpdated?.Invoke(tid, res.ReceivedBytes, res.TotalBytes,
                    res.CompletePayload);
            }
            // Sent after the progress message, so a final ACK and the completion arrive in that
            // order.
            if (res.CompletePayload is not null && OnSendControlAsync is not null)
                await OnSendControlAsync("fileComplete", res.CompletePayload).ConfigureAwait(false);
        });
    }

    public void EnqueueCancel(string transferId, bool preservePartialForResume = false) {
        // Runs in queue order, so chunks queued before the cancel are still written first.
        _ioChannel.Writer.TryWrite(() => {
            CancelCore(transferId, preservePartialForResume);
            return Task.CompletedTask;
        });
    }

    /// <summary>在断开 RDP 会话前排入 IO 线程同步落盘，等待完成后返回。</summary>
    public Task PauseAllForReconnectAsync() {
        // RunContinuationsAsynchronously keeps the awaiting caller's continuation off the IO
        // worker, so it cannot delay the next queued item.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Completes after every active transfer has been checkpointed and closed; their
        // .part/.meta.json files stay for a later offer to resume.
        if (!_ioChannel.Writer.TryWrite(() => {
            try {
                PauseAllForReconnectCore();
            } finally {
                tcs.TrySetResult();
            }
            return Task.CompletedTask;
        })) {
            // If the channel is already completed nothing is flushed here; the task completes at
            // once so callers do not hang.
            tcs.TrySetResult();
        }
        return tcs.Task;
    }

    /// <summary>兼容阻塞调用（最多等 2 秒）。新代码请用 <see cref="PauseAllForReconnectAsync" />。</summary>
    public void PauseAllForReconnect() {
        // Exceptions from the wait are swallowed; after 2 seconds the method returns even if the
        // pause has not run yet.
        try {
            // Dispose relies on this to checkpoint transfers before the channel is closed.
            PauseAllForReconnectAsync().Wait(TimeSpan.FromSeconds(2));
        } catch {
            // 忽略
        }
    }

    // ─── 同步 API（单测/兼容；内部仍走 Core）───

    public JsonObject HandleOffer(JsonObject offer) {
        // Runs on the caller's thread instead of the IO worker, so it must not be mixed with the
        // queued API on the same instance.
        return HandleOfferCore(offer, out _, out _, out _, out _, out _);
    }

    /// <summary>
    /// Returns only the completion payload, so progress ACKs are not visible here.
    /// </summary>
    public JsonObject? HandleChunk(JsonObject chunk) {
        // 同步路径（主要用于单测）：不启用延迟 ACK
        return HandleChunkCore(chunk, scheduleDelayedAck: false,
            out _)?.CompletePayload;
    }

    /// <summary>
    /// 细化 API：返回结果包含累计进度、可选 fileProgress 与最终 fileComplete。
    /// 供测试验证 VPN 模式下不会过度发送 ACK。
    /// </summary>
    public FileChunkProcessResult? HandleChunkDetailed(JsonObject chunk) {
        // Lets callers inspect whether a progress payload was produced per chunk, without timer
        // ACKs interfering.
        return HandleChunkCore(chunk, scheduleDelayedAck: false, out _);
    }

    // ─── 内部核心逻辑 ───

    private JsonObject HandleOfferCore(JsonObject offer, out JsonObject? immediateComplete,
        out string transferId, out long acceptedResumeOffset, out long totalSizeOut,
        out string? clipboardTransferIdOut) {
        // The out values are set first so every early return hands the caller defined values.
        immediateComplete = null;
        // A missing transferID becomes empty, which the validation below rejects.
        transferId = offer["transferID"]?.GetValue<string>() ?? string.Empty;
        acceptedResumeOffset = 0;
        // A missing fileSize reads as 0, which is valid and leads to an immediate empty-file
        // completion.
        totalSizeOut = offer["fileSize"]?.GetValue<long>() ?? 0;
        // 剪贴板批次文件：可选字段，老对端省略时保持普通文件行为。
        var clipboardTransferIdRaw = offer["clipboardTransferID"]?.GetValue<string>();
        // Blank clipboardTransferID values are treated as absent, so such offers take the ordinary
        // download path.
        clipboardTransferIdOut = string.IsNullOrWhiteSpace(clipboardTransferIdRaw)
            ? null
            : clipboardTransferIdRaw.Trim();
        // Reduced to a single name component before it is used in any path.
        var fileName = SanitizePathComponent(offer["fileName"]?.GetValue<string>());
        // 相对路径用于剪贴板批次内部的子目录布局（PATH_TRAVERSAL 防护）
        var relativePath = SanitizeRelativePath(offer["relativePath"]?.GetValue<string>());
        // Kept separate from totalSizeOut because the out parameter cannot be read inside the
        // lambda below.
        var totalSize = totalSizeOut;
        // Normalized to lower case so the metadata comparison and the resume key match regardless
        // of the sender's casing.
        var expectedSha = (offer["sha256Hex"]?.GetValue<string>() ?? string.Empty)
            .Trim().ToLowerInvariant();
        // Defaults to false: without this flag no progress ACKs are produced for chunks, only the
        // final completion.
        var supportsFlowControl = offer["supportsFlowControl"]?.GetValue<bool>() ?? false;

        // Rejected offers reply with accepted=false and resumeOffset 0 and create no transfer
        // state.
        if (string.IsNullOrEmpty(transferId) || totalSize < 0 || totalSize > MaxFileSize) {
            return new JsonObject {
                ["transferID"] = transferId,
                ["accepted"] = false,
                ["resumeOffset"] = 0L,
                ["reason"] = totalSize > MaxFileSize ? "file exceeds 2 GiB limit" : "invalid offer",
                ["supportsFlowControl"] = true
            };
        }

        // 如果已有同 ID 传输在进行，先释放
        if (_incoming.Remove(transferId, out var old)) {
            // A repeated offer for the same ID checkpoints the old .part first, so the new offer
            // can resume from it when the key matches.
            FlushAndPersistMetadata(old);
            old.Dispose();
        }

        // 落盘目录按 Session ID 解析（兼容本地测试 Allow(_downloadRoot)）
        var fileResolution = ResolveCurrentTargetDirectory();
        // A disallowed target, e.g. no user session for the policy to resolve, is reported with
        // the policy's reason or a fixed message.
        if (!fileResolution.Allowed || string.IsNullOrWhiteSpace(fileResolution.DirectoryPath)) {
            return new JsonObject {
                ["transferID"] = transferId,
                ["accepted"] = false,
                ["resumeOffset"] = 0L,
                ["reason"] = fileResolution.RejectionReason ?? "对方电脑未登录用户，无法接收文件",
                ["supportsFlowControl"] = true
            };
        }

        try {
            try {
                // Migration errors are swallowed so they never block the offer.
                _storagePolicy?.TryMigrateLegacySystemProfileFiles(fileResolution);
            } catch {
                // 历史 SYSTEM 落盘迁移失败不阻断接收
            }

            // 批次内文件落入暂存目录（而非单个 Downloads）；无 relativePath 时直接放暂存目录
            string baseDir;
            // Clipboard files go into the batch's staging directory; others go straight into the
            // resolved download directory.
            if (!string.IsNullOrEmpty(clipboardTransferIdOut)) {
                // Lookup and fallback registration share one lock, so two offers of the same batch
                // cannot create two different staging dirs.
                lock (_clipboardStagingLock) {
                    if (_clipboardStagingDirs.TryGetValue(clipboardTransferIdOut,
                            out var stagingInfo)
                        && !string.IsNullOrWhiteSpace(stagingInfo.StagingDir)) {
                        // The registered resolution replaces the session one only if it is
                        // allowed, so all later file work uses the batch's user context.
                        baseDir = stagingInfo.StagingDir;
                        if (stagingInfo.Resolution.Allowed) {
                            fileResolution = stagingInfo.Resolution;
                        }
                    } else {
                        // 兜底：登记缺失时按 batchId 即时建暂存目录，避免因时序落到 Downloads
                        baseDir = ClipboardPayloadModel.MakeStagingBatchDirectory(
                            ClipboardPayloadModel.GetStagingRoot(fileResolution.DirectoryPath!),
                            clipboardTransferIdOut);
                        // Registered immediately so later files of the same batch land in the same
                        // directory.
                        _clipboardStagingDirs[clipboardTransferIdOut] = (baseDir, fileResolution);
                    }
                }
            } else {
                // Non-null here because the Allowed/blank check above returned early otherwise.
                baseDir = fileResolution.DirectoryPath!;
            }
            // The sanitized relative path recreates the sender's subfolders, e.g. "docs/a.txt"
            // with relativePath "docs" under the batch dir.
            var targetDir = string.IsNullOrEmpty(relativePath) ? baseDir : Path.Combine(baseDir, relativePath);

            // The same content hash and name give the same key on a later offer, which is what
            // resume looks for.
            var partKey = ComputeResumeKey(expectedSha, fileName);
            // The leading dot gives hidden-style names, e.g. ".sspart-<hash16>-<name8>.part".
            var partPath = Path.Combine(targetDir, "." + partKey + ".part");
            // Holds the acked offset; the .part length is checked against it before resuming.
            var metaPath = Path.Combine(targetDir, "." + partKey + ".meta.json");

            // 所有目录创建与文件操作都必须在目标用户 token 下进行，
            // 确保目录/文件的创建者是目标用户而非 SYSTEM；无 storagePolicy 时直接执行。
            T RunInTargetContext<T>(Func<T> fn) {
                // Without a policy the work runs directly on the IO worker's identity.
                return _storagePolicy is null
                    ? fn()
                    : _storagePolicy.ExecuteWithUserContext(fileResolution, fn);
            }

            (string FinalPath, long ResumeFrom, IncrementalHash Hasher, FileStream Stream) setup =
                RunInTargetContext(() => {
                    // Creates any missing intermediate directories before the ACL walk below
                    // corrects them.
                    Directory.CreateDirectory(targetDir);
                    // Walks from the session root down to targetDir so every level has the user's
                    // ownership.
                    EnsureDirectoryHierarchyAcl(fileResolution.DirectoryPath!, targetDir,
                        fileResolution);
                    // Chosen at offer time; FinalizeIncoming picks another name if this one is
                    // taken by then.
                    var fp = UniqueDestinationPath(targetDir, fileName);
                    // Stays 0 unless every resume condition below holds, in which case the .part
                    // is truncated by FileMode.Create.
                    long resumeFrom = 0;
                    // A fresh hasher; on resume it is fed the kept prefix so the final hash covers
                    // the whole file.
                    var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

                    // Resume needs an expected hash plus both files; without a hash the offer
                    // always starts from zero.
                    if (!string.IsNullOrEmpty(expectedSha)
                        && File.Exists(partPath) && File.Exists(metaPath)) {
                        // Unreadable or invalid JSON yields null, which means a fresh start.
                        var meta = TryReadMetadata(metaPath);
                        // Metadata for a different hash or size is ignored and the .part is
                        // overwritten.
                        if (meta is not null
                            && string.Equals(meta.expectedSHA256?.Trim(), expectedSha,
                                StringComparison.OrdinalIgnoreCase)
                            && meta.fileSize == totalSize) {
                            // The on-disk length can exceed the acked offset if bytes were written
                            // after the last checkpoint.
                            var actualLen = new FileInfo(partPath).Length;
                            // Metadata without ackedOffset trusts the .part length.
                            var ackedRaw = meta.ackedOffset ?? actualLen;
                            // Never resumes past what is on disk; a negative ackedOffset also
                            // falls back to the file length.
                            var ackedLen = ackedRaw >= 0
                                ? Math.Min(ackedRaw, actualLen)
                                : actualLen;
                            // E.g. acked 1,000,000, part 1,200,000, size 5,000,000: the .part is
                            // cut to 1,000,000 and the reply asks the peer to send from there.
                            if (ackedLen > 0 && ackedLen <= totalSize) {
                                // Drops bytes past the checkpoint so data and hash restart exactly
                                // at the acked offset.
                                if (actualLen > ackedLen) {
                                    using var trunc = new FileStream(partPath,
                                        FileMode.Open, FileAccess.Write, FileShare.Read);
                                    trunc.SetLength(ackedLen);
                                }
                                // Re-reads the kept prefix into the hasher; this costs a read of
                                // up to the whole kept part on each resume.
                                FeedPrefixIntoHasher(partPath, ackedLen, hasher);
                                // Also becomes ReceivedBytes, so the first chunk accepted must
                                // carry this offset.
                                resumeFrom = ackedLen;
                            }
                        }
                    }

                    // FileMode.Create truncates any stale .part when not resuming; FileShare.Read
                    // allows readers but no other writers.
                    var stream = new FileStream(partPath,
                        resumeFrom > 0 ? FileMode.Open : FileMode.Create,
                        FileAccess.Write, FileShare.Read, 131072, FileOptions.SequentialScan);
                    // Positions at the acked offset, which after the truncation above is also the
                    // file end.
                    if (resumeFrom > 0) stream.Seek(resumeFrom, SeekOrigin.Begin);
                    // The tuple carries everything created inside the user context back out of the
                    // lambda.
                    return (fp, resumeFrom, hasher, stream);
                });

            // All ACK and checkpoint markers start at the resume offset, so the first ACK counts
            // only newly received bytes.
            var inc = new IncomingTransfer {
                TransferID = transferId,
                FileName = fileName,
                RelativePath = relativePath,
                ClipboardTransferId = clipboardTransferIdOut,
                FinalPath = setup.FinalPath,
                PartPath = partPath,
                MetaPath = metaPath,
                ExpectedSha256 = expectedSha,
                TargetResolution = fileResolution,
                TotalSize = totalSize,
                PeerSupportsFlowControl = supportsFlowControl,
                Stream = setup.Stream,
                Hasher = setup.Hasher,
                ReceivedBytes = setup.ResumeFrom,
                ResumedFromOffset = setup.ResumeFrom,
                LastAckedOffset = setup.ResumeFrom,
                LastAckTickMs = Environment.TickCount64,
                LastPersistedMetaOffset = setup.ResumeFrom
            };
            // Written immediately so a crash before the first checkpoint still leaves metadata
            // matching the new transfer.
            WriteMetadataAtomic(inc);

            // Registered before a possible immediate finalize, which looks the transfer up by ID.
            _incoming[transferId] = inc;
            // Reported to EnqueueOffer for the initial progress callback.
            acceptedResumeOffset = setup.ResumeFrom;

            // The reply always advertises supportsFlowControl=true, independent of what the peer
            // sent.
            var resp = new JsonObject {
                ["transferID"] = transferId,
                ["accepted"] = true,
                ["resumeOffset"] = setup.ResumeFrom,
                ["supportsFlowControl"] = true
            };

            // E.g. a 0-byte file, or a resume at 5,000,000 of 5,000,000: no chunks will follow, so
            // finalize now.
            if (totalSize == 0 || setup.ResumeFrom >= totalSize) {
                immediateComplete = FinalizeIncoming(transferId);
            }
            // The accept is returned even if the immediate finalize failed; that failure travels
            // in immediateComplete.
            return resp;
        } catch (Exception ex) {
            // Any setup error (directory, ACL, file open, metadata write) rejects the offer with
            // the exception message.
            return new JsonObject {
                ["transferID"] = transferId,
                ["accepted"] = false,
                ["resumeOffset"] = 0L,
                ["reason"] = ex.Message,
                ["supportsFlowControl"] = true
            };
        }
    }

    /// <summary>
    /// Returns null only for an unknown transfer; otherwise a result with counts and optional
    /// progress/completion payloads.
    /// </summary>
    private FileChunkProcessResult? HandleChunkCore(JsonObject chunk, bool scheduleDelayedAck,
        out string? clipboardTransferId) {
        // Set before any return so the caller can route callbacks even for a failure.
        clipboardTransferId = null;
        // Looked up fresh on each chunk, so chunks arriving after finalize or cancel are ignored.
        var transferId = chunk["transferID"]?.GetValue<string>() ?? string.Empty;
        if (!_incoming.TryGetValue(transferId, out var inc)) return null;
        clipboardTransferId = inc.ClipboardTransferId;

        // Missing fields default to offset 0, no data and isLast=false.
        var offset = chunk["offset"]?.GetValue<long>() ?? 0;
        var dataB64 = chunk["data"]?.GetValue<string>() ?? string.Empty;
        var isLast = chunk["isLast"]?.GetValue<bool>() ?? false;

        try {
            // Invalid base64 throws and goes to the catch below, which ends the transfer.
            var bytes = string.IsNullOrEmpty(dataB64) ? [] : Convert.FromBase64String(dataB64);
            if (bytes.Length > 0) {
                // Only the exact next offset is written; a chunk with a lower offset (a resend of
                // received data) is skipped without error and processing continues.
                if (offset == inc.ReceivedBytes) {
                    inc.Stream.Write(bytes, 0, bytes.Length);
                    inc.Hasher.AppendData(bytes);
                    // ReceivedBytes is both the write position and the next expected offset.
                    inc.ReceivedBytes += bytes.Length;
                } else if (offset > inc.ReceivedBytes) {
                    // A gap ends the transfer but checkpoints first, so the .part can resume from
                    // ReceivedBytes on a new offer.
                    FlushAndPersistMetadata(inc);
                    // Removed before the completion payload is built, so later chunks for this ID
                    // return null.
                    _incoming.Remove(transferId);
                    inc.Dispose();
                    // E.g. expecting 65,536 but receiving 131,072 gives "chunk offset gap (131072
                    // > 65536)".
                    var gapError = $"chunk offset gap ({offset} > {inc.ReceivedBytes})";
                    if (!string.IsNullOrEmpty(inc.ClipboardTransferId)) {
                        OnClipboardFileFailed?.Invoke(inc.ClipboardTransferId!,
                            transferId, gapError);
                    }
                    // The failure goes back in the completion slot, so the caller sends it as
                    // fileComplete with success=false.
                    var gapErrPayload = new JsonObject {
                        ["transferID"] = transferId,
                        ["success"] = false,
                        ["error"] = gapError
                    };
                    // No progress payload is sent for a failed transfer.
                    return new FileChunkProcessResult(null, gapErrPayload,
                        inc.ReceivedBytes, inc.TotalSize);
                }
            }

            // ── 进度 ACK 合并策略（VPN/Tailscale 高 RTT 友好）──
            JsonObject? progressPayload = null;
            // TickCount64 is monotonic, so wall-clock changes do not affect the timing.
            var now = Environment.TickCount64;
            // Bytes received since the last progress ACK; 0 for a skipped duplicate chunk.
            var bytesSinceAck = inc.ReceivedBytes - inc.LastAckedOffset;

            // An ACK is due when the byte threshold is reached or when any unacked bytes have
            // waited the ACK interval; peers without flow control never get one.
            var shouldAckNow = inc.PeerSupportsFlowControl && (
                bytesSinceAck >= FileTransferFlowController.AckByteInterval
                || (bytesSinceAck > 0
                    && now - inc.LastAckTickMs >= FileTransferFlowController.AckTimeIntervalMs));

            // An immediate ACK supersedes any pending timer, which is cancelled so it cannot send
            // a second ACK.
            if (shouldAckNow) {
                // Cancelling also clears AckDelayCts, which lets the next chunk schedule a new
                // timer.
                inc.CancelAckTimer();
                // Data is flushed to disk and the metadata updated before the ACK is built, so an
                // acked offset is durable.
                SyncAndPersistCheckpoint(inc);
                inc.LastAckedOffset = inc.ReceivedBytes;
                inc.LastAckTickMs = now;
                // The ackOffset equals the durable checkpoint just written.
                progressPayload = BuildProgressPayload(transferId, inc.ReceivedBytes);
            } else if (scheduleDelayedAck && inc.PeerSupportsFlowControl
                       && bytesSinceAck > 0 && !isLast
                       && inc.ReceivedBytes < inc.TotalSize
                       && inc.AckDelayCts is null) {
                // At most one timer per transfer is pending; the last chunk and a full file skip
                // it because finalization follows.
                ScheduleDelayedAck(inc);
            }

            // 完成校验
            JsonObject? completePayload = null;
            // isLast finalizes even if fewer bytes than TotalSize arrived; the hash check then
            // decides success.
            if (isLast || inc.ReceivedBytes >= inc.TotalSize) {
                completePayload = FinalizeIncoming(transferId);
            }

            // The counts are read after a possible finalize; they stay valid because the object is
            // still referenced.
            return new FileChunkProcessResult(progressPayload, completePayload,
                inc.ReceivedBytes, inc.TotalSize);
        } catch (Exception ex) {
            // Any write, decode or finalize error checkpoints what was written, so a later offer
            // can resume from it.
            FlushAndPersistMetadata(inc);
            _incoming.Remove(transferId);
            inc.Dispose();
            if (!string.IsNullOrEmpty(inc.ClipboardTransferId)) {
                OnClipboardFileFailed?.Invoke(inc.ClipboardTransferId!, transferId, ex.Message);
            }
            var ioErrPayload = new JsonObject {
                ["transferID"] = transferId,
                ["success"] = false,
                ["error"] = ex.Message
            };
            return new FileChunkProcessResult(null, ioErrPayload,
                inc.ReceivedBytes, inc.TotalSize);
        }
    }

    /// <summary>
    /// Sends the progress ACK for a burst of data that never reached the byte threshold, once the
    /// ACK interval has passed without newer ACKs.
    /// </summary>
    private void ScheduleDelayedAck(IncomingTransfer inc) {
        // This instance identifies the timer; the queued check below compares it by reference.
        var cts = new CancellationTokenSource();
        // Stored on the transfer so a threshold ACK, finalize or dispose can cancel it.
        inc.AckDelayCts = cts;
        var tid = inc.TransferID;
        // The wait runs on the thread pool; only the ACK work itself is queued back to the IO
        // worker.
        _ = Task.Run(async () => {
            try {
                // Cancellation throws here, ending the wait without queuing anything.
                await Task.Delay(FileTransferFlowController.AckTimeIntervalMs, cts.Token)
                    .ConfigureAwait(false);
                // 延迟到期后仍未被同步阈值 ACK 取消 → 需要发送
                _ioChannel.Writer.TryWrite(async () => {
                    // Drops the ACK if the transfer is gone or a newer timer replaced this one,
                    // e.g. after a threshold ACK and a new burst.
                    if (!_incoming.TryGetValue(tid, out var curInc)
                        || !ReferenceEquals(curInc.AckDelayCts, cts)) return;

                    // Clears this timer so the next chunk may schedule another.
                    curInc.CancelAckTimer();
                    // Nothing new arrived since the last ACK, so nothing is sent.
                    if (curInc.ReceivedBytes <= curInc.LastAckedOffset) return;

                    // Same order as the threshold ACK: durable data and metadata first, then the
                    // ACK.
                    SyncAndPersistCheckpoint(curInc);
                    curInc.LastAckedOffset = curInc.ReceivedBytes;
                    curInc.LastAckTickMs = Environment.TickCount64;

                    // Sent from the IO worker itself, so no other queued item runs until the send
                    // completes.
                    if (OnSendControlAsync is not null) {
                        await OnSendControlAsync("fileProgress",
                            BuildProgressPayload(tid, curInc.ReceivedBytes))
                            .ConfigureAwait(false);
                    }
                });
            } catch (OperationCanceledException) {
                // 正常取消路径（同步阈值 ACK 已取消）
            }
        });
    }

    /// <summary>
    /// Ends a transfer: removes it, finalizes the hash, verifies it and moves the .part to its
    /// final name; null means the ID was not active.
    /// </summary>
    private JsonObject? FinalizeIncoming(string transferId) {
        // Removing first means a second finalize for the same ID returns null.
        if (!_incoming.Remove(transferId, out var inc)) return null;
        // A pending delayed ACK must not fire for a transfer that no longer exists.
        inc.CancelAckTimer();

        string actualSha;
        try {
            // Flush(true) forces the data to disk before the file is moved.
            inc.Stream.Flush(true);
            // Hex of the full content hash, lower-cased to match the normalized expected value.
            actualSha = Convert.ToHexString(inc.Hasher.GetHashAndReset()).ToLowerInvariant();
        } finally {
            inc.Dispose();
        }

        // Verification happens only when the offer carried a hash; otherwise any content is
        // accepted.
        if (!string.IsNullOrEmpty(inc.ExpectedSha256)
            && !actualSha.Equals(inc.ExpectedSha256, StringComparison.OrdinalIgnoreCase)) {
            // A mismatching .part is deleted with its metadata, so a later offer starts from zero.
            TryDeleteFile(inc.PartPath);
            TryDeleteFile(inc.MetaPath);
            // 剪贴板批次文件：失败通知 Coordinator
            if (!string.IsNullOrEmpty(inc.ClipboardTransferId)) {
                OnClipboardFileFailed?.Invoke(inc.ClipboardTransferId!, transferId,
                    "SHA-256 verification failed");
            }
            // The computed hash is returned even on failure for the peer to compare.
            return new JsonObject {
                ["transferID"] = transferId,
                ["success"] = false,
                ["sha256Hex"] = actualSha,
                ["error"] = "SHA-256 verification failed"
            };
        }

        // Move and ownership fixes can throw; the catch turns that into a failure payload.
        try {
            string destPath;
            // With a policy the move runs in the target user's context so the final file is
            // created by that user.
            if (_storagePolicy is not null) {
                // The name check is repeated inside the context because a file may have appeared
                // at FinalPath since the offer.
                destPath = _storagePolicy.ExecuteWithUserContext(inc.TargetResolution, () => {
                    // Fallbacks for the directory: FinalPath's directory, then the resolution
                    // root, then the constructor root.
                    var fp = File.Exists(inc.FinalPath)
                        ? UniqueDestinationPath(Path.GetDirectoryName(inc.FinalPath)
                            ?? inc.TargetResolution.DirectoryPath
                            ?? _downloadRoot, inc.FileName)
                        : inc.FinalPath;
                    // File.Move without overwrite fails if the chosen name was taken meanwhile,
                    // which ends in the catch.
                    File.Move(inc.PartPath, fp);
                    TryDeleteFile(inc.MetaPath);
                    return fp;
                });
            } else {
                // Same rename and cleanup as the policy branch but on the worker's own identity.
                destPath = MoveAndCleanupLocal(inc, _downloadRoot);
            }

            // 修正目标文件 owner / ACL
            _storagePolicy?.EnsureUserOwnershipAndAcl(destPath, inc.TargetResolution);

            // 剪贴板批次文件：通知 Coordinator
            if (!string.IsNullOrEmpty(inc.ClipboardTransferId)) {
                // Separators are normalized to '/' for the callback, e.g. "docs\\img" becomes
                // "docs/img".
                var normalizedRelativePath = string.IsNullOrEmpty(inc.RelativePath)
                    ? null
                    : inc.RelativePath.Replace('\\', '/');
                // Reports the saved path and hash for the batch; the other callback is not
                // involved for clipboard files.
                OnClipboardFileReceived?.Invoke(inc.ClipboardTransferId!, transferId,
                    inc.FileName, normalizedRelativePath, destPath, actualSha);
            }

            // savedPath reports where the file was actually put, which may differ from the name
            // chosen at offer time.
            return new JsonObject {
                ["transferID"] = transferId,
                ["success"] = true,
                ["sha256Hex"] = actualSha,
                ["savedPath"] = destPath
            };
        } catch (Exception ex) {
            // After a failed move the .part is deleted, so the received data is not kept for
            // resume.
            TryDeleteFile(inc.PartPath);
            TryDeleteFile(inc.MetaPath);
            if (!string.IsNullOrEmpty(inc.ClipboardTransferId)) {
                OnClipboardFileFailed?.Invoke(inc.ClipboardTransferId!, transferId, ex.Message);
            }
            return new JsonObject {
                ["transferID"] = transferId,
                ["success"] = false,
                ["sha256Hex"] = actualSha,
                ["error"] = ex.Message
            };
        }
    }

    /// <summary>
    /// Ends one transfer either keeping the partial data for resume or deleting it and reporting a
    /// cancel.
    /// </summary>
    private void CancelCore(string transferId, bool preservePartialForResume) {
        // Unknown or already finished IDs are ignored.
        if (!_incoming.Remove(transferId, out var inc)) return;
        // Resume-preserving cancel writes a checkpoint and sends no failure callback.
        if (preservePartialForResume) {
            FlushAndPersistMetadata(inc);
            inc.Dispose();
            return;
        }
        // The stream is closed before the delete so the .part is not held open.
        inc.Dispose();
        // Without preservation both files go, so a later offer starts from zero.
        TryDeleteFile(inc.PartPath);
        TryDeleteFile(inc.MetaPath);
        // 剪贴板批次文件：取消通知
        if (!string.IsNullOrEmpty(inc.ClipboardTransferId)) {
            OnClipboardFileFailed?.Invoke(inc.ClipboardTransferId!, transferId, "cancelled");
        }
    }

    /// <summary>
    /// Removes every active transfer of a batch and optionally its staging directory, without
    /// per-file failure callbacks.
    /// </summary>
    private void CancelClipboardBatchCore(string batchId, bool deleteStagingDirectory) {
        // The IDs are collected into a list first because entries are removed while iterating.
        var ids = _incoming
            .Where(kv => string.Equals(kv.Value.ClipboardTransferId, batchId, StringComparison.Ordinal))
            .Select(kv => kv.Key)
            .ToList();
        // Each matching transfer loses its .part and .meta.json, so the batch cannot resume.
        foreach (var id in ids) {
            // Skips an ID no longer present.
            if (!_incoming.Remove(id, out var inc)) continue;
            // 此处只清理运行时状态与磁盘文件，不触发单文件失败事件
            inc.Dispose();
            TryDeleteFile(inc.PartPath);
            TryDeleteFile(inc.MetaPath);
        }

        // The registration is removed even when the directory is kept.
        string? stagingDir = null;
        TransferDirectoryResolution? resolution = null;
        // Read and removed under the same lock that offers use for lookups and fallback
        // registration.
        lock (_clipboardStagingLock) {
            if (_clipboardStagingDirs.Remove(batchId, out var info)) {
                stagingDir = info.StagingDir;
                resolution = info.Resolution;
            }
        }
        // Without a registration there is no directory to delete.
        if (deleteStagingDirectory && !string.IsNullOrWhiteSpace(stagingDir)) {
            try {
                // A disallowed resolution falls back to deleting on the worker's own identity.
                if (_storagePolicy is not null && resolution is not null
                    && resolution.Allowed) {
                    _storagePolicy.ExecuteWithUserContext(resolution, () => {
                        if (Directory.Exists(stagingDir)) {
                            Directory.Delete(stagingDir, recursive: true);
                        }
                        return true;
                    });
                } else if (Directory.Exists(stagingDir)) {
                    Directory.Delete(stagingDir, recursive: true);
                }
            } catch {
                // 清理失败不影响主流程
            }
        }
    }

    /// <summary>
    /// 递归确保从落盘根到目标目录全链路的 owner 和 ACL 正确。
    /// 防止 CreateDirectory 自动创建的中间层目录保留 SYSTEM owner。
    /// </summary>
    private void EnsureDirectoryHierarchyAcl(string rootDir, string targetDir,
        TransferDirectoryResolution resolution) {
        // Without a policy no ownership is corrected.
        if (_storagePolicy is null) return;
        try {
            // Both paths are made absolute and trailing separators removed so they compare by
            // value.
            var root = Path.GetFullPath(rootDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // E.g. "root/a/b/" becomes "root/a/b".
            var target = Path.GetFullPath(targetDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // 先修正根目录
            _storagePolicy.EnsureUserOwnershipAndAcl(root, resolution);
            // 从 target 逐层向上修正到 root 之下
            if (string.Equals(root, target, StringComparison.OrdinalIgnoreCase)) return;

            // Directories are collected from target upward and applied top-down, so parents are
            // fixed before children.
            var dirs = new Stack<string>();
            // E.g. root "R", target "R/x/y": the stack gets "R/x/y" then "R/x"; pops fix "R/x"
            // then "R/x/y".
            var cur = target;
            // The comparison is case-insensitive, matching the case-insensitive paths this code
            // expects.
            while (!string.IsNullOrEmpty(cur)
                   && !string.Equals(cur, root, StringComparison.OrdinalIgnoreCase)) {
                // The root is never pushed; it was handled above.
                dirs.Push(cur);
                // Stops at the filesystem root or when a target lies outside the root, instead of
                // looping.
                var parent = Path.GetDirectoryName(cur);
                // GetDirectoryName of a root returns null or empty; an unchanged value would
                // repeat forever.
                if (string.IsNullOrEmpty(parent) || string.Equals(parent, cur, StringComparison.OrdinalIgnoreCase)) break;
                // Trimmed again so the next comparison with root matches.
                cur = parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            // Errors anywhere in the walk are swallowed and leave the remaining levels unchanged.
            while (dirs.Count > 0) {
                // Applied in pop order, parent before child.
                _storagePolicy.EnsureUserOwnershipAndAcl(dirs.Pop(), resolution);
            }
        } catch {
            // 修正失败不阻断主流程
        }
    }

    /// <summary>
    /// Checkpoints and closes every transfer but deletes nothing, so each .part can resume on a
    /// later offer.
    /// </summary>
    private void PauseAllForReconnectCore() {
        foreach (var inc in _incoming.Values) {
            FlushAndPersistMetadata(inc);
            inc.Dispose();
        }
        // Emptied after the loop; chunks arriving later return null until a new offer.
        _incoming.Clear();
    }

    /// <summary>
    /// Advertises the fixed maximum window from FileTransferFlowController with each ACK.
    /// </summary>
    private static JsonObject BuildProgressPayload(string transferId, long ackOffset) {
        return new JsonObject {
            ["transferID"] = transferId,
            ["ackOffset"] = ackOffset,
            ["receiveWindow"] = FileTransferFlowController.MaxWindowBytes
        };
    }

    // ─── 带 durability 保证的持久化方法 ───

    private void SyncAndPersistCheckpoint(IncomingTransfer inc) {
        // A failed disk flush still lets metadata be written.
        try {
            inc.Stream.Flush(true);
        } catch {
            // 继续尝试元数据写入
        }
        // The metadata records ReceivedBytes as the acked offset, which resume later trusts up to
        // the .part length.
        WriteMetadataAtomic(inc);
        // Tracks the offset of the last checkpoint.
        inc.LastPersistedMetaOffset = inc.ReceivedBytes;
    }

    /// <summary>
    /// The same checkpoint, called where a transfer stops rather than at an ACK.
    /// </summary>
    private void FlushAndPersistMetadata(IncomingTransfer inc) {
        SyncAndPersistCheckpoint(inc);
    }

    /// <summary>
    /// Writes the metadata through a temp file and rename, so the .meta.json holds either the old
    /// or the new content.
    /// </summary>
    private void WriteMetadataAtomic(IncomingTransfer inc) {
        // Meta path + ".tmp-" + the first 8 hex digits of a new GUID: 5 + 8 = 13 extra characters.
        var tmp = $"{inc.MetaPath}.tmp-{Guid.NewGuid():N}"[..(inc.MetaPath.Length + 13)];
        try {
            var meta = new PartialMetadata {
                transferID = inc.TransferID,
                fileName = inc.FileName,
                relativePath = inc.RelativePath,
                fileSize = inc.TotalSize,
                expectedSHA256 = inc.ExpectedSha256,
                ackedOffset = inc.ReceivedBytes,
                updatedAt = DateTimeOffset.UtcNow.ToString("O")
            };
            // Property names serialize as written (transferID, ackedOffset, ...), which
            // TryReadMetadata reads back.
            var json = JsonSerializer.Serialize(meta);
            var jsonBytes = Encoding.UTF8.GetBytes(json);
            // With a policy the file is written in the user context, then its ownership is fixed.
            if (_storagePolicy is not null) {
                _storagePolicy.ExecuteWithUserContext(inc.TargetResolution, () => {
                    WriteFileDurableAndRename(tmp, inc.MetaPath, jsonBytes);
                    return true;
                });
                // Applied after the rename so it targets the final metadata file.
                _storagePolicy.EnsureUserOwnershipAndAcl(inc.MetaPath, inc.TargetResolution);
            } else {
                WriteFileDurableAndRename(tmp, inc.MetaPath, jsonBytes);
            }
        } catch {
            // Any failure is swallowed after removing the temp file; the previous metadata, if
            // any, stays.
            TryDeleteFile(tmp);
        }
    }

    /// <summary>同步写入 + flush(true)（含 FlushFileBuffers） + rename。</summary>
    private static void WriteFileDurableAndRename(string tmpPath, string targetPath, byte[] content) {
        // FileShare.None keeps the temp file exclusive while it is written.
        using (var stream = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None,
                   bufferSize: 4096, FileOptions.None)) {
            stream.Write(content, 0, content.Length);
            stream.Flush(true);
        }
        // overwrite: true replaces the old metadata in one rename.
        File.Move(tmpPath, targetPath, overwrite: true);
    }

    /// <summary>
    /// Policy-free form of the final move; same new-name and cleanup steps.
    /// </summary>
    private static string MoveAndCleanupLocal(IncomingTransfer inc, string fallbackRoot) {
        // GetDirectoryName returns null only for a root path, in which case fallbackRoot is used.
        var finalDir = Path.GetDirectoryName(inc.FinalPath) ?? fallbackRoot;
        // An existing file at FinalPath gets a numbered sibling name instead.
        var destPath = File.Exists(inc.FinalPath)
            ? UniqueDestinationPath(finalDir, inc.FileName)
            : inc.FinalPath;
        // Fails if the destination appeared between the check and the move.
        File.Move(inc.PartPath, destPath);
        TryDeleteFile(inc.MetaPath);
        return destPath;
    }

    /// <summary>
    /// Missing file, I/O errors and bad JSON all return null, meaning "no usable metadata".
    /// </summary>
    private static PartialMetadata? TryReadMetadata(string metaPath) {
        try {
            // Read as UTF-8 to match the encoding used when writing.
            return JsonSerializer.Deserialize<PartialMetadata>(File.ReadAllText(metaPath, Encoding.UTF8));
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Feeds the first byteCount bytes of a file into the hasher, in 256 KiB reads.
    /// </summary>
    private static void FeedPrefixIntoHasher(string path, long byteCount, IncrementalHash hasher) {
        using var rs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 262144, FileOptions.SequentialScan);
        // 262,144 bytes = 256 KiB per read.
        var buf = new byte[262144];
        var remaining = byteCount;
        while (remaining > 0) {
            // The cast is valid since the value never exceeds buf.Length.
            var toRead = (int)Math.Min(buf.Length, remaining);
            var n = rs.Read(buf, 0, toRead);
            // Stops early if the file is shorter than byteCount, so the hasher covers only what
            // exists.
            if (n <= 0) break;
            hasher.AppendData(buf, 0, n);
            remaining -= n;
        }
    }

    /// <summary>
    /// Returns dir/fileName if free; otherwise "stem (n).ext" for the first free n.
    /// </summary>
    private static string UniqueDestinationPath(string dir, string fileName) {
        var path = Path.Combine(dir, fileName);
        if (!File.Exists(path)) return path;
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        // E.g. "report.pdf" taken → "report (1).pdf", then "report (2).pdf", up to 9999.
        for (int i = 1; i <= 9999; i++) {
            var candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
        // After 9999 taken names, a GUID prefix makes the name distinct.
        return Path.Combine(dir, $"{Guid.NewGuid():N}-{fileName}");
    }

    /// <summary>
    /// Missing files and delete errors are both ignored.
    /// </summary>
    private static void TryDeleteFile(string path) {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* ignored */ }
    }

    /// <summary>
    /// The only reader of the channel; awaiting each delegate before reading the next serializes
    /// all IO work.
    /// </summary>
    private async Task RunIoWorkerAsync() {
        try {
            // Ends when the channel is completed and drained, or when _workerCts is cancelled.
            await foreach (var task in _ioChannel.Reader.ReadAllAsync(_workerCts.Token)
                               .ConfigureAwait(false)) {
                // A failing delegate is swallowed so later items still run.
                try { await task().ConfigureAwait(false); }
                catch { /* 单个任务失败不中断 worker */ }
            }
        } catch (OperationCanceledException) { /* 正常关闭 */ }
    }

    /// <summary>
    /// Stops the manager: checkpoints transfers, closes the queue and waits briefly for the worker.
    /// </summary>
    public void Dispose() {
        // Repeated calls return here.
        if (_disposed) return;
        _disposed = true;

        // 先断点续传，再关 Channel，最后关 worker
        PauseAllForReconnect();

        // After completion TryWrite fails, so later queue calls are dropped or, for batch cancel,
        // run inline.
        _ioChannel.Writer.TryComplete();
        // Cancelling stops the worker even if items remain queued.
        try { _workerCts.Cancel(); } catch { /* 忽略 */ }
        // Waits at most 1 second; a worker still running after that keeps running.
        try { _workerTask.Wait(TimeSpan.FromSeconds(1)); } catch { /* 忽略 */ }
        // Disposed after the wait so ReadAllAsync is not using the token when it goes away.
        try { _workerCts.Dispose(); } catch { /* 忽略 */ }
    }

    /// <summary>
    /// Runtime state of one transfer, owned by the IO worker while it sits in _incoming.
    /// </summary>
    private sealed class IncomingTransfer : IDisposable {
        public required string TransferID;
        public required string FileName;
        public string? RelativePath;
        public string? ClipboardTransferId; // 剪贴板批次文件标识
        public required string FinalPath;
        public required string PartPath;
        public required string MetaPath;
        public required string ExpectedSha256;
        public required TransferDirectoryResolution TargetResolution;
        /// <summary>
        /// Declared size from the offer; completion is triggered when ReceivedBytes reaches it.
        /// </summary>
        public long TotalSize;
        /// <summary>
        /// Copied from the offer; gates every progress ACK.
        /// </summary>
        public bool PeerSupportsFlowControl;
        public required FileStream Stream;
        public required IncrementalHash Hasher;
        /// <summary>
        /// Next expected offset and count of bytes written, including any resumed prefix.
        /// </summary>
        public long ReceivedBytes;
        public long ResumedFromOffset;

        // ACK / 进度合并状态
        public long LastAckedOffset;
        /// <summary>
        /// TickCount64 value of the last ACK, used for the time-based ACK rule.
        /// </summary>
        public long LastAckTickMs;
        public long LastPersistedMetaOffset;
        /// <summary>
        /// Non-null while a delayed ACK is pending; its identity is checked when the timer fires.
        /// </summary>
        public CancellationTokenSource? AckDelayCts;

        /// <summary>
        /// Cancels and drops the pending timer; the null check makes repeated calls harmless.
        /// </summary>
        public void CancelAckTimer() {
            if (AckDelayCts is not null) {
                try { AckDelayCts.Cancel(); } catch { /* 忽略 */ }
                try { AckDelayCts.Dispose(); } catch { /* 忽略 */ }
                AckDelayCts = null;
            }
        }

        /// <summary>
        /// Closes the stream and hasher but leaves the files on disk; callers delete or keep them.
        /// </summary>
        public void Dispose() {
            CancelAckTimer();
            try { Stream.Dispose(); } catch { /* 忽略 */ }
            try { Hasher.Dispose(); } catch { /* 忽略 */ }
        }
    }

    /// <summary>
    /// JSON shape of .meta.json; lower-case property names become the JSON keys as written.
    /// </summary>
    private sealed class PartialMetadata {
        public string? transferID { get; set; }
        public string fileName { get; set; } = string.Empty;
        public string? relativePath { get; set; }
        public long fileSize { get; set; }
        public string expectedSHA256 { get; set; } = string.Empty;
        public long? ackedOffset { get; set; }
        public string updatedAt { get; set; } = string.Empty;
    }

    /// <summary>
    /// 将用户输入/外部消息中的文件名收敛为单级 basename，防止路径逃逸。
    /// 剥离 / \ : 后仅留最后一级；为空或 . / .. 时返回占位名。
    /// </summary>
    public static string SanitizePathComponent(string? raw) {
        // Backslashes become '/' so GetFileName keeps only the last segment on any platform.
        var name = (raw ?? string.Empty).Replace('\\', '/');
        // E.g. "dir/..\\x.txt" becomes "dir/../x.txt", then "x.txt".
        var sanitized = Path.GetFileName(name)
            .Replace('/', '_')
            .Replace('\\', '_')
            .Replace(':', '_');
        // Empty, "." and ".." results all map to "remote-item".
        if (string.IsNullOrWhiteSpace(sanitized) || sanitized == "." || sanitized == "..") return "remote-item";
        return sanitized;
    }

    /// <summary>
    /// 清理相对路径：按 / 与 \ 切分，每段走 <see cref="SanitizePathComponent"/>，
    /// 跳过空串 / "." / ".." 段。若全部清理后为空则返回 null（由调用方回退 fileName）。
    /// 用于剪贴板批次内子目录布局，防止路径穿越。
    /// </summary>
    public static string? SanitizeRelativePath(string? raw) {
        // Blank input means no subdirectory.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // E.g. "a\\..\\b/./c" splits into a, .., b, ., c; the ".." and "." parts are dropped.
        var parts = raw.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => !string.IsNullOrEmpty(p) && p != "." && p != "..")
            .Select(SanitizePathComponent)
            .ToArray();
        // Joined with the platform separator, e.g. "a/b/c" on Unix; null when nothing is left.
        return parts.Length > 0 ? string.Join(Path.DirectorySeparatorChar, parts) : null;
    }
}
