/*
 * Turns a grid of lux samples into straight contour segments at chosen illuminance levels.
 * BuildLevels picks evenly spaced round levels below the maximum and adds the target level.
 * Generate walks each rectangular cell formed by the sorted distinct X and Y coordinates and
 * interpolates where each level crosses the cell's edges, in marching-squares style. Cells with a
 * missing corner sample are skipped. The segments are returned unjoined.
 */
namespace DrabeRio;

public sealed record ContourSegment(double Level, double X1, double Y1, double X2, double Y2);

public static class ContourGenerator
{
    public static IReadOnlyList<double> BuildLevels(double maximumLux, double targetLux)
    {
        if (maximumLux <= 0)
        {
            return Array.Empty<double>();
        }

        // The step is the first of 1, 2, 5 or 10 times a power of ten that is at least a sixth of
        // the maximum. For example, a maximum of 500 gives rough 83.3, power 10, f 8.33 and step
        // 100, so the levels are 100, 200, 300 and 400.
        var rough = maximumLux / 6.0;
        // Math.Max keeps the power at 1 or more. A maximum of 3 gives rough 0.5, power 1 and step
        // 1, so the levels are 1 and 2.
        var power = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(rough, 1))));
        var f = rough / power;
        var step = (f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10) * power;
        var levels = new SortedSet<double>();
        // The strict comparison leaves the maximum itself out. Adding the step repeatedly
        // accumulates floating-point error.
        for (var v = step; v < maximumLux; v += step)
        {
            levels.Add(v);
        }

        // The target is added only when it lies strictly inside the range. The SortedSet drops it
        // if it equals a generated step.
        if (targetLux > 0 && targetLux < maximumLux)
        {
            levels.Add(targetLux);
        }

        return levels.ToArray();
    }

    public static IReadOnlyList<ContourSegment> Generate(
        IReadOnlyList<LuxPoint> grid,
        IReadOnlyList<double> levels)
    {
        var xs = grid.Select(static p => p.X).Distinct().OrderBy(static v => v).ToArray();
        var ys = grid.Select(static p => p.Y).Distinct().OrderBy(static v => v).ToArray();
        // Keys use exact round-trip text, so only identical doubles match. A duplicate (X, Y)
        // sample makes ToDictionary throw.
        var values = grid.ToDictionary(static p => Key(p.X, p.Y), static p => p.Lux);
        var result = new List<ContourSegment>();
        for (var yi = 0; yi < ys.Length - 1; yi++)
        {
            for (var xi = 0; xi < xs.Length - 1; xi++)
            {
                // Corners go around the cell, so edge k runs from corner k to corner (k + 1) mod
                // 4.
                var corners = new[]
                {
                    (xs[xi], ys[yi]),
                    (xs[xi + 1], ys[yi]),
                    (xs[xi + 1], ys[yi + 1]),
                    (xs[xi], ys[yi + 1])
                };
                if (corners.Any(p => !values.ContainsKey(Key(p.Item1, p.Item2))))
                {
                    continue;
                }

                var v = corners.Select(p => values[Key(p.Item1, p.Item2)]).ToArray();
                foreach (var level in levels)
                {
                    var cuts = new Dictionary<int, (double X, double Y)>();
                    for (var k = 0; k < 4; k++)
                    {
                        var n = (k + 1) % 4;
                        // A value exactly equal to the level counts as above it.
                        var startAbove = v[k] >= level;
                        var endAbove = v[n] >= level;
                        // Near-equal corner values are skipped so the fraction below never divides
                        // by almost zero.
                        if (startAbove == endAbove || Math.Abs(v[n] - v[k]) < 1e-9)
                        {
                            continue;
                        }

                        // Linear interpolation along the edge. With v[k] = 100, v[n] = 300 and
                        // level 200, the fraction is 0.5 and the cut lands at the edge midpoint.
                        var fraction = (level - v[k]) / (v[n] - v[k]);
                        cuts[k] = (
                            corners[k].Item1 + (corners[n].Item1 - corners[k].Item1) * fraction,
                            corners[k].Item2 + (corners[n].Item2 - corners[k].Item2) * fraction);
                    }

                    if (cuts.Count == 2)
                    {
                        AddSegment(result, level, cuts.Values.ElementAt(0), cuts.Values.ElementAt(1));
                    }
                    else if (cuts.Count == 4)
                    {
                        // With four cuts, opposite corners share a side. The cell average stands
                        // in for the centre value. When the centre is on corner 0's side, corners
                        // 1 and 3 are cut off by edges 0–1 and 2–3. Otherwise corners 0 and 2 are
                        // cut off by edges 3–0 and 1–2.
                        var averageAbove = v.Average() >= level;
                        var cornerAbove = v[0] >= level;
                        if (averageAbove == cornerAbove)
                        {
                            AddSegment(result, level, cuts[0], cuts[1]);
                            AddSegment(result, level, cuts[2], cuts[3]);
                        }
                        else
                        {
                            AddSegment(result, level, cuts[3], cuts[0]);
                            AddSegment(result, level, cuts[1], cuts[2]);
                        }
                    }
                }
            }
        }

        return result;
    }

    private static void AddSegment(List<ContourSegment> result, double level, (double X, double Y) start, (double X, double Y) end) =>
        result.Add(new ContourSegment(level, start.X, start.Y, end.X, end.Y));

    private static string Key(double x, double y) => $"{x:R}|{y:R}";
}
