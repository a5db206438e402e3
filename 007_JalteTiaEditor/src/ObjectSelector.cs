/*
 * Runs the editor's interactive object selection. A prompt loop reads points or typed text and
 * hands selection keywords to window, crossing, box, fence, polygon, group, last, all and previous
 * picks. Every settled pick goes through ReportSelection, which updates an ordered list and a
 * reference-identity set and pushes one step onto an undo stack that the Undo keyword unwinds.
 * Window and polygon picks record their shapes in a regions list that is returned with the
 * outcome. A separate single-entity path re-prompts until an accepted entity is hit, Enter is
 * given or input ends, and SelectAsync clears highlighting however the loop exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Drafting;
using JalteTia.Editor.Input;
using JalteTia.Rendering;

namespace JalteTia.Editor;

public static partial class ObjectSelector
{
    public const string SelectPrompt = "Selecionar objetos:";
    public const string RemovePrompt = "Remover objetos:";
    public const string InvalidSelection = "*Seleção inválida*";
    public const string ExpectsHelp = "Espera um ponto ou Janela/Último/Intersecção/CAIXA/TUDO/Cerca/PSeleção/PIntersecção/Grupo/Adicionar/Remover/Múltiplo/ANterior/Desfazer/AUto/ÚNico/SUbobjeto/Objeto";
    public const string FenceFirst = "Especificar primeiro ponto da cerca ou selecionar/arrastar cursor:";
    public const string FenceNext = "Especificar próximo ponto de cerca ou [Desfazer]:";
    public const string PolygonFirst = "Primeiro ponto do polígono ou selecionar/arrastar cursor:";
    public const string PolygonNext = "Especificar extremidade da linha ou [Desfazer]:";
    public const string GroupName = "Insira o nome do grupo:";
    public const string GroupNotFound = "Nenhum grupo encontrado.";
    public const string GroupNotSelectable = "Esse grupo não é selecionável.";

    // a corner drag no longer than this many pick tolerances counts as a pick
    private const double DragPickFactor = 5.0;

    /// <summary>
    /// The keyword that Match returns is compared, string by string, against the LocalizedStrings
    /// word constants in SelectCoreAsync. A word that matches none of those branches gets the
    /// not-supported message.
    /// </summary>
    private static readonly KeywordList SelectionKeywords = KeywordList.Parse(LocalizedStrings.SelectionKeywordsLocal, LocalizedStrings.SelectionKeywordsGlobal);

    /// <summary>
    /// Gives the polyline point prompts their single Undo keyword. GetPolylinePointsAsync tests
    /// answers against LocalizedStrings.UndoWord.
    /// </summary>
    private static readonly KeywordList UndoKeywords = KeywordList.Parse(LocalizedStrings.UndoKeywordsLocal, LocalizedStrings.UndoWord);

    /// <summary>
    /// Uses default options and returns only the entity list. That list is null when the selection
    /// is cancelled or answered with a caller keyword, and it is the selected list when answered
    /// with Enter.
    /// </summary>
    public static async Task<List<Entity>> SelectAsync(EditorSession session)
        => (await SelectAsync(session, new SelectionOptions())).Entities;

    /// <summary>
    /// Asks for a single entity. Returns the entity plus where the pick
    /// landed, or null when cancelled or answered with Enter.
    /// </summary>
    public static async Task<(Entity Entity, Vector3d At)?> PickOneAsync(EditorSession session, PickFilter filter, string prompt = "Selecionar objeto:", bool allowLast = false)
    {
        // The Enter case of ReadPickAsync comes back with a null entity, so the check below turns
        // it into null, just like a cancel.
        var result = await ReadPickAsync(session, prompt, allowLast, filter);
        return result is { Entity: not null } ? result : null;
    }

    /// <summary>
    /// Pick or Enter a single entity: Enter gives a null entity at the
    /// origin, cancelling gives null.
    /// </summary>
    public static Task<(Entity Entity, Vector3d At)?> PickOrEnterAsync(EditorSession session, PickFilter filter, string prompt)
        => ReadPickAsync(session, prompt, false, filter);

    private static async Task<(Entity Entity, Vector3d At)?> ReadPickAsync(EditorSession session, string prompt, bool allowLast, PickFilter filter)
    {
        // This keyword list is only consulted when allowLast is set. It is rebuilt on every call.
        KeywordList lastKeyword = KeywordList.Parse(LocalizedStrings.LastWordLocal, LocalizedStrings.LastWord);

        // Each pass prompts once. The loop returns on an accepted hit, Enter, Last or a cancel,
        // and it re-prompts on a miss, an osnap override or unparseable text.
        while (true)
        {
            var request = new InputRequest
            {
                Prompt = prompt,
                Kind = InputKind.Selection,
                Pick = filter,
            };

            Vector3d at;
            switch (await session.Ui.GetInputAsync(request))
            {
                // A point whose hover hit is accepted by the filter returns at once. A point whose
                // hit is rejected, or that has no hit, falls to the next case and is retried
                // through PickAt below.
                case PointInput { Hit.Entity: {} picked } point when filter.Accept(picked):
                    return (picked, point.Point);

                case PointInput miss:
                    at = miss.Point;
                    break;

                // Blank text means Enter. It returns a null entity at Vector3d.Zero rather than
                // null, so callers can tell it apart from a cancel.
                case TextInput { Text: var text } when text.Trim().Length == 0:
                    return (null, Vector3d.Zero);

                case TextInput typedAnswer when allowLast && lastKeyword.Match(typedAnswer.Text.Trim()) is not null:
                    {
                        // Scans the current space from its end for the newest entity that is both
                        // selectable and accepted by the filter. When none exists, the prompt is
                        // shown again without a message. The returned location is Zero because no
                        // point was picked.
                        if (session.Document.CurrentSpace.Entities.LastOrDefault(e => EditorSession.IsSelectable(e) && filter.Accept(e)) is not { } last)
                        {
                            continue;
                        }

                        return (last, Vector3d.Zero);
                    }

                // An osnap override typed at this prompt is consumed and the prompt repeats.
                // Nothing here stores it.
                case TextInput typedOsnap when EditorSession.TryParseOsnapOverride(typedOsnap.Text.Trim(), out _):
                    continue;

                // Typed coordinates are parsed relative to session.LastPoint and the session's
                // angle settings. The parsed point is then hit-tested like a clicked one.
                case TextInput typedPoint when InputParser.TryParsePoint(typedPoint.Text.Trim(), session.LastPoint, session.Angles, out var p):
                    at = p;
                    break;

                case TextInput:
                    session.WriteLine(LocalizedStrings.InvalidSelection);
                    continue;

                // Any input that is neither a point nor text, such as a cancel, ends the pick with
                // null.
                default:
                    return null;
            }

            // Hit-tests at the clicked or typed point using the caller's filter.
            if (session.PickAt(filter, at) is { Entity: {} hit })
            {
                return (hit, at);
            }

            // When the filter is narrower than Any and an unfiltered pick at the same point
            // returns a result, the point is taken to be on an entity the filter rejects. The
            // filter's own rejection text is shown in that case, and a miss on empty space
            // re-prompts silently.
            if (filter != PickFilters.Any && session.PickAt(PickFilters.Any, at) is not null)
            {
                session.WriteLine(filter.RejectedMessage);
            }
        }
    }

    /// <summary>
    /// Asks for a group name and returns its members that are still in the
    /// current space and selectable; null when cancelled.
    /// </summary>
    private static async Task<List<Entity>> NameGroupsAsync(EditorSession session)
    {
        // The second argument is passed as false. A cancel returns null so the caller ends the
        // whole selection.
        var result = await session.GetStringAsync(LocalizedStrings.GroupName, false);
        if (result.IsCancel)
        {
            return null;
        }

        // Only named groups are searched, using a case-insensitive ordinal comparison, and the
        // first match wins. The empty lists returned here tell SelectCoreAsync to re-prompt
        // without recording an undo step.
        if (session.Document.Groups.FirstOrDefault(g => !g.IsAnonymous && string.Equals(g.Name, result.Text, StringComparison.OrdinalIgnoreCase)) is not { } group)
        {
            session.WriteLine(LocalizedStrings.GroupNotFound);
            return [];
        }

        if (!group.IsSelectable)
        {
            session.WriteLine(LocalizedStrings.GroupNotSelectable);
            return [];
        }

        // only members still present in the current space
        HashSet<Entity> current = new(session.Document.CurrentSpace.Entities, ReferenceEqualityComparer.Instance);
        // The set compares by reference, so membership means the same object instance is still in
        // the current space. Members are kept in the group's own order.
        return [.. group.Entities.Where(e => current.Contains(e) && EditorSession.IsSelectable(e))];
    }

    /// <summary>
    /// Fence selection: the entities crossed by an open polyline of at
    /// least two points; null when cancelled.
    /// </summary>
    private static async Task<List<Entity>> PickFenceAsync(EditorSession session)
    {
        // The fence prompt uses an open preview, so no closing edge is drawn back to the first
        // point.
        List<Vector3d> vertices = await GetPolylinePointsAsync(session, LocalizedStrings.FenceFirst, LocalizedStrings.FenceNext, closedPreview: false);
        if (vertices is null)
        {
            return null;
        }

        DisplayList scene = session.DisplayList;
        // Enter at the first point gives an empty list, and a single point gives one vertex, so
        // both of those cases select nothing. Unlike window and polygon picks, a fence adds
        // nothing to regions.
        return scene is null || vertices.Count < 2
            ? []
            : HitTester.SelectFence(scene, vertices);
    }

    /// <summary>
    /// The region is recorded before the scene check, so it is kept even when there is no display
    /// list to test. The view twist is passed so the rectangle is aligned with the screen rather
    /// than the world axes.
    /// </summary>
    private static List<Entity> PickRectangle(EditorSession session, Vector3d corner, Vector3d opposite, bool crossing, List<SelectionRegion> regions)
    {
        double twistAngle = session.Ui.ViewTwist;
        regions.Add(SelectionRegion.FromRectangle(corner, opposite, crossing, twistAngle));
        DisplayList scene = session.DisplayList;

        return scene is null
            ? []
            : SelectionRegion.SelectScreenRectangle(scene, corner, opposite, crossing, twistAngle);
    }

    /// <summary>
    /// Window, Crossing or Box: two corners, the keyword fixing the mode
    /// (Box takes it from the drag direction); null when cancelled.
    /// </summary>
    private static async Task<List<Entity>> PickWindowAsync(EditorSession session, string word, List<SelectionRegion> regions)
    {
        PromptResult first = await session.GetPointAsync(new PointPrompt { Message = LocalizedStrings.FirstCorner });
        if (!first.IsOk)
        {
            return null;
        }

        // The area only tells the corner prompt how to show the drag. Window and Crossing are
        // fixed, and Box gets Auto.
        SelectionArea area = word == LocalizedStrings.CrossingWord
            ? SelectionArea.Crossing
            : word == LocalizedStrings.WindowWord ? SelectionArea.Window : SelectionArea.Auto;

        if (await session.GetCornerAsync(LocalizedStrings.OppositeCorner, first.Point, area) is not { } opposite)
        {
            return null;
        }

        // Crossing is forced by the crossing keyword and window by the window keyword. A Box takes
        // crossing when the second corner lies to the left of the first on the twisted screen, so
        // dragging right to left yields a crossing box.
        bool crossing = word == LocalizedStrings.CrossingWord
            ? true
            : word == LocalizedStrings.WindowWord ? false : SelectionRegion.LeftOnScreen(first.Point, opposite, session.Ui.ViewTwist);

        return PickRectangle(session, first.Point, opposite, crossing, regions);
    }

    /// <summary>
    /// Window or crossing polygon of at least three points; null when
    /// cancelled.
    /// </summary>
    private static async Task<List<Entity>> PickPolygonAsync(EditorSession session, bool crossing, List<SelectionRegion> regions)
    {
        // The closed preview draws the edge back to the first point, which shows the polygon as it
        // will be tested.
        List<Vector3d> vertices = await GetPolylinePointsAsync(session, LocalizedStrings.PolygonFirst, LocalizedStrings.PolygonNext, closedPreview: true);
        if (vertices is null)
        {
            return null;
        }

        // With fewer than three vertices there is no area to test, so nothing is selected and no
        // region is recorded. The empty list still becomes an undo step in the caller.
        if (vertices.Count < 3)
        {
            return [];
        }

        regions.Add(new SelectionRegion(vertices, crossing));
        DisplayList scene = session.DisplayList;

        return scene is null
            ? []
            : HitTester.SelectPolygon(scene, vertices, crossing);
    }

    /// <summary>
    /// Collects polyline points with a rubber-band preview and Undo for the
    /// last point. Null when cancelled; Enter ends the list.
    /// </summary>
    public static async Task<List<Vector3d>> GetPolylinePointsAsync(EditorSession session, string first, string next, bool closedPreview)
    {
        // A first prompt that is not OK returns null only on a cancel. Any other status, such as
        // Enter, returns an empty list, which fence and polygon picks treat as selecting nothing.
        PromptResult begin = await session.GetPointAsync(new PointPrompt { Message = first });
        if (!begin.IsOk)
        {
            return begin.Status == PromptStatus.Cancel ? null : [];
        }

        List<Vector3d> points = [begin.Point];
        while (true)
        {
            // The preview lambda captures the live points list, so the rubber band follows points
            // added or undone in earlier passes. BasePoint anchors the band at the newest vertex.
            var rubberBand = await session.GetPointAsync(new PointPrompt
            {
                Message = next,
                Keywords = UndoKeywords,
                AllowNone = true,
                BasePoint = points[^1],
                Preview = to => PreviewPolyline(session, points, to, closedPreview),
            });
            if (rubberBand.IsCancel)
            {
                return null;
            }

            // Enter ends the list and returns at least the first point.
            if (rubberBand.Status == PromptStatus.None)
            {
                return points;
            }

            if (rubberBand.IsKeyword(LocalizedStrings.UndoWord))
            {
                // Undo never removes the first point. An Undo with one point left only repeats the
                // prompt.
                if (points.Count > 1)
                {
                    points.RemoveAt(points.Count - 1);
                }

                continue;
            }

            points.Add(rubberBand.Point);
        }
    }

    /// <summary>
    /// Builds a throwaway 2D polyline on the current layer from the placed points plus the cursor
    /// position. It is returned only as a preview and is not added to the document.
    /// </summary>
    private static IReadOnlyList<Entity> PreviewPolyline(EditorSession session, List<Vector3d> placed, Vector3d to, bool closed)
    {
        Polyline polyline = new(session.Document.CurrentLayer, PolylineKind.Polyline2D) { IsClosed = closed };
        foreach (Vector3d vertex in placed.Append(to))
        {
            // Z is dropped to zero so the preview lies flat, whatever elevation the picked points
            // carry.
            polyline.Vertices.Add(new PolylineVertex(new Vector3d(vertex.X, vertex.Y, 0), 0, 0, 0));
        }

        return [polyline];
    }

    /// <summary>
    /// When no picked entity is on a locked layer, the same list instance comes back and no message
    /// is written. Otherwise one message reports the count and a new filtered list is returned.
    /// </summary>
    private static List<Entity> LockedFiltered(EditorSession session, List<Entity> picked)
    {
        var locked = picked.Count(static e => e.Layer.IsLocked);
        if (locked == 0)
        {
            return picked;
        }

        session.WriteLine(LockedMessage(locked));
        return picked.Where(static e => !e.Layer.IsLocked).ToList();
    }

    public static string LockedMessage(int count)
        => count == 1 ? LocalizedStrings.Removed1OnLockedLayer : $"{count}{LocalizedStrings.RemovedNOnLockedLayers}";

    /// <summary>
    /// This method is the only place in this class that adds to or removes from selected and seen
    /// during a pick. It always pushes one history step, even an empty one, so each settled pick
    /// costs exactly one Undo. The returned summary becomes the echo on the next prompt.
    /// </summary>
    private static string ReportSelection(EditorSession session, List<Entity> picked, int other, bool reversed, List<Entity> selected, HashSet<Entity> seen, Stack<List<(Entity Entity, bool Added)>> history, bool report = true, bool lockedExcluded = false)
    {
        // The count taken before the changes decides whether the running total is shown in add
        // mode.
        bool alreadyHad = selected.Count > 0;
        List<(Entity Entity, bool Added)> step = [];
        // Locked entities are counted only when the caller asks for them to be excluded. The
        // caller never asks for this in remove mode.
        int lockedFound = lockedExcluded ? picked.Count(static e => e.Layer.IsLocked) : 0;
        string totalString;

        if (reversed)
        {
            var removed = 0;
            foreach (Entity entity in picked)
            {
                // The set decides membership, so entities that were not selected are skipped and
                // not counted. Removal from the list is a linear search, which keeps the order of
                // the remaining entities.
                if (!seen.Remove(entity))
                {
                    continue;
                }

                selected.Remove(entity);
                step.Add((entity, false));
                removed++;
            }

            // The found count includes entities from the other space. For example, 4 picked with 0
            // other, of which 2 were selected and 10 were selected in total, reads 4 found, 2
            // removed, 8 left.
            totalString = $"{picked.Count + other}{LocalizedStrings.TotalRemoving}{removed}{LocalizedStrings.RemovedFound}{selected.Count}";
        }
        else
        {
            int alreadySelected = 0;
            foreach (Entity entity in picked)
            {
                if (lockedExcluded && entity.Layer.IsLocked)
                {
                    continue;
                }

                // A successful add to the set means the entity is new, so it is appended to keep
                // pick order. A failed add means it was already in the selection.
                if (seen.Add(entity))
                {
                    selected.Add(entity);
                    step.Add((entity, true));
                }
                else
                {
                    alreadySelected++;
                }
            }

            // As an example, picking 4 entities when 2 were already selected, 1 of them among the
            // 4, gives "4 found", "1 already selected" and a total of 5. The total is shown
            // because the selection was not empty before.
            totalString = $"{picked.Count + other}{LocalizedStrings.Total}";

            if (alreadySelected > 0)
            {
                totalString += $"{LocalizedStrings.AlreadySelectedLead}{alreadySelected}{LocalizedStrings.AlreadySelected}";
            }

            if (alreadyHad || alreadySelected > 0)
            {
                totalString += $"{LocalizedStrings.Object}{selected.Count}";
            }
        }

        if (report)
        {
            session.WriteLine(totalString);
        }

        // Only the All keyword sets other, so only that path reports entities ignored in the other
        // space.
        if (other > 0)
        {
            session.WriteLine($"{other}{LocalizedStrings.OtherSpaceIgnored}");
        }

        if (lockedFound > 0)
        {
            session.WriteLine(LockedMessage(lockedFound));
        }

        // every settled pick is one step, so Undo pops back to the state before it
        history.Push(step);

        return totalString;
    }

    /// <summary>
    /// The finally block clears highlighting whether selection completes, is cancelled, returns a
    /// keyword or throws.
    /// </summary>
    public static async Task<SelectionOutcome> SelectAsync(EditorSession session, SelectionOptions options)
    {
        try
        {
            return await SelectCoreAsync(session, options);
        }
        finally
        {
            session.Ui.Highlight([]);
        }
    }

    private static async Task<SelectionOutcome> SelectCoreAsync(EditorSession session, SelectionOptions options)
    {
        List<SelectionRegion> regions = [];

        // An existing pick-first selection skips prompting entirely. It keeps only entities still
        // present in the current space, compared by reference, and drops locked ones unless the
        // options allow them.
        if (options.UsePickFirst && session.Ui.TakePickFirstSelection() is { Count: > 0 } implied)
        {
            HashSet<Entity> liveSet = new(session.Document.CurrentSpace.Entities, ReferenceEqualityComparer.Instance);
            List<Entity> live = [.. implied.Where(liveSet.Contains)];

            if (!options.AllowLockedLayers)
            {
                live = LockedFiltered(session, live);
            }

            session.PreviousSelection = live;
            return new SelectionOutcome(live, null, regions);
        }

        // selected keeps pick order for the result, while seen gives reference-identity lookups.
        // ReportSelection and Undo keep the two in step, and history holds one list of added or
        // removed entities per settled pick.
        List<Entity> selected = [];
        HashSet<Entity> seen = new(ReferenceEqualityComparer.Instance);
        Stack<List<(Entity Entity, bool Added)>> history = new();
        bool reversed = false;
        string echo = null;

        while (true)
        {
            // Remove mode always shows the remove prompt. After the first recorded step,
            // NextPrompt is used when it is set, falling back to the main prompt.
            string basePrompt = reversed
                ? LocalizedStrings.RemoveObjectsPrompt
                : history.Count > 0 ? options.NextPrompt ?? options.Prompt : options.Prompt;

            InputRequest request = new()
            {
                Prompt = echo is null ? basePrompt : basePrompt + ": " + echo,
                Kind = InputKind.Selection,
                Keywords = SelectionKeywords,
                Pick = options.Pick ?? PickFilters.Any,
            };

            UserInput answer = await session.Ui.GetInputAsync(request);
            echo = null;
            List<Entity> picked = null;
            var other = 0;

            switch (answer)
            {
                case PointInput { Hit.Entity: { } hit } when (options.Pick ?? PickFilters.Any).Accept(hit):
                    picked = [hit];
                    break;

                // A point without an accepted hit may start a drag. PickAtAsync either picks near
                // the point or builds a window or crossing to the opposite corner.
                case PointInput { Point: var at }:
                    picked = await PickAtAsync(session, at, regions, options.Pick ?? PickFilters.Any);
                    break;

                case TextInput { Text: var text }:
                    {
                        string typed = text.Trim();
                        if (typed.Length == 0)
                        {
                            // Enter ends selection with the accumulated list, which may be empty.
                            // A copy is stored as the previous selection, so later changes to the
                            // returned list do not touch it.
                            session.PreviousSelection = [.. selected];
                            return new SelectionOutcome(selected, null, regions);
                        }

                        if (EditorSession.TryParseOsnapOverride(typed, out _))
                        {
                            continue;
                        }

                        // Caller keywords are checked before the built-in selection keywords, so a
                        // caller word wins over a built-in word of the same spelling. A match ends
                        // selection and returns the keyword with no entities.
                        if (options.Keywords.Match(typed) is { } keyword)
                        {
                            return new SelectionOutcome(null, keyword, regions);
                        }

                        string word = SelectionKeywords.Match(typed);
                        if (word is null)
                        {
                            if (!InputParser.TryParsePoint(typed, session.LastPoint, session.Angles, out var point))
                            {
                                session.WriteLine(LocalizedStrings.InvalidSelection);
                                session.WriteLine(LocalizedStrings.ExpectsHelp);
                                continue;
                            }

                            // Typed coordinates go through the same pick-or-drag path as a click.
                            picked = await PickAtAsync(session, point, regions, options.Pick ?? PickFilters.Any);
                        }
                        else if (word == LocalizedStrings.WindowWord || word == LocalizedStrings.CrossingWord || word == LocalizedStrings.BoxWord)
                        {
                            picked = await PickWindowAsync(session, word, regions);
                        }
                        else if (word == LocalizedStrings.FenceWord)
                        {
                            picked = await PickFenceAsync(session);
                        }
                        else if (word == LocalizedStrings.CrossingPolygonWord || word == LocalizedStrings.WindowPolygonWord)
                        {
                            picked = await PickPolygonAsync(session, word == LocalizedStrings.CrossingPolygonWord, regions);
                        }
                        else if (word == LocalizedStrings.GroupWord)
                        {
                            picked = await NameGroupsAsync(session);
                            // An empty group result repeats the prompt without adding an undo
                            // step. A cancelled group prompt leaves picked null, which ends the
                            // whole selection below.
                            if (picked is { Count: 0 })
                            {
                                continue;
                            }
                        }
                        else if (word == LocalizedStrings.LastWord)
                        {
                            // This takes the newest selectable entity in the current space without
                            // applying options.Pick.
                            picked = session.Document.CurrentSpace.Entities.LastOrDefault(EditorSession.IsSelectable) is { } last
                                ? [last]
                                : [];
                        }
                        else if (word == LocalizedStrings.AllWord)
                        {
                            // All takes every entity in the current space whose layer is not
                            // frozen. The count of entities in the other space is only reported,
                            // never added.
                            picked = session.Document.CurrentSpace.Entities.Where(static e => !e.Layer.IsFrozen).ToList();
                            other = session.Document.OtherSpaceEntityCount;
                        }
                        else if (word == LocalizedStrings.PreviousWord)
                        {
                            HashSet<Entity> live = new(session.Document.CurrentSpace.Entities, ReferenceEqualityComparer.Instance);
                            // The previous selection is narrowed to entities still present in the
                            // current space, compared by reference.
                            picked = session.PreviousSelection.Where(live.Contains).ToList();
                        }
                        else if (word == LocalizedStrings.AddWord)
                        {
                            reversed = false;
                            continue;
                        }
                        else if (word == LocalizedStrings.RemoveWord)
                        {
                            reversed = true;
                            continue;
                        }
                        else if (word == LocalizedStrings.UndoWord)
                        {
                            // Popping a step reverses it. Entities that step added leave both
                            // collections, and entities it removed are added back to the end of
                            // the list, so their original position is not restored. An empty
                            // history only refreshes the highlight.
                            if (history.Count > 0)
                            {
                                foreach ((Entity entity, bool added) in history.Pop())
                                {
                                    if (added)
                                    {
                                        seen.Remove(entity);
                                        selected.Remove(entity);
                                    }
                                    else if (seen.Add(entity))
                                    {
                                        selected.Add(entity);
                                    }
                                }
                            }

                            session.Ui.Highlight(selected);
                            continue;
                        }
                        else
                        {
                            session.WriteLine(LocalizedStrings.KeywordNotSupported);
                            continue;
                        }

                        break;
                    }

                default:
                    return new SelectionOutcome(null, null, regions);
            }

            // A cancel inside any sub-pick (window, fence, polygon, group or drag) leaves picked
            // null. That ends the whole selection with no entities, discarding what was gathered
            // so far.
            if (picked is null)
            {
                return new SelectionOutcome(null, null, regions);
            }

            // The pick is expanded according to the session's pick style setting before counting
            // and recording.
            picked = PickStyle.Expand(session.Document, picked, session.Defaults.PickStyle);

            // reverse (Remove) keeps locked entities so it can still find
            // what an earlier pass put in
            int lockedCount = reversed || options.AllowLockedLayers ? 0 : picked.Count(static e => e.Layer.IsLocked);
            // The first forward pick, when it has nothing from the other space and nothing locked
            // and the options ask for it, writes no summary line. Instead its summary rides on the
            // next prompt, for example NextPrompt followed by ": " and the summary.
            bool libreOffice = options.FirstFoundOnNextPrompt && history.Count == 0 && !reversed && other == 0 && lockedCount == 0;
            echo = ReportSelection(session, picked, other, reversed, selected, seen, history, report: !libreOffice, lockedExcluded: lockedCount > 0);

            if (!libreOffice)
            {
                echo = null;
            }

            // The highlight is refreshed after every step to show the whole current selection.
            session.Ui.Highlight(selected);
        }
    }

    /// <summary>
    /// Pick at a point, or else a window/crossing from it to an opposite
    /// corner; null when cancelled.
    /// </summary>
    private static async Task<List<Entity>> PickAtAsync(EditorSession session, Vector3d corner, List<SelectionRegion> regions, PickFilter filter)
    {
        // A direct hit at the first point is taken as a single pick, with no corner prompt.
        if (session.PickAt(filter, corner) is { Entity: {} picked })
        {
            return [picked];
        }

        // Auto lets the corner prompt show window or crossing by drag direction. A cancel here
        // ends the pick with null.
        if (await session.GetCornerAsync(LocalizedStrings.OppositeCorner, corner, SelectionArea.Auto) is not { } opposite)
        {
            return null;
        }

        // A drag no longer than five pick tolerances counts as a click at its end point when
        // something is there. With a tolerance of 3, for example, any drag up to 15 units picks
        // the entity under the release point instead of building a window.
        if (Vector3d.Distance(corner, opposite) <= session.Ui.PickTolerance * DragPickFactor
            && session.PickAt(filter, opposite) is { Entity: {} near })
        {
            return [near];
        }

        // a toward-left drag on screen is a crossing window
        return PickRectangle(session, corner, opposite, SelectionRegion.LeftOnScreen(corner, opposite, session.Ui.ViewTwist), regions);
    }
}
