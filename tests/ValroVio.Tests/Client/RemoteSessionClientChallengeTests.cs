using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ValroVio.Client;
using ValroVio.Protocol;
using ValroVio.Tests.Protocol;

namespace ValroVio.Tests.Client;

/// <summary>
/// The client dials a loopback "host" directly; the host answers hello with an authChallenge, and
/// the client's trust store decides: every Abort* closes the connection, the proceed kinds send
/// an authResponse.
/// </summary>
public class RemoteSessionClientChallengeTests
{
    /// <summary>
    /// Tofu starts from an empty store. Pinned stores this identity. Legacy offers authVersion 2
    /// with nothing pinned. AntiDowngrade offers version 2 after a v3 pin. UnsupportedVersion
    /// offers 9. StorageError makes the store file unreadable. TargetMismatch ties the address to
    /// another code. InvalidSignature sends zeros. IdentityChanged pins another key.
    /// </summary>
    public enum Case { Tofu, Pinned, Legacy, StorageError, TargetMismatch, InvalidSignature, IdentityChanged, AntiDowngrade, UnsupportedVersion }

    private static readonly string HostId = AuthV3Crypto.NormalizeDeviceId("123456789");

    [Theory]
    [InlineData(Case.Tofu, true)]
    [InlineData(Case.Pinned, true)]
    [InlineData(Case.Legacy, true)]
    [InlineData(Case.StorageError, false)]
    [InlineData(Case.TargetMismatch, false)]
    [InlineData(Case.InvalidSignature, false)]
    [InlineData(Case.IdentityChanged, false)]
    [InlineData(Case.AntiDowngrade, false)]
    [InlineData(Case.UnsupportedVersion, false)]
    public async Task Challenge_aborts_on_every_abort_decision_and_answers_on_tofu_pinned_and_legacy(Case c, bool proceeds)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var dir = new TempDir();
        var storePath = dir.File("trust.dpapi");
        var store = new ClientTrustStore(storePath, new TestSecretProtector());
        using var identity = AuthTests.NewIdentity();
        using var other = AuthTests.NewIdentity();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            switch (c)
            {
                case Case.Pinned or Case.AntiDowngrade:
                    // Stores a v3 session for this device code with this identity's key, so the
                    // later challenge matches a pinned key.
                    store.CommitSuccessfulV3Session(HostId, null, HostId, identity.PublicKey65, null, default);
                    break;
                case Case.IdentityChanged:
                    store.CommitSuccessfulV3Session(HostId, null, HostId, other.PublicKey65, null, default);
                    break;
                case Case.TargetMismatch:
                    // This LAN address was last seen as another device code.
                    var otherId = AuthV3Crypto.NormalizeDeviceId("111111111");
                    // The address key is loopback plus the same port the client dials below.
                    store.CommitSuccessfulV3Session(otherId, ClientTrustStore.NormalizeLanAddressKey("127.0.0.1", port),
                        otherId, other.PublicKey65, null, default);
                    break;
                case Case.StorageError:
                    // Three bytes replace the store file, so reading it fails.
                    File.WriteAllBytes(storePath, new byte[] { 1, 2, 3 });
                    break;
            }

            using var client = new RemoteSessionClient();
            // The trust store and the log go to the temp dir instead of the user profile.
            foreach (var (field, value) in new (string, object)[] { ("_trustStore", store), ("_log", new ClientRollingLog(dir.File("client.log"))) })
                typeof(RemoteSessionClient).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(client, value);
            var closed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.ConnectionStateChanged += (up, reason) => { if (!up) closed.TrySetResult(reason); };

            // The first false means no relay. The data port is port + 1 and "123456" is the access
            // code offered.
            var connect = client.ConnectAsync(new ClientConnectConfig(false, "", "", "", "127.0.0.1", port, port + 1,
                "123456", "balancedHD", 60, 28_000_000, 1920, 1080, "yuv420", false, false, true, false));
            using var tcp = await listener.AcceptTcpClientAsync(cts.Token);
            var stream = tcp.GetStream();
            Assert.Equal("hello", (await ReadFrameAsync(stream, cts.Token))?["type"]?.GetValue<string>());
            await connect;

            using var hostCrypto = new CryptoSession("host");
            var nonce = RandomNumberGenerator.GetBytes(32);
            // 64 zero bytes have a signature's length but sign nothing.
            var signature = c == Case.InvalidSignature
                ? new byte[64]
                : identity.SignChallenge(nonce, hostCrypto.PublicKey, HostId);
            // Version 2 is the legacy path when nothing is pinned, but a downgrade after a v3 pin.
            int version = c switch { Case.Legacy or Case.AntiDowngrade => 2, Case.UnsupportedVersion => 9, _ => 3 };
            var challenge = new JsonObject
            {
                ["nonce"] = Convert.ToBase64String(nonce),
                ["hostPublicKey"] = Convert.ToBase64String(hostCrypto.PublicKey),
                ["authVersion"] = version,
                ["hostDeviceID"] = HostId,
                ["hostDeviceName"] = "Loopback Host",
                ["hostIdentityKey"] = Convert.ToBase64String(identity.PublicKey65),
                ["identitySignature"] = Convert.ToBase64String(signature),
                ["requiresAccessCode"] = true,
            };
            await stream.WriteAsync(ValroVioConstants.FramePayload(ValroVioConstants.BuildControlJson("authChallenge", challenge)), cts.Token);

            JsonObject? reply;
            // Frames other than authResponse are skipped. A null reply means the client closed the
            // connection without answering.
            do reply = await ReadFrameAsync(stream, cts.Token);
            while (reply is not null && reply["type"]?.GetValue<string>() != "authResponse");

            if (proceeds)
            {
                Assert.NotNull(reply);
                // A proceeding client must not have reported a close by the time it answers.
                Assert.False(closed.Task.IsCompleted);
                var payload = reply!["payload"]!.AsObject();
                // A version 2 answer carries accessCodeProof, and a version 3 answer carries
                // encryptedAuth.
                Assert.True(payload.ContainsKey(c == Case.Legacy ? "accessCodeProof" : "encryptedAuth"));
            }
            else
            {
                Assert.Null(reply);
                // The reason may be raised just after the socket closes.
                Assert.False(string.IsNullOrEmpty(await closed.Task.WaitAsync(cts.Token)));
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void Disconnect_keeps_uploads_to_resume_but_not_those_of_a_clipboard_batch()
    {
        using var dir = new TempDir();
        using var client = new RemoteSessionClient();
        // Looks up a private instance field by name. A rename breaks the test at the '!' operator.
        var field = (string name) => typeof(RemoteSessionClient).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!;
        field("_log").SetValue(client, new ClientRollingLog(dir.File("client.log")));
        // One plain upload and one of a clipboard batch in flight, as OfferUploadStateAsync leaves them.
        var stateType = typeof(RemoteSessionClient).GetNestedType("OutgoingUploadState", BindingFlags.NonPublic)!;
        var active = (System.Collections.IDictionary)field("_activeUploads").GetValue(client)!;
        foreach (var (tid, batch) in new[] { ("plain", (string?)null), ("clip", "batch-1") })
        {
            var state = Activator.CreateInstance(stateType)!;
            // ClipboardTransferID is null for the plain upload and a batch id for the clipboard
            // one. That field alone decides which upload survives Disconnect.
            foreach (var (name, value) in new[] { ("TransferID", tid), ("FilePath", tid), ("FileName", tid), ("Sha256Hex", ""), ("ClipboardTransferID", batch) })
                stateType.GetField(name)!.SetValue(state, value);
            active[tid] = state;
        }

        // Disconnect must move only the plain upload into _resumableUploads and empty
        // _activeUploads.
        client.Disconnect();
        var resumable = (System.Collections.IDictionary)field("_resumableUploads").GetValue(client)!;
        Assert.Equal(new object[] { "plain" }, resumable.Keys.Cast<object>());
        Assert.Empty(active);
    }

    /// <summary>One length-prefixed plaintext control frame, or null when the client closed the connection.</summary>
    private static async Task<JsonObject?> ReadFrameAsync(NetworkStream stream, CancellationToken ct)
    {
        var len = new byte[4];
        if (!await ReadExactAsync(stream, len, ct)) return null;
        // The 4-byte big-endian length prefix is the same framing that FramePayload writes.
        var body = new byte[BinaryPrimitives.ReadUInt32BigEndian(len)];
        if (!await ReadExactAsync(stream, body, ct)) return null;
        return JsonNode.Parse(body)?.AsObject();
    }

    private static async Task<bool> ReadExactAsync(NetworkStream stream, byte[] buf, CancellationToken ct)
    {
        for (int read = 0; read < buf.Length;)
        {
            int n;
            // An IOException from a reset counts as a close, the same as a 0-byte read.
            try { n = await stream.ReadAsync(buf.AsMemory(read), ct); }
            catch (IOException) { return false; }
            if (n == 0) return false;
            read += n;
        }
        return true;
    }
}
