using System.Collections.Generic;

namespace Obvevo.Core.Screen.Api;

/// <summary>
/// 一個螢幕的規格:邏輯解析度、可用刷新率、實體尺寸(若有)。
/// </summary>
/// <param name="DeviceId">顯示裝置/連接器的穩定 ID。</param>
/// <param name="Width">邏輯像素寬(全域座標系下的格子數)。</param>
/// <param name="WidthMm">實體寬度公釐;device 未回報時為 null。</param>
/// <param name="Placement">這顆螢幕在虛擬桌面裡的位置。</param>
public sealed record MonitorSpec(
    string DeviceId,
    string ModelName,
    int Width,
    int Height,
    IReadOnlyList<int> RefreshRatesHz,
    int? WidthMm,
    int? HeightMm,
    ScreenPlacement Placement);
