using System.Text;

namespace Obvevo.Screen.Display;

/// <summary>Leitura do EDID (o bloco base de 128 bytes) e dos dados de monitor que o Windows dá.</summary>
public static class Edid
{
    private static readonly byte[] Cabecalho = [0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00];

    /// <summary>
    /// O caminho do monitor do QueryDisplayConfig
    /// (<c>\\?\DISPLAY#DEL40F7#5&amp;2d3c8a2&amp;0&amp;UID4355#{e6f07b5f-…}</c>) como a instância
    /// PnP (<c>DISPLAY\DEL40F7\5&amp;2d3c8a2&amp;0&amp;UID4355</c>), a chave dele no registro.
    /// Null quando o caminho não tem essa forma.
    /// </summary>
    public static string? InstanciaDoCaminho(string? caminho)
    {
        if (string.IsNullOrWhiteSpace(caminho)) return null;
        var partes = caminho.Split('#');
        if (partes.Length < 4 || !partes[0].StartsWith(@"\\?\", StringComparison.Ordinal)) return null;
        return string.Join('\\', partes[..^1]).Substring(4);
    }

    /// <summary>
    /// Lê o bloco base. Null quando tem menos de 128 bytes ou não começa pelo cabeçalho fixo;
    /// checksum errado ainda lê, com <see cref="EdidInfo.ChecksumOk"/> falso.
    /// </summary>
    public static EdidInfo? Ler(byte[] b)
    {
        if (b.Length < 128 || !b.AsSpan(0, 8).SequenceEqual(Cabecalho)) return null;

        var soma = 0;
        for (var i = 0; i < 128; i++) soma += b[i];

        string? nome = null, serialTexto = null;
        int? larguraMm = null, alturaMm = null;
        int nativoL = 0, nativoA = 0;
        var temporizacao = false;
        // Quatro descritores de 18 bytes: temporização (relógio de pixel ≠ 0) ou texto (0xFC nome, 0xFF série).
        for (var d = 54; d < 126; d += 18)
        {
            if (b[d] != 0 || b[d + 1] != 0)
            {
                if (temporizacao) continue;
                temporizacao = true;
                nativoL = b[d + 2] | ((b[d + 4] >> 4) << 8);
                nativoA = b[d + 5] | ((b[d + 7] >> 4) << 8);
                var l = b[d + 12] | ((b[d + 14] >> 4) << 8);
                var a = b[d + 13] | ((b[d + 14] & 0x0F) << 8);
                if (l > 0 && a > 0) (larguraMm, alturaMm) = (l, a);
            }
            else if (b[d + 3] == 0xFC) nome = Texto(b, d + 5);
            else if (b[d + 3] == 0xFF) serialTexto = Texto(b, d + 5);
        }

        return new EdidInfo(
            Fabricante((ushort)((b[8] << 8) | b[9])),
            (ushort)(b[10] | (b[11] << 8)),
            (uint)(b[12] | (b[13] << 8) | (b[14] << 16) | (b[15] << 24)),
            serialTexto,
            nome,
            b[21],
            b[22],
            b[17] == 0 ? null : 1990 + b[17],
            larguraMm,
            alturaMm,
            (soma & 0xFF) == 0,
            nativoL,
            nativoA);
    }

    /// <summary>
    /// O <c>edidManufactureId</c> do QueryDisplayConfig são os bytes 8–9 do EDID lidos como
    /// little-endian: trocados, viram o código PNP.
    /// </summary>
    public static string FabricanteDoQueryDisplayConfig(ushort id) =>
        Fabricante((ushort)((id >> 8) | (id << 8)));

    /// <summary>Três letras de 5 bits (1 = A), big-endian.</summary>
    private static string Fabricante(ushort v)
    {
        Span<char> c = stackalloc char[3];
        for (var i = 0; i < 3; i++)
        {
            var letra = (v >> (10 - 5 * i)) & 0x1F;
            c[i] = letra is >= 1 and <= 26 ? (char)('A' + letra - 1) : '?';
        }
        return new string(c);
    }

    /// <summary>Os 13 bytes de texto de um descritor, até o 0x0A, sem os espaços de sobra.</summary>
    private static string? Texto(byte[] b, int de)
    {
        var fim = Array.IndexOf(b, (byte)0x0A, de, 13);
        var texto = Encoding.ASCII.GetString(b, de, (fim < 0 ? de + 13 : fim) - de).Trim();
        return texto.Length == 0 ? null : texto;
    }
}
