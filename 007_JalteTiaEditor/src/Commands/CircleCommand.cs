/*
 * Runs the CIRCLE command: RunAsync reads a centre point or a keyword, hands off to one helper per
 * construction method, and each helper returns a centre and radius, or null when the user
 * declines. Only RunAsync writes the result, adding one Circle on the current layer inside a
 * single transaction. The last radius is shared through s.Defaults.CircleRadius; it seeds the
 * default at the radius, diameter and TTR prompts and is updated after each run that produces a
 * circle. TouchAsync serves the TTR path, turning a pick into the curve segment under it plus the
 * picked point.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Drafting;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// <c>CIRCLE</c>. Centre, then radius or diameter; or, by keyword, through three points
/// (<b>3P</b>), across the two ends of a diameter (<b>2P</b>), or tangent, tangent, radius (<b>TTR</b>).
/// </summary>
public sealed class CircleCommand : EditorCommand
{
    /// <summary>
    /// Keywords offered at the centre prompt; RunAsync tests the reply against the 3P, 2P and TTR
    /// keywords.
    /// </summary>
    static readonly KeywordList CenterOptions = KeywordList.Parse(Loc.Text.CircleCenterKeywords(), Loc.Text.CircleCenterKeywords());

    /// <summary>The radius prompt's keyword that switches to a diameter.</summary>
    static readonly KeywordList RadiusOptions = KeywordList.Parse(Loc.Text.KeywordDiameter(), Loc.Text.CircleDiameterKeyword());

    public override string Name => Loc.Text.CircleName();
    public override string LocalName => Loc.Text.CircleLocalName();
    public override IReadOnlyList<string> Aliases => [Loc.Text.CircleAlias()];
    public override string Description => Loc.Text.CircleDescription();

    public const string TtrFirst = "Especificar o ponto no objeto da primeira tangente do círculo:";
    public const string TtrSecond = "Especificar o ponto no objeto da segunda tangente do círculo:";
    public const string TtrNeedsTanFirst = "*Exige um snap ao objeto TAN e a seleção de um círculo, arco ou linha.";
    public const string TtrNeedsTanSecond = "Requer um snap ao objeto TAN e a seleção de um círculo, arco ou linha.";
    public const string CircleDoesNotExist = "O círculo não existe.";

    public override async Task RunAsync(EditorSession s)
    {
        var layer = s.Document.CurrentLayer;
        var r = await s.GetPointAsync(new PointPrompt
        {
            Message = Loc.Text.CircleCenterPrompt(),
            Keywords = CenterOptions,
        });
        (Vector3d c, double r)? made = null;

        // Keywords are tested before IsOk, and a reply matching none of the branches leaves made
        // null, so the command ends without drawing.
        if (r.IsKeyword(Loc.Text.Keyword3P()))
        {
            made = await ThreePointCircleAsync(s, layer);
        }
        else if (r.IsKeyword(Loc.Text.Keyword2P()))
        {
            var p1 = await s.GetPointAsync(new PointPrompt { Message = Loc.Text.CircleFirstDiameterEndPrompt() });
            if (!p1.IsOk) return;
            var p2 = await s.GetPointAsync(new PointPrompt
            {
                Message = Loc.Text.CircleSecondDiameterEndPrompt(),
                BasePoint = p1.Point,
                Preview = to => [new Circle(layer, (p1.Point + to) / 2, ArcMath.Distance2d(p1.Point, to) / 2)],
            });
            if (!p2.IsOk) return;
            // The centre is the midpoint and the radius half the span, e.g. ends (0,0) and (4,0)
            // give centre (2,0), radius 2.
            made = ((p1.Point + p2.Point) / 2, ArcMath.Distance2d(p1.Point, p2.Point) / 2);
        }
        else if (r.IsKeyword(Loc.Text.KeywordTtr()))
        {
            made = await TangentCircleAsync(s);
        }
        else if (r.IsOk)
        {
            made = await CenterRadiusAsync(s, layer, r.Point);
        }

        // A missing result or a radius of zero or less ends the command with no change to the
        // drawing or the remembered radius.
        if (made is not { } m || m.r <= 0) return;
        // Stored before the transaction so the next CIRCLE offers this radius as its default.
        s.Defaults.CircleRadius = m.r;
        // The transaction is labelled with the command's local name and disposed at the end of the
        // method; only the Commit makes the added circle stick.
        using var t = s.StartTransaction(LocalName);
        t.Add(new Circle(layer, m.c, m.r));
        t.Commit();
    }

    /// <summary>
    /// Radius from the picked centre, or the diameter after its keyword; the last radius is offered
    /// as the default.
    /// </summary>
    static async Task<(Vector3d c, double r)?> CenterRadiusAsync(EditorSession s, Layer layer, Vector3d center)
    {
        // A remembered radius of zero or less means no default: the plain prompt is shown and
        // Default stays null.
        var rad = s.Defaults.CircleRadius;
        // The preview radius is clamped to 1e-9 so a cursor sitting on the centre still yields a
        // valid circle to draw.
        var r2 = await s.GetDistanceAsync(new DistancePrompt
        {
            Message = rad > 0 ? Loc.Text.CircleRadiusPromptWithDefault() + s.FormatLinear(rad) + Loc.Text.DefaultSuffix() : Loc.Text.CircleRadiusPrompt(),
            Keywords = RadiusOptions,
            BasePoint = center,
            Default = rad > 0 ? rad : null,
            InvalidMessage = Loc.Text.CircleRadiusInvalid(),
            Preview = to => [new Circle(layer, center, System.Math.Max(ArcMath.Distance2d(center, to), 1e-9))],
        });

        // The diameter prompt offers twice the remembered radius, e.g. a last radius of 5 offers
        // 10, and an answer of 10 gives radius 5.
        if (r2.IsKeyword(Loc.Text.CircleDiameterKeyword()))
        {
            var d2 = await s.GetDistanceAsync(new DistancePrompt
            {
                Message = rad > 0 ? Loc.Text.CircleDiameterPromptWithDefault() + s.FormatLinear(2 * rad) + Loc.Text.DefaultSuffix() : Loc.Text.CircleDiameterPrompt(),
                BasePoint = center,
                Default = rad > 0 ? 2 * rad : null,
                Preview = to => [new Circle(layer, center, System.Math.Max(ArcMath.Distance2d(center, to) / 2, 1e-9))],
            });
            // Declining the diameter prompt declines the whole circle rather than returning to the
            // radius prompt.
            return d2.IsOk ? (center, d2.Value / 2) : null;
        }
        return r2.IsOk ? (center, r2.Value) : null;
    }

    /// <summary>
    /// Through three points; a third point in line with the first two reprompts.
    /// </summary>
    static async Task<(Vector3d c, double r)?> ThreePointCircleAsync(EditorSession s, Layer layer)
    {
        var p1 = await s.GetPointAsync(new PointPrompt { Message = Loc.Text.CircleFirstPointPrompt() });
        if (!p1.IsOk) return null;
        var p2 = await s.GetPointAsync(new PointPrompt
        {
            Message = Loc.Text.CircleSecondPointPrompt(),
            BasePoint = p1.Point,
        });
        if (!p2.IsOk) return null;

        // Repeats only the third-point prompt; the first two points are kept. CircleThrough
        // returns null for points in line, which shows an empty preview and reprompts here.
        while (true)
        {
            var p3 = await s.GetPointAsync(new PointPrompt
            {
                Message = Loc.Text.CircleThirdPointPrompt(),
                BasePoint = p2.Point,
                Preview = to => ArcMath.CircleThrough(p1.Point, p2.Point, to) is { } c
                    ? [new Circle(layer, c.Item1, c.Item2)]
                    : [],
            });
            if (!p3.IsOk) return null;
            if (ArcMath.CircleThrough(p1.Point, p2.Point, p3.Point) is { } circle) return circle;
            s.WriteLine(Loc.Text.InvalidPoint());
        }
    }

    /// <summary>
    /// Tangent, tangent, radius: two picks on curves, then a radius (offering the last radius
    /// as the default). Declining either pick or the radius ends the command.
    /// </summary>
    static async Task<(Vector3d c, double r)?> TangentCircleAsync(EditorSession s)
    {
        // Each touch already loops on misses, so null here means the user declined, and the
        // command ends.
        var g1 = await TouchAsync(s, Loc.Text.TtrFirstTangentPrompt(), Loc.Text.TtrFirstTangentMiss());
        if (g1 is null) return null;
        var g2 = await TouchAsync(s, Loc.Text.TtrSecondTangentPrompt(), Loc.Text.TtrSecondTangentMiss());
        if (g2 is null) return null;

        var rad = s.Defaults.CircleRadius;
        var pr = await s.GetDistanceAsync(new DistancePrompt
        {
            Message = rad > 0 ? Loc.Text.TtrRadiusPromptWithDefault() + s.FormatLinear(rad) + Loc.Text.DefaultSuffix() : Loc.Text.TtrRadiusPrompt(),
            Default = rad > 0 ? rad : null,
        });
        if (!pr.IsOk) return null;
        // The solver gets both segments with their pick points and the radius; a null result means
        // no circle of that radius touches both curves.
        if (TangentCircle.Ttr(g1.Value.seg, g1.Value.at, g2.Value.seg, g2.Value.at, pr.Value) is not { } c)
        {
            // The entered radius is still remembered even though no circle is drawn.
            s.Defaults.CircleRadius = pr.Value;
            s.WriteLine(Loc.Text.CircleDoesNotExist());
            return null;
        }
        return (c, pr.Value);
    }

    /// <summary>
    /// One pick on a line, circle or 2D polyline, returning the segment under the pick and the
    /// picked point. A miss reprompts; an empty answer declines.
    /// </summary>
    static async Task<(Seg seg, Vector3d at)?> TouchAsync(EditorSession s, string prompt, string miss)
    {
        // Picking starts on only in an interactive UI; a typed object-snap override changes it for
        // one attempt.
        var pick = s.Ui.IsInteractive;
        while (true)
        {
            var inp = await s.Ui.GetInputAsync(new InputRequest
            {
                Prompt = prompt,
                Kind = InputKind.Point,
                Pick = pick ? PickFilters.Any : null,
            });
            Vector3d at; Entity? hit = null;
            switch (inp)
            {
                case PointInput pt: at = pt.Point; hit = pt.Hit?.Entity; break;
                case TextInput t when t.Text.Trim().Length > 0:
                    // An override does not count as an answer: it turns picking on only for the
                    // tangent mode, then reprompts.
                    if (EditorSession.TryParseOsnapOverride(t.Text.Trim(), out var m)) { pick = m == OsnapModes.Tangent; continue; }
                    // A typed coordinate is read against the last point and the session's angle
                    // settings.
                    if (!InputParser.TryParsePoint(t.Text.Trim(), s.LastPoint, s.Angles, out at))
                    {
                        s.WriteLine(Loc.Text.InvalidPoint());
                        continue;
                    }
                    break;
                // The non-blank text case comes first, so only null or blank text reaches here and
                // declines.
                case null:
                case TextInput:
                    return null;
                default:
                    s.WriteLine(Loc.Text.InvalidPoint());
                    continue;
            }
            // With picking on, the entity under the cursor is used, otherwise an entity is looked
            // up at the typed point; with picking off nothing is found and the pick counts as a
            // miss.
            Entity? e = pick
                ? hit ?? s.PickAt(PickFilters.Any, at)?.Entity
                : null;
            // A 3D polyline stays out — a 2D circle can't sit on it.
            var crv = e is Line or Circle or Polyline { Is3D: false } ? PlanarCurve.From(e) : null;
            // Reset before the miss check so an override lasts for a single attempt.
            pick = s.Ui.IsInteractive;
            if (crv is null)
            {
                s.WriteLine(miss);
                continue;
            }
            // The integer part of the curve parameter indexes the segment, clamped to the last
            // one, e.g. a parameter of exactly 3.0 on a three-segment curve selects segment 2.
            return (crv.Segs[(int)System.Math.Min(System.Math.Floor(crv.ParamOf(at)), crv.Count - 1)], at);
        }
    }
}
