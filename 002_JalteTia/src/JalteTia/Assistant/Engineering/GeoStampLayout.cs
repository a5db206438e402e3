using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering;

/// <summary>Everything the stamp layout engine reads to change its text and mark.</summary>
public sealed record GeoStampContext(
    ProjectData Project,
    SigefProperty Property,
    IReadOnlyList<(string Name, double AreaHa, double PerimeterM)> Glebas,
    double Area,
    double Perimeter,
    bool Sgl,
    string Zone,
    string File,
    int Scale,
    int Sheet,
    int Sheets,
    string Drawing,
    DateTime Now)
{
    /// <summary>Registered / Titled / Possession — what the document calls the land situation.</summary>
    public string Situation => Property.Situacao.Trim().Length <= 0 ? "Registrado" : Property.Situacao.Trim();
    /// <summary>
    /// Situation falls back to "Registrado" when the trimmed value is empty, so a blank field
    /// counts as registered. The comparisons are exact and case-sensitive, so any other spelling
    /// sets none of the three flags.
    /// </summary>
    public bool Registered => Situation == "Registrado";
    public bool Titled => Situation == "Titulado";
    public bool Possession => Situation == "Posse";
    /// <summary>
    /// Owner is recomputed on every read from Property and Project. Being a property, it is not
    /// captured when the record is built.
    /// </summary>
    public OwnerStatus Owner => OwnerStatus.Of(Property, Project);

    /// <summary>The 3-D model the frame carries, if one is placed (empty otherwise).</summary>
    public string ModelId { get; init; } = "";

    /// <summary>Resolves a logo <c>imagePath</c> to an existing file on this machine.</summary>
    public Func<string?, string?> ImagePath { get; init; } = static _ => null;

    /// <summary>Projection the drawing's SIGEF rows were reprojected into (empty when unset).</summary>
    public string Projection { get; init; } = "";

    /// <summary>The sheet's terrain chart when a Surface is authored.</summary>
    public Terrain.TerrainSheetData? Surface { get; init; }

    /// <summary>Whether the graphic scale bar is printed. Off unless set.</summary>
    public bool ScaleShown { get; init; }
}

/// <summary>One text run on the sheet, positioned in millimetres.</summary>
public sealed record GeoStampText(
    string Value,
    double X,
    double Y,
    double Height,
    double Width,
    TextHorizontalAlignment Align = TextHorizontalAlignment.Left,
    double Tracking = 0,
    short Color = 0);
