/*
 * Shared helpers for Reurb editor commands: two interactive pickers and a reporter for
 * street-organize results. PickAreaAsync and PickPolylineAsync first check the pick-first
 * selection, then repeat a point prompt until the user hits or clicks inside a matching polyline,
 * or cancels. On cancel or empty input they return null. The private predicates IsWritableArea and
 * IsCrossingPolyline filter both the pick-first selection and prompt hits. ReportOrganizeResult
 * writes a result summary, its crossing decisions, notes and street suggestions to the session's
 * command line.
 */
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace AreaTracing;

internal static class ReurbCommandSupport
{
    /// <summary>
    /// True only when the area app data parses with Kind equal to street and Crossing not true; a
    /// null parse result fails the Kind check.
    /// </summary>
    static bool IsWritableArea(Entity entity) =>
        entity is Polyline p &&
        ReurbJson.Parse<ReurbAreaData>(p.GetAppData(ReurbApps.Area))?.Kind == ReurbKinds.Street && ReurbJson.Parse<ReurbAreaData>(p.GetAppData(ReurbApps.Area))?.Crossing != true;

    /// <summary>
    /// Only the presence of crossing app data counts here, whatever that data contains.
    /// </summary>
    static bool IsCrossingPolyline(Entity entity) =>
        entity is Polyline p && p.GetAppData(ReurbApps.Crossing) is not null;

    public static async Task<ReurbArea?> PickAreaAsync(EditorSession session, string message)
    {
        Document? document = session.Document;
        Entity? first = session.Ui.TakePickFirstSelection().FirstOrDefault(IsWritableArea);

        // A pick-first polyline is matched to a stored area by handle, and the result is returned
        // without prompting, even when no stored area matches and it is null.
        if (first is Polyline selected) return ReurbStore.Areas(document).FirstOrDefault(a => a.Polyline.Handle == selected.Handle);

        while (true)
        {
            PromptResult result = await session.GetPointAsync(new PointPrompt
            {
                Message = message,
                AllowNone = true,
                Pick = PickFilters.Regions("street", IsWritableArea, _ => ReurbStrings.SelectRuaCalcada)
            });

            if (result.IsCancel || result.Status == PromptStatus.None) return null;

            // Candidates use the stored IsStreet and IsCrossing flags, mirroring IsWritableArea.
            List<ReurbArea> writable = ReurbStore.Areas(document).Where(a => a.IsStreet && !a.IsCrossing).ToList();

            Entity? entity = result.Hit?.Entity;

            if (entity is Polyline p)
            {
                ReurbArea? area = writable.FirstOrDefault(a => a.Polyline.Handle == p.Handle);
                if (area is not null) return area;
            }

            // Used only when the click did not hit a matching polyline; each area becomes an
            // outline with tolerance 0.01, and null outlines are skipped below.
            List<(ReurbArea Area, LotOutline Outline)> outlines = writable.Select(a => (a, LotOutline.FromPolyline(a.Polyline, 0.01))).ToList();

            // If the point lies inside several outlines, the smallest wins; for outlines of 500
            // and 80 the 80 area is returned, so a nested area beats the one enclosing it.
            ReurbArea? inside = outlines.Where(x => x.Outline is not null && x.Outline.Contains(result.Point)).OrderBy(x => x.Outline!.Area).Select(x => x.Area).FirstOrDefault();

            if (inside is not null) return inside;

            // Nothing matched, so the user is told and the prompt repeats.
            session.Ui.WriteLine(ReurbStrings.AreaNao);
        }
    }

    public static async Task<Polyline?> PickPolylineAsync(EditorSession session, string message)
    {
        Document document = session.Document;
        Entity? first = session.Ui.TakePickFirstSelection().FirstOrDefault(IsCrossingPolyline);

        if (first is Polyline polyline) return polyline;

        // With no stored crossings, the user is told and null is returned before any prompt.
        if (ReurbStore.Crossings(document).Count == 0)
        {
            session.Ui.WriteLine(ReurbStrings.EstruturaNote);
            return null;
        }

        while (true)
        {
            PromptResult result = await session.GetPointAsync(new PointPrompt
            {
                Message = message,
                AllowNone = true,
                Pick = PickFilters.Regions(ReurbStrings.Estrutura, IsCrossingPolyline, _ => ReurbStrings.SelectRuaOuArea)
            });

            if (result.IsCancel || result.Status == PromptStatus.None) return null;

            // A direct hit on a crossing polyline wins; otherwise CrossingAt resolves the clicked
            // point.
            if (result.Hit?.Entity is Polyline p && IsCrossingPolyline(p)) return p;

            (Polyline Hit, ReurbCrossingData Crossing)? found = ReurbStreetOrganizer.CrossingAt(document, result.Point);
            
            if (found is not null) return found.Value.Hit;
            
            session.Ui.WriteLine(ReurbStrings.EstruturaNao);
        }
    }

    public static void ReportOrganizeResult(EditorSession session, ReurbOrganizeResult result)
    {
        session.Ui.WriteLine(result.Summary());

        // At most 30 decisions are listed; the others add owner and reason, while own ones show
        // only title and area. With 42 crossings, 30 lines are followed by a note counting 12
        // more.
        foreach (ReurbCrossingDecision decision in result.Crossings.Take(30))
        {
            session.Ui.WriteLine(!decision.Own
                ? $"- {decision.Title}: {ReurbStreetKinds.WithArticle(decision.Owner)}, {decision.Reason}, {LotGeometry.SquareMeters(decision.Area)}."
                : $"- {decision.Title}: {LotGeometry.SquareMeters(decision.Area)}.");
        }

        if (result.Crossings.Count > 30)
            session.Ui.WriteLine(ReurbStrings.CruzamentosMais + ReurbText.Number(result.Crossings.Count - 30) + ".");

        foreach (string note in result.Notes) 
            session.Ui.WriteLine("- " + note);

        // Up to 10 suggestions, computed from the current document rather than from result.
        foreach (ReurbStreetSuggestion suggestion in ReurbStreets.Suggestions(ReurbContext.Of(session.Document)).Take(10))
            session.Ui.WriteLine("- " + suggestion.Text);
    }
}
