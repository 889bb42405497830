// Stand-in for Vortice.MediaFoundation, the .NET bindings of Windows Media Foundation. No package
// registry reachable here serves that library, and Media Foundation itself is a Windows component,
// so this carries only the members that Obvevo calls (Mirror's H264Decoder, Screen's CodificadorMf),
// named as in Vortice.MediaFoundation 3.x. Every call that would need Media Foundation throws
// PlatformNotSupportedException.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    public static Result MFStartup(bool useLightVersion = false) => throw Indisponivel.Erro();

    public static IMFMediaType MFCreateMediaType() => throw Indisponivel.Erro();

    public static IMFSample MFCreateSample() => throw Indisponivel.Erro();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw Indisponivel.Erro();

    public static IMFMediaBuffer MFCreateAlignedMemoryBuffer(int maxLength, int alignment) => throw Indisponivel.Erro();

    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, uint subresourceIndex,
        bool bottomUpWhenLinear) => throw Indisponivel.Erro();

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => throw Indisponivel.Erro();

    public static IMFActivateCollection MFTEnumEx(Guid guidCategory, uint flags, RegisterTypeInfo? inputType,
        RegisterTypeInfo? outputType) => throw Indisponivel.Erro();
}

internal static class Indisponivel
{
    internal static PlatformNotSupportedException Erro() =>
        new("Media Foundation is a Windows component; this build carries a stand-in for Vortice.MediaFoundation.");
}
