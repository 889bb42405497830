namespace Obvevo.Screen.Video;

/// <summary>Escreve um RBSP do H.264 bit a bit; o par do <see cref="LeitorBits"/>.</summary>
public sealed class EscritorBits
{
    private readonly List<byte> _bytes = [];
    private int _bits;   // bits já escritos

    /// <summary>Os n bits de baixo de v, do mais significativo para o menos.</summary>
    public void U(int v, int n)
    {
        for (var i = n - 1; i >= 0; i--)
        {
            if ((_bits & 7) == 0) _bytes.Add(0);
            if (((v >> i) & 1) != 0) _bytes[^1] |= (byte)(0x80 >> (_bits & 7));
            _bits++;
        }
    }

    public void Ue(int v)
    {
        var x = (uint)v + 1;
        var tamanho = 32 - System.Numerics.BitOperations.LeadingZeroCount(x);
        U(0, tamanho - 1);
        U((int)x, tamanho);
    }

    public void Se(int v) => Ue(v > 0 ? 2 * v - 1 : -2 * v);

    /// <summary>O que foi escrito; o último byte sai completado com zeros.</summary>
    public byte[] Bytes() => [.. _bytes];
}
