using System.Diagnostics;
using NetTopologySuite.Algorithm;
using NetTopologySuite.Geometries;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.Assistant;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.App;

/// <summary>Mutable state of one division dialog — the plan, the picked solution, the handles
/// and the busy flag. Serialises the re-plans.</summary>
internal sealed class DivisionSession(Document document, GeoGleba matrix, System.Text.Json.Nodes.JsonObject requestParams, DivisionRecord? redo)
{
    private CancellationTokenSource? _work;
    private int _generation;
    private (DivisionPlan? Plan, int Selected) _adjusterKey;

    /// <summary>The document whose entities the replan owns and reads.</summary>
    public Document Document => document;

    /// <summary>The open gleba the plan closes its cuts over.</summary>
    public GeoGleba Matrix => matrix;

    /// <summary>The request as typed; handle edits write back into it.</summary>
    public System.Text.Json.Nodes.JsonObject Params => requestParams;

    /// <summary>The record being redone, or null when the division is new.</summary>
    public DivisionRecord? Redo => redo;

    /// <summary>What the record owns — the pieces the correlation must ignore. Null when new.</summary>
    public HashSet<string>? Ignore { get; } = redo is null ? null : GeoDivision.Owned(document, redo);

    /// <summary>Snapshot of the document's polylines, taken when the session opens.</summary>
    public Dictionary<string, Vector3d> Known { get; } = GeoDivision.Snapshot(document);

    /// <summary>The setup once the request resolved. Null until the first plan's setup succeeds.</summary>
    public DivisionSetup? Setup { get; private set; }

    /// <summary>The last plan, null until the first one completes.</summary>
    public DivisionPlan? Plan { get; private set; }

    /// <summary>The index of the picked solution in the plan.</summary>
    public int Selected { get; set; }

    /// <summary>True while a background replan is running.</summary>
    public bool Busy { get; private set; }

    /// <summary>The last replan's error, or null.</summary>
    public string? Error { get; private set; }

    /// <summary>True while the preview shows the gleba before the cuts.</summary>
    public bool Before { get; set; }

    /// <summary>The milliseconds the winning replan took.</summary>
    public long ElapsedMs { get; private set; }

    /// <summary>The solution being drawn — the selected one of the plan.</summary>
    public DivisionSolution? Solution => Plan?.Solutions.ElementAtOrDefault(Selected);

    /// <summary>The handles the next drag and click-snap run over — rebuilt by each preview.</summary>
    public List<(DivisionHandleKind Kind, int Index, int Part, Vector3d Point)> Handles { get; } = new();

    /// <summary>The polyline the dialog divides as a plain outline; when set, the request is
    /// read as plain.</summary>
    public Polyline? PlainSource { get; init; }

    /// <summary>True when the dialog opens only to adjust.</summary>
    public bool AdjustOnly { get; init; }

    /// <summary>The request's recorded edits — the preview's labels and seals read them.</summary>
    public DivisionAdjustment? Adjust { get; set; }

    /// <summary>True while the preview hides the parcel labels.</summary>
    public bool HideLabels { get; set; }

    /// <summary>The adjuster handles the last preview drew, in screen order.</summary>
    public List<AdjustHandle> AdjustHandles { get; } = [];

    /// <summary>The handle under the pointer until the next preview refreshes its state.</summary>
    public AdjustHandle? Dragging { get; set; }

    /// <summary>The adjuster of the shown solution — built once per plan and selection, null
    /// when the solution can't be adjusted.</summary>
    public CutAdjuster? PreviewAdjuster { get; private set; }

    /// <summary>The first parcel's fixed points, empty until the setup resolved.</summary>
    public IReadOnlyList<Vector3d> MarkedPoints => Setup?.Request.Parcels.FirstOrDefault()?.FixedPoints ?? [];

    /// <summary>The boundary sides picked in the dialog, drawn by the preview.</summary>
    public List<(Vector3d First, Vector3d Second)> PickedSides { get; } = [];

    /// <summary>The preview while an adjustment is open: the adjuster's parts, lines and handles.</summary>
    /// <param name="dry">True to place each part's label at its centroid instead of its pole.</param>
    public DivisionPreview Dry(bool dry)
    {
        // Dry is only called with Adjust set. Preview takes this path whenever Adjust is not null.
        var adjuster = Adjust!.Adjuster;
        var names = Adjust.Names;
        AdjustHandles.Clear();
        var parcels = adjuster.Parts
            .Select((part, index) => new DivisionPreviewParcel([part],
                DivisionPanel.ParcelAci(index),
                (names.ElementAtOrDefault(index) ?? string.Empty) + " · " + GeoDivision.FormatHa(adjuster.Areas.ElementAtOrDefault(index)),
                dry ? Centroid(part) : Pole(part))).ToList();
        var handles = new List<DivisionPreviewHandle>();
        foreach (var handle in adjuster.Handles())
        {
            AdjustHandles.Add(handle);
            // Entry and exit handles are labelled by line, and the rest as vertices. Both
            // numbers are shown 1-based.
            var label = handle.Role == AdjustRole.Entry ? "Inicio · d" + (handle.Line + 1)
                : handle.Role == AdjustRole.Exit ? "Fin · d" + (handle.Line + 1)
                : "Vértice · p" + (handle.Index + 1) + " · d" + (handle.Line + 1);
            handles.Add(new DivisionPreviewHandle(handle.Point, handle.Locked,
                handle.Locked ? label + " · clic para quitar la traba" : label + " · clic para trabar", handle.Role, handle.Locked));
        }
        return new DivisionPreview
        {
            Parcels = parcels,
            Lines = adjuster.Lines.Select(line => line.Chain() as IReadOnlyList<Vector3d>).ToList(),
            Handles = handles,
            Zones = Zones(),
            Matrix = adjuster.Boundary,
            BaseSide = BaseSide(),
            BaseSides = [.. PickedSides],
            Before = Before,
            HideLabels = HideLabels
        };
    }

    /// <summary>The protected zones with their clearance outline, for the preview.</summary>
    private List<DivisionPreviewZone> Zones()
    {
        var zones = new List<DivisionPreviewZone>();
        foreach (var zone in Setup?.Request.Zones ?? [])
        {
            var polygon = GeometryOps.Polygon(zone.Ring);
            // A negative clearance is treated as 0. The buffer distance is converted from metres
            // to plane units.
            var keepOut = GeometryOps.Valid(polygon.Buffer(Math.Max(0, zone.ClearanceM) / Matrix.State.MetersPerUnit));
            zones.Add(new DivisionPreviewZone(zone.Ring,
                (keepOut as Polygon)?.ExteriorRing.Coordinates.Select(coord => new Vector3d(coord.X, coord.Y, 0.0)).ToList() ?? zone.Ring));
        }
        return zones;
    }

    /// <summary>The base side — the request direction's boundary side, or the base points
    /// stored with the direction.</summary>
    private (Vector3d, Vector3d)? BaseSide()
    {
        var ring = Matrix.State.Vertices.Select(vertex => vertex.Position).ToList();
        var basis = Setup?.Request.Direction;
        // Only the parallel and perpendicular directions name a boundary side. The side
        // wraps to vertex 0 after the last vertex.
        if (basis is { Side: >= 0 } && basis.Kind is CutDirectionKind.ParallelToSide or CutDirectionKind.PerpendicularToSide
            && basis.Side < ring.Count)
            return (ring[basis.Side], ring[(basis.Side + 1) % ring.Count]);
        // Otherwise the direction's stored base must be exactly two [x, y] pairs. Anything else
        // gives no base side.
        if (Params["direction"]?["base"] is System.Text.Json.Nodes.JsonArray { Count: 2 } b && Number(b[0]) is { } s1 && Number(b[1]) is { } s2)
            return (s1, s2);
        return null;

        static Vector3d? Number(System.Text.Json.Nodes.JsonNode? node)
        {
            if (node is not System.Text.Json.Nodes.JsonArray pair || pair.Count < 2
                || GeoDivision.Number(pair[0]) is not { } nx || GeoDivision.Number(pair[1]) is not { } ny)
                return null;
            return new Vector3d(nx, ny, 0);
        }
    }

    /// <summary>Shoelace centroid — the first vertex when the polygon is degenerate.</summary>
    private static Vector3d Centroid(IReadOnlyList<Vector3d> ring)
    {
        double cross = 0, cx = 0, cy = 0;
        for (var i = 0; i < ring.Count; i++)
        {
            var origin = ring[i];
            var end = ring[(i + 1) % ring.Count];
            var term = origin.X * end.Y - end.X * origin.Y;
            cross += term;
            cx += (origin.X + end.X) * term;
            cy += (origin.Y + end.Y) * term;
        }
        // A near-zero shoelace sum means a degenerate ring, so the first vertex is used to avoid
        // dividing by zero.
        return Math.Abs(cross) < 1e-12 ? ring[0] : new Vector3d(cx / (3 * cross), cy / (3 * cross), 0);
    }

    /// <summary>An interior point, mapped back to plane coordinates.</summary>
    private static Vector3d Pole(IReadOnlyList<Vector3d> ring)
    {
        var polygon = GeometryOps.Polygon(ring);
        // The pole search tolerance is 1/50 of the square root of the area, but never below 0.1.
        // For example, an area of 10 000 gives 2.
        return GeometryOps.Pole(polygon, Math.Max(0.1, Math.Sqrt(Math.Abs(polygon.Area)) / 50.0)).Item1;
    }

    /// <summary>The message shown above the canvas, or empty when there is nothing settled
    /// to report yet.</summary>
    public string? Status => Error
        ?? (Busy ? Localization.Strings.DivisionSearching
            : Plan is null ? string.Empty
            : Plan.Error.Length > 0 ? Plan.Error
            : Solution is { } chosen ? $"{chosen.Id} — {(chosen.Valid ? Localization.Strings.ChipClean : Localization.Strings.ChipRevisar)} · {Localization.Strings.DivisionMethodsCount(Plan.Solutions.Count)} · {ElapsedMs} ms"
            : "Sin soluciones");

    /// <summary>The data the canvas shows: the matrix lines always, the picked solution's
    /// cuts, and the handles the next drag or click-snap runs over.</summary>
    public DivisionPreview Preview()
    {
        if (Adjust is not null)
            return Dry(false);
        // Both handle lists are rebuilt on every preview. An index from an older preview is
        // therefore only meaningful until the next call.
        Handles.Clear();
        AdjustHandles.Clear();
        var matrix = Matrix.State.Vertices.Select(vertex => vertex.Position).ToList();
        var request = Setup?.Request;

        var zones = Zones();
        var baseSide = BaseSide();
        var fixedLine = MarkedPoints;
        var shown = Solution;
        if (shown is null)
            return new DivisionPreview
            {
                Matrix = matrix, Zones = zones, Before = Before, Status = Status,
                BaseSide = baseSide, BaseSides = [.. PickedSides], FixedLine = fixedLine
            };

        // The adjuster is rebuilt only when the plan instance or the selection changes. This keeps
        // the drag state across repeated previews of the same solution.
        if (_adjusterKey.Plan != Plan || _adjusterKey.Selected != Selected)
        {
            _adjusterKey = (Plan, Selected);
            // Only a valid solution with a resolved setup gets an adjuster. Otherwise the preview
            // falls through to the plain cut-handle path.
            PreviewAdjuster = shown.Valid && Setup is { } s
                && GeoDivision.Adjuster(s, shown, out _) is { } adjuster ? adjuster : null;
        }
        if (PreviewAdjuster is { } edited)
        {
            var label = new DivisionPreview
            {
                Parcels = shown.Parcels.Select((parcel, index) => new DivisionPreviewParcel(parcel.Pieces,
                    DivisionPanel.ParcelAci(index), parcel.Name + " · " + GeoDivision.FormatHa(parcel.AreaM2),
                    Pole(parcel.Pieces.OrderByDescending(part => Math.Abs(GeometryOps.SignedArea(part))).First()))).ToList(),
                Lines = edited.Lines.Select(line => line.Chain() as IReadOnlyList<Vector3d>).ToList(),
                Handles = edited.Handles().Select(handle =>
                {
                    AdjustHandles.Add(handle);
                    return new DivisionPreviewHandle(handle.Point, handle.Locked,
                        handle.Locked ? Localization.Strings.DivisionClickUnlockPivot : Localization.Strings.DivisionClickLockPivot,
                        handle.Role, handle.Locked);
                }).ToList(),
                Zones = zones, Matrix = matrix, BaseSide = baseSide, BaseSides = [.. PickedSides],
                FixedLine = fixedLine, Before = Before,
                Status = Busy ? Status : null, HideLabels = HideLabels
            };
            // The pivot handle is added both to Handles and to the preview's handle list. This
            // keeps index 0 of Handles lined up with the drag and snap code that reads it.
            if (request?.Direction is { Kind: CutDirectionKind.Pivot, Pivot: { } pivot })
            {
                Handles.Add((DivisionHandleKind.Pivot, 0, 0, pivot));
                label = label with { Handles = [.. label.Handles, new DivisionPreviewHandle(pivot, true, Localization.Strings.DivisionClickFreePivot, null, false)] };
            }
            return label;
        }
        var parcels = shown.Parcels.Select((parcel, index) => new DivisionPreviewParcel(parcel.Pieces,
            DivisionPanel.ParcelAci(index), parcel.Name + " · " + GeoDivision.FormatHa(parcel.AreaM2),
            Pole(parcel.Pieces.OrderByDescending(part => Math.Abs(GeometryOps.SignedArea(part))).First()))).ToList();

        var cuts = new List<DivisionPreviewHandle>();
        IReadOnlyList<IReadOnlyList<Vector3d>> fixedPoints = request?.Parcels.Select(parcel => parcel.FixedPoints).ToList()
            ?? [];
        for (var i = 0; i < fixedPoints.Count; i++)
            for (var j = 0; j < fixedPoints[i].Count; j++)
            {
                Handles.Add((DivisionHandleKind.Fixed, i, j, fixedPoints[i][j]));
                cuts.Add(new DivisionPreviewHandle(fixedPoints[i][j], true,
                    Localization.Strings.DivisionClickPoint(j + 1, shown.Parcels.ElementAtOrDefault(i)?.Name ?? string.Empty), null, false));
            }
        // Cut tips closer than 1 mm in ground terms to a handle already listed are skipped, so a
        // cut ending on a fixed point does not get a second handle. For example, with 0.001 m per
        // unit the radius is 1 unit.
        var snapRadius = 0.001 / Matrix.State.MetersPerUnit;
        foreach (var cut in shown.Cuts)
        {
            foreach (var tip in new[] { cut.Points[0], cut.Points[^1] })
            {
                // Fixed points are added before cut tips, so a tip that coincides with one always
                // loses to the fixed handle.
                if (Handles.Any(existing => Vector3d.Distance(existing.Point, tip) <= snapRadius))
                    continue;
                // A negative Left is clamped to 0, so SetHandle still has a part index to write
                // into.
                Handles.Add((DivisionHandleKind.End, Math.Max(0, cut.Left), 0, tip));
                cuts.Add(new DivisionPreviewHandle(tip, false, Localization.Strings.DivisionClickEnd, null, false));
            }
        }
        if (request?.Direction is { Kind: CutDirectionKind.Pivot, Pivot: { } unedited })
        {
            Handles.Add((DivisionHandleKind.Pivot, 0, 0, unedited));
            cuts.Add(new DivisionPreviewHandle(unedited, true, Localization.Strings.DivisionClickFreePivot, null, false));
        }
        return new DivisionPreview
        {
            Parcels = parcels,
            Cuts = shown.Cuts.Select(cut => cut.Points as IReadOnlyList<Vector3d>).ToList(),
            Handles = cuts,
            Zones = zones,
            Matrix = matrix,
            BaseSide = baseSide,
            BaseSides = [.. PickedSides],
            FixedLine = fixedLine,
            Before = Before,
            Status = Busy ? Status : null,
            HideLabels = HideLabels
        };
    }

    /// <summary>Writes a moved handle back into the request — a fixed point in place, the
    /// pivot into the direction, a cut's end as a new fixed point of its part.</summary>
    public void SetHandle(int index, Vector3d point)
    {
        // An index outside the current Handles list is ignored, because Handles may have been
        // rebuilt since the index was taken.
        if (index < 0 || index >= Handles.Count)
            return;
        var (kind, group, item, _) = Handles[index];
        // Coordinates are rounded to 4 decimals before being written into the request JSON.
        var value = new System.Text.Json.Nodes.JsonArray(Math.Round(point.X, 4), Math.Round(point.Y, 4));
        switch (kind)
        {
            case DivisionHandleKind.Fixed:
                if (FixedArray(group) is { } fixedSet && item < fixedSet.Count)
                    fixedSet[item] = value;
                break;
            case DivisionHandleKind.Pivot:
                // When the request has no direction object, the pivot is written into a new object
                // that is never attached to Params, so the edit is not kept.
                var direction = Params["direction"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
                direction["pivot"] = value;
                break;
            default:
                // A dragged cut end turns a single request into a parts array first, so there is a
                // per-part "fixed" list to append to.
                RecomputeDirections();
                // The last part gets no fixed point from a cut end, because group must be below
                // parts.Count - 1.
                if (Params["parts"] is System.Text.Json.Nodes.JsonArray parts && group < parts.Count - 1
                    && parts[group] is System.Text.Json.Nodes.JsonObject part)
                {
                    if (part["fixed"] is not System.Text.Json.Nodes.JsonArray added)
                        part["fixed"] = added = new System.Text.Json.Nodes.JsonArray();
                    added.Add(value);
                }
                break;
        }
    }

    /// <summary>The fixed-point array of a parcel — its part's in a parts request, the
    /// request's own for the first parcel otherwise.</summary>
    private System.Text.Json.Nodes.JsonArray? FixedArray(int group)
    {
        if (Params["parts"] is System.Text.Json.Nodes.JsonArray parts)
        {
            return (parts.ElementAtOrDefault(group) as System.Text.Json.Nodes.JsonObject)?["fixed"] as System.Text.Json.Nodes.JsonArray;
        }
        // Without a parts array, only parcel 0 has a fixed list: the request's top-level "fixed".
        return group == 0 ? Params["fixed"] as System.Text.Json.Nodes.JsonArray : null;
    }

    /// <summary>Turns a single request into a parts array — each parcel's name and its rest,
    /// area or percent, with the fixed points on the first part — once the setup resolved.</summary>
    public void RecomputeDirections()
    {
        // This runs once. An existing parts array, or a setup that has not resolved yet, leaves
        // Params unchanged.
        if (Params["parts"] is System.Text.Json.Nodes.JsonArray || Setup is null)
            return;
        // The top-level fixed list is deep-cloned before the top-level keys are removed, so the
        // first part can own the copy.
        var basis = Params["fixed"]?.DeepClone();
        var parts = new System.Text.Json.Nodes.JsonArray();
        foreach (var (parcel, index) in Setup.Request.Parcels.Select((parcel, index) => (parcel, index)))
        {
            var part = new System.Text.Json.Nodes.JsonObject { ["name"] = parcel.Name };
            if (parcel.Rest)
                part["rest"] = true;
            else if (parcel.AreaM2 is { } area)
                part["area"] = Math.Round(area / 10_000.0, 6);
            else if (parcel.Percent is { } percent)
                part["percent"] = percent;
            if (index == 0 && basis is System.Text.Json.Nodes.JsonArray { Count: > 0 })
                part["fixed"] = basis;
            parts.Add(part);
        }
        // The direction is dropped along with area, percent and fixed, so the parts request is
        // planned without the old direction.
        foreach (var staleKey in new[] { "area", "percent", "fixed", "direction" })
            Params.Remove(staleKey);
        Params["parts"] = parts;
    }

    /// <summary>Abandons the running replan.</summary>
    public void Cancel() => _work?.Cancel();

    /// <summary>The main window's name for <see cref="Cancel"/>.</summary>
    public void C() => Cancel();

    /// <summary>
    /// Re-divides on the worker thread. A run that was already in flight is cancelled, and
    /// its late result is dropped by the generation check. When the request asks for
    /// alternatives, a first pass without them is shown at once, then the full plan
    /// replaces it.
    /// </summary>
    /// <param name="refresh">Shows the canvas after each stage.</param>
    public async Task Calculate(Action refresh)
    {
        // Each run takes a new generation number before awaiting anything. Every later step
        // compares it with _generation, so a run that a newer Calculate overtook writes no state
        // and calls no refresh.
        var generation = ++_generation;
        // Cancel the previous run's token before replacing it. Its Task.Run throws
        // OperationCanceledException and that run returns quietly. A result that finished before
        // the cancel is still dropped by the generation check.
        _work?.Cancel();
        var work = _work = new CancellationTokenSource();
        DivisionSetup setup;
        try
        {
            // A plain source reads the request through AsPlain with no snapshot or ignore set. A
            // redo passes Known and Ignore so the pieces the record already owns are not counted
            // again. A new division only needs the matrix polyline.
            setup = PlainSource is null
                ? (redo is null
                    ? GeoDivision.Setup(document, Params, matrix.Polyline)
                    : GeoDivision.Setup(document, Params, matrix, Known, Ignore))
                : GeoDivision.Setup(document, GeoDivision.AsPlain(Params), matrix, null, null);
        }
        catch (InvalidOperationException failure)
        {
            // A setup failure clears Plan and Busy, so Status shows the error instead of a stale
            // solution.
            Error = failure.Message;
            Plan = null;
            Busy = false;
            refresh();
            return;
        }
        // Setup is stored before the plan runs, so zones, marked points and RecomputeDirections
        // can use it while the run is still busy.
        Setup = setup;
        Error = null;
        Busy = true;
        refresh();
        var clock = Stopwatch.StartNew();
        DivisionPlan plan;
        try
        {
            // The first pass runs with Alternatives off so a quick answer can be drawn. It is only
            // shown when it has at least one solution, and the full plan replaces it later.
            if (setup.Request.Alternatives)
            {
                var firstPlan = await Task.Run(() => AreaDivider.Plan(setup.Request with { Alternatives = false }, work.Token), work.Token);
                // The first pass may finish after a newer run has started. Drop it in that case so
                // it cannot overwrite the newer state.
                if (generation != _generation)
                    return;
                if (firstPlan.Solutions.Count > 0)
                {
                    Plan = firstPlan;
                    Selected = 0;
                    refresh();
                }
            }
            plan = await Task.Run(() => AreaDivider.Plan(setup.Request, work.Token), work.Token);
        }
        catch (OperationCanceledException)
        {
            // superseded
            return;
        }
        catch (Exception failure) when (failure is InvalidOperationException or ArgumentException or TopologyException)
        {
            // A failure only reports when this run is still the latest. Otherwise a stale error
            // would hide the newer run's progress.
            if (generation == _generation)
            {
                Error = Localization.Strings.DivisionError + failure.Message;
                Busy = false;
                refresh();
            }
            return;
        }
        // A full plan that finishes after being superseded is thrown away as well.
        if (generation != _generation)
            return;
        ElapsedMs = clock.ElapsedMilliseconds;
        Plan = plan;
        // With no solutions Selected falls back to 0, and Solution then resolves to null through
        // ElementAtOrDefault.
        Selected = plan.Solutions.Count == 0 ? 0 : plan.Recommended;
        Busy = false;
        refresh();
    }
}
