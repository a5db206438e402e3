/*
 * Copies a selection of entities inside one transaction, either by a single displacement or by a
 * base point and second points, with optional repeated placement and linear arrays. RunAsync
 * selects the entities and reads a base point, where the Multiple keyword loops back to turn
 * repetition on. It then gathers second points, each adding one batch of copies to a stack that
 * Undo pops by erasing the newest batch. GetArrayCopiesAsync reads a count and a point and builds
 * the copies of an array, and the transaction is committed once at the end.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;
namespace JalteTia.Editor.Commands;
public sealed class CopyCommand : EditorCommand
{
  private static readonly KeywordList s_basePointKeywords = KeywordList.Parse(Strings.KeywordsLocal_BasePoint, Strings.Keywords_BasePoint),
                                      s_displacementKeywords = KeywordList.Parse(Strings.KeywordsLocal_Displacement, Strings.Keyword_Displacement),
                                      s_arrayKeywords = KeywordList.Parse(Strings.KeywordsLocal_Array, Strings.Keyword_Array),
                                      s_secondPointKeywords = KeywordList.Parse(Strings.KeywordsLocal_SecondPoint, Strings.Keywords_SecondPoint),
                                      s_fitKeywords = KeywordList.Parse(Strings.KeywordsLocal_Fit, Strings.Keyword_Fit);
  public override string Name => Strings.CommandName_Copy;
  public override string LocalName => Strings.CommandLocalName_Copy;
  public override IReadOnlyList<string> Aliases => [Strings.CommandAlias_Copy, Strings.CommandAlias_Copy_Backup];
  public override string Description => Strings.CommandDescription_Copy;
  public override async Task RunAsync(EditorSession s)
  {
    if (await ObjectSelector.SelectAsync(s) is not { Count: > 0 } entities)
      return;
    // Repeated placement starts on only in interactive sessions whose drafting copy mode is
    // Multiple; choosing the Multiple keyword turns it on in any case.
    bool multiple = s.Ui.IsInteractive && s.Drafting.CopyMode == CopyMode.Multiple;
    bool multipleChosen = false;
    PromptResult basePrompt;
    while ((basePrompt = await s.GetPointAsync(new() { Message = multipleChosen ? Strings.Prompt_BaseInitialPoint : Strings.Prompt_BasePoint, Keywords = multipleChosen ? s_displacementKeywords : s_basePointKeywords, AllowNone = true })).IsKeyword(Strings.Keyword_Multiple))
      multiple = multipleChosen = true;
    if (basePrompt.IsCancel)
      return;
    using var t = s.StartTransaction(LocalName);
    // Enter at the base point, or the Displacement keyword, hands off to MoveCommand's
    // displacement prompt and makes one copy; if that prompt gives no displacement, the method
    // returns without committing.
    if (basePrompt.Status == PromptStatus.None || basePrompt.IsKeyword(Strings.Keyword_Displacement))
    {
      if (await MoveCommand.GetDisplacementAsync(s) is { } displacement)
      {
        LinearTransforms.Copy(t, s.Document, entities, LinearTransforms.Move(displacement), s.TextOptions);
        t.Commit();
      }
      return;
    }
    var basePoint = basePrompt.Point;
    var ss = new List<List<Entity>>();
    for (var arranged = false; ; )
    {
      // Once a batch exists, arranged stays true even if Undo empties the stack, so
      // Enter-as-displacement is offered only before the first placement.
      arranged |= ss.Count > 0;
      bool first = !arranged;
      var point = await s.GetPointAsync(new() { Message = first ? Strings.Prompt_SecondExpandPoint : Strings.Prompt_SecondPoint, Keywords = first ? s_arrayKeywords : s_secondPointKeywords, BasePoint = basePoint, AllowNone = true, Preview = g => LinearTransforms.Preview(entities, LinearTransforms.Move(g - basePoint), s.TextOptions) });
      if (point.IsKeyword(Strings.Keyword_Array))
      {
        if (await GetArrayCopiesAsync(s, t, entities, basePoint) is not { } vs)
          break;
        ss.Add(vs);
        t.Flush();
        if (!multiple)
          break;
      }
      else if (point.IsKeyword(Strings.Keyword_Undo))
      {
        // With nothing placed, Undo just prompts again.
        if (ss.Count <= 0)
          continue;
        t.Erase(ss[ss.Count - 1], null);
        ss.RemoveAt(ss.Count - 1);
        t.Flush();
      }
      else if (point.Status == PromptStatus.None && first)
      {
        // Enter at the first prompt uses the base point itself as the displacement vector, e.g.
        // base (3,4,0) copies everything by (3,4,0).
        ss.Add(LinearTransforms.Copy(t, s.Document, entities, LinearTransforms.Move(basePoint), s.TextOptions));
        break;
      }
      else if (point.IsOk)
      {
        ss.Add(LinearTransforms.Copy(t, s.Document, entities, LinearTransforms.Move(point.Point - basePoint), s.TextOptions));
        t.Flush();
        if (!multiple)
          break;
      }
      else
        break;
    }
    t.Commit();
  }
  private static async Task<List<Entity>?> GetArrayCopiesAsync(EditorSession s, Transaction t, IReadOnlyList<Entity> entities, Vector3d point1)
  {
    var count = await s.GetIntegerAsync(new IntegerPrompt { Message = Strings.Prompt_NumberOfCopies, Min = 2 });
    if (!count.IsOk)
      return default;
    int n = (int)count.Value;
    bool fit = false;
    // Example: n=4 and a point 9 units right of point1 give steps of 9 and copies at 9, 18 and 27;
    // in Fit mode the step is 3, giving copies at 3, 6 and 9.
    Vector3d Step(Vector3d target) => fit ? (target - point1) / (n - 1) : target - point1;
    while (true)
    {
      var p = await s.GetPointAsync(new()
      {
          Message = fit ? Strings.Prompt_ArrayFitPoint : Strings.Prompt_ArrayPoint,
          Keywords = fit ? s_arrayKeywords : s_fitKeywords,
          BasePoint = point1,
          Preview = g => Enumerable.Range(1, n - 1).SelectMany(i => LinearTransforms.Preview(entities, LinearTransforms.Move(Step(g) * i), s.TextOptions)).ToList()
      });
      // Fit and Array switch between the two spacing modes and ask again; the keyword list swaps
      // so only the other mode is offered.
      if (p.IsKeyword(Strings.Keyword_Fit) || p.IsKeyword(Strings.Keyword_Array))
      {
        fit = p.IsKeyword(Strings.Keyword_Fit);
        continue;
      }
      if (!p.IsOk)
        return default;
      var step = Step(p.Point);
      var ss = new List<Entity>();
      // Starting at 1 lets the originals hold position zero, so the array has n items with n-1 new
      // copies.
      for (int i = 1; i < n; ++i)
        ss.AddRange(LinearTransforms.Copy(t, s.Document, entities, LinearTransforms.Move(step * i), s.TextOptions));
      return ss;
    }
  }
}
