
namespace Obvevo.App.ViewModels;

/// <summary>Um monitor aceitável como saída do espelhamento.</summary>
public sealed class ScreenMonitorItem(SaidaDeVideo saida)
{
    public SaidaDeVideo Saida { get; } = saida;

    /// <summary>True na entrada que força o VDD MTT1337 sozinho.</summary>
    public bool MonitorVirtualSolto { get; private init; }

    /// <summary>
    /// The loose virtual entry has default bounds and an empty first field, so it shows a fixed
    /// label rather than a name and a zero size.
    /// </summary>
    public string Rotulo => MonitorVirtualSolto
        ? ScreenTextos.T("Monitor virtual")
        : ScreenTextos.F("%s · %s×%s", Saida.Nome, Saida.Bounds.Width, Saida.Bounds.Height);

    /// <summary>Entrada sintética pro driver VDD solto: nada físico selecionado.</summary>
    internal static ScreenMonitorItem DoMonitorVirtualSolto() =>
        new(new SaidaDeVideo(string.Empty, "VDD by MTT", default, false, "MTT1337", false)) { MonitorVirtualSolto = true };

    /// <summary>
    /// Controls that render items as text without a template show this label.
    /// </summary>
    public override string ToString() => Rotulo;
}

/// <summary>Aviso da página Screen.</summary>
public sealed record ScreenAviso(TipoDeAviso Tipo, string Titulo, string Texto, string Botao);
