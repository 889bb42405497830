namespace Obvevo.App.Arrasto;

/// <summary>A janela de uma tela, que <see cref="PalcosPorTela{TPalco}"/> abre, acompanha e fecha.</summary>
public interface IPalcoDeTela
{
    /// <summary>A tela sumiu: a janela fecha.</summary>
    void Fechar();

    /// <summary>A tela mudou de lugar, de tamanho ou de escala.</summary>
    void Reposicionar(TelaDoArrasto tela);
}
