namespace Obvevo.Screen.MonitorVirtual;

/// <summary>
/// O monitor virtual deste PC, pela marca do Obvevo e pelos dispositivos do VDD
/// (<see cref="OfertaDoMonitorVirtual.Estado"/>).
/// </summary>
public enum EstadoDoMonitorVirtual
{
    /// <summary>Não deu para ler.</summary>
    Desconhecido,

    /// <summary>O VDD que o Obvevo instalou.</summary>
    DoObvevo,

    /// <summary>Um VDD que outra pessoa instalou, com driver.</summary>
    DaPessoa,

    /// <summary>Um VDD de outra pessoa que ficou sem driver.</summary>
    DaPessoaSemDriver,

    /// <summary>A marca do Obvevo ficou, mas o dispositivo dela sumiu.</summary>
    SobraDoObvevo,

    /// <summary>Nenhum VDD e nenhuma marca.</summary>
    Ausente,
}
