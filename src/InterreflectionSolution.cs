namespace DrabeRio;

internal sealed record InterreflectionSolution(
    IReadOnlyList<SurfacePatch> Patches,
    IReadOnlyList<double> Radiosity,
    InterreflectionSummary Summary)
{
    /// <summary>
    /// Point-to-point gather kernel for a Lambertian patch: incident depends on patch emittance,
    /// cosine at the patch, reciprocal squared distance, receiver cosine, and patch area.
    /// </summary>
    public double ReflectedIlluminance(double x, double y, double z, Vector3D receiverNormal)
    {
        var reflected = 0.0;
        for (var i = 0; i < Patches.Count; i++)
        {
            var patch = Patches[i];
            var dx = x - patch.X;
            var dy = y - patch.Y;
            var dz = z - patch.Z;
            var squared = dx * dx + dy * dy + dz * dz;
            // A receiver that sits on a patch centre is skipped to avoid dividing by zero.
            if (squared <= 1e-10)
            {
                continue;
            }

            var distance = Math.Sqrt(squared);
            // dx, dy and dz run from the patch toward the receiver, so both cosines must be
            // positive for the two to face each other.
            var emitCosine = (patch.NX * dx + patch.NY * dy + patch.NZ * dz) / distance;
            var receiveCosine = -(receiverNormal.X * dx + receiverNormal.Y * dy + receiverNormal.Z * dz) / distance;
            if (emitCosine <= 0 || receiveCosine <= 0)
            {
                continue;
            }

            // Radiosity divided by π gives radiance, then multiplied by cosines times area over
            // distance squared. Example: 100 with both cosines 1, area 1 and distance 1 gives
            // about 31.8 lux.
            reflected += Radiosity[i] / Math.PI * emitCosine * receiveCosine * patch.Area / squared;
        }

        return Math.Max(0, reflected);
    }
}
