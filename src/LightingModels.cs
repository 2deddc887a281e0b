/*
 * Enumerations selecting luminaire layout, direct or interreflected calculation, false-colour lux
 * scale, and CAD unit interpretation.
 */
namespace DrabeRio;

public enum ArrangementMode
{
    Automatic,
    ManualGrid,
    Edited
}

public enum CalculationMode
{
    DirectOnly,
    DirectAndInterreflection
}

public enum LuxScaleMode
{
    TargetCompliance,
    AbsoluteLux,
    FixedLux50
}

public enum CadUnitOption
{
    Auto,
    Metres,
    Millimetres,
    Inches,
    Feet
}
