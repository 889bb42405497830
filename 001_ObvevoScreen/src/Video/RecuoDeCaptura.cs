namespace Obvevo.Screen.Video;

/// <summary>
/// Máquina de estados do recuo na recriação da captura do desktop.
/// Distingue uma FALHA TRANSIENTE, com esperas crescentes até um prazo, de um
/// "AreaSegura" persistente, que depois de confirmado leva uma única vez ao abrigo.
/// Puro (sem relógio nem Win32): o loop passa o relógio e o resultado da tentativa, e
/// executa o que o passo manda. Assim é testável.
/// </summary>
public sealed class RecuoDeCaptura
{
    /// <summary>
    /// O prazo para falhas transientes seguidas. Passado este prazo, o passo manda
    /// desistir.
    /// </summary>
    public const long PrazoNs = 25_000_000_000; // 25 s

    /// <summary>
    /// Tamanho da espera entre duas checagens enquanto a tentativa dá "AreaSegura".
    /// </summary>
    public const int EsperaNaAreaSeguraMs = 250;

    /// <summary>
    /// Janela, contada do PRIMEIRO "AreaSegura" consecutivo, que tem de passar antes de
    /// o abrigo ser entregue. Um "AreaSegura" isolado não basta.
    /// </summary>
    public const long ConfirmacaoNs = 750_000_000; // 0,75 s

    private static readonly int[] Esperas = { 50, 100, 200, 400, 800 }; // escalando para 1 s
    private long _inicioNs;
    private int _falhas;

    // Quando começou a sequência de "AreaSegura": -1 = ainda não; >= 0 = o instante
    // (relógio, ns). Volta a -1 com qualquer resultado que não seja "AreaSegura".
    private long _primeiraNegacaoNs = -1;
    private bool _naAreaSegura;

    /// <summary>
    /// Abre um novo recuo agora.
    /// </summary>
    public void Comecar(long agoraNs)
    {
        _inicioNs = agoraNs;
        _falhas = 0;
        _naAreaSegura = false;
        _primeiraNegacaoNs = -1;
    }

    /// <summary>
    /// Já entregou o abrigo e não saiu de novo por `Comecar` nem `Depois(Ok)`.
    /// </summary>
    public bool NaAreaSegura => _naAreaSegura;

    /// <summary>
    /// Takes the same nanosecond clock passed to Comecar. Only Ok, AreaSegura and the default
    /// branch are distinguished; any other result counts as a transient failure.
    /// </summary>
    public PassoDeRecuo Depois(ResultadoDaTentativa r, long agoraNs)
    {
        switch (r)
        {
            case ResultadoDaTentativa.Ok:
                _naAreaSegura = false;
                _primeiraNegacaoNs = -1;
                return new PassoDeRecuo(0, false, false);

            case ResultadoDaTentativa.AreaSegura:
                // Keeps the first instant of the streak, so confirmation is measured from it. With
                // 250 ms waits starting at 0, the call at 750 ms delivers the shelter.
                _primeiraNegacaoNs = _primeiraNegacaoNs < 0 ? agoraNs : _primeiraNegacaoNs;
                // The shelter is delivered once; later AreaSegura results return false until Ok or
                // Comecar.
                bool abrigo = !_naAreaSegura
                              && agoraNs - _primeiraNegacaoNs >= ConfirmacaoNs;
                if (abrigo) _naAreaSegura = true;
                _falhas = 0;
                // Time spent in AreaSegura does not count toward PrazoNs.
                _inicioNs = agoraNs;
                return new PassoDeRecuo(EsperaNaAreaSeguraMs, false, abrigo);

            default:
                _primeiraNegacaoNs = -1;
                if (agoraNs - _inicioNs >= PrazoNs) return new PassoDeRecuo(0, true, false);
                // The waits run 50, 100, 200, 400 and 800, then 1000 ms for every later failure.
                int espera = _falhas < Esperas.Length ? Esperas[_falhas] : 1000;
                _falhas++;
                return new PassoDeRecuo(espera, false, false);
        }
    }
}
