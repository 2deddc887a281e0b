/*
 * Immutable records carry lighting calculation results. Each point record holds its coordinates,
 * its lux values and a read-only list of per-luminaire contribution records. A separate summary
 * record reports the interreflection run's patch count, iterations and convergence.
 */
namespace DrabeRio;

public sealed record LuminaireContributionDiagnostics(
    string Tag,
    string IesFile,
    double DistanceM,
    double HorizontalAngleDeg,
    double VerticalAngleDeg,
    double InterpolatedCandela,
    double IncidenceCosine,
    double RawIlluminanceLux,
    double MaintainedIlluminanceLux);

public sealed record CalculationPointDiagnostics(
    double X,
    double Y,
    double Z,
    double DirectLux,
    double ReflectedLux,
    double TotalLux,
    IReadOnlyList<LuminaireContributionDiagnostics> Contributions);

public sealed record InterreflectionSummary(
    int PatchCount,
    int Iterations,
    bool Converged,
    double ToleranceLux,
    double MaximumResidualLux,
    double FormFactorScale,
    string Method);
