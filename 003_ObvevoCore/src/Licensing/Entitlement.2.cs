namespace Obvevo.Core.Licensing;

/// <summary>
/// O direito de uso desta instalação, decidido a partir do estado local de
/// licença: avaliação em curso, licença confirmada por certificado,
/// avaliação encerrada ou licença revogada.
/// </summary>
public abstract record Entitlement
{
    /// <summary>
    /// The private constructor means only the four nested records can derive from Entitlement, so
    /// the switches below see a closed set of cases.
    /// </summary>
    private Entitlement()
    {
    }

    /// <summary>Avaliação em curso até <paramref name="EndsAt"/>.</summary>
    public sealed record Trial(DateTimeOffset EndsAt) : Entitlement;

    /// <summary>Licença aceita: o certificado confere e não venceu.</summary>
    public sealed record Licensed(CertificatePayload Payload) : Entitlement;

    /// <summary>A avaliação terminou em <paramref name="EndedAt"/> sem licença válida.</summary>
    public sealed record TrialExpired(DateTimeOffset EndedAt) : Entitlement;

    /// <summary>A licença foi revogada pelo motivo informado.</summary>
    public sealed record Revoked(RevocationReason Reason) : Entitlement;

    /// <summary>Se os efeitos do app estão liberados.</summary>
    public bool IsEntitled => this is Trial or Licensed;

    /// <summary>Frase curta para mostrar ao usuário.</summary>
    public string Summary => this switch
    {
        Licensed => "Licenciado neste PC",
        Trial(var fim) => Frase(fim),
        TrialExpired => "A avaliação terminou",
        Revoked(RevocationReason.Refunded) => "Licença reembolsada",
        Revoked(RevocationReason.Disputed) => "Licença contestada",
        Revoked(RevocationReason.Deactivated) => "Este PC foi desativado",
        _ => "A licença não está mais ativa",
    };

    private static string Frase(DateTimeOffset fim)
    {
        TimeSpan resta = fim - DateTimeOffset.Now;
        if (resta <= TimeSpan.Zero)
        {
            return "Avaliação termina hoje";
        }

        // Ceiling counts any partial day as a whole one: 1.2 days left shows "2 dias restantes",
        // and 0.5 days shows "1 dia restante".
        int dias = (int)Math.Ceiling(resta.TotalDays);
        if (dias > 1)
        {
            return $"Avaliação — {dias} dias restantes";
        }
        return "Avaliação — 1 dia restante";
    }

    /// <summary>
    /// Decide o direito de uso. Uma revogação guardada vence tudo; depois,
    /// um certificado que confere; senão vale a avaliação a partir do início
    /// marcado.
    /// </summary>
    public static Entitlement Decidir(
        LicenseState estado,
        string installKey,
        DateTimeOffset agora,
        string produto = LicensePolicy.Product,
        IReadOnlyDictionary<string, byte[]>? chaves = null)
    {
        // A stored revocation is checked first so that a certificate that still verifies cannot
        // override it.
        if (estado.Revocation is { } motivo)
        {
            return new Revoked(motivo);
        }

        string? certificado = estado.Certificate;
        if (!string.IsNullOrEmpty(certificado))
        {
            CertificateCheck checagem = LicenseCertificate.Verificar(certificado, produto, installKey, chaves);
            // A certificate that fails verification does not revoke anything. The decision falls
            // through to the trial clock, which may already have ended.
            if (checagem is { Ok: true })
            {
                return new Licensed(checagem.Payload!);
            }
        }

        DateTimeOffset fim = estado.TrialStartedAt + LicensePolicy.TrialDuration;
        // The negated comparison treats the end instant itself as expired. A trial started Monday
        // 10:00 is over at exactly Thursday 10:00.
        if (!(agora < fim))
        {
            return new TrialExpired(fim);
        }
        return new Trial(fim);
    }

    /// <summary>
    /// Se uma licença deve ser reconferida agora: só depois da data marcada
    /// no certificado, e no máximo uma tentativa por
    /// <see cref="LicensePolicy.RecheckRetryInterval"/>.
    /// </summary>
    public static bool DeveReconferir(Entitlement atual, LicenseState estado, DateTimeOffset agora)
    {
        // Only a licensed installation is ever rechecked; trial, expired and revoked states never
        // trigger a recheck.
        if (atual is not Licensed(var payload))
        {
            return false;
        }
        if (agora < payload.RecheckAfterDate)
        {
            return false;
        }
        if (estado.LastRecheckAttemptAt is { } ultimaTentativa)
        {
            // This spaces out failed or repeated attempts. With the last attempt at 09:00, the
            // next one is allowed from 09:00 the following day.
            return agora - ultimaTentativa >= LicensePolicy.RecheckRetryInterval;
        }
        return true;
    }
}
