namespace Obvevo.Core.Screen.Api
{
    // Durations in ms with fractional part.
    public readonly record struct ScreenStage(double P50Ms, double P95Ms);
}
