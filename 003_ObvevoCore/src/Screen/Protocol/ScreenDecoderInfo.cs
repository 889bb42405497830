/*
 * Three positional records hold decoder, display-mode and touch capability values, compared by
 * value.
 */
namespace Obvevo.Core.Screen.Protocol;

public sealed record ScreenDecoderInfo(string Mime, string Name, bool Hw, bool LowLatency, bool Ok60, bool Ok120);

public sealed record ScreenDisplayMode(int Id, int W, int H, double Hz);

public sealed record ScreenTouchInfo(bool Pen, int MaxPointers);
