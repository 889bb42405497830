using System.Diagnostics;
using System.Security.Cryptography;
using Obvevo.Core.Protocol;

namespace Obvevo.Core.Transfers;

/// <summary>
/// Arquivos de uma transferência que está entrando.
///
/// <para>A transferência inteira pode usar um canal para cada arquivo,
/// e um mesmo arquivo pode ter pedaços vindos de canais diferentes.
/// Por isso tudo aqui é por <i>arquivo</i>: o tamanho oferecido diz se
/// já chegou o último pedaço, e o hash do <c>bulk_end</c> confirma.
/// Encerrar a transferência no meio do caminho descarta os parciais.</para>
///
/// Os arquivos <i>são</i> os da oferta: os caminhos de destino sempre
/// são montados a partir do nome oferecido, saneado, com o índice que o
/// pedaço traz validado antes.
/// </summary>
public sealed class IncomingTransfer(TransferOffer oferta, string destino) : IDisposable
{
    /// <summary>
    /// Each file's index is its position in the offer. Every per-file array below is indexed the
    /// same way.
    /// </summary>
    private readonly OfferedFile[] _arquivos = [.. oferta.Files];
    private readonly FileStream?[] _abertos = new FileStream?[oferta.Files.Count];
    private readonly string?[] _temporarios = new string?[oferta.Files.Count];
    private readonly long[] _recebidos = new long[oferta.Files.Count];
    private readonly List<(long Ini, long Fim)>[] _faixas = [.. oferta.Files.Select(_ => new List<(long Ini, long Fim)>())];
    private readonly Lock _trava = new();
    private bool _abortada;
    private bool _entregue;

    /// <summary>
    /// Quanto insistir no fim de um arquivo — conferir o hash e movê-lo
    /// para o nome definitivo — enquanto o antivírus ainda o segura.
    /// </summary>
    public static readonly TimeSpan DefaultEndPatience = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Até quando insistir no fim de um arquivo que outro programa
    /// ainda está segurando.
    /// </summary>
    public TimeSpan EndPatience { get; set; } = DefaultEndPatience;

    internal TimeSpan PacienciaDaLimpeza { get; set; } = TimeSpan.FromMinutes(2);

    public TransferOffer Offer { get; } = oferta;

    public Action<string>? Log { get; set; }

    internal Action<string>? AoFecharParcial { get; set; }

    public long BytesReceived
    {
        // Counts the distinct bytes written into the partial files, across all files of the transfer.
        get { using (_trava.EnterScope()) return _recebidos.Sum(); }
    }

    /// <summary>
    /// Returns -1 instead of throwing when the index is outside the offer.
    /// </summary>
    public long Recebidos(int indice)
    {
        using (_trava.EnterScope())
            return indice >= 0 && indice < _recebidos.Length ? _recebidos[indice] : -1;
    }

    public string BulkToken { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));

    public IReadOnlyList<FileReceipt> Receipts
    {
        get { using (_trava.EnterScope()) return [.. _recibos]; }
    }

    /// <summary>
    /// Hands out the receipts only once, and only when every offered file has one, whether verified
    /// or mismatched. It returns null after an abort, before the last receipt and on any later
    /// call.
    /// </summary>
    public IReadOnlyList<FileReceipt>? TakeFinalReceipts()
    {
        using (_trava.EnterScope())
        {
            if (_abortada || _entregue || _recibos.Count < _arquivos.Length)
                return null;
            _entregue = true;
            return [.. _recibos];
        }
    }

    private readonly List<FileReceipt> _recibos = [];

    private readonly HashSet<int> _fechados = [];

    /// <summary>Nome definitivo reservado para cada arquivo já aberto.</summary>
    private readonly Dictionary<int, string> _nomesFinais = [];

    /// <summary>
    /// Hash de <c>bulk_end</c> já recebido para arquivos cujos bytes
    /// ainda não chegaram todos: o fim pode vir por um canal antes de
    /// outro canal terminar de mandar o meio.
    /// </summary>
    private readonly Dictionary<int, string> _fimPendente = [];

    /// <summary>
    /// The chunk is checked and written under the lock. Hashing and renaming happen in Finalizar,
    /// after the lock is released.
    /// </summary>
    public FileReceipt? Write(BulkChunk chunk)
    {
        Fechamento? fechar;

        using (_trava.EnterScope())
        {
            if (_abortada)
                throw new TransferException("a transferência já foi encerrada");
            if (chunk.FileIndex < 0 || chunk.FileIndex >= _arquivos.Length)
                throw new TransferException(
                    $"índice {chunk.FileIndex} fora da oferta de {_arquivos.Length} arquivos");

            var alvo = _arquivos[chunk.FileIndex];

            // Nunca passe do tamanho oferecido.
            if (chunk.Offset + chunk.Bytes.Length > alvo.Size)
                throw new TransferException(
                    $"chunk em {chunk.Offset}+{chunk.Bytes.Length} passa dos " +
                    $"{alvo.Size} bytes oferecidos para {alvo.Name}");

            // Once the file is closed, its partial is closed too, so a late chunk cannot be
            // written anywhere.
            if (_fechados.Contains(chunk.FileIndex))
                throw new TransferException($"chunk de {alvo.Name} depois do fim do arquivo");

            // The partial and the final name are created on the file's first chunk.
            var arquivo = _abertos[chunk.FileIndex] ??= Abrir(chunk.FileIndex);
            arquivo.Seek(chunk.Offset, SeekOrigin.Begin);
            arquivo.Write(chunk.Bytes);
            // Distinct positions are counted, so a chunk sent twice cannot make the file look complete early.
            _recebidos[chunk.FileIndex] += NovosBytes(_faixas[chunk.FileIndex],
                chunk.Offset, chunk.Offset + chunk.Bytes.Length);

            // Se o bulk_end já chegou, este pode ter sido o último pedaço.
            fechar = TalvezFechar(chunk.FileIndex);
        }

        return fechar is null ? null : Finalizar(fechar);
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

    /// <summary>
    /// Must be called under the lock. Checking _nomesFinais keeps two files of this transfer from
    /// reserving the same final name before either exists on disk. The leading dot and the GUID
    /// keep the partial hidden and distinct from earlier attempts.
    /// </summary>
    private FileStream Abrir(int indice)
    {
        Directory.CreateDirectory(destino);
        var final = Transfer.ResolveNameCollision(Transfer.SanitizeFilename(_arquivos[indice].Name),
            n => File.Exists(Path.Combine(destino, n)) || _nomesFinais.ContainsValue(n));
        _nomesFinais[indice] = final;
        _temporarios[indice] = Path.Combine(destino, $".{final}.{Guid.NewGuid():N}.parcial");
        return new FileStream(_temporarios[indice]!, FileMode.Create, FileAccess.Write, FileShare.None);
    }

    /// <summary>
    /// A bulk_end for a file already closed is ignored. A repeated one for a file still open
    /// replaces the pending hash.
    /// </summary>
    public FileReceipt? Complete(int indice, string sha256Base64Url)
    {
        Fechamento? fechar;
        using (_trava.EnterScope())
        {
            if (_abortada)
                throw new TransferException("a transferência já foi encerrada");
            if (indice < 0 || indice >= _arquivos.Length)
                throw new TransferException($"arquivo {indice} não está na oferta");
            if (_fechados.Contains(indice)) return null;

            _fimPendente[indice] = sha256Base64Url;
            fechar = TalvezFechar(indice);
        }

        return fechar is null ? null : Finalizar(fechar);
    }

    /// <summary>
    /// Must be called under the lock. It closes the file only when both the bulk_end hash and all
    /// offered bytes are present, whichever arrives last.
    /// </summary>
    private Fechamento? TalvezFechar(int indice)
    {
        if (!_fimPendente.TryGetValue(indice, out var sha))
            return null;
        if (_recebidos[indice] < _arquivos[indice].Size)
            return null;

        _fimPendente.Remove(indice);
        // The file is marked closed before the flush, so a disk failure below still leaves it
        // closed.
        _fechados.Add(indice);

        // A file that never got a chunk, such as an empty one closed straight from bulk_end, gets
        // its empty partial created here.
        if (!_nomesFinais.TryGetValue(indice, out var final))
        {
            _abertos[indice] = Abrir(indice);
            final = _nomesFinais[indice];
        }

        var arquivo = _abertos[indice];
        _abertos[indice] = null;
        if (arquivo is not null)
        {
            try
            {
                // Flushing to disk before disposing means the hash is computed over what was
                // actually stored.
                arquivo.Flush(true);
                // Só o parcial é fechado aqui; o hash e o nome definitivo
                // ficam para depois, fora da trava.
            }
            catch (IOException ex)
            {
                throw new FileEndException(
                    $"não foi possível gravar {final} até o fim: {ex.Message}",
                    FileEndFailure.Disk, ex);
            }
            finally
            {
                try { arquivo.Dispose(); } catch (IOException) { }
            }
        }

        return new Fechamento(indice, _temporarios[indice]!, final, sha, _recebidos[indice]);
    }

    private FileReceipt Finalizar(Fechamento fim)
    {
        AoFecharParcial?.Invoke(fim.Temporario);

        // Tudo que pode esbarrar no antivírus divide o mesmo prazo, que só corre nas esperas
        // depois de uma falha.
        var relogio = Stopwatch.StartNew();
        var preso = new Stopwatch();
        var final = fim.Final;
        try
        {
            var veredito = Insistir("conferir o hash", fim, preso,
                () => Conferir(fim.Temporario, fim.Sha));
            if (veredito == FileOutcome.ChecksumMismatch)
            {
                // Hash errado: o parcial não serve, apagar.
                ApagarOuAgendar(fim.Temporario);
                // A mismatched file gets a receipt with an empty path, which still counts toward
                // TakeFinalReceipts.
                var reciboDoHashErrado = new FileReceipt(fim.Indice, fim.Final, string.Empty,
                    fim.Bytes, FileOutcome.ChecksumMismatch);
                using (_trava.EnterScope()) _recibos.Add(reciboDoHashErrado);
                return reciboDoHashErrado;
            }

            final = Insistir("dar o nome definitivo", fim, preso,
                () => Mover(fim));

            var caminho = Path.Combine(destino, final);
            var recibo = new FileReceipt(fim.Indice, final, caminho,
                new FileInfo(caminho).Length, veredito);

            using (_trava.EnterScope()) _recibos.Add(recibo);

            if (relogio.Elapsed > TimeSpan.FromSeconds(2))
                Log?.Invoke($"  {final}: o fim levou {relogio.ElapsedMilliseconds} ms");

            return recibo;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are classified here. Any other exception, including the
            // abort TransferException, propagates unchanged.
            var falha = ArquivoPreso.Classificar(ex);
            var demora = $"{relogio.Elapsed.TotalSeconds:0.0} s";
            var detalhe = $"{ex.GetType().Name} 0x{ex.HResult:X8}: {ex.Message}";
            var explicacao = falha switch
            {
                FileEndFailure.Antivirus => "o antivírus bloqueou " + final + ": " + ex.Message,
                FileEndFailure.Locked => $"{final} ficou preso por outro programa por {demora}: {detalhe}",
                FileEndFailure.Missing => final + " sumiu da pasta antes do fim: " + detalhe,
                _ => $"não foi possível terminar {final} em {demora}: {detalhe}",
            };

            throw new FileEndException(explicacao, falha, ex);
        }
    }

    /// <summary>
    /// Repete <paramref name="operacao"/> enquanto a falha for passageira
    /// e o prazo de <see cref="EndPatience"/> não tiver acabado.
    /// </summary>
    private T Insistir<T>(string passo, Fechamento fim, Stopwatch relogio, Func<T> operacao)
    {
        // Pauses double from 50 ms up to a 2 s cap: 50, 100, 200, 400, 800, 1600, 2000… The last
        // pause is cut to whatever remains of EndPatience.
        var espera = TimeSpan.FromMilliseconds(50);
        var tentativas = 0;

        while (true)
        {
            // This read happens outside the lock, so it pairs with the Volatile.Write in Abort.
            if (Volatile.Read(ref _abortada))
                throw new TransferException(
                    $"{Path.GetFileName(fim.Temporario)}: a transferência foi encerrada antes de {passo}");

            try
            {
                return operacao();
            }
            catch (Exception ex) when (ArquivoPreso.Passageiro(ex)
                && !Volatile.Read(ref _abortada) && relogio.Elapsed < EndPatience)
            {
                var resta = EndPatience - relogio.Elapsed;
                var pausa = espera < resta ? espera : resta;
                tentativas++;
                Log?.Invoke($"  {Path.GetFileName(fim.Temporario)}: {passo} falhou " +
                    $"({ex.GetType().Name} 0x{ex.HResult:X8}: {ex.Message}); " +
                    $"tentativa {tentativas + 1} em {pausa.TotalMilliseconds:0} ms");
                if (pausa > TimeSpan.Zero)
                {
                    relogio.Start();
                    Thread.Sleep(pausa);
                    relogio.Stop();
                }
                espera = TimeSpan.FromTicks(Math.Min(espera.Ticks * 2, TimeSpan.FromSeconds(2).Ticks));
            }
        }
    }

    /// <summary>
    /// Runs under the lock, so checking the name and moving the file cannot interleave with another
    /// file of this transfer picking the same name.
    /// </summary>
    private string Mover(Fechamento fim)
    {
        using (_trava.EnterScope())
        {
            if (_abortada)
                throw new TransferException(
                    $"{Path.GetFileName(fim.Temporario)}: a transferência foi encerrada antes do nome definitivo");

            var final = _nomesFinais[fim.Indice];
            var caminho = Path.Combine(destino, final);
            // If something else took the reserved name in the meantime, a fresh free name is
            // chosen. The move never overwrites.
            if (File.Exists(caminho))
            {
                final = Transfer.ResolveNameCollision(Transfer.SanitizeFilename(_arquivos[fim.Indice].Name),
                    n => File.Exists(Path.Combine(destino, n)) || _nomesFinais.ContainsValue(n));
                _nomesFinais[fim.Indice] = final;
                caminho = Path.Combine(destino, final);
            }

            File.Move(fim.Temporario, caminho, false);
            return final;
        }
    }

    private static FileOutcome Conferir(string caminho, string esperadoBase64Url)
    {
        // With no expected hash, the file is accepted without being read.
        if (string.IsNullOrEmpty(esperadoBase64Url))
            return FileOutcome.SemHash;

        using var fluxo = File.OpenRead(caminho);
        // Base64url without padding, the same form OutgoingTransfer.Base64Url produces.
        var obtido = Convert.ToBase64String(SHA256.HashData(fluxo))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        return obtido == esperadoBase64Url ? FileOutcome.Ok : FileOutcome.ChecksumMismatch;
    }

    /// <summary>
    /// Streams are closed under the lock, and the partials are deleted after it is released. Paths
    /// already moved to their final name no longer exist, and File.Delete ignores a missing file,
    /// so finished files are kept.
    /// </summary>
    public void Abort()
    {
        var apagar = new List<string>();
        using (_trava.EnterScope())
        {
            Volatile.Write(ref _abortada, true);
            for (var i = 0; i < _abertos.Length; i++)
            {
                try { _abertos[i]?.Dispose(); } catch (IOException) { }
                _abertos[i] = null;
                if (!string.IsNullOrEmpty(_temporarios[i]))
                    apagar.Add(_temporarios[i]!);
            }
        }

        foreach (var caminho in apagar)
            ApagarOuAgendar(caminho);
    }

    /// <summary>
    /// Apaga o temporário; se ele ainda estiver preso, continua tentando
    /// em segundo plano até <see cref="PacienciaDaLimpeza"/>.
    /// </summary>
    private void ApagarOuAgendar(string caminho)
    {
        if (TentarApagar(caminho, out var erro))
            return;

        var nome = Path.GetFileName(caminho);
        // Log and the deadline are captured now. Later changes do not affect a cleanup that is
        // already scheduled.
        var prazo = PacienciaDaLimpeza;
        var log = Log;
        log?.Invoke($"  {nome} ainda preso ({erro}); apagando em segundo plano");

        _ = Task.Run(async () =>
        {
            var relogio = Stopwatch.StartNew();
            // Waits start at 250 ms and double up to a 5 s cap, until PacienciaDaLimpeza runs out.
            // The task is not awaited.
            var espera = TimeSpan.FromMilliseconds(250);
            while (relogio.Elapsed < prazo)
            {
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
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            erro = $"{ex.GetType().Name} 0x{ex.HResult:X8}: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Disposing always aborts. After a complete transfer, this only touches partials that no
    /// longer exist.
    /// </summary>
    public void Dispose() => Abort();

    private sealed record Fechamento(int Indice, string Temporario, string Final, string Sha, long Bytes);
}
