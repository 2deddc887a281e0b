/*
 * Checks LightingCalculator against values worked by hand from Fixtures: one luminaire of equal
 * candela over a 3 x 3 m room with a 1 m grid, so each grid value follows from distance and angle
 * alone. The tests cover point values and statistics, refused inputs, interreflection, array
 * placement in rectangles and polygons, automatic arrangement, per-point diagnostics and
 * per-luminaire photometry from the library.
 */
namespace DrabeRio.Tests;

public class CalculatorTests
{
    private static readonly PhotometricFile Photometry = Fixtures.Uniform(1000);

    /// <summary>
    /// Exact equality works because the fixture grid points lie on 0.5, 1.5 and 2.5.
    /// </summary>
    private static LuxPoint At(LightingResult result, double x, double y) => result.Grid.Single(p => p.X == x && p.Y == y);

    [Fact]
    public void Calculate_GivesCandelaTimesCosineOverDistanceSquaredUnderTheLuminaire()
    {
        var result = LightingCalculator.Calculate(Fixtures.Room(), Photometry);

        var luminaire = Assert.Single(result.Luminaires);
        Assert.Equal((1.5, 1.5, 3.0), (luminaire.X, luminaire.Y, luminaire.Z));
        Assert.Equal(9, result.Grid.Count);
        // Straight below, the cosine is 1 and the distance is 3 - 0.8 = 2.2 m, so 1000 / 4.84 x
        // 0.8 = 165.29 lx.
        Assert.Equal(1000 / (2.2 * 2.2) * 0.8, At(result, 1.5, 1.5).Lux, 9);
    }

    [Fact]
    public void Calculate_ReportsAverageMinimumMaximumUniformityAndBothPassFlags()
    {
        var room = Fixtures.Room() with { TargetLux = 100, RequiredUniformity = 0.9 };
        var result = LightingCalculator.Calculate(room, Photometry);

        // One centre point, four edge midpoints 1 m away and four corners sqrt(2) m away.
        var average = (Fixtures.Lux(0) + 4 * Fixtures.Lux(1) + 4 * Fixtures.Lux(2)) / 9;
        // Lux(0) = 165.29, Lux(1) = 124.70 and Lux(2) = 98.39 give an average of 117.5 lx.
        Assert.Equal(average, result.AverageLux, 9);
        Assert.Equal(Fixtures.Lux(2), result.MinimumLux, 9);
        Assert.Equal(Fixtures.Lux(0), result.MaximumLux, 9);
        Assert.Equal(Fixtures.Lux(2) / average, result.Uniformity, 9);
        // 117.5 lx meets the 100 lx target, but U0 = 98.39 / 117.5 = 0.837 misses 0.9; against
        // 1000 lx and 0.4 the flags flip.
        Assert.Equal((true, false), (result.PassesTarget, result.PassesUniformity));

        var dim = LightingCalculator.Calculate(room with { TargetLux = 1000, RequiredUniformity = 0.4 }, Photometry);
        Assert.Equal((false, true), (dim.PassesTarget, dim.PassesUniformity));
    }

    [Fact]
    public void Calculate_RefusesALuminaireOutsideTheRoomAndAWorkingPlaneAtTheCeiling()
    {
        var outside = Assert.Throws<InvalidOperationException>(() =>
            LightingCalculator.Calculate(Fixtures.Room(), Photometry, [new LuminairePoint(5, 1, 3, tag: "L9")]));
        Assert.Equal("Luminaire L9 is outside the room boundary.", outside.Message);

        var plane = Assert.Throws<InvalidOperationException>(() =>
            LightingCalculator.Calculate(Fixtures.Room() with { WorkPlaneM = 3 }, Photometry));
        Assert.Equal("Working plane must be inside the room height.", plane.Message);
    }

    [Fact]
    public void Calculate_AddsInterreflectedLightToTheDirectLight()
    {
        var result = LightingCalculator.Calculate(Fixtures.Room() with { CalculationMode = CalculationMode.DirectAndInterreflection }, Photometry);

        Assert.All(result.Grid, p =>
        {
            Assert.True(p.ReflectedLux > 0);
            Assert.Equal(p.DirectLux + p.ReflectedLux, p.Lux, 9);
        });
        // Interreflection adds light but leaves the direct part at the centre unchanged.
        Assert.Equal(Fixtures.Lux(0), At(result, 1.5, 1.5).DirectLux, 9);
        Assert.True(result.Interreflection is { Converged: true, Iterations: > 1 });
        Assert.Equal(result.AverageDirectLux + result.AverageReflectedLux, result.AverageLux, 9);
    }

    [Fact]
    public void Calculate_RefusesInterreflectionForAPolygonAndForAReflectanceAbove095()
    {
        var room = Fixtures.Room() with { CalculationMode = CalculationMode.DirectAndInterreflection };

        Assert.Throws<NotSupportedException>(() => LightingCalculator.Calculate(
            room with { Boundary = [new(0, 0), new(3, 0), new(3, 3), new(0, 3)] }, Photometry));
        Assert.Throws<InvalidOperationException>(() => LightingCalculator.Calculate(room with { ReflectanceCeiling = 0.96 }, Photometry));
    }

    [Fact]
    public void GenerateArray_CentresLuminairesInTheirCells()
    {
        // Cells of 10 / 4 = 2.5 m by 8 / 2 = 4 m put centres at 1.25, 3.75, 6.25, 8.75 and at 2
        // and 6; tags run along the lower row first.
        var luminaires = LightingCalculator.GenerateArray(Fixtures.Room() with { LengthM = 10, WidthM = 8, Rows = 2, Columns = 4 });

        Assert.Equal(
            [(1.25, 2.0, "L1"), (3.75, 2.0, "L2"), (6.25, 2.0, "L3"), (8.75, 2.0, "L4"), (1.25, 6.0, "L5"), (3.75, 6.0, "L6"), (6.25, 6.0, "L7"), (8.75, 6.0, "L8")],
            luminaires.Select(l => (l.X, l.Y, l.Tag)));
    }

    [Fact]
    public void GenerateArray_SpacesFromTheWallOffsetAndClipsToTheBoundary()
    {
        var room = Fixtures.Room() with { LengthM = 10, WidthM = 8, LuminaireSpacingX = 3, WallOffsetX = 1, LuminaireSpacingY = 4 };

        // X starts at the 1 m wall offset and steps by 3 m, so 1, 4 and 7 are placed and 10 is
        // not.
        Assert.Equal([(1.0, 2.0), (4.0, 2.0), (7.0, 2.0), (1.0, 6.0), (4.0, 6.0), (7.0, 6.0)],
            LightingCalculator.GenerateArray(room).Select(l => (l.X, l.Y)));

        // An L-shaped plan: the upper right part (x > 5, y > 4) is cut away.
        var clipped = LightingCalculator.GenerateArray(room with { Boundary = [new(0, 0), new(10, 0), new(10, 4), new(5, 4), new(5, 8), new(0, 8)] });
        // (7, 6) falls in the cut-away corner and is dropped, and the tags stay consecutive, L1 to
        // L5.
        Assert.Equal([(1.0, 2.0, "L1"), (4.0, 2.0, "L2"), (7.0, 2.0, "L3"), (1.0, 6.0, "L4"), (4.0, 6.0, "L5")],
            clipped.Select(l => (l.X, l.Y, l.Tag)));
    }

    [Fact]
    public void GenerateArray_FitsRowsAcrossBothArmsOfAnLShapedBoundary()
    {
        var room = Fixtures.Room() with
        {
            LengthM = 10, WidthM = 8, Rows = 2, Columns = 3,
            Boundary = [new(0, 0), new(10, 0), new(10, 4), new(4, 4), new(4, 8), new(0, 8)]
        };

        var luminaires = LightingCalculator.GenerateArray(room);

        // Rows at 0.35/1.7 and 1.35/1.7 of the height; each row spreads over its own interior width.
        Assert.Equal([1.647, 1.647, 1.647, 6.353, 6.353, 6.353], luminaires.Select(l => Math.Round(l.Y, 3)));
        // Each row uses the same fractions over its own width: 10 / 2.7 = 3.704 m steps from 1.296
        // in the lower row, and 4 / 2.7 = 1.481 m steps from 0.519 in the upper row.
        Assert.Equal([1.296, 5, 8.704, 0.519, 2, 3.481], luminaires.Select(l => Math.Round(l.X, 3)));

        // In a U-shaped plan the upper row runs on from the left arm (0-3 m) into the right arm (7-10 m).
        var u = LightingCalculator.GenerateArray(room with { Columns = 4, Boundary = [new(0, 0), new(10, 0), new(10, 8), new(7, 8), new(7, 4), new(3, 4), new(3, 8), new(0, 8)] });
        // The 6 m of interior in the upper row acts as one run: steps of 6 / 3.7 = 1.622 give
        // 0.568, 2.189, 3.811 and 5.432, and the last two land 4 m further right, in the right
        // arm.
        Assert.Equal([0.568, 2.189, 7.811, 9.432], u.Skip(4).Select(l => Math.Round(l.X, 3)));
    }

    [Fact]
    public void AutoArrange_FindsALayoutThatMeetsTargetAndUniformity()
    {
        var room = Fixtures.Room() with { LengthM = 6, WidthM = 4, TargetLux = 300, GridSpacingM = 0.5 };

        var layout = LightingCalculator.AutoArrange(room, Photometry);

        Assert.True(layout.MeetsTarget && layout.MeetsUniformity);
        Assert.Equal(layout.Rows * layout.Columns, layout.Luminaires.Count);
        var result = LightingCalculator.Calculate(room with { Rows = layout.Rows, Columns = layout.Columns }, Photometry, layout.Luminaires);
        // Calculating the returned layout again confirms the flags: at least 309 lx average and U0
        // of at least 0.4.
        Assert.True(result.AverageLux >= 300 * 1.03 && result.Uniformity >= 0.4);
    }

    [Fact]
    public void CalculateDiagnostics_ListsEachLuminaireAndAddsThemUpToTheDirectValue()
    {
        var result = LightingCalculator.Calculate(Fixtures.Room() with { Columns = 2 }, Photometry);

        // With two columns the luminaires sit at 0.75 and 2.25 m, and 2.5, 1.5 is a grid point, so
        // diagnostics and grid can be compared.
        var point = LightingCalculator.CalculateDiagnostics(result, 2.5, 1.5);

        Assert.Equal(["L1", "L2"], point.Contributions.Select(c => c.Tag));
        Assert.Equal(point.Contributions.Sum(c => c.MaintainedIlluminanceLux), point.DirectLux, 9);
        Assert.Equal(At(result, 2.5, 1.5).DirectLux, point.DirectLux, 9);
        Assert.Equal(1000, point.Contributions[0].InterpolatedCandela, 9);
    }

    [Fact]
    public void CalculateDiagnostics_TurnsTheHorizontalAngleWithTheLuminaire()
    {
        var result = LightingCalculator.Calculate(Fixtures.Room(), Photometry,
            [new LuminairePoint(1.5, 1.5, 3, 0, "A"), new LuminairePoint(1.5, 1.5, 3, 90, "B")]);

        var point = LightingCalculator.CalculateDiagnostics(result, 2.5, 1.5);

        // A sees the point along its own 0° plane; B, turned 90° counter-clockwise, sees the same
        // direction at 270°.
        Assert.Equal([0.0, 270.0], point.Contributions.Select(c => c.HorizontalAngleDeg));
        // Gamma is the angle from straight down: atan(1 / 2.2) = 24.4°.
        Assert.Equal(Math.Atan2(1, 2.2) * 180 / Math.PI, point.Contributions[0].VerticalAngleDeg, 9);
    }

    [Fact]
    public void Photometry_OfALuminaireWithItsOwnIesFileComesFromTheLibrary()
    {
        var half = Fixtures.Uniform(500);
        var library = new Dictionary<string, PhotometricFile> { [half.SourcePath] = half };
        LuminairePoint[] luminaires = [new(1.5, 1.5, 3, 0, "L1", half.SourcePath)];

        var result = LightingCalculator.Calculate(Fixtures.Room(), Photometry, luminaires, library);
        var point = LightingCalculator.CalculateDiagnostics(result, 1.5, 1.5, library);

        // The library file of 500 cd replaces the 1000 cd default, so the light halves and only
        // that file is listed as used.
        Assert.Equal(Fixtures.Lux(0) / 2, At(result, 1.5, 1.5).Lux, 9);
        Assert.Equal(half, Assert.Single(result.Photometries));
        Assert.Equal((half.SourcePath, 500.0), (point.Contributions[0].IesFile, point.Contributions[0].InterpolatedCandela));
    }
}
