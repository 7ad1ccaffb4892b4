using System.Buffers;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using ValroVio.Protocol;
using static ValroVio.Host.Program;

namespace ValroVio.Host;

/// <summary>
/// Host (Ice-Controlled) side of direct UDP for relay viewers; the mirror of the client's
/// RelayP2PClientManager. One room per relay session token owns its own UDP socket(s): it
/// advertises the host's LAN/IPv6 addresses and its STUN-reflexive mapping through the relay,
/// punches the viewer's candidates, and switches the session's media to the first endpoint that
/// proves return routability. With auth v3 every punch is an SSPV packet MACed with K_p2p_auth;
/// a legacy v2 session has no P2P key and uses the token-bound SSPUNCH datagrams instead.
/// </summary>
internal sealed class RelayP2PRoomManager : IDisposable
{
    private const int DefaultRelayUdpPort = 9503;
    private const int MaxDeferredCandidates = 32;
    private const int StunRetryDelayMs = 180;
    private const int RefreshDelayMs = 10_000;
    private const int WatchdogIntervalMs = 1_000;
    /// <summary>The viewer sends a keep-alive every second; this much silence drops to the relay.</summary>
    private const long SilenceTimeoutMs = 5_000;
    private const int SymmetricSprayDelayMs = 550;
    private const int BirthdayRandomPortCount = 320;
    private const int BirthdayChunkSize = 32;
    private const int BirthdayChunkIntervalMs = 12;
    private const int SIO_UDP_CONNRESET = -1744830452;
    /// <summary>
    /// Times in ms since the candidate was launched, one punch each: seven punches per candidate,
    /// the last at 1.5 s. A schedule stops early once a path of its tier or better is active.
    /// </summary>
    private static readonly int[] PunchScheduleMs = { 0, 35, 110, 240, 480, 900, 1500 };

    private readonly Func<string, string, int, bool, Task> _sendLocalCandidateAsync;
    private readonly Action<string, bool, string, int, IPEndPoint?> _onTransportPathChanged;
    private readonly Action<string, byte[], Action<byte[]>> _onFastControlDatagram;
    private readonly Action<string, byte[]> _onReverseMedia;
    private readonly Dictionary<string, Room> _rooms = new(StringComparer.Ordinal);
    private readonly object _roomsLock = new();
    /// <summary>
    /// Volatile because discovery tasks read it while registration may change it.
    /// </summary>
    private volatile int _relayUdpPort = DefaultRelayUdpPort;
    private bool _disposed;

    public RelayP2PRoomManager(
        Func<string, string, int, bool, Task> sendLocalCandidateAsync,
        Action<string, bool, string, int, IPEndPoint?> onTransportPathChanged,
        Action<string, byte[], Action<byte[]>> onFastControlDatagram,
        Action<string, byte[]> onReverseMedia)
    {
        _sendLocalCandidateAsync = sendLocalCandidateAsync;
        _onTransportPathChanged = onTransportPathChanged;
        _onFastControlDatagram = onFastControlDatagram;
        _onReverseMedia = onReverseMedia;
    }

    /// <summary>The relay's STUN/SSRP UDP port from its registration; out-of-range values keep 9503.</summary>
    public void SetRelayUdpPort(int port) => _relayUdpPort = port is > 0 and <= 65535 ? port : DefaultRelayUdpPort;

    /// <summary>
    /// Opens the room for a newly joined relay viewer: binds sockets, advertises local candidates
    /// and starts reflexive discovery against the relay. <paramref name="relayMode"/> only names the
    /// relay path in transport callbacks ("Relay" when unknown).
    /// </summary>
    public void OpenRoom(string token, string peerId, string? relayHost, RelayTransportMode? relayMode)
    {
        var room = new Room(token, peerId, relayHost?.Trim() ?? string.Empty,
            relayMode is { } mode ? ClientP2PTransportStateMachine.FormatRelayChannelLabel(mode) : "Relay");
        room.LanIPv4s = DiscoverLocalAddresses(room.RelayHost, out room.GlobalIPv6s);
        room.Socket4 = CreateSocket(AddressFamily.InterNetwork);
        if (room.GlobalIPv6s.Count > 0)
            room.Socket6 = CreateSocket(AddressFamily.InterNetworkV6);
        // Sockets are bound before the lock is taken. Under the lock the new room replaces any
        // room with the same token, and the old room is closed after the lock is released.
        Room? old;
        lock (_roomsLock)
        {
            // After Dispose no room is registered; the new room's sockets are released at once.
            if (_disposed)
            {
                room.Close();
                return;
            }
            _rooms.TryGetValue(token, out old);
            _rooms[token] = room;
        }
        old?.Close();
        // The room stays registered even with no socket. It never becomes direct, so sends keep
        // returning false and the relay carries the session.
        if (room.Socket4 == null && room.Socket6 == null)
        {
            HostLog.Warn($"[P2P] Room token={ShortToken(token)} could not bind any UDP socket; staying on relay");
            return;
        }
        var ct = room.Ct;
        if (room.Socket4 != null) _ = ReceiveLoopAsync(room, room.Socket4, ct);
        if (room.Socket6 != null) _ = ReceiveLoopAsync(room, room.Socket6, ct);
        HostLog.Info($"[P2P] Room opened peer={peerId} token={ShortToken(token)} v4Port={PortOf(room.Socket4)} v6Port={PortOf(room.Socket6)} lan4=[{string.Join(", ", room.LanIPv4s)}] global6=[{string.Join(", ", room.GlobalIPv6s)}]");

        _ = AdvertiseLocalCandidatesAsync(room, "initial");
        // Reflexive discovery is IPv4-only and needs a relay host. The public STUN probes are
        // skipped when the relay is on loopback.
        if (room.Socket4 != null && room.RelayHost.Length > 0)
        {
            _ = RunReflexiveDiscoveryAsync(room, room.Socket4, ct);
            if (!IsLoopbackHost(room.RelayHost))
                _ = RunSecondaryStunProbesAsync(room, room.Socket4, ct);
        }
        _ = RunRefreshAsync(room, ct);
    }

    public void CloseRoom(string token, string reason)
    {
        Room? room;
        lock (_roomsLock)
        {
            // Only a room still registered is closed here; an unknown token is ignored.
            if (!_rooms.Remove(token, out room)) return;
        }
        HostLog.Info($"[P2P] Room closed peer={room.PeerId} token={ShortToken(token)} reason={reason} wasDirect={room.IsDirect} sentPunches={Interlocked.Read(ref room.SentPunches)}");
        room.Close();
    }

    /// <summary>
    /// Binds the session's P2P authentication once the viewer is authenticated: auth v3 with the
    /// 32-byte K_p2p_auth, auth v2 without a key (token-bound legacy punches). Candidates that
    /// arrived earlier are punched now.
    /// </summary>
    public void BindSessionAuth(string token, int authVer, byte[] kP2p)
    {
        var room = Find(token);
        if (room == null) return;
        List<P2PRemoteCandidate> deferred;
        lock (room.Sync)
        {
            if (room.Closed) return;
            if (authVer >= 3)
            {
                // A key of the wrong length is ignored. AuthVersion stays 0, so candidates keep
                // being deferred.
                if (kP2p.Length != 32) return;
                room.Tracker?.Dispose();
                // The previous key is zeroed before it is replaced, matching Close.
                if (room.KP2p != null) CryptographicOperations.ZeroMemory(room.KP2p);
                room.KP2p = (byte[])kP2p.Clone();
                room.ContextId = P2PAuthV3.ComputeRelayContextId(token);
                room.Tracker = new P2PReturnRoutabilityTracker(P2PSenderRole.Host, room.ContextId, room.KP2p);
            }
            room.AuthVersion = authVer;
            // The deferred list is copied and cleared under the lock. The candidates are launched
            // after it is released.
            deferred = new List<P2PRemoteCandidate>(room.Deferred);
            room.Deferred.Clear();
        }
        HostLog.Info($"[P2P] Auth v{authVer} bound token={ShortToken(token)} deferredCandidates={deferred.Count}");
        foreach (var cand in deferred)
            LaunchCandidate(room, cand);
    }

    public void HandleRemoteCandidate(string token, string host, int port, bool isReflexive)
    {
        var room = Find(token);
        if (room == null || port is <= 0 or > 65535 || string.IsNullOrWhiteSpace(host)) return;
        string cleanHost = P2PAddressClassifier.StripZoneAndBrackets(host);
        if (!IPAddress.TryParse(cleanHost, out _))
        {
            // Hostnames are resolved off-thread and re-enter as the first usable literal.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Only the first resolved address with a positive tier is used, and it
                    // re-enters as a literal. A failed lookup silently drops the candidate.
                    foreach (var resolved in await Dns.GetHostAddressesAsync(cleanHost).ConfigureAwait(false))
                    {
                        if (P2PAddressClassifier.ClassifyPeerTier(resolved, isReflexive) > 0)
                        {
                            HandleRemoteCandidate(token, P2PAddressClassifier.FormatCleanAddress(resolved), port, isReflexive);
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

        int tier = P2PAddressClassifier.ClassifyPeerTier(cleanHost, isReflexive);
        HostLog.Info($"[P2P] Received peerCandidate token={ShortToken(token)} endpoint={cleanHost}:{port} isReflexive={isReflexive} tier={tier}");
        if (tier <= 0) return;
        var cand = new P2PRemoteCandidate(cleanHost, port, isReflexive, tier);
        lock (room.Sync)
        {
            if (room.Closed) return;
            if (room.AuthVersion == 0)
            {
                // Nothing can be punched before the session key exists; BindSessionAuth replays these.
                if (room.Deferred.Count < MaxDeferredCandidates && !room.Deferred.Any(c => c.Port == port && c.Host == cleanHost))
                    room.Deferred.Add(cand);
                return;
            }
        }
        LaunchCandidate(room, cand);
    }

    /// <summary>Sends one media or fast-control datagram on the validated direct path; false means use the relay.</summary>
    public bool TrySendDirectDatagram(string token, byte[] datagram)
    {
        var room = Find(token);
        if (room == null) return false;
        Socket? sock;
        IPEndPoint? ep;
        lock (room.Sync)
        {
            if (room.Closed || !room.IsDirect) return false;
            // The socket and endpoint are read together under the lock; the send happens outside
            // it.
            sock = room.ActiveSocket;
            ep = room.ActiveEndPoint;
        }
        return sock != null && ep != null && TrySend(sock, datagram, ep);
    }

    /// <summary>
    /// Moves a WAN direct path (tier below 4) back to the relay for <paramref name="seconds"/>,
    /// e.g. after sustained loss. LAN paths are kept. The validated endpoint is remembered, so its
    /// keep-alives promote it again once the period is over.
    /// </summary>
    public void DemoteWanToRelay(string token, int seconds, string reason)
    {
        var room = Find(token);
        if (room == null) return;
        bool dropped = false;
        lock (room.Sync)
        {
            if (room.Closed) return;
            // For example, seconds = 30 gives now + 30000. With 0 or a negative value the period
            // is already over, so the next validated packet can re-promote.
            room.DemotedUntilMs = Environment.TickCount64 + Math.Max(0, seconds) * 1000L;
            // Tier 4 and above are LAN paths and survive the demotion.
            if (room.IsDirect && room.ActiveTier < 4)
            {
                room.ClearActiveLocked();
                dropped = true;
            }
        }
        HostLog.Warn($"[P2P] WAN direct UDP demoted to relay for {seconds}s token={ShortToken(token)} reason={reason} dropped={dropped}");
        if (dropped)
            NotifyPath(room, false, room.RelayLabel, 0, null);
    }

    public void Dispose()
    {
        List<Room> rooms;
        lock (_roomsLock)
        {
            if (_disposed) return;
            _disposed = true;
            rooms = _rooms.Values.ToList();
            _rooms.Clear();
        }
        foreach (var room in rooms)
            room.Close();
    }

    private Room? Find(string token)
    {
        // A closed room is treated as absent even in the moment before CloseRoom removes it.
        lock (_roomsLock) return _rooms.TryGetValue(token, out var room) && !room.Closed ? room : null;
    }

    private void LaunchCandidate(Room room, P2PRemoteCandidate cand)
    {
        if (!IPAddress.TryParse(cand.Host, out var addr)) return;
        var dest = new IPEndPoint(addr, cand.Port);
        bool spray = false;
        lock (room.Sync)
        {
            if (room.Closed) return;
            // A candidate no better than the active path is never punched. SeenCandidates keeps
            // each host:port to one schedule.
            if (room.IsDirect && cand.Tier <= room.ActiveTier) return;
            if (!room.SeenCandidates.Add($"{cand.Host}:{cand.Port}")) return;
            if (cand.IsReflexive && P2PAddressClassifier.IsPublicRoutableIPv4(addr))
            {
                if (!room.PeerReflexivePorts.TryGetValue(cand.Host, out var ports))
                    room.PeerReflexivePorts[cand.Host] = ports = new HashSet<int>();
                ports.Add(cand.Port);
                // Only the first public reflexive candidate schedules the symmetric-NAT spray.
                spray = !room.SprayScheduled;
                room.SprayScheduled = true;
            }
        }
        var ct = room.Ct;
        _ = RunPunchScheduleAsync(room, dest, cand.Tier, ct);
        if (spray)
            _ = RunSymmetricSprayAsync(room, cand.Host, dest, ct);
    }

    private async Task RunPunchScheduleAsync(Room room, IPEndPoint dest, int tier, CancellationToken ct)
    {
        // The socket is chosen by address family. An IPv6 candidate is not punched when no IPv6
        // socket was bound.
        var sock = dest.AddressFamily == AddressFamily.InterNetworkV6 ? room.Socket6 : room.Socket4;
        if (sock == null) return;
        int prev = 0;
        foreach (int offset in PunchScheduleMs)
        {
            // Offsets in PunchScheduleMs are absolute, so each wait is the gap to the previous
            // one: 0, 35, 75, 130, 240, 420 and 600 ms. This relies on the table being ascending,
            // because a negative delay other than -1 throws.
            try { await Task.Delay(offset - prev, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            prev = offset;
            lock (room.Sync)
            {
                // A punch stops once a path of this tier or better carries the session.
                if (room.Closed || (room.IsDirect && room.ActiveTier >= tier)) return;
            }
            var punch = BuildPunch(room, dest);
            if (punch == null) return;
            TrySend(sock, punch, dest);
            Interlocked.Increment(ref room.SentPunches);
            if (offset == 0)
                HostLog.Info($"[P2P] Punching {P2PAddressClassifier.LinkLabel(dest.Address, tier)} (tier={tier}) -> {dest} token={ShortToken(room.Token)} auth=v{room.AuthVersion}");
        }
    }

    /// <summary>
    /// For a viewer behind a public (possibly symmetric) NAT: punch the ports its NAT is likely to
    /// map next, then a birthday-paradox spray of random ports, all from the primary socket.
    /// </summary>
    private async Task RunSymmetricSprayAsync(Room room, string peerHost, IPEndPoint peer, CancellationToken ct)
    {
        try { await Task.Delay(SymmetricSprayDelayMs, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        List<int> observed;
        int? delta;
        lock (room.Sync)
        {
            // The spray starts 550 ms after the first public reflexive candidate, and only if the
            // session is still on the relay.
            if (room.Closed || room.IsDirect || room.Socket4 == null) return;
            observed = room.PeerReflexivePorts.TryGetValue(peerHost, out var ports) ? ports.ToList() : new List<int>();
            delta = room.LocalPortDelta;
        }
        var predicted = SymmetricNatTraversal.ComputePredictedSymmetricPorts(peer.Port, observed, delta);
        // Random ports exclude the predicted ones and the observed port, which already have their
        // own punch schedule.
        var random = SymmetricNatTraversal.GenerateBirthdayRandomPorts(BirthdayRandomPortCount, new HashSet<int>(predicted) { peer.Port });
        HostLog.Info($"[P2P] Symmetric-NAT spray -> {peerHost} ({predicted.Count} predicted + {random.Count} random ports) token={ShortToken(room.Token)} localNat={room.LocalNat}");
        var targets = predicted.Concat(random).ToList();
        for (int i = 0; i < targets.Count; i++)
        {
            // 320 random ports plus the predicted ones go out 32 at a time with 12 ms between
            // chunks. For example, 352 targets give 11 chunks and about 120 ms of pauses. Closed
            // or direct is rechecked only at chunk boundaries.
            if (i > 0 && i % BirthdayChunkSize == 0)
            {
                try { await Task.Delay(BirthdayChunkIntervalMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                lock (room.Sync)
                {
                    if (room.Closed || room.IsDirect) return;
                }
            }
            var dest = new IPEndPoint(peer.Address, targets[i]);
            var punch = BuildPunch(room, dest);
            if (punch == null || room.Socket4 is not { } sock) return;
            TrySend(sock, punch, dest);
            Interlocked.Increment(ref room.SentPunches);
        }
    }

    private static byte[]? BuildPunch(Room room, IPEndPoint dest)
    {
        lock (room.Sync)
        {
            if (room.Closed) return null;
            if (room.Tracker != null)
                return room.Tracker.BuildPunchForEndpoint(P2PReturnRoutabilityTracker.NormalizeEndpointKey(dest));
            // An auth v2 session uses the token-bound punch. With no auth bound yet this returns
            // null, which ends the caller's schedule or spray.
            return room.AuthVersion > 0 ? P2PPunchCodec.BuildPunch(room.Token) : null;
        }
    }

    private async Task AdvertiseLocalCandidatesAsync(Room room, string phase)
    {
        var list = new List<(string Host, int Port, bool Reflexive)>();
        lock (room.Sync)
        {
            if (room.Closed) return;
            int p4 = PortOf(room.Socket4), p6 = PortOf(room.Socket6);
            if (p4 > 0) list.AddRange(room.LanIPv4s.Select(ip => (ip, p4, false)));
            if (p6 > 0) list.AddRange(room.GlobalIPv6s.Select(ip => (ip, p6, false)));
            if (room.ReflexiveHost != null) list.Add((room.ReflexiveHost, room.ReflexivePort, true));
        }
        foreach (var (host, port, reflexive) in list)
        {
            lock (room.Sync)
            {
                // Advertising stops once a LAN path is up; nothing better can come of it.
                if (room.Closed || (room.IsDirect && room.ActiveTier >= 4)) return;
            }
            await SendCandidateAsync(room, host, port, reflexive, phase).ConfigureAwait(false);
        }
    }

    private async Task SendCandidateAsync(Room room, string host, int port, bool reflexive, string phase)
    {
        try
        {
            HostLog.Info($"[P2P] Sending peerCandidate ({phase}) token={ShortToken(room.Token)} endpoint={host}:{port} isReflexive={reflexive}");
            await _sendLocalCandidateAsync(room.Token, host, port, reflexive).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            HostLog.Warn($"[P2P] Failed to send peerCandidate {host}:{port}: {ex.Message}");
        }
    }

    /// <summary>STUN binding request plus SSRP probe to the relay's UDP port, retried once after 180 ms.</summary>
    private async Task RunReflexiveDiscoveryAsync(Room room, Socket sock, CancellationToken ct)
    {
        var relayAddr = await ResolveIPv4Async(room.RelayHost).ConfigureAwait(false);
        if (relayAddr == null)
        {
            HostLog.Warn($"[P2P] Reflexive discovery skipped: cannot resolve relay host \"{room.RelayHost}\"");
            return;
        }
        var relayEp = new IPEndPoint(relayAddr, _relayUdpPort);
        // The transaction id is stored before sending so HandleStunResponse can match the reply.
        // The second attempt, 180 ms later, is skipped once a reflexive mapping is known.
        var stun = StunCodec.BuildBindingRequest(out var txId, room.Token);
        lock (room.Sync) room.StunTxId = txId;
        var ssrp = P2PPunchCodec.BuildSsrpReflexiveProbe(room.Token);
        for (int attempt = 0; attempt < 2; attempt++)
        {
            if (attempt > 0)
            {
                try { await Task.Delay(StunRetryDelayMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                lock (room.Sync)
                {
                    if (room.Closed || room.ReflexiveHost != null) return;
                }
            }
            TrySend(sock, stun, relayEp);
            TrySend(sock, ssrp, relayEp);
        }
    }

    /// <summary>Binding requests to two public STUN servers from the same socket, to classify the host's NAT.</summary>
    private async Task RunSecondaryStunProbesAsync(Room room, Socket sock, CancellationToken ct)
    {
        var targets = new List<IPEndPoint>(2);
        foreach (var (host, port) in SymmetricNatTraversal.DefaultSecondaryStunServers)
        {
            if (ct.IsCancellationRequested || targets.Count >= 2) break;
            var addr = await ResolveIPv4Async(host).ConfigureAwait(false);
            // Only addresses the classifier puts in tier 2 are probed, and at most two of them.
            if (addr != null && P2PAddressClassifier.ClassifyPeerTier(addr) == 2)
                targets.Add(new IPEndPoint(addr, port));
        }
        if (targets.Count == 0) return;
        // Both servers get the same request and transaction id. That id is kept apart from the
        // relay's, which tells a secondary mapping from the primary one.
        var request = StunCodec.BuildBindingRequest(out var txId);
        lock (room.Sync)
        {
            if (room.Closed) return;
            room.SecondaryStunTxId = txId;
        }
        foreach (var ep in targets)
            TrySend(sock, request, ep);
    }

    /// <summary>At +10 s, still on the relay: advertise the candidates again (the reflexive one may be new).</summary>
    private async Task RunRefreshAsync(Room room, CancellationToken ct)
    {
        try { await Task.Delay(RefreshDelayMs, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        lock (room.Sync)
        {
            if (room.Closed || room.IsDirect) return;
        }
        HostLog.Info($"[P2P] Still on relay at +10s token={ShortToken(room.Token)} sentPunches={Interlocked.Read(ref room.SentPunches)} inboundUdp={Interlocked.Read(ref room.InboundPackets)}");
        await AdvertiseLocalCandidatesAsync(room, "+10s refresh").ConfigureAwait(false);
    }

    private async Task ReceiveLoopAsync(Room room, Socket sock, CancellationToken ct)
    {
        // 64 KiB covers the largest UDP datagram. The buffer is returned in finally on every exit
        // path.
        var buffer = ArrayPool<byte>.Shared.Rent(65536);
        EndPoint any = sock.AddressFamily == AddressFamily.InterNetworkV6 ? new IPEndPoint(IPAddress.IPv6Any, 0) : new IPEndPoint(IPAddress.Any, 0);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                SocketReceiveFromResult result;
                try
                {
                    result = await sock.ReceiveFromAsync(buffer.AsMemory(), SocketFlags.None, any, ct).ConfigureAwait(false);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    continue;
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex) when (ex is ObjectDisposedException or OperationCanceledException)
                {
                    return;
                }
                if (result.ReceivedBytes <= 0 || result.RemoteEndPoint is not IPEndPoint src) continue;
                try
                {
                    HandleDatagram(room, sock, src, buffer.AsSpan(0, result.ReceivedBytes));
                }
                catch (Exception ex)
                {
                    HostLog.Warn($"[P2P] Datagram handling failed token={ShortToken(room.Token)}: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            HostLog.Warn($"[P2P] Receive loop ended token={ShortToken(room.Token)}: {ex.Message}");
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private void HandleDatagram(Room room, Socket sock, IPEndPoint src, ReadOnlySpan<byte> data)
    {
        // STUN binding success responses only come back on the IPv4 socket.
        if (data.Length >= 20 && data[0] == 0x01 && data[1] == 0x01 && sock.AddressFamily == AddressFamily.InterNetwork)
        {
            HandleStunResponse(room, src, data);
            return;
        }

        Interlocked.Increment(ref room.InboundPackets);
        // The address is normalised before building the key so it matches the keys the tracker
        // stored when punching.
        src = new IPEndPoint(P2PReturnRoutabilityTracker.NormalizeIp(src.Address), src.Port);
        string key = P2PReturnRoutabilityTracker.NormalizeEndpointKey(src);
        int tier = P2PAddressClassifier.ClassifyPeerTier(src.Address);

        if (P2PAuthV3.IsSspvPacket(data))
        {
            P2PIncomingAction action;
            lock (room.Sync)
            {
                // SSPV is ignored until auth v3 binds a tracker, and from sources whose tier is
                // not positive.
                if (room.Closed || room.Tracker == null || tier <= 0) return;
                if (!room.Tracker.HandleIncomingPacket(key, data, out action)) return;
            }
            if (action.ReplyAck != null) TrySend(sock, action.ReplyAck, src);
            if (action.ReverseChallengePunch != null)
            {
                TrySend(sock, action.ReverseChallengePunch, src);
                Interlocked.Increment(ref room.SentPunches);
            }
            if (action.Kind == P2PIncomingActionKind.PunchAckValidated)
                Promote(room, sock, src, tier, "SSPV-PUNCH_ACK");
            else if (action.IsFromValidatedEndpoint)
                NoteValidatedActivity(room, sock, src, tier);
            return;
        }

        // Legacy token-bound punches are honoured only for auth v1 and v2; a v3 session drops them
        // here. A Punch is only answered. Only a PunchAck to one of our own punches proves return
        // routability and promotes.
        if (room.AuthVersion is > 0 and < 3 && P2PPunchCodec.TryParse(data, room.Token, out var kind))
        {
            switch (kind)
            {
                case P2PPunchKind.Punch:
                    TrySend(sock, P2PPunchCodec.BuildPunchAck(room.Token), src);
                    break;
                case P2PPunchKind.PunchAck:
                    lock (room.Sync) room.LegacyValidated.Add(key);
                    Promote(room, sock, src, tier, "SSPUNCH-ACK");
                    break;
                case P2PPunchKind.KeepAlive:
                    TrySend(sock, P2PPunchCodec.BuildKeepAliveAck(room.Token), src);
                    NoteValidatedActivity(room, sock, src, tier);
                    break;
                case P2PPunchKind.KeepAliveAck:
                    NoteValidatedActivity(room, sock, src, tier);
                    break;
            }
            return;
        }

        // A fast-control datagram needs at least 30 bytes and a media datagram at least 20.
        // Anything else that is not a punch is dropped.
        bool isFastControl = data.Length >= 30 && data[0] == (byte)'S' && data[1] == (byte)'C';
        bool isMedia = data.Length >= 20 && data[0] == (byte)'S' && data[1] == (byte)'S';
        if (!isFastControl && !isMedia) return;
        lock (room.Sync)
        {
            // Nothing is passed to the session before auth is bound.
            if (room.Closed || room.AuthVersion == 0) return;
        }
        // Both carry the session's own encryption, which their handlers check. Only a datagram from
        // an endpoint that proved return routability counts as path activity.
        NoteValidatedActivity(room, sock, src, tier);
        // The receive buffer is pooled and the next receive reuses it, so handlers get their own
        // copy.
        var copy = data.ToArray();
        try
        {
            if (isFastControl)
                _onFastControlDatagram(room.Token, copy, reply => TrySend(sock, reply, src));
            else
                _onReverseMedia(room.Token, copy);
        }
        catch (Exception ex)
        {
            HostLog.Warn($"[P2P] {(isFastControl ? "Fast-control" : "Reverse-media")} handler error: {ex.Message}");
        }
    }

    private void HandleStunResponse(Room room, IPEndPoint src, ReadOnlySpan<byte> data)
    {
        byte[]? primaryTx, secondaryTx;
        lock (room.Sync)
        {
            primaryTx = room.StunTxId;
            secondaryTx = room.SecondaryStunTxId;
        }
        string host = string.Empty;
        int port = 0;
        bool primary = primaryTx != null && StunCodec.TryParseBindingResponse(data, primaryTx, out host, out port);
        // The secondary transaction is tried only when the primary one does not match, so host and
        // port always come from the response that matched.
        bool secondary = !primary && secondaryTx != null && StunCodec.TryParseBindingResponse(data, secondaryTx, out host, out port);
        if (!primary && !secondary) return;

        bool announce;
        LocalNatType nat;
        lock (room.Sync)
        {
            if (room.Closed) return;
            // Only a changed primary mapping is sent to the viewer. A repeated response, or a
            // secondary one, only updates the NAT classification.
            announce = primary && (room.ReflexiveHost != host || room.ReflexivePort != port);
            if (primary) { room.ReflexiveHost = host; room.ReflexivePort = port; }
            else { room.SecondaryHost = host; room.SecondaryPort = port; }
            (nat, room.LocalPortDelta) = SymmetricNatTraversal.ClassifyLocalNat(room.LanIPv4s,
                room.ReflexiveHost ?? string.Empty, room.ReflexivePort, room.SecondaryHost ?? string.Empty, room.SecondaryPort);
            room.LocalNat = nat;
        }
        HostLog.Info($"[P2P] STUN {(primary ? "reflexive" : "secondary")} mapping {host}:{port} from={src} localNat={nat} token={ShortToken(room.Token)}");
        if (announce)
            _ = SendCandidateAsync(room, host, port, true, "stun-reflexive");
    }

    /// <summary>
    /// Inbound traffic from an endpoint that proved return routability keeps the path alive; after
    /// a WAN demotion has run out it also promotes the endpoint again.
    /// </summary>
    private void NoteValidatedActivity(Room room, Socket sock, IPEndPoint src, int tier)
    {
        string key = P2PReturnRoutabilityTracker.NormalizeEndpointKey(src);
        bool repromote = false;
        lock (room.Sync)
        {
            if (room.Closed) return;
            // With a tracker (auth v3) only the tracker decides. LegacyValidated is consulted only
            // when no tracker exists.
            bool validated = room.Tracker?.IsValidated(key) ?? room.LegacyValidated.Contains(key);
            if (!validated) return;
            if (room.IsDirect)
            {
                // Only traffic from the active endpoint refreshes the silence clock. Other
                // validated endpoints cannot keep a path alive.
                if (room.ActiveEndPoint != null && room.ActiveEndPoint.Equals(src))
                    room.LastInboundMs = Environment.TickCount64;
                return;
            }
            // A DemotedUntilMs of 0 means no demotion is pending. Re-promotion happens only while
            // on the relay and only after the demotion period has run out; Promote resets the
            // field to 0.
            repromote = room.DemotedUntilMs != 0 && Environment.TickCount64 >= room.DemotedUntilMs;
        }
        if (repromote)
            Promote(room, sock, src, tier, "demotionExpired");
    }

    private void Promote(Room room, Socket sock, IPEndPoint src, int tier, string trigger)
    {
        if (tier <= 0) return;
        bool startWatchdog;
        lock (room.Sync)
        {
            if (room.Closed) return;
            long now = Environment.TickCount64;
            // During a demotion only WAN tiers (below 4) are refused; a LAN endpoint may still
            // promote.
            if (tier < 4 && now < room.DemotedUntilMs) return;
            // An endpoint of no better tier never displaces a working path; it only refreshes it.
            if (room.IsDirect && tier <= room.ActiveTier)
            {
                // A repeat from the active endpoint only refreshes the silence clock.
                if (src.Equals(room.ActiveEndPoint)) room.LastInboundMs = now;
                return;
            }
            room.IsDirect = true;
            room.ActiveSocket = sock;
            room.ActiveEndPoint = src;
            room.ActiveTier = tier;
            room.LastInboundMs = now;
            room.DemotedUntilMs = 0;
            // At most one watchdog per room. The flag is cleared only when the watchdog itself
            // exits, under the same lock.
            startWatchdog = !room.WatchdogRunning;
            room.WatchdogRunning = true;
        }
        string label = P2PAddressClassifier.LinkLabel(src.Address, tier);
        HostLog.Info($"[P2P] Upgraded to directUDP ({label}) peer={room.PeerId} remote={src} tier={tier} trigger={trigger} sentPunches={Interlocked.Read(ref room.SentPunches)}");
        if (startWatchdog)
            _ = RunSilenceWatchdogAsync(room, room.Ct);
        // The path callback runs after the lock is released; its exceptions are logged and never
        // reach the receive loop.
        NotifyPath(room, true, label, tier, src);
    }

    /// <summary>
    /// Falls back to the relay when the direct path goes silent. The tracker is rebuilt so every
    /// endpoint must prove itself again; the viewer's new candidates restart punching.
    /// </summary>
    private async Task RunSilenceWatchdogAsync(Room room, CancellationToken ct)
    {
        while (true)
        {
            try { await Task.Delay(WatchdogIntervalMs, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            long silent;
            lock (room.Sync)
            {
                if (room.Closed) return;
                if (!room.IsDirect)
                {
                    room.WatchdogRunning = false;
                    return;
                }
                silent = Environment.TickCount64 - room.LastInboundMs;
                // The check runs once a second against a 5000 ms limit, so fallback comes 5 to 6 s
                // after the last inbound datagram. The continue leaves the lock before the next
                // delay.
                if (silent <= SilenceTimeoutMs) continue;
                room.ClearActiveLocked();
                room.WatchdogRunning = false;
                // Clearing these lets the same candidates be launched again and the spray be
                // scheduled again. The fresh tracker below forces every endpoint to prove return
                // routability anew.
                room.SeenCandidates.Clear();
                room.LegacyValidated.Clear();
                room.SprayScheduled = false;
                if (room.Tracker != null && room.KP2p != null && room.ContextId != null)
                {
                    room.Tracker.Dispose();
                    room.Tracker = new P2PReturnRoutabilityTracker(P2PSenderRole.Host, room.ContextId, room.KP2p);
                }
            }
            HostLog.Warn($"[P2P] Direct UDP silent for {silent}ms token={ShortToken(room.Token)}; falling back to relay");
            NotifyPath(room, false, room.RelayLabel, 0, null);
            return;
        }
    }

    private void NotifyPath(Room room, bool direct, string label, int tier, IPEndPoint? ep)
    {
        try
        {
            _onTransportPathChanged(room.Token, direct, label, tier, ep);
        }
        catch (Exception ex)
        {
            HostLog.Warn($"[P2P] OnTransportPathChanged handler error: {ex.Message}");
        }
    }

    /// <summary>
    /// RFC1918 IPv4 and global IPv6 addresses of the up, non-loopback interfaces, physical adapters
    /// first; loopback is added when the relay itself is on loopback (single-machine setups).
    /// </summary>
    private static List<string> DiscoverLocalAddresses(string relayHost, out List<string> globalIPv6)
    {
        var lan4 = new List<string>();
        var gua6 = new List<string>();
        try
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .OrderBy(n => P2PAddressClassifier.IsVirtualOrTunnelAdapterName(n.Name, n.Description));
            foreach (var nic in interfaces)
            {
                IPInterfaceProperties props;
                try { props = nic.GetIPProperties(); }
                catch { continue; }
                foreach (var entry in props.UnicastAddresses)
                {
                    var addr = entry.Address;
                    string text = P2PAddressClassifier.FormatCleanAddress(addr);
                    // Each address lands in at most one list. IPv4 LAN addresses are uncapped,
                    // while global IPv6 stops at six.
                    if (P2PAddressClassifier.IsRfc1918LanIPv4(addr) && !lan4.Contains(text))
                        lan4.Add(text);
                    else if (P2PAddressClassifier.IsGlobalUnicastIPv6(addr) && gua6.Count < 6 && !gua6.Contains(text))
                        gua6.Add(text);
                }
            }
        }
        catch (Exception ex)
        {
            HostLog.Warn("[P2P] NetworkInterface enumeration failed: " + ex.Message);
        }
        // On a single machine the relay is on loopback, and so is the viewer's route to the host.
        if (IsLoopbackHost(relayHost) && !lan4.Contains("127.0.0.1"))
            lan4.Add("127.0.0.1");
        globalIPv6 = gua6;
        return lan4;
    }

    private static Socket? CreateSocket(AddressFamily family)
    {
        Socket? sock = null;
        try
        {
            sock = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
            if (family == AddressFamily.InterNetworkV6)
                sock.DualMode = false;
            if (OperatingSystem.IsWindows())
            {
                // Without this an ICMP port-unreachable from a stale candidate fails the next receive.
                try { sock.IOControl(SIO_UDP_CONNRESET, new byte[4], null); } catch { }
            }
            // The larger buffers are best-effort; a refusal still leaves a usable socket.
            try { sock.ReceiveBufferSize = 2 * 1024 * 1024; sock.SendBufferSize = 2 * 1024 * 1024; } catch { }
            // Port 0 takes an ephemeral port, which is advertised with each local address.
            sock.Bind(new IPEndPoint(family == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
            return sock;
        }
        catch (Exception ex)
        {
            HostLog.Warn($"[P2P] UDP socket ({family}) failed: {ex.Message}");
            sock?.Dispose();
            return null;
        }
    }

    private static async Task<IPAddress?> ResolveIPv4Async(string host)
    {
        string clean = P2PAddressClassifier.StripZoneAndBrackets(host);
        if (IPAddress.TryParse(clean, out var literal))
            return literal.AddressFamily == AddressFamily.InterNetwork ? literal : null;
        try
        {
            return (await Dns.GetHostAddressesAsync(clean).ConfigureAwait(false))
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !P2PAddressClassifier.IsSyntheticOrLinkLocalIPv4(a));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Send errors are swallowed; punches and probes are best-effort, and only
    /// TrySendDirectDatagram looks at the result.
    /// </summary>
    private static bool TrySend(Socket sock, byte[] data, IPEndPoint ep)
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

    private static bool IsLoopbackHost(string host) =>
        host is "127.0.0.1" or "::1" || host.Equals("localhost", StringComparison.OrdinalIgnoreCase);

    private static int PortOf(Socket? sock) => (sock?.LocalEndPoint as IPEndPoint)?.Port ?? 0;

    /// <summary>State of one relay session's direct-UDP attempt. Guarded by <see cref="Sync"/>.</summary>
    private sealed class Room
    {
        public readonly object Sync = new();
        public readonly string Token;
        public readonly string PeerId;
        public readonly string RelayHost;
        public readonly string RelayLabel;
        public readonly CancellationTokenSource Cts = new();
        /// <summary>Taken once, so it stays readable after Close disposes the source.</summary>
        public readonly CancellationToken Ct;
        public Socket? Socket4;
        public Socket? Socket6;
        public List<string> LanIPv4s = new();
        public List<string> GlobalIPv6s = new();

        public int AuthVersion;
        public byte[]? KP2p;
        public byte[]? ContextId;
        public P2PReturnRoutabilityTracker? Tracker;
        public readonly HashSet<string> LegacyValidated = new(StringComparer.Ordinal);
        public readonly List<P2PRemoteCandidate> Deferred = new();
        public readonly HashSet<string> SeenCandidates = new(StringComparer.Ordinal);
        public readonly Dictionary<string, HashSet<int>> PeerReflexivePorts = new(StringComparer.Ordinal);
        public bool SprayScheduled;

        public byte[]? StunTxId;
        public byte[]? SecondaryStunTxId;
        public string? ReflexiveHost;
        public int ReflexivePort;
        public string? SecondaryHost;
        public int SecondaryPort;
        public LocalNatType LocalNat = LocalNatType.Unknown;
        public int? LocalPortDelta;

        public bool IsDirect;
        public Socket? ActiveSocket;
        public IPEndPoint? ActiveEndPoint;
        public int ActiveTier;
        public long LastInboundMs;
        public long DemotedUntilMs;
        public bool WatchdogRunning;
        public bool Closed;
        public long SentPunches;
        public long InboundPackets;

        public Room(string token, string peerId, string relayHost, string relayLabel)
        {
            Token = token;
            PeerId = peerId;
            RelayHost = relayHost;
            RelayLabel = relayLabel;
            Ct = Cts.Token;
        }

        public void ClearActiveLocked()
        {
            IsDirect = false;
            ActiveSocket = null;
            ActiveEndPoint = null;
            ActiveTier = 0;
        }

        public void Close()
        {
            lock (Sync)
            {
                // Close is idempotent. State is cleared and the key zeroed under the lock, so
                // later lock holders see Closed.
                if (Closed) return;
                Closed = true;
                ClearActiveLocked();
                Tracker?.Dispose();
                Tracker = null;
                if (KP2p != null) CryptographicOperations.ZeroMemory(KP2p);
                KP2p = null;
            }
            // Cancel stops the delays and receives; disposing the sockets ends any receive still
            // pending. The source is disposed last, after Ct was taken at construction.
            try { Cts.Cancel(); } catch { }
            Socket4?.Dispose();
            Socket6?.Dispose();
            Cts.Dispose();
        }
    }
}
