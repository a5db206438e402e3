namespace JalteTia.Assistant.Engineering;

public static partial class GeoSheet
{
    /// <summary>The other name of the custom sheet: one sized to the drawing.</summary>
    public const string AutoSize = "sob-medida";

    /// <summary>Free pieces narrower or lower than this (paper millimetres) are no place for a part.</summary>
    private const double MinArea = 1.0;

    // The keys of the record a sheet's marker polyline keeps.
    private const string RecordPage = "page";
    private const string RecordGlebas = "glebas";
    private const string RecordArea = "area";
    private const string RecordFormat = "format";
    private const string RecordLandscape = "landscape";
    private const string RecordScale = "scale";
    private const string RecordSheetWidth = "sheetWidth";
    private const string RecordSheetHeight = "sheetHeight";
    private const string RecordDetails = "details";
    private const string RecordTables = "tables";
    private const string RecordTablesApart = "tablesApart";
    private const string RecordFoldMarks = "foldMarks";
    private const string RecordGridReference = "gridReference";
    private const string RecordSignatureGuides = "signatureGuides";
    private const string RecordMonochrome = "monochrome";
    private const string RecordInfo = "info";
    private const string RecordInfoColor = "infoColor";
    private const string RecordInfoModel = "infoModel";
    /// <summary>Whether the sheet was made for the imported areas alone, with no gleba.</summary>
    private const string RecordAreaOnly = "areaOnly";

    /// <summary>Whether the drawing's sheet is one of areas alone (no gleba needed).</summary>
    internal static bool AreaOnly(JalteTia.Core.Model.Document d) =>
        Pages(d).FirstOrDefault() is { } page && (bool?)page.Record[RecordAreaOnly] == true;

    /// <summary>Whether a polyline is a sheet's marker frame.</summary>
    internal static bool IsFrame(JalteTia.Core.Entities.Polyline p) => p.GetAppData(RecordKey) is not null;

    /// <summary>The format, orientation and scale the sheet came out in.</summary>
    private const string RecordChoice = "choice";
}
