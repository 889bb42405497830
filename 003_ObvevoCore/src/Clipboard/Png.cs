using System.Buffers.Binary;
using System.IO.Compression;

namespace Obvevo.Core.Clipboard;

/// <summary>
/// O suficiente de PNG para pôr no fio uma imagem da área de transferência: a
/// assinatura, o cabeçalho, os dados comprimidos com o filtro de menor peso em
/// cada linha e o CRC de cada bloco. Só 8 bits por canal, sem paleta nem
/// entrelaçamento.
/// </summary>
public static class Png
{
    /// <summary>A assinatura dos oito bytes iniciais de todo arquivo PNG.</summary>
    private static readonly byte[] Assinatura =
        [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// A bare 8-byte signature is not enough; at least one byte must follow it.
    /// </summary>
    public static bool Valido(ReadOnlySpan<byte> bytes)
        => bytes.Length > 8 && bytes[..8].SequenceEqual(Assinatura);

    /// <summary>
    /// <paramref name="preencher"/> recebe a linha de cima para baixo e preenche
    /// os canais dela: BGRA, ou BGR com <paramref name="comAlfa"/> falso.
    /// </summary>
    public static byte[] Codificar(int largura, int altura, bool comAlfa, PreencherLinha preencher)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(largura);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(altura);

        var canais = comAlfa ? 4 : 3;
        // Throws OverflowException instead of wrapping, e.g. a width above int.MaxValue / 4 with
        // alpha.
        var rowBytes = checked(largura * canais);

        using var png = new MemoryStream();
        png.Write(Assinatura);

        Span<byte> ihdr = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, largura);
        BinaryPrimitives.WriteInt32BigEndian(ihdr[4..], altura);
        ihdr[8] = 8;                      // bits por canal
        // PNG colour type 6 is truecolour with alpha, and 2 is truecolour.
        ihdr[9] = comAlfa ? (byte)6 : (byte)2;
        ihdr[10] = 0;                     // compressão: a única que o PNG tem
        ihdr[11] = 0;                     // filtragem: a única que o PNG tem
        ihdr[12] = 0;                     // sem entrelaçamento
        Bloco(png, "IHDR"u8, ihdr);

        // O tamanho do IDAT só se sabe no fim: os dados vão por um buffer.
        using var idat = new MemoryStream();
        using (var zlib = new ZLibStream(idat, CompressionLevel.Optimal, leaveOpen: true))
        {
            var atual = new byte[rowBytes];
            // Starts as zeros, which is what the PNG filters assume above the first row.
            var anterior = new byte[rowBytes];
            var candidato = new byte[rowBytes + 1];
            var melhor = new byte[rowBytes + 1];

            for (var y = 0; y < altura; y++)
            {
                // Cleared first because the buffers are swapped each row. Bytes the callback skips
                // would otherwise hold data from two rows back.
                atual.AsSpan().Clear();
                preencher(y, atual);

                // O peso de cada filtro é a soma do que ele deixa para a
                // compressão (as diferenças com sinal): o de menor soma costuma
                // comprimir melhor. 1: Sub, 2: Up, 4: Paeth.
                var melhorPeso = long.MaxValue;
                // None (0) and Average (3) are never tried. On a tie the earlier type in this
                // order is kept.
                foreach (var tipo in new byte[] { 1, 2, 4 })
                {
                    var peso = Filtrar(tipo, atual, anterior, canais, candidato);
                    if (peso >= melhorPeso)
                        continue;

                    melhorPeso = peso;
                    (candidato, melhor) = (melhor, candidato);
                }

                // Writes the filter-type byte followed by the filtered row.
                zlib.Write(melhor);
                (anterior, atual) = (atual, anterior);
            }
        }

        // The zlib stream is disposed above, so all compressed data is flushed by now. GetBuffer
        // can be longer than the data, hence the slice to Length.
        Bloco(png, "IDAT"u8, idat.GetBuffer().AsSpan(0, (int)idat.Length));
        Bloco(png, "IEND"u8, []);
        return png.ToArray();
    }

    /// <summary>Aplica o filtro na <paramref name="atual"/> e devolve o que ela passa a pesar.</summary>
    private static long Filtrar(
        byte tipo, ReadOnlySpan<byte> atual, ReadOnlySpan<byte> anterior,
        int canais, Span<byte> saida)
    {
        saida[0] = tipo;
        long peso = 0;

        for (var i = 0; i < atual.Length; i++)
        {
            // Bytes to the left of the first pixel count as 0, as PNG specifies.
            var a = i >= canais ? atual[i - canais] : 0;                // o que está à esquerda
            var b = anterior[i];                                        // o que está por cima
            var c = i >= canais ? anterior[i - canais] : 0;             // acima à esquerda

            var predito = tipo switch
            {
                1 => a,
                2 => b,
                _ => Paeth(a, b, c)
            };

            // The subtraction wraps modulo 256, as PNG filtering requires.
            var bruto = (byte)(atual[i] - predito);
            saida[i + 1] = bruto;

            // Aleatoriedade aproximada pela parte que cabe em byte com sinal.
            peso += Math.Abs((sbyte)bruto);
        }

        return peso;
    }

    /// <summary>A referência do próprio PNG para o filtro de Paeth.</summary>
    internal static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);

        // Ties go to a, then b, then c; changing this order changes the decoded image.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>Bloco com o tamanho, o tipo e o CRC que confere o tipo e os dados.</summary>
    private static void Bloco(Stream saida, ReadOnlySpan<byte> tipo, ReadOnlySpan<byte> dados)
    {
        Span<byte> cabeca = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(cabeca, dados.Length);
        saida.Write(cabeca);
        saida.Write(tipo);
        saida.Write(dados);

        // The CRC covers the type and the data, never the length.
        var crc = Crc32.Continuar(Crc32.Inicio, tipo);
        crc = Crc32.Continuar(crc, dados);
        // The final xor with all ones completes the CRC-32 that was started from Inicio.
        BinaryPrimitives.WriteUInt32BigEndian(cabeca, crc ^ Crc32.Inicio);
        saida.Write(cabeca);
    }

    // O CRC-32 do PNG (o mesmo do ZIP): refletido, polinômio 0xEDB88320.
    internal static class Crc32
    {
        public const uint Inicio = 0xFFFF_FFFF;

        private static readonly uint[] Tabela = Montar();

        private static uint[] Montar()
        {
            var tabela = new uint[256];

            for (uint i = 0; i < 256; i++)
            {
                var crc = i;
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;

                tabela[i] = crc;
            }

            return tabela;
        }

        /// <summary>
        /// Callers start from Inicio and xor the result with Inicio at the end. Feeding pieces in
        /// sequence equals one call over their concatenation.
        /// </summary>
        public static uint Continuar(uint crc, ReadOnlySpan<byte> dados)
        {
            foreach (var b in dados)
                crc = Tabela[(crc ^ b) & 0xFF] ^ (crc >> 8);

            return crc;
        }
    }
}
