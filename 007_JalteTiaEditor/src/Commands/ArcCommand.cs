/*
 * Runs an interactive command that builds one circular arc from a chain of point, angle and
 * distance prompts and adds it to the document's current layer. RunAsync reads the first one or
 * two inputs and branches on keyword or point. Each branch yields an ArcMath.ArcDef, or null on
 * cancel or bad input. CreateStartCenterEndAsync handles the routes where start and center are
 * known, CreateStartEndAsync those where start and end are known, and the three-point route is
 * handled inline. Every live preview goes through CreatePreview, and the final result goes through
 * Create, so both use the same angle normalization.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>Creates an <see cref="Arc"/> from three points, from start, center and end, included angle
/// or chord length, or from start and end with included angle, start direction, radius or center.</summary>
public sealed class ArcCommand : EditorCommand
{
    private const string DirectionHint = "(mantenha pressionada a tecla Ctrl para alternar direção)";

    /// <summary>
    /// Offered at the very first prompt; RunAsync checks only the center keyword from it, and any
    /// other keyword result falls through to the null check and ends the command.
    /// </summary>
    private static readonly KeywordList MethodKeywords = KeywordList.Parse(
        UiText.CenterKeywordList(), UiText.CenterKeyword());

    private static readonly KeywordList StartEndKeywords = KeywordList.Parse(
        UiText.ArcStartEndKeywordList(), UiText.ArcStartEndKeywordNames());

    /// <summary>
    /// Offered at the second prompt; RunAsync tests it for the center and end keywords, and a plain
    /// point means the three-point route.
    /// </summary>
    private static readonly KeywordList SecondPointKeywords = KeywordList.Parse(
        UiText.ArcSecondPointKeywordList(), UiText.ArcSecondPointKeywordNames());

    /// <summary>
    /// Offered after start and center are known; CreateStartCenterEndAsync tests it for the angle
    /// and length keywords.
    /// </summary>
    private static readonly KeywordList LengthChordKeywords = KeywordList.Parse(
        UiText.ArcStartCenterKeywordList(), UiText.ArcStartCenterKeywordNames());

    public override string Name => UiText.ArcName();

    public override string LocalName => UiText.ArcLocalName();

    public override IReadOnlyList<string> Aliases => new[] { UiText.ArcAlias() };

    public override string Description => UiText.ArcDescription();

    public override async Task RunAsync(EditorSession session)
    {
        // The layer is read once, so the previews and the committed arc all go to the layer that
        // was current when the command started.
        Layer layer = session.Document.CurrentLayer;

        PromptResult start = await session.GetPointAsync(new PointPrompt
        {
            Message = UiText.ArcStartPointPrompt(),
            Keywords = MethodKeywords,
        });

        // Stays null on every cancel or failure path, and the check below then ends the command
        // without touching the document.
        ArcMath.ArcDef? result = null;

        if (start.IsKeyword(UiText.CenterKeyword()))
        {
            // Center first, then the start point.
            PromptResult center = await session.GetPointAsync(new PointPrompt
            {
                Message = UiText.ArcCenterPointPrompt(),
            });
            if (!center.IsOk)
            {
                return;
            }

            PromptResult startPoint = await session.GetPointAsync(new PointPrompt
            {
                Message = UiText.ArcStartFromCenterPrompt(),
                BasePoint = center.Point,
            });
            if (!startPoint.IsOk)
            {
                return;
            }

            result = await CreateStartCenterEndAsync(session, layer, startPoint.Point, center.Point);
        }
        else if (start.IsOk)
        {
            PromptResult second = await session.GetPointAsync(new PointPrompt
            {
                Message = UiText.ArcSecondPointPrompt(),
                Keywords = SecondPointKeywords,
                BasePoint = start.Point,
            });

            if (second.IsKeyword(UiText.CenterKeyword()))
            {
                PromptResult center = await session.GetPointAsync(new PointPrompt
                {
                    Message = UiText.ArcCenterPointPrompt(),
                    BasePoint = start.Point,
                });
                if (!center.IsOk)
                {
                    return;
                }

                result = await CreateStartCenterEndAsync(session, layer, start.Point, center.Point);
            }
            else if (second.IsKeyword(UiText.ArcEndKeyword()))
            {
                result = await CreateStartEndAsync(session, layer, start.Point);
            }
            else if (second.IsOk)
            {
                // Three points: start, a point on the arc and the end.
                PromptResult end = await session.GetPointAsync(new PointPrompt
                {
                    Message = UiText.ArcEndPointPrompt(),
                    BasePoint = second.Point,
                    Preview = point => CreatePreview(layer, ArcMath.ThreePoint(start.Point, second.Point, point)),
                });
                if (!end.IsOk)
                {
                    return;
                }

                // The preview accepts whatever ThreePoint returns, but here a null result is
                // reported to the user, for example when the three points give no circle.
                result = ArcMath.ThreePoint(start.Point, second.Point, end.Point);
                if (result == null)
                {
                    session.WriteLine(UiText.CannotCreateArc());
                }
            }
        }

        // The pattern both rejects null and unwraps the nullable value into arc.
        if (result is not { } arc)
        {
            return;
        }

        using Transaction transaction = session.StartTransaction(LocalName);

        // The arc is added and committed inside one transaction named after LocalName; the using
        // declaration disposes it when the method returns.
        transaction.Add(Create(layer, arc));
        transaction.Commit();

        // Compares the last picked point with the points given by Polar at the end and start
        // angles. If that pick lies nearer the start, LastAngle becomes start − π/2, otherwise end
        // + π/2. These are the directions perpendicular to the radius at that endpoint, and a tie
        // picks the end.
        Vector3d swept = ArcMath.Polar(arc.Center, arc.End, arc.Radius);
        Vector3d pick = session.LastPoint;
        bool usedStart = ArcMath.Distance2d(pick, swept)
                         > ArcMath.Distance2d(pick, ArcMath.Polar(arc.Center, arc.Start, arc.Radius));
        session.LastAngle = ArcMath.Normalize(
            (usedStart ? arc.Start - Math.PI / 2 : arc.End + Math.PI / 2));
    }

    /// <summary>
    /// Normalizes both angles here, so a definition with a negative or over-range angle, as NewArc
    /// can produce, still builds a valid entity.
    /// </summary>
    internal static Arc Create(Layer layer, ArcMath.ArcDef a)
    {
        return new Arc(layer, a.Center, a.Radius, ArcMath.Normalize(a.Start), ArcMath.Normalize(a.End));
    }

    private static IReadOnlyList<Entity> CreatePreview(Layer layer, ArcMath.ArcDef? a)
    {
        // Returns an empty list when the definition is null or its radius is zero, negative, NaN
        // (which fails > 0) or infinite. Degenerate picks during dragging therefore draw nothing
        // instead of throwing or drawing garbage.
        return a is { Radius: > 0 and var radius } definition && double.IsFinite(radius)
            ? [Create(layer, definition)]
            : Array.Empty<Entity>();
    }

    // Start and center are known; the end is given by a point, the included angle or the chord length.
    private static async Task<ArcMath.ArcDef?> CreateStartCenterEndAsync(
        EditorSession session, Layer layer, Vector3d start, Vector3d center)
    {
        // Radius and start angle come from the start point alone, so on the default route the end
        // point only sets the end direction and need not lie on the circle.
        double radius = ArcMath.Distance2d(center, start);
        double startAngle = ArcMath.AngleOf(center, start);

        PromptResult end = await session.GetPointAsync(new PointPrompt
        {
            Message = UiText.ArcEndFromCenterPrompt(),
            Keywords = LengthChordKeywords,
            BasePoint = center,
            Preview = pointer => CreatePreview(layer,
                new ArcMath.ArcDef(center, radius, startAngle, ArcMath.AngleOf(center, pointer))),
        });

        if (end.IsKeyword(UiText.AngleKeyword()))
        {
            PromptResult angle = await session.GetAngleAsync(new AnglePrompt
            {
                Message = UiText.ArcIncludedAnglePrompt(),
                BasePoint = center,
                Preview = point => IsDistinct(center, point)
                    ? CreatePreview(layer, NewArc(center, radius, startAngle,
                        ArcMath.Normalize(ArcMath.AngleOf(center, point))))
                    : Array.Empty<Entity>(),
            });

            // angle.Value is passed as a signed sweep, so a negative included angle gives a
            // clockwise arc whose given start becomes the arc's end.
            return angle.IsOk ? NewArc(center, radius, startAngle, angle.Value) : null;
        }

        if (end.IsKeyword(UiText.ArcLengthKeyword()))
        {
            PromptResult distance = await session.GetDistanceAsync(new DistancePrompt
            {
                Message = UiText.ArcChordLengthPrompt(),
                BasePoint = start,
                RequirePositive = false,
                Preview = point =>
                {
                    double chord = ArcMath.Distance2d(start, point);
                    // Written as negated comparisons so that NaN is rejected too; a chord longer
                    // than the diameter has no arc, and Asin would return NaN.
                    if (!(chord > 1e-9) || !(chord <= 2 * radius))
                    {
                        return Array.Empty<Entity>();
                    }

                    return CreatePreview(layer,
                        NewArc(center, radius, startAngle, 2 * Math.Asin(chord / (2 * radius))));
                },
            });
            // Rejects cancel, a chord longer than the diameter and zero; the sign of the value is
            // kept and chooses the arc below.
            if (!distance.IsOk || Math.Abs(distance.Value) > 2 * radius || distance.Value == 0)
            {
                return null;
            }

            // Example with radius 10 and chord 10: Asin(0.5) = π/6, so span = π/3 (60°). A chord
            // equal to the diameter gives Asin(1), so span = π, a half circle.
            double span = 2 * Math.Asin(Math.Abs(distance.Value) / (2 * radius));
            // A positive chord gives the minor arc counterclockwise from the start. A negative
            // chord passes −(2π − span), so NewArc builds the major arc ending at the start point.
            // For chord −10, radius 10 and start angle 0, the result runs from −5π/3 to 0.
            return NewArc(center, radius, startAngle, distance.Value > 0 ? span : -(2 * Math.PI - span));
        }

        return end.IsOk
            ? new ArcMath.ArcDef(center, radius, startAngle, ArcMath.AngleOf(center, end.Point))
            : null;
    }

    /// <summary>
    /// The last parameter is a signed sweep added to startAngle, not an absolute angle. For a
    /// negative sweep the two angles are swapped, so the definition still runs counterclockwise
    /// from its first angle to its second.
    /// </summary>
    private static ArcMath.ArcDef NewArc(Vector3d center, double radius, double startAngle, double endAngle)
    {
        return endAngle >= 0
            ? new ArcMath.ArcDef(center, radius, startAngle, startAngle + endAngle)
            : new ArcMath.ArcDef(center, radius, startAngle + endAngle, startAngle);
    }

    // Start and end are known; the arc is given by its center, included angle, start direction or radius.
    private static async Task<ArcMath.ArcDef?> CreateStartEndAsync(
        EditorSession session, Layer layer, Vector3d start)
    {
        PromptResult end = await session.GetPointAsync(new PointPrompt
        {
            Message = UiText.ArcEndPointPrompt(),
            BasePoint = start,
        });
        if (!end.IsOk)
        {
            return null;
        }

        Vector3d endPoint = end.Point;

        // A plain point given here is taken as the center, which the preview shows live through
        // FromCenter.
        PromptResult kind = await session.GetPointAsync(new PointPrompt
        {
            Message = UiText.ArcStartEndCenterPrompt(),
            Keywords = StartEndKeywords,
            BasePoint = start,
            Preview = point => CreatePreview(layer, FromCenter(start, endPoint, point)),
        });

        if (kind.IsKeyword(UiText.AngleKeyword()))
        {
            PromptResult angle = await session.GetAngleAsync(new AnglePrompt
            {
                Message = UiText.ArcIncludedAnglePrompt(),
                BasePoint = start,
                Preview = point => IsDistinct(start, point)
                    ? CreatePreview(layer, ArcMath.StartEndIncluded(
                        start, endPoint, ArcMath.Normalize(ArcMath.AngleOf(start, point))))
                    : Array.Empty<Entity>(),
            });

            return angle.IsOk ? ArcMath.StartEndIncluded(start, endPoint, angle.Value) : null;
        }

        if (kind.IsKeyword(UiText.ArcDirectionKeyword()))
        {
            PromptResult direction = await session.GetAngleAsync(new AnglePrompt
            {
                Message = UiText.ArcStartDirectionPrompt(),
                BasePoint = start,
                IsDirection = true,
                Preview = point => IsDistinct(start, point)
                    ? CreatePreview(layer, ArcMath.FromBulge(start, endPoint,
                        ArcMath.TangentBulge(start, ArcMath.AngleOf(start, point), endPoint)))
                    : Array.Empty<Entity>(),
            });

            return direction.IsOk
                ? ArcMath.FromBulge(start, endPoint, ArcMath.TangentBulge(start, direction.Value, endPoint))
                : null;
        }

        if (kind.IsKeyword(UiText.RadiusKeyword()))
        {
            PromptResult radius = await session.GetDistanceAsync(new DistancePrompt
            {
                Message = UiText.ArcRadiusPrompt(),
                BasePoint = endPoint,
                RequirePositive = false,
                Preview = point => IsDistinct(endPoint, point)
                                   && ArcMath.RadiusBulge(start, endPoint,
                                       ArcMath.Distance2d(endPoint, point), true) is { } bulge
                    ? CreatePreview(layer, ArcMath.FromBulge(start, endPoint, bulge))
                    : Array.Empty<Entity>(),
            });

            return radius.IsOk && ArcMath.RadiusBulge(start, endPoint, radius.Value, true) is { } value
                ? ArcMath.FromBulge(start, endPoint, value)
                : null;
        }

        return kind.IsOk ? FromCenter(start, endPoint, kind.Point) : null;
    }

    /// <summary>
    /// Guards the angle-based previews: when the pointer sits on the base point, AngleOf would have
    /// no defined direction.
    /// </summary>
    private static bool IsDistinct(Vector3d a, Vector3d b)
    {
        return ArcMath.Distance2d(a, b) > 1e-9;
    }

    /// <summary>
    /// The radius comes from the start point only, so the end point is used just for its direction
    /// from the center and need not be at the same distance.
    /// </summary>
    private static ArcMath.ArcDef FromCenter(Vector3d start, Vector3d end, Vector3d center)
    {
        return new ArcMath.ArcDef(center, ArcMath.Distance2d(center, start),
            ArcMath.AngleOf(center, start), ArcMath.AngleOf(center, end));
    }
}
