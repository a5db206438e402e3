using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// The flow the ARRAY commands share: select the objects, let the command set the array up, show
/// the copies while its parameters are edited, then place them in one undo step.
/// </summary>
internal abstract class ArrayFlow
{
    private static readonly KeywordList YesNo = KeywordList.Parse(Strings.Yes + "/" + Strings.No, Strings.Yes + "/" + Strings.No);

    protected ArrayFlow(EditorSession session) => S = session;

    /// <summary>The session the array is made in.</summary>
    protected EditorSession S { get; }

    protected EditorSession Session => S;

    /// <summary>The objects arrayed.</summary>
    protected List<Entity> Selection { get; private set; } = [];

    /// <summary>Bounds of the selection.</summary>
    protected BoundingBox3d Extents { get; private set; } = BoundingBox3d.Empty;

    /// <summary>The point of the selection that copies are placed by; the bounds' lower left at first.</summary>
    protected Vector3d BasePoint { get; set; }

    /// <summary>Whether the copies stay one array object (kept as a choice; copies are always separate here).</summary>
    protected bool Associative { get; set; } = true;

    protected abstract string LocalName { get; }

    /// <summary>The kind of array, for the completion message.</summary>
    protected abstract string Type { get; }

    /// <summary>Whether the first placement is a moved copy of the source, so the source itself is removed.</summary>
    protected virtual bool ReplacesSource => false;

    /// <summary>One placement per copy.</summary>
    protected abstract IEnumerable<Matrix3d> Placements();

    /// <summary>The first prompts; false when cancelled.</summary>
    protected abstract Task<bool> CreateAsync();

    /// <summary>One edit prompt: true after a change, false to finish, null to cancel.</summary>
    protected abstract Task<bool?> EditAsync();

    /// <summary>Spacing that leaves half an item free between items; 1 for objects of no size.</summary>
    public static double DefaultSpacing(double size) => size > 1e-12 ? size * 1.5 : 1d;

    /// <summary>Asks whether the array stays associative; false when cancelled.</summary>
    protected async Task<bool> PromptAssociativeAsync()
    {
        PromptResult result = await S.GetKeywordAsync(new KeywordPrompt
        {
            Message = Strings.Yes + "/" + Strings.No,
            Keywords = YesNo,
            Default = Associative ? Strings.Yes : Strings.No,
        });
        if (result.IsCancel) return false;
        Associative = result.IsKeyword(Strings.Yes);
        return true;
    }

    /// <summary>The array's option words (yes/no, base point, expression); no table holds them, so each is its own name.</summary>
    protected static KeywordList YesNoKeywords => YesNo;
    protected static KeywordList BasePointKeywords { get; } = KeywordList.Parse(nameof(BasePointKeywords));
    protected static KeywordList ExpressionKeywords { get; } = KeywordList.Parse(nameof(ExpressionKeywords));

    /// <summary>A spacing rounded to 6 decimals, so defaults read cleanly.</summary>
    protected static double RoundSpacing(double spacing) => Math.Round(spacing, 6);

    /// <summary>Asks for the base point the copies are placed by; false when cancelled.</summary>
    protected async Task<bool> PromptBasePointAsync()
    {
        PromptResult result = await S.GetPointAsync(new PointPrompt { Message = LocalName, BasePoint = BasePoint, AllowNone = true });
        if (result.IsCancel) return false;
        if (result.IsOk) BasePoint = result.Point;
        return true;
    }

    /// <summary>Asks for a count of at least 1 (Enter keeps <paramref name="current"/>); null when cancelled.</summary>
    protected async Task<int?> PromptCountAsync(string message, int current)
    {
        PromptResult result = await S.GetIntegerAsync(new IntegerPrompt { Message = message, Default = current, AllowNone = true, Min = 1 });
        if (result.IsCancel) return null;
        return result.IsOk ? (int)result.Value : current;
    }

    /// <summary>
    /// Asks for the distance between neighbouring items (Enter keeps <paramref name="current"/>).
    /// With a total prompt given, a typed total is spread over the <paramref name="count"/> - 1 gaps.
    /// Null when cancelled.
    /// </summary>
    protected async Task<double?> PromptSpacingAsync(string message, double current, int count, string? totalMessage)
    {
        PromptResult result = await S.GetDistanceAsync(new DistancePrompt { Message = message, Default = current, AllowNone = true, RequirePositive = false });
        if (result.IsCancel) return null;
        if (result.IsOk) return result.Value;
        if (totalMessage is not null && result.IsKeyword(totalMessage) && count > 1)
        {
            PromptResult total = await S.GetDistanceAsync(new DistancePrompt { Message = totalMessage, RequirePositive = false });
            if (total.IsCancel) return null;
            if (total.IsOk) return total.Value / (count - 1);
        }
        return current;
    }

    /// <summary>Runs the flow over <paramref name="initial"/>, or over a selection asked for when null.</summary>
    public async Task ExecuteAsync(List<Entity>? initial)
    {
        List<Entity>? selection = initial ?? (await ObjectSelector.SelectAsync(S))?.ToList();
        if (selection is null || selection.Count == 0) return;
        Selection = selection;
        BoundingBox3d extents = S.Document.ComputeExtents(selection);
        Extents = extents;
        BasePoint = extents.IsEmpty ? Vector3d.Zero : extents.Min;

        if (!await CreateAsync()) return;
        while (true)
        {
            S.Ui.Highlight(LinearTransformsPreview());
            bool? edited = await EditAsync();
            if (edited is null) return;
            if (edited == false) break;
        }

        using Transaction transaction = S.StartTransaction(LocalName);
        foreach (Matrix3d placement in Placements())
            LinearTransforms.Copy(transaction, S.Document, Selection, placement, S.TextOptions);
        if (ReplacesSource)
            transaction.Erase(Selection);
        transaction.Commit();
    }

    /// <summary>Runs the flow; the name the polar command starts it by.</summary>
    public Task RunAsync(List<Entity>? initial) => ExecuteAsync(initial);

    private IReadOnlyCollection<Entity> LinearTransformsPreview() =>
        Placements().SelectMany(m => LinearTransforms.Preview(Selection, m, S.TextOptions)).ToList();
}

/// <summary>The path array's base.</summary>
internal abstract class ArrayCommandBase(EditorSession session) : ArrayFlow(session)
{
    protected abstract IEnumerable<Matrix3d> GetTransforms();
    protected abstract Task<bool> SetupAsync();
    protected abstract Task<bool?> EditParameterAsync();
    protected sealed override IEnumerable<Matrix3d> Placements() => GetTransforms();
    protected sealed override Task<bool> CreateAsync() => SetupAsync();
    protected sealed override Task<bool?> EditAsync() => EditParameterAsync();
}

/// <summary>The polar array's base.</summary>
internal abstract class ArrayRunnerBase(EditorSession session) : ArrayFlow(session)
{
    protected abstract IEnumerable<Matrix3d> GetMatrices();
    protected abstract Task<bool> PromptCreationPointAsync();
    protected abstract Task<bool?> PromptEditOptionAsync();
    protected sealed override IEnumerable<Matrix3d> Placements() => GetMatrices();
    protected sealed override Task<bool> CreateAsync() => PromptCreationPointAsync();
    protected sealed override Task<bool?> EditAsync() => PromptEditOptionAsync();
}

/// <summary>The rectangular array's base.</summary>
internal abstract class ArrayRectCommandProcessBase(EditorSession session) : ArrayFlow(session)
{
    protected abstract IEnumerable<Matrix3d> GetItemTransforms();
    protected abstract Task<bool> PromptCreateAsync();
    protected abstract Task<bool?> PromptEditAsync();
    protected sealed override IEnumerable<Matrix3d> Placements() => GetItemTransforms();
    protected sealed override Task<bool> CreateAsync() => PromptCreateAsync();
    protected sealed override Task<bool?> EditAsync() => PromptEditAsync();
}
