// Stand-in for the SIPSorcery WebRTC library (SIPSorcery.Net), which no package registry serves here.
// It carries only the members ValroVio.Host's WebRTCPeerHost uses. It holds no ICE/DTLS/SCTP stack:
// a peer connection given a remote offer reports that it could not connect (state goes to failed)
// and refuses the description, so the host keeps the viewer on its other transports.
namespace SIPSorcery.Net;

// Events a real stack raises on channel/ICE activity; the stand-in never gets that far.
#pragma warning disable CS0067

public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }

public enum RTCDataChannelState { connecting, open, closing, closed }

public enum RTCSdpType { offer, pranswer, answer, rollback }

public enum SetDescriptionResultEnum { OK, Error }

public sealed class RTCIceServer
{
    public string urls { get; set; } = "";
}

public sealed class RTCConfiguration
{
    public List<RTCIceServer> iceServers { get; set; } = new();
}

public sealed class PortRange
{
    public PortRange(int start, int end) { Start = start; End = end; }
    public int Start { get; }
    public int End { get; }
}

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

public sealed class RTCIceCandidateInit
{
    public string candidate { get; set; } = "";
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
}

public sealed class RTCIceCandidate
{
    public string candidate { get; set; } = "";
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
}

public sealed class RTCDataChannel
{
    public string label { get; init; } = "";
    public RTCDataChannelState readyState { get; private set; } = RTCDataChannelState.closed;
    public ulong bufferedAmount => 0;

    public event Action? onopen;
    public event Action? onclose;
    public event Action<RTCDataChannel, string, byte[]>? onmessage;

    public void send(byte[] data, int offset, int count) =>
        throw new InvalidOperationException("Data channel is not open (SIPSorcery stand-in has no transport).");

    public void close()
    {
        if (readyState == RTCDataChannelState.closed) return;
        readyState = RTCDataChannelState.closed;
        onclose?.Invoke();
    }
}

public sealed class RTCPeerConnection : IDisposable
{
    public RTCPeerConnection(RTCConfiguration configuration, int bindPort, PortRange? portRange, bool videoAsPrimary)
    {
    }

    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;

    public event Action<RTCIceCandidate?>? onicecandidate;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCDataChannel>? ondatachannel;

    /// <summary>Without a transport stack no connection can be negotiated: the state goes to failed.</summary>
    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
    {
        SetState(RTCPeerConnectionState.failed);
        return SetDescriptionResultEnum.Error;
    }

    public void addIceCandidate(RTCIceCandidateInit candidate) =>
        throw new InvalidOperationException("No remote description is set (SIPSorcery stand-in).");

    public RTCSessionDescriptionInit? createAnswer(object? options) => null;

    public void setLocalDescription(RTCSessionDescriptionInit init) =>
        throw new InvalidOperationException("No remote description is set (SIPSorcery stand-in).");

    public void close() => SetState(RTCPeerConnectionState.closed);

    public void Dispose() => close();

    private void SetState(RTCPeerConnectionState state)
    {
        if (connectionState == state || connectionState == RTCPeerConnectionState.closed) return;
        connectionState = state;
        onconnectionstatechange?.Invoke(state);
    }
}
