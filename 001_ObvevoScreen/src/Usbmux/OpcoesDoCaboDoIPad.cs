using System.Buffers.Binary;
using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Screen.Usbmux;

/// <summary>Opções do cabo do iPad.</summary>
public sealed record OpcoesDoCaboDoIPad
{
    public ClienteUsbmux? Cliente { get; init; }
    /// <summary>
    /// The system clock is used unless another TimeProvider is supplied.
    /// </summary>
    public TimeProvider Relogio { get; init; } = TimeProvider.System;

    public bool? UsbmuxNoAr { get; init; }

    /// <summary>Número da porta do serviço no iPad.</summary>
    public ushort PortaDoIPad { get; init; } = ScreenCabo.UsbmuxPort;

    public TimeSpan EsperaParaConectado { get; init; } = TimeSpan.FromSeconds(1);
}
