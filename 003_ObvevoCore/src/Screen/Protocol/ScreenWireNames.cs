using Obvevo.Core.Screen.Api;

namespace Obvevo.Core.Screen.Protocol;

/// <summary>
/// Os nomes de fio dos enumerados do protocolo de screen, nos dois sentidos: as tabelas leem
/// (<see cref="StrictJson.Enumerado{TEnum}"/>) e <c>Of</c> escreve.
/// </summary>
public static class ScreenWireNames
{
    /// <summary>
    /// Lookups are ordinal and therefore case-sensitive: "Extend" does not match "extend".
    /// </summary>
    public static IReadOnlyDictionary<string, ScreenMode> Mode { get; } = Tabela(
        (ScreenMode.Extend, "extend"), (ScreenMode.Mirror, "mirror"));

    public static IReadOnlyDictionary<string, ScreenTransportName> Transport { get; } = Tabela(
        (ScreenTransportName.Usb, "usb"), (ScreenTransportName.Wifi, "wifi"));

    public static IReadOnlyDictionary<string, ScreenOrientation> Orientation { get; } = Tabela(
        (ScreenOrientation.Landscape, "landscape"), (ScreenOrientation.Portrait, "portrait"));

    public static IReadOnlyDictionary<string, ScreenInviteDeclineReason> DeclineReason { get; } = Tabela(
        (ScreenInviteDeclineReason.Declined, "declined"), (ScreenInviteDeclineReason.Busy, "busy"),
        (ScreenInviteDeclineReason.Unsupported, "unsupported"));

    public static IReadOnlyDictionary<string, ScreenInputOffReason> InputOff { get; } = Tabela(
        (ScreenInputOffReason.Accessibility, "accessibility"), (ScreenInputOffReason.Disabled, "disabled"),
        (ScreenInputOffReason.MirrorOff, "mirror_off"));

    public static IReadOnlyDictionary<string, ScreenCodec> Codec { get; } = Tabela(
        (ScreenCodec.H264, "h264"), (ScreenCodec.Hevc, "hevc"));

    /// <summary>
    /// Mime names are kept apart from Codec because the same codec has a different spelling in each
    /// field.
    /// </summary>
    public static IReadOnlyDictionary<string, ScreenMime> Mime { get; } = Tabela(
        (ScreenMime.Avc, "video/avc"), (ScreenMime.Hevc, "video/hevc"));

    /// <summary>
    /// "none" is a wire value of its own, distinct from a missing field.
    /// </summary>
    public static IReadOnlyDictionary<string, ScreenRefresh> Refresh { get; } = Tabela(
        (ScreenRefresh.Idr, "idr"), (ScreenRefresh.Repeat, "repeat"), (ScreenRefresh.None, "none"));

    public static IReadOnlyDictionary<string, ScreenStateName> State { get; } = Tabela(
        (ScreenStateName.PreparingDisplay, "preparing_display"), (ScreenStateName.AwaitingApproval, "awaiting_approval"),
        (ScreenStateName.NeedsScreenRecording, "needs_screen_recording"), (ScreenStateName.MacAsleep, "mac_asleep"),
        (ScreenStateName.MacLocked, "mac_locked"), (ScreenStateName.Streaming, "streaming"));

    public static string Of(ScreenMode valor) => Nome(Mode, valor);
    public static string Of(ScreenTransportName valor) => Nome(Transport, valor);
    public static string Of(ScreenOrientation valor) => Nome(Orientation, valor);
    public static string Of(ScreenInviteDeclineReason valor) => Nome(DeclineReason, valor);
    public static string Of(ScreenInputOffReason valor) => Nome(InputOff, valor);
    public static string Of(ScreenCodec valor) => Nome(Codec, valor);
    public static string Of(ScreenMime valor) => Nome(Mime, valor);
    public static string Of(ScreenRefresh valor) => Nome(Refresh, valor);
    public static string Of(ScreenStateName valor) => Nome(State, valor);

    /// <summary>
    /// A duplicate wire name makes ToDictionary throw while the class initializes, so every table
    /// fails with it.
    /// </summary>
    private static Dictionary<string, T> Tabela<T>(params (T Valor, string Nome)[] itens) where T : struct, Enum =>
        itens.ToDictionary(i => i.Nome, i => i.Valor, StringComparer.Ordinal);

    /// <summary>
    /// This is a linear search; an enum value without an entry makes First throw
    /// InvalidOperationException, so every new member needs a line in its table.
    /// </summary>
    private static string Nome<T>(IReadOnlyDictionary<string, T> tabela, T valor) where T : struct, Enum =>
        tabela.First(par => EqualityComparer<T>.Default.Equals(par.Value, valor)).Key;
}
