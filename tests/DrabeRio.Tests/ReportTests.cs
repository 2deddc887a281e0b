/*
 * Checks the CSV export. Each result comes either from the calculator or is built by hand, is
 * written to a file and is read back as lines. The tests then check the summary row, the luminaire
 * schedule, and the order and quoting of the point table.
 */
namespace DrabeRio.Tests;

public class ReportTests
{
    private static string[] Export(LightingResult result)
    {
        var path = Fixtures.Write("", ".csv");
        ReportExporter.ExportCsv(result, path);
        return File.ReadAllLines(path);
    }

    [Fact]
    public void ExportCsv_WritesSummaryScheduleAndPoints()
    {
        var photometry = Fixtures.Uniform(1000);
        var result = LightingCalculator.Calculate(Fixtures.Room(), photometry);

        var lines = Export(result);

        Assert.StartsWith("Project,Room,IES File,Luminaire,Arrangement,Calculation Mode,Luminaire Count,Target Lux,", lines[0]);
        // Formats a number with the invariant culture and at most two decimals, so the expected
        // cells match the exported ones.
        var n = (double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        Assert.Equal(
            $"\"Project\",\"Room\",\"{Path.GetFileName(photometry.SourcePath)}\",\"{photometry.Luminaire}\",\"Manual centred 1 X x 1 Y\",\"Direct only\",1,100,0.4," +
            $"{n(result.AverageLux)},{n(result.AverageLux)},0,{n(result.MinimumLux)},{n(result.MaximumLux)},{n(result.Uniformity)},1,0,PASS",
            lines[1]);
        // The summary header and row, a blank line, the schedule header and its one luminaire,
        // another blank line and the point header make up the seven lines before the points.
        Assert.Equal(["", "Luminaire Tag,X (m),Y (m),Mounting Z (m),Rotation (deg)", "\"L1\",1.5,1.5,3,0", "", "X (m),Y (m),Total Lux,Direct Lux,Reflected Lux"], lines[2..7]);
        Assert.Equal(9, lines.Length - 7);
    }

    [Fact]
    public void ExportCsv_OrdersPointsByYThenXAndDoublesQuotesInNames()
    {
        var photometry = Fixtures.Uniform(1000);
        var room = Fixtures.Room() with { ProjectName = "Hall \"A\", east" };
        LuxPoint[] grid = [new(2, 1, 30), new(1, 2, 20), new(1, 1, 10)];
        var result = new LightingResult(room, photometry, [new LuminairePoint(1, 1, 3, 0, "Tag \"1\"")], grid, 20, 10, 30, 0.5, 0, false, true);

        var lines = Export(result);

        // Embedded quotes are doubled, and the comma stays inside the quoted field.
        Assert.StartsWith("\"Hall \"\"A\"\", east\",\"Room\",", lines[1]);
        Assert.Equal("\"Tag \"\"1\"\"\",1,1,3,0", lines[4]);
        // Rows are sorted by Y and then by X, so (1,1) comes before (2,1) and (2,1) before (1,2).
        // The direct and reflected columns print 0 for these hand-built points.
        Assert.Equal(["1,1,10,0,0", "2,1,30,0,0", "1,2,20,0,0"], lines[7..]);
    }
}
