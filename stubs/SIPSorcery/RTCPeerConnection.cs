// Stand-in for SIPSorcery's WebRTC stack (SIPSorcery.Net). No package registry reachable here serves
// SIPSorcery, so this carries only the members that Obvevo's Mirror calls. There is no media stack
// behind it: setRemoteDescription answers SetDescriptionResultEnum.Error, which is where Mirror
// already ends its session with a message, and the steps that would need the stack after it throw
// PlatformNotSupportedException. The events never fire.
using System.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public class RTCPeerConnection
{
    public RTCPeerConnection(RTCConfiguration configuration) { }

    public event Action<RTCIceCandidate>? onicecandidate { add { } remove { } }
    public event Action<RTCPeerConnectionState>? onconnectionstatechange { add { } remove { } }
    public event Action<IPEndPoint, uint, byte[], VideoFormat>? OnVideoFrameReceived { add { } remove { } }

    public RTCPSession? VideoRtcpSession => null;

    public void addTrack(MediaStreamTrack track) { }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init) =>
        SetDescriptionResultEnum.Error;

    public RTCSessionDescriptionInit createAnswer(RTCAnswerOptions? options = null) => throw SemPilha();

    public Task setLocalDescription(RTCSessionDescriptionInit init) => throw SemPilha();

    public void addIceCandidate(RTCIceCandidateInit candidateInit) => throw SemPilha();

    public void SendRtcpFeedback(SDPMediaTypesEnum mediaType, RTCPFeedback feedback) => throw SemPilha();

    public void close() { }

    private static PlatformNotSupportedException SemPilha() =>
        new("this build carries a stand-in for SIPSorcery, with no WebRTC stack behind it");
}

public class RTCConfiguration
{
    public List<RTCIceServer>? iceServers;
}

public class RTCIceServer
{
}

public class RTCAnswerOptions
{
}

public class RTCIceCandidate
{
    public string candidate { get; set; } = string.Empty;
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
}

public class RTCIceCandidateInit
{
    public string candidate { get; set; } = string.Empty;
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
}

public class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = string.Empty;
}

public enum RTCSdpType
{
    offer,
}

public enum RTCPeerConnectionState
{
    disconnected,
    failed,
    closed,
}

public enum SetDescriptionResultEnum
{
    OK,
    Error,
}

public class MediaStreamTrack
{
    public MediaStreamTrack(SDPMediaTypesEnum kind, bool isRemote, List<SDPAudioVideoMediaFormat> capabilities,
        MediaStreamStatusEnum streamStatus) { }
}

public enum MediaStreamStatusEnum
{
    RecvOnly,
}

public struct SDPAudioVideoMediaFormat
{
    public SDPAudioVideoMediaFormat(SDPMediaTypesEnum kind, int formatID, string name, int clockRate) { }
}

public class RTCPSession
{
    public uint Ssrc { get; }
}

public class RTCPFeedback
{
    public RTCPFeedback(uint senderSsrc, uint mediaSsrc, PSFBFeedbackTypesEnum feedbackMessageType) { }
}

public enum PSFBFeedbackTypesEnum
{
    PLI = 1,
}
