/*
 * This is a positional record, so two instances compare equal when all eight fields match.
 */
namespace JalteTia.Assistant.Engineering
{
    public sealed record GeoPlacedData(GeoBlockKind Kind, string Signature, double Width, double Height, double Factor, bool Section, bool Fixed, string Part);
}
