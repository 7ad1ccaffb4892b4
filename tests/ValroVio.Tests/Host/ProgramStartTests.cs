using System.Buffers.Binary;
using System.Collections;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using ValroVio.Host;
using ValroVio.Protocol;

namespace ValroVio.Tests.Host;

/// <summary>
/// The host's start as Main joins it, for the parts that run off Windows. Program keeps these
/// members private, so the tests reach them by name.
/// </summary>
public class ProgramStartTests
{
    private static object? Call(string name, params object?[] args) =>
        typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    private static object? Field(object target, string name) => target.GetType().GetField(name)!.GetValue(target);

    private static object ParseArgs(params string[] args) =>
        Call("ParseArgs", args, new HostSettings(), BuiltInRelayConfig.Load(), null)!;

    private static IDictionary ActiveViewers() =>
        (IDictionary)typeof(Program).GetField("ActiveViewers", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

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
    public async Task RelaySession_RegistersThenServesAndDropsRelayViewer()
    {
        using var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        var port = ((IPEndPoint)relay.LocalEndpoint).Port;
        var opts = ParseArgs("--relay", $"tcp://127.0.0.1:{port}", "--device-id", "123456789", "--name", "TestHost");
        var displays = new List<WinDisplayInfo> { new(1, "Test", 1920, 1080, 0, 0, true) };
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var loop = (Task)Call("RelayLoopAsync", displays, opts, "", cts.Token)!;

        using var host = await relay.AcceptTcpClientAsync(cts.Token);
        var stream = host.GetStream();
        var register = await ReadEnvelopeAsync(stream, cts.Token);
        Assert.Equal("register", register["type"]?.GetValue<string>());
        Assert.Equal("123-456-789", register["deviceID"]?.GetValue<string>());
        Assert.Equal("TestHost", register["deviceName"]?.GetValue<string>());

        await WriteEnvelopeAsync(stream, new JsonObject { ["type"] = "peerJoined", ["sessionToken"] = "tok-0123456789", ["peerName"] = "Viewer" }, cts.Token);
        JsonObject? challenge = null;
        while (challenge is null)
        {
            var env = await ReadEnvelopeAsync(stream, cts.Token);
            if (env["type"]?.GetValue<string>() != "controlData") continue;
            Assert.Equal("tok-0123456789", env["sessionToken"]?.GetValue<string>());
            var control = JsonNode.Parse(Convert.FromBase64String(env["payload"]!.GetValue<string>()))!.AsObject();
            if (control["type"]?.GetValue<string>() == "authChallenge") challenge = control["payload"]!.AsObject();
        }
        Assert.Equal(32, Convert.FromBase64String(challenge["nonce"]!.GetValue<string>()).Length);
        Assert.Equal("123-456-789", challenge["hostDeviceID"]?.GetValue<string>());
        Assert.Single(ActiveViewers());

        await WriteEnvelopeAsync(stream, new JsonObject { ["type"] = "peerDisconnected", ["sessionToken"] = "tok-0123456789" }, cts.Token);
        while (ActiveViewers().Count > 0) await Task.Delay(20, cts.Token);

        cts.Cancel();
        await loop.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task LanViewer_GetsHelloAndChallengeThenLeavesOnDisconnect()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var viewer = new TcpClient();
        await viewer.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var accepted = await listener.AcceptTcpClientAsync();
        var displays = new List<WinDisplayInfo> { new(1, "Test", 1920, 1080, 0, 0, true) };
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var session = (Task)Call("HandleClientAsync", accepted, null, displays, ParseArgs("--relay", "", "--name", "LanHost"), "", cts.Token)!;

        Assert.Equal("hello", (await ReadEnvelopeAsync(viewer.GetStream(), cts.Token))["type"]?.GetValue<string>());
        var challenge = await ReadEnvelopeAsync(viewer.GetStream(), cts.Token);
        Assert.Equal("authChallenge", challenge["type"]?.GetValue<string>());
        Assert.Equal("LanHost", challenge["payload"]?["hostDeviceName"]?.GetValue<string>());
        Assert.Single(ActiveViewers());

        viewer.Close();
        await session.WaitAsync(cts.Token);
        Assert.Empty(ActiveViewers());
    }

    [Fact]
    public async Task StatusPipe_AnswersGetStatusInStatusChannelFormat()
    {
        var name = "vv-status-" + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync(5000));
        await client.WriteAsync(HostLocalStatusChannel.SerializeRequest(new HostLocalIpcRequest { Command = "getStatus" }));

        await ((Task)Call("HandleLocalStatusPipeClientAsync", server, ParseArgs("--relay", ""), CancellationToken.None)!).WaitAsync(TimeSpan.FromSeconds(5));

        using var reader = new StreamReader(client);
        var reply = HostLocalStatusChannel.DeserializeResponse((await reader.ReadLineAsync())!);
        Assert.True(reply?.Ok);
        Assert.True(reply!.Status!.Running);
        Assert.Equal(Environment.ProcessId, reply.Status.Pid);
    }

    private static async Task<JsonObject> ReadEnvelopeAsync(NetworkStream s, CancellationToken ct)
    {
        var header = new byte[4];
        await s.ReadExactlyAsync(header, ct);
        var body = new byte[BinaryPrimitives.ReadUInt32BigEndian(header)];
        await s.ReadExactlyAsync(body, ct);
        return JsonNode.Parse(body)!.AsObject();
    }

    private static Task WriteEnvelopeAsync(NetworkStream s, JsonObject env, CancellationToken ct) =>
        s.WriteAsync(ValroVioConstants.FramePayload(Encoding.UTF8.GetBytes(env.ToJsonString())), ct).AsTask();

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
