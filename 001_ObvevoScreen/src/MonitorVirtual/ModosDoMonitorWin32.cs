using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Xml;
using System.Xml.Linq;
using Obvevo.Screen.Display;
using static Obvevo.Screen.Display.Win32Tela;

namespace Obvevo.Screen.MonitorVirtual;

/// <summary>
/// Os modos dos monitores pelo Win32: EnumDisplaySettings e ChangeDisplaySettingsEx para o
/// modo, e a topologia do CCD (QueryDisplayConfig/SetDisplayConfig) para a principal e para
/// tirar o VDD da área de trabalho ou religá-lo, com a conta de <see cref="CaminhosDoVdd"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ModosDoMonitorWin32 : IModosDoMonitor
{
    private const int EnumCurrentSettings = -1;
    private const uint DmPosition = 0x00000020;
    private const uint DmPelsWidth = 0x00080000;
    private const uint DmPelsHeight = 0x00100000;
    private const uint DmDisplayFrequency = 0x00400000;
    private const uint CdsUpdateRegistry = 0x00000001;
    private const uint CdsNoReset = 0x10000000;
    private const int DispChangeBadMode = -2;
    private const int ErrorNotFound = 1168;
    private const uint QdcAllPaths = 0x1;
    private const uint SdcApply = 0x00000080;
    private const uint SdcUseSuppliedDisplayConfig = 0x00000020;
    private const uint SdcSaveToDatabase = 0x00000200;
    private const uint SdcAllowChanges = 0x00000400;
    /// <summary>
    /// This applies the supplied paths and modes and saves them to the display database so they
    /// persist. It also lets Windows adjust what it must to make them work.
    /// </summary>
    private const uint SdcComOsCaminhos = SdcApply | SdcUseSuppliedDisplayConfig | SdcSaveToDatabase | SdcAllowChanges;

    public (int Largura, int Altura)? Atual(string gdiName)
    {
        var modo = NovoModo();
        return EnumDisplaySettingsW(gdiName, EnumCurrentSettings, ref modo)
            ? ((int)modo.dmPelsWidth, (int)modo.dmPelsHeight)
            : null;
    }

    public IReadOnlyCollection<TamanhoDoTablet> Lista(string gdiName)
    {
        // A set, because the same size repeats once per frequency and colour depth.
        var lista = new HashSet<TamanhoDoTablet>();
        var modo = NovoModo();
        for (var i = 0; EnumDisplaySettingsW(gdiName, i, ref modo); i++)
            lista.Add(new TamanhoDoTablet((int)modo.dmPelsWidth, (int)modo.dmPelsHeight));
        return lista;
    }

    /// <summary>A primeira resolução do vdd_settings.xml da pasta para onde a chave do VDD aponta.</summary>
    public TamanhoDoTablet? PadraoDoVdd()
    {
        var sistema = new SistemaDoMonitorVirtualWin32();
        if (sistema.CaminhoDoVdd() is not { } pasta) return null;
        try
        {
            var xml = sistema.LerTexto(Path.Combine(pasta, "vdd_settings.xml"));
            var primeira = xml is null ? null : XDocument.Parse(xml).Descendants("resolution").FirstOrDefault();
            return primeira is null
                ? null
                : new TamanhoDoTablet((int?)primeira.Element("width") ?? 0, (int?)primeira.Element("height") ?? 0);
        }
        catch (Exception ex) when (ex is XmlException or FormatException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Um modo da lista com esse tamanho, de preferência na frequência em vigor, gravado
    /// no registro.
    /// </summary>
    public int Trocar(string gdiName, TamanhoDoTablet modo)
    {
        var atual = NovoModo();
        var hz = EnumDisplaySettingsW(gdiName, EnumCurrentSettings, ref atual) ? atual.dmDisplayFrequency : 0;
        DEVMODEW? escolhido = null;
        var candidato = NovoModo();
        for (var i = 0; EnumDisplaySettingsW(gdiName, i, ref candidato); i++)
        {
            if (candidato.dmPelsWidth != modo.Largura || candidato.dmPelsHeight != modo.Altura) continue;
            // The first mode of the size is kept unless one at the current frequency appears, and
            // the last such one wins. With modes 1920x1080 at 60 and 144, the result is 144 when
            // 144 is in use and 60 when 75 is in use.
            if (escolhido is null || candidato.dmDisplayFrequency == hz) escolhido = candidato;
        }
        // DISP_CHANGE_BADMODE: no listed mode has that size.
        if (escolhido is not { } novo) return DispChangeBadMode;
        // Only size and frequency are applied; position, depth and the other fields copied from
        // the enumerated mode stay out.
        novo.dmFields = DmPelsWidth | DmPelsHeight | DmDisplayFrequency;
        return ChangeDisplaySettingsExW(gdiName, ref novo, 0, CdsUpdateRegistry, 0);
    }

    /// <summary>Desloca os modos de fonte para que o deste monitor fique na origem.</summary>
    public int TornarPrincipal(string gdiName)
    {
        if (Topologia(QDC_ONLY_ACTIVE_PATHS) is not var (caminhos, modos)) return ErrorNotFound;
        var indice = Array.FindIndex(caminhos, c => string.Equals(NomeDaFonte(c), gdiName, StringComparison.OrdinalIgnoreCase));
        if (indice < 0) return ErrorNotFound;
        var modo = caminhos[indice].sourceInfo.modeInfoIdx;
        // A path with no source mode, or whose index is outside the array, has no position to
        // shift.
        if (modo >= modos.Length || modos[modo].TipoDeInfo != PrincipalDoWindows.TipoFonte) return ErrorNotFound;
        // Already at the origin: it is the primary.
        if (!PrincipalDoWindows.Deslocar(modos, modo)) return 0;
        return SetDisplayConfig((uint)caminhos.Length, caminhos, (uint)modos.Length, modos, SdcComOsCaminhos);
    }

    /// <summary>
    /// Tira o VDD da área de trabalho: a topologia atual sem os caminhos dele, gravada no banco
    /// de telas; se o Windows nega, desliga a fonte dele pelo ChangeDisplaySettingsEx.
    /// </summary>
    public static ResultadoDeSoltar SoltarOVdd()
    {
        // All paths, inactive ones included, decide the two early cases without changing the
        // display.
        if (Topologia(QdcAllPaths) is not var (todos, _)) return new ResultadoDeSoltar(ComoSoltou.Falhou, ErrorNotFound);
        var doVddEmTodos = todos.Select(EDoVdd).ToArray();
        if (!todos.Where((c, i) => doVddEmTodos[i] && (c.flags & CaminhosDoVdd.Ativo) != 0).Any())
            return new ResultadoDeSoltar(ComoSoltou.JaEstavaSolto);
        // When only the VDD is active, removing it would leave no display.
        if (!todos.Where((c, i) => !doVddEmTodos[i] && (c.flags & CaminhosDoVdd.Ativo) != 0).Any())
            return new ResultadoDeSoltar(ComoSoltou.UnicaTela);

        if (Topologia(QDC_ONLY_ACTIVE_PATHS) is not var (ativos, modosAtivos)) return new ResultadoDeSoltar(ComoSoltou.Falhou, ErrorNotFound);
        var doVdd = ativos.Select(EDoVdd).ToArray();
        var (caminhos, modos) = CaminhosDoVdd.Sem(ativos, modosAtivos, doVdd);
        // If the VDD held the primary, the first display left takes the origin.
        if (!caminhos.Any(c => NaOrigem(modos, c.sourceInfo.modeInfoIdx)))
            PrincipalDoWindows.Deslocar(modos, caminhos[0].sourceInfo.modeInfoIdx);
        var codigo = SetDisplayConfig((uint)caminhos.Length, caminhos, (uint)modos.Length, modos, SdcComOsCaminhos);
        if (codigo == 0) return new ResultadoDeSoltar(ComoSoltou.Solto);

        // The fallback: the VDD's source set to 0x0 in the registry, then applied.
        var fonte = ativos.Where((_, i) => doVdd[i]).Select(NomeDaFonte).FirstOrDefault(n => n is not null);
        var cds = fonte is null ? DispChangeBadMode : DesligarFonte(fonte);
        // Both codes travel in the result, so a fallback success still shows why SetDisplayConfig
        // refused.
        return cds == 0
            ? new ResultadoDeSoltar(ComoSoltou.SoltoPeloCds, codigo, cds)
            : new ResultadoDeSoltar(ComoSoltou.Falhou, codigo, cds);
    }

    /// <summary>Religa só o VDD, num caminho livre, sem mexer nos caminhos ativos.</summary>
    public static ResultadoDeReligar ReligarOVdd()
    {
        if (Topologia(QdcAllPaths) is not var (todos, modos)) return new ResultadoDeReligar(ComoReligou.Falhou, ErrorNotFound);
        var novo = CaminhosDoVdd.ComOVdd(todos, modos, todos.Select(EDoVdd).ToArray(), out var jaAtivo);
        // Null with jaAtivo set means the VDD was already on; any other null means no free path
        // was found for it.
        if (novo is not var (caminhos, novosModos))
            return new ResultadoDeReligar(jaAtivo ? ComoReligou.JaEstava : ComoReligou.SemCaminho);
        var codigo = SetDisplayConfig((uint)caminhos.Length, caminhos, (uint)novosModos.Length, novosModos, SdcComOsCaminhos);
        return codigo == 0 ? new ResultadoDeReligar(ComoReligou.Religado) : new ResultadoDeReligar(ComoReligou.Falhou, codigo);
    }

    private static int DesligarFonte(string gdiName)
    {
        var modo = NovoModo();
        // Width, height and position are all zero, with their fields flagged, so the source gets a
        // 0x0 mode. CdsNoReset only writes that to the registry.
        modo.dmFields = DmPosition | DmPelsWidth | DmPelsHeight;
        var cds = ChangeDisplaySettingsExW(gdiName, ref modo, 0, CdsUpdateRegistry | CdsNoReset, 0);
        // The null call applies every change pending in the registry. If the first call fails, its
        // code is returned and nothing is applied.
        return cds != 0 ? cds : ChangeDisplaySettingsExW(null, 0, 0, 0, 0);
    }

    private static bool NaOrigem(PrincipalDoWindows.ModoDoCcd[] modos, uint indice)
        => indice < modos.Length && modos[indice].TipoDeInfo == PrincipalDoWindows.TipoFonte && modos[indice].X == 0 && modos[indice].Y == 0;

    /// <summary>Os caminhos e os modos do CCD; tenta de novo quando a topologia muda no meio.</summary>
    private static (DISPLAYCONFIG_PATH_INFO[] Caminhos, PrincipalDoWindows.ModoDoCcd[] Modos)? Topologia(uint flags)
    {
        // Three tries. ERROR_INSUFFICIENT_BUFFER means the topology grew between the size query
        // and the read.
        for (var tentativa = 0; tentativa < 3; tentativa++)
        {
            if (GetDisplayConfigBufferSizes(flags, out var nCaminhos, out var nModos) != ERROR_SUCCESS) return null;
            var caminhos = new DISPLAYCONFIG_PATH_INFO[nCaminhos];
            var modos = new PrincipalDoWindows.ModoDoCcd[nModos];
            var rc = QueryDisplayConfig(flags, ref nCaminhos, caminhos, ref nModos, modos, 0);
            if (rc == ERROR_INSUFFICIENT_BUFFER) continue;
            if (rc != ERROR_SUCCESS) return null;
            // The query can fill fewer entries than were sized, so both arrays are cut to the
            // counts it wrote back.
            return (caminhos[..(int)nCaminhos], modos[..(int)nModos]);
        }
        return null;
    }

    private static string? NomeDaFonte(DISPLAYCONFIG_PATH_INFO caminho)
    {
        var fonte = new DISPLAYCONFIG_SOURCE_DEVICE_NAME
        {
            header = new DISPLAYCONFIG_DEVICE_INFO_HEADER
            {
                type = DISPLAYCONFIG_DEVICE_INFO_TYPE_SOURCE_NAME,
                size = (uint)Marshal.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>(),
                adapterId = caminho.sourceInfo.adapterId,
                id = caminho.sourceInfo.id,
            },
            viewGdiDeviceName = "",
        };
        return DisplayConfigGetDeviceInfo(ref fonte) == ERROR_SUCCESS ? fonte.viewGdiDeviceName : null;
    }

    /// <summary>O alvo do caminho é o monitor do VDD: pelo fabricante e produto do EDID, ou pela instância.</summary>
    private static bool EDoVdd(DISPLAYCONFIG_PATH_INFO caminho)
    {
        var alvo = new DISPLAYCONFIG_TARGET_DEVICE_NAME
        {
            header = new DISPLAYCONFIG_DEVICE_INFO_HEADER
            {
                type = DISPLAYCONFIG_DEVICE_INFO_TYPE_TARGET_NAME,
                size = (uint)Marshal.SizeOf<DISPLAYCONFIG_TARGET_DEVICE_NAME>(),
                adapterId = caminho.targetInfo.adapterId,
                id = caminho.targetInfo.id,
            },
            monitorFriendlyDeviceName = "",
            monitorDevicePath = "",
        };
        if (DisplayConfigGetDeviceInfo(ref alvo) != ERROR_SUCCESS) return false;
        // edidIdsValid is bit 2 (value 4) of the flags.
        var fabricante = (alvo.flags & 4u) != 0 ? Edid.FabricanteDoQueryDisplayConfig(alvo.edidManufactureId) : "";
        // Without EDID ids the manufacturer is empty, and a device path with no instance passes an
        // empty instance.
        var modelo = OfertaDoMonitorVirtual.ModeloDoMonitor(fabricante, alvo.edidProductCodeId, Edid.InstanciaDoCaminho(alvo.monitorDevicePath) ?? "");
        return modelo is not null && OfertaDoMonitorVirtual.EMonitorDoVdd(modelo);
    }

    /// <summary>
    /// dmSize tells the API which DEVMODEW layout it is given; the string fields start empty rather
    /// than null.
    /// </summary>
    private static DEVMODEW NovoModo() => new() { dmSize = (ushort)Marshal.SizeOf<DEVMODEW>(), dmDeviceName = "", dmFormName = "" };

    /// <summary>O DEVMODEW na forma de monitor (220 bytes).</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODEW
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion;
        public ushort dmDriverVersion;
        public ushort dmSize;
        public ushort dmDriverExtra;
        public uint dmFields;
        /// <summary>
        /// This is the display arm of the union: position, orientation and fixed output sit where
        /// the printer fields would be.
        /// </summary>
        public int dmPositionX;
        public int dmPositionY;
        public uint dmDisplayOrientation;
        public uint dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel;
        public uint dmPelsWidth;
        public uint dmPelsHeight;
        public uint dmDisplayFlags;
        public uint dmDisplayFrequency;
        public uint dmICMMethod;
        public uint dmICMIntent;
        public uint dmMediaType;
        public uint dmDitherType;
        public uint dmReserved1;
        public uint dmReserved2;
        public uint dmPanningWidth;
        public uint dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsW(string gdiName, int modo, ref DEVMODEW devMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsExW(string gdiName, ref DEVMODEW devMode, nint janela, uint flags, nint parametro);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsExW(string? gdiName, nint devMode, nint janela, uint flags, nint parametro);

    [DllImport("user32.dll")]
    private static extern int SetDisplayConfig(uint nCaminhos, [In] DISPLAYCONFIG_PATH_INFO[] caminhos, uint nModos, [In] PrincipalDoWindows.ModoDoCcd[] modos, uint flags);
}
