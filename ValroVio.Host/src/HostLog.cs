using System.Text;
using ValroVio.Protocol;

namespace ValroVio.Host;

/// <summary>
/// Ghi log hai chiều: stdout/stderr console VÀ file bền host.log (mặc định trong AppDataDir,
/// hoặc đường dẫn log của service). Nếu console không ghi được thì file vẫn giữ log.
/// </summary>
internal static class HostLog {
    // Cắt log ở 5 MiB (giữ 1 bản backup .1).
    private const long MaxLogBytes = 5L * 1024 * 1024;
    private static readonly object Sync = new();
    private static StreamWriter? _writer;
    private static long _writtenBytes;
    private static string? _customLogPath;

    public static string LogFilePath => _customLogPath
        ?? Path.Combine(ValroVioPaths.AppDataDir, "host.log");

    private static string BackupFilePath => LogFilePath + ".1";

    public static void UseServiceLogPath() {
        // Multi-session: SCM service host must log to the service log path,
        // not the per-user AppDataDir path.
        lock (Sync) {
            // The writer is closed so the next Write reopens at the new path instead of the old
            // per-user file.
            CloseWriterLocked();
            _customLogPath = WindowsServiceSecurity.GetServiceLogPath();
        }
    }

    public static void Info(string message)  => Write("INFO", message, false);
    public static void Warn(string message)  => Write("WARN", message, false);
    public static void Error(string message) => Write("ERROR", message, true);

    private static void Write(string level, string message, bool isError) {
        string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}";
        lock (Sync) {
            try {
                if (isError) Console.Error.WriteLine(line);
                else Console.WriteLine(line);
            } catch {
                // stdout có thể bị đóng sau logoff/console detach - file vẫn bảo toàn log.
            }
            try {
                EnsureWriterLocked();
                if (_writer != null) {
                    _writer.WriteLine(line);
                    // The byte count is an estimate from the UTF-8 length plus the newline, so
                    // rotation can happen slightly past or before the real 5 MiB.
                    _writtenBytes += Encoding.UTF8.GetByteCount(line) + Environment.NewLine.Length;
                    if (_writtenBytes >= MaxLogBytes) RotateLocked();
                }
            } catch {
                // Any file failure drops the writer; the next Write reopens it, so one failed
                // write does not stop logging for good.
                CloseWriterLocked();
            }
        }
    }

    private static void EnsureWriterLocked() {
        if (_writer != null) return;
        string path = LogFilePath;
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        if (File.Exists(path)) {
            long existing = new FileInfo(path).Length;
            // A file already over the cap at open is moved to the backup first, so a restart never
            // keeps appending to an oversized log.
            if (existing >= MaxLogBytes) {
                TryMoveBackup(path, BackupFilePath);
                _writtenBytes = 0;
            } else {
                _writtenBytes = existing;
            }
        } else {
            _writtenBytes = 0;
        }
        // FileShare.ReadWrite lets other processes read or tail the log while it stays open here.
        var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
    }

    private static void RotateLocked() {
        CloseWriterLocked();
        TryMoveBackup(LogFilePath, BackupFilePath);
        _writtenBytes = 0;
        // Writer mở lại ở lần Write kế tiếp.
    }

    private static void CloseWriterLocked() {
        try { _writer?.Dispose(); } catch { }
        _writer = null;
    }

    private static void TryMoveBackup(string src, string dst) {
        // Overwrites any previous backup, so at most one old log survives; failures are ignored
        // and logging continues in the current file.
        try { if (File.Exists(src)) File.Move(src, dst, true); } catch { }
    }
}
