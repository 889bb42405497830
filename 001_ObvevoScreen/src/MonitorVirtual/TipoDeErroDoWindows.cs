namespace Obvevo.Screen.MonitorVirtual;

/// <summary>O que um erro da instalação do driver quer dizer (<see cref="ErrosDoWindows.Tipo"/>).</summary>
public enum TipoDeErroDoWindows
{
    Outro,
    Assinatura,
    Bloqueado,
    Recusado,
}
