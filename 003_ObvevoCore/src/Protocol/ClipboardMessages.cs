using System.Text.Json.Nodes;

namespace Obvevo.Core.Protocol;

/// <summary>
/// Texto da area de transferencia (<c>clipboard.push</c>). O emissor trunca com
/// <see cref="ClipboardText" /> ao montar este registo.
/// </summary>
/// <param name="ClipboardId">Identificador reusado pelo ack.</param>
public sealed record ClipboardPush(string ClipboardId, string Text, bool Truncated, bool Manual,
    bool Sensitive)
{
    /// <summary>Interpreta o payload recebido; <c>null</c> se lhe falta o texto</summary>
    public static ClipboardPush Ler(JsonNode payload)
    {
        // Text is required: a missing field, or one that is not a JSON string (such as a number),
        // rejects the whole push.
        var text = Texto(payload?["text"]);
        // The clipboardId may be null here. Each flag is false unless it is an actual JSON true.
        return text is null ? null : new ClipboardPush(Texto(payload?["clipboardId"]), text,
            Bandeira(payload?["truncated"]), Bandeira(payload?["manual"]), Bandeira(payload?["sensitive"]));
    }

    /// <summary>Payload nominal deste registo</summary>
    public object ParaFio() => new { clipboardId = ClipboardId, text = Text, truncated = Truncated, manual = Manual, sensitive = Sensitive };

    /// <summary>
    /// Returns the value only when the node holds a string. A missing node, an object or a number
    /// gives null, so 5 does not become "5".
    /// </summary>
    internal static string Texto(JsonNode no) => no is JsonValue valor
                                                 && valor.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Only a JSON boolean true counts; the string "true" gives false.
    /// </summary>
    internal static bool Bandeira(JsonNode no)
    => no is JsonValue valor && valor.TryGetValue<bool>(out var b) && b;
}

/// <summary>Motivos de um ack de clipboard; o motivo fora do catalogo converte-se em
/// <see cref="Failed" /></summary>
public static class ClipboardAckReasons
{
    /// <summary>
    /// Only these four strings pass Normalizar as they are. Any other string, or a non-string
    /// reason, becomes Failed.
    /// </summary>
    public const string Denied = "denied";
    public const string TooLarge = "too_large";
    public const string UnsupportedContent = "unsupported_content";
    public const string Failed = "failed";

    /// <summary>Motivo de um ack recebido: ausente fica <c>null</c>, desconhecido vira
    /// <c>Failed</c></summary>
    public static string Normalizar(JsonNode valor)
        => valor is null ? null
           : ClipboardPush.Texto(valor) is { } texto
             && (texto == Denied || texto == TooLarge || texto == UnsupportedContent
                 || texto == Failed)
               ? texto
               : Failed;
}

/// <summary>
/// Resultado do push de clipboard (<c>clipboard.ack</c>)
/// </summary>
/// <param name="ClipboardId">Reecoa o identificador do push.</param>
public sealed record ClipboardAck(string ClipboardId, bool Ok, string Reason)
{
    /// <summary>Interpreta o payload recebido; <c>null</c> se no traz o <c>clipboardId</c> ou o
    /// <c>ok</c></summary>
    public static ClipboardAck Ler(JsonNode payload)
    {
        var identificador = ClipboardPush.Texto(payload?["clipboardId"]);
        if (identificador is null) return null;
        // "ok" must be a JSON boolean; "ok":"true" rejects the ack. payload cannot be null past
        // this point because the id was read from it.
        if (payload?["ok"] is not JsonValue valor || !valor.TryGetValue<bool>(out var ok)) return null;
        // An absent reason stays null, even on a failed ack.
        return new ClipboardAck(identificador, ok,
            ClipboardAckReasons.Normalizar(payload["reason"]));
    }

    /// <summary>Payload nominal deste registo</summary>
    public object ParaFio() => new { clipboardId = ClipboardId, ok = Ok, reason = Reason };
}
