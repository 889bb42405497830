using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Screen.Sessao;

/// <summary>O fio de uma sessão de tela: quadros <c>{len, type}</c> nos dois sentidos.</summary>
public interface ICanalDeTela
{
    /// <summary>
    /// Começa a ler: cada item chega com o instante da leitura (ns) e o fim chega uma vez só.
    /// </summary>
    void Iniciar(Action<ScreenWireItem, long> receber, Action<FimDoCanal> terminou);

    /// <summary>
    /// Põe uma mensagem na fila de escrita. <paramref name="guardaBackpressure"/> passa a mensagem à
    /// frente do que já espera na fila (ping e bye não ficam atrás do vídeo);
    /// <paramref name="onSent"/> recebe o instante (ns) em que ela saiu.
    /// </summary>
    void Enviar(byte tipo, byte[] payload, bool guardaBackpressure = false, Action<long>? onSent = null);

    /// <summary>Não aceita mais nada, dá até <paramref name="prazo"/> para a fila sair e fecha.</summary>
    void Fechar(TimeSpan prazo);

    /// <summary>O instante (ns) da última leitura do tablet.</summary>
    long UltimaLeitura { get; }

    /// <summary>Bytes na fila de escrita, ainda não escritos.</summary>
    long EmTransito { get; }
}
