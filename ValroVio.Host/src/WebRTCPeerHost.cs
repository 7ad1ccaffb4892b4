/*
 * Wraps a SIPSorcery peer connection as the answering side of a WebRTC session, where the remote
 * peer opens the data channels and this class routes them by label. HandleOffer applies the remote
 * offer, creates the answer and raises OnAnswer, while local ICE candidates go out through
 * OnIceCandidate. Remote candidates that arrive before the offer is applied are queued under _lock
 * and added once it succeeds, so signalling may deliver them in either order. Media sends are
 * refused once the channel's send buffer passes a fixed cap, and Dispose stops every public method
 * from acting.
 */
using System.Collections.Concurrent;
using System.Text;
using SIPSorcery.Net;

namespace ValroVio.Host;

/// <summary>
/// Host-side WebRTC peer connection with media and control data channels.
/// </summary>
public sealed class WebRTCPeerHost : IDisposable
{
    /// <summary>
    /// Backpressure cap for the media channel: 8 * 1024 * 1024 = 8,388,608 queued bytes, above
    /// which TrySendMedia refuses new datagrams.
    /// </summary>
    private const ulong MaxMediaHardCapBytes = 8UL * 1024 * 1024;

    private readonly RTCPeerConnection _pc;
    private readonly object _lock = new();
    /// <summary>
    /// Remote candidates received before the remote description is set; read and written only under
    /// _lock, together with _remoteDescriptionSet.
    /// </summary>
    private readonly List<RTCIceCandidateInit> _pendingIce = new();
    private bool _remoteDescriptionSet;
    private bool _disposed;
    private RTCDataChannel? _mediaDc;
    private RTCDataChannel? _controlDc;

    public bool IsMediaOpen => !_disposed && _mediaDc?.readyState == RTCDataChannelState.open;
    public bool IsControlOpen => !_disposed && _controlDc?.readyState == RTCDataChannelState.open;

    /// <summary>
    /// A closed, missing or disposed channel reports ulong.MaxValue, so a caller comparing against
    /// any threshold sees it as full rather than empty.
    /// </summary>
    public ulong BufferedMediaBytes => _disposed || _mediaDc?.readyState != RTCDataChannelState.open
        ? ulong.MaxValue
        : _mediaDc!.bufferedAmount;

    public event Action<string>? OnAnswer;
    public event Action<string, string, int>? OnIceCandidate;
    public event Action<bool>? OnMediaOpenChanged;
    public event Action<byte[]>? OnMediaData;
    public event Action<byte[]>? OnControlData;
    public event Action<string>? OnConnectionStateChanged;

    public WebRTCPeerHost(IEnumerable<string>? extraIceServers = null)
    {
        var servers = new List<string>();
        if (extraIceServers is not null)
        {
            foreach (var s in extraIceServers)
            {
                // Entries are trimmed and compared case-insensitively, so " STUN:a:1 " and
                // "stun:a:1" keep only the first; blank entries are dropped.
                if (!string.IsNullOrWhiteSpace(s) && !servers.Contains(s.Trim(), StringComparer.OrdinalIgnoreCase))
                    servers.Add(s.Trim());
            }
        }

        // Defaults go after the caller's servers, so caller entries keep their order and come
        // first.
        var defaults = new[]
        {
            "stun:stun.cloudflare.com:3478",
            "stun:stun.l.google.com:19302",
            "stun:stun.miwifi.com:3478",
        };
        foreach (var s in defaults)
        {
            if (!servers.Contains(s, StringComparer.OrdinalIgnoreCase))
                servers.Add(s);
        }

        var cfg = new RTCConfiguration
        {
            iceServers = servers.Select(u => new RTCIceServer { urls = u }).ToList(),
        };

        _pc = new RTCPeerConnection(cfg, 0, null, false);

        _pc.onicecandidate += cand =>
        {
            // Candidates with no text are not forwarded; a missing sdpMid is sent as "0".
            if (cand is null || string.IsNullOrEmpty(cand.candidate)) return;
            OnIceCandidate?.Invoke(cand.candidate, cand.sdpMid ?? "0", cand.sdpMLineIndex);
        };

        _pc.onconnectionstatechange += state =>
        {
            // Disconnected is treated like closed or failed for media listeners, and that event is
            // raised before the state name is reported.
            if (state is RTCPeerConnectionState.closed or RTCPeerConnectionState.failed or RTCPeerConnectionState.disconnected)
                OnMediaOpenChanged?.Invoke(false);
            OnConnectionStateChanged?.Invoke(state.ToString());
        };

        // Unknown labels are ignored; "input" messages share OnControlData with "control", but
        // only the control channel is kept for sending.
        _pc.ondatachannel += dc =>
        {
            if (dc.label == "media")
            {
                _mediaDc = dc;
                dc.onopen += () => OnMediaOpenChanged?.Invoke(true);
                dc.onclose += () => OnMediaOpenChanged?.Invoke(false);
                dc.onmessage += (_, _, data) =>
                {
                    if (data is { Length: > 0 }) OnMediaData?.Invoke(data);
                };
                // The open handler is attached after the channel is handed over, so a channel that
                // is already open is reported here.
                if (dc.readyState == RTCDataChannelState.open)
                    OnMediaOpenChanged?.Invoke(true);
            }
            else if (dc.label == "control")
            {
                _controlDc = dc;
                dc.onmessage += (_, _, data) =>
                {
                    if (data is { Length: > 0 }) OnControlData?.Invoke(data);
                };
            }
            else if (dc.label == "input")
            {
                dc.onmessage += (_, _, data) =>
                {
                    if (data is { Length: > 0 }) OnControlData?.Invoke(data);
                };
            }
        };
    }

    public bool HandleOffer(string offerSdp)
    {
        if (_disposed || string.IsNullOrWhiteSpace(offerSdp)) return false;

        try
        {
            var remote = new RTCSessionDescriptionInit
            {
                type = RTCSdpType.offer,
                sdp = offerSdp,
            };
            var setResult = _pc.setRemoteDescription(remote);
            if (setResult != SetDescriptionResultEnum.OK) return false;

            List<RTCIceCandidateInit> drained;
            // The flag and the drain share the lock with AddIceCandidate, so each candidate is
            // either queued before this copy or added directly afterwards, never lost.
            lock (_lock)
            {
                _remoteDescriptionSet = true;
                drained = new List<RTCIceCandidateInit>(_pendingIce);
                _pendingIce.Clear();
            }
            foreach (var ice in drained)
            {
                // Each candidate is tried separately, so one rejected candidate does not stop the
                // rest.
                try { _pc.addIceCandidate(ice); } catch { /* ignore */ }
            }

            var answer = _pc.createAnswer(null);
            if (answer is null || string.IsNullOrEmpty(answer.sdp)) return false;

            // The answer is applied locally before it is published to the signalling side.
            _pc.setLocalDescription(answer);
            OnAnswer?.Invoke(answer.sdp);
            return true;
        }
        catch
        {
            // Any exception, including from the offer or the answer, yields false and no OnAnswer.
            return false;
        }
    }

    public void AddIceCandidate(string candidate, string sdpMid, int sdpMLineIndex)
    {
        if (_disposed || string.IsNullOrWhiteSpace(candidate)) return;

        var init = new RTCIceCandidateInit
        {
            candidate = candidate,
            sdpMid = sdpMid ?? "0",
            sdpMLineIndex = (ushort)Math.Max(0, sdpMLineIndex),
        };

        lock (_lock)
        {
            if (!_remoteDescriptionSet)
            {
                _pendingIce.Add(init);
                return;
            }
        }

        // Added outside the lock once the remote description is set.
        try { _pc.addIceCandidate(init); } catch { /* ignore */ }
    }

    public bool TrySendMedia(byte[] sealedDatagram)
    {
        if (_disposed || sealedDatagram.Length == 0) return false;
        // Local copy keeps the checks and the send on one channel even if Dispose clears the field
        // meanwhile.
        var dc = _mediaDc;
        if (dc is null || dc.readyState != RTCDataChannelState.open) return false;
        // With 9 MiB already buffered this returns false, leaving the caller to drop or retry the
        // datagram.
        if (dc.bufferedAmount > MaxMediaHardCapBytes) return false;

        try { dc.send(sealedDatagram, 0, -1); return true; }
        catch { return false; }
    }

    public bool TrySendControl(byte[] utf8Json)
    {
        if (_disposed || utf8Json.Length == 0) return false;
        var dc = _controlDc;
        if (dc is null || dc.readyState != RTCDataChannelState.open) return false;

        try { dc.send(utf8Json, 0, -1); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Encodes the text as UTF-8; an empty string fails the length check in TrySendControl.
    /// </summary>
    public bool TrySendControlString(string json) =>
        TrySendControl(Encoding.UTF8.GetBytes(json));

    /// <summary>
    /// Repeat calls do nothing. The flag is set first so the other methods stop, and each close
    /// sits in its own try so one failure does not skip the rest.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _mediaDc?.close(); } catch { }
        try { _controlDc?.close(); } catch { }
        try { _pc.close(); } catch { }
        try { _pc.Dispose(); } catch { }
        _mediaDc = null;
        _controlDc = null;
    }
}
