using System.Text;

namespace Obvevo.Core.Licensing;

/// <summary>O estado uno da licença neste aplicativo.</summary>
public sealed class LicenseService
{
    /// <summary>
    /// Null only in the unavailable instance, which has no store; every write path checks this
    /// first.
    /// </summary>
    private readonly LicenseStore? _guarda;
    private readonly ILicenseProvider _servico;
    private readonly InstallKey? _instalacao;
    private readonly string _produto;
    private readonly string? _idDaMaquina;
    private readonly IReadOnlyDictionary<string, byte[]>? _chaves;

    /// <summary>Por que não foi possível abrir o estado, se foi o caso. Com valor,
    /// o serviço não grava, não reconfere e responde <c>Unavailable</c>.</summary>
    private readonly string? _indisponivel;

    /// <summary>
    /// Guards _estado. Network calls always run outside it, so the lock is never held across an
    /// await.
    /// </summary>
    private readonly Lock _trava = new();
    private LicenseState _estado;

    /// <param name="agora">Injetável por teste.</param>
    /// <param name="chaves">Injetável por teste.</param>
    /// <param name="idDaMaquina">Injetável por teste; produção lê o Windows.</param>
    public LicenseService(LicenseStore guarda, ILicenseProvider servico, InstallKey instalacao,
        string produto = "obvevo-windows", DateTimeOffset? agora = null,
        IReadOnlyDictionary<string, byte[]>? chaves = null, string? idDaMaquina = null)
    {
        _guarda = guarda;
        _servico = servico;
        _instalacao = instalacao;
        _produto = produto;
        _chaves = chaves;
        _idDaMaquina = idDaMaquina;
        // May throw LicenseStorageException. Abrir turns that into an unavailable service instead
        // of a crash.
        _estado = guarda.CarregarOuComecar(agora ?? DateTimeOffset.Now);
    }

    /// <summary>
    /// The unavailable instance has no store, no install key and an empty state. Reads answer
    /// Unavailable and writes return early.
    /// </summary>
    private LicenseService(ILicenseProvider servico, string produto, string motivo)
    {
        _servico = servico;
        _produto = produto;
        _indisponivel = motivo;
        _estado = new LicenseState();
    }

    /// <summary>
    /// Store and install key are passed as factories so that building them runs inside Abrir's try.
    /// </summary>
    public static LicenseService Padrao(ILicenseProvider? servico = null)
        => Abrir(() => new(), servico ?? new RemoteLicenseProvider(),
            () => InstallKey.LoadOrCreate(), IdDaMaquina.Ler());

    /// <summary>Como <see cref="Padrao"/>, mas diante de degradação ao abrir o
    /// estado, produz um serviço indisponível (não grava, não reconfere,
    /// <c>Unavailable</c>) em vez de engolir no chamador.</summary>
    internal static LicenseService Abrir(Func<LicenseStore> guarda, ILicenseProvider servico,
        Func<InstallKey> instalacao, string? idDaMaquina,
        string produto = "obvevo-windows", IReadOnlyDictionary<string, byte[]>? chaves = null)
    {
        try
        {
            return new(guarda(), servico, instalacao(), produto, chaves: chaves, idDaMaquina: idDaMaquina);
        }
        catch (LicenseStorageException falha)
        {
            Diagnostico.Escrever($"licença indisponível nesta abertura: {falha.Message}");
            return new(servico, produto, falha.Message);
        }
    }

    public string? Serial { get { using var _ = _trava.EnterScope(); return _estado.Serial; } }
    /// <summary>
    /// Reads the clock on every access.
    /// </summary>
    public Entitlement Direito => DireitoEm(DateTimeOffset.Now);

    public Entitlement DireitoEm(DateTimeOffset agora)
    {
        // Checked before taking the lock. Both fields are readonly and set only in a constructor.
        if (_indisponivel is not null || _instalacao is null)
            return new Entitlement.Unavailable(_indisponivel ?? string.Empty);
        using var _ = _trava.EnterScope();
        return Entitlement.Decidir(_estado, _instalacao.PublicKeyBase64Url, agora, _produto, _chaves);
    }

    /// <summary>Ativa uma chave. <paramref name="troca"/> só entra depois que o
    /// usuário escolheu o aparelho que sai.</summary>
    public async Task<Entitlement> AtivarAsync(string serialDigitado, string nomeDoAparelho,
        SeatReplacement? troca = null, CancellationToken ct = default)
    {
        // Antes de tocar na rede: sem a guarda e a instalação não há nem o que gravar
        // nem como provar que o pedido é deste aparelho. Falhar aqui é barato; falhar
        // depois da ativação já ter consumido um seat e nada poder ser gravado seria
        // gastar o seat do usuário por um erro nosso.
        if (_guarda is null || _instalacao is null)
            throw new LicenseException(LicenseFailure.Unexpected,
                "a licença deste PC não pôde ser lida; feche e abra o app de novo");

        // Normalized before sending, so the server and the stored Serial see the same form.
        var serial = Normalizar(serialDigitado);
        var certificado = await _servico.AtivarAsync(
            new ActivationRequest(serial, _instalacao.PublicKeyBase64Url, nomeDoAparelho)
            {
                MachineId = _idDaMaquina,
                Replacement = troca,
            }, ct).ConfigureAwait(false);

        // Conferido aqui, de novo, antes de passar a valer neste PC.
        var conferido = LicenseCertificate.Verificar(certificado, _produto, _instalacao.PublicKeyBase64Url, _chaves);
        // The server call has already succeeded here. On refusal nothing is written and the
        // previous state stays as it was.
        if (!conferido.Ok)
        {
            Diagnostico.Escrever($"certificado recusado na ativação: {conferido.Motivo}");
            throw new LicenseException(LicenseFailure.Unexpected, $"certificado recusado: {conferido.Motivo}");
        }

        using (_trava.EnterScope())
        {
            _estado.Certificate = certificado;
            _estado.Serial = serial;
            // The local clock, not a server time.
            _estado.LastVerifiedAt = DateTimeOffset.Now;
            // Clears any earlier recheck attempt and deactivation or revocation mark, so this
            // certificate starts with none.
            _estado.LastRecheckAttemptAt = null;
            _estado.Revocation = null;
            _guarda.Gravar(_estado);
        }
        Diagnostico.Escrever(troca is null ? "licença ativada" : "licença ativada no lugar de outro aparelho");
        return Direito;
    }

    public async Task DesativarAsync(CancellationToken ct = default)
    {
        if (_guarda is null || _instalacao is null) return;
        // Only a licensed state yields an id. Without one the server is not contacted, but the
        // local state is still cleared below.
        var id = Direito is Entitlement.Licensed(var carga) ? carga.LicenseId : null;
        try
        {
            if (id is not null)
                await _servico.DesativarAsync(id, _instalacao.PublicKeyBase64Url,
                    _instalacao.Assinar("deactivate", id), ct).ConfigureAwait(false);
        }
        finally
        {
            // Mesmo com rede fora: o usuário pediu para soltar a licença neste PC.
            using (_trava.EnterScope())
            {
                // TrialStartedAt is kept. Revocation becomes Deactivated rather than null.
                _estado.Certificate = null;
                _estado.Serial = null;
                _estado.LastVerifiedAt = null;
                _estado.Revocation = RevocationReason.Deactivated;
                // Gravar logs write failures instead of throwing, so the finally block completes.
                _guarda.Gravar(_estado);
            }
        }
    }

    /// <summary>Confere com o servidor quando devido e solta a licença se ele disser
    /// que não vale mais. Rede fora: a licença continua valendo.</summary>
    public async Task<bool> ReconferirSeDevidoAsync(DateTimeOffset? quando = null, CancellationToken ct = default)
    {
        if (_guarda is null || _instalacao is null) return false;
        var agora = quando ?? DateTimeOffset.Now;
        // Computed before taking the lock, because DireitoEm takes the lock on its own.
        var direito = DireitoEm(agora);
        using (_trava.EnterScope())
        {
            // Marca a tentativa antes de ir à rede, para o pulso seguinte não repetir a consulta.
            if (!Entitlement.DeveReconferir(direito, _estado, agora)) return false;
            _estado.LastRecheckAttemptAt = agora;
            _guarda.Gravar(_estado);
        }

        // Only a licensed state reaches the server. Other states get just the attempt stamp
        // written above.
        if (direito is not Entitlement.Licensed(var carga)) return false;

        try
        {
            // The signed payload includes agora, the same instant stored as LastVerifiedAt on
            // success.
            var situacao = await _servico.ReconferirAsync(carga.LicenseId, _instalacao.PublicKeyBase64Url,
                _instalacao.Assinar("recheck", carga.LicenseId, agora), _idDaMaquina, ct).ConfigureAwait(false);
            // A null reason means the server still accepts the license.
            if (situacao.RevocationReason() is { } motivo)
            {
                Diagnostico.Escrever($"licença revogada: {motivo} ({situacao})");
                using (_trava.EnterScope()) { _estado.Revocation = motivo; _guarda.Gravar(_estado); }
                return true;
            }
            using (_trava.EnterScope()) { _estado.LastVerifiedAt = agora; _guarda.Gravar(_estado); }
            return false;
        }
        catch (LicenseException falha) when (falha.Motivo == LicenseFailure.NotEntitled)
        {
            // O certificado existe mas o servidor não reconhece: sem licença válida,
            // para de valer.
            using (_trava.EnterScope()) { _estado.Revocation = RevocationReason.Unknown; _guarda.Gravar(_estado); }
            return true;
        }
        catch (Exception falha)
        {
            // Rede/DNS/timeout não são revogação: a licença continua valendo até a
            // próxima tentativa.
            Diagnostico.Escrever($"reconferência adiada: {falha.Message}");
            return false;
        }
    }

    /// <summary>O que é digitado, limpo do que é só ruído: caixa, espaços e traços,
    /// para o usuário não ter de imitar o jeito da impressão. "I" e "L" viram "1" e
    /// "O" vira "0"; só se aceitam 0-9 e A-Z, o resto é descartado.
    /// Quem digita costuma copiar "AFY-" junto; esse prefixo é tirado antes de ser
    /// posto de novo, com o resto em grupos de cinco.</summary>
    public static string Normalizar(string entrada)
    {
        var limpo = new StringBuilder(entrada.Length);
        // Uppercased first, so lowercase i, l and o are mapped too.
        foreach (var c in entrada.ToUpperInvariant())
        {
            var aceito = c switch { 'I' or 'L' => '1', 'O' => '0', _ => c };
            // Dashes, spaces, punctuation and non-ASCII letters and digits are dropped.
            if (char.IsAsciiLetterOrDigit(aceito)) limpo.Append(aceito);
        }
        var semPrefixo = limpo.ToString();
        // Only one leading AFY is removed.
        if (semPrefixo.StartsWith("AFY", StringComparison.Ordinal)) semPrefixo = semPrefixo[3..];
        // Empty or all-noise input yields just "AFY".
        var partes = new List<string> { "AFY" };
        for (var i = 0; i < semPrefixo.Length; i += 5)
            partes.Add(semPrefixo[i..Math.Min(i + 5, semPrefixo.Length)]);
        // Example: "afy abcde-fghij" gives "AFY-ABCDE-FGH1J". The last group may be shorter than
        // five.
        return string.Join('-', partes);
    }
}
