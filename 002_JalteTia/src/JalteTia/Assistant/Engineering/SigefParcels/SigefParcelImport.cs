using System.Globalization;
using System.Text.Json.Nodes;
using JalteTia.Core.Entities;

namespace JalteTia.Assistant.Engineering.SigefParcels;

/// <summary>
/// SIGEF parcels brought into the drawing: the record each imported polygon carries and the
/// words and numbers the import reports with. (The analysis and the drawing of an import,
/// <c>Analyze</c> and <c>Apply</c>, are in SigefParcelImport.Plan.cs.)
/// </summary>
public static partial class SigefParcelImport
{
    /// <summary>The app-data record on each imported parcel polygon.</summary>
    public const string RecordName = "UMB_SIGEF_PARCELA";

    /// <summary>Record kind of a parcel imported as the property itself (the target of the work).</summary>
    public const string Target = "imovel";

    /// <summary>Record kind of a neighbouring certified parcel.</summary>
    public const string KindParcel = "parcela";

    /// <summary>Record kind of a parcel of the rural property's own certification.</summary>
    public const string KindRural = "rural";

    public const string KeyKind = "recordKind";
    public const string KeyId = "parcelKey";
    public const string KeySheet = "sheet";
    public const string KeyOwner = "owner";
    public const string KeyProject = "project";
    public const string KeyModule = "module";
    public const string KeyPerimeter = "perimeter";
    public const string KeyMapToken = "mapToken";
    public const string KeyAreaHa = "areaHa";
    public const string KeyShortMap = "shortMap";
    public const string KeySourceMap = "sourceMap";
    public const string KeyLabelA = "labelA";
    public const string KeyScale = "scale";
    public const string KeyVertices = "vertices";

    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>The parcel record of <paramref name="e"/>; null when it carries none or it does not read.</summary>
    public static JsonObject? RecordOf(Entity e)
    {
        string? json = e.GetAppData(RecordName);
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonNode.Parse(json) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>"1 área", "3 áreas".</summary>
    public static string Count(int n, string one, string many) => n.ToString(Pt) + " " + (n == 1 ? one : many);

    /// <summary>Hectares as the reports write them, e.g. 1.234,5.</summary>
    public static string Hectares(double ha) => ha.ToString("#,0.####", Pt);

    /// <summary>Metres with two decimals, e.g. 1.234,56.</summary>
    public static string Meters(double m) => m.ToString("#,0.00", Pt);
}
