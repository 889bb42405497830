namespace Obvevo.Screen.Sessao;

/// <summary>
/// Contadores da sessão de streaming. Os quadros são de <b>todas as telas</b> que esta sessão serviu.
/// </summary>
/// <param name="QuadrosEnviados">Codificados e mandados, todas as telas.</param>
/// <param name="Renderizados">Decodificados e pintados no cliente.</param>
/// <param name="Idr">Quadros IDR emitidos.</param>
/// <param name="DescCodificador">Pedidos descartados porque o codificador estava ocupado.</param>
/// <param name="DescRede">Quadros descartados por estourar a cota de rede.</param>
/// <param name="DescCliente">Quadros que o cliente derrubou.</param>
/// <param name="DescFonte">Quadros que a fonte liberou antes de a gente copiar.</param>
public readonly record struct TotaisDaSessao(
    int QuadrosEnviados,
    int Renderizados,
    int Idr,
    int DescCodificador,
    int DescRede,
    int DescCliente,
    int DescFonte);
