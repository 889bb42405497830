namespace Obvevo.Mirror;

/// <summary>
/// Instantâneo do fluxo do espelho: dimensões, quadros por segundo e taxa em
/// kbps.
/// </summary>
public sealed record MirrorStats(int Width, int Height, double Fps, double Kbps);
