using System.Text.Json.Nodes;

namespace Obvevo.Core.Protocol;

/// <summary>
/// <c>session.rename</c>, nas duas direções: o envelope leva o nome do dispositivo depois do pareamento.
/// </summary>
public static class SessionRename
{
    /// <summary>
    /// O nome do payload: <c>null</c> quando não é um objeto com <c>displayName</c> de texto, ou o nome não
    /// serve — vazio ou grande demais.
    /// </summary>
    public static string? NomeDe(JsonNode? payload)
    {
        // A displayName that is missing, null or not a string yields null; a string then gets the
        // same trimming and 64-character limit as auth.hello.
        if (payload is not JsonObject o || o["displayName"] is not JsonValue cru
            || !cru.TryGetValue<string>(out var bruto))
        {
            return null;
        }
        return NomeDoPar.Aceito(bruto);
    }
}
