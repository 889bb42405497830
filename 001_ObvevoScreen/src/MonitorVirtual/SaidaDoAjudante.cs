namespace Obvevo.Screen.MonitorVirtual;

/// <summary>
/// Como o ajudante do monitor virtual terminou. O número é o código de saída do processo
/// elevado, e o app o lê de volta: 0 deu certo, 40 argumentos inválidos, 50 falha do ajudante.
/// </summary>
public enum SaidaDoAjudante
{
    Pronto = 0,
    ProntoReiniciar = 1,
    NadaARemover = 2,

    VddDaPessoa = 10,
    VddDaPessoaSemDriver = 11,
    NaoFoiOObvevo = 12,

    SemAdministrador = 20,
    ArquiteturaNaoSuportada = 21,
    PacoteAusente = 22,
    PacoteAlterado = 23,

    AssinaturaRecusada = 30,
    PermissaoRecusada = 31,
    InstalacaoBloqueada = 32,

    ArgumentosInvalidos = 40,

    FalhaNaInstalacao = 50,
    FalhaNaRemocao = 51,
    RemovidoComSobras = 52,
}
