/*
 * Tracks which remote endpoints have proven they can receive our packets and answer them, using
 * authenticated datagrams built and verified by P2PAuthV3. Sending a Punch or LanHello to an
 * endpoint key stores a random challenge for that key. The key becomes validated only when a
 * verified PunchAck or LanHelloAck from the same key echoes that challenge. Incoming Punch,
 * LanHello and Keepalive packets are answered with an ack that echoes the peer's challenge; if the
 * sender is not yet validated, a fresh Punch challenge goes with it. All state sits under one
 * lock, and Dispose wipes the key copy and clears every collection.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace ValroVio.Protocol;

/// <summary>
/// 连续性：NAT 可建连性证据绑定的 endpoint 与 challenge 追踪。
/// 只有校验过的 challenge/response 能标记可回到的 endpoint；不使用观测源头写回路由。
/// </summary>
public sealed class P2PReturnRoutabilityTracker : IDisposable
{
    /// <summary>最多保留的待核验 challenge 端点数（限制内存与枚举成本）。</summary>
    public const int MaxTrackedPendingEndpoints = 1024;

    private readonly object _lock = new();
    private readonly P2PSenderRole _localRole;
    private readonly P2PSenderRole _expectedPeerRole;
    /// <summary>
    /// Private copies of the context id and the 32-byte key; the key copy is zeroed in Dispose.
    /// </summary>
    private readonly byte[] _contextId;
    private readonly byte[] _kP2pAuth;
    /// <summary>
    /// Holds the outstanding challenge for each endpoint key, while _pendingOrder records insertion
    /// order for FIFO eviction.
    /// </summary>
    private readonly Dictionary<string, byte[]> _pendingChallenges = new(StringComparer.Ordinal);
    private readonly Queue<string> _pendingOrder = new();
    /// <summary>
    /// Holds endpoints that echoed a challenge or were marked directly. Entries are removed only by
    /// Dispose.
    /// </summary>
    private readonly HashSet<string> _validatedEndpoints = new(StringComparer.Ordinal);
    /// <summary>
    /// Only the latest keepalive challenge is kept, so acks to earlier keepalives no longer match.
    /// </summary>
    private byte[]? _lastKeepaliveChallenge;
    private bool _disposed;

    public P2PReturnRoutabilityTracker(
        P2PSenderRole localRole,
        ReadOnlySpan<byte> contextId16,
        ReadOnlySpan<byte> kP2pAuth32)
    {
        if (contextId16.Length != P2PAuthV3.ContextIdLength)
        {
            throw new ArgumentException("ContextID must be 16 bytes", nameof(contextId16));
        }

        if (kP2pAuth32.Length != 32)
        {
            throw new ArgumentException("K_p2p_auth must be 32 bytes", nameof(kP2pAuth32));
        }

        _localRole = localRole;
        // The opposite role is passed to TryVerifyPacket as the role incoming packets must carry.
        _expectedPeerRole = localRole == P2PSenderRole.Host
            ? P2PSenderRole.Controller
            : P2PSenderRole.Host;
        _contextId = contextId16.ToArray();
        _kP2pAuth = kP2pAuth32.ToArray();
    }

    /// <summary>规范化可匹配的观测端点键（IPv4/IPv6 + port，去 zone）。</summary>
    public static string NormalizeEndpointKey(IPEndPoint ep)
    {
        return P2PAddressClassifier.FormatCleanAddress(NormalizeIp(ep.Address)) + ":" + ep.Port;
    }

    public static IPAddress NormalizeIp(IPAddress ip)
    {
        return ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
    }

    public bool IsValidated(string endpointKey)
    {
        lock (_lock)
        {
            return !_disposed && _validatedEndpoints.Contains(endpointKey);
        }
    }

    /// <summary>
    /// Marks an endpoint validated without any challenge exchange and drops its pending challenge.
    /// The endpoint's _pendingOrder entry stays until eviction reaches it.
    /// </summary>
    public void MarkValidated(string endpointKey)
    {
        lock (_lock)
        {
            if (_disposed || string.IsNullOrEmpty(endpointKey))
            {
                return;
            }

            _validatedEndpoints.Add(endpointKey);
            _pendingChallenges.Remove(endpointKey);
        }
    }

    public byte[] BuildPunchForEndpoint(string endpointKey)
    {
        return BuildChallengePacket(endpointKey, P2PAuthPacketType.Punch);
    }

    public byte[] BuildLanHelloForEndpoint(string endpointKey)
    {
        return BuildChallengePacket(endpointKey, P2PAuthPacketType.LanHello);
    }

    public byte[] BuildKeepAlive()
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Each call replaces the previous challenge, so only an ack to the most recent
            // keepalive passes the check in HandleIncomingPacket.
            var challenge = RandomNumberGenerator.GetBytes(P2PAuthV3.ChallengeLength);
            _lastKeepaliveChallenge = challenge;
            return P2PAuthV3.BuildPacket(_kP2pAuth, P2PAuthPacketType.Keepalive, _localRole, challenge, _contextId);
        }
    }

    /// <summary>
    /// 处理收到的数据报；只在通过 keyword/context/expectedPeerRole/TAG 校验后执行动作。
    /// </summary>
    public bool HandleIncomingPacket(
        string srcEndpointKey,
        ReadOnlySpan<byte> datagram,
        out P2PIncomingAction action)
    {
        action = default;
        lock (_lock)
        {
            // An empty source key or a disposed tracker is reported as unhandled rather than
            // throwing.
            if (_disposed || string.IsNullOrEmpty(srcEndpointKey))
            {
                return false;
            }

            if (!P2PAuthV3.TryVerifyPacket(
                    datagram,
                    _kP2pAuth,
                    _contextId,
                    _expectedPeerRole,
                    out var packet))
            {
                return false;
            }

            var isValidated = _validatedEndpoints.Contains(srcEndpointKey);

            switch (packet.PacketType)
            {
                case P2PAuthPacketType.Punch:
                {
                    // The ack echoes the peer's challenge so the peer can validate us; the reply
                    // carries a challenge of our own so we can validate the peer.
                    var ack = P2PAuthV3.BuildPacket(_kP2pAuth, P2PAuthPacketType.PunchAck, _localRole, packet.Challenge, _contextId);
                    byte[]? reply = null;
                    if (!isValidated)
                    {
                        // Any pending challenge for this key is reused, so repeated Punches do not
                        // create new challenges.
                        reply = BuildChallengePacketLocked(srcEndpointKey, P2PAuthPacketType.Punch);
                    }

                    action = new P2PIncomingAction(P2PIncomingActionKind.PunchReceived, ack, reply, false, isValidated);
                    return true;
                }

                case P2PAuthPacketType.PunchAck:
                {
                    // An ack counts only if it echoes the exact challenge stored for this same
                    // source key. An ack arriving from another endpoint, or carrying a stale
                    // challenge, returns false. FixedTimeEquals takes the same time wherever the
                    // bytes differ.
                    if (!_pendingChallenges.TryGetValue(srcEndpointKey, out var expected) ||
                        !CryptographicOperations.FixedTimeEquals(expected, packet.Challenge))
                    {
                        return false;
                    }

                    _pendingChallenges.Remove(srcEndpointKey);
                    _validatedEndpoints.Add(srcEndpointKey);
                    action = new P2PIncomingAction(P2PIncomingActionKind.PunchAckValidated, null, null, true, true);
                    return true;
                }

                case P2PAuthPacketType.LanHello:
                {
                    // Only the Host answers LanHello, which matches LanHelloAck being accepted
                    // only on the Controller.
                    if (_localRole != P2PSenderRole.Host)
                    {
                        return false;
                    }

                    var ack = P2PAuthV3.BuildPacket(_kP2pAuth, P2PAuthPacketType.LanHelloAck, _localRole, packet.Challenge, _contextId);
                    byte[]? reply = null;
                    if (!isValidated)
                    {
                        // The reverse challenge is sent as a Punch, so the Host validates the
                        // Controller through the PunchAck case.
                        reply = BuildChallengePacketLocked(srcEndpointKey, P2PAuthPacketType.Punch);
                    }

                    action = new P2PIncomingAction(P2PIncomingActionKind.LanHelloReceived, ack, reply, false, isValidated);
                    return true;
                }

                case P2PAuthPacketType.LanHelloAck:
                {
                    if (_localRole != P2PSenderRole.Controller)
                    {
                        return false;
                    }

                    if (!_pendingChallenges.TryGetValue(srcEndpointKey, out var expected) ||
                        !CryptographicOperations.FixedTimeEquals(expected, packet.Challenge))
                    {
                        return false;
                    }

                    _pendingChallenges.Remove(srcEndpointKey);
                    _validatedEndpoints.Add(srcEndpointKey);
                    action = new P2PIncomingAction(P2PIncomingActionKind.LanHelloAckValidated, null, null, true, true);
                    return true;
                }

                case P2PAuthPacketType.Keepalive:
                {
                    // Keepalives are acknowledged for any verified source, and validation state is
                    // not changed.
                    var ack = P2PAuthV3.BuildPacket(_kP2pAuth, P2PAuthPacketType.KeepaliveAck, _localRole, packet.Challenge, _contextId);
                    action = new P2PIncomingAction(P2PIncomingActionKind.KeepaliveReceived, ack, null, false, isValidated);
                    return true;
                }

                case P2PAuthPacketType.KeepaliveAck:
                {
                    // Before the first BuildKeepAlive call there is nothing to compare against, so
                    // any verified KeepaliveAck is accepted.
                    if (_lastKeepaliveChallenge is not null &&
                        !CryptographicOperations.FixedTimeEquals(_lastKeepaliveChallenge, packet.Challenge))
                    {
                        return false;
                    }

                    // Keepalive acks report the current validation state but never grant it.
                    action = new P2PIncomingAction(P2PIncomingActionKind.KeepaliveAckReceived, null, null, false, isValidated);
                    return true;
                }

                default:
                    return false;
            }
        }
    }

    private byte[] BuildChallengePacket(string endpointKey, P2PAuthPacketType packetType)
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return BuildChallengePacketLocked(endpointKey, packetType);
        }
    }

    /// <summary>
    /// The caller must already hold _lock.
    /// </summary>
    private byte[] BuildChallengePacketLocked(string endpointKey, P2PAuthPacketType packetType)
    {
        if (!_pendingChallenges.TryGetValue(endpointKey, out var challenge))
        {
            challenge = RandomNumberGenerator.GetBytes(P2PAuthV3.ChallengeLength);
            _pendingChallenges[endpointKey] = challenge;
            _pendingOrder.Enqueue(endpointKey);

            // At most 1024 endpoint keys keep a pending challenge, and the oldest are evicted
            // first. An older queue entry for the key just added is dequeued without removing its
            // new challenge.
            while (_pendingOrder.Count > MaxTrackedPendingEndpoints)
            {
                var evicted = _pendingOrder.Dequeue();
                if (!string.Equals(evicted, endpointKey, StringComparison.Ordinal))
                {
                    _pendingChallenges.Remove(evicted);
                }
            }
        }

        return P2PAuthV3.BuildPacket(_kP2pAuth, packetType, _localRole, challenge, _contextId);
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                // Repeated Dispose calls do nothing.
                return;
            }

            _disposed = true;
            // After this point the builders throw ObjectDisposedException and HandleIncomingPacket
            // returns false, so the zeroed key is never used.
            CryptographicOperations.ZeroMemory(_kP2pAuth);
            _pendingChallenges.Clear();
            _pendingOrder.Clear();
            _validatedEndpoints.Clear();
            _lastKeepaliveChallenge = null;
        }
    }
}
