namespace Obvevo.Screen.Sessao;

using Obvevo.Core.Screen.Api;

/// <summary>
/// Qual superfície a captura leva: um monitor inteiro, ou parte de um.
/// </summary>
/// <param name="GdiName">Identifica o monitor onde a área mora (ex.: <c>\\.\DISPLAY2</c>).</param>
/// <param name="Bounds">A área, em pixels do espaço virtual do Windows.</param>
public readonly record struct AlvoDeCaptura(string GdiName, PixelRect Bounds);
