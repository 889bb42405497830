// Stand-in for SIPSorcery's SDP parser (SIPSorcery.Net.SDP). No package registry reachable here serves
// SIPSorcery, so this carries only what Obvevo's Mirror reads from an offer: for each "m=" line its
// media type, its "a=mid:" and the SSRCs of its "a=ssrc:" lines. Mirror runs this on every offer.
namespace SIPSorcery.Net;

public class SDP
{
    public List<SDPMediaAnnouncement> Media { get; } = new();

    public static SDP ParseSDPDescription(string sdpDescription)
    {
        var sdp = new SDP();
        SDPMediaAnnouncement? atual = null;
        foreach (var bruta in sdpDescription.Split('\n'))
        {
            var linha = bruta.TrimEnd('\r');
            if (linha.StartsWith("m=", StringComparison.Ordinal))
            {
                // A media type this stand-in does not name stays at its default, which is not video.
                var tipo = linha[2..].Split(' ')[0];
                atual = new SDPMediaAnnouncement
                {
                    Media = Enum.TryParse<SDPMediaTypesEnum>(tipo, out var m) ? m : default,
                };
                sdp.Media.Add(atual);
            }
            else if (atual != null && linha.StartsWith("a=mid:", StringComparison.Ordinal))
                atual.MediaID = linha["a=mid:".Length..].Trim();
            else if (atual != null && linha.StartsWith("a=ssrc:", StringComparison.Ordinal)
                && uint.TryParse(linha["a=ssrc:".Length..].Split(' ')[0], out var ssrc)
                && !atual.SsrcAttributes.Exists(a => a.SSRC == ssrc))
                atual.SsrcAttributes.Add(new SDPSsrcAttribute { SSRC = ssrc });
        }
        return sdp;
    }
}

public class SDPMediaAnnouncement
{
    public SDPMediaTypesEnum Media { get; set; }
    public string? MediaID { get; set; }
    public List<SDPSsrcAttribute> SsrcAttributes { get; } = new();
}

public class SDPSsrcAttribute
{
    public uint SSRC { get; set; }
}

public enum SDPMediaTypesEnum
{
    video = 2,
}
