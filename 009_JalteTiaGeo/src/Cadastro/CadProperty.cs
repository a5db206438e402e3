namespace JalteTia.Geo.Cadastro;

/// <summary>One property stored locally, with its info block, per-gleba
/// records, coordinates and limits.</summary>
public sealed record CadProperty
{
    /// <summary>
    /// Defaults to 0 when not set by an initializer.
    /// </summary>
    public long Id { get; init; }
    /// <summary>
    /// Text fields default to an empty string, so an unset value reads as empty rather than null.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string Situation { get; init; } = string.Empty;
    public string Number { get; init; } = string.Empty;
    public string Cns { get; init; } = string.Empty;
    public string Registry { get; init; } = string.Empty;
    public string Sncr { get; init; } = string.Empty;
    public string Certification { get; init; } = string.Empty;
    /// <summary>
    /// Held as text rather than a DateTime, so an absent date is an empty string and no parsing or
    /// date check happens here.
    /// </summary>
    public string CertificationDate { get; init; } = string.Empty;
    public string Municipality { get; init; } = string.Empty;
    public string Uf { get; init; } = string.Empty;
    /// <summary>
    /// Hectares, by the suffix; PerimeterM below is in metres.
    /// </summary>
    public double AreaHa { get; init; }
    public double PerimeterM { get; init; }
    public string Origin { get; init; } = string.Empty;
    public string Project { get; init; } = string.Empty;
    /// <summary>
    /// Kind is not fixed by this record, so local and UTC values can both appear.
    /// </summary>
    public DateTime SavedAt { get; init; }

    /// <summary>The technician linked to this property, or null when none is recorded.</summary>
    public long? TechnicianId { get; init; }

    /// <summary>People attached to the property.</summary>
    public IReadOnlyList<CadPropertyPerson> People { get; init; } = [];

    /// <summary>Glebas of the property.</summary>
    public IReadOnlyList<CadGleba> Glebas { get; init; } = [];

    /// <summary>Coordinates of the property.</summary>
    public IReadOnlyList<CadVertex> Vertices { get; init; } = [];

    /// <summary>Limits of the property.</summary>
    public IReadOnlyList<CadLimit> Limits { get; init; } = [];
}
