/*
 * Holds the fixed licensing texts shown to the user and turns a LicenseException into a
 * FraseMontavel. Templates containing "%s" stay unfilled here: the FraseMontavel carries the
 * value, and the substitution happens when its ToString or Montar runs. Para chooses the template
 * from the failure reason, and Titulo chooses between the singular and plural device-choice
 * headers.
 */
namespace Obvevo.Core.Licensing;

public static class FrasesDaLicenca
{
    public const string SemServidor = "Não foi possível falar com o servidor. Verifique a internet e tente de novo.";
    public const string SerialDesconhecido = "Esse código não foi encontrado. Confira o e-mail da compra.";
    public const string TetoSemLista = "Essa licença já está em uso nos dois aparelhos. Desative um deles nos Ajustes dele, ou escreva para support@produto.example.";
    /// <summary>
    /// Titulo fills "%s" with the device count, so a count of 1 goes to EscolhaQualSaiUm instead of
    /// this text.
    /// </summary>
    public const string EscolhaQualSai = "Essa licença está em uso em %s aparelhos. Escolha qual sai para ativar este PC:";
    public const string EscolhaQualSaiUm = "Essa licença está em uso em 1 aparelho. Escolha qual sai para ativar este PC:";
    public const string AlvoJaSaiu = "Esse aparelho já tinha saído da licença. Clique em Ativar de novo.";
    /// <summary>
    /// Para fills "%s" here only when DiasParaTentar is above 1.
    /// </summary>
    public const string TrocasDemais = "Você já trocou de aparelho 3 vezes em 30 dias. Tente de novo em %s dias ou escreva para support@produto.example.";
    public const string TrocasDemaisUmDia = "Você já trocou de aparelho 3 vezes em 30 dias. Tente de novo em 1 dia ou escreva para support@produto.example.";
    public const string TrocasDemaisSemPrazo = "Você já trocou de aparelho 3 vezes em 30 dias. Tente de novo mais tarde ou escreva para support@produto.example.";
    public const string EmailNaoConfere = "Esse e-mail não é o da compra desta licença.";
    public const string NaoAtiva = "Essa licença não está mais ativa. Se isso for engano, escreva para support@produto.example.";
    /// <summary>
    /// This is the fallback for any other failure reason, and "%s" receives the exception's
    /// Message.
    /// </summary>
    public const string NaoAtivou = "Não foi possível ativar: %s";

    public const string Licenciado = "Licenciado neste PC";
    public const string AvaliacaoTerminaHoje = "Avaliação termina hoje";
    public const string AvaliacaoUmDia = "Avaliação — 1 dia restante";
    /// <summary>
    /// Entitlement.Resumo uses this only when the rounded-up number of remaining days is above 1.
    /// </summary>
    public const string AvaliacaoDias = "Avaliação — %s dias restantes";
    public const string AvaliacaoTerminou = "A avaliação terminou";
    public const string Ilegivel = "Não foi possível ler a licença neste PC. O app continua funcionando.";

    /// <summary>
    /// When LimitReached or ReplaceTargetInvalid comes with a device list, both switch to the
    /// device-choice header. For ReplacementLimit, null days gives the text with no deadline, any
    /// value of 1 or less (including 0) gives the one-day text, and 5 gives "5" in TrocasDemais.
    /// </summary>
    public static FraseMontavel Para(LicenseException erro) => erro.Motivo switch
    {
        LicenseFailure.Unreachable         => new FraseMontavel(SemServidor),
        LicenseFailure.UnknownSerial       => new FraseMontavel(SerialDesconhecido),
        LicenseFailure.LimitReached        => erro.Aparelhos.Count > 0 ? Titulo(erro.Aparelhos.Count) : new FraseMontavel(TetoSemLista),
        LicenseFailure.ReplaceTargetInvalid => erro.Aparelhos.Count > 0 ? Titulo(erro.Aparelhos.Count) : new FraseMontavel(AlvoJaSaiu),
        LicenseFailure.ReplacementLimit    => erro.DiasParaTentar switch
        {
            null => new FraseMontavel(TrocasDemaisSemPrazo),
            <= 1 => new FraseMontavel(TrocasDemaisUmDia),
            var d => new FraseMontavel(TrocasDemais, d.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)),
        },
        LicenseFailure.EmailMismatch       => new FraseMontavel(EmailNaoConfere),
        LicenseFailure.NotEntitled         => new FraseMontavel(NaoAtiva),
        _                                  => new FraseMontavel(NaoAtivou, erro.Message),
    };

    /// <summary>
    /// A count of 3 gives "3" formatted with the invariant culture, producing "em 3 aparelhos";
    /// Para only calls this with a count above zero.
    /// </summary>
    public static FraseMontavel Titulo(int aparelhos) => aparelhos == 1
        ? new FraseMontavel(EscolhaQualSaiUm)
        : new FraseMontavel(EscolhaQualSai, aparelhos.ToString(System.Globalization.CultureInfo.InvariantCulture));
}
