/*
 * Runs an interactive loop that builds a list of perimeter sides from the user's picks and then
 * hands them to ApplyConfrontantesAsync. Each pass prompts for a point and branches on the result:
 * cancel quits, an empty answer finishes, a keyword runs an action, and a point adds a step. Steps
 * pile up in edges, and each holds the vertex the chain ends at plus the side indices it covers.
 * The local functions at the bottom share that list and the sense flag and feed the prompt's
 * preview, dotted preview, status line and Tab handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using JalteTia.App.Commands;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    private async Task RunRegGeoAsync()
    {
        // Stops at once when the check fails; on success it supplies the document and session used
        // everywhere below.
        if (!CheckGeoPerimeter(out var doc, out var session, false)) return;
        var perimeter = GeoPerimeter.Read(doc, null);
        // With no perimeter read there is nothing to walk, so the user is told and the panel is
        // reloaded before leaving.
        if (perimeter == null) { WriteLine(Strings.RegGeoNeedsPerimeter); _geoPanel?.Reload(); return; }

        var vertexCount = perimeter.Vertices.Count;
        // Built once from the positions and bulges and handed to every prompt in the loop.
        var pickVertices = perimeter.Vertices.Select(v => new PickVertex(v.Position, v.Bulge)).ToList();
        var edges = new List<ConfrontanteStep>();
        // The default sense, used whenever autoSense is still null.
        var forwardClockwise = GeoPerimeter.ForwardIsClockwise(perimeter);
        // Null means no sense has been chosen yet; flip, next, Tab, side clicks and the first
        // walked pick set it.
        bool? autoSense = null;
        var journalMode = false;
        var open = false;
        var n = 0;
        var staged = GeoPerimeter.ChangeVertices(perimeter);
        var marked = new List<int>();
        var selected = -1;
        var lastPath = Array.Empty<Entity>();
        var review = -1;
        var reviewPath = Array.Empty<Entity>();
        var reviewMark = (index: -1, previous: -1, next: -1, sense: (bool?)null);
        var previousPicks = Array.Empty<int>();
        Vector3d? lastPoint = null;
        var firstPass = true;
        // World-unit length handed to SidesAlong and echoed in the message when the wall yields no
        // sides.
        const double minRun = 0.5;

        while (true)
        {
            n++;
            // The inspect wording shows until a chain has a start vertex.
            var prompt = new PointPrompt
            {
                Message = CurrentVertex() < 0 ? Strings.RegGeoPickInspect : Strings.RegGeoPick,
                Keywords = _geoKeywords,
                AllowNone = true,
                ObjectCursor = true,
                PickVertices = pickVertices,
                FindVertex = perimeter.Find,
                Preview = PreviewAt,
                DottedPreview = DottedPreviewAt,
                Status = StatusLine,
                Tab = NextSide,
            };
            var pick = await session.GetPointAsync(prompt);
            if (pick.IsCancel) { WriteLine(Strings.RegGeoStepCancel); _geoPanel?.Reload(); return; }

            // An empty answer ends the session and applies every distinct side taken; if nothing
            // was taken, it only reports and returns.
            if (pick.Status == PromptStatus.None)
            {
                n++;
                var sides = CollectSides();
                if (sides.Count == 0) { WriteLine(Strings.RegGeoNothingPicked); _geoPanel?.Reload(); return; }
                await ApplyConfrontantesAsync(doc, session, perimeter, sides, open);
                return;
            }

            if (pick.Status == PromptStatus.Keyword)
            {
                var keyword = pick.Keyword;
                if (keyword == Strings.RegGeoKwNew)
                {
                    journalMode = true;
                    ResetPreview();
                }
                else if (keyword == Strings.RegGeoKwUndo)
                {
                    // Undo leaves journal mode first and drops a step only when not in it; the
                    // preview is cleared once no steps remain or the new last step is a start-only
                    // step with no sides.
                    if (journalMode) journalMode = false;
                    else if (edges.Count > 0) edges.RemoveAt(edges.Count - 1);
                    else WriteLine(Strings.RegGeoNothingToUndo);
                    if (edges.Count == 0 || edges[^1].Sides.Count == 0) ResetPreview();
                }
                else if (keyword == Strings.RegGeoKwFlip)
                {
                    // Ignored until a start vertex exists; it inverts whichever sense is in force.
                    if (CurrentVertex() >= 0) autoSense = !IsClockwise();
                }
                else if (keyword == Strings.RegGeoKwOpen)
                {
                    open = true;
                }
                else if (keyword == Strings.RegGeoKwNext)
                {
                    // Walks from the current vertex to the next marco in the current sense and
                    // pins autoSense to that sense, so later picks keep the same direction.
                    var at = CurrentVertex();
                    if (at < 0) WriteLine(Strings.RegGeoNoStart);
                    else if (GeoPerimeter.NextMarco(perimeter, at, IsClockwise()) is int end)
                    {
                        autoSense = IsClockwise();
                        edges.Add(new ConfrontanteStep(end, GeoPerimeter.Path(vertexCount, at, end, IsClockwise())));
                    }
                    else WriteLine(Strings.RegGeoNoNextMarco);
                }
                else if (keyword == Strings.RegGeoKwRest)
                {
                    // Takes every side not yet used. For example, with 5 vertices and sides {0,1}
                    // taken, the rest is [2,3,4]; the step ends at -1 and the result is applied
                    // straight away.
                    var used = CollectSides().ToHashSet();
                    var rest = Enumerable.Range(0, vertexCount).Where(i => !used.Contains(i)).ToList();
                    if (rest.Count == 0) WriteLine(Strings.RegGeoNoRest);
                    else
                    {
                        edges.Add(new ConfrontanteStep(-1, rest));
                        n++;
                        await ApplyConfrontantesAsync(doc, session, perimeter, CollectSides(), open);
                        return;
                    }
                }
                else if (keyword == Strings.RegGeoKwWall)
                {
                    // The wall must be a polyline; a failed pick adds nothing and falls through to
                    // the next prompt.
                    var hit = await ObjectSelector.PickOneAsync(session, PickFilters.Objects(Strings.RegGeoWallHint, e => e is Polyline, null, Strings.RegGeoWallFilter), Strings.RegGeoPickWall, false);
                    if (hit is { } found)
                    {
                        try
                        {
                            var path = GeoPerimeter.SidesAlong(perimeter, found.Item1, minRun);
                            // minRun prints with at most two decimals, so 0.5 shows as "0.5".
                            if (path.Count == 0) WriteLine(Strings.RegGeoRunShort + minRun.ToString("0.##", FormatCulture) + Strings.RegGeoRunShortUnit);
                            else
                            {
                                edges.Add(new ConfrontanteStep(-1, path));
                                WriteLine(FormatStretchSummary(path.Count, path.Sum(perimeter.SideLength)) + Strings.RegGeoRunOk);
                            }
                        }
                        catch (InvalidOperationException ex) { WriteLine(ex.Message); }
                    }
                }
                else if (keyword == Strings.RegGeoKwCorner)
                {
                    // A corner point and then a drag; a drag to the left of the corner (smaller X)
                    // reverses the run's order.
                    var cut = await session.GetPointAsync(new PointPrompt { Message = Strings.RegGeoPickCorner });
                    if (cut.IsOk && await session.GetCornerAsync(Strings.RegGeoPickDir, cut.Point) is { } dir)
                    {
                        var run = SidesBetween(perimeter, cut.Point, dir, dir.X < cut.Point.X);
                        if (run.Count == 0) WriteLine(Strings.RegGeoRunNoEdge);
                        else edges.Add(new ConfrontanteStep(-1, run));
                    }
                }
                // Every keyword branch that did not finish goes back to the prompt.
                continue;
            }

            if (!pick.IsOk) continue;

            var tolerance = Tolerance();
            // The vertex index reported by the prompt wins; otherwise the nearest vertex within
            // the pick tolerance is used.
            var vertexPick = pick.Pick >= 0 ? pick.Pick : NearestVertex(perimeter, pick.Point, tolerance);
            if (vertexPick is int pickIndex)
            {
                var at = CurrentVertex();
                // With no chain yet, or with Ctrl held, the vertex starts a new chain as a step
                // that covers no sides.
                if (at < 0 || pick.Ctrl)
                {
                    edges.Add(new ConfrontanteStep(pickIndex, []));
                    journalMode = false;
                    ResetPreview();
                    continue;
                }
                // Picking the current vertex again would give no path, so it is refused.
                if (pickIndex == at) { WriteLine(Strings.RegGeoSameVertex); continue; }
                MarkVertex(pickIndex);
                // The first walked pick fixes the sense to the forward winding if nothing set it
                // earlier.
                autoSense ??= forwardClockwise;
                edges.Add(new ConfrontanteStep(pickIndex, GeoPerimeter.Path(vertexCount, at, pickIndex, IsClockwise())));
                continue;
            }
            // A click near a side adds just that side; the step ends at the side's far vertex,
            // wrapping, so with 4 vertices side 3 ends at vertex 0, and the sense is forced to
            // clockwise.
            if (NearestSide(perimeter, pick.Point, tolerance) is int index)
            {
                edges.Add(new ConfrontanteStep((index + 1) % vertexCount, [index]));
                journalMode = false;
                autoSense = true;
                continue;
            }
            WriteLine(Strings.RegGeoMiss);
        }

        // The vertex the chain ends at: the last step's end vertex, or -1 with no step (or after the rest).
        int CurrentVertex() => edges.Count > 0 ? edges[^1].Vertex : -1;

        // The walking sense: the one set by a flip, walk or side click, else the perimeter's forward winding.
        bool IsClockwise() => autoSense ?? forwardClockwise;

        // Every side the steps took, once each, in the order taken.
        List<int> CollectSides() => edges.SelectMany(step => step.Sides).Distinct().ToList();

        void ResetPreview()
        {
            marked.Clear();
            selected = -1;
            lastPath = Array.Empty<Entity>();
            reviewPath = Array.Empty<Entity>();
        }

        void MarkVertex(int index)
        {
            marked.Add(index);
            selected = index;
        }

        // Half the pick box, converted from pixels to world units at the current zoom, so the
        // reach on screen stays the same at any zoom.
        double Tolerance() => GaW.Viewport.PixelsToWorld(GaW.PickHalfSize);

        // The path from the current vertex to the vertex under the cursor, in the given sense.
        List<int> PathTo(Vector3d point, bool clockwise) =>
            CurrentVertex() is var at and >= 0 && NearestVertex(perimeter, point, Tolerance()) is int to && to != at
                ? GeoPerimeter.Path(vertexCount, at, to, clockwise)
                : [];

        // The sides taken so far and the path the next pick would add.
        IReadOnlyList<Entity> PreviewAt(Vector3d point) =>
            lastPath = [.. BuildStretchPolylines(doc, perimeter, [.. CollectSides(), .. PathTo(point, IsClockwise())], CadColor.ByLayer, JalteTia.Core.Model.LineWeight.ByLayer)];

        // The same path walked the other way, drawn dotted.
        IReadOnlyList<Entity> DottedPreviewAt(Vector3d point) =>
            reviewPath = [.. BuildStretchPolylines(doc, perimeter, PathTo(point, !IsClockwise()), CadColor.ByLayer, JalteTia.Core.Model.LineWeight.ByLayer)];

        // Shows taken against total, for example "3/8", and nothing before the first side.
        string? StatusLine() => CollectSides() is { Count: > 0 } sides ? $"{sides.Count}/{vertexCount}" : null;

        // Tab flips the walking sense once a chain has started.
        bool NextSide()
        {
            // Before a chain starts there is no sense to flip, so Tab reports that it did nothing.
            if (CurrentVertex() < 0) return false;
            autoSense = !IsClockwise();
            return true;
        }

        // The sides with both ends in the box from the corner point to the dragged point, in walking order.
        List<int> SidesBetween(GeoState state, Vector3d corner, Vector3d other, bool reverse)
        {
            // Side i runs from vertex i to vertex i+1 (the last wraps to 0), and it counts only
            // when both ends lie in the box, edges included.
            var box = BoundingBox3d.FromPoints([corner, other]);
            bool Inside(Vector3d p) => p.X >= box.Min.X && p.X <= box.Max.X && p.Y >= box.Min.Y && p.Y <= box.Max.Y;
            var run = Enumerable.Range(0, vertexCount)
                .Where(i => Inside(state.Vertices[i].Position) && Inside(state.Vertices[(i + 1) % vertexCount].Position))
                .ToList();
            // Indices come out ascending, so reversing gives the descending order for a leftward
            // drag.
            if (reverse) run.Reverse();
            return run;
        }
    }
}
