using System;
using System.Buffers.Binary;
using System.Numerics;

namespace Obvevo.Core.Clipboard;

/// <summary>
/// DIB — o bitmap do Windows, com o cabeçalho BITMAPINFOHEADER, sem o BITMAPFILEHEADER —
/// virado em PNG. As linhas vêm de baixo para cima (ou de cima para baixo, com altura
/// negativa), azul antes do vermelho, e o alfa só conta quando algum pixel o traz.
/// </summary>
public static class Dib
{
    /// <summary>
    /// The biCompression values handled here; any other value makes ParaPng return null.
    /// </summary>
    private const uint BiRgb = 0, BiBitfields = 3, BiPng = 5, BiAlphaBitfields = 6;

    /// <summary>
    /// Acima disto — de área, não de largura — o bitmap é recusado antes de se começar a
    /// codificar o PNG.
    /// </summary>
    public const long MaxPixels = 1L << 26;

    /// <summary>O DIB do clipboard, como veio do Windows, convertido em PNG; <c>null</c> se
    /// o cabeçalho ou o formato não servem.</summary>
    public static byte[] ParaPng(byte[] dib)
    {
        // 40 bytes is the smallest header, and the fields read below reach offset 36.
        if (dib.Length < 40) return null;
        uint tamCabec = Le32(dib, 0);
        // The header size also sets where the masks, palette or pixels start, so it must fit in
        // the buffer.
        if (tamCabec < 40 || tamCabec > dib.Length) return null;
        int largura = (int)Le32(dib, 4), deCima = (int)Le32(dib, 8);
        int bits = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(dib.AsSpan(14));
        uint modo = Le32(dib, 16), corpoImagem = Le32(dib, 20), coresUsadas = Le32(dib, 32);
        // Width comes from a uint, so values over int.MaxValue turn negative and are refused.
        // int.MinValue is refused because Math.Abs would throw on it.
        if (largura <= 0 || deCima == 0 || deCima == int.MinValue) return null;
        bool deCimaParaBaixo = deCima < 0;
        int altura = Math.Abs(deCima);
        // The product is taken in long so it cannot overflow. MaxPixels is 67,108,864, so
        // 8192×8192 passes and 8193×8192 does not.
        if ((long)largura * altura > MaxPixels) return null;

        if (modo == BiPng)
        {
            // A biSizeImage of zero means the embedded PNG runs to the end of the buffer.
            // Otherwise the end is capped at the buffer length.
            int ini = (int)tamCabec, fim = corpoImagem > 0 ? (int)Math.Min(dib.Length, ini + corpoImagem) : dib.Length;
            byte[] png = dib.AsSpan(ini, fim - ini).ToArray();
            return Png.Valido(png) ? png : null;
        }

        // Dali em diante começa o bitmap de verdade: depois das máscaras e da paleta, se houver.
        int inicio = (int)tamCabec;
        Mascaras m;
        if (modo is BiBitfields or BiAlphaBitfields)
        {
            // BI_BITFIELDS e BI_ALPHABITFIELDS só valem para bitmaps de 16 e de 32 bits.
            if (bits != 16 && bits != 32) return null;
            // Headers of 52 bytes or more hold the masks at offsets 40, 44 and 48. The alpha mask
            // at 52 is read only from 56 bytes up.
            if (tamCabec >= 52)
            {
                uint alfa = tamCabec >= 56 ? Le32(dib, 52) : 0;
                m = new Mascaras(Le32(dib, 40), Le32(dib, 44), Le32(dib, 48), alfa);
            }
            else
            {
                // Cabeçalho de 40 bytes: as máscaras vêm logo depois dele.
                int quantasMascaras = modo == BiAlphaBitfields ? 4 : 3;
                // The masks must be inside the buffer before they are read, and pixels start after
                // them.
                if (dib.Length < inicio + quantasMascaras * 4) return null;
                m = new Mascaras(Le32(dib, inicio), Le32(dib, inicio + 4), Le32(dib, inicio + 8), quantasMascaras == 4 ? Le32(dib, inicio + 12) : 0);
                inicio += quantasMascaras * 4;
            }
        }
        else if (modo == BiRgb)
        {
            // As máscaras implícitas do BI_RGB: 5-5-5 em 16 bits e B8G8R8X8 em 32 bits.
            m = bits switch
            {
                16 => new Mascaras(0x7C00, 0x3E0, 0x1F, 0),
                32 => new Mascaras(0xFF0000, 0xFF00, 0xFF, 0xFF000000),
                _ => default
            };
        }
        else return null; // BI_RLE8, BI_RLE4, BI_JPEG… não são tratados

        byte[] paleta = null;
        if (bits is 1 or 4 or 8)
        {
            // Palette bitmaps are accepted only as BI_RGB, so their masks stay at default with no
            // alpha.
            if (modo != BiRgb) return null;
            // biClrUsed zero ou maior que 256 quer dizer 2 elevado a biBitCount.
            int quantas = coresUsadas > 0 && coresUsadas <= 256 ? (int)coresUsadas : 1 << bits;
            if (dib.Length < inicio + quantas * 4) return null;
            paleta = dib.AsSpan(inicio, quantas * 4).ToArray();
            inicio += quantas * 4;
        }
        else if (bits is not (16 or 24 or 32)) return null;

        // For example, width 3 at 24 bits gives (72 + 31) / 32 * 4 = 12 bytes: 9 bytes of pixels
        // and 3 of padding.
        long passo = ((long)largura * bits + 31) / 32 * 4; // cada linha em limite de quatro
        // This checks that the whole pixel block fits, so every row slice in Leitor stays inside
        // the buffer.
        if (inicio + passo * altura > dib.Length) return null;

        var leitor = new Leitor(dib, inicio, (int)passo, largura, altura, deCimaParaBaixo, bits, m, paleta);
        // A BI_RGB 32-bit bitmap often leaves the fourth byte at zero. Output has alpha only when
        // some pixel has a nonzero alpha, so such an image comes out opaque, not fully
        // transparent.
        bool comAlfa = m.Alfa != 0 && leitor.TemAlfa();
        return Png.Codificar(largura, altura, comAlfa, (y, linha) => leitor.Linha(y, linha, comAlfa));
    }


    /// <summary>
    /// Lê as linhas do DIB e as entrega em RGB ou RGBA, uma linha por chamada.
    /// </summary>
    private sealed class Leitor
    {
        private byte[] dib;
        private int inicio, passo, largura, altura, bits;
        private bool deCimaParaBaixo;
        private byte[] paleta;
        private readonly Canal _vermelho, _verde, _azul, _alfa;

        public Leitor(byte[] dib, int inicio, int passo, int largura, int altura, bool deCimaParaBaixo, int bits, Mascaras mascaras, byte[] paleta)
        {
            this.dib = dib; this.inicio = inicio; this.passo = passo; this.largura = largura; this.altura = altura;
            this.deCimaParaBaixo = deCimaParaBaixo; this.bits = bits; this.paleta = paleta;
            _vermelho = new Canal(mascaras.Vermelho);
            _verde = new Canal(mascaras.Verde);
            _azul = new Canal(mascaras.Azul);
            _alfa = new Canal(mascaras.Alfa);
        }

        /// <summary>
        /// This stops at the first pixel with nonzero alpha. Otherwise it scans every row.
        /// </summary>
        public bool TemAlfa()
        {
            for (int s = 0; s < altura; s++)
            {
                var linha = dib.AsSpan(inicio + s * passo, passo);
                for (int x = 0; x < largura; x++)
                    if (_alfa.Ler(Pixel(linha, x)) != 0) return true;
            }
            return false;
        }

        public void Linha(int y, Span<byte> linha, bool comAlfa)
        {
            // PNG row 0 is the top. In a bottom-up DIB the top row is stored last, so with height
            // 10, y = 0 reads stored row 9.
            int s = deCimaParaBaixo ? y : altura - 1 - y; // "de cima para baixo" no DIB é altura < 0
            var origem = dib.AsSpan(inicio + s * passo, passo);
            int passoPng = comAlfa ? 4 : 3;
            for (int x = 0; x < largura; x++)
            {
                var p = linha.Slice(x * passoPng, passoPng);
                if (paleta != null)
                {
                    // An index past the palette is clamped to the last entry. With biClrUsed 2,
                    // index 200 reads entry 1.
                    int i = Math.Min(Indice(origem, x), paleta.Length / 4 - 1) * 4;
                    p[0] = paleta[i + 2]; p[1] = paleta[i + 1]; p[2] = paleta[i]; // RGBQUAD: azul,verde,vermelho,zero
                }
                else if (bits == 24) { p[0] = origem[x * 3 + 2]; p[1] = origem[x * 3 + 1]; p[2] = origem[x * 3]; }
                else
                {
                    uint px = Pixel(origem, x);
                    p[0] = _vermelho.Ler(px); p[1] = _verde.Ler(px); p[2] = _azul.Ler(px);
                    if (comAlfa) p[3] = _alfa.Ler(px);
                    continue;
                }
                if (comAlfa) p[3] = 255;
            }
        }

        private uint Pixel(ReadOnlySpan<byte> origem, int x) => bits switch
        {
            16 => BinaryPrimitives.ReadUInt16LittleEndian(origem[(x * 2)..]),
            32 => BinaryPrimitives.ReadUInt32LittleEndian(origem[(x * 4)..]),
            _ => 0
        };

        // O índice da paleta, com o pixel mais à esquerda nos bits mais altos do byte.
        private int Indice(ReadOnlySpan<byte> origem, int x)
        {
            int bit = x * bits;
            byte b = origem[bit / 8];
            // For 4 bits, x = 0 shifts by 4 (high nibble) and x = 1 by 0. For 1 bit, x = 3 shifts
            // by 4.
            int deslocamento = 8 - bits - bit % 8;
            return (b >> deslocamento) & ((1 << bits) - 1);
        }
    }

    private readonly record struct Mascaras(uint Vermelho, uint Verde, uint Azul, uint Alfa);

    /// <summary>
    /// Um canal de cor atrás de uma máscara: o deslocamento pelo número de zeros do final, e a
    /// escala pelo número de uns.
    /// </summary>
    private readonly struct Canal
    {
        private readonly uint _mascara;
        private readonly int _deslocamento, _bits;
        /// <summary>
        /// TrailingZeroCount(0) is 32, so an empty mask gets shift 0 and zero bits and reads as 0.
        /// </summary>
        public Canal(uint mascara) => (_mascara, _deslocamento, _bits) =
            (mascara, mascara == 0 ? 0 : BitOperations.TrailingZeroCount(mascara), BitOperations.PopCount(mascara));

        public byte Ler(uint pixel)
        {
            if (_bits == 0) return 0;
            uint v = (pixel & _mascara) >> _deslocamento;
            if (_bits == 8) return (byte)v;
            // Channels wider than 8 bits keep their top 8 bits, so 10-bit 1023 becomes 255.
            if (_bits > 8) return (byte)(v >> (_bits - 8));
            uint max = (1u << _bits) - 1;
            // This scales with rounding: for 5 bits, 31 becomes 255 and 16 becomes (4080 + 15) /
            // 31 = 132.
            return (byte)((v * 255 + max / 2) / max);
        }
    }

    private static uint Le32(byte[] dados, int onde) => BinaryPrimitives.ReadUInt32LittleEndian(dados.AsSpan(onde));
}
