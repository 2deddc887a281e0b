/*
 * Computes direct plus diffuse interreflected light in a rectangular room. The six surfaces are
 * split into roughly equal patches, and a midpoint form-factor matrix is built between every pair
 * of patches that face each other. Each patch's direct illuminance from all luminaires is summed,
 * then a Jacobi-style iteration keeps adding light reflected from the other patches until no patch
 * changes by more than the tolerance. Form factors are scaled so that no patch passes on more than
 * 98% of its light, which keeps the iteration convergent.
 */
using System;
using System.Collections.Generic;

namespace DrabeRio;

internal sealed record SurfacePatch(
    double X,
    double Y,
    double Z,
    double NX,
    double NY,
    double NZ,
    double Area,
    double Reflectance);

internal static class InterreflectionEngine
{
    /// <summary>
    /// Sets the patch edge length in BuildPatches; the real count usually exceeds this because each
    /// side's division is rounded up.
    /// </summary>
    private const int TargetPatchCount = 180;
    private const int MaximumIterations = 100;
    private const double ToleranceLux = 0.01;

    public static InterreflectionSolution Solve(
        RoomInput input,
        IReadOnlyList<LuminairePoint> luminaires,
        Func<LuminairePoint, PhotometricFile> resolvePhotometry)
    {
        // Any boundary with three or more vertices counts as irregular here, because the patches
        // assume an axis-aligned box built from LengthM, WidthM and HeightM.
        if (input.Boundary.Count >= 3)
            throw new NotSupportedException("Direct + interreflection mode is available for rectangular rooms only. Use Direct Only for irregular boundaries.");

        var patches = BuildPatches(input);
        int n = patches.Count;
        var form = new double[n, n];
        double maximumRowSum = 0;
        for (int i = 0; i < n; i++)
        {
            // Only the upper triangle is computed and then mirrored, and the diagonal stays zero,
            // so a patch never lights itself.
            for (int j = i + 1; j < n; j++)
            {
                var a = patches[i];
                var b = patches[j];
                double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
                double distance2 = dx * dx + dy * dy + dz * dz;
                // Guards the divisions below against coincident midpoints.
                if (distance2 <= 1e-10)
                    continue;
                double distance = Math.Sqrt(distance2);
                double cosA = (a.NX * dx + a.NY * dy + a.NZ * dz) / distance;
                double cosB = -(b.NX * dx + b.NY * dy + b.NZ * dz) / distance;
                // Both patches must face each other; patches on the same plane give zero cosines
                // and are skipped, so a flat surface never exchanges light with itself.
                if (cosA <= 0 || cosB <= 0)
                    continue;
                // Point-to-point estimate between patch midpoints, so it can exceed the true
                // factor for close neighbours, which the row scaling below limits.
                double value = cosA * cosB * a.Area * b.Area / (Math.PI * distance2);
                // Stores Area_i times F_ij, which is symmetric, so one value serves both
                // directions.
                form[i, j] = value;
                form[j, i] = value; // reciprocity
            }
        }

        for (int i = 0; i < n; i++)
        {
            double rowSum = 0;
            for (int j = 0; j < n; j++)
                rowSum += form[i, j] / patches[i].Area;
            maximumRowSum = Math.Max(maximumRowSum, rowSum);
        }
        // For example, a largest row sum of 1.4 gives a scale of 0.7, and every row then sums to
        // at most 0.98.
        double scale = maximumRowSum > 0.98 ? 0.98 / maximumRowSum : 1.0;

        var direct = new double[n];
        for (int i = 0; i < n; i++)
        {
            var patch = patches[i];
            var normal = new Vector3D(patch.NX, patch.NY, patch.NZ);
            foreach (var luminaire in luminaires)
            {
                // Photometry is resolved once per patch and luminaire pair.
                var photometry = resolvePhotometry(luminaire);
                var contribution = DirectIlluminanceEngine.Evaluate(
                    patch.X, patch.Y, patch.Z, normal, luminaire, photometry, input.MaintenanceFactor);
                direct[i] += contribution.MaintainedIlluminanceLux;
            }
        }

        var previous = new double[n];
        var current = new double[n];
        double residual = double.MaxValue;
        int iteration = 0;
        for (; iteration < MaximumIterations; iteration++)
        {
            residual = 0;
            for (int i = 0; i < n; i++)
            {
                double incoming = direct[i];
                for (int j = 0; j < n; j++)
                    incoming += previous[j] * form[i, j] / patches[i].Area * scale;
                // The new value is reflectance times (direct plus scaled light from last sweep's
                // values); only previous is read, so the order of i does not matter.
                current[i] = patches[i].Reflectance * incoming;
                residual = Math.Max(residual, Math.Abs(current[i] - previous[i]));
            }
            (previous, current) = (current, previous);
            if (residual <= ToleranceLux)
            {
                // The break skips the loop's increment, so this counts the sweep that converged.
                iteration++;
                break;
            }
        }
        if (residual > ToleranceLux)
            throw new InvalidOperationException($"Interreflection solver did not converge within {MaximumIterations} iterations (residual {residual:0.###} lx).");

        var summary = new InterreflectionSummary(
            n, iteration, true, ToleranceLux, residual, scale,
            "Diffuse Lambertian surface-patch radiosity; reciprocal midpoint form factors; no internal obstructions");
        return new InterreflectionSolution(patches, previous, summary);
    }

    private static IReadOnlyList<SurfacePatch> BuildPatches(RoomInput input)
    {
        // Edge of a square patch that would split the total surface area into TargetPatchCount; a
        // 5 × 4 × 3 room gives about 0.72, then 42 + 42 + 35 + 35 + 30 + 30 = 214 patches.
        double target = Math.Sqrt(2 * (input.LengthM * input.WidthM + input.LengthM * input.HeightM + input.WidthM * input.HeightM) / TargetPatchCount);
        var patches = new List<SurfacePatch>();
        // Each surface's normal points into the room.
        AddSurface(patches, input.LengthM, input.WidthM, target, input.ReflectanceFloor, (u, v) => (u, v, 0, 0, 0, 1));
        AddSurface(patches, input.LengthM, input.WidthM, target, input.ReflectanceCeiling, (u, v) => (u, v, input.HeightM, 0, 0, -1));
        AddSurface(patches, input.LengthM, input.HeightM, target, input.ReflectanceWall, (u, v) => (u, 0, v, 0, 1, 0));
        AddSurface(patches, input.LengthM, input.HeightM, target, input.ReflectanceWall, (u, v) => (u, input.WidthM, v, 0, -1, 0));
        AddSurface(patches, input.WidthM, input.HeightM, target, input.ReflectanceWall, (u, v) => (0, u, v, 1, 0, 0));
        AddSurface(patches, input.WidthM, input.HeightM, target, input.ReflectanceWall, (u, v) => (input.LengthM, u, v, -1, 0, 0));
        return patches;
    }

    private static void AddSurface(List<SurfacePatch> patches, double sizeU, double sizeV, double targetSize,
        double reflectance, Func<double, double, (double X, double Y, double Z, double NX, double NY, double NZ)> map)
    {
        int nu = Math.Max(1, (int)Math.Ceiling(sizeU / targetSize));
        int nv = Math.Max(1, (int)Math.Ceiling(sizeV / targetSize));
        double du = sizeU / nu, dv = sizeV / nv;
        for (int v = 0; v < nv; v++)
            for (int u = 0; u < nu; u++)
            {
                // Each patch sits at its cell midpoint and has area du × dv.
                var p = map((u + 0.5) * du, (v + 0.5) * dv);
                patches.Add(new SurfacePatch(p.X, p.Y, p.Z, p.NX, p.NY, p.NZ, du * dv, reflectance));
            }
    }
}
