namespace Obvevo.Screen.MonitorVirtual;

/// <summary>
/// O dispositivo do monitor virtual: a instância, se está presente e se tem driver.
/// </summary>
public sealed record DispositivoVdd(string Instancia, bool Presente, bool ComDriver = true);
