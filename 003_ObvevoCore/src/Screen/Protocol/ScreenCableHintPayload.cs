using System.Text.Json;

namespace Obvevo.Core.Screen.Protocol;

/// <summary>Carga de <see cref="ScreenWire.CableHint"/> (0x16), origem Android. O corpo é vazio — o opcode
/// avisa tudo (<c>docs/SCREEN-PROTOCOL.md</c> §3.4.1).</summary>
public sealed record ScreenCableHintPayload
{
    /// <summary>Lê um pedido de cabo sem corpo: só exige que a carga seja um objeto.</summary>
    public static ScreenCableHintPayload Parse(ReadOnlySpan<byte> json) => FromJson(StrictJson.ParseObject(json));

    public static ScreenCableHintPayload FromJson(JsonElement o)
    {
        // The body must still be an object even though it carries nothing.
        o = StrictJson.RequireObject(o, "payload");
        return new ScreenCableHintPayload();
    }

    /// <summary>
    /// Writes an empty object, which Parse accepts back.
    /// </summary>
    public byte[] ToJson() => Escrita.Json(_ => { });
}
