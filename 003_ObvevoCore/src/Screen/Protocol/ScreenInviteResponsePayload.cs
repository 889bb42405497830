using System.Text.Json;

namespace Obvevo.Core.Screen.Protocol;

/// <summary>Carga de <see cref="ScreenWire.InviteResponse"/> (0x03), origem Android.</summary>
/// <param name="ScreenId">Sessão a responder. Tem de bater com a do convite.</param>
/// <param name="Accepted">Verdadeiro se o operador (ou a política) aceitou.</param>
/// <param name="Reason">Por que recusou — só com <c>Accepted=false</c>. Tem de ser um dos valores de
/// <see cref="ScreenInviteDeclineReason"/> e nada mais:
/// <c>docs/SCREEN-PROTOCOL.md</c> §3.3.</param>
public sealed record ScreenInviteResponsePayload(
        string ScreenId,
        bool Accepted,
        ScreenInviteDeclineReason? Reason = null)
{
    /// <summary>Lê a resposta ao convite. O espelho de <see cref="ToJson"/>; exige que <c>screenId</c> seja
    /// um uuid.</summary>
    public static ScreenInviteResponsePayload Parse(ReadOnlySpan<byte> json) => FromJson(StrictJson.ParseObject(json));

    /// <summary>
    /// Mirror of Parse for an element already read; the uuid check on screenId runs here too, so
    /// both entry points reject the same input.
    /// </summary>
    public static ScreenInviteResponsePayload FromJson(JsonElement o)
    {
        o = StrictJson.RequireObject(o, "payload");
        var p = new ScreenInviteResponsePayload(
            StrictJson.Texto(o, "screenId"),
            StrictJson.Booleano(o, "accepted"),
            StrictJson.EnumeradoOpc(o, "reason", ScreenWireNames.DeclineReason));
        // Checked after building the record so the message names the format rule, not a missing
        // field.
        StrictJson.Require(ScreenFormats.IsUuid(p.ScreenId), "screenId não é uuid");
        return p;
    }

    public byte[] ToJson() => Escrita.Json(w =>
    {
        w.WriteString("screenId", ScreenId);
        w.WriteBoolean("accepted", Accepted);
        // Reason is written only when set; a declined reply with no reason simply omits the key,
        // and Parse reads it back as null.
        if (Reason is { } r) w.WriteString("reason", ScreenWireNames.Of(r));
    });
}
