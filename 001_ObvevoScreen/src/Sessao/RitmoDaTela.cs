using Obvevo.Screen.Video;

namespace Obvevo.Screen.Sessao;

/// <summary>
/// O ritmo de entrega da sessão: quando um quadro novo pode ir ao codificador e quando o retido
/// já venceu, no fps em vigor, que a <see cref="RegraDeQueda"/> pode reduzir uma vez.
/// </summary>
public sealed class RitmoDaTela
{
    private readonly RegraDeQueda _queda;

    public RitmoDaTela(int fps) => _queda = new RegraDeQueda(Math.Max(1, fps));

    private long IntervaloNs => 1_000_000_000L / _queda.Fps;

    /// <summary>
    /// A tolerância da <see cref="PoliticaDeEntrega"/>: o quadro novo sai quando já passaram 90 % do
    /// intervalo desde a última entrega.
    /// </summary>
    public bool PodeEntregar(long agoraNs, long ultimaNs) => agoraNs - ultimaNs >= IntervaloNs * 9 / 10;

    /// <summary>O quadro retido sai no passo em que o intervalo inteiro passou.</summary>
    public bool RetidoVenceu(long agoraNs, long ultimaNs) => agoraNs - ultimaNs >= IntervaloNs;

    /// <summary>O tempo de codificação de um quadro; true quando o fps acabou de cair.</summary>
    public bool Registrar(double ms) => _queda.Registrar(ms);

    /// <summary>O fps em vigor: o pedido até a queda, e depois o reduzido.</summary>
    public int FpsReduzido => _queda.Fps;

    public double? P95DaQueda => _queda.P95DaQueda;
}
