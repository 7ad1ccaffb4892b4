using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ValroVio.Host;
using ValroVio.Protocol;
using ValroVio.Tests.Protocol;

namespace ValroVio.Tests.Host;

/// <summary>
/// Throttle state is kept per address key and per bucket. The injected clock lets the tests move
/// time without waiting.
/// </summary>
public class HostAuthTests
{
    private const string Key = "192.168.1.5";

    /// <summary>
    /// The throttle reads Ms through a lambda, so raising it ages lockouts at once.
    /// </summary>
    private sealed class Clock
    {
        public long Ms = 1_000_000;
    }

    [Fact]
    public void Throttle_locks_after_five_failures_and_a_success_resets_the_bucket()
    {
        var clock = new Clock();
        var throttle = new AuthThrottle(() => clock.Ms);
        // Four failures stay under the limit. The fifth is the first to lock, for 30 seconds.
        for (var i = 0; i < 4; i++) throttle.RecordFailure(Key, AuthThrottleBucket.AccessCode, false);
        Assert.Null(throttle.RetryAfterSeconds(Key, AuthThrottleBucket.AccessCode));

        throttle.RecordFailure(Key, AuthThrottleBucket.AccessCode, false);
        Assert.Equal(30, throttle.RetryAfterSeconds(Key, AuthThrottleBucket.AccessCode));
        // Buckets are separate: failed codes do not lock out a paired device.
        Assert.Null(throttle.RetryAfterSeconds(Key, AuthThrottleBucket.TrustedDevice));

        // A success clears the count, so a single later failure starts again from one.
        throttle.RecordSuccess(Key, AuthThrottleBucket.AccessCode);
        Assert.Null(throttle.RetryAfterSeconds(Key, AuthThrottleBucket.AccessCode));
        throttle.RecordFailure(Key, AuthThrottleBucket.AccessCode, false);
        Assert.Null(throttle.RetryAfterSeconds(Key, AuthThrottleBucket.AccessCode));
    }

    [Fact]
    public void Throttle_lockout_doubles_expires_and_relay_peers_get_more_tries()
    {
        var clock = new Clock();
        var throttle = new AuthThrottle(() => clock.Ms);
        // The fifth failure locks for 30 s and the sixth doubles it to 60 s.
        for (var i = 0; i < 6; i++) throttle.RecordFailure(Key, AuthThrottleBucket.TrustedDevice, false);
        Assert.Equal(60, throttle.RetryAfterSeconds(Key, AuthThrottleBucket.TrustedDevice));
        // At exactly 60 000 ms later the lockout has already ended.
        clock.Ms += 60_000;
        Assert.Null(throttle.RetryAfterSeconds(Key, AuthThrottleBucket.TrustedDevice));

        const string relay = "relay:wss://relay";
        // With the relay flag the limit is 20. Nineteen failures leave it open and the twentieth
        // locks.
        for (var i = 0; i < 19; i++) throttle.RecordFailure(relay, AuthThrottleBucket.AccessCode, true);
        Assert.Null(throttle.RetryAfterSeconds(relay, AuthThrottleBucket.AccessCode));
        throttle.RecordFailure(relay, AuthThrottleBucket.AccessCode, true);
        Assert.NotNull(throttle.RetryAfterSeconds(relay, AuthThrottleBucket.AccessCode));
    }

    [Fact]
    public void Pre_decrypt_gate_caps_attempts_per_minute_and_honours_protocol_error_lockout()
    {
        var clock = new Clock();
        var throttle = new AuthThrottle(() => clock.Ms);
        // The pre-decrypt gate allows 20 attempts per key in a minute. The 21st gets 60 seconds,
        // and other keys keep their own count.
        for (var i = 0; i < 20; i++) Assert.Null(throttle.CheckAndRecordPreDecryptAttempt(Key, false));
        Assert.Equal(60, throttle.CheckAndRecordPreDecryptAttempt(Key, false));
        Assert.Null(throttle.CheckAndRecordPreDecryptAttempt("10.0.0.9", false));
        // A full minute later the window has reset.
        clock.Ms += 60_000;
        Assert.Null(throttle.CheckAndRecordPreDecryptAttempt(Key, false));

        // Five protocol errors lock that key, and the pre-decrypt gate returns the same 30 s.
        for (var i = 0; i < 5; i++) throttle.RecordFailure("10.0.0.9", AuthThrottleBucket.ProtocolError, false);
        Assert.Equal(30, throttle.CheckAndRecordPreDecryptAttempt("10.0.0.9", false));
    }

    /// <summary>
    /// Keys drop the port, unwrap IPv4-mapped IPv6, lowercase the relay host and cut the "#" token,
    /// so reconnects from a new port or token share one count. A null address maps to "unknown".
    /// </summary>
    [Theory]
    [InlineData("192.168.1.5:50123", "192.168.1.5")]
    [InlineData("[::ffff:192.168.1.5]:50124", "192.168.1.5")]
    [InlineData("[fe80::1]:9500", "fe80::1")]
    [InlineData("wss://Relay.example.com#ab12cd", "relay:wss://relay.example.com")]
    [InlineData(null, "unknown")]
    public void AddressKey_strips_ports_and_relay_tokens(string? remote, string expected) =>
        Assert.Equal(expected, AuthThrottle.AddressKey(remote));

    [Fact]
    public void Legacy_access_code_proof_matches_only_the_host_code()
    {
        var nonce = RandomNumberGenerator.GetBytes(32);
        var clientPub = RandomNumberGenerator.GetBytes(32);
        var hostPub = RandomNumberGenerator.GetBytes(32);
        var proof = CryptoSession.ComputeAccessCodeProof("123456", nonce, clientPub, hostPub);

        Assert.True(AuthThrottle.VerifyAccessCodeProof("123456", proof, nonce, clientPub, hostPub));
        Assert.False(AuthThrottle.VerifyAccessCodeProof("654321", proof, nonce, clientPub, hostPub));
        // A missing client key fails the check rather than being skipped.
        Assert.False(AuthThrottle.VerifyAccessCodeProof("123456", proof, nonce, null, hostPub));
        // A whitespace code is rejected even against a proof made from an empty code.
        var blankProof = CryptoSession.ComputeAccessCodeProof("", nonce, clientPub, hostPub);
        Assert.False(AuthThrottle.VerifyAccessCodeProof(" ", blankProof, nonce, clientPub, hostPub));
    }

    /// <summary>
    /// One pairing run. Host and Viewer take opposite roles over the same shared secret, nonce,
    /// code and transcript. Log records commit, rollback and grant callbacks in order.
    /// </summary>
    private sealed class Pairing : IDisposable
    {
        public readonly TempDir Dir = new();
        public readonly HostTrustedDeviceStore Store;
        public readonly CryptoSession Host = new("controlled");
        public readonly CryptoSession Viewer = new("controller");
        public readonly byte[] Shared = RandomNumberGenerator.GetBytes(32);
        public readonly byte[] Nonce = RandomNumberGenerator.GetBytes(32);
        public readonly byte[] Secret = Encoding.UTF8.GetBytes("123456");
        public readonly byte[] Transcript = RandomNumberGenerator.GetBytes(32);
        public readonly List<byte[]> Sent = new();
        public readonly List<string> Log = new();

        public Pairing() => Store = new HostTrustedDeviceStore(Dir.File("td"), false, false, new TestSecretProtector());

        /// <summary>
        /// Session ID 7 is what Host.SessionID must end as. The disposed flag feeds the peer check,
        /// and the default send captures the sealed bytes.
        /// </summary>
        public Task<AuthV3GrantEstablishResult> RunAsync(bool disposed = false, Func<byte[], Task>? send = null) =>
            AuthV3PairingTransaction.ExecuteAsync(Host, Shared, Nonce, Secret, Transcript, 7,
                new JsonObject { ["accepted"] = true, ["sessionID"] = 7 },
                () => disposed, id => Log.Add("commit:" + id), () => Log.Add("rollback"),
                send ?? (raw => { Sent.Add(raw); return Task.CompletedTask; }),
                Store, true, "Laptop", "Windows", null, g => Log.Add("granted:" + g.TrustedDeviceID));

        public void Dispose()
        {
            Host.Dispose();
            Viewer.Dispose();
            Dir.Dispose();
        }
    }

    [Fact]
    public async Task Pairing_commits_sends_the_sealed_grant_and_keeps_it()
    {
        using var p = new Pairing();
        var result = await p.RunAsync();

        Assert.Equal(AuthV3GrantEstablishStatus.Succeeded, result.Status);
        var id = Assert.Single(p.Store.ListMetadata()).TrustedDeviceID;
        // The commit comes before the grant callback, and both carry the stored device ID.
        Assert.Equal(new[] { "commit:" + id, "granted:" + id }, p.Log);
        Assert.Equal(7u, p.Host.SessionID);

        // The viewer, keyed from the same secret, opens the authResult and finds the grant.
        p.Viewer.EstablishV3FromSharedSecret(p.Shared, p.Nonce, p.Secret, p.Transcript, 0);
        var msg = JsonNode.Parse(p.Viewer.DecryptControl(Assert.Single(p.Sent)))!;
        Assert.Equal("authResult", msg["type"]!.GetValue<string>());
        Assert.Equal(id, msg["payload"]!["trustedDeviceGrant"]!["trustedDeviceID"]!.GetValue<string>());
        // The device secret is 32 bytes once base64 is decoded.
        Assert.Equal(32, Convert.FromBase64String(msg["payload"]!["trustedDeviceGrant"]!["deviceSecret"]!.GetValue<string>()).Length);
    }

    [Fact]
    public async Task Pairing_rolls_back_commit_and_grant_when_the_send_fails()
    {
        using var p = new Pairing();
        var result = await p.RunAsync(send: _ => throw new IOException("socket closed"));

        Assert.Equal(AuthV3GrantEstablishStatus.SendFailed, result.Status);
        Assert.IsType<IOException>(result.Exception);
        // Rollback is the last step, the grant callback never runs and the store stays empty, so a
        // failed send leaves no trusted device.
        Assert.Equal("rollback", p.Log[^1]);
        Assert.DoesNotContain(p.Log, l => l.StartsWith("granted:"));
        Assert.Equal(0, p.Store.Count);
    }

    [Fact]
    public async Task Pairing_stops_before_any_work_when_the_store_is_full_or_the_peer_is_gone()
    {
        using var p = new Pairing();
        Assert.Equal(AuthV3GrantEstablishStatus.PeerDisposed, (await p.RunAsync(disposed: true)).Status);
        // Fill the store straight to MaxTrustedDevices so that the next pairing hits the limit.
        for (var i = 0; i < HostTrustedDeviceStore.MaxTrustedDevices; i++)
            Assert.True(p.Store.TryIssueGrant("d" + i, "Windows", null, out _, out _, out _));

        var full = await p.RunAsync();
        Assert.Equal(AuthV3GrantEstablishStatus.GrantLimitReached, full.Status);
        Assert.Equal(HostTrustedDeviceStore.LimitReachedErrorCode, full.ErrorCode);
        // At the limit nothing is committed or sent, and the host session is never established.
        Assert.Empty(p.Log);
        Assert.Empty(p.Sent);
        Assert.False(p.Host.IsEstablished);
    }
}
