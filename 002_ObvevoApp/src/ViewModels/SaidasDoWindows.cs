/*
 * Implements ISaidasDeVideo on Windows. Listar converts each output read by SaidasDxgi into the
 * app's SaidaDeVideo, deriving Modelo from the EDID vendor code, product code and instance.
 * TrazerJanelas finds the source output's monitor handle by GdiName and collects the user-facing
 * top-level windows on it. It then rewrites each window's restored position through
 * ResolucaoDoMonitor.Reposicionar onto the target Bounds. The declarations below mirror the user32
 * and dwmapi signatures these calls need.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Obvevo.Core.Screen.Api;
using Obvevo.Screen.Display;
using Obvevo.Screen.MonitorVirtual;

namespace Obvevo.App.ViewModels;

[SupportedOSPlatform("windows")]
public sealed class SaidasDoWindows : ISaidasDeVideo
{
    private readonly SaidasDxgi _leitura = new();

    public IReadOnlyList<SaidaDeVideo> Listar()
    {
        var saidas = new List<SaidaDeVideo>();
        saidas.AddRange(_leitura.Listar().Select(ParaAInterface));
        return new ReadOnlyCollection<SaidaDeVideo>(saidas);
    }

    /// <summary>
    /// Without EDID, ModeloDoMonitor gets a null vendor and product 0.
    /// </summary>
    public static SaidaDeVideo ParaAInterface(Obvevo.Screen.Display.SaidaDeVideo s)
        => new SaidaDeVideo(s.GdiName, s.Nome, s.Bounds, s.Principal,
            OfertaDoMonitorVirtual.ModeloDoMonitor(s.Edid?.Fabricante,
                s.Edid?.Produto ?? 0, s.Instancia), s.Embutida);

    /// O rótulo da Microsoft para quem não respondeu ao EDID é o mesmo para todos — sem o "DISPLAY9"
    /// ao lado ninguém acha qual delas pedir de volta.
    public static string NomeReserva(string gdi)
    {
        // Takes the trailing run of digits, so \\.\DISPLAY12 becomes "Monitor 12"; a name that
        // does not end in a digit is returned unchanged.
        string sufixo = new string(gdi.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
        return sufixo.Length > 0 ? "Monitor " + sufixo : gdi;
    }

    /// Traz as janelas para a tela nova e as deixa do tamanho que cabe nela.
    public int TrazerJanelas(SaidaDeVideo de, SaidaDeVideo para)
    {
        // With no handle for the source output, nothing moves and 0 is returned.
        nint alvo = MonitorDe(de.GdiName);
        if (alvo == 0) return 0;

        var janelas = new List<nint>();
        // Windows are only collected here and moved afterwards in a separate loop. The callback
        // always returns true, so every top-level window is visited.
        EnumWindows((janela, _) =>
        {
            // Skips invisible, owned and tool windows, and cloaked ones; the cloak value counts
            // only when the DWM call returned 0.
            if (!IsWindowVisible(janela) || GetWindow(janela, GwOwner) != 0) return true;
            if ((GetWindowLongPtrW(janela, GwlExStyle) & WsExToolWindow) != 0) return true;
            if (DwmGetWindowAttribute(janela, DwmwaCloaked, out int cloaked, 4) == 0 && cloaked != 0) return true;
            // With MonitorDefaultToNull, a window on no monitor yields 0, which never equals the
            // nonzero alvo.
            if (MonitorFromWindow(janela, MonitorDefaultToNull) == alvo) janelas.Add(janela);
            return true;
        }, 0);
        int movidas = 0;
        foreach (nint janela in janelas)
        {
            // Length must hold the struct size before GetWindowPlacement fills it; windows whose
            // placement can't be read are skipped.
            var lugar = new WindowPlacement { Length = Marshal.SizeOf<WindowPlacement>() };
            if (!GetWindowPlacement(janela, ref lugar)) continue;
            // NormalPosition is the restored rectangle, so a maximized or minimized window keeps
            // its ShowCmd and only its restored bounds move. The edges are turned into a width and
            // height for Reposicionar and back again afterwards.
            Rect r = lugar.NormalPosition;
            var nova = ResolucaoDoMonitor.Reposicionar(
                new PixelRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top),
                de.Bounds, para.Bounds);
            lugar.NormalPosition = new Rect { Left = nova.X, Top = nova.Y, Right = nova.X + nova.Width, Bottom = nova.Y + nova.Height };
            if (SetWindowPlacement(janela, ref lugar)) movidas++;
        }
        return movidas;
    }

    /// O par que casa com uma saída, dentro do que o Windows ainda lista. Zero é "não achei".
    private static nint MonitorDe(string gdi)
    {
        nint achado = 0;
        // Returning false stops the enumeration at the first monitor whose device name equals gdi,
        // ignoring case.
        EnumDisplayMonitors(0, 0, (nint monitor, nint _, ref Rect _, nint _) =>
        {
            // Size is set to the extended struct so that GetMonitorInfoW also fills Device.
            var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
            if (GetMonitorInfoW(monitor, ref info) && string.Equals(info.Device, gdi, StringComparison.OrdinalIgnoreCase))
            {
                achado = monitor;
                return false;
            }
            return true;
        }, 0);
        return achado;
    }

    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(
        nint hdc, nint clip, MonitorEnumProc callback, nint dado);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfoEx info);
    [DllImport("user32.dll")] private static extern bool EnumWindows(WindowEnumProc callback, nint dado);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint janela);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint janela, uint comando);
    [DllImport("user32.dll")] private static extern nint GetWindowLongPtrW(nint janela, int indice);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint janela, uint flags);
    [DllImport("user32.dll")] private static extern bool GetWindowPlacement(nint janela, ref WindowPlacement lugar);
    [DllImport("user32.dll")] private static extern bool SetWindowPlacement(nint janela, ref WindowPlacement lugar);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint janela, uint atributo, out int valor, int tamanho);

    private const int MonitorInfoPrimary = 1;
    private const uint MonitorDefaultToNull = 0;
    private const uint GwOwner = 4;
    private const int GwlExStyle = -20;
    private const long WsExToolWindow = 0x00000080;
    private const uint DwmwaCloaked = 14;

    private delegate bool MonitorEnumProc(nint monitor, nint hdc, ref Rect area, nint dado);
    private delegate bool WindowEnumProc(nint janela, nint dado);

    [StructLayout(LayoutKind.Sequential)] private struct Point { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size;
        public Rect Monitor;
        public Rect Work;
        public int Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct WindowPlacement
    {
        public int Length;
        public int Flags;
        public int ShowCmd;
        public Point MinPosition;
        public Point MaxPosition;
        public Rect NormalPosition;
    }
}
