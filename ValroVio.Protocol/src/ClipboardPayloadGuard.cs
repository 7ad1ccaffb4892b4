/*
 * Checks clipboard sync payloads against a size limit: text is measured in UTF-8 bytes, binary in
 * raw bytes, and incoming base64 is rejected by length before any decode buffer is allocated.
 * Every check treats a non-positive maxBytes as the 1 MiB default, and null or empty input passes
 * as within the limit.
 */
namespace ValroVio.Protocol;

/// <summary>
/// 剪贴板同步的大小护栏：避免一次复制巨大文本/图片时编码出超大帧、砸断控制通道。
/// 文本统一按 UTF-8 字节计量；二进制按原始字节计量。分发前与帧发送前均可调用。
/// </summary>
public static class ClipboardPayloadGuard
{
    /// <summary>单体剪贴板正文上限（1 MiB）。同时覆盖文本与二进制图片，图片需编码为 base64 放入 JSON，故接收端解码上限也须同量级。</summary>
    public const int MaxRawBytes = 1024 * 1024;

    /// <summary>接收端可接受的剪贴板 base64 最大字符数（解码前预检，避免 FromBase64String 分配超大数组）。</summary>
    public const int MaxBase64Chars = ((MaxRawBytes + 2) / 3) * 4;

    /// <summary>
    /// Returns true when the UTF-8 encoding fits the limit. utf8ByteCount holds the exact count on
    /// both outcomes, except for null or empty text, where it stays 0.
    /// </summary>
    public static bool IsTextWithinLimit(string? text, out int utf8ByteCount, int maxBytes = MaxRawBytes)
    {
        utf8ByteCount = 0;
        if (string.IsNullOrEmpty(text))
        {
            return true;
        }

        var limit = maxBytes > 0 ? maxBytes : MaxRawBytes;

        // UTF-8 每字符至少 1 字节：字符数超过上限时字节数必然超限。
        if (text.Length > limit)
        {
            // The early reject still computes the exact byte count so the caller can report it.
            utf8ByteCount = System.Text.Encoding.UTF8.GetByteCount(text);
            return false;
        }

        utf8ByteCount = System.Text.Encoding.UTF8.GetByteCount(text);
        return utf8ByteCount <= limit;
    }

    public static bool IsBinaryWithinLimit(ReadOnlySpan<byte> raw, int maxBytes = MaxRawBytes)
    {
        return raw.Length <= (maxBytes > 0 ? maxBytes : MaxRawBytes);
    }

    /// <summary>
    /// 剪贴板 base64 解码护栏：base64 字符数超过理论上限时直接拒绝，避免畸形/对抗输入先触发大块内存分配。
    /// 正常载荷（&lt;= MaxBase64Chars）保持现有 FromBase64String 行为；解码后再做字节数二次校验。
    /// </summary>
    public static bool TryDecodeBase64WithinLimit(string base64, out byte[] rawBytes, int maxBytes = MaxRawBytes)
    {
        rawBytes = Array.Empty<byte>();
        if (string.IsNullOrEmpty(base64))
        {
            return true;
        }

        var limit = maxBytes > 0 ? maxBytes : MaxRawBytes;
        // Base64 turns every 3 bytes into 4 chars, rounded up. With the 1048576 default this gives
        // (1048578 / 3) = 349526 groups, so 1398104 chars.
        var maxChars = ((limit + 2) / 3) * 4;
        if (base64.Length > maxChars)
        {
            return false;
        }

        try
        {
            var decoded = Convert.FromBase64String(base64);
            // The char cap allows up to 349526 * 3 = 1048578 decoded bytes, 2 more than the limit,
            // so the decoded length is checked again.
            if (decoded.Length > limit)
            {
                return false;
            }

            rawBytes = decoded;
            return true;
        }
        catch (FormatException)
        {
            // Malformed base64 is reported as a rejection, not an exception, and rawBytes stays
            // empty.
            return false;
        }
    }
}
