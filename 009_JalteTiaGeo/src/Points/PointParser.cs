/*
 * Turns point-file text into survey points under a column profile, collecting per-line errors
 * instead of throwing. Parse first rejects a structurally unusable profile and then feeds the text
 * through Lines, which classifies each line and splits it with Split. Only data lines reach
 * TryPoint, which reads names, coordinates and quality fields with Number, Angle and KeyValue.
 * Preview runs the same classification and TryPoint on a capped number of rows, keeping every line
 * kind so a UI can show headers, comments and invalid rows.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace JalteTia.Geo.Points;

/// <summary>Reads point files using a <see cref="PointProfile"/>.</summary>
public static class PointParser
{
    /// <summary>
    /// Number rewrites a comma decimal to '.', so parsing always runs under this culture regardless
    /// of the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Splits one line into cells, tolerating quoted cells.</summary>
    public static IReadOnlyList<string> Split(string line, PointProfile p)
    {
        switch (p.Separator)
        {
            case PointSeparator.Spaces:
                return SplitSpaces(line, p.Quotes);
            case PointSeparator.FixedWidth:
                // Each break is the start column of a cell; for breaks [5, 12] and a 16-character
                // line the cells are [0..5), [5..12) and [12..16), each trimmed.
                var cells = new List<string>();
                var breaks = new List<int> { 0 };
                // Breaks of zero or less are dropped because 0 is already the first start.
                breaks.AddRange(p.FixedBreaks.Where(b => b > 0));
                for (var i = 0; i < breaks.Count; i++)
                {
                    // Clamping to the line length gives empty cells for short lines instead of an
                    // exception.
                    var from = Math.Min(breaks[i], line.Length);
                    var to = i + 1 < breaks.Count ? Math.Min(breaks[i + 1], line.Length) : line.Length;
                    // Math.Max turns a break list that goes backwards into an empty cell rather
                    // than a negative length.
                    cells.Add(line.Substring(from, Math.Max(from, to) - from).Trim());
                }
                return cells;
            default:
                // A profile with no separator character falls back to a comma.
                return SplitChar(line, p.SeparatorChar ?? ',', p.Quotes);
        }
    }

    /// <summary>Splits honouring double quotes ("" inside quotes is a quote).</summary>
    /// <remarks>
    /// Quotes only open at the start of a cell: a quote in the middle of a raw value
    /// such as <c>Pt"A"</c> stays literal instead of swallowing the rest of the line
    /// up to the next delimiter.
    /// </remarks>
    private static List<string> SplitChar(string line, char separator, bool quotes)
    {
        var cells = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        var wasQuoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (quotes && ch == '"')
            {
                // Inside quotes a doubled quote yields one literal quote and skips the second
                // character.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                    continue;
                }
                // A quote opens only when the cell holds nothing but whitespace so far, and
                // opening discards that whitespace; any quote while inside closes.
                if (inQuotes || current.ToString().Trim().Length == 0)
                {
                    inQuotes = !inQuotes;
                    wasQuoted = true;
                    // After the closing quote, wasQuoted stays set, so text up to the next
                    // separator is dropped: "a,b" x,c gives the cells a,b and c.
                    if (!inQuotes) continue;
                    current.Clear();
                    continue;
                }
            }
            if (ch == separator && !inQuotes)
            {
                // Quoted cells keep their inner spaces; unquoted cells are trimmed.
                cells.Add(wasQuoted ? current.ToString() : current.ToString().Trim());
                current.Clear();
                wasQuoted = false;
            }
            else if (!wasQuoted || inQuotes)
            {
                current.Append(ch);
            }
        }
        // The last cell is always added, so "a," yields two cells.
        cells.Add(wasQuoted ? current.ToString() : current.ToString().Trim());
        return cells;
    }

    /// <summary>
    /// Runs of whitespace count as one separator and never produce empty cells. A quoted cell ends
    /// at the next quote with no doubled-quote escape, and text right after it starts a new cell,
    /// so "a b"c gives a b and c. An unmatched quote stays part of a plain token.
    /// </summary>
    private static List<string> SplitSpaces(string line, bool quotes)
    {
        var cells = new List<string>();
        var i = 0;
        while (i < line.Length)
        {
            while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
            if (i >= line.Length) break;
            if (quotes && line[i] == '"')
            {
                var close = line.IndexOf('"', i + 1);
                if (close > i)
                {
                    cells.Add(line.Substring(i + 1, close - i - 1));
                    i = close + 1;
                    continue;
                }
            }
            var start = i;
            while (i < line.Length && !char.IsWhiteSpace(line[i])) i++;
            cells.Add(line.Substring(start, i - start));
        }
        return cells;
    }

    /// <summary>Reads a number with either decimal mark.</summary>
    public static double? Number(string text, char decimalSeparator)
    {
        // The Unicode minus sign U+2212 is mapped to an ASCII hyphen so TryParse accepts it.
        var t = (text ?? string.Empty).Trim().Replace('\u2212', '-');
        if (t.Length == 0) return null;
        if (decimalSeparator == ',')
        {
            // With a comma decimal, dots are taken as thousands marks only when both marks appear:
            // 1.234,5 becomes 1234.5, while 1.5 alone stays 1.5.
            if (t.Contains('.') && t.Contains(',')) t = t.Replace(".", string.Empty);
            t = t.Replace(',', '.');
        }
        else if (t.Contains(','))
        {
            // With any other decimal mark a comma makes the text unreadable rather than guessed
            // at.
            return null;
        }
        // NumberStyles.Float allows a sign and an exponent but no group separators; NaN and
        // infinities are rejected.
        if (!double.TryParse(t, NumberStyles.Float, Inv, out var v) || !double.IsFinite(v)) return null;
        return v;
    }

    /// <summary>Reads a geographic angle: a decimal number or degrees:minutes:seconds.</summary>
    public static double? Angle(string text, bool latitude, char decimalSeparator)
    {
        var t = (text ?? string.Empty).Trim();
        if (t.Length == 0) return null;
        // A plain number is range-checked and never retried as an angle text: 95 as a latitude
        // gives null, while -23.5 is accepted.
        var plain = Number(t, decimalSeparator);
        if (plain.HasValue)
            return Math.Abs(plain.Value) <= (latitude ? 90 : 180) ? plain.Value : (double?)null;
        // Colons become spaces, so 23:30:00 reaches TryParseAngle as 23 30 00.
        return GeoFormat.TryParseAngle(t.Replace(':', ' '), latitude, out var dms) ? dms : (double?)null;
    }

    /// <summary>
    /// Classifies each line (header / comment / discarded / data). The zero-based line
    /// number travels with every classified line.
    /// </summary>
    private static IEnumerable<(int Line, LineKind Kind, IReadOnlyList<string> Cells)> Lines(
        string[] lines, PointProfile p)
    {
        // Only non-blank, non-comment lines count toward HeaderLines, so leading comments do not
        // use up header slots.
        var header = 0;
        for (var l = 0; l < lines.Length; l++)
        {
            var raw = lines[l];
            var t = raw.Trim();
            if (t.Length == 0) { yield return (l, LineKind.Blank, Array.Empty<string>()); continue; }
            if (p.IsComment(t)) { yield return (l, LineKind.Comment, new[] { raw }); continue; }
            // Fixed-width lines are split untrimmed because trimming would shift every column
            // position.
            var cells = Split(p.Separator == PointSeparator.FixedWidth ? raw : t, p);
            if (header < p.HeaderLines) { header++; yield return (l, LineKind.Header, cells); continue; }
            // Discard prefixes apply only after the header lines. Blank prefixes are skipped
            // because every line starts with an empty string.
            var discarded = p.DiscardPrefixes.Any(pre => pre.Trim().Length > 0 && t.StartsWith(pre.Trim(), StringComparison.OrdinalIgnoreCase));
            yield return (l, discarded ? LineKind.Discarded : LineKind.Data, cells);
        }
    }

    /// <summary>Builds a lightweight preview for the UI.</summary>
    public static IReadOnlyList<PreviewRow> Preview(string text, PointProfile p, int maxRows = 30)
    {
        var rows = new List<PreviewRow>();
        foreach (var (index, kind, cells) in Lines(PointText.Lines(text), p))
        {
            // The cap counts rows of every kind, and because Lines is lazy the remaining text is
            // never classified.
            if (rows.Count >= maxRows) break;
            if (kind != LineKind.Data)
            {
                rows.Add(new PreviewRow(index + 1, cells, kind switch
                {
                    LineKind.Header => PreviewRowKind.Header,
                    LineKind.Comment => PreviewRowKind.Comment,
                    LineKind.Discarded => PreviewRowKind.Discarded,
                    _ => PreviewRowKind.Blank
                }, null));
                continue;
            }
            // Preview does not run ProfileProblem, so a broken profile shows up as invalid rows
            // rather than one global error.
            var error = TryPoint(cells, p, string.Empty, index + 1, out var point);
            rows.Add(new PreviewRow(index + 1, cells, error is null
                ? PreviewRowKind.Data
                : PreviewRowKind.Invalid, error));
        }
        return rows;
    }

    /// <summary>Structural problem of a profile (missing columns, quote separator), or null.</summary>
    public static string? ProfileProblem(PointProfile p)
    {
        // An Other separator may not be a quote or whitespace.
        if (p.Separator == PointSeparator.Other &&
            (p.OtherSeparator == '"' || char.IsWhiteSpace(p.OtherSeparator)))
            return "Geo.Separator.Problem";
        if (p.System == PointSystemKind.Geographic)
        {
            if (!Mapped(PointField.Latitude) || !Mapped(PointField.Longitude))
                return "Geo.Latitude.Longitude.Problem";
        }
        else if (!Mapped(PointField.North) || !Mapped(PointField.East))
        {
            return "Geo.North.East.Problem";
        }
        return null;

        // A field is mapped if any column position carries it.
        bool Mapped(PointField field) => p.Columns.Contains(field);
    }

    /// <summary>Parses document text with a profile.</summary>
    public static PointParseResult Parse(string text, PointProfile p, string source = "")
    {
        var points = new List<SurveyPoint>();
        var errors = new List<PointLineError>();
        var global = ProfileProblem(p);
        if (global is not null)
        {
            errors.Add(new PointLineError(source, 0, string.Empty, global));
            return new PointParseResult(points, errors);
        }
        var lines = PointText.Lines(text);
        foreach (var (index, kind, cells) in Lines(lines, p))
        {
            if (kind != LineKind.Data) continue; // header / comment / discarded never become points
            var error = TryPoint(cells, p, source, index + 1, out var point);
            // A point is non-null here because TryPoint assigns it whenever it returns no error.
            if (error is not null) errors.Add(new PointLineError(source, index + 1, lines[index], error));
            else points.Add(point!);
        }
        return new PointParseResult(points, errors);
    }

    private static string? TryPoint(IReadOnlyList<string> cells, PointProfile p, string source, int number, out SurveyPoint? point)
    {
        point = null;
        // The required width is the highest one-based position of a core field: for [Name, Unused,
        // North, East, SigmaX] it is 4, so a four-cell row passes without a SigmaX cell. With no
        // core field mapped it is 0.
        var required = p.Columns.Select((f, i) => (f, i))
            .Where(x => x.f is PointField.Name or PointField.North or PointField.East or PointField.Elevation
                or PointField.Description or PointField.Latitude or PointField.Longitude)
            .Select(x => x.i + 1).DefaultIfEmpty(0).Max();
        if (cells.Count < required)
            return $"Columns expected: {required}; present: {cells.Count}.";

        // The width check guarantees a mapped Name cell exists, so null here means Name is
        // unmapped and the line gets a name such as Point 12.
        var name = Raw(PointField.Name)?.Trim();
        name ??= p.Columns.Contains(PointField.Name) ? string.Empty
            : $"Point {number}";
        if (name.Length == 0) return "Geo.Name.Empty";

        double? north = null, east = null, lat = null, lon = null;
        if (p.System == PointSystemKind.Geographic)
        {
            lat = Angle(Raw(PointField.Latitude), true, p.Decimal);
            if (lat is null) return "Geo.Latitude.Invalid";
            lon = Angle(Raw(PointField.Longitude), false, p.Decimal);
            if (lon is null) return "Geo.Longitude.Invalid";
        }
        else
        {
            north = Number(Raw(PointField.North), p.Decimal);
            if (north is null) return "Geo.North.Invalid";
            east = Number(Raw(PointField.East), p.Decimal);
            if (east is null) return "Geo.East.Invalid";
        }
        double? elevation = null;
        // Elevation is optional, but once mapped an empty or unreadable cell rejects the line.
        if (p.Columns.Contains(PointField.Elevation))
        {
            elevation = Number(Raw(PointField.Elevation), p.Decimal);
            if (elevation is null) return "Geo.Elevation.Invalid";
        }
        string? precisionError = null;
        var sigmas = new Dictionary<PointField, double?>
        {
            [PointField.SigmaX] = PreciseNumber(PointField.SigmaX, "Geo.Precision.X", ref precisionError),
            [PointField.SigmaY] = PreciseNumber(PointField.SigmaY, "Geo.Precision.Y", ref precisionError),
            [PointField.SigmaZ] = PreciseNumber(PointField.SigmaZ, "Geo.Precision.Z", ref precisionError),
            [PointField.SigmaH] = PreciseNumber(PointField.SigmaH, "Geo.Precision.H", ref precisionError)
        };
        // Extra "KEY=value" cells in unmapped columns fill the sigma fields or the metadata map.
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only cells past the mapped columns, or in Unused columns, are scanned for KEY=value
        // pairs.
        for (var i = 0; i < cells.Count; i++)
        {
            if (i < p.Columns.Count && p.Columns[i] != PointField.Unused) continue;
            var kv = KeyValue(cells[i]);
            if (kv is null) continue;
            var (key, rawValue) = kv.Value;
            // A sigma key replaces the mapped column's value only when its value parses; an
            // unreadable sigma value is ignored and does not fall into the metadata.
            if (p.SigmaKeys.TryGetValue(key, out var field))
            {
                if (Number(rawValue, p.Decimal) is { } sigmaValue) sigmas[field] = sigmaValue;
            }
            else
            {
                // A repeated key keeps the value from the later cell.
                metadata[key] = rawValue;
            }
        }
        var result = new SurveyPoint
        {
            Name = name,
            VertexType = SigefCatalog.Classify(name),
            North = north,
            East = east,
            Latitude = lat,
            Longitude = lon,
            Elevation = elevation
        };
        // One layer of surrounding quotes is removed after trimming, so "Marco 3" becomes Marco 3.
        result.Description = Unquote(Raw(PointField.Description)?.Trim() ?? string.Empty);
        result.EllipsoidalHeight = PreciseNumber(PointField.EllipsoidalHeight,
            "Geo.Field.Gh", ref precisionError);
        // A mapped, non-blank column wins; the metadata value is used only as a fallback.
        result.Date = Plain(PointField.Date) ?? Overridden("Geo.Field.Date");
        result.Time = Plain(PointField.Time) ?? Overridden("Geo.Field.Time");
        result.SigmaX = sigmas[PointField.SigmaX];
        result.SigmaY = sigmas[PointField.SigmaY];
        result.SigmaZ = sigmas[PointField.SigmaZ];
        result.SigmaH = sigmas[PointField.SigmaH];
        result.Solution = Plain(PointField.Solution) ?? Overridden("Geo.Field.Sol");
        var pdop = PreciseNumber(PointField.Pdop, "Geo.Field.Pdop", ref precisionError);
        // The metadata fallback goes through Number, so an unreadable value leaves Pdop null.
        result.Pdop = pdop ?? Number(Overridden("Geo.Field.Pdop"), p.Decimal);
        var satellites = PreciseNumber(PointField.Satellites, "Geo.Field.NSat", ref precisionError);
        var satelliteCount = satellites ?? Number(Overridden("Geo.Field.NSat"), p.Decimal);
        // Math.Round rounds halves to even by default: 7.5 gives 8, but 6.5 gives 6.
        result.Satellites = satelliteCount is { } sat ? (int)Math.Round(sat) : null;
        result.AntennaHeight = PreciseNumber(PointField.AntennaHeight, "Geo.Antenna.Height", ref precisionError);
        // Equipment records the profile name, not a value read from the line.
        result.Equipment = p.Name;
        result.Source = source;
        result.Line = number;
        result.Metadata = metadata;
        point = result;
        return null;

        string? Raw(PointField f) => RawValue(f, p, cells);

        // Optional precision/quality fields that cannot be read degrade to "not measured"
        // (null) instead of rejecting the line; only the first unreadable token is noted.
        double? PreciseNumber(PointField f, string field, ref string? error)
        {
            var text = Raw(f);
            // A blank or missing cell means not measured and records no error.
            if (string.IsNullOrWhiteSpace(text)) return null;
            var value = Number(text, p.Decimal);
            if (value is null && error is null) error = field + "Geo.Parse.Value.Read" + text + ".";
            return value;
        }
        // A named, non-empty metadata value.
        string? Overridden(string key) =>
            metadata.TryGetValue(key.ToUpperInvariant(), out var value) && value.Length > 0 ? value : null;
        // Trimming and returning null on blank lets a ?? fallback to metadata take over.
        string? Plain(PointField f) =>
            RawValue(f, p, cells) is { } text && (text = text.Trim()).Length > 0 ? text : null;
    }

    /// <summary>
    /// Reads a <c>KEY=value</c> (or <c>KEY:value</c>) cell; <c>null</c> when the cell is a
    /// plain value. The key is returned in upper case.
    /// </summary>
    public static (string Key, string Value)? KeyValue(string cell)
    {
        var t = (cell ?? string.Empty).Trim();
        var eq = t.IndexOf('=');
        if (eq < 0) eq = t.IndexOf(':');
        // '=' is preferred over ':', so TIME=12:30 gives (TIME, 12:30) and SOL:FIX gives (SOL,
        // FIX).
        if (eq <= 0) return null; // not key-value (a leading ':' would be no key either)
        var key = t[..eq].Trim();
        return key.Length == 0 ? null : (key.ToUpperInvariant(), t[(eq + 1)..].Trim());
    }

    private static string Unquote(string cell) =>
        cell.Length >= 2 && cell[0] == '"' && cell[^1] == '"'
            ? cell[1..^1]
            : cell;

    /// <summary>The raw cell value mapped to a field, via its column position.</summary>
    private static string? RawValue(PointField field, PointProfile p, IReadOnlyList<string> cells)
    {
        // Only the first column mapped to a field is used, and a row too short for that column
        // gives null.
        var idx = p.Columns.ToList().IndexOf(field);
        return idx >= 0 && idx < cells.Count ? cells[idx] : null;
    }

    /// <summary>
    /// Blank, comment and header lines are kept for previews, while Parse uses only Data lines.
    /// </summary>
    private enum LineKind
    {
        Data = 0,
        Header = 1,
        Comment = 2,
        Blank = 3,
        Discarded = 4
    }
}
