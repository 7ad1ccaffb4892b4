using System.Reflection;
using System.Text;
using ValroVio.Protocol;

namespace ValroVio.Tests.Protocol;

public class SettingsTests
{
    private static SavedHostEntry Relay(string id, string? code = null) => new() { Mode = "relay", DeviceID = id, SavedAccessCode = code };

    [Fact]
    public void Client_settings_save_and_load_saved_hosts_with_the_access_code_protected_on_disk()
    {
        using var dir = new TempDir();
        var path = dir.File("client-settings.json");
        var p = new TestSecretProtector();
        var s = new ClientSettings { TargetFps = 120, CustomRelayUrl = "wss://mine.test/ws" };
        // save: false keeps RecordHost from writing, so the file is written once, by SaveToPath.
        s.RecordHost(Relay("123456789", "482913"), save: false);
        s.RecordHost(new SavedHostEntry { Mode = "direct", Host = "host.lan", ControlPort = 9600, CustomNickname = "NAS" }, save: false);
        s.SaveToPath(path, p);

        var json = File.ReadAllText(path);
        Assert.DoesNotContain("482913", json);
        Assert.Contains("SavedAccessCodeEncrypted", json);

        var loaded = ClientSettings.LoadFromPath(path, p);
        Assert.Equal((120, "wss://mine.test/ws"), (loaded.TargetFps, loaded.CustomRelayUrl));
        // The most recently recorded host comes first. A direct host's Id is host:port.
        Assert.Equal(new[] { "host.lan:9600", "123456789" }, loaded.RecentHosts.Select(h => h.Id));
        Assert.Equal("482913", loaded.RecentHosts[1].SavedAccessCode);
        // A nickname takes the place of the title. A device ID is shown in groups of three
        // separated by a middle dot.
        Assert.Equal(("NAS", "123·456·789"), (loaded.RecentHosts[0].DisplayTitle, loaded.RecentHosts[1].DisplayTitle));

        // Saving again without a change keeps the same ciphertext; changing the code re-protects it.
        var before = loaded.RecentHosts[1].SavedAccessCodeEncrypted;
        loaded.SaveToPath(path, p);
        Assert.Equal(before, ClientSettings.LoadFromPath(path, p).RecentHosts[1].SavedAccessCodeEncrypted);
        loaded.RecentHosts[1].SavedAccessCode = "000111";
        loaded.SaveToPath(path, p);
        Assert.Equal("000111", ClientSettings.LoadFromPath(path, p).RecentHosts[1].SavedAccessCode);

        // Another user's protector cannot open it: the code is dropped, the host is kept.
        var foreign = ClientSettings.LoadFromPath(path, new TestSecretProtector());
        Assert.Equal(2, foreign.RecentHosts.Count);
        Assert.Null(foreign.RecentHosts[1].SavedAccessCode);
    }

    [Fact]
    public void Recording_a_known_host_moves_it_first_keeps_its_metadata_and_the_list_is_capped()
    {
        var s = new ClientSettings();
        s.RecordHost(new SavedHostEntry { Mode = "relay", DeviceID = "111222333", CustomNickname = "Home", MacAddress = "aa:bb" }, save: false);
        // The first host plus 30 more is 31 entries, capped to 24, which drops the oldest entry,
        // the first host.
        for (var i = 0; i < 30; i++)
            s.RecordHost(Relay($"9000000{i:00}"), save: false);
        Assert.Equal(24, s.RecentHosts.Count);
        Assert.DoesNotContain(s.RecentHosts, h => h.Id == "111222333");

        s.RecordHost(new SavedHostEntry { Mode = "relay", DeviceID = "900000029", HostName = "Desk" }, save: false);
        // Re-recording a known ID does not add an entry, and the HostName from the earlier record
        // survives a later record without one.
        s.RecordHost(Relay("900000029"), save: false);
        Assert.Equal(24, s.RecentHosts.Count);
        Assert.Equal(("900000029", "Desk"), (s.RecentHosts[0].Id, s.RecentHosts[0].HostName));

        // Metadata values are trimmed.
        s.UpdateHostMetadata("900000029", platform: "windows", osVersion: " 11 ", save: false);
        Assert.Equal("11", s.RecentHosts[0].OsVersion);
    }

    [Fact]
    public void Legacy_plaintext_codes_and_official_ws_urls_are_migrated_on_load()
    {
        using var dir = new TempDir();
        var path = dir.File("client-settings.json");
        File.WriteAllText(path, """
            { "CustomRelayUrl": "ws://relay.test:9502/ws",
              "RecentHosts": [ { "Mode": "relay", "DeviceID": "123456789", "SavedAccessCode": "555666", "RelayUrl": "ws://relay.test:9502/ws" } ] }
            """);
        var cfg = new BuiltInRelayConfig { Nodes = { new BuiltInRelayNode { Endpoint = "wss://relay.test:9502/ws", SpkiPins = { new string('a', 64) } } } };
        var p = new TestSecretProtector();

        var s = ClientSettings.LoadFromPath(path, p, cfg);
        Assert.Equal("555666", s.RecentHosts[0].SavedAccessCode);
        Assert.Equal(("wss://relay.test:9502/ws", "wss://relay.test:9502/ws"), (s.CustomRelayUrl, s.RecentHosts[0].RelayUrl));

        var json = File.ReadAllText(path);
        Assert.DoesNotContain("555666", json);
        Assert.DoesNotContain("ws://relay.test", json);
        // The file was rewritten, so a later load without the relay config still decrypts the
        // code.
        Assert.Equal("555666", ClientSettings.LoadFromPath(path, p).RecentHosts[0].SavedAccessCode);
    }

    [Fact]
    public void Missing_or_broken_settings_files_load_defaults()
    {
        using var dir = new TempDir();
        Assert.Empty(ClientSettings.LoadFromPath(dir.File("none.json"), new TestSecretProtector()).RecentHosts);
        File.WriteAllText(dir.File("bad.json"), "{ not json");
        // Unparseable JSON falls back to defaults, where TargetFps is 60.
        Assert.Equal(60, ClientSettings.LoadFromPath(dir.File("bad.json"), new TestSecretProtector()).TargetFps);
    }

    [Fact]
    public void Host_settings_that_cannot_be_read_are_kept_and_only_corrupt_ones_are_replaced()
    {
        using var dir = new TempDir();
        var path = dir.File("host-settings.json");
        // LoadOrCreateAtPath is private. DoNotWrapExceptions lets its IOException reach the assert
        // directly instead of wrapped in a TargetInvocationException.
        var load = typeof(HostSettings).GetMethod("LoadOrCreateAtPath", BindingFlags.NonPublic | BindingFlags.Static)!;
        HostSettings Load() => (HostSettings)load.Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object?[] { path, false, null, null }, null)!;
        var saved = "{\"DeviceID\":\"123456789\",\"DeviceName\":\"Desk\",\"AccessCode\":\"482913\",\"OwnerToken\":\"owner\"}";
        File.WriteAllText(path, saved);

        // Held open by another process at start: the error goes on and the file stays.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.ThrowsAny<IOException>(() => Load());
        Assert.Equal(saved, File.ReadAllText(path));
        Assert.Equal("owner", Load().OwnerToken);

        // Only corrupt content is replaced, with fresh settings that have an empty DeviceID and a
        // new 6-character access code.
        File.WriteAllText(path, "{ not json");
        var fresh = Load();
        Assert.Equal(("", 6), (fresh.DeviceID, fresh.AccessCode.Length));
    }

    // ---- local host IPC (one JSON line each way) ----

    [Fact]
    public void Local_ipc_request_and_status_response_round_trip_as_single_lines()
    {
        var reqBytes = HostLocalStatusChannel.SerializeRequest(new HostLocalIpcRequest
        {
            Command = "updateSecuritySettings", RejectLegacyClients = true, TrustedDevicesOnly = null,
        });
        var line = Encoding.UTF8.GetString(reqBytes);
        // The request is exactly one line, ending in '\n' with no newline inside.
        Assert.EndsWith("\n", line);
        Assert.DoesNotContain("\n", line.TrimEnd('\n'));
        var req = HostLocalStatusChannel.DeserializeRequest(line.TrimEnd('\n'))!;
        Assert.Equal(("updateSecuritySettings", (bool?)true, (bool?)null), (req.Command, req.RejectLegacyClients, req.TrustedDevicesOnly));

        var resp = new HostLocalIpcResponse
        {
            Ok = true,
            Status = new HostRuntimeStatus
            {
                Pid = 4242, Running = true, DeviceID = "123-456-789", AccessCode = "482913", TrustedDeviceCount = 1,
                ActiveViewers = new() { "Laptop (Windows)" },
                RecentPairings = new() { new PairingNotificationEvent { Sequence = 3, DeviceName = "Phone", Platform = "iOS", PairedAtUnixMs = 1700000000000 } },
            },
            TrustedDevices = new() { new TrustedDeviceInfo { TrustedDeviceID = new string('c', 32), DeviceName = "Phone" } },
        };
        var respLine = Encoding.UTF8.GetString(HostLocalStatusChannel.SerializeResponse(resp));
        Assert.Single(respLine.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        var back = HostLocalStatusChannel.DeserializeResponse(respLine.Trim())!;
        Assert.True(back.Ok);
        Assert.Equal((4242, "123-456-789", "482913"), (back.Status!.Pid, back.Status.DeviceID, back.Status.AccessCode));
        Assert.Equal("Laptop (Windows)", back.Status.ActiveViewers!.Single());
        Assert.Equal((3L, "Phone"), (back.Status.RecentPairings![0].Sequence, back.Status.RecentPairings[0].DeviceName));
        Assert.Equal(new string('c', 32), back.TrustedDevices!.Single().TrustedDeviceID);
        // MaxTrustedDevices is never set on the response, so the 64 comes from its default.
        Assert.Equal(64, back.MaxTrustedDevices);

        // Malformed JSON and a non-object both give null. An empty object still parses, with Ok
        // false.
        Assert.Null(HostLocalStatusChannel.DeserializeRequest("{ broken"));
        Assert.Null(HostLocalStatusChannel.DeserializeResponse("[1,2]"));
        Assert.False(HostLocalStatusChannel.DeserializeResponse("{}")!.Ok);
    }
}
