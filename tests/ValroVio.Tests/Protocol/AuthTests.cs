using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ValroVio.Protocol;

namespace ValroVio.Tests.Protocol;

public class AuthTests
{
    private const string HostName = "Office PC";
    /// <summary>
    /// The dashed form is what goes into the transcript; the signature below is made over the
    /// normalized form of "123456789", which is the same string.
    /// </summary>
    private const string HostId = "123-456-789";

    /// <summary>The host's challenge state (SendAuthChallengeAsync).</summary>
    private sealed class HostSide : IDisposable
    {
        public readonly CryptoSession Crypto = new("controlled");
        public readonly byte[] Nonce = RandomNumberGenerator.GetBytes(32);
        public readonly HostIdentityKeyPair Identity;
        public readonly byte[] Signature;

        public HostSide(HostIdentityKeyPair identity)
        {
            Identity = identity;
            Signature = identity.SignChallenge(Nonce, Crypto.PublicKey, AuthV3Crypto.NormalizeDeviceId("123456789"));
        }

        /// <summary>
        /// Rebuilt from the host's own state. The field order and values must match the client's,
        /// or the sealed request will not open.
        /// </summary>
        public byte[] Transcript(byte[] clientPub) => AuthV3Crypto.ComputeTranscriptHash(
            3u, Nonce, Crypto.PublicKey, true, HostName, HostId, Identity.PublicKey65, Signature, clientPub);

        public void Dispose() { Crypto.Dispose(); }
    }

    /// <summary>The client's v3 authResponse (RemoteSessionClient): transcript, K_auth, proof, sealed request.</summary>
    private static (CryptoSession Client, byte[] Sealed, byte[] Transcript) ClientRespond(HostSide host, byte[] authKey, string method)
    {
        var client = new CryptoSession("controller");
        Assert.True(X25519.TryComputeSharedSecret(client.PrivateKey, host.Crypto.PublicKey, out var shared));
        var th = AuthV3Crypto.ComputeTranscriptHash(3, host.Nonce, host.Crypto.PublicKey, true, HostName, HostId,
            host.Identity.PublicKey65, host.Signature, client.PublicKey);
        // K_auth depends only on the shared secret and nonce, not the access code. This lets the
        // host open the request before it checks the proof.
        var kAuth = AuthV3Crypto.DeriveKAuth(shared, host.Nonce);
        var req = new JsonObject
        {
            ["method"] = method,
            ["proof"] = Convert.ToBase64String(AuthV3Crypto.ComputeProof(authKey, th)),
            ["deviceName"] = "Laptop (Windows)",
        };
        // The transcript hash is the AAD, so any field that differs on the host side makes opening
        // fail.
        var sealed_ = AuthV3Crypto.SealEncryptedAuth(kAuth, Encoding.UTF8.GetBytes(req.ToJsonString()), th);
        // The client passes session id 0 and the host passes 99 below, and the control round trip
        // still succeeds.
        client.EstablishV3FromSharedSecret(shared, host.Nonce, authKey, th, 0);
        return (client, sealed_, th);
    }

    [Fact]
    public void Auth_v3_handshake_host_opens_client_request_checks_proof_and_both_derive_the_same_session()
    {
        using var dir = new TempDir();
        var protector = new TestSecretProtector();
        using var identity = HostIdentityStore.LoadOrCreateAtPath(dir.File("identity.key.dpapi"), false, false, protector);
        using var host = new HostSide(identity);
        var accessCode = Encoding.UTF8.GetBytes("482913");

        // Client checks the host identity signature first (TOFU: nothing pinned yet).
        var trust = new ClientTrustStore(dir.File("trusted-clients.dpapi"), protector);
        // No key is pinned (null), so a valid signature leads to the trust-on-first-use decision.
        using (var verify = trust.VerifyAuthChallenge(true, "123456789", null, 3, host.Nonce, host.Crypto.PublicKey,
                   HostId, identity.PublicKey65, host.Signature))
            Assert.Equal(ClientChallengeDecisionKind.ProceedV3Tofu, verify.Decision);

        var (client, sealedAuth, clientTh) = ClientRespond(host, accessCode, "accessCode");
        using var _c = client;

        // Host side (TryHandleAuthResponseV3Async): same transcript from its own state, open, verify proof, establish.
        Assert.True(X25519.TryComputeSharedSecret(host.Crypto.PrivateKey, client.PublicKey, out var shared));
        var aad = host.Transcript(client.PublicKey);
        Assert.Equal(clientTh, aad);
        var kAuth = AuthV3Crypto.DeriveKAuth(shared, host.Nonce);
        var obj = JsonNode.Parse(AuthV3Crypto.OpenEncryptedAuth(kAuth, sealedAuth, aad))!.AsObject();
        Assert.Equal("accessCode", obj["method"]!.GetValue<string>());
        var proof = Convert.FromBase64String(obj["proof"]!.GetValue<string>());
        Assert.True(AuthV3Crypto.VerifyProofConstantTime(accessCode, aad, proof));
        // A wrong code and an empty code must both fail against the same proof.
        Assert.False(AuthV3Crypto.VerifyProofConstantTime("000000"u8, aad, proof));
        Assert.False(AuthV3Crypto.VerifyProofConstantTime(ReadOnlySpan<byte>.Empty, aad, proof));

        host.Crypto.EstablishV3FromSharedSecret(shared, host.Nonce, accessCode, aad, 99);
        Assert.Equal(3, host.Crypto.AuthVersion);
        // Once v3 is established, media must be encrypted; the v3 media test shows plaintext
        // packets are then refused.
        Assert.True(host.Crypto.RequireEncryptedMedia);
        var result = host.Crypto.EncryptControl("{\"accepted\":true}"u8);
        Assert.Equal("{\"accepted\":true}"u8.ToArray(), client.DecryptControl(result));

        // A reject is sealed under its own nonce: it never opens as an encrypted auth, and vice versa.
        var reject = AuthV3Crypto.SealAuthRejected(kAuth, "{\"errorCode\":\"invalidAccessCode\"}"u8, aad);
        Assert.Equal("{\"errorCode\":\"invalidAccessCode\"}"u8.ToArray(), AuthV3Crypto.OpenAuthRejected(kAuth, reject, aad));
        Assert.ThrowsAny<CryptographicException>(() => AuthV3Crypto.OpenEncryptedAuth(kAuth, reject, aad));
    }

    [Fact]
    public void Wrong_access_code_gives_a_proof_the_host_refuses_and_different_session_keys()
    {
        using var identity = NewIdentity();
        using var host = new HostSide(identity);
        var (client, sealedAuth, th) = ClientRespond(host, "111111"u8.ToArray(), "accessCode");
        Assert.True(X25519.TryComputeSharedSecret(host.Crypto.PrivateKey, client.PublicKey, out var shared));
        var kAuth = AuthV3Crypto.DeriveKAuth(shared, host.Nonce);
        var obj = JsonNode.Parse(AuthV3Crypto.OpenEncryptedAuth(kAuth, sealedAuth, th))!.AsObject();
        // The host checks the proof against its own code, 222222, while the client proved 111111.
        Assert.False(AuthV3Crypto.VerifyProofConstantTime("222222"u8, th, Convert.FromBase64String(obj["proof"]!.GetValue<string>())));

        // The access code feeds the session keys. A host keyed with another code cannot exchange
        // control frames with the client even if the proof step is skipped.
        host.Crypto.EstablishV3FromSharedSecret(shared, host.Nonce, "222222"u8, th, 1);
        Assert.ThrowsAny<CryptographicException>(() => client.DecryptControl(host.Crypto.EncryptControl("x"u8)));
    }

    public static TheoryData<string> TranscriptFields => new() { "version", "nonce", "hostPub", "requiresCode", "name", "deviceId", "identity", "signature", "clientPub" };

    [Theory]
    [MemberData(nameof(TranscriptFields))]
    public void Transcript_binds_every_field_so_a_swapped_field_cannot_open_the_sealed_auth(string field)
    {
        // Entries 0 to 4 are the baseline fields; entry 5 is the replacement swapped into one
        // field at a time.
        var b = Enumerable.Range(0, 6).Select(_ => RandomNumberGenerator.GetBytes(32)).ToArray();
        byte[] H(uint v = 3, byte[]? n = null, byte[]? hp = null, bool rc = true, string name = HostName, string id = HostId,
            byte[]? ik = null, byte[]? sig = null, byte[]? cp = null) =>
            AuthV3Crypto.ComputeTranscriptHash(v, n ?? b[0], hp ?? b[1], rc, name, id, ik ?? b[2], sig ?? b[3], cp ?? b[4]);
        var baseline = H();
        var changed = field switch
        {
            "version" => H(v: 2),
            "nonce" => H(n: b[5]),
            "hostPub" => H(hp: b[5]),
            "requiresCode" => H(rc: false),
            "name" => H(name: "Office PD"), // same length: the bytes, not just the size, are bound
            "deviceId" => H(id: "987-654-321"),
            "identity" => H(ik: b[5]),
            "signature" => H(sig: b[5]),
            _ => H(cp: b[5]),
        };
        Assert.NotEqual(baseline, changed);
        var k = RandomNumberGenerator.GetBytes(32);
        var sealed_ = AuthV3Crypto.SealEncryptedAuth(k, "{}"u8, baseline);
        Assert.ThrowsAny<CryptographicException>(() => AuthV3Crypto.OpenEncryptedAuth(k, sealed_, changed));
        // The device id is bound in its normalized form.
        Assert.Equal(H(id: "123456789"), baseline);
    }

    [Fact]
    public void Key_derivation_refuses_zero_secrets_low_order_points_and_bad_lengths()
    {
        // An all-zero shared secret must throw rather than derive keys.
        var zero = new byte[32];
        var nonce = RandomNumberGenerator.GetBytes(32);
        Assert.ThrowsAny<CryptographicException>(() => AuthV3Crypto.DeriveKAuth(zero, nonce));
        Assert.ThrowsAny<CryptographicException>(() => AuthV3Crypto.DeriveSessionKeys(zero, nonce, "1"u8, nonce));
        // A 16-byte nonce and a 31-byte transcript are rejected as argument errors.
        Assert.Throws<ArgumentException>(() => AuthV3Crypto.DeriveKAuth(nonce, new byte[16]));
        Assert.Throws<ArgumentException>(() => AuthV3Crypto.ComputeProof("1"u8, new byte[31]));
        // A proof of the wrong length yields false rather than an exception.
        Assert.False(AuthV3Crypto.VerifyProofConstantTime("1"u8, nonce, new byte[16]));

        // The all-zero point (low order) gives no shared secret.
        var (priv, _) = X25519.GenerateKeyPair();
        Assert.False(X25519.TryComputeSharedSecret(priv, new byte[32], out _));

        // Any non-zero 32 bytes serve as the shared secret here.
        using var keys = AuthV3Crypto.DeriveSessionKeys(nonce, RandomNumberGenerator.GetBytes(32), "1"u8, RandomNumberGenerator.GetBytes(32));
        var all = new[] { keys.KH2cControl, keys.KC2hControl, keys.KH2cMedia, keys.KC2hMedia, keys.KP2pAuth };
        // All five directional and purpose keys must differ, so a key for one direction or use
        // never opens another's data.
        Assert.Equal(5, all.Select(Convert.ToHexString).Distinct().Count());
    }

    [Fact]
    public void Identity_signature_verifies_only_for_the_same_nonce_key_and_device_id()
    {
        using var identity = NewIdentity();
        var nonce = RandomNumberGenerator.GetBytes(32);
        var eph = RandomNumberGenerator.GetBytes(32);
        var sig = identity.SignChallenge(nonce, eph, HostId);
        Assert.Equal(HostIdentityP256.SignatureLength, sig.Length);
        Assert.True(HostIdentityP256.VerifyChallenge(identity.PublicKey65, nonce, eph, HostId, sig));
        Assert.False(HostIdentityP256.VerifyChallenge(identity.PublicKey65, nonce, eph, "987-654-321", sig));
        // Swapping the nonce and ephemeral key breaks the signature, so their order is bound.
        Assert.False(HostIdentityP256.VerifyChallenge(identity.PublicKey65, eph, nonce, HostId, sig));
        Assert.False(HostIdentityP256.VerifyChallenge(identity.PublicKey65, nonce, eph, HostId, new byte[64]));
        using var other = NewIdentity();
        Assert.False(HostIdentityP256.VerifyChallenge(other.PublicKey65, nonce, eph, HostId, sig));

        // Converting P1363 to DER and back must reproduce the 64-byte signature exactly.
        var der = HostIdentityP256.ConvertP1363ToDer(sig);
        Assert.True(HostIdentityP256.TryConvertDerToP1363(der, out var back));
        Assert.Equal(sig, back);
    }

    /// <summary>
    /// Only exactly nine digits, after spaces and dashes are removed, become the dashed form; other
    /// lengths and the empty string pass through unchanged.
    /// </summary>
    [Theory]
    [InlineData("123456789", "123-456-789")]
    [InlineData(" 123 456 789 ", "123-456-789")]
    [InlineData("123-456-789", "123-456-789")]
    [InlineData("12345", "12345")]
    [InlineData("1234567890", "1234567890")]
    [InlineData("", "")]
    public void Device_ids_normalize_to_the_dotted_form_only_with_nine_digits(string raw, string expected)
        => Assert.Equal(expected, AuthV3Crypto.NormalizeDeviceId(raw));

    /// <summary>A fresh identity made through the store, as the host makes it.</summary>
    internal static HostIdentityKeyPair NewIdentity()
    {
        using var dir = new TempDir();
        return HostIdentityStore.LoadOrCreateAtPath(dir.File("id"), false, false, new TestSecretProtector());
    }
}
