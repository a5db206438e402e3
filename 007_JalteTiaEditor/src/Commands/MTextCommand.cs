/*
 * Creates a multi-line text entity interactively. A first corner is read, then option keywords are
 * looped over until an opposite corner or a typed width completes the box. The chosen attachment,
 * rotation, line spacing, style and width live in local variables until the MText is built.
 * ComputeTextBox turns the two corners into an anchor origin and width, while PreviewPolyline
 * draws the rotated rubber-band rectangle during the opposite-corner prompt. The entity is then
 * handed to EditMTextAsync, and it is added in a transaction only when non-empty content comes
 * back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Input;
using JalteTia.Fonts;

namespace JalteTia.Editor.Commands;

/// <summary>
/// MTEXT. Creates a multi-line text object within a rectangle defined by two
/// points, or from a typed width, and then runs the same content editor that
/// text editing uses (interactive editor window, or command-line line loop).
/// </summary>
public sealed class MTextCommand : EditorCommand
{
    private const string OppositePromptMessage = "Especificar canto oposto ou [Altura/Justificar/Espaçamento de linha/Rotação/eStilo/Largura/Colunas]:";

    public override string Name => CommandNames.MText;

    public override string LocalName => CommandNames.MTextLocalName;

    public override IReadOnlyList<string> Aliases => new[] { CommandNames.MTextAlias1, CommandNames.MTextAlias2 };

    public override string Description => CommandNames.MTextDescription;

    /// <summary>
    /// Parsed once and shared by every run. The order of AttachmentKeywords items must match the
    /// attachment enum values 1-9, because items are indexed by value minus one.
    /// </summary>
    private static readonly KeywordList OppositeKeywords = KeywordList.Parse(CommandNames.MTextOppositeKeywords, CommandNames.MTextOppositeKeywordGlobalNames);
    private static readonly KeywordList AttachmentKeywords = KeywordList.Parse(CommandNames.MTextAttachmentKeywords, CommandNames.MTextAttachmentKeywordGlobalNames);
    private static readonly KeywordList LineSpacingKeywords = KeywordList.Parse(CommandNames.MTextLineSpacingKeywords, CommandNames.MTextLineSpacingKeywordGlobalNames);

    public override async Task RunAsync(EditorSession session)
    {
        var doc = session.Document;
        var settings = doc.Settings;
        // An unknown current style name falls back to the first registered style. If there are no
        // styles, style stays null and the standard style name is shown instead.
        var style = doc.TextStyles[settings.CurrentTextStyleName] ?? doc.TextStyles.FirstOrDefault();

        session.WriteLine(string.Empty);
        session.WriteLine($"{CommandNames.MTextCurrentStyles}{style?.Name ?? CommandNames.TextStyleStandard}{CommandNames.MTextCurrentHeight}{session.FormatLinear(settings.TextSize)}{CommandNames.MTextCurrentAnnotative}");

        var first = await session.GetPointAsync(new PointPrompt { Message = CommandNames.MTextPromptFirst });
        // Any result other than a point, including cancel, ends the command with nothing created.
        if (!first.IsOk)
        {
            return;
        }

        // Text options: the option keywords set the height, attachment point,
        // line spacing, rotation, style and width of the new text until the
        // opposite corner (or a width) completes the box.
        var basePoint = first.Point;
        var attachment = MTextAttachment.TopLeft;
        var rotation = 0.0;
        var lineSpacingStyle = MTextLineSpacingStyle.AtLeast;
        var lineSpacingFactor = 1.0;
        // If the Width keyword finishes the box, origin stays at the first point and boxHeight
        // stays 0 whatever the attachment.
        var origin = basePoint;
        var width = 0.0;
        var boxHeight = 0.0;
        var done = false;

        while (!done)
        {
            // Each pass builds a new prompt whose preview lambda captures the current rotation, so
            // a Rotation option chosen earlier tilts the next preview rectangle.
            var opposite = await session.GetPointAsync(new PointPrompt
            {
                Message = CommandNames.MTextPromptOpposite,
                Keywords = OppositeKeywords,
                BasePoint = basePoint,
                Preview = p => new Entity[] { PreviewPolyline(session.Document.CurrentLayer, basePoint, p, rotation) },
                InvalidMessage = Errors.InvalidPoint,
            });
            if (opposite.IsCancel)
            {
                return;
            }
            if (opposite.IsOk)
            {
                (origin, width) = ComputeTextBox(basePoint, opposite.Point, rotation, attachment);
                // This is measured along world Y and ignores the rotation, so it equals the drawn
                // box height only when the rotation is 0.
                boxHeight = Math.Abs(opposite.Point.Y - basePoint.Y);
                done = true;
                // Because done is now true, continue leaves the loop.
                continue;
            }

            var keyword = opposite.Keyword;
            if (keyword == CommandNames.MTextHeight)
            {
                var h = await session.GetDistanceAsync(new DistancePrompt
                {
                    Message = CommandNames.MTextHeightPrompt + session.FormatLinear(settings.TextSize) + CommandNames.MTextPromptEnd,
                    BasePoint = basePoint,
                    AllowNone = true,
                });
                if (h.IsCancel)
                {
                    return;
                }
                // Enter keeps the current size. An accepted height is written into the document
                // settings, so it stays in effect even if the command is later cancelled.
                if (h.IsOk)
                {
                    settings.TextSize = h.Value;
                }
            }
            else if (keyword == CommandNames.MTextAttachment)
            {
                // The current value is shown as the default. For example, attachment 1 (TopLeft)
                // shows the first keyword.
                var current = AttachmentKeywords.Items[(int)attachment - 1];
                var r = await session.GetKeywordAsync(new KeywordPrompt { Message = CommandNames.MTextAttachmentPrompt + current.Local + CommandNames.MTextPromptEnd, Keywords = AttachmentKeywords, Default = current.Global });
                if (r.IsCancel)
                {
                    return;
                }
                // The picked keyword's position plus one maps back to the enum value. For example,
                // the fifth item gives attachment 5, the middle-center anchor.
                attachment = (MTextAttachment)(AttachmentKeywords.Items.ToList().FindIndex(k => k.Global == r.Keyword) + 1);
            }
            else if (keyword == CommandNames.MTextLineSpacing)
            {
                var spacing = await GetLineSpacingAsync(session, lineSpacingStyle, lineSpacingFactor);
                // A cancelled sub-prompt ends the whole command, not just the option.
                if (spacing == null)
                {
                    return;
                }
                (lineSpacingStyle, lineSpacingFactor) = (spacing.Value.Style, spacing.Value.Factor);
            }
            else if (keyword == CommandNames.MTextRotation)
            {
                var r = await session.GetAngleAsync(new AnglePrompt
                {
                    Message = CommandNames.MTextRotationPrompt + session.FormatDegrees(session.Angles.WorldToDirection(rotation)) + CommandNames.MTextPromptEnd,
                    BasePoint = basePoint,
                    AllowNone = true,
                    IsDirection = true,
                });
                if (r.IsCancel)
                {
                    return;
                }
                // Enter keeps the previous rotation. The default shown is the stored world angle
                // converted to the session's direction convention.
                if (r.IsOk)
                {
                    rotation = r.Value;
                }
            }
            else if (keyword == CommandNames.MTextStyle)
            {
                // Null means the style sub-prompt was cancelled or the style listing failed, and
                // either case ends the command.
                var selected = await RunStyleSubPromptAsync(session, style);
                if (selected == null)
                {
                    return;
                }
                style = selected;
            }
            else if (keyword == CommandNames.MTextWidth)
            {
                var w = await session.GetDistanceAsync(new DistancePrompt
                {
                    Message = CommandNames.MTextWidthPrompt,
                    BasePoint = basePoint,
                    RequirePositive = false,
                });
                // Any non-OK result, including an empty entry, ends the command.
                if (!w.IsOk)
                {
                    return;
                }
                // Negative distances are allowed by the prompt and are clamped to 0 here.
                width = Math.Max(0.0, w.Value);
                done = true;
            }
            else
            {
                // A keyword that no branch handles just repeats the corner prompt.
                session.WriteLine(Errors.TryAPoint);
            }
        }

        // The entity is built with empty content first so the editor can show it with the chosen
        // settings.
        var text = new MText(doc.CurrentLayer, string.Empty, origin, settings.TextSize)
        {
            RectangleWidth = width,
            Attachment = attachment,
            Rotation = rotation,
            LineSpacingStyle = lineSpacingStyle,
            LineSpacingFactor = lineSpacingFactor,
            Style = style,
        };
        var adjustments = new MTextAdjustments();
        var content = await EditMTextAsync(session, text, string.Empty, adjustments, boxHeight);
        // Cancelled (null) or empty content abandons the text without changing the document.
        if (string.IsNullOrEmpty(content))
        {
            return;
        }

        text.Value = content;
        // Changes made in the editor window, such as width, attachment or style, are applied only
        // after content is accepted.
        adjustments.ApplyTo(text);
        using var tx = session.StartTransaction(LocalName);
        tx.Add(text);
        tx.Commit();
    }

    /// <summary>
    /// Runs the multi-line content editor: the interactive editor window when
    /// the session has one, otherwise a line-based command-line loop. Returns
    /// the new content, or null when the edit was cancelled.
    /// </summary>
    internal static async Task<string?> EditMTextAsync(EditorSession session, MText entity, string oldValue, MTextAdjustments? adjustments = null, double boxHeight = 0)
    {
        // The window path needs both an interactive UI and a text editor; otherwise the
        // command-line loop runs.
        if (session.Ui.IsInteractive && session.Ui.HasTextEditor)
        {
            var edit = new TextEditRequest(entity, oldValue, true);
            edit.BoxHeight = boxHeight;
            var content = await session.Ui.EditTextAsync(edit);
            // The six adjustment fields are copied back only when the caller supplied an
            // adjustments object and the edit was not cancelled.
            if (adjustments != null && content != null)
            {
                adjustments.Width = edit.Adjustments.Width;
                adjustments.Attachment = edit.Adjustments.Attachment;
                adjustments.LineSpacingFactor = edit.Adjustments.LineSpacingFactor;
                adjustments.Background = edit.Adjustments.Background;
                adjustments.Style = edit.Adjustments.Style;
                adjustments.Height = edit.Adjustments.Height;
            }
            return content;
        }

        // Each non-empty line is collected. An empty line finishes the edit, so "a", "b", Enter
        // yields "a", separator, "b".
        var lines = new List<string>();
        while (true)
        {
            var line = await session.GetStringAsync(CommandNames.MTextPromptText);
            if (line.IsCancel)
            {
                return null;
            }
            if (line.Text.Length == 0)
            {
                // Pressing Enter on the first line returns oldValue unchanged. For a new MText
                // that is empty, so the caller abandons it.
                return lines.Count == 0 ? oldValue : string.Join(CommandNames.MTextPromptNewLine, lines);
            }
            lines.Add(line.Text);
        }
    }

    /// <summary>
    /// The "Line spacing" sub-prompt: the "At least|Exactly" keyword pick
    /// followed by the spacing value. Returns the new spacing, or null when
    /// the sub-prompt was cancelled.
    /// </summary>
    private static async Task<(MTextLineSpacingStyle Style, double Factor)?> GetLineSpacingAsync(EditorSession session, MTextLineSpacingStyle current, double currentFactor)
    {
        var styleResult = await session.GetKeywordAsync(new KeywordPrompt
        {
            Message = CommandNames.MTextLineSpacingStylePrompt + (current == MTextLineSpacingStyle.Exactly ? CommandNames.MTextLineSpacingStyleDefaultExactly : CommandNames.MTextLineSpacingStyleDefaultAtLeast) + CommandNames.MTextLineSpacingStylePromptEnd,
            Keywords = LineSpacingKeywords,
            Default = current == MTextLineSpacingStyle.Exactly ? CommandNames.MTextLineSpacingStyleExactly : CommandNames.MTextLineSpacingStyleAtLeast,
        });
        if (styleResult.IsCancel)
        {
            return null;
        }
        // Any keyword other than Exactly maps to AtLeast.
        var style = styleResult.Keyword == CommandNames.MTextLineSpacingStyleExactly ? MTextLineSpacingStyle.Exactly : MTextLineSpacingStyle.AtLeast;

        while (true)
        {
            // The current factor is formatted with the invariant culture, so the decimal mark does
            // not depend on the user's locale.
            var review = await session.GetStringAsync(CommandNames.MTextSpacingPrompt + currentFactor.ToString(CommandNames.MTextSpacingFormat, CultureInfo.InvariantCulture) + CommandNames.MTextSpacingPromptEnd);
            if (review.IsCancel)
            {
                return null;
            }
            if (review.Text.Length == 0)
            {
                // Enter keeps the old factor but still takes the newly picked style.
                return (style, currentFactor);
            }
            // A multiple of lines (e.g. "1.5x") or a distance, within
            // 0.25-4.00 lines either way.
            if (TryParseLineSpacing(review.Text, session.Document.Settings.TextSize) is { } parsed)
            {
                return (style, parsed);
            }
            // Invalid or out-of-range input is reported and the spacing is asked for again.
            session.WriteLine(CommandNames.MTextSpacingInvalid);
        }
    }

    /// <summary>
    /// Parses an "x" line-spacing multiple (e.g. "1.5x") or a distance
    /// ("2.5") into a multiple, or null when out of 0.25-4.00 or
    /// unparseable.
    /// </summary>
    internal static double? TryParseLineSpacing(string text, double textSize)
    {
        var trimmed = text.Trim();
        // A trailing x or X marks a multiple; without it the number is read as a distance.
        var multiple = trimmed.EndsWith('x') || trimmed.EndsWith('X');
        var numberText = multiple ? trimmed[..^1] : trimmed;
        // Zero, negative and unparseable numbers are rejected.
        if (!InputParser.TryParseNumber(numberText, out var number) || number <= 0)
        {
            return null;
        }
        // A distance is converted to a multiple of the single line pitch,
        // which is 5/3 of the text height.
        var factor = multiple ? number : number / (1.6666666666666667 * textSize);
        // The small tolerance around 0.25 and 4.00 absorbs floating-point rounding from the
        // division.
        return factor is >= 0.249999999 and <= 4.000000001 ? factor : null;
    }

    /// <summary>
    /// The style sub-prompt: enter a registered text style's name to
    /// select it, or "?" to list the registered styles and prompt again.
    /// </summary>
    private static async Task<TextStyle?> RunStyleSubPromptAsync(EditorSession session, TextStyle? current)
    {
        while (true)
        {
            var r = await session.GetStringAsync(CommandNames.MTextStylePrompt + (current?.Name ?? CommandNames.TextStyleStandard) + CommandNames.MTextStylePromptEnd);
            if (r.IsCancel)
            {
                return null;
            }
            if (r.Text.Length == 0)
            {
                return current;
            }
            // Listing runs the style command and then asks again. If that command reports failure,
            // the sub-prompt returns null, which cancels MTEXT.
            if (r.Text == CommandNames.MTextStyleList)
            {
                if (!await CLI.Commands.StyleCommand.RunAsync(session))
                {
                    return null;
                }
                continue;
            }
            // An unknown name gives null, and the user is told and asked again.
            var selected = session.Document.TextStyles[r.Text];
            if (selected != null)
            {
                return selected;
            }
            session.WriteLine($"{CommandNames.MTextStyleNotFoundPrefix}{r.Text}{CommandNames.MTextStyleNotFoundSuffix}");
        }
    }

    /// <summary>
    /// Rotates the rectangle defined by <paramref name="first"/> and
    /// <paramref name="opposite"/> into the text's reading direction so its
    /// x-extent gives a width and its extents place the anchor for the
    /// attachment point.
    /// </summary>
    internal static (Vector3d Origin, double Width) ComputeTextBox(Vector3d first, Vector3d opposite, double rotation, MTextAttachment attachment)
    {
        // The inverse rotation maps the world diagonal onto text-aligned axes, with the first
        // corner at the local origin.
        var inverse = Matrix3d.RotationZ(-rotation);
        var local = inverse.TransformVector(opposite - first);
        // Including 0 in each min/max keeps the first corner as one corner of the box, whichever
        // way the diagonal points.
        var minX = Math.Min(0, local.X);
        var maxX = Math.Max(0, local.X);
        var minY = Math.Min(0, local.Y);
        var maxY = Math.Max(0, local.Y);

        // The 1-9 attachment values run left/center/right within each
        // top/middle/bottom row.
        var horizontal = ((int)attachment - 1) % 3;
        var vertical = ((int)attachment - 1) / 3;
        var anchorLocalX = horizontal == 0 ? minX : horizontal == 1 ? (minX + maxX) / 2 : maxX;
        // The top row takes maxY because local Y points up, against the reading direction.
        var anchorLocalY = vertical == 0 ? maxY : vertical == 1 ? (minY + maxY) / 2 : minY;

        // The local anchor is rotated back into world space and offset from the first corner. For
        // example, at rotation 0 with corners (0,0) and (10,-4), TopLeft gives origin (0,0) and
        // width 10, while attachment 5 gives (5,-2).
        var origin = first + Matrix3d.RotationZ(rotation).TransformVector(new Vector3d(anchorLocalX, anchorLocalY, 0));
        return (origin, maxX - minX);
    }

    /// <summary>
    /// Uses the same local frame as ComputeTextBox and emits the four corners as a closed polyline,
    /// starting at the first corner, so the preview follows the rotation.
    /// </summary>
    private static Polyline PreviewPolyline(Layer layer, Vector3d first, Vector3d opposite, double rotation)
    {
        var inverse = Matrix3d.RotationZ(-rotation);
        var local = inverse.TransformVector(opposite - first);
        var corners = new (double X, double Y)[] { (0, 0), (local.X, 0), (local.X, local.Y), (0, local.Y) };
        var forward = Matrix3d.RotationZ(rotation);
        var polyline = new Polyline(layer) { IsClosed = true };
        foreach (var (x, y) in corners)
        {
            polyline.Vertices.Add(new PolylineVertex(first + forward.TransformVector(new Vector3d(x, y, 0))));
        }
        return polyline;
    }
}
