namespace Obvevo.Core.Screen.Api;

/// <summary>
/// GPU 上的一幀;<see cref="Texture"/> 是平台原生 handle 的整數值。
/// </summary>
/// <param name="Texture">平台原生 GPU 表面 handle。</param>
/// <param name="Width">影像寬(pixel)。</param>
/// <param name="Height">影像高(pixel)。</param>
/// <param name="TCapNs">捕獲時戳(單調時鐘,ns)。</param>
public readonly record struct GpuFrame(
    nint Texture,
    int Width,
    int Height,
    long TCapNs);

/// <summary>編碼參數。</summary>
/// <param name="Width">影像寬(pixel)。</param>
/// <param name="Height">影像高(pixel)。</param>
/// <param name="Fps">期望幀率。</param>
/// <param name="BitrateKbps">目標位元率(kbps)。</param>
public sealed record EncoderSettings(
    int Width,
    int Height,
    int Fps,
    int BitrateKbps);

/// <summary>編碼輸出:Annex-B 比特流。</summary>
/// <param name="AnnexB">Annex-B 編碼比特流。</param>
/// <param name="Key">是否為關鍵幀(IDR)。</param>
/// <param name="Refresh">是否刷新幀。</param>
/// <param name="TCapNs">捕獲時戳(ns)。</param>
/// <param name="TCodNs">編碼時戳(ns)。</param>
/// <param name="CodecConfig">編碼器 codec 配置資料。</param>
public sealed record EncodedAccessUnit(
    byte[] AnnexB,
    bool Key,
    bool Refresh,
    long TCapNs,
    long TCodNs,
    byte[] CodecConfig);
