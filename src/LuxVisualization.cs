/*
 * Turns a grid of lux readings into colour bands, contour levels and a shaded raster image.
 * BuildBands sets band limits for one of three scale modes. ColorFor maps a value to its band, and
 * ContourLevels takes the band upper limits that fall within the data. CreateSmoothBitmap
 * estimates lux at every pixel centre with InterpolateLux, colours it through the bands and packs
 * the pixels for WPF; CreateSmoothPng encodes that bitmap.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DrabeRio;

public static class LuxVisualization
{
    /// <summary>
    /// Both the FixedLux50 and auto-scaled modes use these eight colours, so they always produce
    /// seven bounded bands plus an open-ended top band.
    /// </summary>
    private static readonly Color[] AbsolutePalette =
    [
        Color.FromRgb(69, 42, 146),   // 0-49.99 lux
        Color.FromRgb(38, 71, 162),   // 50-99.99
        Color.FromRgb(0, 166, 200),   // 100-149.99
        Color.FromRgb(57, 168, 82),   // 150-199.99
        Color.FromRgb(244, 221, 53),  // 200-249.99
        Color.FromRgb(242, 140, 40),  // 250-299.99
        Color.FromRgb(230, 73, 38),   // 300-349.99
        Color.FromRgb(183, 28, 28)    // 350-400+
    ];

    /// <summary>
    /// Indexed one-to-one with the six target-relative bands; index 3 covers 90% to 110% of target.
    /// </summary>
    private static readonly Color[] CompliancePalette =
    [
        Color.FromRgb(43, 108, 176),  // well below target
        Color.FromRgb(49, 151, 149),
        Color.FromRgb(246, 224, 94),
        Color.FromRgb(56, 161, 105),
        Color.FromRgb(221, 107, 32),
        Color.FromRgb(197, 48, 48)
    ];

    public static IReadOnlyList<LuxBand> BuildBands(double maximumLux, double targetLux, LuxScaleMode mode)
    {
        if (mode == LuxScaleMode.TargetCompliance && targetLux > 0)
        {
            // Example: target 300 gives limits 0, 150, 225, 270, 330 and 375, so a reading of 300
            // falls in the 270–330 band. A target of 0 or less skips this branch and uses
            // automatic scaling.
            var limits = new[] { 0d, targetLux * 0.50, targetLux * 0.75, targetLux * 0.90, targetLux * 1.10, targetLux * 1.25 };
            return
            [
                new(limits[0], limits[1], CompliancePalette[0]),
                new(limits[1], limits[2], CompliancePalette[1]),
                new(limits[2], limits[3], CompliancePalette[2]),
                new(limits[3], limits[4], CompliancePalette[3]),
                new(limits[4], limits[5], CompliancePalette[4]),
                new(limits[5], null, CompliancePalette[5])
            ];
        }

        if (mode == LuxScaleMode.FixedLux50)
        {
            var fixedBands = new List<LuxBand>(AbsolutePalette.Length);
            for (var index = 0; index < AbsolutePalette.Length-1; index++)
                fixedBands.Add(new(index * 50, (index + 1) * 50.0, AbsolutePalette[index]));
            fixedBands.Add(new((AbsolutePalette.Length-1) * 50, null, AbsolutePalette[^1]));
            return fixedBands;
        }

        // Example: maximum 500 gives a raw step of 500/7 ≈ 71.4, which NiceStep rounds to 75. The
        // bands are then 0–75 up to 450–525, plus 525 and above. The floor of 1 keeps the step
        // positive when the maximum is 0.
        var step = NiceStep(Math.Max(maximumLux, 1) / (AbsolutePalette.Length - 1));
        var bands = new List<LuxBand>(AbsolutePalette.Length);
        for (var index = 0; index < AbsolutePalette.Length-1; index++)
            bands.Add(new(index * step, (index + 1) * step, AbsolutePalette[index]));
        bands.Add(new((AbsolutePalette.Length-1) * step, null, AbsolutePalette[^1]));
        return bands;
    }

    public static IReadOnlyList<double> ContourLevels(double maximumLux, double targetLux, LuxScaleMode mode)
    {
        // Only upper limits below the maximum (with 0.1% slack) are kept, so no contour lies
        // outside the data. Example: target 300 and maximum 400 in compliance mode give 150, 225,
        // 270, 300, 330 and 375. The SortedSet removes a target that equals a band edge.
        var levels = new SortedSet<double>(BuildBands(maximumLux, targetLux, mode)
            .Where(b => b.Maximum.HasValue && b.Maximum.Value < maximumLux * 1.001)
            .Select(b => b.Maximum!.Value));
        if (targetLux > 0 && targetLux < maximumLux) levels.Add(targetLux);
        return levels.ToArray();
    }

    public static Color ColorFor(double lux, IReadOnlyList<LuxBand> bands)
        => bands.FirstOrDefault(b => !b.Maximum.HasValue || lux < b.Maximum.Value)?.Color ?? bands[^1].Color;

    public static BitmapSource CreateSmoothBitmap(LightingResult result, int pixelWidth, int pixelHeight)
    {
        // Sizes are clamped before stride and buffer are computed, so all three agree.
        pixelWidth = Math.Clamp(pixelWidth, 120, 900);
        pixelHeight = Math.Clamp(pixelHeight, 90, 700);
        var stride = pixelWidth * 4;
        var pixels = new byte[stride * pixelHeight];
        var bands = BuildBands(result.MaximumLux, result.Input.TargetLux, result.Input.LuxScaleMode);
        var points = result.Grid.ToArray();
        var xs = points.Select(p => p.X).Distinct().OrderBy(v => v).ToArray();
        var ys = points.Select(p => p.Y).Distinct().OrderBy(v => v).ToArray();
        // ToDictionary throws if two grid points share coordinates.
        var values = points.ToDictionary(p => (p.X, p.Y), p => p.Lux);

        // Each row writes only its own stride-wide slice of the buffer, so rows can run in
        // parallel.
        Parallel.For(0, pixelHeight, py =>
        {
            // The Y axis is flipped so room Y grows upward in the image; the +0.5 samples pixel
            // centres.
            var roomY = result.Input.WidthM - ((py + 0.5) / pixelHeight * result.Input.WidthM);
            for (var px = 0; px < pixelWidth; px++)
            {
                var roomX = (px + 0.5) / pixelWidth * result.Input.LengthM;
                // Skipped pixels keep all-zero bytes and are fully transparent.
                if (result.Input.Boundary.Count >= 3 && !LightingCalculator.IsInsideBoundary(roomX, roomY, result.Input.Boundary))
                    continue;
                var colour = ColorFor(InterpolateLux(xs, ys, values, points, roomX, roomY), bands);
                var index = py * stride + px * 4;
                // The bytes are written in B, G, R, A order to match Bgra32.
                pixels[index] = colour.B;
                pixels[index + 1] = colour.G;
                pixels[index + 2] = colour.R;
                pixels[index + 3] = 220;
            }
        });

        var bitmap = new WriteableBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Bgra32, null);
        bitmap.WritePixels(new(0, 0, pixelWidth, pixelHeight), pixels, stride, 0);
        // Freezing lets threads other than the creating one use the bitmap.
        bitmap.Freeze();
        return bitmap;
    }

    public static byte[] CreateSmoothPng(LightingResult result, int pixelWidth, int pixelHeight)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(CreateSmoothBitmap(result, pixelWidth, pixelHeight)));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    public static double InterpolateLux(double[] xs, double[] ys, IReadOnlyDictionary<(double X, double Y), double> values, IReadOnlyList<LuxPoint> points, double x, double y)
    {
        if (xs.Length == 0 || ys.Length == 0) return 0;
        // Points outside the grid clamp to the edge coordinate, giving Low equal to High.
        var (x0, x1) = Bracket(xs, x);
        var (y0, y1) = Bracket(ys, y);
        // Corners can coincide or be missing from a sparse grid, so they are deduplicated and
        // filtered.
        var corners = new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) }
            .Distinct()
            .Where(values.ContainsKey)
            .ToArray();

        if (corners.Length == 4 && x1 > x0 && y1 > y0)
        {
            // Example: corners (0,0)=100, (1,0)=200, (0,1)=300, (1,1)=400 at (0.25,0.5) give
            // bottom 125 and top 325, so the result is 225.
            var tx = Math.Clamp((x - x0) / (x1 - x0), 0, 1);
            var ty = Math.Clamp((y - y0) / (y1 - y0), 0, 1);
            var bottom = Lerp(values[(x0, y0)], values[(x1, y0)], tx);
            var top = Lerp(values[(x0, y1)], values[(x1, y1)], tx);
            return ClampToSourceRange(Lerp(bottom, top, ty), points);
        }

        // On a grid line only two corners remain, and inverse-square weighting is used instead.
        // With unit spacing, a point a quarter of the way along gets weights 16 and 16/9, so it
        // takes 90% of the nearer value.
        var localPoints = corners.Select(c => new LuxPoint(c.Item1, c.Item2, values[c], 0, 0)).ToArray();
        if (localPoints.Length == 0)
            localPoints = points.OrderBy(p => Math.Pow(p.X - x, 2) + Math.Pow(p.Y - y, 2)).Take(4).ToArray();

        var exact = localPoints.FirstOrDefault(p => Math.Abs(p.X - x) < 0.000000001 && Math.Abs(p.Y - y) < 0.000000001);
        if (exact is not null) return exact.Lux;

        // The squared distance is floored at 1e-9 so no weight divides by zero.
        var numerator = localPoints.Sum(p => p.Lux / Math.Max(0.000000001, Math.Pow(p.X - x, 2) + Math.Pow(p.Y - y, 2)));
        var denominator = localPoints.Sum(p => 1 / Math.Max(0.000000001, Math.Pow(p.X - x, 2) + Math.Pow(p.Y - y, 2)));
        return denominator > 0 ? ClampToSourceRange(numerator / denominator, points) : 0;
    }

    private static double ClampToSourceRange(double value, IReadOnlyList<LuxPoint> points)
    {
        if (points.Count == 0) return 0;
        return Math.Clamp(value, points.Min(p => p.Lux), points.Max(p => p.Lux));
    }

    private static (double Low, double High) Bracket(double[] values, double value)
    {
        // Requires values sorted ascending. Example: [0, 2, 4] with 3 makes BinarySearch return
        // ~2, which gives (2, 4).
        if (value <= values[0]) return (values[0], values[0]);
        if (value >= values[^1]) return (values[^1], values[^1]);
        var exact = Array.BinarySearch(values, value);
        if (exact >= 0) return (values[exact], values[exact]);
        var insertion = ~exact;
        return (values[insertion - 1], values[insertion]);
    }

    private static double Lerp(double low, double high, double factor) => low + ((high - low) * factor);

    private static double NiceStep(double raw)
    {
        // Example: raw 71.4 gives magnitude 10 and normalized 7.14, which is nearest 7.5, so the
        // step is 75. The 0.001 floor keeps Log10 finite.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(raw, 0.001))));
        double[] steps = [1, 1.5, 2, 2.5, 5, 7.5, 10];
        var normalized = raw / magnitude;
        return steps.MinBy(v => Math.Abs(v - normalized)) * magnitude;
    }
}
