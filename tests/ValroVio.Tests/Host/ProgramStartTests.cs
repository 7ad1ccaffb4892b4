using System.Collections;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ValroVio.Host;
using ValroVio.Protocol;
using ValroVio.Tests.Protocol;

namespace ValroVio.Tests.Host;

/// <summary>
/// The host's start as Main joins it, for the parts that run off Windows. Program keeps these
/// members private, so the tests reach them by name.
/// </summary>
[Collection("Host program")]
public class ProgramStartTests
{
    internal static object? Call(string name, params object?[] args) =>
        typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    private static object? Field(object target, string name) => target.GetType().GetField(name)!.GetValue(target);

    internal static object ParseArgs(params string[] args) =>
        Call("ParseArgs", args, new HostSettings(), BuiltInRelayConfig.Load(), null)!;

    internal static FieldInfo StaticField(string name) => typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!;

    [Theory]
    [InlineData("--relay", "")]
    [InlineData("--relay")]
    public void ParseArgs_EmptyRelay_StaysLanOnly(params string[] args)
    {
        var opts = ParseArgs(args);

        Assert.Null(Field(opts, "RelayUrl"));
        Assert.Equal(false, Field(opts, "UsesBuiltInRelay"));
        Assert.Empty((IReadOnlyList<string>)Field(opts, "RelaySpkiPins")!);
        Assert.Matches("^[0-9]{6}$", (string)Field(opts, "AccessCode")!);
    }

    [Fact]
    public void ParseArgs_SelfHostedRelayAndSwitches()
    {
        var opts = ParseArgs("--relay", "tcp://127.0.0.1:9502", "--port", "9600", "--device-id", "123456789", "--worker", "--service-config");

        Assert.Equal("tcp://127.0.0.1:9502", Field(opts, "RelayUrl"));
        Assert.Equal(false, Field(opts, "UsesBuiltInRelay"));
        Assert.Equal(9600, Field(opts, "ControlPort"));
        Assert.Equal(true, Field(opts, "WorkerMode"));
        Assert.Equal(true, Field(opts, "UseServiceConfig"));
        Assert.Equal(false, Field(opts, "ServiceMode"));
    }

    [Fact]
    public async Task StatusPipe_AnswersGetStatusInStatusChannelFormat()
    {
        var reply = await StatusPipeAsync(new HostLocalIpcRequest { Command = "getStatus" });

        Assert.True(reply.Ok);
        Assert.True(reply.Status!.Running);
        Assert.Equal(Environment.ProcessId, reply.Status.Pid);
    }

    [Fact]
    public async Task StatusPipe_RotatesCodeRevokesTrustedDeviceAndSavesSecuritySettings()
    {
        using var dir = new TempDir();
        var store = new HostTrustedDeviceStore(dir.File("td"), false, false, new TestSecretProtector());
        Assert.True(store.TryIssueGrant("Laptop", "Windows", null, out var grant, out _, out _));
        var settings = new HostSettings { AccessCode = "old", RejectLegacyClients = true };
        // Service config: off Windows its strict ACL fails, so settings and status reach no file.
        var fields = new[] { "_useServiceConfig", "_hostSettings", "_trustedDeviceStore", "_activeAccessCode" }.Select(StaticField).ToArray();
        var saved = fields.Select(f => f.GetValue(null)).ToArray();
        object?[] test = [true, settings, store, "old"];
        for (var i = 0; i < fields.Length; i++) fields[i].SetValue(null, test[i]);
        try
        {
            var opts = ParseArgs("--relay", "");
            var rotated = await StatusPipeAsync(new HostLocalIpcRequest { Command = "regenerateAccessCode" }, opts);
            Assert.True(rotated.Ok);
            Assert.Matches("^[0-9]{6}$", rotated.AccessCode);
            Assert.Equal(rotated.AccessCode, StaticField("_activeAccessCode").GetValue(null));
            Assert.Equal(rotated.AccessCode, settings.AccessCode);
            Assert.Equal(rotated.AccessCode, Field(opts, "AccessCode"));

            var listed = await StatusPipeAsync(new HostLocalIpcRequest { Command = "listTrustedDevices" });
            Assert.Equal(grant!.TrustedDeviceID, Assert.Single(listed.TrustedDevices!).TrustedDeviceID);
            var revoke = new HostLocalIpcRequest { Command = "revokeTrustedDevice", TrustedDeviceID = grant.TrustedDeviceID };
            var revoked = await StatusPipeAsync(revoke);
            Assert.True(revoked.Ok);
            Assert.Empty(revoked.TrustedDevices!);
            Assert.False((await StatusPipeAsync(revoke)).Ok);

            var updated = await StatusPipeAsync(new HostLocalIpcRequest { Command = "updateSecuritySettings", TrustedDevicesOnly = true });
            Assert.True(updated.Ok);
            Assert.True(settings.TrustedDevicesOnly);
            Assert.True(settings.RejectLegacyClients);
        }
        finally
        {
            for (var i = 0; i < fields.Length; i++) fields[i].SetValue(null, saved[i]);
        }
    }

    /// <summary>A host-side viewer peer with the given fields set; the type is private to Program.</summary>
    private static IDisposable NewViewerPeer(params (string Name, object Value)[] values)
    {
        var peer = (IDisposable)Activator.CreateInstance(typeof(Program).GetNestedType("ViewerPeer", BindingFlags.NonPublic)!, true)!;
        foreach (var (name, value) in values) peer.GetType().GetField(name)!.SetValue(peer, value);
        return peer;
    }

    [Theory]
    [InlineData("fullControl", true, true)]
    [InlineData("viewOnly", true, false)]
    [InlineData("fullControl", false, false)]
    public void LastViewerLeaving_QueuesLockOnlyForFullControlViewerThatAskedForIt(string accessMode, bool lockOnDisconnect, bool locks)
    {
        using var peer = NewViewerPeer(("Authenticated", true), ("AccessMode", accessMode), ("LockOnDisconnect", lockOnDisconnect), ("LeavingKind", ViewerLeavingKind.Explicit));
        var queue = (IEnumerable)StaticField("InputWorkQueue").GetValue(null)!;
        var before = queue.Cast<object>().ToArray();

        Call("RestoreHostStateIfNoViewers", peer, "disconnected");

        var actions = queue.Cast<object>().Skip(before.Length).Select(i => i.GetType().GetProperty("CommandAction")!.GetValue(i));
        Assert.Equal(locks, actions.Contains("lockScreen"));
        // Nothing drains the input queue in tests; put back what was there.
        queue.GetType().GetMethod("Clear")!.Invoke(queue, null);
        foreach (var item in before) queue.GetType().GetMethod("Enqueue")!.Invoke(queue, [item]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Nack_resends_cached_packets_only_to_an_authenticated_peer(bool authenticated)
    {
        using var viewer = new CryptoSession();
        var crypto = new CryptoSession("controlled");
        // A peer whose pairing send failed keeps its established keys until it is closed.
        crypto.Establish(viewer.PublicKey, new byte[32], 1);
        var sent = new List<byte[]>();
        Func<byte[], Task> send = d => { sent.Add(d); return Task.CompletedTask; };
        using var peer = NewViewerPeer(("PeerId", "p1"), ("Nonce", new byte[32]), ("Crypto", crypto), ("SendMediaDatagramAsync", send), ("Authenticated", authenticated));
        var cache = (System.Collections.Concurrent.ConcurrentDictionary<uint, List<byte[]>>)StaticField("NackCache").GetValue(null)!;
        cache[0xFFFF_0000] = new VideoPacketizer(1340).PacketizeFrame(0xFFFF_0000, new byte[100], 0, true, 0);
        try
        {
            var nack = ValroVioConstants.BuildControlJson("nack", new System.Text.Json.Nodes.JsonObject { ["frameID"] = 0xFFFF_0000, ["missingChunks"] = new System.Text.Json.Nodes.JsonArray(0) });
            await (Task)Call("HandleViewerSecureFrameAsync", peer, nack, new List<WinDisplayInfo>(), null, null, ParseArgs("--relay", ""), "")!;
        }
        finally
        {
            cache.TryRemove(0xFFFF_0000, out _);
        }
        Assert.Equal(authenticated ? 1 : 0, sent.Count);
    }

    private static async Task<HostLocalIpcResponse> StatusPipeAsync(HostLocalIpcRequest request, object? opts = null)
    {
        var name = "vv-status-" + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync(5000));
        await client.WriteAsync(HostLocalStatusChannel.SerializeRequest(request));

        await ((Task)Call("HandleLocalStatusPipeClientAsync", server, opts ?? ParseArgs("--relay", ""), CancellationToken.None)!).WaitAsync(TimeSpan.FromSeconds(5));

        using var reader = new StreamReader(client);
        return HostLocalStatusChannel.DeserializeResponse((await reader.ReadLineAsync())!)!;
    }

    [Theory]
    [InlineData("sendSAS")]
    [InlineData("getStatus")]
    public async Task Broker_AnswersInStatusChannelFormat(string command)
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var server = await listener.AcceptTcpClientAsync();
        await client.GetStream().WriteAsync(HostLocalStatusChannel.SerializeRequest(new HostLocalIpcRequest { Command = command }));

        await HostBrokerService.HandleBrokerRequestAsync(server.GetStream(), CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));

        using var reader = new StreamReader(client.GetStream());
        var reply = HostLocalStatusChannel.DeserializeResponse((await reader.ReadLineAsync())!);
        Assert.NotNull(reply);
        if (command == "sendSAS")
        {
            // sas.dll exists only on Windows; elsewhere the failure comes back as the reply's error.
            Assert.Equal(OperatingSystem.IsWindows(), reply.Ok);
            if (!reply.Ok) Assert.StartsWith("SendSAS failed", reply.Error);
        }
        else
        {
            Assert.False(reply.Ok);
            Assert.Equal("unknown command", reply.Error);
        }
    }
}
