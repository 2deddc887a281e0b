/*
 * Tests DxfParser on small DXF files written to temp files: unit choice from the header or the
 * user, flipping Y so that the top of the drawing is 0, polylines, circles and arcs split into
 * segments, and refusals.
 */
namespace DrabeRio.Tests;

public class DxfTests
{
    /// <summary>
    /// A DXF file is group-code and value line pairs; this builds the smallest HEADER and ENTITIES
    /// sections and writes them under the given extension.
    /// </summary>
    private static string Dxf(string entities, string header = "", string extension = ".dxf") => Fixtures.Write(
        $"0\nSECTION\n2\nHEADER\n{header}0\nENDSEC\n0\nSECTION\n2\nENTITIES\n{entities}0\nENDSEC\n0\nEOF\n", extension);

    /// <summary>
    /// A LINE on layer Walls from (0, 0) to (4000, 2000).
    /// </summary>
    private const string Line = "0\nLINE\n8\nWalls\n10\n0\n20\n0\n11\n4000\n21\n2000\n";

    [Fact]
    public void Load_ReadsALineInDxfUnitsWithTheTopOfTheDrawingAtZero()
    {
        var drawing = DxfParser.Load(Dxf(Line, "9\n$INSUNITS\n70\n4\n"));

        Assert.Equal((4, 2, "mm from DXF"), (drawing.WidthM, drawing.HeightM, drawing.Units));
        // The header selects millimetres, so the drawing is 4 x 2 m; with the top at zero, the
        // start point's y becomes 2 - 0 = 2.
        Assert.Equal(new CadSegment(0, 2, 4, 0, "Walls"), Assert.Single(drawing.Segments));
    }

    [Fact]
    public void Load_UsesTheUnitTheUserChose()
    {
        // Without a header unit, the chosen feet scale 4000 to 1219.2 m.
        var drawing = DxfParser.Load(Dxf(Line), CadUnitOption.Feet);

        Assert.Equal(4000 * 0.3048, drawing.WidthM, 9);
        Assert.Equal("ft (user selected)", drawing.Units);
    }

    [Fact]
    public void Load_TurnsPolylinesCirclesAndArcsIntoSegments()
    {
        var drawing = DxfParser.Load(Dxf(
            // Closed square whose first edge bulges into a half circle below y = 0.
            "0\nLWPOLYLINE\n8\nP\n70\n1\n10\n0\n20\n0\n42\n1\n10\n2\n20\n0\n10\n2\n20\n2\n10\n0\n20\n2\n" +
            "0\nPOLYLINE\n8\nL\n0\nVERTEX\n10\n3\n20\n0\n0\nVERTEX\n10\n4\n20\n0\n0\nVERTEX\n10\n4\n20\n1\n0\nSEQEND\n" +
            "0\nCIRCLE\n8\nC\n10\n10\n20\n0\n40\n1\n" +
            "0\nARC\n8\nA\n10\n0\n20\n10\n40\n1\n50\n350\n51\n10\n"));

        var layers = drawing.Segments.GroupBy(s => s.Layer).ToDictionary(g => g.Key, g => g.Count());
        // The open three-vertex POLYLINE yields two segments; the circle yields 48 and the 20° arc
        // 12.
        Assert.Equal(new Dictionary<string, int> { ["P"] = 21, ["L"] = 2, ["C"] = 48, ["A"] = 12 }, layers);
        // The half circle reaches y = -1, one unit below the square.
        Assert.Equal(-1, drawing.OriginY, 9);
        // The arc runs the short way through 0 degrees, so it stays right of its centre.
        Assert.All(drawing.Segments.Where(s => s.Layer == "A"), s => Assert.True(s.X1 > 0.98 && s.X2 > 0.98));
    }

    [Fact]
    public void Load_RefusesOtherExtensionsOddLineCountsAndFilesWithNothingToDraw()
    {
        Assert.Throws<InvalidDataException>(() => DxfParser.Load(Dxf(Line, extension: ".txt")));
        // A truncated file whose line count is odd.
        Assert.Throws<InvalidDataException>(() => DxfParser.Load(Fixtures.Write("0\nSECTION\n2\n", ".dxf")));
        // TEXT is the only entity, so nothing can be drawn.
        var ex = Assert.Throws<InvalidDataException>(() => DxfParser.Load(Dxf("0\nTEXT\n1\nNote\n")));
        Assert.StartsWith("No supported LINE", ex.Message);
    }
}
