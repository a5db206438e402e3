using B;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// MOVE: selects objects, asks for a base point or displacement, and moves the
/// selection with a live preview as you pick the second point.
/// </summary>
public sealed class MoveCommand : EditorCommand
{
    public override string Name { get; } = "MOVE";
    public override string LocalName { get; } = "Переместить";
    public override IReadOnlyList<string> Aliases { get; } = new[] { "mv" };
    public override string Description => Strings.moveDescription;

    /// <summary>
    /// The keywords accepted at the base-point prompt.
    /// </summary>
    private static readonly KeywordList DisplacementKeywords = KeywordList.Parse(Strings.moveDisplacementTokens, Strings.moveTokenDistance);

    /// <summary>
    /// Asks for a base point and a second point and returns the displacement between them.
    /// Pressing Enter or choosing the displacement keyword at the base-point prompt asks for
    /// the displacement directly; pressing Enter at the second-point prompt uses the base point
    /// as the displacement. While the second point is picked, <paramref name="entities"/> are
    /// previewed at the cursor, through <paramref name="preview"/> when given. The caller
    /// applies the displacement.
    /// </summary>
    internal static async Task<Vector3d?> GetDisplacementAsync(EditorSession session, IReadOnlyList<JalteTia.Core.Entities.Entity> entities, string message, KeywordList keywords, string secondPointMessage, Func<IReadOnlyList<JalteTia.Core.Entities.Entity>, Vector3d, IReadOnlyList<JalteTia.Core.Entities.Entity>>? preview = null)
    {
        PointPrompt prompt = new()
        {
            Message = message,
            Keywords = keywords,
            AllowNone = true
        };
        PromptResult result = await session.GetPointAsync(prompt);
        if (result.IsCancel)
        {
            return null;
        }

        // Enter or the displacement keyword: ask for the displacement itself.
        if (result.Status == PromptStatus.None || result.IsKeyword(Strings.moveTokenDistance))
        {
            // Neither entities nor preview is passed on, so a displacement typed here shows no
            // live preview.
            return await GetDisplacementAsync(session);
        }

        // Any result other than None, the displacement keyword, or a point ends the command
        // without a displacement.
        if (!result.IsOk)
        {
            return null;
        }

        Vector3d basePoint = result.Point;
        PromptResult secondResult = await session.GetPointAsync(new PointPrompt
        {
            Message = secondPointMessage,
            BasePoint = basePoint,
            AllowNone = true,
            Preview = point =>
            {
                // The preview offset is measured from the base point each time the cursor moves. A
                // base point of (2,2,0) with the cursor at (7,4,0) gives an offset of (5,2,0).
                Vector3d offset = point - basePoint;
                if (preview != null)
                {
                    return preview(entities, offset);
                }
                // Without a custom preview, the selection is drawn moved by the offset through the
                // same Displacer.Move used for the real move, but outside any transaction.
                return LinearTransforms.Preview(entities, LinearTransforms.Move(offset), session.TextOptions);
            }
        });

        // Press Enter (None) at the second-point prompt = use the base point as the displacement.
        if (secondResult.Status == PromptStatus.None)
        {
            // Enter at the second-point prompt treats the picked base point itself as the
            // displacement vector, measured from the origin. A base point of (5,3,0) moves the
            // selection by (5,3,0).
            return basePoint;
        }

        if (!secondResult.IsOk)
        {
            return null;
        }

        return secondResult.Point - basePoint;
    }

    /// <summary>Asks for the displacement vector directly and remembers it for next time.</summary>
    internal static async Task<Vector3d?> GetDisplacementAsync(EditorSession session)
    {
        // The last displacement is offered as the default.
        Vector3d lastDisplacement = session.Defaults.Displacement;
        PromptResult result = await session.GetPointAsync(new PointPrompt
        {
            Message = Strings.moveSecondPointMessage + session.FormatPoint(lastDisplacement) + Strings.moveSecondPointSuffix,
            AllowNone = true
        });
        if (result.Status == PromptStatus.None)
        {
            return lastDisplacement;
        }
        if (!result.IsOk)
        {
            return null;
        }
        // Only a displacement that is actually typed is stored. Accepting the default with Enter
        // leaves it unchanged, and a cancel stores nothing.
        session.Defaults.Displacement = result.Point;

        return result.Point;
    }

    public override async Task RunAsync(EditorSession session)
    {
        List<JalteTia.Core.Entities.Entity>? entities = await ObjectSelector.SelectAsync(session);
        // An empty or cancelled selection ends the command before any prompt is shown.
        if (entities == null || entities.Count == 0)
        {
            return;
        }

        Vector3d? displacement = await GetDisplacementAsync(
            session, entities, Strings.moveBasePointMessage, DisplacementKeywords, Strings.moveSecondPointDrag);
        if (!displacement.HasValue)
        {
            return;
        }

        // The whole selection is moved inside one transaction, named after the localized command
        // name, so the move undoes as a single step.
        using (Transaction transaction = session.StartTransaction(LocalName))
        {
            LinearTransforms.Apply(transaction, entities, LinearTransforms.Move(displacement.Value), session.TextOptions);
            transaction.Commit();
        }
    }
}
