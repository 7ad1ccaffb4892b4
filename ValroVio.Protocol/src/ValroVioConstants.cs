/*
 * Shared protocol values plus small helpers: a microsecond clock, device ID formatting, 4-byte
 * length framing and JSON control messages.
 */
using System.Diagnostics;
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValroVio.Protocol;

public static class ValroVioConstants
{
    public const string ProtocolVersion = "7.1.0";
    public const int DefaultControlPort = 9500;
    public const int DefaultMediaPort = 9501;
    public const int DefaultRelayPort = 9502;

    public const int MaxFrameBytes = 16 * 1024 * 1024;
    public const int MaxDatagramPayload = 1340;

    public const byte FlagKeyframe = 0x01;
    public const byte FlagEndOfFrame = 0x02;
    public const byte FlagConfiguration = 0x04;
    public const byte FlagAudio = 0x08;
    public const byte FlagFecParity = 0x10;
    public const byte FlagEncrypted = 0x20;
    public const byte FlagRsFecParity = 0x40;
    public const byte FlagMicAudio = 0x80;

    /// <summary>
    /// Monotonic Stopwatch ticks scaled to microseconds through a double, suited to measuring
    /// intervals rather than wall-clock time.
    /// </summary>
    public static ulong NowMicros() =>
        (ulong)(Stopwatch.GetTimestamp() * 1_000_000.0 / Stopwatch.Frequency);

    public static string NormalizeDeviceID(string raw)
    {
        // Exactly nine digits, from any input form, become groups of three: "123 456 789" gives
        // "123-456-789"; anything else comes back only trimmed.
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        if (digits.Length != 9)
            return raw.Trim();
        return $"{digits[..3]}-{digits[3..6]}-{digits[6..]}";
    }

    public static byte[] FramePayload(ReadOnlySpan<byte> payload)
    {
        // Big-endian length then payload: a 3-byte payload gives 7 bytes starting 00 00 00 03.
        var framed = new byte[4 + payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(framed.AsSpan(0, 4), (uint)payload.Length);
        payload.CopyTo(framed.AsSpan(4));
        return framed;
    }

    public static byte[] BuildControlJson(string type, JsonNode? payload = null)
    {
        // The payload key is omitted when payload is null.
        var envelope = new JsonObject { ["type"] = type };
        if (payload is not null)
            envelope["payload"] = payload;
        return Encoding.UTF8.GetBytes(envelope.ToJsonString());
    }
}
