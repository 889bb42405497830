namespace Obvevo.Screen.Usbmux;

/// <summary>
/// Aparelho visto pelo <c>usbmuxd</c>.
/// </summary>
public sealed record AparelhoUsbmux(
    long DeviceId,
    string Udid,
    string TipoDeConexao,
    long? ProductId)
{
    /// <summary>
    /// The comparison is exact and case-sensitive, so any other connection type counts as not by
    /// cable.
    /// </summary>
    public bool PeloCabo => TipoDeConexao == "USB";
}
