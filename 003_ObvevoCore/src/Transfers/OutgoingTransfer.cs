/*
 * Prepares and streams an outgoing set of files. The constructor checks the file count, fixes the
 * transfer id and totals, and `OfferPayload` turns that into the offer the peer receives.
 * `SendFileAsync` is then called once per file index. It reads the file, wraps each read in an
 * encoded bulk chunk and hashes the same bytes, returning the SHA-256 as unpadded base64url. That
 * is the form the receiving side compares against. `BytesSent` is shared by all those calls and
 * only grows. `Inspecionar` builds the input list from plain paths.
 */
using System.Security.Cryptography;
using Obvevo.Core.Protocol;

namespace Obvevo.Core.Transfers;

/// <summary>Um arquivo a enviar: o caminho, o nome e o tamanho.</summary>
public sealed record FileToSend(string Path, string Name, long Size);

/// <summary>
/// Transferência saindo: total de bytes, arquivos a enviar e envio de cada um.
/// </summary>
public sealed class OutgoingTransfer
{
    private readonly FileToSend[] _arquivos;

    public OutgoingTransfer(
        IReadOnlyList<FileToSend> arquivos,
        string paraDeviceId,
        string? purpose = null,
        string? transferId = null,
        string? dragId = null
    )
    {
        // An empty list is rejected, as is one above `Transfer.MaxFilesPerTransfer`.
        if (arquivos.Count == 0)
            throw new TransferException("nada a enviar");
        if (arquivos.Count > Transfer.MaxFilesPerTransfer)
            throw new TransferException(
                "no máximo 1000 arquivos"
            );

        // The collection expression builds a new array, so later changes to the caller's list do
        // not alter this transfer.
        _arquivos = [.. arquivos];
        PeerDeviceId = paraDeviceId;
        Purpose = purpose;
        DragId = dragId;
        // A fresh GUID is used only when the caller supplies no id.
        TransferId = transferId ?? Guid.NewGuid().ToString();
        // The total comes from the declared sizes at construction, not from what is later read
        // from disk.
        TotalBytes = _arquivos.Sum(a => a.Size);
    }

    public string TransferId { get; }
    public string PeerDeviceId { get; }
    public long TotalBytes { get; }
    public IReadOnlyList<FileToSend> Files => _arquivos;

    /// <summary>
    /// A finalidade deste envio, levada no <c>transfer_offer</c>.
    /// </summary>
    public string? Purpose { get; }

    public string? DragId { get; }

    /// <summary>
    /// This is the running total over every `SendFileAsync` call, never reset per file.
    /// </summary>
    public long BytesSent { get; private set; }

    /// <summary>
    /// Token do canal deste envio; quem chama o define.
    /// </summary>
    public string? BulkToken { get; set; }

    /// <summary>
    /// The anonymous object's member names become the fields of transfer.offer, as the
    /// receiving ControlServer reads them.
    /// </summary>
    public object OfferPayload() => new
    {
        transferId = TransferId,
        totalBytes = TotalBytes,
        files = _arquivos.Select(a => new { name = a.Name, size = a.Size, mimeType = TipoMime(a.Name) }).ToArray(),
        purpose = Purpose,
        dragId = DragId,
    };

    // Extensão desconhecida fica sem tipo MIME.
    public static string? TipoMime(string nome) => Path.GetExtension(nome).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".heic" => "image/heic",
        ".bmp" => "image/bmp",
        ".mp4" => "video/mp4",
        ".mov" => "video/quicktime",
        ".mkv" => "video/x-matroska",
        ".mp3" => "audio/mpeg",
        ".m4a" => "audio/mp4",
        ".wav" => "audio/wav",
        ".pdf" => "application/pdf",
        ".txt" => "text/plain",
        ".zip" => "application/zip",
        ".apk" => "application/vnd.android.package-archive",
        _ => null,
    };

    public async Task<string> SendFileAsync(
        int indice,
        Func<byte[], CancellationToken, Task> escrever,
        Action<long>? aoAndar,
        CancellationToken ct
    )
    {
        var arquivo = _arquivos[indice];
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var fluxo = new FileStream(
            arquivo.Path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            256 * 1024,
            useAsync: true
        );

        var buffer = new byte[Transfer.ChunkSize];
        long offset = 0;
        long ultimoAviso = 0;

        while (true)
        {
            // A read may return fewer than `Transfer.ChunkSize` bytes. The offset advances by what
            // was actually read, so chunks stay contiguous.
            var lidos = await fluxo.ReadAsync(buffer, ct);
            if (lidos == 0)
                break;

            var trecho = buffer.AsMemory(0, lidos);
            hash.AppendData(trecho.Span);
            // `ToArray` copies the slice because the buffer is reused by the next read.
            await escrever(
                Transfer.EncodeBulkChunk(new BulkChunk(indice, offset, trecho.ToArray())),
                ct
            );
            offset += lidos;
            BytesSent += lidos;

            // `ultimoAviso` starts at 0 for each file but is compared with the cumulative
            // `BytesSent`. After an earlier file has sent at least one interval's worth, the first
            // chunk of the next file reports at once.
            if (BytesSent - ultimoAviso >= Transfer.ProgressIntervalBytes)
            {
                ultimoAviso = BytesSent;
                aoAndar?.Invoke(BytesSent);
            }
        }

        // An empty file still produces one zero-length chunk at offset 0, so the peer gets
        // something for that index.
        if (offset == 0)
            await escrever(
                Transfer.EncodeBulkChunk(new BulkChunk(indice, 0, [])),
                ct
            );

        // A final report is always made, so the caller sees the exact count even below the
        // interval.
        aoAndar?.Invoke(BytesSent);
        return Base64Url(hash.GetHashAndReset());
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>
    /// Paths that do not exist, or whose lookup throws I/O, argument or access errors, are silently
    /// skipped. Directories also drop out because `FileInfo.Exists` is false for them.
    /// </summary>
    public static List<FileToSend> Inspecionar(IEnumerable<string> caminhos)
    {
        var arquivos = new List<FileToSend>();
        foreach (var caminho in caminhos)
        {
            FileInfo info;
            try
            {
                info = new FileInfo(caminho);
                if (!info.Exists) continue;
            }
            catch (Exception ex)
                when (ex is IOException or ArgumentException or UnauthorizedAccessException)
            {
                continue;
            }
            arquivos.Add(new FileToSend(info.FullName, info.Name, info.Length));
        }

        return arquivos;
    }
}
