namespace Obvevo.Screen.Display;

/// <summary>Avisa que o desktop do PC mudou (resolução, monitor ligado ou tirado).</summary>
public interface ISinalDeTela : IDisposable
{
    event Action Sinal;

    /// <summary>Começa a ouvir; o <see cref="Sinal"/> só sai depois disto.</summary>
    void Iniciar();
}
