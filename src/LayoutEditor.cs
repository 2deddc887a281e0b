/*
 * Moves, pastes and validates luminaire positions on the plan, accepting a move only when every
 * luminaire in the group stays valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrabeRio;

public static class LayoutEditor
{
    public static bool CanTranslate(IEnumerable<LuminairePoint> luminaires, double dx, double dy, RoomInput input)
        => luminaires.All(l => IsValidPoint(l.X + dx, l.Y + dy, input));

    public static (double Dx, double Dy)? FindPasteOffset(IEnumerable<LuminairePoint> clipboard, RoomInput input, double step)
    {
        var source = clipboard.ToArray();
        if (source.Length == 0)
            return null;
        step = Math.Clamp(step, 0.25, 2.0);
        // Tries diagonals of growing size in the order (+,+), (−,+), (+,−), (−,−); with step 0.5
        // the tries run from (0.5, 0.5) to (−10, −10).
        foreach (var multiplier in Enumerable.Range(1, 20))
        foreach (var candidate in new[] { (step * multiplier, step * multiplier), (-step * multiplier, step * multiplier), (step * multiplier, -step * multiplier), (-step * multiplier, -step * multiplier) })
            if (CanTranslate(source, candidate.Item1, candidate.Item2, input))
                return candidate;
        return null;
    }

    /// <summary>
    /// Tags are numbered from firstTagNumber in source order, while Z, rotation and IES file are
    /// kept.
    /// </summary>
    public static IReadOnlyList<LuminairePoint> CloneWithOffset(IEnumerable<LuminairePoint> source, double dx, double dy, int firstTagNumber)
        => source.Select((l, index) => new LuminairePoint(Math.Round(l.X + dx, 3), Math.Round(l.Y + dy, 3), l.Z, l.RotationDeg, $"L{firstTagNumber + index}", l.IesFile)).ToArray();

    /// <summary>
    /// Moves the points in place with no validity check, so CanTranslate should be checked first.
    /// </summary>
    public static void Translate(IEnumerable<LuminairePoint> luminaires, double dx, double dy)
    {
        foreach (var luminaire in luminaires)
        {
            luminaire.X = Math.Round(luminaire.X + dx, 3);
            luminaire.Y = Math.Round(luminaire.Y + dy, 3);
        }
    }

    /// <summary>
    /// The rectangle bounds are inclusive.
    /// </summary>
    public static bool IsValidPoint(double x, double y, RoomInput input)
        => x >= 0 && x <= input.LengthM && y >= 0 && y <= input.WidthM &&
           (input.Boundary.Count < 3 || LightingCalculator.IsInsideBoundary(x, y, input.Boundary));
}
