namespace JalteTia.Geo.Points;

public sealed partial record SurveyPoint
{
    /// <summary>The name the point had in the field file, kept when it is renamed.</summary>
    public string FieldName { get; set; } = string.Empty;

    /// <summary>The neighbour (confrontante) across the boundary at this point.</summary>
    public string Confrontante { get; set; } = string.Empty;

    /// <summary>Whether the point is kept off the property boundary.</summary>
    public bool NotBoundary { get; set; }
}
