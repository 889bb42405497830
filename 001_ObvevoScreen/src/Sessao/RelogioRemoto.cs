namespace Obvevo.Screen.Sessao;

/// <summary>
/// O relógio do tablet visto daqui, pelos pongs: o desvio (tablet menos PC) e a ida e volta, da
/// amostra de menor ida e volta entre as 16 últimas.
/// </summary>
public sealed class RelogioRemoto
{
    private const int Amostras = 16;

    private readonly Lock _trava = new();
    private readonly Queue<(long Offset, long RttNs)> _amostras = new();

    /// <summary>
    /// Um pong: <paramref name="t1"/> é a saída do ping daqui, <paramref name="t2"/> e
    /// <paramref name="t3"/> a chegada e a resposta no tablet, <paramref name="tLido"/> a chegada aqui.
    /// </summary>
    public void Adicionar(long t1, long t2, long t3, long tLido)
    {
        // With t1 = 0, t2 = 105, t3 = 106, tLido = 11: offset ((105 - 0) + (106 - 11)) / 2 = 100,
        // round trip (11 - 0) - (106 - 105) = 10.
        var offset = ((t2 - t1) + (t3 - tLido)) / 2;
        var rtt = (tLido - t1) - (t3 - t2);
        using (_trava.EnterScope())
        {
            _amostras.Enqueue((offset, rtt));
            if (_amostras.Count > Amostras) _amostras.Dequeue();
        }
    }

    /// <summary>O desvio e a ida e volta da melhor amostra; null antes do primeiro pong.</summary>
    public (long Offset, long RttNs)? Atual
    {
        get
        {
            using (_trava.EnterScope())
                return _amostras.Count == 0 ? null : _amostras.MinBy(a => a.RttNs);
        }
    }
}
