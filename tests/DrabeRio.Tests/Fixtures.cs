namespace DrabeRio.Tests;

internal static class Fixtures
{
    public static string Write(string text, string extension)
    {
        var path = Path.Combine(Path.GetTempPath(), $"draberio-{Guid.NewGuid():N}{extension}");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>One C-plane of equal candela from 0 to 180 degrees, read by IesParser.</summary>
    public static PhotometricFile Uniform(double candela) => IesParser.Load(Write(
        $"IESNA:LM-63-2002\n[MANUFAC] Acme\nTILT=NONE\n1 1000 1 3 1 1 2 0 0 0\n1 1 40\n0 90 180\n0\n{candela} {candela} {candela}\n", ".ies"));

    /// <summary>3 x 3 x 3 m room, working plane 0.8 m, one luminaire at 3 m, 1 m grid (points at 0.5, 1.5, 2.5).</summary>
    public static RoomInput Room() => new("Project", "Room", 3, 3, 3, 0.8, 100, 0.8, 0.7, 0.5, 0.2, 1, 1, 3, 1)
    {
        ArrangementMode = ArrangementMode.ManualGrid
    };

    /// <summary>Maintained lux (MF 0.8) from 1000 cd at 2.2 m above the plane, horizontal offset squared h2.</summary>
    public static double Lux(double h2) => 1000 * 2.2 / Math.Pow(h2 + 2.2 * 2.2, 1.5) * 0.8;
}
