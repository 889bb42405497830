using System.Text.Json.Nodes;

namespace Obvevo.Core.Protocol;

/// <summary>
/// Uma notificação do telefone espelhada no desktop: chave, pacote e nome do app, título, corpo,
/// instante de publicação e se o texto veio cortado.
/// </summary>
public sealed record NotificationMirror(string Key, string PackageName, string AppName, string Title, string Body,
    long PostedAt, bool Truncated)
{
    /// <summary>
    /// Lê o payload; <c>null</c> quando não é um objeto ou falta a chave ou o pacote.
    /// </summary>
    public static NotificationMirror? Ler(JsonNode? payload)
    {
        // Only key and packageName are required and must be non-empty text; appName, title and
        // body fall back to empty.
        if (payload is not JsonObject o) return null;
        if (TextoCheio(o["key"]) is not { } key) return null;
        if (TextoCheio(o["packageName"]) is not { } pacote) return null;
        return new NotificationMirror(
            key,
            pacote,
            ClipboardPush.Texto(o["appName"]) ?? string.Empty,
            ClipboardPush.Texto(o["title"]) ?? string.Empty,
            ClipboardPush.Texto(o["body"]) ?? string.Empty,
            Inteiro(o["postedAt"]),
            ClipboardPush.Bandeira(o["truncated"]));
    }

    /// <summary>A chave da notificação removida; <c>null</c> se ausente ou vazia.</summary>
    public static string? KeyDoRemovido(JsonNode? payload) =>
        payload is JsonObject o ? TextoCheio(o["key"]) : null;

    /// <summary>O nome do app quando há um, senão o pacote.</summary>
    public string NomeDoApp => string.IsNullOrWhiteSpace(AppName) ? PackageName : AppName.Trim();

    private static string? TextoCheio(JsonNode? no) =>
        ClipboardPush.Texto(no) is { Length: > 0 } texto ? texto : null;

    /// <summary>
    /// A missing, non-integer or negative postedAt becomes 0, so PostedAt is never negative.
    /// </summary>
    private static long Inteiro(JsonNode? no) =>
        no is JsonValue v && v.TryGetValue<long>(out var n) && n >= 0 ? n : 0;
}
