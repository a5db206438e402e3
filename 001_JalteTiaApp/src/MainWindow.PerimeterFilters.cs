/*
 * Holds the helper objects behind MainWindow's perimeter and division commands. Each object
 * carries captured values, such as a geo state, a document, an exclusion set or a point with a
 * tolerance, and exposes one or two predicates or callbacks for LINQ queries, prompts and
 * previews. SideWalkPrompt.Preview and PerimeterPathState.LivePreview turn the current vertex into
 * a list of side indices and rebuild the stretch polylines only when their cache key changes.
 * Three closures run their edit in a transaction that is committed before they return. The
 * point-prompt closures store their preview delegate in a field on first use and reuse it
 * afterwards.
 */
using Avalonia.Controls;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Division;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    private sealed partial class SideWalkPrompt
    {
        internal System.Collections.Generic.IReadOnlyList<JalteTia.Core.Entities.Entity> Preview(Vector3d point)
        {
            // The current vertex index, or -1 when Host.GaW.CurrentVertex is null.
            int value = Host.GaW.CurrentVertex ?? (-1);
            // The first point seen becomes the reference. Movement is then latched: once any later
            // point differs from it, Moved stays true for the rest of the prompt.
            FirstPoint ??= point;
            Moved |= point != FirstPoint;
            // StartAt runs only when the pointer has moved and a current vertex exists. The first
            // preview at the starting point therefore never re-anchors the walk.
            if (Moved && value >= 0)
            {
                StartAt(value);
            }
            // This is a fallback used only when there is no current vertex: the nearest vertex
            // within PickTolerance() of the point, or -1. When a current vertex exists it is
            // forced to -1, so pointer movement alone cannot change the key.
            int value2 = value >= 0 ? -1 : (MainWindow.NearestVertex(State, point, PickTolerance()) ?? (-1));
            (int, int, int, bool?) key = (StartVertex, value, value2, Clockwise);
            if (key == LastKey)
            {
                return LastPreview;
            }
            LastKey = key;
            // There are three cases. A current vertex gives SidesTo(value). No current vertex but
            // a nearby one gives a one-element list holding that index. Neither gives an empty
            // list, which builds no highlighted sides.
            Sides = (value >= 0) ? SidesTo(value) : ((value2 < 0) ? new List<int>() : new List<int> { value2 });
            // The live text is refreshed only on a key change, and the null-conditional call skips
            // it when no geo panel exists.
            Host._geoPanel?.ShowLive(cpk.iqh.cDt() + Readout());
            // The built list is stored in LastPreview, so the next call with the same key returns
            // this same instance.
            return LastPreview = MainWindow.BuildStretchPolylines(Drawing, State, Sides, CadColor.FromIndex(fWs), LineWeight.ByLayer);
        }

        /// <summary>
        /// Returns false and changes nothing when GetStartVertex() reports no valid index. Otherwise it flips
        /// the flag and resets the cache key to a value no real key can equal, since it holds -1 in
        /// every index and a null toggle.
        /// </summary>
        internal bool Toggle()
        {
            if (GetStartVertex() < 0)
            {
                return false;
            }
            // The new value negates what IsClockwise() reports, not the raw field.
            Clockwise = !IsClockwise();
            // A null toggle component never matches a real key, because Clockwise is assigned here
            // before the next Preview builds its key.
            LastKey = new(-1, -1, -1, null);
            return true;
        }
    }

    /// <summary>
    /// Builds a marker circle on the current layer at the vertex position, with a radius of 0.8 ×
    /// Radius. For example, Radius 5 gives a circle of radius 4.
    /// </summary>
    private sealed class VertexMarkerClosure
    {
        public double Radius;

        public SideWalkPrompt Owner;

        internal Entity CreateMarker(int index)
        {
            return new Circle(Owner.Drawing.CurrentLayer, Owner.State.Vertices[index].Position, Radius * 0.8)
            {
                Color = CadColor.FromIndex(fWs)
            };
        }
    }

    /// <summary>
    /// Accepts a side index only when that side IsEmpty and the index is not in Excluded. Because
    /// of the short-circuit, Excluded is consulted only for empty sides.
    /// </summary>
    private sealed class EmptySideFilter
    {
        public HashSet<int> Excluded;

        public SideWalkPrompt Owner;

        internal bool IsOpen(int index)
        {
            return Owner.State.Sides[index].IsEmpty && !Excluded.Contains(index);
        }
    }

    /// <summary>
    /// Count is the value handed to conflict.Stretch.Sides to expand a conflict's stretch into side
    /// indices.
    /// </summary>
    private sealed class PerimeterTextClosure
    {
        public JalteTia.Assistant.Engineering.GeoState State;

        public int Count;

        internal string DescribeStretch(JalteTia.Assistant.Engineering.GeoStretch stretch)
        {
            return GeoPerimeter.StretchText(State, stretch);
        }

        internal JalteTia.Assistant.Engineering.GeoSide SideAt(int index)
        {
            return State.Sides[index];
        }

        internal System.Collections.Generic.IEnumerable<int> ConflictSides(JalteTia.Assistant.Engineering.GeoConflict conflict)
        {
            return conflict.Stretch.Sides(Count);
        }
    }

    /// <summary>
    /// Keeps every index that is not in Excluded. Excluded must be assigned before the first call.
    /// </summary>
    private sealed class SkipFilter
    {
        public HashSet<int> Excluded;

        internal bool IsIncluded(int index)
        {
            return !Excluded.Contains(index);
        }
    }

    /// <summary>
    /// Matches polylines that have any snap point within Tolerance of Point.
    /// </summary>
    private sealed class NearPolylineFilter
    {
        public Vector3d Point;

        public double Tolerance;

        public System.Func<Vector3d, bool> NearTest;

        internal bool Matches(Polyline polyline)
        {
            // Polylines without the app data entry named by cpk.iqh.Baw() are rejected before any
            // snap points are computed.
            if (((Entity)polyline).GetAppData(cpk.iqh.Baw()) == null)
            {
                return false;
            }
            // NearTest is created on the first call and reused afterwards. The distance test is
            // inclusive: with Tolerance 0.5, a snap point exactly 0.5 away counts as near.
            return System.Linq.Enumerable.Any(MainWindow.GetSnapPoints((Entity)polyline), NearTest ?? (NearTest = IsNear));
        }

        internal bool IsNear(Vector3d candidate)
        {
            return Vector3d.Distance(candidate, Point) <= Tolerance;
        }
    }

    /// <summary>
    /// Shared state of the perimeter path prompt. Anchor is the fixed vertex. FromStart decides
    /// whether the path runs from Start to the picked vertex or from the picked vertex to End.
    /// LastVertex and LivePreviewCache cache the live preview.
    /// </summary>
    private sealed class PerimeterPathState
    {
        public int Count;

        public JalteTia.Assistant.Engineering.GeoState State;

        public int Anchor;

        public bool FromStart;

        public int Start;

        public int End;

        public System.Collections.Generic.List<Entity> Frozen;

        public MainWindow Host;

        public int LastVertex;

        public IReadOnlyList<Entity> LivePreviewCache;

        public JalteTia.Core.Model.Document Document;

        public JalteTia.Assistant.Engineering.GeoSide Side;

        internal int? FindVertex(Vector3d point)
        {
            VertexMatch match = new VertexMatch
            {
                Owner = this,
                Point = point
            };
            // The cast to int? makes FirstOrDefault return null when no vertex matches. Without
            // it, "not found" would be indistinguishable from vertex 0.
            return System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Cast<int?>(Enumerable.Range(0, Count)), match.IsAt);
        }

        internal System.Collections.Generic.List<int> PathTo(int vertex)
        {
            // A negative vertex (no current vertex) or the anchor itself yields an empty path.
            if (vertex >= 0 && vertex != Anchor)
            {
                if (!FromStart)
                {
                    return GeoPerimeter.Path(Count, vertex, End, true);
                }
                return GeoPerimeter.Path(Count, Start, vertex, true);
            }
            return new List<int>();
        }

        /// <summary>
        /// Ignores the point and always returns the fixed Frozen list.
        /// </summary>
        internal IReadOnlyList<Entity> FrozenPreview(Vector3d point)
        {
            return Frozen;
        }

        internal IReadOnlyList<Entity> LivePreview(Vector3d point)
        {
            int? currentVertex = Host.GaW.CurrentVertex;
            int num = currentVertex ?? (-1);
            // LastVertex is the cache key, so polylines are rebuilt only when the current vertex
            // changes. A change to -1 rebuilds from an empty path.
            if (num != LastVertex)
            {
                LastVertex = num;
                LivePreviewCache = MainWindow.BuildStretchPolylines(Document, State, PathTo(num), CadColor.FromIndex(fWs), LineWeight.ByLayer);
            }
            return LivePreviewCache;
        }

        internal string Readout()
        {
            int? currentVertex = Host.GaW.CurrentVertex;
            // Returns null when there is no current vertex or the path is empty.
            if (currentVertex.HasValue)
            {
                List<int> list = PathTo(currentVertex.GetValueOrDefault());
                if (list != null && list.Count > 0)
                {
                    // The summary gets the side count and total length. For example, path [2, 3]
                    // with side lengths 10 and 15 gives FormatStretchSummary(2, 25).
                    return MainWindow.FormatStretchSummary(list.Count, list.Sum(State.SideLength));
                }
            }
            return null;
        }

        internal IEnumerable<int> ConflictSides(JalteTia.Assistant.Engineering.GeoConflict conflict)
        {
            return conflict.Stretch.Sides(Count);
        }

        /// <summary>
        /// Pairs any index with the same stored Side.
        /// </summary>
        internal (int, GeoSide) WithSide(int index)
        {
            return (index, Side);
        }
    }

    private sealed class VertexMatch
    {
        public Vector3d Point;

        public PerimeterPathState Owner;

        internal bool IsAt(int? index)
        {
            // A vertex matches when it lies within 1E-06 of Point. index always has a value here
            // because the candidates come from Enumerable.Range.
            return Vector3d.Distance(Owner.State.Vertices[index.Value].Position, Point) < 1E-06;
        }
    }

    private sealed class RemainingFilter
    {
        public HashSet<int> Excluded;

        internal bool IsIncluded(int index)
        {
            return !Excluded.Contains(index);
        }
    }

    /// <summary>
    /// Ordinal, case-insensitive comparison of the side name with the action name, so "North"
    /// matches "NORTH".
    /// </summary>
    private sealed class ActionNameFilter
    {
        public JalteTia.Assistant.Engineering.GeoState State;

        public JalteTia.App.Dialogs.GeoPanelAction Action;

        internal bool HasActionName(int index)
        {
            return string.Equals(State.Sides[index].Name, Action.Name, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class SideNameFilter
    {
        public string Name;

        internal bool Matches(JalteTia.Assistant.Engineering.GeoSide side)
        {
            // Same case-insensitive ordinal comparison as ActionNameFilter, but against a fixed
            // name and a side object rather than an index.
            return string.Equals(side.Name, Name, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class TextSearchClosure
    {
        public JalteTia.Core.Model.Document Document;

        public MainWindow Owner;

        internal System.Collections.Generic.List<JalteTia.Editor.TextMatch> Find(string text, JalteTia.Editor.TextSearchOptions options)
        {
            return JalteTia.Editor.TextSearch.Find(Document, text, options);
        }

        /// <summary>
        /// All replacements run inside one transaction that is committed before the count is
        /// returned. If Replace throws, Commit is skipped and the using block disposes the
        /// transaction.
        /// </summary>
        internal int ReplaceAll(IReadOnlyList<JalteTia.Editor.TextMatch> matches, string find, string replacement, JalteTia.Editor.TextSearchOptions options)
        {
            using JalteTia.Core.Model.Editing.Transaction Transaction = Document.StartTransaction(cpk.iqh.cBD());
            int result = JalteTia.Editor.TextSearch.Replace(Transaction, matches, find, replacement, options);
            Transaction.Commit();
            return result;
        }

        internal void SelectMatches(System.Collections.Generic.IReadOnlyList<JalteTia.Core.Entities.Entity> entities)
        {
            Owner.GaW.SetSelection(entities);
        }

        internal void ShowEntity(Entity entity)
        {
            Owner.HighlightAssistantEntities(new Entity[1] { entity });
        }
    }

    private sealed class RecordMatrixClosure
    {
        public JalteTia.Core.Model.Document Document;

        internal JalteTia.Assistant.Engineering.GeoGleba VirtualMatrix(DivisionRecord record)
        {
            return JalteTia.Assistant.Engineering.Division.GeoDivision.VirtualMatrix(Document, record);
        }
    }

    /// <summary>
    /// Distance from Point to Points[index]. Points must hold that index.
    /// </summary>
    private sealed class DistanceClosure
    {
        public Vector3d Point;

        public System.Collections.Generic.List<Vector3d> Points;

        internal double DistanceAt(int index)
        {
            return Vector3d.Distance(Points[index], Point);
        }
    }

    private sealed class AdjustLinesClosure
    {
        public DivisionSession Session;

        internal IReadOnlyList<IReadOnlyList<Vector3d>> Lines()
        {
            DivisionAdjustment adjustment = Session.Adjust;
            // With no active adjustment, an empty array is returned rather than null.
            if (adjustment is null)
            {
                return Array.Empty<IReadOnlyList<Vector3d>>();
            }
            List<IReadOnlyList<Vector3d>> list = new List<IReadOnlyList<Vector3d>>();
            // Each adjuster line contributes its Chain() of points, in the adjuster's order.
            list.AddRange(Enumerable.Select<AdjustLine, IReadOnlyList<Vector3d>>(adjustment.Adjuster.Lines, line => line.Chain()));
            return [.. list];
        }
    }

    private sealed class EdgeClosure
    {
        public JalteTia.Assistant.Engineering.GeoState State;

        public int Count;

        public Func<int, (Vector3d A, Vector3d B)> EdgeSelector;

        internal (global::JalteTia.Core.Geometry.Vector3d A, global::JalteTia.Core.Geometry.Vector3d B) EdgeAt(int index)
        {
            // Edge i runs from vertex i to vertex (i + 1) mod Count, so the last edge closes the
            // ring. With Count 4, edge 3 joins vertex 3 to vertex 0.
            return (State.Vertices[index].Position, State.Vertices[(index + 1) % Count].Position);
        }
    }

    private sealed class PlainCandidateFilter
    {
        public JalteTia.Core.Model.Document Document;

        internal bool IsCandidate(JalteTia.Core.Entities.Entity entity)
        {
            return JalteTia.Assistant.Engineering.Division.GeoDivision.IsPlainCandidate(Document, entity);
        }
    }

    private sealed class ActiveGlebaFilter
    {
        public JalteTia.Core.Model.Document Document;

        public JalteTia.Assistant.Engineering.GeoGleba Gleba;

        internal bool IsActive(GeoGleba gleba)
        {
            // A gleba is active when its polyline compares equal (==) to GeoGlebas.Active for the
            // document.
            return gleba.Polyline == GeoGlebas.Active(Document);
        }

        internal bool IncludesGleba(DivisionRecord record)
        {
            // A record includes the gleba when its Parcels contain the gleba's Settings.Id.
            return record.Parcels.Contains(Gleba.State.Settings.Id);
        }
    }

    private sealed class GlebaCandidateFilter
    {
        public JalteTia.Assistant.Engineering.GeoGleba Gleba;

        public JalteTia.Core.Model.Document Document;

        internal bool IsSame(GeoGleba gleba)
        {
            return gleba.Polyline == Gleba.Polyline;
        }

        internal bool IsCandidate(Entity entity)
        {
            return GeoDivision.IsPlainCandidate(Document, entity);
        }
    }

    private sealed class PointInGlebaFilter
    {
        public Vector3d Point;

        internal bool Contains(GeoGleba gleba)
        {
            // The gleba's vertex positions, in order, form the polygon ring that is tested against
            // Point.
            System.Collections.Generic.List<Vector3d> list = new System.Collections.Generic.List<Vector3d>();
            list.AddRange(Enumerable.Select<GeoVertex, Vector3d>(gleba.State.Vertices, vertex => vertex.Position));
            return GeometryOps.Polygon([.. list], null).Covers(GeometryOps.Point(Point));
        }
    }

    private sealed class PointInRingFilter
    {
        public Vector3d Point;

        /// <summary>
        /// The same polygon test as PointInGlebaFilter, but on a ring given directly as points.
        /// </summary>
        internal bool Contains(IReadOnlyList<Vector3d> ring)
        {
            return GeometryOps.Polygon(ring, null).Covers(GeometryOps.Point(Point));
        }
    }

    private sealed class RecordOfGlebaFilter
    {
        public JalteTia.Assistant.Engineering.GeoGleba Gleba;

        internal bool IncludesGleba(DivisionRecord record)
        {
            return record.Parcels.Contains(Gleba.State.Settings.Id);
        }
    }

    private sealed class SameGlebaFilter
    {
        public GeoGleba Gleba;

        internal bool IsSame(GeoGleba gleba)
        {
            return gleba.Polyline == Gleba.Polyline;
        }
    }

    private sealed class GlebaRecordFilter
    {
        public JalteTia.Assistant.Engineering.GeoGleba Gleba;

        public DivisionRecord Record;

        internal bool IncludesGleba(DivisionRecord record)
        {
            return record.Parcels.Contains(Gleba.State.Settings.Id);
        }

        /// <summary>
        /// Reverses the test of IncludesGleba: checks whether this closure's Record lists the given
        /// gleba's Id.
        /// </summary>
        internal bool InRecord(GeoGleba gleba)
        {
            return Record.Parcels.Contains(gleba.State.Settings.Id);
        }
    }

    private sealed class FirstParcelFilter
    {
        public DivisionRecord Record;

        internal bool IsFirst(GeoGleba gleba)
        {
            // Only the gleba whose Id equals the record's first parcel passes.
            return Enumerable.FirstOrDefault(Record.Parcels) == gleba.State.Settings.Id;
        }
    }

    private sealed class PlainApplyClosure
    {
        public JalteTia.Core.Model.Document Document;

        public EditorSession Session;

        public DivisionSetup Setup;

        public DivisionSolution Solution;

        public Polyline Boundary;

        public DivisionSession Split;

        internal PlainApplied Apply()
        {
            using JalteTia.Core.Model.Editing.Transaction Transaction = Document.StartTransaction(cpk.iqh.BBv());
            // The division is applied with the value stored in Split.Params under cpk.iqh.bEZ(),
            // cast to string. It runs inside one transaction that is committed before the result
            // is returned.
            PlainApplied result = GeoDivision.ApplyPlain(Session, Transaction, Setup, Solution, Boundary, (string)Split.Params[cpk.iqh.bEZ()]);
            Transaction.Commit();
            return result;
        }
    }

    private sealed class PlainFinishClosure
    {
        public JalteTia.Core.Model.Document Document;

        public DivisionAdjustment Adjustment;

        public EditorSession Session;

        public MainWindow Owner;

        internal PlainApplied Finish()
        {
            using JalteTia.Core.Model.Editing.Transaction Transaction = Document.StartTransaction(cpk.iqh.BBv());
            PlainApplied result = Adjustment.FinishPlain(Session, Transaction);
            Transaction.Commit();
            // The adjustment is cleared only after the commit, so the finished edit is recorded
            // before the window drops its adjustment.
            Owner.SetAdjustmentQuietly(Document, null!);
            return result;
        }
    }

    private sealed class VertexPickClosure
    {
        public EditorSession Session;

        public MainWindow Owner;

        public EditorSession PromptSession;

        public Vector3d Origin;

        public DivisionSession Split;

        public int VertexIndex;

        public Func<Vector3d, IReadOnlyList<Entity>> CachedPreview;

        internal async Task PickPoint()
        {
            PointPrompt promptObj = new PointPrompt
            {
                Message = cpk.iqh.cpC(),
                BasePoint = Origin,
                Preview = CachedPreview ?? (CachedPreview = LinePreview)
            };
            PromptResult result = await PromptSession.GetPointAsync(promptObj);
            // The pick is dropped if the prompt was cancelled, or if the window's division session
            // was replaced while the prompt was awaited. Without this check, a handle could be
            // written into a session the window no longer uses.
            if (!result.IsOk || Owner._divisionSession != Split)
            {
                return;
            }
            // The handle is set first, then the panel is refreshed, then the division is
            // re-solved. ResolveDivisionAsync therefore sees the new handle position.
            Split.SetHandle(VertexIndex, result.Point);
            Owner._divisionPanel?.Refresh();
            await Owner.ResolveDivisionAsync();
        }

        internal IReadOnlyList<Entity> LinePreview(Vector3d point)
        {
            // Draws on the layer named by cpk.iqh.K(), or on the default layer when that lookup
            // gives null.
            return [new Line(Owner._document.Layers[cpk.iqh.K()] ?? Owner._document.DefaultLayer, Origin, point)];
        }
    }

    private sealed partial class DivisionVertexMoveClosure
    {
        public Vector3d BasePoint;

        public DivisionRecord Record;

        public int Vertex;

        public MainWindow.VertexPickClosure Pick;

        public Func<Vector3d, IReadOnlyList<Entity>> PreviewCache;

        /// <summary>Asks for the vertex's new point (rubber line from its old one) and moves the
        /// division vertex there.</summary>
        internal async System.Threading.Tasks.Task MoveVertexAsync()
        {
            PromptResult result = await Pick.PromptSession.GetPointAsync(new PointPrompt
            {
                Message = cpk.iqh.cpC(),
                BasePoint = BasePoint,
                Preview = PreviewCache ??= RubberLine
            });
            if (!result.IsOk) return;
            // The panel is refreshed only when MoveDivisionVertex reports that the vertex moved.
            if (Pick.Owner.MoveDivisionVertex(Record, Vertex, result.Point)) Pick.Owner._divisionPanel?.Refresh();
        }

        internal IReadOnlyList<Entity> RubberLine(Vector3d point)
        {
            // Same layer fallback as LinePreview, drawn from the vertex's old point to the cursor.
            return [new Line(Pick.Owner._document.Layers[cpk.iqh.K()] ?? Pick.Owner._document.DefaultLayer, BasePoint, point)];
        }
    }
}
