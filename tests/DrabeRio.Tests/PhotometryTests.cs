/*
 * Checks the IES photometry loader and interpolator. Small LM-63 files are written to disk, then
 * the tests check the parsed labels, the scaled candela values, the conversion from feet to
 * metres, how lumens are integrated and which input is refused. Hand-built tables then test how
 * values are blended between angles and how horizontal angles are folded.
 */
namespace DrabeRio.Tests;

public class PhotometryTests
{
    /// <summary>
    /// The header holds four bracketed labels and then the TILT line, and the numeric section
    /// follows it as given, so each test sets only the tilt mode and the numbers.
    /// </summary>
    private static string Ies(string tilt, string numbers) =>
        Fixtures.Write($"IESNA:LM-63-2002\n[TEST] T-1\n[MANUFAC] Acme\n[LUMINAIRE] Panel 600\n[LUMCAT] P600\nTILT={tilt}\n{numbers}\n", ".ies");

    [Fact]
    public void Load_ReadsLabelsAppliesMultiplierAndTurnsFeetToMetres()
    {
        // 2 lamps of 1500 lm, multiplier 2, units feet, opening 2 x 4 x 0.5 ft.
        var file = IesParser.Load(Ies("NONE", "2 1500 2 2 1 1 1 2 4 0.5\n1 1 40\n0 90\n0\n100 50"));

        Assert.Equal(("Acme", "Panel 600", "P600", "T-1"), (file.Manufacturer, file.Luminaire, file.CatalogNumber, file.TestReport));
        Assert.Equal(3000, file.Lumens);
        // A raw value of 100 cd times the multiplier of 2 gives 200, and 3000 lm is 2 lamps × 1500
        // lm.
        Assert.Equal(200, file.Candela[0, 0]);
        Assert.Equal(100, file.Candela[0, 1]);
        // Each dimension is multiplied by 0.3048: 2 ft becomes 0.6096 m, 4 ft becomes 1.2192 m and
        // 0.5 ft becomes 0.1524 m.
        Assert.Equal(0.6096, file.LuminaireWidth, 6);
        Assert.Equal(1.2192, file.LuminaireLength, 6);
        Assert.Equal(0.1524, file.LuminaireHeight, 6);
        Assert.Equal(40, file.InputWatts);
    }

    [Fact]
    public void Load_AbsolutePhotometryIntegratesLumensFromTheTable()
    {
        // A lumen value of -1 marks absolute photometry. A uniform 100 cd over vertical angles 0
        // to 180 covers the whole sphere, which gives 4π × 100 ≈ 1256.6 lm.
        var file = IesParser.Load(Ies("NONE", "1 -1 1 3 1 1 2 0 0 0\n1 1 40\n0 90 180\n0\n100 100 100"));

        Assert.True(file.IsAbsolutePhotometry);
        Assert.Equal(4 * Math.PI * 100, file.Lumens, 0);
        Assert.Equal(file.Lumens, file.DerivedLumens);
    }

    [Fact]
    public void Load_RefusesTiltDataAndAShortNumericSection()
    {
        Assert.Throws<NotSupportedException>(() => IesParser.Load(Ies("INCLUDE", "1 1000 1 2 1 1 2 0 0 0\n1 1 40\n0 90\n0\n100 50")));
        // Only five numbers are given, so loading fails before any angles are read.
        var ex = Assert.Throws<InvalidDataException>(() => IesParser.Load(Ies("NONE", "1 1000 1 2 1")));
        Assert.Equal("IES numeric section is too short.", ex.Message);
    }

    [Fact]
    public void InterpolateCandela_BlendsBetweenAnglesOnBothAxes()
    {
        // Planes C0 and C90 (quadrant symmetric), each with 0 and 90 degree vertical angles.
        var file = new PhotometricFile("q.ies", "", "", 0, [0, 90], [0, 90], new double[,] { { 100, 200 }, { 300, 400 } });

        // Vertical 22.5 is a quarter of the way, horizontal 67.5 three quarters: 125 and 325 blend to 275.
        Assert.Equal(275, PhotometricInterpolator.InterpolateCandela(file, 22.5, 67.5), 9);
    }

    [Fact]
    public void MapHorizontalAngle_FoldsQuadrantAndBilateralFiles()
    {
        // A table ending at 90 is quadrant-symmetric, so 250 folds to 250 − 180 = 70. One ending
        // at 180 is bilateral, so 250 mirrors to 360 − 250 = 110. A full 0–360 table leaves the
        // angle unchanged.
        Assert.Equal(70, PhotometricInterpolator.MapHorizontalAngle([0, 45, 90], 250), 9);
        Assert.Equal(110, PhotometricInterpolator.MapHorizontalAngle([0, 90, 180], 250), 9);
        Assert.Equal(250, PhotometricInterpolator.MapHorizontalAngle([0, 180, 360], 250), 9);
    }
}
