namespace Obvevo.Screen.MonitorVirtual;

/// <summary>A arquitetura da máquina (não a do processo): o pacote do VDD existe para X64 e Arm64.</summary>
public enum ArquiteturaDoPc
{
    X64,
    Arm64,
    Outra,
}
