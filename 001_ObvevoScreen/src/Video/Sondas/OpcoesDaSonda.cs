/*
 * Immutable record holding the settings for one run; only its last four parameters have defaults.
 */
namespace Obvevo.Screen.Video.Sondas;

public sealed record OpcoesDaSonda(
    string GdiName,
    int Largura,
    int Altura,
    int Fps,
    int TaxaKbps,
    double Segundos,
    string Arquivo,
    double IdrEm = -1d,
    bool ForcarCpu = false,
    bool PreferirHardware = true,
    bool RegraDeQueda = true);
