/*
 * Colour for an illuminance range; no maximum means open-ended band.
 */
using System.Windows.Media;

namespace DrabeRio;

public sealed record LuxBand(double Minimum, double? Maximum, Color Color)
{
    public string Label => Maximum.HasValue ? $"{Minimum:0}-{Maximum:0} lx" : $">= {Minimum:0} lx";
}
