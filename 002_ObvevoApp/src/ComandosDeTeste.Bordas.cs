using Obvevo.Core.Protocol;

namespace Obvevo.App;

internal static partial class ComandosDeTeste
{
    /// <summary>
    /// A borda do comando: esquerda, direita, cima ou baixo; "sem-borda" e "nenhuma" valem
    /// borda nenhuma (null). Qualquer outra palavra não é borda.
    /// </summary>
    internal static bool LerBorda(string palavra, out DragSide? lado)
    {
        lado = palavra switch
        {
            "esquerda" => DragSide.Left,
            "direita" => DragSide.Right,
            "cima" => DragSide.Top,
            "baixo" => DragSide.Bottom,
            _ => null,
        };
        return lado is not null || palavra is "sem-borda" or "nenhuma";
    }
}
