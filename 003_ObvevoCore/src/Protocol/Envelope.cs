using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Obvevo.Core.Protocol;

/// <summary>Envelope de aplicação: <c>{"v":1,"id":"…","ts":0,"type":"…","re":"…","payload":{…}}</c>.</summary>
public sealed class Envelope
{
    /// <summary>
    /// Shared options that leave out null properties when writing, so a missing reply id is not
    /// sent as "re":null.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    [JsonPropertyName("v")]
    public int Version { get; init; } = 1;

    [JsonPropertyName("id")]
    public string Id { get; init; } = Guid.NewGuid().ToString();

    [JsonPropertyName("ts")]
    public long Ts { get; init; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    [JsonPropertyName("type")]
    public string Type { get; init; } = string.Empty;

    [JsonPropertyName("re")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReplyTo { get; init; }

    [JsonPropertyName("payload")]
    public JsonNode? Payload { get; init; }

    /// <summary>
    /// The payload object is turned into a node with the same options, so its null members are
    /// dropped as well.
    /// </summary>
    public static Envelope Create(string type, object payload, string? replyTo = null) => new()
    {
        Type = type,
        ReplyTo = replyTo,
        Payload = JsonSerializer.SerializeToNode(payload, Opcoes),
    };

    public byte[] ToBytes() => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this, Opcoes));

    /// <summary>
    /// A JSON literal null deserializes to null and becomes a non-fatal FramingException, so only
    /// this message is dropped; malformed JSON throws JsonException instead.
    /// </summary>
    public static Envelope Parse(ReadOnlySpan<byte> json) =>
        JsonSerializer.Deserialize<Envelope>(json, Opcoes)
        ?? throw new FramingException("envelope vazio", fatal: false);

    /// <summary>Campo de texto do payload; <c>null</c> se ausente, nulo ou de outro tipo.</summary>
    public string? Field(string nome) => (Payload?[nome] as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;

    /// <summary>
    /// A fractional number or one outside the long range reads as null rather than being truncated.
    /// </summary>
    public long? Number(string nome) => (Payload?[nome] as JsonValue)?.TryGetValue<long>(out var n) == true ? n : null;

    /// <summary>Número em ponto flutuante.</summary>
    public double? Real(string nome) => (Payload?[nome] as JsonValue)?.TryGetValue<double>(out var x) == true ? x : null;

    public bool? Flag(string nome) => (Payload?[nome] as JsonValue)?.TryGetValue<bool>(out var b) == true ? b : null;

    /// <summary>
    /// True even when the field is present with a JSON null, where the typed getters return null.
    /// </summary>
    public bool Has(string nome) => Payload is JsonObject o && o.ContainsKey(nome);

    /// <summary>Array de textos do payload, sem os itens que não são texto; <c>null</c> se o campo não for um array.</summary>
    public IReadOnlyList<string>? Strings(string nome)
    {
        if (Payload?[nome] is not JsonArray a) return null;
        var linhas = new List<string>(a.Count);
        foreach (var no in a)
        {
            // Null and non-text items are skipped, so the list can be shorter than the array.
            if (no is JsonValue v && v.TryGetValue<string>(out var s) && s != null) linhas.Add(s);
        }
        return linhas;
    }

    /// <summary>Inteiros do array; os de outro tipo são ignorados — um valor lixo não invalida a mensagem.</summary>
    public IReadOnlyList<long>? Integers(string nome)
    {
        if (Payload?[nome] is not JsonArray a) return null;
        var ns = new List<long>(a.Count);
        foreach (var no in a)
        {
            if (no is JsonValue v && v.TryGetValue<long>(out var n)) ns.Add(n);
        }
        return ns;
    }

    /// <summary>
    /// Payload como <see cref="JsonElement"/>.
    /// </summary>
    public JsonElement PayloadElement() => Payload is null
        ? JsonSerializer.SerializeToElement<object?>(null)
        : JsonSerializer.SerializeToElement<JsonNode>(Payload);

    /// <summary>
    /// Monta um envelope cujo payload é JSON já escrito, sem re-serializar o valor através de um <c>object?</c>.
    /// </summary>
    public static Envelope CreateJson(string type, ReadOnlySpan<byte> payloadJson, string? replyTo = null) => new()
    {
        Type = type,
        ReplyTo = replyTo,
        Payload = JsonNode.Parse(payloadJson),
    };

    /// <summary>
    /// The message is cut to 512 UTF-16 characters; a 600-character message is sent as its first
    /// 512.
    /// </summary>
    public static Envelope Error(string code, string message, bool retryable, string? replyTo = null)
        => Create("session.error", new
        {
            code,
            message = message.Length <= 512 ? message : message[..512],
            retryable,
        }, replyTo);
}
