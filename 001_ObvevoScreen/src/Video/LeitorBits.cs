namespace Obvevo.Screen.Video;

/// <summary>Lê um RBSP do H.264 bit a bit, do mais significativo para o menos.</summary>
public sealed class LeitorBits
{
    private readonly byte[] _dados;
    private int _pos;   // em bits

    public LeitorBits(byte[] dados) => _dados = dados;

    /// <summary>n bits sem sinal (n até 31).</summary>
    public int U(int n)
    {
        var v = 0;
        for (var i = 0; i < n; i++)
        {
            if (_pos >= _dados.Length * 8) throw new FimDosBits();
            v = (v << 1) | ((_dados[_pos >> 3] >> (7 - (_pos & 7))) & 1);
            _pos++;
        }
        return v;
    }

    /// <summary>Exp-Golomb sem sinal: zeros à esquerda, o 1, e o mesmo número de bits.</summary>
    public int Ue()
    {
        var zeros = 0;
        while (U(1) == 0)
            // Mais de 30 zeros não cabe num int: o dado não é um campo válido.
            if (++zeros > 30) throw new FimDosBits();
        return (1 << zeros) - 1 + U(zeros);
    }

    /// <summary>Exp-Golomb com sinal: 1, 2, 3, 4… viram 1, −1, 2, −2…</summary>
    public int Se()
    {
        var k = Ue();
        return (k & 1) == 1 ? (k + 1) / 2 : -(k / 2);
    }
}

/// <summary>Os dados acabaram antes do campo que se pedia.</summary>
public sealed class FimDosBits : Exception
{
    public FimDosBits() : base("fim dos bits") { }
}
