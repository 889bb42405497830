using Vortice.DXGI;

namespace Obvevo.Screen.Video;

/// <summary>
/// A forma do ponteiro que o DDA entrega, já em duas camadas BGRA de 4 bytes por pixel:
/// <see cref="Cobrir"/> (pré-multiplicada, pintada por cima) e <see cref="Inverter"/> (branco
/// inverte o pixel de baixo, preto o deixa; null quando nada inverte).
/// </summary>
public sealed class FormaDoPonteiro
{
    // DXGI_OUTDUPL_POINTER_SHAPE_TYPE
    private const uint Monocromatico = 1;
    private const uint Colorido = 2;
    private const uint ColoridoComMascara = 4;

    private FormaDoPonteiro(uint tipo, int largura, int altura, byte[] cobrir, byte[]? inverter)
    {
        Tipo = tipo;
        Largura = largura;
        Altura = altura;
        Cobrir = cobrir;
        Inverter = inverter;
    }

    public uint Tipo { get; }
    public int Largura { get; }
    public int Altura { get; }
    public byte[] Cobrir { get; }
    public byte[]? Inverter { get; }

    /// <summary>
    /// Lê o buffer de <c>GetFramePointerShape</c>. O monocromático traz a máscara AND e depois a
    /// XOR, por isso a altura dele é o dobro da do ponteiro. Tipo desconhecido ou buffer curto: null.
    /// </summary>
    public static FormaDoPonteiro? De(uint tipo, int largura, int altura, int passo, ReadOnlySpan<byte> dados)
    {
        if (largura <= 0 || altura <= 0) return null;
        var alturaReal = tipo == Monocromatico ? altura / 2 : altura;
        var bytesPorLinha = tipo == Monocromatico ? (largura + 7) / 8 : largura * 4;
        if (alturaReal <= 0 || passo < bytesPorLinha || dados.Length < passo * (altura - 1) + bytesPorLinha) return null;

        var cobrir = new byte[largura * alturaReal * 4];
        var inverter = new byte[cobrir.Length];
        var inverte = false;
        for (var y = 0; y < alturaReal; y++)
        for (var x = 0; x < largura; x++)
        {
            var o = (y * largura + x) * 4;
            switch (tipo)
            {
                case Monocromatico:
                {
                    var bit = 0x80 >> (x & 7);
                    var e = (dados[y * passo + x / 8] & bit) != 0;
                    var ou = (dados[(y + alturaReal) * passo + x / 8] & bit) != 0;
                    // AND 0: pinta preto (XOR 0) ou branco (XOR 1). AND 1: transparente ou inverte.
                    var c = ou ? (byte)255 : (byte)0;
                    if (!e) Pixel(cobrir, o, c, c, c, 255);
                    else if (ou) { Pixel(inverter, o, 255, 255, 255, 255); inverte = true; }
                    break;
                }
                case Colorido:
                {
                    var p = y * passo + x * 4;
                    var a = dados[p + 3];
                    Pixel(cobrir, o, (byte)(dados[p] * a / 255), (byte)(dados[p + 1] * a / 255), (byte)(dados[p + 2] * a / 255), a);
                    break;
                }
                case ColoridoComMascara:
                {
                    var p = y * passo + x * 4;
                    // Alfa 0: a cor substitui o pixel. Alfa 0xFF: a cor faz XOR com ele; preto não muda nada.
                    if (dados[p + 3] == 0) Pixel(cobrir, o, dados[p], dados[p + 1], dados[p + 2], 255);
                    else if ((dados[p] | dados[p + 1] | dados[p + 2]) != 0)
                    {
                        Pixel(inverter, o, dados[p], dados[p + 1], dados[p + 2], 255);
                        inverte = true;
                    }
                    break;
                }
                default:
                    return null;
            }
        }
        return new FormaDoPonteiro(tipo, largura, alturaReal, cobrir, inverte ? inverter : null);
    }

    /// <summary>
    /// A forma na orientação da textura capturada, para um monitor girado de
    /// <paramref name="rotacao"/>: a mesma volta que a <see cref="GeometriaDoPonteiro.NaImagem"/> dá.
    /// </summary>
    public FormaDoPonteiro Girada(ModeRotation rotacao)
    {
        if (rotacao is not (ModeRotation.Rotate90 or ModeRotation.Rotate180 or ModeRotation.Rotate270)) return this;
        var deLado = rotacao != ModeRotation.Rotate180;
        var (l, a) = deLado ? (Altura, Largura) : (Largura, Altura);
        byte[] Girar(byte[] origem)
        {
            var destino = new byte[origem.Length];
            for (var y = 0; y < Altura; y++)
            for (var x = 0; x < Largura; x++)
            {
                var (dx, dy) = rotacao switch
                {
                    ModeRotation.Rotate90 => (y, Largura - 1 - x),
                    ModeRotation.Rotate180 => (Largura - 1 - x, Altura - 1 - y),
                    _ => (Altura - 1 - y, x),
                };
                Array.Copy(origem, (y * Largura + x) * 4, destino, (dy * l + dx) * 4, 4);
            }
            return destino;
        }
        return new FormaDoPonteiro(Tipo, l, a, Girar(Cobrir), Inverter is null ? null : Girar(Inverter));
    }

    private static void Pixel(byte[] b, int o, byte azul, byte verde, byte vermelho, byte alfa)
    {
        b[o] = azul;
        b[o + 1] = verde;
        b[o + 2] = vermelho;
        b[o + 3] = alfa;
    }
}
