using System;
using System.Collections.Generic;

namespace DrabeRio;

/// <summary>
/// Report metadata strings and spacing/offset values default to empty or zero, so callers may omit
/// them; zero spacing or offset is passed through as zero, not inferred.
/// </summary>
public sealed record RoomInput(
    string ProjectName,
    string RoomName,
    double LengthM,
    double WidthM,
    double HeightM,
    double WorkPlaneM,
    double TargetLux,
    double MaintenanceFactor,
    double ReflectanceCeiling,
    double ReflectanceWall,
    double ReflectanceFloor,
    int Rows,
    int Columns,
    double MountingHeightM,
    double GridSpacingM,
    string CalculatedBy = "",
    string ApprovedBy = "",
    double LuminaireSpacingX = 0,
    double LuminaireSpacingY = 0,
    double WallOffsetX = 0,
    double WallOffsetY = 0,
    // Drawing / project metadata (all optional).
    string ProjectLocation = "",
    string Jurisdiction = "",
    string DesignStandard = "",
    string ReportNumber = "",
    string Revision = "",
    string EngineerLicense = "")
{
    // Optional polygon boundary (plan-view, metres).
    public IReadOnlyList<BoundaryPoint> Boundary { get; init; } = Array.Empty<BoundaryPoint>();

    // Optional imported CAD plan shown behind the lux grid.
    public CadDrawing? CadBackground { get; init; }

    // Optional linear dimension chains drawn on the plan view.
    public IReadOnlyList<DimensionMeasurement> Dimensions { get; init; } = Array.Empty<DimensionMeasurement>();

    /// <summary>
    /// Defaults to a fixed 50 lux scale unless another mode is set.
    /// </summary>
    public LuxScaleMode LuxScaleMode { get; init; } = LuxScaleMode.FixedLux50;

    // Direct only, or direct plus diffuse interreflection.
    public CalculationMode CalculationMode { get; init; }

    // How luminaires are placed across the room.
    public ArrangementMode ArrangementMode { get; init; }

    // Minimum required uniformity ratio.
    public double RequiredUniformity { get; init; } = LightingCalculator.DefaultUniformityCriterion;

    // Engineering margin from computed average to maintained design target.
    public double DesignAllowancePercent { get; init; } = 3.0;

    // Perimeter wall zone margin in metres.
    public double WallZoneM { get; init; }
}

/// <summary>
/// Plan-view vertex in metres; an empty Boundary list means no polygon outline is supplied.
/// </summary>
public sealed record BoundaryPoint(double X, double Y);

/// <summary>One installed fixture in the layout (plan coordinates, metres).</summary>
public sealed class LuminairePoint
{
    /// <summary>
    /// Rotation defaults to 0 degrees; null tag or photometry file become empty strings, so Tag and
    /// IesFile are never null after construction.
    /// </summary>
    public LuminairePoint(double x, double y, double z,
                          double rotationDeg = 0,
                          string? tag = null,
                          string? iesFile = null)
    {
        X = x;
        Y = y;
        Z = z;
        RotationDeg = rotationDeg;
        Tag = tag ?? string.Empty;
        IesFile = iesFile ?? string.Empty;
    }

    /// <summary>Identifier of the fixture.</summary>
    public string Tag { get; set; }

    public double X { get; set; }

    public double Y { get; set; }

    /// <summary>
    /// Fixture height in metres, kept separately from the room's MountingHeightM.
    /// </summary>
    public double Z { get; set; }

    public double RotationDeg { get; set; }

    /// <summary>Photometry file assigned to this luminaire.</summary>
    public string IesFile { get; set; }
}
