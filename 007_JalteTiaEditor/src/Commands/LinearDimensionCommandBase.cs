/*
 * Builds a linear or aligned dimension interactively. RunAsync gets two definition points, either
 * typed in or taken from a picked line, arc, circle or polyline segment through
 * SelectSourceGeometryAsync, which also returns a closure that links the dimension to that object.
 * It then loops on a placement prompt whose keywords change the text, the text angle or a fixed
 * rotation, and previews a clone through GeometryAt. Finally it regenerates the dimension and adds
 * it inside one transaction. The two sealed subclasses differ only in IsAligned.
 */
using JalteTia.Core.Dimensioning;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Shared flow of the linear and aligned dimension commands: two definition
/// points (or a picked object), then a placement point, with options for the
/// text, the text angle and a horizontal, vertical or rotated measurement.
/// </summary>
public abstract class LinearDimensionCommandBase : EditorCommand
{
    /// <summary>
    /// Decides the dimension type, whether GeometryAt sets Rotation, how Measurement computes the
    /// length, which keyword list is shown first and how a picked circle's axis is chosen.
    /// </summary>
    protected abstract bool IsAligned { get; }

    /// <summary>
    /// Parsed once per process from two resource strings. This list is offered while rotating is
    /// true, and AlignedOptions is offered otherwise.
    /// </summary>
    private static readonly KeywordList RotatedOptions = KeywordList.Parse(
        ResourceService.String(StringId.KwDimRotatedList),
        ResourceService.String(StringId.KwDimRotatedListLocal));
    private static readonly KeywordList AlignedOptions = KeywordList.Parse(
        ResourceService.String(StringId.KwDimAlignedList),
        ResourceService.String(StringId.KwDimAlignedListLocal));

    public override async Task RunAsync(EditorSession session)
    {
        // AllowNone lets a bare Enter come back as PromptStatus.None, which switches to picking an
        // object instead of typing points.
        PromptResult firstPoint = await session.GetPointAsync(
            new PointPrompt { Message = ResourceService.String(StringId.AskDimOrigin), AllowNone = true });
        if (firstPoint.IsCancel) return;

        Vector3d origin;
        Vector3d at;
        Action<Dimension>? preassociate = null;
        if (firstPoint.Status == PromptStatus.None)
        {
            // Bare Enter: pick an object whose end points become the two
            // definition points of the dimension.
            (Vector3d Origin, Vector3d At, Action<Dimension>? Preassociate)? selected = await SelectSourceGeometryAsync(session);
            // A null result means the object pick was cancelled, so the command ends without
            // creating anything.
            if (selected is null) return;
            (origin, at, preassociate) = selected.Value;
        }
        else
        {
            origin = firstPoint.Point;

            PromptResult secondPoint = await session.GetPointAsync(
                new PointPrompt { Message = ResourceService.String(StringId.AskDimL2), BasePoint = origin });
            // Any status other than Ok, including a bare Enter here, ends the command.
            if (!secondPoint.IsOk) return;
            at = secondPoint.Point;
        }

        // Points typed by hand carry no object link, so in linked associativity mode the user is
        // told that this dimension will not follow any geometry.
        if (session.Document.Settings.DimensionAssociativity == AssociativeDimensions.Linked && preassociate is null)
        {
            session.WriteLine(ResourceService.String(StringId.RuntimeDimensionAutoSourceMissing));
        }

        Dimension dimension = DimensionTools.NewDimension(session,
            IsAligned ? DimensionType.Aligned : DimensionType.Rotated);
        dimension.FirstPoint = origin;
        dimension.SecondPoint = at;
        // Runs only after both definition points are set, because the links attach to the first
        // and second extension line points of this dimension.
        preassociate?.Invoke(dimension);

        DimensionStyle style = dimension.EffectiveStyle(session.Document);
        double? fixedRotation = null;
        // Linear commands start in rotating mode, where the rotation follows AutoRotation until
        // Horizontal, Vertical or Rotated fixes it. Aligned commands never set Rotation.
        bool rotating = !IsAligned;
        while (true)
        {
            KeywordList options = rotating ? RotatedOptions : AlignedOptions;
            // The location message is used only for a linear dimension after Horizontal or
            // Vertical has fixed its rotation.
            string prompt = rotating || IsAligned
                ? $"{ResourceService.String(StringId.AskDimPlacement)}{options.Display}{ResourceService.String(StringId.AskUseGenericDefault)}"
                : $"{ResourceService.String(StringId.AskDimLocation)}{options.Display}{ResourceService.String(StringId.AskUseGenericDefault)}";
            PromptResult point = await session.GetPointAsync(new PointPrompt
            {
                Message = prompt,
                Keywords = options,
                Preview = cursor => new Entity[]
                {
                    GeometryAt(session, dimension.Clone() as Dimension ?? dimension, cursor, fixedRotation),
                },
                InvalidMessage = ResourceService.String(StringId.RuntimeAlignedInvalid),
            });
            if (point.IsCancel) return;
            if (point.IsOk)
            {
                // Regeneration is skipped here because the transaction below regenerates the
                // dimension before adding it.
                GeometryAt(session, dimension, point.Point, fixedRotation, false);
                break;
            }

            if (point.IsKeyword(ResourceService.String(StringId.KwDimMText)) || point.IsKeyword(ResourceService.String(StringId.KwDimMTextLocal)))
            {
                // Measurement is filled in first so that MessageText can show the current length
                // as the default text. Without a fixed rotation, the result's point picks the
                // automatic direction.
                dimension.Measurement = Measurement(dimension, fixedRotation, point.Point);
                string defaultText = DimensionTools.MessageText(dimension, style);
                PromptResult line = await session.GetStringAsync(
                    $"{ResourceService.String(StringId.AskDimTextLiteral)}{defaultText}{ResourceService.String(StringId.AskDefaultSuffix)}", true);
                if (line.IsCancel) return;
                // An empty answer keeps the generated text and leaves TextOverride unset.
                if (line.Text.Length > 0) dimension.TextOverride = line.Text;
            }
            else if (point.IsKeyword(ResourceService.String(StringId.KwDimTextAngle)))
            {
                PromptResult angle = await session.GetAngleAsync(new AnglePrompt
                {
                    Message = ResourceService.String(StringId.AskDimTextAngle),
                    IsDirection = true,
                });
                if (angle.IsCancel) return;
                dimension.TextRotation = angle.Value;
            }
            else if (point.IsKeyword(ResourceService.String(StringId.KwDimHorizontal)))
            {
                fixedRotation = 0;
                rotating = false;
            }
            else if (point.IsKeyword(ResourceService.String(StringId.KwDimVertical)))
            {
                // Vertical is stored as π/2 radians, and Horizontal as 0.
                fixedRotation = Math.PI / 2;
                rotating = false;
            }
            else if (point.IsKeyword(ResourceService.String(StringId.KwDimRotated)))
            {
                PromptResult angle = await session.GetAngleAsync(new AnglePrompt
                {
                    Message = $"{ResourceService.String(StringId.AskDimRotation)}"
                              + $"{session.FormatDegrees(session.Angles.WorldToDirection(session.Defaults.DimensionRotation))}{ResourceService.String(StringId.AskDefaultSuffix)}",
                    Default = session.Defaults.DimensionRotation,
                    IsDirection = true,
                });
                if (angle.IsCancel) return;
                fixedRotation = angle.Value;
                // The answer becomes the default for the next Rotated prompt, and rotating
                // switches back to the rotated keyword list.
                session.Defaults.DimensionRotation = angle.Value;
                rotating = true;
            }
        }

        using (Transaction t = session.StartTransaction(LocalName))
        {
            // Regenerate runs before Add so that the entity is stored with up-to-date geometry.
            // The using block disposes the transaction even if a step throws.
            DimensionTools.Regenerate(session, dimension, t);
            t.Add(dimension);
            t.Commit();
        }
        // Remembered as the last dimension made in this session.
        session.Defaults.LastDimension = dimension;
        session.WriteLine(ResourceService.String(StringId.MsgDimCreated) + DimensionTools.MessageText(dimension, style));
    }

    private Dimension GeometryAt(EditorSession session, Dimension dimension, Vector3d point, double? fixedRotation, bool regenerate = true)
    {
        dimension.DefinitionPoint = point;
        // An aligned dimension keeps the direction of its definition points. A linear one takes
        // the fixed rotation, or AutoRotation from the placement point when none is fixed.
        if (!IsAligned) dimension.Rotation = fixedRotation ?? AutoRotation(dimension.FirstPoint, dimension.SecondPoint, point);
        if (regenerate) new DimensionBuilder(session.Document, session.TextMeasurer).Regenerate(dimension, false);
        return dimension;
    }

    private double Measurement(Dimension dimension, double? fixedRotation, Vector3d point)
    {
        // For example, with points (0,0) and (3,4), an aligned dimension measures 5. A rotated one
        // measures |projection| on its axis: 3 at rotation 0 and 4 at π/2.
        if (IsAligned) return (dimension.SecondPoint - dimension.FirstPoint).Length;
        double rotation = fixedRotation ?? AutoRotation(dimension.FirstPoint, dimension.SecondPoint, point);
        Vector3d axis = new(Math.Cos(rotation), Math.Sin(rotation), 0);
        return Math.Abs(Vector3d.Dot(dimension.SecondPoint - dimension.FirstPoint, axis));
    }

    /// <summary>
    /// Measures vertically (90°) when the placement point lies farther outside the
    /// horizontal extent of the definition points than outside their vertical
    /// extent, and horizontally otherwise.
    /// </summary>
    public static double AutoRotation(Vector3d p1, Vector3d p2, Vector3d at)
    {
        double minX = Math.Min(p1.X, p2.X), maxX = Math.Max(p1.X, p2.X);
        double minY = Math.Min(p1.Y, p2.Y), maxY = Math.Max(p1.Y, p2.Y);
        // These are distances outside the bounding box of the two points, and zero when inside.
        // For example, with p1=(0,0), p2=(10,5) and at=(15,2), xDistance is 5 and yDistance is 0,
        // giving π/2. At (5,8) the result is 0. Ties, such as a point inside the box, give 0.
        double xDistance = at.X < minX ? minX - at.X : at.X > maxX ? at.X - maxX : 0;
        double yDistance = at.Y < minY ? minY - at.Y : at.Y > maxY ? at.Y - maxY : 0;
        return xDistance > yDistance ? Math.PI / 2 : 0;
    }

    // ------------------------------------------------ bare-Enter acquisition

    /// <summary>
    /// Asks for a line, arc, circle or polyline segment and returns its end points
    /// together with a binding that links the dimension to it. Repeats until a
    /// usable object is picked or the prompt is cancelled.
    /// </summary>
    private async Task<(Vector3d Origin, Vector3d At, Action<Dimension>? Preassociate)?> SelectSourceGeometryAsync(EditorSession session)
    {
        while (true)
        {
            (Entity Entity, Vector3d Pick)? picked = await ObjectSelector.PickOneAsync(
                session,
                PickFilters.Any,
                ResourceService.String(StringId.MsgDimSelectObject),
                false);
            // A null pick means the selection was cancelled, and the caller then abandons the
            // command.
            if (picked is null) return null;

            switch (picked.Value.Entity)
            {
                case Line line:
                    return (line.Start, line.End, PreassociateGeometry(line, DimensionSnap.Start, DimensionSnap.End));
                case Arc arc:
                    EllipticArc ellipse = arc.ToArc();
                    // The arc's end points are evaluated at its start parameter and at start plus
                    // sweep.
                    return (ellipse.PointAt(ellipse.Start), ellipse.PointAt(ellipse.Start + ellipse.Sweep),
                        PreassociateGeometry(arc, DimensionSnap.Start, DimensionSnap.End));
                case Circle circle:
                    // An aligned dimension measures the diameter through the pick point, and a
                    // linear one measures the horizontal diameter. For example, a circle at (0,0)
                    // with radius 2 gives (-2,0) and (2,0), linked at parameters π and 0.
                    Vector3d horizontalAxis = IsAligned ? (picked.Value.Pick - circle.Center).Normalize() : Vector3d.UnitX;
                    double startAngle = Math.Atan2(horizontalAxis.Y, horizontalAxis.X);
                    return (circle.Center - horizontalAxis * circle.Radius, circle.Center + horizontalAxis * circle.Radius,
                        PreassociateGeometry(circle, DimensionSnap.OnCurve, DimensionSnap.OnCurve, Math.PI + startAngle, startAngle));
                case Polyline polyline when polyline.Vertices.Count > 1:
                    int segment = 0;
                    double distance = double.MaxValue;
                    // A closed polyline has one extra segment, from the last vertex back to the
                    // first, which the modulo below wraps to.
                    int segmentCount = polyline.IsClosed ? polyline.Vertices.Count : polyline.Vertices.Count - 1;
                    for (int j = 0; j < segmentCount; j++)
                    {
                        Vector3d a = polyline.Vertices[j].Location;
                        Vector3d b = polyline.Vertices[(j + 1) % polyline.Vertices.Count].Location;
                        double d = DistanceToSegment(picked.Value.Pick, a, b);
                        // Strict comparison keeps the earlier segment when two are equally near
                        // the pick.
                        if (d < distance) { distance = d; segment = j; }
                    }
                    return (polyline.Vertices[segment].Location, polyline.Vertices[(segment + 1) % polyline.Vertices.Count].Location,
                        PreassociateGeometry(polyline, DimensionSnap.Start, DimensionSnap.End, segment, segment));
            }

            // Other entity kinds, and polylines with fewer than two vertices, fall through to this
            // message, and the loop asks again.
            session.WriteLine(ResourceService.String(StringId.MsgDimNoDimension));
        }

        // Links both definition points of the dimension to the picked entity.
        Action<Dimension> PreassociateGeometry(Entity entity, DimensionSnap start, DimensionSnap end, double startParameter = 0,
            double endParameter = 0)
            => dimension =>
            {
                DimensionAssociativity.Link(session, dimension, 13, entity, start, startParameter); // group code 13: first extension line point
                DimensionAssociativity.Link(session, dimension, 14, entity, end, endParameter); // group code 14: second extension line point
            };
    }

    private static double DistanceToSegment(Vector3d point, Vector3d a, Vector3d b)
    {
        Vector3d ab = b - a;
        // The projection parameter t is clamped to [0,1], so points beyond an end measure to that
        // end. A near-zero segment uses t=0, the distance to a. For example, a=(0,0), b=(4,0) and
        // point (6,3) give t=1 and a distance of √13≈3.61.
        double t = ab.LengthSquared < 1e-24 ? 0 : Math.Clamp(Vector3d.Dot(point - a, ab) / ab.LengthSquared, 0, 1);
        return (point - (a + ab * t)).Length;
    }
}

/// <summary>
/// AutoCAD's <c>DIMLINEAR</c> (<c>DIM</c> with the aligned mode off): a horizontal
/// or vertical dimension between two picked points.
/// </summary>
public sealed class DimLinearCommand : LinearDimensionCommandBase
{
    public override string Name => ResourceService.String(StringId.CmdDimLinear);
    public override string LocalName => ResourceService.String(StringId.CmdDimLinear_loc);
    public override IReadOnlyList<string> Aliases => [ResourceService.String(StringId.CmdDimLinear_alias), ResourceService.String(StringId.CmdDimLinear_alias_loc)];
    public override string Description => ResourceService.String(StringId.CmdDimLinear_desc);
    /// <summary>
    /// This makes the command create a Rotated dimension whose rotation is chosen automatically or
    /// by the Horizontal, Vertical and Rotated options.
    /// </summary>
    protected override bool IsAligned => false;
}

/// <summary>
/// AutoCAD's <c>DIMALIGNED</c> (<c>DIM</c> with the aligned mode on): a dimension
/// running parallel to the two defining points.
/// </summary>
public sealed class DimAlignedCommand : LinearDimensionCommandBase
{
    public override string Name => ResourceService.String(StringId.CmdDimAligned);
    public override string LocalName => ResourceService.String(StringId.CmdDimAligned_loc);
    public override IReadOnlyList<string> Aliases => [ResourceService.String(StringId.CmdDimAligned_alias), ResourceService.String(StringId.CmdDimAligned_alias_loc)];
    public override string Description => ResourceService.String(StringId.CmdDimAligned_desc);
    /// <summary>
    /// This makes the command create an Aligned dimension that measures the straight distance
    /// between its two definition points.
    /// </summary>
    protected override bool IsAligned => true;
}
