using Obvevo.Core.Identity;
using Obvevo.Core.Licensing;
using Obvevo.Core.Settings;
using System.Globalization;

namespace Obvevo.Core.Novidades;

/// <summary>
/// Decide se o popup abre, de onde vêm os textos e que parte deles mostrar (última vista + lista
/// do site ou cópia embutida).
/// </summary>
public sealed class NovidadesDaVersao
{
    /// <summary>O teto de versões num popup só.</summary>
    public const int Teto = 3;

    /// <summary>Onde o site publica o arquivo.</summary>
    public static readonly Uri EnderecoPadrao = new("https://obvevo.example/novidades/windows.json");

    /// <summary>Quanto o app espera pelo site antes de usar a cópia embutida.</summary>
    public static readonly TimeSpan PrazoPadrao = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Os arquivos que o uso anterior do app deixa no disco do usuário — o que decide se é
    /// instalação nova.
    /// </summary>
    public static IReadOnlyList<string> ArquivosDeUsoAnterior =>
    [
        DeviceIdentity.DefaultPath,
        TrustStore.DefaultPath,
        AppSettings.DefaultPath,
        LicenseStore.DefaultPath,
        LicenseStore.DefaultMirrorPath,
    ];

    /// <summary>Se algum dos arquivos de <see cref="ArquivosDeUsoAnterior"/> já está no disco.</summary>
    public static bool HaUsoAnterior(IEnumerable<string>? arquivos = null)
        => (arquivos ?? ArquivosDeUsoAnterior).Any(File.Exists);

    private readonly AppSettings _ajustes;
    private readonly bool _usoAnterior;
    private readonly HttpClient _http;
    private readonly Func<IReadOnlyList<NovidadeDaVersao>?> _embutida;
    private readonly Uri _endereco;
    private readonly TimeSpan _prazo;

    private readonly string _versaoDoBuild;
    private readonly bool _versaoLegivel;

    /// <summary>
    /// <paramref name="versaoAtual"/> e <paramref name="embutida"/> existem para o teste; o app
    /// real chama sem eles.
    /// </summary>
    public NovidadesDaVersao(
        AppSettings ajustes,
        bool usoAnterior,
        HttpClient http,
        string? versaoAtual = null,
        Func<IReadOnlyList<NovidadeDaVersao>?>? embutida = null,
        Uri? endereco = null,
        TimeSpan? prazo = null)
    {
        _ajustes = ajustes;
        _usoAnterior = usoAnterior;
        _http = http;
        _embutida = embutida ?? ArquivoDeNovidades.LerEmbutida;
        _endereco = endereco ?? EnderecoPadrao;
        _prazo = prazo ?? PrazoPadrao;
        _versaoDoBuild = versaoAtual ?? VersaoDoApp.Atual;
        // When the build version does not parse, Atual stays at 0.0.0; the _versaoLegivel checks
        // keep that value out of PrepararAsync and out of the settings.
        _versaoLegivel = VersaoDeMarketing.TentarLer(_versaoDoBuild, out var versao);
        Atual = versao;
    }

    /// <summary>O número de marketing deste build.</summary>
    public VersaoDeMarketing Atual { get; }

    /// <summary>Como esta abertura trata as novidades, a partir da última versão vista.</summary>
    public static AberturaDasNovidades Decidir(VersaoDeMarketing atual, string? ultimaVista, bool usoAnterior)
    {
        // A saved version equal to or newer than this build, as after a downgrade, counts as
        // already seen. An unreadable saved value is treated like none.
        if (VersaoDeMarketing.TentarLer(ultimaVista, out var vista))
        {
            return vista >= atual ? AberturaDasNovidades.JaVista : AberturaDasNovidades.DesdeAUltimaVista;
        }

        // With no readable saved version, leftover files decide between showing only the current
        // notes and a silent fresh install.
        return usoAnterior ? AberturaDasNovidades.SoAAtual : AberturaDasNovidades.InstalacaoNova;
    }

    /// <summary>
    /// O que mostrar: tudo que saiu depois da última vista e até <paramref name="atual"/> (sem
    /// última vista, só a atual), no máximo <see cref="Teto"/> versões, da mais nova para a mais
    /// velha. Nada, se a lista não tem a versão atual.
    /// </summary>
    public static IReadOnlyList<NovidadeDaVersao> Escolher(
        IReadOnlyList<NovidadeDaVersao>? versoes,
        VersaoDeMarketing atual,
        VersaoDeMarketing? ultimaVista)
    {
        // With no entry for the running version the list counts as stale, so an older site copy
        // falls through to the embedded one.
        if (versoes is null || !versoes.Any(v => v.Versao == atual))
        {
            return [];
        }

        // Example: with entries 1.0, 1.1, 1.2, 1.3 and 2.0, current 2.0 and last seen 1.0, the
        // result is 2.0, 1.3, 1.2. Versions above the current one never appear, and on duplicates
        // the first in file order wins.
        return [.. versoes
            .Where(v => v.Versao <= atual)
            .Where(v => ultimaVista is { } vista ? v.Versao > vista : v.Versao == atual)
            .DistinctBy(v => v.Versao)
            .OrderByDescending(v => v.Versao)
            .Take(Teto)];
    }

    /// <summary>
    /// A seleção do popup desta abertura: a busca do arquivo no site (com prazo curto); se o site
    /// não responder, o que está embutido.
    /// </summary>
    public async Task<IReadOnlyList<NovidadeDaVersao>> PrepararAsync(CancellationToken ct = default)
    {
        if (!_versaoLegivel)
        {
            Diagnostico.Escrever($"novidades: a versão do build ({_versaoDoBuild}) não é x.y.z; sem popup");
            return [];
        }

        var ultimaVista = _ajustes.NovidadesUltimaVista;
        switch (Decidir(Atual, ultimaVista, _usoAnterior))
        {
            case AberturaDasNovidades.JaVista:
                return [];

            case AberturaDasNovidades.InstalacaoNova:
                Diagnostico.Escrever($"novidades: instalação nova, {Atual} gravada sem mostrar");
                // This is the only branch of PrepararAsync that saves the version; an empty result
                // below saves nothing, so the next opening tries again.
                MarcarComoVista();
                return [];
        }

        VersaoDeMarketing? desde = VersaoDeMarketing.TentarLer(ultimaVista, out var versaoVista) ? versaoVista : null;
        // A null download, meaning a timeout or a bad file, becomes an empty selection, and then
        // the embedded copy is tried.
        var daRede = Escolher(await BaixarAsync(ct).ConfigureAwait(false), Atual, desde);
        if (daRede.Count > 0)
        {
            return daRede;
        }

        var daEmbutida = Escolher(_embutida() ?? [], Atual, desde);
        if (daEmbutida.Count > 0)
        {
            Diagnostico.Escrever("novidades: usando a cópia embutida");
            return daEmbutida;
        }

        Diagnostico.Escrever($"novidades: nenhuma entrada para a {Atual}; fica para a próxima abertura");
        return [];
    }

    /// <summary>O arquivo do site, ou <c>null</c> se ele não respondeu a tempo ou veio ruim.</summary>
    internal async Task<IReadOnlyList<NovidadeDaVersao>?> BaixarAsync(CancellationToken ct)
    {
        using var prazo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        prazo.CancelAfter(_prazo);
        // Only the deadline and request failures are swallowed; a cancellation from the caller's
        // token skips the filter below and propagates.
        try
        {
            var json = await _http.GetStringAsync(_endereco, prazo.Token).ConfigureAwait(false);
            return ArquivoDeNovidades.Ler(json);
        }
        catch (Exception erro) when (!ct.IsCancellationRequested)
        {
            // O servidor apagado não é falha em lugar nenhum: a cópia embutida fica no lugar.
            var porque = erro is OperationCanceledException ? $"sem resposta em {_prazo.TotalSeconds:0.#} s" : erro.Message;
            Diagnostico.Escrever($"novidades: o site não respondeu ({porque})");
            return null;
        }
    }

    /// <summary>Grava a versão atual como a última vista.</summary>
    public void MarcarComoVista()
    {
        if (_versaoLegivel)
        {
            // Invariant "x.y.z" text, which TentarLer reads back to the same value.
            _ajustes.NovidadesUltimaVista = Atual.ToString();
        }
    }
}

/// <summary>Número de marketing <c>x.y.z</c> do app.</summary>
public readonly record struct VersaoDeMarketing(int Maior, int Menor, int Correcao) : IComparable<VersaoDeMarketing>
{
    /// <summary>
    /// A versão do texto, ou <c>false</c> se ele não tem até três números separados por pontos.
    /// O sufixo de prerelease ('-…') e de metadados ('+…') é cortado antes do teste e não entra
    /// na comparação.
    /// </summary>
    public static bool TentarLer(string? texto, out VersaoDeMarketing versao)
    {
        versao = default;
        if (string.IsNullOrWhiteSpace(texto))
        {
            return false;
        }

        var limpo = texto.Trim();
        // Everything from the first '-' or '+' is cut, so "2.1.0-beta+7" reads as 2.1.0.
        var corte = limpo.IndexOfAny(['-', '+']);
        if (corte >= 0)
        {
            limpo = limpo[..corte];
        }

        var pedacos = limpo.Split('.');
        // Fewer than three parts are padded with zeros, so "2.1" equals 2.1.0; more than three
        // fails.
        if (pedacos.Length > 3)
        {
            return false;
        }

        var numeros = new int[3];
        for (var i = 0; i < pedacos.Length; i++)
        {
            // NumberStyles.None refuses spaces and separators, and values past int.MaxValue fail,
            // so "1. 2" is rejected.
            if (!int.TryParse(pedacos[i], NumberStyles.None, CultureInfo.InvariantCulture, out numeros[i]))
            {
                return false;
            }
        }

        versao = new(numeros[0], numeros[1], numeros[2]);
        return true;
    }

    /// <summary>
    /// Compared field by field as numbers, so 1.10.0 is newer than 1.9.5.
    /// </summary>
    public int CompareTo(VersaoDeMarketing outra)
    {
        var diferenca = Maior.CompareTo(outra.Maior);
        if (diferenca != 0)
        {
            return diferenca;
        }

        diferenca = Menor.CompareTo(outra.Menor);
        return diferenca != 0 ? diferenca : Correcao.CompareTo(outra.Correcao);
    }

    public static bool operator <(VersaoDeMarketing a, VersaoDeMarketing b) => a.CompareTo(b) < 0;
    public static bool operator >(VersaoDeMarketing a, VersaoDeMarketing b) => a.CompareTo(b) > 0;
    public static bool operator <=(VersaoDeMarketing a, VersaoDeMarketing b) => a.CompareTo(b) <= 0;
    public static bool operator >=(VersaoDeMarketing a, VersaoDeMarketing b) => a.CompareTo(b) >= 0;

    /// <summary>"x.y.z".</summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Maior}.{Menor}.{Correcao}");
}
