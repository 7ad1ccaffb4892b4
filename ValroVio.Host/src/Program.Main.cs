using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text.Json.Nodes;
using ValroVio.Protocol;

namespace ValroVio.Host;

public static partial class Program
{
    // Signalled by whoever owns this host to stop it cleanly: the client for a user-mode host,
    // the session-0 broker for a service worker.
    private const string HostExitEventName = @"Local\ValroVio_Host_GracefulExit";

    private static readonly CancellationTokenSource HostCts = new();

    public static async Task<int> Main(string[] args)
    {
        // The host starts itself in the console user's session to reach that user's clipboard.
        if (args.Length >= 3 && args[0] == "--clipboard-helper")
        {
            return UserSessionClipboardBridge.RunHelperProcess(args[1], args[2]);
        }

        // -4 = DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2: capture and input use physical pixels.
        SetProcessDpiAwarenessContext(-4);
        timeBeginPeriod(1);

        _useServiceConfig = args.Contains("--service") || args.Contains("--service-config");
        // The service's worker runs on the service's token, where an elevated foreground window
        // does not block input.
        _integrityMonitor = new(_useServiceConfig, 8192u, 500L);
        if (_useServiceConfig)
        {
            HostLog.UseServiceLogPath();
        }

        var builtInRelay = BuiltInRelayConfig.Load()!;
        _relayManifestClient = RelayManifestClient.CreateDefault(builtInRelay, _useServiceConfig, HostLog.Warn);
        _relayManifestClient.StartBackgroundRefresh(HostCts.Token);

        _hostSettings = _useServiceConfig
            ? HostSettings.LoadOrCreateService(builtInRelay, _relayManifestClient)
            : HostSettings.LoadOrCreate(builtInRelay, _relayManifestClient);
        var opts = ParseArgs(args, _hostSettings, builtInRelay, _relayManifestClient);

        if (opts.ServiceMode)
        {
            // Session 0 runs only the broker; the host itself runs in the console session.
            HostCts.Cancel();
            _relayManifestClient.Dispose();
            HostLog.Info("[Service] Starting session-0 broker under the service control manager");
            ServiceBase.Run(new HostBrokerService());
            timeEndPeriod(1);
            return 0;
        }

        _activeAccessCode = opts.AccessCode;
        _activeDeviceName = opts.DeviceName;
        _activeDeviceId = opts.DeviceID;
        HostLog.Info($"[Host] Starting v{ReadHostVersion()} (build {ReadHostBuildNumber()}) device={opts.DeviceID} name=\"{opts.DeviceName}\" port={opts.ControlPort} relay={(string.IsNullOrWhiteSpace(opts.RelayUrl) ? "off (LAN only)" : opts.RelayUrl)} builtInRelay={opts.UsesBuiltInRelay} serviceConfig={_useServiceConfig} worker={opts.WorkerMode}");

        try
        {
            _hostIdentity = HostIdentityStore.LoadOrCreate(_useServiceConfig);
            HostLog.Info($"[AuthV3] Host identity {_hostIdentity.FingerprintFormatted}");
        }
        catch (Exception ex)
        {
            // Without an identity the host offers only the v2 challenge.
            HostLog.Warn($"[AuthV3] Host identity unavailable ({ex.GetType().Name}: {ex.Message}); auth v3 disabled");
        }
        try
        {
            _trustedDeviceStore = HostTrustedDeviceStore.LoadOrCreate(_useServiceConfig);
        }
        catch (Exception ex)
        {
            HostLog.Warn($"[AuthV3] Trusted device store unavailable ({ex.GetType().Name}: {ex.Message})");
        }

        var (hardwareEncoder, hardwareEncoderSource) = ResolveHardwareEncoderSetting(_hostSettings);
        SharedEncoder.AllowHardwareEncoder = hardwareEncoder;
        HostLog.Info($"[MF] Hardware encoder {(hardwareEncoder ? "enabled" : "disabled")} ({hardwareEncoderSource})");

        var displays = _sharedDisplays;
        RefreshDisplays(displays);
        HostLog.Info($"[Host] {displays.Count} display(s): {string.Join(", ", displays.Select(d => $"{d.DisplayID}:{d.Name} {d.Width}x{d.Height}"))}");
        var mac = ResolvePrimaryMacAddress();

        var ct = HostCts.Token;
        // A worker's event is global so the session-0 broker can signal it.
        var exitEventName = opts.WorkerMode ? HostBrokerService.WorkerExitEventName : HostExitEventName;
        var threads = new HostThreadContext
        {
            Cts = HostCts,
            Displays = displays,
            InputThreadDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously),
            CaptureThreadDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously),
            GracefulExitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, exitEventName),
        };
        new Thread(threads.RunInputThread) { IsBackground = true, Name = "ValroVio input" }.Start();
        new Thread(threads.RunCaptureThread) { IsBackground = true, Name = "ValroVio capture" }.Start();
        new Thread(() => threads.WatchGracefulExit(exitEventName)) { IsBackground = true, Name = "ValroVio exit watcher" }.Start();
        Console.CancelKeyPress += threads.OnCancelKeyPress;

        _sessionDisplayWatcher = new Win32SessionAndDisplayWatcher();
        SharedAudioCapturer.Start(pcm16 => _ = BroadcastSystemAudioAsync(pcm16));
        // Service-config hosts move their capture and input threads between desktops (lock screen,
        // UAC); their bindings are logged each second.
        if (_useServiceConfig)
        {
            _ = RunDesktopDiagnosticsLoopAsync(HostProcessIdentityInfo.GetCurrent(), ct);
        }

        var loops = new[]
        {
            RunHostLoopAsync("video fan-out", () => RunVideoFanOutConsumerLoopAsync(ct)),
            RunHostLoopAsync("cursor/clipboard", () => RunCursorAndClipboardLoopAsync(ct)),
            RunHostLoopAsync("heartbeat reaper", () => RunViewerHeartbeatReaperAsync(ct)),
            RunHostLoopAsync("runtime status", () => RunRuntimeStatusLoopAsync(ct)),
            RunHostLoopAsync("status pipe", () => LocalStatusPipeLoopAsync(opts, ct)),
            RunHostLoopAsync("LAN control", () => ControlLoopAsync(displays, opts, mac, ct)),
            RunHostLoopAsync("relay", () => RelayLoopAsync(displays, opts, mac, ct)),
        };
        await Task.WhenAll(loops);

        HostLog.Info("[Host] Shutting down");
        HostCts.Cancel();
        await Task.WhenAny(Task.WhenAll(threads.InputThreadDone.Task, threads.CaptureThreadDone.Task), Task.Delay(5000));
        _sessionDisplayWatcher.Dispose();
        _relayManifestClient.Dispose();
        PublishRuntimeStatus(false);
        timeEndPeriod(1);
        return 0;
    }

    /// <summary>Runs one background loop until the host stops; a failing loop is logged, not fatal.</summary>
    private static Task RunHostLoopAsync(string name, Func<Task> loop) => Task.Run(async () =>
    {
        try
        {
            await loop();
        }
        catch (OperationCanceledException) when (HostCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            HostLog.Error($"[Host] {name} loop stopped: {ex.GetType().Name}: {ex.Message}");
        }
    });

    /// <summary>MAC of the adapter that carries the default IPv4 route, for Wake-on-LAN; empty when none.</summary>
    private static string ResolvePrimaryMacAddress()
    {
        var nic = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet)
            .OrderByDescending(n => n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
            .FirstOrDefault();
        var bytes = nic?.GetPhysicalAddress().GetAddressBytes();
        return bytes is { Length: 6 } ? string.Join(":", bytes.Select(b => b.ToString("X2"))) : string.Empty;
    }

    /// <summary>Hands one accepted LAN viewer to its session handler.</summary>
    private static async Task HandleClientAsync(TcpClient client, UdpClient? lanUdpServer, List<WinDisplayInfo> displays, HostOptions opts, string mac, CancellationToken ct)
    {
        try
        {
            await HandleLanViewerAsync(ct, lanUdpServer, client, displays, opts, mac);
        }
        catch (Exception ex)
        {
            HostLog.Warn($"[LAN] Viewer session failed: {ex.GetType().Name}: {ex.Message}");
            client.Dispose();
        }
    }

    /// <summary>
    /// Keeps the host registered on its relay while a relay URL is set: connect, register, serve
    /// relay viewers until the connection drops, then refresh the relay manifest, back off and retry.
    /// </summary>
    private static async Task RelayLoopAsync(List<WinDisplayInfo> displays, HostOptions opts, string mac, CancellationToken ct)
    {
        var backoffMs = 1000;
        while (!ct.IsCancellationRequested && !string.IsNullOrWhiteSpace(opts.RelayUrl))
        {
            var state = new RelaySessionState
            {
                Relay = new RelayConnection(),
                KeepAliveCts = CancellationTokenSource.CreateLinkedTokenSource(ct),
                Displays = displays,
                Opts = opts,
                Ct = ct,
                Mac = mac,
            };
            state.ActiveP2p = new RelayP2PRoomManager(
                state.SendLocalCandidateAsync, state.OnTransportPathChanged, state.OnFastControlDatagram, state.OnReverseMedia);
            var registered = false;
            try
            {
                var tls = opts.UsesBuiltInRelay ? RelayTlsOptions.BuiltInPinned(opts.RelaySpkiPins) : RelayTlsOptions.SelfHosted;
                await state.Relay.ConnectAsync(opts.RelayUrl, tls, ct);
                await state.Relay.SendEnvelopeAsync(BuildRelayRegisterEnvelope(opts), ct);
                registered = true;
                _relayConnected = true;
                HostLog.Info($"[Relay] Connected to {state.Relay.Endpoint?.NormalizedUrl} ({state.Relay.Endpoint?.Mode}); register sent for device {opts.DeviceID}");
                _ = state.KeepAliveLoopAsync();
                await state.Relay.ReceiveLoopAsync(state.HandleEnvelope, ct);
                if (!ct.IsCancellationRequested) HostLog.Warn("[Relay] Connection closed by relay");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                HostLog.Warn($"[Relay] {(registered ? "Connection lost" : "Connect failed")} ({opts.RelayUrl}): {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                _relayConnected = false;
                state.KeepAliveCts.Cancel();
                if (registered)
                {
                    DropRelayPeers(state.RelayPeers);
                }
                state.ActiveP2p.Dispose();
                state.Relay.Dispose();
                state.KeepAliveCts.Dispose();
            }

            if (ct.IsCancellationRequested) break;
            // Only a relay that answered "registered" resets the back-off; one that refuses is retried ever more slowly.
            if (state.RelayRegistered) backoffMs = 1000;
            try
            {
                if (_relayManifestClient is { } manifest) await manifest.TryRefreshAfterConnectFailureAsync(ct);
                await Task.Delay(backoffMs, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            backoffMs = Math.Min(backoffMs * 2, 30_000);
        }
    }

    /// <summary>
    /// The host's register envelope: the relay answers "registered" with the device id (assigned
    /// when none is sent) and owner token, and pairs viewers that send connectToDevice for it.
    /// </summary>
    private static JsonObject BuildRelayRegisterEnvelope(HostOptions opts)
    {
        var env = new JsonObject
        {
            ["type"] = "register",
            ["deviceName"] = opts.DeviceName,
            ["platform"] = "Windows",
        };
        if (!string.IsNullOrWhiteSpace(opts.DeviceID)) env["deviceID"] = ValroVioConstants.NormalizeDeviceID(opts.DeviceID);
        if (!string.IsNullOrWhiteSpace(_hostSettings.OwnerToken)) env["ownerToken"] = _hostSettings.OwnerToken;
        if (!string.IsNullOrEmpty(opts.RelaySecret)) env["authToken"] = opts.RelaySecret;
        return env;
    }
}
