#nullable disable
using System;
using System.Text;

namespace Obvevo.Core.Protocol;

/// <summary>Trunca texto de clipboard em limite de bytes UTF-8, sem cortar codepoints.</summary>
public static class ClipboardText
{
    /// <summary>Limite do payload de clipboard.text/image: 256 KiB em UTF-8.</summary>
    public const int MaxBytes = 256 * 1024;

    /// <summary>Retorna o texto (truncado se preciso) e se houve truncagem.</summary>
    public static (string texto, bool cortado) Truncate(string text, int maxBytes = MaxBytes)
    {
        // Fast path: text already within the byte limit is returned as is and reported as not cut.
        if (Encoding.UTF8.GetByteCount(text) <= maxBytes) return (text, false);
        var sb = new StringBuilder(Math.Min(text.Length, maxBytes));
        Span<char> buffer = stackalloc char[2];
        var soma = 0;
        // Walking by rune keeps surrogate pairs whole; a 4-byte emoji that would cross the limit
        // is dropped entirely, so the result may be up to 3 bytes short of maxBytes.
        foreach (var rune in text.EnumerateRunes())
        {
            var len = rune.Utf8SequenceLength;
            if (soma + len > maxBytes) break;
            soma += len;
            // EncodeToUtf16 returns 1 or 2 chars, which is why the scratch buffer holds two.
            sb.Append(buffer[..rune.EncodeToUtf16(buffer)]);
        }
        return (sb.ToString(), true);
    }

    /// <summary>
    /// Normaliza as quebras de linha (limitando a entrada a <c>maxBytes + 1</c> caracteres) e então
    /// trunca o resultado em <c>maxBytes</c> bytes UTF-8.
    /// </summary>
    public static (string texto, bool cortado) FormaDoFio(string texto, int maxBytes = MaxBytes) =>
        Truncate(QuebrasDoFio(texto, maxBytes + 1), maxBytes);

    /// <summary>
    /// Used by QuebrasDoFio; FormaDoFio caps input at maxBytes + 1 chars because every char is at
    /// least one UTF-8 byte, so Truncate still sees whether the text went over the limit.
    /// </summary>
    private const char CR = '\r', LF = '\n';

    /// <summary>
    /// Remove os <c>\r</c> que precedem um <c>\n</c>; os demais <c>\r</c> são mantidos. A saída tem
    /// no máximo <paramref name="limite"/> caracteres.
    /// </summary>
    public static string QuebrasDoFio(string texto, int limite = int.MaxValue)
    {
        // With no carriage return nothing changes, so only the character cap applies; this also
        // skips allocating the output buffer.
        if (!texto.Contains(CR)) return texto.Length > limite ? texto[..limite] : texto;
        var saida = new char[Math.Min(texto.Length, limite)];
        var n = 0;
        var crs = 0;
        foreach (var c in texto)
        {
            if (c == CR) { crs++; continue; }
            // Pending carriage returns are dropped only when a line feed follows them; before any
            // other character they are written back in full, so "a\r\r\nb" becomes "a\nb" and
            // "a\rb" is kept.
            if (c != LF) while (crs > 0 && n < saida.Length) { saida[n++] = CR; crs--; }
            crs = 0;
            if (n == saida.Length) break;
            saida[n++] = c;
            if (n == saida.Length) break;
        }
        // Carriage returns at the very end have no line feed after them, so they are kept.
        while (crs > 0 && n < saida.Length) { saida[n++] = CR; crs--; }
        return new string(saida, 0, n);
    }
}
