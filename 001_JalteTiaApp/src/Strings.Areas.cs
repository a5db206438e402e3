namespace JalteTia.App;

// Strings the Areas window reads that no table holds: each returns its own name; no text is decoded here.
internal static partial class Strings
{
    public static string AreasSearchWatermark => nameof(AreasSearchWatermark);
    public static string DatasetsTitle => nameof(DatasetsTitle);
    public static string ClearAll => nameof(ClearAll);
    public static string IdentifyHint => nameof(IdentifyHint);
    public static string CopyAreaData => nameof(CopyAreaData);
    public static string AddressNone => nameof(AddressNone);
    public static string AreasOverlapOne => nameof(AreasOverlapOne);
    public static string AreasOverlapMany => nameof(AreasOverlapMany);
    public static string AreasZoneTooLarge => nameof(AreasZoneTooLarge);
}
