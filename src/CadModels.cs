/*
 * Immutable records for a CAD drawing held as layered line segments, and for a two-point
 * measurement.
 */
using System;
using System.Collections.Generic;

namespace DrabeRio;

public sealed record CadSegment(double X1, double Y1, double X2, double Y2, string Layer);

public sealed record CadDrawing(
    string SourcePath,
    IReadOnlyList<CadSegment> Segments,
    double WidthM,
    double HeightM,
    double OriginX,
    double OriginY,
    string Units,
    int UnsupportedEntities);

public sealed record DimensionMeasurement(double X1, double Y1, double X2, double Y2)
{
    public double DeltaX => X2 - X1;
    public double DeltaY => Y2 - Y1;
    /// <summary>
    /// Example: points (0,0) and (3,4) give DeltaX 3, DeltaY 4, Length 5.
    /// </summary>
    public double Length => Math.Sqrt((DeltaX * DeltaX) + (DeltaY * DeltaY));
}
