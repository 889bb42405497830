namespace Obvevo.Screen.Video;

/// <summary>
/// O que o <see cref="MotorDeVideo"/> captura e como codifica: a saída (GDI; null é a principal),
/// o tamanho do fluxo, o fps, a taxa e as preferências de codificador e de queda de fps.
/// </summary>
public sealed record OpcoesDeVideo(
    string? GdiName,
    int Largura,
    int Altura,
    int Fps,
    int TaxaKbps,
    bool PreferirHardware = true,
    bool ForcarCpu = false,
    bool RegraDeQueda = true);
