using System.Threading;
using System.Threading.Tasks;
using Obvevo.Screen.MonitorVirtual;

namespace Obvevo.App.ViewModels;

/// <summary>
/// Gerencia o monitor virtual do PC.
/// </summary>
public interface IMonitorVirtual
{
    /// <summary>Se este PC suporta o monitor virtual (driver disponível + nativo compilado).</summary>
    bool PodeCriarNestePc { get; }

    /// <summary>
    /// Both this and InstalarAsync below are read through this interface, so callers can check
    /// state before installing.
    /// </summary>
    EstadoDoMonitorVirtual LerEstado();

    /// <summary>Instala o monitor com este tablet.</summary>
    Task<SaidaDoAjudante> InstalarAsync(TamanhoDoTablet? tablet, CancellationToken ct);

    Task<SaidaDoAjudante> RemoverAsync(CancellationToken ct);

    /// <summary>
    /// Unlike InstalarAsync, the tablet size is required here and cannot be null.
    /// </summary>
    Task<SaidaDoAjudante> ReconfigurarAsync(TamanhoDoTablet tablet, CancellationToken ct);

    /// <summary>Estende o desktop do Windows para a nova saída.</summary>
    int Estender();

    bool ProntoParaPrender();

    ResultadoDeSoltar Soltar();

    ResultadoDeReligar Religar();
}
