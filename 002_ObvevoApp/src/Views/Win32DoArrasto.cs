using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Obvevo.Core;
using Obvevo.Core.Screen.Api;
using PixelRect = Obvevo.Core.Screen.Api.PixelRect;

namespace Obvevo.App.Views;

// Win32 do palco da sobreposição do arrasto: tornar uma <see cref="Window"/> do Avalonia
// uma janela em camadas, que aceita alpha uniforme e não recebe clique nem entra no Alt+Tab
internal static class Win32DoArrasto
{
    // HWND_TOPMOST: a camada de topo
    private static readonly nint HwndTopmost = new(-1);

    internal const uint WsExTopmost = 0x00000008;
    internal const uint WsExTransparent = 0x00000020;
    internal const uint WsExToolWindow = 0x00000080;
    internal const uint WsExAppWindow = 0x00040000;
    internal const uint WsExLayered = 0x00080000;
    internal const uint WsExNoActivate = 0x08000000;
    private const uint LwaAlpha = 0x00000002;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpNoOwnerZOrder = 0x0200;
    private const int GwlExStyle = -20;
    private const uint WmMouseActivate = 0x0021;
    private const nint MaNoActivate = 3;
    private const uint WmGetMinMaxInfo = 0x0024;
    private const uint WsPopup = 0x80000000;
    private const uint WsCaption = 0x00C00000;
    private const uint WsThickFrame = 0x00040000;
    private const uint WsSysMenu = 0x00080000;
    private const uint WsMinimizeBox = 0x00020000;
    private const uint WsMaximizeBox = 0x00010000;
    private const uint SwpNoZOrderFlag = 0x0004;
    /// <summary>
    /// Byte offset of ptMinTrackSize in MINMAXINFO, after three 8-byte POINTs: ptReserved,
    /// ptMaxSize and ptMaxPosition.
    /// </summary>
    private const int MinTrackSizeOffset = 24;
    private const int VkLButton = 1;
    private const int VkRButton = 2;
    private const int SmSwapButton = 23;

    [DllImport("user32.dll", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    private static extern bool SetLayeredWindowAttributes(nint hwnd, uint chave, byte alfa, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    private static extern bool SetWindowPos(nint hwnd, nint depoisDe, int x, int y,
        int largura, int altura, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    [SupportedOSPlatform("windows")]
    private static extern nint GetWindowLongPtrW(nint hwnd, int indice);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    [SupportedOSPlatform("windows")]
    private static extern nint SetWindowLongPtrW(nint hwnd, int indice, nint valor);

    // o par de 64 bits é só de Windows 64 bits; em 32 bits o de 32 é o que existe
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    [SupportedOSPlatform("windows")]
    private static extern int GetWindowLongW(nint hwnd, int indice);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    [SupportedOSPlatform("windows")]
    private static extern int SetWindowLongW(nint hwnd, int indice, int valor);

    /// <summary>
    /// O bit alto de <c>GetAsyncKeyState</c> é o estado da tecla neste instante, sem
    /// mensagem de mouse nenhuma
    /// </summary>
    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern short GetAsyncKeyState(int tecla);

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern int GetSystemMetrics(int indice);

    /// <summary>O cursor em coordenadas do monitor, o que o Avalonia não devolve fora do palco</summary>
    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern bool GetCursorPos(out Ponto ponto);

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern bool GetWindowRect(nint hwnd, out Ret retangulo);

    private struct Ponto
    {
        public int X;
        public int Y;
    }

    private struct Ret
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Janela em camadas que o clique atravessa, fora da barra de tarefas e do Alt+Tab,
    /// nunca ativada e sempre no topo
    /// </summary>
    public static (uint Estilo, uint Estendido) QueNaoRecebeClique(uint estilo, uint estendido)
        => (estilo, (estendido | WsExTransparent | WsExLayered | WsExToolWindow |
                     WsExNoActivate | WsExTopmost) & ~WsExAppWindow);

    /// <summary>
    /// Estilo da faixa: janela popup sem moldura, em camadas, que não ativa; o clique a
    /// atravessa só quando pedido
    /// </summary>
    public static (uint Estilo, uint Estendido) DaFaixa(uint estilo, uint estendido,
        bool passaClique)
    {
        // Starts from the never-activated style, then drops caption, frame and box bits and sets
        // WS_POPUP, leaving a borderless strip.
        var (e, x) = QueNaoAtiva(estilo, estendido);
        e = (e & ~(WsCaption | WsThickFrame | WsSysMenu | WsMinimizeBox | WsMaximizeBox))
            | WsPopup;
        x |= WsExLayered;

        // Transparent is cleared explicitly so a click-through bit left from an earlier style does
        // not persist.
        return (e, passaClique ? x | WsExTransparent : x & ~WsExTransparent);
    }

    public static nint DaFaixaNoWndProc(nint hwnd, uint mensagem, nint wParam, nint lParam,
        ref bool tratada)
    {
        // A 1x1 minimum track size lets the strip be sized below the system minimum for windows. A
        // zero lParam is left to the default handling.
        if (mensagem == WmGetMinMaxInfo && lParam != 0)
        {
            Marshal.WriteInt32(lParam, MinTrackSizeOffset, 1);
            Marshal.WriteInt32(lParam, MinTrackSizeOffset + 4, 1);
            tratada = true;
            return 0;
        }

        // Any other message goes to the no-activate handler, which leaves tratada untouched unless
        // it is WM_MOUSEACTIVATE.
        return SemAtivarNoClique(hwnd, mensagem, wParam, lParam, ref tratada);
    }

    /// <summary>Janela que nunca é ativada, fora da barra de tarefas, no topo</summary>
    public static (uint Estilo, uint Estendido) QueNaoAtiva(uint estilo, uint estendido)
        => (estilo, (estendido | WsExToolWindow | WsExNoActivate | WsExTopmost)
                    & ~WsExAppWindow);

    /// <summary>
    /// Responde ao WM_MOUSEACTIVATE sem ativar a janela
    /// </summary>
    public static nint SemAtivarNoClique(nint hwnd, uint mensagem, nint wParam, nint lParam,
        ref bool tratada)
    {
        // Returns 0 without setting tratada, so the message still reaches the default procedure.
        if (mensagem != WmMouseActivate) return 0;
        tratada = true;
        // MA_NOACTIVATE: the click is delivered but the window is not activated.
        return MaNoActivate;
    }

    /// <summary>
    /// O cursor em coordenadas do monitor, fora do palco onde o Avalonia já as reporta
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static PixelPoint? Cursor()
        => GetCursorPos(out var ponto) ? new PixelPoint(ponto.X, ponto.Y) : null;

    /// <summary>
    /// Liga ou desliga o clique de passar pela janela, sem mexer em mais nada
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void PassaClique(TopLevel janela, bool passa)
    {
        if (Alca(janela) is not nint hwnd) return;
        // The extended style fits in 32 bits, so the uint cast loses nothing.
        var atual = (uint)LerEstendido(hwnd);
        var nova = passa ? atual | WsExTransparent : atual & ~WsExTransparent;
        // Skips the write when the bit is already as asked.
        if (nova != atual) EscreverEstendido(hwnd, (nint)nova);
    }

    /// <summary>
    /// O botão principal do mouse neste instante; com <c>SM_SWAPBUTTON</c> o principal é
    /// o direito
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool BotaoPrincipalPressionado()
    {
        var botao = GetSystemMetrics(SmSwapButton) != 0 ? VkRButton : VkLButton;
        // The high bit 0x8000 is set while the key is down right now.
        return (GetAsyncKeyState(botao) & 0x8000) != 0;
    }

    /// <summary>
    /// Move e redimensiona a janela direto pela User32, sem mudar a ordem nem ativar
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void Posicionar(TopLevel janela, PixelRect quadro)
    {
        if (Alca(janela) is not nint hwnd) return;
        // With SWP_NOZORDER the insert-after handle of 0 is ignored, so the window stays in its
        // current place in the z-order.
        SetWindowPos(hwnd, 0, quadro.X, quadro.Y, quadro.Width, quadro.Height,
            SwpNoZOrderFlag | SwpNoActivate | SwpNoOwnerZOrder);
    }

    /// <summary>
    /// O retângulo real da janela, em coordenadas do monitor
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static PixelRect? RetanguloDaJanela(TopLevel janela)
    {
        if (Alca(janela) is not nint hwnd || !GetWindowRect(hwnd, out var r)) return null;
        // RECT holds right and bottom edges, not sizes. Left 100 and Right 1380 give a width of
        // 1280.
        return new PixelRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }

    /// <summary>
    /// Janela em camadas com alpha uniforme opaco
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void Compor(TopLevel janela)
    {
        if (Alca(janela) is nint hwnd)
            SetLayeredWindowAttributes(hwnd, 0, 255, LwaAlpha);
    }

    /// <summary>Põe a janela no topo, sem mover, redimensionar nem ativar</summary>
    [SupportedOSPlatform("windows")]
    public static void NaFrente(TopLevel janela)
    {
        if (Alca(janela) is not nint hwnd) return;
        // Position and size arguments are ignored because of SWP_NOMOVE and SWP_NOSIZE; only the
        // topmost insertion applies.
        SetWindowPos(hwnd, HwndTopmost, 0, 0, 0, 0,
            SwpNoMove | SwpNoSize | SwpNoActivate | SwpNoOwnerZOrder);
    }

    /// <summary>
    /// A missing or zero handle yields null, and every helper then does nothing.
    /// </summary>
    private static nint? Alca(TopLevel janela) =>
        janela.TryGetPlatformHandle() is { } handle && handle.Handle != 0 ? handle.Handle : null;

    // o estilo estendido cabe em 32 bits nos dois jeitos
    [SupportedOSPlatform("windows")]
    private static nint LerEstendido(nint hwnd) => IntPtr.Size == 8
        ? GetWindowLongPtrW(hwnd, GwlExStyle)
        : GetWindowLongW(hwnd, GwlExStyle);

    [SupportedOSPlatform("windows")]
    private static void EscreverEstendido(nint hwnd, nint valor)
    {
        // The int cast keeps every bit, since the extended style fits in 32 bits.
        if (IntPtr.Size == 8) SetWindowLongPtrW(hwnd, GwlExStyle, valor);
        else SetWindowLongW(hwnd, GwlExStyle, (int)valor);
    }
}
