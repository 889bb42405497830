/*
 * Wraps each control message as versioned JSON: an id, a UTC millisecond timestamp, a type, an
 * optional reply reference and a free-form payload. Create serializes any object into the payload
 * node, ToBytes writes the whole envelope as UTF-8 JSON, and Parse reads it back, raising a
 * non-fatal FramingException when the JSON deserializes to null. The typed readers then pull
 * single values or arrays out of the payload and return null instead of throwing when the key is
 * missing or holds another kind of value.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Obvevo.Core.Protocol;

/// <summary>Envelope versionado de todas as mensagens de controle.</summary>
public sealed class Envelope
{
    [JsonPropertyName("v")]
    public int Version { get; init; } = 1;

    [JsonPropertyName("id")]
    public string Id { get; init; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Set when the object is built; on Parse, a "ts" present in the JSON replaces it.
    /// </summary>
    [JsonPropertyName("ts")]
    public long Ts { get; init; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    [JsonPropertyName("type")]
    public string Type { get; init; } = string.Empty;

    [JsonPropertyName("re"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ReplyTo { get; init; }

    [JsonPropertyName("payload")]
    public JsonNode Payload { get; init; }

    /// <summary>
    /// Shared by Create, ToBytes and Parse, so a null ReplyTo or Payload is left out of the written
    /// JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Payload is serialized right away, so later changes to the source object do not reach the
    /// envelope.
    /// </summary>
    public static Envelope Create(string type, object payload, string replyTo = null) => new()
    {
        Type = type,
        ReplyTo = replyTo,
        Payload = JsonSerializer.SerializeToNode(payload, Opcoes),
    };

    public byte[] ToBytes() => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this, Opcoes));

    public static Envelope Parse(ReadOnlySpan<byte> json) =>
        JsonSerializer.Deserialize<Envelope>(json, Opcoes)
        ?? throw new FramingException("envelope vazio", fatal: false);

    // Acesso tolerante ao payload: nó ausente ou de tipo errado -> null.
    public string Field(string nome) =>
        Payload?[nome] is not JsonValue v || !v.TryGetValue<string>(out var s) ? null : s;

    /// <summary>
    /// TryGetValue&lt;long&gt; fails on a fractional number, so a payload value like 2.5 gives null
    /// here while Real returns 2.5.
    /// </summary>
    public long? Number(string nome) =>
        Payload?[nome] is not JsonValue v || !v.TryGetValue<long>(out var n) ? null : n;

    public double? Real(string nome) =>
        Payload?[nome] is not JsonValue v || !v.TryGetValue<double>(out var d) ? null : d;

    public bool? Flag(string nome) =>
        Payload?[nome] is not JsonValue v || !v.TryGetValue<bool>(out var b) ? null : b;

    /// <summary>
    /// True even when the key holds JSON null, a case where Field returns null.
    /// </summary>
    public bool Has(string nome) => Payload is JsonObject o && o.ContainsKey(nome);

    /// <summary>Lê um array de strings do payload. Ausente/tipo errado → null.</summary>
    public IReadOnlyList<string> Strings(string nome)
    {
        if (Payload?[nome] is not JsonArray a) return null;
        var lista = new List<string>(a.Count);
        // Non-string elements are skipped rather than failing the read, so ["a", 1, "b"] yields
        // ["a", "b"].
        foreach (var n in a)
            if (n is JsonValue v && v.TryGetValue<string>(out var s) && s is not null) lista.Add(s);
        // An existing array with no strings yields an empty list, not null.
        return lista;
    }

    /// <summary>Lê um array de inteiros do payload. Ausente/tipo errado → null.</summary>
    public IReadOnlyList<long> Integers(string nome)
    {
        if (Payload?[nome] is not JsonArray a) return null;
        var lista = new List<long>(a.Count);
        // Same skipping rule as Strings: [1, "x", 3] yields [1, 3].
        foreach (var n in a)
            if (n is JsonValue v && v.TryGetValue<long>(out var x)) lista.Add(x);
        return lista;
    }

    /// <summary>Payload como elemento JSON (payload ausente vira o elemento JSON null).</summary>
    public JsonElement PayloadElement() =>
        JsonSerializer.SerializeToElement(Payload);

    /// <summary>Cria um envelope com payload já em JSON.</summary>
    public static Envelope CreateJson(string type, ReadOnlySpan<byte> payloadJson, string replyTo = null) => new()
    {
        Type = type,
        ReplyTo = replyTo,
        Payload = JsonNode.Parse(payloadJson),
    };

    /// <summary>
    /// Resposta de erro padronizada (11.4): code estável, message truncada, retryable sugerido.
    /// </summary>
    public static Envelope Error(string code, string message, bool retryable, string replyTo = null) =>
        Create("session.error", new { code, message = message.Length <= 512 ? message : message[..512], retryable }, replyTo);
}
