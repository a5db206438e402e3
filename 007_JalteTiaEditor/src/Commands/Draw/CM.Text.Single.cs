/*
 * Gathers the placement of a single-line text entity through command-line prompts, and shifts a
 * copied text one line below an earlier one. PromptSingleLineTextAsync loops on a point prompt,
 * handling style and justification keywords in place. Once a point is picked, it chains
 * PromptHeightAsync and PromptRotationAsync to build a CLI.TextEditState. Aligned and fit
 * justifications hand off to PromptAlignedTextAsync, which takes rotation from two picked points.
 * Accepted heights and rotations are written back to document settings and session defaults, so
 * the next prompt offers the last answer as its default.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Editor.Input;
using JalteTia.Core.Model;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Commands.Draw;

internal static class TextPrompts
{
    /// <summary>
    /// Parsed once for the class. Offered only while justification is still left/baseline, so style
    /// and justify keywords stop being available once another justification is chosen.
    /// </summary>
    private static readonly KeywordList StartKeywords = KeywordList.Parse(aho.aqe.Kc(), aho.aqe.KD());
    private static readonly KeywordList JustifyKeywords = KeywordList.Parse(aho.aqe.Kd(), aho.aqe.KE());

    /// <summary>
    /// Returns a placement with Finished false on success, (null, true) on an empty answer when
    /// allowFinish is set, and (null, false) on any cancel. continuation only adds a suffix to the
    /// header line.
    /// </summary>
    internal static async Task<(CLI.TextEditState? Placement, bool Finished)> PromptSingleLineTextAsync(EditorSession session, bool allowFinish, bool continuation = false)
    {
        var settings = session.Document.Settings;
        // Falls back to the first style when the current name is not found. style can still be
        // null, which is why later uses are null-conditional.
        var style = session.Document.TextStyles[settings.CurrentTextStyleName] ?? session.Document.TextStyles.FirstOrDefault();
        TextHorizontalAlignment horizontal = TextHorizontalAlignment.Left;
        TextVerticalAlignment vertical = TextVerticalAlignment.Baseline;
        string justifyLabel = aho.aqe.FM();
        string pointMessage = aho.aqe.Yc();
        // Set back to true after a style change so the header is reprinted with the new style
        // name.
        bool showHeader = true;

        while (true)
        {
            if (showHeader)
            {
                session.WriteLine(string.Empty);
                var suffix = continuation ? aho.aqe.YD() : string.Empty;
                session.WriteLine($"{aho.aqe.YC()}{style?.Name ?? aho.aqe.H()}{aho.aqe.Yd()}{session.FormatLinear(settings.TextSize)}{suffix}{aho.aqe.YE()}{justifyLabel}");
                showHeader = false;
            }

            var pointResult = await session.GetPointAsync(new PointPrompt
            {
                Message = pointMessage,
                Keywords = horizontal == TextHorizontalAlignment.Left && vertical == TextVerticalAlignment.Baseline
                    ? StartKeywords
                    : KeywordList.None,
                AllowNone = true,
                InvalidMessage = aho.aqe.kX()
            });

            if (pointResult.IsCancel)
            {
                return (null, false);
            }

            // An empty answer ends the prompt only when allowFinish is true; otherwise the point
            // prompt simply repeats.
            if (pointResult.Status == PromptStatus.None)
            {
                if (!allowFinish)
                {
                    continue;
                }

                return (null, true);
            }

            if (pointResult.IsKeyword(aho.aqe.Ye()))
            {
                var styleResult = await session.GetStringAsync(string.Format(aho.aqe.YF(), style?.Name ?? aho.aqe.H()), false);
                if (styleResult.IsCancel)
                {
                    return (null, false);
                }

                // This one answer runs the style command instead of naming a style. If that
                // command fails, the whole prompt is cancelled.
                if (styleResult.Text == aho.aqe.CP())
                {
                    if (!await CLI.Commands.StyleCommand.RunAsync(session))
                    {
                        return (null, false);
                    }
                }
                else
                {
                    // An empty answer keeps the current style. An unknown name prints a message
                    // and also keeps it, so settings.CurrentTextStyleName changes only for a name
                    // that exists.
                    if (styleResult.Text is { Length: > 0 })
                    {
                        var found = session.Document.TextStyles[styleResult.Text];

                        if (found != null)
                        {
                            style = found;
                            settings.CurrentTextStyleName = found.Name;
                        }
                        else
                        {
                            session.WriteLine($"{aho.aqe.lA()}{styleResult.Text}{aho.aqe.Ln()}");
                        }
                    }
                }

                showHeader = true;
                continue;
            }

            if (pointResult.IsKeyword(aho.aqe.Yf()))
            {
                var justifyResult = await session.GetKeywordAsync(new KeywordPrompt
                {
                    Message = aho.aqe.YG(),
                    Keywords = JustifyKeywords
                });

                if (justifyResult.IsCancel)
                {
                    return (null, false);
                }

                (horizontal, vertical, pointMessage, justifyLabel) = GetJustification(justifyResult.Keyword);
                // Aligned and Fit are placed from two points rather than one insertion point, so
                // they leave the loop. Finished is false even when PromptAlignedTextAsync returns
                // null.
                if (horizontal is TextHorizontalAlignment.Aligned or TextHorizontalAlignment.Fit)
                {
                    var aligned = await PromptAlignedTextAsync(session, style, horizontal);
                    return (aligned, false);
                }

                continue;
            }

            // Any other status that is not OK re-prompts without a message.
            if (!pointResult.IsOk)
            {
                continue;
            }

            var insertPoint = pointResult.Point;
            // A style with positive FixedHeight skips the height prompt; for example, FixedHeight
            // 2.5 yields a height of 2.5 without asking. A null height means the height prompt was
            // cancelled.
            var height = style?.FixedHeight > 0.0 ? style.FixedHeight : await PromptHeightAsync(session, insertPoint);
            if (height == null)
            {
                return (null, false);
            }

            var rotation = await PromptRotationAsync(session, insertPoint);
            if (rotation == null)
            {
                return (null, false);
            }

            // The picked point serves as both the insertion and the alignment point.
            return (new CLI.TextEditState(insertPoint, insertPoint, height.Value, rotation.Value, style, horizontal, vertical), false);
        }
    }

    /// <summary>
    /// The first point starts the baseline and the second ends it. Only Fit also asks for a height;
    /// Aligned keeps the current TextSize. Any prompt that does not return OK yields null.
    /// </summary>
    private static async Task<CLI.TextEditState?> PromptAlignedTextAsync(EditorSession session, TextStyle? style, TextHorizontalAlignment alignment)
    {
        var firstResult = await session.GetPointAsync(new PointPrompt { Message = aho.aqe.Yh() });
        if (!firstResult.IsOk)
        {
            return null;
        }

        var secondResult = await session.GetPointAsync(new PointPrompt
        {
            Message = aho.aqe.YI(),
            BasePoint = firstResult.Point
        });

        if (!secondResult.IsOk)
        {
            return null;
        }

        var height = session.Document.Settings.TextSize;
        if (alignment == TextHorizontalAlignment.Fit)
        {
            var fitHeight = await PromptHeightAsync(session, firstResult.Point);
            if (fitHeight == null)
            {
                return null;
            }

            height = fitHeight.Value;
        }

        // Rotation in radians along the baseline, ignoring Z. For example, from (0,0) to (1,1)
        // Atan2(1,1) gives π/4.
        var rotation = Math.Atan2(secondResult.Point.Y - firstResult.Point.Y, secondResult.Point.X - firstResult.Point.X);
        return new CLI.TextEditState(firstResult.Point, secondResult.Point, height, rotation, style, alignment, TextVerticalAlignment.Baseline);
    }

    /// <summary>
    /// An empty answer keeps settings.TextSize, and a positive distance replaces it. Either way the
    /// stored size is returned, so the default shown next time is the last value used. Returns null
    /// only on cancel.
    /// </summary>
    private static async Task<double?> PromptHeightAsync(EditorSession session, Vector3d basePoint)
    {
        var settings = session.Document.Settings;
        var heightResult = await session.GetDistanceAsync(new DistancePrompt
        {
            Message = $"{aho.aqe.Yg()}{session.FormatLinear(settings.TextSize)}{aho.aqe.pi()}",
            BasePoint = basePoint,
            AllowNone = true,
            RequirePositive = true
        });

        if (heightResult.IsCancel)
        {
            return null;
        }

        if (heightResult.IsOk)
        {
            settings.TextSize = heightResult.Value;
        }

        return settings.TextSize;
    }

    /// <summary>
    /// Works like PromptHeightAsync but stores to session.Defaults.TextRotation. The shown default
    /// is passed through WorldToDirection for display only, while the value stored is whatever
    /// GetAngleAsync returns.
    /// </summary>
    private static async Task<double?> PromptRotationAsync(EditorSession session, Vector3d basePoint)
    {
        var current = session.Defaults.TextRotation;
        var angleResult = await session.GetAngleAsync(new AnglePrompt
        {
            Message = $"{aho.aqe.YH()}{session.FormatDegrees(session.Angles.WorldToDirection(current))}{aho.aqe.pi()}",
            BasePoint = basePoint,
            AllowNone = true,
            IsDirection = true
        });

        if (angleResult.IsCancel)
        {
            return null;
        }

        if (angleResult.IsOk)
        {
            session.Defaults.TextRotation = angleResult.Value;
        }

        return session.Defaults.TextRotation;
    }

    /// <summary>
    /// Maps a justify keyword to an alignment pair, the message for the next point prompt, and the
    /// header label. An unrecognised keyword falls back to left/baseline. Aligned and Fit get an
    /// empty message because they never reach the loop's point prompt.
    /// </summary>
    private static (TextHorizontalAlignment Alignment, TextVerticalAlignment VerticalAlignment, string PointMessage, string JustifyLabel) GetJustification(string keyword)
    {
        return keyword switch
        {
            var d when d == aho.aqe.Jd() => (TextHorizontalAlignment.Center, TextVerticalAlignment.Baseline, aho.aqe.jr(), aho.aqe.BT()),
            var d when d == aho.aqe.JC() => (TextHorizontalAlignment.Right, TextVerticalAlignment.Baseline, aho.aqe.jS(), aho.aqe.FL()),
            var d when d == aho.aqe.jM() => (TextHorizontalAlignment.Aligned, TextVerticalAlignment.Baseline, string.Empty, aho.aqe.js()),
            var d when d == aho.aqe.jl() => (TextHorizontalAlignment.Middle, TextVerticalAlignment.Baseline, aho.aqe.jT(), aho.aqe.hv()),
            var d when d == aho.aqe.jm() => (TextHorizontalAlignment.Fit, TextVerticalAlignment.Baseline, string.Empty, aho.aqe.jt()),
            var d when d == aho.aqe.jN() => (TextHorizontalAlignment.Left, TextVerticalAlignment.Top, aho.aqe.jU(), aho.aqe.ju()),
            var d when d == aho.aqe.jn() => (TextHorizontalAlignment.Center, TextVerticalAlignment.Top, aho.aqe.jV(), aho.aqe.jv()),
            var d when d == aho.aqe.jO() => (TextHorizontalAlignment.Right, TextVerticalAlignment.Top, aho.aqe.jW(), aho.aqe.jw()),
            var d when d == aho.aqe.jo() => (TextHorizontalAlignment.Left, TextVerticalAlignment.Middle, aho.aqe.jX(), aho.aqe.jx()),
            var d when d == aho.aqe.jP() => (TextHorizontalAlignment.Center, TextVerticalAlignment.Middle, aho.aqe.jT(), aho.aqe.jP()),
            var d when d == aho.aqe.jp() => (TextHorizontalAlignment.Right, TextVerticalAlignment.Middle, aho.aqe.jY(), aho.aqe.jy()),
            var d when d == aho.aqe.jQ() => (TextHorizontalAlignment.Left, TextVerticalAlignment.Bottom, aho.aqe.jZ(), aho.aqe.jz()),
            var d when d == aho.aqe.jq() => (TextHorizontalAlignment.Center, TextVerticalAlignment.Bottom, aho.aqe.KA(), aho.aqe.Ka()),
            var d when d == aho.aqe.jR() => (TextHorizontalAlignment.Right, TextVerticalAlignment.Bottom, aho.aqe.KB(), aho.aqe.Kb()),
            _ => (TextHorizontalAlignment.Left, TextVerticalAlignment.Baseline, aho.aqe.KC(), aho.aqe.FM())
        };
    }

    /// <summary>
    /// Copies the text from previous, then moves both of its points one line down in the previous
    /// text's rotated frame.
    /// </summary>
    public static void PlaceBelow(global::JalteTia.Core.Entities.Text target, global::JalteTia.Core.Entities.Text previous, Core.Text.ITextMeasurer measurer)
    {
        target.CopyTextFrom(previous);
        // Line spacing is 12/7 of the previous height; for example, height 7 gives a step of (0,
        // -12, 0) before it is rotated by previous.Rotation, so the step follows the text's
        // direction.
        var offset = Core.Geometry.Matrix3d.RotationZ(previous.Rotation).TransformVector(new Core.Geometry.Vector3d(0.0, -previous.Height * 12.0 / 7.0, 0.0));
        target.InsertPoint = previous.InsertPoint + offset;
        target.AlignmentPoint = previous.AlignmentPoint + offset;
        // Runs last so the measurer sees the copied content and the shifted alignment point when
        // it recomputes the insertion point.
        target.UpdateInsertPointFromAlignment(measurer);
    }

    public const string JustifyOptionsPrompt = "Insira uma opção [Esquerda/Centro/Direita/ALinhar/Meio/AJustar/SE/SC/SD/MES/MC/MD/IE/IC/ID]:";
    public const string StyleNamePrompt = "Digite o nome do estilo ou [?] <{0}>:";
}
