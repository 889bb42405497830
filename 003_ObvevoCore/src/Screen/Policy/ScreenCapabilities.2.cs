using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Core.Screen.Policy;

/// <summary>
/// A forma das capacidades do espelhamento (RF-06-08).
/// </summary>
/// <remarks>
/// O que se decide com ela é o que cada lado <em>manda</em> — um host sem <c>screen.host</c> não oferece o
/// espelhamento na lista de capacidades (RF-06-02).
/// </remarks>
public static class ScreenCapabilities
{
    /// <summary>Recebe arquivos.</summary>
    public const string FilesReceive = "files.receive";

    /// <summary>
    /// Área de transferência de texto: leitura e escrita (RF-CLP-03..08).
    /// </summary>
    public const string ClipboardRead = "clipboard.read";

    public const string ClipboardWrite = "clipboard.write";

    /// <summary>Espelhar <em>esta</em> tela — pode ser desligado (<c>IScreenHosting.Enabled</c>).</summary>
    public const string Host = "screen.host";

    /// <summary>Pode ver a tela dos outros.</summary>
    public const string Client = "screen.client";

    /// <summary>Espelha por USB também.</summary>
    public const string Usb = "screen.usb";

    /// <summary>
    /// As capacidades a publicar: sempre a de arquivo; as da área de transferência se pedidas; a de host só se
    /// vai oferecer tela — publicá-la sem ouvir seria prometer um espelhado que ninguém acha.
    /// </summary>
    public static IReadOnlyList<string> Advertised(bool hostsScreen, bool usb = false, bool clipboard = false)
    {
        // File receiving is always published, whatever the flags are.
        var caps = new List<string> { FilesReceive };
        if (clipboard)
        {
            caps.Add(ClipboardRead);
            caps.Add(ClipboardWrite);
        }
        // USB depends on hosting: usb=true without hostsScreen publishes no screen.usb.
        if (hostsScreen)
        {
            caps.Add(Host);
            // Example: Advertised(true, usb: true, clipboard: true) gives files.receive,
            // clipboard.read, clipboard.write, screen.host, screen.usb, in that order.
            if (usb) caps.Add(Usb);
        }
        return caps;
    }

    /// <summary>
    /// The client lists never carry screen.client or screen.host.
    /// </summary>
    public static IReadOnlyList<string> AsClient { get; } = [FilesReceive];

    /// <summary>O que se publica como cliente: a área de transferência junta, quando se decide comparti-la (RF-CLP-02).</summary>
    public static IReadOnlyList<string> AsClientWith(bool clipboard) =>
        clipboard ? AsClientComClipboard : AsClient;

    /// <summary>
    /// AsClient is declared above this, but this field is initialized after it in textual order.
    /// That ordering doesn't matter here because neither field refers to the other.
    /// </summary>
    private static readonly IReadOnlyList<string> AsClientComClipboard = [FilesReceive, ClipboardRead, ClipboardWrite];

    /// <summary>
    /// A null hosting means not hosting.
    /// </summary>
    public static bool HostsScreen(IScreenHosting? hosting) => hosting is { Enabled: true };
}
