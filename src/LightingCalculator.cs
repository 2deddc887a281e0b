/*
 * Computes maintained horizontal illuminance at work-plane grid points by summing each luminaire's
 * direct contribution, optionally adding reflected light from an interreflection solution solved
 * once beforehand, and reduces the points to average, minimum, maximum and uniformity. Luminaire
 * positions come from the caller or from a generated rectangular or boundary-fitted array.
 * AutoArrange repeatedly builds balanced row/column layouts, scores each with Calculate in
 * direct-only mode, and grows the quantity until illuminance and uniformity targets pass or a cap
 * is reached. Polygon rooms rely on ray-cast containment, scanline intervals and point-to-segment
 * distance. Public entry points validate room input and photometry before any geometry is built.
 */
using System.Collections.Concurrent;

namespace DrabeRio;

public static class LightingCalculator
{
    /// <summary>
    /// Uniformity here means minimum over average illuminance, a ratio between 0 and 1.
    /// </summary>
    public const double DefaultUniformityCriterion = 0.4;

    /// <summary>
    /// Calculates maintained horizontal illuminance over a calculation grid.
    /// </summary>
    public static LightingResult Calculate(
        RoomInput input,
        PhotometricFile photometry,
        IReadOnlyList<LuminairePoint>? customLuminaires = null,
        IReadOnlyDictionary<string, PhotometricFile>? photometryLibrary = null)
    {
        Validate(input);
        ValidatePhotometry(photometry);
        // An empty custom list falls back to the generated array just like null; materialising
        // once keeps the per-point loop from re-enumerating the source.
        var luminaires = (customLuminaires is { Count: > 0 } ? customLuminaires : GenerateArray(input)).ToArray();
        ValidateLuminaires(input, luminaires);
        var grid = BuildGrid(input).ToArray();
        // With a polygon boundary or a wide wall zone every candidate point can be filtered out,
        // and the averages below would throw on an empty list.
        if (grid.Length == 0)
        {
            throw new InvalidOperationException("The calculation grid has no points inside the selected room and wall zone. Reduce the wall zone or grid spacing.");
        }

        var points = new List<LuxPoint>(grid.Length);
        InterreflectionSolution? interreflection = null;
        if (input.CalculationMode == CalculationMode.DirectAndInterreflection)
        {
            // The reflected field is solved once for the whole room before the point loop, using
            // the same per-luminaire photometry resolution as the direct pass.
            interreflection = InterreflectionEngine.Solve(input, luminaires, luminaire => ResolvePhotometry(luminaire, photometry, photometryLibrary));
        }

        foreach (var (x, y) in grid)
        {
            double direct = 0;
            foreach (var luminaire in luminaires)
            {
                // Each luminaire may name its own file in the library; otherwise the shared
                // photometry is used.
                var luminaireFile = ResolvePhotometry(luminaire, photometry, photometryLibrary);
                direct += DirectIlluminanceEngine.HorizontalIlluminance(x, y, input.WorkPlaneM, luminaire, luminaireFile, input.MaintenanceFactor);
            }

            // Reflected light is evaluated on an upward-facing plane at work-plane height; in
            // direct-only mode there is no solution and it contributes zero.
            var reflected = interreflection?.ReflectedIlluminance(x, y, input.WorkPlaneM, Vector3D.Up) ?? 0;
            points.Add(new LuxPoint(x, y, direct + reflected, direct, reflected));
        }

        var average = points.Average(p => p.Lux);
        var minimum = points.Min(p => p.Lux);
        var maximum = points.Max(p => p.Lux);
        // Example: minimum 300 lx over average 500 lx gives 0.6; a zero average yields 0 instead
        // of dividing by zero.
        var uniformity = average <= 0 ? 0 : minimum / average;
        // Lists each distinct photometric file actually used, keyed by its source path.
        var photometries = luminaires.Select(l => ResolvePhotometry(l, photometry, photometryLibrary)).DistinctBy(p => p.SourcePath).ToArray();
        // Installed maintained flux is each luminaire's resolved lumens summed then scaled, e.g.
        // 10 × 4000 lm × 0.8 = 32,000 lm.
        return new LightingResult(input, photometry, luminaires, points,
            average, minimum, maximum, uniformity, luminaires.Sum(l => ResolvePhotometry(l, photometry, photometryLibrary).Lumens) * input.MaintenanceFactor,
            average >= input.TargetLux, uniformity >= input.RequiredUniformity)
        {
            Photometries = photometries,
            AverageDirectLux = points.Average(p => p.DirectLux),
            AverageReflectedLux = points.Average(p => p.ReflectedLux),
            Interreflection = interreflection?.Summary
        };
    }

    /// <summary>
    /// Direct light is recomputed exactly at (x, y), but reflected light is not; it is copied from
    /// the stored grid point with the smallest squared distance.
    /// </summary>
    public static CalculationPointDiagnostics CalculateDiagnostics(LightingResult result, double x, double y, IReadOnlyDictionary<string, PhotometricFile>? photometryLibrary = null)
    {
        var direct = CalculateDirectDiagnostics(result.Input, result.Photometry, result.Luminaires, x, y, result.Input.WorkPlaneM, photometryLibrary);
        var reflected = result.Grid.MinBy(point => Math.Pow(point.X - x, 2) + Math.Pow(point.Y - y, 2))?.ReflectedLux ?? 0;
        return direct with { ReflectedLux = reflected, TotalLux = direct.DirectLux + reflected };
    }

    /// <summary>
    /// Evaluates direct light at an arbitrary point and height, returning per-luminaire
    /// contributions; reflected is left at zero for the caller to fill.
    /// </summary>
    internal static CalculationPointDiagnostics CalculateDirectDiagnostics(
        RoomInput input,
        PhotometricFile photometry,
        IReadOnlyList<LuminairePoint> luminaires,
        double x, double y, double z,
        IReadOnlyDictionary<string, PhotometricFile>? photometryLibrary = null)
    {
        // Validating as direct-only skips the interreflection-only rules (reflectance ceiling,
        // rectangular rooms), so diagnostics still work for results from either mode.
        Validate(input with { CalculationMode = CalculationMode.DirectOnly });
        ValidatePhotometry(photometry);
        ValidateLuminaires(input, luminaires);
        // Only x is named in the exception, though any of the three coordinates can trigger it.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
        {
            throw new ArgumentOutOfRangeException(nameof(x), "Diagnostic calculation-point coordinates must be finite.");
        }

        var contributions = luminaires.Select(luminaire =>
        {
            var file = ResolvePhotometry(luminaire, photometry, photometryLibrary);
            return DirectIlluminanceEngine.Evaluate(x, y, z, Vector3D.Up, luminaire, file, input.MaintenanceFactor);
        }).ToArray();
        var total = contributions.Sum(c => c.MaintainedIlluminanceLux);
        return new CalculationPointDiagnostics(x, y, z, total, 0, total, contributions);
    }

    public static IReadOnlyList<LuminairePoint> GenerateArray(RoomInput input)
    {
        Validate(input);
        // The boundary-fitted layout is chosen only for a polygon room with both spacings unset;
        // otherwise a rectangular array is clipped to the polygon.
        if (input.Boundary.Count >= 3 && input.LuminaireSpacingX <= 0 && input.LuminaireSpacingY <= 0)
        {
            return GenerateBoundaryFittedArray(input);
        }

        var result = new List<LuminairePoint>();
        int i = 1;
        // Rows run across the width (Y) and columns along the length (X); with spacing set, the
        // row and column counts are ignored by BuildPositions.
        var ys = BuildPositions(input.WidthM, input.Rows, input.LuminaireSpacingY, input.WallOffsetY);
        var xs = BuildPositions(input.LengthM, input.Columns, input.LuminaireSpacingX, input.WallOffsetX);
        foreach (var y in ys)
            foreach (var x in xs)
            {
                // Tags increment only for kept positions, so clipped arrays still number L1, L2, …
                // without gaps.
                if (input.Boundary.Count < 3 || IsInsideBoundary(x, y, input.Boundary))
                {
                    result.Add(new LuminairePoint(x, y, input.MountingHeightM, 0, $"L{i++}"));
                }
            }
        return result;
    }

    /// <summary>
    /// Places exactly Rows × Columns luminaires: rows spread over the polygon's Y extent (clamped
    /// to the room), columns spread along the interior width found on each row's scanline.
    /// </summary>
    private static IReadOnlyList<LuminairePoint> GenerateBoundaryFittedArray(RoomInput input)
    {
        double top = Math.Max(0, input.Boundary.Min(p => p.Y));
        double bottom = Math.Min(input.WidthM, input.Boundary.Max(p => p.Y));
        var result = new List<LuminairePoint>(input.Rows * input.Columns);
        int tag = 1;
        for (int row = 0; row < input.Rows; row++)
        {
            // Denominator Rows − 0.3 keeps rows symmetric: for Rows = 3 over 0–10 m, rows land at
            // 1.30, 5.00 and 8.70 m; a single row sits at the middle.
            double y = top + (bottom - top) * (row + 0.35) / (input.Rows - 1 + 0.7);
            // A scanline can cross a concave polygon in several separate interior intervals; none
            // means the row falls outside the shape.
            var intervals = HorizontalInteriorIntervals(input.Boundary, y);
            if (intervals.Count == 0)
            {
                throw new InvalidOperationException($"The room boundary has no usable width at layout row {row + 1}.");
            }

            double available = intervals.Sum(i => i.Right - i.Left);
            for (int column = 0; column < input.Columns; column++)
            {
                // Columns are spaced along the interior intervals laid end to end. Example:
                // intervals [0,4] and [6,10], two columns: distances 1.65 and 6.35; the second
                // passes the first interval, leaves 2.35, and lands at x = 8.35.
                double distance = available * (column + 0.35) / (input.Columns - 1 + 0.7);
                // Default for when rounding leaves the distance beyond every interval: the
                // rightmost interior edge.
                double x = intervals[^1].Right;
                foreach (var interval in intervals)
                {
                    double width = interval.Right - interval.Left;
                    if (distance <= width)
                    {
                        x = interval.Left + distance;
                        break;
                    }

                    distance -= width;
                }
                result.Add(new LuminairePoint(x, y, input.MountingHeightM, 0, $"L{tag++}"));
            }
        }
        return result;
    }

    /// <summary>
    /// Finds the interior spans of a polygon along the horizontal line at y, as sorted left/right
    /// pairs.
    /// </summary>
    private static IReadOnlyList<(double Left, double Right)> HorizontalInteriorIntervals(IReadOnlyList<BoundaryPoint> boundary, double y)
    {
        var intersections = new List<double>();
        for (int index = 0; index < boundary.Count; index++)
        {
            var a = boundary[index];
            var b = boundary[(index + 1) % boundary.Count];
            // The half-open test counts a vertex lying on the scanline once and never matches a
            // horizontal edge, so the division below cannot be by zero.
            if ((a.Y <= y && b.Y > y) || (b.Y <= y && a.Y > y))
            {
                intersections.Add(a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y));
            }
        }

        intersections.Sort();
        var intervals = new List<(double Left, double Right)>();
        // Sorted crossings alternate entering and leaving the polygon, so consecutive pairs bound
        // interior spans; slivers under 1e-8 m are dropped.
        for (int index = 0; index + 1 < intersections.Count; index += 2)
        {
            double left = intersections[index];
            double right = intersections[index + 1];
            if (right - left > 1e-8)
            {
                intervals.Add((left, right));
            }
        }
        return intervals;
    }

    /// <summary>
    /// Returns the first trial meeting both targets, otherwise the lowest-scoring trial seen.
    /// </summary>
    public static AutoLayoutResult AutoArrange(RoomInput input, PhotometricFile photometry, IReadOnlyDictionary<string, PhotometricFile>? photometryLibrary = null)
    {
        Validate(input);
        ValidatePhotometry(photometry);
        double area = RoomArea(input);
        // Floor of 1 lm prevents division by zero for a zero-lumen file.
        double luminaireLumens = Math.Max(1, photometry.Lumens * input.MaintenanceFactor);
        // Lumen-method estimate with a 0.65 utilisation factor. Example: 500 lx × 100 m² / (3200
        // lm × 0.65) = 24.04, rounded up to 25; the cap then becomes max(64, 125) = 125.
        int required = (int)Math.Ceiling(input.TargetLux * area / (luminaireLumens * 0.65));
        required = Math.Max(1, required);
        int maximumQuantity = Math.Clamp(Math.Max(64, required * 5), 64, 2000);
        // Coarsens the trial grid to roughly 2,500 points, e.g. a 100 × 50 m room gets at least
        // 1.41 m spacing.
        double gridSpacing = Math.Max(input.GridSpacingM, Math.Sqrt(input.LengthM * input.WidthM / 2500));
        var trialInput = input with { GridSpacingM = gridSpacing, CalculationMode = CalculationMode.DirectOnly };
        // Design allowance raises the acceptance threshold, e.g. 500 lx with 10% requires 550 lx.
        double minimumAcceptedLux = input.TargetLux * (1 + input.DesignAllowancePercent / 100);
        // Shapes already evaluated are skipped by bumping the quantity until BalancedGrid yields a
        // new shape or the cap is reached.
        var tested = new HashSet<(int Rows, int Columns)>();
        AutoLayoutResult? best = null;
        int quantity = required;

        for (int attempt = 0; attempt < 36; attempt++)
        {
            var (rows, columns) = BalancedGrid(input.LengthM, input.WidthM, quantity);
            while (!tested.Add((rows, columns)) && rows * columns < maximumQuantity)
            {
                quantity++;
                (rows, columns) = BalancedGrid(input.LengthM, input.WidthM, quantity);
            }

            // Zeroed spacings make GenerateArray spread Rows × Columns evenly, or fit them to the
            // boundary polygon.
            var trial = trialInput with
            {
                Rows = rows,
                Columns = columns,
                LuminaireSpacingX = 0,
                LuminaireSpacingY = 0,
                WallOffsetX = 0,
                WallOffsetY = 0
            };
            var luminaires = GenerateArray(trial);
            // A clipped array can be empty for a small polygon; the quantity then at least
            // doubles, up to the cap.
            if (luminaires.Count == 0)
            {
                quantity = Math.Min(maximumQuantity, Math.Max(quantity + 1, quantity * 2));
                continue;
            }

            var evaluated = Calculate(trial, photometry, luminaires, photometryLibrary);
            bool satisfiesIlluminance = evaluated.AverageLux >= minimumAcceptedLux;
            bool satisfiesUniformity = evaluated.Uniformity >= input.RequiredUniformity;
            var candidate = new AutoLayoutResult(
                luminaires, rows, columns, evaluated.AverageLux, evaluated.Uniformity,
                satisfiesIlluminance, satisfiesUniformity);
            // Kept as the fallback result when no trial passes both checks.
            if (best == null || AutoLayoutScore(candidate, input) < AutoLayoutScore(best, input))
            {
                best = candidate;
            }

            if (satisfiesIlluminance && satisfiesUniformity)
            {
                return candidate;
            }

            if (rows * columns >= maximumQuantity)
            {
                break;
            }

            // Low illuminance scales by the shortfall; otherwise only uniformity failed and the
            // count grows by 15%. Example: 400 lx against 550 lx gives ratio 1.375 × 1.04 = 1.43,
            // so 25 luminaires become 36.
            if (!satisfiesIlluminance)
            {
                double ratio = evaluated.AverageLux <= 1 ? 2 : minimumAcceptedLux / evaluated.AverageLux;
                quantity = Math.Max(rows * columns + 1, (int)Math.Ceiling(luminaires.Count * Math.Clamp(ratio * 1.04, 1.08, 2.5)));
            }
            else
            {
                // Lighting uniformity is a geometric condition.
                quantity = Math.Max(rows * columns + 1, (int)Math.Ceiling(rows * columns * 1.15));
            }

            quantity = Math.Min(quantity, maximumQuantity);
        }

        // Throws only when no attempt produced any luminaire.
        return best ?? throw new InvalidOperationException("An automatic luminaire arrangement could not be generated for this room boundary.");
    }

    /// <summary>
    /// Without spacing, count positions sit at cell centres: 12 m with 3 gives 2, 6, 10. With
    /// spacing, positions start at the offset (or half spacing) and step while below the room size:
    /// 10 m at 3 m gives 1.5, 4.5, 7.5.
    /// </summary>
    private static IReadOnlyList<double> BuildPositions(double roomSize, int count, double spacing, double offset)
    {
        if (spacing <= 0) return Enumerable.Range(0, count).Select(i => roomSize * (i + 0.5) / count).ToArray();
        double start = offset > 0 ? offset : spacing / 2;
        var positions = new List<double>();
        for (double p = start; p < roomSize - 1e-6; p += spacing) positions.Add(p);
        return positions;
    }

    /// <summary>
    /// Chooses rows and columns with at least the requested product, trading surplus luminaires
    /// against mismatch between columns/rows and length/width. Example: 20 × 10 m, 8 luminaires: 2
    /// × 4 scores 0, while 1 × 8 scores about 11.1. Ties keep the fewer rows.
    /// </summary>
    private static (int Rows, int Columns) BalancedGrid(double length, double width, int minimumQuantity)
    {
        minimumQuantity = Math.Max(1, minimumQuantity);
        // Floors on the ratio and width keep the division and logarithm finite for degenerate
        // sizes.
        double lengthWidthRatio = Math.Max(0.05, length / Math.Max(width, 0.05));
        int maximumDimension = Math.Max(2, (int)Math.Ceiling(Math.Sqrt(minimumQuantity / lengthWidthRatio) * 2.5) + 3);
        int bestRows = 1;
        int bestColumns = minimumQuantity;
        double bestScore = double.MaxValue;
        for (int rows = 1; rows <= maximumDimension; rows++)
        {
            int columns = (int)Math.Ceiling(minimumQuantity / (double)rows);
            int quantity = rows * columns;
            double aspectError = Math.Abs(Math.Log(columns / (double)rows / lengthWidthRatio));
            double score = (quantity - minimumQuantity) * 2.0 + aspectError * minimumQuantity;
            if (score < bestScore)
            {
                bestScore = score;
                bestRows = rows;
                bestColumns = columns;
            }
        }

        return (bestRows, bestColumns);
    }

    /// <summary>
    /// Lower is better: missing illuminance weighs most, missing uniformity next, excess light
    /// slightly, and luminaire count only breaks ties. Example: 500 lx against a 550 lx threshold
    /// with target 500 adds 0.1 × 20 = 2.
    /// </summary>
    private static double AutoLayoutScore(AutoLayoutResult layout, RoomInput input)
    {
        double minimum = input.TargetLux * (1 + input.DesignAllowancePercent / 100);
        double illuminanceDeficit = Math.Max(0, minimum - layout.TrialAverageLux) / Math.Max(input.TargetLux, 1);
        double uniformityDeficit = Math.Max(0, input.RequiredUniformity - layout.TrialUniformity) / Math.Max(input.RequiredUniformity, 0.01);
        double overlightPenalty = Math.Max(0, layout.TrialAverageLux - minimum) / Math.Max(input.TargetLux, 1);
        return illuminanceDeficit * 20 + uniformityDeficit * 12 + overlightPenalty * 0.08 + layout.Luminaires.Count * 0.0001;
    }

    /// <summary>
    /// Shoelace formula; absolute value makes the result independent of vertex winding. Example: a
    /// 4 × 3 rectangle gives 12 m².
    /// </summary>
    private static double RoomArea(RoomInput input)
    {
        if (input.Boundary.Count < 3) return input.LengthM * input.WidthM;
        double area = 0;
        for (int i = 0; i < input.Boundary.Count; i++)
        {
            var a = input.Boundary[i]; var b = input.Boundary[(i + 1) % input.Boundary.Count];
            area += a.X * b.Y - b.X * a.Y;
        }
        return Math.Abs(area) / 2;
    }

    /// <summary>
    /// Covers the room rectangle inset by the wall zone with a cell count rounded up, so actual
    /// spacing shrinks to fit. Example: 10 m length, 0.5 m zone, 2 m spacing gives 5 columns at 1.8
    /// m, from x = 1.4 to 8.6.
    /// </summary>
    private static IEnumerable<(double X, double Y)> BuildGrid(RoomInput input)
    {
        double spacing = Math.Max(0.25, input.GridSpacingM);
        double wallZone = Math.Max(0, input.WallZoneM);
        double length = input.LengthM - wallZone * 2;
        double width = input.WidthM - wallZone * 2;
        int columns = Math.Max(1, (int)Math.Ceiling(length / spacing));
        int rows = Math.Max(1, (int)Math.Ceiling(width / spacing));
        // Centre-to-centre cells: the extreme outermost points are one half-cell inside the boundary.
        double spacingX = length / columns;
        double spacingY = width / rows;
        for (int row = 0; row < rows; row++)
        {
            double y = wallZone + (row + 0.5) * spacingY;
            for (int column = 0; column < columns; column++)
            {
                double x = wallZone + (column + 0.5) * spacingX;
                // For polygon rooms, points outside the shape or nearer any edge than the wall
                // zone are discarded; the rectangle inset alone does not handle slanted or inner
                // edges.
                if (input.Boundary.Count >= 3 && (!IsInsideBoundary(x, y, input.Boundary) ||
                    (wallZone > 0 && DistanceToBoundary(x, y, input.Boundary) < wallZone - 1e-9)))
                    continue;
                yield return (x, y);
            }
        }
    }

    /// <summary>
    /// Applies the same height window as Validate's mounting rule to each luminaire, plus rectangle
    /// and polygon containment.
    /// </summary>
    private static void ValidateLuminaires(RoomInput input, IReadOnlyList<LuminairePoint> luminaires)
    {
        if (luminaires.Count == 0) throw new InvalidOperationException("At least one luminaire is required.");
        foreach (var l in luminaires)
        {
            if (l.X < 0 || l.X > input.LengthM || l.Y < 0 || l.Y > input.WidthM || (input.Boundary.Count >= 3 && !IsInsideBoundary(l.X, l.Y, input.Boundary)))
                throw new InvalidOperationException("Luminaire " + l.Tag + " is outside the room boundary.");
            if (l.Z <= input.WorkPlaneM || l.Z > input.HeightM + 0.2)
                throw new InvalidOperationException("Luminaire " + l.Tag + " has an invalid mounting height.");
        }
    }

    public static bool IsInsideBoundary(double x, double y, IReadOnlyList<BoundaryPoint> boundary)
    {
        // Ray casting.
        bool inside = false;
        // Each edge straddling y whose crossing lies to the right of the point toggles the flag;
        // an odd count means inside. The straddle test excludes horizontal edges, so no division
        // by zero; points exactly on an edge may fall either way.
        for (int i = 0; i < boundary.Count; i++)
        {
            int j = (i + boundary.Count - 1) % boundary.Count;
            var pi = boundary[i]; var pj = boundary[j];
            if ((pi.Y > y) != (pj.Y > y) && x < (pj.X - pi.X) * (y - pi.Y) / (pj.Y - pi.Y) + pi.X) inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Shortest distance from the point to any polygon edge, including the closing edge.
    /// </summary>
    private static double DistanceToBoundary(double x, double y, IReadOnlyList<BoundaryPoint> boundary)
    {
        double best = double.MaxValue;
        for (int i = 0; i < boundary.Count; i++)
        {
            var a = boundary[i];
            var b = boundary[(i + 1) % boundary.Count];
            double abx = b.X - a.X, aby = b.Y - a.Y;
            double lengthSquared = abx * abx + aby * aby;
            // Projection parameter clamped to 0–1 keeps the nearest point on the segment; a
            // zero-length edge uses its start vertex.
            double parameter = lengthSquared <= 1e-12 ? 0 : Math.Clamp(((x - a.X) * abx + (y - a.Y) * aby) / lengthSquared, 0, 1);
            double nearestX = a.X + parameter * abx, nearestY = a.Y + parameter * aby;
            best = Math.Min(best, Math.Sqrt((x - nearestX) * (x - nearestX) + (y - nearestY) * (y - nearestY)));
        }
        return best;
    }

    private static PhotometricFile ResolvePhotometry(LuminairePoint luminaire, PhotometricFile fallback,
        IReadOnlyDictionary<string, PhotometricFile>? library)
    {
        // A blank name or a name absent from the library falls back to the default file without
        // error; library files are checked each time they are resolved.
        if (!string.IsNullOrWhiteSpace(luminaire.IesFile) && library != null && library.TryGetValue(luminaire.IesFile, out var selected))
        {
            ValidatePhotometry(selected);
            return selected;
        }
        return fallback;
    }

    private static void ValidatePhotometry(PhotometricFile photometry)
    {
        // Only type 1 is accepted; the message identifies it as Type C.
        if (photometry.PhotometricType != 1)
        {
            throw new NotSupportedException($"IES photometric type {photometry.PhotometricType} is not supported. This release calculates Type C photometry only.");
        }
    }

    /// <summary>
    /// Checks run in order and the first failure throws.
    /// </summary>
    private static void Validate(RoomInput input)
    {
        if (input.LengthM <= 0 || input.WidthM <= 0 || input.HeightM <= 0)
            throw new InvalidOperationException("Room length, width and height must be greater than zero.");
        if (input.WorkPlaneM < 0 || input.WorkPlaneM >= input.HeightM)
            throw new InvalidOperationException("Working plane must be inside the room height.");
        if (input.MountingHeightM <= input.WorkPlaneM || input.MountingHeightM > input.HeightM + 0.2)
            throw new InvalidOperationException("Mounting height must be above working plane and near room height.");
        if (input.Rows <= 0 || input.Columns <= 0)
            throw new InvalidOperationException("Luminaire rows and columns must be at least 1.");
        double spacing = Math.Max(0.25, input.GridSpacingM);
        // Estimated from the full room rather than the wall-zone inset, so it can only overstate
        // the real count.
        double pointCount = Math.Ceiling(input.LengthM / spacing) * Math.Ceiling(input.WidthM / spacing);
        if (pointCount > 500_000)
        {
            double minimumSpacing = Math.Sqrt(input.LengthM * input.WidthM / 500_000);
            // Example: 1000 × 600 m gives √1.2 = 1.095 m, rounded up to the next quarter, 1.25 m.
            minimumSpacing = Math.Ceiling(minimumSpacing * 4) / 4;
            throw new InvalidOperationException(
                $"The calculation grid would contain approximately {pointCount:N0} points. For this large area, use a grid spacing of at least {minimumSpacing:0.##} m or divide the plant into calculation zones.");
        }
        if (input.MaintenanceFactor <= 0 || input.MaintenanceFactor > 1)
            throw new InvalidOperationException("Maintenance factor must be between 0 and 1.");
        double[] reflectances = [input.ReflectanceCeiling, input.ReflectanceWall, input.ReflectanceFloor];
        // The finite check is needed because NaN fails every comparison and would slip past the
        // range pattern.
        if (reflectances.Any(value => !double.IsFinite(value) || value is < 0 or > 1))
            throw new InvalidOperationException("Ceiling, wall, and floor reflectances must each be between 0 and 1.");
        if (input.CalculationMode == CalculationMode.DirectAndInterreflection)
        {
            if (reflectances.Any(value => value > 0.95))
                throw new InvalidOperationException("Interreflection mode requires each reflectance to be 0.95 or lower for a stable, physically bounded solution.");
        }
        if (input.CalculationMode == CalculationMode.DirectAndInterreflection && input.Boundary.Count >= 3)
            throw new NotSupportedException("Direct + interreflection mode is available for rectangular rooms only. Use Direct Only for irregular boundaries.");
        if (input.RequiredUniformity is < 0 or > 1)
            throw new InvalidOperationException("Required uniformity must be between 0 and 1.");
        if (input.DesignAllowancePercent is < 0 or > 50)
            throw new InvalidOperationException("Automatic design allowance must be between 0% and 50%.");
        // Keeps the inset length and width positive so BuildGrid has a non-empty area.
        if (input.WallZoneM < 0 || input.WallZoneM * 2 >= input.LengthM || input.WallZoneM * 2 >= input.WidthM)
            throw new InvalidOperationException("Wall zone must be zero or less than half the room length and width.");
    }
}
