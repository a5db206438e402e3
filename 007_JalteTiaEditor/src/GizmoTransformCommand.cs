/*
 * Drives a transform command: it gets a selection, sets a default base point at the centre of the
 * selection's extents, and opens one transaction. It then lets a subclass collect its options and
 * supply matrices, and adds one transformed copy of the selection per matrix. Each rebuild erases
 * the previous round's copies before making new ones, so the copies are redone every time the
 * subclass's final flag returns true. The transaction field is set in RunAsync before any rebuild,
 * so Rebuild depends on that order. The prompt helpers share static keyword lists and return null
 * or false when the user cancels.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;

namespace JalteTia.Editor;

/// <summary>Shared driver for commands that add transformed copies of a selection
/// inside a single transaction.</summary>
internal abstract class GizmoTransformCommand
{
    public const string ExpressionsUnsupportedMessage =
        "Expressões ainda não são suportadas no JalteTia.";

    public const string AssociativeArrayNotSupportedMessage =
        "Matrizes associativas ainda não são suportadas no JalteTia; os itens ficam independentes.";

    public const string BasePointPromptTag = "Especifique o ponto base ou [ponto-Chave] <centroide>:";

    public const string AssociativeArrayPrompt = "Crie uma matriz associativa [Sim/Não] <Não>:";

    /// <summary>
    /// These keyword lists are static, so they are parsed once and shared by every instance of
    /// every subclass.
    /// </summary>
    protected static readonly Input.KeywordList s_yesNo =
        Input.KeywordList.Parse(AppStrings.BlockLib_Gizmo_YesNoKeywords, AppStrings.BlockLib_Gizmo_YesKeyword);
    protected static readonly Input.KeywordList s_point =
        Input.KeywordList.Parse(AppStrings.BlockLib_Gizmo_PointKeywords, AppStrings.BlockLib_Gizmo_PointKeyword);
    protected static readonly Input.KeywordList s_integer =
        Input.KeywordList.Parse(AppStrings.BlockLib_Array_IntegerKeywordsOption, AppStrings.BlockLib_Array_ExitKeyword);
    protected static readonly Input.KeywordList s_distance =
        Input.KeywordList.Parse(AppStrings.BlockLib_Distance_Keywords, AppStrings.BlockLib_Gizmo_PointKeyword);

    private readonly EditorSession _session;
    /// <summary>
    /// Set only inside RunAsync, just before CollectAsync, so Rebuild must not run before that; the
    /// transaction is disposed when RunAsync ends.
    /// </summary>
    private Transaction _tx = null!;
    /// <summary>
    /// Holds the copies added by the last Rebuild; the next Rebuild erases them first, so only one
    /// round of copies stays in the transaction.
    /// </summary>
    private List<Entity> _previewCopies;
    /// <summary>
    /// Records whether the original selection is currently erased in the transaction; Rebuild
    /// erases or re-adds the selection only when ReplacesSource differs from this state.
    /// </summary>
    private bool _sourceErased;

    /// <summary>The entities the transform acts on.</summary>
    protected List<Entity> Selection { get; private set; }
    /// <summary>
    /// Filled by RunAsync from the geometry of the selection, walked through blocks with each
    /// entity's transform applied.
    /// </summary>
    protected BoundingBox3d Extents { get; private set; }
    /// <summary>
    /// Starts at the centre of the extents and is replaced when AskBasePointAsync gets a point.
    /// </summary>
    protected Vector3d BasePoint { get; set; }

    protected GizmoTransformCommand(EditorSession session)
    {
        _session = session;
        Selection = new List<Entity>();
        _previewCopies = new List<Entity>();
    }

    protected EditorSession Session => _session;

    /// <summary>Command name used as the transaction label.</summary>
    protected abstract string LocalName { get; }
    /// <summary>Friendly name for user-facing messages.</summary>
    protected abstract string Type { get; }

    /// <summary>The matrices applied for this run; one copy of the selection is added per matrix.</summary>
    protected abstract IEnumerable<Matrix3d> BuildMatrices();
    /// <summary>
    /// Returning false aborts the transaction with nothing added.
    /// </summary>
    protected abstract Task<bool> CollectAsync();
    /// <summary>Polled after each rebuild; <c>true</c> rebuilds the copies and asks again.</summary>
    protected abstract Task<bool?> CollectFinalFlagAsync();
    protected virtual bool ReplacesSource => false;

    public async Task RunAsync(List<Entity>? preselected = null)
    {
        var sel = preselected ?? await ObjectSelector.SelectAsync(_session);
        // A null or empty selection ends the command before any transaction is opened.
        if (sel is not { Count: > 0 })
        {
            return;
        }
        Selection = sel;

        // The base point defaults to the centre of the selection's extents.
        var ext = new ExtentsSink(_session.TextMeasurer);
        var ctx = new GeometryContext(_session.Document, _session.TextMeasurer);
        var walker = new BlockWalker();
        walker.Walk(sel, (Entity e, in EntityContext ec) => e.BuildGeometry(ctx, ec.Transform, ext));
        Extents = ext.Extents;
        // Example: extents from (0,0,0) to (4,2,0) give a base point of (2,1,0); an empty box
        // gives the origin.
        BasePoint = Extents.IsEmpty ? Vector3d.Zero : (Extents.Min + Extents.Max) / 2.0;

        _session.WriteLine(AppStrings.BlockLib_Gizmo_SelectionPrefix + Type + AppStrings.BlockLib_Plan_SelectionSuffix);

        // The using disposes the transaction on every exit, including an exception thrown from a
        // prompt.
        using var tx = _session.StartTransaction(LocalName);
        _tx = tx;
        if (!await CollectAsync())
        {
            tx.Abort();
            return;
        }
        Rebuild();

        // Only an explicit true rebuilds; false or null ends the loop, and the transaction is
        // committed with the last round of copies.
        while (await CollectFinalFlagAsync() == true)
        {
            Rebuild();
        }

        tx.Commit();
    }

    private void Rebuild()
    {
        if (_previewCopies.Count > 0)
        {
            _tx.Erase(_previewCopies, null);
        }
        _previewCopies = new List<Entity>();

        // Example: when ReplacesSource is true and nothing is erased yet, the first rebuild erases
        // the selection; if it later returns false, the next rebuild adds the same entities back.
        if (ReplacesSource != _sourceErased)
        {
            if (ReplacesSource)
            {
                _tx.Erase(Selection, null);
            }
            else
            {
                foreach (var e in Selection)
                {
                    _tx.Add(e, null);
                }
            }
            _sourceErased = ReplacesSource;
        }

        foreach (var m in BuildMatrices())
        {
            // Each matrix yields a full copy of the selection, so three matrices on a two-entity
            // selection add six entities.
            _previewCopies.AddRange(JalteTia.Editor.Commands.LinearTransforms.Copy(_tx, _session.Document, Selection, m, _session.TextOptions));
        }
        _tx.Flush();
    }

    /// <summary>
    /// Returns 1.5 times the span, or 1.0 when the span is at or below 1e-12; for example, a span
    /// of 4 gives 6.
    /// </summary>
    protected static double Tooltip(double span) => span > 1e-12 ? 1.5 * span : 1.0;

    /// <summary>Integer prompt loop. The exit keyword confirms and asks again; Esc cancels.</summary>
    protected async Task<int?> AskIntegerAsync(string message, int def)
    {
        while (true)
        {
            var r = await _session.GetIntegerAsync(new IntegerPrompt
            {
                Message = message + AppStrings.BlockLib_Array_IntegerKeywordsSuffix + def + AppStrings.BlockLib_Gizmo_IntegerPromptSuffix,
                Keywords = s_integer,
                Default = def,
            });
            // The exit keyword prints a confirmation and repeats the same prompt with the same
            // default instead of returning.
            if (r.IsKeyword(AppStrings.BlockLib_Array_ExitKeyword))
            {
                _session.WriteLine(AppStrings.Blocks_Array_NValueConfirmed);
                continue;
            }
            // Any other non-OK result, such as a cancel, becomes null.
            return r.IsOk ? (int)r.Value : null;
        }
    }

    /// <summary>Asks whether the array should be associative. Returns <c>false</c> only when cancelled.</summary>
    protected async Task<bool> AskAssociativeAsync()
    {
        var r = await _session.GetKeywordAsync(new KeywordPrompt
        {
            Message = AppStrings.BlockLib_Gizmo_AssociativePrompt,
            Keywords = s_yesNo,
            Default = AppStrings.BlockLib_Gizmo_AssociativeDefault,
        });
        if (r.IsKeyword(AppStrings.BlockLib_Array_ExitKeyword))
        {
            _session.WriteLine(AppStrings.Blocks_Array_FlagConfirmed);
        }
        // Any result except a cancel returns true; the chosen keyword itself is not passed back.
        return !r.IsCancel;
    }

    /// <summary>Asks for the base point; an empty reply keeps the current one. Returns <c>false</c> only when cancelled.</summary>
    protected async Task<bool> AskBasePointAsync()
    {
        var r = await _session.GetPointAsync(new PointPrompt
        {
            Message = AppStrings.BlockLib_Gizmo_BasePointPrompt,
            Keywords = s_point,
            AllowNone = true,
        });
        // A non-OK reply that is not a cancel, such as an empty entry, leaves BasePoint unchanged.
        if (r.IsOk)
        {
            BasePoint = r.Point;
        }
        return !r.IsCancel;
    }

    /// <summary>Distance prompt loop. With a <paramref name="totalMessage"/>, the mid-point
    /// keyword asks for the total length and returns it divided by <c>n-1</c>;
    /// the exit keyword confirms and asks again; Esc cancels.</summary>
    protected async Task<double?> AskDistanceAsync(string message, double def, int n, string? totalMessage)
    {
        while (true)
        {
            var r = await _session.GetDistanceAsync(new DistancePrompt
            {
                Message = message + AppStrings.BlockLib_Distance_PromptOpen + (totalMessage == null ? string.Empty : AppStrings.BlockLib_Array_MidPointSuffixAfterDefault) + AppStrings.BlockLib_Distance_DefaultOpen + _session.FormatLinear(def) + AppStrings.BlockLib_Gizmo_IntegerPromptSuffix,
                Keywords = totalMessage == null ? s_integer : s_distance,
                Default = def,
                RequirePositive = false,
            });
            if (r.IsKeyword(AppStrings.BlockLib_Array_ExitKeyword))
            {
                _session.WriteLine(AppStrings.Blocks_Array_NValueConfirmed);
                continue;
            }
            // The mid-point keyword counts only when a total message was given; otherwise the
            // result reaches the final return and yields null unless it is OK.
            if (r.IsKeyword(AppStrings.BlockLib_Gizmo_MidPointKeyword) && totalMessage != null)
            {
                var t = await _session.GetDistanceAsync(new DistancePrompt
                {
                    Message = totalMessage + AppStrings.BlockLib_Gizmo_DefaultPromptParen + _session.FormatLinear(def * System.Math.Max(1, n - 1)) + AppStrings.BlockLib_Gizmo_IntegerPromptSuffix,
                    Default = def * System.Math.Max(1, n - 1),
                    RequirePositive = false,
                });
                // Example: a default of 10 with n of 5 suggests a total of 40, and a reply of 40
                // returns 40 / 4 = 10. With n at 0 or 1 the divisor is held at 1, so the total is
                // returned unchanged.
                return t.IsOk ? t.Value / System.Math.Max(1, n - 1) : null;
            }
            return r.IsOk ? r.Value : null;
        }
    }
}
