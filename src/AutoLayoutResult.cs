/*
 * Immutable result of an automatic luminaire grid layout with trial lighting checks.
 */
namespace DrabeRio;

public sealed record AutoLayoutResult(
    IReadOnlyList<LuminairePoint> Luminaires,
    int Rows,
    int Columns,
    double TrialAverageLux,
    double TrialUniformity,
    bool MeetsTarget,
    bool MeetsUniformity);
