using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroVio.Protocol;

/// <summary>
/// Process-shared ("rolling") file logger for the Windows client.
///
///   * Always works (file-based, no UI dependency) and writes UTF-8
///     timestamped lines to the configured log path.
///   * Rotates by size (default 2.5 MB per file) keeping the most-recent
///     file at the log path and one previous rotation as `.1`.
///   * Never throws on failure; logging failures are silently
///     ignored so a corrupt disk or permission issue can NEVER become
///     a UI-blocking crash.
///   * Is safe to call from any thread (single monitor lock around
///     writes and exports).
/// </summary>
public sealed class ClientRollingLog
{
    /// <summary>Maximum total bytes across the two log files (active file and its `.1` backup).</summary>
    public const long DefaultTotalMaxBytes = 5L * 1024 * 1024;

    /// <summary>
    /// Shared instance writing to the client log path; separate instances on the same path would
    /// rotate without sharing a lock.
    /// </summary>
    public static ClientRollingLog Default { get; } = new(ValroVioPaths.ClientLogPath);

    private readonly object _sync = new();

    private readonly string _logPath;
    private readonly string _backupPath;
    private readonly long _maxSingleFileBytes;

    public ClientRollingLog(string logPath, long totalMaxBytes = DefaultTotalMaxBytes)
    {
        _logPath = logPath;
        _backupPath = logPath + ".1";
        // Two files share the total budget, so each holds half, floored at 4 KB; the default 5 MB
        // gives 2.5 MB per file.
        _maxSingleFileBytes = Math.Max(4 * 1024, totalMaxBytes / 2);
    }

    public string LogPath => _logPath;

    public string BackupPath => _backupPath;

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);

    /// <summary>
    /// Append a single line.  This is intentionally lock-serialised so
    /// concurrent writes from the control loop and playback thread do
    /// not interleave inside a single line.  Disk failures are silently
    /// dropped (we never raise into UI code).
    /// </summary>
    public void Write(string level, string message)
    {
        // Masking and encoding happen outside the lock to keep the critical section down to file
        // I/O.
        var safe = SanitizeNoSecrets(message);
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {safe}{Environment.NewLine}";
        var bytes = Encoding.UTF8.GetBytes(line);

        lock (_sync)
        {
            try
            {
                var dir = Path.GetDirectoryName(_logPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Size-based rotation: when the active file + this entry would
                // exceed the per-file cap, move the active file to .1 and
                // start a fresh one.  Doing this under the same lock prevents
                // concurrent rotations corrupting the file handle.
                if (File.Exists(_logPath))
                {
                    var current = new FileInfo(_logPath).Length;
                    // A single line larger than the cap still gets written after rotation, so a
                    // file can exceed the cap by that one entry.
                    if (current + bytes.Length > _maxSingleFileBytes)
                    {
                        try
                        {
                            if (File.Exists(_backupPath)) File.Delete(_backupPath);
                            File.Move(_logPath, _backupPath);
                        }
                        catch
                        {
                            // Rotation failure should not stop future writes.
                            // If File.Move failed (e.g. another process holds the
                            // file open) we truncate the active file instead:
                            // logging is "best effort".
                            try { File.WriteAllBytes(_logPath, Array.Empty<byte>()); }
                            catch { }
                        }
                    }
                }

                // FileShare.ReadWrite lets an export or an outside viewer read while this writes.
                using var fs = new FileStream(_logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                fs.Write(bytes, 0, bytes.Length);
            }
            catch
            {
                // Intentionally swallow: logging failures must never become
                // fatal exceptions that crash the UI thread or stop a
                // connection.
            }
        }
    }

    /// <summary>
    /// Copy both the active rolling file and the rotation backup into a single
    /// destination file, prefixed with an optional summary header.  Returns true on
    /// success.
    /// </summary>
    public bool ExportTo(string destinationPath, string? headerSummary = null)
    {
        lock (_sync)
        {
            try
            {
                var dir = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                using var outStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.Read);
                void AppendFile(string path)
                {
                    if (!File.Exists(path)) return;
                    using var inStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    inStream.CopyTo(outStream);
                }

                // The writer wraps outStream, so the header must be flushed before the raw copies
                // append to the same stream; disposing it closes outStream.
                using (var writer = new StreamWriter(outStream, new UTF8Encoding(false)))
                {
                    writer.WriteLine("=== ValroVio Windows Client Diagnostic Log ===");
                    writer.WriteLine($"ExportedAt: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
                    if (!string.IsNullOrWhiteSpace(headerSummary))
                    {
                        writer.WriteLine(SanitizeNoSecrets(headerSummary));
                    }
                    writer.WriteLine("==============================================");
                    writer.WriteLine();
                    writer.Flush();

                    // Raw file copy from here on, backup first so the output
                    // stays in chronological order.
                    AppendFile(_backupPath);
                    AppendFile(_logPath);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Mask common secrets before we ever touch the disk.  This is a
    /// defence-in-depth layer in case a future caller forgets to pass
    /// already-redacted strings.
    /// </summary>
    public static string SanitizeNoSecrets(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        return Regex.Replace(
            raw,
            @"(?i)\b(accessCode|access_code|relaySecret|authToken|deviceSecret|kAgent|ownerToken|SavedAccessCode\w*)(""?)\s*([:=])\s*(""[^""]*""|'[^']*'|[^\s,;""'}]+)",
            "$1$2$3******");
    }
}
