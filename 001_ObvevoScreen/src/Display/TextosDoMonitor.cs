namespace Obvevo.Screen.Display;

/// <summary>Os textos sobre os monitores do PC que o Screen mostra ou manda ao tablet.</summary>
public static class TextosDoMonitor
{
    /// <summary>Como uma saída aparece na lista de escolha: o nome, o tamanho e se é a principal.</summary>
    public static string Rotulo(SaidaDeVideo saida) =>
        $"{saida.Nome} ({saida.Bounds.Width}x{saida.Bounds.Height}{(saida.Principal ? ", principal" : "")})";

    /// <summary>O aviso de reconexão quando outro monitor é ligado e o tablet passa a estender.</summary>
    public static (string Pt, string En) MonitorLigado(string nome) => (
        Pt: $"o monitor {nome} foi ligado ao PC: o tablet passa a estender",
        En: $"the display {nome} was connected to the PC: the tablet now extends");
}
