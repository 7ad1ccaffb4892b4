/*
 * Defines two result records for the transfer layer and a static helper that spots files received
 * under a system or service account profile and moves them into a real user's directory.
 * MigrateDirectory checks its inputs, refuses reparse-point roots and identical source/target,
 * then hands the tree to MoveRecursive. MoveRecursive walks each level, filters out OS, temp and
 * system files, and moves the rest. ResolveNonCollidingMovePath picks each destination name so
 * existing files are not replaced. The caller gets the number of files moved and can pass two
 * callbacks: one for every created or moved path, one for log lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValroVio.Protocol;

/// <summary>
/// Carries the progress and completion JSON payloads built for one received chunk, together with
/// the byte counts behind them.
/// </summary>
public sealed record FileChunkProcessResult(
    JsonObject ProgressPayload,
    JsonObject CompletePayload,
    long ReceivedBytes,
    long TotalBytes);

/// <summary>Where a legacy file_transfer_to_viewer lands on the client, or why
/// it was rejected.</summary>
public sealed record TransferDirectoryResolution(
    bool Allowed,
    string? DirectoryPath,
    string? RejectionReason = null,
    string? OwnerUserSid = null)
{
    /// <summary>Fixed rejection copy for Windows 10/11 receivers.</summary>
    public const string DefaultNoLoggedInUserMessage = "对方电脑未登录用户，无法接收文件";

    /// <summary>
    /// OwnerUserSid is optional, so an allowed result may name a directory without an owning
    /// account.
    /// </summary>
    public static TransferDirectoryResolution Allow(string directoryPath, string? ownerUserSid = null) =>
        new(true, directoryPath, null, ownerUserSid);

    /// <summary>
    /// A null, empty or whitespace reason falls back to DefaultNoLoggedInUserMessage, so a denial
    /// always carries non-blank text and never an owner SID.
    /// </summary>
    public static TransferDirectoryResolution Deny(string? reason = null) =>
        new(
            false,
            null,
            string.IsNullOrWhiteSpace(reason) ? DefaultNoLoggedInUserMessage : reason);
}

/// <summary>
/// Helpers that recognise system/service profile locations and move files
/// received there into the real user's directory.
/// </summary>
public static class LegacySystemProfileMigrator
{
    /// <summary>
    /// Null or blank paths count as not a system profile.
    /// </summary>
    public static bool IsSystemOrServiceProfilePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // Forward slashes become backslashes first, so "C:/Windows/System32/config/systemprofile"
        // matches the same as the backslash form; the match is a case-insensitive substring test.
        var normalized = path.Replace('/', '\\');
        return normalized.Contains("\\config\\systemprofile", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("\\ServiceProfiles\\LocalService", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("\\ServiceProfiles\\NetworkService", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches the well-known SIDs of the LocalSystem, LocalService and NetworkService accounts,
    /// ignoring case; null gives false.
    /// </summary>
    public static bool IsWellKnownServiceSid(string? sid) =>
        string.Equals(sid, "S-1-5-18", StringComparison.OrdinalIgnoreCase)
        || string.Equals(sid, "S-1-5-19", StringComparison.OrdinalIgnoreCase)
        || string.Equals(sid, "S-1-5-20", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the count of files moved, not directories, and returns 0 when nothing was done.
    /// </summary>
    public static int MigrateDirectory(
        string legacySystemProfileDir,
        string targetUserDir,
        Action<string>? onItemMoved = null,
        Action<string>? log = null)
    {
        if (string.IsNullOrWhiteSpace(legacySystemProfileDir) ||
            string.IsNullOrWhiteSpace(targetUserDir))
        {
            return 0;
        }

        if (!Directory.Exists(legacySystemProfileDir))
            return 0;

        // Trailing separators are trimmed so "X\Inbox\" and "X\Inbox" compare equal, which stops a
        // folder from being migrated into itself.
        var legacyFull = Path.GetFullPath(legacySystemProfileDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var targetFull = Path.GetFullPath(targetUserDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.Equals(legacyFull, targetFull, StringComparison.OrdinalIgnoreCase))
            return 0;

        try
        {
            // A junction or symlink root is not followed, and any failure to read its attributes
            // also ends the migration with 0.
            var attr = File.GetAttributes(legacyFull);
            if ((attr & FileAttributes.ReparsePoint) != 0)
                return 0;
        }
        catch
        {
            return 0;
        }

        var moved = 0;
        Directory.CreateDirectory(targetFull);
        // The callback gets directories as well as files, starting with the target root.
        onItemMoved?.Invoke(targetFull);
        MoveRecursive(legacyFull, targetFull, ref moved, onItemMoved, log);

        try
        {
            // The legacy root is removed only when nothing is left in it, so skipped files keep it
            // in place.
            if (Directory.Exists(legacyFull) && !Directory.EnumerateFileSystemEntries(legacyFull).Any())
                Directory.Delete(legacyFull, false);
        }
        catch
        {
            // Best-effort: leaving an empty profile dir is harmless.
        }

        if (moved > 0)
            log?.Invoke($"[FileTransfer] Migrated {moved} legacy file(s) from '{legacyFull}' to '{targetFull}'");

        return moved;
    }

    /// <summary>
    /// Compared without regard to case, so "Thumbs.db" is skipped as well.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> SkippedOsFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "desktop.ini",
        "thumbs.db",
        "ntuser.dat",
        "ntuser.ini",
    };

    private static void MoveRecursive(
        string srcDir,
        string dstDir,
        ref int movedCount,
        Action<string>? onItemMoved,
        Action<string>? log)
    {
        IEnumerable<string> entries;
        try
        {
            // The listing is copied to an array before anything moves, so entries being moved or
            // deleted do not disturb the loop.
            entries = Directory.EnumerateFileSystemEntries(srcDir).ToArray();
        }
        catch
        {
            return;
        }

        foreach (var entry in entries)
        {
            FileAttributes attr;
            try
            {
                attr = File.GetAttributes(entry);
            }
            catch
            {
                continue;
            }

            if ((attr & FileAttributes.ReparsePoint) != 0)
                continue;

            var name = Path.GetFileName(entry);
            if (string.IsNullOrWhiteSpace(name))
                continue;

            if ((attr & FileAttributes.Directory) != 0)
            {
                var childDst = Path.Combine(dstDir, name);
                try
                {
                    Directory.CreateDirectory(childDst);
                    onItemMoved?.Invoke(childDst);
                    MoveRecursive(entry, childDst, ref movedCount, onItemMoved, log);
                    // A source subdirectory is deleted only once it is empty; any failure in this
                    // branch is logged and the walk goes on with the next entry.
                    if (!Directory.EnumerateFileSystemEntries(entry).Any())
                        Directory.Delete(entry, false);
                }
                catch (Exception ex)
                {
                    log?.Invoke($"[FileTransfer] Legacy dir migration skipped '{name}': {ex.Message}");
                }

                continue;
            }

            if (SkippedOsFiles.Contains(name)
                || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // System-attributed files are left behind unless their name starts with ".sspart-".
            if ((attr & FileAttributes.System) != 0 && !name.StartsWith(".sspart-", StringComparison.OrdinalIgnoreCase))
                continue;

            try
            {
                Directory.CreateDirectory(dstDir);
                var dst = ResolveNonCollidingMovePath(dstDir, name);
                try
                {
                    File.Move(entry, dst);
                }
                catch (IOException)
                {
                    // When a plain move fails with an IOException, copy then delete is tried; the
                    // copy never overwrites, and if it fails the source stays.
                    File.Copy(entry, dst, overwrite: false);
                    File.Delete(entry);
                }

                onItemMoved?.Invoke(dst);
                movedCount++;
            }
            catch (Exception ex)
            {
                log?.Invoke($"[FileTransfer] Legacy file migration skipped '{name}': {ex.Message}");
            }
        }
    }

    private static string ResolveNonCollidingMovePath(string dir, string fileName)
    {
        var dst = Path.Combine(dir, fileName);
        if (!File.Exists(dst))
            return dst;

        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        // For "report.pdf" already present, "report (1).pdf", "report (2).pdf" and so on are tried
        // up to 9999.
        for (var index = 1; index <= 9999; index++)
        {
            var candidate = Path.Combine(dir, $"{baseName} ({index}){ext}");
            if (!File.Exists(candidate))
                return candidate;
        }

        // After 9999 taken names, a GUID prefix in "N" format gives a fresh name.
        return Path.Combine(dir, $"{Guid.NewGuid():N}-{fileName}");
    }
}
