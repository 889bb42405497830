using System.Linq;
using Obvevo.Core.Screen.Api;
using Obvevo.Screen.Display;

namespace Obvevo.App.ViewModels;

/// <summary>
/// <see cref="IVirtualDisplays"/> que entrega ao aparelho um monitor de verdade do PC: o
/// que está preso, senão o lembrado em <see cref="ScreenAjustes.Monitor"/>.
/// </summary>
internal sealed class MonitoresDaEscolha : IVirtualDisplays
{
    private readonly Obvevo.Screen.Display.FonteDeMonitor _fonte;
    private readonly ScreenAjustes _ajustes;
    private readonly Action<string, string> _aoTrocar;
    private readonly Func<bool>? _podePrender;
    private readonly Func<SaidaDeVideo>? _preso;
    private readonly Func<bool>? _emPausa;
    private readonly OutroMonitorDoPc _base;

    public MonitoresDaEscolha(Obvevo.Screen.Display.FonteDeMonitor fonte, ScreenAjustes ajustes,
        Action<string, string> aoTrocar, Func<bool>? podePrender = null, Func<SaidaDeVideo>? preso = null,
        Func<bool>? emPausa = null)
    {
        _fonte = fonte;
        _ajustes = ajustes;
        _aoTrocar = aoTrocar;
        _podePrender = podePrender;
        _preso = preso;
        _emPausa = emPausa;
        _base = new OutroMonitorDoPc(fonte);
    }

    /// <summary>
    /// A pause always wins and reports Ausente. Otherwise the state is Instalado when the base is
    /// Instalado or a monitor can be pinned, and is the base's own state in any other case.
    /// </summary>
    public DriverState State => _emPausa?.Invoke() == true
        ? DriverState.Ausente
        : _base.State == DriverState.Instalado || _podePrender?.Invoke() == true
            ? DriverState.Instalado
            : _base.State;

    public async Task<IVirtualMonitor> CreateAsync(MonitorSpec spec, CancellationToken ct)
    {
        SaidaDeVideo? preso = _preso?.Invoke();
        // The pinned output is matched by GdiName alone, ignoring case. If it is not among the
        // other monitors now, the remembered one is tried instead.
        Obvevo.Screen.Display.SaidaDeVideo? aEscolhida = preso is null
            ? null
            : _fonte.Outras.FirstOrDefault(s => string.Equals(s.GdiName, preso.GdiName, StringComparison.OrdinalIgnoreCase));
        if (aEscolhida is not null)
        {
            _fonte.Escolher(spec.DeviceId, aEscolhida);
        }
        else if (_ajustes.Monitor is { } lembrado)
        {
            // The remembered monitor is matched by GdiName and Nome together, then by GdiName
            // alone, then by Nome alone (case-sensitive). If nothing matches, Escolher is not
            // called and the base decides.
            Obvevo.Screen.Display.SaidaDeVideo? a = _fonte.Outras.FirstOrDefault(s =>
                string.Equals(s.GdiName, lembrado.GdiName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(s.Nome, lembrado.Nome, StringComparison.Ordinal))
                ?? _fonte.Outras.FirstOrDefault(s =>
                    string.Equals(s.GdiName, lembrado.GdiName, StringComparison.OrdinalIgnoreCase))
                ?? _fonte.Outras.FirstOrDefault(s => string.Equals(s.Nome, lembrado.Nome, StringComparison.Ordinal));
            if (a is not null)
            {
                _fonte.Escolher(spec.DeviceId, a);
            }
        }
        // The choice is recorded on _fonte before the base creates the monitor.
        IVirtualMonitor monitor = await _base.CreateAsync(spec, ct).ConfigureAwait(false);
        // Only an existing monitor reports changes. Both events pass the session's DeviceId and a
        // reason to _aoTrocar.
        if (monitor is MonitorExistente mudado)
        {
            mudado.Trocou += _ => _aoTrocar(spec.DeviceId, "o outro monitor do PC mudou");
            mudado.BoundsChanged += () => _aoTrocar(spec.DeviceId, "o outro monitor do PC mudou de tamanho ou de lugar");
        }
        return monitor;
    }
}
