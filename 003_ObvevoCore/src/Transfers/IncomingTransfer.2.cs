using System.Diagnostics;
using System.Security.Cryptography;
using Obvevo.Core.Protocol;

namespace Obvevo.Core.Transfers;

/// <summary>
/// Escreve o que chega de uma transferência em lote, do lado do que recebe.
///
/// Nada aqui sabe de TCP nem de quem chama por onde: é um grupo de arquivos que aceita chunks
/// nas posições que os cabeçalhos disserem, em qualquer ordem, e que responde com um recibo por
/// arquivo quando acabar. Por isso o cliente pode chamar em paralelo e o servidor também — cada
/// chamada traz o índice do arquivo, não depende da que veio antes.
/// </summary>
public sealed class IncomingTransfer : IDisposable
{
    /// <summary>
    /// Tempo máximo para terminar de tratar um arquivo quando o que atrapalha é passageiro: o
    /// antivírus ainda examinando, o indexador do Windows tocando o mesmo arquivo.
    ///
    /// O relógio só conta enquanto a tentativa ainda falha: assim que passa, o arquivo sai na hora.
    /// As esperas dobram (50, 100, 200, 400, 800, 1600, 2000 ms) até este limite.
    /// </summary>
    public static readonly TimeSpan DefaultEndPatience = TimeSpan.FromSeconds(20);

    /// <summary>Limite de insistência no fechamento de cada arquivo; começa em <see cref="DefaultEndPatience"/>.</summary>
    public TimeSpan EndPatience { get; set; } = DefaultEndPatience;

    /// <summary>
    /// Quanto esperar pela limpeza de um parcial que ficou preso. Roda em segundo plano, fora do
    /// caminho do recibo: o que o pedido espera é o veredito do hash, não a arrumação da pasta.
    /// </summary>
    internal TimeSpan PacienciaDaLimpeza { get; set; } = TimeSpan.FromMinutes(2);

    public IncomingTransfer(TransferOffer oferta, string destino)
    {
        Offer = oferta;
        _destino = destino;
        _arquivos = oferta.Files.ToArray();
        _abertos = new FileStream?[_arquivos.Length];
        _temporarios = new string[_arquivos.Length];
        _recebidos = new long[_arquivos.Length];
        _faixas = _arquivos.Select(_ => new List<(long Ini, long Fim)>()).ToArray();
    }

    /// <summary>O que o outro lado ofereceu — sem aceite, pergunta, nem ator nenhum: isso é de quem chama.</summary>
    public TransferOffer Offer { get; }

    public Action<string>? Log { get; set; }

    /// <summary>
    /// Avisado com o caminho do parcial assim que o arquivo é fechado, antes da conferência do hash
    /// e do nome definitivo. Interno: só quem monta os dois lados precisa disto.
    /// </summary>
    internal Action<string>? AoFecharParcial { get; set; }

    /// <summary>Bytes gravados até agora no total.</summary>
    public long BytesReceived
    {
        // The sum covers every file of the offer, closed or still open; each entry only grows, by
        // the length of each accepted chunk.
        get { lock (_trava) return _recebidos.Sum(); }
    }

    /// <summary>
    /// Bytes já recebidos de um arquivo. Devolve -1 para um índice fora da oferta.
    /// </summary>
    public long Recebidos(int indice)
    {
        lock (_trava)
            return indice >= 0 && indice < _recebidos.Length ? _recebidos[indice] : -1;
    }

    /// <summary>
    /// A copy taken under the lock, so callers can enumerate it while other threads keep adding
    /// receipts.
    /// </summary>
    public IReadOnlyList<FileReceipt> Receipts { get { lock (_trava) return [.. _recibos]; } }

    private readonly List<FileReceipt> _recibos = [];   // em ordem de chegada, não de arquivo
    private readonly HashSet<int> _fechados = [];       // arquivos cujo cabeçalho já chegou
    private readonly Dictionary<int, string> _nomesFinais = [];
    // O fim de um arquivo pode chegar antes de os bytes todos: os lados mandam em paralelo, e o
    // cabeçalho de fim viaja na frente do chunk que fecha o arquivo. Quando isso acontece, o fim
    // espera o último chunk em vez de fechar o arquivo pela metade.
    private readonly Dictionary<int, string?> _fimPendente = [];
    /// <summary>
    /// Avisa que dos N arquivos da oferta já chegou o recibo de todos.
    ///
    /// Só devolve os recibos na primeira chamada que fecha o grupo, e só:
    ///   - quando todos os arquivos da oferta têm recibo (ok ou não) — um que ficou para trás
    ///     segura a entrega, para não prometer "recebidos N de M" e entregar menos;
    ///   - quando a transferência não foi abortada.
    /// </summary>
    public IReadOnlyList<FileReceipt>? TakeFinalReceipts()
    {
        lock (_trava)
        {
            // Fewer receipts than files means some file has not finished; a second call after
            // delivery also gets null, so the group is handed out exactly once.
            if (_abortada || _entregue || _recibos.Count < _arquivos.Length)
                return null;

            _entregue = true;
            return [.. _recibos];
        }
    }

    private bool _entregue;

    /// <summary>
    /// Grava um chunk de um arquivo da oferta.
    ///
    /// TransferException se a transferência foi encerrada, se o índice não está na oferta, se o
    /// chunk escreveria além do tamanho declarado ou se vem depois do fim do seu arquivo.
    ///
    /// O fim do arquivo (<see cref="Complete"/>) pode chegar antes dos bytes quando os lados
    /// mandam em paralelo; aí é aqui que o arquivo fecha, assim que o último chunk aparece, e o
    /// recibo é devolvido.
    /// </summary>
    public FileReceipt? Write(BulkChunk chunk)
    {
        Fechamento? fim;

        lock (_trava)
        {
            if (_abortada)
                throw new TransferException("a transferência já foi encerrada");

            if (chunk.FileIndex < 0 || chunk.FileIndex >= _arquivos.Length)
                throw new TransferException(
                    $"índice {chunk.FileIndex} fora da oferta de {_arquivos.Length} arquivos");

            var f = _arquivos[chunk.FileIndex];
            // Checked before any file is opened, so a chunk past the declared size never creates a
            // partial on disk. Example: Size 1000, Offset 900 and 200 bytes gives 1100, rejected.
            if (chunk.Offset + chunk.Bytes.Length > f.Size)
                throw new TransferException(
                    $"chunk em {chunk.Offset}+{chunk.Bytes.Length} passa dos {f.Size} bytes " +
                    $"oferecidos para {f.Name}");

            // Once closed, the stream has been disposed and the partial may already be renamed; a
            // late chunk must not reopen it.
            if (_fechados.Contains(chunk.FileIndex))
                throw new TransferException($"chunk de {f.Name} depois do fim do arquivo");

            // The file is opened lazily on its first chunk, so files that never get data have no
            // partial until their end arrives.
            var fluxo = _abertos[chunk.FileIndex] ?? (_abertos[chunk.FileIndex] = Abrir(chunk.FileIndex));
            // Chunks arrive in any order, so each one seeks to its own offset instead of
            // appending.
            fluxo.Seek(chunk.Offset, SeekOrigin.Begin);
            fluxo.Write(chunk.Bytes);
            // This counts distinct positions, not bytes written: a chunk sent twice for the same
            // range is counted once and cannot make the file look complete early.
            _recebidos[chunk.FileIndex] += NovosBytes(_faixas[chunk.FileIndex],
                chunk.Offset, chunk.Offset + chunk.Bytes.Length);

            fim = TalvezFechar(chunk.FileIndex);
        }

        // The hash check and rename run outside the lock, so a file held by a scanner does not
        // block chunks for other files.
        return fim is null ? null : Finalizar(fim);
    }

    private static long NovosBytes(List<(long Ini, long Fim)> faixas, long ini, long fim)
    {
        long novos = fim - ini, a = ini, b = fim;
        for (int i = faixas.Count - 1; i >= 0; i--)
        {
            var (fi, ff) = faixas[i];
            if (ff < a || fi > b)
                continue;
            novos -= Math.Max(0, Math.Min(ff, fim) - Math.Max(fi, ini));
            a = Math.Min(a, fi);
            b = Math.Max(b, ff);
            faixas.RemoveAt(i);
        }
        faixas.Add((a, b));
        return novos;
    }

    private FileStream Abrir(int indice)
    {
        Directory.CreateDirectory(_destino);
        // Names already picked for other indexes in this offer count as taken, so two files with
        // the same name never get the same final name.
        var nome = Transfer.ResolveNameCollision(
            Transfer.SanitizeFilename(_arquivos[indice].Name),
            n => File.Exists(Path.Combine(_destino, n)) || _nomesFinais.ContainsValue(n));

        // The final name is reserved here, at open time, even though the file only takes it after
        // the hash check.
        _nomesFinais[indice] = nome;
        // O ponto na frente e o GUID mantêm o nome distinto de qualquer arquivo do destino; a
        // limpeza acha o parcial pelo ".parcial" do fim.
        _temporarios[indice] = Path.Combine(_destino, $".{nome}.{Guid.NewGuid():N}.parcial");
        return new FileStream(_temporarios[indice], FileMode.Create, FileAccess.Write, FileShare.None);
    }

    /// <summary>
    /// Fecha o arquivo a partir do cabeçalho de fim: grava sob o nome definitivo e confere o
    /// hash.
    ///
    /// O fim pode chegar antes dos bytes (os lados mandam em paralelo, e o cabeçalho viaja na
    /// frente do chunk que fecha o arquivo) — nesse caso devolve null e o recibo sai no
    /// <see cref="Write"/> que trouxer o último chunk, com o mesmo hash. Um fim repetido também
    /// devolve null.
    ///
    /// Não marca o recibo como entregue: o grupo de recibos só sai junto, em
    /// <see cref="TakeFinalReceipts"/>.
    ///
    /// TransferException se a transferência foi encerrada ou o arquivo não pertence à oferta.
    /// </summary>
    public FileReceipt? Complete(int indice, string? sha256Base64Url)
    {
        Fechamento? fim;

        lock (_trava)
        {
            if (_abortada)
                throw new TransferException("a transferência já foi encerrada");

            if (indice < 0 || indice >= _arquivos.Length)
                throw new TransferException($"arquivo {indice} não está na oferta");

            if (_fechados.Contains(indice))
                return null;                       // fim repetido

            // A later end for the same index, before closing, replaces the expected hash.
            _fimPendente[indice] = sha256Base64Url;

            fim = TalvezFechar(indice);
        }

        return fim is null ? null : Finalizar(fim);
    }

    /// <summary>
    /// Se o fim já chegou e os bytes estão todos, fecha o fluxo do arquivo e devolve o que
    /// <see cref="Finalizar"/> precisa. Chamado sob a trava; a conferência e o nome definitivo
    /// rodam depois, fora dela.
    /// </summary>
    private Fechamento? TalvezFechar(int indice)
    {
        if (!_fimPendente.TryGetValue(indice, out var shaEsperado))
            return null;

        // With a declared Size of 0 this passes at once, so an empty file closes on its end header
        // alone.
        if (_recebidos[indice] < _arquivos[indice].Size)
            return null;                           // o resto do arquivo ainda vem

        // Removing the pending end and marking it closed in the same locked step means only one
        // caller ever gets the Fechamento for a file.
        _fimPendente.Remove(indice);
        _fechados.Add(indice);

        // arquivo que não recebeu chunk nenhum: abre agora, para existir no disco sob um nome
        if (!_nomesFinais.TryGetValue(indice, out var nomeFinal))
        {
            _abertos[indice] = Abrir(indice);
            nomeFinal = _nomesFinais[indice];
        }

        var fluxo = _abertos[indice]!;
        _abertos[indice] = null;

        // O hash é da cópia em disco, então o fluxo tem de ser descarregado e fechado antes.
        if (fluxo is not null)
        {
            // Flushing to disk first means a disk-full or write error shows up here, as a disk
            // failure, rather than later as a hash mismatch.
            try { fluxo.Flush(flushToDisk: true); }
            catch (IOException e)
            {
                throw new FileEndException(
                    $"não foi possível gravar {nomeFinal} até o fim: {e.Message}",
                    FileEndFailure.Disk, e);
            }
            finally
            {
                // a descarga já foi feita: um erro no fechamento não muda o que está no disco
                try { fluxo.Dispose(); } catch (IOException) { }
            }
        }

        return new Fechamento(indice, _temporarios[indice]!, nomeFinal, shaEsperado, _recebidos[indice]);
    }

    /// <summary>
    /// Confere o hash e tira o <c>.parcial</c> do nome, com tenacidade, e guarda o recibo — fora
    /// da trava, para que o antivírus segurando um arquivo não faça os chunks dos outros esperarem.
    ///
    /// Falhas passageiras são repetidas até <see cref="EndPatience"/>. A falha definitiva carrega
    /// de quem é o erro (<see cref="ArquivoPreso.Classificar"/>) e há quanto tempo se insistia.
    /// </summary>
    private FileReceipt Finalizar(Fechamento fim)
    {
        // Called before the hash check, while the file still has its temporary name.
        AoFecharParcial?.Invoke(fim.Temporario);

        // One patience clock covers both the hash step and the rename, and it runs only during the
        // waits after a failure.
        var relogio = Stopwatch.StartNew();
        var preso = new Stopwatch();
        var nome = fim.Final;

        try
        {
            var resultado = Insistir("conferir o hash", fim, preso,
                () => Conferir(fim.Temporario, fim.Sha));

            // A wrong hash is a verdict, not a failure: it goes into the receipts like any other
            // file and is not thrown.
            if (resultado == FileOutcome.ChecksumMismatch)
            {
                // O arquivo corrompido não fica na pasta; o recibo sai sem caminho.
                ApagarOuAgendar(fim.Temporario);
                var corrompido = new FileReceipt(fim.Indice, fim.Final, string.Empty, fim.Bytes,
                    FileOutcome.ChecksumMismatch);
                lock (_trava)
                    _recibos.Add(corrompido);
                return corrompido;
            }

            nome = Insistir("dar o nome definitivo", fim, preso, () => Mover(fim));

            var destino = Path.Combine(_destino, nome);
            // The size is read back from disk after the move, so the receipt reports what is
            // really in the destination.
            var recibo = new FileReceipt(fim.Indice, nome, destino, new FileInfo(destino).Length, resultado);
            lock (_trava)
                _recibos.Add(recibo);

            // Only slow closes are logged, so quick files leave no noise.
            if (relogio.Elapsed > TimeSpan.FromSeconds(2))
                Log?.Invoke($"  {nome}: o fim levou {relogio.ElapsedMilliseconds} ms");

            return recibo;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Any failure reaching here is either not transient or ran out of patience; it is
            // classified so the caller can tell an antivirus block from a lock or a missing file.
            var cartao = ArquivoPreso.Classificar(e);
            var parado = $"{relogio.Elapsed.TotalSeconds:0.0} s";

            // A mensagem diz o que travou o arquivo e por quanto tempo se insistiu
            var da = cartao switch
            {
                FileEndFailure.Antivirus => $"o antivírus bloqueou {nome}: {e.Message}",
                FileEndFailure.Locked    => $"{nome} ficou preso por outro programa por {parado}: " +
                                            $"{e.GetType().Name} 0x{e.HResult:X8}: {e.Message}",
                FileEndFailure.Missing   => $"{nome} sumiu da pasta antes do fim: " +
                                            $"{e.GetType().Name} 0x{e.HResult:X8}: {e.Message}",
                _                        => $"não foi possível terminar {nome} em {parado}: " +
                                            $"{e.GetType().Name} 0x{e.HResult:X8}: {e.Message}",
            };

            throw new FileEndException(da, cartao, e);
        }
    }

    /// <summary>Insiste numa operação do fechamento até ela passar ou estourar <see cref="EndPatience"/>.</summary>
    private T Insistir<T>(string passo, Fechamento fim, Stopwatch relogio, Func<T> operacao)
    {
        var espera = TimeSpan.FromMilliseconds(50);
        int tentativas = 0;

        while (true)
        {
            // Checked before every attempt, so an Abort during a long wait ends the retries at the
            // next wake.
            if (Volatile.Read(ref _abortada))
                throw new TransferException(
                    $"{Path.GetFileName(fim.Temporario)}: a transferência foi encerrada antes de {passo}");

            try
            {
                return operacao();
            }
            catch (Exception e) when (
                ArquivoPreso.Passageiro(e) &&
                !Volatile.Read(ref _abortada) && relogio.Elapsed < EndPatience)
            {
                var restante = EndPatience - relogio.Elapsed;
                // The last sleep is cut to the time left, so retrying never runs much past
                // EndPatience.
                var dormir = espera < restante ? espera : restante;

                tentativas++;
                Log?.Invoke(
                    $"  {Path.GetFileName(fim.Temporario)}: {passo} falhou " +
                    $"({e.GetType().Name} 0x{e.HResult:X8}: {e.Message}); " +
                    $"tentativa {tentativas + 1} em {dormir.TotalMilliseconds:0} ms");

                if (dormir > TimeSpan.Zero)
                {
                    relogio.Start();
                    Thread.Sleep(dormir);
                    relogio.Stop();
                }

                // Waits double and stop at 2 s: 50, 100, 200, 400, 800, 1600, then 2000 ms each
                // time.
                espera = TimeSpan.FromTicks(Math.Min(espera.Ticks * 2, TimeSpan.FromSeconds(2).Ticks));
            }
        }
    }

    /// Dá o nome definitivo sob a trava.
    ///
    /// Se o nome sorteado já foi tomado no destino, sorteia outro, para o recibo ser fiel ao que
    /// ficou no disco.
    private string Mover(Fechamento fim)
    {
        using var _ = _trava.EnterScope();
        if (_abortada)
            throw new TransferException(
                $"{Path.GetFileName(fim.Temporario)}: a transferência foi encerrada antes do nome definitivo");

        // O nome sorteado para este índice vale só enquanto ninguém o tomou, e dois índices nunca
        // recebem o mesmo nome definitivo
        string nomeFinal = _nomesFinais[fim.Indice];
        string definitivo = Path.Combine(_destino, nomeFinal);
        // Something else may have created a file with this name after the partial was opened; the
        // name is picked again rather than overwriting it.
        if (File.Exists(definitivo))
        {
            nomeFinal = Transfer.ResolveNameCollision(
                Transfer.SanitizeFilename(_arquivos[fim.Indice].Name),
                n => File.Exists(Path.Combine(_destino, n)) || _nomesFinais.ContainsValue(n));
            _nomesFinais[fim.Indice] = nomeFinal;
            definitivo = Path.Combine(_destino, nomeFinal);
        }

        // With overwrite false, a name taken between the check and the move fails with an
        // IOException, which goes back through the retry loop.
        File.Move(fim.Temporario, definitivo, overwrite: false);
        return nomeFinal;
    }

    private static FileOutcome Conferir(string caminho, string? esperadoBase64Url)
    {
        // With no expected hash there is nothing to compare; the file is accepted under its own
        // outcome instead of being treated as a mismatch.
        if (string.IsNullOrEmpty(esperadoBase64Url))
            return FileOutcome.SemHash;

        using var fluxo = File.OpenRead(caminho);
        // The same base64url form as the sender uses: '+' becomes '-', '/' becomes '_', and '='
        // padding is dropped.
        var obtido = Convert.ToBase64String(SHA256.HashData(fluxo)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        return obtido == esperadoBase64Url ? FileOutcome.Ok : FileOutcome.ChecksumMismatch;
    }

    /// <summary>
    /// Cancela a transferência: tranca o receptor e apaga os parciais.
    ///
    /// Depois do abort, qualquer chunk que chegar esbarra em TransferException e é descartado sem
    /// abrir arquivo.
    ///
    /// A trava segura só o instante de fechar os fluxos e recolher os caminhos; apagar os arquivos
    /// acontece fora dela.
    /// </summary>
    public void Abort()
    {
        var temporarios = new List<string>();

        using (_trava.EnterScope())
        {
            // The flag is written under the lock and read with Volatile outside it by Insistir, so
            // retries running in Finalizar see the abort.
            Volatile.Write(ref _abortada, true);

            for (int i = 0; i < _abertos.Length; i++)
            {
                // A close error on one stream must not stop the others from closing or keep their
                // partials from being collected.
                try { _abertos[i]?.Dispose(); } catch (IOException) { }
                _abertos[i] = null;

                // Only files that were opened have a path, so files that never got a chunk leave
                // nothing to delete.
                if (!string.IsNullOrEmpty(_temporarios[i]))
                    temporarios.Add(_temporarios[i]!);
            }
        }

        foreach (var temporario in temporarios)
            ApagarOuAgendar(temporario);
    }

    /// <summary>
    /// Apaga um parcial, com tenacidade: se estiver preso, tenta de novo em segundo plano, com
    /// esperas que dobram até 5 s, por até <see cref="PacienciaDaLimpeza"/>. Se o limite estourar,
    /// o aviso diz onde o arquivo ficou.
    /// </summary>
    private void ApagarOuAgendar(string caminho)
    {
        if (TentarApagar(caminho, out var erro))
            return;

        var nome = Path.GetFileName(caminho);
        // The patience and the logger are copied now, so the background task is not affected by
        // later changes to these properties.
        var prazo = PacienciaDaLimpeza;
        var log = Log;
        log?.Invoke($"  {nome} ainda preso ({erro}); apagando em segundo plano");

        _ = Task.Run(async () =>
        {
            var relogio = Stopwatch.StartNew();
            var espera = TimeSpan.FromMilliseconds(250);

            while (relogio.Elapsed < prazo)
            {
                // It waits before each try, since the first attempt just failed. Waits go 250,
                // 500, 1000, 2000, 4000, then 5000 ms.
                await Task.Delay(espera);

                if (TentarApagar(caminho, out erro))
                {
                    log?.Invoke($"  {nome} apagado depois de {relogio.Elapsed.TotalSeconds:0.0} s");
                    return;
                }

                espera = TimeSpan.FromTicks(Math.Min(espera.Ticks * 2, TimeSpan.FromSeconds(5).Ticks));
            }

            log?.Invoke($"  {nome} NÃO pôde ser apagado ({erro}): ficou em {caminho}");
        });
    }

    private static bool TentarApagar(string caminho, out string? erro)
    {
        erro = null;
        try
        {
            File.Delete(caminho);
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            // A missing folder means there is nothing left to delete, which counts as success.
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            erro = $"{e.GetType().Name} 0x{e.HResult:X8}: {e.Message}";
            return false;
        }
    }

    /// <summary>
    /// Disposing always aborts; TakeFinalReceipts returns null after this, even if every file had
    /// finished.
    /// </summary>
    public void Dispose() => Abort();

    private readonly string _destino;
    private readonly OfferedFile[] _arquivos;
    private readonly FileStream?[] _abertos;
    private readonly string?[] _temporarios;   // preenchido assim que o arquivo abre
    private readonly long[] _recebidos;
    private readonly List<(long Ini, long Fim)>[] _faixas;   // faixas já gravadas de cada arquivo
    private readonly Lock _trava = new();
    private bool _abortada;

    /// Segredo desta transferência em lote, para reconhecer os fluxos que pertencem a ela.
    public string BulkToken { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));

    /// <summary>
    /// O fim do arquivo e os nomes e caminhos em que ele ficou — o que sai da trava em
    /// <see cref="TalvezFechar"/> para o trabalho demorado de <see cref="Finalizar"/>.
    /// </summary>
    private sealed record Fechamento(int Indice, string Temporario, string Final, string? Sha, long Bytes);
}
