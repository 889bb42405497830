namespace Obvevo.Screen.Sessao;

/// <summary>O que mudou no PC por fora da sessão: bloqueio, console e tela.</summary>
public enum EventoDoPc
{
    Bloqueou,
    Desbloqueou,
    PerdeuConsole,
    VoltouConsole,
    TelaApagou,
    TelaAcendeu,
}
