using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Screen.Display;

/// <summary>
/// O que vale rodar agora.
/// </summary>
public sealed record DecisaoDeSaida(
    ScreenMode Querido,
    ScreenMode Modo,
    SaidaDeVideo Saida,
    MotivoDaSaida Motivo,
    bool Avisar = false)
{
    /// <summary>
    /// Nasce no imponível e leva um freio no Rebaixado.
    /// </summary>
    public bool Rebaixada => Querido == ScreenMode.Imponivel && Modo == ScreenMode.Rebaixado;
}
