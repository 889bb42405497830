using System.Diagnostics;

namespace Obvevo.Screen.Video;

/// <summary>O relógio monotônico do vídeo, em nanossegundos: captura, codificação e envio medem por ele.</summary>
public static class Relogio
{
    public static long AgoraNs() =>
        (long)((Int128)Stopwatch.GetTimestamp() * 1_000_000_000 / Stopwatch.Frequency);
}
