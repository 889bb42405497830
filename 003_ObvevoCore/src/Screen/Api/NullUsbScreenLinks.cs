namespace Obvevo.Core.Screen.Api;

/// <summary>
/// Canal USB ausente. É o estado do processo que não tem o runtime de USB:
/// nenhum sidecar logado vira origem do servidor de 443, a regra larga nem
/// chega a existir e o código funciona como funcionava antes do canal.
/// </summary>
public sealed class NullUsbScreenLinks : IUsbScreenLinks
{
    public static NullUsbScreenLinks Instance { get; } = new();

    /// <summary>
    /// No port ever maps to a USB origin, so every connection is treated as a network connection.
    /// </summary>
    public UsbOrigin? OriginForLoopbackPort(int port) => null;

    /// <summary>
    /// Without a USB channel there is no policy to apply, so this is ignored.
    /// </summary>
    public void SetPolicy(UsbPolicy policy)
    {
    }
}
