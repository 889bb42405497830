using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Obvevo.Core.Protocol;

/// <summary>Um pedaço de arquivo numa mensagem <c>bulk</c>: índice do arquivo, offset e bytes.</summary>
public readonly record struct BulkChunk(int FileIndex, long Offset, byte[] Bytes);

/// <summary>Erro de transferência — mensagens inspecionáveis explicam exatamente onde quebrou.</summary>
public sealed class TransferException(string message) : Exception(message);

/// <summary>
/// Limites e regras da transferência de arquivos.
/// </summary>
public static class Transfer
{
    /// <summary>Tamanho do bloco de dados em pedaços <c>bulk</c>.</summary>
    public const int ChunkSize = 256 * 1024;

    /// <summary>
    /// Cabeçalho do <c>bulk</c>: <c>[uint16 índice][uint64 offset][bytes]</c>.
    /// O payload tem 10 bytes de cabeçalho binário (big-endian) ANTES do conteúdo.
    /// </summary>
    public const int BulkHeaderSize = 2 + 8;

    /// <summary>Máximo de arquivos numa transferência.</summary>
    public const int MaxFilesPerTransfer = 1000;

    /// <summary>Progresso: no mínimo a cada N ms OU N bytes (o que vier primeiro).</summary>
    public const int ProgressIntervalMs = 200;
    /// <summary>
    /// Progress is reported after ProgressIntervalMs or after this many bytes, whichever comes
    /// first; 1 MiB is four 256 KiB chunks.
    /// </summary>
    public const int ProgressIntervalBytes = 1024 * 1024;

    /// <summary>Limite de bytes do nome — HFS+ e NTFS capam em 255; deixamos folga para o sufixo de colisão <c> (NN)</c>.</summary>
    public const int MaxFilenameBytes = 200;

    /// <summary>Nome de reserva quando o original não sobra nada.</summary>
    public const string FallbackFilename = "arquivo-recebido";

    /// <summary>Codifica um pedaço <c>bulk</c>: os 10 bytes de cabeçalho seguidos do conteúdo.</summary>
    public static byte[] EncodeBulkChunk(BulkChunk chunk)
    {
        // The index is written as uint16, so only 0..65535 fit; anything larger would be silently
        // truncated by the cast.
        if (chunk.FileIndex is < 0 or > 0xffff)
            throw new TransferException($"índice de arquivo fora da faixa: {chunk.FileIndex}");
        // A negative offset cast to ulong would become a huge value, so it is rejected before
        // writing.
        if (chunk.Offset < 0)
            throw new TransferException($"offset inválido: {chunk.Offset}");

        // The header comes first: a 256 KiB chunk yields a 262,154-byte buffer, with index at
        // bytes 0-1, offset at 2-9 and content from 10.
        var buf = new byte[BulkHeaderSize + chunk.Bytes.Length];
        BinaryPrimitives.WriteUInt16BigEndian(buf, (ushort)chunk.FileIndex);
        BinaryPrimitives.WriteUInt64BigEndian(buf.AsSpan(2), (ulong)chunk.Offset);
        chunk.Bytes.CopyTo(buf.AsSpan(BulkHeaderSize));
        return buf;
    }

    /// <summary>Decodifica os bytes de UMA mensagem <c>bulk</c> (sem o framing binário).</summary>
    public static BulkChunk DecodeBulkChunk(ReadOnlySpan<byte> payload)
    {
        // Fewer than 10 bytes cannot hold index and offset; exactly 10 is valid and yields an
        // empty chunk.
        if (payload.Length < BulkHeaderSize)
            throw new TransferException($"payload bulk de {payload.Length} bytes é menor que o cabeçalho de {BulkHeaderSize}");
        var offset = BinaryPrimitives.ReadUInt64BigEndian(payload[2..]);
        // The wire carries a uint64, but BulkChunk holds a long; values above 2^63-1 would turn
        // negative on the cast.
        if (offset > long.MaxValue)
            throw new TransferException($"offset {offset} excede o representável");

        return new BulkChunk(
            BinaryPrimitives.ReadUInt16BigEndian(payload),
            (long)offset,
            payload[BulkHeaderSize..].ToArray());
    }

    /// <summary>
    /// Higieniza o nome que veio do outro aparelho — o REMETENTE É NÃO CONFIÁVEL.
    /// Sem isto um nome com <c>../../</c> escaparia da pasta de recebidos; caracteres de controle e <c>:</c> saem, e alguns nomes são DEVICE NAMES reservados.
    /// </summary>
    public static string SanitizeFilename(string bruto)
    {
        // Only the part after the last slash or backslash is kept, so "../../x.txt" becomes
        // "x.txt" whichever separator the sender used.
        var sep = bruto.LastIndexOfAny(['/', '\\']);
        var nome = sep >= 0 ? bruto[(sep + 1)..] : bruto;

        var sb = new StringBuilder(nome.Length);
        foreach (var c in nome)
        {
            // Control characters 0x00-0x1F and DEL are dropped along with the separators and ':',
            // which also rules out alternate data stream names.
            if (c <= 0x1f || c == 0x7f || c is '/' or '\\' or ':')
                continue;
            sb.Append(c);
        }
        // Leading and trailing dots and whitespace are trimmed, so "..", "." and " " end up empty
        // and fall back below.
        nome = sb.ToString().Trim([' ', '\t', '\n', '\r', '\f', '\v', '.']);
        if (nome.Length == 0)
            return FallbackFilename;

        // The base name is everything before the FIRST dot, so "con.tar.gz" is still caught as the
        // reserved name "con".
        var ponto = nome.IndexOf('.');
        var baseEnsureUtf8 = ponto >= 0 ? nome[..ponto] : nome;
        if (Reservados.Contains(baseEnsureUtf8))
            nome = "_" + nome;

        // Truncation runs last, so the "_" prefix counts toward the byte limit.
        return Truncar(nome);
    }

    /// <summary>DEVICE NAMES reservados do Windows: abrir PRN.txt ou salvar CON.png quebra ou grava em outro lugar.</summary>
    private static readonly HashSet<string> Reservados = new(StringComparer.OrdinalIgnoreCase)
    {
        "con", "prn", "aux", "nul",
        "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
        "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9",
    };

    /// <summary>
    /// The limit counts UTF-8 bytes rather than chars: "é" is 2 bytes, and many emoji take 4 or
    /// more.
    /// </summary>
    private static string Truncar(string nome, int maxBytes = MaxFilenameBytes)
    {
        if (Encoding.UTF8.GetByteCount(nome) <= maxBytes)
            return nome;

        // lastDot > 0 keeps a leading-dot name such as ".bashrc" from being treated as all
        // extension.
        var lastDot = nome.LastIndexOf('.');
        // An extension is kept only if it fits in 16 bytes; a longer one is cut along with the
        // rest of the name.
        var extensao = lastDot > 0 && Encoding.UTF8.GetByteCount(nome[lastDot..]) <= 16
            ? nome[lastDot..]
            : string.Empty;

        // The stem gets what is left: with a 200-byte limit and ".jpeg" (5 bytes), 195 bytes
        // remain for the name.
        var orcamento = maxBytes - Encoding.UTF8.GetByteCount(extensao);
        var semExt = lastDot > 0 ? nome[..lastDot] : nome;

        // Corta por GRAFEMA "um emoji com skin tone é um único grafema" e nunca deixa byte órfão.
        var sb = new StringBuilder();
        var gastos = 0;
        var it = StringInfo.GetTextElementEnumerator(semExt);
        while (it.MoveNext())
        {
            var g = (string)it.Current;
            var b = Encoding.UTF8.GetByteCount(g);
            // Stops at the first grapheme that does not fit, so the result never splits a
            // multi-code-point character.
            if (gastos + b > orcamento)
                break;
            sb.Append(g);
            gastos += b;
        }

        // If not even the first grapheme fits, the fallback name stands in for the stem and the
        // extension is kept.
        return (sb.Length > 0 ? sb.ToString() : FallbackFilename) + extensao;
    }

    /// <summary>
    /// Resolve colisão de nome "foto.jpg" → "foto (2).jpg" → "foto (3).jpg".
    /// </summary>
    public static string ResolveNameCollision(string nome, Func<string, bool> existe)
    {
        // The name is returned unchanged when it is free; numbering starts at 2 only after a
        // collision.
        if (!existe(nome))
            return nome;

        var lastDot = nome.LastIndexOf('.');
        // The suffix goes before the last dot: "a.tar.gz" becomes "a.tar (2).gz".
        var bag = lastDot > 0 ? nome[..lastDot] : nome;
        var extensao = lastDot > 0 ? nome[lastDot..] : string.Empty;

        // Tries the suffixes (2) through (999), then gives up.
        for (var n = 2; n < MaxFilesPerTransfer; n++)
        {
            var candidate = $"{bag} ({n}){extensao}";
            if (!existe(candidate))
                return candidate;
        }

        throw new TransferException("não foi possível achar nome livre para " + nome);
    }
}
