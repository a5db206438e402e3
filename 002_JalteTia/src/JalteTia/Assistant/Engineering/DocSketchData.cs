namespace JalteTia.Assistant.Engineering;

/// <summary>One sketch document's contents, as a snapshot: its rings, the selected limit,
/// the measured area and sides, the surrounding rings and the labels used to present them.</summary>
public sealed record DocSketchData {
    /// <summary>
    /// Ring order matters, because the (ring, vertex) pairs in Limit index into this list and stay
    /// meaningful only while it is unchanged.
    /// </summary>
    public required IReadOnlyList<SketchRing> Rings { get; init; }

    /// <summary>The limit as (ring index, vertex index) pairs. Empty = no limit.</summary>
    public IReadOnlyList<(int Ring, int Vertex)> Limit { get; init; } = Array.Empty<(int, int)>();
    /// <summary>
    /// Required like Rings, so a snapshot cannot be built through an object initializer without a
    /// name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>Shoelace area of the SELECTED polygon (map m² ÷ 10000) — the parcel area.</summary>
    public double AreaHa { get; init; }

    /// <summary>Perimeter of the selected polygon, map meters.</summary>
    public double PerimeterM { get; init; }

    /// <summary>The document's extra fields.</summary>
    public string? Extra { get; init; }

    /// <summary>True when a limit is present.</summary>
    public bool IsLimit => Limit.Count > 0;

    /// <summary>The sides of the selected boundary.</summary>
    public IReadOnlyList<SketchSide> Sides { get; init; } = Array.Empty<SketchSide>();

    /// <summary>Index into <see cref="Sides"/> of the front side; -1 = none.</summary>
    public int Front { get; init; } = -1;

    /// <summary>The rings other than the selected boundary.</summary>
    public IReadOnlyList<SketchRing> Around { get; init; } = Array.Empty<SketchRing>();

    /// <summary>The context rings' label.</summary>
    public string AroundLegend { get; init; } = "NABER/NEIGHBORS";

    /// <summary>The area block label.</summary>
    public string AreaText { get; init; }

    /// <summary>The boundary rows' word.</summary>
    public string OutlineLegend { get; init; } = "Outline";

    /// <summary>Per-vertex rows' word.</summary>
    public string VertexLegend { get; init; } = "Boundary vertices";

    /// <summary>The limit rows' word.</summary>
    public string LimitLegend { get; init; } = "LIMIT";

    /// <summary>The context rows' header label.</summary>
    public string OtherSidesLegend { get; init; } = "Other sides";

    /// <summary>The limit block's vertex header label.</summary>
    public string LimitVertexLegend { get; init; } = "Limit Line Vertices";
}
