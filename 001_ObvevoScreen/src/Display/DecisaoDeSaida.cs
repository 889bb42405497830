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
    /// Pediu estender e levou espelho.
    /// </summary>
    public bool Rebaixada => Querido == ScreenMode.Extend && Modo == ScreenMode.Mirror;
}
