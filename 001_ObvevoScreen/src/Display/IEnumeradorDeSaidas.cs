namespace Obvevo.Screen.Display;

/// <summary>Quem lista as saídas de vídeo do PC; o real é o <see cref="SaidasDxgi"/>.</summary>
public interface IEnumeradorDeSaidas
{
    IReadOnlyList<SaidaDeVideo> Listar();
}
