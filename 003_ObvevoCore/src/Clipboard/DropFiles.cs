using System.Buffers.Binary;
using System.Text;

namespace Obvevo.Core.Clipboard;

/// <summary>
/// A lista de arquivos no formato que o Explorer põe e lê: um DROPFILES com o
/// desvio da lista e caminhos Unicode separados por NUL, terminados por um NUL a mais.
/// </summary>
/// <remarks>
/// <para>Os campos do cabeçalho, todos miúdos:</para>
/// <list type="number">
///   <item><description><c>pFiles</c> o desvio da lista — <c>20</c>, o tamanho do DROPFILES.</description></item>
///   <item><description><c>pt</c> o ponto do solto — <c>0</c>.</description></item>
///   <item><description><c>fNC</c> — <c>0</c>.</description></item>
///   <item><description><c>fWide</c> caminhos em UTF-16 — <c>1</c>. Nunca ANSI.</description></item>
/// </list>
/// </remarks>
public static class DropFiles
{
    /// <summary>O tamanho do cabeçalho, e com ele o desvio da lista de arquivos.</summary>
    public const int TamanhoDoCabecalho = 20;


    /// <summary>
    /// O que vive num bloco DROPFILES. <see langword="null"/> quando o bloco não é
    /// um DROPFILES de verdade; a lista vazia é uma resposta, não uma ausência.
    /// </summary>
    public static IReadOnlyList<string>? Ler(ReadOnlySpan<byte> bloco)
    {
        if (bloco.Length < TamanhoDoCabecalho) return null;

        // Sem fWide os caminhos não são UTF-16; um desvio fora do bloco não aponta
        // para lista nenhuma.
        var desvio = BinaryPrimitives.ReadUInt32LittleEndian(bloco);
        // Offset 16 is fWide. Zero means ANSI paths, which are refused.
        if (BinaryPrimitives.ReadUInt32LittleEndian(bloco[16..]) == 0) return null;
        // An offset equal to the length is refused too, so a 20-byte block with no list always
        // gives null.
        if (desvio < TamanhoDoCabecalho || desvio >= (ulong)bloco.Length) return null;

        var lista = bloco[(int)desvio..];
        // An odd trailing byte is dropped before decoding as UTF-16.
        var palavras = Encoding.Unicode.GetString(lista[..(lista.Length & ~1)]).Split('\0');
        // The last split piece is never taken. "a\0b\0\0" splits to a, b, "", "", and reading
        // stops at the first empty name; an unterminated "a\0b" yields only "a".
        var caminhos = new List<string>();

        // A lista termina num par de NULs: o primeiro nome vazio a encerra.
        for (var i = 0; i < palavras.Length - 1; i++)
        {
            if (palavras[i].Length == 0) break;
            caminhos.Add(palavras[i]);
        }
        return caminhos;
    }


    /// <summary>
    /// O bloco pronto para escrever como <c>CF_HDROP</c>. O filtro dos caminhos é
    /// de quem chama.
    /// </summary>
    public static byte[] Montar(IEnumerable<string> caminhos)
    {
        // Each path ends in NUL, plus one final NUL. ["a","b"] gives "a\0b\0\0", which is 10 bytes
        // after the header, 30 in all; an empty list gives one NUL, 22 bytes in all.
        var listaDeCaminhos = string.Concat(caminhos.Select(c => c + "\0")) + "\0";
        // The new array is zero-filled, which leaves pt and fNC at 0.
        var bytes = new byte[TamanhoDoCabecalho + Encoding.Unicode.GetByteCount(listaDeCaminhos)];

        BinaryPrimitives.WriteUInt32LittleEndian(bytes, TamanhoDoCabecalho);   // pFiles: a lista começa onde o cabeçalho acaba
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(16), 1);          // fWide: os caminhos são UTF-16
        Encoding.Unicode.GetBytes(listaDeCaminhos.AsSpan(), bytes.AsSpan(TamanhoDoCabecalho));

        return bytes;
    }
}
