namespace ValroVio.Protocol;

using System.Linq;

/// <summary>Error raised by AgentNotify crypto operations, carrying an error code and, where known, the actual version byte.</summary>
public sealed class AgentNotifyCryptoException : Exception
{
    public AgentNotifyCryptoErrorCode Code { get; }
    public byte? ActualVersion { get; }
    public AgentNotifyCryptoException(AgentNotifyCryptoErrorCode code, string message, Exception? inner = null, byte? actualVersion = null)
        : base(message, inner)
    {
        Code = code;
        ActualVersion = actualVersion;
    }
}

/// <summary>Derived AgentNotify key material; disposing zeroes the secret keys.</summary>
public sealed class AgentNotifyDerivedKeys : IDisposable
{
    public byte[] Salt { get; }
    public byte[] Prk { get; }
    public byte[] KPushEnc { get; }
    public byte[] KDecision { get; }

    public AgentNotifyDerivedKeys(byte[] salt, byte[] prk, byte[] kPushEnc, byte[] kDecision)
    {
        Salt = salt;
        Prk = prk;
        KPushEnc = kPushEnc;
        KDecision = kDecision;
    }

    public void Dispose()
    {
        // Salt is left as it is; only the three secret arrays are zeroed, and they are shared with
        // whoever passed them in.
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(Prk);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(KPushEnc);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(KDecision);
    }
}

/// <summary>Formatted permission-request notification content together with its request digest.</summary>
public sealed record AgentNotifyFormattedPermission(
    string CanonicalToolInputJson,
    byte[] ToolInputSha256,
    int RawBodyByteLength,
    bool Truncated,
    string Source,
    string Event,
    string Tool,
    string Summary,
    string? Cwd,
    string? Detail,
    string Title,
    string Body,
    byte[] DigestInput,
    byte[] RequestDigest)
{
    public byte TruncatedFlag => Truncated ? (byte)1 : (byte)0;
}

public sealed record AgentNotifyDecisionEvaluation(
    AgentNotifyDecisionStatus Status,
    bool ShouldFallbackHook,
    AgentNotifyDecisionKind? CommittedDecision,
    IReadOnlyList<string> NotifyOtherRouteIds);

public sealed class AgentNotifyPendingRequest
{
    public string HostDeviceId { get; }
    public string RequestIdHex { get; }
    public byte[] RequestDigest { get; }
    public ulong Expiry { get; }
    public IReadOnlySet<string> RouteIds { get; }

    public AgentNotifyPendingRequest(
        string hostDeviceId,
        string requestIdHex,
        byte[] requestDigest,
        ulong expiry,
        IEnumerable<string> routeIds)
    {
        HostDeviceId = AgentNotifyCrypto.NormalizeHostDeviceId(hostDeviceId);
        // Ids are trimmed and lower-cased here and in every lookup, so hex ids that differ only in
        // case or surrounding spaces map to the same key.
        RequestIdHex = (requestIdHex ?? string.Empty).Trim().ToLowerInvariant();
        // The digest is cloned so that later changes to the caller's array cannot alter what the
        // MAC is checked against.
        RequestDigest = (byte[])requestDigest.Clone();
        Expiry = expiry;
        RouteIds = new HashSet<string>(routeIds.Select(r => r.Trim().ToLowerInvariant()), StringComparer.Ordinal);
    }
}

/// <summary>
/// In-memory one-shot semantics (lock-guarded): first valid decision wins; duplicates and
/// cancellation are rejected; TTL rejections consume.
/// </summary>
public sealed class AgentNotifyDecisionStateMachine
{
    private readonly object _sync = new();
    private readonly Dictionary<string, AgentNotifyPendingRequest> _pending = new(StringComparer.Ordinal);
    /// <summary>requestIdHex → unix second first consumed (success / terminal reject / cancel)</summary>
    private readonly Dictionary<string, ulong> _consumed = new(StringComparer.Ordinal);

    public int MaxConsumedEntries { get; }

    public AgentNotifyDecisionStateMachine(int maxConsumedEntries = 2048)
    {
        // A cap of zero or below is raised to 1 so that eviction always keeps the newest entry.
        MaxConsumedEntries = Math.Max(1, maxConsumedEntries);
    }

    public int PendingCount { get { lock (_sync) return _pending.Count; } }
    public int ConsumedCount { get { lock (_sync) return _consumed.Count; } }

    public bool IsConsumed(string requestIdHex)
    {
        if (string.IsNullOrWhiteSpace(requestIdHex)) return false;
        lock (_sync) return _consumed.ContainsKey(requestIdHex.Trim().ToLowerInvariant());
    }

    public bool TryGetPending(string requestIdHex, out AgentNotifyPendingRequest? request)
    {
        request = null;
        if (string.IsNullOrWhiteSpace(requestIdHex)) return false;
        lock (_sync) return _pending.TryGetValue(requestIdHex.Trim().ToLowerInvariant(), out request);
    }

    public void RegisterPending(AgentNotifyPendingRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_sync)
        {
            // An id that is already consumed is dropped without a trace, so a resolved or
            // cancelled request cannot be reopened while its entry lasts.
            if (_consumed.ContainsKey(request.RequestIdHex))
                return;
            // Registering an id that is still pending replaces the earlier request.
            _pending[request.RequestIdHex] = request;
        }
    }

    public void MarkConsumed(string requestIdHex, ulong atUnixSec)
    {
        if (string.IsNullOrWhiteSpace(requestIdHex)) return;
        var key = requestIdHex.Trim().ToLowerInvariant();
        lock (_sync)
            MarkConsumedLocked(key, atUnixSec);
    }

    public bool TryCancelPending(string requestIdHex, ulong atUnixSec, out AgentNotifyPendingRequest? cancelled)
    {
        cancelled = null;
        if (string.IsNullOrWhiteSpace(requestIdHex)) return false;
        var key = requestIdHex.Trim().ToLowerInvariant();
        lock (_sync)
        {
            if (!_pending.TryGetValue(key, out cancelled))
                return false;
            MarkConsumedLocked(key, atUnixSec);
            return true;
        }
    }

    public void PruneConsumed(ulong olderThanCutoffUnixSec)
    {
        lock (_sync)
        {
            // Entries stamped exactly at the cutoff are kept. The list is materialised first
            // because the map is edited inside the loop.
            foreach (var kv in _consumed.Where(kv => kv.Value < olderThanCutoffUnixSec).ToList())
                _consumed.Remove(kv.Key);
        }
    }

    /// <summary>
    /// Looks up <paramref name="routeIdHex"/>'s K_decision, verifies the decision MAC, and
    /// rejects duplicates or unknown/expired requests.
    /// </summary>
    public AgentNotifyDecisionEvaluation Evaluate(
        string routeIdHex,
        string requestIdHex,
        AgentNotifyDecisionKind decision,
        ulong msgExpiry,
        ReadOnlySpan<byte> mac,
        ulong nowUnixSec,
        IReadOnlyDictionary<string, byte[]> kDecisionByActiveRoute)
    {
        var reqKey = (requestIdHex ?? string.Empty).Trim().ToLowerInvariant();
        var routeKey = (routeIdHex ?? string.Empty).Trim().ToLowerInvariant();

        lock (_sync)
        {
            // A duplicate is answered with AlreadyResolved and changes nothing, so a replay never
            // triggers a second fallback.
            if (_consumed.ContainsKey(reqKey))
                return new AgentNotifyDecisionEvaluation(AgentNotifyDecisionStatus.AlreadyResolved, false, null, Array.Empty<string>());

            // An unknown id is not recorded, so a reply that arrives before registration is not
            // blocked.
            if (!_pending.TryGetValue(reqKey, out var req))
                return new AgentNotifyDecisionEvaluation(AgentNotifyDecisionStatus.UnknownOrExpired, false, null, Array.Empty<string>());

            // Expiry is checked before the route and MAC, so a late reply from any sender consumes
            // the request and asks the hook to take over; a reply landing exactly at Expiry is
            // still in time.
            if (nowUnixSec > req.Expiry)
            {
                MarkConsumedLocked(reqKey, nowUnixSec);
                return new AgentNotifyDecisionEvaluation(AgentNotifyDecisionStatus.Expired, true, null, Array.Empty<string>());
            }

            // A route that is not listed or not active, or whose key is missing or not 32 bytes,
            // is turned away without consuming, so a reply from another phone can still settle the
            // request.
            if (!req.RouteIds.Contains(routeKey) ||
                !kDecisionByActiveRoute.TryGetValue(routeKey, out var kDecision) ||
                kDecision == null || kDecision.Length != 32)
            {
                return new AgentNotifyDecisionEvaluation(AgentNotifyDecisionStatus.RouteRevoked, false, null, Array.Empty<string>());
            }

            // The signed expiry must equal the registered one exactly. Checked after the route, a
            // mismatch is terminal: the request is consumed as InvalidMac and no later reply can
            // win.
            if (msgExpiry != req.Expiry)
            {
                MarkConsumedLocked(reqKey, nowUnixSec);
                return new AgentNotifyDecisionEvaluation(AgentNotifyDecisionStatus.InvalidMac, true, null, Array.Empty<string>());
            }

            // Route and request ids must each parse as hex to 16 bytes before the MAC is checked.
            // Failure is terminal, like a bad MAC.
            if (!AgentNotifyCrypto.TryParseHex(routeKey, out var routeBytes) ||
                !AgentNotifyCrypto.TryParseHex(reqKey, out var reqBytes) ||
                routeBytes.Length != 16 || reqBytes.Length != 16)
            {
                MarkConsumedLocked(reqKey, nowUnixSec);
                return new AgentNotifyDecisionEvaluation(AgentNotifyDecisionStatus.InvalidMac, true, null, Array.Empty<string>());
            }
            // The MAC covers the registered digest and expiry, never the caller's values, so a
            // reply cannot retarget another request or stretch its lifetime.
            if (!AgentNotifyCrypto.VerifyDecisionMac(
                    mac,
                    kDecision,
                    req.HostDeviceId,
                    routeBytes,
                    reqBytes,
                    req.RequestDigest,
                    decision,
                    req.Expiry))
            {
                MarkConsumedLocked(reqKey, nowUnixSec);
                return new AgentNotifyDecisionEvaluation(AgentNotifyDecisionStatus.InvalidMac, true, null, Array.Empty<string>());
            }

            // The phones still to be told are every listed route except the winner, in ordinal
            // order, so the list is stable across calls.
            var others = req.RouteIds
                .Where(r => !string.Equals(r, routeKey, StringComparison.Ordinal))
                .OrderBy(r => r, StringComparer.Ordinal)
                .ToArray();

            MarkConsumedLocked(reqKey, nowUnixSec);
            return new AgentNotifyDecisionEvaluation(AgentNotifyDecisionStatus.Accepted, false, decision, others);
        }
    }

    /// <summary>
    /// Moving a key from pending to consumed happens as one step under the lock, so a request id is
    /// never in both maps.
    /// </summary>
    private void MarkConsumedLocked(string reqKey, ulong atUnixSec)
    {
        _pending.Remove(reqKey);
        _consumed[reqKey] = atUnixSec;
        // Past the cap, the oldest entries by timestamp are evicted. With a cap of 2048, a 2049th
        // entry drops the one earliest entry, and that id could then be registered again.
        if (_consumed.Count > MaxConsumedEntries)
        {
            var trim = _consumed.Count - MaxConsumedEntries;
            foreach (var kv in _consumed.OrderBy(kv => kv.Value).Take(trim).ToList())
                _consumed.Remove(kv.Key);
        }
    }
}
