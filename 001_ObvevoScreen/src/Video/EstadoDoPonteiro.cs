/*
 * Tracks the pointer's position and shape version against what was last drawn, and paces
 * pointer-only frames between real images. Posicao, FormaNova and SemForma record the wanted
 * state, Desenhado records what was drawn, and ImagemNova marks that a fresh image no longer
 * contains it. PodeSair and EsperaMs use Falta to decide when a pointer update may be sent.
 */
namespace Obvevo.Screen.Video;

public sealed class EstadoDoPonteiro
{
    private bool _desenhado;
    private int _dx, _dy, _dForma;
    /// <summary>
    /// 16,666,666 ns is one frame at 60 per second.
    /// </summary>
    private long _intervaloNs = 16_666_666;
    /// <summary>
    /// Starts far in the past, so before any image arrives, the second term in Falta is strongly
    /// negative and never holds an update back.
    /// </summary>
    private long _ultimaImagemNs = -(1L << 61);

    public long IntervaloNs
    {
        get => _intervaloNs;
        set => _intervaloNs = Math.Max(1, value);
    }

    public bool Visivel { get; private set; }
    public int X { get; private set; }
    public int Y { get; private set; }
    public int VersaoDaForma { get; private set; }
    public bool DeveDesenhar => Visivel && VersaoDaForma != 0;
    /// <summary>
    /// While a pointer should be shown, an update is pending if it was not drawn or if its position
    /// or shape changed; otherwise, one is pending only while a drawn pointer still needs erasing.
    /// </summary>
    public bool Pendente => DeveDesenhar ? !_desenhado || _dx != X || _dy != Y || _dForma != VersaoDaForma : _desenhado;

    public int QuadrosDoPonteiro { get; private set; }

    public void Posicao(bool visivel, int x, int y)
    {
        Visivel = visivel;
        X = x;
        Y = y;
    }

    public void FormaNova()
    {
        // Wraps from int.MaxValue to 1 and skips 0, because 0 means no shape.
        VersaoDaForma = VersaoDaForma == int.MaxValue ? 1 : VersaoDaForma + 1;
    }

    public void SemForma()
    {
        VersaoDaForma = 0;
    }

    public void ImagemNova()
    {
        _desenhado = false;
    }

    public void Desenhado()
    {
        _desenhado = DeveDesenhar;
        _dx = X;
        _dy = Y;
        _dForma = VersaoDaForma;
    }

    public void ChegouImagem(long agoraNs)
    {
        _ultimaImagemNs = agoraNs;
    }

    /// <summary>
    /// Nanoseconds still to wait: at least 90% of an interval since the last delivery, and two
    /// intervals since the last real image. With a 16.67 ms interval, a delivery 10 ms ago and an
    /// image 20 ms ago, the result is max(5.0, 13.3) = 13.3 ms.
    /// </summary>
    private long Falta(long agoraNs, long ultimaEntregaNs)
    {
        return Math.Max(
            _intervaloNs * 9 / 10 - (agoraNs - ultimaEntregaNs),
            2 * _intervaloNs - (agoraNs - _ultimaImagemNs));
    }

    public bool PodeSair(long agoraNs, long ultimaEntregaNs)
    {
        return Pendente && Falta(agoraNs, ultimaEntregaNs) <= 0;
    }

    public void Saiu()
    {
        QuadrosDoPonteiro++;
    }

    public int EsperaMs(long agoraNs, long ultimaEntregaNs, int esperaMs)
    {
        if (!Pendente)
            return esperaMs;
        var falta = Falta(agoraNs, ultimaEntregaNs);
        if (falta <= 0)
            return 0;
        // Rounds up to whole milliseconds, so 13.3 ms becomes 14, capped at esperaMs.
        return (int)Math.Min(esperaMs, (falta + 999_999) / 1_000_000);
    }
}
