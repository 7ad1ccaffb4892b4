using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ValroVio.Client;
using ValroVio.Host;
using ValroVio.Protocol;
using ValroVio.Relay;
using ValroVio.Tests.Protocol;

namespace ValroVio.Tests.Host;

/// <summary>
/// A real viewer (RemoteSessionClient) reaching the host's own session handlers on loopback: by
/// device code through the relay stand-in, and by address on the LAN. The host's identity and
/// trusted devices, and the viewer's trust store, live in a temp dir.
/// </summary>
[Collection("Host program")]
public sealed class ConnectJobTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly List<WinDisplayInfo> _displays = new() { new(1, "Test", 1920, 1080, 0, 0, true) };
    private readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(60));

    public ConnectJobTests()
    {
        var protector = new TestSecretProtector();
        SetHostField("_hostIdentity", HostIdentityStore.LoadOrCreateAtPath(_dir.File("identity"), false, false, protector));
        SetHostField("_trustedDeviceStore", new HostTrustedDeviceStore(_dir.File("trusted"), false, false, protector));
    }

    public void Dispose()
    {
        _cts.Cancel();
        SetHostField("_hostIdentity", null);
        SetHostField("_trustedDeviceStore", null);
        _dir.Dispose();
    }

    private static void SetHostField(string name, object? value) => ProgramStartTests.StaticField(name).SetValue(null, value);

    private static object? CallHost(string name, params object?[] args) => ProgramStartTests.Call(name, args);

    private RemoteSessionClient NewViewer(string trustStore = "client-trust")
    {
        var client = new RemoteSessionClient();
        var store = new ClientTrustStore(_dir.File(trustStore), new TestSecretProtector());
        foreach (var (field, value) in new (string, object)[] { ("_trustStore", store), ("_log", new ClientRollingLog(_dir.File("client.log"))) })
            typeof(RemoteSessionClient).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(client, value);
        return client;
    }

    /// <summary>A viewer's connect: by device code through a relay when one is given, else to the loopback port.</summary>
    private static ClientConnectConfig Target(string relayUrl, string deviceId, int port, string accessCode) =>
        new(relayUrl.Length > 0, relayUrl, deviceId, "", "127.0.0.1", port, port + 1, accessCode,
            "balancedHD", 60, 28_000_000, 1920, 1080, "yuv420", false, false, true, false);

    /// <summary>Connects and waits for the first connection state: (true, _) once authenticated, else the reason.</summary>
    private async Task<(bool Up, string Reason)> ConnectAsync(RemoteSessionClient client, ClientConnectConfig target)
    {
        var state = new TaskCompletionSource<(bool, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<bool, string> onState = (up, reason) => state.TrySetResult((up, reason));
        client.ConnectionStateChanged += onState;
        try
        {
            await client.ConnectAsync(target);
            return await state.Task.WaitAsync(_cts.Token);
        }
        finally
        {
            client.ConnectionStateChanged -= onState;
        }
    }

    [Fact]
    public async Task Viewer_ConnectsByDeviceCodeThroughRelay()
    {
        using var relay = new RelayStandIn(IPAddress.Loopback, 0, 0, null);
        relay.Start();
        _ = relay.RunAsync(_cts.Token);
        var relayUrl = $"tcp://127.0.0.1:{relay.TcpPort}";
        // No device id: the relay assigns one, which the host then shows.
        var opts = ProgramStartTests.ParseArgs("--relay", relayUrl, "--name", "RelayHost", "--access-code", "482913");
        var loop = (Task)CallHost("RelayLoopAsync", _displays, opts, "", _cts.Token)!;
        string? deviceId;
        while (string.IsNullOrEmpty(deviceId = (string?)opts.GetType().GetField("DeviceID")!.GetValue(opts)))
            await Task.Delay(20, _cts.Token);
        Assert.Matches("^[0-9]{3}-[0-9]{3}-[0-9]{3}$", deviceId);

        // A viewer that was refused disconnects only after reporting it, so the next connect uses
        // a viewer of its own.
        using var refused = NewViewer("refused-trust");
        var unknown = await ConnectAsync(refused, Target(relayUrl, "000-000-001", 0, "482913"));
        Assert.False(unknown.Up);
        Assert.Contains("not online", unknown.Reason);

        using var viewer = NewViewer();
        var (up, why) = await ConnectAsync(viewer, Target(relayUrl, deviceId, 0, "482913"));
        Assert.True(up, why);
        Assert.Equal("RelayHost", viewer.HostName);
        Assert.Single(ActiveViewersOf());

        // The viewer leaving reaches the host as the relay's peerDisconnected.
        viewer.Disconnect();
        while (ActiveViewersOf().Count > 0) await Task.Delay(20, _cts.Token);
        _cts.Cancel();
        await loop.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Viewer_ConnectsByAddressWithCodeThenOnSavedCredential_WrongCodeRefused()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var opts = ProgramStartTests.ParseArgs("--relay", "", "--name", "LanHost", "--access-code", "482913");
        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
                _ = CallHost("HandleClientAsync", await listener.AcceptTcpClientAsync(_cts.Token), null, _displays, opts, "", _cts.Token);
        });
        var trusted = (HostTrustedDeviceStore)ProgramStartTests.StaticField("_trustedDeviceStore").GetValue(null)!;

        using var viewer = NewViewer();
        var (up, why) = await ConnectAsync(viewer, Target("", "", port, "482913"));
        Assert.True(up, why);
        Assert.Equal("LanHost", viewer.HostName);
        Assert.Equal(1, trusted.Count);
        viewer.Disconnect();
        while (ActiveViewersOf().Count > 0) await Task.Delay(20, _cts.Token);

        // The host's grant lets the same viewer back in without the code.
        (up, why) = await ConnectAsync(viewer, Target("", "", port, ""));
        Assert.True(up, why);
        viewer.Disconnect();

        using var stranger = NewViewer("stranger-trust");
        (up, why) = await ConnectAsync(stranger, Target("", "", port, "000000"));
        Assert.False(up);
        Assert.Contains("访问码错误", why);
        Assert.Equal(1, trusted.Count);
    }

    private static System.Collections.IDictionary ActiveViewersOf() =>
        (System.Collections.IDictionary)ProgramStartTests.StaticField("ActiveViewers").GetValue(null)!;
}
