namespace Obvevo.Core.Licensing;

/// <summary>
/// Motivo de uma chamada de licença ter falhado. O texto em <see cref="Amigavel"/> é o que o cliente lê:
/// <c>"Esse código não foi encontrado."</c>, nunca <c>"erro de rede (…)"</c>.
/// </summary>
public sealed class LicenseException : Exception
{
    /// <summary>
    /// detalhe becomes Message, which Amigavel shows for reasons without their own text.
    /// </summary>
    public LicenseException(LicenseFailure motivo, string detalhe) : base(detalhe)
    {
        Motivo = motivo;
    }

    public LicenseFailure Motivo { get; }

    /// <summary>Os aparelhos que ocupam a licença, quando o servidor os lista.</summary>
    public IReadOnlyList<LicenseSeat> Aparelhos { get; init; } = Array.Empty<LicenseSeat>();

    /// <summary>Quantas trocas de aparelho ainda restam, quando o servidor diz.</summary>
    public int? TrocasRestantes { get; init; }

    /// <summary>Daqui a quantos dias vale tentar de novo, quando o servidor diz.</summary>
    public int? DiasParaTentar { get; init; }

    /// <summary>O que mostrar numa caixa de diálogo. Em português, porque é isto que o cliente lê.</summary>
    public string Amigavel => Motivo switch
    {
        LicenseFailure.Unreachable =>
            "Não foi possível falar com o servidor. Verifique a internet e tente de novo.",
        LicenseFailure.UnknownSerial =>
            "Esse código não foi encontrado. Confira o e-mail da compra.",
        LicenseFailure.LimitReached =>
            "Essa licença já está em uso nos dois aparelhos. Desative um deles nos Ajustes dele, ou escreva para support@licensing.example.",
        LicenseFailure.NotEntitled =>
            "Essa licença não está mais ativa. Se isso for engano, escreva para support@licensing.example.",
        _ => $"Não foi possível ativar: {Message}",
    };
}
