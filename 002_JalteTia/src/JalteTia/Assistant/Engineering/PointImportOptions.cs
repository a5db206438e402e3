using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// How <see cref="PointSurvey.Import"/> brings read points into the drawing: duplicates, symbol
/// scale, positioning method, group/layer, elevation shift and the rows left out.
/// </summary>
public sealed record PointImportOptions
{
    public DuplicatePolicy Duplicates { get; init; }

    /// <summary>Symbol scale; null suggests one from the project scale.</summary>
    public double? SymbolScale { get; init; }

    /// <summary>Positioning method code given to points that carry none.</summary>
    public string Method { get; init; } = string.Empty;

    /// <summary>Points without a method of their own are left with none (to be filled later).</summary>
    public bool MethodPending { get; init; }

    public bool ShowElevation { get; init; }

    /// <summary>Draws the traverse through the imported points.</summary>
    public bool Traverse { get; init; }

    /// <summary>Rows left out, by (source, line).</summary>
    public IReadOnlyCollection<(string Source, int Line)>? Excluded { get; init; }

    /// <summary>Method code per row (source, line), over the point's own.</summary>
    public IReadOnlyDictionary<(string Source, int Line), string>? Methods { get; init; }

    /// <summary>Vertex type per row (source, line), over the point's own.</summary>
    public IReadOnlyDictionary<(string Source, int Line), SigefVertexType>? Types { get; init; }

    public string Group { get; init; } = string.Empty;

    /// <summary>Layer for the points; empty keeps the default.</summary>
    public string Layer { get; init; } = string.Empty;

    /// <summary>Added to every elevation.</summary>
    public double ElevationOffset { get; init; }

    public bool Compact { get; init; }
}
