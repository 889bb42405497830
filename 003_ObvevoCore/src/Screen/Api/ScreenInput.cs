using Obvevo.Core.Screen.Protocol;
namespace Obvevo.Core.Screen.Api;

/// <summary>
/// App 端推送的輸入事件,附主機收到的時戳。
/// </summary>
/// <param name="Event">App push 的輸入事件。</param>
/// <param name="ReceivedNs">收到事件的主機時戳(ns,單調時鐘)。</param>
public readonly record struct ScreenInput(
    ScreenInputEvent Event,
    long ReceivedNs);

/// <summary>
/// 輸入注入的目標區域(像素)。
/// </summary>
/// <param name="Monitor">來源 display 的範圍。</param>
/// <param name="VirtualDesktop">VirtualDesktop 的範圍。</param>
public readonly record struct InjectTarget(PixelRect Monitor, PixelRect VirtualDesktop);

/// <summary>USB 存取控制命中裝置的來源(業務層據以格式化警示)。</summary>
/// <param name="Serial">USB serialno。</param>
/// <param name="Kind">來源類別。</param>
public sealed record UsbOrigin(string Serial, UsbOriginKind Kind);
