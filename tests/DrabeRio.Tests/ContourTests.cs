/*
 * Tests ContourGenerator: contour segments on a calculated grid, interpolation within one cell,
 * saddle cells, and which levels are built from a maximum and a target.
 */
namespace DrabeRio.Tests;

public class ContourTests
{
    /// <summary>
    /// Corners in the order (0,0), (1,0), (1,1), (0,1), carrying values a to d.
    /// </summary>
    private static LuxPoint[] Cell(double a, double b, double c, double d) => [new(0, 0, a), new(1, 0, b), new(1, 1, c), new(0, 1, d)];

    [Fact]
    public void Generate_DrawsTheLevelsOfACalculatedGrid()
    {
        var result = LightingCalculator.Calculate(Fixtures.Room() with { GridSpacingM = 0.25 }, Fixtures.Uniform(1000));
        var levels = ContourGenerator.BuildLevels(result.MaximumLux, result.Input.TargetLux);

        var segments = ContourGenerator.Generate(result.Grid, levels);

        // The 100 lx target ring lies about 1.39 m around the luminaire, where 1000 cd x 0.8 at 2.2 m height gives 100 lx.
        var target = segments.Where(s => s.Level == 100).ToArray();
        Assert.NotEmpty(target);
        Assert.All(target, s => Assert.Equal(1.39, Math.Sqrt(Math.Pow(s.X1 - 1.5, 2) + Math.Pow(s.Y1 - 1.5, 2)), 0.03));
    }

    [Fact]
    public void Generate_InterpolatesWhereTheLevelCrossesACell()
    {
        var segment = Assert.Single(ContourGenerator.Generate(Cell(0, 100, 100, 0), [25]));

        // The value goes from 0 on the left to 100 on the right, so 25 lies a quarter of the way
        // along both the bottom and the top edge.
        Assert.Equal(new ContourSegment(25, 0.25, 0, 0.25, 1), segment);
    }

    [Fact]
    public void Generate_SplitsASaddleCellIntoTwoSegments()
    {
        var segments = ContourGenerator.Generate(Cell(100, 0, 100, 0), [50]);

        // The centre (average 50) joins corners 0 and 2, so corners 1 and 3 are cut off.
        Assert.Equal([new(50, 0.5, 0, 1, 0.5), new(50, 0.5, 1, 0, 0.5)], segments);
    }

    [Fact]
    public void BuildLevels_StepsToTheMaximumAndIncludesTheTarget()
    {
        // With a maximum of 740 and a target of 500 the steps are 200, 400 and 600, with 500
        // added; a maximum of 0 gives no levels.
        Assert.Equal([200, 400, 500, 600], ContourGenerator.BuildLevels(740, 500));
        Assert.Empty(ContourGenerator.BuildLevels(0, 500));
    }
}
