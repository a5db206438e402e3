/*
 * Runs an interactive attribute-editing command for block references, with RunAsync choosing
 * either a dialog path or a command-line path. The command-line path collects block, tag and value
 * specifications and builds a local matcher from them. It then gathers matching (insert,
 * attribute) pairs, either by picking on screen or by scanning the whole document, and passes them
 * to a global string-replacement editor or a per-attribute keyword loop. Both editors work inside
 * one transaction opened by RunAsync and call Modify on the owning insert before each change.
 * RunAsync commits only when the chosen editor returns true.
 */
using System.Globalization;
using System.Threading.Tasks;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Attribute editing command modelled on AutoCAD's ATTEDIT.
/// </summary>
/// <remarks>
/// <para>With dialogs enabled, a block reference is picked and its attributes are edited in the attribute dialog.</para>
/// <para>Otherwise the command asks whether to edit attributes one at a time, then for block name, tag and value
/// specifications (wildcards honoured). Attributes are picked on screen or, for global editing of all attributes,
/// taken from the whole drawing.</para>
/// <list type="bullet">
/// <item>Global editing replaces one string by another in every matching attribute value.</item>
/// <item>One-at-a-time editing offers <c>Value/Position/Height/Angle/Style/Layer/Color/Next</c> for each attribute.</item>
/// </list>
/// </remarks>
public sealed class AtteditCommand : EditorCommand
{
    /// <summary>
    /// Keyword lists are parsed once and shared by every run; s_yesNo serves both the one-at-a-time
    /// question and the visible-only question.
    /// </summary>
    private static readonly KeywordList s_yesNo = KeywordList.Parse(Resources.Msg_Enter_Y_N_, "Yes No");
    private static readonly KeywordList s_editOtherKeywords = KeywordList.Parse(Resources.OptQvpHArcCn, "Value Position Height Angle Style Layer Color Next Exit");
    /// <summary>
    /// EditAttribAsync compares the answer only against ReplaceKeyword, so any other keyword from
    /// this list takes the change-string branch.
    /// </summary>
    private static readonly KeywordList s_valueKeywords = KeywordList.Parse(Resources.OptChangeReplace, Resources.ChangeReplaceKeywords);

    /// <inheritdoc />
    public override string Name => Resources.AtteditName;

    /// <inheritdoc />
    public override string LocalName => Resources.AtteditLocalName;

    /// <inheritdoc />
    public override IReadOnlyList<string> Aliases => [Resources.AtteditAlias1, Resources.AtteditAlias2, Resources.AtteditAlias3];

    /// <inheritdoc />
    public override string Description => Resources.AtteditDescription;

    /// <inheritdoc />
    public override async Task RunAsync(EditorSession s)
    {
        // The dialog path is taken only when the session setting and the UI capability both allow
        // it; otherwise control falls through to the command-line prompts.
        if (s.UseDialogs && s.Ui.HasAttributeDialog)
        {
            await EditWithDialogAsync(s);
            return;
        }

        var mode = await s.GetKeywordAsync(new KeywordPrompt()
        {
            Message = Resources.EditOneAtATimePrompt,
            Keywords = s_yesNo,
            Default = Resources.Yes
        });
        // Escape at the first question ends the command before any transaction exists, so nothing
        // changes.
        if (mode.IsCancel) return;

        // pickOnScreen stays true for one-at-a-time editing; only a global edit answered No to the
        // visible-only question switches to scanning the whole document.
        var pickOnScreen = true;
        if (mode.Keyword == Resources.No)
        {
            s.WriteLine(Resources.GlobalEditMessage);
            var visible = await s.GetKeywordAsync(new KeywordPrompt()
            {
                Message = Resources.VisibleOnlyPrompt,
                Keywords = s_yesNo,
                Default = Resources.Yes
            });
            if (visible.IsCancel) return;

            pickOnScreen = visible.Keyword == Resources.Yes;
            if (!pickOnScreen)
                s.WriteLine(Resources.RegenNotice);
        }

        // Each specification prompt runs only if the one before was not cancelled, and a cancel
        // leaves null that carries down the chain. The single null check on value therefore
        // catches Escape at any of the three prompts. An empty entry becomes the match-all
        // specification through GetValueAsync.
        var blockName = await GetValueAsync(s, Resources.BlockNameSpecPrompt);
        var tag = blockName == null ? null : await GetValueAsync(s, Resources.TagSpecPrompt);
        var value = tag == null ? null : await GetValueAsync(s, Resources.ValueSpecPrompt);
        if (value == null) return;

        // The local function captures the three specifications. Block name and tag always go
        // through WildcardPattern, but the value test short-circuits when the value specification
        // is exactly the match-all string.
        bool Matches(Insert insert, AttributeReference attrib)
            => WildcardPattern.IsMatch(insert.Block.Name, blockName)
               && WildcardPattern.IsMatch(attrib.Tag, tag)
               && (value == Resources.MatchAll || WildcardPattern.IsMatch(attrib.Value, value));

        List<(Insert Insert, AttributeReference Attribute)>? targets;
        if (pickOnScreen)
        {
            // A null list means the selection was cancelled, so the command ends. An empty list
            // still reports its count, with a hint appended.
            targets = await BlockSupport.CollectAttributesAsync(s, Matches);
            if (targets == null) return;
            s.WriteLine($"{targets.Count}{Resources.AttributesSelected}{(targets.Count == 0 ? Resources.NoAttributesHint : string.Empty)}");
        }
        else
        {
            // The whole-drawing scan applies the same matcher without any user picking.
            targets = BlockSupport.Attributes(s.Document, false).Where(t => Matches(t.Item1, t.Item2)).ToList();
            s.WriteLine($"{targets.Count}{Resources.AttributesSelected}");
        }

        // With no targets the command returns before opening a transaction.
        if (targets.Count == 0) return;

        // One transaction covers every edit. Answering No to one-at-a-time leads to global
        // replacement, and Yes leads to the per-attribute loop.
        using var tx = s.StartTransaction(this.LocalName);
        var commit = mode.Keyword == Resources.No
            ? await EditAttributableAsync(s, tx, targets)
            : await EditAttribAsync(s, tx, targets);
        // The global editor returns false on Escape, so its changes are not committed; the
        // per-attribute editor always returns true, so changes made before Escape are committed.
        if (commit)
            tx.Commit();
    }

    /// <summary>Picks a block reference (pick-first selection if it is a single one) and edits its attributes in the dialog.</summary>
    private async Task EditWithDialogAsync(EditorSession s)
    {
        // The pick-first selection is used only when it holds exactly one entity and that entity
        // is an Insert; its insert point then serves as the pick point.
        var pickFirstSelection = s.Ui.TakePickFirstSelection();
        (Entity Entity, Vector3d Point)? pick;
        if (pickFirstSelection is { Count: 1 } && pickFirstSelection[0] is Insert pickedInsertFirst)
            pick = (pickedInsertFirst, pickedInsertFirst.InsertPoint);
        else
            pick = await ObjectSelector.PickOneAsync(s, PickFilters.Any, Resources.SelectBlockPrompt);

        // This pattern covers both a cancelled pick (no value) and a pick of something other than
        // an Insert; the message is printed only for the latter.
        if (pick is not { Entity: Insert insert })
        {
            if (pick.HasValue)
                s.WriteLine(Resources.NoAttributesMessage);
            return;
        }

        if (insert.Attributes.Count == 0)
        {
            s.WriteLine(Resources.NoAttributesMessage);
            return;
        }

        // Create attribute fields from entity's attributes
        var attributeMap = insert.Block.VariableAttributes
            .GroupBy(a => a.Tag, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Prompt.Length > 0 ? g.First().Prompt : g.First().Tag, StringComparer.OrdinalIgnoreCase);
        // Labels come from the block's variable attribute definitions, keyed by tag without regard
        // to case. When tags repeat, the first definition wins, and an empty prompt falls back to
        // the tag. References whose tag has no definition are labelled with their own tag.
        var attributes = insert.Attributes.Select(attr => new AttributeField(attr.Tag,
                                                                             attributeMap.GetValueOrDefault(attr.Tag, attr.Tag),
                                                                             attr.Value)).ToList();

        // Show attribute dialog
        var result = await s.Ui.EditAttributesAsync(insert.Block.Name, attributes);
        // A null result means the dialog was cancelled; no transaction has been opened yet.
        if (result == null) return;

        using var tx = s.StartTransaction(this.LocalName);
        // The owning insert is registered with the transaction before any of its attributes
        // change, the same order the editors follow.
        tx.Modify(insert);
        // Results are applied by position, pairing result[i] with Attributes[i]. Math.Min keeps
        // the index within both lists if the dialog returns fewer or more values than there are
        // attributes.
        for (int i = 0; i < Math.Min(result.Count, insert.Attributes.Count); i++)
        {
            insert.Attributes[i].Value = result[i];
            // Re-deriving the insert point follows every change to value, height, angle or style
            // in this file; layer and colour changes skip it.
            insert.Attributes[i].UpdateInsertPointFromAlignment(s.TextMeasurer);
        }
        tx.Commit();
    }

    /// <summary>Single-line string prompt; returns the match-all specification when the entry is empty.</summary>
    private static async Task<string?> GetValueAsync(EditorSession s, string message)
    {
        var r = await s.GetStringAsync(message);
        // Escape yields null, which stops the caller's chain; an empty entry yields the match-all
        // specification.
        return r.IsCancel ? null : r.Text.Length == 0 ? Resources.MatchAll : r.Text;
    }

    /// <summary>
    /// Global editing: replaces one string by another in the value of every target attribute.
    /// </summary>
    /// <returns><c>true</c> when the changes are to be committed; <c>false</c> on Escape.</returns>
    private static async Task<bool> EditAttributableAsync(EditorSession s, Transaction tx, List<(Insert Insert, AttributeReference Attribute)> targets)
    {
        // Escape at either prompt returns false, so RunAsync skips Commit.
        var oldValue = await s.GetStringAsync(Resources.ChangeStringPrompt);
        if (oldValue.IsCancel) return false;

        var newValue = await s.GetStringAsync(Resources.IntoPrompt);
        if (newValue.IsCancel) return false;

        foreach (var (insert, attrib) in targets)
        {
            // With a non-empty old string, every ordinal occurrence is replaced: old "A", new "B"
            // turns "AXA" into "BXB". With an empty old string, only empty values take the new
            // text: "" becomes "B" while "X" stays "X".
            var txt = oldValue.Text.Length == 0
                ? attrib.Value.Length == 0 ? newValue.Text : attrib.Value
                : attrib.Value.Replace(oldValue.Text, newValue.Text, StringComparison.Ordinal);
            // Unchanged attributes are skipped, so their insert is not passed to Modify.
            if (txt == attrib.Value) continue;

            tx.Modify(insert);
            attrib.Value = txt;
            attrib.UpdateInsertPointFromAlignment(s.TextMeasurer);
        }

        return true;
    }

    /// <summary>
    /// Edits each attribute reference in turn through the <c>[Value/Position/Height/Angle/Style/Layer/Color/Next]</c> keywords.
    /// </summary>
    /// <returns>Always <c>true</c>; changes made before Escape are kept.</returns>
    private static async Task<bool> EditAttribAsync(EditorSession s, Transaction tx, List<(Insert Insert, AttributeReference Attribute)> targets)
    {
        var doc = s.Document;

        foreach (var (insert, attrib) in targets)
        {
            // The same attribute is prompted again after each change until Next moves on to the
            // next target; Escape or Exit ends the whole edit.
            while (true)
            {
                var result = await s.GetKeywordAsync(new KeywordPrompt()
                {
                    Message = Resources.srtAttedit_RetCurText,
                    Keywords = s_editOtherKeywords,
                    Default = Resources.sndLoadPerspective_Next
                });
                // Returning true on Escape keeps earlier changes in the transaction for RunAsync
                // to commit.
                if (result.IsCancel) return true;

                var keyword = result.Keyword;
                if (keyword == Resources.sndLoadPerspective_Next)
                    break;

                if (keyword == Resources.AttchgOverallAttchgValue)
                {
                    var how = await s.GetKeywordAsync(new KeywordPrompt()
                    {
                        Message = Resources.ValueModificationPrompt,
                        Keywords = s_valueKeywords,
                        Default = Resources.ReplaceKeyword
                    });
                    if (how.IsCancel) return true;

                    string txt;
                    // Replace takes the new text as the whole value; any other answer asks for a
                    // string to change.
                    if (how.Keyword == Resources.ReplaceKeyword)
                    {
                        var newValue = await s.GetStringAsync(Resources.NewValuePrompt);
                        if (newValue.IsCancel) return true;
                        txt = newValue.Text;
                    }
                    else
                    {
                        var oldValue = await s.GetStringAsync(Resources.ChangeStringPrompt);
                        if (oldValue.IsCancel) return true;
                        var newValue = await s.GetStringAsync(Resources.IntoPrompt);
                        if (newValue.IsCancel) return true;

                        // An empty old string prepends the new text: value "42" with new "A-"
                        // gives "A-42". Otherwise every ordinal occurrence is replaced.
                        txt = oldValue.Text.Length == 0
                            ? $"{newValue.Text}{attrib.Value}"
                            : attrib.Value.Replace(oldValue.Text, newValue.Text, StringComparison.Ordinal);
                    }

                    tx.Modify(insert);
                    attrib.Value = txt;
                    attrib.UpdateInsertPointFromAlignment(s.TextMeasurer);
                }
                else if (keyword == Resources.AttchgOverallAttchgPosition)
                {
                    // The reference point is the alignment point when the attribute uses one,
                    // otherwise the insert point, so the picked location becomes that anchor's new
                    // place.
                    var pt = attrib.UsesAlignmentPoint ? attrib.AlignmentPoint : attrib.InsertPoint;

                    var pt2 = await s.GetPointAsync(new PointPrompt()
                    {
                        Message = Resources.NewPositionPrompt,
                        AllowNone = true
                    });
                    if (pt2.IsCancel) return true;
                    // Pressing Enter gives neither cancel nor OK, which leaves the position
                    // unchanged and returns to the keyword prompt.
                    if (pt2.IsOk)
                    {
                        tx.Modify(insert);
                        // Both points move by the same delta, so their relative offset is kept.
                        // For example, an anchor at (1,1) picked to (4,5) gives a delta of (3,4),
                        // and both points shift by (3,4).
                        var delta = pt2.Point - pt;
                        attrib.InsertPoint = attrib.InsertPoint + delta;
                        attrib.AlignmentPoint = attrib.AlignmentPoint + delta;
                    }
                }
                else if (keyword == Resources.AttchgOverallAttchgHeight)
                {
                    // The current height is shown as the default, and the base point lets the
                    // distance be picked on screen from the insert point.
                    var newHeight = await s.GetDistanceAsync(new DistancePrompt
                    {
                        Message = $"{Resources.NewHeightPrompt}{s.FormatLinear(attrib.Height)}{Resources.PromptDefaultEnd}",
                        AllowNone = true,
                        BasePoint = attrib.InsertPoint
                    });
                    if (newHeight.IsCancel) return true;
                    if (newHeight.IsOk)
                    {
                        tx.Modify(insert);
                        attrib.Height = newHeight.Value;
                        attrib.UpdateInsertPointFromAlignment(s.TextMeasurer);
                    }
                }
                else if (keyword == Resources.AttchgOverallAttchgAngle)
                {
                    // Rotation is stored in radians and shown in degrees, so π/2 is displayed as
                    // 90. The prompt's value is assigned to Rotation directly.
                    var newAngle = await s.GetAngleAsync(new AnglePrompt()
                    {
                        Message = $"{Resources.NewAnglePrompt}{(s.FormatDegrees(attrib.Rotation * 180 / Math.PI))}{Resources.PromptDefaultEnd}",
                        AllowNone = true,
                        IsDirection = true,
                        BasePoint = attrib.InsertPoint
                    });
                    if (newAngle.IsCancel) return true;
                    if (newAngle.IsOk)
                    {
                        tx.Modify(insert);
                        attrib.Rotation = newAngle.Value;
                        attrib.UpdateInsertPointFromAlignment(s.TextMeasurer);
                    }
                }
                else if (keyword == Resources.AttchgOverallAttchgStyle)
                {
                    // A null style is displayed under the standard style name; an empty entry
                    // keeps the current style.
                    var styleR = await s.GetStringAsync($"{Resources.NewStylePrompt}{attrib.Style?.Name ?? Resources.StandardStyleName}{Resources.PromptDefaultEnd}");
                    if (styleR.IsCancel) return true;
                    if (styleR.Text.Length > 0)
                    {
                        // An unknown style name only prints a message, then the loop returns to
                        // the keyword prompt without any change.
                        if (doc.TextStyles[styleR.Text] is TextStyle newStyle)
                        {
                            tx.Modify(insert);
                            attrib.Style = newStyle;
                            attrib.UpdateInsertPointFromAlignment(s.TextMeasurer);
                        }
                        else s.WriteLine($"{Resources.StyleNotFound}{styleR.Text}{Resources.NotFoundEnd}");
                    }
                }
                else if (keyword == Resources.AttchgOverallAttchgLayer)
                {
                    var layerR = await s.GetStringAsync($"{Resources.NewLayerPrompt}{attrib.Layer.Name}{Resources.PromptDefaultEnd}");
                    if (layerR.IsCancel) return true;
                    if (layerR.Text.Length > 0)
                    {
                        // Layers are looked up by name like styles; an unknown name prints a
                        // message and leaves the layer as it was.
                        if (doc.Layers[layerR.Text] is Layer newLayer)
                        {
                            tx.Modify(insert);
                            attrib.Layer = newLayer;
                        }
                        else s.WriteLine($"{Resources.LayerNotFound}{layerR.Text}{Resources.NotFoundEnd}");
                    }
                }
                else if (keyword == Resources.AttchgOverallAttchgColor)
                {
                    var colorR = await s.GetStringAsync($"{Resources.NewColorPrompt}{GetColorText(attrib.Color)}{Resources.PromptDefaultEnd}");
                    if (colorR.IsCancel) return true;
                    if (colorR.Text.Length > 0)
                    {
                        // A colour that fails to parse prints a message and leaves the colour
                        // unchanged; an empty entry keeps the current colour.
                        if (ParseAttributeColor(colorR.Text) is CadColor newColor)
                        {
                            tx.Modify(insert);
                            attrib.Color = newColor;
                        }
                        else s.WriteLine(Resources.InvalidColor);
                    }
                }
                // The only remaining offered keyword is Exit: stop editing and keep earlier changes.
                else return true;
            }
        }

        // Reached when Next has been chosen for the last target.
        return true;
    }

    /// <summary>Formats a colour as the text shown in the colour prompt.</summary>
    internal static string GetColorText(CadColor color)
        => color.Method switch
        {
            ColorMethod.ByBlock => Resources.ByBlock,
            ColorMethod.ByLayer => Resources.ByLayer,
            ColorMethod.TrueColor => color.Rgb.ToString(),
            _ => color.Index.ToString(CultureInfo.InvariantCulture),
        };

    /// <summary>Parses a color number, name or <c>By</c> name; <c>null</c> for invalid input.</summary>
    internal static CadColor? ParseAttributeColor(string text)
    {
        // Input is trimmed, leading underscores are dropped and the text is upper-cased before it
        // is compared with the resource strings.
        var t = text.Trim().TrimStart('_').ToUpperInvariant();
        if (t == Resources.BYLAYER || t == Resources.ByLayer || t == Resources.BL)
            return CadColor.ByLayer;
        if (t == Resources.BYBLOCK || t == Resources.ByBlock || t == Resources.BB)
            return CadColor.ByBlock;

        // Colour names map to indices 1 through 7, and 0 means no name matched. Magenta has no
        // alternate spelling.
        int index =
            t == Resources.Red || t == Resources.RedAlt ? 1
            : t == Resources.Yellow || t == Resources.YellowAlt ? 2
            : t == Resources.Green || t == Resources.GreenAlt ? 3
            : t == Resources.Cyan || t == Resources.CyanAlt ? 4
            : t == Resources.Blue || t == Resources.BlueAlt ? 5
            : t == Resources.Magenta ? 6
            : t == Resources.White || t == Resources.WhiteAlt ? 7
            : 0;
        if (index > 0)
            return CadColor.FromIndex(index);

        // Otherwise a plain integer from 1 to 255 is accepted, so "30" gives index 30. Input such
        // as "0", "256" or non-numeric text returns null, which the colour option reports as
        // invalid.
        return int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) && i is >= 1 and <= 255
            ? CadColor.FromIndex(i)
            : null;
    }
}
