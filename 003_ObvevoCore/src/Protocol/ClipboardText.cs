using System.Text;

namespace Obvevo.Core.Protocol;

using System.Text.Json.Nodes;

/// <summary>
/// Limite fisico do texto de clipboard em bytes UTF-8
/// </summary>
public static class ClipboardText
{
    /// <summary>262144 bytes = 256 KiB, limite do clipboard v2</summary>
    public const int MaxBytes = 262144;

    /// <summary>Corta <paramref name="text" /> a <paramref name="maxBytes" /> em UTF-8 sem cortar um
    /// codigo no meio: o corte cai sempre numa fronteira de Rune</summary>
    public static (string Text, bool Truncated) Truncate(string text, int maxBytes = MaxBytes)
    {
        // The text is returned unchanged when it already fits.
        if (Encoding.UTF8.GetByteCount(text) <= maxBytes) return (text, false);
        var build = new StringBuilder(Math.Min(text.Length, maxBytes));
        // Two chars hold any Rune, including a surrogate pair.
        Span<char> buffer = stackalloc char[2];
        int used = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            int sequence = rune.Utf8SequenceLength;
            // Stops at the first rune that does not fit, so the result never exceeds maxBytes.
            // With maxBytes 5, "aé€" needs 1+2+3 bytes and becomes "aé" (3 bytes).
            if (used + sequence > maxBytes) break;
            used += sequence;
            build.Append(buffer[..rune.EncodeToUtf16(buffer)]);
        }
        return (build.ToString(), true);
    }

    /// <summary>Forma que sai para o fio: os '\r' antes de um LF caem, os '\r' soltos ficam, e o
    /// resultado e truncado a <paramref name="maxBytes" /> bytes UTF-8
    /// </summary>
    public static (string texto, bool cortado) FormaDoFio(string texto, int maxBytes = MaxBytes)
    => Truncate(QuebrasDoFio(texto, maxBytes + 1), maxBytes);

    /// <summary>
    /// Drops every CR in a run that ends just before an LF; all other CRs stay. "a\r\r\nb\rc"
    /// becomes "a\nb\rc". The output has at most limite chars. FormaDoFio passes maxBytes+1 because
    /// each char is at least one byte, which is enough for Truncate to see an overflow.
    /// </summary>
    public static string QuebrasDoFio(string texto, int limite = int.MaxValue)
    {
        if (texto.IndexOf('\r') < 0)
            return texto.Length > limite ? texto[..limite] : texto;
        var capacidade = Math.Min(texto.Length, limite);
        var saida = new char[capacidade];
        int pos = 0;
        int crsRetidos = 0;
        foreach (var caractere in texto)
        {
            // CRs are held until the next char decides their fate.
            if (caractere == '\r') { crsRetidos++; continue; }
            // A char other than LF writes out the held CRs. Before an LF they are discarded by the
            // reset below.
            if (caractere != '\n')
                for (; crsRetidos > 0 && pos < capacidade; crsRetidos--) saida[pos++] = '\r';
            crsRetidos = 0;
            if (pos == capacidade) break;
            saida[pos++] = caractere;
            if (pos == capacidade) break;
        }
        // CRs at the very end have no LF after them, so they are kept.
        while (crsRetidos > 0 && pos < capacidade) { saida[pos++] = '\r'; crsRetidos--; }
        return new string(saida, 0, pos);
    }
}
