/*
 * Rebuilds video frames from datagrams, each of which carries one chunk, one parity shard or one
 * audio packet. A frame is returned as soon as it is complete or recoverable, and null is returned
 * otherwise. Audio passes straight through, while video chunks collect in a slot keyed by frame
 * ID. A frame completes when all its data chunks arrive, when Reed-Solomon parity fills the gaps,
 * or when XOR parity restores one missing chunk. Finalize removes the slot, drops every older
 * unfinished slot and raises the high-water mark used to reject late packets.
 */
namespace ValroVio.Protocol;

public sealed class VideoAssembler
{
    public ulong CompletedFrames { get; private set; }
    public ulong DroppedFrames { get; private set; }
    public ulong FecRecoveredFrames { get; private set; }

    private sealed class Slot
    {
        public uint FrameID;
        public bool Keyframe;
        public ulong TimestampMicros;
        public ushort ChunkCount;
        public ulong FirstArrivalUs;
        public byte[][] Chunks = Array.Empty<byte[]>();
        public int ReceivedCount;
        public byte[]? XorParity;
        public Dictionary<int, byte[]> RsParity = new();
        public int RsShardSize;
    }

    private readonly Dictionary<uint, Slot> _slots = new();
    /// <summary>
    /// Starts at -1 so frame 0 is accepted before any frame has completed.
    /// </summary>
    private long _highestCompleted = -1;

    public AssembledFrame? Ingest(byte[] datagram)
    {
        if (VideoPacketHeader.Decode(datagram) is not { } header) return null;

        byte[] payload = datagram.AsSpan(header.HeaderLen).ToArray();
        if (header.IsMicAudio)
        {
            return new AssembledFrame(
                IsAudio: true,
                FrameID: header.FrameID,
                Keyframe: false,
                TimestampMicros: header.TimestampMicros,
                Payload: payload,
                RecoveredByFEC: false,
                IsMicAudio: true
            );
        }

        if (header.IsAudio)
        {
            return new AssembledFrame(
                IsAudio: true,
                FrameID: header.FrameID,
                Keyframe: false,
                TimestampMicros: header.TimestampMicros,
                Payload: payload,
                RecoveredByFEC: false,
                IsMicAudio: false
            );
        }

        if (header.ChunkCount == 0) return null;
        // Late packets for frames at or below the highest completed ID are dropped. A gap of
        // 10,000 or more is treated as a restarted or wrapped counter: with highest 50,000, frame
        // 49,999 is dropped and frame 5 is accepted.
        if (header.FrameID <= _highestCompleted && _highestCompleted - header.FrameID < 10_000)
            return null;

        if (!_slots.TryGetValue(header.FrameID, out var slot))
        {
            // Frame metadata comes from whichever packet of the frame arrives first. The keyframe
            // flag, timestamp and chunk count of later packets are ignored.
            slot = new Slot
            {
                FrameID = header.FrameID,
                Keyframe = header.IsKeyframe,
                TimestampMicros = header.TimestampMicros,
                ChunkCount = header.ChunkCount,
                FirstArrivalUs = ValroVioConstants.NowMicros(),
                Chunks = new byte[header.ChunkCount][],
            };
            _slots[header.FrameID] = slot;
        }

        if (header.IsRsFecParity)
        {
            // Parity shards are numbered after the data chunks: with 8 data chunks, chunk index 9
            // is parity shard 1.
            int pIdx = header.ChunkIndex - header.ChunkCount;
            if (pIdx >= 0 && payload.Length > 2)
            {
                slot.RsParity[pIdx] = payload;
                slot.RsShardSize = payload.Length;
            }
        }
        else if (header.IsFecParity)
        {
            slot.XorParity = payload;
        }
        else if (header.ChunkIndex < slot.ChunkCount)
        {
            // Duplicate data chunks are ignored, so ReceivedCount counts distinct indices.
            if (slot.Chunks[header.ChunkIndex] is null)
            {
                slot.Chunks[header.ChunkIndex] = payload;
                slot.ReceivedCount++;
            }
        }

        if (slot.ReceivedCount == slot.ChunkCount)
            return Finalize(slot, fec: false);

        // RS erasure recovery
        if (slot.RsParity.Count > 0 &&
            slot.ReceivedCount + slot.RsParity.Count >= slot.ChunkCount)
        {
            // Each known chunk becomes a shard of parity-shard size, prefixed with its length as 2
            // big-endian bytes. This lets chunks of uneven size be cut back to their exact length
            // after reconstruction.
            int padded = slot.RsShardSize;
            byte[][] data = new byte[slot.ChunkCount][];
            for (int i = 0; i < (int)slot.ChunkCount; i++)
            {
                var ch = slot.Chunks[i];
                if (ch is null) continue;
                var shard = new byte[padded];
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(shard.AsSpan(0, 2), (ushort)ch.Length);
                Buffer.BlockCopy(ch, 0, shard, 2, Math.Min(ch.Length, padded - 2));
                data[i] = shard;
            }
            // A null result falls through to the XOR path.
            var recovered = ReedSolomonGF256.Reconstruct(data, slot.RsParity, padded);
            if (recovered != null)
            {
                for (int i = 0; i < (int)slot.ChunkCount; i++)
                {
                    int len = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(recovered[i].AsSpan(0, 2));
                    slot.Chunks[i] = recovered[i].AsSpan(2, Math.Min(len, recovered[i].Length - 2)).ToArray();
                }
                FecRecoveredFrames++;
                return Finalize(slot, fec: true);
            }
        }

        // XOR parity can restore only a single missing chunk. Its first 2 bytes hold the XOR of
        // all chunk lengths, so XORing in the known lengths leaves the missing one. For example,
        // 1200 ^ 1200 ^ 900 XORed with 1200 and 1200 yields 900.
        if (slot.XorParity is { Length: >= 2 } parity && slot.ReceivedCount == slot.ChunkCount - 1)
        {
            int missingIndex = Array.FindIndex(slot.Chunks, c => c is null);
            if (missingIndex >= 0)
            {
                int xorLen = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(parity.AsSpan(0, 2));
                var recovered = parity.AsSpan(2).ToArray();
                for (int i = 0; i < slot.ChunkCount; i++)
                {
                    var chunk = slot.Chunks[i];
                    if (chunk is null) continue;
                    xorLen ^= chunk.Length;
                    for (int j = 0; j < chunk.Length && j < recovered.Length; j++)
                        recovered[j] ^= chunk[j];
                }

                if (xorLen >= 0 && xorLen <= recovered.Length)
                {
                    slot.Chunks[missingIndex] = recovered.AsSpan(0, xorLen).ToArray();
                    FecRecoveredFrames++;
                    return Finalize(slot, fec: true);
                }
            }
        }

        return null;
    }

    private AssembledFrame Finalize(Slot slot, bool fec)
    {
        int total = slot.Chunks.Sum(c => c?.Length ?? 0);
        var data = new byte[total];
        int offset = 0;
        foreach (var chunk in slot.Chunks)
        {
            if (chunk is null) continue;
            Buffer.BlockCopy(chunk, 0, data, offset, chunk.Length);
            offset += chunk.Length;
        }

        _slots.Remove(slot.FrameID);
        // Completing a frame abandons every lower-numbered incomplete slot and counts each one as
        // dropped.
        foreach (var oldID in _slots.Keys.Where(id => id < slot.FrameID).ToList())
        {
            _slots.Remove(oldID);
            DroppedFrames++;
        }

        CompletedFrames++;
        _highestCompleted = Math.Max(_highestCompleted, slot.FrameID);

        return new AssembledFrame(
            IsAudio: false,
            FrameID: slot.FrameID,
            Keyframe: slot.Keyframe,
            TimestampMicros: slot.TimestampMicros,
            Payload: data,
            RecoveredByFEC: fec,
            IsMicAudio: false
        );
    }
}
