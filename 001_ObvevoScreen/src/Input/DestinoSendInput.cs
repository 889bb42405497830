using Obvevo.Core.Screen.Protocol;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using static Obvevo.Screen.Display.Win32Tela;

namespace Obvevo.Screen.Input;

/// <summary>
/// O mouse do Windows por SendInput: posições absolutas na área de trabalho virtual
/// inteira (0 a 65535 de ponta a ponta), botões e roda.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DestinoSendInput
{
    private const uint InputMouse = 0;
    private const uint Move = 0x0001;
    private const uint LeftDown = 0x0002;
    private const uint LeftUp = 0x0004;
    private const uint RightDown = 0x0008;
    private const uint RightUp = 0x0010;
    private const uint MiddleDown = 0x0020;
    private const uint MiddleUp = 0x0040;
    private const uint Wheel = 0x0800;
    private const uint HWheel = 0x1000;
    private const uint VirtualDesk = 0x4000;
    private const uint Absolute = 0x8000;

    /// <summary>Leva o ponteiro ao ponto (x, y), já na escala de 0 a 65535.</summary>
    public bool Mover(int x, int y) => Enviar(new MOUSEINPUT { dx = x, dy = y, dwFlags = Move | Absolute | VirtualDesk });

    /// <summary>Aperta ou solta um botão (ScreenInputButton: 1 esquerdo, 2 direito, 3 do meio).</summary>
    public bool Botao(byte botao, bool apertado) => Enviar(new MOUSEINPUT
    {
        dwFlags = botao switch
        {
            ScreenInputButton.Right => apertado ? RightDown : RightUp,
            ScreenInputButton.Middle => apertado ? MiddleDown : MiddleUp,
            _ => apertado ? LeftDown : LeftUp,
        },
    });

    /// <summary>Gira a roda: <paramref name="dy"/> na vertical, <paramref name="dx"/> na horizontal.</summary>
    public bool Rodar(int dx, int dy)
    {
        var certo = true;
        if (dy != 0) certo &= Enviar(new MOUSEINPUT { mouseData = dy, dwFlags = Wheel });
        if (dx != 0) certo &= Enviar(new MOUSEINPUT { mouseData = dx, dwFlags = HWheel });
        return certo;
    }

    private static bool Enviar(MOUSEINPUT mouse)
    {
        var entrada = new INPUT { type = InputMouse, mi = mouse };
        return SendInput(1, [entrada], Marshal.SizeOf<INPUT>()) == 1;
    }
}
