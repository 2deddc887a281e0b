/*
 * Computes luminous intensity from a photometric table by bilinear interpolation over vertical and
 * horizontal angles, and integrates that intensity over the sphere to estimate luminaire lumens.
 * IntegrateLumens samples InterpolateCandela at band midpoints. InterpolateCandela folds the
 * horizontal angle by the table's symmetry with MapHorizontalAngle, finds the surrounding indices
 * with Bracket and blends them with Lerp. ReportExporter turns a finished LightingResult into a
 * three-section CSV file or a self-contained HTML page with an inline SVG plan and a false-colour
 * legend. Neither class keeps state between calls.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace DrabeRio;

/// <summary>
/// The candela table is read as Candela[horizontal index, vertical index], indexed in the same
/// order as HorizontalAngles and VerticalAngles.
/// </summary>
public static class PhotometricInterpolator
{
    /// <summary>
    /// Returns 0 for an empty table or for a vertical angle outside the tabulated range, so
    /// directions the file does not cover add no light instead of an extrapolated value.
    /// </summary>
    public static double InterpolateCandela(PhotometricFile photometry, double verticalAngleDeg, double horizontalAngleDeg)
    {
        if (photometry.VerticalAngles.Count == 0 || photometry.HorizontalAngles.Count == 0)
        {
            return 0;
        }

        // The 1e-7 tolerance keeps angles that differ from the end values only by floating-point
        // rounding inside the table, such as a degree value converted to radians and back.
        if (verticalAngleDeg < photometry.VerticalAngles[0] - 1e-7 || verticalAngleDeg > photometry.VerticalAngles[^1] + 1e-7)
        {
            return 0;
        }

        // Clamping to 0–180 after the range check only changes the angle when the table itself
        // extends past that span.
        var vertical = Bracket(photometry.VerticalAngles, Math.Clamp(verticalAngleDeg, 0, 180));
        // The horizontal angle is wrapped into [0, 360) and folded by symmetry before bracketing,
        // so a table covering only 0–90 or 0–180 still answers any direction.
        var horizontal = Bracket(photometry.HorizontalAngles, MapHorizontalAngle(photometry.HorizontalAngles, NormalizeDegrees(horizontalAngleDeg)));

        // Blending along the vertical first gives the intensity in both bracketing planes. For
        // example, a vertical factor of 0.4 between 100 and 200 cd gives 140 cd. With 160 cd in
        // the other plane and a horizontal factor of 0.5, the result is 150 cd.
        var low = Lerp(photometry.Candela[horizontal.low, vertical.low], photometry.Candela[horizontal.low, vertical.high], vertical.factor);
        var high = Lerp(photometry.Candela[horizontal.high, vertical.low], photometry.Candela[horizontal.high, vertical.high], vertical.factor);
        // Factors from Bracket lie between 0 and 1, so only a negative table entry can make this
        // negative, and that is reported as zero.
        return Math.Max(0, Lerp(low, high, horizontal.factor));
    }

    /// <summary>
    /// Estimates total flux as the sum of intensity times solid angle, using the midpoint rule on a
    /// theta-phi grid between the first and last vertical angles. Expects at least one vertical
    /// angle. For a uniform 1 cd source over 0–180 degrees the sum approaches 4π, about 12.57 lm.
    /// </summary>
    public static double IntegrateLumens(PhotometricFile photometry, double angularStepDeg = 1.0)
    {
        // The step is held between 0.25 and 5 degrees, which limits a full sphere to between 36 ×
        // 72 and 720 × 1440 samples.
        angularStepDeg = Math.Clamp(angularStepDeg, 0.25, 5.0);
        var startTheta = Math.Clamp(photometry.VerticalAngles[0], 0, 180);
        var endTheta = Math.Clamp(photometry.VerticalAngles[^1], 0, 180);
        var spanTheta = endTheta - startTheta;
        // A single vertical angle, or a range that clamps to nothing, has no solid angle to
        // integrate.
        if (spanTheta <= 0)
        {
            return 0;
        }

        // Ceiling keeps each band no wider than the step: a 0–90 span at 0.7° gives 129 bands of
        // about 0.698°. Phi always gets at least 72 divisions, so a 1° step gives 360.
        var thetaCount = Math.Max(1, (int)Math.Ceiling(spanTheta / angularStepDeg));
        var phiCount = Math.Max(72, (int)Math.Ceiling(360.0 / angularStepDeg));
        var startRadians = startTheta * Math.PI / 180.0;
        var thetaRadians = spanTheta * Math.PI / 180.0 / thetaCount;
        var phiRadians = 2 * Math.PI / phiCount;

        double lumens = 0;
        for (var i = 0; i < thetaCount; i++)
        {
            // Sampling at band centres keeps every theta strictly inside the tabulated range, so
            // the range check in InterpolateCandela never rejects a sample.
            var theta = startRadians + (i + 0.5) * thetaRadians;
            var thetaDeg = theta * 180.0 / Math.PI;
            // The expression sin θ · dθ · dφ is the solid angle of one cell in steradians, so
            // summing intensity times this factor yields lumens.
            var solidAngleFactor = Math.Sin(theta) * thetaRadians * phiRadians;
            for (var j = 0; j < phiCount; j++)
            {
                // Phi sweeps the full circle regardless of the table's horizontal coverage, and
                // MapHorizontalAngle folds each sample back onto the stored planes.
                var phiDeg = (j + 0.5) * 360.0 / phiCount;
                lumens += InterpolateCandela(photometry, thetaDeg, phiDeg) * solidAngleFactor;
            }
        }

        return Math.Max(0, lumens);
    }

    /// <summary>
    /// Folds an angle onto the horizontal range the table stores, judged by its last angle. One
    /// angle means rotational symmetry, a last angle up to 90 means quadrant symmetry, up to 180
    /// means bilateral symmetry, and anything larger is used unfolded. Expects a non-empty list.
    /// </summary>
    public static double MapHorizontalAngle(IReadOnlyList<double> angles, double angleDeg)
    {
        if (angles.Count == 1)
        {
            return angles[0];
        }

        var normalized = NormalizeDegrees(angleDeg);
        var maximum = angles[^1];
        // The 0.001 allowance treats a last angle of 90 or 180 stored with rounding error as
        // exactly that value. Example: 250° mirrors to 110°, then reflects to 70° inside the
        // quadrant.
        if (maximum <= 90.001)
        {
            var mirrored = normalized > 180 ? 360 - normalized : normalized;
            return mirrored <= 90 ? mirrored : 180 - mirrored;
        }

        // In the bilateral case, 250° becomes 110° while 120° stays as it is.
        if (maximum <= 180.001)
        {
            return normalized <= 180 ? normalized : 360 - normalized;
        }

        return normalized;
    }

    /// <summary>
    /// Returns the indices of the table angles around value and the fraction of the way from the
    /// lower to the upper one. A value at or beyond either end returns that end's index twice with
    /// factor 0, so nothing is extrapolated. The binary search relies on ascending angles.
    /// </summary>
    private static (int low, int high, double factor) Bracket(IReadOnlyList<double> angles, double value)
    {
        if (angles.Count == 1 || value <= angles[0])
        {
            return (0, 0, 0);
        }

        if (value >= angles[^1])
        {
            return (angles.Count - 1, angles.Count - 1, 0);
        }

        var low = 0;
        var high = angles.Count - 1;
        // The search keeps angles[low] < value <= angles[high]. For example, angles 0, 10, 20, 30
        // with value 14 narrow to indices 1 and 2 with factor 0.4.
        while (high - low > 1)
        {
            var middle = (low + high) / 2;
            if (angles[middle] < value)
            {
                low = middle;
            }
            else
            {
                high = middle;
            }
        }

        var span = angles[high] - angles[low];
        return (low, high, span <= 0 ? 0 : (value - angles[low]) / span);
    }

    /// <summary>
    /// The C# remainder keeps the sign of the dividend, so adding 360 and taking the remainder
    /// again maps -30 to 330 and 725 to 5.
    /// </summary>
    private static double NormalizeDegrees(double angle) => (angle % 360 + 360) % 360;

    private static double Lerp(double low, double high, double factor) => low + (high - low) * factor;
}

public static class ReportExporter
{
    /// <summary>
    /// Overwrites any file at path with UTF-8 text in three sections separated by blank lines: a
    /// one-row summary, the luminaire schedule and the point grid. Text fields go through Csv, and
    /// numbers are written bare.
    /// </summary>
    public static void ExportCsv(LightingResult result, string path)
    {
        using var writer = new StreamWriter(path, false, Encoding.UTF8);
        writer.WriteLine("Project,Room,IES File,Luminaire,Arrangement,Calculation Mode,Luminaire Count,Target Lux,Required U0,Average Total Lux,Average Direct Lux,Average Reflected Lux,Minimum Lux,Maximum Lux,Uniformity,Grid Spacing (m),Wall Zone (m),Status");
        // The status is PASS only when both the target-lux check and the uniformity check pass; if
        // either fails it is REVIEW.
        writer.WriteLine(string.Join(",",
            Csv(result.Input.ProjectName),
            Csv(result.Input.RoomName),
            Csv(Path.GetFileName(result.Photometry.SourcePath)),
            Csv(result.Photometry.Luminaire),
            Csv(ArrangementText(result.Input)),
            Csv(CalculationModeText(result.Input)),
            result.Luminaires.Count,
            Number(result.Input.TargetLux),
            Number(result.Input.RequiredUniformity),
            Number(result.AverageLux),
            Number(result.AverageDirectLux),
            Number(result.AverageReflectedLux),
            Number(result.MinimumLux),
            Number(result.MaximumLux),
            Number(result.Uniformity),
            Number(result.Input.GridSpacingM),
            Number(result.Input.WallZoneM),
            result.PassesTarget && result.PassesUniformity ? "PASS" : "REVIEW"));
        writer.WriteLine();
        writer.WriteLine("Luminaire Tag,X (m),Y (m),Mounting Z (m),Rotation (deg)");
        foreach (var fitting in result.Luminaires)
        {
            writer.WriteLine($"{Csv(fitting.Tag)},{Number(fitting.X)},{Number(fitting.Y)},{Number(fitting.Z)},{Number(fitting.RotationDeg)}");
        }

        writer.WriteLine();
        writer.WriteLine("X (m),Y (m),Total Lux,Direct Lux,Reflected Lux");
        // Sorting by Y, then X, lists the grid row by row, in the same order as the HTML point
        // table.
        foreach (var point in result.Grid.OrderBy(point => point.Y).ThenBy(point => point.X))
        {
            writer.WriteLine($"{Number(point.X)},{Number(point.Y)},{Number(point.Lux)},{Number(point.DirectLux)},{Number(point.ReflectedLux)}");
        }
    }

    /// <summary>
    /// Builds the whole page in memory and writes it in one call, overwriting path. Names and
    /// labels pass through H before insertion. Numbers from Number are inserted directly because
    /// they contain no HTML-special characters.
    /// </summary>
    public static void ExportHtml(LightingResult result, string path)
    {
        var status = result.PassesTarget && result.PassesUniformity ? "PASS" : "REVIEW";
        var html = new StringBuilder();
        html.AppendLine("<!doctype html><html><head><meta charset=\"utf-8\"><title>Sellario Lighting Lux Report</title>");
        html.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:32px;color:#172033}h1{margin:0 0 4px}.cover{border-bottom:4px solid #102033;padding-bottom:14px}.brand{color:#b88a23;font-weight:700;letter-spacing:.06em}.summary{display:grid;grid-template-columns:repeat(4,1fr);gap:10px;margin:18px 0}.metric{border:1px solid #ccd3dd;padding:12px;background:#f8fafc}.metric div:first-child{color:#5a6472;font-size:12px}.metric div:last-child{font-size:24px;font-weight:650;margin-top:6px}table{border-collapse:collapse;width:100%;margin:18px 0}td,th{border:1px solid #ccd3dd;padding:7px;text-align:left}th{background:#edf2f7}.pass{color:#126b35}.review{color:#9a5200}.note{color:#5a6472;font-size:13px}.grid td{text-align:right}.plan{border:1px solid #ccd3dd;background:#fff;margin:18px 0;padding:12px}.legend{display:flex;gap:4px;align-items:center;color:#5a6472;font-size:12px}.sw{width:42px;height:10px;display:inline-block}</style></head><body>");
        html.AppendLine("<div class=\"cover\">");
        html.AppendLine("<div class=\"brand\">DRABERIO</div>");
        html.AppendLine("<h1>Sellario Lighting Lux Report</h1>");
        html.AppendLine($"<div class=\"note\">Generated {DateTime.Now:dd-MMM-yyyy HH:mm}. Offline calculation from selected IES file.</div>");
        html.AppendLine("</div>");
        html.AppendLine("<div class=\"summary\">");
        html.AppendLine($"<div class=\"metric\"><div>Average Lux</div><div>{Number(result.AverageLux)}</div></div>");
        html.AppendLine($"<div class=\"metric\"><div>Minimum Lux</div><div>{Number(result.MinimumLux)}</div></div>");
        html.AppendLine($"<div class=\"metric\"><div>Uniformity U0</div><div>{Number(result.Uniformity)}</div></div>");
        // Lower-casing the status selects the .pass or .review style defined in the stylesheet
        // above.
        html.AppendLine($"<div class=\"metric\"><div>Status</div><div class=\"{status.ToLowerInvariant()}\">{status}</div></div>");
        html.AppendLine("</div>");
        html.AppendLine("<table><tr><th>Project</th><th>Room</th><th>Status</th><th>IES File</th></tr>");
        html.AppendLine($"<tr><td>{H(result.Input.ProjectName)}</td><td>{H(result.Input.RoomName)}</td><td class=\"{status.ToLowerInvariant()}\">{status}</td><td>{H(Path.GetFileName(result.Photometry.SourcePath))}</td></tr></table>");
        // The label shows whether the reflectances affected the result, which happens only in
        // DirectAndInterreflection mode.
        var reflectanceLabel = result.Input.CalculationMode == CalculationMode.DirectAndInterreflection
            ? "Reflectance C/W/F (applied)"
            : "Reflectance C/W/F (record only)";
        html.AppendLine($"<table><tr><th>Room L x W x H</th><th>Work Plane</th><th>Mounting Height</th><th>{reflectanceLabel}</th><th>Arrangement</th><th>Calculation</th><th>MF</th></tr>");
        html.AppendLine($"<tr><td>{Number(result.Input.LengthM)} x {Number(result.Input.WidthM)} x {Number(result.Input.HeightM)} m</td><td>{Number(result.Input.WorkPlaneM)} m</td><td>{Number(result.Input.MountingHeightM)} m</td><td>{Number(result.Input.ReflectanceCeiling)}/{Number(result.Input.ReflectanceWall)}/{Number(result.Input.ReflectanceFloor)}</td><td>{H(ArrangementText(result.Input))}; {result.Luminaires.Count} luminaires</td><td>{H(CalculationModeText(result.Input))}</td><td>{Number(result.Input.MaintenanceFactor)}</td></tr></table>");
        html.AppendLine("<table><tr><th>Average Total Lux</th><th>Average Direct Lux</th><th>Average Reflected Lux</th><th>Minimum Lux</th><th>Maximum Lux</th><th>Uniformity Min/Avg</th><th>Target Lux</th></tr>");
        html.AppendLine($"<tr><td>{Number(result.AverageLux)}</td><td>{Number(result.AverageDirectLux)}</td><td>{Number(result.AverageReflectedLux)}</td><td>{Number(result.MinimumLux)}</td><td>{Number(result.MaximumLux)}</td><td>{Number(result.Uniformity)}</td><td>{Number(result.Input.TargetLux)}</td></tr></table>");
        html.AppendLine("<div class=\"plan\">");
        html.AppendLine("<h2>Room Plan and False-Colour Lux Map</h2>");
        html.AppendLine(BuildPlanSvg(result));
        // These arguments match the ones in BuildPlanSvg, so the legend swatches show the same
        // colours as the plan cells.
        var bands = LuxVisualization.BuildBands(result.MaximumLux, result.Input.TargetLux, result.Input.LuxScaleMode);
        html.Append("<div class=\"legend\"><span>Low</span>");
        foreach (var band in bands)
        {
            html.Append($"<span class=\"sw\" title=\"{H(band.Label)}\" style=\"background:{Hex(band.Color)}\"></span>");
        }
        html.AppendLine("<span>High</span></div>");
        html.AppendLine($"<p class=\"note\">{H(ColourScaleDescription(result.Input.LuxScaleMode))}</p>");
        html.AppendLine("</div>");
        html.AppendLine("<h2>Luminaire Position Schedule</h2>");
        html.AppendLine("<table><tr><th>Tag</th><th>X (m)</th><th>Y (m)</th><th>Mounting Z (m)</th><th>Rotation</th></tr>");
        foreach (var fitting in result.Luminaires)
        {
            html.AppendLine($"<tr><td>{H(fitting.Tag)}</td><td>{Number(fitting.X)}</td><td>{Number(fitting.Y)}</td><td>{Number(fitting.Z)}</td><td>{Number(fitting.RotationDeg)}&deg;</td></tr>");
        }
        html.AppendLine("</table>");
        html.AppendLine("<h2>Calculation Basis</h2>");
        html.AppendLine($"<p class=\"note\">{H(CalculationBasis(result))}</p>");
        html.AppendLine("<h2>Point Lux Values</h2>");
        html.AppendLine("<table class=\"grid\"><tr><th>X (m)</th><th>Y (m)</th><th>Total Lux</th><th>Direct Lux</th><th>Reflected Lux</th></tr>");
        foreach (var point in result.Grid.OrderBy(point => point.Y).ThenBy(point => point.X))
        {
            html.AppendLine($"<tr><td>{Number(point.X)}</td><td>{Number(point.Y)}</td><td>{Number(point.Lux)}</td><td>{Number(point.DirectLux)}</td><td>{Number(point.ReflectedLux)}</td></tr>");
        }
        html.AppendLine("</table></body></html>");
        File.WriteAllText(path, html.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Wraps the value in quotes and doubles any embedded quotes, so commas or quotes stay inside
    /// one field: Room "A", 2 becomes "Room ""A"", 2".
    /// </summary>
    private static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
    private static string H(string value) => WebUtility.HtmlEncode(value);
    /// <summary>
    /// Writes at most two decimals, drops trailing zeros and uses the invariant culture, so a comma
    /// never appears as the decimal separator in a CSV field. For example, 312.456 becomes 312.46
    /// and 5.0 becomes 5.
    /// </summary>
    private static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Fits the room into a fixed 900 × 560 canvas with a 46-unit margin, keeping its aspect ratio.
    /// It paints grid cells, then the room outline, then luminaire symbols, so later items sit on
    /// top.
    /// </summary>
    private static string BuildPlanSvg(LightingResult result)
    {
        const double svgWidth = 900;
        const double svgHeight = 560;
        const double inset = 46;
        var availableWidth = svgWidth - 2 * inset;
        var availableHeight = svgHeight - 2 * inset;
        // Example: a 10 m × 5 m room gives min(808/10, 468/5) = 80.8 units per metre, so the room
        // is an 808 × 404 rectangle offset at 46, 78.
        var scale = Math.Min(availableWidth / result.Input.LengthM, availableHeight / result.Input.WidthM);
        var roomWidth = result.Input.LengthM * scale;
        var roomHeight = result.Input.WidthM * scale;
        var offsetX = (svgWidth - roomWidth) / 2;
        var offsetY = (svgHeight - roomHeight) / 2;
        // Cells are at least 4 units wide so a very fine grid stays visible. At 0.5 m spacing in
        // that example, each cell is 40.4 units.
        var cellSize = Math.Max(4, result.Input.GridSpacingM * scale);
        var bands = LuxVisualization.BuildBands(result.MaximumLux, result.Input.TargetLux, result.Input.LuxScaleMode);
        var svg = new StringBuilder();
        svg.AppendLine($"<svg viewBox=\"0 0 {Number(svgWidth)} {Number(svgHeight)}\" width=\"100%\" height=\"auto\" xmlns=\"http://www.w3.org/2000/svg\">");
        svg.AppendLine($"<rect x=\"0\" y=\"0\" width=\"{Number(svgWidth)}\" height=\"{Number(svgHeight)}\" fill=\"#f8fafc\"/>");
        foreach (var point in result.Grid)
        {
            var left = offsetX + point.X * scale - cellSize / 2;
            // SVG y grows downward, so Y is measured from the room's far edge and Y = 0 lands on
            // the bottom of the outline.
            var top = offsetY + (result.Input.WidthM - point.Y) * scale - cellSize / 2;
            svg.AppendLine($"<rect x=\"{Number(left)}\" y=\"{Number(top)}\" width=\"{Number(cellSize)}\" height=\"{Number(cellSize)}\" fill=\"{Hex(LuxVisualization.ColorFor(point.Lux, bands))}\" opacity=\"0.82\"/>");
        }
        svg.AppendLine($"<rect x=\"{Number(offsetX)}\" y=\"{Number(offsetY)}\" width=\"{Number(roomWidth)}\" height=\"{Number(roomHeight)}\" fill=\"none\" stroke=\"#102033\" stroke-width=\"2\"/>");
        foreach (var fitting in result.Luminaires)
        {
            var cx = offsetX + fitting.X * scale;
            var cy = offsetY + (result.Input.WidthM - fitting.Y) * scale;
            svg.AppendLine($"<circle cx=\"{Number(cx)}\" cy=\"{Number(cy)}\" r=\"7\" fill=\"#f8d77a\" stroke=\"#102033\" stroke-width=\"1.5\"/>");
            svg.AppendLine($"<line x1=\"{Number(cx - 5)}\" y1=\"{Number(cy)}\" x2=\"{Number(cx + 5)}\" y2=\"{Number(cy)}\" stroke=\"#102033\" stroke-width=\"1\"/>");
            svg.AppendLine($"<line x1=\"{Number(cx)}\" y1=\"{Number(cy - 5)}\" x2=\"{Number(cx)}\" y2=\"{Number(cy + 5)}\" stroke=\"#102033\" stroke-width=\"1\"/>");
            var radians = fitting.RotationDeg * Math.PI / 180;
            // The 17-unit heading line subtracts the sine for the same reason, so positive
            // rotation turns anticlockwise on screen: 0° points right and 90° points up.
            svg.AppendLine($"<line x1=\"{Number(cx)}\" y1=\"{Number(cy)}\" x2=\"{Number(cx + Math.Cos(radians) * 17)}\" y2=\"{Number(cy - Math.Sin(radians) * 17)}\" stroke=\"#102033\" stroke-width=\"2\"/>");
            svg.AppendLine($"<text x=\"{Number(cx + 9)}\" y=\"{Number(cy - 11)}\" font-family=\"Segoe UI,Arial\" font-size=\"11\" fill=\"#172033\">{H(fitting.Tag)}</text>");
        }
        // Math.Max keeps the title at least 18 units below the top when the room fills the canvas
        // height.
        svg.AppendLine($"<text x=\"{Number(offsetX)}\" y=\"{Number(Math.Max(18, offsetY - 16))}\" font-family=\"Segoe UI,Arial\" font-size=\"15\" fill=\"#172033\">{H(result.Input.RoomName)} - {Number(result.Input.LengthM)}m x {Number(result.Input.WidthM)}m</text>");
        svg.AppendLine($"<text x=\"{Number(offsetX)}\" y=\"{Number(offsetY + roomHeight + 26)}\" font-family=\"Segoe UI,Arial\" font-size=\"14\" fill=\"#172033\">Avg {Number(result.AverageLux)} lx | Min {Number(result.MinimumLux)} lx | Max {Number(result.MaximumLux)} lx | U0 {Number(result.Uniformity)}</text>");
        svg.AppendLine("</svg>");
        return svg.ToString();
    }

    /// <summary>
    /// Drops the alpha channel and writes each remaining channel as two uppercase hex digits.
    /// </summary>
    private static string Hex(System.Windows.Media.Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// A manual grid with a boundary of three or more points is described as fitted to that
    /// boundary, and with fewer points as centred. Any other mode is reported as edited positions.
    /// </summary>
    private static string ArrangementText(RoomInput input) => input.ArrangementMode switch
    {
        ArrangementMode.Automatic => $"Automatic target-based {input.Columns} X x {input.Rows} Y",
        ArrangementMode.ManualGrid => input.Boundary.Count >= 3
            ? $"Manual boundary-fitted {input.Columns} X x {input.Rows} Y"
            : $"Manual centred {input.Columns} X x {input.Rows} Y",
        _ => "Edited / custom luminaire positions"
    };

    private static string CalculationModeText(RoomInput input) =>
        input.CalculationMode == CalculationMode.DirectAndInterreflection
            ? "Direct + diffuse interreflection"
            : "Direct only";

    /// <summary>
    /// The default branch covers TargetCompliance.
    /// </summary>
    private static string ColourScaleDescription(LuxScaleMode mode) => mode switch
    {
        LuxScaleMode.AbsoluteLux => "Sequential auto-range false-colour illuminance scale. Band limits are derived from the calculated maximum; violet/blue indicates lower and orange/red indicates higher illuminance. The white contour indicates the user-entered target illuminance.",
        LuxScaleMode.FixedLux50 => "Sequential false-colour illuminance scale with fixed 50-lux bands. Violet/blue indicates lower illuminance and orange/red indicates higher illuminance. The white contour indicates the user-entered target illuminance.",
        _ => "Target-compliance scale: colours show ranges relative to the user-entered target. Green identifies 90-110% of target; this is a review aid, not a standards certification."
    };

    /// <summary>
    /// The patch count and iteration count fall back to 0 when the result carries no
    /// Interreflection data.
    /// </summary>
    private static string CalculationBasis(LightingResult result)
    {
        var reflectionText = result.Input.CalculationMode == CalculationMode.DirectAndInterreflection
            ? $"Ceiling, wall and floor reflectances are applied with a rectangular-room Lambertian surface-patch radiosity solution ({result.Interreflection?.PatchCount ?? 0} patches, {result.Interreflection?.Iterations ?? 0} iterations). Direct and reflected components are reported separately. The approximation excludes internal obstructions and specular reflection."
            : "Reflectances are recorded but not applied in Direct Only mode.";
        return $"v1.1 uses local IES LM-63 Type C photometry with directional C-plane/vertical-angle interpolation, individual luminaire position and rotation, inverse-square/cosine geometry, and maintenance factor applied once to each direct contribution. The symmetric cell-centre grid uses {Number(result.Input.GridSpacingM)} m nominal spacing inside the {Number(result.Input.WallZoneM)} m room-boundary wall zone; statistics use the full-precision grid values. {reflectionText} This is not a DIALux-equivalent compliance calculation. No UGR, daylight, emergency-lighting, obstruction or shadow result is generated; assess those separately where required. Photometric type: {result.Photometry.PhotometricType}.";
    }
}
