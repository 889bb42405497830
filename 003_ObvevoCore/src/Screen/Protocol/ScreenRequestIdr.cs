namespace Obvevo.Core.Screen.Protocol;

/// <summary>
/// Corpo de <see cref="ScreenMessageTypes.RequestIdr"/> (RF-05-06), quem recebe manda ao espelhado: o
/// receptor não consegue continuar sem um I-frame. E é normal pedir — após uma reconexão, após perder um
/// pacote sem recuperação, ou no início, antes do primeiro frame. 1 byte.
/// </summary>
public static class ScreenRequestIdr
{
    /// <summary>
    /// The reason byte is sent as given, so a reason this side doesn't know about still travels
    /// unchanged.
    /// </summary>
    public static byte[] Encode(byte reason) => new[] { reason };

    public static byte Decode(ReadOnlySpan<byte> p)
    {
        // Only the first byte is read; anything after it is ignored.
        Need.Bytes(p, 1, "REQUEST_IDR");
        // Razão desconhecida não derruba: devolve-se o byte cru.
        return p[0];
    }
}
