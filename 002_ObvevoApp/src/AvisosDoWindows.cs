using System.Runtime.InteropServices;

namespace Obvevo.App;

/// <summary>
/// Se o Windows aceita avisos agora (SHQueryUserNotificationState): tela bloqueada,
/// tela cheia, apresentação e o silêncio do Windows calam as notificações na tela.
/// </summary>
public static class AvisosDoWindows
{
    /// <summary>
    /// O motivo de o Windows não aceitar avisos agora; null quando aceita, quando não
    /// dá para saber, e fora do Windows.
    /// </summary>
    public static string? PorQueNaoAceita()
    {
        if (!OperatingSystem.IsWindows() || SHQueryUserNotificationState(out var estado) != 0)
        {
            return null;
        }
        return estado switch
        {
            1 => "tela bloqueada ou protetor de tela",
            2 => "um programa em tela cheia",
            3 => "um jogo em tela cheia",
            4 => "modo de apresentação",
            6 => "o silêncio do Windows depois da instalação",
            7 => "um app da Loja em tela cheia",
            _ => null,
        };
    }

    [DllImport("shell32.dll")] private static extern int SHQueryUserNotificationState(out int estado);
}
