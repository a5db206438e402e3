/*
 * Runs an interactive grip edit on a selection, starting from a grip the user picked. RunAsync
 * keeps one EditBase state across a loop of mode steps (stretch, move, rotate, scale, mirror).
 * Each step prompts once, previews the result while the cursor moves, and returns an EditStep that
 * tells the loop what to do next. A picked value is committed in its own transaction through
 * Place, or inline for stretch, and counted in Operations so that undo can only reach back as far
 * as this run's edits. Stretched and ApplyEdit compute each grip edit on a clone and then copy the
 * result onto the live entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core.Dimensioning;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Localization;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Grip editing of a selection: the picked grip drives a cycle of stretch,
/// move, rotate, scale and mirror modes, with copy, base point and undo
/// options. Every applied edit is its own undo entry.
/// </summary>
public static partial class GripEdit
{
    /// <summary>Nome local do comando.</summary>
    public const string LocalName = "ESTICAR";

    private const string KeywordPrompt = "[Ponto base/Copiar/Desfazer/Sair]:";
    private const string ReferenceKeywordPrompt = "[Ponto base/Copiar/Desfazer/Referência/Sair]:";

    public const string NothingToUndo = "Nada a desfazer.";
    public const string PointsMustDiffer = "Os pontos devem ser diferentes.";

    /// <summary>
    /// Parsed once from the local and global keyword strings and shared by the prompt of every
    /// step.
    /// </summary>
    private static readonly KeywordList GripKeywords =
        KeywordList.Parse(GripStrings.KeywordsLocal, GripStrings.KeywordsGlobal);

    /// <summary>
    /// Any mode other than the four named here falls through to the mirror title. UndoName below
    /// maps modes the same way.
    /// </summary>
    public static string Title(GripMode mode) => mode switch
    {
        GripMode.Stretch => GripStrings.Title,
        GripMode.Move => GripStrings.MoveTitle,
        GripMode.Rotate => GripStrings.RotateTitle,
        GripMode.Scale => GripStrings.ScaleTitle,
        _ => GripStrings.MirrorTitle
    };

    public static string UndoName(GripMode mode) => mode switch
    {
        GripMode.Stretch => GripStrings.Undo,
        GripMode.Move => GripStrings.MoveUndo,
        GripMode.Rotate => GripStrings.RotateUndo,
        GripMode.Scale => GripStrings.ScaleUndo,
        _ => GripStrings.MirrorUndo
    };

    /// <summary>Edição por grips: esticar, mover, girar, escalar ou espelhar a seleção.</summary>
    public static async Task RunAsync(EditorSession s, IReadOnlyList<Entity> selection,
        Vector3d grip, double tolerance)
    {
        // Only entities with a grip within tolerance of the picked point take part in stretching.
        // The move, rotate, scale and mirror modes act on the whole selection.
        var targets = selection.Select(entity => (Entity: entity, Index: GripIndex(entity, grip, tolerance)))
            .Where(t => t.Index >= 0).ToList();
        // If no selected entity has a grip at the picked point, the command ends without
        // prompting.
        if (targets.Count == 0)
            return;

        var entities = selection.ToList();
        var state = new EditBase { BasePoint = grip };
        // Seeds the session's last point with the grip, alongside making it the base point of the
        // first step.
        s.LastPoint = grip;
        var mode = GripMode.Stretch;
        var announce = true;

        while (true)
        {
            // The mode line is written once per mode change or copy toggle, not on every
            // re-prompt.
            if (announce)
            {
                s.WriteLine(GripStrings.ModePrefix + Title(mode)
                    + (state.Copy ? GripStrings.CopySuffix : string.Empty) + GripStrings.ModeSuffix);
                announce = false;
            }

            var step = mode switch
            {
                GripMode.Stretch => await StretchStepAsync(s, targets, state),
                GripMode.Move => await MoveStepAsync(s, entities, state),
                GripMode.Rotate => await RotateStepAsync(s, entities, state),
                GripMode.Scale => await ScaleStepAsync(s, entities, state),
                _ => await MirrorStepAsync(s, entities, state)
            };

            switch (step.Kind)
            {
                case StepKind.Exit:
                    return;

                case StepKind.Next:
                    // Advances to the mode with the next underlying value, wrapping back to 0
                    // after 4.
                    mode = (GripMode)(((int)mode + 1) % 5);
                    // The scale reference length belongs to one visit of a mode, so it is dropped
                    // whenever the mode changes.
                    state.Reference = null;
                    announce = true;
                    break;

                case StepKind.Mode:
                    mode = step.Mode;
                    state.Reference = null;
                    announce = true;
                    break;

                // Without copy, a single committed edit ends the command. With copy on, the loop
                // prompts again so that several copies can be placed.
                case StepKind.Done:
                    if (!state.Copy)
                        return;
                    break;

                case StepKind.Copy:
                    // Copy is only ever switched on here; nothing in this loop switches it off.
                    state.Copy = true;
                    announce = true;
                    break;

                case StepKind.BasePoint:
                    var picked = await s.GetPointAsync(new PointPrompt { Message = GripStrings.BasePoint });
                    // A cancelled or failed pick keeps the previous base point.
                    if (picked.IsOk)
                        state.BasePoint = picked.Point;
                    break;

                case StepKind.Undo:
                    // Operations counts only the edits committed in this run, so undo never
                    // reaches document history from before the command started.
                    if (state.Operations > 0)
                    {
                        s.Document.Undo.Undo(1);
                        state.Operations--;
                    }
                    else
                    {
                        s.WriteLine(GripStrings.NothingToUndo);
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Maps a prompt result to a loop action. It returns null only for a status that is neither
    /// cancel, none nor keyword, which the step methods treat as a picked value to apply.
    /// </summary>
    private static EditStep? ParseStep(PromptResult result)
    {
        if (result.IsCancel || result.IsKeyword(GripStrings.Exit) || result.IsKeyword(GripStrings.ExitGlobal))
            return new EditStep(StepKind.Exit);

        // An empty answer (Enter) moves on to the next mode.
        if (result.Status == PromptStatus.None)
            return new EditStep(StepKind.Next);

        if (result.Status != PromptStatus.Keyword)
            return null;

        var keyword = result.Keyword;
        if (keyword == GripStrings.ModeStretch)
            return new EditStep(StepKind.Mode, GripMode.Stretch);
        if (keyword == GripStrings.ModeMove)
            return new EditStep(StepKind.Mode, GripMode.Move);
        if (keyword == GripStrings.ModeRotate)
            return new EditStep(StepKind.Mode, GripMode.Rotate);
        if (keyword == GripStrings.ModeScale)
            return new EditStep(StepKind.Mode, GripMode.Scale);
        if (keyword == GripStrings.ModeMirror)
            return new EditStep(StepKind.Mode, GripMode.Mirror);
        if (keyword == GripStrings.Base)
            return new EditStep(StepKind.BasePoint);
        if (keyword == GripStrings.Copy)
            return new EditStep(StepKind.Copy);
        if (keyword == GripStrings.UndoKeyword)
            return new EditStep(StepKind.Undo);
        if (keyword == GripStrings.Reference)
            return new EditStep(StepKind.Reference);

        // An unrecognised keyword makes the loop prompt again in the same mode.
        return new EditStep(StepKind.Retry);
    }

    private static async Task<EditStep> StretchStepAsync(EditorSession session,
        List<(Entity Entity, int Index)> targets, EditBase state)
    {
        var basePoint = state.BasePoint;
        // The preview passes the session to Stretched so that dimensions are regenerated while
        // dragging. The committed edit below calls Stretched without it.
        var result = await session.GetPointAsync(new PointPrompt
        {
            Message = GripStrings.StretchPrompt,
            Keywords = GripKeywords,
            BasePoint = basePoint,
            AllowNone = true,
            Preview = point => targets.Select(t => Stretched(t.Entity, t.Index, point - basePoint, session)).ToList()
        });

        var step = ParseStep(result);
        if (step.HasValue)
            return step.Value.Kind == StepKind.Reference ? new EditStep(StepKind.Retry) : step.Value;

        using (var transaction = session.StartTransaction(UndoName(GripMode.Stretch)))
        {
            foreach (var (entity, index) in targets)
            {
                // Every target uses the same displacement from the base point to the picked point.
                // For example, base (2,2) and pick (5,3) move each target's grip by (3,1).
                var stretched = Stretched(entity, index, result.Point - basePoint);
                if (state.Copy)
                {
                    // The copy is given handle 0 instead of the original's handle before it is
                    // added as a new entity.
                    stretched.Handle = 0;
                    transaction.Add(stretched, null);
                }
                else
                {
                    // The live entity is registered with the transaction before ApplyEdit writes
                    // the clone's geometry into it, so the original object stays in the document
                    // rather than being replaced by the clone.
                    transaction.Modify(entity, null);
                    ApplyEdit(stretched, entity);
                }
            }

            transaction.Commit();
        }

        state.Operations++;
        return new EditStep(StepKind.Done);
    }

    private static async Task<EditStep> MoveStepAsync(EditorSession session, List<Entity> entities, EditBase state)
    {
        var basePoint = state.BasePoint;
        var result = await session.GetPointAsync(new PointPrompt
        {
            Message = GripStrings.MovePrompt,
            Keywords = GripKeywords,
            BasePoint = basePoint,
            AllowNone = true,
            Preview = point => LinearTransforms.Preview(entities,
                LinearTransforms.Move(point - basePoint), null)
        });

        var step = ParseStep(result);
        if (step.HasValue)
            return step.Value.Kind == StepKind.Reference ? new EditStep(StepKind.Retry) : step.Value;

        return Place(session, entities, state, GripMode.Move,
            LinearTransforms.Move(result.Point - basePoint));
    }

    private static async Task<EditStep> ScaleStepAsync(EditorSession session, List<Entity> entities, EditBase state)
    {
        var basePoint = state.BasePoint;
        // With no reference length the picked distance is used directly as the scale factor. For
        // example, with reference 2 and a picked distance of 5 the factor is 5 / 2 = 2.5.
        var reference = state.Reference.GetValueOrDefault(1.0);
        var result = await session.GetDistanceAsync(new DistancePrompt
        {
            Message = (state.Reference.HasValue ? GripStrings.ScaleLengthPrompt : GripStrings.ScalePrompt)
                + GripStrings.ScaleKeywords,
            Keywords = GripKeywords,
            BasePoint = basePoint,
            AllowNone = true,
            Preview = point =>
            {
                var distance = Vector3d.Distance(basePoint, point);
                // A zero or near-zero distance would give a zero scale, so the preview shows
                // nothing until the cursor leaves the base point.
                return distance > 1e-12
                    ? LinearTransforms.Preview(entities,
                        LinearTransforms.Scale(basePoint, distance / reference), session.TextOptions)
                    : Array.Empty<Entity>();
            }
        });

        var step = ParseStep(result);
        if (step.HasValue)
        {
            if (step.Value.Kind != StepKind.Reference)
                return step.Value;

            // The reference length defaults to the session's last reference, and an accepted value
            // also becomes the new default for later scale commands.
            var referenceResult = await session.GetDistanceAsync(new DistancePrompt
            {
                Message = GripStrings.ReferenceLength + session.FormatLinear(session.Defaults.ScaleReference)
                    + GripStrings.DefaultClose,
                Default = session.Defaults.ScaleReference
            });
            if (referenceResult.IsOk)
            {
                state.Reference = referenceResult.Value;
                session.Defaults.ScaleReference = referenceResult.Value;
            }

            // After a reference is set, the step re-prompts, and the prompt switches to the length
            // message because state.Reference now has a value.
            return new EditStep(StepKind.Retry);
        }

        return Place(session, entities, state, GripMode.Scale,
            LinearTransforms.Scale(basePoint, result.Value / reference));
    }

    private static async Task<EditStep> MirrorStepAsync(EditorSession session, List<Entity> entities, EditBase state)
    {
        var basePoint = state.BasePoint;
        var result = await session.GetPointAsync(new PointPrompt
        {
            Message = GripStrings.MirrorPrompt,
            Keywords = GripKeywords,
            BasePoint = basePoint,
            AllowNone = true,
            Preview = point => ArcMath.Distance2d(basePoint, point) > 1e-12
                ? LinearTransforms.Preview(entities,
                    LinearTransforms.Mirror(basePoint, point), session.TextOptions)
                : Array.Empty<Entity>()
        });

        var step = ParseStep(result);
        if (step.HasValue)
            return step.Value.Kind == StepKind.Reference ? new EditStep(StepKind.Retry) : step.Value;

        // Rejects a zero-length axis on commit as well, with a message and a fresh prompt.
        if (ArcMath.Distance2d(basePoint, result.Point) <= 1e-12)
        {
            session.WriteLine(GripStrings.PointsMustDiffer);
            return new EditStep(StepKind.Retry);
        }

        return Place(session, entities, state, GripMode.Mirror,
            LinearTransforms.Mirror(basePoint, result.Point));
    }

    /// <summary>
    /// Apply <paramref name="transform"/> to the entities (or to copies of
    /// them) as one undo entry.
    /// </summary>
    private static EditStep Place(EditorSession session, List<Entity> entities, EditBase state,
        GripMode mode, Matrix3d transform)
    {
        using (var transaction = session.StartTransaction(UndoName(mode)))
        {
            if (state.Copy)
                LinearTransforms.Copy(transaction, session.Document, entities, transform,
                    session.TextOptions);
            else
                LinearTransforms.Apply(transaction, entities, transform, session.TextOptions);
            transaction.Commit();
        }

        // Every committed placement counts toward the undo budget in RunAsync.
        state.Operations++;
        return new EditStep(StepKind.Done);
    }

    /// <summary>
    /// Returns the position, in GetGripPoints order, of the first grip within tolerance of the
    /// point in XY, or -1. For example, grips (0,0), (5,0), (10,0), point (5.1,0) and tolerance 0.2
    /// give 1.
    /// </summary>
    public static int GripIndex(Entity e, Vector3d point, double tolerance)
    {
        var index = 0;
        foreach (var grip in e.GetGripPoints())
        {
            if (ArcMath.Distance2d(grip, point) <= tolerance)
                return index;
            index++;
        }

        return -1;
    }

    /// <summary>
    /// Done means an edit was committed, Next means Enter was pressed, Mode means a mode keyword,
    /// and Retry re-prompts the current mode. Kinds with no case in RunAsync, such as Retry, simply
    /// loop again.
    /// </summary>
    private enum StepKind
    {
        Done,
        Next,
        Mode,
        Copy,
        BasePoint,
        Undo,
        Reference,
        Exit,
        Retry
    }

    private sealed class EditBase
    {
        /// <summary>
        /// The point that step displacements, scale centres and mirror axes are measured from. It
        /// starts at the picked grip.
        /// </summary>
        public Vector3d BasePoint { get; set; }
        public bool Copy { get; set; }
        /// <summary>
        /// The number of edits committed during this run that the undo option may still take back.
        /// </summary>
        public int Operations { get; set; }
        /// <summary>
        /// The scale reference length for the current visit to scale mode, or null when none was
        /// given.
        /// </summary>
        public double? Reference { get; set; }
    }

    /// <summary>
    /// Mode is read only when Kind is Mode.
    /// </summary>
    private readonly record struct EditStep(StepKind Kind, GripMode Mode = GripMode.Stretch);

    /// <summary>
    /// Move grip <paramref name="index"/> of <paramref name="original"/> by
    /// <paramref name="delta"/>: line ends move, arcs solve through
    /// three-point construction, circle grips change the radius, planar
    /// polyline vertices and segment midpoints move in the XY plane, and
    /// every other case translates the entity as a whole. The original is
    /// never modified.
    /// </summary>
    public static Entity Stretched(Entity original, int index, Vector3d delta, EditorSession? session = null)
    {
        // All edits go to the clone. Rigid is tested on the clone, whose normal matches the
        // original's.
        var stretched = original.Clone();
        var rigid = RigidPlanar(stretched);

        switch (stretched)
        {
            case Dimension dimension when DimensionBuilder.Supports(dimension):
                // With a session, the dimension's block is rebuilt at once for preview. Without
                // one, ApplyEdit marks it stale instead.
                dimension.MoveGrip(index, delta);
                if (session != null)
                    new DimensionBuilder(session.Document, session.TextMeasurer).Regenerate(dimension, false);
                break;

            case JalteTia.Core.Entities.Line line:
                // Grip 0 moves the start point and grip 2 the end point. Any other grip index
                // translates the whole line.
                if (index == 0)
                    line.Start += delta;
                else if (index == 2)
                    line.End += delta;
                else
                    stretched.TransformBy(Matrix3d.Translation(delta));
                break;

            case JalteTia.Core.Entities.Arc arcEntity when index < 3 && rigid:
                // The arc is rebuilt through its first three grips with the dragged one displaced.
                // If ThreePoint returns null, the clone keeps the original arc.
                var points = original.GetGripPoints().ToList().Take(3).ToArray();
                points[index] += delta;
                var def = ArcMath.ThreePoint(points[0], points[1], points[2]);
                if (def != null)
                {
                    arcEntity.Center = def.Value.Center;
                    arcEntity.Radius = def.Value.Radius;
                    arcEntity.StartAngle = def.Value.Start;
                    arcEntity.EndAngle = def.Value.End;
                }

                break;

            // Arcs that are not flat on +Z, or grips past the third, are only translated.
            case JalteTia.Core.Entities.Arc:
                stretched.TransformBy(Matrix3d.Translation(delta));
                break;

            // Grip 0 falls to the default translation. Another grip sets the radius to the XY
            // distance from the centre to the moved grip, never below 1e-9. For example, centre
            // (0,0), grip (5,0) and delta (1,0) give radius 6.
            case Circle circle when index > 0 && rigid:
                var target = original.GetGripPoints().ElementAt(index) + delta;
                circle.Radius = Math.Max(1e-9, ArcMath.Distance2d(circle.Center, target));
                break;

            // Vertex grips come first in index order and move in XY only; the Z of the delta is
            // dropped.
            case Polyline polyline when rigid && !polyline.Is3D && index < polyline.Vertices.Count:
                polyline.Vertices[index] = polyline.Vertices[index] with
                {
                    Location = polyline.Vertices[index].Location + new Vector3d(delta.X, delta.Y, 0)
                };
                break;

            case Polyline polyline when rigid && !polyline.Is3D:
                // Segment midpoint grips follow the vertices. For example, with 4 vertices, index
                // 5 is segment 1. Indices past the last segment translate the whole polyline.
                var segment = index - polyline.Vertices.Count;
                if (segment < polyline.SegmentCount)
                    PolylineMidGrip(polyline, segment, new Vector3d(delta.X, delta.Y, 0));
                else
                    stretched.TransformBy(Matrix3d.Translation(delta));
                break;

            // Control points are edited only for splines without fit points; other splines fall to
            // translation.
            case JalteTia.Core.Entities.Spline spline when spline.FitPoints.Count == 0 && index < spline.ControlPoints.Count:
                spline.ControlPoints[index] += delta;
                break;

            case Leader leader when index < leader.Vertices.Count:
                leader.Vertices[index] += delta;
                break;

            // Grips 0 to 7 stretch the frame. A result that is not wider and taller than 1e-6
            // translates the viewport instead.
            case PaperViewport viewport when !viewport.IsPaperView && index >= 0 && index < 8:
                var frame = viewport.Stretch(index, delta);
                if (frame.Width > 1e-6 && frame.Height > 1e-6)
                    viewport.SetFrame(frame);
                else
                    stretched.TransformBy(Matrix3d.Translation(delta));
                break;

            // Grip 0 moves the whole insert by default. Grip n above 0 moves the n-th gripped
            // attribute, or the whole insert if there is no such attribute.
            case Insert insert when index > 0:
                var attribute = insert.GrippedAttributes().ElementAtOrDefault(index - 1);
                if (attribute != null)
                    attribute.TransformBy(Matrix3d.Translation(delta));
                else
                    stretched.TransformBy(Matrix3d.Translation(delta));
                break;

            default:
                stretched.TransformBy(Matrix3d.Translation(delta));
                break;
        }

        return stretched;
    }

    /// <summary>
    /// Drag the middle grip of segment <paramref name="segment"/> of a
    /// planar polyline: a straight segment translates with both its
    /// vertices; a curved one reshapes its arc with the grip as the new
    /// midpoint, through-point style.
    /// </summary>
    private static void PolylineMidGrip(Polyline entity, int segment, Vector3d delta)
    {
        // For the last segment this wraps to vertex 0, the closing segment of a closed polyline.
        var next = (segment + 1) % entity.Vertices.Count;
        var vertex = entity.Vertices[segment];

        if (Bulge.IsStraight(vertex.Bulge))
        {
            // A straight segment moves both of its end vertices by the same delta, so the segment
            // shifts in parallel.
            entity.Vertices[segment] = vertex with { Location = vertex.Location + delta };
            entity.Vertices[next] = entity.Vertices[next] with { Location = entity.Vertices[next].Location + delta };
            return;
        }

        // A curved segment is reshaped to pass through its old midpoint plus the delta.
        PolylineGrips.ArcThrough(entity, segment, entity.SegmentMidpoint(segment) + delta);
    }

    /// <summary>
    /// Apply <see cref="Stretched"/>-style edits back from the
    /// <paramref name="edited"/> clone onto the committing
    /// <paramref name="entity"/>, preserving its derived data.
    /// </summary>
    private static void ApplyEdit(Entity edited, Entity entity)
    {
        // Only geometry fields are copied onto the committing entity, so its other properties are
        // kept. Both the entity and the clone must be of the same type for a specific case to
        // match.
        switch ((entity, edited))
        {
            case (JalteTia.Core.Entities.Line e, JalteTia.Core.Entities.Line src):
                e.Start = src.Start;
                e.End = src.End;
                break;

            case (JalteTia.Core.Entities.Arc e, JalteTia.Core.Entities.Arc src):
                e.Center = src.Center;
                e.Radius = src.Radius;
                e.StartAngle = src.StartAngle;
                e.EndAngle = src.EndAngle;
                break;

            case (Circle e, Circle src):
                e.Center = src.Center;
                e.Radius = src.Radius;
                break;

            case (Polyline e, Polyline src):
                e.Vertices.Clear();
                e.Vertices.AddRange(src.Vertices);
                break;

            case (JalteTia.Core.Entities.Spline e, JalteTia.Core.Entities.Spline src):
                e.ControlPoints.Clear();
                e.ControlPoints.AddRange(src.ControlPoints);
                e.FitPoints.Clear();
                e.FitPoints.AddRange(src.FitPoints);
                break;

            case (Leader e, Leader src):
                e.Vertices.Clear();
                e.Vertices.AddRange(src.Vertices);
                break;

            case (PaperViewport e, PaperViewport src):
                e.Center = src.Center;
                e.Width = src.Width;
                e.Height = src.Height;
                e.ViewHeight = src.ViewHeight;
                e.ViewCenter = src.ViewCenter;
                break;

            // Attributes are copied pairwise only when the counts match. A mismatch falls to the
            // default translation.
            case (Insert e, Insert src) when src.Attributes.Count == e.Attributes.Count:
                e.InsertPoint = src.InsertPoint;
                for (var i = 0; i < e.Attributes.Count; i++)
                {
                    e.Attributes[i].InsertPoint = src.Attributes[i].InsertPoint;
                    e.Attributes[i].AlignmentPoint = src.Attributes[i].AlignmentPoint;
                }

                break;

            case (Dimension e, Dimension src) when DimensionBuilder.Supports(e):
                e.FirstPoint = src.FirstPoint;
                e.SecondPoint = src.SecondPoint;
                e.DefinitionPoint = src.DefinitionPoint;
                e.TextMiddlePoint = src.TextMiddlePoint;
                e.ChordPoint = src.ChordPoint;
                e.ArcPoint = src.ArcPoint;
                e.TextLocation = src.TextLocation;
                e.IsTextUserPositioned = src.IsTextUserPositioned;
                // The commit path stretches the dimension without a session, so its block is
                // flagged for regeneration rather than rebuilt here.
                e.IsBlockStale = true;
                break;

            default:
                // For any other type only a translation carries over, taken from how far the
                // clone's first grip moved.
                entity.TransformBy(Matrix3d.Translation(DeltaOf(edited, entity)));
                break;
        }
    }

    /// <summary>
    /// True when the entity's normal points along +Z, so grip edits can stay
    /// in the XY plane.
    /// </summary>
    private static bool RigidPlanar(Entity entity)
    {
        // Only circles and polylines have their normal checked; every other entity counts as
        // planar.
        var normal = entity switch
        {
            Circle c => c.Normal,
            Polyline p => p.Normal,
            _ => Vector3d.UnitZ
        };
        // The normal must point along +Z to within 1e-12. A normal of (0,0,-1) is not rigid, so
        // those entities are translated instead of reshaped.
        return Math.Abs(normal.X) < 1e-12 && Math.Abs(normal.Y) < 1e-12 && normal.Z > 0;
    }

    private static Vector3d DeltaOf(Entity edited, Entity entity)
    {
        // The displacement is the offset between the first grips of the clone and the entity. For
        // example, (3,4) and (1,1) give (2,3).
        var point = edited.GetGripPoints().FirstOrDefault();
        var first = entity.GetGripPoints().FirstOrDefault();
        return point - first;
    }
}
