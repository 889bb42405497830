using System.Net.Http.Headers;
using System.Text;
using Obvevo.Core.Novidades;

namespace Obvevo.Core.Atualizacao;

/// <summary>
/// O motor da atualização: lê o feed, anda entre as duas versões, escreve o instalador no disco
/// e, no fim, checa o tamanho, a assinatura e a versão, para a mais barata falhar primeiro.
/// </summary>
public sealed class Atualizador : IAtualizador, IDisposable
{
    /// <summary>
    /// Quanto esperar o feed: o arquivo é pequeno, e 20s basta mesmo em rede ruim. Diferente do
    /// download do instalador, que tem prazo gordo (<see cref="PrazoDoArquivo"/>).
    /// </summary>
    public static readonly TimeSpan PrazoDoFeed = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Quanto esperar o download do instalador: 30 min mata o pendurado.
    /// </summary>
    public static readonly TimeSpan PrazoDoArquivo = TimeSpan.FromMinutes(30);

    private readonly HttpClient _http;
    private readonly Uri _feed;
    private readonly Uri _novidades;
    private readonly string _pasta;
    private readonly string? _chave;
    private readonly Version _sistema;
    private readonly string _versaoDoBuild;
    private readonly bool _versaoLegivel;

    /// <summary>
    /// É onde o app instalado guarda o que baixa: a pasta de dados local do app.
    /// </summary>
    public static string PastaPadrao =>
        Path.Combine(PastaDeDados.Local, "Obvevo", "Atualizacao");

    /// <summary>
    /// Só o que puder ser trocado nos testes: a rede, a versão do app, o sistema, os endereços,
    /// a pasta e a chave da atualização. Em produção tudo é o de sempre.
    /// </summary>
    public Atualizador(HttpMessageHandler? rede = null,
                       string? versaoAtual = null,
                       Version? sistema = null,
                       Uri? feed = null,
                       Uri? novidades = null,
                       string? pasta = null,
                       string? chave = null)
    {
        _feed = feed ?? AppcastDoWindows.EnderecoPadrao;
        _novidades = novidades ?? NovidadesDaVersao.EnderecoPadrao;
        _pasta = pasta ?? PastaPadrao;
        _chave = chave;
        _sistema = sistema ?? Environment.OSVersion.Version;
        _versaoDoBuild = versaoAtual ?? VersaoDoApp.Atual;

        // If the build version doesn't parse, Atual keeps the out default. _versaoLegivel then
        // blocks both ProcurarAsync and Recusa, so the default is never compared against the feed.
        _versaoLegivel = VersaoDeMarketing.TentarLer(_versaoDoBuild, out var atual);
        Atual = atual;

        // Redirects are followed automatically, up to 3. That is why GravarAsync checks the final
        // URI again, not only the announced one.
        HttpMessageHandler handler = rede ?? new SocketsHttpHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 3 };
        // No client-wide timeout. Each call sets its own deadline through a linked token: 20 s for
        // the feed and 30 min for the installer. The default 100 s HttpClient timeout would cut
        // the installer download short.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        try
        {
            // Both User-Agent entries share one try. If the version token throws, "(Windows)" is
            // not added either.
            _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Obvevo", Atual.ToString()));
            // The single-argument constructor takes a parenthesised comment, not a product name.
            _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("(Windows)"));
        }
        catch (FormatException)
        {
            // a versão não é um produto de user-agent válido; o cabeçalho fica sem ela.
        }
    }

    /// <summary>A versão em execução; com o build fora do padrão, defaults (ver _versaoLegivel).</summary>
    public VersaoDeMarketing Atual { get; }

    /// <summary>
    /// Onde o instalador da <paramref name="versao"/> fica depois de baixado. O nome do arquivo
    /// leva a versão, para várias versões poderem estar em disco sem pisar uma na outra.
    /// </summary>
    public string CaminhoDoInstalador(VersaoDeMarketing versao) => Path.Combine(_pasta, $"Obvevo-Setup-{versao}.exe");

    /// <summary>
    /// O registro do instalador, na mesma pasta da atualização.
    /// </summary>
    public string LogDoInstalador => Path.Combine(_pasta, "instalador.log");

    /// <summary>
    /// Lê o feed e responde o que fazer (<b>EstaAtualizado</b>, <b>VersaoNova</b> ou
    /// <b>SistemaAntigo</b>). Em erro de rede ou com a versão do build ilegível, devolve
    /// <b>Falhou</b>.
    /// </summary>
    public async Task<ResultadoDaBusca> ProcurarAsync(CancellationToken ct = default)
    {
        if (!_versaoLegivel)
        {
            Diagnostico.Escrever($"atualização: a versão do build ({_versaoDoBuild}) não é x.y.z; sem busca");
            return new ResultadoDaBusca(DesfechoDaBusca.Falhou, null, null);
        }

        // A null from BaixarPequenoAsync was already logged there; here it only becomes Falhou.
        var bytes = await BaixarPequenoAsync(_feed, PrazoDoFeed, "feed", ct).ConfigureAwait(false);
        if (bytes is null)
        {
            return new ResultadoDaBusca(DesfechoDaBusca.Falhou, null, null);
        }

        var itens = AppcastDoWindows.Ler(Texto(bytes), _feed);
        var (desfecho, item) = AppcastDoWindows.Escolher(itens, Atual, _sistema);
        switch (desfecho)
        {
            case DesfechoDaBusca.VersaoNova:
                Diagnostico.Escrever($"atualização: o feed oferece a {item!.Versao} (esta é a {Atual})");
                // NovidadesAsync já engole falha de rede e devolve vazio: estar offline não pode
                // roubar a oferta da versão nova, só falta o aviso.
                var novidades = await NovidadesAsync(item.Versao, ct).ConfigureAwait(false);
                return new ResultadoDaBusca(desfecho, item, novidades);
            case DesfechoDaBusca.SistemaAntigo:
                Diagnostico.Escrever($"atualização: a {item!.Versao} pede o Windows {item.SistemaMinimo}, e este é o {_sistema}");
                return new ResultadoDaBusca(desfecho, item, null);
            case DesfechoDaBusca.EstaAtualizado:
                Diagnostico.Escrever($"atualização: a {Atual} é a mais nova ({itens.Count} itens no feed)");
                return new ResultadoDaBusca(desfecho, null, null);
            default:
                return new ResultadoDaBusca(desfecho, null, null);
        }
    }

    /// <summary>
    /// Baixa o instalador da oferta, confere e o deixa pronto para rodar. O <paramref name="progresso"/>
    /// reporta 0..1 para a barra; o <paramref name="ct"/> para na hora, e nada pela metade fica
    /// no cache.
    /// </summary>
    public async Task<ResultadoDoDownload> BaixarAsync(
        ItemDoAppcast item,
        IProgress<double>? progresso = null,
        CancellationToken ct = default)
    {
        var recusa = Recusa(item);
        if (recusa is not null)
        {
            Diagnostico.Escrever($"atualização: a {item.Versao} recusada antes de baixar: {recusa}");
            return new ResultadoDoDownload(DesfechoDoDownload.Recusado, null);
        }

        var final = CaminhoDoInstalador(item.Versao);
        // The .parcial suffix keeps the unverified file under a name Limpar sweeps and
        // CaminhoDoInstalador never returns.
        var parcial = final + ".parcial";

        try
        {
            Directory.CreateDirectory(_pasta);
            // This removes every .exe and .parcial already in the folder, earlier versions
            // included, before the new download starts.
            Limpar();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diagnostico.Escrever($"atualização: sem a pasta {_pasta}: {ex.Message}");
            return new ResultadoDoDownload(DesfechoDoDownload.FalhaNoDisco, null);
        }

        // Linked, so either the caller or the 30-min deadline cancels. The catches tell the two
        // apart by checking ct itself.
        using var prazo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        prazo.CancelAfter(PrazoDoArquivo);

        DesfechoDoDownload desfecho;
        try
        {
            desfecho = await GravarAsync(item, parcial, progresso, prazo.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Apagar(parcial); // o nosso cancelamento: nada pela metade, e a cancelada sobe
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            // O prazo do arquivo venceu ou a rede caiu.
            var motivo = ex is OperationCanceledException ? $"sem terminar em {PrazoDoArquivo.TotalMinutes:0} min" : ex.Message;
            Diagnostico.Escrever($"atualização: o download da {item.Versao} falhou ({motivo})");
            Apagar(parcial);
            return new ResultadoDoDownload(DesfechoDoDownload.FalhaDeRede, null);
        }

        // Recusado and TamanhoErrado from GravarAsync arrive here, along with FalhaDeRede and
        // FalhaNoDisco. All of them drop the partial file.
        if (desfecho is not DesfechoDoDownload.Conferido)
        {
            Apagar(parcial);
            return new ResultadoDoDownload(desfecho, null);
        }

        // Antes da conferência checa quem cancelou. Depois, assinatura errada ou versão de
        // dentro do instalador diferente do anúncio: cada parada apaga o que baixou e devolve
        // seu desfecho próprio.
        DesistiuSe(ct, parcial);
        try
        {
            if (!AssinaturaDaAtualizacao.ConfereArquivo(parcial, item.Assinatura, _chave))
            {
                Diagnostico.Escrever($"atualização: a assinatura da {item.Versao} NÃO confere com a chave do app; apagado");
                Apagar(parcial);
                return new ResultadoDoDownload(DesfechoDoDownload.AssinaturaInvalida, null);
            }

            // O instalador tem que mostrar a mesma versão que o feed anunciou.
            var daSetup = VersaoDoInstalador.Ler(parcial);
            // The check needs an exact match. A three-part and a four-part System.Version never
            // compare equal, so both sides are put in comparable form first. A Setup with no
            // version is refused.
            if (daSetup is null || Comparavel(item.Versao) != AppcastDoWindows.Normalizar(daSetup))
            {
                Diagnostico.Escrever($"atualização: o feed diz {item.Versao}, mas o Setup diz ser a {(daSetup is not null ? daSetup.ToString() : "(sem versão)")}; apagado");
                Apagar(parcial);
                return new ResultadoDoDownload(DesfechoDoDownload.VersaoDiferente, null);
            }

            DesistiuSe(ct, parcial);
            // The rename happens only after every check, so the final name only ever holds a
            // verified installer. Overwrite replaces a copy of the same version.
            File.Move(parcial, final, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diagnostico.Escrever($"atualização: não conferiu ou não renomeou {parcial}: {ex.Message}");
            Apagar(parcial);
            return new ResultadoDoDownload(DesfechoDoDownload.FalhaNoDisco, null);
        }

        Diagnostico.Escrever($"atualização: a {item.Versao} baixada e conferida ({item.Tamanho} bytes, assinatura Ed25519 e versão do Setup ok)");
        return new ResultadoDoDownload(DesfechoDoDownload.Conferido, final);
    }

    // ------- requisitos do appcast, antes do byte -------

    /// <summary>
    /// A última guarda antes do download: versão que não é mais nova, sistema antigo, endereço
    /// fora do esperado, tamanho absurdo ou sem assinatura. O que não passa não baixa, nem abre
    /// conexão.
    /// </summary>
    public string? Recusa(ItemDoAppcast item)
    {
        if (!_versaoLegivel)
        {
            return $"a versão do build ({_versaoDoBuild}) não é x.y.z";
        }

        // The same version is refused as well; only a strictly newer one downloads.
        if (item.Versao <= Atual)
        {
            return $"a {item.Versao} não é mais nova que a {Atual} instalada";
        }

        if (AppcastDoWindows.Normalizar(item.SistemaMinimo) > AppcastDoWindows.Normalizar(_sistema))
        {
            return $"pede o Windows {item.SistemaMinimo}, e este é o {_sistema}";
        }

        if (!AppcastDoWindows.EnderecoAceito(item.Endereco, _feed) ||
            !item.Endereco.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return $"endereço fora de https://{_feed.Host}/ ou que não é .exe ({item.Endereco})";
        }

        // The limit is 256 MiB, or 268,435,456 bytes. Zero and negative sizes are refused too,
        // which also guards the progress division.
        if (item.Tamanho <= 0 || item.Tamanho > AppcastDoWindows.TetoDoArquivo)
        {
            return $"tamanho fora do teto ({item.Tamanho})";
        }

        if (!AssinaturaDaAtualizacao.TemFormatoDeAssinatura(item.Assinatura))
        {
            return "sem assinatura Ed25519";
        }

        return null;
    }

    /// <summary>
    /// Apaga os restos de instalador e os <c>.parcial</c> da pasta de atualização. Best-effort:
    /// o que não apagar sai depois.
    /// </summary>
    public void Limpar()
    {
        if (!Directory.Exists(_pasta))
        {
            return;
        }

        foreach (var arquivo in Directory.EnumerateFiles(_pasta))
        {
            // The match is on extension only, so any .exe placed in this folder is deleted too.
            if (arquivo.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || arquivo.EndsWith(".parcial", StringComparison.OrdinalIgnoreCase))
            {
                Apagar(arquivo);
            }
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// A fábrica do arquivo em disco: sem buffer e assíncrona. Um teste troca por um stream que
    /// corta no meio do caminho.
    /// </summary>
    internal Func<string, Stream> AbrirParcial { get; init; } = AbrirSemBuffer;

    /// <summary>
    /// bufferSize 0 turns off FileStream's own buffer. FileShare.None keeps other openers out while
    /// writing.
    /// </summary>
    private static FileStream AbrirSemBuffer(string caminho) =>
        new(caminho, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 0,
            FileOptions.Asynchronous);

    /// <summary>O que escreve o instalador: contra o tamanho anunciado e sem passar do teto.</summary>
    private async Task<DesfechoDoDownload> GravarAsync(
        ItemDoAppcast item,
        string parcial,
        IProgress<double>? progresso,
        CancellationToken ct)
    {
        using var resposta = await _http.GetAsync(item.Endereco, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resposta.IsSuccessStatusCode)
        {
            Diagnostico.Escrever($"atualização: {item.Endereco} respondeu {(int)resposta.StatusCode}");
            return DesfechoDoDownload.FalhaDeRede;
        }

        // After redirects, RequestMessage.RequestUri holds the address that actually answered. A
        // redirect to another host is caught here, after the headers arrive but before any body
        // byte is written.
        var devolvido = resposta.RequestMessage?.RequestUri ?? item.Endereco;
        if (!AppcastDoWindows.EnderecoAceito(devolvido, _feed))
        {
            Diagnostico.Escrever($"atualização: o instalador veio de {devolvido}, fora de https://{_feed.Host}/; recusado");
            return DesfechoDoDownload.Recusado;
        }

        // Quando o servidor anuncia o tamanho, ele tem que bater com o feed.
        var anunciado = resposta.Content.Headers.ContentLength;
        // ContentLength is null on chunked responses. Then only the streamed count decides, here
        // and after the loop.
        if (anunciado is { } b && b != item.Tamanho)
        {
            Diagnostico.Escrever($"atualização: o servidor anuncia {b} bytes, o feed diz {item.Tamanho}");
            return DesfechoDoDownload.TamanhoErrado;
        }

        await using var origem = await resposta.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        Stream destino;
        try
        {
            destino = AbrirParcial(parcial);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diagnostico.Escrever($"atualização: não abriu {parcial} para gravar: {ex.Message}");
            return DesfechoDoDownload.FalhaNoDisco;
        }

        // The stream is disposed when GravarAsync returns, before BaixarAsync reads the file for
        // the signature. While open it holds FileShare.None, which would block that read.
        await using (destino.ConfigureAwait(false))
        {
            var buffer = new byte[81920];
            long lido = 0;
            int ultimoReportado = -1;
            while (true)
            {
                var n = await origem.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (n <= 0)
                {
                    break;
                }

                lido += n;
                // Bytes are counted before writing, so a chunk that would pass the signed size
                // never reaches disk.
                if (lido > item.Tamanho)
                {
                    // Nunca chegam mais que o assinado.
                    Diagnostico.Escrever($"atualização: chegaram mais de {item.Tamanho} bytes; cortado");
                    return DesfechoDoDownload.TamanhoErrado;
                }

                try
                {
                    await destino.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // lido - n is what was already on disk before the chunk that failed.
                    Diagnostico.Escrever($"atualização: não gravou {Path.GetFileName(parcial)} depois de {lido - n} bytes: {ex.Message}");
                    return DesfechoDoDownload.FalhaNoDisco;
                }

                // Integer percent throttles progress to one report per whole step, at most 101.
                // Example: Tamanho 10,000,000 and lido 81,920 gives 0, so nothing new is sent.
                // Recusa keeps Tamanho between 1 and 256 MiB, so this never divides by zero, and
                // lido*100 stays far from overflow.
                var percentual = (int)(lido * 100 / item.Tamanho);
                if (percentual != ultimoReportado)
                {
                    ultimoReportado = percentual;
                    progresso?.Report(lido / (double)item.Tamanho);
                }
            }

            // A body that ends early, with no error, lands here.
            if (lido != item.Tamanho)
            {
                Diagnostico.Escrever($"atualização: chegaram {lido} de {item.Tamanho} bytes");
                return DesfechoDoDownload.TamanhoErrado;
            }

            try
            {
                // Flushing inside its own try reports a late disk error as FalhaNoDisco, not
                // FalhaDeRede.
                await destino.FlushAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Diagnostico.Escrever($"atualização: não terminou de gravar {Path.GetFileName(parcial)}: {ex.Message}");
                return DesfechoDoDownload.FalhaNoDisco;
            }

            return DesfechoDoDownload.Conferido;
        }
    }

    /// <summary>
    /// A versão de marketing como <see cref="Version"/>, casável com a que o Setup mostra (ver
    /// <see cref="VersaoDoInstalador"/>).
    /// </summary>
    private static Version Comparavel(VersaoDeMarketing v) => new(v.Maior, v.Menor, v.Correcao);

    /// <summary>Entre os passos cheios: se quem pediu desistiu, o arquivo some e a cancelada sobe.</summary>
    private static void DesistiuSe(CancellationToken ct, string parcial)
    {
        if (!ct.IsCancellationRequested)
        {
            return;
        }

        Diagnostico.Escrever("atualização: quem pediu desistiu antes de terminar a conferência; apagado");
        Apagar(parcial);
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// As novidades de uma versão nova: baixa o arquivo-de-novidades do app e devolve os blocos
    /// que cabem entre a instalada (<see cref="Atual"/>) e a oferecida. Qualquer falha de rede
    /// vira lista vazia: a versão nova sai do mesmo jeito, só sem os detalhes.
    /// </summary>
    private async Task<IReadOnlyList<NovidadeDaVersao>> NovidadesAsync(VersaoDeMarketing nova, CancellationToken ct)
    {
        var bytes = await BaixarPequenoAsync(_novidades, NovidadesDaVersao.PrazoPadrao, "novidades", ct).ConfigureAwait(false);
        if (bytes is null)
        {
            return Array.Empty<NovidadeDaVersao>(); // falha de rede já logada: a versão nova sai mesmo assim
        }

        var todas = ArquivoDeNovidades.Ler(Texto(bytes), "windows");
        var escolhidas = NovidadesDaVersao.Escolher(todas, nova, Atual);
        if (escolhidas.Count == 0)
        {
            Diagnostico.Escrever($"atualização: o site ainda não tem as novidades da {nova}");
        }

        return escolhidas;
    }

    /// <summary>
    /// Baixa um arquivo pequeno por inteiro (feed, arquivo-de-novidades) e devolve os bytes, ou
    /// null em falha de rede (já logada). Teto explícito: arquivo que passa disso não é o que a
    /// gente quis.
    /// </summary>
    private async Task<byte[]?> BaixarPequenoAsync(Uri endereco, TimeSpan tempo, string oque, CancellationToken ct)
    {
        const int Teto = 16 * 1024 * 1024; // arquivos pequenos: mais que 16 MB é lixo
        using var prazo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        prazo.CancelAfter(tempo);
        try
        {
            using var resposta = await _http.GetAsync(endereco, HttpCompletionOption.ResponseHeadersRead, prazo.Token).ConfigureAwait(false);
            if (!resposta.IsSuccessStatusCode)
            {
                Diagnostico.Escrever($"atualização: {oque} em {endereco} respondeu {(int)resposta.StatusCode}");
                return null;
            }

            var anunciado = resposta.Content.Headers.ContentLength;
            // A missing Content-Length doesn't match this pattern. The running check in the loop
            // enforces the limit instead.
            if (anunciado is > Teto)
            {
                Diagnostico.Escrever($"atualização: {oque} de {anunciado} bytes; maior que {Teto}");
                return null;
            }

            await using var fluxo = await resposta.Content.ReadAsStreamAsync(prazo.Token).ConfigureAwait(false);
            using var memoria = new MemoryStream();
            var buffer = new byte[1 << 15];
            while (true)
            {
                int n;
                try
                {
                    n = await fluxo.ReadAsync(buffer, prazo.Token).ConfigureAwait(false);
                }
                catch (IOException ex)
                {
                    // A leitura morreu no meio: desta vez fica sem o arquivo, e a próxima
                    // rodada tenta de novo.
                    Diagnostico.Escrever($"atualização: {oque} — rede suspendeu o pacote ({ex.Message}); desta vez fica sem ele");
                    return null;
                }

                if (n <= 0)
                {
                    break;
                }
                memoria.Write(buffer, 0, n);
                // Checked after each write, so at most one 32 KiB buffer passes the limit before
                // stopping.
                if (memoria.Length > Teto)
                {
                    Diagnostico.Escrever($"atualização: {oque} cresceu além de {Teto} bytes; desistido");
                    return null;
                }
            }

            return memoria.ToArray();
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            var motivo = ex is OperationCanceledException ? $"sem terminar em {tempo.TotalSeconds:0} s" : ex.Message;
            Diagnostico.Escrever($"atualização: {oque}: {motivo}");
            return null;
        }
    }

    /// <summary>UTF-8, com ou sem BOM.</summary>
    private static string Texto(byte[] bytes) => Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');

    /// <summary>Best-effort: se não conseguir apagar, a próxima limpeza pega.</summary>
    private static void Apagar(string arquivo)
    {
        try
        {
            File.Delete(arquivo);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diagnostico.Escrever($"atualização: não apagou {Path.GetFileName(arquivo)} ({ex.Message}); fica para a próxima");
        }
    }
}
