using Obvevo.Core.Protocol;

namespace Obvevo.App.Arrasto;

/// <summary>
/// O que a <see cref="RecepcaoDoArrasto"/> e a <see cref="SaidaPelaBorda"/> pedem de quem desenha o
/// arrasto nas telas: o brilho na parede, a pilha que entra, o pouso, o clarão e o aviso.
/// </summary>
public interface IVistaDoArrasto
{
    /// <summary>A tela da parede daquele lado, ou null sem tela.</summary>
    TelaDoArrasto? NaParede(DragSide lado);

    /// <summary>Guarda o início do arrasto até uma tela precisar desenhá-lo.</summary>
    void Inicio(string dragId, string nome, byte[]? miniatura, int quantos, IReadOnlyList<byte[]> pilha);

    /// <summary>Acende a parede na entrada, com a intensidade de 0 a 1.</summary>
    void Acende(TelaDoArrasto tela, TelaDoArrasto.Entrada entrada, double intensidade, CorDaBorda cor);

    /// <summary>A pilha atravessa a parede e entra na tela.</summary>
    void Lanca(TelaDoArrasto tela, string dragId, TelaDoArrasto.Entrada entrada, double larguraMm,
        double velocidadeMmPorS, CorDaBorda cor);

    /// <summary>Os arquivos gravados: a foto pousa no canto.</summary>
    void Pousa(string dragId, IReadOnlyList<string> caminhos);

    /// <summary>O arrasto sai da tela sem pousar.</summary>
    void Descarta(string dragId);

    void ApagaBrilho();

    /// <summary>O brilho do arquivo parado na borda, saindo daqui.</summary>
    void BrilhoSaindo(TelaDoArrasto tela, DragSide lado, double posDip, CorDaBorda cor);

    /// <summary>O clarão de quando o arquivo é solto na borda.</summary>
    void Clarao(TelaDoArrasto tela, DragSide lado, double posDip, CorDaBorda cor);

    /// <summary>Um aviso curto perto da borda.</summary>
    void Aviso(TelaDoArrasto tela, string texto, DragSide lado, double posDip);
}
