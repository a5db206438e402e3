/*
 * Holds the outcome of organizing streets: one record per crossing decision, plus an overall
 * result with the area before and after, the counts, the notes and a changed flag. Summary turns
 * the counts into singular or plural phrases. It then adds whether the area was kept, and a note
 * when nothing changed.
 */
using System.Text.Json;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Reurb;

public sealed record ReurbCrossingDecision(string Owner, string Other, string Reason, double Area,
    Vector3d At, bool Manual, bool Own, ulong Handle)
{
    public string Title => ReurbStreets.CrossingTitle(Owner, Other);
}

public sealed record ReurbOrganizeResult(double Before, double After, int Vias, int Segments, int NewSegments,
    IReadOnlyList<ReurbCrossingDecision> Crossings, IReadOnlyList<string> Notes, bool Changed)
{
    /// <summary>
    /// The area counts as kept when Before and After differ by at most 0.01. For example, 1000.000
    /// against 1000.008 is kept, while 1000.020 is not.
    /// </summary>
    public bool AreaKept => Math.Abs(Before - After) <= 0.01;

    /// <summary>Resumo do resultado.</summary>
    public string Summary()
    {
        // With no vias, the whole summary is replaced by the empty-result text.
        if (Vias == 0) return ReurbUi.oEmpty;
        string crossings = Crossings.Count switch
        {
            0 => ReurbUi.oNoCrossing,
            1 => ReurbUi.oOneCrossing,
            _ => ReurbText.Number(Crossings.Count) + ReurbUi.oNCrossings,
        };
        string segments = Segments == 1
            ? ReurbUi.oOneSegment
            : ReurbText.Number(Segments) + ReurbUi.oNSegments;
        string vias = Vias == 1
            ? ReurbUi.oOneVia
            : ReurbText.Number(Vias) + ReurbUi.oNVias;
        string bloco = ReurbUi.oBlock(vias, segments, crossings, JalteTia.Editor.Lots.LotGeometry.SquareMeters(After));
        // When the area changed, the message quotes the Before area formatted as square meters.
        string area = AreaKept ? ReurbUi.oAreaKept : ReurbUi.oAreaCleared + JalteTia.Editor.Lots.LotGeometry.SquareMeters(Before) + ReurbUi.oAreaClearedLose;
        // The nothing-new note is appended only when Changed is false.
        return bloco + area + (Changed ? "" : ReurbUi.oNothingNew);
    }
}
