/*
 * Tracks whether a controller session runs over the relay or over a direct UDP path, and decides
 * when to promote to direct UDP and when to fall back. Remote candidates are classified into tiers
 * and held until the auth key is bound, then released at most once per host:port in each
 * generation. Authenticated datagrams pass through a return-routability tracker, and a validated
 * punch acknowledgement promotes the path when its tier beats the active one. A periodic tick
 * builds keep-alives and drops back to relay after a silence timeout, which bumps the generation
 * and clears the per-generation sets. All mutable state sits behind one lock, and the stored key
 * copy is zeroed when it is replaced and on dispose.
 */
using System.Security.Cryptography;

namespace ValroVio.Protocol;

/// <summary>
/// Result of offering a remote candidate endpoint to the controller state machine.
/// </summary>
public readonly record struct P2PCandidateEnqueueResult(
    P2PCandidateEnqueueKind Kind,
    P2PRemoteCandidate Candidate);

/// <summary>
/// Result of feeding one inbound SSPV datagram into the controller state machine.
/// </summary>
public readonly record struct P2PAuthPacketOutcome(
    bool Accepted,
    P2PIncomingAction AuthAction,
    bool Promoted,
    bool ChannelChanged,
    string? ChannelLabel,
    int ActiveTier,
    bool RejectedSlowOverlay);

/// <summary>
/// Result of one UI/IO maintenance tick.
/// </summary>
public readonly record struct P2PKeepAliveTickResult(
    bool ShouldSendKeepAlive,
    byte[]? KeepAlivePacket,
    bool TimedOutToRelay,
    long SilentMs,
    string ChannelLabel);

/// <summary>
/// Client (Controller) side of the relay auth handshake and P2P promotion state machine.
/// 
/// CALLER CONTRACT:
///   - Call <see cref="BindV3Auth"/> with the 32-byte K_p2p_auth; candidates offered before that are deferred.
///   - Feed remote candidates through <see cref="HandleRemoteCandidate"/>.
///   - Feed inbound datagrams to <see cref="HandleIncomingAuthPacket"/>.
///   - Periodically invoke <see cref="TickKeepAlive"/> and send the keep-alive when allowed.
///   - On loss call <see cref="ResetGenerationToRelay"/>.
///   - Dispose when session stops.
/// </summary>
public sealed class ClientP2PTransportStateMachine : IDisposable
{
    /// <summary>
    /// Default silence limit for TickKeepAlive; the constructor raises any smaller value to at
    /// least 500 ms.
    /// </summary>
    public const long DefaultSilenceTimeoutMs = 3500;
    /// <summary>
    /// A tier-1 path must measure an RTT strictly below this to be promoted; the constructor clamps
    /// it to at least 1.0 ms.
    /// </summary>
    public const double DefaultOverlayMaxRttMs = 150.0;
    /// <summary>
    /// Cap on candidates held before auth; once it is reached, further ones are dropped but are
    /// still reported as DeferredUntilAuth.
    /// </summary>
    public const int MaxDeferredCandidates = 32;

    public const string DirectLanChannelLabel = "P2P 直连（局域网）";
    public const string DirectPublicChannelLabel = "P2P 直连（公网）";
    public const string RelayTlsChannelLabel = "加密中继 (TLS)";

    /// <summary>
    /// The same array instance is returned on every matching call to
    /// GetFastControlRedundantDelaysMs.
    /// </summary>
    private static readonly int[] DiscreteInputRedundantDelaysMs = new[] { 2, 7 };
    private static readonly int[] SessionClosedRedundantDelaysMs = new[] { 3, 10 };

    private readonly object _lock = new();
    private readonly List<P2PRemoteCandidate> _deferredCandidates = new();
    /// <summary>
    /// Host:port keys already released for punching in the current generation; a fallback clears
    /// them so the same candidates can be retried.
    /// </summary>
    private readonly HashSet<string> _seenCandidateKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Tier-1 endpoints rejected for a missing or too-high RTT; their packets are refused until a
    /// fallback clears this set.
    /// </summary>
    private readonly HashSet<string> _rejectedOverlayKeys = new(StringComparer.Ordinal);
    private readonly long _silenceTimeoutMs;
    private readonly double _overlayMaxRttMs;
    private readonly string _sessionToken;
    private readonly string _relayChannelLabel;

    private bool _disposed;
    private bool _authBound;
    /// <summary>
    /// Private copy of the auth key, zeroed before it is replaced on rebind and on dispose.
    /// </summary>
    private byte[]? _kP2pAuth;
    private byte[]? _contextId;
    private P2PReturnRoutabilityTracker? _tracker;

    private bool _isDirectUdpActive;
    /// <summary>
    /// Zero means relay. A higher tier is preferred, and tier 4 or above stops any further
    /// candidate from being considered.
    /// </summary>
    private int _activeTier;
    private string? _activeEndpointKey;
    private string _channelLabel;
    private long _lastInboundMs;
    /// <summary>
    /// Starts at 1 and rises by one on every fallback, whether from a timeout or from
    /// ResetGenerationToRelay.
    /// </summary>
    private int _generation = 1;

    public ClientP2PTransportStateMachine(
        string sessionToken,
        RelayTransportMode relayMode,
        long silenceTimeoutMs = DefaultSilenceTimeoutMs,
        double overlayMaxRttMs = DefaultOverlayMaxRttMs)
    {
        if (string.IsNullOrWhiteSpace(sessionToken))
            throw new ArgumentException("Session token must be non-empty", nameof(sessionToken));
        _sessionToken = sessionToken;
        _relayChannelLabel = FormatRelayChannelLabel(relayMode);
        _channelLabel = _relayChannelLabel;
        // Example: a silenceTimeoutMs of 200 is stored as 500.
        _silenceTimeoutMs = Math.Max(500, silenceTimeoutMs);
        _overlayMaxRttMs = Math.Max(1.0, overlayMaxRttMs);
    }

    /// <summary>
    /// Any mode not listed falls back to the TLS label.
    /// </summary>
    public static string FormatRelayChannelLabel(RelayTransportMode mode) => mode switch
    {
        RelayTransportMode.Tls or RelayTransportMode.Wss => RelayTlsChannelLabel,
        RelayTransportMode.RawTcp => "加密中继 (TCP)",
        RelayTransportMode.Ws => "加密中继 (WS)",
        _ => RelayTlsChannelLabel,
    };

    /// <summary>
    /// Example: tier 3 gives the public label, and tier 4 or above gives the LAN label.
    /// </summary>
    public static string FormatDirectChannelLabel(int tier) =>
        tier < 4 ? DirectPublicChannelLabel : DirectLanChannelLabel;

    public static bool ShouldUseFastControlUdp(string messageType) => messageType is
        "input" or "ping" or "nack" or "transportFeedback" or "requestKeyframe" or "qos" or "gamepad" or
        "systemCommand" or "sessionClosed";

    /// <summary>
    /// sessionClosed gets resends at 3 and 10 ms, discrete input kinds get 2 and 7 ms, and any
    /// other input kind, null included, gets none.
    /// </summary>
    public static IReadOnlyList<int> GetFastControlRedundantDelaysMs(string messageType, string? inputKind = null)
    {
        if (string.Equals(messageType, "sessionClosed", StringComparison.Ordinal))
            return SessionClosedRedundantDelaysMs;
        if (string.Equals(messageType, "input", StringComparison.Ordinal))
        {
            return inputKind is "keyDown" or "mouseUp" or "penDown" or "keyUp" or "penUp" or "flagsChanged" or "text" or "mouseDown"
                ? DiscreteInputRedundantDelaysMs
                : Array.Empty<int>();
        }
        return Array.Empty<int>();
    }

    /// <summary>
    /// After dispose these report false. ActiveTier has no such check, but Dispose sets it to 0
    /// anyway.
    /// </summary>
    public bool IsAuthBound { get { lock (_lock) return !_disposed && _authBound; } }
    public bool IsDirectUdpActive { get { lock (_lock) return !_disposed && _isDirectUdpActive; } }
    public int ActiveTier { get { lock (_lock) return _activeTier; } }
    public string? ActiveEndpointKey { get { lock (_lock) return _activeEndpointKey; } }
    public string TransportChannelLabel { get { lock (_lock) return _channelLabel; } }
    public string RelayChannelLabel => _relayChannelLabel;
    public int Generation { get { lock (_lock) return _generation; } }
    public int DeferredCandidateCount { get { lock (_lock) return _deferredCandidates.Count; } }

    /// <summary>
    /// Can be called again to rebind: the old tracker is disposed and the old key copy zeroed.
    /// Returns the deferred candidates the caller should now punch.
    /// </summary>
    public List<P2PRemoteCandidate> BindV3Auth(ReadOnlySpan<byte> kP2pAuth32)
    {
        if (kP2pAuth32.Length != 32)
            throw new ArgumentException("K_p2p_auth must be exactly 32 bytes", nameof(kP2pAuth32));

        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _tracker?.Dispose();
            if (_kP2pAuth != null) CryptographicOperations.ZeroMemory(_kP2pAuth);
            _kP2pAuth = kP2pAuth32.ToArray();
            _contextId = P2PAuthV3.ComputeRelayContextId(_sessionToken);
            _tracker = new P2PReturnRoutabilityTracker(P2PSenderRole.Controller, _contextId, _kP2pAuth);
            _authBound = true;

            var toSend = new List<P2PRemoteCandidate>(_deferredCandidates.Count);
            foreach (var c in _deferredCandidates)
            {
                // Direct UDP can only be active here on a rebind; in that case this applies the
                // same tier filtering as HandleRemoteCandidate.
                if (_isDirectUdpActive && _activeTier >= 4) break;
                if (_isDirectUdpActive && c.Tier <= _activeTier) continue;
                var key = $"{c.Host}:{c.Port}";
                // Add returns false for a key already released this generation, so duplicates are
                // skipped.
                if (_seenCandidateKeys.Add(key))
                    toSend.Add(c);
            }
            // The list is emptied even of skipped candidates, so they are never offered again from
            // here.
            _deferredCandidates.Clear();
            return toSend;
        }
    }

    public P2PCandidateEnqueueResult HandleRemoteCandidate(string? host, int port, bool isReflexive)
    {
        // Ports 0 or 65536 and above, and blank hosts, are ignored with a default candidate.
        if (port is <= 0 or > 65535 || string.IsNullOrWhiteSpace(host))
            return new P2PCandidateEnqueueResult(P2PCandidateEnqueueKind.Ignored, default);

        var cleanHost = P2PAddressClassifier.StripZoneAndBrackets(host);
        var tier = P2PAddressClassifier.ClassifyPeerTier(cleanHost, isReflexive);
        // A tier of zero or below marks an address as unusable.
        if (tier <= 0)
            return new P2PCandidateEnqueueResult(P2PCandidateEnqueueKind.Ignored, default);

        var cand = new P2PRemoteCandidate(cleanHost, port, isReflexive, tier);
        lock (_lock)
        {
            if (_disposed)
                return new P2PCandidateEnqueueResult(P2PCandidateEnqueueKind.Ignored, cand);

            if (!_authBound)
            {
                // Before auth, duplicates are checked by host and port within the list itself, and
                // the result reports DeferredUntilAuth even when the candidate was not stored.
                if (_deferredCandidates.Count < MaxDeferredCandidates &&
                    !_deferredCandidates.Any(c => c.Port == port && string.Equals(c.Host, cleanHost, StringComparison.Ordinal)))
                {
                    _deferredCandidates.Add(cand);
                }
                return new P2PCandidateEnqueueResult(P2PCandidateEnqueueKind.DeferredUntilAuth, cand);
            }

            if (_isDirectUdpActive && _activeTier >= 4)
                return new P2PCandidateEnqueueResult(P2PCandidateEnqueueKind.Ignored, cand);
            // Only a strictly higher tier can replace an active path. Example: with tier 2 active,
            // a tier-2 candidate is ignored and a tier-3 one is ready.
            if (_isDirectUdpActive && tier <= _activeTier)
                return new P2PCandidateEnqueueResult(P2PCandidateEnqueueKind.Ignored, cand);

            // This is the same key format as BindV3Auth, so deferred and live candidates share one
            // dedupe set.
            var key = $"{cleanHost}:{port}";
            if (!_seenCandidateKeys.Add(key))
                return new P2PCandidateEnqueueResult(P2PCandidateEnqueueKind.Ignored, cand);

            return new P2PCandidateEnqueueResult(P2PCandidateEnqueueKind.ReadyToPunch, cand);
        }
    }

    /// <summary>
    /// Returns null when the key is blank, auth is unbound, or the instance is disposed.
    /// </summary>
    public byte[]? TryBuildPunchPacket(string endpointKey)
    {
        if (string.IsNullOrWhiteSpace(endpointKey)) return null;
        lock (_lock)
        {
            if (_disposed || !_authBound || _tracker == null) return null;
            return _tracker.BuildPunchForEndpoint(endpointKey);
        }
    }

    public bool IsEndpointValidated(string endpointKey)
    {
        lock (_lock) return !_disposed && _authBound && _tracker != null && _tracker.IsValidated(endpointKey);
    }

    public bool IsOverlayRejected(string endpointKey)
    {
        // There is no disposed check here, but Dispose empties the set, so this returns false
        // afterwards.
        lock (_lock) return _rejectedOverlayKeys.Contains(endpointKey);
    }

    public P2PAuthPacketOutcome HandleIncomingAuthPacket(
        string srcEndpointKey,
        int srcTier,
        ReadOnlySpan<byte> datagram,
        long nowMs,
        double? overlayRttMs = null)
    {
        lock (_lock)
        {
            // The cheap checks run first, and a rejected tier-1 endpoint is refused before the
            // tracker ever sees its packet.
            if (_disposed || !_authBound || _tracker == null || srcTier <= 0)
                return RejectedOutcome();
            if (!P2PAuthV3.IsSspvPacket(datagram))
                return RejectedOutcome();
            if (srcTier == 1 && _rejectedOverlayKeys.Contains(srcEndpointKey))
                return RejectedOutcome();
            if (!_tracker.HandleIncomingPacket(srcEndpointKey, datagram, out var action))
                return RejectedOutcome();

            switch (action.Kind)
            {
                case P2PIncomingActionKind.PunchReceived:
                    return new P2PAuthPacketOutcome(true, action, false, false, _channelLabel, _activeTier, false);

                case P2PIncomingActionKind.PunchAckValidated:
                {
                    if (srcTier == 1)
                    {
                        // Example: with a 150 ms limit, an RTT of 150 is rejected and remembered,
                        // while 149.9 passes. A missing RTT is also rejected.
                        if (overlayRttMs == null || overlayRttMs.Value >= _overlayMaxRttMs)
                        {
                            _rejectedOverlayKeys.Add(srcEndpointKey);
                            return new P2PAuthPacketOutcome(false, action, false, false, _channelLabel, _activeTier, true);
                        }
                    }
                    // A validated ack refreshes the silence clock even when it does not promote
                    // the path.
                    _lastInboundMs = nowMs;
                    if (_isDirectUdpActive && srcTier <= _activeTier)
                        return new P2PAuthPacketOutcome(true, action, false, false, _channelLabel, _activeTier, false);

                    var label = FormatDirectChannelLabel(srcTier);
                    // Example: with tier 2 active on the public label, an ack from tier 5 switches
                    // to the LAN label and reports channelChanged as true.
                    var channelChanged = !_isDirectUdpActive ||
                                        !string.Equals(_channelLabel, label, StringComparison.Ordinal) ||
                                        srcTier != _activeTier;
                    _isDirectUdpActive = true;
                    _activeTier = srcTier;
                    _activeEndpointKey = srcEndpointKey;
                    _channelLabel = label;
                    return new P2PAuthPacketOutcome(true, action, true, channelChanged, _channelLabel, _activeTier, false);
                }

                case P2PIncomingActionKind.KeepaliveReceived:
                case P2PIncomingActionKind.KeepaliveAckReceived:
                    // Keep-alives from endpoints that are not validated are accepted but do not
                    // reset the silence clock.
                    if (action.IsFromValidatedEndpoint) _lastInboundMs = nowMs;
                    return new P2PAuthPacketOutcome(true, action, false, false, _channelLabel, _activeTier, false);

                default:
                    // Any other action is reported as not accepted, with the action passed
                    // through.
                    return new P2PAuthPacketOutcome(false, action, false, false, _channelLabel, _activeTier, false);
            }
        }

        P2PAuthPacketOutcome RejectedOutcome() =>
            new(false, default, false, false, _channelLabel, _activeTier, false);
    }

    /// <summary>
    /// Refreshes the silence clock for traffic from an endpoint the tracker has validated;
    /// otherwise it returns false and leaves the clock untouched.
    /// </summary>
    public bool RecordValidatedInboundActivity(string srcEndpointKey, long nowMs)
    {
        lock (_lock)
        {
            if (_disposed || !_authBound || _tracker == null) return false;
            if (!_tracker.IsValidated(srcEndpointKey)) return false;
            _lastInboundMs = nowMs;
            return true;
        }
    }

    public P2PKeepAliveTickResult TickKeepAlive(long nowMs)
    {
        lock (_lock)
        {
            // On relay, no keep-alive is built and SilentMs is reported as 0.
            if (_disposed || !_isDirectUdpActive)
                return new P2PKeepAliveTickResult(false, null, false, 0, _channelLabel);

            // Example: with the last inbound at 1000, now at 4600 and a 3500 ms limit, silent is
            // 3600, which falls back to relay; exactly 3500 does not. Max stops a clock step
            // backwards from giving a negative value.
            var silent = Math.Max(0, nowMs - _lastInboundMs);
            if (silent > _silenceTimeoutMs)
            {
                FallBackToRelayLocked(nowMs);
                return new P2PKeepAliveTickResult(false, null, true, silent, _channelLabel);
            }

            // If the tracker yields no packet, ShouldSendKeepAlive is false.
            var keepAlive = _tracker?.BuildKeepAlive();
            return new P2PKeepAliveTickResult(keepAlive != null, keepAlive, false, silent, _channelLabel);
        }
    }

    public bool ResetGenerationToRelay(long nowMs)
    {
        lock (_lock)
        {
            if (_disposed) return false;
            // The fallback runs even from relay and still bumps the generation; the return value
            // only says whether direct UDP was active.
            var wasDirect = _isDirectUdpActive;
            FallBackToRelayLocked(nowMs);
            return wasDirect;
        }
    }

    /// <summary>
    /// Caller must hold _lock. Setting _lastInboundMs to now restarts the silence clock. The
    /// deferred list is left as it is.
    /// </summary>
    private void FallBackToRelayLocked(long nowMs)
    {
        _isDirectUdpActive = false;
        _activeTier = 0;
        _activeEndpointKey = null;
        _channelLabel = _relayChannelLabel;
        _generation++;
        _seenCandidateKeys.Clear();
        _rejectedOverlayKeys.Clear();
        _lastInboundMs = nowMs;

        // A new tracker with the same key and context forgets all validated endpoints, so punching
        // must start over; without valid auth material the existing tracker is kept.
        if (_authBound && _kP2pAuth is { Length: 32 } &&
            _contextId is { Length: P2PAuthV3.ContextIdLength })
        {
            _tracker?.Dispose();
            _tracker = new P2PReturnRoutabilityTracker(P2PSenderRole.Controller, _contextId, _kP2pAuth);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Calling Dispose again does nothing. After dispose, BindV3Auth throws and most other
            // methods report ignored or rejected.
            if (_disposed) return;
            _disposed = true;
            _isDirectUdpActive = false;
            _activeTier = 0;
            _activeEndpointKey = null;
            _channelLabel = _relayChannelLabel;
            _deferredCandidates.Clear();
            _seenCandidateKeys.Clear();
            _rejectedOverlayKeys.Clear();
            _tracker?.Dispose();
            _tracker = null;
            if (_kP2pAuth != null)
            {
                CryptographicOperations.ZeroMemory(_kP2pAuth);
                _kP2pAuth = null;
            }
            _contextId = null;
        }
    }
}
