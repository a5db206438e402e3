/*
 * Declares a private immutable record pairing a table spec and part with counts and dimensions.
 */
namespace JalteTia.Assistant.Engineering;

public static partial class GeoSheet
{
    private sealed record PartPlacement(TableSpec Need, GeoAnalyticTable.Part Part, int Parts, int Rows, double Width, double Height, double Title);
}
