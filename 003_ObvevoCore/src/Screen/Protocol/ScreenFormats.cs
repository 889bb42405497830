namespace Obvevo.Core.Screen.Protocol;

/// <summary>Formatos de texto que o protocolo de screen confere antes de usar.</summary>
public static class ScreenFormats
{
    /// <summary>Uma UUID na forma canônica de 36 caracteres (<c>8-4-4-4-12</c>).</summary>
    public static bool IsUuid(string texto) => texto.Length == 36 && Guid.TryParseExact(texto, "D", out _);

    /// <summary>
    /// Um token de convite: 32 bytes em Base64Url sem preenchimento, 43 caracteres
    /// (<see cref="Policy.ScreenInviteTokens"/>).
    /// </summary>
    public static bool IsScreenToken(string texto) =>
        texto.Length == 43 && texto.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>O nome da janela do aparelho: texto não vazio de até 64 caracteres.</summary>
    public static bool IsWindow(string texto) => !string.IsNullOrWhiteSpace(texto) && texto.Length <= 64;
}
