namespace Obvevo.Screen.MonitorVirtual;

/// <summary>Uma resolução, em pixels: a do tablet, ou um modo do monitor virtual.</summary>
public readonly record struct TamanhoDoTablet(int Largura, int Altura)
{
    /// <summary>Os dois lados dentro do que uma tela de verdade tem: de 320 a 8192 pixels.</summary>
    public bool Plausivel => Largura is >= 320 and <= 8192 && Altura is >= 320 and <= 8192;

    public override string ToString() => $"{Largura}x{Altura}";
}
