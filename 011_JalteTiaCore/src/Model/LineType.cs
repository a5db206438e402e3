/*
 * Models a line type as a list of LineTypeElement records, each a signed dash or gap length that
 * may also carry embedded text or shape data. LineType keeps the elements plus Pattern, a list of
 * their lengths built once in the constructor. The constructor that takes plain lengths wraps each
 * one in an element with no embed. IsComplex, PatternLength and IsContinuous classify the pattern
 * from those two lists. Scaled returns a new type and leaves the original unchanged.
 */
namespace JalteTia.Core.Model;

/// <summary>One DXF line-type element item: signed length, plus an optional embed marker.</summary>
public sealed record LineTypeElement(double Length)
{
    /// <summary>
    /// Redeclared with init so a with-expression, as in Scaled, can replace the length.
    /// </summary>
    public double Length { get; init; } = Length;

    public LineTypeEmbedKind Kind { get; init; }

    public string Text { get; init; } = string.Empty;

    public string StyleName { get; init; } = string.Empty;

    public string ShapeFile { get; init; } = string.Empty;

    public string ShapeName { get; init; } = string.Empty;

    public int ShapeNumber { get; init; }

    /// <summary>
    /// Defaults to 1; the other numeric fields default to zero.
    /// </summary>
    public double Scale { get; init; } = 1.0;

    public double Rotation { get; init; }

    public LineTypeRotation RotationKind { get; init; }

    public double OffsetX { get; init; }

    public double OffsetY { get; init; }

    public bool HasEmbed =>
        Kind != LineTypeEmbedKind.None;
}

/// <summary>A line type: a named pattern of dash/gap element items.</summary>
public sealed class LineType
{
    public const string ContinuousName = "Continuous";
    public const string ByLayerName = "ByLayer";
    public const string ByBlockName = "ByBlock";
    
    private readonly string _name;
    private readonly string _description;
    private readonly IReadOnlyList<LineTypeElement> _elements;
    private readonly IReadOnlyList<double> _pattern;
    private readonly string _text_sourceFile;

    /// <summary>
    /// A null pattern yields a line type with no elements.
    /// </summary>
    public LineType(string name, string description = "", IReadOnlyList<double> pattern = null)
        : this(name, description, (pattern ?? []).Select(static c => new LineTypeElement(c)).ToList())
    {
    }

    public LineType(string name, string description, IReadOnlyList<LineTypeElement> elements)
    {
        _name = name;
        _description = description;
        _elements = elements;
        // Pattern is computed here once, so it reflects the element lengths as they were at
        // construction.
        _pattern = [.. elements.Select(static c => c.Length)];
    }

    public string Name =>
        _name;

    public string Description =>
        _description;

    public IReadOnlyList<LineTypeElement> Elements =>
        _elements;

    public IReadOnlyList<double> Pattern =>
        _pattern;

    /// <summary>True if the pattern holds embed items.</summary>
    public bool IsComplex =>
        Elements.Any(static c => c.HasEmbed);

    /// <summary>
    /// Dashes and gaps both count: lengths 0.5, -0.25 and 0 give 0.75.
    /// </summary>
    public double PatternLength =>
        Pattern.Sum(Math.Abs);

    /// <summary>The library file this type came from; null when unknown.</summary>
    public string SourceFile
    {
        get =>
            _text_sourceFile;
        init =>
            _text_sourceFile = value;
    }

    /// <summary>
    /// With no embed, the pattern counts as continuous if it is empty, sums to zero (for example 0,
    /// 0), or has no negative gap. Lengths 0.5 and -0.25 have a gap and a total of 0.75, so they
    /// are not continuous.
    /// </summary>
    public bool IsContinuous =>
        !IsComplex && (Pattern.Count is 0 || PatternLength <= 0 || Pattern.All(static l => l >= 0));

    /// <summary>The same type with every pattern length scaled by <paramref name="factor" />; a factor of one returns this.</summary>
    public LineType Scaled(double factor)
    {
        // Returns the same instance rather than a copy.
        if (factor == 1)
            return this;

        // Scales length, embed scale and both offsets. Rotation, text and shape fields are kept,
        // as is SourceFile. With factor 2, a gap of -0.25 becomes -0.5.
        return new LineType(Name, Description, [.. Elements.Select(c => c with { Length = c.Length * factor, Scale = c.Scale * factor, OffsetX = c.OffsetX * factor, OffsetY = c.OffsetY * factor })]) { SourceFile = SourceFile };
    }

    /// <summary>
    /// Compares against the literal ignoring case, so "BYLAYER" matches; a null name gives false.
    /// </summary>
    public static bool IsByLayer(string name) =>
        string.Equals(name, "ByLayer", StringComparison.OrdinalIgnoreCase);

    public static bool IsByBlock(string name) =>
        string.Equals(name, "ByBlock", StringComparison.OrdinalIgnoreCase);

    public override string ToString() =>
        Name;
}
