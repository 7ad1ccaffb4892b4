/*
 * Runs the controller side of a remote desktop session. It connects through a relay WebSocket or
 * by direct TCP plus UDP, answers the host's challenge with a legacy or v3 handshake, and then
 * exchanges JSON control messages that are encrypted once keys exist. Media datagrams from the
 * relay, UDP, P2P callbacks or tunnelled control frames go into a bounded channel. One assemble
 * loop feeds a recovery queue, and one decode loop raises VideoFrameReady. Control sends use a
 * priority queue, or a P2P fast path for some types. A one-second heartbeat drives keep-alives,
 * diagnostics, QoS and pings.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using ValroVio.Protocol;

namespace ValroVio.Client;

/// <summary>
/// Holds one session at a time. ConnectAsync always calls Disconnect first, and per-session pieces
/// (crypto, assembler, cancellation source, raw packet channel, sockets, P2P managers) are replaced
/// rather than reused. Transfer records, resumable uploads and the trust store survive from one
/// session to the next, which is what lets uploads resume after a reconnect.
/// </summary>
public sealed class RemoteSessionClient : IDisposable
{
    public ClientTrustStore TrustStore => _trustStore;
    public ClientRollingLog DiagnosticLog => _log;
    public WindowsEditionInfo WindowsEdition => _windowsEdition;
    /// <summary>
    /// Reflects the most recent ConfigureDetailed call made when a videoConfig message arrives; it
    /// is not cleared between sessions here.
    /// </summary>
    public DecoderConfigureResult LastDecoderConfigureResult => _videoDecoder.LastConfigureResult;
    public FirstFrameDiagnosis CurrentFirstFrameDiagnosis => _firstFrameTracker.CurrentDiagnosis;

    /// <summary>
    /// Becomes true only after authentication completes. For the legacy path that is an accepted
    /// authResult with crypto established, and for v3 it is the decrypted authResult. Receive-loop
    /// exits, rejections, sessionClosed and Disconnect set it back to false.
    /// </summary>
    public bool IsConnected { get; private set; }
    public bool IsMicEnabled => _micCapturer.IsRunning;
    public bool IsAudioMuted => _audioPlayer.IsMuted;
    public HostInfoPayload? RemoteHostInfo { get; private set; }
    public string? RemoteMacAddress { get; private set; }
    /// <summary>
    /// These capability flags are filled from the authResult hostCapabilities. The clipboard-files
    /// and lock-on-disconnect flags can also be turned on by the host's hello, and they are only
    /// ever switched on during a session and cleared by Disconnect.
    /// </summary>
    public bool RemoteSupportsRevealFile { get; private set; }
    public bool RemoteSupportsSendSAS { get; private set; }
    public bool RemoteSupportsClipboardFiles { get; private set; }
    public bool RemoteSupportsLockOnDisconnect { get; private set; }
    /// <summary>
    /// Gates three things: advertising supportsClipboardFiles in BuildCaps, pushing file batches,
    /// and accepting incoming file manifests. Capabilities are sent only in hello and authResponse,
    /// so changing this mid-session is not announced to the host.
    /// </summary>
    public bool EnableClipboardFileSync { get; set; }
    public bool RemoteScreenLocked { get; private set; }
    public string? RemoteLockReason { get; private set; }
    public string? RemoteCaptureStatus { get; private set; }
    public string? RemoteInputBlockedReason { get; private set; }
    public string? RemoteAudioStatus { get; private set; }
    /// <summary>
    /// Updated from streamInfo and privacyScreen messages; ConnectAsync and Disconnect reset it to
    /// false.
    /// </summary>
    public bool PrivacyScreenEnabled { get; private set; }
    /// <summary>
    /// Number of frames decoded between two consecutive pong replies, so with the one-second ping
    /// cadence it approximates frames per second.
    /// </summary>
    public int LastFps { get; private set; }
    public double LastRttMs { get; private set; }
    public string ActiveCodec => _videoDecoder.ActiveCodec;
    public int VideoWidth => _videoDecoder.Width;
    public int VideoHeight => _videoDecoder.Height;
    /// <summary>
    /// Assembler counters restart at zero whenever ConnectAsync or Disconnect swaps in a fresh
    /// VideoAssembler.
    /// </summary>
    public ulong FecRecoveredFrames => _assembler.FecRecoveredFrames;
    public ulong DroppedFrames => _assembler.DroppedFrames;
    public string DownloadsFolder => _fileManager.DownloadRoot;

    public event Action<string>? StatusChanged;
    public event Action<bool, string>? ConnectionStateChanged;
    public event Action<HostMetadataEvent>? HostMetadataReceived;
    public event Action<HostWallpaperPayload>? HostWallpaperReceived;
    /// <summary>
    /// Carries (id, name, width, height) tuples plus the active display ID, which is 0 when the
    /// host omits activeDisplayID.
    /// </summary>
    public event Action<List<(uint id, string name, int width, int height)>, uint>? DisplaysUpdated;
    /// <summary>
    /// Carries a BGRA pixel buffer with its width and height. It is raised from the decode loop
    /// after the decoder lock has been released.
    /// </summary>
    public event Action<byte[], int, int>? VideoFrameReady;
    public event Action<CursorShapeEvent>? CursorShapeUpdated;
    public event Action<ClipboardPayloadModel>? RemoteClipboardReceived;
    /// <summary>
    /// Raised when an incoming clipboard file batch is complete; carries the top-level paths and the manifest hash.
    /// </summary>
    public event Action<IReadOnlyList<string>, string>? RemoteClipboardFilesReady;
    /// <summary>
    /// Forwards the coordinator's batch status changes unchanged; wired in the constructor.
    /// </summary>
    public event Action<ClipboardBatchStatus>? ClipboardBatchStatusChanged;
    public event Action<string>? MetricsUpdated;
    public event Action<string>? TransportPathChanged;
    public event Action<string>? PrintJobStatus;
    public event System.Action<string>? ResolutionStatusUpdated;
    /// <summary>
    /// The ulong? is the host's activeWindowID, null when the payload has none.
    /// </summary>
    public event Action<List<ShareableWindowItem>, ulong?>? WindowListUpdated;
    public event Action<bool>? PrivacyScreenChanged;
    /// <summary>
    /// The string is the first non-blank value among lock reason, input-blocked reason, capture
    /// status and audio status. The bool is true only when the host supports sending the secure
    /// attention sequence and reports a locked screen.
    /// </summary>
    public event Action<string?, bool>? HostBannerUpdated;
    public event Action<string>? HostErrorReceived;
    public event Action<HostIdentityMismatchEvent>? HostIdentityChanged;
    /// <summary>
    /// Arguments are (errorCode, reason); the code defaults to invalidAccessCode when the host
    /// gives none.
    /// </summary>
    public event Action<string, string>? AuthRejected;
    public event Action<TransferRecord>? TransferUpdated;
    public event Action<FirstFrameDiagnosis>? FirstFrameDiagnosisUpdated;
    /// <summary>
    /// OrderByDescending on !IsCompleted places unfinished transfers (key true) ahead of completed
    /// ones (key false); order within each group follows the dictionary's enumeration order.
    /// </summary>
    public IReadOnlyList<TransferRecord> GetTransfers() =>
        _transfers.Values.OrderByDescending(t => !t.IsCompleted).ToList();

    /// <summary>
    /// Replaced wholesale on every ConnectAsync. Redundant fast-control sends compare this field by
    /// reference against the instance they captured, so they stop once a new session has started.
    /// </summary>
    private CryptoSession _crypto = new("controller");
    /// <summary>
    /// Swapped only under _assemblerLock, and read under the same lock by AssembleIncomingDatagram
    /// and SendQoSReportAsync, so a frame is never ingested into an assembler that is being
    /// replaced.
    /// </summary>
    private VideoAssembler _assembler = new();
    private readonly FileTransferManager _fileManager = new(null, null);
    private readonly ClipboardFileBatchCoordinator _clipboardBatches = new();
    private readonly MediaFoundationVideoDecoder _videoDecoder = new(null);
    private readonly WasapiAudioPlayer _audioPlayer = new();
    private readonly WasapiMicCapturer _micCapturer = new();
    private readonly VideoPacketizer _micPacketizer = new(ValroVioConstants.MaxDatagramPayload);
    /// <summary>
    /// Serialises writes to the TCP stream so that two queued control sends cannot interleave the
    /// bytes of their length-prefixed frames.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Orders outgoing control work as High or Bulk. Disconnect calls ClearPending so that unsent
    /// messages from a dead session are dropped.
    /// </summary>
    private readonly PriorityControlSendQueue _prioritySendQueue = new();
    /// <summary>
    /// Uploads that have been offered and have not yet completed, failed or been cancelled, keyed
    /// by transfer ID. The same OutgoingUploadState object may also sit in _resumableUploads.
    /// </summary>
    private readonly ConcurrentDictionary<string, OutgoingUploadState> _activeUploads = new();
    /// <summary>
    /// Non-clipboard uploads that can be offered again under the same transfer ID, so the host can
    /// answer with a resumeOffset. AutoResumeOnReconnect decides whether the next successful
    /// authentication re-offers them on its own.
    /// </summary>
    private readonly ConcurrentDictionary<string, OutgoingUploadState> _resumableUploads = new();
    /// <summary>
    /// UI records for uploads and downloads keyed by transfer ID. Entries are added and updated
    /// here but never removed, so GetTransfers returns the whole history of this instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, TransferRecord> _transfers = new();
    /// <summary>
    /// Guards the Media Foundation decoder, because ConfigureDetailed runs on the control path
    /// while DecodeToBgra runs on the decode loop.
    /// </summary>
    private readonly object _mediaIngestLock = new();
    private readonly object _assemblerLock = new();
    /// <summary>
    /// The base values match the balancedHD defaults of CurrentMaxBitrate and CurrentTargetFps;
    /// each new session resets it to the config's values.
    /// </summary>
    private readonly ClientMediaRecoveryQueue _mediaRecovery = new(
        baseMaxBitrate: 28_000_000,
        baseTargetFrameRate: 60);
    /// <summary>
    /// Relay UDP port used when building the P2P manager. ConnectAsync resets it to this default,
    /// and a peerJoined envelope may replace it with a port in 1..65535.
    /// </summary>
    private int _activeRelayUdpPort = 9503;
    private RelayTransportMode _activeRelayMode = RelayTransportMode.Ws;
    private readonly ClientTrustStore _trustStore = new(null, null);
    private readonly ClientRollingLog _log = ClientRollingLog.Default;
    private readonly FirstFrameDiagnosticTracker _firstFrameTracker = new();
    private readonly WindowsEditionInfo _windowsEdition = WindowsSystemInfoProbe.ReadCurrentEdition();

    private RelayConnection? _relay;
    private RelayP2PClientManager? _relayP2p;
    private TcpClient? _tcp;
    private NetworkStream? _tcpStream;
    private UdpClient? _udp;
    private IPEndPoint? _p2pUdpPeer;
    /// <summary>
    /// Nonce and host ephemeral key from the latest authChallenge, kept so that the legacy
    /// authResult handler can call Establish with them.
    /// </summary>
    private byte[] _pendingNonce = Array.Empty<byte>();
    private byte[] _pendingHostPub = Array.Empty<byte>();
    /// <summary>
    /// Created only in direct mode after v3 authentication. It answers and judges LAN hello
    /// packets, and promotes _p2pUdpPeer once the host's endpoint proves reachable.
    /// </summary>
    private P2PReturnRoutabilityTracker? _lanP2pTracker;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Null outside a session; EnqueueIncomingMediaDatagram then assembles datagrams inline instead
    /// of queuing them.
    /// </summary>
    private Channel<byte[]>? _rawPacketChannel;
    /// <summary>
    /// Gives each fast-path input message a sequence number, so that its redundant copies carry the
    /// same seq.
    /// </summary>
    private long _outboundInputSeq;
    /// <summary>
    /// Bytes received since the last QoS report; SendQoSReportAsync swaps it back to zero.
    /// </summary>
    private long _qosIntervalRxBytes;
    private long _qosLastReportMs;
    /// <summary>
    /// Assembler totals as of the previous QoS report, used to compute per-interval completed and
    /// dropped counts.
    /// </summary>
    private long _qosLastAssemblerDrops;
    private long _qosLastAssemblerCompleted;
    private long _qosTotalReceivedFrames;
    private long _qosTotalDecodedFrames;
    /// <summary>
    /// Exponential moving average of decode time in milliseconds, where 0 means no sample yet; it
    /// is read and written with Volatile because two threads use it.
    /// </summary>
    private double _emaDecodeMs;
    private bool _loggedStartupEnv;
    /// <summary>
    /// Set by the HDR fallback paths so that SendStartStreamAsync asks for h264/sdr8 even while HDR
    /// would otherwise apply; ConnectAsync clears it.
    /// </summary>
    private bool _forceH264Codec;
    /// <summary>
    /// One hash shared by both directions: outgoing pushes skip content equal to it, and incoming
    /// clipboard messages with the same SHA-256 are ignored, which stops a clipboard from bouncing
    /// back and forth.
    /// </summary>
    private string _lastClipboardHash = string.Empty;
    private string? _activeOutgoingClipboardBatchId;
    private bool _useRelay;
    private bool _encryptedControl;
    /// <summary>
    /// While true, HandleControlFrameAsync routes the next inbound frame to
    /// HandleV3AuthOutcomeFrameAsync instead of decrypting it normally.
    /// </summary>
    private bool _awaitingV3AuthOutcome;
    /// <summary>
    /// Zero until an authResult assigns a session ID. While it is zero, the fast datagram check
    /// accepts any session ID and StartLanHelloHandshake refuses to start.
    /// </summary>
    private uint _sessionId;
    private uint _micFrameSeq;
    /// <summary>
    /// Relay session token from peerJoined. Relay control and media sends are skipped while it is
    /// empty.
    /// </summary>
    private string? _sessionToken;

    private string? _activeRelayHost;
    /// <summary>
    /// v3 handshake context kept between sending authResponse and handling the host's outcome;
    /// ZeroPendingV3Secrets wipes the byte arrays and drops everything else.
    /// </summary>
    private byte[]? _pendingV3KAuth;
    private byte[]? _pendingV3TranscriptHash;
    private string? _pendingV3PinKey;
    private byte[]? _pendingV3HostIdentityKey;
    private string? _pendingV3NormalizedHostDeviceId;
    private string? _pendingV3LanAddressKey;
    private ClientConnectConfig? _config;
    /// <summary>
    /// Shared by heartbeat pings and the ping sent on P2P fallback, so sequence numbers keep rising
    /// within the instance.
    /// </summary>
    private ulong _pingSeq;
    /// <summary>
    /// Incremented per decoded frame and swapped to zero on each pong, which turns it into LastFps.
    /// </summary>
    private int _renderedFpsCounter;
    /// <summary>
    /// Platform hints from the host's hello and authChallenge; HostPlatformResolver combines them
    /// with RemoteHostInfo.Platform.
    /// </summary>
    private string? _helloHostPlatform;
    private string? _challengeHostPlatform;

    public string HostName { get; private set; } = string.Empty;
    public string RemotePlatform { get; private set; } = "unknown";
    public string AccessMode { get; private set; } = "fullControl";
    public int ActiveViewerCount { get; private set; } = 1;
    public string LastNatType { get; private set; } = "中继 / 直连";
    public string CurrentQualityPreset { get; private set; } = "balancedHD";
    public int CurrentTargetFps { get; private set; } = 60;
    public int CurrentMaxBitrate { get; private set; } = 28_000_000;
    public int CurrentMaxWidth { get; private set; } = 3840;
    public int CurrentMaxHeight { get; private set; } = 2400;
    public string CurrentColorMode { get; private set; } = "yuv420";
    public bool CurrentHdr10 { get; set; } = false;
    public bool CurrentLocalCursor { get; set; } = true;
    public bool CurrentPrivacyOnConnect { get; set; } = true;
    public bool CurrentLockOnDisconnect { get; set; } = true;

    /// <summary>
    /// Wires the microphone and clipboard-batch events once per instance and starts a background
    /// cleanup of expired clipboard staging folders.
    /// </summary>
    public RemoteSessionClient()
    {
        // Forward captured microphone PCM to the host
        _micCapturer.MicFrameCaptured += pcm => _ = SendMicAudioFrameAsync(pcm);
        _clipboardBatches.StatusChanged += status => ClipboardBatchStatusChanged?.Invoke(status);
        // When an incoming file batch completes, the staging registration is released. The
        // manifest hash is then stored so that the host echoing the same manifest is ignored, and
        // the paths are raised to the UI.
        _clipboardBatches.IncomingBatchReady += (paths, manifestHash, incomingBatchId) =>
        {
            _fileManager.ReleaseClipboardStagingRegistration(incomingBatchId);
            if (!string.IsNullOrEmpty(manifestHash))
                _lastClipboardHash = manifestHash;
            RemoteClipboardFilesReady?.Invoke(paths, manifestHash);
        };
        // The cleanup runs off the constructor thread, and any failure is ignored so that
        // construction never fails because of leftover staging folders.
        _ = Task.Run(() =>
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_fileManager.DownloadRoot))
                    ClipboardPayloadModel.CleanupExpiredStagingDirectories(ClipboardPayloadModel.GetStagingRoot(_fileManager.DownloadRoot));
            }
            catch { }
        });
    }

    /// <summary>
    /// Starts a session and returns once the transport is up and hello or connectToDevice is sent;
    /// authentication finishes later in the receive loops. Failures are reported through
    /// StatusChanged and ConnectionStateChanged and then Disconnect, not thrown.
    /// </summary>
    public async Task ConnectAsync(ClientConnectConfig cfg)
    {
        // Tears down any previous session first, so its loops, sockets and token cannot touch the
        // state reset below.
        Disconnect();
        _config = cfg;
        _useRelay = cfg.UseRelay;
        // A fresh CryptoSession per connection means keys from a previous session are never
        // reused.
        _crypto.Dispose();
        _crypto = new CryptoSession("controller");
        lock (_assemblerLock) _assembler = new VideoAssembler();
        _mediaRecovery.ResetForNewSession(cfg.MaxBitrate, cfg.TargetFps);
        Interlocked.Exchange(ref _qosIntervalRxBytes, 0);
        // Setting the last report time to now makes the first QoS interval measure from connect
        // instead of from an old session.
        Interlocked.Exchange(ref _qosLastReportMs, Environment.TickCount64);
        Interlocked.Exchange(ref _qosLastAssemblerDrops, 0);
        Interlocked.Exchange(ref _qosLastAssemblerCompleted, 0);
        Interlocked.Exchange(ref _qosTotalReceivedFrames, 0);
        Interlocked.Exchange(ref _qosTotalDecodedFrames, 0);
        Volatile.Write(ref _emaDecodeMs, 0);
        _encryptedControl = false;
        _awaitingV3AuthOutcome = false;
        _firstFrameTracker.StopSession();
        ZeroPendingV3Secrets();
        _sessionToken = null;
        _helloHostPlatform = null;
        _challengeHostPlatform = null;
        RemotePlatform = "unknown";
        RemoteHostInfo = null;
        RemoteMacAddress = null;
        RemoteSupportsRevealFile = false;
        RemoteSupportsSendSAS = false;
        RemoteScreenLocked = false;
        RemoteLockReason = null;
        RemoteCaptureStatus = null;
        PrivacyScreenEnabled = false;
        CurrentQualityPreset = cfg.QualityPreset;
        CurrentTargetFps = cfg.TargetFps;
        CurrentMaxBitrate = cfg.MaxBitrate;
        CurrentMaxWidth = cfg.MaxWidth;
        CurrentMaxHeight = cfg.MaxHeight;
        CurrentColorMode = cfg.ColorMode;
        CurrentHdr10 = cfg.EnableHdr10;
        CurrentLocalCursor = cfg.LocalCursor;
        _forceH264Codec = false;
        _audioPlayer.IsMuted = !cfg.EnableAudio;
        _cts = new CancellationTokenSource();
        // Capacity is 4096 datagrams with a single reader (the assemble loop) and several writers
        // (relay, UDP and P2P callbacks). Writers use TryWrite, which returns false when the
        // channel is full, so a full queue drops the datagram and reports it to the recovery queue
        // instead of blocking.
        var rawPacketChannel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(4096)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });
        _rawPacketChannel = rawPacketChannel;
        // The reader of this session's channel is captured here, so the loop ends when Disconnect
        // completes that channel, even if a later session creates a new one.
        _ = Task.Run(() => MediaAssembleLoopAsync(rawPacketChannel.Reader, _cts.Token));
        _ = Task.Run(() => MediaDecodeLoopAsync(_cts.Token));

        // The environment summary is logged only on the first connect of this instance.
        if (!_loggedStartupEnv)
        {
            _loggedStartupEnv = true;
            _log.Info("[Env] " + _windowsEdition.SummaryLine);
        }

        var targetDesc = cfg.UseRelay
            ? $"relay deviceID={ValroVioConstants.NormalizeDeviceID(cfg.DeviceID)} url={cfg.RelayUrl}"
            : $"direct host={cfg.DirectHost}:{cfg.DirectPort}";
        _log.Info($"[Session] ConnectAsync {targetDesc} preset={cfg.QualityPreset} fps={cfg.TargetFps} hdr10={cfg.EnableHdr10} color={cfg.ColorMode}");
        StatusChanged?.Invoke("正在建立端到端加密通道...");

        try
        {
            if (cfg.UseRelay)
            {
                StatusChanged?.Invoke("正在优选最佳中继节点...");
                // Falls back to the self-hosted TLS options when the config supplies none; the
                // same options are used for node selection and for the WebSocket connect.
                var tlsOptions = cfg.RelayTls ?? RelayTlsOptions.SelfHosted;
                var (hostUrl, latencyMs) = await RelayNodeSelectorWin.SelectFastestAsync(
                    cfg.RelayUrl, 1800, tlsOptions);

                // 先解析 WebSocket 端点，UDP 端点由 RelayP2PClientManager 根据主机与端口构造
                var wsEp = RelayEndpointSpec.Parse(
                    hostUrl,
                    ValroVioConstants.DefaultRelayPort);

                // Remembered for the P2P manager built later on peerJoined; the UDP port goes back
                // to its default until the host advertises one.
                _activeRelayHost = wsEp.Host;
                _activeRelayUdpPort = 9503;
                _activeRelayMode = wsEp.Mode;

                // The latency status appears only when the probe returned a finite positive value.
                if (double.IsFinite(latencyMs) && latencyMs > 0)
                    StatusChanged?.Invoke($"已连接中继 {wsEp.Host} ({latencyMs:F0}ms)，正在配对...");

                _relay = new RelayConnection();
                try
                {
                    // If this connect throws, the optional built-in-relay callback runs on a
                    // separate task and the exception is rethrown to the outer catch, which
                    // disconnects.
                    await _relay.ConnectAsync(hostUrl, tlsOptions, _cts.Token);
                }
                catch
                {
                    // 内置中继 WebSocket 不可达时通知 App。
                    if (cfg.OnBuiltInRelayConnectFailed is { } fallback)
                        _ = Task.Run(() => fallback());
                    throw;
                }
                LastNatType = ClientP2PTransportStateMachine.FormatRelayChannelLabel(wsEp.Mode);
                TransportPathChanged?.Invoke(LastNatType);
                // Asks the relay to pair with the normalized device ID. An auth token is added
                // only when a relay secret is configured.
                var connectEnv = new JsonObject
                {
                    ["type"] = "connectToDevice",
                    ["deviceID"] = ValroVioConstants.NormalizeDeviceID(cfg.DeviceID),
                    ["controllerName"] = $"{Environment.MachineName} (Windows)"
                };
                if (!string.IsNullOrEmpty(cfg.RelaySecret)) connectEnv["authToken"] = cfg.RelaySecret;
                await _relay.SendEnvelopeAsync(connectEnv, _cts.Token, isBulk: false);
                // The relay receive loop starts after connectToDevice has been sent; peerJoined
                // then triggers hello.
                _ = Task.Run(() => RelayReceiveLoopAsync(_cts.Token));
            }
            else
            {
                LastNatType = "局域网直连";
                // NoDelay disables Nagle batching so that small control frames are written right
                // away.
                _tcp = new TcpClient { NoDelay = true };
                await _tcp.ConnectAsync(cfg.DirectHost.Trim(), cfg.DirectPort, _cts.Token);
                _tcpStream = _tcp.GetStream();
                // UDP media is optional. If binding fails, _udp stays null, no UDP loop runs, and
                // hello reports the configured media port instead.
                try { _udp = new UdpClient(0); _ = Task.Run(() => UdpReceiveLoopAsync(_cts.Token)); } catch { }
                // Hello goes out before the TCP receive loop starts; the host's reply waits in the
                // socket buffer until the loop reads it.
                await SendHelloAsync();
                _ = Task.Run(() => TcpReceiveLoopAsync(_cts.Token));
            }
            // Both transports share the heartbeat, which only pings and reports QoS once
            // IsConnected is true.
            _ = Task.Run(() => HeartbeatLoopAsync(_cts.Token));
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"连接失败: {ex.Message}");
            ConnectionStateChanged?.Invoke(false, ex.Message);
            Disconnect();
        }
    }

    /// <summary>Sends sessionClosed so the host ends the session instead of a silent drop, then disconnects.</summary>
    public async Task DisconnectGracefullyAsync()
    {
        if (IsConnected)
        {
            try
            {
                await SendControlAsync("sessionClosed", new JsonObject
                {
                    ["reason"] = "userDisconnected",
                    ["reconnect"] = false
                });
                await Task.Delay(40);
            }
            catch { }
        }
        Disconnect();
    }

    /// <summary>
    /// Lazily connects the file manager's callbacks to this session. The non-null
    /// OnSendControlAsync is the marker that makes repeated calls return early.
    /// </summary>
    private void EnsureFileManagerWired()
    {
        if (_fileManager.OnSendControlAsync is not null)
            return;

        _fileManager.OnSendControlAsync = (t, p) => SendControlAsync(t, p);
        // Incoming progress updates the UI record only for transfers that have a record; clipboard
        // transfers have none. Bytes are capped at the total, and a done object decides success
        // from its success field, which counts as false when missing.
        _fileManager.OnIncomingUpdated = (tid, rx, total, done) =>
        {
            if (!_transfers.TryGetValue(tid, out var rec))
                return;
            rec.TransferredBytes = Math.Min(total, rx);
            if (done is not null)
            {
                var ok = done["success"]?.GetValue<bool>() ?? false;
                rec.IsCompleted = ok;
                rec.IsFailed = !ok;
                rec.SavedPath = done["savedPath"]?.GetValue<string>();
                rec.Error = done["error"]?.GetValue<string>();
                // A failed receive shows the host's error text, or a generic verification-failed
                // status when there is none.
                rec.Status = ok ? "已接收" : (rec.Error ?? "校验失败");
                if (ok)
                    rec.TransferredBytes = rec.TotalBytes;
            }
            TransferUpdated?.Invoke(rec);
        };
        _fileManager.OnClipboardFileProgress = (batchId, tid, rxBytes, _) =>
            _clipboardBatches.RecordIncomingFileProgress(batchId, tid, rxBytes);
        _fileManager.OnClipboardFileReceived = (batchId, tid, fileName, relativePath, savedPath, sha256Hex)
            => _clipboardBatches.RecordIncomingFileCompleted(batchId, tid, fileName, relativePath, savedPath, sha256Hex);
        // A single failed or cancelled incoming clipboard file cancels the whole batch, tells the
        // file manager, and deletes the batch's staging directory.
        _fileManager.OnClipboardFileFailed = (batchId, tid, reason) =>
        {
            _log.Warn($"[Clipboard] Incoming clipboard file failed/cancelled batch={batchId} tid={tid}: {reason}");
            var (_, stagingDir) = _clipboardBatches.CancelBatch(batchId);
            _ = _fileManager.CancelClipboardBatchAsync(batchId);
            if (!string.IsNullOrEmpty(stagingDir))
            { try { if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true); } catch { } }
        };
    }

    /// <summary>
    /// Safe to call repeatedly. Uploads in flight, clipboard-batch ones aside, are moved to
    /// _resumableUploads with auto-resume set, so the next successful auth re-offers them.
    /// </summary>
    public void Disconnect()
    {
        // wasConnected makes sure the disconnected event is raised once, and only when a session
        // had been established.
        var wasConnected = IsConnected;
        IsConnected = false;
        RemoteSupportsClipboardFiles = false;
        RemoteSupportsLockOnDisconnect = false;
        // Clearing the hash means the first clipboard content of the next session is never
        // mistaken for a duplicate.
        _lastClipboardHash = string.Empty;

        // An active clipboard batch (incoming or outgoing) cannot continue across sessions, so it
        // is cancelled and its staging folder removed.
        var activeBatchId = _clipboardBatches.ActiveBatchID;
        if (!string.IsNullOrEmpty(activeBatchId))
        {
            var (_, stagingDir) = _clipboardBatches.CancelBatch(activeBatchId);
            _ = _fileManager.CancelClipboardBatchAsync(activeBatchId);
            if (!string.IsNullOrEmpty(stagingDir))
            { try { if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true); } catch { } }
        }

        _activeOutgoingClipboardBatchId = null;

        _encryptedControl = false;
        _awaitingV3AuthOutcome = false;
        _firstFrameTracker.StopSession();
        ZeroPendingV3Secrets();
        _sessionToken = null;
        _p2pUdpPeer = null;
        // Both P2P helpers are disposed and nulled so that late callbacks or promotions from the
        // old session find nothing to act on.
        try { _relayP2p?.Dispose(); } catch { }
        _relayP2p = null;
        try { _lanP2pTracker?.Dispose(); } catch { }
        _lanP2pTracker = null;

        PrivacyScreenEnabled = false;
        // A new assembler drops partially assembled frames. Recovery resets with the current
        // stream targets, which may differ from the original config after preset changes.
        lock (_assemblerLock) _assembler = new VideoAssembler();
        _mediaRecovery.ResetForNewSession(CurrentMaxBitrate, CurrentTargetFps);
        _micCapturer.Stop();
        _audioPlayer.Stop();
        _prioritySendQueue.ClearPending();
        _fileManager.PauseAllForReconnect();

        // Move in-flight uploads to the resumable queue so they can continue
        // from the host's resume offset after reconnecting. Clipboard-batch uploads stay out:
        // their batch was cancelled above.
        foreach (var item in _activeUploads.ToArray())
        {
            if (_activeUploads.TryRemove(item.Key, out var state))
            {
                try { state.Cts?.Cancel(); } catch { }
                // Clipboard-batch uploads are dropped outright instead of becoming resumable.
                if (!string.IsNullOrEmpty(state.ClipboardTransferID)) continue;
                state.AutoResumeOnReconnect = true;
                _resumableUploads[item.Key] = state;
                // Completed records are left untouched; unfinished ones are marked failed but
                // resumable.
                if (_transfers.TryGetValue(item.Key, out var rec) && !rec.IsCompleted)
                {
                    rec.IsFailed = true;
                    rec.CanResume = true;
                    rec.Status = "连接中断（可继续）";
                    rec.Error = "连接中断，重连后可继续";
                    TransferUpdated?.Invoke(rec);
                }
            }
        }

        // The token is cancelled first so that loops and queued sends stop. Completing the channel
        // then ends the assemble loop's WaitToReadAsync, and the transports and crypto are
        // disposed last. Exceptions from each step are ignored so that teardown always runs to the
        // end.
        try { _cts?.Cancel(); } catch { }
        try { _rawPacketChannel?.Writer.TryComplete(); } catch { }
        _rawPacketChannel = null;
        try { _relay?.Dispose(); } catch { }
        try { _udp?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        try { _crypto.Dispose(); } catch { }
        _relay = null; _udp = null; _tcp = null; _tcpStream = null;
        if (wasConnected) ConnectionStateChanged?.Invoke(false, "已断开连接");
    }

    /// <summary>
    /// The byte arrays are overwritten with zeros before being dropped; the string and identity-key
    /// fields are only released.
    /// </summary>
    private void ZeroPendingV3Secrets()
    {
        if (_pendingV3KAuth is not null)
        {
            CryptographicOperations.ZeroMemory(_pendingV3KAuth);
            _pendingV3KAuth = null;
        }
        if (_pendingV3TranscriptHash is not null)
        {
            CryptographicOperations.ZeroMemory(_pendingV3TranscriptHash);
            _pendingV3TranscriptHash = null;
        }
        _pendingV3PinKey = null;
        _pendingV3HostIdentityKey = null;
        _pendingV3NormalizedHostDeviceId = null;
        _pendingV3LanAddressKey = null;
    }

    public void SetAudioMuted(bool muted) => _audioPlayer.IsMuted = muted;

    /// <summary>
    /// Sets size, bitrate and color mode from the preset name; the frame rate is left as it is. Any
    /// unknown name is stored as balancedHD, so "foo" gives 3840x2400 at 28,000,000 bps and yuv420.
    /// The host is asked to restart the stream only while connected.
    /// </summary>
    public async Task ApplyQualityPresetAsync(string preset)
    {
        CurrentQualityPreset = preset;
        switch (preset)
        {
            case "smooth":
                CurrentMaxWidth = 1920;
                CurrentMaxHeight = 1200;
                CurrentMaxBitrate = 10_000_000;
                CurrentColorMode = "yuv420";
                // HDR10 NOT reset - user toggle must persist across preset changes
                break;
            case "ultraText":
                CurrentMaxWidth = 5120;
                CurrentMaxHeight = 3200;
                CurrentMaxBitrate = 35_000_000;
                CurrentColorMode = "yuv444";
                // Ultra text uses 444, so HDR10 is turned off
                CurrentHdr10 = false;
                break;
            case "balancedHD":
            default:
                CurrentQualityPreset = "balancedHD";
                CurrentMaxWidth = 3840;
                CurrentMaxHeight = 2400;
                CurrentMaxBitrate = 28_000_000;
                CurrentColorMode = "yuv420";
                // HDR10 NOT reset - user toggle must persist across preset changes
                break;
        }
        _mediaRecovery.UpdateStreamTargets(CurrentMaxBitrate, CurrentTargetFps);
        if (IsConnected) await SendStartStreamAsync();
    }

    /// <summary>
    /// Null or empty arguments keep the current values. HDR is applied last, so
    /// ReconfigureStreamAsync(hdr10: true, colorMode: "yuv444") still ends up sending yuv420.
    /// </summary>
    public async Task ReconfigureStreamAsync(int? fps = null, bool? hdr10 = null, string? colorMode = null, bool? localCursor = null)
    {
        if (fps.HasValue) CurrentTargetFps = fps.Value;
        if (hdr10.HasValue) CurrentHdr10 = hdr10.Value;
        if (!string.IsNullOrEmpty(colorMode)) CurrentColorMode = colorMode;
        if (localCursor.HasValue) CurrentLocalCursor = localCursor.Value;
        if (CurrentHdr10) CurrentColorMode = "yuv420";
        _mediaRecovery.UpdateStreamTargets(CurrentMaxBitrate, CurrentTargetFps);
        if (IsConnected) await SendStartStreamAsync();
    }

    /// <summary>
    /// 画面/视频断死时由 UI 调用：直接请求远端补发关键帧（IDR），让播放从断点重新恢复出画。
    /// </summary>
    public Task ForceKeyframeAsync(string reason = "manualRefresh")
    {
        // The request is recorded in the recovery queue before the message is sent, so the
        // recovery queue counts it along with the keyframe requests it makes itself.
        _mediaRecovery.RecordExternalKeyframeRequest(Environment.TickCount64);
        return SendControlAsync("requestKeyframe", new JsonObject
        {
            ["reason"] = reason
        });
    }

    /// <summary>
    /// HDR10 首帧失败后的降级路径：把 HDR10 关掉、改用 H.264 SDR，
    /// 重新发起流配置请求。
    /// </summary>
    public async Task DisableHdrAndFallbackToH264Async()
    {
        // Clears HDR and forces H.264. The tracker is told HDR is no longer requested, so the
        // diagnosis stops reflecting the HDR attempt.
        CurrentHdr10 = false;
        _forceH264Codec = true;
        _firstFrameTracker.UpdateHdrRequested(false);
        _log.Info("[Stream] User requested disabling HDR10 and falling back to H.264 SDR");
        if (IsConnected) await SendStartStreamAsync();
    }

    public Task RevealRemoteFileAsync(string remotePath) => SendControlAsync("systemCommand", new JsonObject
    {
        ["action"] = "revealFile",
        ["path"] = remotePath
    });

    /// <summary>
    /// Starts first-frame timing for the authenticated session with the resolved platform and HDR
    /// choice, and raises the initial diagnosis.
    /// </summary>
    private void BeginFirstFrameTracking()
    {
        _firstFrameTracker.StartSession(
            Environment.TickCount64,
            RemotePlatform,
            CurrentHdr10,
            _windowsEdition);
        _log.Info($"[Session] Authenticated host=\"{HostName}\" remotePlatform={RemotePlatform} access={AccessMode} hdr10={CurrentHdr10} forceH264={_forceH264Codec}");
        FirstFrameDiagnosisUpdated?.Invoke(_firstFrameTracker.CurrentDiagnosis);
    }

    private Task SendStartStreamAsync(bool isInitialConnect = false)
    {
        // h265 with hdr10 is requested only when HDR is on and H.264 is not forced; every other
        // case gives h264 with sdr8.
        var preferredCodec = (!_forceH264Codec && CurrentHdr10) ? "h265" : "h264";
        var dynamicRange = (!_forceH264Codec && CurrentHdr10) ? "hdr10" : "sdr8";
        // The privacy screen is requested only on the first startStream after authentication,
        // never on reconfigurations.
        var privacyOnConnect = isInitialConnect && CurrentPrivacyOnConnect;
        var lockOnDisconnect = CurrentLockOnDisconnect;
        _log.Info($"[Stream] SendStartStream preferredCodec={preferredCodec} dynamicRange={dynamicRange} " +
                   $"max={CurrentMaxWidth}x{CurrentMaxHeight}@{CurrentTargetFps}fps bitrate={CurrentMaxBitrate} " +
                   $"color={CurrentColorMode} privacyOnConnect={privacyOnConnect} lockOnDisconnect={lockOnDisconnect}");

        return SendControlAsync("startStream", new JsonObject
        {
            ["maxWidth"] = CurrentMaxWidth,
            ["maxHeight"] = CurrentMaxHeight,
            ["maxFrameRate"] = CurrentTargetFps,
            ["maxBitrate"] = CurrentMaxBitrate,
            ["preferredCodec"] = preferredCodec,
            ["colorMode"] = CurrentColorMode,
            ["dynamicRange"] = dynamicRange,
            ["enableAudio"] = true,
            ["clientRendersCursor"] = CurrentLocalCursor,
            ["lockOnDisconnect"] = lockOnDisconnect,
            ["privacyOnConnect"] = privacyOnConnect,
        });
    }

    /// <summary>
    /// Sends the format announcement before starting capture, so the host learns the PCM layout
    /// before any frame arrives; while disconnected it only stops capture.
    /// </summary>
    public async Task SetMicrophoneEnabledAsync(bool enabled)
    {
        if (!IsConnected) { _micCapturer.Stop(); return; }
        if (enabled)
        {
            await SendControlAsync("micAudioConfig", new JsonObject
            {
                ["codec"] = "pcm16",
                ["sampleRate"] = 48000,
                ["channels"] = 1,
                ["frameDurationMs"] = 20
            });
            _micCapturer.Start();
        }
        else _micCapturer.Stop();
    }

    /// <summary>
    /// Each PCM frame is packetized with a rising sequence number, encrypted, and sent by the first
    /// path that applies: relay direct UDP, LAN P2P peer, relay mediaData envelope, or a
    /// mediaTunnel control message. Send errors are ignored, so a frame can simply be lost.
    /// </summary>
    private async Task SendMicAudioFrameAsync(byte[] pcm16)
    {
        if (!IsConnected || !_crypto.IsEstablished) return;
        // Interlocked.Increment on the uint counter wraps to 0 after 4294967295.
        var seq = Interlocked.Increment(ref _micFrameSeq);
        var packets = _micPacketizer.PacketizeAudioFrame(seq, pcm16, ValroVioConstants.NowMicros(), _sessionId, isMic: true);
        var encrypted = _crypto.EncryptMedia(packets);
        try
        {
            var relay = _relayP2p;
            // A false return from TrySendDirectDatagram falls through to the remaining paths.
            if (_useRelay && relay is not null && relay.IsDirectUdpActive && relay.TrySendDirectDatagram(encrypted))
                return;

            if (_p2pUdpPeer is not null && _udp is not null)
                await _udp.SendAsync(encrypted, encrypted.Length, _p2pUdpPeer);
            else if (_useRelay && !string.IsNullOrEmpty(_sessionToken))
                await SendRelayEnvelopeAsync(new JsonObject
                {
                    ["type"] = "mediaData",
                    ["sessionToken"] = _sessionToken,
                    ["payload"] = Convert.ToBase64String(encrypted)
                });
            else
                await SendControlAsync("mediaTunnel", Convert.ToBase64String(encrypted));
        }
        catch { }
    }

    /// <summary>
    /// Reads the whole file into memory and base64-encodes it into one control message. The
    /// extension is lowercased, so ".PDF" counts as PDF; every other extension is labelled
    /// text/plain.
    /// </summary>
    public async Task SendPrintJobAsync(string filePath)
    {
        if (!IsConnected || !File.Exists(filePath)) return;
        var bytes = await File.ReadAllBytesAsync(filePath);
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        var mime = ext == ".pdf" ? "application/pdf" : "text/plain";
        await SendControlAsync("printJob", new JsonObject
        {
            ["jobID"] = Guid.NewGuid().ToString(),
            ["documentName"] = Path.GetFileName(filePath),
            ["mimeType"] = mime,
            ["data"] = Convert.ToBase64String(bytes),
            ["copies"] = 1
        });
    }

    /// <summary>
    /// Clamps the request to at least 640x480, so a 300x200 window asks for 640x480.
    /// </summary>
    public Task MatchClientResolutionAsync(int width, int height, double scale = 1)
        => SendControlAsync("resolutionChange", new JsonObject
        {
            ["targetWidth"] = Math.Max(640, width),
            ["targetHeight"] = Math.Max(480, height),
            ["targetScale"] = scale,
            ["restoreOriginal"] = false
        });

    /// <summary>
    /// A 0x0 target with restoreOriginal set asks the host to return to its own resolution.
    /// </summary>
    public Task RestoreHostResolutionAsync()
        => SendControlAsync("resolutionChange", new JsonObject
        {
            ["targetWidth"] = 0,
            ["targetHeight"] = 0,
            ["restoreOriginal"] = true
        });

    public Task RequestWindowListAsync() => SendControlAsync("requestWindowList");

    /// <summary>
    /// A null windowID sends an empty payload, without any windowID field.
    /// </summary>
    public Task SelectShareWindowAsync(ulong? windowID)
    {
        var payload = new JsonObject();
        if (windowID.HasValue) payload["windowID"] = windowID.Value;
        return SendControlAsync("selectShareWindow", payload);
    }

    /// <summary>经中继发送 JSON 信封。</summary>
    private async Task SendRelayEnvelopeAsync(JsonObject env, bool isBulk = false)
    {
        if (_relay is not { IsOpen: true } || _cts is null)
            return;
        await _relay.SendEnvelopeAsync(env, _cts.Token, isBulk).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a completed task without sending when no session exists or the session was
    /// cancelled. Otherwise the message goes over the P2P fast path, through the priority queue, or
    /// both.
    /// </summary>
    public Task SendControlAsync(string type, JsonNode? payload = null)
    {
        if (_cts is null || _cts.IsCancellationRequested)
            return Task.CompletedTask;

        var ct = _cts.Token;

        // Fast control path: small latency-sensitive messages go straight over the direct P2P UDP link.
        if (_useRelay && _encryptedControl && _crypto.IsEstablished)
        {
            var p2p = _relayP2p;
            if (p2p is not null && p2p.IsDirectUdpActive && ClientP2PTransportStateMachine.ShouldUseFastControlUdp(type))
            {
                string? inputKind = null;
                var fastPayload = payload;
                // Input payloads are cloned before stamping, so the caller's object is left
                // unchanged; a seq is added only when the caller did not set one.
                if (string.Equals(type, "input", StringComparison.Ordinal) && payload is JsonObject inputObj)
                {
                    var stamped = inputObj.DeepClone().AsObject();
                    if (stamped["seq"] is null)
                        stamped["seq"] = (ulong)Interlocked.Increment(ref _outboundInputSeq);
                    inputKind = stamped["kind"]?.GetValue<string>();
                    fastPayload = stamped;
                }

                var fastPlain = ValroVioConstants.BuildControlJson(type, fastPayload);
                // Plaintext JSON longer than 1100 bytes skips the fast path and goes through the
                // queue.
                if (fastPlain.Length <= 1100)
                {
                    try
                    {
                        var datagram = _crypto.EncryptFastDatagram(fastPlain);
                        if (p2p.TrySendDirectDatagram(datagram))
                        {
                            // After a successful first send, extra copies follow at cumulative
                            // delays. If the list were [5, 20], the task would wait 5 ms, send,
                            // then wait 15 ms and send again.
                            var redundantDelays = ClientP2PTransportStateMachine.GetFastControlRedundantDelaysMs(type, inputKind);
                            if (redundantDelays.Count > 0)
                            {
                                var activeCrypto = _crypto;
                                _ = Task.Run(async () =>
                                {
                                    var prevMs = 0;
                                    foreach (var delayMs in redundantDelays)
                                    {
                                        var wait = delayMs - prevMs;
                                        prevMs = delayMs;
                                        if (wait > 0)
                                        {
                                            try { await Task.Delay(wait, ct).ConfigureAwait(false); }
                                            catch { return; }
                                        }
                                        // A copy stops as soon as the session is cancelled, the
                                        // crypto instance has been replaced, or the direct link
                                        // has dropped.
                                        if (ct.IsCancellationRequested || !ReferenceEquals(_crypto, activeCrypto) || !p2p.IsDirectUdpActive)
                                            return;
                                        try { p2p.TrySendDirectDatagram(activeCrypto.EncryptFastDatagram(fastPlain)); }
                                        catch { return; }
                                    }
                                }, ct);
                            }
                            // sessionClosed continues to the queued path as well, so it also
                            // travels the reliable route; every other type sent on the fast path
                            // returns here.
                            if (!string.Equals(type, "sessionClosed", StringComparison.Ordinal))
                                return Task.CompletedTask;
                        }
                    }
                    catch { }
                }
            }
        }

        // Bulk control types go in the Bulk priority and all others in High, so that file chunks
        // do not hold back interactive messages.
        var isBulk = PriorityControlSendQueue.IsBulkControlType(type);
        var priority = isBulk ? ControlSendPriority.Bulk : ControlSendPriority.High;

        return _prioritySendQueue.EnqueueAsync(priority, async () =>
        {
            // The token is checked again when the work is dequeued, so messages queued before a
            // disconnect are not sent.
            if (ct.IsCancellationRequested)
                return;
            try
            {
                var plain = ValroVioConstants.BuildControlJson(type, payload);
                // Plaintext is used until authentication sets _encryptedControl, so hello and
                // authResponse go out unencrypted at this layer.
                var wire = _encryptedControl && _crypto.IsEstablished
                    ? _crypto.EncryptControl(plain)
                    : plain;

                if (_useRelay)
                {
                    // Relay control needs the session token from peerJoined; without it the
                    // message is dropped.
                    if (string.IsNullOrEmpty(_sessionToken))
                        return;

                    await SendRelayEnvelopeAsync(new JsonObject
                    {
                        ["type"] = "controlData",
                        ["sessionToken"] = _sessionToken,
                        ["payload"] = Convert.ToBase64String(wire),
                    }, isBulk).ConfigureAwait(false);
                    return;
                }

                if (_tcpStream is not null)
                {
                    // In direct mode each message is length-prefixed and written under _sendLock;
                    // errors are swallowed, so the caller's task completes either way.
                    var framed = ValroVioConstants.FramePayload(wire);
                    await _sendLock.WaitAsync(ct).ConfigureAwait(false);
                    try { await _tcpStream.WriteAsync(framed, ct).ConfigureAwait(false); }
                    finally { _sendLock.Release(); }
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// Skips empty text, text over the size limit, and text whose SHA-256 equals the last clipboard
    /// hash. The hash is stored before sending, so an echo from the host is ignored.
    /// </summary>
    public async Task PushClipboardTextAsync(string text)
    {
        if (!IsConnected || string.IsNullOrEmpty(text)) return;
        if (!ClipboardPayloadGuard.IsTextWithinLimit(text, out _, ClipboardPayloadModel.MaxTextBytes)) return;
        var hash = CryptoSession.Sha256Hex(Encoding.UTF8.GetBytes(text));
        if (string.Equals(hash, _lastClipboardHash, StringComparison.OrdinalIgnoreCase))
            return;
        _lastClipboardHash = hash;
        var model = new ClipboardPayloadModel(ClipboardPayloadKind.Text, text, null, hash, "controller",
            ValroVioConstants.NowMicros());
        await SendControlAsync("clipboard", model.ToJsonObject());
    }

    /// <summary>
    /// RTF larger than the limit is not sent. A plain fallback over the text limit is replaced by
    /// an empty string, and the dedup hash covers only the RTF bytes.
    /// </summary>
    public async Task PushClipboardRtfAsync(byte[] rtfBytes, string? plainFallback)
    {
        if (!IsConnected || rtfBytes is null || rtfBytes.Length == 0 || rtfBytes.Length > ClipboardPayloadModel.MaxRtfBytes) return;
        var plain = plainFallback ?? string.Empty;
        if (!ClipboardPayloadGuard.IsTextWithinLimit(plain, out _, ClipboardPayloadModel.MaxTextBytes)) plain = string.Empty;
        var hash = CryptoSession.Sha256Hex(rtfBytes);
        if (string.Equals(hash, _lastClipboardHash, StringComparison.OrdinalIgnoreCase))
            return;
        _lastClipboardHash = hash;
        var model = new ClipboardPayloadModel(ClipboardPayloadKind.Rtf, plain, rtfBytes, hash, "controller",
            ValroVioConstants.NowMicros());
        await SendControlAsync("clipboard", model.ToJsonObject());
    }

    public async Task PushClipboardPngAsync(byte[] pngBytes)
    {
        if (!IsConnected || pngBytes is null || pngBytes.Length == 0 || pngBytes.Length > ClipboardPayloadModel.MaxImageBytes) return;
        var hash = CryptoSession.Sha256Hex(pngBytes);
        if (string.Equals(hash, _lastClipboardHash, StringComparison.OrdinalIgnoreCase))
            return;
        _lastClipboardHash = hash;
        var model = new ClipboardPayloadModel(ClipboardPayloadKind.PngImage, string.Empty, pngBytes, hash, "controller",
            ValroVioConstants.NowMicros());
        await SendControlAsync("clipboard", model.ToJsonObject());
    }

    /// <summary>
    /// Statuses are checked in this order: disabled, empty or disconnected, peer unsupported, over
    /// the size limit, no files collected, duplicate manifest. Only after that is a new batch
    /// started. Started is returned even if the offer loop stopped early on a disconnect or
    /// cancellation.
    /// </summary>
    public async Task<(ClipboardFilesPushStatus Status, ulong TotalBytes)> PushClipboardFilesAsync(IReadOnlyList<string> paths)
    {
        if (!EnableClipboardFileSync)
            return (ClipboardFilesPushStatus.Disabled, 0);
        if (!IsConnected || paths is null || paths.Count == 0)
            return (ClipboardFilesPushStatus.Empty, 0);
        if (!RemoteSupportsClipboardFiles)
            return (ClipboardFilesPushStatus.PeerUnsupported, 0);

        // Collecting entries reads the file system, so it runs on the thread pool.
        var (prepared, totalBytes, overLimit) = await Task
            .Run(() => ClipboardPayloadModel.CollectFileEntries(paths, ClipboardPayloadModel.MaxAutoSyncFileBytes))
            .ConfigureAwait(false);
        if (overLimit)
            return (ClipboardFilesPushStatus.ExceedsSizeLimit, totalBytes);
        if (prepared.Count == 0)
            return (ClipboardFilesPushStatus.Empty, 0);

        var entries = prepared.Select(p => p.Entry).ToList();
        var manifestHash = ClipboardPayloadModel.ComputeManifestHash(entries);
        if (string.Equals(manifestHash, _lastClipboardHash, StringComparison.OrdinalIgnoreCase))
            return (ClipboardFilesPushStatus.Duplicate, totalBytes);
        _lastClipboardHash = manifestHash;

        // Swapping the field out and cancelling that batch means only one outgoing clipboard batch
        // is active at a time.
        var previousBatchId = Interlocked.Exchange(ref _activeOutgoingClipboardBatchId, null);
        if (!string.IsNullOrEmpty(previousBatchId))
            await CancelActiveClipboardBatchAsync(previousBatchId).ConfigureAwait(false);

        var batchId = Guid.NewGuid().ToString();
        // Each file gets its own transfer ID; the coordinator registers them all before the
        // manifest is sent.
        var plans = prepared.Select(p => (tid: Guid.NewGuid().ToString(), item: p)).ToList();
        _activeOutgoingClipboardBatchId = batchId;
        _clipboardBatches.RegisterOutgoingBatch(
            batchId,
            plans.Count,
            (long)totalBytes,
            plans.Select(x => x.tid));

        var model = new ClipboardPayloadModel(
            ClipboardPayloadKind.Files,
            string.Empty,
            null,
            manifestHash,
            "controller",
            ValroVioConstants.NowMicros(),
            entries,
            batchId,
            totalBytes);
        await SendControlAsync("clipboard", model.ToJsonObject()).ConfigureAwait(false);

        // Files are offered one by one, and each upload's data streams later when its fileAccept
        // arrives.
        foreach (var (tid, item) in plans)
        {
            if (!IsConnected || !_clipboardBatches.IsOutgoingBatchActive(batchId))
                break;

            var state = new OutgoingUploadState
            {
                TransferID = tid,
                FilePath = item.FullPath,
                FileName = item.Entry.Name,
                RelativePath = item.Entry.RelativePath,
                ClipboardTransferID = batchId,
                FileSize = (long)item.Entry.Size,
                Sha256Hex = item.Entry.Sha256Hex,
                AutoResumeOnReconnect = false
            };
            await OfferUploadStateAsync(state).ConfigureAwait(false);
        }
        return (ClipboardFilesPushStatus.Started, totalBytes);
    }

    /// <summary>
    /// Cancels the given batch, or the coordinator's active batch when the argument is blank, and
    /// returns at once when neither exists. The outgoing-batch field is cleared only if it still
    /// names the target.
    /// </summary>
    public async Task CancelActiveClipboardBatchAsync(string? batchId = null)
    {
        var target = string.IsNullOrWhiteSpace(batchId) ? _clipboardBatches.ActiveBatchID : batchId;
        if (string.IsNullOrWhiteSpace(target))
            return;
        Interlocked.CompareExchange(ref _activeOutgoingClipboardBatchId, null, target);

        var (tids, stagingDir) = _clipboardBatches.CancelBatch(target);
        // For every transfer ID in the batch, the local upload is stopped, and the host is sent
        // fileCancel while connected so it stops writing that staging file.
        foreach (var tid in tids)
        {
            if (_activeUploads.TryRemove(tid, out var state))
            {
                try { state.Cts?.Cancel(); } catch { }
            }

            // Tell the remote end to stop writing its staging file for this transfer.
            if (IsConnected)
            {
                try
                {
                    await SendControlAsync("fileCancel", new JsonObject
                    {
                        ["transferID"] = tid,
                        ["reason"] = "clipboard sync cancelled"
                    }).ConfigureAwait(false);
                }
                catch { }
            }
        }

        await _fileManager.CancelClipboardBatchAsync(target).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(stagingDir))
        { try { if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true); } catch { } }
    }

    /// <summary>
    /// In direct mode hello also tells the host where to send UDP media: the bound local port when
    /// UDP exists, otherwise the configured DirectMediaPort.
    /// </summary>
    private Task SendHelloAsync()
    {
        var caps = BuildCaps();
        var hello = new JsonObject
        {
            ["role"] = "controller",
            ["deviceName"] = $"{Environment.MachineName} (Windows)",
            ["platform"] = "Windows",
            ["appVersion"] = "7.1.0",
            ["capabilities"] = caps
        };
        // 直连模式：告知主机本机 UDP 媒体端口
        if (!_useRelay)
        {
            if (_udp?.Client.LocalEndPoint is IPEndPoint lep)
                hello["mediaPort"] = lep.Port;
            else if (_config is not null)
                hello["mediaPort"] = _config.DirectMediaPort;
        }

        return SendControlAsync("hello", hello);
    }

    /// <summary>
    /// Advertised to the host in hello and in both authResponse forms. supportsClipboardFiles is
    /// included only while EnableClipboardFileSync is on.
    /// </summary>
    private JsonObject BuildCaps()
    {
        var caps = new JsonObject
        {
            ["codecs"] = new JsonArray("h264", "h265", "av1"),
            ["supportsAudio"] = true,
            ["supportsFEC"] = true,
            ["supportsNACK"] = true,
            ["supportsTCPFallback"] = true,
            ["supportsClipboard"] = true,
            ["supportsFileTransfer"] = true,
            ["supportsVirtualDisplay"] = true,
            ["supportsPrivacyScreen"] = true,
            ["supports444"] = true,
            ["supportsHDR10"] = true,
            ["supports120Hz"] = true,
            ["supportsRSFEC"] = true,
            ["supportsCursorSync"] = true,
            ["supportsWoL"] = true,
            ["supportsMicReturn"] = true,
            ["supportsPenInput"] = true,
            ["supportsRemotePrint"] = true,
            ["supportsUSBRedirect"] = true,
            ["supportsAutoResolution"] = true,
            ["supportsWindowShare"] = true,
            ["supportsRevealFile"] = true,
            ["supportsWallpaper"] = true
        };
        if (EnableClipboardFileSync)
            caps["supportsClipboardFiles"] = true;
        return caps;
    }

    /// <summary>
    /// Runs the relay receive loop until cancellation or error. On exit it marks the session closed
    /// and raises the event, but does not call Disconnect.
    /// </summary>
    private async Task RelayReceiveLoopAsync(CancellationToken ct)
    {
        if (_relay is null) return;
        try { await _relay.ReceiveLoopAsync(HandleRelayEnvelopeAsync, ct); }
        catch (Exception ex) when (!ct.IsCancellationRequested) { ConnectionStateChanged?.Invoke(false, ex.Message); }
        finally
        {
            if (IsConnected)
            {
                IsConnected = false;
                ConnectionStateChanged?.Invoke(false, "中继会话已关闭");
            }
        }
    }

    /// <summary>
    /// Unknown envelope types are ignored. Control and media payloads arrive base64-encoded and are
    /// routed to the control handler or the media channel.
    /// </summary>
    private async Task HandleRelayEnvelopeAsync(JsonObject env)
    {
        var type = env["type"]?.GetValue<string>();
        switch (type)
        {
            case "peerJoined":
                _sessionToken = env["sessionToken"]?.GetValue<string>();
                // 主机告知的中继 UDP 端口
                if (env["udpRelayPort"]?.GetValue<int>() is > 0 and <= 65535 and var udpPort)
                    _activeRelayUdpPort = udpPort;
                HostName = env["peerName"]?.GetValue<string>() ?? "Remote Host";
                StatusChanged?.Invoke($"已配对主机 {HostName}，正在验证访问码...");
                // 对端就绪后才创建 P2P/UDP 通道管理器。
                try { _relayP2p?.Dispose(); } catch { }
                _relayP2p = null;
                if (!string.IsNullOrEmpty(_sessionToken))
                {
                    // Uses the mode of the live relay endpoint when available, otherwise the mode
                    // parsed at connect.
                    var relayMode = _relay?.Endpoint?.Mode ?? _activeRelayMode;
                    _relayP2p = new RelayP2PClientManager(
                        _sessionToken,
                        _activeRelayHost, _activeRelayUdpPort,
                        relayMode,
                        SendRelayPeerCandidateAsync,
                        HandleP2PTransportPathChanged,
                        HandleIncomingFastControlDatagram,
                        EnqueueIncomingMediaDatagram,
                        _log);
                    LastNatType = _relayP2p.TransportChannelLabel;
                    TransportPathChanged?.Invoke(LastNatType);
                }
                // Hello is sent after the P2P manager exists, so the challenge path can use it.
                await SendHelloAsync();
                break;
            case "peerCandidate":
                // 主机的连接候选地址，交给 P2P 管理器尝试直连
                var candToken = env["sessionToken"]?.GetValue<string>();
                var candEp = env["endpoint"]?.AsObject();
                var host = candEp?["host"]?.GetValue<string>();
                var port = candEp?["port"]?.GetValue<int>() ?? 0;
                var isReflexive = candEp?["isReflexive"]?.GetValue<bool>() ?? false;
                // A candidate is passed on only when it has a token, a host, a positive port, and
                // a P2P manager exists.
                if (!string.IsNullOrEmpty(candToken) && !string.IsNullOrEmpty(host) && port > 0
                    && _relayP2p is not null)
                    _relayP2p.HandleRemoteCandidate(candToken, host, port, isReflexive);
                break;
            case "controlData":
                var b64 = env["payload"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(b64)) await HandleControlFrameAsync(Convert.FromBase64String(b64));
                break;
            case "mediaData":
                var medB64 = env["payload"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(medB64)) EnqueueIncomingMediaDatagram(Convert.FromBase64String(medB64));
                break;
            // Both a peer disconnect and a relay error end the session with the relay's reason or
            // message, or a default text when neither is present.
            case "peerDisconnected":
            case "error":
                var reason = env["reason"]?.GetValue<string>() ?? env["message"]?.GetValue<string>() ?? "对端已断开";
                IsConnected = false;
                ConnectionStateChanged?.Invoke(false, reason);
                Disconnect();
                break;
        }
    }

    /// <summary>
    /// Reads frames with a 4-byte big-endian length prefix followed by the body; bytes 00 00 01 00
    /// give a 256-byte body. A zero length, an oversized length or EOF ends the loop.
    /// </summary>
    private async Task TcpReceiveLoopAsync(CancellationToken ct)
    {
        if (_tcpStream is null) return;
        var lenBuf = new byte[4];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (!await ReadExactAsync(_tcpStream, lenBuf, ct)) break;
                // Lengths of 2^31 or more become negative after the cast to int and end the loop
                // through the len <= 0 check.
                var len = (int)BinaryPrimitives.ReadUInt32BigEndian(lenBuf);
                if (len <= 0 || len > ValroVioConstants.MaxFrameBytes) break;
                var body = new byte[len];
                if (!await ReadExactAsync(_tcpStream, body, ct)) break;
                await HandleControlFrameAsync(body);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            ConnectionStateChanged?.Invoke(false, ex.Message);
        }
        finally
        {
            if (IsConnected)
            {
                IsConnected = false;
                ConnectionStateChanged?.Invoke(false, "直连会话已关闭");
            }
        }
    }

    /// <summary>
    /// Each datagram is either a LAN hello packet for the routability tracker or media for the
    /// channel. Any exception, including cancellation, ends the loop.
    /// </summary>
    private async Task UdpReceiveLoopAsync(CancellationToken ct)
    {
        if (_udp is null) return;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await _udp.ReceiveAsync(ct);
                var datagram = result.Buffer;

                if (P2PAuthV3.IsSspvPacket(datagram))
                {
                    var lanTracker = _lanP2pTracker;
                    if (lanTracker is not null)
                    {
                        var epKey = P2PReturnRoutabilityTracker.NormalizeEndpointKey(result.RemoteEndPoint);
                        // When the tracker accepts a packet, it may ask for an acknowledgement to
                        // be sent back to the sender. Once it decides to promote, _p2pUdpPeer
                        // becomes the host's endpoint, which microphone sends use and which stops
                        // further LAN hellos.
                        if (lanTracker.HandleIncomingPacket(epKey, datagram, out var lanDecision))
                        {
                            if (lanDecision.ReplyAck is not null)
                            {
                                try { await _udp.SendAsync(lanDecision.ReplyAck, lanDecision.ReplyAck.Length, result.RemoteEndPoint); }
                                catch { }
                            }
                            if (lanDecision.ShouldPromote)
                                _p2pUdpPeer = result.RemoteEndPoint;
                        }
                    }
                    // Hello packets are handled here and never reach the media channel.
                    continue;
                }

                EnqueueIncomingMediaDatagram(datagram);
            }
            catch { break; }
        }
    }

    /// <summary>
    /// Receives an encrypted fast control datagram (UDP/P2P) and dispatches it like an ordinary control message.
    /// </summary>
    private void HandleIncomingFastControlDatagram(byte[] rawSc)
    {
        if (!IsConnected || !_crypto.IsEstablished) return;
        var peekSession = CryptoSession.PeekFastDatagramSessionID(rawSc);
        if (!peekSession.HasValue || (_sessionId != 0 && peekSession.Value != _sessionId)) return;

        byte[] plain;
        try
        {
            (plain, _) = _crypto.DecryptFastDatagram(rawSc);
        }
        catch { return; }

        JsonObject? msg;
        try { msg = JsonNode.Parse(plain)?.AsObject(); } catch { return; }
        if (msg is null) return;

        // Dispatch is not awaited, so the P2P receive callback is not held up by message handling.
        _ = HandleDecodedControlMessageAsync(msg);
    }

    /// <summary>
    /// Frames from TCP or relay controlData go to the v3 outcome handler while the handshake is
    /// pending; otherwise they are decrypted when encryption is on, then parsed. Decryption or
    /// parse failures drop the frame without a message.
    /// </summary>
    private async Task HandleControlFrameAsync(byte[] raw)
    {
        // 等待 v3 认证结果时，入站帧交由专门的处理流程
        if (_awaitingV3AuthOutcome)
        {
            await HandleV3AuthOutcomeFrameAsync(raw).ConfigureAwait(false);
            return;
        }

        byte[] plain;
        try { plain = _encryptedControl && _crypto.IsEstablished ? _crypto.DecryptControl(raw) : raw; }
        catch { return; }

        JsonObject? msg;
        try { msg = JsonNode.Parse(plain)?.AsObject(); } catch { return; }
        if (msg is null) return;

        await HandleDecodedControlMessageAsync(msg).ConfigureAwait(false);
    }

    /// <summary>
    /// Dispatches on the message type, and unrecognized types are ignored. Several cases start work
    /// they do not await, so handlers may overlap with later messages.
    /// </summary>
    private async Task HandleDecodedControlMessageAsync(JsonObject msg)
    {
        var type = msg["type"]?.GetValue<string>();
        var payload = msg["payload"];
        switch (type)
        {
            case "authChallenge":
                if (payload is JsonObject ch) await HandleAuthChallengeAsync(ch);
                break;
            // This is the legacy path; v3 results arrive through HandleV3AuthOutcomeFrameAsync
            // while _awaitingV3AuthOutcome is set.
            case "authResult":
                if (payload is JsonObject res)
                {
                    var accepted = res["accepted"]?.GetValue<bool>() ?? false;
                    if (!accepted)
                    {
                        var rejectReason = res["reason"]?.GetValue<string>() ?? "访问码错误或认证失败";
                        var rejectCode = res["errorCode"]?.GetValue<string>() ?? "invalidAccessCode";
                        IsConnected = false;
                        AuthRejected?.Invoke(rejectCode, rejectReason);
                        ConnectionStateChanged?.Invoke(false, rejectReason);
                        Disconnect();
                        break;
                    }
                    // A missing session ID defaults to 1. Metadata is applied before Establish, so
                    // the host's capabilities are known even if key setup then aborts.
                    var sid = res["sessionID"]?.GetValue<uint>() ?? 1u;
                    ApplyAcceptedAuthResultMetadata(res, isV3: false);
                    _sessionId = sid;
                    try
                    {
                        // Uses the nonce and host key saved from authChallenge, so this depends on
                        // the challenge having been handled first.
                        _crypto.Establish(_pendingHostPub, _pendingNonce, sid);
                    }
                    catch (CryptographicException)
                    {
                        // 弱公钥 / 畸形参数：拒绝并关闭连接
                        AbortConnection("主机密钥交换参数无效（已拒绝弱公钥）");
                        break;
                    }
                    // Encryption and the connected state are switched on only after keys exist.
                    // After that, startStream asks for the privacy screen, and interrupted uploads
                    // are re-offered in the background.
                    _encryptedControl = true;
                    IsConnected = true;
                    EmitHostMetadata();
                    ConnectionStateChanged?.Invoke(true, $"已加密连接至 {HostName}");
                    BeginFirstFrameTracking();
                    await SendStartStreamAsync(isInitialConnect: true);
                    _ = ResumeInterruptedUploadsAsync();
                }
                break;
            case "hello":
                if (payload is JsonObject hw)
                {
                    var displayName = hw["deviceName"]?.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(displayName))
                        HostName = displayName.Trim();
                    // The platform is re-resolved from all three hints whenever hello carries a
                    // recognizable one.
                    var helloPlat = HostPlatformResolver.NormalizePlatform(hw["platform"]?.GetValue<string>());
                    if (helloPlat is not null)
                    {
                        _helloHostPlatform = helloPlat;
                        RemotePlatform = HostPlatformResolver.ResolvePlatform(
                            RemoteHostInfo?.Platform, _helloHostPlatform, _challengeHostPlatform)
                            ?? "unknown";
                        _firstFrameTracker.UpdateRemotePlatform(RemotePlatform);
                    }
                    var mac = hw["capabilities"]?["primaryMACAddress"]?.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(mac))
                        RemoteMacAddress = mac.Trim();
                    // These checks only ever set the flags to true; Disconnect clears them.
                    if ((hw["capabilities"]?["supportsClipboardFiles"]?.GetValue<bool>() ?? false) == true)
                        RemoteSupportsClipboardFiles = true;
                    if ((hw["capabilities"]?["supportsLockOnDisconnect"]?.GetValue<bool>() ?? false) == true)
                        RemoteSupportsLockOnDisconnect = true;
                }
                break;
            case "hostWallpaper":
                if (payload is JsonObject wallpaperObj)
                {
                    var wallpaper = HostWallpaperPayload.FromJsonObject(wallpaperObj);
                    if (wallpaper is not null)
                        HostWallpaperReceived?.Invoke(wallpaper);
                }
                break;
            case "streamInfo":
                if (payload is JsonObject si)
                {
                    // Fields missing from the payload fall back to defaults, except the privacy
                    // flag, which keeps its current value. For example, a payload with only
                    // captureStatus clears the lock reason and shows the capture status in the
                    // banner.
                    ActiveViewerCount = si["activeViewerCount"]?.GetValue<int>() ?? 1;
                    PrivacyScreenEnabled = si["privacyScreenEnabled"]?.GetValue<bool>() ?? PrivacyScreenEnabled;
                    RemoteScreenLocked = si["screenLocked"]?.GetValue<bool>() ?? false;
                    RemoteLockReason = si["lockReason"]?.GetValue<string>();
                    RemoteCaptureStatus = si["captureStatus"]?.GetValue<string>();
                    RemoteInputBlockedReason = si["inputBlockedReason"]?.GetValue<string>();
                    RemoteAudioStatus = si["audioStatus"]?.GetValue<string>();
                    PrivacyScreenChanged?.Invoke(PrivacyScreenEnabled);
                    var hostNotice = !string.IsNullOrWhiteSpace(RemoteLockReason) ? RemoteLockReason
                        : !string.IsNullOrWhiteSpace(RemoteInputBlockedReason) ? RemoteInputBlockedReason
                        : !string.IsNullOrWhiteSpace(RemoteCaptureStatus) ? RemoteCaptureStatus
                        : !string.IsNullOrWhiteSpace(RemoteAudioStatus) ? RemoteAudioStatus
                        : null;
                    var showCad = RemoteSupportsSendSAS && RemoteScreenLocked;
                    HostBannerUpdated?.Invoke(hostNotice, showCad);
                }
                break;
            case "error":
                // The host error text may be an object's message or reason field, or a bare string
                // payload; blank text raises nothing.
                var rawMessage = payload switch
                {
                    JsonObject eo => eo["message"]?.GetValue<string>() ?? eo["reason"]?.GetValue<string>(),
                    JsonValue ev when ev.TryGetValue<string>(out var s) => s,
                    _ => null,
                };
                if (!string.IsNullOrWhiteSpace(rawMessage))
                    HostErrorReceived?.Invoke(rawMessage);
                break;
            case "privacyScreen":
                if (payload is JsonObject pv)
                {
                    PrivacyScreenEnabled = pv["enabled"]?.GetValue<bool>() ?? false;
                    PrivacyScreenChanged?.Invoke(PrivacyScreenEnabled);
                }
                break;
            case "sessionClosed":
                var closeReason = payload?["reason"]?.GetValue<string>() ?? "远端已结束会话";
                IsConnected = false;
                ConnectionStateChanged?.Invoke(false, $"会话已结束（{closeReason}）");
                Disconnect();
                break;
            case "videoConfig":
                if (payload is JsonObject vc)
                {
                    // Missing fields default to 1920x1080, a 4-byte NAL length and h264, and
                    // parameter sets are base64-decoded in order.
                    var w = vc["width"]?.GetValue<int>() ?? 1920;
                    var h = vc["height"]?.GetValue<int>() ?? 1080;
                    var nalLen = vc["nalUnitHeaderLength"]?.GetValue<int>() ?? 4;
                    var codec = vc["codec"]?.GetValue<string>() ?? "h264";
                    var sets = new List<byte[]>();
                    if (vc["parameterSets"] is JsonArray arr)
                        foreach (var s in arr)
                            if (s is not null) sets.Add(Convert.FromBase64String(s.GetValue<string>()));
                    var setSizes = string.Join(",", sets.Select(b => b.Length));
                    _log.Info($"[VideoConfig] codec={codec} size={w}x{h} nalLen={nalLen} paramSets={sets.Count} sizes=[{setSizes}]");
                    // Recovery is reset before the decoder is reconfigured, so frames queued for
                    // the old configuration are treated as a new start.
                    _mediaRecovery.OnVideoConfigReset(Environment.TickCount64);
                    DecoderConfigureResult configResult;
                    lock (_mediaIngestLock)
                    {
                        configResult = _videoDecoder.ConfigureDetailed(w, h, nalLen, sets, codec);
                    }

                    if (configResult.Success)
                        _log.Info($"[Decoder] Configure {configResult.FormatLogSummary()}");
                    else
                        _log.Warn($"[Decoder] Configure FAILED {configResult.FormatLogSummary()}");

                    var (needsFallback, diag) = _firstFrameTracker.RecordVideoConfigResult(codec, w, h, configResult, Environment.TickCount64);
                    if (diag is not null)
                        FirstFrameDiagnosisUpdated?.Invoke(diag);

                    // When the tracker says the requested codec cannot be decoded, HDR is cleared
                    // and H.264 forced, and startStream is sent again without the privacy request.
                    if (needsFallback)
                    {
                        _forceH264Codec = true;
                        CurrentHdr10 = false;
                        _log.Warn($"[Decoder] {configResult.NormalizedCodec.ToUpperInvariant()} unavailable; automatically requesting H.264 SDR fallback from host");
                        await SendStartStreamAsync(isInitialConnect: false);
                    }
                }
                break;
            case "audioConfig":
                // Missing fields default to pcm16 at 48000 Hz with 2 channels.
                if (payload is JsonObject ac)
                    _audioPlayer.Configure(ac["codec"]?.GetValue<string>() ?? "pcm16",
                        ac["sampleRate"]?.GetValue<int>() ?? 48000,
                        ac["channels"]?.GetValue<int>() ?? 2);
                break;
            case "printJobResult":
                if (payload is JsonObject pj)
                    PrintJobStatus?.Invoke(pj["message"]?.GetValue<string>() ?? "远程打印已提交");
                break;
            case "displayList":
                if (payload?["displays"] is JsonArray disp)
                {
                    // Width and height default to 1920x1080 and the name to Display. The active ID
                    // is 0 when absent.
                    var active = payload["activeDisplayID"]?.GetValue<uint>() ?? 0u;
                    var items = disp.Select(d => (
                        id: d!["displayID"]!.GetValue<uint>(),
                        name: d["name"]?.GetValue<string>() ?? "Display",
                        width: d["width"]?.GetValue<int>() ?? 1920,
                        height: d["height"]?.GetValue<int>() ?? 1080
                    )).ToList();
                    DisplaysUpdated?.Invoke(items, active);
                }
                break;
            case "resolutionStatus":
                if (payload is JsonObject rsWire)
                {
                    // The host's message is used first; otherwise a restored flag gives the
                    // restored text, else the reported width×height is shown.
                    var statusText = rsWire["message"]?.GetValue<string>()
                        ?? (rsWire["restored"]?.GetValue<bool>() == true ? "已还原远端主机原始分辨率"
                            : $"分辨率 {rsWire["width"]}×{rsWire["height"]}");
                    ResolutionStatusUpdated?.Invoke(statusText);
                }
                break;
            case "windowList":
                if (payload?["windows"] is JsonArray wins)
                {
                    var active = (ulong?)payload["activeWindowID"];
                    var items = wins.Select(w => new ShareableWindowItem(
                        w!["windowID"]!.GetValue<ulong>(),
                        w["title"]?.GetValue<string>() ?? "Untitled",
                        w["appName"]?.GetValue<string>() ?? "App",
                        w["width"]?.GetValue<int>() ?? 0,
                        w["height"]?.GetValue<int>() ?? 0)).ToList();
                    WindowListUpdated?.Invoke(items, active);
                }
                break;
            case "cursorShape":
                if (payload is JsonObject cs)
                {
                    // An empty pngData gives a null image. Size defaults to 24x24 with hotspot
                    // 0,0.
                    var pngB64 = cs["pngData"]?.GetValue<string>();
                    CursorShapeUpdated?.Invoke(new CursorShapeEvent(
                        string.IsNullOrEmpty(pngB64) ? null : Convert.FromBase64String(pngB64),
                        cs["width"]?.GetValue<double>() ?? 24,
                        cs["height"]?.GetValue<double>() ?? 24,
                        cs["hotSpotX"]?.GetValue<double>() ?? 0,
                        cs["hotSpotY"]?.GetValue<double>() ?? 0,
                        cs["isHidden"]?.GetValue<bool>() ?? false));
                }
                break;
            // Media carried inside control messages goes into the same ingest channel as UDP
            // media.
            case "mediaTunnel":
                {
                    var b64 = payload?.GetValue<string>();
                    if (!string.IsNullOrEmpty(b64))
                        EnqueueIncomingMediaDatagram(Convert.FromBase64String(b64));
                    break;
                }
            case "pong":
                if (payload is JsonObject pong)
                {
                    // RTT is now minus the echoed send time in microseconds, divided by 1000.
                    // sentAt 1,000,000 with now 1,045,000 gives 45 ms. The FPS counter is swapped
                    // to zero, so LastFps counts frames decoded since the previous pong.
                    var sentAt = pong["sentAtMicros"]?.GetValue<ulong>() ?? 0;
                    LastRttMs = Math.Max(0, (ValroVioConstants.NowMicros() - sentAt) / 1000.0);
                    LastFps = Interlocked.Exchange(ref _renderedFpsCounter, 0);
                    MetricsUpdated?.Invoke($"{LastFps} FPS · {LastRttMs:F0} ms");
                }
                break;
            // Ignores unknown kinds, echoes of this controller's own pushes, and content whose
            // hash matches the last clipboard hash.
            case "clipboard":
                if (payload is JsonObject cl)
                {
                    var model = ClipboardPayloadModel.FromJsonObject(cl);
                    if (model is null || model.Kind == ClipboardPayloadKind.Unknown)
                        break;
                    if (string.Equals(model.SourceRole, "controller", StringComparison.OrdinalIgnoreCase))
                        break; // echo of our own clipboard push
                    if (!string.IsNullOrEmpty(model.Sha256Hex) &&
                        string.Equals(model.Sha256Hex, _lastClipboardHash, StringComparison.OrdinalIgnoreCase))
                        break; // Already have this clipboard (dedup)
                    // File manifests are only registered here. The coordinator gathers the
                    // incoming files and raises RemoteClipboardFilesReady when the batch
                    // completes; registration also clears expired staging folders and cancels a
                    // different active batch.
                    if (model.Kind == ClipboardPayloadKind.Files)
                    {
                        if (!EnableClipboardFileSync)
                            break;
                        EnsureFileManagerWired();
                        var stagingRoot = ClipboardPayloadModel.GetStagingRoot(_fileManager.DownloadRoot);
                        try { ClipboardPayloadModel.CleanupExpiredStagingDirectories(stagingRoot); } catch { }
                        var incomingActive = _clipboardBatches.ActiveBatchID;
                        if (!_clipboardBatches.TryRegisterIncomingManifest(
                                model, stagingRoot, out var batchId, out var dest, out var manifestHash))
                            break;
                        if (!string.IsNullOrEmpty(incomingActive) &&
                            !string.Equals(incomingActive, batchId, StringComparison.Ordinal))
                            _ = CancelActiveClipboardBatchAsync(incomingActive);
                        try { Directory.CreateDirectory(dest); } catch { }
                        _fileManager.RegisterClipboardStagingDirectory(batchId, dest);
                        // The file list reaches the clipboard only after the whole batch has been
                        // received (IncomingBatchReady), so the manifest is not echoed back to the sender.
                        break;
                    }
                    // Non-file content updates the dedup hash before the UI receives it, so
                    // pushing it back later is skipped.
                    if (!string.IsNullOrEmpty(model.Sha256Hex))
                        _lastClipboardHash = model.Sha256Hex;
                    RemoteClipboardReceived?.Invoke(model);
                }
                break;
            // Only offers without a clipboard transfer ID get a UI record, with the file name
            // sanitized. All offers then go to the file manager.
            case "fileOffer":
                {
                    if (payload is not JsonObject offer) break;
                    EnsureFileManagerWired();
                    if (string.IsNullOrWhiteSpace(offer["clipboardTransferID"]?.GetValue<string>()))
                    {
                        var tid = offer["transferID"]!.GetValue<string>();
                        var name = FileTransferManager.SanitizePathComponent(offer["fileName"]?.GetValue<string>() ?? "file");
                        var rec = new TransferRecord
                        {
                            TransferID = tid,
                            FileName = name,
                            IsUpload = false,
                            TotalBytes = offer["fileSize"]?.GetValue<long>() ?? 0,
                            Status = "接收中"
                        };
                        _transfers[tid] = rec;
                        TransferUpdated?.Invoke(rec);
                    }
                    _fileManager.EnqueueOffer(offer);
                    break;
                }
            case "fileAccept":
                {
                    if (payload is not JsonObject fa) break;
                    var tid = fa["transferID"]?.GetValue<string>() ?? "";
                    var accepted = fa["accepted"]?.GetValue<bool>() ?? false;
                    // On rejection, a clipboard upload marks its file failed and cancels its
                    // batch. Other uploads stay resumable but are not auto-resumed, so the record
                    // shows them as resumable.
                    if (!accepted)
                    {
                        if (_activeUploads.TryRemove(tid, out var rejected))
                        {
                            if (!string.IsNullOrEmpty(rejected.ClipboardTransferID))
                            {
                                _clipboardBatches.RecordOutgoingFileProgress(
                                    rejected.ClipboardTransferID, tid, 0, true, true);
                                _ = CancelActiveClipboardBatchAsync(rejected.ClipboardTransferID);
                                break;
                            }

                            rejected.AutoResumeOnReconnect = false;
                            _resumableUploads[tid] = rejected;
                        }
                        if (_transfers.TryGetValue(tid, out var rec))
                        {
                            rec.IsFailed = true;
                            rec.CanResume = _resumableUploads.ContainsKey(tid);
                            rec.Error = fa["reason"]?.GetValue<string>() ?? "远端拒绝接收文件";
                            rec.Status = rec.Error!;
                            TransferUpdated?.Invoke(rec);
                        }
                        break;
                    }
                    // The host's resumeOffset decides where streaming starts. With a 1000-byte
                    // file and an offset of 1000 nothing is streamed; only a clipboard upload is
                    // then marked finished, and other uploads wait for fileComplete.
                    var resumeOff = fa["resumeOffset"]?.GetValue<long>() ?? 0L;
                    var peerFlow = fa["supportsFlowControl"]?.GetValue<bool>() ?? false;
                    if (_activeUploads.TryGetValue(tid, out var upload))
                    {
                        if (_transfers.TryGetValue(tid, out var txRec))
                        {
                            txRec.ResumedFromOffset = resumeOff;
                            txRec.TransferredBytes = Math.Min(upload.FileSize, resumeOff);
                            txRec.IsFailed = false;
                            txRec.CanResume = false;
                            txRec.Status = resumeOff > 0 ? "续传中" : "发送中";
                            TransferUpdated?.Invoke(txRec);
                        }
                        if (resumeOff < upload.FileSize)
                            _ = Task.Run(() => StreamFileChunksAsync(upload, resumeOff, peerFlow));
                        else if (!string.IsNullOrEmpty(upload.ClipboardTransferID))
                            _clipboardBatches.RecordOutgoingFileProgress(
                                upload.ClipboardTransferID, tid, upload.FileSize, true, false);
                    }
                    break;
                }
            // Acknowledgements feed the upload's flow controller, capped at the file size.
            // Progress is reported only when the controller accepts the ack, and the signal is
            // always released so a WaitForAck pause wakes up.
            case "fileProgress":
                {
                    if (payload is not JsonObject fp) break;
                    var tid = fp["transferID"]?.GetValue<string>() ?? string.Empty;
                    var ackOffset = fp["ackOffset"]?.GetValue<long>() ?? 0L;
                    var window = fp["receiveWindow"]?.GetValue<long>();
                    if (!_activeUploads.TryGetValue(tid, out var upload) || upload.FlowController is not { } fc)
                        break;
                    var now = Environment.TickCount64 / 1000.0;
                    if (fc.RecordAck(Math.Min(upload.FileSize, ackOffset), window, now))
                    {
                        if (!string.IsNullOrEmpty(upload.ClipboardTransferID))
                        {
                            _clipboardBatches.RecordOutgoingFileProgress(
                                upload.ClipboardTransferID, tid,
                                Math.Min(upload.FileSize, ackOffset), false, false);
                        }
                        else if (_transfers.TryGetValue(tid, out var txRec))
                        {
                            // Math.Max keeps the shown progress from going backwards when acks
                            // arrive out of order.
                            txRec.TransferredBytes = Math.Max(txRec.TransferredBytes, Math.Min(upload.FileSize, ackOffset));
                            TransferUpdated?.Invoke(txRec);
                        }
                    }
                    try { upload.AckSignal.Release(); } catch { }
                    break;
                }
            case "fileChunk":
                if (payload is JsonObject chunkObj)
                {
                    EnsureFileManagerWired();
                    _fileManager.EnqueueChunk(chunkObj);
                }
                break;
            // A cancel from the host stops both directions for that transfer ID: the file
            // manager's receive, any local upload (and its clipboard batch), and any resumable
            // entry.
            case "fileCancel":
                {
                    if (payload is not JsonObject fcb) break;
                    var tid = fcb["transferID"]?.GetValue<string>() ?? string.Empty;
                    if (string.IsNullOrEmpty(tid)) break;
                    _fileManager.EnqueueCancel(tid, false);
                    if (_activeUploads.TryRemove(tid, out var removed))
                    {
                        try { removed.Cts?.Cancel(); } catch { }
                        if (!string.IsNullOrEmpty(removed.ClipboardTransferID))
                            _ = CancelActiveClipboardBatchAsync(removed.ClipboardTransferID);
                    }
                    _resumableUploads.TryRemove(tid, out _);
                    if (_transfers.TryGetValue(tid, out var rec))
                    {
                        rec.IsFailed = true;
                        rec.CanResume = false;
                        rec.Status = "已取消";
                        rec.Error = fcb["reason"]?.GetValue<string>();
                        TransferUpdated?.Invoke(rec);
                    }
                    break;
                }
            // For clipboard uploads the batch records the result and a failure cancels the batch.
            // Other uploads leave the resumable set on success, or stay in it without auto-resume
            // on failure.
            case "fileComplete":
                {
                    if (payload is JsonObject fd)
                    {
                        var tid = fd["transferID"]?.GetValue<string>() ?? "";
                        var success = fd["success"]?.GetValue<bool>() ?? false;
                        if (_activeUploads.TryRemove(tid, out var completedUpload))
                        {
                            try { completedUpload.Cts?.Cancel(); } catch { }
                            if (!string.IsNullOrEmpty(completedUpload.ClipboardTransferID))
                            {
                                _clipboardBatches.RecordOutgoingFileProgress(
                                    completedUpload.ClipboardTransferID,
                                    tid,
                                    success ? completedUpload.FileSize : 0,
                                    true,
                                    !success);
                                if (!success)
                                    _ = CancelActiveClipboardBatchAsync(completedUpload.ClipboardTransferID);
                                break;
                            }

                            if (success)
                                _resumableUploads.TryRemove(tid, out _);
                            else
                            {
                                completedUpload.AutoResumeOnReconnect = false;
                                _resumableUploads[tid] = completedUpload;
                            }
                        }
                        if (_transfers.TryGetValue(tid, out var txRec))
                        {
                            txRec.IsCompleted = success;
                            txRec.IsFailed = !success;
                            txRec.CanResume = !success && _resumableUploads.ContainsKey(tid);
                            txRec.SavedPath = fd["savedPath"]?.GetValue<string>();
                            txRec.Error = fd["error"]?.GetValue<string>();
                            txRec.Status = success ? "已发送到远端" : (txRec.Error ?? "发送失败");
                            if (success)
                                txRec.TransferredBytes = txRec.TotalBytes;
                            TransferUpdated?.Invoke(txRec);
                        }
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// Writes to the session's channel; a full channel drops the datagram and may trigger a
    /// recovery action. With no channel (between sessions) the datagram is assembled inline on the
    /// caller's thread.
    /// </summary>
    private void EnqueueIncomingMediaDatagram(byte[] datagram)
    {
        var channel = _rawPacketChannel;
        if (channel is not null)
        {
            if (!channel.Writer.TryWrite(datagram))
            {
                var queueDropAction = _mediaRecovery.RecordRawQueueDrop(Environment.TickCount64);
                ApplyMediaRecoveryAction(queueDropAction);
            }
            return;
        }
        AssembleIncomingDatagram(datagram);
    }

    /// <summary>
    /// Drains the channel until it is completed or the token is cancelled; all exceptions end the
    /// loop without reporting.
    /// </summary>
    private async Task MediaAssembleLoopAsync(ChannelReader<byte[]> reader, CancellationToken ct)
    {
        try
        {
            while (await reader.WaitToReadAsync(ct).ConfigureAwait(false))
            {
                while (reader.TryRead(out var datagram))
                {
                    if (ct.IsCancellationRequested) return;
                    AssembleIncomingDatagram(datagram);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    /// <summary>
    /// Before keys exist, datagrams are used as received; with keys, decryption failures drop the
    /// datagram. Received-byte accounting uses the decrypted length.
    /// </summary>
    private void AssembleIncomingDatagram(byte[] datagram)
    {
        byte[] packet;
        try { packet = _crypto.IsEstablished ? _crypto.DecryptMedia(datagram) : datagram; }
        catch { return; }
        Interlocked.Add(ref _qosIntervalRxBytes, packet.Length);

        // Video packets are recognized by the first two bytes equal to 0x53 and the audio flag
        // clear in the fourth byte, and counted for first-frame diagnosis.
        if (packet.Length >= 4 &&
            packet[0] == 0x53 && packet[1] == 0x53 &&
            (packet[3] & ValroVioConstants.FlagAudio) == 0)
            _firstFrameTracker.RecordVideoPacketReceived(Environment.TickCount64);

        AssembledFrame? frame;
        ulong assemblerDropDelta;
        lock (_assemblerLock)
        {
            var dropsBefore = _assembler.DroppedFrames;
            frame = _assembler.Ingest(packet);
            // The drop delta is taken under the lock around a single Ingest call. A counter lower
            // than before counts as zero instead of wrapping around.
            assemblerDropDelta = _assembler.DroppedFrames >= dropsBefore
                ? _assembler.DroppedFrames - dropsBefore
                : 0;
        }
        if (frame is null)
            return;

        if (frame.IsAudio)
        {
            // Microphone audio frames are not played back; only host audio reaches the player.
            if (!frame.IsMicAudio) _audioPlayer.EnqueueAudio(frame.Payload);
            return;
        }

        _firstFrameTracker.RecordVideoFrameAssembled();
        Interlocked.Increment(ref _qosTotalReceivedFrames);
        // Video frames go through the recovery queue, which may skip frames or ask for keyframes
        // based on drops; the decode loop dequeues from it.
        var recoveryAction = _mediaRecovery.EnqueueAssembledVideoFrame(frame, assemblerDropDelta, Environment.TickCount64);
        ApplyMediaRecoveryAction(recoveryAction);
    }

    private async Task MediaDecodeLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var frame = await _mediaRecovery.DequeueAsync(ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested)
                    return;
                DecodeAssembledVideoFrame(frame);
            }
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    /// <summary>
    /// Decodes under the decoder lock. It tracks decode time and first-frame timing, and raises
    /// events and recovery actions after the lock is released.
    /// </summary>
    private void DecodeAssembledVideoFrame(AssembledFrame assembled)
    {
        byte[]? rendered = null;
        int renderedW = 0, renderedH = 0;
        FirstFrameDiagnosis? updatedDiag = null;
        bool needsRecoveryKeyframe = false;
        var decodeStart = System.Diagnostics.Stopwatch.GetTimestamp();
        lock (_mediaIngestLock)
        {
            var bgra = _videoDecoder.DecodeToBgra(assembled.Payload, assembled.TimestampMicros, assembled.Keyframe);
            if (bgra is not null)
            {
                var decodeMs = (System.Diagnostics.Stopwatch.GetTimestamp() - decodeStart) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                var oldEma = Volatile.Read(ref _emaDecodeMs);
                // EMA with weight 0.15 for the new sample: an average of 10 ms followed by a 20 ms
                // decode gives 11.5 ms. The first sample is taken as is.
                Volatile.Write(ref _emaDecodeMs, oldEma <= 0 ? decodeMs : oldEma * 0.85 + decodeMs * 0.15);
                Interlocked.Increment(ref _renderedFpsCounter);
                Interlocked.Increment(ref _qosTotalDecodedFrames);
                var (isFirstFrame, firstFrameMs, diagForEmit) = _firstFrameTracker.RecordVideoFrameDecoded(Environment.TickCount64);
                if (isFirstFrame)
                {
                    _log.Info($"[FirstFrame] Rendered first video frame in {firstFrameMs} ms (codec={_videoDecoder.ActiveCodec} {_videoDecoder.CurrentLayout.FormatLogSummary()})");
                    updatedDiag = diagForEmit;
                }
                rendered = bgra;
                renderedW = _videoDecoder.Width;
                renderedH = _videoDecoder.Height;
            }
            else if (_videoDecoder.LastDecodeHResult != MfConstants.MF_E_TRANSFORM_NEED_MORE_INPUT &&
                     !string.Equals(_videoDecoder.LastDecodeStep, "AwaitingKeyframe", StringComparison.Ordinal))
            {
                _firstFrameTracker.RecordDecodeFailure();
                needsRecoveryKeyframe = true;
            }
        }

        if (needsRecoveryKeyframe)
        {
            var decodeFailureAction = _mediaRecovery.RecordDecodeFailure(Environment.TickCount64);
            ApplyMediaRecoveryAction(decodeFailureAction);
        }

        if (updatedDiag is not null)
            FirstFrameDiagnosisUpdated?.Invoke(updatedDiag);

        if (rendered is not null)
            VideoFrameReady?.Invoke(rendered, renderedW, renderedH);
    }

    /// <summary>
    /// The three parts of an action apply independently: the decoder waits for a keyframe, a
    /// keyframe is requested from the host, and a QoS report is sent. The network parts happen only
    /// while connected.
    /// </summary>
    private void ApplyMediaRecoveryAction(MediaRecoveryAction action)
    {
        if (action.RequireDecoderKeyframe)
            _videoDecoder.RequireKeyframe();

        if (action.ShouldRequestKeyframe && IsConnected)
        {
            var keyframeReason = action.KeyframeReason ?? "mediaRecovery";
            _log.Info($"[MediaRecovery] Requesting keyframe reason={keyframeReason} skipped={action.SkippedCount} totalSkips={_mediaRecovery.TotalFrameSkips} totalQueueDrops={_mediaRecovery.TotalQueueDrops} totalPli={_mediaRecovery.TotalKeyframeRequests}");
            _ = SendControlAsync("requestKeyframe", new JsonObject
            {
                ["reason"] = keyframeReason
            });
        }

        if (action.ShouldSendQoS && IsConnected)
        {
            _log.Info($"[MediaRecovery] Sending adaptive QoS requestedBitrate={action.RequestedBitrate} requestedFrameRate={action.RequestedFrameRate}");
            _ = SendQoSReportAsync(action.RequestedBitrate, action.RequestedFrameRate);
        }
    }

    /// <summary>
    /// Rate and loss are computed over the interval since the previous report. 3,000,000 bytes over
    /// 1000 ms gives 3,000,000 B/s, and the interval is at least 0.1 s. With 58 frames completed
    /// and 2 dropped, the loss is 2/60 ≈ 0.0333.
    /// </summary>
    private Task SendQoSReportAsync(int requestedBitrate, int requestedFrameRate)
    {
        if (!IsConnected)
            return Task.CompletedTask;

        var now = Environment.TickCount64;
        var last = Interlocked.Exchange(ref _qosLastReportMs, now);
        long rx = Interlocked.Exchange(ref _qosIntervalRxBytes, 0);
        var seconds = last > 0 ? Math.Max(0.1, (now - last) / 1000.0) : 1.0;
        double bps = rx / seconds;

        ulong frames;
        ulong drops;
        ulong fec;
        lock (_assemblerLock)
        {
            frames = _assembler.CompletedFrames;
            drops = _assembler.DroppedFrames;
            fec = _assembler.FecRecoveredFrames;
        }
        // Totals are capped at long.MaxValue so that the interval deltas can be computed as signed
        // values and clamped at zero.
        var completed = (long)Math.Min(frames, (ulong)long.MaxValue);
        var dropped = (long)Math.Min(drops, (ulong)long.MaxValue);
        var prevCompleted = Interlocked.Exchange(ref _qosLastAssemblerCompleted, completed);
        var prevDropped = Interlocked.Exchange(ref _qosLastAssemblerDrops, dropped);
        long deltaCompleted = Math.Max(0, completed - prevCompleted);
        long deltaDropped = Math.Max(0, dropped - prevDropped);
        long deltaAssembler = deltaCompleted + deltaDropped;
        double rawLoss = deltaAssembler > 0
            ? Math.Clamp(deltaDropped / (double)deltaAssembler, 0.0, 1.0)
            : 0.0;
        double avgDecode = Volatile.Read(ref _emaDecodeMs);

        var report = new JsonObject
        {
            ["receivedFrames"] = (ulong)Math.Max(0, Interlocked.Read(ref _qosTotalReceivedFrames)),
            ["decodedFrames"] = (ulong)Math.Max(0, Interlocked.Read(ref _qosTotalDecodedFrames)),
            ["droppedFrames"] = drops,
            ["averageDecodeMillis"] = Math.Round(avgDecode, 2),
            ["averageEndToEndMillis"] = Math.Round(LastRttMs / 2.0 + avgDecode, 2),
            ["roundTripMillis"] = Math.Round(LastRttMs, 2),
            ["bytesPerSecond"] = Math.Round(bps, 1),
            ["requestedBitrate"] = Math.Max(0, requestedBitrate),
            ["packetLossRate"] = Math.Round(rawLoss, 4),
            ["fecRecoveredCount"] = fec,
        };
        // The frame rate field is sent only when the recovery queue asks for a positive rate.
        if (requestedFrameRate > 0)
            report["requestedFrameRate"] = requestedFrameRate;

        return SendControlAsync("qos", report);
    }

    /// <summary>
    /// Computes the hash, records the upload and sends the offer; chunks stream only after the
    /// host's fileAccept. Files over the size limit are ignored without any notice.
    /// </summary>
    public async Task UploadFileAsync(string filePath, string? relativePath = null)
    {
        if (!IsConnected || !File.Exists(filePath))
            return;
        var fi = new FileInfo(filePath);
        if (fi.Length > FileTransferManager.MaxFileSize)
            return; // 2GB limit

        // 流式计算 SHA256，不把整个文件载入内存。
        var sha = await ComputeFileSha256StreamingAsync(filePath).ConfigureAwait(false);
        var tid = Guid.NewGuid().ToString();
        var state = new OutgoingUploadState
        {
            TransferID = tid,
            FilePath = filePath,
            FileName = Path.GetFileName(filePath),
            RelativePath = relativePath,
            FileSize = fi.Length,
            Sha256Hex = sha
        };
        await OfferUploadStateAsync(state).ConfigureAwait(false);
    }

    /// <summary>
    /// Re-offers a kept upload under its original transfer ID, so the host can answer with a
    /// resumeOffset. Nothing happens if it is already active or the file has gone.
    /// </summary>
    public async Task ResumeUploadAsync(string transferID)
    {
        if (!IsConnected || !_resumableUploads.TryGetValue(transferID, out var state))
            return;
        if (_activeUploads.ContainsKey(transferID) || !File.Exists(state.FilePath))
            return;
        state.AutoResumeOnReconnect = false;
        await OfferUploadStateAsync(state).ConfigureAwait(false);
    }

    /// <summary>
    /// Re-offers each upload flagged for auto-resume whose file still exists. The flag is cleared
    /// first, so an interrupted upload is auto-offered only once per interruption.
    /// </summary>
    private async Task ResumeInterruptedUploadsAsync()
    {
        if (!IsConnected) return;
        foreach (var kv in _resumableUploads.ToArray())
        {
            if (!kv.Value.AutoResumeOnReconnect || !File.Exists(kv.Value.FilePath) || _activeUploads.ContainsKey(kv.Key))
                continue;
            kv.Value.AutoResumeOnReconnect = false;
            await OfferUploadStateAsync(kv.Value).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Clipboard uploads are kept out of the resumable set and get no UI record. The advertised
    /// 65536-byte chunk size matches the buffer used by StreamFileChunksAsync.
    /// </summary>
    private async Task OfferUploadStateAsync(OutgoingUploadState state)
    {
        var isClipboardBatch = !string.IsNullOrEmpty(state.ClipboardTransferID);
        _activeUploads[state.TransferID] = state;
        if (!isClipboardBatch)
        {
            _resumableUploads[state.TransferID] = state;
            var rec = _transfers.GetOrAdd(state.TransferID, _ => new TransferRecord
            {
                TransferID = state.TransferID,
                FileName = state.FileName,
                IsUpload = true,
                TotalBytes = state.FileSize
            });
            rec.IsCompleted = false;
            rec.IsFailed = false;
            rec.CanResume = false;
            rec.Error = null;
            rec.Status = "等待接收";
            TransferUpdated?.Invoke(rec);
        }
        var offerObj = new JsonObject
        {
            ["transferID"] = state.TransferID,
            ["fileName"] = state.FileName,
            ["fileSize"] = state.FileSize,
            ["sha256Hex"] = state.Sha256Hex,
            ["chunkSize"] = 65536,
            ["supportsFlowControl"] = true
        };
        if (!string.IsNullOrEmpty(state.RelativePath))
            offerObj["relativePath"] = state.RelativePath;
        if (isClipboardBatch)
            offerObj["clipboardTransferID"] = state.ClipboardTransferID!;
        await SendControlAsync("fileOffer", offerObj).ConfigureAwait(false);
    }

    /// <summary>
    /// Streaming SHA256: reads the file incrementally so large files don't get copied
    /// fully into memory.
    /// </summary>
    private static async Task<string> ComputeFileSha256StreamingAsync(string filePath)
    {
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read,
            FileShare.Read, bufferSize: 256 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var buffer = new byte[256 * 1024];
        int read;
        while ((read = await fs.ReadAsync(buffer.AsMemory(0, buffer.Length)).ConfigureAwait(false)) > 0)
            hasher.AppendData(buffer, 0, read);
        return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Streams chunks from the accepted offset until the file ends, the session drops or the upload
    /// is cancelled. The flow controller decides for each chunk whether to send, wait for pacing,
    /// or wait for an acknowledgement.
    /// </summary>
    private async Task StreamFileChunksAsync(OutgoingUploadState state, long startOffset, bool peerSupportsFlowControl)
    {
        var offset = Math.Clamp(startOffset, 0L, state.FileSize);
        var nowSec = Environment.TickCount64 / 1000.0;
        var fc = new FileTransferFlowController(offset, _useRelay, peerSupportsFlowControl, nowSec);
        state.FlowController = fc;

        // Linked to the session token, so Disconnect cancels the upload. It is stored in the state
        // so that cancel paths can stop this upload alone.
        using var uploadCts = CancellationTokenSource.CreateLinkedTokenSource(_cts?.Token ?? default);
        state.Cts = uploadCts;
        var ct = uploadCts.Token;

        _transfers.TryGetValue(state.TransferID, out var rec);
        var lastUiMs = Environment.TickCount64;
        try
        {
            await using var fs = new FileStream(state.FilePath, FileMode.Open, FileAccess.Read,
                FileShare.Read, bufferSize: 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            if (offset > 0)
                fs.Seek(offset, SeekOrigin.Begin);
            var buf = new byte[65536];
            while (offset < state.FileSize && IsConnected && !ct.IsCancellationRequested)
            {
                // A 150,000-byte file is sent as 65536, 65536 and 18928 bytes, and the last chunk
                // is marked isLast because offset + read reaches the size.
                var remaining = Math.Min(65536L, state.FileSize - offset);
                var sendNow = Environment.TickCount64 / 1000.0;
                var decision = fc.NextSendDecision(remaining, sendNow);

                switch (decision.Kind)
                {
                    case FileFlowDecisionKind.WaitForPace:
                        // The pacing delay is rounded up to whole milliseconds, with a minimum of
                        // 1 ms.
                        await Task.Delay(Math.Max(1, (int)Math.Ceiling(decision.DelaySeconds * 1000)), ct).ConfigureAwait(false);
                        continue;
                    case FileFlowDecisionKind.WaitForAck:
                        // Waits at least 50 ms for a fileProgress release. A timeout lets the
                        // controller switch to legacy pacing when acks seem stalled.
                        var waitMs = Math.Max(50, (int)Math.Ceiling(decision.DelaySeconds * 1000));
                        var gotAck = await state.AckSignal.WaitAsync(waitMs, ct).ConfigureAwait(false);
                        if (!gotAck && fc.DegradeToLegacyIfStalled(Environment.TickCount64 / 1000.0))
                            _log.Warn($"[FileTransfer] No fileProgress ACK for {state.FileName}; degrading to conservative legacy pacing");
                        continue;
                }

                var read = await fs.ReadAsync(buf.AsMemory(0, (int)remaining), ct).ConfigureAwait(false);
                if (read <= 0) break;
                var isLast = offset + read >= state.FileSize;
                await SendControlAsync("fileChunk", new JsonObject
                {
                    ["transferID"] = state.TransferID,
                    ["offset"] = offset,
                    ["data"] = Convert.ToBase64String(buf, 0, read),
                    ["isLast"] = isLast
                }).ConfigureAwait(false);
                offset += read;

                fc.RecordChunkSent(offset, read, Environment.TickCount64 / 1000.0);

                if (!string.IsNullOrEmpty(state.ClipboardTransferID))
                {
                    var now = Environment.TickCount64;
                    if (isLast || now - lastUiMs >= 150)
                    {
                        lastUiMs = now;
                        // Clipboard progress uses the sent offset in legacy mode, otherwise the
                        // larger of the acked and sent offsets. UI updates are limited to one
                        // every 150 ms plus the last chunk.
                        var reported = fc.IsLegacyMode ? offset : Math.Max(fc.AckedOffset, offset);
                        _clipboardBatches.RecordOutgoingFileProgress(
                            state.ClipboardTransferID,
                            state.TransferID,
                            reported,
                            false,
                            false);
                    }
                }
                else if (rec is not null)
                {
                    var now = Environment.TickCount64;
                    // In flow-controlled mode the record follows the acked offset when one exists,
                    // and never moves backwards; the last chunk switches the status to verifying
                    // while the host checks the file.
                    rec.TransferredBytes = fc.IsLegacyMode ? offset : Math.Max(rec.TransferredBytes, fc.AckedOffset > 0 ? fc.AckedOffset : offset);
                    if (isLast)
                        rec.Status = "校验中";
                    if (isLast || now - lastUiMs >= 150)
                    {
                        lastUiMs = now;
                        TransferUpdated?.Invoke(rec);
                    }
                }
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            // Other errors end the upload. A clipboard upload cancels its batch; other uploads
            // become manually resumable, with the error shown.
            _activeUploads.TryRemove(state.TransferID, out _);
            if (!string.IsNullOrEmpty(state.ClipboardTransferID))
            {
                _ = CancelActiveClipboardBatchAsync(state.ClipboardTransferID);
                return;
            }

            state.AutoResumeOnReconnect = false;
            _resumableUploads[state.TransferID] = state;
            if (rec is not null && !rec.IsCompleted)
            {
                rec.IsFailed = true;
                rec.CanResume = true;
                rec.Error = ex.Message;
                rec.Status = $"发送中断：{ex.Message}";
                TransferUpdated?.Invoke(rec);
            }
        }

    }

    /// <summary>
    /// Marks the session closed, reports the reason, then tears down.
    /// </summary>
    private void AbortConnection(string reason)
    {
        IsConnected = false;
        ConnectionStateChanged?.Invoke(false, reason);
        Disconnect();
    }

    /// <summary>v2 与 v3 认证成功响应共用的元数据处理。</summary>
    private void ApplyAcceptedAuthResultMetadata(JsonObject res, bool isV3)
    {
        AccessMode = res["grantedAccess"]?.GetValue<string>() ?? "fullControl";
        if (isV3
            && res["hostInfo"] is JsonObject hostInfoWire)
        {
            RemoteHostInfo = HostInfoPayload.FromJsonObject(hostInfoWire);
        }
        if (res["hostCapabilities"] is JsonObject hc)
        {
            RemoteSupportsRevealFile = hc["supportsRevealFile"]?.GetValue<bool>() ?? false;
            RemoteSupportsSendSAS = hc["supportsSendSAS"]?.GetValue<bool>() ?? false;
            RemoteSupportsClipboardFiles = RemoteSupportsClipboardFiles
                || (hc["supportsClipboardFiles"]?.GetValue<bool>() ?? false);
            RemoteSupportsLockOnDisconnect = RemoteSupportsLockOnDisconnect
                || (hc["supportsLockOnDisconnect"]?.GetValue<bool>() ?? false);
            var mac = hc["primaryMACAddress"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(mac))
                RemoteMacAddress = mac.Trim();
        }
        RemotePlatform = HostPlatformResolver.ResolvePlatform(
            RemoteHostInfo?.Platform, _helloHostPlatform, _challengeHostPlatform) ?? "unknown";
    }

    /// <summary>
    /// A machine type of Unknown is sent as null, and the platform is normalized before the event
    /// is raised.
    /// </summary>
    private void EmitHostMetadata()
    {
        var machineWire = RemoteHostInfo?.MachineType is { } mt and not HostMachineType.Unknown
            ? HostMachineTypeCodec.ToWire(mt)
            : null;
        HostMetadataReceived?.Invoke(new HostMetadataEvent(
            HostName,
            RemoteMacAddress,
            HostPlatformResolver.NormalizePlatform(RemotePlatform),
            RemoteHostInfo?.Model,
            machineWire,
            RemoteHostInfo?.OsVersion));
    }

    /// <summary>
    /// Records the host's name and platform and validates the key material. The trust store then
    /// decides whether to abort, run the legacy handshake, or run v3 with pinned or first-use
    /// identity.
    /// </summary>
    private async Task HandleAuthChallengeAsync(JsonObject ch)
    {
        // 1. 记录主机平台与显示名
        var hostDevName = ch["hostDeviceName"]?.GetValue<string>() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(hostDevName))
            HostName = hostDevName;
        var hostPlatform = HostPlatformResolver.NormalizePlatform(ch["hostPlatform"]?.GetValue<string>());
        if (hostPlatform is not null)
        {
            _challengeHostPlatform = hostPlatform;
            RemotePlatform = HostPlatformResolver.ResolvePlatform(
                RemoteHostInfo?.Platform, _helloHostPlatform, _challengeHostPlatform) ?? "unknown";
        }

        // 2. 解析握手参数
        byte[] nonce, hostPub, hostIdPub = Array.Empty<byte>(), idSig = Array.Empty<byte>();
        try
        {
            nonce = Convert.FromBase64String(ch["nonce"]?.GetValue<string>() ?? string.Empty);
            hostPub = Convert.FromBase64String(ch["hostPublicKey"]?.GetValue<string>() ?? string.Empty);
            // 这两个字段是可选的
            if (ch["hostIdentityKey"]?.GetValue<string>() is { Length: > 0 } ik)
                hostIdPub = Convert.FromBase64String(ik);
            if (ch["identitySignature"]?.GetValue<string>() is { Length: > 0 } iks)
                idSig = Convert.FromBase64String(iks);
        }
        catch (FormatException)
        {
            AbortConnection("主机握手消息格式无效");
            return;
        }
        // Both the nonce and the host's ephemeral X25519 public key must be exactly 32 bytes.
        if (nonce.Length != 32 || hostPub.Length != 32)
        {
            AbortConnection("主机握手参数长度无效");
            return;
        }
        _pendingNonce = nonce;
        _pendingHostPub = hostPub;

        // 3. 校验主机身份并决定认证方式
        var requiresAccessCode = ch["requiresAccessCode"]?.GetValue<bool>() ?? true;
        var authVersion = ch["authVersion"]?.GetValue<int>();
        var hostDeviceId = ch["hostDeviceID"]?.GetValue<string>();
        string? lanAddressKey = null;
        // The LAN address key is used only for direct connections; relay connections are checked
        // by the dialed device ID instead.
        if (!_useRelay && _config is not null)
        {
            lanAddressKey = ClientTrustStore.NormalizeLanAddressKey(_config.DirectHost, _config.DirectPort);
        }

        var verify = _trustStore.VerifyAuthChallenge(
            isRelay: _useRelay,
            dialedDeviceId: _useRelay ? _config?.DeviceID : null,
            lanAddressKey: lanAddressKey,
            challengeAuthVersion: authVersion,
            nonce: nonce,
            hostEphemeralPublicKey: hostPub,
            challengeHostDeviceId: hostDeviceId,
            hostIdentityKey: hostIdPub,
            identitySignature: idSig);

        try
        {
            switch (verify.Decision)
            {
                // 3a. 主机身份或认证方式校验失败：拒绝连接
                case ClientChallengeDecisionKind.AbortStorageError:
                case ClientChallengeDecisionKind.AbortTargetMismatch:
                case ClientChallengeDecisionKind.AbortInvalidSignature:
                case ClientChallengeDecisionKind.AbortAntiDowngrade:
                case ClientChallengeDecisionKind.AbortUnsupportedVersion:
                    AbortConnection(verify.ErrorMessage ?? "主机身份校验失败，已拒绝连接");
                    return;

                // On an identity change the session is torn down before the events are raised, and
                // the saved identity is not replaced.
                case ClientChallengeDecisionKind.AbortIdentityChanged:
                    // 主机身份与已保存的不一致：断开并通知，不覆盖已保存的身份
                    var mismatchKey = verify.PinKey ?? string.Empty;
                    var mismatchDeviceName = !string.IsNullOrWhiteSpace(HostName)
                        ? HostName
                        : (_config?.DeviceID ?? _config?.DirectHost ?? "远端主机");
                    var mismatch = new HostIdentityMismatchEvent(
                        mismatchKey,
                        mismatchDeviceName,
                        verify.PreviousFingerprint ?? string.Empty,
                        verify.PresentedFingerprint ?? string.Empty);
                    Disconnect();
                    ConnectionStateChanged?.Invoke(false, "主机身份已变化，可能有人冒充");
                    HostIdentityChanged?.Invoke(mismatch);
                    return;

                // 3b. 旧版握手：直接发送访问码证明
                case ClientChallengeDecisionKind.ProceedLegacyV2:
                    // The legacy proof combines the access code with the nonce and both public
                    // keys. Crypto is established later, when authResult arrives with the session
                    // ID.
                    var accessCodeProof = CryptoSession.ComputeAccessCodeProof(
                        _config?.AccessCode ?? "", nonce, _crypto.PublicKey, hostPub);
                    await SendControlAsync("authResponse", new JsonObject
                    {
                        ["clientPublicKey"] = Convert.ToBase64String(_crypto.PublicKey),
                        ["accessCodeProof"] = Convert.ToBase64String(accessCodeProof),
                        ["requestedAccess"] = (_config?.ViewOnly ?? false) ? "viewOnly" : "fullControl",
                        ["deviceName"] = $"{Environment.MachineName} (Windows)",
                        ["platform"] = "Windows",
                        ["capabilities"] = BuildCaps()
                    });
                    return;

                // 3c. v3 握手：加密发送认证请求
                case ClientChallengeDecisionKind.ProceedV3Pinned:
                case ClientChallengeDecisionKind.ProceedV3Tofu:
                default:
                    // Key agreement failure (for example a low-order point) aborts before any
                    // proof is computed.
                    if (!ValroVio.Protocol.X25519.TryComputeSharedSecret(_crypto.PrivateKey, hostPub, out var sharedSecret) || sharedSecret is null)
                    {
                        AbortConnection("主机密钥交换公钥无效（低阶点已拒绝）");
                        return;
                    }
                    byte[]? kAuth = null;
                    byte[]? authKey = null;
                    byte[]? authPayload = null;
                    try
                    {
                        // The transcript hash covers the version, nonce, host key, access-code
                        // flag, host name, device ID, identity key, signature and the client's
                        // public key, and it is bound into both the proof and the sealed request.
                        var transcriptHash = AuthV3Crypto.ComputeTranscriptHash(
                            3, nonce, hostPub, requiresAccessCode, hostDevName,
                            hostDeviceId, hostIdPub, idSig,
                            _crypto.PublicKey);
                        kAuth = AuthV3Crypto.DeriveKAuth(sharedSecret, nonce);

                        string method;
                        string? trustedDeviceId = null;
                        string? replacesTrustedDeviceId = null;
                        // A saved device credential is used unless pairing with the access code is
                        // forced. With the access code, the request also names the saved
                        // credential it replaces. When the host needs no code, the method is none
                        // with an empty key.
                        if (verify.SavedCredential is { } savedCred && _config?.ForceAccessCodePairing != true)
                        {
                            method = "trustedDevice";
                            trustedDeviceId = savedCred.TrustedDeviceID;
                            authKey = (byte[])savedCred.DeviceSecret.Clone();
                        }
                        else if (requiresAccessCode)
                        {
                            method = "accessCode";
                            authKey = Encoding.UTF8.GetBytes(_config?.AccessCode ?? string.Empty);
                            if (verify.SavedCredential is not null)
                                replacesTrustedDeviceId = verify.SavedCredential.TrustedDeviceID;
                        }
                        else
                        {
                            method = "none";
                            authKey = Array.Empty<byte>();
                        }

                        var proof = AuthV3Crypto.ComputeProof(authKey, transcriptHash);

                        var authReq = new JsonObject
                        {
                            ["method"] = method,
                            ["proof"] = Convert.ToBase64String(proof),
                            ["requestedAccess"] = (_config?.ViewOnly ?? false) ? "viewOnly" : "fullControl",
                            ["deviceName"] = $"{Environment.MachineName} (Windows)",
                            ["platform"] = "Windows",
                            ["capabilities"] = BuildCaps()
                        };
                        if (!string.IsNullOrEmpty(trustedDeviceId))
                            authReq["trustedDeviceID"] = trustedDeviceId;
                        if (!string.IsNullOrEmpty(replacesTrustedDeviceId))
                            authReq["replacesTrustedDeviceID"] = replacesTrustedDeviceId;

                        authPayload = Encoding.UTF8.GetBytes(authReq.ToJsonString());
                        var sealed_ = AuthV3Crypto.SealEncryptedAuth(kAuth, authPayload, transcriptHash);

                        // 建立会话并保存等待认证结果所需的 v3 上下文
                        _crypto.EstablishV3FromSharedSecret(sharedSecret, nonce, authKey, transcriptHash, 0);
                        // Clones are stored because the finally block zeros the originals.
                        _pendingV3KAuth = (byte[])kAuth.Clone();
                        _pendingV3TranscriptHash = (byte[])transcriptHash.Clone();
                        _pendingV3PinKey = verify.PinKey;
                        _pendingV3HostIdentityKey = verify.PresentedIdentityKey65;
                        _pendingV3NormalizedHostDeviceId = verify.NormalizedHostDeviceId;
                        _pendingV3LanAddressKey = lanAddressKey;
                        // The flag is set before sending, so the first reply frame goes to the
                        // outcome handler.
                        _awaitingV3AuthOutcome = true;

                        var responsePayload = new JsonObject
                        {
                            ["authVersion"] = 3,
                            ["clientPublicKey"] = Convert.ToBase64String(_crypto.PublicKey),
                            ["encryptedAuth"] = Convert.ToBase64String(sealed_)
                        };
                        await SendControlAsync("authResponse", responsePayload);
                    }
                    finally
                    {
                        if (sharedSecret is not null) CryptographicOperations.ZeroMemory(sharedSecret);
                        if (kAuth is not null) CryptographicOperations.ZeroMemory(kAuth);
                        if (authKey is not null) CryptographicOperations.ZeroMemory(authKey);
                        if (authPayload is not null) CryptographicOperations.ZeroMemory(authPayload);
                    }
                    return;
            }
        }
        finally
        {
            verify.Dispose();
        }
    }

    /// <summary>挑战响应后的首个入站控制帧：加密的 authResult，或明文的 authRejected 信封。</summary>
    private async Task HandleV3AuthOutcomeFrameAsync(byte[] raw)
    {
        if (raw.Length == 0) { AbortConnection("主机认证响应为空"); return; }

        if (raw[0] == (byte)'{')
        {
            byte[]? openedResult = null;
            try
            {
                var rejectEnv = JsonNode.Parse(raw)?.AsObject();
                if (!string.Equals(rejectEnv?["type"]?.GetValue<string>(), "authRejected", StringComparison.Ordinal))
                {
                    AbortConnection("收到非法的未加密握手消息（协议违规）");
                    return;
                }
                var encB64 = rejectEnv?["payload"]?["encryptedResult"]?.GetValue<string>();
                if (string.IsNullOrEmpty(encB64) || _pendingV3KAuth is null || _pendingV3TranscriptHash is null)
                {
                    AbortConnection("认证拒绝消息缺失或无效");
                    return;
                }
                var enc = Convert.FromBase64String(encB64);
                openedResult = AuthV3Crypto.OpenAuthRejected(_pendingV3KAuth, enc, _pendingV3TranscriptHash);
                var resultEnv = JsonNode.Parse(openedResult)?.AsObject();
                var rejCode = resultEnv?["errorCode"]?.GetValue<string>() ?? "invalidAccessCode";
                var rejReason = resultEnv?["reason"]?.GetValue<string>() ?? "认证失败";

                var pinKey = _pendingV3PinKey;
                _awaitingV3AuthOutcome = false;
                ZeroPendingV3Secrets();
                // When the host reports the device credential as revoked, it is removed from the
                // trust store so the next attempt falls back to another method.
                if (string.Equals(rejCode, "trustedDeviceRevoked", StringComparison.Ordinal) && !string.IsNullOrEmpty(pinKey))
                    _trustStore.RemoveTrustedCredential(pinKey);
                IsConnected = false;
                AuthRejected?.Invoke(rejCode, rejReason);
                ConnectionStateChanged?.Invoke(false, rejReason);
                Disconnect();
            }
            catch
            {
                AbortConnection("认证拒绝消息解密校验失败");
            }
            finally
            {
                if (openedResult is not null) CryptographicOperations.ZeroMemory(openedResult);
            }
            return;
        }

        byte[]? plain = null;
        byte[]? grantedDeviceSecret = null;
        try
        {
            plain = _crypto.DecryptControl(raw);
            var wrap = JsonNode.Parse(plain)?.AsObject();
            if (wrap is null
                || !string.Equals(wrap["type"]?.GetValue<string>(), "authResult", StringComparison.Ordinal))
            {
                AbortConnection("未收到加密的 AuthResult 确认帧");
                return;
            }
            var payload = wrap["payload"]?.AsObject();
            if (payload is null || payload["accepted"]?.GetValue<bool>() != true)
            {
                AbortConnection(payload?["reason"]?.GetValue<string>() ?? "认证被主机拒绝");
                return;
            }

            var sid = payload["sessionID"]?.GetValue<uint>() ?? 1u;
            ApplyAcceptedAuthResultMetadata(payload, isV3: true);
            _sessionId = sid;
            // The final session ID replaces the 0 used when crypto was set up during the
            // challenge.
            _crypto.UpdateSessionID(sid);

            // 主机授予的受信设备凭证
            string? trustedDeviceID = null;
            string? deviceSecretB64 = null;
            if (payload["trustedDeviceGrant"] is JsonObject grant)
            {
                trustedDeviceID = grant["trustedDeviceID"]?.GetValue<string>();
                deviceSecretB64 = grant["deviceSecret"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(deviceSecretB64))
                    grantedDeviceSecret = Convert.FromBase64String(deviceSecretB64);
            }

            // 仅在有 PIN 且身份密钥完整时保存信任
            var pinKey = _pendingV3PinKey;
            // Trust is saved only when a pin key exists and the presented identity key is 65
            // bytes, together with any granted device credential.
            if (!string.IsNullOrEmpty(pinKey) && _pendingV3HostIdentityKey is { Length: 65 } hostIdKey)
            {
                _trustStore.CommitSuccessfulV3Session(
                    pinKey,
                    _pendingV3LanAddressKey,
                    _pendingV3NormalizedHostDeviceId,
                    hostIdKey,
                    trustedDeviceID,
                    grantedDeviceSecret is not null ? (ReadOnlySpan<byte>)grantedDeviceSecret : ReadOnlySpan<byte>.Empty
                );
            }

            _awaitingV3AuthOutcome = false;
            ZeroPendingV3Secrets();

            _encryptedControl = true;
            IsConnected = true;

            // Relay sessions hand the P2P manager a 32-byte key copied from the session, and the
            // local copy is zeroed afterwards.
            if (_useRelay && _relayP2p is not null && !string.IsNullOrEmpty(_sessionToken))
            {
                var p2pAuthKey = new byte[32];
                try
                {
                    if (_crypto.TryCopyP2PAuthKey(p2pAuthKey))
                        _relayP2p.BindV3Auth(_sessionToken, p2pAuthKey);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(p2pAuthKey);
                }
            }

            // Direct sessions with a UDP socket start the LAN hello exchange toward the host's TCP
            // address on its media port.
            if (!_useRelay && _udp is not null)
            {
                if (_tcp?.Client.RemoteEndPoint is IPEndPoint hostEndPoint && _cts is not null)
                {
                    StartLanHelloHandshake(hostEndPoint.Address,
                        _config?.DirectMediaPort ?? ValroVioConstants.DefaultMediaPort, _cts.Token);
                }
            }

            EmitHostMetadata();
            BeginFirstFrameTracking();
            ConnectionStateChanged?.Invoke(true, $"已加密连接至 {HostName}");
            await SendStartStreamAsync(isInitialConnect: true);
            _ = ResumeInterruptedUploadsAsync();
        }
        catch (CryptographicException)
        {
            AbortConnection("会话密钥验证失败（访问码或信任凭证不匹配）");
        }
        catch (Exception ex)
        {
            AbortConnection($"握手确认处理失败：{ex.Message}");
        }
        finally
        {
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
            if (grantedDeviceSecret is not null) CryptographicOperations.ZeroMemory(grantedDeviceSecret);
        }
    }

    /// <summary>
    /// Builds a tracker from the session-derived key and sends LAN hellos at offsets 0, 80, 250 and
    /// 600 ms, which means waits of 0, 80, 170 and 350 ms. It stops once a peer has been promoted,
    /// on cancellation, or on a send error. It needs UDP and a non-zero session ID.
    /// </summary>
    private void StartLanHelloHandshake(IPAddress hostIp, int hostMediaPort, CancellationToken ct)
    {
        if (_udp is null || _sessionId == 0) return;

        var lanKey = new byte[32];
        try
        {
            if (!_crypto.TryCopyP2PAuthKey(lanKey))
                return;
            _lanP2pTracker?.Dispose();
            _lanP2pTracker = new P2PReturnRoutabilityTracker(
                P2PSenderRole.Controller,
                P2PAuthV3.ComputeLanContextId(_sessionId),
                lanKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(lanKey);
        }

        var targetEp = new IPEndPoint(P2PReturnRoutabilityTracker.NormalizeIp(hostIp), hostMediaPort);
        var targetKey = P2PReturnRoutabilityTracker.NormalizeEndpointKey(targetEp);
        var tracker = _lanP2pTracker;
        var udp = _udp;
        _ = Task.Run(async () =>
        {
            int[] delaysMs = { 0, 80, 250, 600 };
            for (int i = 0; i < delaysMs.Length && !ct.IsCancellationRequested; i++)
            {
                // The entries are offsets from the first send, so each wait is the difference.
                var waitMs = delaysMs[i] - (i > 0 ? delaysMs[i - 1] : 0);
                if (waitMs > 0)
                {
                    try { await Task.Delay(waitMs, ct); }
                    catch (OperationCanceledException) { break; }
                }
                if (_p2pUdpPeer is not null) return;
                try
                {
                    var hello = tracker.BuildLanHelloForEndpoint(targetKey);
                    await udp.SendAsync(hello, hello.Length, targetEp);
                }
                catch { break; }
            }
        }, ct);
    }

    /// <summary>
    /// Ticks once per second. Relay keep-alives go out every 20 ticks; while connected, each tick
    /// handles first-frame retries and diagnosis, runs the recovery watchdog, logs periodic stats,
    /// then sends a QoS report and a ping in that order.
    /// </summary>
    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        var tick = 0;
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(1000, ct); }
            catch (OperationCanceledException) { break; }
            tick++;

            if (_useRelay
                && _relay is { IsOpen: true }
                && tick % 20 == 0)
            {
                try { await _relay.SendKeepAliveAsync(ct); } catch { }
            }

            if (IsConnected)
            {
                var tickActions = _firstFrameTracker.Tick(Environment.TickCount64);

                // When packets arrive but nothing decodes, the tracker asks for keyframe retries,
                // and the attempt number is included in the reason.
                if (tickActions.ShouldRequestKeyframe)
                {
                    _log.Warn($"[FirstFrame] Video packets received but 0 frames decoded (lastDecode={_videoDecoder.LastDecodeStep} hr=0x{(uint)_videoDecoder.LastDecodeHResult:X8}); auto-requesting keyframe retry {tickActions.KeyframeRetryAttempt}/3");
                    await ForceKeyframeAsync($"firstFrameRetry{tickActions.KeyframeRetryAttempt}");
                }

                if (tickActions.UpdatedDiagnosis is not null)
                {
                    _log.Warn($"[FirstFrame] Diagnosis kind={tickActions.UpdatedDiagnosis.Kind} title=\"{tickActions.UpdatedDiagnosis.Title}\" detail=\"{tickActions.UpdatedDiagnosis.Detail}\"");
                    FirstFrameDiagnosisUpdated?.Invoke(tickActions.UpdatedDiagnosis);
                }

                var watchdogAction = _mediaRecovery.TickWatchdog(Environment.TickCount64);
                ApplyMediaRecoveryAction(watchdogAction);

                if (tickActions.PeriodicStats is { } diagStats)
                {
                    // Recovery counters are consumed only when the tracker emits periodic stats,
                    // so both sets cover the same interval.
                    var mediaStats = _mediaRecovery.ConsumeStatsInterval();
                    _log.Info(
                        $"[Stats10s] elapsed={diagStats.ElapsedMs}ms codec={diagStats.ActiveCodec} firstFrame={diagStats.FirstFrameReceived} " +
                        $"rxPkts=+{diagStats.IntervalRxPackets}(total {diagStats.TotalRxPackets}) " +
                        $"rxFrames=+{diagStats.IntervalAssembledFrames}(total {diagStats.TotalAssembledFrames}) " +
                        $"decoded=+{diagStats.IntervalDecodedFrames}(total {diagStats.TotalDecodedFrames}) " +
                        $"decFail=+{diagStats.IntervalDecodeFailures} " +
                        $"drop={DroppedFrames} fec={FecRecoveredFrames} " +
                        $"queueDrops=+{mediaStats.IntervalQueueDrops}(total {mediaStats.TotalQueueDrops}) " +
                        $"frameSkips=+{mediaStats.IntervalFrameSkips}(total {mediaStats.TotalFrameSkips}) " +
                        $"keyframeReqs=+{mediaStats.IntervalKeyframeRequests}(total {mediaStats.TotalKeyframeRequests}) " +
                        $"qosBr={mediaStats.AdaptiveRequestedBitrate} qosFps={mediaStats.AdaptiveRequestedFrameRate} " +
                        $"fps={LastFps} rtt={LastRttMs:F0}ms");
                }

                await SendQoSReportAsync(_mediaRecovery.AdaptiveRequestedBitrate, _mediaRecovery.AdaptiveRequestedFrameRate);

                await SendControlAsync("ping", new JsonObject
                {
                    ["sequence"] = ++_pingSeq,
                    ["sentAtMicros"] = ValroVioConstants.NowMicros()
                });
            }
        }
    }

    /// <summary>
    /// Fills the buffer completely, or returns false when the stream ends first.
    /// </summary>
    private static async Task<bool> ReadExactAsync(NetworkStream s, byte[] buf, CancellationToken ct)
    {
        var read = 0;
        while (read < buf.Length)
        {
            var n = await s.ReadAsync(buf.AsMemory(read, buf.Length - read), ct);
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }

    /// <summary>
    /// Disconnect runs first so loops and transports stop before the components they use are
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        Disconnect();
        _prioritySendQueue.Dispose();
        _fileManager.Dispose();
        _micCapturer.Dispose();
        _audioPlayer.Dispose();
        _videoDecoder.Dispose();
        _mediaRecovery.Dispose();
        _crypto.Dispose();
    }

    private async Task SendRelayPeerCandidateAsync(string tok, string host, int port, bool isReflexive)
    {
        await SendRelayEnvelopeAsync(new JsonObject
        {
            ["type"] = "peerCandidate",
            ["sessionToken"] = tok,
            ["endpoint"] = new JsonObject { ["host"] = host, ["port"] = port, ["isReflexive"] = isReflexive }
        });
    }

    /// <summary>
    /// Updates the transport label. When the link falls back from direct to relay, a ping refreshes
    /// the RTT and a keyframe is requested so the decoder can resume on the new path.
    /// </summary>
    private void HandleP2PTransportPathChanged(bool isDirect, string channelLabel, int tier, IPEndPoint? remoteEp)
    {
        LastNatType = channelLabel;
        _log.Info($"[P2P] Transport path -> {channelLabel} (direct={isDirect}, tier={tier}, remote={remoteEp})");
        TransportPathChanged?.Invoke(channelLabel);
        if (!isDirect && IsConnected)
        {
            _ = SendControlAsync("ping", new JsonObject
            {
                ["sequence"] = ++_pingSeq,
                ["sentAtMicros"] = ValroVioConstants.NowMicros()
            });
            _ = ForceKeyframeAsync("p2pFallbackToRelay");
        }
    }

    /// <summary>
    /// One upload's shared state, used by the offer, accept, progress, cancel and stream paths; it
    /// may be kept in both _activeUploads and _resumableUploads.
    /// </summary>
    private sealed class OutgoingUploadState
    {
        public required string TransferID;
        public required string FilePath;
        public required string FileName;
        public string? RelativePath;
        public string? ClipboardTransferID;
        public long FileSize;
        public required string Sha256Hex;
        public bool AutoResumeOnReconnect;
        /// <summary>
        /// Created by StreamFileChunksAsync; fileProgress uses it to record acks, and it is null
        /// until streaming starts.
        /// </summary>
        public FileTransferFlowController? FlowController;
        public CancellationTokenSource? Cts;
        /// <summary>
        /// Starts at zero; each fileProgress releases it once, which wakes a WaitForAck pause in
        /// the streaming loop.
        /// </summary>
        public readonly SemaphoreSlim AckSignal = new(0);
    }
}
