namespace Obvevo.Core.Screen.Api;

/// <summary>Um retângulo em pixels da área de trabalho: canto e tamanho.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height);
