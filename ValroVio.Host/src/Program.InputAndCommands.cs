/*
 * Holds the host's process-wide capture, encode, input and bitrate state and the per-viewer peer
 * class, along with helpers for injecting input, running system commands, advertising capabilities
 * and answering WebRTC control messages. Each peer runs its inbound control handlers one at a time
 * on its own worker. Outbound control frames go through a priority queue and are serialized by a
 * send lock. They are encrypted only after SendAuthResultAndEstablishAsync has set up the crypto
 * session. Input events are mapped onto a display snapshot read under DisplaysLock, and clicks and
 * keys first re-check foreground integrity. Encoded frames are handed to viewers through a channel
 * bounded at two.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValroVio.Protocol;

namespace ValroVio.Host;

public static partial class Program
{
    /// <summary>
    /// Connected viewers. UpdateAdaptiveGopForActiveViewers scans these values and uses only the
    /// peers that are both authenticated and streaming.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ViewerPeer> ActiveViewers = new();
    private static readonly AuthThrottle SharedAuthThrottle = new();

    /// <summary>
    /// Recently transmitted packets keyed by sequence number for NACK-based retransmission.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, List<byte[]>> NackCache = new();

    /// <summary>
    /// A single encoder instance serves every viewer, so a keyframe request or keyframe-interval
    /// change from any path affects all streams.
    /// </summary>
    private static readonly MediaFoundationH264Encoder SharedEncoder = new();
    /// <summary>
    /// BuildHostCapabilities advertises DXGI support unless this duplicator reports that it is
    /// permanently unsupported.
    /// </summary>
    private static readonly DxgiDesktopDuplicator SharedDxgi = new();
    private static readonly Win32ScreenCapturer SharedCapturer = new();
    private static readonly WasapiLoopbackCapturer SharedAudioCapturer = new();
    /// <summary>
    /// Plays the viewer's microphone audio through the host render endpoint.
    /// </summary>
    private static readonly WasapiMicPlaybackRenderer ReverseMicRenderer = new();
    private static readonly ViGEmGamepadBridge GamepadBridge = new();
    private static readonly WindowsPenAndPrintBridge PenPrintBridge = new();
    private static readonly Win32CursorMonitor CursorMonitor = new();
    private static readonly WindowsDisplayModeManager DisplayModeManager = new();
    private static readonly VideoPacketizer Packetizer = new(1340);
    /// <summary>
    /// Turns each keyboard event into a sequence of key-down, key-up, modifier-flag and
    /// Unicode-text actions, which ExecuteInputEventOnInputThread replays in order.
    /// </summary>
    private static readonly KeyboardInputDispatcher KeyboardDispatcher = new();
    /// <summary>Per-button up/down tracker used before mouse buttons are sent to SendInput.</summary>
    private static readonly MouseButtonStateTracker MouseButtons = new(30000L);
    /// <summary>
    /// A successful authentication in SendAuthResultAndEstablishAsync cancels any lock this
    /// coordinator has pending.
    /// </summary>
    private static readonly LockOnDisconnectCoordinator DisconnectLockCoordinator = new();
    /// <summary>
    /// Not readonly. It is consulted before clicks and keys and by the periodic recovery check;
    /// both callers log and broadcast status only when its result reports a change.
    /// </summary>
    private static ForegroundIntegrityMonitor _integrityMonitor = new(false, 8192u, 500L);
    /// <summary>
    /// Adaptive-bitrate controller for the WAN path: minimum, initial and maximum
    /// bitrate plus the frame-rate cap.
    /// </summary>
    private static readonly AdaptiveBitrateController WanBwe = new(
        minBitrate: 1_200_000,
        initialBitrate: 12_000_000,
        maxBitrate: 60_000_000,
        maxFps: 60);

    /// <summary>
    /// Resolution governor for the WAN path.
    /// </summary>
    private static readonly ResolutionScaleGovernor WanResolutionGovernor = new(
        hardFloorBps: 8_000_000,
        restoreHeadroomBps: 15_000_000,
        decoderBacklogThresholdPixels: 10_000_000);

    /// <summary>
    /// Guards the bitrate / resolution state shared between the control handlers
    /// and the encode loop.
    /// </summary>
    private static readonly object BweStateLock = new();

    /// <summary>
    /// Current resolution scale factor; 1.0 = native.
    /// </summary>
    private static double _activeResolutionScale = 1.0;

    /// <summary>
    /// Current target bitrate (bps) and fps.
    /// </summary>
    private static int _bweTargetBitrate = 12_000_000;
    private static int _bweTargetFps = 60;

    /// <summary>
    /// Display currently selected as the capture source.
    /// </summary>
    private static uint _activeCaptureDisplayId = 1;

    /// <summary>
    /// When non-zero, input coordinates are mapped onto this window's bounds instead of the
    /// display's. If the bounds cannot be read, the event is dropped.
    /// </summary>
    private static nint _activeSharedWindowHwnd = IntPtr.Zero;

    /// <summary>
    /// Reusable buffers for downscaled and cursor-composited NV12 frames.
    /// </summary>
    private static byte[] _scaledNv12Buffer = Array.Empty<byte>();
    private static byte[] _cursorCompositedNv12Buffer = Array.Empty<byte>();

    private static bool _stillFrameRefined = true;

    /// <summary>Target frame rate. Default 60fps.</summary>
    private static int _targetFps = 60;
    private static int _targetBitrate = 28_000_000;

    /// <summary>Preferred video codec for new sessions. Defaults to "h264".</summary>
    private static string _preferredCodec = "h264";

    /// <summary>Host-only settings.</summary>
    private static HostSettings _hostSettings = new();

    /// <summary>Guards the cached wallpaper snapshot.</summary>
    private static readonly object WallpaperCacheLock = new();

    private static readonly object PairingEventsLock = new();
    private static readonly List<PairingNotificationEvent> RecentPairingEvents = new();

    /// <summary>Current access code for the running host. Used for hostStatus.</summary>
    private static string _activeAccessCode = string.Empty;
    /// <summary>Device name advertised to viewers.</summary>
    private static string _activeDeviceName = Environment.MachineName;

    /// <summary>
    /// GetDisplaySnapshot and RefreshDisplays both take this lock, so a reader never sees a display
    /// list that has been cleared but not yet refilled.
    /// </summary>
    private static readonly object DisplaysLock = new();

    // --- Capture health watchdog ---
    private static readonly DxgiRetryBackoff DxgiBackoff = new();
    private static readonly CaptureHealthTracker CaptureHealth = new(2000L);
    /// <summary>
    /// Set after a successful SendSAS request, together with raising _forceDesktopCheck. An
    /// auto-reset event releases one waiter per Set.
    /// </summary>
    private static readonly AutoResetEvent CaptureWakeEvent = new(false);
    private static readonly ManualResetEventSlim CaptureInitialReady = new(false);

    private static volatile string _currentInputDesktopName = "Default";
    /// <summary>Desktop probed on the capture worker thread.</summary>
    private static volatile string _captureThreadDesktopName = "Default";
    private static volatile string _inputThreadDesktopName = "Default";

    /// <summary>
    /// Shared display list advertised to every connected viewer. Guarded by <see cref="DisplaysLock"/>.
    /// </summary>
    private static List<WinDisplayInfo> _sharedDisplays = new();

    /// <summary>
    /// Input work queue paired with an auto-reset signal. One Set can stand for several queued
    /// items, so a consumer has to drain the queue each time it wakes rather than take one item per
    /// signal.
    /// </summary>
    private static readonly ConcurrentQueue<InputWorkItem> InputWorkQueue = new();
    private static readonly AutoResetEvent InputWorkSignal = new(false);

    /// <summary>
    /// Encoded frames from the shared encoder awaiting per-viewer fan-out. Bounded at 2;
    /// a full channel makes the writer wait instead of dropping frames.
    /// </summary>
    private static readonly System.Threading.Channels.Channel<EncodedFanOutFrame> EncodedFrameChannel =
        System.Threading.Channels.Channel.CreateBounded<EncodedFanOutFrame>(new System.Threading.Channels.BoundedChannelOptions(capacity: 2)
        {
            SingleWriter = true,   // only the encode worker writes
            SingleReader = false,
            FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait,
        });

    /// <summary>
    /// Startup option bag. ControlPort defaults to the protocol's default port and DeviceName to
    /// the machine name.
    /// </summary>
    private sealed class HostOptions
    {
        public string? RelayUrl;
        public string? RelaySecret;
        public bool UsesBuiltInRelay;
        public string? DeviceID;
        public bool ServiceMode;
        public bool WorkerMode;
        public bool UseServiceConfig;
        public int ControlPort = ValroVioConstants.DefaultControlPort;
        /// <summary>
        /// GetInt32's upper bound is exclusive, so the generated default code lies between 100000
        /// and 999998.
        /// </summary>
        public string AccessCode = RandomNumberGenerator.GetInt32(100000, 999999).ToString();
        public IReadOnlyList<string> RelaySpkiPins = Array.Empty<string>();
        public string DeviceName = Environment.MachineName;
    }

    /// <summary>
    /// Per-peer state. Each viewer connection owns its own handshake nonce and
    /// <see cref="CryptoSession"/>.
    /// </summary>
    private sealed partial class ViewerPeer : IDisposable
    {
        public required string PeerId;
        public string? AuthenticatedTrustedDeviceId;
        public byte[]? ChallengeIdentitySignature;
        /// <summary>True when the control path is the relay forwarder, not a LAN socket.</summary>
        public bool IsRelay;
        public required CryptoSession Crypto;
        /// <summary>
        /// Passed with the client public key and session id to Crypto.Establish when authentication
        /// succeeds.
        /// </summary>
        public required byte[] Nonce;
        /// <summary>Raw control frame writer for this viewer.</summary>
        public required Func<byte[], Task> SendRawControlAsync;
        /// <summary>Sends one media datagram to this viewer.</summary>
        public required Func<byte[], Task> SendMediaDatagramAsync;
        /// <summary>
        /// Optional batched version of <see cref="SendMediaDatagramAsync"/>.
        /// </summary>
        public Func<IReadOnlyList<byte[]>, Task>? SendMediaBatchAsync;
        /// <summary>
        /// Optional synchronous control fast path; returns whether the frame was sent.
        /// </summary>
        public Func<byte[], bool>? TrySendFastControl;
        public volatile bool IsTcpMedia;
        public volatile bool IsDirectUdpActive;
        public volatile int DirectUdpTier;
        public int RequestedMaxWidth;
        public int RequestedMaxHeight;

        public double LastRttMillis;
        public double LastJitterMillis;

        public int DegradedWanP2PStreak;

        public Action<string>? DemoteWanToRelay;

        /// <summary>
        /// SendControlAsync encrypts only when this flag is set and Crypto reports it is
        /// established. SendAuthResultAndEstablishAsync sets this flag and Authenticated together
        /// under the send lock.
        /// </summary>
        public bool EncryptedControl;
        public bool Authenticated;
        public volatile bool ClientConfirmedEncrypted;

        /// <summary>
        /// Monotonic wire-packet sequence counter for this peer's outbound datagrams.
        /// </summary>
        private int _wirePacketSequence;
        /// <summary>
        /// Increment returns the new value, so the first call yields 0 and the second yields 1. The
        /// int counter wraps after int.MaxValue: the call that moves it to int.MinValue casts to
        /// 2147483648 and returns 2147483647, so the unsigned sequence continues without a gap.
        /// </summary>
        public uint NextWireSequence() =>
            (uint)Interlocked.Increment(ref _wirePacketSequence) - 1u;

        /// <summary>
        /// Returns <c>true</c> only for the first caller.
        /// </summary>
        private int _sentDisplayList;
        /// <summary>
        /// Exchange stores 1 and returns the previous value, so only the call that saw 0 gets true,
        /// even when two threads race.
        /// </summary>
        public bool TryClaimDisplayListSend() =>
            Interlocked.Exchange(ref _sentDisplayList, 1) == 0;

        /// <summary>
        /// Uses the same exchange-to-one pattern as _sentDisplayList, so exactly one thread wins
        /// the right to answer this peer's authentication request.
        /// </summary>
        private int _authResponseClaimed; // 0 = unclaimed, 1 = claimed by a thread
        /// <summary>
        /// Claims the exclusive right to respond to this peer's authentication request.
        /// </summary>
        public bool TryClaimAuthResponse() => Interlocked.Exchange(ref _authResponseClaimed, 1) == 0;

        public long LastBweLogTickMs;
        public bool Streaming;
        public bool SentStreamInfo;
        public bool SentVideoConfig;
        public bool SentAudioConfig;
        public bool LoggedFirstVideoFrame;
        public bool LoggedFirstFastPong;
        public bool WantsLocalCursor;
        public bool LockOnDisconnect;

        public ValroVio.Protocol.ViewerLeavingKind LeavingKind;

        /// <summary>
        /// Reason this peer was torn down, if any.
        /// </summary>
        public volatile string? DisconnectReason;
        public bool SupportsWallpaper;
        public bool SupportsClipboardFiles;
        public bool SentWallpaper;
        public double LastPacketLossRate;
        public uint SessionID;

        /// <summary>
        /// Relay-session binding for relay-routed viewers.
        /// </summary>
        public string? RelaySessionToken;

        /// <summary>
        /// Invoked once the encrypted session is established.
        /// </summary>
        public Action<int, byte[]?>? OnAuthEstablished;

        public System.Net.IPAddress? LanTcpRemoteIp;

        public volatile System.Net.IPEndPoint? ValidatedLanUdpEndPoint;
        public ValroVio.Protocol.P2PReturnRoutabilityTracker? LanUdpTracker;

        /// <summary>
        /// Closes this viewer with the given reason.
        /// </summary>
        public System.Action<string>? ForceClose;
        public WebRTCPeerHost? WebRtcPeer;
        public bool WebRtcNeedsKeyframe;

        /// <summary>
        /// Per-peer serial inbound dispatcher task started by <see cref="StartInboundWorker"/>.
        /// </summary>
        private Task? _inboundWorker;
        /// <summary>
        /// Zero while the peer is alive. EnqueueInbound, SendControlAsync (both before queueing and
        /// again under the lock) and the inbound worker check it. When the worker exits with this
        /// set, it disposes Crypto.
        /// </summary>
        private int _disposed;

        /// <summary>
        /// Links the peer's token with the host token, so either one stops the loop. It then awaits
        /// each queued handler before reading the next, which keeps a peer's control frames
        /// strictly ordered. A handler that throws is logged and the loop carries on with the next
        /// item.
        /// </summary>
        public void StartInboundWorker(string transportTag, CancellationToken hostCt)
        {
            var linked = CancellationTokenSource.CreateLinkedTokenSource(_peerCts.Token, hostCt);
            _inboundWorker = Task.Run(async () =>
            {
                try
                {
                    // ReadAllAsync ends when the queue's writer completes; cancelling the linked
                    // token makes it throw, which the outer catch absorbs.
                    await foreach (var work in _inboundQueue.Reader.ReadAllAsync(linked.Token).ConfigureAwait(false))
                    {
                        // Re-checked before every item, so handlers still queued at disposal are
                        // not run.
                        if (Volatile.Read(ref _disposed) != 0) break;
                        try
                        {
                            // An OperationCanceledException counts as shutdown only when the
                            // linked token is cancelled. Otherwise the general catch logs it like
                            // any other failure and the loop continues.
                            await work().ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (linked.IsCancellationRequested)
                        {
                            break;
                        }
                        catch (Exception ex)
                        {
                            HostLog.Warn(
                                $"[{transportTag}] Viewer {PeerId} control task failed: {ex.GetType().Name}: {ex.Message}");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Worker shutdown — normal teardown path.
                }
                finally
                {
                    // Disposed on every exit path, whether the loop ended normally, by
                    // cancellation or by the disposed check.
                    linked.Dispose();
                    // If the worker stopped because the host token was cancelled while the peer is
                    // still alive, Crypto is left intact.
                    if (Volatile.Read(ref _disposed) != 0)
                    {
                        // Tear down the crypto session once the worker has stopped.
                        try { Crypto.Dispose(); } catch { }
                    }
                }
            });
        }

        /// <summary>
        /// Enqueues a control-frame handler onto the peer's serial inbound worker.
        /// Returns <c>false</c> when the peer has already been disposed.
        /// </summary>
        public bool EnqueueInbound(Func<Task> work)
        {
            if (Volatile.Read(ref _disposed) != 0) return false;
            // TryWrite's result is passed straight through, so callers also get false when the
            // queue refuses the item.
            return _inboundQueue.Writer.TryWrite(work);
        }

        /// <summary>
        /// The priority comes from the message type, so urgent types can overtake queued ones. The
        /// queued delegate takes _controlSendLock so its frame never interleaves with the
        /// authResult written by SendAuthResultAndEstablishAsync. Disposal is checked again after
        /// the lock is acquired, because the peer may be disposed while the frame waits in the
        /// queue.
        /// </summary>
        public Task SendControlAsync(string type, JsonNode? payload = null)
        {
            if (Volatile.Read(ref _disposed) != 0) return Task.CompletedTask;
            var priority = ValroVio.Protocol.PriorityControlSendQueue.PriorityForControlType(type);
            return _prioritySendQueue.EnqueueAsync(priority, async () =>
            {
                await _controlSendLock.WaitAsync();
                try
                {
                    if (Volatile.Read(ref _disposed) != 0) return;
                    var plain = ValroVioConstants.BuildControlJson(type, payload);
                    // Before the session is established, frames go out as plain JSON. A frame that
                    // waited on the lock during establishment is encrypted, because the flags are
                    // flipped while the lock is held.
                    var wire = EncryptedControl && Crypto.IsEstablished
                        ? Crypto.EncryptControl(plain)
                        : plain;
                    await SendRawControlAsync(wire);
                }
                finally
                {
                    _controlSendLock.Release();
                }
            });
        }

        /// <summary>
        /// Holds the same send lock as SendControlAsync while it establishes the crypto session and
        /// then writes authResult unencrypted. The viewer therefore receives the result in plain
        /// text, and every frame sent afterwards through SendControlAsync is encrypted.
        /// </summary>
        public async Task SendAuthResultAndEstablishAsync(JsonObject authResultPayload, byte[] clientPub, uint sid)
        {
            await _controlSendLock.WaitAsync();
            try
            {
                if (Volatile.Read(ref _disposed) != 0) return;
                var plain = ValroVioConstants.BuildControlJson("authResult", authResultPayload);
                Crypto.Establish(clientPub, Nonce, sid);
                SessionID = sid;
                EncryptedControl = true;
                Authenticated = true;
                // A viewer that authenticates cancels any lock-on-disconnect still pending from an
                // earlier viewer.
                Program.DisconnectLockCoordinator.CancelPendingLock($"viewer {PeerId} authenticated (v2)", HostLog.Info);
                try
                {
                    // Called with the arguments 2 and null. Exceptions are swallowed so that a
                    // failing callback cannot stop authResult from being sent or leave the send
                    // lock held.
                    OnAuthEstablished?.Invoke(2, null);
                }
                catch { }

                await SendRawControlAsync(plain);
            }
            finally
            {
                _controlSendLock.Release();
            }
        }
    }

    /// <summary>
    /// Picks the keyframe interval from the worst loss among authenticated, streaming viewers. For
    /// example, losses of 0.002 and 0.03 give a maximum of 0.03, which is not below 0.01, so
    /// LossyGopSeconds is chosen. With no such viewers, the encoder is left unchanged.
    /// </summary>
    private static void UpdateAdaptiveGopForActiveViewers()
    {
        var active = ActiveViewers.Values.Where(v => v.Authenticated && v.Streaming).ToList();
        if (active.Count == 0) return;
        var worstLoss = active.Max(v => v.LastPacketLossRate);
        var desired = worstLoss < 0.01 ? CleanGopSeconds : LossyGopSeconds;
        SharedEncoder.UpdateKeyframeIntervalSeconds(desired);
    }

    /// <summary>
    /// Ignores peers that are unauthenticated or in viewOnly mode. sendSAS is matched
    /// case-insensitively, but revealFile must match exactly. Any other action goes to
    /// EnqueueSystemCommand with the peer's download root.
    /// </summary>
    private static void HandleAuthenticatedSystemCommand(ViewerPeer peer, string action, string? cmdPath)
    {
        if (!peer.Authenticated || peer.AccessMode == "viewOnly")
            return;

        if (action.Equals("sendSAS", StringComparison.OrdinalIgnoreCase))
        {
            // Without the service configuration the request is refused. The viewer is told only if
            // stream info has already been sent to it.
            if (!_useServiceConfig)
            {
                HostLog.Warn($"[SAS] Rejected sendSAS from peer={peer.PeerId}: host is not running in Service Mode");
                if (peer.SentStreamInfo)
                    _ = peer.SendControlAsync("error", JsonValue.Create("电脑已锁屏。要远程解锁，请在 Windows 端开启\"服务模式\""));
                return;
            }

            // The broker call waits up to 2000 and runs off the calling thread so the handler does
            // not block. On success it raises _forceDesktopCheck and wakes CaptureWakeEvent; on
            // failure it only logs the returned status text.
            _ = Task.Run(() =>
            {
                if (HostLocalStatusChannel.TryRequestBrokerSendSas(out var statusText, 2000))
                {
                    HostLog.Info($"[SAS] Session-0 broker executed SendSAS(FALSE) for authenticated peer={peer.PeerId}");
                    Interlocked.Exchange(ref Program._forceDesktopCheck, 1);
                    CaptureWakeEvent.Set();
                }
                else
                {
                    HostLog.Warn($"[SAS] Session-0 broker SendSAS failed for peer={peer.PeerId}: {statusText}");
                }
            });
            return;
        }

        if (action == "revealFile")
        {
            // The file is revealed in the active user's session.
            _ = Task.Run(async () =>
            {
                if (!ActiveUserTransferStoragePolicy.Shared.RevealFileInActiveUserSession(cmdPath, out var error))
                {
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        try { await peer.SendControlAsync("error", JsonValue.Create(error)); }
                        catch { }
                    }
                }
            });
            return;
        }

        EnqueueSystemCommand(action, cmdPath, peer.FileTransfer.DownloadRoot);
    }

    /// <summary>
    /// Resolve the display identified by <paramref name="preferredId"/> from
    /// <paramref name="displays"/>, falling back to the first available display or a synthetic
    /// 1080p primary when the list is empty.
    /// </summary>
    private static WinDisplayInfo GetDisplaySnapshot(List<WinDisplayInfo> displays, uint preferredId)
    {
        // Reads the list under DisplaysLock, the same lock RefreshDisplays uses to rewrite it. An
        // empty list gives a synthetic primary display with id 1, width RelayMaxEncodeWidth,
        // height 1080 and origin 0,0. A preferredId of 3 that is not in the list falls back to
        // displays[0].
        lock (DisplaysLock)
        {
            return displays.Count == 0
                ? new WinDisplayInfo(1, "Primary Display", RelayMaxEncodeWidth, 1080, 0, 0, true)
                : displays.FirstOrDefault(d => d.DisplayID == preferredId) ?? displays[0];
        }
    }

    /// <summary>Re-enumerate displays and replace the contents of the given list.</summary>
    private static void RefreshDisplays(List<WinDisplayInfo> displays)
    {
        // Enumeration runs outside the lock so the Win32 call does not block readers; only the
        // clear-and-refill step is locked.
        var list = Win32Native.EnumerateDisplays();
        lock (DisplaysLock)
        {
            displays.Clear();
            displays.AddRange(list);
        }
    }

    /// <summary>
    /// Called before mouse-button and keyboard events only, not before moves or scrolls. It logs
    /// and broadcasts status only when the monitor reports a change.
    /// </summary>
    private static void CheckForegroundIntegrityBeforeInput()
    {
        // The monitor only probes again once its check interval has elapsed.
        var result = _integrityMonitor.CheckIfDue(
            Environment.TickCount64,
            Win32Native.ProbeForegroundWindowIntegrity);
        if (!result.Changed) return;
        if (result.IsBlocked)
            HostLog.Warn("[Input] Foreground window belongs to an elevated process (UIPI blocks SendInput clicks/keys)");
        else
            HostLog.Info("[Input] Foreground window is no longer elevated; remote clicks/keys restored");
        BroadcastHostStatusStreamInfoAsync();
    }

    /// <summary>
    /// Periodic check that detects when a blocked foreground window is no longer elevated.
    /// </summary>
    private static void CheckForegroundIntegrityRecoveryIfBlocked(long nowMs)
    {
        // Takes the caller's timestamp instead of reading the clock itself, and reacts only to a
        // reported change, in the same way as the pre-input check.
        var result = _integrityMonitor.CheckIfBlockedAndDue(
            nowMs,
            Win32Native.ProbeForegroundWindowIntegrity);
        if (!result.Changed) return;
        if (result.IsBlocked)
            HostLog.Warn("[Input] Foreground window belongs to an elevated process (UIPI blocks SendInput clicks/keys)");
        else
            HostLog.Info("[Input] Foreground window is no longer elevated (auto-detected); remote clicks/keys restored");
        BroadcastHostStatusStreamInfoAsync();
    }

    /// <summary>
    /// Executes one viewer input event against the local desktop. Kinds that are not listed are
    /// ignored. A missing x or y defaults to 0.5, and other missing values default to 0 or false,
    /// except pen pressure, which also defaults to 0.5.
    /// </summary>
    private static void ExecuteInputEventOnInputThread(
        JsonObject? ev,
        List<WinDisplayInfo> displays,
        uint activeId,
        bool preferScanCode)
    {
        if (ev == null) return;
        // The last-input timestamp is updated before validation, so it also moves for events of
        // unknown kind and for events dropped because the shared window has no bounds.
        Volatile.Write(ref _lastInputEventMicros, (long)ValroVioConstants.NowMicros());
        var kind = ev["kind"]?.GetValue<string>();
        // Uses the event's screenID when one is present; otherwise it uses the display id the
        // caller passed in.
        var requestedScreenId = ev["screenID"]?.GetValue<uint>() ?? activeId;
        var display = GetDisplaySnapshot(displays, requestedScreenId);
        if (_activeSharedWindowHwnd != IntPtr.Zero)
        {
            if (!WindowsPrivacyWindowManager.TryGetWindowBounds(_activeSharedWindowHwnd, out var ox, out var oy, out var wp, out var hp))
                return;
            // Keeps the requested display id but replaces the geometry with the window's bounds
            // and marks it as not primary.
            display = new WinDisplayInfo(display.DisplayID, "SharedWindow", wp, hp, ox, oy, false);
        }
        switch (kind)
        {
            case "mouseMove":
            case "mouseDrag":
                MouseButtons.OnMouseMoveOrDrag(Environment.TickCount64);
                Win32Native.MoveMouseNormalized(ev["x"]?.GetValue<double>() ?? 0.5, ev["y"]?.GetValue<double>() ?? 0.5, display);
                break;
            case "mouseMoveRelative":
                MouseButtons.OnMouseMoveOrDrag(Environment.TickCount64);
                Win32Native.MoveMouseRelative(ev["deltaX"]?.GetValue<double>() ?? 0, ev["deltaY"]?.GetValue<double>() ?? 0);
                break;
            case "mouseDown":
                CheckForegroundIntegrityBeforeInput();
                // The cursor is moved before the button change, so the click lands at the position
                // the viewer reported.
                Win32Native.MoveMouseNormalized(ev["x"]?.GetValue<double>() ?? 0.5, ev["y"]?.GetValue<double>() ?? 0.5, display);
                var downButton = ev["button"]?.GetValue<int>() ?? 0;
                // The tracker decides which button transitions to emit, so one event can produce
                // several SendInput calls or none.
                foreach (var (btn, isDown) in MouseButtons.OnMouseDown(downButton, Environment.TickCount64))
                    Win32Native.MouseButton(btn, isDown);
                break;
            case "mouseUp":
                CheckForegroundIntegrityBeforeInput();
                Win32Native.MoveMouseNormalized(ev["x"]?.GetValue<double>() ?? 0.5, ev["y"]?.GetValue<double>() ?? 0.5, display);
                var upButton = ev["button"]?.GetValue<int>() ?? 0;
                foreach (var (btn, isDown) in MouseButtons.OnMouseUp(upButton))
                    Win32Native.MouseButton(btn, isDown);
                break;
            case "scroll":
                Win32Native.Scroll(ev["scrollX"]?.GetValue<double>() ?? 0, ev["scrollY"]?.GetValue<double>() ?? 0);
                break;
            case "keyDown":
            case "keyUp":
            case "flagsChanged":
            case "text":
                CheckForegroundIntegrityBeforeInput();
                var dispatchActions = KeyboardDispatcher.ResolveSequence(ev);
                foreach (var action in dispatchActions)
                {
                    switch (action.Kind)
                    {
                        case ValroVio.Protocol.KeyboardDispatchActionKind.SendKeyDown:
                            Win32Native.SendKey(action.KeyCode, true, preferScanCode);
                            break;
                        case ValroVio.Protocol.KeyboardDispatchActionKind.SendKeyUp:
                            Win32Native.SendKey(action.KeyCode, false, preferScanCode);
                            break;
                        case ValroVio.Protocol.KeyboardDispatchActionKind.ApplyModifierFlags:
                            Win32Native.ApplyModifierFlags(action.KeyCode, action.Flags, preferScanCode);
                            break;
                        case ValroVio.Protocol.KeyboardDispatchActionKind.SendUnicodeText:
                            // Text actions with empty or null text are skipped.
                            if (!string.IsNullOrEmpty(action.Text))
                                Win32Native.SendUnicodeText(action.Text, preferScanCode);
                            break;
                    }
                }
                break;
            case "gamepad":
                GamepadBridge.UpdateState(
                    ev["gamepadButtons"]?.GetValue<uint>() ?? 0,
                    ev["leftStickX"]?.GetValue<double>() ?? 0,
                    ev["leftStickY"]?.GetValue<double>() ?? 0,
                    ev["rightStickX"]?.GetValue<double>() ?? 0,
                    ev["rightStickY"]?.GetValue<double>() ?? 0,
                    ev["leftTrigger"]?.GetValue<double>() ?? 0,
                    ev["rightTrigger"]?.GetValue<double>() ?? 0);
                break;
            case "penDown": case "penMove": case "penUp":
                // The pen event kind is passed through unchanged, so down, move and up share a
                // single call.
                PenPrintBridge.InjectPen(kind, ev["x"]?.GetValue<double>() ?? 0.5, ev["y"]?.GetValue<double>() ?? 0.5,
                    ev["pressure"]?.GetValue<double>() ?? 0.5, ev["tiltX"]?.GetValue<double>() ?? 0, ev["tiltY"]?.GetValue<double>() ?? 0,
                    ev["rotation"]?.GetValue<double>() ?? 0, ev["isEraser"]?.GetValue<bool>() ?? false, display);
                break;
        }
    }

    /// <summary>
    /// Most flags are fixed. The dynamic ones are virtual-display driver detection, privacy-curtain
    /// support, DXGI availability and SendSAS, which is tied to the service configuration.
    /// Clipboard-file support and the MAC address are added only when applicable; otherwise those
    /// keys are left out rather than set to false.
    /// </summary>
    private static JsonObject BuildHostCapabilities(string mac)
    {
        var (supportsVirtualDisplay, virtualDisplayDriverVersion) = IndirectDisplayDriverBridge.DetectDriver();
        var caps = new JsonObject
        {
            ["codecs"] = new JsonArray { "h264", "h265", "av1" },
            ["supportsAudio"] = true,
            ["supportsFEC"] = true,
            ["supportsNACK"] = true,
            ["supportsTCPFallback"] = true,
            ["supportsClipboard"] = true,
            ["supportsFileTransfer"] = true,
            ["supportsVirtualDisplay"] = supportsVirtualDisplay,
            ["supportsPrivacyScreen"] = Win32PrivacyCurtain.IsSupported,
            ["supportsLockOnDisconnect"] = true,
            ["supportsHDR10"] = true,
            ["supports120Hz"] = true,
            ["supportsRSFEC"] = true,
            ["supportsCursorSync"] = true,
            ["supportsWoL"] = true,
            ["supportsMicReturn"] = true,
            ["supportsDXGI"] = !SharedDxgi.IsPermanentlyUnsupported,
            ["supportsPenInput"] = true,
            ["supportsRemotePrint"] = true,
            ["supportsUSBRedirect"] = true,
            ["supportsAutoResolution"] = true,
            ["supportsWindowShare"] = true,
            ["supportsRevealFile"] = true,
            // SendSAS is only available when the host runs in service mode.
            ["supportsSendSAS"] = _useServiceConfig,
            ["supportsWebRTC"] = true,
            ["supportsWallpaper"] = true
        };
        // When the setting is off, the key is absent rather than false.
        if (_hostSettings.EnableClipboardFileSync)
            caps["supportsClipboardFiles"] = true;
        if (!string.IsNullOrEmpty(mac))
            caps["primaryMACAddress"] = mac;
        return caps;
    }

    /// <summary>Handle control-plane messages arriving from a connected viewer
    /// over WebRTC DataChannel.</summary>
    private static Task HandleWebRtcControlMessageAsync(ViewerPeer peer, WebRTCPeerHost rtc, byte[] utf8Json, List<WinDisplayInfo> displays)
    {
        // LastSeenMs is refreshed before parsing, so even malformed messages count as activity. A
        // ping is answered directly through rtc.TrySendControl, which bypasses the peer's priority
        // queue and encryption. Types that are not handled are ignored, parse errors are
        // swallowed, and the method always returns a completed task.
        try
        {
            peer.LastSeenMs = Environment.TickCount64;
            var node = JsonNode.Parse(utf8Json)?.AsObject();
            if (node == null) return Task.CompletedTask;
            var type = node["type"]?.GetValue<string>();
            var payload = node["payload"];
            if (type == "ping")
            {
                var pong = new JsonObject();
                // Echoes the ping's sequence and send time and adds the echo time, so the sender
                // can match the reply to its ping.
                pong["sequence"] = payload?["sequence"]?.GetValue<ulong>() ?? 0;
                pong["sentAtMicros"] = payload?["sentAtMicros"]?.GetValue<ulong>() ?? 0;
                pong["echoedAtMicros"] = ValroVioConstants.NowMicros();
                var wire = ValroVioConstants.BuildControlJson("pong", pong);
                rtc.TrySendControl(wire);
            }
            else if (type == "input" && peer.AccessMode != "viewOnly")
            {
                var body = payload?.AsObject();
                var seq = body?["seq"]?.GetValue<ulong>() ?? 0;
                // Input is deduplicated by kind and seq. A missing seq is treated as 0.
                if (body is not null && peer.InputDedup.ShouldAccept(body["kind"]?.GetValue<string>(), seq))
                    EnqueueInputEvent(body, peer.ActiveDisplayID);
            }
            else if (type == "requestKeyframe")
            {
                // Any viewer's keyframe request goes to the shared encoder and so affects every
                // stream.
                SharedEncoder.RequestKeyframe(false);
            }
        }
        catch { /* malformed JSON is dropped */ }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Loops until the buffer is full. It returns false as soon as ReadAsync returns 0, and the
    /// partial data read so far is lost. For an 8-byte buffer, reads of 5 then 3 return true, while
    /// 5 then 0 return false. A zero-length buffer returns true at once, and cancellation surfaces
    /// as an exception.
    /// </summary>
    private static async Task<bool> ReadExactAsync(NetworkStream s, byte[] buf, CancellationToken ct)
    {
        int read = 0;
        while (read < buf.Length)
        {
            int b = await s.ReadAsync(buf.AsMemory(read, buf.Length - read), ct);
            if (b <= 0) return false;
            read += b;
        }
        return true;
    }
}
