namespace Obvevo.App.ViewModels;

/// <summary>Um monitor do PC para escolher no submenu "Usar outro monitor do
/// PC": o nome que o Windows dá e a resolução em pixels.</summary>
public sealed class ScreenMonitorItem
{
    public ScreenMonitorItem(SaidaDeVideo saida) => Saida = saida;

    public SaidaDeVideo Saida { get; }

    /// <summary>
    /// This is rebuilt on every read, so a change of language shows on the next access. Example:
    /// "DISPLAY2 · 1920×1080", with the width and height written using invariant digits.
    /// </summary>
    public string Rotulo => ScreenTextos.F("%s · %s×%s", Saida.Nome, Saida.Bounds.Width, Saida.Bounds.Height);

    /// <summary>
    /// Pickers that display items through ToString show the same label as Rotulo.
    /// </summary>
    public override string ToString() => Rotulo;
}
