using Obvevo.Core.Protocol;

namespace Obvevo.App.Arrasto;

/// <summary>
/// Pedido para sair da área de trabalho pela parede <see cref="Lado"/>, com a pilha do arrasto
/// na mão, na posição <see cref="PosDip"/> ao longo dela.
///
/// <para>
/// <see cref="Tela"/>, quando presente, é a tela do arrasto a que o pedido se refere.
/// </para>
/// </summary>
public sealed record SaidaNaBorda(string DragId, DragSide Lado, double PosDip, TelaDoArrasto? Tela = null);
