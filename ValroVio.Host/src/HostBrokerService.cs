using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using ValroVio.Protocol;

namespace ValroVio.Host;

/// <summary>
/// Service mode (--service), in session 0 under the service control manager. It keeps one host
/// worker (--worker --service-config) running as LocalSystem in the active console session, so
/// the worker can follow the input desktop onto the lock and UAC screens, restarts it when the
/// console session changes or the worker exits, and answers sendSAS on the broker pipe: only a
/// service can generate the Secure Attention Sequence.
/// </summary>
internal sealed class HostBrokerService : ServiceBase
{
    internal const string BrokerPipeName = "ValroVioBrokerControl";
    internal const string WorkerExitEventName = @"Global\ValroVio_HostWorker_GracefulExit";

    /// <summary>
    /// WTSGetActiveConsoleSessionId returns 0xFFFFFFFF when no session is attached to the console.
    /// </summary>
    private const uint InvalidSessionId = 0xFFFFFFFF;
    private const uint TOKEN_ASSIGN_PRIMARY = 0x0001;
    private const uint TOKEN_DUPLICATE = 0x0002;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint TOKEN_ADJUST_DEFAULT = 0x0080;
    private const uint TOKEN_ADJUST_SESSIONID = 0x0100;
    private const uint MAXIMUM_ALLOWED = 0x02000000;
    private const int TokenSessionId = 12;
    private const uint NORMAL_PRIORITY_CLASS = 0x00000020;
    private const uint CREATE_NO_WINDOW = 0x08000000;

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(nint hProcess, uint exitCode);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(nint hProcess, out uint exitCode);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint existingToken, uint desiredAccess, nint tokenAttributes,
        int impersonationLevel, int tokenType, out nint newToken);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(nint token, int infoClass, ref uint info, int infoLength);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUserW(nint token, string? applicationName, string commandLine,
        nint processAttributes, nint threadAttributes, bool inheritHandles, uint creationFlags,
        nint environment, string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);
    // SendSAS(FALSE): the caller is a service. Windows honours it only when the
    // SoftwareSASGeneration policy allows services.
    [DllImport("sas.dll")]
    private static extern void SendSAS(bool asUser);

    /// <summary>
    /// The field order and types must match the Win32 STARTUPINFOW layout. cb is filled from
    /// Marshal.SizeOf, so any change here changes the size the API checks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public uint dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public ushort wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    private struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }

    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// An AutoResetEvent collapses several session changes that arrive before the supervisor waits
    /// into one wake-up. The supervisor then re-reads the console session itself.
    /// </summary>
    private readonly AutoResetEvent _sessionChanged = new(false);
    private Thread? _supervisor;

    public HostBrokerService()
    {
        ServiceName = "ValroVioHost";
        CanHandleSessionChangeEvent = true;
        CanShutdown = true;
        // Nothing goes to the event log automatically. The service reports through HostLog.
        AutoLog = false;
    }

    protected override void OnStart(string[] args)
    {
        _supervisor = new Thread(SuperviseWorker) { IsBackground = true, Name = "ValroVio broker" };
        _supervisor.Start();
        _ = Task.Run(() => RunControlPipeAsync(_cts.Token));
    }

    protected override void OnStop() => StopBroker();

    protected override void OnShutdown() => StopBroker();

    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
        HostLog.Info($"[Service] Session change {changeDescription.Reason} session={changeDescription.SessionId}");
        _sessionChanged.Set();
    }

    private void StopBroker()
    {
        _cts.Cancel();
        // The 15 s bound covers the longest StopWorker: a 10 s graceful wait plus 5 s after
        // TerminateProcess. The supervisor is a background thread, so a Join that times out does
        // not keep the process alive.
        _supervisor?.Join(15_000);
    }

    /// <summary>
    /// One worker at a time in the active console session. A session change that moves the
    /// console restarts it there; a worker that exits is restarted after a delay that grows while
    /// it keeps exiting quickly.
    /// </summary>
    private void SuperviseWorker()
    {
        var ct = _cts.Token;
        // The restart delay doubles from 2 s up to 60 s: 2, 4, 8, 16, 32, then 60 s.
        var restartDelayMs = 2000;
        while (!ct.IsCancellationRequested)
        {
            var sessionId = WTSGetActiveConsoleSessionId();
            if (sessionId == InvalidSessionId)
            {
                // No session is attached to the console (for example during a session switch).
                WaitHandle.WaitAny(new[] { _sessionChanged, ct.WaitHandle }, 2000);
                continue;
            }

            var worker = StartWorker(sessionId, out var workerPid);
            if (worker is null)
            {
                // A session change or service stop cuts this wait short. The delay still doubles
                // for the next failed start.
                WaitHandle.WaitAny(new[] { _sessionChanged, ct.WaitHandle }, restartDelayMs);
                restartDelayMs = Math.Min(restartDelayMs * 2, 60_000);
                continue;
            }

            using (worker)
            {
                var started = Stopwatch.StartNew();
                HostLog.Info($"[Service] Worker pid={workerPid} started in session {sessionId}");
                while (true)
                {
                    // The array order fixes the result: 0 is worker exit, 1 is a session change, 2
                    // is service stop.
                    var signalled = WaitHandle.WaitAny(new[] { worker, _sessionChanged, ct.WaitHandle });
                    if (signalled == 0)
                    {
                        GetExitCodeProcess(worker.SafeWaitHandle.DangerousGetHandle(), out var exitCode);
                        HostLog.Warn($"[Service] Worker pid={workerPid} exited with code {exitCode} after {started.Elapsed.TotalSeconds:F0}s");
                        // A worker that ran for more than 60 s resets the delay to 2 s. One that
                        // exited sooner doubles it, up to 60 s.
                        restartDelayMs = started.Elapsed.TotalSeconds > 60 ? 2000 : Math.Min(restartDelayMs * 2, 60_000);
                        // Only a service stop ends this delay early. A session change during it
                        // stays signalled and is seen by the next inner wait.
                        WaitHandle.WaitAny(new[] { ct.WaitHandle }, restartDelayMs);
                        break;
                    }
                    // A session change that leaves the same session on the console keeps the
                    // current worker running and goes back to waiting.
                    if (signalled == 2 || WTSGetActiveConsoleSessionId() != sessionId)
                    {
                        StopWorker(worker, workerPid);
                        restartDelayMs = 2000;
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Starts this executable as the worker with the service's own LocalSystem token moved into
    /// the given session, on that session's interactive desktop. Returns a handle signalled when
    /// the worker exits, or null when it could not be started.
    /// </summary>
    private static ManualResetEvent? StartWorker(uint sessionId, out uint pid)
    {
        pid = 0;
        var exe = Environment.ProcessPath;
        // ProcessPath can be null or empty, and then no command line can be built.
        if (string.IsNullOrWhiteSpace(exe)) return null;
        nint processToken = 0, primaryToken = 0;
        try
        {
            // Moving a token to another session needs TOKEN_ADJUST_SESSIONID on the token and the
            // TCB privilege, which LocalSystem holds.
            if (!OpenProcessToken(GetCurrentProcess(),
                    TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_QUERY | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID,
                    out processToken)
                || !DuplicateTokenEx(processToken, MAXIMUM_ALLOWED, 0, 2 /* SecurityImpersonation */, 1 /* TokenPrimary */, out primaryToken)
                || !SetTokenInformation(primaryToken, TokenSessionId, ref sessionId, sizeof(uint)))
            {
                // The || chain stops at the first call that fails, so the logged error belongs to
                // that call.
                HostLog.Warn($"[Service] Cannot prepare worker token for session {sessionId}: Win32 error {Marshal.GetLastWin32Error()}");
                return null;
            }

            // The broker's own switches other than --service (for example --port) go to the worker.
            var forwarded = Environment.GetCommandLineArgs().Skip(1)
                .Where(a => a != "--service" && a != "--worker" && a != "--service-config")
                .Select(a => "\"" + a.Replace("\"", "\\\"") + "\"");
            // TrimEnd removes the trailing space left when no arguments are forwarded.
            var commandLine = $"\"{exe}\" --worker --service-config {string.Join(" ", forwarded)}".TrimEnd();
            // winsta0\default is the interactive window station and default desktop of the target
            // session.
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = "winsta0\\default" };
            // No handles are inherited. A zero environment block gives the worker the broker's own
            // environment, and its working directory is the executable's folder.
            if (!CreateProcessAsUserW(primaryToken, null, commandLine, 0, 0, false, NORMAL_PRIORITY_CLASS | CREATE_NO_WINDOW,
                    0, Path.GetDirectoryName(exe), ref si, out var pi))
            {
                HostLog.Warn($"[Service] CreateProcessAsUser failed for session {sessionId}: Win32 error {Marshal.GetLastWin32Error()}");
                return null;
            }
            // Only the process handle is kept. The thread handle is closed at once so it does not
            // leak.
            CloseHandle(pi.hThread);
            pid = pi.dwProcessId;
            // The process handle now belongs to this event's SafeWaitHandle. Waiting on the event
            // waits for the worker to exit, and disposing the event closes the handle.
            return new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(pi.hProcess, ownsHandle: true) };
        }
        finally
        {
            // The tokens are closed on every path. The started process does not depend on these
            // handles.
            if (primaryToken != 0) CloseHandle(primaryToken);
            if (processToken != 0) CloseHandle(processToken);
        }
    }

    /// <summary>Asks the worker to exit through its exit event; terminates it after 10 s.</summary>
    private static void StopWorker(ManualResetEvent worker, uint pid)
    {
        HostLog.Info($"[Service] Stopping worker pid={pid}");
        // If the worker has not created its exit event, no request is sent and the worker is
        // terminated after the 10 s wait.
        if (EventWaitHandle.TryOpenExisting(WorkerExitEventName, out var exitEvent))
        {
            using (exitEvent) exitEvent.Set();
        }
        if (!worker.WaitOne(10_000))
        {
            HostLog.Warn($"[Service] Worker pid={pid} did not exit in time; terminating");
            TerminateProcess(worker.SafeWaitHandle.DangerousGetHandle(), 1);
            // A bounded wait, so a process that lingers after termination cannot block the
            // supervisor for more than another 5 s.
            worker.WaitOne(5_000);
        }
    }

    private static async Task RunControlPipeAsync(CancellationToken ct)
    {
        HostLog.Info($"[Service] Broker control pipe listening on \\\\.\\pipe\\{BrokerPipeName}");
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Only LocalSystem, which the worker runs as, may connect.
                var security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                // Only one server instance exists at a time, so requests are served one after
                // another. A new instance is created for each request.
                await using var pipe = NamedPipeServerStreamAcl.Create(BrokerPipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
                await pipe.WaitForConnectionAsync(ct);
                await HandleBrokerRequestAsync(pipe, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                HostLog.Warn($"[Service] Broker pipe error: {ex.GetType().Name}: {ex.Message}");
                // Cancellation during the pause also ends the loop.
                try { await Task.Delay(1000, ct); } catch { break; }
            }
        }
    }

    /// <summary>
    /// Serves one request line in HostLocalStatusChannel's format and writes one reply line:
    /// sendSAS generates the Secure Attention Sequence, anything else is refused.
    /// </summary>
    internal static async Task HandleBrokerRequestAsync(Stream pipe, CancellationToken ct)
    {
        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The same 2 s token is used for reading the request and for writing the reply, so the
        // whole exchange must finish within 2 s.
        readCts.CancelAfter(2000);
        // leaveOpen keeps the pipe usable after the reader is disposed, so the reply can still be
        // written.
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
        var line = await reader.ReadLineAsync(readCts.Token);
        // Blank or over-long lines get no reply at all, not an error response.
        if (string.IsNullOrWhiteSpace(line) || line.Length > HostLocalStatusChannel.MaxMessageChars) return;

        var request = HostLocalStatusChannel.DeserializeRequest(line);
        HostLocalIpcResponse response;
        if (request is null)
        {
            response = new HostLocalIpcResponse { Ok = false, Error = "invalid request" };
        }
        else if (request.Command.Equals("sendSAS", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // The policy is written before every SendSAS, because a call from a service is
                // honoured only while the policy allows services.
                EnsureServicesMayGenerateSas();
                // SendSAS returns nothing, so Ok = true means the call was made, not that the
                // sequence was confirmed.
                SendSAS(false);
                HostLog.Info("[SAS] Broker executed SendSAS(FALSE)");
                response = new HostLocalIpcResponse { Ok = true };
            }
            catch (Exception ex)
            {
                HostLog.Warn($"[SAS] SendSAS failed: {ex.GetType().Name}: {ex.Message}");
                response = new HostLocalIpcResponse { Ok = false, Error = "SendSAS failed: " + ex.Message };
            }
        }
        else
        {
            response = new HostLocalIpcResponse { Ok = false, Error = "unknown command" };
        }

        await pipe.WriteAsync(HostLocalStatusChannel.SerializeResponse(response), readCts.Token);
        await pipe.FlushAsync(readCts.Token);
    }

    /// <summary>
    /// Sets SoftwareSASGeneration so that services may call SendSAS, recording the earlier value
    /// once (SoftwareSasPolicy); the client's service removal puts it back.
    /// </summary>
    private static void EnsureServicesMayGenerateSas()
    {
        using var backup = Registry.LocalMachine.CreateSubKey(SoftwareSasPolicy.BackupSubKey);
        using var policy = Registry.LocalMachine.CreateSubKey(SoftwareSasPolicy.PolicySubKey);
        var current = policy.GetValue(SoftwareSasPolicy.ValueName);
        var plan = SoftwareSasPolicy.PlanInstall(
            backupAlreadyRecorded: backup.GetValue("Recorded") is int recorded && recorded != 0,
            currentExists: current is int,
            currentValue: current is int value ? value : 0);
        if (plan.ShouldRecordBackup)
        {
            backup.SetValue("Existed", plan.BackupPreviouslyExisted ? 1 : 0, RegistryValueKind.DWord);
            backup.SetValue("Value", plan.BackupPreviousValue, RegistryValueKind.DWord);
            // Recorded is written last. If an earlier write throws, the flag stays unset and the
            // backup is attempted again on the next request.
            backup.SetValue("Recorded", 1, RegistryValueKind.DWord);
        }
        // The target value is written on every call, even when it is already in place.
        policy.SetValue(SoftwareSasPolicy.ValueName, plan.TargetValue, RegistryValueKind.DWord);
    }
}
