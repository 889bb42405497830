/*
 * Holds the Windows implementations of the video-output and virtual-monitor interfaces, plus an
 * empty one for other platforms. SaidasDoWindows lists outputs from the DXGI reader and tags each
 * with a monitor model built from its EDID. TrazerJanelas finds a monitor by GDI name, collects
 * the alt-tab-style windows on it, and moves each one to another monitor, using
 * ResolucaoDoMonitor.Reposicionar to place it. MonitorVirtualDoWindows reads state and
 * availability from the Win32 system. It sends install and remove through ChamadorDoAjudante,
 * which relaunches this same executable elevated and waits for its exit code.
 */
using Obvevo.Core;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;
using Obvevo.Screen.Display;
using Obvevo.Screen.MonitorVirtual;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Obvevo.App.ViewModels;

/// Os monitores que o PC enxerga, lidos dos displays Windows.
/// A leitura (DXGI, EDID) mora em Obvevo.Screen; aqui fica só o que depende do app.
[SupportedOSPlatform("windows")]
public sealed class SaidasDoWindows : ISaidasDeVideo
{
    private readonly SaidasDxgi _leitura = new();

    /// <summary>
    /// A missing EDID passes a null manufacturer and product 0 to ModeloDoMonitor, so every output
    /// still gets a model.
    /// </summary>
    public IReadOnlyList<SaidaDeVideo> Listar() =>
        _leitura.Listar().Select(s => new SaidaDeVideo(
            s.GdiName, s.Nome, s.Bounds, s.Principal,
            OfertaDoMonitorVirtual.ModeloDoMonitor(s.Edid?.Fabricante, s.Edid?.Produto ?? (ushort)0, s.Instancia)))
        .ToList();

    /// O nome que o Windows dá a um monitor que o EDID não nomeou, de "\\.\DISPLAY3" a "Monitor 3".
    public static string NomeReserva(string gdi)
    {
        // Takes the trailing run of digits: "\\.\DISPLAY12" gives "Monitor 12", while a name with
        // no trailing digits is returned unchanged.
        var digitos = new string(gdi.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
        return digitos.Length > 0 ? "Monitor " + digitos : gdi;
    }

    private const int MonitorInfoPrimary = 1;
    private const uint MonitorDefaultToNull = 0;
    /// <summary>
    /// These match the Win32 constants GW_OWNER, GWL_EXSTYLE, WS_EX_TOOLWINDOW and DWMWA_CLOAKED
    /// used by the window filter below.
    /// </summary>
    private const uint GwOwner = 4;
    private const int GwlExStyle = -20;
    private const long WsExToolWindow = 0x80;
    private const uint DwmwaCloaked = 14;

    /// <summary>
    /// Matches MONITORINFOEX. Size must hold the struct size before GetMonitorInfoW, and Device is
    /// the GDI name compared in MonitorDe.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx { public int Size; public Rect Monitor; public Rect Work; public int Flags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device; }

    [StructLayout(LayoutKind.Sequential)] private struct Point { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
    /// <summary>
    /// Matches WINDOWPLACEMENT. Length must be set before GetWindowPlacement, as TrazerJanelas
    /// does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct WindowPlacement { public int Length, Flags, ShowCmd; public Point MinPosition, MaxPosition; public Rect NormalPosition; }

    private delegate bool MonitorEnumProc(nint monitor, nint hdc, ref Rect area, nint dado);
    private delegate bool WindowEnumProc(nint janela, nint dado);

    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint dado);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfoEx info);
    [DllImport("user32.dll")] private static extern bool EnumWindows(WindowEnumProc callback, nint dado);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint janela);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint janela, uint comando);
    [DllImport("user32.dll")] private static extern nint GetWindowLongPtrW(nint janela, int indice);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint janela, uint flags);
    [DllImport("user32.dll")] private static extern bool GetWindowPlacement(nint janela, ref WindowPlacement lugar);
    [DllImport("user32.dll")] private static extern bool SetWindowPlacement(nint janela, ref WindowPlacement lugar);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint janela, uint atributo, out int valor, int tamanho);

    /// <summary>
    /// Returns how many windows SetWindowPlacement accepted. It returns 0 without enumerating when
    /// no monitor carries the source GDI name.
    /// </summary>
    public int TrazerJanelas(SaidaDeVideo de, SaidaDeVideo para)
    {
        var alvo = MonitorDe(de.GdiName);
        if (alvo == 0)
            return 0;

        // Windows are collected during EnumWindows and moved only after the enumeration finishes.
        var janelas = new List<nint>();
        EnumWindows((janela, _) =>
        {
            if (!IsWindowVisible(janela) || GetWindow(janela, GwOwner) != 0)
                return true;                            // janelas sem dono: as que aparecem para alt-tab
            if ((GetWindowLongPtrW(janela, GwlExStyle) & WsExToolWindow) != 0)
                return true;                            // toolwindows não estão no alt-tab
            // A window is skipped only when the DWM call succeeds (HRESULT 0) and reports it
            // cloaked. If the attribute can't be read, the window stays in.
            if (DwmGetWindowAttribute(janela, DwmwaCloaked, out var cloaked, sizeof(int)) == 0 && cloaked != 0)
                return true;                            // janelas ocultas pelo DWM, como as de outras áreas de trabalho
            // With MONITOR_DEFAULTTONULL, a window on no monitor yields 0, which never equals the
            // nonzero alvo.
            if (MonitorFromWindow(janela, MonitorDefaultToNull) == alvo)
                janelas.Add(janela);
            return true;
        }, 0);

        int movidas = 0;
        foreach (var janela in janelas)
        {
            var lugar = new WindowPlacement { Length = Marshal.SizeOf<WindowPlacement>() };
            if (!GetWindowPlacement(janela, ref lugar))
                continue;

            // Only the restored rectangle changes. ShowCmd and the minimized and maximized
            // positions read back are written unchanged.
            var r = lugar.NormalPosition;
            // Example: a window from (100,50) to (900,650), moving from a monitor at (0,0) to one
            // at x 1920 sized 1280x1024. The size stays 800x600. x is 1920+100=2020, within the
            // range 1920..2400, and y stays 50.
            var normal = ResolucaoDoMonitor.Reposicionar(
                new PixelRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top),
                de.Bounds, para.Bounds);

            // Converts the width and height back to Win32's right and bottom edges.
            lugar.NormalPosition = new Rect
            {
                Left = normal.X,
                Top = normal.Y,
                Right = normal.X + normal.Width,
                Bottom = normal.Y + normal.Height
            };
            if (SetWindowPlacement(janela, ref lugar))
                movidas++;
        }
        return movidas;
    }

    /// <summary>
    /// Returns the HMONITOR whose device name matches the GDI name, ignoring case, or 0 if none
    /// does. Returning false stops the enumeration at the first match.
    /// </summary>
    private static nint MonitorDe(string gdi)
    {
        nint achado = 0;
        EnumDisplayMonitors(0, 0, (nint monitor, nint _, ref Rect _, nint _) =>
        {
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
}

/// Nenhuma saída: Mac e Linux.
public sealed class SemSaidas : ISaidasDeVideo
{
    public static SemSaidas Instancia { get; } = new();
    public IReadOnlyList<SaidaDeVideo> Listar() => [];
    public int TrazerJanelas(SaidaDeVideo de, SaidaDeVideo para) => 0;
}

/// O monitor virtual no Windows: o sistema por baixo, a operação acima, e o ajudante elevado chamado
/// pelo caminho do próprio executável.
[SupportedOSPlatform("windows")]
public sealed class MonitorVirtualDoWindows : IMonitorVirtual
{
    private readonly SistemaDoMonitorVirtualWin32 _sistema = new();
    private readonly ChamadorDoAjudante _chamador;

    public MonitorVirtualDoWindows()
    {
        _chamador = new ChamadorDoAjudante(ExecutarElevadoAsync, Diagnostico.Escrever);
    }

    /// <summary>
    /// Availability depends only on the processor architecture and S mode reported by the system.
    /// </summary>
    public bool PodeCriarNestePc => OfertaDoMonitorVirtual.PodeCriarNestePc(_sistema.Arquitetura, _sistema.ModoS);
    public EstadoDoMonitorVirtual LerEstado()
    {
        // A failed read is logged and reported as FacilitadoPeloVisualizadorRemoto instead of
        // being thrown to the interface.
        try { return OfertaDoMonitorVirtual.Estado(_sistema.LerMarca(), _sistema.DispositivosDoVdd()); }
        catch (Exception erro)
        {
            Diagnostico.Escrever("screen: não leu o estado do monitor virtual: " + erro.GetType().Name + ": " + erro.Message);
            return EstadoDoMonitorVirtual.FacilitadoPeloVisualizadorRemoto;
        }
    }
    public Task<SaidaDoAjudante> InstalarAsync(TamanhoDoTablet? tablet, CancellationToken ct) =>
        _chamador.InstalarAsync(tablet, Diagnostico.DefaultPath, ct);
    public Task<SaidaDoAjudante> RemoverAsync(CancellationToken ct) =>
        _chamador.RemoverAsync(Diagnostico.DefaultPath, ct);
    public int Estender() => PcDoWindows.Estender();

    private static async Task<int> ExecutarElevadoAsync(string argumentos, CancellationToken ct)
    {
        // The helper is this same process path relaunched with the helper arguments, using the
        // elevation request that ChamadorDoAjudante builds.
        var executavel = Environment.ProcessPath ?? throw new InvalidOperationException("sem o caminho do executável");
        using var processo = Process.Start(ChamadorDoAjudante.PedidoDePermissao(executavel, argumentos))
                             ?? throw new InvalidOperationException("o Windows não devolveu o processo do ajudante");
        // Cancellation only ends the wait with OperationCanceledException; this code does not stop
        // the helper process.
        await processo.WaitForExitAsync(ct).ConfigureAwait(false);
        return processo.ExitCode;
    }
}
