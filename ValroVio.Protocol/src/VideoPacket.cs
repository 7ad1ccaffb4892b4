/*
 * Splits encoded video frames into datagrams with a 28-byte big-endian header, and can append
 * Reed-Solomon parity datagrams computed over GF(2^8) from Cauchy coefficients. VideoPacketizer
 * cuts a frame into chunks, pads each chunk behind a 2-byte length prefix into equal-size shards,
 * and passes them to EncodeParity. Reconstruct takes whatever shards and parity arrived and solves
 * a linear system to recover the data shards. VideoPacketHeader encodes and decodes the header,
 * and one packetizer instance keeps a single running sequence counter across its video and audio
 * packets.
 */
using System.Buffers.Binary;

namespace ValroVio.Protocol;

public static class ReedSolomonGF256
{
    /// <summary>
    /// Sized 512 so that Log[a] + Log[b], at most 254 + 254 = 508, can index Exp directly without a
    /// modulo 255.
    /// </summary>
    private static readonly byte[] Exp;
    private static readonly byte[] Log;

    static ReedSolomonGF256()
    {
        // GF(2^8) with primitive polynomial 0x11D (x^8+x^4+x^3+x^2+1), generator g=2
        Exp = new byte[512];
        Log = new byte[256];
        int x = 1;
        for (int i = 0; i < 255; i++)
        {
            Exp[i] = (byte)x;
            Log[x] = (byte)i;
            x <<= 1;
            // When the shift carries into bit 8, XOR with 0x11D reduces it back to a byte. With
            // generator 2, x visits every nonzero byte once in 255 steps, so Log gets an entry for
            // all of them. Log[0] is never read because Mul and Inv test for zero first.
            if ((x & 0x100) != 0) x ^= 0x11D;
        }
        // Second copy of the cycle, because Exp[i] equals Exp[i - 255].
        for (int i = 255; i < 512; i++) Exp[i] = Exp[i - 255];
    }

    public static byte Mul(byte a, byte b)
    {
        if (a == 0 || b == 0) return 0;
        // Example: Mul(2, 2) uses Log[2] = 1 and gives Exp[1 + 1] = 4.
        return Exp[Log[a] + Log[b]];
    }

    public static byte Inv(byte a)
    {
        if (a == 0) throw new DivideByZeroException();
        // Since a^255 = 1, the inverse is g^(255 - log a). Example: Inv(1) = Exp[255] = Exp[0] =
        // 1.
        return Exp[255 - Log[a]];
    }

    /// <summary>
    /// Cauchy coefficient 1/((dataCount+parityIndex) ^ dataIndex).
    /// parityIndex must be &lt; (256 - dataCount) to keep the evaluation
    /// points distinct and nonzero.
    /// </summary>
    public static byte CauchyCoeff(int parityIndex, int dataIndex, int dataCount)
    {
        int x = dataCount + parityIndex;
        int y = dataIndex;
        // Example: dataCount 4, parityIndex 0, dataIndex 1 gives x = 4 and y = 1, so the result is
        // Inv(4 ^ 1) = Inv(5). Because x >= dataCount > dataIndex, the XOR is nonzero while x
        // stays below 256.
        return Inv((byte)((x & 0xFF) ^ (y & 0xFF)));
    }

    public static byte[][] EncodeParity(byte[][] dataShards, int parityCount)
    {
        int n = dataShards.Length;
        // The cap of 255 total shards keeps dataCount + parityIndex at most 254, so every Cauchy x
        // fits in a byte.
        if (n <= 0 || parityCount <= 0 || n + parityCount > 255)
            return Array.Empty<byte[]>();
        // Every shard is taken to have the first shard's length; the packetizer pads its shards to
        // make this hold.
        int size = dataShards[0].Length;
        byte[][] parity = new byte[parityCount][];
        for (int p = 0; p < parityCount; p++)
        {
            byte[] acc = new byte[size];
            for (int k = 0; k < n; k++)
            {
                byte coeff = CauchyCoeff(p, k, n);
                if (coeff == 0) continue;
                byte[] src = dataShards[k];
                for (int i = 0; i < size; i++)
                {
                    if (src[i] == 0) continue;
                    // Addition in GF(2^8) is XOR, so acc builds up the sum of coeff times shard
                    // over all data shards, byte by byte.
                    acc[i] ^= Mul(coeff, src[i]);
                }
            }
            parity[p] = acc;
        }
        return parity;
    }

    /// <summary>
    /// Reconstructs all dataCount data shards in order from whatever chunks
    /// arrived. Missing data shards are null; parityMap maps available parity
    /// indices to parity payload bytes.
    /// Returns null if there are too few equations to recover.
    /// </summary>
    public static byte[][]? Reconstruct(byte[][] dataShards, Dictionary<int, byte[]> parityMap, int shardSize)
    {
        int dataCount = dataShards.Length;
        if (dataCount <= 0 || shardSize <= 0) return null;
        // With no shard missing, this returns a new array that holds the same shard references,
        // not copies.
        if (dataShards.All(s => s is not null)) return dataShards.Select(s => s).ToArray();

        // Each present data shard adds an identity row; each parity shard adds its row of Cauchy
        // coefficients. Each rhs entry is a clone, so elimination never changes the caller's
        // buffers.
        var matrix = new List<byte[]>(dataCount);
        var rhs = new List<byte[]>(dataCount);
        for (int i = 0; i < dataCount; i++)
        {
            if (dataShards[i] is null) continue;
            var row = new byte[dataCount];
            row[i] = 1;
            matrix.Add(row);
            rhs.Add((byte[])dataShards[i].Clone());
        }
        // Parity indices are used in ascending order, and rows stop being added once the system is
        // square.
        foreach (int p in parityMap.Keys.OrderBy(x => x))
        {
            if (matrix.Count >= dataCount) break;
            byte[] payload = parityMap[p];
            // A parity payload whose length differs from shardSize can't join the byte-wise
            // arithmetic, so it is skipped.
            if (payload.Length != shardSize) continue;
            var row = new byte[dataCount];
            for (int k = 0; k < dataCount; k++) row[k] = CauchyCoeff(p, k, dataCount);
            matrix.Add(row);
            rhs.Add((byte[])payload.Clone());
        }
        if (matrix.Count < dataCount) return null;

        // Gauss-Jordan elimination. Once it finishes, row col of the matrix is the unit vector for
        // col, so rhs[col] holds data shard col.
        for (int col = 0; col < dataCount; col++)
        {
            int pivotRow = -1;
            for (int row = col; row < dataCount; row++)
                if (matrix[row][col] != 0) { pivotRow = row; break; }
            // No nonzero entry at or below the diagonal means the chosen rows are singular.
            if (pivotRow == -1) return null;
            if (pivotRow != col)
            {
                (matrix[col], matrix[pivotRow]) = (matrix[pivotRow], matrix[col]);
                (rhs[col], rhs[pivotRow]) = (rhs[pivotRow], rhs[col]);
            }
            byte inv = Inv(matrix[col][col]);
            // Columns before col are already zero in this row, so scaling starts at col.
            for (int j = col; j < dataCount; j++) matrix[col][j] = Mul(matrix[col][j], inv);
            byte[] pivotRhs = rhs[col];
            for (int i = 0; i < shardSize; i++) if (pivotRhs[i] != 0) pivotRhs[i] = Mul(pivotRhs[i], inv);

            // Rows above the pivot are cleared as well as rows below, which leaves the matrix
            // reduced to the identity rather than triangular.
            for (int row = 0; row < dataCount; row++)
            {
                if (row == col) continue;
                byte factor = matrix[row][col];
                if (factor == 0) continue;
                for (int j = col; j < dataCount; j++)
                    if (matrix[col][j] != 0) matrix[row][j] ^= Mul(factor, matrix[col][j]);
                byte[] dst = rhs[row];
                byte[] src = rhs[col];
                for (int i = 0; i < shardSize; i++)
                    if (src[i] != 0) dst[i] ^= Mul(factor, src[i]);
            }
        }
        // The shards come back in data order, each shardSize bytes, with any padding still
        // present.
        return rhs.ToArray();
    }
}

/// <summary>
/// Wire layout: bytes 0-1 'S','S', 2 version, 3 flags, 4 frame ID, 8 chunk index, 10 chunk count,
/// 12 timestamp, 20 packet sequence, 24 session ID. Version 1 stops at byte 20 and has no sequence
/// or session.
/// </summary>
public readonly record struct VideoPacketHeader(
    byte Version, int HeaderLen, byte Flags, uint FrameID, ushort ChunkIndex,
    ushort ChunkCount, ulong TimestampMicros, uint PacketSequence, uint SessionID)
{
    public bool IsKeyframe => (Flags & ValroVioConstants.FlagKeyframe) != 0;
    public bool IsAudio => (Flags & ValroVioConstants.FlagAudio) != 0;
    public bool IsFecParity => (Flags & ValroVioConstants.FlagFecParity) != 0;
    public bool IsRsFecParity => (Flags & ValroVioConstants.FlagRsFecParity) != 0;
    public bool IsMicAudio => (Flags & ValroVioConstants.FlagMicAudio) != 0;

    public static byte[] EncodeV2(byte flags, uint frameID, ushort chunkIndex, ushort chunkCount,
        ulong tsMicros, uint seq, uint sessionID, ReadOnlySpan<byte> payload)
    {
        var buf = new byte[28 + payload.Length];
        buf[0] = (byte)'S'; buf[1] = (byte)'S'; buf[2] = 2; buf[3] = flags;
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(4, 4), frameID);
        BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(8, 2), chunkIndex);
        BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(10, 2), chunkCount);
        BinaryPrimitives.WriteUInt64BigEndian(buf.AsSpan(12, 8), tsMicros);
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(20, 4), seq);
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(24, 4), sessionID);
        payload.CopyTo(buf.AsSpan(28));
        return buf;
    }

    public static VideoPacketHeader? Decode(ReadOnlySpan<byte> datagram)
    {
        // Twenty bytes is the version 1 header size; the version 2 length check comes after the
        // version is known.
        if (datagram.Length < 20) return null;
        if (datagram[0] != (byte)'S' || datagram[1] != (byte)'S') return null;
        byte version = datagram[2];
        if (version != 1 && version != 2) return null;
        int headerLen = version == 1 ? 20 : 28;
        // For version 1, PacketSequence and SessionID decode as 0.
        if (datagram.Length < headerLen) return null;
        return new VideoPacketHeader(
            version, headerLen, datagram[3],
            BinaryPrimitives.ReadUInt32BigEndian(datagram.Slice(4, 4)),
            BinaryPrimitives.ReadUInt16BigEndian(datagram.Slice(8, 2)),
            BinaryPrimitives.ReadUInt16BigEndian(datagram.Slice(10, 2)),
            BinaryPrimitives.ReadUInt64BigEndian(datagram.Slice(12, 8)),
            version >= 2 ? BinaryPrimitives.ReadUInt32BigEndian(datagram.Slice(20, 4)) : 0u,
            version >= 2 ? BinaryPrimitives.ReadUInt32BigEndian(datagram.Slice(24, 4)) : 0u);
    }

    /// <summary>
    /// Rewrites only the sequence field in place, so an existing datagram can be renumbered without
    /// re-encoding it. It returns false for version 1, which has no such field.
    /// </summary>
    public static bool OverwritePacketSequence(Span<byte> datagram, uint sequence)
    {
        if (datagram.Length < 28) return false;
        if (datagram[0] != (byte)'S' || datagram[1] != (byte)'S' || datagram[2] < 2) return false;
        BinaryPrimitives.WriteUInt32BigEndian(datagram.Slice(20, 4), sequence);
        return true;
    }
}

public sealed class VideoPacketizer
{
    private readonly int _maxPayload;
    private uint _seq;

    public VideoPacketizer(int maxPayload = ValroVioConstants.MaxDatagramPayload)
    {
        // Payload size is held to at least 256 bytes per chunk.
        _maxPayload = Math.Max(256, maxPayload);
    }

    public List<byte[]> PacketizeFrame(uint frameID, byte[] payload, ulong tsMicros, bool keyframe, uint sessionID, int rsParityCount = 0)
    {
        // Ceiling division with a minimum of one chunk. Example: 2500 bytes at 1000 per chunk
        // gives 3 chunks of 1000, 1000 and 500, and an empty payload gives one empty chunk.
        int chunkCount = Math.Max(1, (payload.Length + _maxPayload - 1) / _maxPayload);
        var packets = new List<byte[]>(chunkCount + rsParityCount);
        var chunkData = rsParityCount > 0 ? new List<byte[]>(chunkCount) : null;
        for (int i = 0; i < chunkCount; i++)
        {
            int offset = i * _maxPayload;
            int count = Math.Min(_maxPayload, payload.Length - offset);
            var chunk = payload.AsSpan(offset, count);
            chunkData?.Add(chunk.ToArray());
            byte flags = 0;
            if (keyframe) flags |= ValroVioConstants.FlagKeyframe;
            // Only the last data chunk carries end-of-frame; parity packets never set it.
            if (i == chunkCount - 1) flags |= ValroVioConstants.FlagEndOfFrame;
            packets.Add(VideoPacketHeader.EncodeV2(
                flags, frameID, (ushort)i, (ushort)chunkCount, tsMicros, ++_seq, sessionID, chunk));
        }
        // Parity is built only for frames of two or more chunks and at most 255 shards in total;
        // otherwise rsParityCount has no effect.
        if (chunkData is { Count: >= 2 } && rsParityCount > 0 && chunkCount + rsParityCount <= 255)
        {
            int maxChunk = chunkData.Max(c => c.Length);
            // The 2-byte length prefix lets the real chunk length be read back after the zero
            // padding is reconstructed. Example: chunks 1000, 1000 and 500 give shardSize 1002,
            // and the last shard holds 500 data bytes followed by 500 zeros.
            int shardSize = 2 + maxChunk;
            var shards = new byte[chunkCount][];
            for (int i = 0; i < chunkCount; i++)
            {
                var shard = new byte[shardSize];
                BinaryPrimitives.WriteUInt16BigEndian(shard.AsSpan(0, 2), (ushort)chunkData[i].Length);
                Buffer.BlockCopy(chunkData[i], 0, shard, 2, chunkData[i].Length);
                shards[i] = shard;
            }
            var parity = ReedSolomonGF256.EncodeParity(shards, rsParityCount);
            for (int p = 0; p < parity.Length; p++)
            {
                byte flags = ValroVioConstants.FlagRsFecParity;
                if (keyframe) flags |= ValroVioConstants.FlagKeyframe;
                // Parity packets keep ChunkCount at the data chunk count and number themselves
                // from chunkCount upward, so ChunkIndex minus ChunkCount gives the parity index p.
                packets.Add(VideoPacketHeader.EncodeV2(
                    flags, frameID, (ushort)(chunkCount + p), (ushort)chunkCount,
                    tsMicros, ++_seq, sessionID, parity[p]));
            }
        }
        return packets;
    }

    public byte[] PacketizeAudioFrame(uint frameID, ReadOnlySpan<byte> payload, ulong tsMicros, uint sessionID,
                                      bool isMic = false)
    {
        byte flags = (byte)((isMic ? ValroVioConstants.FlagMicAudio : ValroVioConstants.FlagAudio) | ValroVioConstants.FlagEndOfFrame);
        // Audio always goes out as chunk 0 of 1 and draws from the same _seq counter, so video and
        // audio sequence numbers interleave.
        return VideoPacketHeader.EncodeV2(flags, frameID, 0, 1, tsMicros, ++_seq, sessionID, payload);
    }
}

public sealed record AssembledFrame(
    bool IsAudio,
    uint FrameID,
    bool Keyframe,
    ulong TimestampMicros,
    byte[] Payload,
    bool RecoveredByFEC,
    bool IsMicAudio = false);
