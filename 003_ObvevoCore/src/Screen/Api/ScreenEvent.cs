namespace Obvevo.Core.Screen.Api;

/// <summary>O que o motor de screen conta ao app; o app casa pelo tipo.</summary>
public abstract record ScreenEvent
{
    private ScreenEvent()
    {
    }

    public sealed record Phase(ScreenPhase Value) : ScreenEvent;

    public sealed record RefusedBusy(string DisplayName, string ActiveName) : ScreenEvent;

    public sealed record Audit(string Text) : ScreenEvent;

    public sealed record Log(string Text) : ScreenEvent;

    public sealed record Summary(ScreenSessionSummary Value) : ScreenEvent;

    public sealed record UsbBound(string Serial, string DeviceId) : ScreenEvent;

    public sealed record UsbAutoLigado(string DeviceId) : ScreenEvent;
}
