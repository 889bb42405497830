using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvevo.Core.Licensing;

/// <summary>O estado de licença existe mas não pôde ser lido ou preservado (acesso
/// negado, pasta indisponível). Quem decide o <see cref="Entitlement"/> precisa
/// saber que isto aconteceu.</summary>
public sealed class LicenseStorageException : IOException
{
    /// <summary>
    /// Derives from IOException, so any catch of IOException also catches it.
    /// </summary>
    public LicenseStorageException(string mensagem, Exception? causa = null) : base(mensagem, causa) { }
}

/// <summary>Preservar e gravar pelo mesmo caminho nos arquivos que guardam estado.</summary>
internal static class ArquivoIlegivel
{
    public const string Sufixo = ".ilegivel";

    /// <summary>Nunca sobrescreve uma preservação anterior: o diagnóstico de hoje
    /// não pode apagar o de ontem. O carimbo é UTC.</summary>
    public static string Preservar(string caminho)
    {
        // Example: license.json moves to license.json.ilegivel. If that already exists, the target
        // is license.json.<UTC stamp to the millisecond>.ilegivel.
        var alvo = caminho + Sufixo;
        if (File.Exists(alvo))
            alvo = $"{caminho}.{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss-fff}{Sufixo}";
        try
        {
            // Without overwrite, Move throws if the target exists. The target is checked above.
            File.Move(caminho, alvo);
            return alvo;
        }
        catch (Exception falha) when (falha is IOException or UnauthorizedAccessException)
        {
            throw new LicenseStorageException(
                $"não foi possível guardar {Path.GetFileName(caminho)} ilegível: {falha.Message}", falha);
        }
    }

    /// <summary>Grava num arquivo provisório e o põe no lugar do principal com
    /// <see cref="File.Move(string, string, bool)"/>, para o principal nunca ficar
    /// pela metade.</summary>
    public static void GravarInteiro(string caminho, string conteudo)
    {
        // Fixed name: a leftover from an interrupted write is simply overwritten by the next one.
        var provisorio = caminho + ".gravando";
        File.WriteAllText(provisorio, conteudo);
        // The main file is replaced by one rename, never written in place.
        File.Move(provisorio, caminho, overwrite: true);
    }
}

public sealed class LicenseState
{
    /// <summary>
    /// The default value means a missing trial start. Carregar treats that as corruption.
    /// </summary>
    [JsonPropertyName("trialStartedAt")] public DateTimeOffset TrialStartedAt { get; set; }
    [JsonPropertyName("certificate")] public string? Certificate { get; set; }
    [JsonPropertyName("serial")] public string? Serial { get; set; }
    [JsonPropertyName("lastVerifiedAt")] public DateTimeOffset? LastVerifiedAt { get; set; }

    /// <summary>Última tentativa de reconferência, com ou sem resposta do servidor.</summary>
    [JsonPropertyName("lastRecheckAttemptAt")]
    public DateTimeOffset? LastRecheckAttemptAt { get; set; }
    /// <summary>
    /// Stored as the enum member name. Renaming a member makes existing files fail to read, so they
    /// get preserved as corrupt.
    /// </summary>
    [JsonPropertyName("revocation")] public RevocationReason? Revocation { get; set; }
}

/// <summary>Guarda o estado em <c>%APPDATA%\Obvevo\license.json</c>.</summary>
public sealed class LicenseStore
{
    /// <summary>
    /// Null properties are left out when written, and come back as null when read.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private const string NomeDoArquivo = "license.json";

    /// <summary>Cópia da data de início da avaliação numa pasta local; das duas
    /// datas vale a mais antiga.</summary>
    private const string NomeDoEspelho = "trial.txt";

    private readonly string _arquivo;
    private readonly string _espelho;

    public LicenseStore(string? arquivo = null, string? espelho = null)
    {
        _arquivo = arquivo ?? DefaultPath;
        _espelho = espelho ?? DefaultMirrorPath;
    }

    public static string DefaultPath
        => Path.Combine(PastaDeDados.Roaming, "Obvevo", NomeDoArquivo);

    public static string DefaultMirrorPath
        => Path.Combine(PastaDeDados.Local, "Obvevo", NomeDoEspelho);

    /// <summary>Estado no disco, ou um começo novo no primeiro uso ou depois de um
    /// arquivo corrompido ter sido preservado. A data do espelho, se mais antiga,
    /// prevalece, e o resultado é gravado.</summary>
    public LicenseState CarregarOuComecar(DateTimeOffset agora)
    {
        // Throws LicenseStorageException when the file exists but cannot be read or preserved.
        // Only a missing or corrupt file becomes a new trial.
        var estado = Carregar();
        if (estado is null)
        {
            estado = new LicenseState { TrialStartedAt = agora };
            Diagnostico.Escrever("avaliação iniciada");
        }

        var espelho = LerEspelho();
        // Example: if the state says day 10 and the mirror says day 3, the trial counts from day
        // 3.
        if (espelho is { } vindo && vindo < estado.TrialStartedAt)
            estado.TrialStartedAt = vindo;

        // Always written, even when unchanged, so the mirror is created on first run.
        Gravar(estado);
        return estado;
    }

    /// <summary>Estado no disco, ou <c>null</c> se não houver ou se o arquivo estava
    /// corrompido (e foi preservado).</summary>
    public LicenseState? Carregar()
    {
        string conteudo;
        // FileNotFoundException and DirectoryNotFoundException are IOExceptions too. This filter
        // must stay ahead of the next one.
        try { conteudo = File.ReadAllText(_arquivo); }
        catch (Exception falha) when (falha is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (Exception falha) when (falha is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Estado ilegível agora não vira um estado novo em silêncio.
            Diagnostico.Escrever($"estado de licença ilegível agora: {falha.Message}");
            throw new LicenseStorageException($"não foi possível ler o estado da licença: {falha.Message}", falha);
        }

        LicenseState? estado = null;
        try
        {
            estado = JsonSerializer.Deserialize<LicenseState>(conteudo, Opcoes);
        }
        catch (JsonException) { } // JSON ilegível: cai no começo novo.

        // A JSON "null" or "{}" lands here as well as broken JSON.
        if (estado is null || estado.TrialStartedAt == default)
        {
            // Throws if the file cannot be moved aside. A corrupt file is therefore never
            // overwritten by a fresh state.
            var preservado = ArquivoIlegivel.Preservar(_arquivo);
            Diagnostico.Escrever($"estado de licença corrompido; guardado em {Path.GetFileName(preservado)}; recomeçando");
            return null;
        }

        return estado;
    }

    /// <summary>Grava o estado e sincroniza o espelho; falha de gravação vira diagnóstico, não crash.</summary>
    public void Gravar(LicenseState estado)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_arquivo)!);
            ArquivoIlegivel.GravarInteiro(_arquivo, JsonSerializer.Serialize(estado, Opcoes));
        }
        catch (Exception falha) when (falha is IOException or UnauthorizedAccessException)
        {
            Diagnostico.Escrever($"não foi possível gravar a licença: {falha.Message}");
        }

        // Runs even when the main write failed.
        GravarEspelho(estado.TrialStartedAt);
    }

    /// <summary>Apaga o estado de licença (solta a licença neste PC). Falha de IO
    /// vira no-op.</summary>
    public void Apagar()
    {
        // Deleting a missing file does not throw.
        try { File.Delete(_arquivo); }
        catch (IOException) { } // ausente ou em uso: ausente já é o resultado pedido
    }

    private DateTimeOffset? LerEspelho()
    {
        try
        {
            if (!File.Exists(_espelho)) return null;
            // An unparsable mirror counts as absent. RoundtripKind keeps the offset written by the
            // "O" format.
            return DateTimeOffset.TryParse(File.ReadAllText(_espelho).Trim(),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var data)
                ? data : null;
        }
        catch (Exception falha) when (falha is IOException or UnauthorizedAccessException) { return null; }
    }

    private void GravarEspelho(DateTimeOffset inicio)
    {
        // Só grava se a data for mais antiga que a que o espelho já tem.
        var conhecida = LerEspelho();
        // The mirror date only ever moves earlier. An equal or earlier known date is kept.
        if (conhecida is { } antes && antes <= inicio) return;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_espelho)!);
            File.WriteAllText(_espelho, inicio.ToString("O", CultureInfo.InvariantCulture));
        }
        catch (Exception falha) when (falha is IOException or UnauthorizedAccessException) { }
    }
}
