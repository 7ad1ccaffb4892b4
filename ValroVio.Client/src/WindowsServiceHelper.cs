using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using ValroVio.Protocol;

namespace ValroVio.Client;

/// <summary>
/// Installs, updates and removes the host as the Windows service that runs
/// `valrovio-win-host.exe --service`. The service runs as LocalSystem, so it never runs the
/// bundled copy in the user-writable app folder: the bundled bin\ folder is copied to an
/// admin-only folder under Program Files, and that copy is what the service runs. The UI side
/// re-launches this exe elevated with a --service-* switch; Program.Main routes the switch to the
/// Run* method here, whose return value is the process exit code.
/// </summary>
internal static class WindowsServiceHelper
{
    /// <summary>
    /// This is the SCM key that every open uses. Renaming it would leave an existing installation
    /// unreachable by these methods.
    /// </summary>
    public const string ServiceName = "ValroVioHost";
    private const string ServiceDisplayName = "ValroVio 被控服务";
    private const string HostExeName = "valrovio-win-host.exe";

    // Exit codes of the elevated runs (0 = done).
    private const int ExitOk = 0;
    private const int ExitFailed = 1;
    private const int ExitHostMissing = 2;
    private const int ExitNotInstalled = 3;
    /// <summary>
    /// This has the same number as Win32 ERROR_ACCESS_DENIED.
    /// </summary>
    private const int ExitAccessDenied = 5;

    private const int ErrorAccessDenied = 5;
    private const int ErrorServiceAlreadyRunning = 1056;
    private const int ErrorServiceDoesNotExist = 1060;
    private const int ErrorServiceNotActive = 1062;
    private const int ErrorCancelled = 1223;

    private const uint ScManagerConnect = 0x0001;
    private const uint ScManagerCreateService = 0x0002;
    private const uint ServiceQueryConfig = 0x0001;
    private const uint ServiceChangeConfig = 0x0002;
    private const uint ServiceQueryStatus = 0x0004;
    private const uint ServiceStart = 0x0010;
    private const uint ServiceStop = 0x0020;
    private const uint Delete = 0x00010000;
    private const uint ServiceWin32OwnProcess = 0x00000010;
    private const uint ServiceAutoStart = 0x00000002;
    private const uint ServiceErrorNormal = 0x00000001;
    private const uint ServiceControlStop = 0x00000001;
    private const uint ServiceStopped = 1;
    private const uint ServiceStartPending = 2;
    private const uint ServiceRunning = 4;

    /// <summary>
    /// The field order and sizes mirror the native structure and must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_STATUS
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct QUERY_SERVICE_CONFIG
    {
        public uint dwServiceType;
        public uint dwStartType;
        public uint dwErrorControl;
        /// <summary>
        /// These pointers point into the same unmanaged buffer, so they are only valid until the
        /// FreeHGlobal in the finally block. That is why the string is copied out inside the try.
        /// </summary>
        public nint lpBinaryPathName;
        public nint lpLoadOrderGroup;
        public uint dwTagId;
        public nint lpDependencies;
        public nint lpServiceStartName;
        public nint lpDisplayName;
    }

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenSCManager(string? lpMachineName, string? lpDatabaseName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenService(nint hSCManager, string lpServiceName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateService(nint hSCManager, string lpServiceName, string lpDisplayName,
        uint dwDesiredAccess, uint dwServiceType, uint dwStartType, uint dwErrorControl, string lpBinaryPathName,
        string? lpLoadOrderGroup, nint lpdwTagId, string? lpDependencies, string? lpServiceStartName, string? lpPassword);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ChangeServiceConfig(nint hService, uint dwServiceType, uint dwStartType, uint dwErrorControl,
        string? lpBinaryPathName, string? lpLoadOrderGroup, nint lpdwTagId, string? lpDependencies,
        string? lpServiceStartName, string? lpPassword, string? lpDisplayName);

    [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryServiceConfig(nint hService, nint lpServiceConfig, uint cbBufSize, out uint pcbBytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(nint hService);

    [DllImport("advapi32.dll", EntryPoint = "StartServiceW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartService(nint hService, uint dwNumServiceArgs, string[]? lpServiceArgVectors);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(nint hService, uint dwControl, out SERVICE_STATUS lpServiceStatus);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(nint hService, out SERVICE_STATUS lpServiceStatus);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint hSCObject);

    /// <summary>Admin-only folder holding the copy of bin\ that the service runs.</summary>
    private static string ServiceHostDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ValroVio", "ServiceHost");

    private static string ServiceHostExePath => Path.Combine(ServiceHostDir, HostExeName);

    // ─── Queries (no elevation needed) ───

    public static bool IsServiceInstalled() => QueryState() is not null;

    /// <summary>True while the service is running or starting.</summary>
    public static bool IsServiceRunning() => QueryState() is ServiceRunning or ServiceStartPending;

    /// <summary>The service's current SCM state, or null when it is not installed (or off Windows).</summary>
    private static uint? QueryState()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // A failed status query also yields null, so IsServiceInstalled reports false.
        return WithService(ServiceQueryStatus, svc => QueryServiceStatus(svc, out var st) ? st.dwCurrentState : (uint?)null);
    }

    /// <summary>
    /// Compares the installed service binary with the bundled host (or <paramref name="bundledHostPath"/>)
    /// by SHA-256 of the exe and, beside it, the main assembly that carries the host's code.
    /// </summary>
    public static ServiceBinarySyncStatus CheckServiceBinarySync(string? bundledHostPath = null)
    {
        if (!OperatingSystem.IsWindows())
            return new ServiceBinarySyncStatus(false, false, null, "非 Windows 系统，无后台服务");
        var servicePath = WithService(ServiceQueryConfig, ReadBinaryPath);
        if (servicePath is null)
            return new ServiceBinarySyncStatus(false, false, null, "未安装后台服务");

        var bundled = bundledHostPath ?? HostProcessManager.BundledHostPath;
        if (!File.Exists(bundled))
            return new ServiceBinarySyncStatus(true, false, servicePath, "未找到主程序附带的被控端，无法比对");
        if (!File.Exists(servicePath))
            return new ServiceBinarySyncStatus(true, true, servicePath, "后台服务程序文件缺失：" + servicePath);

        try
        {
            // Both arguments are SHA-256 digests, so they are always 32 bytes long.
            // FixedTimeEquals then returns true only when every byte matches.
            bool same = CryptographicOperations.FixedTimeEquals(HashHostBinary(servicePath), HashHostBinary(bundled));
            return new ServiceBinarySyncStatus(true, !same, servicePath,
                same ? "后台服务已与当前主程序同步" : "后台服务版本过旧（与主程序哈希不一致）");
        }
        catch (Exception ex)
        {
            // Unreadable files give no verdict either way.
            return new ServiceBinarySyncStatus(true, false, servicePath, "无法读取服务程序：" + ex.Message);
        }
    }

    private static byte[] HashHostBinary(string exePath)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The exe bytes go in first and the same-named .dll after them, so a change in either file
        // changes the digest. When the .dll is absent, only the exe is hashed.
        sha.AppendData(File.ReadAllBytes(exePath));
        var mainAssembly = Path.ChangeExtension(exePath, ".dll");
        if (File.Exists(mainAssembly)) sha.AppendData(File.ReadAllBytes(mainAssembly));
        return sha.GetHashAndReset();
    }

    private static string? ReadBinaryPath(nint svc)
    {
        // This first call passes a zero-size buffer, so it is expected to fail and report the size
        // it needs. If needed stays 0, the query failed for some other reason, and the service
        // counts as having no readable path.
        QueryServiceConfig(svc, 0, 0, out var needed);
        if (needed == 0) return null;
        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!QueryServiceConfig(svc, buffer, needed, out _)) return null;
            var cfg = Marshal.PtrToStructure<QUERY_SERVICE_CONFIG>(buffer);
            var command = Marshal.PtrToStringUni(cfg.lpBinaryPathName)?.Trim() ?? string.Empty;
            // The command line is `"<exe>" --service`; the exe path is the quoted part.
            if (command.StartsWith('"'))
            {
                int close = command.IndexOf('"', 1);
                // The path is returned only when a closing quote follows a non-empty path. An
                // empty pair of quotes or an unclosed quote falls back to stripping the quote
                // characters.
                return close > 1 ? command[1..close] : command.Trim('"');
            }
            int exeEnd = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // This handles an unquoted command. The 4 keeps ".exe" itself, so `C:\h\x.exe
            // --service` gives `C:\h\x.exe`. A command with no ".exe" is returned whole.
            return exeEnd > 0 ? command[..(exeEnd + 4)] : command;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    // ─── UI side: re-launch elevated ───

    /// <summary>Updates the installed service to the bundled host through a UAC prompt (blocks until done).</summary>
    public static ServiceOperationResult TryUpdateInstalledService() =>
        RunElevated("--service-update", "后台服务已更新到当前版本");

    public static ServiceOperationResult TryInstallService() =>
        RunElevated("--service-install", "已安装并启动后台服务");

    public static ServiceOperationResult TryUninstallService() =>
        RunElevated("--service-uninstall", "已移除后台服务");

    private static ServiceOperationResult RunElevated(string verbSwitch, string successMessage)
    {
        // ProcessPath can be null when the running executable cannot be determined.
        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe))
            return new ServiceOperationResult(false, "无法定位主程序路径", false);
        try
        {
            // The Verb runas, which raises the UAC prompt, only takes effect with UseShellExecute.
            // Hidden keeps the elevated run windowless.
            using var proc = Process.Start(new ProcessStartInfo(exe, verbSwitch)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            if (proc is null) return new ServiceOperationResult(false, "无法启动管理员进程", false);
            // This blocks the calling thread until the elevated process exits, including while the
            // UAC prompt is open.
            proc.WaitForExit();
            return proc.ExitCode switch
            {
                ExitOk => new ServiceOperationResult(true, successMessage, false),
                ExitHostMissing => new ServiceOperationResult(false, "未找到 bin\\valrovio-win-host.exe，请重新安装或完整解压后重试", false),
                ExitNotInstalled => new ServiceOperationResult(false, "后台服务尚未安装", false),
                ExitAccessDenied => new ServiceOperationResult(false, "没有管理员权限，无法操作后台服务", false),
                var code => new ServiceOperationResult(false, $"后台服务操作失败（代码 {code}）", false),
            };
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            // Error 1223 means the user declined the UAC prompt. The true flag lets callers tell a
            // cancellation apart from a failure.
            return new ServiceOperationResult(false, "已取消管理员授权", true);
        }
        catch (Exception ex)
        {
            return new ServiceOperationResult(false, "后台服务操作失败：" + ex.Message, false);
        }
    }

    // ─── Elevated side (Program.Main switches) ───

    /// <summary>--service-install: copy the host, carry this user's host identity, settings and trusted
    /// devices over to the service store, create (or re-point) the service and start it.</summary>
    public static int RunElevatedServiceInstall(string[] args) => RunGuarded(() =>
    {
        if (!File.Exists(HostProcessManager.BundledHostPath)) return ExitHostMissing;
        // The settings, identity and trusted devices are carried over before the service is
        // opened. They are written even if creating or starting the service then fails.
        HostSettings.LoadOrCreate(BuiltInRelayConfig.Load(), null).SaveService();
        HostIdentityStore.MigrateUserToService(HostIdentityStore.GetUserIdentityPath(), HostIdentityStore.GetServiceIdentityPath());
        HostTrustedDeviceStore.TryMigrateUserToService(HostTrustedDeviceStore.GetUserStorePath(), HostTrustedDeviceStore.GetServiceStorePath());

        var scm = OpenScm(ScManagerConnect | ScManagerCreateService);
        try
        {
            var svc = OpenService(scm, ServiceName, ServiceQueryStatus | ServiceStop | ServiceStart | ServiceChangeConfig);
            try
            {
                // The service is stopped before CopyBundledHost so its files can be overwritten. A
                // fresh install (svc is 0) has nothing to stop.
                if (svc != 0) StopAndWait(svc);
                CopyBundledHost();
                if (svc != 0)
                {
                    // Passing null for the account keeps whatever account the service already has.
                    // Install also resets the display name, while update passes null and leaves it
                    // unchanged.
                    if (!ChangeServiceConfig(svc, ServiceWin32OwnProcess, ServiceAutoStart, ServiceErrorNormal,
                            ServiceCommandLine, null, 0, null, null, null, ServiceDisplayName))
                        throw new Win32Exception();
                }
                else
                {
                    // A null account here makes the new service run as LocalSystem.
                    svc = CreateService(scm, ServiceName, ServiceDisplayName,
                        ServiceQueryStatus | ServiceStop | ServiceStart | ServiceChangeConfig,
                        ServiceWin32OwnProcess, ServiceAutoStart, ServiceErrorNormal, ServiceCommandLine,
                        null, 0, null, null, null);
                    if (svc == 0) throw new Win32Exception();
                }
                StartAndWait(svc);
            }
            finally
            {
                // svc is still 0 here if CreateService failed, so there is no handle to close.
                if (svc != 0) CloseServiceHandle(svc);
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }
        return ExitOk;
    });

    /// <summary>--service-update: stop the service, copy the bundled host over its binary, carry the
    /// relay from this user's host settings to the service's, re-point and start it.</summary>
    public static int RunElevatedServiceUpdate(string[] args) => RunGuarded(() =>
    {
        if (!File.Exists(HostProcessManager.BundledHostPath)) return ExitHostMissing;
        var scm = OpenScm(ScManagerConnect);
        try
        {
            var svc = OpenService(scm, ServiceName, ServiceQueryStatus | ServiceStop | ServiceStart | ServiceChangeConfig);
            if (svc == 0)
            {
                // The last Win32 error must be read straight after the failing OpenService call,
                // before any other API call replaces it.
                if (Marshal.GetLastWin32Error() == ErrorServiceDoesNotExist) return ExitNotInstalled;
                throw new Win32Exception();
            }
            try
            {
                StopAndWait(svc);
                CopyBundledHost();
                // Read once the service has stopped, so nothing it saves is overwritten.
                var userSettings = HostSettings.LoadOrCreate(BuiltInRelayConfig.Load(), null);
                var serviceSettings = HostSettings.LoadOrCreateService(BuiltInRelayConfig.Load(), null);
                // Only the relay URL and secret come from the user settings. Every other service
                // setting keeps the value the service saved.
                serviceSettings.CustomRelayUrl = userSettings.CustomRelayUrl;
                serviceSettings.CustomRelaySecret = userSettings.CustomRelaySecret;
                serviceSettings.SaveService();
                if (!ChangeServiceConfig(svc, ServiceWin32OwnProcess, ServiceAutoStart, ServiceErrorNormal,
                        ServiceCommandLine, null, 0, null, null, null, null))
                    throw new Win32Exception();
                StartAndWait(svc);
            }
            finally
            {
                CloseServiceHandle(svc);
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }
        return ExitOk;
    });

    /// <summary>--service-uninstall: stop and delete the service and its copy of the host.</summary>
    public static int RunElevatedServiceUninstall() => RunGuarded(() =>
    {
        RemoveService();
        return ExitOk;
    });

    /// <summary>--uninstall-cleanup (run by the uninstaller): remove the service and the start-at-login entry.</summary>
    public static int RunElevatedUninstallCleanup() => RunGuarded(() =>
    {
        RemoveService();
        // This is only reached if RemoveService did not throw, so a failed service removal leaves
        // the start-at-login entry in place.
        WindowsAutoStartHelper.SetEnabled(false);
        return ExitOk;
    });

    /// <summary>
    /// --verify-service-sync [bundledHostPath]: 0 when the service is absent or in sync, 1 when it is
    /// outdated.
    /// </summary>
    public static int RunVerifyServiceSyncCli(string[] args)
    {
        int idx = Array.FindIndex(args, a => a.Equals("--verify-service-sync", StringComparison.OrdinalIgnoreCase));
        // The path argument is optional. A following switch is never taken as the path.
        string? path = idx >= 0 && idx + 1 < args.Length && !args[idx + 1].StartsWith("--", StringComparison.Ordinal)
            ? args[idx + 1]
            : null;
        var status = CheckServiceBinarySync(path);
        Console.WriteLine($"installed={status.ServiceInstalled} outdated={status.IsOutdated} binary={status.ServiceBinaryPath} {status.Detail}");
        // An absent service, or one that cannot be compared, exits 0. Only a confirmed hash
        // mismatch exits 1.
        return status.IsOutdated ? ExitFailed : ExitOk;
    }

    /// <summary>
    /// The exe path is quoted because a Program Files path has spaces. ReadBinaryPath parses
    /// exactly this form back.
    /// </summary>
    private static string ServiceCommandLine => $"\"{ServiceHostExePath}\" --service";

    private static void RemoveService()
    {
        var scm = OpenScm(ScManagerConnect);
        try
        {
            var svc = OpenService(scm, ServiceName, ServiceQueryStatus | ServiceStop | Delete);
            if (svc == 0)
            {
                // Nothing installed is what removal wants.
                if (Marshal.GetLastWin32Error() != ErrorServiceDoesNotExist) throw new Win32Exception();
            }
            else
            {
                try
                {
                    StopAndWait(svc);
                    if (!DeleteService(svc)) throw new Win32Exception();
                }
                finally
                {
                    CloseServiceHandle(svc);
                }
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }
        // Failure to delete the folder is ignored, because the service is already gone by this
        // point.
        try { if (Directory.Exists(ServiceHostDir)) Directory.Delete(ServiceHostDir, recursive: true); } catch { }
        // This runs whether or not a service existed, so the policy value is restored even after a
        // half-finished install.
        RestoreSoftwareSasGeneration();
    }

    /// <summary>Puts SoftwareSASGeneration back as the service found it (SoftwareSasPolicy backup).</summary>
    private static void RestoreSoftwareSasGeneration()
    {
        using var backup = Registry.LocalMachine.OpenSubKey(SoftwareSasPolicy.BackupSubKey);
        // If there is no backup key, every flag reads false and the value reads 0. Policy DWORDs
        // come back from the registry as int.
        var plan = SoftwareSasPolicy.PlanRestore(
            backupRecorded: backup?.GetValue("Recorded") is int recorded && recorded != 0,
            previouslyExisted: backup?.GetValue("Existed") is int existed && existed != 0,
            previousValue: backup?.GetValue("Value") is int value ? value : 0);
        if (!plan.ShouldModifyRegistry) return;
        using (var policy = Registry.LocalMachine.CreateSubKey(SoftwareSasPolicy.PolicySubKey))
        {
            if (plan.ShouldDeleteValue) policy.DeleteValue(SoftwareSasPolicy.ValueName, throwOnMissingValue: false);
            else policy.SetValue(SoftwareSasPolicy.ValueName, plan.RestoreValue, RegistryValueKind.DWord);
        }
        // The backup is dropped once it has been applied, so a later removal finds nothing
        // recorded.
        Registry.LocalMachine.DeleteSubKey(SoftwareSasPolicy.BackupSubKey, throwOnMissingSubKey: false);
    }

    private static int RunGuarded(Func<int> action)
    {
        try
        {
            return action();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorAccessDenied)
        {
            return ExitAccessDenied;
        }
        catch (UnauthorizedAccessException)
        {
            return ExitAccessDenied;
        }
        catch
        {
            // Any other failure collapses to 1, and its details are not passed back to the UI
            // process.
            return ExitFailed;
        }
    }

    private static nint OpenScm(uint access)
    {
        var scm = OpenSCManager(null, null, access);
        if (scm == 0) throw new Win32Exception();
        return scm;
    }

    private static T? WithService<T>(uint access, Func<nint, T?> read)
    {
        var scm = OpenSCManager(null, null, ScManagerConnect);
        // Queries connect only and return default on any failure. Not installed and unable to open
        // therefore look the same.
        if (scm == 0) return default;
        try
        {
            var svc = OpenService(scm, ServiceName, access);
            if (svc == 0) return default;
            try { return read(svc); }
            finally { CloseServiceHandle(svc); }
        }
        finally
        {
            CloseServiceHandle(scm);
        }
    }

    private static void StopAndWait(nint svc)
    {
        if (!ControlService(svc, ServiceControlStop, out _))
        {
            int err = Marshal.GetLastWin32Error();
            // A service that is already stopped is not an error here, so callers can stop
            // unconditionally.
            if (err != ErrorServiceNotActive) throw new Win32Exception(err);
        }
        // At one query every 250 ms, a 30-second wait is about 120 status queries. A timeout
        // surfaces as ExitFailed through RunGuarded.
        WaitForState(svc, ServiceStopped, TimeSpan.FromSeconds(30));
    }

    private static void StartAndWait(nint svc)
    {
        if (!StartService(svc, 0, null))
        {
            int err = Marshal.GetLastWin32Error();
            // A service that is already running counts as started, and the wait that follows
            // returns on the first poll.
            if (err != ErrorServiceAlreadyRunning) throw new Win32Exception(err);
        }
        WaitForState(svc, ServiceRunning, TimeSpan.FromSeconds(30));
    }

    private static void WaitForState(nint svc, uint wanted, TimeSpan timeout)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            if (!QueryServiceStatus(svc, out var st)) throw new Win32Exception();
            if (st.dwCurrentState == wanted) return;
            // A start that fell back to stopped has failed.
            if (wanted == ServiceRunning && st.dwCurrentState == ServiceStopped && sw.Elapsed > TimeSpan.FromSeconds(1))
                throw new InvalidOperationException("service stopped during start");
            Thread.Sleep(250);
        }
        throw new TimeoutException($"service did not reach state {wanted}");
    }

    /// <summary>
    /// Copies the bundled bin\ folder over the service copy. The stopped service's worker may hold
    /// its files for a moment, so a locked file is retried for a few seconds.
    /// </summary>
    private static void CopyBundledHost()
    {
        var sourceDir = Path.GetDirectoryName(HostProcessManager.BundledHostPath)!;
        Directory.CreateDirectory(ServiceHostDir);
        // Files are copied over the target, not mirrored. A file that exists only in the service
        // copy stays there.
        foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            // The relative path keeps bin\'s subfolder layout inside ServiceHostDir.
            var target = Path.Combine(ServiceHostDir, Path.GetRelativePath(sourceDir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Only IOException, such as a file that is still locked, is retried. The limit is 20
            // retries 500 ms apart, about 10 seconds, and the 21st failure propagates.
            // UnauthorizedAccessException is not retried and becomes ExitAccessDenied.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    File.Copy(file, target, overwrite: true);
                    break;
                }
                catch (IOException) when (attempt < 20)
                {
                    Thread.Sleep(500);
                }
            }
        }
    }
}
