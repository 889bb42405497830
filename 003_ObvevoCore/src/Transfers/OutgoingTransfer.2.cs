using System.Security.Cryptography;
using Obvevo.Core.Protocol;

namespace Obvevo.Core.Transfers;

/// <summary>Um arquivo selecionado para envio: caminho local e nome sob o qual vai, já sem o diretório dela.</summary>
public sealed record FileToSend(string Path, string Name, long Size);

/// <summary>
/// A lógica de um envio em lote do lado que envia.
///
/// Pura, como <see cref="IncomingTransfer"/>: sem sockets, sem janela, sem pergunta ao dono.
/// </summary>
public sealed class OutgoingTransfer
{
    public OutgoingTransfer(IReadOnlyList<FileToSend> arquivos, string paraDeviceId)
    {
        // An empty batch or more than 1000 files is refused here, before any id is made.
        if (arquivos.Count == 0)
            throw new TransferException("nada a enviar");
        if (arquivos.Count > 1000)
            throw new TransferException("no máximo 1000 arquivos");

        _arquivos = arquivos.ToArray();
        PeerDeviceId = paraDeviceId;
        TransferId = Guid.NewGuid().ToString();
        // The total comes from the sizes listed when the batch was built; a file that grows or
        // shrinks later changes BytesSent but not this total.
        TotalBytes = _arquivos.Sum(a => a.Size);
    }

    public string TransferId { get; }
    public string PeerDeviceId { get; }
    public long TotalBytes { get; }
    public IReadOnlyList<FileToSend> Files => _arquivos;

    /// <summary>Bytes já enviados.</summary>
    public long BytesSent { get; private set; }

    /// Segredo da transferência em lote, definido por quem chama.
    public string? BulkToken { get; set; }

    /// Corpo da oferta em lote: o que o receptor lista antes de aceitar.
    public object OfferPayload() => new
    {
        transfer_id = TransferId,
        total_bytes = TotalBytes,
        files = _arquivos.Select(a => new { name = a.Name, size = a.Size }).ToArray(),
    };

    /// Manda o arquivo em chunks e devolve o digest SHA-256 (base64url) dos bytes mandados.
    /// O aviso de andamento sai a cada MiB e uma última vez no fim; arquivo vazio vai como um
    /// chunk sem bytes.
    public async Task<string> SendFileAsync(int indice, Func<byte[], CancellationToken, Task> escrever,
        Action<long>? aoAndar, CancellationToken ct)
    {
        var f = _arquivos[indice];
        // The digest covers the bytes actually read and sent, so a file that changed since listing
        // gets a matching hash.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        await using var fluxo = new FileStream(f.Path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 256 * 1024, useAsync: true);
        var buffer = new byte[256 * 1024];
        long offset = 0, ultimoAviso = 0;

        while (true)
        {
            int lidos = await fluxo.ReadAsync(buffer.AsMemory(), ct);
            if (lidos == 0)
                break;

            var pedaco = buffer.AsMemory(0, lidos);
            hash.AppendData(pedaco.Span);
            // The chunk gets a copy of the buffer because the buffer is reused on the next read.
            await escrever(Transfer.EncodeBulkChunk(new BulkChunk(indice, offset, pedaco.ToArray())), ct);
            offset += lidos;
            // BytesSent adds up across every file sent with this object, while offset starts again
            // at 0 for each file.
            BytesSent += lidos;

            // Progress is reported at most once per MiB of total bytes sent, not per chunk: with
            // 256 KiB chunks, about every fourth chunk.
            if (BytesSent - ultimoAviso >= 1024 * 1024)
            {
                ultimoAviso = BytesSent;
                aoAndar?.Invoke(BytesSent);
            }
        }

        // An empty file still sends one chunk at offset 0, so the receiver opens it and a partial
        // exists on disk.
        if (offset == 0)
            await escrever(Transfer.EncodeBulkChunk(new BulkChunk(indice, 0, [])), ct);

        // Always reported once more at the end, so the last value matches the bytes actually sent
        // even below the 1 MiB step.
        aoAndar?.Invoke(BytesSent);
        return Base64Url(hash.GetHashAndReset());
    }

    /// <summary>
    /// Monta a lista de envio a partir dos caminhos: só os que existem entram; os inválidos ou
    /// ausentes ficam de fora em silêncio.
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
                // Folders fail the Exists check on FileInfo, so only regular files enter the list.
                if (!info.Exists)
                    continue;
            }
            catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
            {
                continue;                          // caminho inválido: fora
            }

            arquivos.Add(new FileToSend(info.FullName, info.Name, info.Length));
        }
        return arquivos;
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    private readonly FileToSend[] _arquivos;
}
