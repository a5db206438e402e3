/*
 * Pairs an insert entity with its sheet page and its placement data.
 */
using JalteTia.Core.Entities;

namespace JalteTia.Assistant.Engineering
{
    public sealed record GeoPlacedBlock(Insert Insert, GeoSheetPage Page, GeoPlacedData Data);

}
