/*
 * Draws a rectangle as a closed polyline through an interactive prompt sequence. RunAsync first
 * asks for a corner; keywords at that prompt go to Configure, which updates the option fields kept
 * on the instance. It then asks for the opposite corner. The rotation, dimensions and area replies
 * there either change state and re-prompt, or produce the corner through GetSize/Orient or
 * GetArea. Build turns the two corners plus the current option fields into a polyline, with
 * chamfered or filleted corners when they fit. The polyline is committed in one transaction.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Input;
using JalteTia.Rendering;

namespace JalteTia.Editor.Commands;

public sealed class RectangleCommand : EditorCommand
{
    public const string FirstPrompt =
        "Especificar primeiro canto ou [CHanfro/Elevação/COncordância/espessURa/Largura]:";
    public const string SecondPrompt =
        "Especificar outro ponto de canto ou [árEa/Dimensões/Rotação]:";

    /// <summary>
    /// Each keyword list is parsed once per type from a pair of localized strings and shared by
    /// every instance.
    /// </summary>
    private static readonly KeywordList Keywords = KeywordList.Parse(AcLocalization.Il("RECTANG.firstPoint.keywords"), AcLocalization.Iz("RECTANG.firstPoint.keywords"));
    private static readonly KeywordList SecondKeywords = KeywordList.Parse(AcLocalization.Il("RECTANG.secondPoint.keywords"), AcLocalization.Iz("RECTANG.secondPoint.keywords"));
    private static readonly KeywordList AreaKeywords = KeywordList.Parse(AcLocalization.Il("RECTANG.area.keywords"), AcLocalization.Iz("RECTANG.area.keywords"));
    private static readonly KeywordList AngleKeywords = KeywordList.Parse(AcLocalization.Il("RECTANG.angle.keywords"), AcLocalization.Iz("RECTANG.angle.keywords"));

    public override string Name => AcLocalization.Il("RECTANG.name");
    public override string LocalName => AcLocalization.Iz("RECTANG.name");
    public override IReadOnlyList<string> Aliases =>
        [AcLocalization.Il("RECTANG.alias"), AcLocalization.Iz("RECTANG.alias")];
    public override string Description => AcLocalization.Il("RECTANG.description");

    // Modos persistentes.
    private double chamferX;
    private double chamferY;
    private double fillet;
    private double elevation;
    private double thickness;
    private double width;
    private double rotation;
    /// <summary>
    /// Starting size for the dimensions and area prompts; GetSize and GetArea overwrite both, so
    /// later runs on this instance default to the last size.
    /// </summary>
    private double length = 10;
    private double breadth = 10;

    /// <summary>
    /// The rotation defines a local frame with x axis (cos, sin) and y axis (-sin, cos). The
    /// diagonal is projected onto that frame and the corners are rebuilt from it, so the third
    /// corner always equals second. Example at rotation 0 with first (0,0) and second (3,2): width
    /// 3, height 2, corners (0,0),(3,0),(3,2),(0,2). At rotation π/2 the same points give width 2
    /// and height -3, so the corners are (0,0),(0,2),(3,2),(3,0).
    /// </summary>
    public static IReadOnlyList<Vector3d> Corners(Vector3d first, Vector3d second, double rotation = 0)
    {
        double cos = Math.Cos(rotation), sin = Math.Sin(rotation);
        double dxLocal = second.X - first.X, dyLocal = second.Y - first.Y;
        double width = dxLocal * cos + dyLocal * sin;
        double height = -dxLocal * sin + dyLocal * cos;
        return
        [
            first,
            new Vector3d(first.X + cos * width, first.Y + sin * width, first.Z),
            new Vector3d(first.X + cos * width - sin * height, first.Y + sin * width + cos * height, first.Z),
            new Vector3d(first.X - sin * height, first.Y + cos * height, first.Z)
        ];
    }

    public override async Task RunAsync(EditorSession session)
    {
        Announce(session);
        Vector3d firstPoint;
        // A keyword re-prompts only when Configure accepts it. Cancel, any other non-point reply,
        // or a cancelled option value ends the command without drawing.
        while (true)
        {
            PromptResult first = await session.GetPointAsync(new PointPrompt
            {
                Message = AcLocalization.Il("RECTANG.firstPoint.prompt"),
                Keywords = Keywords
            });
            if (first.IsOk)
            {
                firstPoint = first.Point;
                break;
            }
            if (first.Status != PromptStatus.Keyword || !await Configure(session, first.Keyword!))
                return;
        }
        // The layer is read once, so the preview and the committed polyline use the same layer.
        Layer layer = session.Document.CurrentLayer;
        while (true)
        {
            PromptResult second = await session.GetPointAsync(new PointPrompt
            {
                Message = AcLocalization.Il("RECTANG.secondPoint.prompt"),
                Keywords = SecondKeywords,
                BasePoint = firstPoint,
                Preview = point =>
                {
                    // The preview is rebuilt from the cursor on each move, using the current
                    // rotation and option fields; a degenerate rectangle shows nothing.
                    Polyline? preview = Build(layer, firstPoint, point);
                    return preview is null ? Array.Empty<Entity>() : [preview];
                },
                Dimensions = DynamicDimensions.Rectangle
            });
            Vector3d? corner;
            if (second.IsOk)
            {
                corner = second.Point;
            }
            else if (second.IsKeyword(AcLocalization.Il("RECTANG.secondPoint.rotation.keyword")))
            {
                PromptResult angle = await session.GetAngleAsync(new AnglePrompt
                {
                    Message = AcLocalization.Il("RECTANG.rotation.prompt") + session.FormatDegrees(session.Angles.WorldToDirection(rotation)) + AcLocalization.I("PROMPT.closeBracket"),
                    Keywords = AngleKeywords,
                    BasePoint = firstPoint,
                    IsDirection = true,
                    Default = rotation
                });
                // Cancelling the angle ends the whole command, not just this sub-prompt.
                if (angle.IsCancel)
                    break;
                if (angle.IsOk)
                    rotation = angle.Value;
                else if (angle.IsKeyword(AcLocalization.Iz("RECTANG.angle.keywords")))
                {
                    // On a keyword reply the rotation comes from two picked points instead, as the
                    // direction from start to end via Atan2. Any failed pick ends the command.
                    PromptResult start = await session.GetPointAsync(new PointPrompt
                    {
                        Message = AcLocalization.Y("AC:RECTANG.context.message.specify_first_point")
                    });
                    if (!start.IsOk)
                        break;
                    PromptResult end = await session.GetPointAsync(new PointPrompt
                    {
                        Message = AcLocalization.Il("RECTANG.angle.secondPoint.prompt"),
                        BasePoint = start.Point
                    });
                    if (!end.IsOk)
                        break;
                    rotation = Math.Atan2(end.Point.Y - start.Point.Y, end.Point.X - start.Point.X);
                }
                // Re-asks for the second corner so the preview and corner use the new rotation. If
                // the angle reply was neither a value nor the keyword, rotation stays as it was.
                continue;
            }
            else if (second.IsKeyword(AcLocalization.Il("RECTANG.secondPoint.size.keyword")))
            {
                // Null from GetSize or GetArea means a prompt there was not completed, and the
                // command ends.
                corner = await GetSize(session, layer, firstPoint);
                if (corner is null)
                    break;
            }
            else if (second.IsKeyword(AcLocalization.Il("RECTANG.secondPoint.area.keyword")))
            {
                corner = await GetArea(session, firstPoint);
                if (corner is null)
                    break;
            }
            else
            {
                break;
            }
            Polyline? polyline = Build(layer, firstPoint, corner.Value);
            // A zero-width or zero-height rectangle is reported and the user picks again, instead
            // of ending the command.
            if (polyline is null)
            {
                session.WriteLine(AcLocalization.Il("RECTANG.degenerate"));
                continue;
            }
            using var transaction = session.StartTransaction(LocalName);
            transaction.Add(polyline);
            transaction.Commit();
            // The opposite corner becomes the session's last point, which is set only after the
            // commit.
            session.LastPoint = corner.Value;
            break;
        }
    }

    /// <summary>
    /// Lists the options that differ from their zero defaults before the first prompt, so the user
    /// sees modes kept from earlier runs; nothing is printed when all are default.
    /// </summary>
    private void Announce(EditorSession session)
    {
        var items = new List<string>();
        if (chamferX > 0 || chamferY > 0)
            items.Add(AcLocalization.Il("RECTANG.option.chamfer") + session.FormatLinear(chamferX) + AcLocalization.Il("RECTANG.option.separator") + session.FormatLinear(chamferY));
        if (fillet > 0)
            items.Add(AcLocalization.I("OPTION.fillet") + session.FormatLinear(fillet));
        if (elevation != 0)
            items.Add(AcLocalization.Il("RECTANG.option.elevation") + session.FormatLinear(elevation));
        if (thickness != 0)
            items.Add(AcLocalization.Il("RECTANG.option.thickness") + session.FormatLinear(thickness));
        if (width > 0)
            items.Add(AcLocalization.Il("RECTANG.option.width") + session.FormatLinear(width));
        if (rotation != 0)
            items.Add(AcLocalization.Il("RECTANG.option.rotation") + session.FormatDegrees(session.Angles.WorldToDirection(rotation)));
        if (items.Count > 0)
            session.WriteLine(AcLocalization.Il("RECTANG.announceOptions") + string.Join(AcLocalization.Il("RECTANG.optionList.separator"), items));
    }

    /// <summary>
    /// Returns false only when an option value was cancelled, which makes RunAsync stop. An
    /// unrecognised keyword returns true and just re-prompts.
    /// </summary>
    private async Task<bool> Configure(EditorSession session, string keyword)
    {
        if (keyword == AcLocalization.Il("RECTANG.keyword.chamfer"))
        {
            // The first chamfer distance defaults to the current chamfer, or to the fillet radius
            // when no chamfer is set. The second distance defaults to whatever was just entered
            // for the first.
            double? x = await ReadDistance(session, AcLocalization.Il("RECTANG.option.chamfer.firstDistance"), chamferX > 0 ? chamferX : fillet);
            if (x is null)
                return false;
            double? y = await ReadDistance(session, AcLocalization.Il("RECTANG.option.chamfer.secondDistance"), x.Value);
            if (y is null)
                return false;
            (chamferX, chamferY, fillet) = (Math.Abs(x.Value), Math.Abs(y.Value), 0);
            return true;
        }
        if (keyword == AcLocalization.Il("RECTANG.keyword.fillet"))
        {
            double? radius = await ReadDistance(session, AcLocalization.Il("RECTANG.option.fillet"), fillet > 0 ? fillet : chamferX);
            if (radius is null)
                return false;
            (fillet, chamferX, chamferY) = (Math.Abs(radius.Value), 0, 0);
            return true;
        }
        if (keyword == AcLocalization.Il("RECTANG.keyword.elevation"))
        {
            double? z = await ReadDistance(session, AcLocalization.Il("RECTANG.option.elevation.prompt"), elevation);
            if (z is null)
                return false;
            // Elevation and thickness keep their sign, unlike chamfer, fillet and width, which go
            // through Math.Abs.
            elevation = z.Value;
            return true;
        }
        if (keyword == AcLocalization.Il("RECTANG.keyword.thickness"))
        {
            double? c = await ReadDistance(session, AcLocalization.Il("RECTANG.option.thickness.prompt"), thickness);
            if (c is null)
                return false;
            thickness = c.Value;
            return true;
        }
        if (keyword == AcLocalization.I("KEYWORD.width"))
        {
            double? w = await ReadDistance(session, AcLocalization.Il("RECTANG.option.width.prompt"), width);
            if (w is null)
                return false;
            width = Math.Abs(w.Value);
            return true;
        }
        return true;
    }

    private async Task<Vector3d?> GetSize(EditorSession session, Layer layer, Vector3d first)
    {
        // Length and breadth are committed together only after both prompts succeed. They persist
        // even if the following direction pick is cancelled.
        PromptResult x = await session.GetDistanceAsync(new DistancePrompt
        {
            Message = AcLocalization.Il("RECTANG.size.widthPrompt") + session.FormatLinear(length) + AcLocalization.I("PROMPT.closeBracket"),
            Default = length
        });
        if (!x.IsOk) return null;
        PromptResult y = await session.GetDistanceAsync(new DistancePrompt
        {
            Message = AcLocalization.Il("RECTANG.size.heightPrompt") + session.FormatLinear(breadth) + AcLocalization.I("PROMPT.closeBracket"),
            Default = breadth
        });
        if (!y.IsOk) return null;
        (length, breadth) = (x.Value, y.Value);
        // This point fixes only which side of first the rectangle lies on; its size is the entered
        // length and breadth.
        PromptResult corner = await session.GetPointAsync(new PointPrompt
        {
            Message = AcLocalization.Il("RECTANG.secondPoint.prompt"),
            Keywords = SecondKeywords,
            BasePoint = first,
            Preview = point =>
            {
                Polyline? preview = Build(layer, first, Orient(first, point));
                return preview is null ? Array.Empty<Entity>() : [preview];
            }
        });
        return corner.IsOk ? Orient(first, corner.Point) : null;
    }

    /// <summary>
    /// The signs of the cursor's offset along the rotated axes choose the quadrant; zero counts as
    /// positive. Example at rotation 0 with length 10, breadth 5, first (0,0) and cursor (-1,3):
    /// xSign -1, ySign 1, giving corner (-10,5).
    /// </summary>
    private Vector3d Orient(Vector3d first, Vector3d point)
    {
        var rotationMatrix = (cos: Math.Cos(rotation), sin: Math.Sin(rotation));
        double dx = point.X - first.X, dy = point.Y - first.Y;
        var xSign = rotationMatrix.cos * dx + rotationMatrix.sin * dy < 0 ? -1 : 1;
        var ySign = -rotationMatrix.sin * dx + rotationMatrix.cos * dy < 0 ? -1 : 1;
        var widthLocal = xSign * length;
        var heightLocal = ySign * breadth;
        return new Vector3d(first.X + rotationMatrix.cos * widthLocal - rotationMatrix.sin * heightLocal,
            first.Y + rotationMatrix.sin * widthLocal + rotationMatrix.cos * heightLocal, first.Z);
    }

    /// <summary>
    /// The default area is the current length times breadth. The area is split into a side the user
    /// enters and a side derived by division.
    /// </summary>
    private async Task<Vector3d?> GetArea(EditorSession session, Vector3d first)
    {
        PromptResult areaResult = await session.GetDistanceAsync(new DistancePrompt
        {
            Message = AcLocalization.Il("RECTANG.area.prompt") + session.FormatLinear(length * breadth) + AcLocalization.I("PROMPT.closeBracket"),
            Default = length * breadth
        });
        if (!areaResult.IsOk) return null;
        PromptResult side = await session.GetKeywordAsync(new KeywordPrompt
        {
            Message = AcLocalization.Il("RECTANG.area.sidePrompt"),
            Keywords = AreaKeywords,
            Default = AcLocalization.I("KEYWORD.width")
        });
        // Either a plain reply or a keyword reply is accepted. Only the length keyword selects the
        // length path; anything else asks for the breadth.
        if (!side.IsOk && side.Status != PromptStatus.Keyword) return null;
        bool byLength = side.IsKeyword(AcLocalization.I("KEYWORD.length"));
        PromptResult distance = await session.GetDistanceAsync(new DistancePrompt
        {
            Message = byLength
                ? AcLocalization.Il("RECTANG.area.lengthPrompt") + session.FormatLinear(length) + AcLocalization.I("PROMPT.closeBracket")
                : AcLocalization.Il("RECTANG.area.widthPrompt") + session.FormatLinear(breadth) + AcLocalization.I("PROMPT.closeBracket"),
            Default = byLength ? length : breadth
        });
        if (!distance.IsOk) return null;
        // Example: area 50 with length 10 gives breadth 5; area 50 with breadth 4 gives length
        // 12.5.
        if (byLength)
            (length, breadth) = (distance.Value, areaResult.Value / distance.Value);
        else
            (length, breadth) = (areaResult.Value / distance.Value, distance.Value);
        double cos = Math.Cos(rotation), sin = Math.Sin(rotation);
        // Unlike Orient, the corner is always placed along the positive local x and y axes from
        // first.
        return new Vector3d(first.X + cos * length - sin * breadth, first.Y + sin * length + cos * breadth, first.Z);
    }

    /// <summary>
    /// A value is returned as entered, including zero or negative values, since RequirePositive is
    /// off. Cancel yields null, and any other reply, such as an empty Enter, falls back to the
    /// shown default.
    /// </summary>
    private async Task<double?> ReadDistance(EditorSession session, string message, double fallback)
    {
        PromptResult result = await session.GetDistanceAsync(new DistancePrompt
        {
            Message = message + AcLocalization.I("PROMPT.openBracket") + session.FormatLinear(fallback) + AcLocalization.I("PROMPT.closeBracket"),
            Default = fallback,
            RequirePositive = false
        });
        if (result.IsOk)
            return result.Value;
        return result.IsCancel ? null : fallback;
    }

    private Polyline? Build(Layer layer, Vector3d first, Vector3d second)
    {
        IReadOnlyList<Vector3d> corners = Corners(first, second, rotation);
        double width = ArcMath.Distance2d(corners[0], corners[1]);
        double height = ArcMath.Distance2d(corners[1], corners[2]);
        // Side lengths under 1e-10 count as degenerate; the null result drives both the empty
        // preview and the "degenerate" message.
        if (width < 1e-10 || height < 1e-10) return null;
        // Vertices are flattened by Base, so height comes from Elevation rather than from the
        // picked points' Z.
        var polyline = new Polyline(layer) { IsClosed = true, Elevation = elevation, ConstantWidth = this.width };
        bool isFillet = fillet > 0;
        double xDistance = isFillet ? fillet : chamferX;
        double yDistance = isFillet ? fillet : chamferY;
        // A fillet uses its radius for both distances. Both distances must be positive and no more
        // than half of either side, or plain corners are drawn. Example on a 10×6 rectangle: a
        // chamfer of 3 fits, but 4 exceeds 6/2 and is dropped.
        bool hasChamfer = xDistance > 0 && yDistance > 0 && xDistance <= width / 2 + 1e-12 &&
                          yDistance <= height / 2 + 1e-12 && xDistance <= height / 2 + 1e-12 && yDistance <= width / 2 + 1e-12;
        if (!hasChamfer)
        {
            polyline.Vertices.AddRange(corners.Select(Vertex));
            return polyline;
        }
        // This is the z component of the cross product of the first two edges, so it is positive
        // when the corners run counterclockwise.
        double firstCross = (corners[1].X - corners[0].X) * (corners[2].Y - corners[1].Y) -
                            (corners[1].Y - corners[0].Y) * (corners[2].X - corners[1].X);
        // A bulge of tan(π/8) is a 90° arc, and its sign follows the winding so each arc bends the
        // same way as the corner. Chamfers use 0, which gives a straight cut.
        double bulge = isFillet ? Math.Tan(Math.PI / 8) * (firstCross > 0 ? 1 : -1) : 0;
        // Each corner becomes two vertices: one xDistance back toward the previous corner,
        // carrying the bulge that rounds or cuts to the second, which is yDistance toward the next
        // corner. Example with a 10×6 rectangle and fillet 2: corner (0,0) yields (0,2) then
        // (2,0).
        for (int i = 0; i < 4; i++)
        {
            Vector3d point = corners[i];
            Vector3d previous = corners[(i + 3) % 4];
            Vector3d next = corners[(i + 1) % 4];
            polyline.Vertices.Add(new PolylineVertex(Base(Point(point, previous, xDistance)), bulge, this.width, this.width));
            polyline.Vertices.Add(new PolylineVertex(Base(Point(point, next, yDistance)), 0, this.width, this.width));
        }
        return polyline;
    }

    private PolylineVertex Vertex(Vector3d point) => new(Base(point), 0, width, width);

    /// <summary>
    /// This divides by the start-to-end distance; Build only calls it after rejecting sides shorter
    /// than 1e-10.
    /// </summary>
    private static Vector3d Point(Vector3d start, Vector3d end, double distance)
    {
        double length = ArcMath.Distance2d(start, end);
        return new Vector3d(start.X + (end.X - start.X) / length * distance,
            start.Y + (end.Y - start.Y) / length * distance, start.Z);
    }

    private static Vector3d Base(Vector3d point) => new(point.X, point.Y, 0);
}
