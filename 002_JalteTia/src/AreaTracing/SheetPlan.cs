/*
 * Immutable records for sheet planning: SheetOptions holds the inputs, and SheetPlan holds the
 * result, with one SheetInfo per sheet plus lot totals and warnings.
 */
using JalteTia.Core.Entities;

namespace AreaTracing;

/// <summary>
/// Every parameter has a default, so new SheetOptions() means A1 paper with no scales, no Gleba and
/// SingleSheet false.
/// </summary>
internal sealed record SheetOptions(string Paper = "A1", int? GeneralScale = null, int? DetailScale = null,
    Entity? Gleba = null, bool SingleSheet = false);

internal sealed record SheetInfo(string Layout, string Kind, int Scale, IReadOnlyList<string> Quadras, int Lots,
    string Note);

internal sealed record SheetPlan(string Paper, int GeneralScale, int DetailScale, IReadOnlyList<SheetInfo> Sheets,
    int LotsTotal, int LotsInDetail, double MinTextMm, IReadOnlyList<string> Warnings);
