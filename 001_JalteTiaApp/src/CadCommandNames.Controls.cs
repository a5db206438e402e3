/*
 * Declares command names as compile-time constants in one slice of the partial class, with the
 * alias and local-alias constants listed beside the command they follow. Because nameof yields the
 * identifier itself, renaming a constant here also changes the string that every caller compares
 * against or stores.
 */
namespace JalteTia.App;

// The command names the Commands files use: each is its own name, so every command keeps a unique one; no text is decoded here.
internal static partial class CadCommandNames
{
    public const string Analytic = nameof(Analytic);
    public const string ConfrontanteColor = nameof(ConfrontanteColor);
    public const string Drainage = nameof(Drainage);
    public const string Drainage3D = nameof(Drainage3D);
    public const string DrainageLocalAlias = nameof(DrainageLocalAlias);
    public const string ExportPoints = nameof(ExportPoints);
    public const string GeoCard = nameof(GeoCard);
    public const string GeoSheet = nameof(GeoSheet);
    public const string ImportPoints = nameof(ImportPoints);
    /// <summary>
    /// ImportPointsAlias holds "ImportPointsAlias", not "ImportPoints", so a comparison against the
    /// command's own name never matches the alias; the alias has to be checked by its own constant.
    /// </summary>
    public const string ImportPointsAlias = nameof(ImportPointsAlias);
    public const string LocateFind = nameof(LocateFind);
    public const string LocateFindLocalAlias = nameof(LocateFindLocalAlias);
    /// <summary>
    /// LocateSpell has both an alias and a local alias, and all three values are different strings.
    /// </summary>
    public const string LocateSpell = nameof(LocateSpell);
    public const string LocateSpellAlias = nameof(LocateSpellAlias);
    public const string LocateSpellLocalAlias = nameof(LocateSpellLocalAlias);
    public const string Lots = nameof(Lots);
    public const string MakeSheet = nameof(MakeSheet);
    public const string Pan = nameof(Pan);
    public const string PanAlias = nameof(PanAlias);
    public const string PointTable = nameof(PointTable);
    public const string PointTableAlias = nameof(PointTableAlias);
    public const string PointTableLocalAlias = nameof(PointTableLocalAlias);
    public const string PointsGeo = nameof(PointsGeo);
    public const string PointsPanel = nameof(PointsPanel);
    public const string QuickSelect = nameof(QuickSelect);
    public const string Reurb = nameof(Reurb);
    public const string ReurbLocalAlias = nameof(ReurbLocalAlias);
    public const string Surface = nameof(Surface);
    public const string SurfaceLocalAlias = nameof(SurfaceLocalAlias);
    /// <summary>
    /// Surface and Surfaces are separate constants, each with its own local alias, and their values
    /// differ only by the trailing s.
    /// </summary>
    public const string Surfaces = nameof(Surfaces);
    public const string SurfacesAlias = nameof(SurfacesAlias);
    public const string SurfacesLocalAlias = nameof(SurfacesLocalAlias);
    public const string Urban = nameof(Urban);
    public const string UrbanLocalAlias = nameof(UrbanLocalAlias);
}
