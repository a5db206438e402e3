namespace JalteTia.Geo.Points;

public sealed partial record PointProfile
{
    /// <summary>Whether points of a linking code are joined into lines on import.</summary>
    public bool Link { get; init; }

    /// <summary>Whether an import draws the coordinates table.</summary>
    public bool Table { get; init; }

    /// <summary>Rows of one coordinates table.</summary>
    public int TableRows { get; init; } = 40;

    /// <summary>Metadata keys written into a mark's metadata attribute.</summary>
    public IReadOnlyList<string> MetadataKeys { get; init; } = [];
}
