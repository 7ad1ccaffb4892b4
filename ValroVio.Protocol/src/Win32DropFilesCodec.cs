// Minimal, self-contained DROPFILES (CF_HDROP) builder and parser, so that Protocol-level code and
// tests can construct/inspect the CF_HDROP payload without a clipboard library.
// CF_HDROP layout: a 20-byte header (Windows DROPFILES struct = 5 x 32-bit:
// DWORD pFiles, LONG pt.x, LONG pt.y, BOOL fNC, BOOL fWide) followed by the UTF-16LE (fWide=1) or
// single-byte (fWide=0) path list, terminated by a final empty path.

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace ValroVio.Protocol;

public static class Win32DropFilesCodec
{
    public const uint DROPEFFECT_COPY = 1;
    public const int DropFilesHeaderSize = 20;

    public static byte[] BuildDropFilesBlob(IReadOnlyList<string> paths)
    {
        var sb = new StringBuilder();
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }
            // Blank paths are skipped because an empty entry would be read as the end of the list.
            sb.Append(path).Append('\0');
        }
        // This second null makes the list end with an empty path; an empty input yields just two
        // zero bytes after the header.
        sb.Append('\0');
        var pathBytes = Encoding.Unicode.GetBytes(sb.ToString());
        var blob = new byte[DropFilesHeaderSize + pathBytes.Length];
        // The path list starts right after the 20-byte header, so pFiles equals the header size.
        BinaryPrimitives.WriteUInt32LittleEndian(blob.AsSpan(0, 4), DropFilesHeaderSize); // pFiles offset
        // pt (8 bytes at offset 4) and fNC (offset 12) left zero.
        BinaryPrimitives.WriteUInt32LittleEndian(blob.AsSpan(16, 4), 1); // fWide = TRUE (UTF-16 paths)
        Buffer.BlockCopy(pathBytes, 0, blob, DropFilesHeaderSize, pathBytes.Length);
        return blob;
    }

    // Minimal header/path-list parse.
    public static List<string> ParseDropFilesBlob(ReadOnlySpan<byte> blob)
    {
        var result = new List<string>();
        if (blob.Length < DropFilesHeaderSize)
        {
            return result;
        }
        var pFiles = (int)BinaryPrimitives.ReadUInt32LittleEndian(blob[..4]);
        var wide = BinaryPrimitives.ReadUInt32LittleEndian(blob.Slice(16, 4)) != 0;
        // A zero or out-of-range offset gives an empty list rather than an exception.
        if (pFiles < DropFilesHeaderSize || pFiles >= blob.Length)
        {
            return result;
        }
        var list = blob[pFiles..];
        if (wide)
        {
            var str = Encoding.Unicode.GetString(list);
            var start = 0;
            while (start < str.Length)
            {
                // A list with no final null still yields its last path, running to the end of the
                // buffer.
                var end = str.IndexOf('\0', start);
                if (end < 0)
                {
                    end = str.Length;
                }
                if (end == start)
                {
                    break; // empty path = terminator
                }
                result.Add(str[start..end]);
                start = end + 1;
            }
        }
        else
        {
            // fWide = 0 means single-byte paths, decoded with the process default encoding.
            var str = Encoding.Default.GetString(list);
            var start = 0;
            while (start < str.Length)
            {
                var end = str.IndexOf('\0', start);
                if (end < 0)
                {
                    end = str.Length;
                }
                if (end == start)
                {
                    break;
                }
                result.Add(str[start..end]);
                start = end + 1;
            }
        }
        return result;
    }

    /// <summary>
    /// Four little-endian bytes holding DROPEFFECT_COPY (1), telling the paste target to copy the
    /// files rather than move them.
    /// </summary>
    public static byte[] BuildPreferredDropEffectCopy()
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, DROPEFFECT_COPY);
        return bytes;
    }
}
