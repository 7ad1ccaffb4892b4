using System.Net;
using System.Security.Cryptography;
using ValroVio.Protocol;

namespace ValroVio.Host;

/// <summary>
/// Per-address brute-force throttle for viewer authentication. Each address key keeps one failure
/// counter per <see cref="AuthThrottleBucket"/>, so failed access codes never lock out paired
/// devices and the other way round. A run of failures locks the bucket with an exponential
/// backoff; a success resets that bucket only. A separate pre-decrypt gate caps how many
/// authResponses one address may send per minute before any X25519/AEAD work is done.
/// Relay viewers have no address of their own (every relay viewer arrives through the relay), so
/// their key is the relay and they get higher limits, because many legitimate viewers share it.
/// </summary>
internal sealed class AuthThrottle
{
    /// <summary>Failures tolerated before the first lockout (direct / relay).</summary>
    private const int FreeFailures = 5;
    private const int RelayFreeFailures = 20;
    /// <summary>First lockout; each further failure doubles it up to the cap.</summary>
    private const long BaseLockoutMs = 30_000;
    private const long MaxLockoutMs = 15 * 60_000;
    /// <summary>A bucket with no failure for this long starts again from zero.</summary>
    private const long FailureMemoryMs = 60 * 60_000;
    /// <summary>Pre-decrypt gate: attempts allowed per window (direct / relay).</summary>
    private const long AttemptWindowMs = 60_000;
    private const int MaxAttemptsPerWindow = 20;
    private const int RelayMaxAttemptsPerWindow = 120;
    /// <summary>Entries are pruned once the table grows past this size.</summary>
    private const int PruneThreshold = 4096;

    private sealed class BucketState
    {
        public int Failures;
        public long LastFailureMs;
        public long LockedUntilMs;
    }

    private sealed class AddressState
    {
        public readonly Dictionary<AuthThrottleBucket, BucketState> Buckets = new();
        public readonly Queue<long> Attempts = new();
        public long LastSeenMs;
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, AddressState> _addresses = new(StringComparer.Ordinal);
    private readonly Func<long> _nowMs;

    public AuthThrottle(Func<long>? nowMs = null)
    {
        _nowMs = nowMs ?? (() => Environment.TickCount64);
    }

    /// <summary>
    /// Records one authResponse from <paramref name="key"/> before any decryption. Returns the
    /// seconds to wait when the address sent too many attempts in the last minute or its
    /// protocol-error bucket is locked; null lets the attempt through.
    /// </summary>
    public int? CheckAndRecordPreDecryptAttempt(string key, bool isRelay)
    {
        lock (_lock)
        {
            long now = _nowMs();
            var state = GetOrAddLocked(key, now);
            if (RemainingLocked(state, AuthThrottleBucket.ProtocolError, now) is int locked)
                return locked;

            while (state.Attempts.Count > 0 && now - state.Attempts.Peek() >= AttemptWindowMs)
                state.Attempts.Dequeue();
            int limit = isRelay ? RelayMaxAttemptsPerWindow : MaxAttemptsPerWindow;
            if (state.Attempts.Count >= limit)
                return ToSeconds(state.Attempts.Peek() + AttemptWindowMs - now);
            state.Attempts.Enqueue(now);
            return null;
        }
    }

    public void RecordFailure(string key, AuthThrottleBucket bucket, bool isRelayPeer)
    {
        lock (_lock)
        {
            long now = _nowMs();
            var state = GetOrAddLocked(key, now);
            if (!state.Buckets.TryGetValue(bucket, out var b))
                state.Buckets[bucket] = b = new BucketState();
            if (b.Failures > 0 && now - b.LastFailureMs >= FailureMemoryMs)
                b.Failures = 0;
            b.Failures++;
            b.LastFailureMs = now;
            int free = isRelayPeer ? RelayFreeFailures : FreeFailures;
            if (b.Failures >= free)
            {
                // 5 failures lock for 30 s, the 6th for 60 s, the 7th for 120 s, ... up to 15 min.
                int doublings = Math.Min(b.Failures - free, 10);
                long lockout = Math.Min(BaseLockoutMs << doublings, MaxLockoutMs);
                b.LockedUntilMs = Math.Max(b.LockedUntilMs, now + lockout);
                HostLog.Warn($"[AuthThrottle] key={key} bucket={bucket} failures={b.Failures} relay={isRelayPeer}; locked for {lockout / 1000}s");
            }
        }
    }

    public void RecordSuccess(string key, AuthThrottleBucket bucket)
    {
        lock (_lock)
        {
            if (_addresses.TryGetValue(key, out var state))
                state.Buckets.Remove(bucket);
        }
    }

    /// <summary>Seconds left on the bucket's lockout, or null when it is not locked.</summary>
    public int? RetryAfterSeconds(string key, AuthThrottleBucket bucket)
    {
        lock (_lock)
        {
            return _addresses.TryGetValue(key, out var state) ? RemainingLocked(state, bucket, _nowMs()) : null;
        }
    }

    public static string FormatThrottleReason(int retryAfterSeconds)
    {
        int s = Math.Max(1, retryAfterSeconds);
        return s < 120
            ? $"认证失败次数过多，请在 {s} 秒后重试"
            : $"认证失败次数过多，请在 {(s + 59) / 60} 分钟后重试";
    }

    /// <summary>
    /// Throttle key of a remote description: the IP without its port for direct viewers
    /// ("192.168.1.5:50123" and "[::ffff:192.168.1.5]:50124" give "192.168.1.5"), and the relay
    /// label without the per-session token suffix for relay viewers ("wss://relay#ab12cd" gives
    /// "relay:wss://relay").
    /// </summary>
    public static string AddressKey(string? remoteDescription)
    {
        if (string.IsNullOrWhiteSpace(remoteDescription))
            return "unknown";
        var desc = remoteDescription.Trim();
        if (IPEndPoint.TryParse(desc, out var ep))
            return P2PAddressClassifier.FormatCleanAddress(P2PReturnRoutabilityTracker.NormalizeIp(ep.Address));
        int hash = desc.LastIndexOf('#');
        return "relay:" + (hash > 0 ? desc[..hash] : desc).ToLowerInvariant();
    }

    /// <summary>
    /// Legacy v2 proof check: HMAC-SHA256(accessCode, nonce || clientPub || hostPub) compared in
    /// constant time. A blank host access code never matches, the same rule as the v3 path.
    /// </summary>
    public static bool VerifyAccessCodeProof(string? accessCode, byte[]? proof, byte[] nonce, byte[]? clientPub, byte[] hostPub)
    {
        if (string.IsNullOrWhiteSpace(accessCode) || proof is not { Length: 32 } || clientPub is not { Length: 32 })
            return false;
        var expected = CryptoSession.ComputeAccessCodeProof(accessCode, nonce, clientPub, hostPub);
        try
        {
            return CryptographicOperations.FixedTimeEquals(expected, proof);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(expected);
        }
    }

    private AddressState GetOrAddLocked(string key, long now)
    {
        if (!_addresses.TryGetValue(key, out var state))
        {
            if (_addresses.Count >= PruneThreshold)
                PruneLocked(now);
            _addresses[key] = state = new AddressState();
        }
        state.LastSeenMs = now;
        return state;
    }

    /// <summary>Drops addresses idle past the failure memory whose lockouts have run out.</summary>
    private void PruneLocked(long now)
    {
        foreach (var (key, state) in _addresses.ToList())
        {
            if (now - state.LastSeenMs >= FailureMemoryMs && state.Buckets.Values.All(b => b.LockedUntilMs <= now))
                _addresses.Remove(key);
        }
    }

    private static int? RemainingLocked(AddressState state, AuthThrottleBucket bucket, long now)
    {
        if (!state.Buckets.TryGetValue(bucket, out var b) || b.LockedUntilMs <= now)
            return null;
        return ToSeconds(b.LockedUntilMs - now);
    }

    private static int ToSeconds(long ms) => (int)Math.Max(1, (ms + 999) / 1000);
}
