namespace Obvevo.Mirror;

/// <summary>
/// NV12 → BGRA, para a visualização: plano Y seguido do plano UV intercalado, ambos com o mesmo
/// <c>stride</c>, convertidos em ponto fixo com uma tabela de saturação.
/// </summary>
public static class Nv12
{
    // Coeficientes BT.601 de faixa limitada (Y em 16..235), em ponto fixo de 16 bits.
    private const int Folga = 512;
    /// <summary>
    /// These are BT.601 factors times 65536. For example, 1.164 × 65536 ≈ 76309. Y=16 with u=v=0
    /// gives Meio&gt;&gt;16 = 0, and Y=235 gives (76309·219+32768)&gt;&gt;16 = 255.
    /// </summary>
    private const int Y = 76309;
    private const int Vr = 104597;
    private const int Ug = -25675;
    private const int Vg = -53279;
    private const int Ub = 132201;

    // Meio, para arredondar ao descartar os 16 bits de fração.
    private const int Meio = 0x8000;

    // Tabela de saturação: o índice vem deslocado por Folga e o valor sai preso em 0..255.
    private static byte[] CriarCorte()
    {
        // Folga (512) on each side covers the largest overshoot of the sums, which is roughly
        // −300..+555 before clamping. The shifted index therefore never leaves the table.
        var tabela = new byte[256 + 2 * Folga];
        for (var i = 0; i < tabela.Length; i++)
        {
            var valor = i - Folga;
            tabela[i] = (byte)(valor < 0 ? 0 : valor > 255 ? 255 : valor);
        }
        return tabela;
    }

    private static readonly byte[] Corte = CriarCorte();

    /// <param name="stride">Distância em bytes entre linhas da entrada <c>nv12</c>.</param>
    public static void ParaBgra(ReadOnlySpan<byte> nv12, int stride, int largura, int altura, Span<byte> bgra)
    {
        if (largura <= 0 || altura <= 0) return;

        // The UV plane starts right after altura rows of the Y plane. The input must have the same
        // number of Y rows as the visible height, and the same stride for both planes.
        var deslocamentoUv = stride * altura;
        for (var j = 0; j < altura; j++)
        {
            var linhaY = j * stride;
            // Chroma is subsampled 2×2, so row pairs j=0,1 read the same UV row.
            var linhaUv = deslocamentoUv + (j / 2) * stride;
            var destino = j * largura * 4;
            // Each U,V byte pair serves two neighbouring pixels. With an odd width, the k-loop
            // stops after the last pixel.
            for (var i = 0; i < largura; i += 2)
            {
                var u = nv12[linhaUv + i] - 128;
                var v = nv12[linhaUv + i + 1] - 128;
                var vermelhoV = Vr * v;
                var verdeUv = Ug * u + Vg * v;
                var azulU = Ub * u;

                for (var k = 0; k < 2 && i + k < largura; k++)
                {
                    var escalaY = Y * (nv12[linhaY + i + k] - 16) + Meio;
                    var p = destino + (i + k) * 4;

                    bgra[p] = Corte[Folga + ((escalaY + azulU) >> 16)];               // B
                    bgra[p + 1] = Corte[Folga + ((escalaY + verdeUv) >> 16)];             // G
                    bgra[p + 2] = Corte[Folga + ((escalaY + vermelhoV) >> 16)];               // R
                    bgra[p + 3] = 255;
                }
            }
        }
    }
}
