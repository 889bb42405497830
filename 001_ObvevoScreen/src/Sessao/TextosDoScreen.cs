namespace Obvevo.Screen.Sessao;

/// <summary>
/// Os avisos que o próprio app mostra sobre a tela do tablet, em par (pt-BR/en-US).
/// </summary>
public static class TextosDoScreen
{
    /// <summary>O aviso que explica como usar o tablet como monitor extra.</summary>
    public static readonly (string Dica, string Detalhe) EstenderSemOutroMonitor = (
        Dica: "O tablet está espelhando a tela principal. Para usá-lo como monitor extra, ligue outro monitor ao PC "
              + "(um adaptador HDMI fantasma, desses baratos, serve) e escolha \"Usar outro monitor do PC\".",
        Detalhe: "The tablet is mirroring the main screen. To use it as an extra display, connect another display "
        + "to the PC (an inexpensive HDMI dummy plug works) and choose \"Use another PC display\".");

    /// <summary>O detalhamento pedido a partir da dica de <see cref="EstenderSemOutroMonitor"/>.</summary>
    public const string DetalheEstenderSemOutroMonitor = "extend-sem-outro-monitor: espelho";
}
