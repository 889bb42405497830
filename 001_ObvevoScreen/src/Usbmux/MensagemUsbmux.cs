using System.Collections.Generic;

namespace Obvevo.Screen.Usbmux;

/// <summary>
/// Messages whose type is not recognised go in Outra, and payloads that cannot be read go in
/// Ilegivel.
/// </summary>
public abstract record MensagemUsbmux
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so a switch over these seven
    /// cases covers every message.
    /// </summary>
    private MensagemUsbmux()
    {
    }

    /// <summary>
    /// Resultado do comando enviado (LISTEN, CONNECT, etc.).
    /// </summary>
    public sealed record Resultado(int Numero) : MensagemUsbmux;

    /// <summary>Aparelho foi conectado ao cabo.</summary>
    public sealed record Ligado(AparelhoUsbmux Aparelho) : MensagemUsbmux;

    /// <summary>Aparelho foi desconectado.</summary>
    public sealed record Desligado(long DeviceId) : MensagemUsbmux;

    /// <summary>Sinal de pareamento.</summary>
    public sealed record Pareado(long DeviceId) : MensagemUsbmux;

    /// <summary>Lista de aparelhos.</summary>
    public sealed record Lista(IReadOnlyList<AparelhoUsbmux> Aparelhos) : MensagemUsbmux;

    /// <summary>Qualquer mensagem cujo MessageType não é um dos acima.</summary>
    public sealed record Outra(string Tipo, IReadOnlyDictionary<string, object?> Plist) : MensagemUsbmux;

    /// <summary>O payload escutado não é um plist reconhecível.</summary>
    public sealed record Ilegivel(string Motivo) : MensagemUsbmux;
}
