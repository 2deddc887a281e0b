/*
 * Tests LayoutEditor: copy and paste of luminaires that the calculator then takes up, millimetre
 * rounding of moves, refused moves out of the room or boundary, the search for a paste offset, and
 * tag numbering of copies.
 */
namespace DrabeRio.Tests;

public class LayoutEditorTests
{
    [Fact]
    public void CopyAndPaste_PlacesNumberedCopiesThatTheCalculationTakes()
    {
        var room = Fixtures.Room() with { ArrangementMode = ArrangementMode.Edited };
        var layout = LightingCalculator.GenerateArray(room).ToList();

        // The single array luminaire at (1.5, 1.5) shifted by the offset lands at (2.0, 2.0),
        // tagged L2 from the number given.
        var offset = LayoutEditor.FindPasteOffset(layout, room, 0.5);
        layout.AddRange(LayoutEditor.CloneWithOffset(layout, offset!.Value.Dx, offset.Value.Dy, 2));
        var result = LightingCalculator.Calculate(room, Fixtures.Uniform(1000), layout);

        Assert.Equal([(1.5, 1.5, "L1"), (2.0, 2.0, "L2")], result.Luminaires.Select(l => (l.X, l.Y, l.Tag)));
    }

    [Fact]
    public void Translate_RoundsToTheMillimetre()
    {
        LuminairePoint[] luminaires = [new(1, 1, 3)];

        for (var i = 0; i < 3; i++) LayoutEditor.Translate(luminaires, 0.1, 0.1);

        // Without rounding, 1 + 0.1 + 0.1 + 0.1 in double is 1.3000000000000003, not 1.3.
        Assert.Equal((1.3, 1.3), (luminaires[0].X, luminaires[0].Y));
    }

    [Fact]
    public void CanTranslate_RefusesAMoveOutOfTheRoomOrItsBoundary()
    {
        LuminairePoint[] luminaires = [new(2.95, 1, 3)];
        var room = Fixtures.Room();

        // 2.95 + 0.05 ends exactly on the 3 m wall and is allowed; 3.05 is outside, and y = 2.5
        // lies outside the 2 m boundary.
        Assert.True(LayoutEditor.CanTranslate(luminaires, 0.05, 0, room));
        Assert.False(LayoutEditor.CanTranslate(luminaires, 0.1, 0, room));
        Assert.False(LayoutEditor.CanTranslate(luminaires, 0, 1.5, room with { Boundary = [new(0, 0), new(3, 0), new(3, 2), new(0, 2)] }));
    }

    [Fact]
    public void FindPasteOffset_ReturnsTheFirstDiagonalThatFitsOrNull()
    {
        var room = Fixtures.Room();

        Assert.Equal((-0.5, -0.5), LayoutEditor.FindPasteOffset([new LuminairePoint(2.8, 2.8, 3)], room, 0.5));
        Assert.Equal((-0.5, 0.5), LayoutEditor.FindPasteOffset([new LuminairePoint(2.8, 1.5, 3)], room, 0.5));
        // The two points span 0.1 to 2.9 m, so any diagonal step of 0.5 pushes one of them out.
        Assert.Null(LayoutEditor.FindPasteOffset([new LuminairePoint(0.1, 0.1, 3), new LuminairePoint(2.9, 2.9, 3)], room, 0.5));
    }

    [Fact]
    public void CloneWithOffset_NumbersTagsFromTheNumberGivenAndKeepsTheRest()
    {
        LuminairePoint[] source = [new(1, 1, 3, 90, "L1", "a.ies"), new(2, 1, 2.5, 0, "L2")];

        var copies = LayoutEditor.CloneWithOffset(source, 0.1234, 0.5, 7);

        // X is rounded to the millimetre, 1.1234 to 1.123; Z, rotation and IES file carry over,
        // and a source without a file gives an empty string.
        Assert.Equal([(1.123, 1.5, 3.0, 90.0, "L7", "a.ies"), (2.123, 1.5, 2.5, 0.0, "L8", "")],
            copies.Select(l => (l.X, l.Y, l.Z, l.RotationDeg, l.Tag, l.IesFile)));
    }
}
