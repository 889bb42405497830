using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Obvevo.Screen.MonitorVirtual;

/// <summary>O que o Screen pergunta e pede ao Windows sobre a própria máquina.</summary>
[SupportedOSPlatform("windows")]
public static class PcDoWindows
{
    private const ushort MaquinaAmd64 = 0x8664;
    private const ushort MaquinaArm64 = 0xAA64;

    private const uint SdcTopologyExtend = 0x00000004;
    private const uint SdcApply = 0x00000080;

    /// <summary>
    /// A arquitetura da máquina: um processo x64 emulado num PC ARM64 responde Arm64.
    /// </summary>
    public static ArquiteturaDoPc Arquitetura()
    {
        if (!IsWow64Process2(GetCurrentProcess(), out _, out var nativa)) return ArquiteturaDoPc.Outra;
        return nativa switch
        {
            MaquinaAmd64 => ArquiteturaDoPc.X64,
            MaquinaArm64 => ArquiteturaDoPc.Arm64,
            _ => ArquiteturaDoPc.Outra,
        };
    }

    /// <summary>Põe as telas em "estender"; devolve o código do SetDisplayConfig (0 deu certo).</summary>
    public static int Estender() => SetDisplayConfig(0, 0, 0, 0, SdcTopologyExtend | SdcApply);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWow64Process2(nint processo, out ushort maquinaDoProcesso, out ushort maquinaNativa);

    [DllImport("user32.dll")]
    private static extern int SetDisplayConfig(uint caminhos, nint arrayDeCaminhos, uint modos, nint arrayDeModos, uint flags);
}
