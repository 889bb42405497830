using System.Collections.Generic;

namespace Obvevo.App.ViewModels;

/// <summary>
/// Lists the video outputs, and moves the windows on one of them onto another.
/// </summary>
public interface ISaidasDeVideo
{
    IReadOnlyList<SaidaDeVideo> Listar();
    /// <summary>
    /// Source and destination are both outputs, as returned by Listar; the int result is a count.
    /// </summary>
    int TrazerJanelas(SaidaDeVideo de, SaidaDeVideo para);
}
