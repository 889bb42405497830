using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Obvevo.Screen.MonitorVirtual;

namespace Obvevo.Screen.Display;

/// <summary>
/// As chamadas do Win32 sobre monitores: DPI, dados do monitor e a configuração de exibição
/// (caminhos, modos e nomes dos dispositivos). Só os campos que se leem; o resto das estruturas
/// é só espaço, para o tamanho bater com o nativo.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Win32Tela
{
    public const int ERROR_SUCCESS = 0;
    /// <summary>
    /// QueryDisplayConfig returns this when paths or modes were added between
    /// GetDisplayConfigBufferSizes and the query.
    /// </summary>
    public const int ERROR_INSUFFICIENT_BUFFER = 122;
    public const uint QDC_ONLY_ACTIVE_PATHS = 0x2;
    public const uint MONITORINFOF_PRIMARY = 0x1;
    public const uint DISPLAYCONFIG_DEVICE_INFO_TYPE_SOURCE_NAME = 1;
    public const uint DISPLAYCONFIG_DEVICE_INFO_TYPE_TARGET_NAME = 2;

    /// <summary>DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2.</summary>
    public static readonly nint PER_MONITOR_AWARE_V2 = -4;

    /// <summary>
    /// cbSize sits at 0, then rcMonitor and rcWork as two 16-byte RECTs (bytes 4 to 35), so dwFlags
    /// is at 36 and the whole struct is 40 bytes. cbSize must hold 40 before GetMonitorInfoW.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    public struct MONITORINFO
    {
        [FieldOffset(0)] public uint cbSize;
        [FieldOffset(36)] public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LUID
    {
        /// <summary>
        /// LowPart is unsigned, so it widens without sign extension in Valor: HighPart 1 with
        /// LowPart 0x80000000 gives 0x180000000, not a negative value.
        /// </summary>
        public uint LowPart;
        public int HighPart;

        /// <summary>Os 64 bits juntos, a parte alta em cima.</summary>
        public readonly long Valor => ((long)HighPart << 32) | LowPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_RATIONAL
    {
        public uint Numerator;
        public uint Denominator;
    }

    /// <summary>
    /// adapterId takes 8 bytes, id 4 and modeInfoIdx 4, then 4 unnamed bytes of status flags: 20 in
    /// all.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 20)]
    public struct DISPLAYCONFIG_PATH_SOURCE_INFO
    {
        [FieldOffset(0)] public LUID adapterId;
        [FieldOffset(8)] public uint id;
        [FieldOffset(12)] public uint modeInfoIdx;
    }

    /// <summary>
    /// Bytes 20 to 27, 36 to 39 and 44 to 47 are the fields left unread. The 48-byte size keeps
    /// refreshRate and targetAvailable at the offsets the API uses.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 48)]
    public struct DISPLAYCONFIG_PATH_TARGET_INFO
    {
        [FieldOffset(0)] public LUID adapterId;
        [FieldOffset(8)] public uint id;
        [FieldOffset(12)] public uint modeInfoIdx;
        [FieldOffset(16)] public uint outputTechnology;
        [FieldOffset(28)] public DISPLAYCONFIG_RATIONAL refreshRate;
        [FieldOffset(40)] public int targetAvailable;
    }

    /// <summary>
    /// 20 for the source, 48 for the target and 4 for flags make 72. That is the array stride
    /// QueryDisplayConfig and SetDisplayConfig expect.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 72)]
    public struct DISPLAYCONFIG_PATH_INFO
    {
        [FieldOffset(0)] public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
        [FieldOffset(20)] public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
        [FieldOffset(68)] public uint flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_DEVICE_INFO_HEADER
    {
        public uint type;
        public uint size;
        public LUID adapterId;
        public uint id;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        /// <summary>
        /// 32 UTF-16 characters are 64 bytes, which with the 20-byte header gives 84, the value put
        /// in header.size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string viewGdiDeviceName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DISPLAYCONFIG_TARGET_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public uint flags;
        public uint outputTechnology;
        public ushort edidManufactureId;
        public ushort edidProductCodeId;
        /// <summary>
        /// This keeps the friendly name at offset 36 (header 20, flags 4, outputTechnology 4, the
        /// two EDID ids 4, this field 4). The struct totals 36 + 128 + 256 = 420 bytes.
        /// </summary>
        private readonly uint _connectorInstance;   // só espaço
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string monitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string monitorDevicePath;
    }

    /// <summary>
    /// Returns the thread's previous context, or 0 when the new one is rejected, which is why
    /// callers restore only a nonzero value.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint SetThreadDpiAwarenessContext(nint contexto);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetMonitorInfoW(nint monitor, ref MONITORINFO info);

    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(nint monitor, int tipo, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    public static extern int GetDisplayConfigBufferSizes(uint flags, out uint caminhos, out uint modos);

    /// <summary>Os modos vêm no <see cref="PrincipalDoWindows.ModoDoCcd"/>, o mesmo que a conta do VDD usa.</summary>
    [DllImport("user32.dll")]
    public static extern int QueryDisplayConfig(uint flags, ref uint nCaminhos, [In, Out] DISPLAYCONFIG_PATH_INFO[] caminhos,
        ref uint nModos, [In, Out] PrincipalDoWindows.ModoDoCcd[] modos, nint topologia);

    [DllImport("user32.dll")]
    public static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DEVICE_NAME pedido);

    [DllImport("user32.dll")]
    public static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME pedido);

    /// <summary>O conector pelo DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY; null quando é outro ou não se conhece.</summary>
    public static string? Conexao(uint tecnologia) => tecnologia switch
    {
        0 => "VGA",
        1 => "S-Video",
        2 => "Composto",
        3 => "Componente",
        4 => "DVI",
        5 => "HDMI",
        6 => "LVDS",
        8 => "D-Jpn",
        9 => "SDI",
        10 => "DisplayPort",
        11 => "DisplayPort interna",
        12 => "UDI",
        13 => "UDI interna",
        14 => "SDTV",
        15 => "Miracast",
        16 => "Indireta",
        17 => "Virtual",
        18 => "DisplayPort por USB",
        0x80000000 => "Interna",
        _ => null,
    };

    /// <summary>Painel embutido: LVDS, DisplayPort e UDI internos, ou o "interno" do driver.</summary>
    public static bool Embutida(uint tecnologia) => tecnologia is 6 or 11 or 13 or 0x80000000;

    // ---- Janelas escondidas e entrada de mouse (SinalDeTelaWin32, AmbienteWindows, DestinoSendInput) ----

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WNDCLASSEXW
    {
        /// <summary>
        /// cbSize must equal Marshal.SizeOf&lt;WNDCLASSEXW&gt;() or RegisterClassExW fails.
        /// </summary>
        public uint cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public int mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>O MOUSEINPUT é o maior membro da união, então o INPUT fica do tamanho certo.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        /// <summary>
        /// Type 0 is a mouse input. On 64-bit, mi starts at offset 8 because MOUSEINPUT holds an
        /// nint, so Marshal.SizeOf gives 40; on 32-bit it gives 28.
        /// </summary>
        public uint type;
        public MOUSEINPUT mi;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandleW(string? modulo);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern ushort RegisterClassExW(ref WNDCLASSEXW classe);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterClassW(string classe, nint instancia);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint CreateWindowExW(uint estiloEx, string classe, string titulo, uint estilo,
        int x, int y, int largura, int altura, nint pai, nint menu, nint instancia, nint parametro);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyWindow(nint janela);

    /// <summary>
    /// Returns -1 on error and 0 on WM_QUIT, so callers loop only while it is positive.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int GetMessageW(out MSG msg, nint janela, uint de, uint ate);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool TranslateMessage(ref MSG msg);

    [DllImport("user32.dll")]
    public static extern nint DispatchMessageW(ref MSG msg);

    [DllImport("user32.dll")]
    public static extern nint DefWindowProcW(nint janela, uint mensagem, nint w, nint l);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostMessageW(nint janela, uint mensagem, nint w, nint l);

    [DllImport("user32.dll")]
    public static extern void PostQuitMessage(int codigo);

    /// <summary>
    /// Returns how many inputs went in. The size argument must be Marshal.SizeOf&lt;INPUT&gt;() or
    /// nothing is sent.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint quantos, INPUT[] entradas, int tamanho);
}
