namespace Obvevo.Core.Screen.Api;

/// <summary>
/// Complete per-session breakdown of a screen session.
/// </summary>
public sealed record ScreenSessionSummary(
    ScreenSessionInfo Info,
    int Width,
    int Height,
    int Fps,
    double DurationSeconds,
    ScreenStage CaptureToEncoded,
    ScreenStage EncodedToReceived,
    ScreenStage ReceivedToDecoded,
    ScreenStage DecodedToRendered,
    ScreenStage Total,
    ScreenStage? TouchLatency,
    double DroppedPercent,
    double RenderedFpsP05,
    double RttMs,
    string EncoderName,
    bool HardwareEncoder,
    string EndReason);
