/*
 * Lists the GPU outputs attached to the desktop through a DXGI factory, then adds data from the
 * Windows display-configuration API, the monitor DPI calls and the registry. Listar switches the
 * calling thread to per-monitor v2 DPI awareness and builds a table of active display paths keyed
 * by GDI device name. It then walks each adapter and each of its outputs, passing every attached
 * one to Montar. Montar joins the output to its path entry by GDI name and reads the primary flag,
 * the effective and raw DPI, and the EDID bytes from the registry. Failures are not thrown but
 * collected as text lines, which UltimoDiagnostico exposes once a whole enumeration finishes.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Vortice.DXGI;

namespace Obvevo.Screen.Display;

/// <summary>Enumera as saídas da GPU via <see cref="DXGI"/>, sem entrar numa sessão gráfica.</summary>
/// <remarks>
/// <para>
/// Diferente da captura, isso não abre dispositivo nem cria textura: só a fábrica DXGI é usada.
/// </para>
/// <para>
/// Além das coordenadas, cada saída traz o LUID do adaptador, a instância PnP (que leva ao EDID
/// no registro), a escala, o DPI cru e a frequência atual.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class SaidasDxgi : IEnumeradorDeSaidas
{
    /// <summary>
    /// Replaced only when Listar completes; if Listar throws, the list from the previous run stays.
    /// </summary>
    public IReadOnlyList<string> UltimoDiagnostico { get; private set; } = Array.Empty<string>();

    public IReadOnlyList<SaidaDeVideo> Listar()
    {
        var diag = new List<string>();

        // A consciência de DPI é por thread: sem per-monitor v2 as coordenadas vêm escaladas em HiDPI.
        var ctxAnterior = Win32Tela.SetThreadDpiAwarenessContext(Win32Tela.PER_MONITOR_AWARE_V2);
        try
        {
            // Built once per call and shared by every Montar lookup; an empty table still lets
            // outputs be listed, only without names, refresh rate, connection or EDID.
            var alvos      = LerAlvos(diag);
            var encontrados = new List<SaidaDeVideo>();

            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();

            // Enumeration ends at the first index whose call fails, which DXGI reports past the
            // last adapter; the same holds for outputs below.
            for (uint i = 0; factory.EnumAdapters1(i, out var adapter).Success; i++)
            {
                using (adapter)
                {
                    var desc = adapter.Description1;
                    // HighPart fills the upper 32 bits and LowPart the lower ones, e.g. HighPart 1
                    // and LowPart 5 give 4294967301.
                    var luid = ((long)desc.Luid.HighPart << 32) | desc.Luid.LowPart;

                    for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                    {
                        using (output)
                        {
                            var od = output.Description;
                            if (!od.AttachedToDesktop) { continue; }   // só as saídas ligadas à área de trabalho

                            encontrados.Add(Montar(od, desc.Description, luid, alvos, diag));
                        }
                    }
                }
            }

            // Published only here, so a failed run never leaves a half-built diagnostic list.
            UltimoDiagnostico = diag;
            return encontrados;
        }
        finally
        {
            // Runs in finally so the thread goes back to its previous DPI context even when
            // enumeration throws; a zero previous context is not restored.
            if (ctxAnterior != nint.Zero) { Win32Tela.SetThreadDpiAwarenessContext(ctxAnterior); }
        }
    }

    private static SaidaDeVideo Montar(OutputDescription d, string adaptador, long luid, IReadOnlyDictionary<string, Alvo> alvos, List<string> diag)
    {
        var gdi = d.DeviceName;
        var r   = d.DesktopCoordinates;
        // Converts the edge rectangle into origin plus size, e.g. Left -1920 and Right 0 give X
        // -1920 and width 1920.
        var bounds = new Obvevo.Core.Screen.Api.PixelRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);

        var principal = false;
        // GetMonitorInfoW requires cbSize to be set before the call.
        var mi = new Win32Tela.MONITORINFO { cbSize = (uint)Marshal.SizeOf<Win32Tela.MONITORINFO>() };
        if (Win32Tela.GetMonitorInfoW(d.Monitor, ref mi)) { principal = (mi.dwFlags & Win32Tela.MONITORINFOF_PRIMARY) != 0; }
        else { diag.Add($"{gdi}: GetMonitorInfo falhou"); }

        // DPI efetivo do monitor (MDT_EFFECTIVE_DPI), convertido em porcentagem de escala.
        int escala = 100;
        int hr = Win32Tela.GetDpiForMonitor(d.Monitor, 0, out var dpiEfetivo, out _);
        // Scale is effective DPI relative to 96, e.g. 144 DPI gives 150 and 120 gives 125; on
        // failure it stays at 100.
        if (hr == 0 && dpiEfetivo > 0) { escala = (int)Math.Round(dpiEfetivo * 100d / 96d); }
        else { diag.Add($"{gdi}: GetDpiForMonitor hr=0x{hr:X8}"); }

        // DPI cru (MDT_RAW_DPI) — a densidade física do monitor, independente da escala do Windows.
        int? dpiBruto = null;
        int hrRaw = Win32Tela.GetDpiForMonitor(d.Monitor, 2, out var dpiCru, out _);
        if (hrRaw == 0 && dpiCru > 0) { dpiBruto = (int)dpiCru; }
        else { diag.Add($"{gdi}: GetDpiForMonitor(MDT_RAW_DPI) hr=0x{hrRaw:X8}"); }

        // When no active path matches this GDI name, alvo is null, and the name, refresh rate,
        // connection, embedded flag and instance all fall back below.
        alvos.TryGetValue(gdi.ToUpperInvariant(), out var alvo);
        var instancia = Edid.InstanciaDoCaminho(alvo?.Caminho);
        // The registry is read only when the path yielded an instance.
        var edidBruto = instancia is null ? null : LerEdid(instancia, diag);

        // Priority is the display-config friendly name, then the EDID name, then the trailing GDI
        // digits, e.g. \\.\DISPLAY2 gives "Monitor 2".
        var nome = FirstNonEmpty(alvo?.NomeAmigavel, edidBruto?.Nome) ?? $"Monitor {NumeroDoGdi(gdi)}";

        return new SaidaDeVideo
        {
            GdiName         = gdi,
            Nome            = nome,
            Bounds          = bounds,
            Principal       = principal,
            EscalaPercent   = escala,
            DpiBruto        = dpiBruto,
            HzAtual         = alvo?.Hz,
            RotacaoGraus    = d.Rotation switch { ModeRotation.Rotate90 => 90, ModeRotation.Rotate180 => 180, ModeRotation.Rotate270 => 270, _ => 0 },
            Adaptador       = adaptador,
            AdaptadorLuid   = luid,
            Conexao         = alvo is null ? null : Win32Tela.Conexao(alvo.Tecnologia),
            Embutida        = alvo is not null && Win32Tela.Embutida(alvo.Tecnologia),
            Instancia       = instancia,
            Edid            = edidBruto ?? alvo?.EdidDoQdc
        };
    }

    /// <summary>
    /// Target data of one active display path, stored under that path's source GDI name.
    /// </summary>
    private sealed record Alvo(string NomeAmigavel, string Caminho, uint Tecnologia, double? Hz, EdidInfo? EdidDoQdc);

    /// <summary>Indexa os caminhos de exibição pelo GDI name (<c>\\.\DISPLAY1</c>…), que é o elo com o <c>DXGI_OUTPUT_DESC</c>.</summary>
    private static Dictionary<string, Alvo> LerAlvos(List<string> diag)
    {
        var alvos = new Dictionary<string, Alvo>(StringComparer.OrdinalIgnoreCase);

        uint nPaths = 0, nModes = 0;
        int rc = Win32Tela.ERROR_INSUFFICIENT_BUFFER;
        // Up to three rounds: ERROR_INSUFFICIENT_BUFFER from QueryDisplayConfig means the sizes
        // changed since they were fetched, so they are fetched again; any other result ends the
        // loop.
        for (int tent = 0; tent < 3 && rc == Win32Tela.ERROR_INSUFFICIENT_BUFFER; tent++)
        {
            rc = Win32Tela.GetDisplayConfigBufferSizes(Win32Tela.QDC_ONLY_ACTIVE_PATHS, out nPaths, out nModes);
            if (rc != Win32Tela.ERROR_SUCCESS) { break; }

            var paths = new Win32Tela.DISPLAYCONFIG_PATH_INFO[nPaths];
            var modes = new MonitorVirtual.PrincipalDoWindows.ModoDoCcd[nModes];
            // The call rewrites nPaths and nModes with the counts actually filled, so the loop
            // below uses the updated path count.
            rc = Win32Tela.QueryDisplayConfig(Win32Tela.QDC_ONLY_ACTIVE_PATHS, ref nPaths, paths, ref nModes, modes, 0);
            if (rc != Win32Tela.ERROR_SUCCESS) { continue; }

            for (int i = 0; i < nPaths; i++)
            {
                var p = paths[i];

                var src = new Win32Tela.DISPLAYCONFIG_SOURCE_DEVICE_NAME
                {
                    header = new Win32Tela.DISPLAYCONFIG_DEVICE_INFO_HEADER
                    {
                        type      = Win32Tela.DISPLAYCONFIG_DEVICE_INFO_TYPE_SOURCE_NAME,
                        size      = (uint)Marshal.SizeOf<Win32Tela.DISPLAYCONFIG_SOURCE_DEVICE_NAME>(),
                        adapterId = p.sourceInfo.adapterId,
                        id        = p.sourceInfo.id
                    },
                    viewGdiDeviceName = ""
                };
                // If either name lookup fails, this path is skipped and a diagnostic line is
                // added.
                int rcSrc = Win32Tela.DisplayConfigGetDeviceInfo(ref src);
                if (rcSrc != Win32Tela.ERROR_SUCCESS) { diag.Add($"caminho {i}: SOURCE_NAME erro {rcSrc}"); continue; }

                var tgt = new Win32Tela.DISPLAYCONFIG_TARGET_DEVICE_NAME
                {
                    header = new Win32Tela.DISPLAYCONFIG_DEVICE_INFO_HEADER
                    {
                        type      = Win32Tela.DISPLAYCONFIG_DEVICE_INFO_TYPE_TARGET_NAME,
                        size      = (uint)Marshal.SizeOf<Win32Tela.DISPLAYCONFIG_TARGET_DEVICE_NAME>(),
                        adapterId = p.targetInfo.adapterId,
                        id        = p.targetInfo.id
                    },
                    monitorFriendlyDeviceName = "",
                    monitorDevicePath         = ""
                };
                int rcTgt = Win32Tela.DisplayConfigGetDeviceInfo(ref tgt);
                if (rcTgt != Win32Tela.ERROR_SUCCESS) { diag.Add($"caminho {i}: TARGET_NAME erro {rcTgt}"); continue; }

                // Refresh rate is a fraction, e.g. 59940/1000 gives 59.94; a zero denominator
                // yields null instead of a division.
                double? hz = p.targetInfo.refreshRate.Denominator == 0 ? null
                    : Math.Round((double)p.targetInfo.refreshRate.Numerator / p.targetInfo.refreshRate.Denominator, 2);

                // Only when edidIdsValid (bit 2, value 4u) of flags is set is an EdidInfo built from
                // the manufacturer and product codes; otherwise null.
                var edid = (tgt.flags & 4u) != 0
                    ? new EdidInfo(Edid.FabricanteDoQueryDisplayConfig(tgt.edidManufactureId),
                                   tgt.edidProductCodeId, 0, null, NuloSeVazio(tgt.monitorFriendlyDeviceName), 0, 0, null, null, null, false, 0, 0)
                    : null;

                // TryAdd keeps the first path for a GDI name, so later paths sharing the same
                // source are dropped.
                alvos.TryAdd(src.viewGdiDeviceName,
                    new Alvo(tgt.monitorFriendlyDeviceName ?? "", tgt.monitorDevicePath ?? "", tgt.outputTechnology, hz, edid));
            }
        }
        // Also logs three rounds that all ended with ERROR_INSUFFICIENT_BUFFER; whatever table was
        // built, possibly empty, is still returned.
        if (rc != Win32Tela.ERROR_SUCCESS) { diag.Add($"QueryDisplayConfig erro {rc}"); }
        return alvos;
    }

    private static EdidInfo? LerEdid(string instancia, List<string> diag)
    {
        // Os bytes do EDID ficam no registro — não precisa de CM_Open_Device_Interface nem de SetupAPI.
        try
        {
            // A missing key makes k null, which falls through to the "no EDID in registry"
            // message.
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Enum\{instancia}\Device Parameters");
            if (k?.GetValue("EDID") is byte[] bytes)
            {
                var info = Edid.Ler(bytes);
                // A null from Edid.Ler is logged with the byte count and returned as is.
                if (info is null) { diag.Add($"{instancia}: EDID de {bytes.Length} bytes sem cabeçalho"); }
                return info;
            }
            diag.Add($"{instancia}: sem EDID no registro");
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        { diag.Add($"{instancia}: EDID ilegível ({ex.GetType().Name})"); }
        // Only security, access and IO errors are caught; any other exception propagates out of
        // Listar.
        return null;
    }

    /// <summary>
    /// Whitespace-only strings count as empty; returns null when every argument is empty.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] v) => v.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
    private static string? NuloSeVazio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    internal static string NumeroDoGdi(string gdi)
    {
        int i = gdi.Length;
        // Scans backward over trailing ASCII digits, e.g. \\.\DISPLAY12 stops before "12"; a name
        // without trailing digits is returned whole.
        while (i > 0 && char.IsAsciiDigit(gdi[i - 1])) { i--; }
        return i < gdi.Length ? gdi[i..] : gdi;
    }
}
