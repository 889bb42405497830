using System.Text.Json;
using System.Text.Json.Nodes;
using Obvevo.Core.Protocol;
using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Screen.Sessao;

/// <summary>
/// As mensagens JSON do canal de tela no <see cref="Envelope"/> do app: o tipo e o payload.
/// </summary>
public static class EnvelopeDoScreen
{
    /// <summary>O tipo e o payload; um envelope sem os dois lança <see cref="StrictJsonException"/>.</summary>
    public static (string tipo, JsonElement json) Ler(byte[] bytes)
    {
        var envelope = StrictJson.ParseObject(bytes);
        return (StrictJson.Texto(envelope, "type"), StrictJson.Objeto(envelope, "payload"));
    }

    /// <summary>Embrulha o payload já escrito, com a hora do relógio da sessão.</summary>
    public static byte[] Codificar(string tipo, byte[] payload, TimeProvider tempo) => new Envelope
    {
        Type = tipo,
        Ts = tempo.GetUtcNow().ToUnixTimeMilliseconds(),
        Payload = JsonNode.Parse(payload),
    }.ToBytes();
}
