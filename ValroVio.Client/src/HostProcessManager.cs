using System.Diagnostics;
using ValroVio.Protocol;

namespace ValroVio.Client;

/// <summary>
/// Runs this computer's host for the client: the bundled bin\valrovio-win-host.exe as a child
/// process with the host settings' device id, access code and relay, unless the Windows service
/// is installed, which then runs the host itself. Status comes from the file a user-mode host
/// writes every 4 s or, for the service (which writes none), from the local status pipe; the
/// access code, trusted devices and security settings go through the pipe.
/// Neither HostSettings nor ClientSettings has a field for a paused host, so a pause lasts until
/// the host is started again or the client restarts.
/// </summary>
internal sealed class HostProcessManager : IDisposable
{
    /// <summary>The signal a user-mode host watches to shut down cleanly (host Program.Main).</summary>
    private const string HostExitEventName = @"Local\ValroVio_Host_GracefulExit";
    /// <summary>A status file older than this belongs to a host that is gone (it is rewritten every 4 s).</summary>
    private const long StatusStaleAfterMs = 15_000;

    public static string BundledHostPath => Path.Combine(AppContext.BaseDirectory, "bin", "valrovio-win-host.exe");

    private readonly object _lock = new();
    private HostSettings _settings;
    private Process? _process;
    private bool _paused;
    private bool _disposed;

    public HostProcessManager()
    {
        _settings = LoadSettings();
    }

    public bool HostBinaryExists => File.Exists(BundledHostPath);

    public (HostSettings Settings, HostRuntimeStatus? Status, bool IsRunning) GetSnapshot()
    {
        lock (_lock)
        {
            bool ownRunning = IsOwnProcessRunningLocked();
            bool serviceRunning = !ownRunning && WindowsServiceHelper.IsServiceRunning();
            HostRuntimeStatus? status = null;
            if (!serviceRunning)
            {
                // A user-mode host: ours, or one left running by an earlier client.
                status = ReadLiveStatusFile(ownRunning ? _process!.Id : null);
            }
            if (status is null && (ownRunning || serviceRunning))
                status = HostLocalStatusChannel.TryQueryStatus();
            bool isRunning = ownRunning || serviceRunning || status is not null;
            return (_settings, isRunning ? status : null, isRunning);
        }
    }

    /// <summary>Starts the host at launch unless the user paused it or the service runs it.</summary>
    public void EnsureStartedIfEnabled()
    {
        lock (_lock)
        {
            if (!_paused) StartLocked();
        }
    }

    /// <summary>Starts (resumes) the host and remembers that it is enabled.</summary>
    public bool StartHost()
    {
        lock (_lock)
        {
            _paused = false;
            return StartLocked();
        }
    }

    /// <summary>
    /// Stops the bundled host and remembers that it is paused. The service, when installed, is
    /// not stopped: that needs elevation and is the service setting's job.
    /// </summary>
    public void PauseHost()
    {
        lock (_lock) _paused = true;
        StopHost();
    }

    public void StopHost()
    {
        Process? proc;
        lock (_lock)
        {
            proc = _process;
            _process = null;
        }
        if (proc is null) return;
        try
        {
            if (!proc.HasExited)
            {
                // Ask for a clean exit first (the host then writes its final status), then kill.
                try
                {
                    using var exit = EventWaitHandle.OpenExisting(HostExitEventName);
                    exit.Set();
                }
                catch { }
                if (!proc.WaitForExit(5000))
                {
                    proc.Kill(entireProcessTree: true);
                    proc.WaitForExit(2000);
                }
            }
        }
        catch { }
        finally
        {
            proc.Dispose();
        }
    }

    /// <summary>
    /// A new 6-digit code: the running host makes and saves it; with no host answering, the
    /// code is saved to the host settings and a bundled host is restarted to pick it up.
    /// </summary>
    public string RegenerateAccessCode()
    {
        var code = HostLocalStatusChannel.TryRegenerateAccessCode();
        lock (_lock)
        {
            if (code is not null)
            {
                _settings = LoadSettings();
                return code;
            }
            code = ValroVioPaths.GenerateAccessCode();
            _settings.AccessCode = code;
            _settings.Save();
            if (IsOwnProcessRunningLocked())
            {
                // Monitor locks are re-entrant, so StopHost may run under _lock here.
                StopHost();
                StartLocked();
            }
            return code;
        }
    }

    public (IReadOnlyList<TrustedDeviceInfo> Trusted, string? Fingerprint, bool ServiceIsStale) ListTrustedDevices()
    {
        var resp = HostLocalStatusChannel.TryListTrustedDevices();
        // The list comes from the service when it runs; an outdated service binary may answer
        // differently from the bundled host.
        bool serviceIsStale = WindowsServiceHelper.IsServiceRunning() && WindowsServiceHelper.CheckServiceBinarySync().IsOutdated;
        if (resp is { Ok: true })
        {
            var fingerprint = resp.IdentityFingerprint ?? resp.Status?.IdentityFingerprint;
            return (resp.TrustedDevices ?? new List<TrustedDeviceInfo>(), fingerprint, serviceIsStale);
        }
        var (_, status, _) = GetSnapshot();
        return (Array.Empty<TrustedDeviceInfo>(), status?.IdentityFingerprint, serviceIsStale);
    }

    public bool RevokeTrustedDevice(string id) =>
        HostLocalStatusChannel.TryRevokeTrustedDevice(id) is { Ok: true };

    /// <summary>
    /// Changes the two security settings on the running host, which saves them; with no host
    /// answering they are saved to the host settings for its next start. A null leaves that
    /// setting as it is.
    /// </summary>
    public bool UpdateSecuritySettings(bool? rejectLegacyClients, bool? trustedDevicesOnly)
    {
        var resp = HostLocalStatusChannel.TryUpdateSecuritySettings(rejectLegacyClients, trustedDevicesOnly);
        lock (_lock)
        {
            if (resp is { Ok: true })
            {
                _settings = LoadSettings();
                return true;
            }
            if (resp is not null || IsOwnProcessRunningLocked() || WindowsServiceHelper.IsServiceRunning())
                return false;
            try
            {
                if (rejectLegacyClients.HasValue) _settings.RejectLegacyClients = rejectLegacyClients.Value;
                if (trustedDevicesOnly.HasValue) _settings.TrustedDevicesOnly = trustedDevicesOnly.Value;
                _settings.Save();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    private bool StartLocked()
    {
        if (_disposed) return false;
        if (IsOwnProcessRunningLocked()) return true;
        // The installed service runs the host; a second one here would fight it for the ports.
        if (WindowsServiceHelper.IsServiceInstalled()) return WindowsServiceHelper.IsServiceRunning();
        // A host left running by an earlier client keeps running.
        if (ReadLiveStatusFile(null) is not null) return true;
        var exe = BundledHostPath;
        if (!File.Exists(exe)) return false;

        _settings = LoadSettings();
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
        };
        psi.ArgumentList.Add("--port");
        psi.ArgumentList.Add(ValroVioConstants.DefaultControlPort.ToString());
        // Empty values are left out: the host reads an explicit empty --relay as "LAN only".
        AddArg(psi, "--device-id", _settings.DeviceID);
        AddArg(psi, "--access-code", _settings.AccessCode);
        AddArg(psi, "--name", _settings.DeviceName);
        // The custom relay of the settings page (ClientSettings) comes first, as in
        // MainWindow.ResolveRelayEndpoint; without one the host settings' own relay stays.
        var client = ClientSettings.Load();
        var (relayUrl, relaySecret) = string.IsNullOrWhiteSpace(client.CustomRelayUrl)
            ? (_settings.CustomRelayUrl, _settings.CustomRelaySecret)
            : (client.CustomRelayUrl, client.CustomRelaySecret);
        AddArg(psi, "--relay", relayUrl);
        AddArg(psi, "--relay-secret", relaySecret);
        try
        {
            _process = Process.Start(psi);
            return _process is not null;
        }
        catch
        {
            _process = null;
            return false;
        }
    }

    private static void AddArg(ProcessStartInfo psi, string name, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        psi.ArgumentList.Add(name);
        psi.ArgumentList.Add(value);
    }

    private bool IsOwnProcessRunningLocked()
    {
        try
        {
            return _process is { HasExited: false };
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The user-mode host's status file, when it is fresh, says the host runs, and its process is
    /// alive (and is <paramref name="expectedPid"/> when given).
    /// </summary>
    private static HostRuntimeStatus? ReadLiveStatusFile(int? expectedPid)
    {
        var status = HostRuntimeStatus.TryLoad();
        if (status is not { Running: true }) return null;
        if (expectedPid is { } pid && status.Pid != pid) return null;
        if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - status.UpdatedAtUnixMs > StatusStaleAfterMs) return null;
        try
        {
            using var proc = Process.GetProcessById(status.Pid);
            return proc.HasExited ? null : status;
        }
        catch
        {
            return null;
        }
    }

    private static HostSettings LoadSettings() => HostSettings.LoadOrCreate(BuiltInRelayConfig.Load(), null);

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
        }
        // Only the process handle is released: MainWindow calls StopHost before this on exit.
        _process?.Dispose();
        _process = null;
    }
}
