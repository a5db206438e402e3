using JalteTia.Core.Entities;
using Resources;

namespace JalteTia.IO;

/// <summary>
/// One concrete file format the user can pick when exporting/saving: a specific version of
/// the DWG or DXF format, or the application's own project format.
/// </summary>
/// <param name="Id">Identifier of the format.</param>
/// <param name="Kind">Whether the format is DWG or DXF.</param>
/// <param name="VersionCode">The on-disk version string (e.g. "AC1032").</param>
/// <param name="Description">Long description for the dialog.</param>
/// <param name="IsProject">This is the application's own project format, not one of the AutoCAD formats.</param>
public sealed record CadSaveFormat(string Id, CadFileKind Kind, string VersionCode, string Description, bool IsProject = false)
{
    /// <summary>
    /// The project format reuses a DWG kind and version code, so Kind alone does not tell it apart
    /// from a DWG format; check IsProject.
    /// </summary>
    public static readonly CadSaveFormat Dalrodor = new(StringTable.GetString173(), CadFileKind.Dwg, StringTable.GetString159(), StringTable.GetString174(), IsProject: true);

    /// <summary>Extension of the application's own project file.</summary>
    public const string ProjectExtension = ".dalrodor";
    public static readonly CadSaveFormat Dwg2018 = new(StringTable.GetString175(), CadFileKind.Dwg, StringTable.GetString158(), StringTable.GetString176());
    public static readonly CadSaveFormat Dwg2013 = new(StringTable.GetString177(), CadFileKind.Dwg, StringTable.GetString159(), StringTable.GetString178());
    public static readonly CadSaveFormat Dwg2010 = new(StringTable.GetString179(), CadFileKind.Dwg, StringTable.GetString180(), StringTable.GetString181());
    public static readonly CadSaveFormat Dxf2018 = new(StringTable.GetString182(), CadFileKind.Dxf, StringTable.GetString158(), StringTable.GetString183());
    public static readonly CadSaveFormat Dxf2013 = new(StringTable.GetString184(), CadFileKind.Dxf, StringTable.GetString159(), StringTable.GetString185());
    public static readonly CadSaveFormat Dxf2010 = new(StringTable.GetString186(), CadFileKind.Dxf, StringTable.GetString180(), StringTable.GetString187());
    public static readonly CadSaveFormat Dwg2004 = new(StringTable.GetString188(), CadFileKind.Dwg, StringTable.GetString161(), StringTable.GetString189());
    public static readonly CadSaveFormat Dwg2000 = new(StringTable.GetString190(), CadFileKind.Dwg, StringTable.GetString162(), StringTable.GetString191());
    public static readonly CadSaveFormat DwgR14 = new(StringTable.GetString192(), CadFileKind.Dwg, StringTable.GetString152(), StringTable.GetString193());
    public static readonly CadSaveFormat DwgR13 = new(StringTable.GetString194(), CadFileKind.Dwg, StringTable.GetString153(), StringTable.GetString195());
    public static readonly CadSaveFormat Dxf2007 = new(StringTable.GetString196(), CadFileKind.Dxf, StringTable.GetString160(), StringTable.GetString197());
    public static readonly CadSaveFormat Dxf2004 = new(StringTable.GetString198(), CadFileKind.Dxf, StringTable.GetString161(), StringTable.GetString199());
    public static readonly CadSaveFormat Dxf2000 = new(StringTable.GetString200(), CadFileKind.Dxf, StringTable.GetString162(), StringTable.GetString201());
    public static readonly CadSaveFormat DxfR12 = new(StringTable.GetString202(), CadFileKind.Dxf, StringTable.GetString154(), StringTable.GetString203());

    /// <summary>The modern formats the picker offers first.</summary>
    public static readonly IReadOnlyList<CadSaveFormat> All = [Dwg2018, Dwg2013, Dwg2010, Dxf2018, Dxf2013, Dxf2010];
    /// <summary>
    /// Legacy formats are writable but are not matched by ForExisting, which searches All only.
    /// </summary>
    public static readonly IReadOnlyList<CadSaveFormat> Legacy = [Dwg2004, Dwg2000, DwgR14, DwgR13, Dxf2007, Dxf2004, Dxf2000, DxfR12];

    /// <summary>Every format this application can write — ours, the modern ones and the legacy
    /// ones — ours first.</summary>
    public static readonly IReadOnlyList<CadSaveFormat> WithProject = [Dalrodor, .. All, .. Legacy];

    /// <summary>
    /// Dalrodor comes first, so a lookup by Id finds it before any other format that shares that Id.
    /// </summary>
    private static readonly IReadOnlyList<CadSaveFormat> IdLookup = WithProject;

    /// <summary>
    /// The project extension takes precedence over Kind, because Dalrodor's Kind is Dwg.
    /// </summary>
    public string Extension => IsProject ? StringTable.GetString100() : Kind == CadFileKind.Dwg ? StringTable.GetString79() : StringTable.GetString78();

    /// <summary>True for a legacy format (neither the project format nor one of <see cref="All"/>).</summary>
    public bool IsLegacy => !IsProject && !All.Contains(this);

    /// <summary>
    /// For example, the DWG kind name, a separator and the version name, such as a year like 2013.
    /// </summary>
    public string ShortName => IsProject
        ? StringTable.GetString151()
        : (Kind == CadFileKind.Dwg ? StringTable.GetString116() : StringTable.GetString115()) + StringTable.GetString119() + VersionName;

    /// <summary>
    /// Three version codes map to release names; every other code shows its Year.
    /// </summary>
    public string VersionName => VersionCode switch
    {
        var code when code == StringTable.GetString152() => StringTable.GetString155(),
        var code when code == StringTable.GetString153() => StringTable.GetString156(),
        var code when code == StringTable.GetString154() => StringTable.GetString157(),
        _ => Year.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>True when <paramref name="path"/> names a project file.</summary>
    public static bool IsProjectPath(string path) => path is not null &&
        string.Equals(Path.GetExtension(path), StringTable.GetString100(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The AutoCAD release this format was introduced with.</summary>
    public int Year => VersionCode switch
    {
        var code when code == StringTable.GetString158() => 2018,
        var code when code == StringTable.GetString153() => 1994,
        var code when code == StringTable.GetString159() => 2013,
        var code when code == StringTable.GetString160() => 2007,
        var code when code == StringTable.GetString161() => 2004,
        var code when code == StringTable.GetString162() => 2000,
        var code when code == StringTable.GetString152() => 1997,
        var code when code == StringTable.GetString154() => 1992,
        _ => 2010,
    };

    /// <summary>
    /// Format an existing path is already in, defaulting to <see cref="Dwg2013"/> or <see cref="Dxf2013"/>
    /// when the source reported nothing usable. A project path answers <see cref="Dalrodor"/> itself.
    /// </summary>
    public static CadSaveFormat ForExisting(string path, string? sourceVersionCode)
    {
        // The project extension is checked first, so a project path never maps to a DWG format.
        if (IsProjectPath(path)) return Dalrodor;
        // Any extension other than the DXF one, including none at all, is treated as DWG.
        var kind = string.Equals(Path.GetExtension(path), StringTable.GetString78(),
            StringComparison.OrdinalIgnoreCase) ? CadFileKind.Dxf : CadFileKind.Dwg;
        // The code is normalized so that padded or lower-case source codes still match; null stays
        // null and falls back to the default.
        var code = sourceVersionCode?.Trim().ToUpperInvariant();

        // A legacy source version also falls back to the 2013 format of the same kind.
        return All.FirstOrDefault(format => format.Kind == kind && format.VersionCode == code)
               ?? (kind == CadFileKind.Dwg ? Dwg2013 : Dxf2013);
    }

    /// <summary>Looks a format up by its <see cref="Id"/> (case-sensitive).</summary>
    public static CadSaveFormat? FromId(string id) => IdLookup.FirstOrDefault(f => f.Id == id);

    /// <summary>
    /// Returning the description lets the picker display a format directly.
    /// </summary>
    public override string ToString() => Description;
}
