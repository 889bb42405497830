namespace Obvevo.App.ViewModels;

/// <summary>Deals with the virtual monitor of this PC, whatever layer sits underneath it.</summary>
public interface IMonitorVirtual
{
    /// <summary>False when this PC has no way to create one at all.</summary>
    bool PodeCriarNestePc { get; }

    /// <summary>
    /// Read synchronously, unlike install and removal, which are awaited and can be cancelled.
    /// </summary>
    Obvevo.Screen.MonitorVirtual.EstadoDoMonitorVirtual LerEstado();

    /// <summary>
    /// A null tablet size is allowed; the shown code gives it no further meaning.
    /// </summary>
    System.Threading.Tasks.Task<Obvevo.Screen.MonitorVirtual.SaidaDoAjudante> InstalarAsync(
        System.Nullable<Obvevo.Screen.MonitorVirtual.TamanhoDoTablet> tablet,
        System.Threading.CancellationToken ct);

    System.Threading.Tasks.Task<Obvevo.Screen.MonitorVirtual.SaidaDoAjudante> RemoverAsync(
        System.Threading.CancellationToken ct);

    /// <summary>
    /// Returns a plain int whose meaning is not fixed by this contract.
    /// </summary>
    int Estender();
}
