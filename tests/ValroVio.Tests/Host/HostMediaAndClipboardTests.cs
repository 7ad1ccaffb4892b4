using System.Text.Json.Nodes;
using ValroVio.Host;

namespace ValroVio.Tests.Host;

public class HostMediaAndClipboardTests
{
    private static readonly byte[] Sps = { 0x67, 0x42, 0x00, 0x1F };
    private static readonly byte[] Pps = { 0x68, 0xCE, 0x3C, 0x80 };

    /// <summary>
    /// Start codes alternate between 4 and 3 bytes, so the converter must take both.
    /// </summary>
    private static byte[] AnnexB(params byte[][] nals) =>
        nals.SelectMany((n, i) => (i % 2 == 0 ? new byte[] { 0, 0, 0, 1 } : new byte[] { 0, 0, 1 }).Concat(n)).ToArray();

    [Fact]
    public void AnnexB_output_becomes_avcc_with_parameter_sets_split_off_and_kept_for_keyframes()
    {
        var encoder = new MediaFoundationH264Encoder();
        // AUD, SPS, PPS, then an IDR slice with two trailing zero bytes.
        var idr = AnnexB(new byte[] { 0x09, 0xF0 }, Sps, Pps, new byte[] { 0x65, 0x88, 0x84, 0x00, 0x00 });

        var key = encoder.ConvertAnnexBToAvcc(idr, idr.Length, 42)!;
        Assert.True(key.IsKeyframe);
        Assert.Equal(new byte[] { 0, 0, 0, 3, 0x65, 0x88, 0x84 }, key.AvccPayload); // AUD and trailing zeros dropped
        Assert.Equal(Sps, key.Sps);
        Assert.Equal(Pps, key.Pps);
        Assert.Equal(42ul, key.TimestampMicros);
        Assert.Equal("h264", key.Codec);

        // Only the first `length` bytes count: a stale tail in the scratch buffer is ignored.
        var delta = AnnexB(new byte[] { 0x41, 0x9A }, new byte[] { 0x06, 0x05 }).Concat(new byte[] { 0, 0, 1, 0x65, 0x01 }).ToArray();
        var p = encoder.ConvertAnnexBToAvcc(delta, delta.Length - 5, 43)!;
        Assert.False(p.IsKeyframe);
        Assert.Null(p.Sps);
        // Each NAL gets a 4-byte big-endian length. The SEI (type 6) is kept.
        Assert.Equal(new byte[] { 0, 0, 0, 2, 0x41, 0x9A, 0, 0, 0, 2, 0x06, 0x05 }, p.AvccPayload);

        // A later IDR without parameter sets still carries the cached ones.
        var bareIdr = AnnexB(new byte[] { 0x65, 0x11 });
        Assert.Equal(Sps, encoder.ConvertAnnexBToAvcc(bareIdr, bareIdr.Length, 44)!.Sps);

        var onlyParams = AnnexB(Sps, Pps);
        // Parameter sets alone, or bytes with no start code, yield no frame.
        Assert.Null(encoder.ConvertAnnexBToAvcc(onlyParams, onlyParams.Length, 45));
        Assert.Null(encoder.ConvertAnnexBToAvcc(new byte[] { 1, 2, 3 }, 3, 46));
    }

    [Fact]
    public async Task Outbound_file_slot_follows_accept_complete_and_cancel_replies()
    {
        var state = new HostPeerClipboardState();
        // Hooks attach once; the second call reports false.
        Assert.True(state.TryMarkHooksAttached());
        Assert.False(state.TryMarkHooksAttached());

        var slot = new HostPeerClipboardState.OutboundFileSlot { TransferId = "t1", BatchId = "b1" };
        state.OutboundFiles["t1"] = slot;
        state.Batches.RegisterOutgoingBatch("b1", 1, 10, new[] { "t1" });
        state.ActiveOutgoingBatchId = "b1";

        HostClipboardSyncController.HandleFileAccept(state, new JsonObject { ["transferID"] = "t1", ["accepted"] = true, ["resumeOffset"] = 4L, ["supportsFlowControl"] = true });
        // The accept reply yields (accepted, resumeOffset, flow control, error).
        Assert.Equal((true, 4L, true, (string?)null), await slot.AcceptTcs.Task);
        HostClipboardSyncController.HandleFileComplete(state, new JsonObject { ["transferID"] = "t1", ["success"] = true });
        Assert.Equal((true, (string?)null), await slot.CompleteTcs.Task);
        Assert.True(await slot.AckSignal.WaitAsync(0)); // completion also wakes a flow-control wait

        // An unknown transfer ID is not handled.
        Assert.False(HostClipboardSyncController.TryHandleOutboundFileCancel(state, "unknown"));
        var pending = new HostPeerClipboardState.OutboundFileSlot { TransferId = "t2", BatchId = "b1" };
        state.OutboundFiles["t2"] = pending;
        // Cancel cancels the token and the accept wait, and ends the batch.
        Assert.True(HostClipboardSyncController.TryHandleOutboundFileCancel(state, "t2"));
        Assert.True(pending.Cts.IsCancellationRequested);
        Assert.True(pending.AcceptTcs.Task.IsCanceled);
        Assert.False(state.Batches.IsOutgoingBatchActive("b1"));
    }

    [Fact]
    public void Disposing_the_state_ends_every_pending_outbound_file()
    {
        var state = new HostPeerClipboardState();
        var slot = new HostPeerClipboardState.OutboundFileSlot { TransferId = "t1", BatchId = "b1" };
        state.OutboundFiles["t1"] = slot;
        state.Batches.RegisterOutgoingBatch("b1", 1, 10, new[] { "t1" });
        state.ActiveOutgoingBatchId = "b1";

        state.Dispose();
        // A second Dispose must not throw.
        state.Dispose();

        Assert.True(slot.Cts.IsCancellationRequested);
        Assert.True(slot.AcceptTcs.Task.IsCanceled);
        Assert.True(slot.CompleteTcs.Task.IsCanceled);
        Assert.Null(state.ActiveOutgoingBatchId);
        Assert.False(state.Batches.IsOutgoingBatchActive("b1"));
        // The slot is still disposed on its own.
        slot.Dispose();
    }
}
