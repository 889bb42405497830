using System.Text.Json;

namespace Obvevo.Core.Screen.Protocol;

/// <summary>
/// Erro de leitura estrita de JSON, com mensagem própria em vez da de <c>System.Text.Json</c>, que pode
/// variar entre versões.
/// </summary>
public sealed class StrictJsonException : Exception
{
    public StrictJsonException(string message) : base(message) { }
}

/// <summary>
/// Leitura estrita de JSON para as mensagens de controle.
/// </summary>
/// <remarks>
/// Campo obrigatório ausente é erro, e <c>null</c> explícito nunca é aceito — nem em campo opcional, onde só a
/// ausência é permitida.
/// </remarks>
public static class StrictJson
{
    /// <summary>Profundidade de aninhamento JSON além da qual a entrada é rejeitada (defesa em profundidade).</summary>
    private static readonly JsonDocumentOptions Opcoes = new() { MaxDepth = 16 };

    /// <summary>O corpo inteiro decodificado como um objeto; qualquer outra coisa é erro.</summary>
    public static JsonElement ParseObject(ReadOnlySpan<byte> utf8)
    {
        try
        {
            // ToArray copies the span because JsonDocument.Parse takes ReadOnlyMemory, not a span.
            using var doc = JsonDocument.Parse(utf8.ToArray(), Opcoes);
            // Clone detaches the root from doc, whose pooled buffers are released when the using
            // ends; returning it without a clone would leave an element over freed memory.
            return RequireObject(doc.RootElement.Clone(), "payload");
        }
        catch (JsonException e)
        {
            // Only JsonException is wrapped, which includes exceeding MaxDepth; a non-object root
            // throws StrictJsonException directly from RequireObject.
            throw new StrictJsonException($"JSON inválido: {e.Message}");
        }
    }

    /// <summary>Garante que o valor é um objeto.</summary>
    internal static JsonElement RequireObject(JsonElement e, string path)
    {
        if (e.ValueKind != JsonValueKind.Object) throw new StrictJsonException($"{path} não é objeto");
        return e;
    }

    /// <summary>O valor do campo, ou <see langword="null"/> se ausente num campo opcional; <c>null</c> explícito é sempre erro.</summary>
    private static JsonElement? Get(JsonElement o, string key, string path, bool required)
    {
        // A required field throws here; an optional one returns null, which the *Opc callers turn
        // into "absent".
        if (!o.TryGetProperty(key, out var v))
            return required ? throw new StrictJsonException($"falta {path}") : null;

        // Ausência é aceita num campo opcional, mas null explícito não é aceito em campo nenhum.
        if (v.ValueKind == JsonValueKind.Null)
            throw new StrictJsonException(required ? $"{path} não pode ser null" : $"{path} não pode ser null (ausente, sim)");

        return v;
    }

    /// <summary>
    /// Error paths use dotted names: prefix "cfg" and key "fps" give "cfg.fps".
    /// </summary>
    private static string Path(string? prefix, string key) => prefix is null ? key : $"{prefix}.{key}";

    public static long Longo(JsonElement o, string key, string? prefix = null) =>
        AsLong(Get(o, key, Path(prefix, key), required: true)!.Value, Path(prefix, key));

    public static long? LongoOpc(JsonElement o, string key, string? prefix = null) =>
        Get(o, key, Path(prefix, key), required: false) is { } v ? AsLong(v, Path(prefix, key)) : null;

    /// <summary>Um <c>Int32</c> de fio; fora da faixa é erro em vez de truncamento silencioso.</summary>
    public static int Inteiro(JsonElement o, string key, string? prefix = null) =>
        ToInt(Longo(o, key, prefix), Path(prefix, key));

    public static int? InteiroOpc(JsonElement o, string key, string? prefix = null) =>
        LongoOpc(o, key, prefix) is { } v ? ToInt(v, Path(prefix, key)) : null;

    public static double Real(JsonElement o, string key, string? prefix = null) =>
        AsDouble(Get(o, key, Path(prefix, key), required: true)!.Value, Path(prefix, key));

    public static double? RealOpc(JsonElement o, string key, string? prefix = null) =>
        Get(o, key, Path(prefix, key), required: false) is { } v ? AsDouble(v, Path(prefix, key)) : null;

    public static string Texto(JsonElement o, string key, string? prefix = null) =>
        AsString(Get(o, key, Path(prefix, key), required: true)!.Value, Path(prefix, key));

    public static string? TextoOpc(JsonElement o, string key, string? prefix = null) =>
        Get(o, key, Path(prefix, key), required: false) is { } v ? AsString(v, Path(prefix, key)) : null;

    public static bool Booleano(JsonElement o, string key, string? prefix = null)
    {
        var v = Get(o, key, Path(prefix, key), required: true)!.Value;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new StrictJsonException($"{Path(prefix, key)} não é booleano"),
        };
    }

    public static JsonElement Objeto(JsonElement o, string key, string? prefix = null) =>
        RequireObject(Get(o, key, Path(prefix, key), required: true)!.Value, Path(prefix, key));

    public static JsonElement? ObjetoOpc(JsonElement o, string key, string? prefix = null) =>
        Get(o, key, Path(prefix, key), required: false) is { } v ? RequireObject(v, Path(prefix, key)) : null;

    public static JsonElement Lista(JsonElement o, string key, string? prefix = null) =>
        AsArray(Get(o, key, Path(prefix, key), required: true)!.Value, Path(prefix, key));

    public static JsonElement? ListaOpc(JsonElement o, string key, string? prefix = null) =>
        Get(o, key, Path(prefix, key), required: false) is { } v ? AsArray(v, Path(prefix, key)) : null;

    /// <summary>Tag desconhecida <em>falha</em> — um vocabulário fechado.</summary>
    public static TEnum Enumerado<TEnum>(JsonElement o, string key, IReadOnlyDictionary<string, TEnum> nomes, string? prefix = null)
        where TEnum : struct
    {
        var valor = Texto(o, key, prefix);
        if (!nomes.TryGetValue(valor, out var parsed))
            throw new StrictJsonException($"{Path(prefix, key)} desconhecido: {valor}");
        return parsed;
    }

    public static TEnum? EnumeradoOpc<TEnum>(JsonElement o, string key, IReadOnlyDictionary<string, TEnum> nomes, string? prefix = null)
        where TEnum : struct
    {
        // Absent gives null, but a present unknown tag still fails, exactly as in Enumerado.
        if (TextoOpc(o, key, prefix) is not { } valor) return null;
        if (!nomes.TryGetValue(valor, out var parsed))
            throw new StrictJsonException($"{Path(prefix, key)} desconhecido: {valor}");
        return parsed;
    }

    /// <summary>Condição de validação de um corpo já decodificado.</summary>
    public static void Require(bool ok, string mensagem)
    {
        if (!ok) throw new StrictJsonException(mensagem);
    }

    private static long AsLong(JsonElement v, string path)
    {
        if (v.ValueKind != JsonValueKind.Number) throw new StrictJsonException($"{path} não é número");
        // Any number written with a fraction or exponent is rejected, even when its value is
        // whole: "1.0" and "1e3" both fail.
        if (v.GetRawText().AsSpan().IndexOfAny(".eE") >= 0)
            throw new StrictJsonException($"inteiro com parte fracionária em {path}");
        // TryGetInt64 é a faixa do que o parser aceita; a checagem de faixa de cada campo fica com quem chama.
        return v.TryGetInt64(out var n) ? n : throw new StrictJsonException($"{path} fora da faixa");
    }

    private static int ToInt(long v, string path) =>
        v is >= int.MinValue and <= int.MaxValue ? (int)v : throw new StrictJsonException($"{path} fora da faixa");

    private static double AsDouble(JsonElement v, string path)
    {
        if (v.ValueKind != JsonValueKind.Number) throw new StrictJsonException($"{path} não é número");
        // TryGetDouble can produce infinity for very large literals such as 1e400; IsFinite
        // rejects that instead of passing infinity along.
        if (!v.TryGetDouble(out var d) || !double.IsFinite(d)) throw new StrictJsonException($"{path} não é finito");
        return d;
    }

    private static string AsString(JsonElement v, string path) =>
        v.ValueKind == JsonValueKind.String ? v.GetString()! : throw new StrictJsonException($"{path} não é texto");

    private static JsonElement AsArray(JsonElement v, string path) =>
        v.ValueKind == JsonValueKind.Array ? v : throw new StrictJsonException($"{path} não é lista");
}
