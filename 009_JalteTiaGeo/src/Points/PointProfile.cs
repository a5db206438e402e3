using Localization;

namespace JalteTia.Geo.Points;

/// <summary>
/// How a point file is laid out: separator, decimal mark, header and comment lines, the field of
/// each column, the coordinate system of the values and the code rules and precision limits used
/// when checking the points.
/// </summary>
public sealed partial record PointProfile
{
    public string Name { get; init; } = string.Empty;
    /// <summary>Characters that open a comment line.</summary>
    public string Comment { get; init; } = "#";
    public PointSeparator Separator { get; init; } = PointSeparator.Comma;
    /// <summary>The separator character when <see cref="Separator"/> is Other.</summary>
    public char OtherSeparator { get; init; } = '|';
    public bool Quotes { get; init; } = true;
    /// <summary>Column starts (character positions) when <see cref="Separator"/> is FixedWidth.</summary>
    public IReadOnlyList<int> FixedBreaks { get; init; } = [];
    public int HeaderLines { get; init; }
    /// <summary>Lines starting with any of these are read but not taken as points.</summary>
    public IReadOnlyList<string> DiscardPrefixes { get; init; } = [];
    public IReadOnlyList<PointField> Columns { get; init; } = [];
    public PointSystemKind System { get; init; } = PointSystemKind.Projected;
    /// <summary>EPSG code of the values; null means the drawing's own grid.</summary>
    public int? Epsg { get; init; }
    public char Decimal { get; init; } = '.';
    /// <summary>Encoding name; null lets the reader detect it.</summary>
    public string? Encoding { get; init; }
    public bool BuiltIn { get; init; }
    /// <summary>Keys of <c>KEY=value</c> cells that carry a precision (upper case).</summary>
    public IReadOnlyDictionary<string, PointField> SigmaKeys { get; init; } = DefaultSigmaKeys;
    /// <summary>Layer, colour, linking and limit type per point code.</summary>
    public IReadOnlyList<PointCode> Codes { get; init; } = [];
    /// <summary>Largest vertical precision accepted; null checks nothing.</summary>
    public double? LimitVertical { get; init; }

    /// <summary>The character that splits cells, or null for the space and fixed-width layouts.</summary>
    public char? SeparatorChar => Separator switch
    {
        PointSeparator.Comma => ',',
        PointSeparator.Semicolon => ';',
        PointSeparator.Tab => '\t',
        PointSeparator.Space => ' ',
        PointSeparator.Other => OtherSeparator,
        _ => null,
    };

    /// <summary>Whether a trimmed line is a comment.</summary>
    public bool IsComment(string line) => line.Length > 0 && Comment.Contains(line[0]);

    /// <summary>The rule of a point code (case-insensitive), or null when the profile has none.</summary>
    public PointCode? CodeRule(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null
            : Codes.FirstOrDefault(c => string.Equals(c.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Largest horizontal precision accepted for a limit type (INCRA's table).</summary>
    public double? LimitFor(LimitType type) => IncraPrecision.Of(type);

    private static readonly IReadOnlyDictionary<string, PointField> DefaultSigmaKeys =
        new Dictionary<string, PointField>(StringComparer.Ordinal)
        {
            ["SX"] = PointField.SigmaX, ["SY"] = PointField.SigmaY, ["SZ"] = PointField.SigmaZ, ["SH"] = PointField.SigmaH,
            ["SIGMAX"] = PointField.SigmaX, ["SIGMAY"] = PointField.SigmaY, ["SIGMAZ"] = PointField.SigmaZ, ["SIGMAH"] = PointField.SigmaH,
            ["SE"] = PointField.SigmaX, ["SN"] = PointField.SigmaY, ["SU"] = PointField.SigmaZ,
        };

    /// <summary>The built-in profiles.</summary>
    public static IReadOnlyList<PointProfile> Templates { get; } =
    [
        Template("PNEZD (,)", PointSeparator.Comma, "PNEZD"),
        Template("PENZD (,)", PointSeparator.Comma, "PENZD"),
        Template("PNEZD (;)", PointSeparator.Semicolon, "PNEZD"),
        Template("PENZD (;)", PointSeparator.Semicolon, "PENZD"),
        Template("PNEZD (tab)", PointSeparator.Tab, "PNEZD"),
        Template("PENZD (tab)", PointSeparator.Tab, "PENZD"),
        Template("PNEZD (spaces)", PointSeparator.Spaces, "PNEZD"),
        Template("PENZD (spaces)", PointSeparator.Spaces, "PENZD"),
        Template("PNEZ (,)", PointSeparator.Comma, "PNEZ"),
        Template("PENZ (,)", PointSeparator.Comma, "PENZ"),
        Template("NEZ (,)", PointSeparator.Comma, "NEZ"),
        Template("ENZ (,)", PointSeparator.Comma, "ENZ"),
        // The receiver export with KEY=value precision cells after P, N, E, Z, D.
        Template(StringTable.nd(), PointSeparator.Comma, "PNEZD"),
    ];

    private static PointProfile Template(string name, PointSeparator separator, string letters) => new()
    {
        Name = name,
        Separator = separator,
        Columns = PointFields.FromLetters(letters),
        BuiltIn = true,
    };
}
