using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ValroVio.Protocol;

namespace ValroVio.Tests.Protocol;

public class FileTransferTests
{
    internal static JsonObject Offer(string id, string name, byte[] content, string? sha = null, string? rel = null, string? clipBatch = null)
    {
        var o = new JsonObject
        {
            ["transferID"] = id,
            ["fileName"] = name,
            ["fileSize"] = (long)content.Length,
            ["sha256Hex"] = sha ?? Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant(),
            ["supportsFlowControl"] = true,
        };
        if (rel is not null) o["relativePath"] = rel;
        if (clipBatch is not null) o["clipboardTransferID"] = clipBatch;
        return o;
    }

    internal static JsonObject Chunk(string id, byte[] content, int offset, int count, bool isLast) => new()
    {
        ["transferID"] = id,
        ["offset"] = (long)offset,
        ["data"] = Convert.ToBase64String(content, offset, count),
        ["isLast"] = isLast,
    };

    /// <summary>Sends content[from..] in chunks as the sender does, returning the fileComplete payload.</summary>
    internal static JsonObject? SendChunks(FileTransferManager m, string id, byte[] content, int from = 0, int chunk = 65536)
    {
        JsonObject? complete = null;
        for (var off = from; off < content.Length; off += chunk)
        {
            var n = Math.Min(chunk, content.Length - off);
            complete = m.HandleChunk(Chunk(id, content, off, n, off + n >= content.Length));
        }
        return complete;
    }

    [Fact]
    public void Offer_chunks_complete_writes_the_verified_file()
    {
        using var dir = new TempDir();
        using var m = new FileTransferManager(dir.Path);
        var content = RandomNumberGenerator.GetBytes(300_000);

        var accept = m.HandleOffer(Offer("t1", "report.bin", content));
        Assert.True(accept["accepted"]!.GetValue<bool>());
        Assert.Equal(0, accept["resumeOffset"]!.GetValue<long>());

        var complete = SendChunks(m, "t1", content);
        Assert.True(complete!["success"]!.GetValue<bool>());
        var saved = complete["savedPath"]!.GetValue<string>();
        Assert.Equal(dir.File("report.bin"), saved);
        Assert.Equal(content, File.ReadAllBytes(saved));
        Assert.Equal(new[] { saved }, Directory.GetFiles(dir.Path)); // no .part / .meta left

        // The same name again lands beside it.
        m.HandleOffer(Offer("t2", "report.bin", content));
        Assert.Equal(dir.File("report (1).bin"), SendChunks(m, "t2", content)!["savedPath"]!.GetValue<string>());
    }

    [Fact]
    public async Task Interrupted_transfer_resumes_from_the_acknowledged_offset()
    {
        using var dir = new TempDir();
        var content = RandomNumberGenerator.GetBytes(200_000);
        using (var first = new FileTransferManager(dir.Path))
        {
            first.HandleOffer(Offer("t1", "big.iso", content));
            Assert.Null(first.HandleChunk(Chunk("t1", content, 0, 120_000, false)));
            await first.PauseAllForReconnectAsync().WaitAsync(TimeSpan.FromSeconds(5));
        }

        using var m = new FileTransferManager(dir.Path);
        var accept = m.HandleOffer(Offer("t1-again", "big.iso", content));
        Assert.Equal(120_000, accept["resumeOffset"]!.GetValue<long>());
        var complete = SendChunks(m, "t1-again", content, from: 120_000);
        Assert.True(complete!["success"]!.GetValue<bool>());
        Assert.Equal(content, File.ReadAllBytes(complete["savedPath"]!.GetValue<string>()));
    }

    [Fact]
    public async Task Cancel_with_preserve_keeps_the_partial_for_resume_and_plain_cancel_discards_it()
    {
        using var dir = new TempDir();
        using var m = new FileTransferManager(dir.Path);
        var content = RandomNumberGenerator.GetBytes(10_000);
        m.HandleOffer(Offer("a", "x.bin", content));
        m.HandleChunk(Chunk("a", content, 0, 4000, false));
        m.EnqueueCancel("a", preservePartialForResume: true);
        await m.PauseAllForReconnectAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(4000, m.HandleOffer(Offer("b", "x.bin", content))["resumeOffset"]!.GetValue<long>());

        m.EnqueueCancel("b");
        await m.PauseAllForReconnectAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Empty(Directory.GetFiles(dir.Path, "*", SearchOption.AllDirectories));
        Assert.Equal(0, m.HandleOffer(Offer("c", "x.bin", content))["resumeOffset"]!.GetValue<long>());
    }

    [Fact]
    public void Bad_transfers_are_refused_hash_mismatch_gap_and_size()
    {
        using var dir = new TempDir();
        using var m = new FileTransferManager(dir.Path);
        var content = RandomNumberGenerator.GetBytes(5000);

        m.HandleOffer(Offer("bad-sha", "a.bin", content, sha: new string('0', 64)));
        var r = SendChunks(m, "bad-sha", content);
        Assert.False(r!["success"]!.GetValue<bool>());
        Assert.Empty(Directory.GetFiles(dir.Path));

        m.HandleOffer(Offer("gap", "b.bin", content));
        var gap = m.HandleChunkDetailed(Chunk("gap", content, 1000, 1000, false));
        Assert.False(gap!.CompletePayload!["success"]!.GetValue<bool>());
        Assert.Null(m.HandleChunk(Chunk("gap", content, 0, 1000, false))); // transfer is gone
        Assert.Null(m.HandleChunk(Chunk("unknown", content, 0, 10, true)));

        var huge = Offer("huge", "c.bin", content);
        huge["fileSize"] = FileTransferManager.MaxFileSize + 1;
        Assert.False(m.HandleOffer(huge)["accepted"]!.GetValue<bool>());
        var noId = Offer("", "c.bin", content);
        Assert.False(m.HandleOffer(noId)["accepted"]!.GetValue<bool>());

        // An empty file completes at offer time.
        m.HandleOffer(Offer("empty", "empty.txt", Array.Empty<byte>()));
        Assert.True(File.Exists(dir.File("empty.txt")));
    }

    [Fact]
    public void Names_and_relative_paths_from_the_peer_cannot_leave_the_download_root()
    {
        using var dir = new TempDir();
        using var m = new FileTransferManager(dir.Path);
        var content = new byte[] { 1, 2, 3 };
        m.HandleOffer(Offer("p", "../../evil.txt", content, rel: "../sub/./deeper/.."));
        var saved = SendChunks(m, "p", content)!["savedPath"]!.GetValue<string>();
        Assert.Equal(Path.Combine(dir.Path, "sub", "deeper", "evil.txt"), saved);
    }

    [Theory]
    [InlineData("report.pdf", "report.pdf")]
    [InlineData("..\\..\\win.ini", "win.ini")]
    [InlineData("..", "remote-item")]
    [InlineData("", "remote-item")]
    [InlineData(null, "remote-item")]
    public void Peer_file_names_are_sanitized(string? raw, string expected)
        => Assert.Equal(expected, FileTransferManager.SanitizePathComponent(raw));

    [Fact]
    public void Resume_key_depends_on_hash_prefix_and_name()
    {
        var sha = new string('a', 64);
        var k = FileTransferManager.ComputeResumeKey(sha, "x.bin");
        Assert.StartsWith("sspart-aaaaaaaaaaaaaaaa-", k);
        Assert.Equal(k, FileTransferManager.ComputeResumeKey(sha.ToUpperInvariant(), "x.bin"));
        Assert.NotEqual(k, FileTransferManager.ComputeResumeKey(sha, "y.bin"));
    }
}
