using System;

using Vortice.DXGI;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace Obvevo.Screen;

/// <summary>
/// As interfaces de COM contra as quais se conversa.
///
/// <para>Sao *Type*, e nao *Guid*: o valor fica guardado como `System.Type`
/// e cada dono toma o `.GUID` no momento de pedir.</para>
/// </summary>
static class InterfacesNativas
{
    /// <summary>
    /// Each owner reads the GUID from this Vortice type, so swapping a type here changes which
    /// interface every owner queries.
    /// </summary>
    internal static readonly System.Type Saida =
        typeof(IDXGIOutput5);

    internal static readonly System.Type DispositivoDeVideo =
        typeof(ID3D11VideoDevice);

    internal static readonly System.Type ProcessadorDeVideo =
        typeof(ID3D11VideoProcessor);

    internal static readonly System.Type Transformacao =
        typeof(IMFTransform);
}
