namespace Obvevo.Core.Screen.Protocol;

/// <summary>Carga de <c>screen.invite</c>: a sessão, o token de uso único, o modo e a validade.</summary>
public sealed record ScreenInvitePayload(string ScreenId, string Token, ScreenMode Mode, int LifetimeMs)
{
    public byte[] ToJson() => Escrita.Json(w =>
    {
        w.WriteString("screenId", ScreenId);
        w.WriteString("token", Token);
        w.WriteString("mode", ScreenWireNames.Of(Mode));
        w.WriteNumber("lifetimeMs", LifetimeMs);
    });
}
