using System.Buffers;
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;
using ValroVio.Protocol;

namespace ValroVio.Client;

/// <summary>
/// Controlled-side client-room (Ice-Controlled) orchestrator for direct UDP transport. Binds private
/// socket(s), performs STUN reflexive discovery, classifies the local NAT from dual STUN replies,
/// sprays predicted and Birthday-Paradox random ports for symmetric NATs using waves of fresh sockets,
/// and promotes to directUDP once the authenticated SSPV v3 handshake succeeds.
/// </summary>
internal sealed class RelayP2PClientManager : IDisposable
{
    private const int OverlayStartDelayMs = 350;
    private const int KeepAliveIntervalMs = 1000;
    private const int BackgroundRefreshDelayMs = 10000;
    private const int StunRetryDelayMs = 180;
    private const int NetworkChangeDebounceMs = 500;
    private const int SymmetricEscalationDelayMs = 550;
    private const int BirthdayRandomPortCount = 320;
    private const int BirthdayPhaseAChunkSize = 32;
    private const int BirthdayPhaseAWaveIntervalMs = 12;
    private const int BirthdaySocketWaves = 5;
    private const int BirthdaySocketsPerWave = 48;
    private const int BirthdayPhaseBFirstWaveDelayMs = 170;
    private const int BirthdayPhaseBWaveSpacingMs = 420;
    private const int BirthdayPhaseBRetryDelayMs = 70;
    private const int BirthdayPhaseBReclaimDelayMs = 520;

    // Windows IOCTL + socket option constants for unbound-NIC-safe sockets.
    private const int SIO_UDP_CONNRESET = -1744830452;     // (int)0x9800000C (suppress WSAECONNRESET on receive)
    private const int IP_UNICAST_IF = 31;                  // IPPROTO_IP option, value is int network byte order (ifIndex)
    private const int IPV6_UNICAST_IF = 31;                // IPPROTO_IPV6 option, value is int host byte order (ifIndex)

    private readonly string _sessionToken;
    private readonly string _relayHost;
    private readonly int _relayUdpPort;
    private readonly object _sync = new();

    // Transport state machine.
    private readonly ClientP2PTransportStateMachine _stateMachine;

    private readonly Func<string, string, int, bool, Task> _sendPeerCandidateAsync;
    private readonly Action<bool, string, int, IPEndPoint?> _onTransportPathChanged;
    private readonly Action<byte[]> _onFastControlDatagram;
    private readonly Action<byte[]> _onMediaDatagram;
    private readonly ClientRollingLog _log;

    private CancellationTokenSource? _genCts;
    private Socket? _socket4;           // Ice-Controlled primary IPv4 socket (directUDP punch engine)
    private Socket? _overlaySocket4;    // Lazy secondary IPv4 socket for fake-IP / Overlay fallback
    private Socket? _socket6;           // Ice-Controlled primary IPv6 socket (directUDP punch engine)
    private Socket? _overlaySocket6;    // Lazy secondary IPv6 socket for ULA / Overlay fallback

    private int _localPort4;
    private int _overlayPort4;
    private int _localPort6;
    private int _overlayPort6;
    private int? _primaryV4IfIndex;
    private bool _socket4UnicastBound;
    private bool _socket6UnicastBound;

    private byte[] _stunTxId4 = Array.Empty<byte>();
    private byte[] _secondaryStunTxId4 = Array.Empty<byte>();

    // Current active owned network interface inventory (all interfaces this client owns)
    private List<string> _localLanIPv4s = new();
    private List<string> _localGlobalIPv6s = new();
    private List<string> _localOverlayIPv4s = new();
    private List<string> _localOverlayIPv6s = new();

    // Bidirectional reflexive discovery and dual STUN tracking
    private bool _receivedSecondaryStun;
    private bool _sharedSecondaryReflexive;
    private string? _reflexiveHost4;
    private int _reflexivePort4;
    private string? _secondaryReflexiveHost4;
    private int _secondaryReflexivePort4;
    private LocalNatType _localNatType = LocalNatType.Unknown;
    private int? _localPortDelta;

    // Peer reflexive ports per IP, used for symmetric-NAT port prediction
    private readonly Dictionary<string, HashSet<int>> _peerReflexivePortsByIp = new(StringComparer.Ordinal);
    private IPEndPoint? _lastPublicIPv4Candidate;
    private string? _lastPublicIPv4Host;

    // Birthday-paradox randomized pinhole bookkeeping.
    private bool _birthdayEscalationScheduled;
    private bool _birthdaySprayTriggered;
    private bool _birthdayRoundActive;
    private bool _birthdayRetryUsed;
    private BirthdayProbeSocket? _promotedBirthdaySocket;
    private readonly List<BirthdayProbeSocket> _birthdaySockets = new();
    private int _birthdaySocketsCreated;
    private int _birthdaySocketsReclaimed;

    // Active connection endpoint
    private Socket? _activeSocket;
    private IPEndPoint? _activePeerEndPoint;
    private bool _keepAliveRunning;

    // Diagnostic counters
    private long _sentPunchCount;
    private long _totalInboundUdpPackets;
    private long _inboundPunchCount;
    private long _inboundStunCount;
    private long _inboundScCount;
    private long _inboundMediaCount;
    private bool _loggedZeroInboundHint;
    private bool _loggedFirstSc;

    // Overlay probe send timestamps for RTT gating
    private readonly Dictionary<string, ulong> _overlayProbeSentMicros = new(StringComparer.Ordinal);

    // Debounced NetworkAddressChanged handling
    private readonly object _netChangeLock = new();
    private CancellationTokenSource? _netChangeDebounceCts;

    // Punch schedules (ms offsets).
    private static readonly int[] RegularPunchScheduleMs = { 0, 35, 110, 240, 480, 900, 1500 };
    private static readonly int[] OverlayPunchScheduleMs = { 0, 220, 600 };

    private static readonly string[] TunnelOnlyKeywords = { "wintun", "tap-windows", "clash", "mihomo", "sing-box", "v2ray", "tailscale", "zerotier", "wireguard", "radmin", "hamachi", "nordlynx", "openvpn", "loopback", "teredo", "isatap", "6to4", "km-test" };

    public bool IsDirectUdpActive => !_disposed && _stateMachine.IsDirectUdpActive;
    public string TransportChannelLabel => _stateMachine.TransportChannelLabel;
    public int ActiveTier => _stateMachine.ActiveTier;
    public LocalNatType LocalNatType
    {
        get
        {
            lock (_sync)
            {
                return _localNatType;
            }
        }
    }
    private bool _disposed;

    public RelayP2PClientManager(
        string sessionToken,
        string relayHost,
        int relayUdpPort,
        RelayTransportMode relayMode,
        Func<string, string, int, bool, Task> sendPeerCandidateAsync,
        Action<bool, string, int, IPEndPoint?> onTransportPathChanged,
        Action<byte[]> onFastControlDatagram,
        Action<byte[]> onMediaDatagram,
        ClientRollingLog log)
    {
        _sessionToken = sessionToken;
        _relayHost = relayHost;
        // Ports outside 1..65535 fall back to the relay's default UDP port 9503.
        _relayUdpPort = relayUdpPort > 0 && relayUdpPort <= 65535 ? relayUdpPort : 9503;
        _stateMachine = new ClientP2PTransportStateMachine(sessionToken, relayMode);
        _sendPeerCandidateAsync = sendPeerCandidateAsync;
        _onTransportPathChanged = onTransportPathChanged;
        _onFastControlDatagram = onFastControlDatagram;
        _onMediaDatagram = onMediaDatagram;
        _log = log;

        try
        {
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }
        catch
        {
        }

        StartGeneration("peerJoined");
    }

    public void BindV3Auth(string sessionToken, ReadOnlySpan<byte> kP2pAuth32)
    {
        // Candidates and keys for any other session token are dropped without a reply.
        if (_disposed || !string.Equals(sessionToken, _sessionToken, StringComparison.Ordinal)) return;
        if (kP2pAuth32.Length != 32) return;

        List<P2PRemoteCandidate> deferred;
        int gen;
        CancellationToken ct;
        lock (_sync)
        {
            if (_disposed || _genCts == null) return;
            deferred = _stateMachine.BindV3Auth(kP2pAuth32);
            gen = _stateMachine.Generation;
            ct = _genCts.Token;
        }

        _log.Info($"[P2P] Auth v3 K_p2p_auth bound token={ShortToken(_sessionToken)} deferredCandidates={deferred.Count}");
        foreach (var cand in deferred)
        {
            LaunchPunchForCandidate(cand, gen, ct);
        }
    }

    public void HandleRemoteCandidate(string sessionToken, string host, int port, bool isReflexive)
    {
        if (_disposed || !string.Equals(sessionToken, _sessionToken, StringComparison.Ordinal)) return;
        // Ports outside 1..65535 and blank hosts are rejected before any classification or DNS
        // work.
        if (port <= 0 || port > 65535 || string.IsNullOrWhiteSpace(host)) return;

        string cleanHost = P2PAddressClassifier.StripZoneAndBrackets(host);
        int tier = P2PAddressClassifier.ClassifyPeerTier(cleanHost, isReflexive);
        _log.Info($"[P2P] Received peerCandidate token={ShortToken(_sessionToken)} endpoint={cleanHost}:{port} isReflexive={isReflexive} tier={tier}");
        if (tier <= 0)
        {
            _log.Info($"[P2P] Ignored blocked Tier 0 candidate endpoint={cleanHost}:{port}");
            return;
        }

        if (!IPAddress.TryParse(cleanHost, out _))
        {
            // Hostnames are resolved off-thread; the first usable address re-enters this method as
            // a literal, which then skips this branch.
            _ = Task.Run(async () =>
            {
                try
                {
                    foreach (var resolved in await Dns.GetHostAddressesAsync(cleanHost))
                    {
                        if (P2PAddressClassifier.ClassifyPeerTier(resolved, isReflexive) > 0)
                        {
                            HandleRemoteCandidate(sessionToken, P2PAddressClassifier.FormatCleanAddress(resolved), port, isReflexive);
                            return;
                        }
                    }
                }
                catch
                {
                }
            });
            return;
        }

        P2PCandidateEnqueueResult result;
        int gen;
        CancellationToken ct;
        lock (_sync)
        {
            if (_disposed || _genCts == null) return;
            result = _stateMachine.HandleRemoteCandidate(cleanHost, port, isReflexive);
            gen = _stateMachine.Generation;
            ct = _genCts.Token;
        }

        // Candidates that arrive before K_p2p_auth are held by the state machine and launched by
        // BindV3Auth.
        if (result.Kind == P2PCandidateEnqueueKind.DeferredUntilAuth)
        {
            _log.Info($"[P2P] Deferred candidate {cleanHost}:{port} (tier={tier}) until K_p2p_auth is established");
            return;
        }

        if (result.Kind != P2PCandidateEnqueueKind.ReadyToPunch) return;

        LaunchPunchForCandidate(result.Candidate, gen, ct);
    }

    public bool TrySendDirectDatagram(byte[] datagram)
    {
        // Unlocked fast check first to avoid the lock when direct UDP is off; it is rechecked
        // under the lock.
        if (_disposed || !_stateMachine.IsDirectUdpActive) return false;

        Socket sock;
        IPEndPoint peer;
        lock (_sync)
        {
            if (_disposed || !_stateMachine.IsDirectUdpActive || _activeSocket == null || _activePeerEndPoint == null) return false;
            sock = _activeSocket;
            peer = _activePeerEndPoint;
        }

        return TrySendRaw(sock, datagram, peer);
    }

    private void LaunchPunchForCandidate(P2PRemoteCandidate cand, int gen, CancellationToken genCt)
    {
        if (!IPAddress.TryParse(cand.Host, out var addr)) return;

        bool isV6 = addr.AddressFamily == AddressFamily.InterNetworkV6;
        bool scheduleEscalation = false;

        lock (_sync)
        {
            if (_disposed || _stateMachine.Generation != gen) return;
            // Overlay tier 1 sends from a lazily made overlay socket, so it may go ahead without a
            // primary socket for that family.
            if (isV6 && cand.Tier != 1 && _socket6 == null) return;
            if (!isV6 && cand.Tier != 1 && _socket4 == null) return;

            if (!isV6 && P2PAddressClassifier.IsPublicRoutableIPv4(addr))
            {
                _lastPublicIPv4Candidate = new IPEndPoint(addr, cand.Port);
                _lastPublicIPv4Host = cand.Host;

                if (cand.IsReflexive)
                {
                    if (!_peerReflexivePortsByIp.TryGetValue(cand.Host, out var ports))
                    {
                        ports = new HashSet<int>();
                        _peerReflexivePortsByIp[cand.Host] = ports;
                    }
                    ports.Add(cand.Port);

                    // Escalation is scheduled by the first public reflexive IPv4 candidate only;
                    // later candidates just add ports for the prediction.
                    if (!_birthdayEscalationScheduled && !_birthdaySprayTriggered)
                    {
                        _birthdayEscalationScheduled = true;
                        scheduleEscalation = true;
                    }
                }
            }
        }

        var dest = new IPEndPoint(addr, cand.Port);
        if (cand.Tier == 1)
        {
            _ = RunOverlayPunchScheduleAsync(gen, dest, genCt);
            return;
        }

        _ = RunRegularPunchScheduleAsync(gen, dest, cand.Tier, genCt);
        if (scheduleEscalation)
        {
            _ = RunSymmetricNatEscalationAsync(gen, cand.Host, dest, genCt);
        }
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        if (_disposed) return;

        CancellationToken debounceCt;
        lock (_netChangeLock)
        {
            SafeCancelAndDispose(_netChangeDebounceCts);
            _netChangeDebounceCts = new CancellationTokenSource();
            debounceCt = _netChangeDebounceCts.Token;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // Bursts of address-change events within 500 ms fold into one restart; each event
                // cancels the previous pending delay.
                await Task.Delay(NetworkChangeDebounceMs, debounceCt);
            }
            catch (OperationCanceledException) { return; }

            if (_disposed) return;

            bool wasDirect;
            lock (_sync)
            {
                if (_disposed) return;
                // The generation is reset under the same lock as clearing the active path, so
                // in-flight loops see the new generation and stop.
                wasDirect = _stateMachine.ResetGenerationToRelay(Environment.TickCount64);
                _activeSocket = null;
                _activePeerEndPoint = null;
                _keepAliveRunning = false;
            }

            _log.Info($"[P2P] NetworkAddressChanged detected; triggering ICE restart token={ShortToken(_sessionToken)} wasDirect={wasDirect}");
            if (wasDirect)
            {
                try
                {
                    _onTransportPathChanged(false, _stateMachine.RelayChannelLabel, 0, null);
                }
                catch
                {
                }
            }

            StartGeneration("networkChangeIceRestart");
        });
    }

    private void StartGeneration(string reason)
    {
        var net = DiscoverNetworkSnapshot(_relayHost);

        Socket? sock4 = CreateUdpSocket4(net.PrimaryV4IfIndex, out bool unicast4, out int rcvBuf, out int sndBuf);
        bool unicast6 = false;
        Socket? sock6 = (net.GlobalIPv6s.Count > 0 || IsLoopbackHost(_relayHost)) ? CreateUdpSocket6(net.PrimaryV6IfIndex, out unicast6) : null;

        if (sock4 is null && sock6 is null)
        {
            _log.Warn("[P2P] Failed to create any IPv4/IPv6 UDP socket; staying on Relay");
            return;
        }

        Socket? overlaySocket4 = net.OverlayIPv4s.Count > 0 ? CreateUdpSocket4(null, out _, out _, out _) : null;
        Socket? overlaySocket6 = net.OverlayIPv6s.Count > 0 ? CreateUdpSocket6(null, out _) : null;

        int port4 = sock4 != null ? ((IPEndPoint)sock4.LocalEndPoint!).Port : 0;
        int port6 = sock6 != null ? ((IPEndPoint)sock6.LocalEndPoint!).Port : 0;
        int ovPort4 = overlaySocket4 != null ? ((IPEndPoint)overlaySocket4.LocalEndPoint!).Port : 0;
        int ovPort6 = overlaySocket6 != null ? ((IPEndPoint)overlaySocket6.LocalEndPoint!).Port : 0;

        byte[] stunReq = StunCodec.BuildBindingRequest(out byte[] txId4, _sessionToken);
        byte[] secStunReq = StunCodec.BuildBindingRequest(out byte[] secTxId4);

        var oldProbes = new List<BirthdayProbeSocket>();
        int gen;
        CancellationToken ct;
        Socket? oldSock4;
        Socket? oldOverlaySock4;
        Socket? oldSock6;
        Socket? oldOverlaySock6;
        CancellationTokenSource? oldCts;

        lock (_sync)
        {
            // Dispose may have run while sockets were being created outside the lock; they must be
            // closed here because nobody else owns them.
            if (_disposed)
            {
                SafeDisposeSocket(sock4);
                SafeDisposeSocket(overlaySocket4);
                SafeDisposeSocket(sock6);
                SafeDisposeSocket(overlaySocket6);
                return;
            }

            oldSock4 = _socket4;
            oldOverlaySock4 = _overlaySocket4;
            oldSock6 = _socket6;
            oldOverlaySock6 = _overlaySocket6;
            oldCts = _genCts;

            // Probes from the previous generation, promoted one included, are closed with that
            // generation's sockets.
            CollectAllBirthdayProbesLocked(includePromoted: true, oldProbes);

            // The generation number is read, not bumped, here; the state machine advances it
            // elsewhere (e.g. ResetGenerationToRelay), and tasks started below compare against
            // this value.
            gen = _stateMachine.Generation;
            _genCts = new CancellationTokenSource();
            ct = _genCts.Token;

            _socket4 = sock4;
            _overlaySocket4 = overlaySocket4;
            _socket6 = sock6;
            _overlaySocket6 = overlaySocket6;
            _localPort4 = port4;
            _overlayPort4 = ovPort4;
            _localPort6 = port6;
            _overlayPort6 = ovPort6;

            _primaryV4IfIndex = net.PrimaryV4IfIndex;
            _socket4UnicastBound = unicast4;
            _socket6UnicastBound = unicast6;
            _stunTxId4 = txId4;
            _secondaryStunTxId4 = secTxId4;

            // Reset bidirectional reflex and Symmetric NAT trackers
            _receivedSecondaryStun = false;
            _sharedSecondaryReflexive = false;
            _reflexiveHost4 = null;
            _reflexivePort4 = 0;
            _secondaryReflexiveHost4 = null;
            _secondaryReflexivePort4 = 0;
            _localNatType = LocalNatType.Unknown;
            _localPortDelta = null;

            _localLanIPv4s = net.LanIPv4s;
            _localGlobalIPv6s = net.GlobalIPv6s;
            _localOverlayIPv4s = net.OverlayIPv4s;
            _localOverlayIPv6s = net.OverlayIPv6s;
            _peerReflexivePortsByIp.Clear();
            _lastPublicIPv4Candidate = null;
            _lastPublicIPv4Host = null;

            _birthdayEscalationScheduled = false;
            _birthdaySprayTriggered = false;
            _birthdayRoundActive = false;
            _birthdayRetryUsed = false;
            _birthdaySocketsCreated = 0;
            _birthdaySocketsReclaimed = 0;

            _overlayProbeSentMicros.Clear();

            _activeSocket = null;
            _activePeerEndPoint = null;
            _keepAliveRunning = false;

            _loggedZeroInboundHint = false;
            _loggedFirstSc = false;
            Interlocked.Exchange(ref _sentPunchCount, 0);
            Interlocked.Exchange(ref _totalInboundUdpPackets, 0);
            Interlocked.Exchange(ref _inboundPunchCount, 0);
            Interlocked.Exchange(ref _inboundStunCount, 0);
            Interlocked.Exchange(ref _inboundScCount, 0);
            Interlocked.Exchange(ref _inboundMediaCount, 0);
        }

        // Dispose previous generation resources
        SafeCancelAndDispose(oldCts);
        SafeDisposeSocket(oldSock4);
        SafeDisposeSocket(oldOverlaySock4);
        SafeDisposeSocket(oldSock6);
        SafeDisposeSocket(oldOverlaySock6);
        DisposeCollectedBirthdayProbes(oldProbes);

        // Startup diagnostic log showing ifIndex, buffers, NIC names, and owned IPs per family
        _log.Info($"[P2P] Client room ready ({reason}) token={ShortToken(_sessionToken)} gen={gen} " +
                  $"v4Port={port4} (nic=\"{net.PrimaryV4AdapterName ?? "none"}\" ifIndex={net.PrimaryV4IfIndex?.ToString() ?? "none"} ipUnicastIf={unicast4} buf={rcvBuf / 1024}K/{sndBuf / 1024}K) " +
                  $"v6Port={port6} (nic=\"{net.PrimaryV6AdapterName ?? "none"}\" ifIndex={net.PrimaryV6IfIndex?.ToString() ?? "none"} ipv6UnicastIf={unicast6}) " +
                  $"lan4=[{string.Join(", ", net.LanIPv4s)}] global6=[{string.Join(", ", net.GlobalIPv6s)}] ov4=[{string.Join(", ", net.OverlayIPv4s)}] ula6=[{string.Join(", ", net.OverlayIPv6s)}]");

        // Launch receive loops for all active socket slots in the current generation
        if (sock4 != null) _ = RunReceiveLoopAsync(sock4, gen, "v4-primary", isOverlaySocket: false, ct);
        if (overlaySocket4 != null) _ = RunReceiveLoopAsync(overlaySocket4, gen, "v4-overlay", isOverlaySocket: true, ct);
        if (sock6 != null) _ = RunReceiveLoopAsync(sock6, gen, "v6-primary", isOverlaySocket: false, ct);
        if (overlaySocket6 != null) _ = RunReceiveLoopAsync(overlaySocket6, gen, "v6-overlay", isOverlaySocket: true, ct);

        // Send immediate multi-interface candidate advertisements
        _ = BroadcastLocalCandidatesAsync(gen, "initial");

        // Send STUN Binding Requests from primary directUDP IPv4 socket to discover reflexive mapping
        if (sock4 != null && !string.IsNullOrWhiteSpace(_relayHost))
        {
            _ = RunReflexiveDiscoveryAsync(gen, sock4, stunReq, "initial", ct);
        }

        // Launch secondary STUN probes out of the same primary socket
        if (sock4 != null && !IsLoopbackHost(_relayHost))
        {
            _ = RunSecondaryStunProbesAsync(gen, sock4, secStunReq, ct);
        }

        // Start +10s background refresh schedule
        _ = RunBackgroundRefreshAsync(gen, ct);
    }

    private async Task BroadcastLocalCandidatesAsync(int gen, string phase)
    {
        List<string> lan4;
        List<string> global6;
        List<string> ov4;
        List<string> ov6;
        int port4, port6, ovPort4, ovPort6;
        string? refHost;
        int refPort;

        lock (_sync)
        {
            if (_disposed || _stateMachine.Generation != gen) return;
            lan4 = _localLanIPv4s;
            global6 = _localGlobalIPv6s;
            ov4 = _localOverlayIPv4s;
            ov6 = _localOverlayIPv6s;
            port4 = _localPort4;
            port6 = _localPort6;
            ovPort4 = _overlayPort4;
            ovPort6 = _overlayPort6;
            refHost = _reflexiveHost4;
            refPort = _reflexivePort4;
        }

        async Task SendCandAsync(string ip, int port, bool isReflexive)
        {
            if (port <= 0) return;
            lock (_sync)
            {
                if (_disposed || _stateMachine.Generation != gen) return;
                // Once a direct path of tier 4 or higher is up, further candidate advertising is
                // pointless and stops.
                if (_stateMachine.IsDirectUdpActive && _stateMachine.ActiveTier >= 4) return;
            }
            try
            {
                _log.Info($"[P2P] Sending peerCandidate ({phase}) token={ShortToken(_sessionToken)} endpoint={ip}:{port} isReflexive={isReflexive}");
                await _sendPeerCandidateAsync(_sessionToken, ip, port, isReflexive);
            }
            catch (Exception ex)
            {
                _log.Warn($"[P2P] Failed to send peerCandidate {ip}:{port}: {ex.Message}");
            }
        }

        foreach (var ip in lan4)
            await SendCandAsync(ip, port4, false);

        foreach (var ip in global6)
            await SendCandAsync(ip, port6, false);

        // The reflexive candidate goes after LAN and global IPv6 but before overlay ones, keeping
        // overlay, the slowest tier, last.
        if (!string.IsNullOrEmpty(refHost) && refPort > 0)
            await SendCandAsync(refHost, refPort, true);

        foreach (var ip in ov4)
            await SendCandAsync(ip, ovPort4, false);

        foreach (var ip in ov6)
            await SendCandAsync(ip, ovPort6, false);
    }

    private async Task RunReflexiveDiscoveryAsync(int gen, Socket sock4, byte[] stunReq, string phase, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_relayHost) || _relayUdpPort <= 0) return;

        IPAddress? resolved = await ResolveNonFakeIPv4Async(_relayHost);
        if (resolved is null)
        {
            _log.Warn($"[P2P] Reflexive discovery ({phase}) skipped: unable to resolve clean IPv4 for relay host \"{_relayHost}\"");
            return;
        }

        var relayUdpEp = new IPEndPoint(resolved, _relayUdpPort);

        // Build SSRP Reflexive Probe packet for parallel discovery through ReflexiveEngine
        byte[] ssrpProbe = P2PPunchCodec.BuildSsrpReflexiveProbe(_sessionToken, "controller");

        for (int attempt = 0; attempt < 2; attempt++)
        {
            if (attempt > 0)
            {
                try { await Task.Delay(StunRetryDelayMs, ct); }
                catch (OperationCanceledException) { break; }
            }

            lock (_sync)
            {
                // The retry attempt is skipped once a reflexive host is known, so the second pair
                // of probes only goes out if the first got no answer within 180 ms.
                if (_disposed || _stateMachine.Generation != gen || (_stateMachine.IsDirectUdpActive && _stateMachine.ActiveTier >= 4)) break;
                if (attempt > 0 && !string.IsNullOrEmpty(_reflexiveHost4)) break;
            }

            SendV4WithUnreachableFallback(gen, sock4, stunReq, relayUdpEp, ct);
            SendV4WithUnreachableFallback(gen, sock4, ssrpProbe, relayUdpEp, ct);
            if (attempt == 0)
            {
                _log.Info($"[P2P] Sent dual STUN + SSRP reflexive probes ({phase}) -> {relayUdpEp} localPort={_localPort4} ipUnicastIf={_socket4UnicastBound}");
            }
        }
    }

    private async Task RunSecondaryStunProbesAsync(int gen, Socket sock4, byte[] secStunReq, CancellationToken ct)
    {
        var resolvedTargets = new List<IPEndPoint>(2);
        foreach (var (host, port) in SymmetricNatTraversal.DefaultSecondaryStunServers)
        {
            if (ct.IsCancellationRequested) return;

            IPAddress? resolved = await ResolveNonFakeIPv4Async(host);
            // Only servers that resolve to tier-2 public addresses count, and at most two are
            // used, enough for the dual-mapping classification.
            if (resolved is not null && P2PAddressClassifier.ClassifyPeerTier(resolved, false) == 2)
            {
                resolvedTargets.Add(new IPEndPoint(resolved, port));
                if (resolvedTargets.Count >= 2) break;
            }
        }

        if (resolvedTargets.Count == 0)
        {
            return;
        }

        lock (_sync)
        {
            if (_disposed || _stateMachine.Generation != gen || (_stateMachine.IsDirectUdpActive && _stateMachine.ActiveTier >= 4)) return;
        }

        foreach (var ep in resolvedTargets)
        {
            TrySendRaw(sock4, secStunReq, ep);
        }
        _log.Info($"[P2P] Sent secondary STUN probes ({resolvedTargets.Count} target(s): {string.Join(", ", resolvedTargets)}) localPort={_localPort4}");
    }

    private async Task RunBackgroundRefreshAsync(int gen, CancellationToken ct)
    {
        try
        {
            await Task.Delay(BackgroundRefreshDelayMs, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        byte[]? freshStun = null;
        Socket? sock4;
        lock (_sync)
        {
            if (_disposed || _stateMachine.Generation != gen || _stateMachine.IsDirectUdpActive) return;
            sock4 = _socket4;
            // Trigger fresh STUN discovery if still missing reflexive host info
            if (string.IsNullOrEmpty(_reflexiveHost4) && sock4 != null)
            {
                freshStun = StunCodec.BuildBindingRequest(out var freshTxId4, _sessionToken);
                // The new transaction ID replaces the old one, so late replies to the first
                // request are no longer recognised as primary replies.
                _stunTxId4 = freshTxId4;
            }
        }

        LogInboundDiagnosticIfNotEstablished("+10s refresh");
        await BroadcastLocalCandidatesAsync(gen, "+10s refresh");

        if (freshStun != null && sock4 != null)
        {
            await RunReflexiveDiscoveryAsync(gen, sock4, freshStun, "+10s refresh", ct);
        }

        // +10s retry: if still on relay, retry Birthday-Paradox escalation once
        IPEndPoint? peerTarget = null;
        string? peerHostStr = null;
        lock (_sync)
        {
            // The single Birthday retry needs auth bound, no round in progress, and a public IPv4
            // peer already seen; StartGeneration resets _birthdayRetryUsed, so it is one retry per
            // generation.
            if (!_disposed && _stateMachine.Generation == gen && !_stateMachine.IsDirectUdpActive && _stateMachine.IsAuthBound && !_birthdayRetryUsed && !_birthdayRoundActive && _socket4 != null && _lastPublicIPv4Candidate != null && !string.IsNullOrEmpty(_lastPublicIPv4Host))
            {
                _birthdayRetryUsed = true;
                peerTarget = _lastPublicIPv4Candidate;
                peerHostStr = _lastPublicIPv4Host;
            }
        }

        if (peerTarget != null && peerHostStr != null)
        {
            _log.Info($"[P2P] Still on Relay at +10s with public IPv4 peer {peerHostStr}:{peerTarget.Port}; starting single Birthday-Paradox retry (1/1)");
            _ = RunSymmetricNatEscalationAsync(gen, peerHostStr, peerTarget, ct, forceRetry: true);
        }
    }

    private async Task RunRegularPunchScheduleAsync(int gen, IPEndPoint dest, int candidateTier, CancellationToken ct)
    {
        string destKey = P2PReturnRoutabilityTracker.NormalizeEndpointKey(dest);
        byte[]? punchBytes = _stateMachine.TryBuildPunchPacket(destKey);
        if (punchBytes == null)
        {
            return;
        }

        bool isV6 = dest.AddressFamily == AddressFamily.InterNetworkV6;
        int prevMs = 0;

        for (int i = 0; i < RegularPunchScheduleMs.Length; i++)
        {
            int offsetMs = RegularPunchScheduleMs[i];
            // Schedule values are absolute offsets; the delay is the gap from the previous one,
            // e.g. 35 then 110 waits 75 ms.
            int delay = offsetMs - prevMs;
            prevMs = offsetMs;

            if (delay > 0)
            {
                try { await Task.Delay(delay, ct); }
                catch (OperationCanceledException) { return; }
            }

            Socket? sock;
            lock (_sync)
            {
                if (_disposed || _stateMachine.Generation != gen) return;
                // A lower-tier punch stops once a path of equal or better tier is active; a better
                // candidate keeps punching past a worse active path.
                if (_stateMachine.IsDirectUdpActive && _stateMachine.ActiveTier >= candidateTier) return;
                sock = isV6 ? _socket6 : _socket4;
            }

            if (sock == null) return;

            if (isV6)
            {
                TrySendRaw(sock, punchBytes, dest);
            }
            else
            {
                SendV4WithUnreachableFallback(gen, sock, punchBytes, dest, ct);
            }

            Interlocked.Increment(ref _sentPunchCount);
            if (i == 0)
            {
                string label = P2PAddressClassifier.LinkLabel(dest.Address, candidateTier);
                _log.Info($"[P2P] Started {label} (tier={candidateTier}) SSPV v3 punch waves -> {dest}");
            }
        }

        // Short grace period before logging diagnostics
        try { await Task.Delay(300, ct); }
        catch (OperationCanceledException) { return; }

        lock (_sync)
        {
            if (_disposed || _stateMachine.Generation != gen || _stateMachine.IsDirectUdpActive) return;
        }
        LogInboundDiagnosticIfNotEstablished("post-punch");
    }

    private async Task RunOverlayPunchScheduleAsync(int gen, IPEndPoint dest, CancellationToken ct)
    {
        try
        {
            await Task.Delay(OverlayStartDelayMs, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        bool isV6 = dest.AddressFamily == AddressFamily.InterNetworkV6;
        string destKey = P2PReturnRoutabilityTracker.NormalizeEndpointKey(dest);
        byte[]? punchBytes = _stateMachine.TryBuildPunchPacket(destKey);
        if (punchBytes == null)
        {
            return;
        }

        int prevMs = 0;

        for (int i = 0; i < OverlayPunchScheduleMs.Length; i++)
        {
            int offsetMs = OverlayPunchScheduleMs[i];
            int delay = offsetMs - prevMs;
            prevMs = offsetMs;

            if (delay > 0)
            {
                try { await Task.Delay(delay, ct); }
                catch (OperationCanceledException) { break; }
            }

            Socket? sock = EnsureOverlaySocket(gen, isV6, ct);
            if (sock == null) return;

            lock (_sync)
            {
                if (_disposed || _stateMachine.Generation != gen) break;
                // Any active direct path of tier 1 or higher makes the overlay probe redundant.
                if (_stateMachine.IsDirectUdpActive && _stateMachine.ActiveTier >= 1) break;
                if (_stateMachine.IsOverlayRejected(destKey)) break;

                if (!_overlayProbeSentMicros.ContainsKey(destKey))
                {
                    _overlayProbeSentMicros[destKey] = ValroVioConstants.NowMicros();
                }
            }

            TrySendRaw(sock, punchBytes, dest);
            Interlocked.Increment(ref _sentPunchCount);

            if (i == 0)
            {
                _log.Info($"[P2P] Started delayed Overlay/ULA (tier=1) RTT-gated SSPV v3 probe -> {dest}");
            }
        }
    }

    private async Task RunSymmetricNatEscalationAsync(int gen, string peerHost, IPEndPoint peerAddr, CancellationToken ct, bool forceRetry = false)
    {
        if (!forceRetry)
        {
            try { await Task.Delay(SymmetricEscalationDelayMs, ct); }
            catch (OperationCanceledException) { return; }
        }

        Socket? sock4;
        List<int> reflexivePortsCopy;
        int? portDeltaCopy;
        LocalNatType natType;
        int? primaryIfIndex;

        lock (_sync)
        {
            if (_disposed || _stateMachine.Generation != gen || _stateMachine.IsDirectUdpActive || _birthdayRoundActive) return;
            if (!_stateMachine.IsAuthBound) return;
            if (!forceRetry && _birthdaySprayTriggered) return;
            sock4 = _socket4;
            if (sock4 == null) return;

            // A forced retry leaves _birthdaySprayTriggered as it is; _birthdayRetryUsed, not this
            // flag, limits it to one run.
            if (!forceRetry) _birthdaySprayTriggered = true;
            _birthdayRoundActive = true;

            if (!_peerReflexivePortsByIp.TryGetValue(peerHost, out var knownPorts))
            {
                reflexivePortsCopy = new List<int>();
            }
            else
            {
                reflexivePortsCopy = knownPorts.ToList();
            }
            portDeltaCopy = _localPortDelta;
            natType = _localNatType;
            // Probe sockets are pinned to the primary interface only when the primary socket
            // itself was pinned successfully.
            primaryIfIndex = _socket4UnicastBound ? _primaryV4IfIndex : null;
        }

        try
        {
            int targetPort = peerAddr.Port;
            List<int> predicted = SymmetricNatTraversal.ComputePredictedSymmetricPorts(targetPort, reflexivePortsCopy, portDeltaCopy);

            // The target port and predicted ports are excluded from the random set so no pinhole
            // gets punched twice.
            var overlapSet = new HashSet<int>(predicted) { targetPort };
            var randomPortsList = SymmetricNatTraversal.GenerateBirthdayRandomPorts(BirthdayRandomPortCount, overlapSet, null);

            string deltaStr = portDeltaCopy.HasValue ? portDeltaCopy.Value.ToString() : "none";
            string tag = forceRetry ? " [retry=1/1]" : string.Empty;
            _log.Info($"[P2P] Birthday-Paradox IPv4 punch started -> {peerHost}:{targetPort} ({predicted.Count} seq + {randomPortsList.Count} random pinholes, {BirthdaySocketWaves}x{BirthdaySocketsPerWave} socket waves){tag} nat={natType} delta={deltaStr}");

            // Phase A: predicted sequence, then random spray from the primary socket in parallel with Phase B socket waves.
            foreach (var port in predicted)
            {
                var targetEp = new IPEndPoint(peerAddr.Address, port);
                byte[]? punchA = _stateMachine.TryBuildPunchPacket(P2PReturnRoutabilityTracker.NormalizeEndpointKey(targetEp));
                if (punchA is null) break;

                TrySendRaw(sock4, punchA, targetEp);
                Interlocked.Increment(ref _sentPunchCount);
            }

            // Task.Run is used so the synchronous part of the spray does not hold up the creation
            // of the socket waves below.
            Task phaseA = Task.Run(() => RunBirthdayRandomSprayAsync(gen, peerAddr, randomPortsList, ct));

            var waves = new Task[BirthdaySocketWaves];
            for (int w = 0; w < BirthdaySocketWaves; w++)
            {
                // Waves start at 170, 590, 1010, 1430 and 1850 ms, each opening up to 48 fresh
                // sockets so the symmetric NAT hands out new public ports.
                int startDelayMs = BirthdayPhaseBFirstWaveDelayMs + w * BirthdayPhaseBWaveSpacingMs;
                waves[w] = RunBirthdaySocketWaveAsync(gen, w, startDelayMs, peerAddr, primaryIfIndex, ct);
            }

            await Task.WhenAll(waves.Prepend(phaseA));
        }
        finally
        {
            lock (_sync)
            {
                if (_stateMachine.Generation == gen)
                {
                    _birthdayRoundActive = false;
                }
            }
        }
    }

    private async Task RunBirthdayRandomSprayAsync(int gen, IPEndPoint peerAddr, List<int> randomPorts, CancellationToken ct)
    {
        // Ceiling division: 320 random ports in chunks of 32 gives 10 chunks sent 12 ms apart,
        // about 108 ms for the whole random spray.
        int waveCount = (randomPorts.Count + BirthdayPhaseAChunkSize - 1) / BirthdayPhaseAChunkSize;
        for (int waveIdx = 0; waveIdx < waveCount; waveIdx++)
        {
            if (waveIdx > 0)
            {
                try { await Task.Delay(BirthdayPhaseAWaveIntervalMs, ct); }
                catch (OperationCanceledException) { break; }
            }

            Socket? sock4;
            lock (_sync)
            {
                if (_disposed || _stateMachine.Generation != gen || _stateMachine.IsDirectUdpActive) break;
                sock4 = _socket4;
            }

            if (sock4 == null) return;

            int start = waveIdx * BirthdayPhaseAChunkSize;
            int end = Math.Min(randomPorts.Count, start + BirthdayPhaseAChunkSize);
            for (int i = start; i < end; i++)
            {
                var targetEp = new IPEndPoint(peerAddr.Address, randomPorts[i]);
                byte[]? punch = _stateMachine.TryBuildPunchPacket(P2PReturnRoutabilityTracker.NormalizeEndpointKey(targetEp));
                if (punch is null) return;

                TrySendRaw(sock4, punch, targetEp);
                Interlocked.Increment(ref _sentPunchCount);
            }
        }
    }

    private async Task RunBirthdaySocketWaveAsync(int gen, int waveIndex, int startDelayMs, IPEndPoint peerAddr, int? bindIfIndex, CancellationToken ct)
    {
        try { await Task.Delay(startDelayMs, ct); }
        catch (OperationCanceledException) { return; }

        byte[]? punchPkt = _stateMachine.TryBuildPunchPacket(P2PReturnRoutabilityTracker.NormalizeEndpointKey(peerAddr));
        if (punchPkt is null)
        {
            return;
        }

        var waveProbes = new List<BirthdayProbeSocket>(BirthdaySocketsPerWave);

        for (int p = 0; p < BirthdaySocketsPerWave; p++)
        {
            lock (_sync)
            {
                if (_disposed || _stateMachine.Generation != gen || _stateMachine.IsDirectUdpActive) break;
            }

            Socket? sock = CreateUdpSocket4(bindIfIndex, out _, out _, out _, lightweight: true);
            if (sock is null) break;

            var probe = new BirthdayProbeSocket
            {
                Socket = sock,
                LocalPort = ((IPEndPoint)sock.LocalEndPoint!).Port,
                Cts = CancellationTokenSource.CreateLinkedTokenSource(ct)
            };

            bool registered = false;
            lock (_sync)
            {
                if (!_disposed && _stateMachine.Generation == gen && !_stateMachine.IsDirectUdpActive)
                {
                    _birthdaySockets.Add(probe);
                    _birthdaySocketsCreated++;
                    registered = true;
                }
            }

            if (!registered)
            {
                SafeCancelAndDispose(probe.Cts);
                SafeDisposeSocket(probe.Socket);
                break;
            }

            waveProbes.Add(probe);

            // Launch receive loop for this public socket
            _ = RunReceiveLoopAsync(probe.Socket, gen, $"bday-w{waveIndex}-{probe.LocalPort}", isOverlaySocket: false, probe.Cts.Token, probe);

            // Send immediate punch on the new public socket
            TrySendRaw(probe.Socket, punchPkt, peerAddr);
            Interlocked.Increment(ref _sentPunchCount);
        }

        if (waveProbes.Count == 0) return;

        try { await Task.Delay(BirthdayPhaseBRetryDelayMs, ct); }
        catch (OperationCanceledException) { return; }

        // Second punch on every still-open socket of this wave
        foreach (var probe in waveProbes)
        {
            lock (_sync)
            {
                // Promoted probes now carry the live session and reclaimed ones are closed, so
                // neither gets the second punch.
                if (_disposed || _stateMachine.Generation != gen || _stateMachine.IsDirectUdpActive || probe.Reclaimed || probe.Promoted) continue;
            }

            TrySendRaw(probe.Socket, punchPkt, peerAddr);
            Interlocked.Increment(ref _sentPunchCount);
        }

        try { await Task.Delay(BirthdayPhaseBReclaimDelayMs, ct); }
        catch (OperationCanceledException) { return; }

        var cleanup = new List<BirthdayProbeSocket>();
        lock (_sync)
        {
            // Probes that did not win by the reclaim delay are closed; over 5 waves that caps the
            // extra sockets at 48 alive per wave at a time.
            foreach (var probe in waveProbes)
            {
                if (!probe.Promoted && !probe.Reclaimed)
                {
                    probe.Reclaimed = true;
                    _birthdaySockets.Remove(probe);
                    _birthdaySocketsReclaimed++;
                    cleanup.Add(probe);
                }
            }
        }

        DisposeCollectedBirthdayProbes(cleanup);
    }

    private void CollectAllBirthdayProbesLocked(bool includePromoted, List<BirthdayProbeSocket> target)
    {
        // Marking Reclaimed before disposal makes a late CompletePromotion on that probe's receive
        // loop bail out instead of promoting a closed socket.
        for (int i = 0; i < _birthdaySockets.Count; i++)
        {
            var probe = _birthdaySockets[i];
            if (!probe.Reclaimed)
            {
                probe.Reclaimed = true;
                _birthdaySocketsReclaimed++;
                target.Add(probe);
            }
        }
        _birthdaySockets.Clear();

        // includePromoted is false during promotion so the socket just chosen stays open;
        // generation change and Dispose pass true.
        if (includePromoted)
        {
            var promoted = _promotedBirthdaySocket;
            if (promoted is not null)
            {
                _promotedBirthdaySocket = null;
                if (!promoted.Reclaimed)
                {
                    promoted.Reclaimed = true;
                    _birthdaySocketsReclaimed++;
                    target.Add(promoted);
                }
            }
        }
    }

    private static void DisposeCollectedBirthdayProbes(List<BirthdayProbeSocket> probes)
    {
        for (int i = 0; i < probes.Count; i++)
        {
            var probe = probes[i];
            SafeCancelAndDispose(probe.Cts);
            SafeDisposeSocket(probe.Socket);
        }
    }

    private void SendV4WithUnreachableFallback(int gen, Socket primarySock, byte[] payload, IPEndPoint dest, CancellationToken ct)
    {
        try
        {
            // Unreachable errors on the primary socket, e.g. when pinned to a NIC with no route,
            // fall back to the unpinned overlay socket; all other send errors are dropped.
            primarySock.SendTo(payload, SocketFlags.None, dest);
        }
        catch (SocketException err) when (err.SocketErrorCode is SocketError.NetworkUnreachable or SocketError.HostUnreachable)
        {
            Socket? fallback = EnsureOverlaySocket(gen, false, ct);
            if (fallback != null)
            {
                TrySendRaw(fallback, payload, dest);
            }
        }
        catch
        {
        }
    }

    private Socket? EnsureOverlaySocket(int gen, bool isV6, CancellationToken ct)
    {
        // Creation and the publish into the field share the lock, so two callers never create two
        // overlay sockets for the same family.
        lock (_sync)
        {
            if (_disposed || _stateMachine.Generation != gen) return null;

            if (isV6)
            {
                if (_overlaySocket6 != null) return _overlaySocket6;
                var sock = CreateUdpSocket6(null, out _);
                if (sock == null) return null;

                _overlaySocket6 = sock;
                _overlayPort6 = ((IPEndPoint)sock.LocalEndPoint!).Port;
                _ = RunReceiveLoopAsync(sock, gen, "v6-overlay-lazy", isOverlaySocket: true, ct);
                return sock;
            }

            if (_overlaySocket4 != null) return _overlaySocket4;
            var sock4 = CreateUdpSocket4(null, out _, out _, out _);
            if (sock4 == null) return null;

            _overlaySocket4 = sock4;
            _overlayPort4 = ((IPEndPoint)sock4.LocalEndPoint!).Port;
            _ = RunReceiveLoopAsync(sock4, gen, "v4-overlay-lazy", isOverlaySocket: true, ct);
            return sock4;
        }
    }

    private async Task RunReceiveLoopAsync(Socket sock, int gen, string socketTag, bool isOverlaySocket, CancellationToken ct, BirthdayProbeSocket? birthdayProbe = null)
    {
        // Probe sockets only see small punch/auth packets, so they rent a smaller buffer than the
        // main sockets.
        int bufSize = (birthdayProbe != null) ? 8192 : 65536;
        byte[] buffer = ArrayPool<byte>.Shared.Rent(bufSize);
        EndPoint anyEndPoint = sock.AddressFamily == AddressFamily.InterNetworkV6
            ? new IPEndPoint(IPAddress.IPv6Any, 0)
            : new IPEndPoint(IPAddress.Any, 0);

        try
        {
            while (!ct.IsCancellationRequested)
            {
                SocketReceiveFromResult result;
                try
                {
                    result = await sock.ReceiveFromAsync(buffer.AsMemory(0, bufSize), SocketFlags.None, anyEndPoint, ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException err) when (err.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // SIO_UDP_CONNRESET normally stops this; the catch keeps the loop alive if
                    // that ioctl failed.
                    continue; // On Windows, WSAECONNRESET means ICMP Port Unreachable, safe to ignore and keep receiving
                }
                catch (SocketException err) when (err.SocketErrorCode is SocketError.OperationAborted or SocketError.Interrupted)
                {
                    return;
                }
                catch (Exception ex)
                {
                    if (!ct.IsCancellationRequested)
                    {
                        _log.Warn($"[P2P] ReceiveFromAsync ({socketTag}) error: {ex.GetType().Name}: {ex.Message}");
                    }
                    return;
                }

                int len = result.ReceivedBytes;
                // Zero-length datagrams carry nothing to dispatch and are skipped.
                if (len <= 0) continue;
                if (result.RemoteEndPoint is not IPEndPoint srcEp) continue;

                // Dispatch inline via synchronous span handler
                HandleReceivedDatagram(sock, gen, srcEp, new ReadOnlySpan<byte>(buffer, 0, len), isOverlaySocket, birthdayProbe);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private void HandleReceivedDatagram(Socket sock, int gen, IPEndPoint srcEp, ReadOnlySpan<byte> span, bool isOverlaySocket, BirthdayProbeSocket? birthdayProbe)
    {
        int len = span.Length;

        // STUN binding response handling on primary v4 socket
        if (!isOverlaySocket && birthdayProbe is null && sock.AddressFamily == AddressFamily.InterNetwork && len >= 20 && span[0] == 0x01 && span[1] == 0x01)
        {
            byte[] primaryTxCopy;
            byte[] secondaryTxCopy;
            lock (_sync)
            {
                primaryTxCopy = _stunTxId4;
                secondaryTxCopy = _secondaryStunTxId4;
            }

            // The primary transaction ID is matched first, so a reply to the relay request is
            // never taken for a secondary one; the IDs are snapshotted under the lock because a
            // +10s refresh can swap _stunTxId4.
            if (StunCodec.TryParseBindingResponse(span, primaryTxCopy, out string primaryHost, out int primaryPort))
            {
                Interlocked.Increment(ref _inboundStunCount);
                bool emitFollowup = false;
                string? followupHost = null;
                int followupPort = 0;

                bool changed;
                int localPort;
                LocalNatType natType;
                int? deltaOpt;
                bool receivedSecondary;
                string? secondaryHost;
                int secondaryPort;
                lock (_sync)
                {
                    if (_disposed || _stateMachine.Generation != gen) return;

                    // Only a real change of the public mapping re-advertises the reflexive
                    // candidate, so duplicate replies from the retry attempt send nothing new.
                    changed = _reflexiveHost4 != primaryHost || _reflexivePort4 != primaryPort;
                    _reflexiveHost4 = primaryHost;
                    _reflexivePort4 = primaryPort;

                    localPort = _localPort4;
                    (natType, deltaOpt) = SymmetricNatTraversal.ClassifyLocalNat(_localLanIPv4s, _reflexiveHost4, _reflexivePort4, _secondaryReflexiveHost4, _secondaryReflexivePort4);
                    _localNatType = natType;
                    _localPortDelta = deltaOpt;

                    receivedSecondary = _receivedSecondaryStun;
                    secondaryHost = _secondaryReflexiveHost4;
                    secondaryPort = _secondaryReflexivePort4;

                    if (receivedSecondary && !_sharedSecondaryReflexive)
                    {
                        if (string.Equals(primaryHost, secondaryHost, StringComparison.Ordinal) && secondaryPort > 0 && secondaryPort != primaryPort)
                        {
                            _sharedSecondaryReflexive = true;
                            emitFollowup = true;
                            followupHost = secondaryHost;
                            followupPort = secondaryPort;
                        }
                    }
                }

                if (changed)
                {
                    _log.Info($"[P2P] STUN reflexive address discovered public={primaryHost}:{primaryPort} localPort={localPort} from={srcEp}");
                    SendReflexiveCandidateAsync(primaryHost, primaryPort, "stun-reflexive");
                }

                if (receivedSecondary)
                {
                    _log.Info($"[P2P] Local NAT classified type={natType} primary={primaryHost}:{primaryPort} secondary={secondaryHost}:{secondaryPort} portDelta={deltaOpt?.ToString() ?? "none"}");
                }

                if (emitFollowup && followupHost is not null)
                {
                    SendReflexiveCandidateAsync(followupHost, followupPort, "secondary-stun-symmetric");
                }
                return;
            }

            if (StunCodec.TryParseBindingResponse(span, secondaryTxCopy, out string secHost, out int secPort))
            {
                Interlocked.Increment(ref _inboundStunCount);
                bool first;
                bool emitFollowup = false;
                LocalNatType natType;
                int? deltaOpt;
                lock (_sync)
                {
                    if (_disposed || _stateMachine.Generation != gen) return;
                    first = !_receivedSecondaryStun;
                    _receivedSecondaryStun = true;
                    _secondaryReflexiveHost4 = secHost;
                    _secondaryReflexivePort4 = secPort;

                    (natType, deltaOpt) = SymmetricNatTraversal.ClassifyLocalNat(_localLanIPv4s, _reflexiveHost4, _reflexivePort4, _secondaryReflexiveHost4, _secondaryReflexivePort4);
                    _localNatType = natType;
                    _localPortDelta = deltaOpt;

                    // Secondary reply arrived after the primary one: announce the symmetric mapping
                    string? primHost = _reflexiveHost4;
                    int primPort = _reflexivePort4;
                    // Mirror of the primary-path check for when the secondary reply lands first or
                    // second; _sharedSecondaryReflexive makes sure only one of the two paths emits
                    // the follow-up candidate.
                    if (!_sharedSecondaryReflexive && !string.IsNullOrEmpty(primHost) && string.Equals(primHost, secHost, StringComparison.Ordinal) && primPort != secPort)
                    {
                        _sharedSecondaryReflexive = true;
                        emitFollowup = true;
                    }
                }

                if (first)
                {
                    _log.Info($"[P2P] Secondary STUN reply secondary={secHost}:{secPort} from={srcEp} => localNat={natType} portDelta={deltaOpt?.ToString() ?? "none"}");
                }

                if (emitFollowup)
                {
                    SendReflexiveCandidateAsync(secHost, secPort, "secondary-stun-symmetric");
                }
                return;
            }
        }

        // From here onwards we handle only SSPV v3/SC datagrams from authenticated active peers
        Interlocked.Increment(ref _totalInboundUdpPackets);

        if (!_stateMachine.IsAuthBound)
        {
            return; // No K_p2p_auth, so this is not a valid SSPV path yet
        }

        string key = P2PReturnRoutabilityTracker.NormalizeEndpointKey(srcEp);

        // Binary SSPV v3 packet handling
        if (P2PAuthV3.IsSspvPacket(span))
        {
            int tier = P2PAddressClassifier.ClassifyPeerTier(srcEp.Address, false);
            if (tier <= 0) return;

            double? overlayRttMs = null;
            if (tier == 1)
            {
                lock (_sync)
                {
                    // Overlay RTT is measured from the first probe sent to this endpoint (later
                    // sends never overwrite it), so it can only overstate the RTT, never
                    // understate it.
                    if (_overlayProbeSentMicros.TryGetValue(key, out ulong probeSent))
                    {
                        overlayRttMs = (ValroVioConstants.NowMicros() - probeSent) / 1000.0;
                    }
                }
            }

            var outcome = _stateMachine.HandleIncomingAuthPacket(key, tier, span, Environment.TickCount64, overlayRttMs);

            if (outcome.RejectedSlowOverlay)
            {
                _log.Warn($"[P2P] Rejected Tier 1 Overlay/ULA {srcEp} rtt={overlayRttMs?.ToString("F1") ?? "unknown"}ms >= {ClientP2PTransportStateMachine.DefaultOverlayMaxRttMs:F0}ms");
                return;
            }

            if (!outcome.Accepted) return;

            Interlocked.Increment(ref _inboundPunchCount);

            switch (outcome.AuthAction.Kind)
            {
                case P2PIncomingActionKind.PunchReceived:
                    if (outcome.AuthAction.ReplyAck != null)
                    {
                        TrySendRaw(sock, outcome.AuthAction.ReplyAck, srcEp);
                    }
                    if (outcome.AuthAction.ReverseChallengePunch != null)
                    {
                        // Record the send time so the overlay RTT of the reverse challenge can be measured
                        if (tier == 1)
                        {
                            lock (_sync)
                            {
                                if (!_overlayProbeSentMicros.ContainsKey(key))
                                {
                                    _overlayProbeSentMicros[key] = ValroVioConstants.NowMicros();
                                }
                            }
                        }
                        TrySendRaw(sock, outcome.AuthAction.ReverseChallengePunch, srcEp);
                        Interlocked.Increment(ref _sentPunchCount);
                    }
                    return;

                case P2PIncomingActionKind.PunchAckValidated:
                    if (outcome.Promoted)
                    {
                        string triggerAck = tier == 1 && overlayRttMs.HasValue
                            ? $"SSPV-PUNCH_ACK(overlayRtt={overlayRttMs.Value:F1}ms)"
                            : "SSPV-PUNCH_ACK";
                        CompletePromotion(sock, gen, srcEp, tier, outcome.ChannelLabel, triggerAck, birthdayProbe);
                    }
                    return;

                case P2PIncomingActionKind.KeepaliveReceived:
                    if (outcome.AuthAction.ReplyAck != null)
                    {
                        TrySendRaw(sock, outcome.AuthAction.ReplyAck, srcEp);
                    }
                    return;

                case P2PIncomingActionKind.KeepaliveAckReceived:
                case P2PIncomingActionKind.LanHelloReceived:
                case P2PIncomingActionKind.LanHelloAckValidated:
                    return;
            }
            return;
        }

        // SC / SS fast path payloads only after channel is bound
        if (len >= 30 && span[0] == 0x53 && span[1] == 0x43) // "SC"
        {
            Interlocked.Increment(ref _inboundScCount);

            // Validate path routability and trigger auto-repunch if path died
            bool validated = _stateMachine.RecordValidatedInboundActivity(key, Environment.TickCount64);
            // When inbound SC shows that the path is no longer validated, a punch is sent back to
            // re-open it, but only for tier 2 and above, never for overlay endpoints.
            if (!validated && P2PAddressClassifier.ClassifyPeerTier(srcEp.Address, false) >= 2)
            {
                byte[]? repunch = _stateMachine.TryBuildPunchPacket(key);
                if (repunch != null)
                {
                    TrySendRaw(sock, repunch, srcEp);
                    Interlocked.Increment(ref _sentPunchCount);
                }
            }

            // The receive buffer is reused by the next ReceiveFromAsync and returned to the pool
            // when the loop ends, so handlers must get their own copy.
            byte[] scCopy = span.ToArray();
            bool firstLog = false;
            lock (_sync)
            {
                if (!_loggedFirstSc)
                {
                    _loggedFirstSc = true;
                    firstLog = true;
                }
            }
            if (firstLog)
            {
                _log.Info($"[P2P] First SC fast-control datagram received over directUDP from={srcEp} bytes={scCopy.Length}");
            }
            try
            {
                _onFastControlDatagram(scCopy);
            }
            catch (Exception ex)
            {
                _log.Warn($"[P2P] Fast-control handler error: {ex.Message}");
            }
            return;
        }

        if (len >= 20 && span[0] == 0x53 && span[1] == 0x53) // "SS"
        {
            Interlocked.Increment(ref _inboundMediaCount);
            _stateMachine.RecordValidatedInboundActivity(key, Environment.TickCount64);

            byte[] ssCopy = span.ToArray();
            try
            {
                _onMediaDatagram(ssCopy);
            }
            catch
            {
                // Ignore
            }
        }
    }

    private void CompletePromotion(Socket sock, int gen, IPEndPoint srcEp, int newTier, string channelLabel, string trigger, BirthdayProbeSocket? birthdayProbe)
    {
        bool startKeepAlive;
        int localPortLog;
        CancellationToken ct;

        List<BirthdayProbeSocket> cleanup = new();
        bool promotedBirthday = false;
        int recvBufBytes = 0, sendBufBytes = 0;

        lock (_sync)
        {
            if (_disposed || _stateMachine.Generation != gen) return;

            if (birthdayProbe != null)
            {
                // A probe already reclaimed by its wave or by a new generation has its socket
                // disposed or being disposed, so it must not become the active path.
                if (birthdayProbe.Reclaimed)
                {
                    return;
                }

                birthdayProbe.Promoted = true;
                promotedBirthday = true;
                _birthdaySockets.Remove(birthdayProbe);

                // Only one birthday socket stays promoted; a promotion onto a different probe
                // reclaims the previous one so its socket is not leaked.
                var prev = _promotedBirthdaySocket;
                if (prev != null && !ReferenceEquals(prev, birthdayProbe) && !prev.Reclaimed)
                {
                    prev.Reclaimed = true;
                    _birthdaySocketsReclaimed++;
                    cleanup.Add(prev);
                }
                _promotedBirthdaySocket = birthdayProbe;

                ConfigureSocketBuffers(birthdayProbe.Socket, out recvBufBytes, out sendBufBytes);
            }
            else
            {
                // A promotion onto a primary or overlay socket frees any earlier promoted birthday
                // socket, which nothing else would close.
                var prev = _promotedBirthdaySocket;
                if (prev != null)
                {
                    _promotedBirthdaySocket = null;
                    if (!prev.Reclaimed)
                    {
                        prev.Reclaimed = true;
                        _birthdaySocketsReclaimed++;
                        cleanup.Add(prev);
                    }
                }
            }

            // Remaining unpromoted probes are collected under the lock but disposed outside it, so
            // socket Close never blocks other holders of _sync.
            CollectAllBirthdayProbesLocked(includePromoted: false, cleanup);

            _activeSocket = sock;
            _activePeerEndPoint = srcEp;
            localPortLog = ((IPEndPoint)sock.LocalEndPoint!).Port;
            ct = _genCts!.Token;

            // Repeated promotions in one generation (re-punch, tier upgrade) must not start a
            // second keep-alive loop.
            startKeepAlive = !_keepAliveRunning;
            _keepAliveRunning = true;
        }

        DisposeCollectedBirthdayProbes(cleanup);

        // The buffer sizes are in bytes, so dividing by 1024 gives KiB.
        string bufStr = promotedBirthday ? $" via=birthdaySocket buf={recvBufBytes / 1024}K/{sendBufBytes / 1024}K" : string.Empty;
        _log.Info($"[P2P] Upgraded transport to directUDP ({channelLabel}) remote={srcEp} localPort={localPortLog} tier={newTier} trigger={trigger}{bufStr} " +
                  $"sentPunches={Interlocked.Read(ref _sentPunchCount)} totalInboundUdp={Interlocked.Read(ref _totalInboundUdpPackets)}");

        if (startKeepAlive)
        {
            _ = RunKeepAliveAndFailoverLoopAsync(gen, ct);
        }

        // Signal that transport has become direct UDP
        try
        {
            _onTransportPathChanged(true, channelLabel, newTier, srcEp);
        }
        catch (Exception ex)
        {
            _log.Warn($"[P2P] OnTransportPathChanged(directUDP) error: {ex.Message}");
        }
    }

    private async Task RunKeepAliveAndFailoverLoopAsync(int gen, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(KeepAliveIntervalMs, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            Socket? activeSock;
            IPEndPoint? activePeerEp;

            P2PKeepAliveTickResult tickResult;
            lock (_sync)
            {
                if (_disposed || _stateMachine.Generation != gen || !_stateMachine.IsDirectUdpActive)
                {
                    _keepAliveRunning = false;
                    break;
                }

                activeSock = _activeSocket;
                activePeerEp = _activePeerEndPoint;
                tickResult = _stateMachine.TickKeepAlive(Environment.TickCount64);

                // The active path is cleared in the same lock as the timeout decision, so
                // TrySendDirectDatagram stops using the dead socket at once.
                if (tickResult.TimedOutToRelay)
                {
                    _activeSocket = null;
                    _activePeerEndPoint = null;
                    _keepAliveRunning = false;
                }
            }

            if (tickResult.TimedOutToRelay)
            {
                _log.Warn($"[P2P] Silence timeout ({tickResult.SilentMs}ms > {ClientP2PTransportStateMachine.DefaultSilenceTimeoutMs}ms) on directUDP remote={activePeerEp}; falling back to {tickResult.ChannelLabel} and restarting discovery");
                try
                {
                    _onTransportPathChanged(false, tickResult.ChannelLabel, 0, null);
                }
                catch (Exception ex)
                {
                    _log.Warn($"[P2P] OnTransportPathChanged(relayFallback) error: {ex.Message}");
                }

                // A new generation disposes every socket of this one and cancels ct, which ends
                // this loop; the return keeps it from touching the cleared state.
                StartGeneration("silenceFailoverRestart");
                return;
            }

            if (tickResult.ShouldSendKeepAlive && tickResult.KeepAlivePacket != null && activeSock != null && activePeerEp != null)
            {
                TrySendRaw(activeSock, tickResult.KeepAlivePacket, activePeerEp);
            }
        }
    }

    private void SendReflexiveCandidateAsync(string host, int port, string tag)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                _log.Info($"[P2P] Sending peerCandidate ({tag}) token={ShortToken(_sessionToken)} endpoint={host}:{port} isReflexive=true");
                await _sendPeerCandidateAsync(_sessionToken, host, port, true);
            }
            catch (Exception ex)
            {
                _log.Warn($"[P2P] Failed to send reflexive candidate ({tag}): {ex.Message}");
            }
        });
    }

    private void LogInboundDiagnosticIfNotEstablished(string phase)
    {
        long sent = Interlocked.Read(ref _sentPunchCount);
        long total = Interlocked.Read(ref _totalInboundUdpPackets);
        long punches = Interlocked.Read(ref _inboundPunchCount);
        long stuns = Interlocked.Read(ref _inboundStunCount);

        if (total == 0 && sent > 0)
        {
            bool shouldLog = false;
            lock (_sync)
            {
                if (!_loggedZeroInboundHint || phase == "closed")
                {
                    _loggedZeroInboundHint = true;
                    shouldLog = true;
                }
            }
            if (shouldLog)
            {
                _log.Warn($"[P2P] Diagnostic ({phase}) token={ShortToken(_sessionToken)}: sentPunches={sent} (stunReplies={stuns}) totalInboundUdp=0 — likely Windows Firewall or Symmetric NAT");
            }
        }
        else if (sent > 0)
        {
            _log.Info($"[P2P] Diagnostic ({phase}) token={ShortToken(_sessionToken)}: staying on Relay (sentPunches={sent}, stunReplies={stuns}, totalInboundUdp={total}, inboundPunch={punches})");
        }
    }

    private static bool IsTunnelOnlyAdapterName(string name, string description)
    {
        string lower = ((name ?? string.Empty) + " " + (description ?? string.Empty)).ToLowerInvariant();
        for (int i = 0; i < TunnelOnlyKeywords.Length; i++)
        {
            // Matching is done on the lowercased name plus description, so keywords must be
            // lowercase.
            if (lower.Contains(TunnelOnlyKeywords[i], StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private sealed class BirthdayProbeSocket
    {
        public required Socket Socket;
        public required int LocalPort;
        public required CancellationTokenSource Cts;
        public bool Promoted;
        public bool Reclaimed;
    }

    private sealed record NetworkSnapshot(
        string? PrimaryV4AdapterName, int? PrimaryV4IfIndex,
        string? PrimaryV6AdapterName, int? PrimaryV6IfIndex,
        List<string> LanIPv4s, List<string> GlobalIPv6s,
        List<string> OverlayIPv4s, List<string> OverlayIPv6s);

    private NetworkSnapshot DiscoverNetworkSnapshot(string relayHost)
    {
        var phy4 = new List<(string Name, int Index, bool HasGateway, bool IsNotWireless, List<string> LanIPs)>();
        var phy6 = new List<(string Name, int Index, bool HasGateway, bool IsNotWireless, List<string> GlobalIPs)>();
        var ov4 = new List<(string Name, int Index, bool HasGateway, bool IsNotWireless, List<string> LanIPs)>();
        var ov6 = new List<(string Name, int Index, bool HasGateway, bool IsNotWireless, List<string> GlobalIPs)>();
        var overlayIPv4s = new List<string>();
        var overlayIPv6s = new List<string>();
        var seenOverlay4 = new HashSet<string>(StringComparer.Ordinal);
        var seenOverlay6 = new HashSet<string>(StringComparer.Ordinal);
        Span<byte> ipv4Bytes = stackalloc byte[4];

        try
        {
            foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Addresses of every up, non-loopback interface feed the overlay lists, capped at
                // 4 per family; the physical adapter filter below only shapes the LAN and primary
                // selection.
                if (iface.OperationalStatus != OperationalStatus.Up || iface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                IPInterfaceProperties? props;
                try { props = iface.GetIPProperties(); }
                catch { continue; }

                // Gather overlay/CGNAT IPv4 and unique-local IPv6 addresses owned by this host
                foreach (var entry in props.UnicastAddresses)
                {
                    var addr = entry.Address;
                    if (P2PAddressClassifier.IsOverlayOrCgnatIPv4(addr) && overlayIPv4s.Count < 4)
                    {
                        string txt = P2PAddressClassifier.FormatCleanAddress(addr);
                        if (seenOverlay4.Add(txt)) overlayIPv4s.Add(txt);
                    }
                    else if (P2PAddressClassifier.IsUniqueLocalIPv6(addr) && overlayIPv6s.Count < 4)
                    {
                        string txt = P2PAddressClassifier.FormatCleanAddress(addr);
                        if (seenOverlay6.Add(txt)) overlayIPv6s.Add(txt);
                    }
                }

                if (iface.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet)
                {
                    // Named tunnel adapters are skipped for LAN and primary selection even when
                    // they report an Ethernet type.
                    if (IsTunnelOnlyAdapterName(iface.Name, iface.Description)) continue;

                    bool isVirtual = P2PAddressClassifier.IsVirtualOrTunnelAdapterName(iface.Name, iface.Description);
                    bool isNotWireless = iface.NetworkInterfaceType != NetworkInterfaceType.Wireless80211;

                    int v4Idx = 0;
                    try { v4Idx = props.GetIPv4Properties()?.Index ?? 0; } catch { }

                    int v6Idx = 0;
                    try { v6Idx = props.GetIPv6Properties()?.Index ?? 0; } catch { }

                    var lan4 = new List<string>();
                    var global6 = new List<string>();
                    bool hasFake = false;

                    foreach (var entry in props.UnicastAddresses)
                    {
                        var addr = entry.Address;
                        if (addr.AddressFamily == AddressFamily.InterNetwork)
                        {
                            if (P2PAddressClassifier.IsSyntheticOrLinkLocalIPv4(addr))
                            {
                                // Detect if it's specifically fake IP 198.18.0.0/15
                                if (addr.TryWriteBytes(ipv4Bytes, out _) && ipv4Bytes[0] == 198 && (ipv4Bytes[1] == 18 || ipv4Bytes[1] == 19))
                                {
                                    hasFake = true;
                                }
                            }
                            else if (P2PAddressClassifier.IsRfc1918LanIPv4(addr))
                            {
                                lan4.Add(P2PAddressClassifier.FormatCleanAddress(addr));
                            }
                        }
                        else if (P2PAddressClassifier.IsGlobalUnicastIPv6(addr))
                        {
                            global6.Add(P2PAddressClassifier.FormatCleanAddress(addr));
                        }
                    }

                    if (!hasFake)
                    {
                        bool hasIpv4Gw = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.Any.Equals(g.Address));
                        bool hasIpv6Gw = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetworkV6 && !IPAddress.IPv6Any.Equals(g.Address));

                        if (lan4.Count > 0 || (hasIpv4Gw && v4Idx > 0))
                        {
                            if (isVirtual)
                                ov4.Add((iface.Name, v4Idx, hasIpv4Gw, isNotWireless, lan4));
                            else
                                phy4.Add((iface.Name, v4Idx, hasIpv4Gw, isNotWireless, lan4));
                        }

                        if (global6.Count > 0)
                        {
                            if (isVirtual)
                                ov6.Add((iface.Name, v6Idx, hasIpv6Gw, isNotWireless, global6));
                            else
                                phy6.Add((iface.Name, v6Idx, hasIpv6Gw, isNotWireless, global6));
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _log.Warn("[P2P] NetworkInterface enumeration failed: " + ex.Message);
        }

        // Virtual adapters are used as primaries only when no physical adapter qualified.
        if (phy4.Count == 0 && ov4.Count > 0) phy4.AddRange(ov4);
        if (phy6.Count == 0 && ov6.Count > 0) phy6.AddRange(ov6);

        // Order: adapters with a gateway first, then non-Wi-Fi, then lowest interface index; the
        // first entry becomes the primary interface.
        phy4.Sort(static (a, b) =>
        {
            int byGateway = b.HasGateway.CompareTo(a.HasGateway);
            if (byGateway != 0) return byGateway;
            int cmp = b.IsNotWireless.CompareTo(a.IsNotWireless);
            if (cmp != 0) return cmp;
            return a.Index.CompareTo(b.Index);
        });

        phy6.Sort(static (a, b) =>
        {
            int byGateway = b.HasGateway.CompareTo(a.HasGateway);
            if (byGateway != 0) return byGateway;
            int cmp = b.IsNotWireless.CompareTo(a.IsNotWireless);
            if (cmp != 0) return cmp;
            return a.Index.CompareTo(b.Index);
        });

        var orderedLan4 = new List<string>();
        var orderedSeenLan = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in phy4)
        {
            foreach (var ip in p.LanIPs)
            {
                if (orderedSeenLan.Add(ip)) orderedLan4.Add(ip);
            }
        }

        var orderedGlobal6 = new List<string>();
        var orderedSeenGlobal6 = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in phy6)
        {
            foreach (var ip in p.GlobalIPs)
            {
                // Global IPv6 candidates are capped at 6 so the advertising burst stays small.
                if (orderedGlobal6.Count < 6 && orderedSeenGlobal6.Add(ip)) orderedGlobal6.Add(ip);
            }
        }

        // With a loopback relay, loopback candidates are added so local testing on one machine can
        // go direct.
        if (IsLoopbackHost(relayHost))
        {
            if (orderedSeenLan.Add("127.0.0.1")) orderedLan4.Add("127.0.0.1");
            if (orderedSeenGlobal6.Add("::1")) orderedGlobal6.Add("::1");
        }

        string? primAdapter4 = phy4.Count > 0 ? phy4[0].Name : null;
        int? primIdx4 = phy4.Count > 0 && phy4[0].Index > 0 ? phy4[0].Index : null;

        string? primAdapter6 = phy6.Count > 0 ? phy6[0].Name : null;
        int? primIdx6 = phy6.Count > 0 && phy6[0].Index > 0 ? phy6[0].Index : null;

        return new NetworkSnapshot(primAdapter4, primIdx4, primAdapter6, primIdx6, orderedLan4, orderedGlobal6, overlayIPv4s, overlayIPv6s);
    }

    private Socket? CreateUdpSocket4(int? primaryIfIndex, out bool unicastBound, out int recvBuf, out int sendBuf, bool lightweight = false)
    {
        unicastBound = false;
        recvBuf = 0;
        sendBuf = 0;
        Socket? sock = null;
        try
        {
            sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            if (OperatingSystem.IsWindows())
            {
                // Disable connection reset exceptions from ICMP port unreachable notifications
                try
                {
                    sock.IOControl(SIO_UDP_CONNRESET, new byte[] { 0, 0, 0, 0 }, null);
                }
                catch { }

                if (primaryIfIndex is int ifIdx && ifIdx > 0)
                {
                    byte[] binBuf = new byte[4];
                    // IP_UNICAST_IF needs the index in network byte order, unlike IPV6_UNICAST_IF
                    // below.
                    BinaryPrimitives.WriteInt32BigEndian(binBuf, ifIdx); // network byte order mandatory
                    try
                    {
                        sock.SetSocketOption(SocketOptionLevel.IP, (SocketOptionName)IP_UNICAST_IF, binBuf);
                        unicastBound = true;
                    }
                    catch (Exception ex)
                    {
                        if (!lightweight)
                            _log.Warn($"[P2P] IP_UNICAST_IF(ifIndex={ifIdx}) failed: {ex.Message}; continuing unbound");
                    }
                }
            }

            // Lightweight probe sockets keep default buffers and log nothing, since up to 240 of
            // them may be opened per round.
            if (!lightweight)
            {
                ConfigureSocketBuffers(sock, out recvBuf, out sendBuf);
            }

            // Binding to Any with port 0 happens after the options so the OS picks a fresh
            // ephemeral port for every socket.
            sock.Bind(new IPEndPoint(IPAddress.Any, 0));
            return sock;
        }
        catch (Exception ex)
        {
            if (!lightweight)
                _log.Warn("[P2P] CreateUdpSocket4 failed: " + ex.Message);
            SafeDisposeSocket(sock);
            return null;
        }
    }

    private Socket? CreateUdpSocket6(int? primaryIfIndex, out bool unicastBound)
    {
        unicastBound = false;
        Socket? sock = null;
        try
        {
            sock = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
            // IPv6-only keeps the v6 socket from also taking IPv4-mapped traffic that belongs to
            // the v4 socket.
            sock.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);

            if (OperatingSystem.IsWindows())
            {
                try
                {
                    sock.IOControl(SIO_UDP_CONNRESET, new byte[] { 0, 0, 0, 0 }, null);
                }
                catch { }

                if (primaryIfIndex is int ifIdx && ifIdx > 0)
                {
                    byte[] binBuf = new byte[4];
                    BinaryPrimitives.WriteInt32LittleEndian(binBuf, ifIdx); // host byte order mandatory for IPv6 ifIndex
                    try
                    {
                        sock.SetSocketOption(SocketOptionLevel.IPv6, (SocketOptionName)IPV6_UNICAST_IF, binBuf);
                        unicastBound = true;
                    }
                    catch (Exception ex)
                    {
                        _log.Warn($"[P2P] IPV6_UNICAST_IF(ifIndex={ifIdx}) failed: {ex.Message}; continuing unbound");
                    }
                }
            }

            ConfigureSocketBuffers(sock, out _, out _);

            sock.Bind(new IPEndPoint(IPAddress.IPv6Any, 0));
            return sock;
        }
        catch (Exception ex)
        {
            _log.Warn("[P2P] CreateUdpSocket6 failed: " + ex.Message);
            SafeDisposeSocket(sock);
            return null;
        }
    }

    private static void ConfigureSocketBuffers(Socket sock, out int recvBuf, out int sendBuf)
    {
        recvBuf = 0;
        sendBuf = 0;

        // Sizes are tried from largest to smallest; the value read back is recorded because the OS
        // may clamp what was asked for.
        var recvCandidates = new[] { 4 * 1024 * 1024, 2 * 1024 * 1024, 1 * 1024 * 1024, 512 * 1024 };
        foreach (var sizeCand in recvCandidates)
        {
            try
            {
                sock.ReceiveBufferSize = sizeCand;
                recvBuf = sock.ReceiveBufferSize;
            }
            catch { continue; }
            break;
        }

        var sendCandidates = new[] { 4 * 1024 * 1024, 2 * 1024 * 1024, 1 * 1024 * 1024, 512 * 1024 };
        foreach (var sizeCand in sendCandidates)
        {
            try
            {
                sock.SendBufferSize = sizeCand;
                sendBuf = sock.SendBufferSize;
            }
            catch { continue; }
            break;
        }
    }

    private static async Task<IPAddress?> ResolveNonFakeIPv4Async(string host)
    {
        string stripped = P2PAddressClassifier.StripZoneAndBrackets(host);
        if (IPAddress.TryParse(stripped, out var parsed))
        {
            // A literal IP is used only if it is non-synthetic IPv4; no DNS lookup is done for it.
            if (parsed.AddressFamily == AddressFamily.InterNetwork && !P2PAddressClassifier.IsSyntheticOrLinkLocalIPv4(parsed))
                return parsed;
            return null;
        }

        try
        {
            var results = await Dns.GetHostAddressesAsync(stripped);
            foreach (var r in results)
            {
                if (r.AddressFamily == AddressFamily.InterNetwork && !P2PAddressClassifier.IsSyntheticOrLinkLocalIPv4(r))
                    return r;
            }
        }
        catch { }
        return null;
    }

    private static bool IsLoopbackHost(string host)
    {
        return !string.IsNullOrWhiteSpace(host) && (host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                                                   host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                                                   host.Equals("::1", StringComparison.OrdinalIgnoreCase));
    }

    private static bool TrySendRaw(Socket sock, byte[] data, IPEndPoint ep)
    {
        try
        {
            sock.SendTo(data, SocketFlags.None, ep);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void SafeCancelAndDispose(CancellationTokenSource? cts)
    {
        if (cts is null) return;
        try { cts.Cancel(); } catch { }
        try { cts.Dispose(); } catch { }
    }

    private static void SafeDisposeSocket(Socket? s)
    {
        if (s is null) return;
        try { s.Close(); } catch { }
        try { s.Dispose(); } catch { }
    }

    private static string ShortToken(string token) => string.IsNullOrEmpty(token) ? "(null)" : token[..Math.Min(8, token.Length)];

    public void Dispose()
    {
        bool wasDirect;
        Socket? sock4, overlaySock4, sock6, overlaySock6;
        CancellationTokenSource? oldCts;
        var cleanup = new List<BirthdayProbeSocket>();
        int birthdaySocketsCreated, birthdaySocketsReclaimed;

        lock (_sync)
        {
            // Idempotent: only the first call tears down, and _disposed is set under the lock that
            // every async path checks.
            if (_disposed) return;
            _disposed = true;
            wasDirect = _stateMachine.IsDirectUdpActive;

            _activeSocket = null;
            _activePeerEndPoint = null;
            _keepAliveRunning = false;

            sock4 = _socket4;
            _socket4 = null;
            overlaySock4 = _overlaySocket4;
            _overlaySocket4 = null;
            sock6 = _socket6;
            _socket6 = null;
            overlaySock6 = _overlaySocket6;
            _overlaySocket6 = null;
            oldCts = _genCts;
            _genCts = null;

            CollectAllBirthdayProbesLocked(true, cleanup);
            birthdaySocketsCreated = _birthdaySocketsCreated;
            birthdaySocketsReclaimed = _birthdaySocketsReclaimed;
        }

        try
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        }
        catch
        {
        }

        lock (_netChangeLock)
        {
            SafeCancelAndDispose(_netChangeDebounceCts);
            _netChangeDebounceCts = null;
        }

        // The zero-inbound hint is forced for "closed" even if it was logged before, giving a
        // final summary of why direct UDP never came up.
        if (!wasDirect)
        {
            LogInboundDiagnosticIfNotEstablished("closed");
        }

        SafeCancelAndDispose(oldCts);
        SafeDisposeSocket(sock4);
        SafeDisposeSocket(overlaySock4);
        SafeDisposeSocket(sock6);
        SafeDisposeSocket(overlaySock6);
        DisposeCollectedBirthdayProbes(cleanup);
        // The state machine is disposed last, after all sockets are closed, so receive loops can't
        // call into it once it is gone.
        _stateMachine.Dispose();

        _log.Info($"[P2P] Client room closed token={ShortToken(_sessionToken)} wasDirect={wasDirect} sentPunches={Interlocked.Read(ref _sentPunchCount)} stunReplies={Interlocked.Read(ref _inboundStunCount)} totalInboundUdp={Interlocked.Read(ref _totalInboundUdpPackets)} inboundSc={Interlocked.Read(ref _inboundScCount)} inboundMedia={Interlocked.Read(ref _inboundMediaCount)} birthdayReclaimed={birthdaySocketsReclaimed}/{birthdaySocketsCreated}");
    }
}
