using System.Collections.Generic;

namespace Obvevo.App.ViewModels;

/// <summary>Enumera as saídas de vídeo do GPU.</summary>
public interface ISaidasDeVideo
{
    /// <summary>
    /// The entries returned here are what TrazerJanelas takes as source and destination.
    /// </summary>
    IReadOnlyList<SaidaDeVideo> Listar();

    /// <summary>
    /// Traz as janelas abertas de uma saída para outra. Devolve quantas
    /// janelas realmente se mudaram.
    /// </summary>
    int TrazerJanelas(SaidaDeVideo de, SaidaDeVideo para);
}
