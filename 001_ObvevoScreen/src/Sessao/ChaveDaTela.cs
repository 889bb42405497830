namespace Obvevo.Screen.Sessao;

using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;

/// <summary>
/// O que torna uma tela <b>a mesma</b>, independente do canal que a pediu. Devem bater tudo.
/// O Modo participa da chave igual ao id e ao tamanho.
/// </summary>
public sealed record ChaveDaTela(
    string DeviceId, ScreenMode Modo, string GdiName, PixelRect Bounds, int Largura, int Altura, int Fps);
