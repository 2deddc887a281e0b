/*
 * Computes one luminaire's direct illuminance at a point from its candela distribution using the
 * inverse-square cosine law. Evaluate measures the vertical angle from straight down and the
 * horizontal angle relative to the luminaire's rotation, then interpolates candela at those
 * angles. It weights that value by the cosine between the receiver normal and the direction toward
 * the luminaire, divides by the squared distance and returns every intermediate value as
 * diagnostics. HorizontalIlluminance is the same calculation with an upward normal.
 */
namespace DrabeRio;

public static class DirectIlluminanceEngine
{
    public static LuminaireContributionDiagnostics Evaluate(
        double x,
        double y,
        double z,
        Vector3D receiverNormal,
        LuminairePoint luminaire,
        PhotometricFile photometry,
        double maintenanceFactor = 1.0)
    {
        var dx = x - luminaire.X;
        var dy = y - luminaire.Y;
        var dz = z - luminaire.Z;
        var squared = dx * dx + dy * dy + dz * dz;
        // A point at the luminaire returns zeros instead of dividing by zero. This check runs
        // before the normal is validated.
        if (squared <= 0.0000000001)
        {
            return Empty(luminaire, photometry);
        }

        var distance = Math.Sqrt(squared);
        // Gamma is 0 directly below the luminaire. A receiver 3 m below gives -dz / distance = 1,
        // so gamma is 0. Clamp absorbs rounding just outside ±1 that would make Acos return NaN.
        var gamma = Math.Acos(Math.Clamp(-dz / distance, -1, 1)) * 180 / Math.PI;
        var worldAzimuth = Math.Atan2(dy, dx) * 180 / Math.PI;
        var receiverHorizontal = NormalizeDegrees(worldAzimuth - luminaire.RotationDeg);
        var candela = PhotometricInterpolator.InterpolateCandela(photometry, gamma, receiverHorizontal);
        var normalLength = Math.Sqrt(
            receiverNormal.X * receiverNormal.X +
            receiverNormal.Y * receiverNormal.Y +
            receiverNormal.Z * receiverNormal.Z);
        if (normalLength <= 0.0000000001)
        {
            throw new ArgumentException("Receiver normal must not be zero.", nameof(receiverNormal));
        }

        var towardLuminaireX = -dx / distance;
        var towardLuminaireY = -dy / distance;
        var towardLuminaireZ = -dz / distance;
        // Dividing by the normal's length means the normal need not be unit length. Receivers
        // facing away clamp to 0 rather than going negative.
        var cosine = Math.Max(
            0,
            (receiverNormal.X * towardLuminaireX +
             receiverNormal.Y * towardLuminaireY +
             receiverNormal.Z * towardLuminaireZ) / normalLength);
        // For example, 1000 cd directly above at 2 m with an upward normal gives cosine 1 and 1000
        // / 4 = 250 lux.
        var rawLux = candela * cosine / squared;
        var maintainedLux = rawLux * maintenanceFactor;
        return new LuminaireContributionDiagnostics(
            string.IsNullOrWhiteSpace(luminaire.Tag) ? "(untagged)" : luminaire.Tag,
            string.IsNullOrWhiteSpace(luminaire.IesFile) ? photometry.SourcePath : luminaire.IesFile,
            distance,
            receiverHorizontal,
            gamma,
            candela,
            cosine,
            rawLux,
            maintainedLux);
    }

    public static double HorizontalIlluminance(
        double x,
        double y,
        double z,
        LuminairePoint luminaire,
        PhotometricFile photometry,
        double maintenanceFactor = 1.0) =>
        Evaluate(x, y, z, Vector3D.Up, luminaire, photometry, maintenanceFactor).MaintainedIlluminanceLux;

    private static LuminaireContributionDiagnostics Empty(LuminairePoint luminaire, PhotometricFile photometry) =>
        new(
            string.IsNullOrWhiteSpace(luminaire.Tag) ? "(untagged)" : luminaire.Tag,
            string.IsNullOrWhiteSpace(luminaire.IesFile) ? photometry.SourcePath : luminaire.IesFile,
            0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Maps any angle into [0, 360), so -90 becomes 270.
    /// </summary>
    private static double NormalizeDegrees(double angle) => ((angle % 360) + 360) % 360;
}
