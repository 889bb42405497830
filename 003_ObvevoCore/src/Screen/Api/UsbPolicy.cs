namespace Obvevo.Core.Screen.Api;

/// <summary>
/// Poltica USB resolvida pelo host antes de anunciar o servio. <see cref="Empty" /> significa mobile,
/// sem autorizao ou indisponvel nesta plataforma.
/// </summary>
public sealed record UsbPolicy(IReadOnlySet<string> AutoSerials, IReadOnlySet<string> Ignored,
    bool Entitled, bool Supported)
{
    /// <summary>Estado seguro para mobilidade, ausncia de entitlement e hosts sem suporte</summary>
    public static UsbPolicy Empty { get; } = new(new HashSet<string>(), new HashSet<string>(),
        false, false);
}
