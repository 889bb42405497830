using System.Text;

namespace Obvevo.Core.Licensing;

/// <summary>
/// Estado da licença na máquina.
///
/// <para><c>LastRecheckAttemptAt</c> existe à parte de <c>LastVerifiedAt</c> de propósito.
/// Os dois respondem perguntas diferentes: <b>LastVerifiedAt</b> é "quando o servidor confirmou
/// a licença como vigente", usado para <i>julgar</i> o certificado;
/// <b>LastRecheckAttemptAt</b> é "quando foi feita afinal a última consulta", usado para
/// <i>pausar</i> até a próxima. Fundi-los faria uma tentativa sem resposta contar como
/// confirmação.</para>
/// </summary>
public sealed class LicenseState
{
    [System.Text.Json.Serialization.JsonPropertyName("trialStartedAt")]
    public DateTimeOffset TrialStartedAt { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("certificate")]
    public string? Certificate { get; set; }

    /// <summary>Exibição e suporte: o cliente mostra o serial, nunca o certificado.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("serial")]
    public string? Serial { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("lastVerifiedAt")]
    public DateTimeOffset? LastVerifiedAt { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("lastRecheckAttemptAt")]
    public DateTimeOffset? LastRecheckAttemptAt { get; set; }

    /// <summary>Uma revogação explícita que o servidor não desfez (trava até reativar).</summary>
    [System.Text.Json.Serialization.JsonPropertyName("revocation")]
    public RevocationReason? Revocation { get; set; }
}

/// <summary>
/// Onde o estado da licença mora: junto dos dados de usuário do programa.
/// O certificado é assinado e o poder de emiti-lo não está aqui.
/// </summary>
public sealed class LicenseStore
{
    /// <summary>
    /// The license JSON lives under the roaming profile, while the trial mirror lives under the
    /// local profile, so deleting one folder leaves the other in place.
    /// </summary>
    private const string NomeDoArquivo = "license.json";

    /// <summary>Espelho da marca de início do teste, fora do JSON da licença.</summary>
    private const string NomeDoEspelho = "trial.txt";

    private readonly string _arquivo;

    /// <summary>Onde a marca de início do teste fica <b>fora</b> do JSON da licença — anulável por testes.</summary>
    private readonly string _espelho;

    /// <summary>
    /// Both paths can be overridden so tests can point the store and the mirror at separate
    /// temporary files.
    /// </summary>
    public LicenseStore(string? arquivo = null, string? espelho = null)
    {
        _arquivo = arquivo ?? DefaultPath;
        _espelho = espelho ?? DefaultMirrorPath;
    }

    public static string DefaultPath =>
        Path.Combine(PastaDeDados.Roaming, "Obvevo", NomeDoArquivo);

    public static string DefaultMirrorPath =>
        Path.Combine(PastaDeDados.Local, "Obvevo", NomeDoEspelho);

    /// <summary>Carrega o estado, criando (e persistindo) a avaliação na primeira execução.</summary>
    /// <remarks>
    /// A marca de início toma a <b>menor</b> entre a do arquivo próprio e a do espelho fora dele:
    /// apagar ou corromper só o JSON não reinicia a avaliação.
    /// </remarks>
    public LicenseState CarregarOuComecar(DateTimeOffset agora)
    {
        // A missing, unreadable or zero-start state all come back as null here, and each of them
        // starts a fresh trial from the current time.
        var estado = Carregar();
        if (estado is null)
        {
            estado = new LicenseState { TrialStartedAt = agora };
            Diagnostico.Escrever("avaliação iniciada");
        }

        // The mirror is consulted even for a freshly created state, so a deleted or corrupted JSON
        // picks up the older start date from the mirror.
        var marca = LerEspelho();
        // Only an earlier mirror date is adopted, so the start can move back in time but never
        // forward.
        if (marca is { } espelho && espelho < estado.TrialStartedAt)
        {
            estado.TrialStartedAt = espelho;
        }

        // Saving on every load also refreshes the mirror, which matters the first time the mirror
        // file does not exist yet.
        Gravar(estado);
        return estado;
    }

    public LicenseState? Carregar()
    {
        try
        {
            if (!File.Exists(_arquivo))
            {
                return null;
            }

            var estado = System.Text.Json.JsonSerializer.Deserialize<LicenseState>(
                File.ReadAllText(_arquivo), Opcoes);

            // A default start date means the file parsed but holds no trial mark, and it is
            // treated the same as corruption.
            if (estado is null || estado.TrialStartedAt == default)
            {
                // Corrompeu: não culpar o usuário, recomeçar e anotar por quê.
                Diagnostico.Escrever("estado de licença ilegível; recomeçando");
                return null;
            }
            return estado;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        {
            Diagnostico.Escrever($"estado de licença ilegível: {ex.Message}");
            return null;
        }
    }

    public void Gravar(LicenseState estado)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_arquivo)!);
            // A failure to write the JSON is only logged, and the mirror below is still attempted,
            // so the trial mark survives in at least one place.
            File.WriteAllText(_arquivo, System.Text.Json.JsonSerializer.Serialize(estado, Opcoes));
        }
        catch (IOException ex)
        {
            Diagnostico.Escrever($"não foi possível gravar a licença: {ex.Message}");
        }

        GravarEspelho(estado.TrialStartedAt);
    }

    /// <summary>Remove o estado inteiro — só o suporte usa, ao reinstalar.</summary>
    public void Apagar()
    {
        // Only the JSON is removed; the mirror stays, so a reinstall through this path keeps the
        // original trial start.
        try { File.Delete(_arquivo); }
        catch (IOException) { }
    }

    // Valores em CultureInfo.InvariantCulture, com round-trip ("O"): um espelho que mudasse de
    // significado com a configuração regional não seria um espelho.
    private DateTimeOffset? LerEspelho()
    {
        try
        {
            if (!File.Exists(_espelho)) return null;
            // The text is trimmed, so a trailing newline added by hand does not make parsing fail;
            // unparseable text counts as no mirror at all.
            return DateTimeOffset.TryParse(
                File.ReadAllText(_espelho).Trim(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var lido)
                    ? lido
                    : null;
        }
        catch (IOException) { return null; }
    }

    /// <remarks>
    /// Nunca <i>avança</i> o início — que empurraria o fim do teste para frente.
    /// </remarks>
    private void GravarEspelho(DateTimeOffset inicio)
    {
        // The mirror is skipped when it already holds the same or an earlier start, so it only
        // ever moves backward or gets created.
        if (LerEspelho() is { } atual && atual <= inicio) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_espelho)!);
            // The "O" round-trip format keeps the offset, so reading it back with RoundtripKind
            // gives the same instant whatever the regional settings are.
            File.WriteAllText(_espelho, inicio.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (IOException) { }
    }

    private static readonly System.Text.Json.JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new System.Text.Json.Serialization.JsonStringEnumConverter(),
        },
    };
}

/// <summary>
/// Orquestra licença + assinatura, sem amarrar o cliente visual.
/// </summary>
/// <remarks>
/// Lógica: <see cref="Entitlement.Decidir"/> é pura; <i>isto</i> aqui é quem toca o mundo (relógio,
/// disco da máquina, servidor, chave de instalação). Este pacote não mantém singleton oculto: quem
/// hospeda constrói a instância e a passa adiante.
/// </remarks>
public sealed class LicenseService
{
    private readonly LicenseStore _guarda;
    private readonly ILicenseProvider _servico;
    private readonly InstallKey _instalacao;
    private readonly string _produto;
    private readonly IReadOnlyDictionary<string, byte[]>? _chaves;

    private LicenseState _estado;
    private readonly Lock _trava = new();

    /// <param name="chaves">
    /// Chaves confiáveis com que o certificado é conferido — em produção, a embutida no programa.
    /// </param>
    public LicenseService(
        LicenseStore guarda,
        ILicenseProvider servico,
        InstallKey instalacao,
        string produto = "obvevo-windows",
        DateTimeOffset? agora = null,
        IReadOnlyDictionary<string, byte[]>? chaves = null)
    {
        _guarda = guarda;
        _servico = servico;
        _instalacao = instalacao;
        _produto = produto;
        _chaves = chaves;
        // State is loaded or created in the constructor, so every instance already has a trial
        // start before any call is made.
        _estado = guarda.CarregarOuComecar(agora ?? DateTimeOffset.Now);
    }

    /// <summary>
    /// Fabrica com o servidor de produção e o armazenamento e a chave de instalação do perfil atual.
    /// </summary>
    public static LicenseService Padrao(ILicenseProvider? servico = null) =>
        new(new LicenseStore(), servico ?? new RemoteLicenseProvider(), InstallKey.LoadOrCreate());

    public string? Serial
    {
        get { lock (_trava) return _estado.Serial; }
    }

    public Entitlement Direito => DireitoEm(DateTimeOffset.Now);

    public Entitlement DireitoEm(DateTimeOffset agora)
    {
        lock (_trava)
        {
            // Decidir runs under the lock against the live state, so a concurrent activation or
            // revocation is never seen half-applied.
            return Entitlement.Decidir(_estado, _instalacao.PublicKeyBase64Url, agora, _produto, _chaves);
        }
    }

    /// <summary>Ativa com o serial digitado. O único caminho em que a rede não pode ficar em silêncio.</summary>
    public async Task<Entitlement> AtivarAsync(string serialDigitado, string nomeDoAparelho,
        CancellationToken ct = default)
    {
        // The server receives the normalized serial, and that same form is what gets stored and
        // shown afterward.
        var serial = Normalizar(serialDigitado);

        var certificado = await _servico
            .AtivarAsync(serial, _instalacao.PublicKeyBase64Url, nomeDoAparelho, ct)
            .ConfigureAwait(false);

        // O certificado vem da rede: conferi-lo aqui é onde uma ativação interceptada ou um
        // servidor falso se perdem. A falha sobe como exceção e chega à tela.
        var confere = LicenseCertificate.Verificar(
            certificado, _produto, _instalacao.PublicKeyBase64Url, _chaves);
        // A rejected certificate leaves the stored state untouched: the old certificate or trial
        // stays in effect.
        if (!confere.Ok)
        {
            Diagnostico.Escrever($"certificado recusado na ativação: {confere.Motivo}");
            throw new LicenseException(LicenseFailure.Unexpected,
                $"certificado recusado: {confere.Motivo}");
        }

        lock (_trava)
        {
            _estado.Certificate = certificado;
            _estado.Serial = serial;
            // A new activation counts as a fresh confirmation, clears the attempt timestamp and
            // lifts any earlier revocation, since reactivation is what releases that lock.
            _estado.LastVerifiedAt = DateTimeOffset.Now;
            _estado.LastRecheckAttemptAt = null;
            _estado.Revocation = null;
            _guarda.Gravar(_estado);
        }
        Diagnostico.Escrever("licença ativada");
        return Direito;
    }

    public async Task DesativarAsync(CancellationToken ct = default)
    {
        // The license id comes from the current entitlement, so a machine that is not licensed
        // skips the server call but is still cleared locally below.
        var id = Direito is Entitlement.Licensed(var c) ? c.LicenseId : null;
        try
        {
            if (id is not null)
            {
                await _servico.DesativarAsync(id, _instalacao.PublicKeyBase64Url,
                    _instalacao.Assinar("deactivate", id), ct).ConfigureAwait(false);
            }
        }
        finally
        {
            // This runs in finally, so a network failure or cancellation during deactivation still
            // wipes the certificate locally and marks it Deactivated.
            lock (_trava)
            {
                _estado.Certificate = null;
                _estado.Serial = null;
                _estado.LastVerifiedAt = null;
                _estado.Revocation = RevocationReason.Deactivated;
                _guarda.Gravar(_estado);
            }
        }
    }

    /// <returns>
    /// <c>true</c> se a consulta ao servidor revogou a licença; <c>false</c> se não foi devida,
    /// se confirmou a licença ou se foi adiada por falha.
    /// </returns>
    public async Task<bool> ReconferirSeDevidoAsync(DateTimeOffset? quando = null, CancellationToken ct = default)
    {
        var agora = quando ?? DateTimeOffset.Now;
        // The entitlement is computed before taking the lock, because DireitoEm takes the same
        // lock itself.
        var antes = DireitoEm(agora);

        lock (_trava)
        {
            if (!Entitlement.DeveReconferir(antes, _estado, agora))
            {
                return false;
            }

            // The attempt is stamped and saved before any network call, so a failed or hanging
            // request still pauses rechecking until the next one is due.
            _estado.LastRecheckAttemptAt = agora;
            _guarda.Gravar(_estado);
        }

        // A recheck can be due even when the entitlement is not Licensed; then only the attempt is
        // recorded and nothing is sent.
        if (antes is not Entitlement.Licensed(var certificado))
        {
            return false;
        }

        try
        {
            var status = await _servico.ReconferirAsync(
                certificado.LicenseId, _instalacao.PublicKeyBase64Url,
                _instalacao.Assinar("recheck", certificado.LicenseId, agora), ct).ConfigureAwait(false);

            if (status.RevocationReason() is { } motivo)
            {
                Diagnostico.Escrever($"licença revogada: {motivo}");
                lock (_trava)
                {
                    _estado.Revocation = motivo;
                    _guarda.Gravar(_estado);
                }
                return true;
            }

            lock (_trava)
            {
                // Only a server answer without a revocation reason advances LastVerifiedAt, and it
                // takes the time of the check, not the moment the answer arrived.
                _estado.LastVerifiedAt = agora;
                _guarda.Gravar(_estado);
            }
            return false;
        }
        catch (LicenseException ex) when (ex.Motivo == LicenseFailure.NotEntitled)
        {
            // A licença deixou de valer do lado do servidor: marcar já, em vez de esperar o fim
            // do último período pago.
            lock (_trava)
            {
                // NotEntitled carries no specific reason, so it is recorded as Unknown.
                _estado.Revocation = RevocationReason.Unknown;
                _guarda.Gravar(_estado);
            }
            return true;
        }
        catch (Exception ex)
        {
            // Ficar sem internet por uns dias não pode derrubar uma licença válida: tentar depois.
            Diagnostico.Escrever($"reconferência adiada: {ex.Message}");
            // Every other failure, including cancellation, leaves LastVerifiedAt untouched and
            // relies on the attempt timestamp to wait before trying again.
            return false;
        }
    }

    /// <summary>
    /// Normaliza o serial digitado: confusões triviais (I/L por 1, O por 0, separadores) caem aqui;
    /// o certificado não, de jeito nenhum — seria sujar o contrato que carrega a assinatura.
    /// </summary>
    public static string Normalizar(string entrada)
    {
        var sb = new StringBuilder(entrada.Length);
        foreach (var ch in entrada.ToUpperInvariant())
        {
            char c = ch switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => ch,
            };
            // Anything that is not an ASCII letter or digit is dropped, which removes dashes,
            // spaces and accented letters alike.
            if (char.IsAsciiLetterOrDigit(c)) sb.Append(c);
        }
        var nu = sb.ToString();
        // A typed "AFY" prefix is removed so it is not doubled. For example, "afy-abc1o" becomes
        // "AFYABC10", then "ABC10", and finally "AFY-ABC10".
        if (nu.StartsWith("AFY", StringComparison.Ordinal)) nu = nu[3..];

        var partes = new List<string> { "AFY" };
        // The rest is split into groups of five, and the last group may be shorter. Empty input
        // yields just "AFY".
        for (int i = 0; i < nu.Length; i += 5)
            partes.Add(nu[i..Math.Min(i + 5, nu.Length)]);
        return string.Join('-', partes);
    }
}
