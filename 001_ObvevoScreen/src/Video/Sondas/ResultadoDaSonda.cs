/*
 * Immutable record of a run's outcome: counts, byte total, timestamped FrameSourceEvent entries, a
 * final SPS analysis, a failure flag and summary text.
 */
using Obvevo.Core.Screen.Api;

namespace Obvevo.Screen.Video.Sondas;

public sealed record ResultadoDaSonda(
    int Quadros,
    int Keys,
    int Refrescos,
    long Bytes,
    double Segundos,
    IReadOnlyList<int> KeysEm,
    IReadOnlyList<(double Seg, FrameSourceEvent Ev)> Eventos,
    AnaliseSps SpsFinal,
    bool Falhou,
    string Resumo);
