namespace Obvevo.Screen.Display;

/// <summary>Por que a <see cref="DecisaoDeSaida"/> caiu nesta saída.</summary>
public enum MotivoDaSaida
{
    /// <summary>O PC não listou nenhuma saída.</summary>
    SemSaida,
    /// <summary>Pediu-se espelho: a principal.</summary>
    Espelho,
    OutroMonitorLembrado,
    OutroMonitorAtual,
    /// <summary>O primeiro outro monitor, da esquerda para a direita.</summary>
    OutroMonitor,
    /// <summary>Pediu-se estender, mas só há a principal.</summary>
    EstenderSemOutroMonitor,
}
