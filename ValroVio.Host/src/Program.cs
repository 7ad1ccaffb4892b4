/*
 * Holds the process-wide state of the remote-desktop host and the helpers that move data between
 * that state and connected viewers. Runtime status is assembled from these fields, the viewer
 * table and a capped pairing history, and a background loop writes it every few seconds unless the
 * host runs in service mode. Command-line parsing layers switches over saved settings and then
 * resolves the relay endpoint. Outgoing system audio and status updates fan out to each qualifying
 * viewer. Input events, desktop rebinds and system commands are queued to one dedicated thread
 * that drains them in batches. Encoded video frames go into a channel where, when a write fails, a
 * keyframe displaces an older item.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Collections.Concurrent;
using ValroVio.Protocol;

namespace ValroVio.Host;

public static partial class Program
{
    private const int RelayMaxEncodeWidth = 1920;
    /// <summary>
    /// Bitrates are in bits per second: 6_000_000 is 6 Mbit/s and 12_000_000 is 12 Mbit/s.
    /// </summary>
    private const int RelayMaxBitrate = 6_000_000;
    private const int WanP2PInitialBitrate = 12_000_000;

    // Static-content refinement delay: once the screen stops changing, wait this
    // long before encoding a lossless refine keyframe.
    private const ulong StaticRefinementDelayMicros = 350_000; // 350 ms

    // Keyframe (IDR) fallback intervals for clean and lossy encoding.
    private const int CleanGopSeconds = 12;
    private const int LossyGopSeconds = 6;

    private static bool _bweEnableFec = false;

    /// <summary>
    /// Size of the most recent encoded output. Zero means nothing has been recorded, and
    /// BroadcastHostStatusStreamInfoAsync then falls back to the display size rounded down to even.
    /// </summary>
    private static int _lastEncodedWidth;
    private static int _lastEncodedHeight;
    private static int _lastEncoderGeneration;
    private static int _maxEncodeWidth;
    private static int _maxEncodeHeight;
    private static bool _relayRateConstrained;

    // Host-composite cursor mode: when true, the OS cursor is hidden while the
    // cursor is composited into the captured video.
    private static volatile bool _compositeCursorInVideo;

    private static ulong _lastContentChangeMicros;
    private static long _lastInputEventMicros;
    private static bool _preferHdr10;
    private static uint _frameCounter;
    /// <summary>
    /// Incremented atomically once per audio broadcast, so every viewer that receives the same PCM
    /// chunk sees the same frame ID.
    /// </summary>
    private static uint _audioFrameCounter;
    private static bool _privacyEnabled;
    private static HostIdentityKeyPair? _hostIdentity;
    private static HostTrustedDeviceStore? _trustedDeviceStore;
    private static RelayManifestClient? _relayManifestClient;
    private static HostWallpaperPayload? _cachedWallpaper;
    /// <summary>
    /// Changed only while PairingEventsLock is held, so the sequence numbers in RecentPairingEvents
    /// strictly increase.
    /// </summary>
    private static long _pairingEventSeq;
    private static bool _useServiceConfig;
    // Whether the host is currently connected to the relay. Carried into the
    // runtime status so viewers can tell when the host lost its upstream.
    private static volatile bool _relayConnected;
    private static string? _activeDeviceId;
    // Set when a session or display change requires the capture loop to re-check
    // its desktop binding before producing the next frame.
    private static int _forceDesktopCheck;
    private static int _pendingDisplayChange;
    private static int _pendingSessionUnlock;
    /// <summary>
    /// Nonzero while a capture-stall notice is active. It is read with Volatile.Read so that status
    /// payloads built on other threads include the capture-interrupted message.
    /// </summary>
    private static int _captureStalledNoticeActive;
    // Lock state of the user-mode (non-service) host. A user process cannot
    // capture or inject into the lock screen, so the locked state is tracked
    // explicitly and reported to viewers.
    private static volatile bool _nonServiceScreenLocked;

    private static Win32SessionAndDisplayWatcher? _sessionDisplayWatcher;

    internal const int ViewerIdleTimeoutMs = 15000;

    /// <summary>
    /// Win32 call that sets the DPI awareness of the whole process; the argument is a DPI awareness
    /// context handle.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
    private static extern bool SetProcessDpiAwarenessContext(nint value);

    // winmm.dll multimedia timer resolution, used to tighten the capture waker's
    // wait jitter.
    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    private static extern uint timeBeginPeriod(uint uPeriod);

    /// <summary>
    /// Pairs with timeBeginPeriod; each raised resolution should be released with the same period
    /// value.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    private static extern uint timeEndPeriod(uint uPeriod);

    /// <summary>
    /// Appends a pairing event under PairingEventsLock. A blank name or platform is replaced with a
    /// placeholder, and other values are trimmed. The list is then cut to the newest 16 by removing
    /// from the front, so a 17th event evicts the oldest.
    /// </summary>
    private static void RecordPairingNotification(string deviceName, string platform)
    {
        lock (PairingEventsLock)
        {
            _pairingEventSeq++;
            RecentPairingEvents.Add(new PairingNotificationEvent
            {
                Sequence = _pairingEventSeq,
                DeviceName = string.IsNullOrWhiteSpace(deviceName) ? "Remote Controller" : deviceName.Trim(),
                Platform = string.IsNullOrWhiteSpace(platform) ? "unknown" : platform.Trim(),
                PairedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
            while (RecentPairingEvents.Count > 16)
            {
                RecentPairingEvents.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Copies the list inside the lock so that callers such as BuildRuntimeStatus can enumerate it
    /// while other threads keep adding events.
    /// </summary>
    private static List<PairingNotificationEvent> SnapshotRecentPairings()
    {
        lock (PairingEventsLock)
        {
            return RecentPairingEvents.ToList();
        }
    }

    /// <summary>
    /// Builds a status snapshot from static fields and the viewer table. RelayConnected is forced
    /// to false when running is false, and only authenticated viewers are listed, by device name.
    /// </summary>
    private static HostRuntimeStatus BuildRuntimeStatus(bool running)
    {
        return new HostRuntimeStatus
        {
            Pid = Environment.ProcessId,
            Running = running,
            RelayConnected = running && _relayConnected,
            IsServiceMode = _useServiceConfig,
            DeviceID = _activeDeviceId,
            AccessCode = _activeAccessCode,
            DeviceName = _activeDeviceName,
            IdentityFingerprint = _hostIdentity?.FingerprintFormatted,
            RejectLegacyClients = _hostSettings.RejectLegacyClients,
            TrustedDevicesOnly = _hostSettings.TrustedDevicesOnly,
            TrustedDeviceCount = _trustedDeviceStore?.Count ?? 0,
            ActiveViewers = ActiveViewers.Values
                .Where(v => v.Authenticated)
                .Select(v => v.DeviceName)
                .ToList(),
            RecentPairings = SnapshotRecentPairings(),
            UpdatedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
    }

    /// <summary>
    /// Persist HostSettings through whichever store the active launch mode reads — the
    /// service config for service-mode hosts, the per-user appdata otherwise.
    /// </summary>
    private static void SaveActiveHostSettings()
    {
        if (_useServiceConfig)
        {
            _hostSettings.SaveService();
        }
        else
        {
            _hostSettings.Save();
        }
    }

    private static void PublishRuntimeStatus(bool running)
    {
        // Service-mode hosts do not write the per-user status file.
        if (_useServiceConfig)
        {
            return;
        }
        BuildRuntimeStatus(running).Save();
    }

    /// <summary>
    /// Prefers the informational version and strips any build metadata after '+', so "2.4.0+meta"
    /// yields "2.4.0"; a '+' at index 0 leaves the string unchanged. Otherwise it formats
    /// Major.Minor.Build, clamping an undefined Build of -1 to 0, and returns a fixed string when
    /// the assembly has no version.
    /// </summary>
    private static string ReadHostVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plusIndex = informational.IndexOf('+');
            return plusIndex > 0 ? informational[..plusIndex] : informational;
        }
        var version = assembly.GetName().Version;
        return version is null
            ? "1.0.1"
            : $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }

    /// <summary>
    /// Windows host's build counter, sourced from a custom
    /// `AssemblyMetadataAttribute("ValroVioBuild", ...)`. 0 when not provided.
    /// </summary>
    private static string ReadHostBuildNumber()
    {
        // The first attribute with the matching key and a non-blank value wins, and its value is
        // returned trimmed.
        foreach (var attr in Assembly.GetExecutingAssembly()
                     .GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (attr.Key == "ValroVioBuild" && !string.IsNullOrWhiteSpace(attr.Value))
            {
                return attr.Value.Trim();
            }
        }
        return "0";
    }

    // Publishes a HostRuntimeStatus snapshot every 4 s while the host runs.
    private static async Task RunRuntimeStatusLoopAsync(CancellationToken ct)
    {
        // Publishes before the first delay, so status is written as soon as the loop starts.
        // Cancellation during the delay exits without another write.
        while (!ct.IsCancellationRequested)
        {
            PublishRuntimeStatus(running: true);
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(4), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Starts from saved settings, lets command-line switches override them, then resolves the
    /// relay and fills in a missing access code. Unknown arguments are skipped, and a switch given
    /// twice keeps its last value.
    /// </summary>
    private static HostOptions ParseArgs(string[] args, HostSettings settings, BuiltInRelayConfig builtInRelay, RelayManifestClient? manifestClient = null)
    {
        var opts = new HostOptions
        {
            AccessCode = settings.AccessCode,
            DeviceID = settings.DeviceID,
            DeviceName = settings.DeviceName,
            RelayUrl = settings.CustomRelayUrl, // may be empty/null => direct/LAN only
            RelaySecret = settings.CustomRelaySecret,
        };

        // Tracks an explicitly empty --relay "" so it is honoured as a LAN-only
        // opt-out instead of falling back to the built-in relay.
        bool emptyRelayExplicit = false;
        {
            int i = 0;
            // Next advances i past the value it returns, so the i++ below moves on to the argument
            // after that value. When the switch is the last argument, Next returns an empty
            // string.
            string Next() => i + 1 < args.Length ? args[++i] : string.Empty;
            while (i < args.Length)
            {
                switch (args[i])
                {
                    // A non-numeric or missing value falls back to the default control port, for
                    // example "--port abc" or a trailing "--port".
                    case "--port": opts.ControlPort = int.TryParse(Next(), out var port) ? port : ValroVioConstants.DefaultControlPort; break;
                    case "--access-code": opts.AccessCode = Next(); break;
                    case "--relay":
                        opts.RelayUrl = Next();
                        if (string.IsNullOrWhiteSpace(opts.RelayUrl)) emptyRelayExplicit = true;
                        break;
                    case "--relay-secret": opts.RelaySecret = Next(); break;
                    case "--device-id": opts.DeviceID = Next(); break;
                    case "--name": opts.DeviceName = Next(); break;
                    // --service also implies --service-config, while --service-config alone only
                    // switches the settings store.
                    case "--service": opts.ServiceMode = true; opts.UseServiceConfig = true; break;
                    case "--worker": opts.WorkerMode = true; break;
                    case "--service-config": opts.UseServiceConfig = true; break;
                }
                i++;
            }
        }

        // An explicitly empty relay disables the relay entirely (LAN-only); it is
        // not replaced with the built-in relay.
        if (emptyRelayExplicit)
        {
            opts.RelayUrl = null;
            opts.UsesBuiltInRelay = false;
            opts.RelaySpkiPins = Array.Empty<string>();
        }
        else
        {
            // When the resolver returns a target, its endpoint, secret, built-in flag and TLS SPKI
            // pins replace the parsed values. A null result leaves them as parsed.
            var target = BuiltInRelayEndpointResolver.Resolve(opts.RelayUrl, opts.RelaySecret, builtInRelay, manifestClient);
            if (target is not null)
            {
                opts.RelayUrl = target.EndpointUrl;
                opts.RelaySecret = target.Secret;
                opts.UsesBuiltInRelay = target.IsBuiltIn;
                opts.RelaySpkiPins = target.TlsOptions.SpkiPins;
            }
        }

        // Runs when both settings and arguments left the code blank; the generated code lives only
        // in the returned options and is not saved here.
        if (string.IsNullOrWhiteSpace(opts.AccessCode))
        {
            opts.AccessCode = ValroVioPaths.GenerateAccessCode();
        }

        return opts;
    }

    /// <summary>
    /// Sends one PCM16 chunk to every authenticated, streaming viewer that wants audio and has
    /// established crypto. Each viewer gets audioConfig once, before its first packet. The flag is
    /// set before the send, so a failed audioConfig is not retried.
    /// </summary>
    private static async Task BroadcastSystemAudioAsync(byte[] pcm16)
    {
        var targets = ActiveViewers.Values
            .Where(v => v.Authenticated && v.Streaming && v.WantsAudio && v.Crypto.IsEstablished)
            .ToList();
        if (targets.Count == 0) return;

        uint audioId = Interlocked.Increment(ref _audioFrameCounter);
        ulong ts = ValroVioConstants.NowMicros();

        foreach (var v in targets)
        {
            if (!v.SentAudioConfig)
            {
                v.SentAudioConfig = true;
                // 48000 samples/s × 2 channels × 16 bits = 1,536,000 bit/s, which is the raw PCM
                // rate.
                int audioBitrate = 1_536_000;
                HostLog.Info($"[Stream] Sending audioConfig to peer={v.PeerId} codec=pcm16 rate={48000} ch={2} bitrate={audioBitrate}");
                try
                {
                    await v.SendControlAsync("audioConfig", new JsonObject
                    {
                        ["codec"] = "pcm16",
                        ["sampleRate"] = 48000,
                        ["channels"] = 2,
                        ["bitrate"] = audioBitrate,
                        ["frameDurationMs"] = 20,
                    });
                }
                catch (Exception ex)
                {
                    HostLog.Warn($"[Stream] Failed to send audioConfig to peer={v.PeerId}: {ex.Message}");
                }
            }

            // Packetized separately for each viewer because the header carries that viewer's
            // session ID.
            byte[] wire = Packetizer.PacketizeAudioFrame(
                frameID: audioId,
                payload: pcm16,
                tsMicros: ts,
                sessionID: v.SessionID,
                isMic: false);
            try
            {
                // A successful WebRTC send skips the datagram path. Otherwise the packet is
                // encrypted with the viewer's next wire sequence number. Send errors are swallowed
                // so that one viewer cannot stop the loop.
                if (v.WebRtcPeer?.TrySendMedia(wire) == true) continue;
                byte[] encrypted = v.Crypto.EncryptMedia(wire, v.NextWireSequence());
                await v.SendMediaDatagramAsync(encrypted);
            }
            catch { }
        }
    }

    /// <summary>
    /// Accepts media only from authenticated viewers with established crypto. A datagram of at
    /// least 20 bytes with the encrypted flag in byte 3 is decrypted; any other datagram is used as
    /// is. Decrypt failures and undecodable headers drop the datagram. Only mic-audio packets are
    /// acted on: their payload after the header goes to the reverse mic renderer.
    /// </summary>
    private static void HandleIncomingReverseMedia(ViewerPeer peer, byte[] datagram)
    {
        if (!peer.Authenticated || !peer.Crypto.IsEstablished) return;
        byte[] clear;
        try
        {
            clear = datagram.Length >= 20 && (datagram[3] & ValroVioConstants.FlagEncrypted) != 0
                ? peer.Crypto.DecryptMedia(datagram)
                : datagram;
        }
        catch { return; }

        var header = VideoPacketHeader.Decode(clear);
        if (header is null) return;

        if (header.Value.IsMicAudio)
        {
            byte[] pcm16 = clear.AsSpan(header.Value.HeaderLen).ToArray();
            ReverseMicRenderer.EnqueuePcm16(pcm16);
        }
    }

    /// <summary>
    /// Runs until cancelled; cancellation during the one-second wait ends the loop.
    /// </summary>
    private static async Task RunDesktopDiagnosticsLoopAsync(HostProcessIdentityInfo id, CancellationToken ct)
    {
        // Logs the input desktop and the capture/input thread bindings once per second.
        HostLog.Info($"[DesktopDiag] 1Hz desktop diagnostic telemetry enabled (user={id.UserName}, isSystem={id.IsSystem}, session={id.SessionId})");
        while (!ct.IsCancellationRequested)
        {
            var desktopName = Win32DesktopInterop.QueryCurrentInputDesktopName(out var rawErr);
            HostLog.Info($"[DesktopDiag] session={id.SessionId} isSystem={id.IsSystem} inputDesktop={desktopName} (err={rawErr}) captureThreadDesktop={_captureThreadDesktopName} inputThreadDesktop={_inputThreadDesktopName} dxgiAvail={SharedDxgi.IsAvailable}");
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    // Non-service lock transition. Records the new lock state and pushes a
    // streamInfo update (plus an error toast when locked) to connected viewers.
    // Idempotent — repeated events with the same state are ignored.
    private static void HandleNonServiceLockStateChanged(bool locked, string source)
    {
        // Service-mode hosts ignore these events. BuildStreamInfoPayload likewise reports no lock
        // in service mode unless a caller overrides it.
        if (_useServiceConfig) return;

        var prev = _nonServiceScreenLocked;
        _nonServiceScreenLocked = locked;
        // The new value is stored before the comparison, so only a real change is logged and
        // broadcast.
        if (prev == locked) return;

        HostLog.Info($"[Desktop] Non-service lock state changed: {prev} -> {locked} ({source})");

        // Started without awaiting. When locking, the same message goes into streamInfo and into
        // an error toast. When unlocking, both are null, so BuildStreamInfoPayload adds no lock
        // reason.
        BroadcastHostStatusStreamInfoAsync(
            screenLocked: locked,
            lockReason: locked ? "电脑已锁屏。要远程解锁，请在 Windows 端开启\"服务模式\"" : null,
            captureStatus: Volatile.Read(ref _captureStalledNoticeActive) != 0 ? "远端画面采集中断，正在恢复…" : null,
            sendCompatErrorToast: locked
                ? "电脑已锁屏。要远程解锁，请在 Windows 端开启\"服务模式\""
                : null);
    }

    /// <summary>
    /// Builds the streamInfo body for one viewer. An explicit screenLocked override wins; otherwise
    /// the screen counts as locked only for a locked non-service host, with the service-mode hint
    /// as the default reason. The reconciler merges capture status with the stall, input-block and
    /// audio states. Each optional string field is added only when it is non-empty.
    /// </summary>
    private static JsonObject BuildStreamInfoPayload(
        ViewerPeer peer,
        WinDisplayInfo active,
        int encW,
        int encH,
        bool? overrideScreenLocked = null,
        string? lockReason = null,
        string? captureStatus = null)
    {
        var screenLocked = overrideScreenLocked ?? (!_useServiceConfig && _nonServiceScreenLocked);
        var resolvedLockReason = lockReason ?? (screenLocked && !_useServiceConfig
            ? "电脑已锁屏。要远程解锁，请在 Windows 端开启\"服务模式\""
            : null);
        var inputBlocked = _integrityMonitor.CurrentBlockedReason;
        // Audio availability is reported only to viewers that asked for audio.
        var audioStatus = peer.WantsAudio ? SharedAudioCapturer.AudioUnavailableReason : null;
        var resolvedCaptureStatus = NonServiceDesktopLockReconciler.ResolveEffectiveCaptureStatus(
            captureStatus,
            Volatile.Read(ref _captureStalledNoticeActive) != 0,
            inputBlocked,
            audioStatus);
        var info = new JsonObject
        {
            ["displayID"] = active.DisplayID,
            ["displayName"] = active.Name,
            ["width"] = encW,
            ["height"] = encH,
            ["scaleFactor"] = 1.0,
            ["frameRate"] = _targetFps,
            ["codec"] = SharedEncoder.ActiveCodec,
            ["colorMode"] = "yuv420",
            ["dynamicRange"] = SharedEncoder.IsHdr10 ? "hdr10" : "sdr8",
            ["accessMode"] = peer.AccessMode,
            ["privacyScreenEnabled"] = _privacyEnabled,
            ["activeViewerCount"] = ActiveViewers.Count,
            ["screenLocked"] = screenLocked,
        };

        if (!string.IsNullOrEmpty(resolvedLockReason))
        {
            info["lockReason"] = resolvedLockReason;
        }
        if (!string.IsNullOrEmpty(resolvedCaptureStatus))
        {
            info["captureStatus"] = resolvedCaptureStatus;
        }
        if (!string.IsNullOrEmpty(inputBlocked))
        {
            info["inputBlockedReason"] = inputBlocked;
        }
        if (!string.IsNullOrEmpty(audioStatus))
        {
            info["audioStatus"] = audioStatus;
        }

        return info;
    }

    /// <summary>
    /// Re-broadcast streamInfo to every authenticated, streaming viewer with
    /// optional screenLocked / lockReason / captureStatus overrides, and send an
    /// error toast when one is given. Sending is best-effort per viewer.
    /// </summary>
    private static async Task BroadcastHostStatusStreamInfoAsync(
        bool? screenLocked = null,
        string? lockReason = null,
        string? captureStatus = null,
        string? sendCompatErrorToast = null)
    {
        // Unlike the audio broadcast, this requires the viewer to have confirmed encryption rather
        // than only having crypto established.
        var targets = ActiveViewers.Values
            .Where(v => v.Authenticated && v.Streaming && v.ClientConfirmedEncrypted)
            .ToList();
        if (targets.Count == 0) return;

        foreach (var v in targets)
        {
            try
            {
                var active = GetDisplaySnapshot(_sharedDisplays, v.ActiveDisplayID);
                // Until something has been encoded, falls back to the display size rounded down to
                // even numbers; for example, 1921 × 1081 becomes 1920 × 1080.
                var encW = _lastEncodedWidth > 0 ? _lastEncodedWidth : active.Width & ~1;
                var encH = _lastEncodedHeight > 0 ? _lastEncodedHeight : active.Height & ~1;
                var info = BuildStreamInfoPayload(v, active, encW, encH, screenLocked, lockReason, captureStatus);
                await v.SendControlAsync("streamInfo", info);
                v.SentStreamInfo = true;
                // The toast follows the streamInfo for the same viewer. If the streamInfo send
                // throws, the catch skips the toast.
                if (!string.IsNullOrEmpty(sendCompatErrorToast) && v.SentStreamInfo)
                {
                    await v.SendControlAsync("error", sendCompatErrorToast);
                }
            }
            catch
            {
                // Per-viewer best-effort.
            }
        }
    }

    /// <summary>
    /// Enqueues before signalling, so the input thread that the signal wakes finds the item already
    /// queued.
    /// </summary>
    private static void EnqueueInputWork(InputWorkItem item)
    {
        InputWorkQueue.Enqueue(item);
        InputWorkSignal.Set();
    }

    private static void EnqueueInputEvent(JsonObject ev, uint activeDisplayId)
    {
        // Deep-cloned so the caller's JsonObject can be changed or reused while the item waits on
        // the queue.
        var clone = ev.DeepClone().AsObject();
        EnqueueInputWork(new InputWorkItem(InputWorkKind.InputEvent, clone, activeDisplayId, null!, null!, null!));
    }

    private static void EnqueueSystemCommand(string action, string path, string allowedRoot)
    {
        EnqueueInputWork(new InputWorkItem(InputWorkKind.SystemCommand, null!, 0, action, path, allowedRoot));
    }

    private static void EnqueueReleaseAllInputs()
    {
        EnqueueInputWork(new InputWorkItem(InputWorkKind.ReleaseAllInputs, null!, 0, null!, null!, null!));
    }

    private static void EnqueueCheckStuckMouseButtons()
    {
        EnqueueInputWork(new InputWorkItem(InputWorkKind.CheckStuckMouseButtons, null!, 0, null!, null!, null!));
    }

    // Synchronously request the input thread to rebind to the current input
    // desktop and wait (up to the timeout) for confirmation.
    private static void RequestInputThreadRebindAndWait(int timeoutMs = 80)
    {
        // The event is disposed on return. Wait's result is ignored, so the caller continues after
        // the timeout even if the rebind has not run.
        using var done = new ManualResetEventSlim(false);
        EnqueueInputWork(new InputWorkItem(InputWorkKind.RebindDesktop, null!, 0, null!, null!, null!, done));
        done.Wait(timeoutMs);
    }

    // Dedicated input-injection thread. All mouse, keyboard and system-command
    // work queued by EnqueueInputWork is executed here.
    private static void RunDedicatedInputThread(List<WinDisplayInfo> displays, CancellationToken ct)
    {
        using var binder = new DesktopThreadBinder(label: "input");
        // Service mode binds to the current input desktop; otherwise just record
        // the thread's desktop name for diagnostics.
        if (_useServiceConfig)
        {
            binder.EnsureOnInputDesktop(out _, out var initialInputDesktop, out _);
            _inputThreadDesktopName = initialInputDesktop;
        }
        else
        {
            _inputThreadDesktopName = Win32DesktopInterop.GetCurrentThreadDesktopName();
        }
        // Index 0 is the work signal and index 1 the cancellation handle, so WaitAny returning 1
        // means shutdown.
        var waitSlots = new[] { InputWorkSignal, ct.WaitHandle };

        while (!ct.IsCancellationRequested)
        {
            if (InputWorkQueue.IsEmpty)
            {
                // The 250 ms timeout brings the loop back to its head even without a signal,
                // rechecking cancellation and the queue.
                if (WaitHandle.WaitAny(waitSlots, 250) == 1) break;
                if (ct.IsCancellationRequested) return;
                if (InputWorkQueue.IsEmpty) continue;
            }

            // Runs before each batch in service mode. If the input desktop switched, the new name
            // is adopted and the capture loop is woken.
            if (_useServiceConfig && binder.EnsureOnInputDesktop(
                    out _ /* prevName */,
                    out var newInputDesktop,
                    out _ /* err */))
            {
                _inputThreadDesktopName = newInputDesktop;
                // The input desktop changed; ask the capture loop to re-check its binding.
                Interlocked.Exchange(ref _forceDesktopCheck, 1);
                CaptureWakeEvent.Set();
            }

            // Captured once per drain iteration: whether the input thread is bound
            // to a non-default (secure) desktop.
            var wasOverSecure = _useServiceConfig && !binder.IsOnDefaultDesktop;

            int drained = 0;
            // Caps each batch at 64 items, so the desktop check and cancellation are revisited
            // regularly under a flood of input.
            int drainCap = 64;
            while (drained < drainCap && InputWorkQueue.TryDequeue(out var item))
            {
                drained++;
                try
                {
                    switch (item.Kind)
                    {
                        case InputWorkKind.RebindDesktop:
                            if (_useServiceConfig)
                            {
                                binder.EnsureOnInputDesktop(
                                    out _,
                                    out var inputDesktopName,
                                    out _ /* err */);
                                _inputThreadDesktopName = inputDesktopName;
                            }
                            // Signalled in both modes, so a caller of
                            // RequestInputThreadRebindAndWait returns without waiting out its
                            // timeout.
                            item.DoneSignal?.Set();
                            break;
                        case InputWorkKind.InputEvent:
                            if (item.EventObj is not null)
                            {
                                ExecuteInputEventOnInputThread(item.EventObj, displays, item.ActiveDisplayId, wasOverSecure);
                            }
                            break;
                        case InputWorkKind.SystemCommand:
                            if (!string.IsNullOrEmpty(item.CommandAction))
                            {
                                Win32Native.ExecuteSystemCommand(item.CommandAction, item.CommandPath, item.AllowedRoot);
                            }
                            break;
                        case InputWorkKind.ReleaseAllInputs:
                            {
                                // Release every tracked mouse button and keyboard key so
                                // nothing is left held down after a disconnect.
                                var releasedButtons = MouseButtons.ReleaseAll();
                                foreach (var btn in releasedButtons)
                                {
                                    Win32Native.MouseButton(btn, false);
                                }
                                var releasedKeys = KeyboardDispatcher.ReleaseAllHeldKeys();
                                foreach (var dispatch in releasedKeys)
                                {
                                    Win32Native.SendKey(dispatch.KeyCode, false, wasOverSecure);
                                }
                                _integrityMonitor.Reset();
                                if (releasedButtons.Count > 0 || releasedKeys.Count > 0)
                                {
                                    HostLog.Info($"[Input] Released {releasedButtons.Count} mouse button(s) and {releasedKeys.Count} key(s)/modifier(s) on disconnect");
                                }
                                break;
                            }
                        case InputWorkKind.CheckStuckMouseButtons:
                            {
                                // Monotonic millisecond tick. Buttons that DrainExpiredButtons
                                // reports as expired at this tick are released and logged with
                                // their held time.
                                var now = Environment.TickCount64;
                                var expired = MouseButtons.DrainExpiredButtons(now);
                                foreach (var (button, heldMs) in expired)
                                {
                                    Win32Native.MouseButton(button, false);
                                    HostLog.Warn($"[Input] Safety valve auto-released stuck mouse button {button} after {heldMs} ms without movement/drag");
                                }
                                break;
                            }
                    }
                }
                catch (Exception ex)
                {
                    // Also releases any waiter when an item fails, so
                    // RequestInputThreadRebindAndWait does not block for its full timeout.
                    item.DoneSignal?.Set();
                    HostLog.Warn($"[Input] Dedicated input thread error: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }
    }

    // Non-blocking push into the encoded-frame channel.
    //   - If the channel has room, write immediately.
    //   - If full and the new frame is a keyframe, evict one old item to make
    //     space, then write the keyframe.
    //   - Otherwise drop the new frame.
    private static void EnqueueEncodedFrameNonBlocking(EncodedFanOutFrame item)
    {
        if (EncodedFrameChannel.Writer.TryWrite(item))
        {
            return;
        }

        if (item.Encoded.IsKeyframe)
        {
            // Reading from the channel removes the oldest queued item to make room for the
            // keyframe, which later frames depend on. If the second write still fails, the frame
            // is dropped without notice.
            EncodedFrameChannel.Reader.TryRead(out _);
            EncodedFrameChannel.Writer.TryWrite(item);
        }
    }
}
