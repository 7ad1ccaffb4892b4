/*
 * Framing and client calls for a local request/response exchange over Windows named pipes. Each
 * request is a HostLocalIpcRequest written as one line of UTF-8 JSON ending in LF, and the peer
 * answers with one HostLocalIpcResponse line, which is read case-insensitively. TrySendRequest
 * connects to the host status pipe, writes and flushes the request, then reads a single line. It
 * turns every failure into null: a non-Windows platform, a connect timeout, an empty or oversized
 * line, or bad JSON. The command helpers wrap it, and the status and access-code helpers unwrap a
 * field only when Ok is true. TryRequestBrokerSendSas follows the same steps on a separate broker
 * pipe but reports the failure reason through an error string.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace ValroVio.Protocol;

/// <summary>
/// Response body for both the host status pipe and the broker pipe. JsonPropertyName fixes the
/// camelCase names that get written.
/// </summary>
public sealed class HostLocalIpcResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public HostRuntimeStatus? Status { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("accessCode")]
    public string? AccessCode { get; set; }

    /// <summary>
    /// Left out of the written JSON when null, so responses that never set it carry no such key.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("identityFingerprint")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? IdentityFingerprint { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("trustedDevices")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public List<TrustedDeviceInfo>? TrustedDevices { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("revokedCount")]
    public int RevokedCount { get; set; }

    /// <summary>
    /// Defaults to the store's limit, so every response carries it without an explicit assignment.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("maxTrustedDevices")]
    public int MaxTrustedDevices { get; set; } = HostTrustedDeviceStore.MaxTrustedDevices;

    [System.Text.Json.Serialization.JsonPropertyName("error")]
    public string? Error { get; set; }
}

public static class HostLocalStatusChannel
{
    /// <summary>
    /// The readers below discard a line longer than this after ReadLine has returned it.
    /// </summary>
    public const int MaxMessageChars = 64 * 1024;
    /// <summary>
    /// Case-insensitive matching affects reading only. Requests and responses share these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public static byte[] SerializeRequest(HostLocalIpcRequest req)
    {
        // The trailing LF ends the message, which lets the peer read it with ReadLine.
        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(req, JsonOpts) + "\n");
    }

    public static HostLocalIpcRequest? DeserializeRequest(string line)
    {
        // Any parse exception yields null, and so does a line holding the JSON literal null.
        // Callers treat both as "no valid message".
        try { return JsonSerializer.Deserialize<HostLocalIpcRequest>(line, JsonOpts); }
        catch { return null; }
    }

    public static byte[] SerializeResponse(HostLocalIpcResponse resp)
    {
        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(resp, JsonOpts) + "\n");
    }

    public static HostLocalIpcResponse? DeserializeResponse(string line)
    {
        try { return JsonSerializer.Deserialize<HostLocalIpcResponse>(line, JsonOpts); }
        catch { return null; }
    }

    public static HostLocalIpcResponse? TrySendCommand(string command, int timeoutMs = 450)
        => TrySendRequest(new HostLocalIpcRequest { Command = command }, timeoutMs);

    public static HostLocalIpcResponse? TrySendRequest(
        HostLocalIpcRequest request,
        int timeoutMs = 450)
    {
        // Named pipes are used only on Windows. Elsewhere the method returns null without trying
        // to connect.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var pipe = new NamedPipeClientStream(
                ".", "ValroVioHostStatus", PipeDirection.InOut, PipeOptions.None);
            // timeoutMs is passed to Connect. A timeout throws, the catch below handles it, and
            // the method returns null.
            pipe.Connect(timeoutMs);
            var data = SerializeRequest(request);
            pipe.Write(data, 0, data.Length);
            pipe.Flush();
            // leaveOpen keeps the reader from owning the pipe, which is disposed by its own using.
            // Reading starts only after the request has been flushed.
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
            var line = reader.ReadLine();
            // An empty, whitespace-only or overlong reply is treated the same as a transport
            // failure.
            if (string.IsNullOrWhiteSpace(line) || line.Length > MaxMessageChars) return null;
            return DeserializeResponse(line);
        }
        catch { return null; }
    }

    public static HostRuntimeStatus? TryQueryStatus(int timeoutMs = 350)
    {
        var resp = TrySendCommand("getStatus", timeoutMs);
        // Returns a value only when the host answered Ok:true. An Ok:false reply and a failed
        // connection both give null, so callers cannot tell them apart.
        return resp is { Ok: true } ? resp.Status : null;
    }

    public static string? TryRegenerateAccessCode(int timeoutMs = 1500)
    {
        var resp = TrySendCommand("regenerateAccessCode", timeoutMs);
        // Also requires a non-blank access code, so an Ok reply without a code still yields null.
        return resp is { Ok: true } && !string.IsNullOrWhiteSpace(resp.AccessCode) ? resp.AccessCode : null;
    }

    /// <summary>
    /// Returns the whole response so the caller can read TrustedDevices, RevokedCount or Error.
    /// </summary>
    public static HostLocalIpcResponse? TryListTrustedDevices(int timeoutMs = 1000)
        => TrySendCommand("listTrustedDevices", timeoutMs);

    public static HostLocalIpcResponse? TryRevokeTrustedDevice(string trustedDeviceId, int timeoutMs = 1500)
        => TrySendRequest(new HostLocalIpcRequest { Command = "revokeTrustedDevice", TrustedDeviceID = trustedDeviceId }, timeoutMs);

    public static HostLocalIpcResponse? TryRevokeAllTrustedDevices(int timeoutMs = 1500)
        => TrySendCommand("revokeAllTrustedDevices", timeoutMs);

    public static HostLocalIpcResponse? TryUpdateSecuritySettings(
        bool? rejectLegacyClients,
        bool? trustedDevicesOnly,
        int timeoutMs = 1500)
        => TrySendRequest(new HostLocalIpcRequest
        {
            Command = "updateSecuritySettings",
            RejectLegacyClients = rejectLegacyClients,
            TrustedDevicesOnly = trustedDevicesOnly
        }, timeoutMs);

    /// <summary>
    /// Attempt a secondary-channel SAS: connect to the session-broker control pipe and
    /// request it to inject the Secure Attention Sequence.
    /// Returns false when the broker is not reachable or refuses.
    /// </summary>
    public static bool TryRequestBrokerSendSas(out string? error, int timeoutMs = 2000)
    {
        error = null;
        // Unlike TrySendRequest, every failure path here sets error to a reason.
        if (!OperatingSystem.IsWindows()) { error = "unsupported platform"; return false; }
        try
        {
            using var pipe = new NamedPipeClientStream(
                ".", "ValroVioBrokerControl", PipeDirection.InOut, PipeOptions.None);
            pipe.Connect(timeoutMs);
            var data = SerializeRequest(new HostLocalIpcRequest { Command = "sendSAS" });
            pipe.Write(data, 0, data.Length);
            pipe.Flush();
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
            var line = reader.ReadLine();
            if (string.IsNullOrWhiteSpace(line) || line.Length > MaxMessageChars)
            {
                error = "empty broker response";
                return false;
            }
            var resp = DeserializeResponse(line);
            if (resp is { Ok: true }) return true;
            // An unparseable line (resp null) and an Ok:false reply without an Error both fall
            // back to the generic text.
            error = resp?.Error ?? "broker rejected sendSAS";
            return false;
        }
        catch (Exception ex)
        {
            // Exception text, for example from a connect timeout or a broken pipe.
            error = ex.Message;
            return false;
        }
    }
}
