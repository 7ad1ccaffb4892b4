using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ValroVio.Protocol;

namespace ValroVio.Tests.Protocol;

public class ClipboardTests
{
    /// <summary>
    /// Serializes to a JSON string and parses it back, as a peer would receive it.
    /// </summary>
    private static ClipboardPayloadModel? OverTheWire(ClipboardPayloadModel m)
        => ClipboardPayloadModel.FromJsonObject(JsonNode.Parse(m.ToJsonObject().ToJsonString())!.AsObject());

    [Fact]
    public void Clipboard_payloads_round_trip_through_the_wire_json()
    {
        // The hash comes back lower-cased, and a timestamp near ulong.MaxValue survives the JSON
        // round trip.
        var text = OverTheWire(new ClipboardPayloadModel(ClipboardPayloadKind.Text, "你好 clipboard", null, "ABCDEF", "controlled", ulong.MaxValue - 1));
        Assert.Equal((ClipboardPayloadKind.Text, "你好 clipboard", "abcdef", "controlled", ulong.MaxValue - 1),
            (text!.Kind, text.Text, text.Sha256Hex, text.SourceRole, text.TimestampMicros));

        var png = RandomNumberGenerator.GetBytes(2048);
        var image = OverTheWire(new ClipboardPayloadModel(ClipboardPayloadKind.PngImage, null, png, null, null, 1));
        Assert.Equal(png, image!.BinaryData);

        var files = new[] { new ClipboardFileEntry("a.txt", 3, "AA"), new ClipboardFileEntry("b.txt", 5, "bb", "dir/sub") };
        var batch = OverTheWire(new ClipboardPayloadModel(ClipboardPayloadKind.Files, null, null, null, "controller", 2, files, "batch-1", 8));
        // Entry hashes are lower-cased ("AA" becomes "aa"); the second entry was already
        // lower-case and compares equal as a record.
        Assert.Equal(new[] { new ClipboardFileEntry("a.txt", 3, "aa"), files[1] }, batch!.Files);
        Assert.Equal(("batch-1", (ulong?)8), (batch.TransferID, batch.TotalFileBytes));
    }

    [Fact]
    public void Clipboard_payloads_over_the_limits_or_malformed_are_refused()
    {
        // The 'x' characters are one UTF-8 byte each, so this is one byte over MaxTextBytes. The
        // next line shows exactly MaxTextBytes is accepted.
        var bigText = new string('x', ClipboardPayloadModel.MaxTextBytes + 1);
        Assert.Null(OverTheWire(new ClipboardPayloadModel(ClipboardPayloadKind.Text, bigText, null, null, null, 0)));
        Assert.NotNull(OverTheWire(new ClipboardPayloadModel(ClipboardPayloadKind.Text, bigText[1..], null, null, null, 0)));
        var bigImage = new byte[ClipboardPayloadModel.MaxImageBytes + 1];
        Assert.Null(OverTheWire(new ClipboardPayloadModel(ClipboardPayloadKind.PngImage, null, bigImage, null, null, 0)));
        // Invalid base64 makes the whole payload null, not an image with no data.
        Assert.Null(ClipboardPayloadModel.FromJsonObject(new JsonObject { ["kind"] = "pngImage", ["binaryData"] = "not base64!" }));

        var unknown = ClipboardPayloadModel.FromJsonObject(new JsonObject { ["kind"] = "html", ["text"] = "<b>" });
        // An unknown kind still parses, but its text is dropped to "".
        Assert.Equal((ClipboardPayloadKind.Unknown, ""), (unknown!.Kind, unknown.Text));
        // Older peers send images as imageBase64.
        var legacy = ClipboardPayloadModel.FromJsonObject(new JsonObject { ["kind"] = "pngImage", ["imageBase64"] = "AQID" });
        Assert.Equal(new byte[] { 1, 2, 3 }, legacy!.BinaryData);
        // File entries without a name are dropped.
        var f = ClipboardPayloadModel.FromJsonObject(new JsonObject { ["kind"] = "files", ["files"] = new JsonArray(new JsonObject { ["size"] = 1 }) });
        Assert.Empty(f!.Files!);
    }

    /// <summary>
    /// Parsing trims spaces and is case-sensitive; a missing kind means text.
    /// </summary>
    [Theory]
    [InlineData(null, "text")]
    [InlineData("text", "text")]
    [InlineData("pngImage", "pngImage")]
    [InlineData(" rtf ", "rtf")]
    [InlineData("files", "files")]
    [InlineData("PNGIMAGE", "unknown")]
    public void Wire_kinds_parse(string? raw, string wire)
        => Assert.Equal(wire, ClipboardPayloadModel.ToWireKind(ClipboardPayloadModel.ParseKind(raw)));

    [Fact]
    public void Incoming_file_batch_is_staged_by_file_transfer_and_reported_ready_once_all_files_verify()
    {
        using var dir = new TempDir();
        var a = "alpha"u8.ToArray();
        var b = RandomNumberGenerator.GetBytes(70_000);
        static string Sha(byte[] x) => Convert.ToHexString(SHA256.HashData(x)).ToLowerInvariant();
        var entries = new[] { new ClipboardFileEntry("a.txt", (ulong)a.Length, Sha(a)), new ClipboardFileEntry("b.bin", (ulong)b.Length, Sha(b), "folder/inner") };
        var payload = new ClipboardPayloadModel(ClipboardPayloadKind.Files, null, null, null, "controller", 1, entries, "batch-42");

        // Joined as the host (HostClipboardSyncController) and client (RemoteSessionClient) join them.
        var batches = new ClipboardFileBatchCoordinator();
        using var ftm = new FileTransferManager(dir.Path);
        // The manager reports each finished clipboard file to the coordinator, which decides when
        // the batch is ready.
        ftm.OnClipboardFileReceived = (batchId, tid, name, rel, saved, sha) => batches.RecordIncomingFileCompleted(batchId, tid, name, rel, saved, sha);
        (IReadOnlyList<string> Paths, string Hash, string Batch)? ready = null;
        batches.IncomingBatchReady += (paths, hash, id) => ready = (paths, hash, id);
        var statuses = new List<ClipboardBatchStatus>();
        batches.StatusChanged += statuses.Add;

        var stagingRoot = ClipboardPayloadModel.GetStagingRoot(dir.Path);
        // The manifest must be registered and its staging directory given to the manager before
        // any offer for the batch arrives.
        Assert.True(batches.TryRegisterIncomingManifest(payload, stagingRoot, out var batchId, out var stagingDir, out var manifestHash));
        Assert.Equal("batch-42", batchId);
        Assert.Equal(ClipboardPayloadModel.ComputeManifestHash(entries), manifestHash);
        Assert.StartsWith(stagingRoot, stagingDir);
        ftm.RegisterClipboardStagingDirectory(batchId, stagingDir);
        Assert.Equal(batchId, batches.ActiveBatchID);

        ftm.HandleOffer(FileTransferTests.Offer("f1", "a.txt", a, clipBatch: batchId));
        FileTransferTests.SendChunks(ftm, "f1", a);
        // One of two files done is not enough; ready fires only after the last verifies.
        Assert.Null(ready);
        ftm.HandleOffer(FileTransferTests.Offer("f2", "b.bin", b, rel: "folder/inner", clipBatch: batchId));
        // 70 000 bytes in 30 000-byte chunks arrive as three chunks, the last one 10 000 bytes.
        FileTransferTests.SendChunks(ftm, "f2", b, chunk: 30_000);

        Assert.NotNull(ready);
        Assert.Equal(batchId, ready!.Value.Batch);
        Assert.Equal(manifestHash, ready.Value.Hash);
        // Ready lists the top-level items only: the file and the "folder" root, not the nested
        // b.bin.
        Assert.Equal(new[] { Path.Combine(stagingDir, "a.txt"), Path.Combine(stagingDir, "folder") }, ready.Value.Paths);
        Assert.Equal(b, File.ReadAllBytes(Path.Combine(stagingDir, "folder", "inner", "b.bin")));
        Assert.True(statuses[^1].Completed);
        // A completed incoming batch is no longer the active one.
        Assert.Null(batches.ActiveBatchID);
    }

    [Fact]
    public void File_batches_refuse_wrong_hashes_and_oversize_manifests_and_cancel_returns_what_to_clean()
    {
        using var dir = new TempDir();
        var batches = new ClipboardFileBatchCoordinator();
        var entries = new[] { new ClipboardFileEntry("a.txt", 1, new string('1', 64)), new ClipboardFileEntry("b.txt", 1, new string('2', 64)) };
        var payload = new ClipboardPayloadModel(ClipboardPayloadKind.Files, null, null, null, null, 1, entries, "b1");
        Assert.True(batches.TryRegisterIncomingManifest(payload, dir.Path, out _, out _, out _));

        // A file whose hash differs from the manifest does not count as received.
        Assert.False(batches.RecordIncomingFileCompleted("b1", "t1", "a.txt", null, null, new string('9', 64)));
        Assert.False(batches.RecordIncomingFileCompleted("other", "t1", "a.txt", null, null, new string('1', 64)));
        Assert.False(batches.RecordIncomingFileCompleted("b1", "t2", "b.txt", null, null, new string('2', 64)));
        Assert.True(batches.RecordIncomingFileCompleted("b1", "t1", "a.txt", null, null, new string('1', 64)));

        // A copy with a new transfer id registers as a separate batch.
        Assert.True(batches.TryRegisterIncomingManifest(payload with { TransferID = "b3" }, dir.Path, out _, out var staging3, out _));
        // Cancelling an incoming batch has no transfers to stop and returns only the staging
        // directory to erase; its files are refused afterwards.
        var (ids, erase) = batches.CancelBatch("b3");
        Assert.Empty(ids);
        Assert.Equal(staging3, erase);
        Assert.False(batches.RecordIncomingFileCompleted("b3", "t1", "a.txt", null, null, new string('1', 64)));
        Assert.False(batches.RecordIncomingFileCompleted("b3", "t2", "b.txt", null, null, new string('2', 64)));

        // The cap is 100 MiB; one byte over refuses the manifest.
        var huge = payload with { TransferID = "b2", TotalFileBytes = 100UL * 1024 * 1024 + 1 };
        Assert.False(batches.TryRegisterIncomingManifest(huge, dir.Path, out _, out _, out _));
        // Entries of 40 MB and 70 MB are refused even under a small declared total.
        var summed = payload with { TransferID = "b4", TotalFileBytes = 2, Files = new[] { entries[0] with { Size = 40UL << 20 }, entries[1] with { Size = 70UL << 20 } } };
        // 40 MiB + 70 MiB = 110 MiB is over the cap, so entry sizes are summed rather than
        // trusting TotalFileBytes.
        Assert.False(batches.TryRegisterIncomingManifest(summed, dir.Path, out _, out _, out _));
        // A batch needs a transfer id, and only the Files kind registers.
        Assert.False(batches.TryRegisterIncomingManifest(payload with { TransferID = null }, dir.Path, out _, out _, out _));
        Assert.False(batches.TryRegisterIncomingManifest(payload with { Kind = ClipboardPayloadKind.Text }, dir.Path, out _, out _, out _));
    }

    [Fact]
    public void Outgoing_batch_progress_completes_when_every_transfer_is_done_and_cancel_lists_the_rest()
    {
        var batches = new ClipboardFileBatchCoordinator();
        var statuses = new List<ClipboardBatchStatus>();
        batches.StatusChanged += statuses.Add;
        // Two transfers expected, 100 bytes in total.
        batches.RegisterOutgoingBatch("up", 2, 100, new[] { "t1", "t2" });
        batches.RecordOutgoingFileProgress("up", "t1", 60, completed: true, failed: false);
        Assert.True(batches.IsOutgoingBatchActive("up"));
        // 60 of 100 bytes gives 0.6; the batch stays active until t2 completes.
        Assert.Equal(0.6, statuses[^1].Progress, 3);
        batches.RecordOutgoingFileProgress("up", "t2", 40, completed: true, failed: false);
        Assert.False(batches.IsOutgoingBatchActive("up"));
        Assert.True(statuses[^1].Completed);

        batches.RegisterOutgoingBatch("up2", 2, 100, new[] { "t3", "t4" });
        batches.RecordOutgoingFileProgress("up2", "t3", 50, completed: true, failed: false);
        // Only the unfinished transfer is returned for cancelling.
        Assert.Equal(new[] { "t4" }, batches.CancelBatch("up2").TransferIdsToCancel);
        Assert.True(statuses[^1].Cancelled);
        Assert.False(batches.IsOutgoingBatchActive("up2"));
    }
}
