using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using ValroVio.Protocol;

namespace ValroVio.Host;

/// <summary>
/// Received files go to the Downloads\ValroVio folder of the user logged on at the console, owned
/// by that user. A host running as SYSTEM (service mode) finds the user through the console
/// session's token, creates files while impersonating them and opens Explorer in their session;
/// a host running as the user simply uses its own profile.
/// </summary>
public sealed class ActiveUserTransferStoragePolicy : IFileTransferStoragePolicy
{
    /// <summary>
    /// The constructor is private, so this is the only instance, and the one-time migration flag
    /// below is process-wide.
    /// </summary>
    public static ActiveUserTransferStoragePolicy Shared { get; } = new();

    /// <summary>
    /// Known-folder id of Downloads. It is resolved against a user token, so the path follows that
    /// user's own folder location.
    /// </summary>
    private static readonly Guid FolderIdDownloads = new("374de290-123f-4565-9164-39c4925e467b");
    /// <summary>
    /// Returned by WTSGetActiveConsoleSessionId while no session is attached to the console.
    /// </summary>
    private const uint INVALID_SESSION_ID = 0xFFFFFFFF;
    /// <summary>
    /// CreateEnvironmentBlock produces a Unicode block, so CreateProcessAsUserW must be told so.
    /// </summary>
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFOW
    {
        /// <summary>
        /// Field order and types must match the Win32 STARTUPINFOW layout exactly, since the struct
        /// is marshaled by reference.
        /// </summary>
        public int cb; public string? lpReserved; public string? lpDesktop; public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2; public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }
    [StructLayout(LayoutKind.Sequential)] private struct PROCESS_INFORMATION { public nint hProcess, hThread; public int dwProcessId, dwThreadId; }

    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(uint sessionId, out nint token);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);
    [DllImport("shell32.dll")] private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, nint token, out nint path);
    [DllImport("ole32.dll")] private static extern void CoTaskMemFree(nint p);
    [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out nint env, nint token, bool inherit);
    [DllImport("userenv.dll")] private static extern bool DestroyEnvironmentBlock(nint env);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUserW(nint token, string? app, string cmdLine, nint procAttrs, nint threadAttrs, bool inherit,
        uint flags, nint env, string? cwd, ref STARTUPINFOW si, out PROCESS_INFORMATION pi);

    /// <summary>
    /// Computed once per process. The host's identity is assumed fixed for its lifetime.
    /// </summary>
    private static readonly bool RunningAsSystem = OperatingSystem.IsWindows() && IsSystem();
    private int _migrated;

    private ActiveUserTransferStoragePolicy() { }

    public TransferDirectoryResolution ResolveCurrentDownloadRoot()
    {
        if (!RunningAsSystem)
        {
            // A zero token asks for the calling user's own Downloads folder.
            var own = GetDownloadsFolder(0);
            return own is null
                ? TransferDirectoryResolution.Deny("无法定位当前用户的下载目录")
                : TransferDirectoryResolution.Allow(Path.Combine(own, "ValroVio"), WindowsIdentity.GetCurrent().User?.Value);
        }

        if (!TryOpenActiveUserToken(out var token)) return TransferDirectoryResolution.Deny();
        using (token)
        {
            var sid = SidOf(token);
            // The raw handle is only used inside the using block, while the SafeHandle keeps the
            // token open.
            var downloads = GetDownloadsFolder(token.DangerousGetHandle());
            if (sid is null || downloads is null) return TransferDirectoryResolution.Deny();
            return TransferDirectoryResolution.Allow(Path.Combine(downloads, "ValroVio"), sid);
        }
    }

    public T ExecuteWithUserContext<T>(TransferDirectoryResolution target, Func<T> action)
    {
        // Impersonation only when the console user is still the one the target was resolved
        // for; otherwise the action runs as the host and ownership is fixed afterwards.
        if (!RunningAsSystem || string.IsNullOrEmpty(target.OwnerUserSid) || !TryOpenActiveUserToken(out var token))
            return action();
        using (token)
        {
            return SidOf(token) == target.OwnerUserSid
                ? WindowsIdentity.RunImpersonated(token, action)
                : action();
        }
    }

    public void EnsureUserOwnershipAndAcl(string path, TransferDirectoryResolution target)
    {
        if (string.IsNullOrEmpty(target.OwnerUserSid) || LegacySystemProfileMigrator.IsWellKnownServiceSid(target.OwnerUserSid)) return;
        var user = new SecurityIdentifier(target.OwnerUserSid);
        // When neither a directory nor a file exists, this is a FileInfo with Exists false and the
        // method returns without change.
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        if (!info.Exists) return;

        FileSystemSecurity security = info is DirectoryInfo dir ? dir.GetAccessControl() : ((FileInfo)info).GetAccessControl();
        var inheritance = info is DirectoryInfo
            ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit
            : InheritanceFlags.None;
        // The rule is added to the existing ACL. On a directory it is inherited by subfolders and
        // files created later.
        security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
        // Taking ownership on the user's behalf needs SeRestorePrivilege, which SYSTEM holds.
        if (RunningAsSystem) security.SetOwner(user);
        // GetAccessControl returns a detached object, so nothing changes on disk until it is
        // written back here.
        if (info is DirectoryInfo d) d.SetAccessControl((DirectorySecurity)security);
        else ((FileInfo)info).SetAccessControl((FileSecurity)security);
    }

    public void TryMigrateLegacySystemProfileFiles(TransferDirectoryResolution target)
    {
        if (!RunningAsSystem || !target.Allowed || string.IsNullOrEmpty(target.DirectoryPath)) return;
        // The first caller claims the flag even if the migration later fails, so it is attempted
        // at most once per process.
        if (Interlocked.Exchange(ref _migrated, 1) != 0) return;
        // Older builds received into the SYSTEM profile's Downloads folder.
        var legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "ValroVio");
        if (!LegacySystemProfileMigrator.IsSystemOrServiceProfilePath(legacy)) return;
        // Ownership failures on a moved item are swallowed so that one item cannot stop the rest
        // of the migration.
        LegacySystemProfileMigrator.MigrateDirectory(
            legacy,
            target.DirectoryPath,
            moved => { try { EnsureUserOwnershipAndAcl(moved, target); } catch { } },
            HostLog.Info);
    }

    /// <summary>Opens Explorer with the received file selected, in the console user's session.</summary>
    public bool RevealFileInActiveUserSession(string? path, out string? error)
    {
        error = null;
        var root = ResolveCurrentDownloadRoot();
        if (!root.Allowed || string.IsNullOrEmpty(root.DirectoryPath))
        {
            error = root.RejectionReason;
            return false;
        }
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "文件路径为空";
            return false;
        }
        // GetFullPath resolves ".." segments, so the prefix check applies to the real target. The
        // trailing backslash keeps a sibling such as "ValroVio2" from matching "ValroVio", and it
        // also rejects the root folder itself.
        var full = Path.GetFullPath(path);
        var rootFull = Path.GetFullPath(root.DirectoryPath).TrimEnd('\\') + "\\";
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
        {
            error = "只能在远端定位接收目录中的文件";
            return false;
        }
        if (!File.Exists(full) && !Directory.Exists(full))
        {
            error = "文件已不存在";
            return false;
        }

        // The path is quoted so that spaces survive Explorer's argument parsing.
        var args = $"/select,\"{full}\"";
        if (!RunningAsSystem)
        {
            // Not SYSTEM, so Explorer simply starts in the host's own session.
            Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = false });
            return true;
        }
        if (!TryOpenActiveUserToken(out var token))
        {
            error = TransferDirectoryResolution.DefaultNoLoggedInUserMessage;
            return false;
        }
        using (token)
        {
            // If the block cannot be created, env is zero and the new process inherits the host's
            // environment.
            if (!CreateEnvironmentBlock(out var env, token.DangerousGetHandle(), false)) env = 0;
            try
            {
                // Targets the interactive desktop so the Explorer window appears for the console
                // user.
                var si = new STARTUPINFOW { cb = Marshal.SizeOf<STARTUPINFOW>(), lpDesktop = @"winsta0\default" };
                var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                // The command line repeats the quoted executable as its first token, as Windows
                // command-line convention expects.
                if (!CreateProcessAsUserW(token.DangerousGetHandle(), explorer, $"\"{explorer}\" {args}", 0, 0, false,
                        CREATE_UNICODE_ENVIRONMENT, env, null, ref si, out var pi))
                {
                    error = $"无法在远端打开资源管理器 (err={Marshal.GetLastWin32Error()})";
                    return false;
                }
                // The handles are closed at once because the process is not waited on.
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
                return true;
            }
            finally
            {
                if (env != 0) DestroyEnvironmentBlock(env);
            }
        }
    }

    /// <summary>SID of the console user (service mode) or of the host's own user.</summary>
    internal static bool TryGetActiveUserSid(out string sid)
    {
        sid = string.Empty;
        if (!RunningAsSystem)
        {
            sid = WindowsIdentity.GetCurrent().User?.Value ?? string.Empty;
            return sid.Length > 0;
        }
        if (!TryOpenActiveUserToken(out var token)) return false;
        using (token)
        {
            sid = SidOf(token) ?? string.Empty;
            return sid.Length > 0;
        }
    }

    private static bool TryOpenActiveUserToken(out SafeAccessTokenHandle token)
    {
        token = SafeAccessTokenHandle.InvalidHandle;
        var session = WTSGetActiveConsoleSessionId();
        // WTSQueryUserToken fails when nobody is logged on at the console.
        if (session == INVALID_SESSION_ID || !WTSQueryUserToken(session, out var raw) || raw == 0) return false;
        // From here the SafeHandle owns the token and closes it on dispose.
        token = new SafeAccessTokenHandle(raw);
        return true;
    }

    private static string? SidOf(SafeAccessTokenHandle token)
    {
        using var identity = new WindowsIdentity(token.DangerousGetHandle());
        return identity.User?.Value;
    }

    private static string? GetDownloadsFolder(nint token)
    {
        var id = FolderIdDownloads;
        // A nonzero HRESULT means no folder could be resolved for this token.
        if (SHGetKnownFolderPath(ref id, 0, token, out var p) != 0) return null;
        // PtrToStringUni copies the text, so freeing the native buffer afterwards is safe.
        try { return Marshal.PtrToStringUni(p); }
        finally { CoTaskMemFree(p); }
    }

    private static bool IsSystem()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.IsSystem;
    }
}
