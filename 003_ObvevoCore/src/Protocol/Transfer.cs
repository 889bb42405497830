using System.Buffers.Binary;
using System.Globalization;

namespace Obvevo.Core.Protocol;

/// Constantes e regras de segurança de arquivos (PROTOCOL.md §7).
public static class Transfer
{
    /// Cabeçalho do streaming binário: 2 bytes big-endian do índice + 8 do offset.
    public const int BulkHeaderSize = 10;

    /// Parcela típica de um `file.chunk` (256 KiB).
    public const int ChunkSize = 256 * 1024;

    /// Teto rígido de arquivos por transfer — evita esgotar recursos do peer (PROTOCOL §7.2).
    public const int MaxFilesPerTransfer = 1000;

    /// `progress` no mínimo a cada 200 ms ou 1 MiB — o que vier primeiro (PROTOCOL §7.3).
    public const int ProgressIntervalMs = 200;

    /// Marco de bytes para emitir progresso (PROTOCOL §7.3).
    public const int ProgressIntervalBytes = 1024 * 1024;

    /// Limite do nome em bytes UTF-8 (PROTOCOL §7.2).
    public const int MaxFilenameBytes = 200;

    /// Nome usado quando sanitizar produz vazio.
    public const string FallbackFilename = "arquivo-recebido";

    /// Embrulha uma parcela para o canal 255 (PROTOCOL §3.3): índice BE + offset BE + bytes.
    public static byte[] EncodeBulkChunk(BulkChunk chunk)
    {
        // The file index must fit the 2-byte header, so only 0 to 65535 are accepted. Larger
        // values would be silently truncated by the ushort cast.
        if (chunk.FileIndex is < 0 or > ushort.MaxValue)
        {
            throw new TransferException($"índice de arquivo fora da faixa: {chunk.FileIndex}");
        }

        // Rejecting negative offsets keeps the ulong cast below from wrapping into a huge unsigned
        // value.
        if (chunk.Offset < 0)
        {
            throw new TransferException($"offset inválido: {chunk.Offset}");
        }

        var frame = new byte[BulkHeaderSize + chunk.Bytes.Length];
        BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)chunk.FileIndex);
        BinaryPrimitives.WriteUInt64BigEndian(frame.AsSpan(2), (ulong)chunk.Offset);
        chunk.Bytes.CopyTo(frame.AsSpan(BulkHeaderSize));

        return frame;
    }

    /// Faz o inverso de `EncodeBulkChunk`. Lança se o payload for menor que o cabeçalho.
    public static BulkChunk DecodeBulkChunk(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < BulkHeaderSize)
        {
            throw new TransferException(
                $"payload bulk de {payload.Length} bytes é menor que o cabeçalho de {BulkHeaderSize}");
        }

        var fileIndex = BinaryPrimitives.ReadUInt16BigEndian(payload);
        var rawOffset = BinaryPrimitives.ReadUInt64BigEndian(payload[2..]);
        // Values above long.MaxValue would turn negative when cast to long. Rejecting them means
        // every decoded offset is non-negative, matching what EncodeBulkChunk accepts.
        if (rawOffset > long.MaxValue)
        {
            throw new TransferException($"offset {rawOffset} excede o representável");
        }

        // A 10-byte payload is valid and yields an empty chunk. ToArray copies the bytes, so the
        // chunk does not alias the caller's buffer.
        return new BulkChunk(fileIndex, (long)rawOffset, payload[BulkHeaderSize..].ToArray());
    }

    /// Garante que o nome é seguro para o sistema de arquivos (PROTOCOL §7.2):
    /// tira path traversal (`../`, nome absoluto), bloqueia barras e controles C0, evita
    /// nomes reservados do Windows e trunca para `MaxFilenameBytes` em bytes UTF-8.
    public static string SanitizeFilename(string bruto)
    {
        // Keeps only the text after the last slash or backslash. LastIndexOfAny returns -1 when
        // there is none, and +1 then keeps the whole string. Example: "../../x.txt" becomes
        // "x.txt".
        var semCaminho = bruto[(bruto.LastIndexOfAny(['/', '\\']) + 1)..];
        var limpo = new System.Text.StringBuilder(semCaminho.Length);

        foreach (var c in semCaminho)
        {
            // The colon is dropped along with C0 controls and DEL, so drive prefixes such as "C:"
            // cannot survive.
            if (c is <= '\x1F' or '\x7F' || c is '/' or '\\' or ':')
            {
                continue;
            }

            limpo.Append(c);
        }

        // Leading and trailing dots are trimmed too. ".." becomes empty and takes the fallback,
        // and ".bashrc" becomes "bashrc".
        var trimado = limpo.ToString().Trim(' ', '\t', '\n', '\r', '\f', '\v', '.');
        if (trimado.Length == 0)
        {
            return FallbackFilename;
        }

        // The reserved check uses the part before the first dot, case-insensitively. "CON.tar.gz"
        // is caught and becomes "_CON.tar.gz".
        var pontoIdx = trimado.IndexOf('.');
        var baseEhReservado = Reservados.Contains(pontoIdx >= 0 ? trimado[..pontoIdx] : trimado);
        if (baseEhReservado)
        {
            trimado = "_" + trimado;
        }

        // Truncation runs after the "_" prefix, so the prefix counts toward the byte limit.
        return Truncar(trimado);
    }

    /// Trunca preservando a extensão quando ela tem até 16 bytes; a base é cortada por
    /// grafemas até caber no limite (PROTOCOL §7.2).
    private static string Truncar(string nome, int maxBytes = MaxFilenameBytes)
    {
        if (System.Text.Encoding.UTF8.GetByteCount(nome) <= maxBytes)
        {
            return nome;
        }

        var pontoIdx = nome.LastIndexOf('.');
        // pontoIdx > 0 treats a leading dot as part of the base. An extension over 16 bytes (dot
        // included) is discarded, and the base still ends before that dot.
        var extensao = pontoIdx > 0 && System.Text.Encoding.UTF8.GetByteCount(nome[pontoIdx..]) <= 16
            ? nome[pontoIdx..]
            : string.Empty;
        var orcamento = maxBytes - System.Text.Encoding.UTF8.GetByteCount(extensao);
        var baseNome = pontoIdx > 0 ? nome[..pontoIdx] : nome;

        var feito = new System.Text.StringBuilder();
        var bytes = 0;
        // Cutting by text element keeps emoji and combining accents whole. Example: with ".pdf",
        // the base gets 200 - 4 = 196 bytes.
        var elementos = StringInfo.GetTextElementEnumerator(baseNome);
        while (elementos.MoveNext())
        {
            var s = (string)elementos.Current;
            var sBytes = System.Text.Encoding.UTF8.GetByteCount(s);
            if (bytes + sBytes > orcamento)
            {
                break;
            }

            feito.Append(s);
            bytes += sBytes;
        }

        // If not even the first text element fits the budget, the fallback name is used with the
        // kept extension.
        return feito.Length == 0 ? FallbackFilename + extensao : feito.ToString() + extensao;
    }

    /// Resolve colisões: sufixa `(2)`, `(3)`, … antes da extensão até achar algo livre
    /// (PROTOCOL §7.2). `existe(nome)` retorna `true` se já houver entrada com aquele nome.
    public static string ResolveNameCollision(string nome, Func<string, bool> existe)
    {
        if (!existe(nome))
        {
            return nome;
        }

        var pontoIdx = nome.LastIndexOf('.');
        var stem = pontoIdx > 0 ? nome[..pontoIdx] : nome;
        var ext = pontoIdx > 0 ? nome[pontoIdx..] : string.Empty;

        // Tries "(2)" through "(999)" and throws past that. "foto.jpg" becomes "foto (2).jpg";
        // ".env" becomes ".env (2)".
        for (var i = 2; i < MaxFilesPerTransfer; i++)
        {
            var candidato = $"{stem} ({i}){ext}";
            if (!existe(candidato))
            {
                return candidato;
            }
        }

        throw new TransferException("não foi possível achar nome livre para " + nome);
    }

    private static readonly HashSet<string> Reservados = new(StringComparer.OrdinalIgnoreCase)
    {
        "con", "prn", "aux", "nul",
        "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
        "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9",
    };
}
