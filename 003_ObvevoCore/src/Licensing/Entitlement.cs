using System.Globalization;

namespace Obvevo.Core.Licensing;

// A licença deste PC, decidida por fora da UI: a tela só mostra o que veio daqui.
//
// A ordem das fontes não é cerimônia: a revogação vence o token; token que não valida não conta;
// sem token válido, vale o trial contado a partir de TrialStartedAt.
public abstract record Entitlement
{
    /// <summary>
    /// The private constructor closes the hierarchy: only the nested records can derive, so the
    /// switches below only ever see these five cases.
    /// </summary>
    private Entitlement()
    {
    }

    public sealed record Trial(DateTimeOffset EndsAt) : Entitlement;

    public sealed record Licensed(CertificatePayload Payload) : Entitlement;

    public sealed record TrialExpired(DateTimeOffset EndedAt) : Entitlement;

    public sealed record Revoked(RevocationReason Reason) : Entitlement;

    /// <summary>
    /// Unavailable counts as entitled, so an unreadable license leaves the app usable, as the
    /// Ilegivel phrase says.
    /// </summary>
    public sealed record Unavailable(string Detalhe) : Entitlement;

    // Se o app pode ser usado neste PC.
    public bool IsEntitled => this is Trial or Licensed or Unavailable;

    // A frase já montada, para quem só precisa do texto.
    public string Summary => Resumo.ToString();

    // Fonte única da frase: `Summary` é `Resumo.ToString()`.
    public FraseMontavel Resumo => this switch
    {
        Licensed     => new FraseMontavel(FrasesDaLicenca.Licenciado),
        Trial t      => Frase(t.EndsAt),
        TrialExpired => new FraseMontavel(FrasesDaLicenca.AvaliacaoTerminou),
        Revoked r    => r.Reason switch
        {
            RevocationReason.Refunded    => new FraseMontavel("Licença reembolsada"),
            RevocationReason.Disputed    => new FraseMontavel("Licença contestada"),
            RevocationReason.Deactivated => new FraseMontavel("Este PC foi desativado"),
            _                            => new FraseMontavel("A licença não está mais ativa"),
        },
        Unavailable => new FraseMontavel(FrasesDaLicenca.Ilegivel),
        _           => new FraseMontavel("A licença não está mais ativa"),
    };

    private static FraseMontavel Frase(DateTimeOffset fim)
    {
        // Measured against the current clock, not the agora that Decidir received.
        TimeSpan r = fim - DateTimeOffset.Now;
        // Zero or negative time left still reads "ends today"; the expired phrase comes only from
        // TrialExpired.
        if (r <= TimeSpan.Zero)
            return new FraseMontavel(FrasesDaLicenca.AvaliacaoTerminaHoje);

        // Arredonda para cima: faltando 1 h45 ainda conta como 1 dia restante.
        int dias = (int)Math.Ceiling(r.TotalDays);
        // For example, 2.1 days left rounds up to 3 and reads "3 dias restantes". Anything up to
        // one day uses the singular phrase.
        return dias > 1
            ? new FraseMontavel(FrasesDaLicenca.AvaliacaoDias, dias.ToString(CultureInfo.InvariantCulture))
            : new FraseMontavel(FrasesDaLicenca.AvaliacaoUmDia);
    }

    // Revogação primeiro, depois o certificado; sem certificado válido, o trial.
    public static Entitlement Decidir(LicenseState estado, string? installKey, DateTimeOffset agora,
        string produto = LicensePolicy.Product,
        IReadOnlyDictionary<string, byte[]>? chaves = null)
    {
        // A revocation wins even over a certificate that would verify.
        if (estado.Revocation is { } motivo)
            return new Revoked(motivo);

        string? token = estado.Certificate;
        if (!string.IsNullOrEmpty(token))
        {
            // A null result and Ok false are treated alike: both fall through to the trial, so a
            // bad token never blocks it.
            CertificateCheck? check = LicenseCertificate.Verificar(token, produto, installKey, chaves);
            if (check?.Ok == true)
                return new Licensed(check.Payload);
        }

        // With a 3-day trial started at day 0, fim is day 3. At exactly fim the trial is already
        // expired, because the comparison is strict.
        DateTimeOffset fim = estado.TrialStartedAt + LicensePolicy.TrialDuration;
        return agora < fim ? new Trial(fim) : new TrialExpired(fim);
    }

    // Só uma licença válida é reconferida: espera o prazo de rechecagem e ao menos
    // RecheckRetryInterval desde a última tentativa.
    public static bool DeveReconferir(Entitlement atual, LicenseState estado, DateTimeOffset agora)
    {
        // Trial, expired, revoked and unavailable states are never rechecked.
        if (atual is not Licensed { Payload: var p })
            return false;

        if (agora < p.RecheckAfterDate)
            return false;

        // With no earlier attempt, the recheck happens as soon as RecheckAfterDate has passed.
        return estado.LastRecheckAttemptAt is not { } ultima
            || agora - ultima >= LicensePolicy.RecheckRetryInterval;
    }
}
