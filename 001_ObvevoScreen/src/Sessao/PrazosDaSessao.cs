namespace Obvevo.Screen.Sessao;

/// <summary>
/// Os prazos das regras de encerramento do loop de sessão.
/// </summary>
/// <param name="Ping">De quanto em quanto tempo, sem outra coisa para dizer, avisa que está vivo.</param>
/// <param name="SemTrafego">Quanto tempo sem nenhum byte vindo do tablet já é um tablet travado.</param>
/// <param name="SemHello">Até quando esperar o <c>Hello</c> do tablet respondendo ao encerramento.</param>
/// <param name="Preparando">Até onde aceitar ficar no estado de preparando sem nada acontecer.</param>
/// <param name="Ociosidade">Tempo de tela estática antes de o loop deixar de gerar quadro.</param>
/// <param name="FechamentoComBye">
/// O quanto ainda vale tentar o caminho limpo (<c>Bye</c>) depois que o tablet já sumiu, ou que um
/// envio mandou encerrar.
/// </param>
public sealed record PrazosDaSessao(
    TimeSpan Ping,
    TimeSpan SemTrafego,
    TimeSpan SemHello,
    TimeSpan Preparando,
    TimeSpan Ociosidade,
    TimeSpan FechamentoComBye)
{
    /// <summary>
    /// Os prazos nos valores que o app usa quando não recebe outro: <c>Ping</c> de 250 ms,
    /// <c>SemTrafego</c> de 3 s, <c>SemHello</c> de 5 s, <c>Preparando</c> de 25 s,
    /// <c>Ociosidade</c> de 150 ms e <c>FechamentoComBye</c> de 500 ms; as três esperas restantes
    /// (<see cref="RepeticaoSemExibido"/>, <see cref="PrazoSemExibido"/> e
    /// <see cref="EntreIdrsSemExibido"/>) ficam com os valores próprios.
    /// </summary>
    public static PrazosDaSessao Padrao { get; } = new(
        Ping: TimeSpan.FromMilliseconds(250), SemTrafego: TimeSpan.FromSeconds(3), SemHello: TimeSpan.FromSeconds(5),
        Preparando: TimeSpan.FromSeconds(25), Ociosidade: TimeSpan.FromMilliseconds(150), FechamentoComBye: TimeSpan.FromMilliseconds(500));

    /// <summary>
    /// Intervalo entre as repetições do pedido de quadro enquanto o tablet ainda não confirmou exibição.
    /// </summary>
    public TimeSpan RepeticaoSemExibido { get; init; } = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// Até quando esperar o <c>Shown</c> depois que o primeiro quadro foi gerado.
    /// </summary>
    public TimeSpan PrazoSemExibido { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// O intervalo entre os pedidos de vídeo do loop principal enquanto o tablet ainda não aceitou
    /// um quadro.
    /// </summary>
    public TimeSpan EntreIdrsSemExibido { get; init; } = TimeSpan.FromSeconds(1);
}
