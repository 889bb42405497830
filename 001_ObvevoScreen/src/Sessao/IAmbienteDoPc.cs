using Obvevo.Core.Screen.Api;

namespace Obvevo.Screen.Sessao;

/// <summary>
/// O PC em volta da sessão: se está bloqueado, fora da console ou com a tela apagada, e onde
/// ficam a área de trabalho e a tela principal.
/// </summary>
public interface IAmbienteDoPc
{
    bool Bloqueado { get; }

    bool TelaApagada { get; }

    /// <summary>A sessão do Windows não está na console (área de trabalho remota, troca de usuário).</summary>
    bool ForaDaConsole { get; }

    event Action<EventoDoPc> Mudou;

    /// <summary>A área de trabalho virtual inteira, em pixels.</summary>
    PixelRect AreaDeTrabalhoVirtual();

    /// <summary>A tela principal, como alvo da captura do espelho.</summary>
    AlvoDeCaptura TelaPrincipal();

    void AcordarTela();
}
