/*
 * Reads an ASCII DXF file as code/value line pairs, picks a metre scale from the caller's choice
 * or the file's unit code, then walks the ENTITIES section turning lines, polylines, circles and
 * arcs into straight segments. Bulged polyline spans, circles and arcs are flattened into short
 * chords as they are read. Once all entities are read, every segment is shifted so the drawing's
 * minimum X and maximum Y sit at the origin, scaled to metres and flipped so Y grows downward. The
 * result carries the extents, the unit label and a count of recognised but unsupported entities.
 */
using System.Globalization;
using System.IO;

namespace DrabeRio;

/// <summary>Parses ASCII DXF geometry into normalized segments.</summary>
public static class DxfParser
{
    /// <summary>
    /// One group code and its trimmed value, taken from two consecutive file lines.
    /// </summary>
    private sealed record Pair(int Code, string Value);
    /// <summary>
    /// Segment in file units before offsetting and scaling, tagged with the layer of the entity it
    /// came from.
    /// </summary>
    private sealed record RawSegment(double X1, double Y1, double X2, double Y2, string Layer);
    /// <summary>
    /// Polyline vertex whose Bulge shapes the span to the next vertex, zero meaning a straight
    /// span.
    /// </summary>
    private sealed record Vertex(double X, double Y, double Bulge);

    /// <summary>
    /// Checked after each whole entity, so the list can pass this ceiling by one entity's worth of
    /// segments before loading fails.
    /// </summary>
    private const int MaximumSegments = 500000;

    public static CadDrawing Load(string path, CadUnitOption unitOption = CadUnitOption.Auto)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("CAD reference file was not found.", path);
        if (!string.Equals(Path.GetExtension(path), ".dxf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("This release links ASCII DXF files. Export DWG files to DXF before linking.");

        // Each group code line must be followed by exactly one value line, so an odd line count or
        // fewer than four lines fails before parsing.
        var lines = File.ReadAllLines(path);
        if (lines.Length < 4 || lines.Length % 2 != 0)
            throw new InvalidDataException("The DXF file is incomplete or is not an ASCII DXF file.");

        var pairs = new List<Pair>(lines.Length / 2);
        for (var i = 0; i < lines.Length - 1; i += 2)
        {
            if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
                throw new InvalidDataException($"Invalid DXF group code near line {i + 1}.");
            pairs.Add(new Pair(code, lines[i + 1].Trim()));
        }

        // Units are resolved before any geometry is read because the scale is needed for the
        // extents and for normalising segments.
        var insertionUnits = ReadInsertionUnits(pairs);
        var scale = UnitScale(unitOption, insertionUnits, out var units);
        var raw = new List<RawSegment>();
        var unsupportedEntities = 0;
        // True only between an ENTITIES section marker and the next ENDSEC; pairs in other
        // sections are skipped one by one.
        var inEntities = false;

        var index = 0;
        while (index < pairs.Count)
        {
            // A SECTION marker counts only when the next pair carries its name under code 2, and
            // both pairs are consumed together.
            if (pairs[index].Code == 0 && pairs[index].Value.Equals("SECTION", StringComparison.OrdinalIgnoreCase)
                && index + 1 < pairs.Count && pairs[index + 1].Code == 2)
            {
                inEntities = pairs[index + 1].Value.Equals("ENTITIES", StringComparison.OrdinalIgnoreCase);
                index += 2;
                continue;
            }
            if (pairs[index].Code == 0 && pairs[index].Value.Equals("ENDSEC", StringComparison.OrdinalIgnoreCase))
            {
                inEntities = false;
                index++;
                continue;
            }
            // Outside ENTITIES, or on a non-zero code inside it, advance one pair; only a code 0
            // pair starts an entity.
            if (!inEntities || pairs[index].Code != 0) { index++; continue; }

            var type = pairs[index].Value.ToUpperInvariant();
            var entityStart = index + 1;
            // An entity's own pairs run up to the next code 0 pair, and each handler reads only
            // that range.
            var entityEnd = NextEntity(pairs, entityStart);
            switch (type)
            {
                case "LINE": AddLine(raw, pairs, entityStart, entityEnd); index = entityEnd; break;
                case "LWPOLYLINE": AddLightweightPolyline(raw, pairs, entityStart, entityEnd); index = entityEnd; break;
                // POLYLINE also consumes its following VERTEX and SEQEND entities, so its handler
                // returns where the loop resumes instead of using entityEnd.
                case "POLYLINE": index = AddLegacyPolyline(raw, pairs, entityStart, entityEnd); break;
                case "CIRCLE": AddCircleOrArc(raw, pairs, entityStart, entityEnd, false); index = entityEnd; break;
                case "ARC": AddCircleOrArc(raw, pairs, entityStart, entityEnd, true); index = entityEnd; break;
                // These types are counted so the caller can report them; any other type is skipped
                // without being counted.
                case "TEXT" or "INSERT" or "SPLINE" or "MTEXT" or "POINT" or "HATCH" or "SOLID": unsupportedEntities++; index = entityEnd; break;
                default: index = entityEnd; break;
            }
            if (raw.Count > MaximumSegments)
                throw new InvalidDataException($"DXF contains more than {MaximumSegments:N0} drawable segments. Isolate the required plant area or simplify the reference before linking.");
        }

        if (raw.Count == 0)
            throw new InvalidDataException("No supported LINE, POLYLINE, LWPOLYLINE, CIRCLE or ARC geometry was found in the DXF ENTITIES section.");

        // Example: with minX 10, maxY 50 and scale 0.001, a point at (110, 30) becomes (0.1,
        // 0.02); the topmost geometry maps to Y zero.
        var minX = raw.Min(s => Math.Min(s.X1, s.X2));
        var maxX = raw.Max(s => Math.Max(s.X1, s.X2));
        var minY = raw.Min(s => Math.Min(s.Y1, s.Y2));
        var maxY = raw.Max(s => Math.Max(s.Y1, s.Y2));
        // Extents are floored at one millimetre so a drawing with zero width or height never
        // reports a zero size.
        var widthM = Math.Max(0.001, (maxX - minX) * scale);
        var heightM = Math.Max(0.001, (maxY - minY) * scale);
        var normalized = raw.Select(s => new CadSegment(
            (s.X1 - minX) * scale,
            (maxY - s.Y1) * scale,
            (s.X2 - minX) * scale,
            (maxY - s.Y2) * scale,
            s.Layer)).ToArray();
        return new CadDrawing(path, normalized, widthM, heightM, minX, minY, units, unsupportedEntities);
    }

    /// <summary>
    /// Returns the index of the next code 0 pair at or after start, or pairs.Count when none
    /// remains.
    /// </summary>
    private static int NextEntity(IReadOnlyList<Pair> pairs, int start)
    {
        var index = start;
        while (index < pairs.Count && pairs[index].Code != 0) index++;
        return index;
    }

    private static void AddLine(List<RawSegment> output, IReadOnlyList<Pair> pairs, int start, int end)
    {
        // A LINE with any endpoint coordinate missing or unparsable is dropped without counting
        // it.
        if (!TryValue(pairs, start, end, 10, out var x1) || !TryValue(pairs, start, end, 20, out var y1)
            || !TryValue(pairs, start, end, 11, out var x2) || !TryValue(pairs, start, end, 21, out var y2)) return;
        output.Add(new RawSegment(x1, y1, x2, y2, Layer(pairs, start, end)));
    }

    private static void AddLightweightPolyline(List<RawSegment> output, IReadOnlyList<Pair> pairs, int start, int end)
    {
        var vertices = new List<Vertex>();
        var layer = Layer(pairs, start, end);
        // Bit 1 of group 70 marks the polyline closed; a missing or unparsable flag means open.
        var closed = IntValue(pairs, start, end, 70) is { } flags && (flags & 1) != 0;
        for (var i = start; i < end; i++)
        {
            // Each code 10 opens a vertex whose Y and bulge come from pairs up to the next code
            // 10, later values overwriting earlier ones; a vertex without a parsable Y is dropped.
            if (pairs[i].Code != 10 || !TryParseDouble(pairs[i].Value, out var x)) continue;
            double? y = null;
            double bulge = 0;
            for (var j = i + 1; j < end && pairs[j].Code != 10; j++)
            {
                if (pairs[j].Code == 20 && TryParseDouble(pairs[j].Value, out var foundY)) y = foundY;
                if (pairs[j].Code == 42 && TryParseDouble(pairs[j].Value, out var foundBulge)) bulge = foundBulge;
            }
            if (y is not null) vertices.Add(new Vertex(x, y.Value, bulge));
        }
        AddPolylineSegments(output, vertices, closed, layer);
    }

    /// <summary>
    /// Reads layer and flags from the POLYLINE header, then collects consecutive VERTEX entities
    /// and consumes a trailing SEQEND, returning the index of the first pair after the sequence.
    /// </summary>
    private static int AddLegacyPolyline(List<RawSegment> output, IReadOnlyList<Pair> pairs, int start, int headerEnd)
    {
        var layer = Layer(pairs, start, headerEnd);
        var closed = IntValue(pairs, start, headerEnd, 70) is { } flags && (flags & 1) != 0;
        var vertices = new List<Vertex>();
        var cursor = headerEnd;
        while (cursor < pairs.Count && pairs[cursor].Code == 0 && pairs[cursor].Value.Equals("VERTEX", StringComparison.OrdinalIgnoreCase))
        {
            var vertexEnd = NextEntity(pairs, cursor + 1);
            // Vertices lacking X or Y are skipped, and a missing bulge counts as a straight span.
            if (TryValue(pairs, cursor + 1, vertexEnd, 10, out var x) && TryValue(pairs, cursor + 1, vertexEnd, 20, out var y))
                vertices.Add(new Vertex(x, y, Value(pairs, cursor + 1, vertexEnd, 42) ?? 0));
            cursor = vertexEnd;
        }
        if (cursor < pairs.Count && pairs[cursor].Code == 0 && pairs[cursor].Value.Equals("SEQEND", StringComparison.OrdinalIgnoreCase))
            cursor = NextEntity(pairs, cursor + 1);
        AddPolylineSegments(output, vertices, closed, layer);
        return cursor;
    }

    private static void AddPolylineSegments(List<RawSegment> output, IReadOnlyList<Vertex> vertices, bool closed, string layer)
    {
        // Fewer than two vertices yield nothing; a closed polyline adds a span from the last
        // vertex back to the first through the modulo index, so four closed vertices give four
        // spans.
        if (vertices.Count < 2) return;
        var count = closed ? vertices.Count : vertices.Count - 1;
        for (var i = 0; i < count; i++) AddBulgeSegment(output, vertices[i], vertices[(i + 1) % vertices.Count], layer);
    }

    private static void AddBulgeSegment(List<RawSegment> output, Vertex start, Vertex end, string layer)
    {
        // The bulge on the start vertex governs the span to the end vertex; a near-zero bulge
        // makes it one straight segment.
        if (Math.Abs(start.Bulge) < 1e-9)
        {
            output.Add(new RawSegment(start.X, start.Y, end.X, end.Y, layer));
            return;
        }

        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var chord = Math.Sqrt(dx * dx + dy * dy);
        // Coincident endpoints leave no arc to draw and would make the divisions by chord below
        // undefined.
        if (chord < 1e-9) return;
        // Bulge is the tangent of a quarter of the included angle, so bulge 1 gives π, a half
        // circle; a negative bulge gives a negative angle and a clockwise sweep.
        var included = 4 * Math.Atan(start.Bulge);
        // Signed distance from the chord midpoint to the centre along the chord's left normal; for
        // bulge 1 it is zero, putting the centre on the midpoint.
        var offset = chord * (1 - start.Bulge * start.Bulge) / (4 * start.Bulge);
        var mx = (start.X + end.X) / 2;
        var my = (start.Y + end.Y) / 2;
        var centreX = mx - dy / chord * offset;
        var centreY = my + dx / chord * offset;
        var radius = Math.Sqrt(Math.Pow(start.X - centreX, 2) + Math.Pow(start.Y - centreY, 2));
        var startAngle = Math.Atan2(start.Y - centreY, start.X - centreX);
        // About one chord per ten degrees, at least four: a half circle gives ceil(180 / 10) = 18
        // chords.
        var segments = Math.Max(4, (int)Math.Ceiling(Math.Abs(included) * 180 / Math.PI / 10.0));
        var previous = start;
        for (var i = 1; i <= segments; i++)
        {
            // Each chord starts where the previous one ended, so the first starts exactly at the
            // start vertex.
            var angle = startAngle + included * i / segments;
            var next = new Vertex(centreX + radius * Math.Cos(angle), centreY + radius * Math.Sin(angle), 0);
            output.Add(new RawSegment(previous.X, previous.Y, next.X, next.Y, layer));
            previous = next;
        }
    }

    private static void AddCircleOrArc(List<RawSegment> output, IReadOnlyList<Pair> pairs, int start, int end, bool arc)
    {
        // Centre and radius are required, and a zero or negative radius drops the entity.
        if (!TryValue(pairs, start, end, 10, out var cx) || !TryValue(pairs, start, end, 20, out var cy) || !TryValue(pairs, start, end, 40, out var radius) || radius <= 0) return;
        // Angles are in degrees; circles sweep 0 to 360, and an arc missing either angle falls
        // back to that bound.
        var startAngle = arc ? Value(pairs, start, end, 50) ?? 0 : 0;
        var endAngle = arc ? Value(pairs, start, end, 51) ?? 360 : 360;
        var sweep = endAngle - startAngle;
        // The sweep runs counter-clockwise from start to end: an arc from 350 to 10 gives −340,
        // corrected to 20, and equal angles give a full 360.
        if (sweep <= 0) sweep += 360;
        // About one chord per 7.5 degrees, at least twelve: a full circle gives 48 chords, the 20
        // degree arc gets 12.
        var segments = Math.Max(12, (int)Math.Ceiling(sweep / 7.5));
        var layer = Layer(pairs, start, end);
        var x1 = cx + radius * Math.Cos(startAngle * Math.PI / 180);
        var y1 = cy + radius * Math.Sin(startAngle * Math.PI / 180);
        for (var i = 1; i <= segments; i++)
        {
            var angle = (startAngle + sweep * i / segments) * Math.PI / 180;
            var x2 = cx + radius * Math.Cos(angle);
            var y2 = cy + radius * Math.Sin(angle);
            output.Add(new RawSegment(x1, y1, x2, y2, layer));
            x1 = x2;
            y1 = y2;
        }
    }

    private static int? ReadInsertionUnits(IReadOnlyList<Pair> pairs)
    {
        // Scans every pair, not only the header, for the first $INSUNITS and takes the first
        // parsable code 70 within the next five pairs; null when none is found.
        for (var i = 0; i < pairs.Count - 1; i++)
        {
            if (pairs[i].Code != 9 || !pairs[i].Value.Equals("$INSUNITS", StringComparison.OrdinalIgnoreCase)) continue;
            for (var j = i + 1; j < Math.Min(i + 6, pairs.Count); j++)
                if (pairs[j].Code == 70 && int.TryParse(pairs[j].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unit)) return unit;
        }
        return null;
    }

    /// <summary>
    /// An explicit unit choice overrides the file; in Auto mode the unit code picks the factor and
    /// unknown or missing codes assume metres, with the label recording which source decided.
    /// </summary>
    private static double UnitScale(CadUnitOption option, int? insertionUnits, out string units)
    {
        (double scale, string label) = option switch
        {
            CadUnitOption.Millimetres => (0.001, "mm (user selected)"),
            CadUnitOption.Inches => (0.0254, "in (user selected)"),
            CadUnitOption.Feet => (0.3048, "ft (user selected)"),
            CadUnitOption.Auto => insertionUnits switch
            {
                4 => (0.001, "mm from DXF"),
                5 => (0.01, "cm from DXF"),
                6 => (1.0, "m from DXF"),
                1 => (0.0254, "in from DXF"),
                2 => (0.3048, "ft from DXF"),
                14 => (0.1, "dm from DXF"),
                21 => (0.3048006096012192, "US survey ft from DXF"),
                _ => (1.0, "unitless (assumed m)")
            },
            _ => (1.0, "m (user selected)")
        };
        units = label;
        return scale;
    }

    /// <summary>
    /// Layer is the first code 8 value in the range, defaulting to "0" when the entity has none.
    /// </summary>
    private static string Layer(IReadOnlyList<Pair> pairs, int start, int end) => pairs.Skip(start).Take(end - start).FirstOrDefault(p => p.Code == 8)?.Value ?? "0";
    /// <summary>
    /// Only the first pair with the code is parsed; if that parse fails, later pairs are not tried,
    /// and TryValue behaves the same way.
    /// </summary>
    private static int? IntValue(IReadOnlyList<Pair> pairs, int start, int end, int code) => pairs.Skip(start).Take(end - start).FirstOrDefault(p => p.Code == code) is { } p && int.TryParse(p.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
    private static double? Value(IReadOnlyList<Pair> pairs, int start, int end, int code) => TryValue(pairs, start, end, code, out var v) ? v : null;
    private static bool TryValue(IReadOnlyList<Pair> pairs, int start, int end, int code, out double value)
    {
        for (var i = start; i < end; i++) if (pairs[i].Code == code) return TryParseDouble(pairs[i].Value, out value);
        value = 0;
        return false;
    }
    /// <summary>
    /// Invariant culture keeps the decimal point parsing the same whatever the machine's locale.
    /// </summary>
    private static bool TryParseDouble(string value, out double result) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
}
