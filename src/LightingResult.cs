/*
 * Immutable record of a lighting calculation's inputs, luminaire positions, lux grid and summary
 * figures.
 */
namespace DrabeRio;

public sealed record LightingResult(
    RoomInput Input,
    PhotometricFile Photometry,
    IReadOnlyList<LuminairePoint> Luminaires,
    IReadOnlyList<LuxPoint> Grid,
    double AverageLux,
    double MinimumLux,
    double MaximumLux,
    double Uniformity,
    double EstimatedLumens,
    bool PassesTarget,
    bool PassesUniformity)
{
    /// <summary>
    /// Defaults to a one-element list containing Photometry.
    /// </summary>
    public IReadOnlyList<PhotometricFile> Photometries { get; init; } = [Photometry];
    /// <summary>
    /// Defaults to AverageLux, leaving reflected lux at zero unless initialized.
    /// </summary>
    public double AverageDirectLux { get; init; } = AverageLux;
    public double AverageReflectedLux { get; init; }
    public InterreflectionSummary? Interreflection { get; init; }
}
