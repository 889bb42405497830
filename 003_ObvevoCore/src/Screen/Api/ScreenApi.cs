/*
 * Contracts and small enums for screen sharing: frame capture, video encoding, input injection,
 * virtual monitors, USB links and the iPad cable state. Changes are reported through events.
 * Callers work only with states, events and async start or create calls, so each implementation
 * stays behind its interface.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obvevo.Core.Screen.Api;

public enum ConsentAnswer
{
    Allow,
    Decline,
}

/// <summary>
/// Ausente is 0, so a default DriverState reads as Ausente.
/// </summary>
public enum DriverState
{
    Ausente,
    Instalado,
    ContratoDiferente,
}

public enum EscolhaDoCabo
{
    SoAgora,
    Sempre,
    AgoraNao,
}

public enum EstadoDoCaboDoIPad
{
    SemServicoDaApple,
    SemAparelho,
    AparelhoLigado,
    Conectado,
}

public enum FrameSourceEvent
{
    AccessLost,
    Recovered,
    SecureDesktop,
    Failed,
}

public interface ICaboDoIPad
{
    bool UsbmuxNoAr { get; }
    EstadoDoCaboDoIPad Estado { get; }
    /// <summary>
    /// Mudou carries no arguments, so a handler must read Estado to learn the new state.
    /// </summary>
    event Action Mudou;
    void IgnorarAteDesligar(string udid);
}

public interface IFrameSource : IAsyncDisposable
{
    string GdiName { get; }
    Task StartAsync(CancellationToken ct);
    event Action<GpuFrame> FrameArrived;
    event Action<FrameSourceEvent> StateChanged;
    void RepeatLast();
}

public interface IInputInjector
{
    /// <summary>
    /// Both arguments are passed by read-only reference through in.
    /// </summary>
    void Inject(in ScreenInput input, in InjectTarget target);
    void ReleaseAll();
}

public interface IUsbScreenLinks
{
    UsbOrigin OriginForLoopbackPort(int port);
    void SetPolicy(UsbPolicy policy);
}

public interface IVideoEncoder : IAsyncDisposable
{
    string Name { get; }
    bool IsHardware { get; }
    EncoderSettings Settings { get; }
    bool Encode(in GpuFrame nv12, bool refresh);
    void ForceIdr();
    event Action<EncodedAccessUnit> Encoded;
    event Action<string> Failed;
}

public interface IVirtualDisplays
{
    DriverState State { get; }
    Task<IVirtualMonitor> CreateAsync(MonitorSpec spec, CancellationToken ct);
}

public interface IVirtualMonitor : IAsyncDisposable
{
    string GdiName { get; }
    PixelRect Bounds { get; }
    /// <summary>
    /// BoundsChanged carries no data, so handlers must read Bounds again.
    /// </summary>
    event Action BoundsChanged;
    Task LingerAsync(TimeSpan courtesy);
}

public enum ScreenPauseReason
{
    Paused,
    Dropped,
}

public enum ScreenPlacement
{
    Left,
    Right,
}

public enum ScreenTransportKind
{
    Wifi,
    Usb,
}

public enum UsbOriginKind
{
    Clicked,
    Automatic,
}
