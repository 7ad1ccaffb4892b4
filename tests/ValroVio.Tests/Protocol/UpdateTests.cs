using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ValroVio.Protocol;

namespace ValroVio.Tests.Protocol;

public class UpdateTests
{
    /// <summary>
    /// Deriving the seed from a fixed string makes every signature in these tests reproducible.
    /// </summary>
    private static readonly byte[] TestSeed = SHA256.HashData("valrovio-tests-update-key"u8);
    /// <summary>
    /// 64 hex characters is the length of a SHA-256 hash.
    /// </summary>
    private static readonly string Sha = new('e', 64);

    /// <summary>A manifest signed with a key made for the test (the product key is not known here).</summary>
    private static byte[] Manifest(Action<JsonObject>? edit = null, string build = "7100", string url = "https://dl.example/ValroVio-Setup.exe")
    {
        // The signed payload has an empty portable URL and a lower-case hash, while the JSON below
        // has null and upper case. Parsing must normalise both before verifying, as the check on
        // Sha256 and PortableUrl shows.
        var sig = Ed25519.Sign(TestSeed, WindowsUpdateManifest.BuildCanonicalSigningPayload(
            "7.1.0", build, url, "", Sha, "10.0.17763", "修复若干问题"));
        var o = new JsonObject
        {
            ["version"] = "7.1.0", ["build"] = build, ["url"] = url, ["portableUrl"] = null, ["sha256"] = Sha.ToUpperInvariant(),
            ["minimumSystemVersion"] = "10.0.17763", ["notes"] = "修复若干问题", ["signature"] = Convert.ToBase64String(sig),
        };
        // Edits happen after signing, so changing any signed field breaks the signature.
        edit?.Invoke(o);
        return Encoding.UTF8.GetBytes(o.ToJsonString());
    }

    [Fact]
    public void Update_manifest_is_refused_under_the_shipped_all_zero_key()
    {
        Assert.True(WindowsUpdatePublicKey.Bytes.ToArray().All(b => b == 0));
        Assert.False(WindowsUpdateManifest.TryParseAndVerify(Manifest(), WindowsUpdatePublicKey.Bytes, out var m, out var error));
        Assert.Null(m);
        Assert.Contains("签名", error);

        // The same document verifies under the key that signed it, so the refusal above is the key's.
        Assert.True(WindowsUpdateManifest.TryParseAndVerify(Manifest(), Ed25519.PublicKeyFromSeed(TestSeed), out m, out error), error);
        Assert.Equal((Sha, ""), (m!.Sha256, m.PortableUrl));
        // Current build 7000 is below 7100, so an update is available. The same build is up to
        // date, and a system below the minimum version is unsupported.
        Assert.Equal(WindowsUpdateDecision.Available, WindowsUpdatePolicy.Decide(m, "7000", new Version(10, 0, 19045)));
        Assert.Equal(WindowsUpdateDecision.UpToDate, WindowsUpdatePolicy.Decide(m, "7100", new Version(10, 0, 19045)));
        Assert.Equal(WindowsUpdateDecision.UnsupportedSystem, WindowsUpdatePolicy.Decide(m, "7000", new Version(6, 3, 9600)));
    }

    /// <summary>
    /// The cases marked signed carry valid signatures and must still be refused by the field rules.
    /// </summary>
    public static TheoryData<string, byte[]> BadManifests => new()
    {
        { "tampered notes", Manifest(o => o["notes"] = "恶意") },
        { "tampered url", Manifest(o => o["url"] = "https://evil.example/x.exe") },
        { "http url (signed)", Manifest(url: "http://dl.example/ValroVio-Setup.exe") },
        { "non-numeric build (signed)", Manifest(build: "7100a") },
        { "unknown field", Manifest(o => o["extra"] = 1) },
        { "duplicate field", Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Manifest()).Replace("{\"version\":\"7.1.0\"", "{\"version\":\"7.1.0\",\"version\":\"7.1.0\"")) },
        { "short sha", Manifest(o => o["sha256"] = "abc") },
        { "short signature", Manifest(o => o["signature"] = Convert.ToBase64String(new byte[32])) },
        { "missing field", Manifest(o => o.Remove("minimumSystemVersion")) },
        { "trailing data", Manifest().Concat("{}"u8.ToArray()).ToArray() },
        { "not an object", "[]"u8.ToArray() },
    };

    [Theory]
    [MemberData(nameof(BadManifests))]
    public void Update_manifest_rules_refuse(string why, byte[] json)
        => Assert.False(WindowsUpdateManifest.TryParseAndVerify(json, Ed25519.PublicKeyFromSeed(TestSeed), out _, out _), why);

    [Fact]
    public void Ed25519_matches_the_RFC_8032_test_vector()
    {
        var seed = Convert.FromHexString("9d61b19deffd5a60ba844af492ec2cc44449c5697b326919703bac031cae7f60");
        var pub = Convert.FromHexString("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
        var sig = Convert.FromHexString("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b");
        Assert.Equal(pub, Ed25519.PublicKeyFromSeed(seed));
        Assert.Equal(sig, Ed25519.Sign(seed, ReadOnlySpan<byte>.Empty));
        Assert.True(Ed25519.Verify(pub, ReadOnlySpan<byte>.Empty, sig));
        // Flipping one bit of a valid signature must make verification fail.
        sig[5] ^= 1;
        Assert.False(Ed25519.Verify(pub, ReadOnlySpan<byte>.Empty, sig));
    }

    [Fact]
    public void Downloaded_package_is_checked_against_the_manifest_hash()
    {
        using var dir = new TempDir();
        var path = dir.File("setup.exe");
        File.WriteAllBytes(path, "installer"u8.ToArray());
        var sha = Convert.ToHexString(SHA256.HashData("installer"u8)).ToLowerInvariant();

        // Upper-case hex is accepted. The locked stream is rewound to position 0 after hashing so
        // it can be read from the start, and the caller disposes it.
        Assert.True(UpdateFileVerifier.TryLockAndVerifySha256(path, sha.ToUpperInvariant(), out var locked, out _));
        using (locked) Assert.Equal(0, locked!.Position);
        Assert.False(UpdateFileVerifier.TryLockAndVerifySha256(path, new string('0', 64), out var none, out var err));
        Assert.Null(none);
        Assert.NotEmpty(err);
        Assert.False(UpdateFileVerifier.TryLockAndVerifySha256(path, "xyz", out _, out _));
        // A missing file gives false instead of throwing.
        Assert.False(UpdateFileVerifier.TryLockAndVerifySha256(dir.File("missing.exe"), sha, out _, out _));
    }

    /// <summary>
    /// Builds compare as numbers, so 10000 is newer than 9999 even though it sorts lower as text.
    /// Non-numeric or negative values are never newer.
    /// </summary>
    [Theory]
    [InlineData("7101", "7100", true)]
    [InlineData("7100", "7100", false)]
    [InlineData("10000", "9999", true)]
    [InlineData("7101", "7.1.0", false)]
    [InlineData("-1", "0", false)]
    public void Builds_compare_as_plain_numbers(string candidate, string current, bool newer)
        => Assert.Equal(newer, WindowsUpdatePolicy.IsNewerBuild(candidate, current));

    // ---- Wake-on-LAN ----

    [Theory]
    [InlineData("00:11:22:AA:bb:cc")]
    [InlineData("00-11-22-aa-bb-cc")]
    [InlineData("001122aabbcc")]
    public void Wake_on_lan_sends_the_magic_packet(string mac)
    {
        // Port 0 picks a free loopback port. The timeout makes a lost packet fail the test instead
        // of hanging it.
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Client.ReceiveTimeout = 5000;
        var port = ((IPEndPoint)listener.Client.LocalEndPoint!).Port;

        WakeOnLAN.SendMagicPacket(mac, "127.0.0.1", port);

        IPEndPoint? from = null;
        var packet = listener.Receive(ref from);
        // The magic packet is 6 bytes of 0xFF followed by the MAC repeated 16 times, 102 bytes in
        // all.
        var expected = Enumerable.Repeat((byte)0xFF, 6)
            .Concat(Enumerable.Repeat(new byte[] { 0x00, 0x11, 0x22, 0xAA, 0xBB, 0xCC }, 16).SelectMany(x => x)).ToArray();
        Assert.Equal(expected, packet);
    }

    [Theory]
    [InlineData("00:11:22:33:44")]
    [InlineData("00:11:22:33:44:55:66")]
    [InlineData("zz:11:22:33:44:55")]
    public void Wake_on_lan_refuses_bad_mac_addresses(string mac)
    {
        var ex = Record.Exception(() => WakeOnLAN.SendMagicPacket(mac, "127.0.0.1", 9));
        // Either exception type is accepted, as long as a bad MAC throws instead of sending.
        Assert.True(ex is ArgumentException or FormatException, ex?.GetType().Name ?? "no exception");
    }
}
