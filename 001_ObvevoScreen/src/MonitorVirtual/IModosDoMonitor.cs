namespace Obvevo.Screen.MonitorVirtual;

/// <summary>
/// Os modos dos monitores deste PC, pelo nome GDI de cada um: o modo em vigor, os que ele
/// oferece, trocar de modo e tornar principal. Os códigos devolvidos são os do Windows (0 deu certo).
/// </summary>
public interface IModosDoMonitor
{
    (int Largura, int Altura)? Atual(string gdiName);

    IReadOnlyCollection<TamanhoDoTablet> Lista(string gdiName);

    /// <summary>O modo preferido da configuração que o VDD lê, quando há uma.</summary>
    TamanhoDoTablet? PadraoDoVdd();

    /// <summary>Devolve o código DISP_CHANGE do ChangeDisplaySettingsEx.</summary>
    int Trocar(string gdiName, TamanhoDoTablet modo);

    /// <summary>Devolve o código do SetDisplayConfig.</summary>
    int TornarPrincipal(string gdiName);
}
