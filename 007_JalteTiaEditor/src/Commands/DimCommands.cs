using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

// DIMEDIT and DIMTEDIT both write their edits through the shared helper below.

/// <summary>
/// DIMEDIT ("Dimension Edit"). The option loop is:
///
/// <code>
///   DIMEDIT
///   Enter type of dimension editing [New/Rotate/Oblique/Home] &lt;Home&gt;:
///     Home    -> clear the text rotation and move the text back to its default place
///     New     -> Enter new dimension text: (empty or the default marker = measurement) -> Dimension.TextOverride
///     Rotate  -> Enter text angle: -> Dimension.TextRotation
///     Oblique -> after the selection, Enter obliquing angle (or RETURN for none): -> Dimension.ObliqueAngle,
///                for linear and aligned dimensions only
///   Select objects:
/// </code>
/// </summary>
public sealed class DimEditCommand : EditorCommand
{
    private static readonly KeywordList type = KeywordList.Parse(
        $"{Strings.NEW}/{Strings.ROTATED}/{Strings.OBLIQUE}/{Strings.HOME_KEYWORD}",
        $"{Strings.NEW}/{Strings.ROTATED}/{Strings.OBLIQUE}/{Strings.HOME_KEYWORD}");

    /// <inheritdoc />
    public override string Name => Strings.DIMEDIT;

    /// <inheritdoc />
    public override string LocalName => Strings.DIMEDIT_local_Name;

    /// <inheritdoc />
    public override IReadOnlyList<string> Aliases => new[] { Strings.DIMEDIT_Alias, Strings.DIMEDIT_Alias2 };

    /// <inheritdoc />
    public override string Description => Strings.DIMEDIT_Description;

    /// <inheritdoc />
    public override async Task RunAsync(EditorSession s)
    {
        var kw = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = Strings.DIMEDIT_Message + type.Display + Strings.GAP,
            Keywords = type,
            Default = Strings.HOME_KEYWORD
        });
        if (kw.IsCancel) return;

        var key = kw.Keyword;
        Action<Dimension>? change;

        switch (key)
        {
            case Strings.NEW:
                var text = await s.GetStringAsync(Strings.DIMEDIT_NewText);
                if (text.IsCancel) return;
                // An empty entry or the default marker both become an empty override, so the
                // dimension shows its measured value again; any other text replaces it as typed.
                var newText = (text.Text.Length == 0 || text.Text == Strings.FONT_Default) ? string.Empty : text.Text;
                change = d => d.TextOverride = newText;
                break;

            case Strings.ROTATED:
                var angle = await s.GetAngleAsync(new AnglePrompt { Message = Strings.DIM_TEXT_ROTATION, IsDirection = true });
                if (angle.IsCancel) return;
                // Copied into a local so that the lambda captures the angle value and not the
                // prompt result.
                var textAngle = angle.Value;
                change = d => d.TextRotation = textAngle;
                break;

            case Strings.OBLIQUE:         // the angle is asked once the dimensions are selected
                // A no-op placeholder, because the real change is built only after the obliquing
                // angle has been asked, which happens after the selection.
                change = d => { };
                break;

            default:                      // Home - clear the rotation and the text placement
                change = DimensionEdits.ResetText;
                break;
        }

        // The selection is made after the option is chosen and, for every option except Oblique,
        // after its value has been asked, so one change is applied to the whole set.
        var objects = await ObjectSelector.SelectAsync(s);
        if (objects == null) return;
        var dims = objects.OfType<Dimension>().ToList();
        if (key == Strings.OBLIQUE)
        {
            var obl = await s.GetAngleAsync(new AnglePrompt
            {
                Message = Strings.DIMEDIT_OblAngle,
                AllowNone = true,
                IsDirection = true
            });
            if (obl.IsCancel) return;
            // RETURN at the obliquing prompt gives PromptStatus.None, which is stored as an angle
            // of 0, so the lines return to being perpendicular to the dimension line.
            var oblique = obl.Status == PromptStatus.None ? 0 : obl.Value;
            // The oblique filter runs after the selection, so other dimension types in the
            // selection set are left out silently rather than rejected; if none remain, the check
            // below ends the command without a transaction.
            dims = dims.Where(d => d.Type is DimensionType.Rotated or DimensionType.Aligned).ToList();
            change = d => d.ObliqueAngle = oblique;
        }
        // An empty selection opens no transaction, so nothing is added to the undo history.
        if (dims.Count == 0) return;

        DimensionEdits.ApplyEdit(s, dims, LocalName, change);
    }
}

/// <summary>
/// DIMTEDIT ("Dimension Text Edit"). The option loop is:
///
/// <code>
///   DIMTEDIT
///   Select dimension:
///   Specify new location for dimension text or [Left/Right/Center/Home/Angle]:
///     (a point)  -> move the dimension text there
///     H          -> re-home the dimension text
///     A          -> ask for the text angle
///     L , R , C  -> justify the text horizontally
/// </code>
/// Picking something that is not a dimension asks for a dimension again.
/// </summary>
public sealed class DimTeditCommand : EditorCommand
{
    private static readonly KeywordList suboptions = KeywordList.Parse(
        $"{Strings.LEFT}/{Strings.RIGHT}/{Strings.CENTER}/{Strings.HOME_KEYWORD}/{Strings.DIMEDIT_ANGLE}",
        $"{Strings.LEFT}/{Strings.RIGHT}/{Strings.CENTER}/{Strings.HOME_KEYWORD}/{Strings.DIMEDIT_ANGLE}");

    /// <inheritdoc />
    public override string Name => Strings.DIMTEDIT;

    /// <inheritdoc />
    public override string LocalName => Strings.DIMTEDIT_local_Name;

    /// <inheritdoc />
    public override IReadOnlyList<string> Aliases => new[] { Strings.DIMTEDIT_Alias };

    /// <inheritdoc />
    public override string Description => Strings.DIMTEDIT_Description;

    /// <inheritdoc />
    public override async Task RunAsync(EditorSession s)
    {
        while (true)
        {
            var picked = await ObjectSelector.PickOneAsync(s, PickFilters.Any, Strings.DIMTEDIT_Message, false);
            if (picked == null) return;
            // Anything that is not a dimension loops back to the pick prompt; only a cancelled
            // pick ends the command.
            if (picked.Value.Item1 is not Dimension dim) continue;   // reselect and pick another

            var point = await s.GetPointAsync(new PointPrompt
            {
                Message = Strings.DIMTEDIT_Text + suboptions.Display + Strings.DIMEDIT_T_1,
                Keywords = suboptions,
                Preview = p => new[] { DimensionEdits.Preview(s, dim, d => DimTeditCommand.MoveText(d, p)) }
            });
            if (point.IsCancel) return;

            Action<Dimension> change;
            if (point.IsOk)                                           // a point - move the dimension text there
            {
                var p = point.Point;
                change = d => DimTeditCommand.MoveText(d, p);
            }
            else if (point.IsKeyword(Strings.DIMEDIT_ANGLE))          // A - the text angle
            {
                var angle = await s.GetAngleAsync(new AnglePrompt { Message = Strings.DIM_TEXT_ROTATION, IsDirection = true });
                if (angle.IsCancel) return;
                var textAngle = angle.Value;
                change = d => d.TextRotation = textAngle;
            }
            else if (point.IsKeyword(Strings.HOME_KEYWORD))          // H - re-home, clearing the move
            {
                change = d => DimensionEdits.ResetText(d);
            }
            else                                                      // L / R / C - horizontal justification
            {
                // Left is stored as 1 and Right as 2; any other keyword that reaches this branch,
                // including Center, is stored as 0.
                var justify = point.IsKeyword(Strings.LEFT) ? 1 : point.IsKeyword(Strings.RIGHT) ? 2 : 0;
                change = d =>
                {
                    d.Overrides[DimVar.TextHorizontalPlacement] = justify;
                    // Clearing the user-placed flag lets the justification take effect instead of
                    // a manual position left over from an earlier move.
                    d.IsTextUserPositioned = false;
                };
            }

            DimensionEdits.ApplyEdit(s, new[] { dim }, LocalName, change);
            // One successful edit ends the command; only a non-dimension pick repeats the loop.
            return;
        }
    }

    /// <summary>
    /// Apply a new text placement: through <see cref="Dimension.TextLocation"/> when the dimension
    /// already has one, otherwise through the text middle point, marking the text as user-placed.
    /// </summary>
    private static void MoveText(Dimension d, Vector3d location)
    {
        // A dimension that already holds a TextLocation keeps its placement in that property;
        // setting TextMiddlePoint as well would give the text two sources of position.
        if (d.TextLocation.HasValue)
        {
            d.TextLocation = location;
            return;
        }

        d.TextMiddlePoint = location;
        d.IsTextUserPositioned = true;
    }
}

/// <summary>
/// Shared helpers for editing, previewing and adding dimensions.
/// </summary>
internal static class DimensionEdits
{
    /// <summary>
    /// The text options offered alongside a dimension prompt.
    /// </summary>
    public static readonly KeywordList TextOptions = KeywordList.Parse(Strings.DIMTEXT_Keywords, Strings.DIMTEXT_Keywords_Display);

    /// <summary>
    /// Put the dimension text back in its default place with no rotation.
    /// </summary>
    public static void ResetText(Dimension d)
    {
        d.IsTextUserPositioned = false;
        d.TextRotation = 0;
        // Setting the location to null makes the next MoveText on this dimension fall through to
        // the TextMiddlePoint path.
        d.TextLocation = null;
    }

    /// <summary>
    /// Apply <paramref name="change"/> to every dimension in one transaction, regenerating the ones
    /// the builder supports through the live document.
    /// </summary>
    public static void ApplyEdit(EditorSession s, IEnumerable<Dimension> dims, string name, Action<Dimension> change)
    {
        using var tx = s.StartTransaction(name);
        foreach (var d in dims)
        {
            // Modify is called before the change so that the transaction records the dimension's
            // state before the edit and undo can restore it.
            tx.Modify(d);
            change(d);
            // Dimensions that the builder does not support still get the property change but keep
            // their existing geometry.
            if (JalteTia.Core.Dimensioning.DimensionBuilder.Supports(d)) JalteTia.Editor.Commands.DimensionTools.Regenerate(s, d, tx);
        }
        tx.Commit();
    }

    /// <summary>
    /// Handle the New or Rotate text option chosen in <paramref name="r"/>: ask for the dimension text
    /// or for the rotation angle of the text. Returns false when the prompt is cancelled.
    /// </summary>
    public static async Task<bool> PromptTextOption(EditorSession s, PromptResult r, Dimension d, string layer)
    {
        if (r.IsKeyword(Strings.DIMEDIT_NEW) || r.IsKeyword(Strings.DIMTEDIT_N))
        {
            var txt = await s.GetStringAsync(Strings.DIMEDIT_NEWTEXT + layer + Strings.DIMEDIT_NEWTEXT_SETVAR, true);
            if (txt.IsCancel) return false;
            // An empty entry keeps the current override instead of clearing it, unlike the New
            // option of DIMEDIT.
            if (txt.Text.Length > 0) d.TextOverride = txt.Text;
        }
        else if (r.IsKeyword(Strings.DIMEDIT_ANGLE))
        {
            var ang = await s.GetAngleAsync(new AnglePrompt { Message = Strings.SPECIFY_ROTATION_ANGLE_OF_TEXT, IsDirection = true });
            if (ang.IsCancel) return false;
            d.TextRotation = ang.Value;
        }
        return true;
    }

    /// <summary>
    /// Build a scratch copy of <paramref name="d"/> with <paramref name="edit"/> applied and regenerated,
    /// for a transaction-less preview. Nothing is written to the document.
    /// </summary>
    public static Dimension Preview(EditorSession s, Dimension d, Action<Dimension> edit)
    {
        // The edit works on a clone, so the preview never changes the stored dimension.
        var clone = (Dimension)d.Clone();
        edit(clone);
        // The clone is regenerated directly, outside any transaction.
        new JalteTia.Core.Dimensioning.DimensionBuilder(s.Document, s.TextMeasurer).Regenerate(clone, createDefpoints: false);
        return clone;
    }

    /// <summary>
    /// Regenerate <paramref name="d"/> and add it to the document inside its own transaction.
    /// </summary>
    public static void AddDimension(EditorSession s, Dimension d, string name)
    {
        using var tx = s.StartTransaction(name);
        // The dimension is regenerated before it is added, so it is added with its geometry
        // already built.
        DimensionTools.Regenerate(s, d, tx);
        tx.Add(d);
        tx.Commit();
        // LastDimension is updated only after the commit, so a failed commit does not leave it
        // pointing at a dimension that was never added.
        s.Defaults.LastDimension = d;
    }
}
