// Stand-in for SIPSorceryMedia.Abstractions, the media types shared by SIPSorcery's packages. No
// package registry reachable here serves it, so this carries only what Obvevo's Mirror reads from a
// received video frame: its codec.
namespace SIPSorceryMedia.Abstractions;

public struct VideoFormat
{
    public VideoCodecsEnum Codec { get; }
}

public enum VideoCodecsEnum
{
    H264,
}
