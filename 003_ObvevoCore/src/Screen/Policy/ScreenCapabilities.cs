/*
 * Defines the capability strings a peer advertises and builds that list from feature flags. It
 * also declares two closed record hierarchies: where a connection came from, and whether a screen
 * channel is accepted or refused.
 */
using Obvevo.Core.Screen.Api;
namespace Obvevo.Core.Screen.Policy;
public static class ScreenCapabilities
{
    public const string FilesReceive = "files.receive";
    public const string ClipboardRead = "clipboard.read";
    public const string ClipboardWrite = "clipboard.write";
    public const string ClipboardManual = "clipboard.manual";
    public const string ClipboardImage = "clipboard.image";
    public const string Host = "screen.host";
    public const string Client = "screen.client";
    public const string Usb = "screen.usb";
    public const string Usbmux = "screen.usbmux";
    public const string Drag = "drag";
    public const string DragEdges = "drag.edges";
    public const string DragComputer = "drag.computer";
    public const string DragColor = "drag.color";
    public const string SessionRename = "session.rename";
    public const string NotificationMirror = "notification.mirror";

    /// <summary>
    /// The list always starts with FilesReceive, and sub-flags only count under their parent.
    /// ClipboardManual needs clipboard, Usb needs hostsScreen, and DragEdges and DragColor need
    /// drag. For example, Advertised(false, usb: true) yields only files.receive. DragComputer,
    /// Usbmux and Client are never added here.
    /// </summary>
    public static IReadOnlyList<string> Advertised(bool hostsScreen, bool usb = false, bool clipboard = false,
        bool avulso = false, bool drag = false, bool dragEdges = false, bool dragColor = false, bool rename = false,
        bool notificacoes = false)
    {
        var n = new List<string> { FilesReceive };
        if (clipboard) { n.Add(ClipboardRead); n.Add(ClipboardWrite); if (avulso) n.Add(ClipboardManual); }
        if (rename) n.Add(SessionRename);
        if (notificacoes) n.Add(NotificationMirror);
        if (hostsScreen)
        {
            n.Add(Host);
            if (usb) n.Add(Usb);
        }
        if (drag)
        {
            n.Add(Drag);
            if (dragEdges) n.Add(DragEdges);
            if (dragColor) n.Add(DragColor);
        }
        return n;
    }

    /// <summary>
    /// These lists are static, so AsClientWith returns the same instances on every call instead of
    /// allocating.
    /// </summary>
    private static readonly IReadOnlyList<string> AsClientComClipboard = [FilesReceive, ClipboardRead, ClipboardWrite];
    private static readonly IReadOnlyList<string> AsClientComAvulso =
        [FilesReceive, ClipboardRead, ClipboardWrite, ClipboardManual];
    public static IReadOnlyList<string> AsClient { get; } = [FilesReceive];
    /// <summary>
    /// avulso without clipboard falls back to plain AsClient.
    /// </summary>
    public static IReadOnlyList<string> AsClientWith(bool clipboard, bool avulso = false) =>
        clipboard ? (avulso ? AsClientComAvulso : AsClientComClipboard) : AsClient;
    /// <summary>
    /// A null hosting and a disabled hosting both count as not hosting.
    /// </summary>
    public static bool HostsScreen(IScreenHosting? hosting) => hosting is { Enabled: true };
}
public abstract record ConnectionOrigin
{
    /// <summary>
    /// The private constructor means only the records nested here can derive from it, so a match on
    /// Network and Loopback covers every origin.
    /// </summary>
    private ConnectionOrigin() { }
    public sealed record Network : ConnectionOrigin
    {
        /// <summary>
        /// Network has no fields, so any two instances compare equal as records.
        /// </summary>
        public static ConnectionOrigin.Network Instance { get; } = new();
    }
    public sealed record Loopback(int RemotePort) : ConnectionOrigin;
}
public abstract record ScreenChannelDecision
{
    /// <summary>
    /// As with ConnectionOrigin, only Accept and Refuse can derive from this.
    /// </summary>
    private ScreenChannelDecision() { }
    public sealed record Accept(Obvevo.Core.Screen.Api.ScreenAuthorization Authorization) : ScreenChannelDecision;
    public sealed record Refuse(string Code, string Message) : ScreenChannelDecision;
}
