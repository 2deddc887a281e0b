/*
 * Reads an IES photometric file into a PhotometricFile. Bracketed keyword labels are collected
 * from every line. Everything after the TILT= line is scanned as one flat run of numbers,
 * regardless of line breaks, and consumed in order: 13 header values, the vertical angles, the
 * horizontal angles, then the candela table. Invalid values throw InvalidDataException, and tilt
 * data throws NotSupportedException. When the lumens-per-lamp field is negative, lumens are
 * derived by integrating the candela table.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DrabeRio;

public static class IesParser
{
    public static PhotometricFile Load(string path)
    {
        var lines = File.ReadAllLines(path);
        var labels = ReadLabels(lines);
        var tiltIndex = Array.FindIndex(lines, l => l.TrimStart().StartsWith("TILT=", StringComparison.OrdinalIgnoreCase));
        if (tiltIndex < 0)
        {
            throw new InvalidDataException("IES file does not contain a TILT= line.");
        }

        // Splitting into at most two parts keeps any later '=' inside the value.
        var tilt = lines[tiltIndex].Split('=', 2)[1].Trim();
        if (!string.Equals(tilt, "NONE", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException(
                "This release supports IES files with TILT=NONE only. Tilt data was rejected to prevent an inaccurate calculation.");
        }

        // Matches signed decimals with optional exponents, so any non-numeric text after TILT is
        // silently ignored.
        var tokenPattern = new Regex(@"[-+]?\d*\.?\d+(?:[eE][-+]?\d+)?");
        var numericTail = string.Join(" ", lines.Skip(tiltIndex + 1));
        var values = tokenPattern.Matches(numericTail)
            .Select(static match => double.Parse(match.Value, CultureInfo.InvariantCulture))
            .ToArray();
        // The 13 values are the ten counts and dimensions, followed by ballast factor, an unused
        // field and input watts.
        if (values.Length < 13)
        {
            throw new InvalidDataException("IES numeric section is too short.");
        }

        var valueIndex = 0;
        var lampCount = values[valueIndex++];
        var lumensPerLampField = values[valueIndex++];
        var multiplier = values[valueIndex++];
        Ensure(double.IsFinite(lampCount) && lampCount >= 0, "IES lamp count must be a finite non-negative value.");
        Ensure(double.IsFinite(lumensPerLampField), "IES lumens per lamp must be finite.");
        Ensure(double.IsFinite(multiplier) && multiplier > 0, "IES candela multiplier must be greater than zero.");
        var verticalCount = CheckedCount(values[valueIndex++], "vertical angle count");
        var horizontalCount = CheckedCount(values[valueIndex++], "horizontal angle count");
        var photometricType = CheckedCount(values[valueIndex++], "photometric type");
        var unitsType = CheckedCount(values[valueIndex++], "units type");
        Ensure(unitsType is 1 or 2, $"Unsupported IES units type {unitsType}; expected feet (1) or metres (2).");
        var openingWidth = values[valueIndex++];
        var openingLength = values[valueIndex++];
        var openingHeight = values[valueIndex++];
        var ballastFactor = values[valueIndex++];
        // This header slot is read only to advance the index.
        _ = values[valueIndex++];
        var inputWatts = values[valueIndex++];
        Ensure(double.IsFinite(ballastFactor) && ballastFactor >= 0, "IES ballast factor must be a finite non-negative value.");

        // Checked up front because Skip/Take would otherwise quietly return shorter arrays.
        Ensure(values.Length >= valueIndex + verticalCount + horizontalCount, "IES file ended before angle tables.");
        var vertical = values.Skip(valueIndex).Take(verticalCount).ToArray();
        valueIndex += verticalCount;
        var horizontal = values.Skip(valueIndex).Take(horizontalCount).ToArray();
        valueIndex += horizontalCount;
        ValidateAngles(vertical, "vertical", 0, 180);
        ValidateAngles(horizontal, "horizontal", 0, 360);
        // CheckedCount guarantees at least one horizontal angle, so index 0 exists.
        Ensure(Math.Abs(horizontal[0]) <= 0.001,
            "Type C horizontal angles must start at 0 degrees.");
        var horizontalMaximum = horizontal.Last();
        // A single horizontal angle stands for the whole distribution. Otherwise the last angle
        // must be 90, 180 or 360.
        Ensure(horizontal.Length == 1 || new[] { 90.0, 180.0, 360.0 }.Any(expected =>
                Math.Abs(horizontalMaximum - expected) <= 0.001),
            $"Unsupported Type C horizontal-angle coverage ending at {horizontalMaximum:0.###} degrees; expected 0, 90, 180, or 360 degrees.");

        Ensure(values.Length >= valueIndex + verticalCount * horizontalCount, "IES file ended before candela table.");
        // Indexed [horizontal, vertical] because the file lists each horizontal plane's vertical
        // values consecutively. The multiplier is applied as each value is read.
        var candela = new double[horizontalCount, verticalCount];
        for (var h = 0; h < horizontalCount; h++)
        {
            for (var v = 0; v < verticalCount; v++)
            {
                candela[h, v] = values[valueIndex++] * multiplier;
                Ensure(double.IsFinite(candela[h, v]) && candela[h, v] >= 0,
                    $"Invalid candela value at horizontal index {h}, vertical index {v}.");
            }
        }

        var displayName = Path.GetFileNameWithoutExtension(path);
        var catalog = Label(labels, "LUMCAT", "");
        var friendlyCatalog = string.IsNullOrWhiteSpace(catalog) ? displayName : catalog;
        // Feet are converted to metres with 0.3048. Negative dimensions mark a non-rectangular
        // opening and are stored as absolute values.
        var unitFactor = unitsType == 1 ? 0.3048 : 1;
        var geometry = (openingWidth < 0 || openingLength < 0 || openingHeight < 0
                ? "Non-rectangular luminous opening (IES encoded)"
                : openingWidth == 0 && openingLength == 0 && openingHeight == 0
                    ? "Point-source luminous opening"
                    : "Rectangular luminous opening");
        // For example, 2 lamps at 3000 lm give 6000. A non-positive field gives 0.
        var statedLumens = lumensPerLampField > 0 ? lampCount * lumensPerLampField : 0;
        var absolutePhotometry = lumensPerLampField < 0;

        var file = new PhotometricFile(
            path,
            Label(labels, "MANUFAC", "Not stated"),
            Label(labels, "LUMINAIRE", friendlyCatalog),
            statedLumens,
            vertical,
            horizontal,
            candela,
            photometricType,
            friendlyCatalog,
            Label(labels, "TEST", "Not stated"),
            Label(labels, "TESTLAB", "Not stated"),
            Label(labels, "LAMP", Label(labels, "LAMPCAT", "Not stated")),
            inputWatts,
            Math.Abs(openingWidth) * unitFactor,
            Math.Abs(openingLength) * unitFactor,
            Math.Abs(openingHeight) * unitFactor,
            (int)Math.Round(lampCount),
            lines.FirstOrDefault()?.Trim() ?? "Not stated",
            geometry)
        {
            IsAbsolutePhotometry = absolutePhotometry,
            StatedLumens = statedLumens,
            LumensPerLampField = lumensPerLampField,
            CandelaMultiplier = multiplier,
            UnitsType = unitsType,
            BallastFactor = ballastFactor,
            RawCatalogNumber = catalog
        };
        if (!absolutePhotometry)
        {
            return file;
        }

        // Absolute photometry states no lumens, so the integrated value fills both Lumens and
        // DerivedLumens through a copy made with a with-expression.
        var derived = PhotometricInterpolator.IntegrateLumens(file, 1);
        return file with { Lumens = derived, DerivedLumens = derived };
    }

    private static Dictionary<string, string> ReadLabels(IEnumerable<string> lines)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            // Captures the keyword inside the brackets and the rest of the line. A repeated
            // keyword keeps its last value.
            var match = Regex.Match(line, @"^\s*\[([^\]]+)\]\s*(.*)$");
            if (match.Success)
            {
                result[match.Groups[1].Value.Trim()] = match.Groups[2].Value.Trim();
            }
        }

        return result;
    }

    /// <summary>
    /// Missing or blank labels fall back to the supplied default, which allows chained fallbacks
    /// such as LAMP then LAMPCAT.
    /// </summary>
    private static string Label(IReadOnlyDictionary<string, string> labels, string key, string fallback) =>
        labels.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;

    private static int CheckedCount(double value, string name)
    {
        // Values must be positive whole numbers within 0.001. An input of 3.0004 passes as 3,
        // while 2.5 rounds to 2 and is rejected, as is 0.
        var rounded = (int)Math.Round(value);
        if (rounded <= 0 || Math.Abs(rounded - value) > 0.001)
        {
            throw new InvalidDataException($"Invalid {name}: {value}.");
        }

        return rounded;
    }

    private static void ValidateAngles(IReadOnlyList<double> angles, string name, double minimum, double maximum)
    {
        for (var i = 0; i < angles.Count; i++)
        {
            // A 0.001° tolerance allows slightly out-of-range angles from rounding in files. Equal
            // neighbours fail the strictly increasing check.
            Ensure(double.IsFinite(angles[i]) && angles[i] >= minimum - 0.001 && angles[i] <= maximum + 0.001,
                $"IES {name} angle {angles[i]} is outside {minimum:0}-{maximum:0} degrees.");
            if (i > 0)
            {
                Ensure(angles[i] > angles[i - 1], "IES " + name + " angles must be strictly increasing.");
            }
        }
    }

    private static void Ensure(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidDataException(message);
        }
    }
}
