/*
 * Converts clipboard changes to and from a JSON wire descriptor, and prepares local files for
 * clipboard file sync. `ToJsonObject` writes a payload and `FromJsonObject` reads one back,
 * rejecting the whole payload when decoded binary or text goes over the per-kind size limits.
 * `CollectFileEntries` first walks the given paths and folders to total their sizes, and only
 * hashes the files when the total is under the cap. `ComputeManifestHash` then gives an
 * order-independent digest of the resulting entries. The staging helpers name one folder per batch
 * under the download root and delete top-level entries older than the retention time.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace ValroVio.Protocol
{
    /// <summary>
    /// Pairs the local absolute path used for reading a file with the entry sent on the wire; only
    /// `CollectFileEntries` produces these.
    /// </summary>
    public sealed record PreparedClipboardFile(string FullPath, ClipboardFileEntry Entry);

    /// <summary>
    /// 剪贴板同步载荷模型, 描述一次剪贴板变更的完整内容。
    /// </summary>
    public sealed record ClipboardPayloadModel(
        ClipboardPayloadKind Kind,
        string? Text,
        byte[]? BinaryData,
        string? Sha256Hex,
        string? SourceRole,
        ulong TimestampMicros,
        IReadOnlyList<ClipboardFileEntry>? Files = null,
        string? TransferID = null,
        ulong? TotalFileBytes = null)
    {
        /// <summary>文本载荷最大字节数 (256 KB)。</summary>
        public const int MaxTextBytes = 256 * 1024;

        /// <summary>RTF 富文本载荷最大字节数 (512 KB)。</summary>
        public const int MaxRtfBytes = 512 * 1024;

        /// <summary>
        /// 自动文件同步总大小上限 (100 MB)。
        /// 超过此值不在剪贴板中携带, 避免意外大量文件传输。
        /// </summary>
        public const long MaxAutoSyncFileBytes = 100L * 1024 * 1024;

        /// <summary>取消标志字符串, 发送方设置此值表示已取消同步。</summary>
        public const string ClipboardCancelReason = "clipboard sync cancelled";

        /// <summary>
        /// 从 UI 下载文件夹起算时，自动剪贴板文件 staging 统一子文件夹名。
        /// </summary>
        public const string ClipboardStagingFolderName = "剪贴板";

        /// <summary>staging 目录保留时长；超过即清理整个文件夹。</summary>
        public static readonly TimeSpan StagingRetention = TimeSpan.FromHours(24);

        /// <summary>图片等二进制载荷最大字节数 (1 MB)。</summary>
        public const int MaxImageBytes = 1024 * 1024;

        // ---- 序列化辅助 ----

        /// <summary>
        /// 把线格式字符串 ("text"/"pngImage"/"rtf"/"files") 转为强类型枚举。
        /// 空值返回 Text，未知值返回 Unknown。
        /// </summary>
        public static ClipboardPayloadKind ParseKind(string? raw) =>
            string.IsNullOrWhiteSpace(raw) ? ClipboardPayloadKind.Text : raw.Trim() switch
            {
                "text" => ClipboardPayloadKind.Text,
                "pngImage" => ClipboardPayloadKind.PngImage,
                "rtf" => ClipboardPayloadKind.Rtf,
                "files" => ClipboardPayloadKind.Files,
                _ => ClipboardPayloadKind.Unknown,
            };

        /// <summary>把强类型枚举转为线格式字符串。</summary>
        public static string ToWireKind(ClipboardPayloadKind kind) => kind switch
        {
            ClipboardPayloadKind.Text => "text",
            ClipboardPayloadKind.PngImage => "pngImage",
            ClipboardPayloadKind.Rtf => "rtf",
            ClipboardPayloadKind.Files => "files",
            _ => "unknown",
        };

        // ---- 线格式编解码 ----

        /// <summary>
        /// 序列化为线格式描述符 (JsonObject)。
        /// 文件清单写入 files 数组。
        /// </summary>
        public JsonObject ToJsonObject()
        {
            // Null `Text` and `Sha256Hex` are written as empty strings, and a blank `SourceRole`
            // becomes "controller", so these keys and the timestamp are present in every
            // descriptor.
            var obj = new JsonObject
            {
                ["kind"] = ToWireKind(Kind),
                ["text"] = Text ?? string.Empty,
                ["sha256Hex"] = Sha256Hex ?? string.Empty,
                ["sourceRole"] = string.IsNullOrWhiteSpace(SourceRole) ? "controller" : SourceRole,
                ["timestampMicros"] = TimestampMicros,
            };
            // A null array and a zero-length array both leave `binaryData` out, so neither
            // round-trips as an empty array.
            if (BinaryData is { Length: > 0 })
            {
                // binaryData 作为通用二进制载荷字段名适用于图片和 RTF 等内容
                obj["binaryData"] = Convert.ToBase64String(BinaryData);
            }
            // An empty file list is omitted, so after a round trip `Files` comes back as null
            // rather than as an empty list.
            if (Files is { Count: > 0 })
            {
                var arr = new JsonArray();
                foreach (var f in Files)
                    arr.Add(f.ToJsonObject());
                obj["files"] = arr;
            }
            if (!string.IsNullOrWhiteSpace(TransferID))
                obj["transferID"] = TransferID;
            // A null `TotalFileBytes` omits the key, and 0 is still written, so readers can tell
            // "not given" from zero.
            if (TotalFileBytes.HasValue)
                obj["totalFileBytes"] = TotalFileBytes.Value;
            return obj;
        }

        /// <summary>从线格式描述符反序列化。自动校验长度上限。</summary>
        /// <returns>解析成功返回模型; 内容超限返回 null。</returns>
        public static ClipboardPayloadModel? FromJsonObject(JsonObject? obj)
        {
            // A missing descriptor is reported the same way as an over-limit one, as null.
            if (obj is null) return null;

            var kind = ParseKind(obj["kind"]?.GetValue<string>());
            var text = obj["text"]?.GetValue<string>() ?? string.Empty;
            // The hash is trimmed and lowercased so it compares equal to the lowercase hex from
            // `ComputeFileSha256` and `ComputeManifestHash`.
            var sha = (obj["sha256Hex"]?.GetValue<string>() ?? string.Empty).Trim().ToLowerInvariant();
            var sourceRole = obj["sourceRole"]?.GetValue<string>() ?? string.Empty;
            ulong timestamp = 0;
            {
                // Accepts the timestamp as unsigned or as a non-negative signed number; a
                // negative, non-numeric or missing value leaves it at 0.
                if (obj["timestampMicros"] is JsonValue jv)
                {
                    if (jv.TryGetValue<ulong>(out var tsU64))
                        timestamp = tsU64;
                    else if (jv.TryGetValue<long>(out var tsI64) && tsI64 >= 0)
                        timestamp = (ulong)tsI64;
                }
            }

            // Unknown kinds return early with empty text and no binary data or files, so none of
            // the size checks below apply to them.
            if (kind == ClipboardPayloadKind.Unknown)
            {
                return new ClipboardPayloadModel(ClipboardPayloadKind.Unknown, string.Empty, null, sha, sourceRole, timestamp);
            }

            // 解码 binaryData
            byte[]? binary = null;
            var b64 = obj["binaryData"]?.GetValue<string>();
            // When `binaryData` is missing or empty, `imageBase64` is tried, then `data`; the
            // first non-null one is used.
            if (string.IsNullOrEmpty(b64))
            {
                b64 = obj["imageBase64"]?.GetValue<string>()
                      ?? obj["data"]?.GetValue<string>();
            }
            if (!string.IsNullOrEmpty(b64))
            {
                // Only RTF gets the 512 KB limit; every other kind, including Text and Files, is
                // capped at the 1 MB image limit.
                var maxBytes = kind == ClipboardPayloadKind.Rtf ? MaxRtfBytes : MaxImageBytes;
                // A bad base64 string or an over-limit decode fails the whole payload, not just
                // the binary field.
                if (!ClipboardPayloadGuard.TryDecodeBase64WithinLimit(b64, out var bytes, maxBytes))
                    return null;
                binary = bytes;
            }

            // Text and RTF payloads both hold their text to 256 KB; for PngImage and Files the
            // text field is not checked.
            if (kind == ClipboardPayloadKind.Text &&
                !ClipboardPayloadGuard.IsTextWithinLimit(text, out _, MaxTextBytes))
            {
                return null;
            }

            if (kind == ClipboardPayloadKind.Rtf &&
                !ClipboardPayloadGuard.IsTextWithinLimit(text, out _, MaxTextBytes))
            {
                return null;
            }

            IReadOnlyList<ClipboardFileEntry>? files = null;
            // Items that are not objects, or that the entry parser rejects, are dropped silently,
            // so a non-empty array can give an empty, non-null list.
            if (obj["files"] is JsonArray filesArr)
            {
                var list = new List<ClipboardFileEntry>(filesArr.Count);
                foreach (var item in filesArr)
                {
                    if (item is JsonObject fobj)
                    {
                        var entry = ClipboardFileEntry.FromJsonObject(fobj);
                        if (entry is not null) list.Add(entry);
                    }
                }
                files = list;
            }

            var transferID = obj["transferID"]?.GetValue<string>();
            ulong? totalFileBytes = null;
            // Parsed like the timestamp, except that a negative or non-numeric value gives null
            // instead of 0.
            if (obj["totalFileBytes"] is JsonValue totalVal)
            {
                if (totalVal.TryGetValue<ulong>(out var tfU64))
                    totalFileBytes = tfU64;
                else if (totalVal.TryGetValue<long>(out var tfI64) && tfI64 >= 0)
                    totalFileBytes = (ulong)tfI64;
            }

            return new ClipboardPayloadModel(kind, text, binary, sha, sourceRole, timestamp, files, transferID, totalFileBytes);
        }

        // ---- 文件清单辅助 ----

        /// <summary>
        /// 计算文件清单的 SHA256 哈希摘要 (各条目描述排序后拼接 + SHA256)。
        /// </summary>
        public static string ComputeManifestHash(IEnumerable<ClipboardFileEntry> entries)
        {
            // Each entry becomes "relativePath|name|size|sha", with a null relative path written
            // as empty. Sorting ordinally makes the digest independent of input order, so [a, b]
            // and [b, a] hash alike.
            var sorted = entries.Select(e => $"{e.RelativePath ?? string.Empty}|{e.Name}|{e.Size}|{e.Sha256Hex.Trim().ToLowerInvariant()}")
                                .OrderBy(s => s, StringComparer.Ordinal);
            var combined = string.Join("\n", sorted);
            // The "files:" prefix and newline joining are part of the hashed input, so changing
            // either changes every manifest hash. An empty input hashes just "files:".
            return CryptoSession.Sha256Hex(Encoding.UTF8.GetBytes("files:" + combined));
        }

        /// <summary>根据下载目录返回自动剪贴板 staging 根文件夹路径。</summary>
        public static string GetStagingRoot(string downloadRoot) =>
            Path.Combine(downloadRoot, ClipboardStagingFolderName);

        /// <summary>
        /// 为一次剪贴板文件提供方生成一个独立的子目录名，避免多设备交互重叠。
        /// batchID 会去掉路径分隔符并截到 8 个字符。
        /// </summary>
        public static string MakeStagingBatchDirectory(string stagingRoot, string batchId, DateTimeOffset? now = null)
        {
            // The folder name uses local time, while cleanup compares file-system write times in
            // UTC. Cleanup therefore never reads the name.
            var ts = (now ?? DateTimeOffset.Now).ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            // Example: batch id "ab/cd\efghijk" loses its separators to become "abcdefghijk",
            // which is cut to "abcdefgh", giving "<timestamp>-abcdefgh".
            var cleanId = (batchId ?? string.Empty).Replace("/", string.Empty).Replace("\\", string.Empty).Trim();
            if (cleanId.Length > 8) cleanId = cleanId[..8];
            // A blank id gives the timestamp alone, so two batches in the same second with the
            // same or empty id share one folder.
            var name = string.IsNullOrEmpty(cleanId) ? ts : $"{ts}-{cleanId}";
            return Path.Combine(stagingRoot, name);
        }

        /// <summary>
        /// 清理 staging 根目录里修改时间超过 <paramref name="maxAge"/> 的条目。
        /// 直接按顶层条目的修改时间判断。
        /// </summary>
        public static int CleanupExpiredStagingDirectories(string stagingRoot, DateTimeOffset? now = null, TimeSpan? maxAge = null)
        {
            if (string.IsNullOrWhiteSpace(stagingRoot) || !Directory.Exists(stagingRoot))
                return 0;

            // With the defaults, anything last written more than 24 hours before now (UTC) is
            // expired.
            var cutoff = (now ?? DateTimeOffset.UtcNow) - (maxAge ?? StagingRetention);
            int removed = 0;
            try
            {
                foreach (var entry in Directory.EnumerateFileSystemEntries(stagingRoot))
                {
                    try
                    {
                        // 跳过 symlink / junction，避免误删到指向别处的链接。
                        var attrs = File.GetAttributes(entry);
                        // Symbolic links and junctions are never deleted, whatever their age.
                        if ((attrs & FileAttributes.ReparsePoint) != 0)
                            continue;

                        // Only the top-level entry's own write time counts. Files changed deeper
                        // inside a folder do not keep it alive.
                        DateTimeOffset lastWrite = Directory.Exists(entry)
                            ? new DirectoryInfo(entry).LastWriteTimeUtc
                            : new FileInfo(entry).LastWriteTimeUtc;
                        if (lastWrite >= cutoff) continue;

                        // A folder is removed with all its contents once its top-level time is
                        // older than the cutoff.
                        if (Directory.Exists(entry))
                            Directory.Delete(entry, recursive: true);
                        else
                            File.Delete(entry);
                        removed++;
                    }
                    catch
                    {
                        // 单条目失败不影响其他条目清理
                    }
                }
            }
            catch
            {
                // 枚举阶段失败 — 静默返回已清理数
            }
            // The count covers only successful deletions; when enumeration fails partway, the
            // entries removed so far are still counted.
            return removed;
        }

        /// <summary>
        /// 收集文件路径列表, 递归展开文件夹, 计算每个文件的 SHA256。
        /// 超过总大小限制时返回空列表并标记 Capped。
        /// </summary>
        public static (List<PreparedClipboardFile> Entries, ulong TotalBytes, bool Capped) CollectFileEntries(
            IEnumerable<string> paths,
            long maxTotalBytes = MaxAutoSyncFileBytes)
        {
            // Sizes are gathered before any hashing, so an over-cap selection is rejected without
            // reading file contents.
            var scanCandidates = new List<(string FullPath, string Name, string? RelativePath, ulong Size)>();
            ulong totalBytes = 0;
            // Duplicates are removed only among the given paths, compared case-insensitively after
            // full-path resolution. Files reached by walking a folder are not checked against this
            // set.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var path in paths)
            {
                if (string.IsNullOrWhiteSpace(path)) continue;
                string full;
                // Paths that cannot be resolved or read are skipped, never reported.
                try { full = Path.GetFullPath(path); } catch { continue; }
                if (!seen.Add(full)) continue;

                FileAttributes attrs;
                try { attrs = File.GetAttributes(full); } catch { continue; }
                // Top-level symbolic links and junctions are skipped, as they are inside folders.
                if ((attrs & FileAttributes.ReparsePoint) != 0) continue;

                if ((attrs & FileAttributes.Directory) != 0)
                {
                    // 以文件夹名作为相对路径根
                    var folderName = FileTransferManager.SanitizePathComponent(Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
                    CollectDirectoryRecursive(full, folderName, scanCandidates, ref totalBytes);
                    continue;
                }

                if (!File.Exists(full)) continue;

                try
                {
                    var info = new FileInfo(full);
                    // The clamp keeps the unsigned cast from wrapping a negative length.
                    var sz = (ulong)Math.Max(0L, info.Length);
                    totalBytes += sz;
                    scanCandidates.Add((full, FileTransferManager.SanitizePathComponent(Path.GetFileName(full)), null, sz));
                }
                catch
                {
                    continue;
                }
            }

            // Example: with the 100 MB default and 100 MB + 1 byte found, the result is an empty
            // list, that total, and Capped true. A negative cap counts as 0, so any non-empty
            // selection is capped.
            if (totalBytes > (ulong)Math.Max(0L, maxTotalBytes))
                return (new List<PreparedClipboardFile>(), totalBytes, true);

            // 对每个文件计算 SHA256
            var entries = new List<PreparedClipboardFile>(scanCandidates.Count);
            // Files that fail to hash are dropped, but their sizes stay in the returned total.
            foreach (var c in scanCandidates)
            {
                try
                {
                    var sha256 = ComputeFileSha256(c.FullPath);
                    var entry = new ClipboardFileEntry(c.Name, c.Size, sha256, c.RelativePath);
                    entries.Add(new PreparedClipboardFile(c.FullPath, entry));
                }
                catch
                {
                    continue;
                }
            }

            return (entries, totalBytes, false);
        }

        /// <summary>
        /// 递归收集目录下的所有文件到候选列表, 保持相对路径结构。
        /// </summary>
        private static void CollectDirectoryRecursive(
            string dirPath,
            string relativePrefix,
            List<(string FullPath, string Name, string? RelativePath, ulong Size)> candidates,
            ref ulong totalBytes)
        {
            IEnumerable<string> entries;
            try
            {
                // Sorting case-insensitively makes folder walk order, and so entry order, the same
                // on every run.
                entries = Directory.EnumerateFileSystemEntries(dirPath).OrderBy(p => p, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return;
            }

            foreach (var entry in entries)
            {
                FileAttributes attrs;
                try { attrs = File.GetAttributes(entry); } catch { continue; }
                if ((attrs & FileAttributes.ReparsePoint) != 0) continue;

                var name = Path.GetFileName(entry);
                if (string.IsNullOrEmpty(name)) continue;
                // Dot-named entries and the two shell metadata files are skipped only inside
                // folders. Passing one directly as a top-level path still includes it.
                if (name.StartsWith('.')) continue; // 跳过隐藏文件
                if (name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;

                var safeName = FileTransferManager.SanitizePathComponent(name);

                if ((attrs & FileAttributes.Directory) != 0)
                {
                    // Prefixes are always joined with "/" whatever the platform, e.g. "Photos"
                    // then "raw" gives "Photos/raw".
                    CollectDirectoryRecursive(entry, relativePrefix + "/" + safeName, candidates, ref totalBytes);
                    continue;
                }

                try
                {
                    var info = new FileInfo(entry);
                    var fileSize = (ulong)Math.Max(0L, info.Length);
                    totalBytes += fileSize;
                    // The relative path holds only the containing folder prefix; the file's own
                    // sanitized name is kept separately.
                    candidates.Add((entry, safeName, relativePrefix, fileSize));
                }
                catch
                {
                    continue;
                }
            }
        }

        /// <summary>计算文件的 SHA256 哈希（小写 hex 字符串）。</summary>
        private static string ComputeFileSha256(string path)
        {
            using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(
                System.Security.Cryptography.HashAlgorithmName.SHA256);
            // `FileShare.ReadWrite` lets files that other programs hold open still be hashed. The
            // 256 KB text limit is reused as the read chunk size.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                bufferSize: MaxTextBytes, FileOptions.SequentialScan);
            var buffer = new byte[MaxTextBytes];
            int n;
            while ((n = fs.Read(buffer, 0, buffer.Length)) > 0)
            {
                sha.AppendData(buffer, 0, n);
            }
            // Lowercase hex matches the normalization `FromJsonObject` applies to incoming hashes.
            return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        }
    }
}
