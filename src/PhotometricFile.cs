namespace DrabeRio;

/// <summary>
/// Holds parsed photometric data from an IES or LDT file.
/// </summary>
public sealed record PhotometricFile(
    string SourcePath,
    string Manufacturer,
    string Luminaire,
    double Lumens,
    IReadOnlyList<double> VerticalAngles,
    IReadOnlyList<double> HorizontalAngles,
    double[,] Candela,
    int PhotometricType = 1,
    string CatalogNumber = "",
    string TestReport = "",
    string TestLaboratory = "",
    string LampDescription = "",
    double InputWatts = 0,
    double LuminaireWidth = 0,
    double LuminaireLength = 0,
    double LuminaireHeight = 0,
    int LampCount = 0,
    string IesVersion = "",
    string LuminousOpening = "Rectangular")
{
    /// <summary>
    /// True if candela values are in absolute terms (cd) rather than relative (cd/1000 lm).
    /// </summary>
    public bool IsAbsolutePhotometry { get; init; }

    /// <summary>
    /// Luminous flux (lumens) as stated in the file header.
    /// </summary>
    public double StatedLumens { get; init; } = Lumens;

    /// <summary>
    /// Computed total lumens by integrating intensity over the sphere.
    /// </summary>
    public double DerivedLumens { get; init; }

    /// <summary>
    /// Lumens per lamp configuration field.
    /// </summary>
    public double LumensPerLampField { get; init; }

    /// <summary>
    /// Candela multiplier from the IES multiplying factor.
    /// </summary>
    public double CandelaMultiplier { get; init; } = 1;

    /// <summary>
    /// Units type from IES: 1 = feet, 2 = meters.
    /// </summary>
    public int UnitsType { get; init; }

    /// <summary>
    /// Ballast factor from IES.
    /// </summary>
    public double BallastFactor { get; init; } = 1;

    /// <summary>
    /// Catalog number string as read from the file.
    /// </summary>
    public string RawCatalogNumber { get; init; } = CatalogNumber;
}
