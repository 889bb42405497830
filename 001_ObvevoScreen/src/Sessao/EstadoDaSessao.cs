namespace Obvevo.Screen.Sessao;

/// <summary>
/// Onde a sessão está, do canal aberto ao fim. A ordem é a do caminho: aberta espera o hello,
/// autorizando decide, preparando abre a tela e transmitindo manda quadros.
/// </summary>
public enum EstadoDaSessao
{
    Aberta,
    Autorizando,
    AguardandoConsentimento,
    Preparando,
    Transmitindo,
    Encerrando,
}
