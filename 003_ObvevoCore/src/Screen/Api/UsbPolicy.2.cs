using System.Collections.Generic;

namespace Obvevo.Core.Screen.Api;

/// <summary>
/// Personalização de USB, independente do modo de tela e do uso físico ou remoto.
/// </summary>
public sealed record UsbPolicy(
    IReadOnlySet<string> AutoSerials,
    IReadOnlySet<string> Ignored,
    bool Entitled,
    bool Supported)
{
    /// <summary>
    /// Shared default with no serials listed and both flags false; the sets are mutable HashSets
    /// exposed only through read-only interfaces.
    /// </summary>
    public static UsbPolicy Empty { get; } = new(new HashSet<string>(), new HashSet<string>(), false, false);
}
