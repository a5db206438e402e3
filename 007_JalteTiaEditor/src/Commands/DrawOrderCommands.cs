using System.Runtime.InteropServices;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Commands that re-order entities in the draw stack of the current space (DRAWORDER and the
/// TEXTTOFRONT / HATCHTOBACK helpers). Each re-ordering is recorded as a single undo step.
/// </summary>
public static class DrawOrderEdit
{
    /// <summary>
    /// Returns 'current' re-ordered so the 'moved' entities move as one block to
    /// the given position relative to 'reference' (used by Above / Under). The sets
    /// always keep their relative order.
    /// </summary>
    public static List<Entity> Reorder(
        IReadOnlyList<Entity> current,
        IReadOnlyCollection<Entity> moved,
        DrawOrderMove move,
        IReadOnlyCollection<Entity>? reference = null)
    {
        // Reference equality: entities are matched by identity, not by value.
        var movedSet = new HashSet<Entity>(moved, ReferenceEqualityComparer.Instance);
        var refSet = new HashSet<Entity>(reference ?? Array.Empty<Entity>(), ReferenceEqualityComparer.Instance);

        // Items keep their order in 'current', not the order of 'moved'. Entities in 'moved' that
        // are not in 'current' are dropped.
        var movedItems = current.Where(movedSet.Contains).ToList();
        // Everything not being moved, in its current order. Above and Under insert into this list
        // and return it.
        var rest = current.Where(e => !movedSet.Contains(e)).ToList();

        switch (move)
        {
            // Front: the unmoved entities first, then the moved block, so the block ends up at the
            // end of the stack. For example, current A B C D with moved B gives A C D B.
            case DrawOrderMove.Front:
                var front = new List<Entity>(rest.Count + movedItems.Count);
                // SetCount sizes the list so its span can be written directly. Both copies
                // together fill every slot.
                CollectionsMarshal.SetCount(front, rest.Count + movedItems.Count);
                var frontSpan = CollectionsMarshal.AsSpan(front);
                int frontPos = 0;
                var restSpan = CollectionsMarshal.AsSpan(rest);
                restSpan.CopyTo(frontSpan.Slice(frontPos, restSpan.Length));
                frontPos += restSpan.Length;
                var movedSpan = CollectionsMarshal.AsSpan(movedItems);
                movedSpan.CopyTo(frontSpan.Slice(frontPos, movedSpan.Length));
                frontPos += movedSpan.Length;

                return front;

            // Back mirrors Front: the moved block comes first. For example, current A B C D with
            // moved C gives C A B D.
            case DrawOrderMove.Back:
                var back = new List<Entity>(movedItems.Count + rest.Count);
                CollectionsMarshal.SetCount(back, movedItems.Count + rest.Count);
                var backSpan = CollectionsMarshal.AsSpan(back);
                int backPos = 0;
                var movedBackSpan = CollectionsMarshal.AsSpan(movedItems);
                movedBackSpan.CopyTo(backSpan.Slice(backPos, movedBackSpan.Length));
                backPos += movedBackSpan.Length;
                var restBackSpan = CollectionsMarshal.AsSpan(rest);
                restBackSpan.CopyTo(backSpan.Slice(backPos, restBackSpan.Length));
                backPos += restBackSpan.Length;
                return back;

            case DrawOrderMove.Above:
                // Above goes after the last reference entity still in 'rest'. If no reference is
                // found, the index is -1 and the block is inserted at 0, which puts it at the
                // back.
                int anchorAbove = rest.FindLastIndex(refSet.Contains);
                rest.InsertRange(anchorAbove + 1, movedItems);
                return rest;

            default: // Under
                // Under goes before the first reference entity. Math.Max maps the not-found value
                // -1 to 0, so the block then goes to the back.
                int anchorUnder = rest.FindIndex(refSet.Contains);
                rest.InsertRange(Math.Max(anchorUnder, 0), movedItems);
                return rest;
        }
    }

    /// <summary>Applies a re-ordering of the current space as a single undo record.</summary>
    public static void Apply(EditorSession s, string undoName,
        IReadOnlyCollection<Entity> moved, DrawOrderMove move,
        IReadOnlyCollection<Entity>? reference = null)
    {
        var space = s.Document.CurrentSpace;
        using (var t = s.StartTransaction(undoName))
        {
            // Undoing this record also regenerates the display.
            t.EchoRegenOnUndo = true;
            // The whole new stack is set in one transaction, so one undo restores the previous
            // order.
            t.SetDrawOrder(Reorder(space.DrawOrder(), moved, move, reference), null);
            t.Commit();
        }
    }

    /// <summary>
    /// Records an empty transaction so TEXTTOFRONT / HATCHTOBACK still get an undo
    /// entry when nothing matched.
    /// </summary>
    public static void RecordEmpty(EditorSession s, string undoName)
    {
        using (var t = s.StartTransaction(undoName))
        {
            // No-op do/undo actions, so the command still appears in the undo history when nothing
            // matched.
            t.Record(static () => { }, static () => { }, false);
            t.Commit();
        }
    }
}

/// <summary>DRAWORDER — move selected objects above / under / to the front / to the back of the drawing.</summary>
public sealed class DrawOrderCommand : EditorCommand
{
    // aCima = Above, aBaixo = Under, Frente = Front, Atrás = Back (default).
    private static readonly KeywordList s_options = KeywordList.Parse("aCima aBaixo Frente Atrás", Pt.DrawOrderOpt);

    public const string OptionPrompt = "Inserir a opção de ordem do objeto [aCima do objeto/aBaixo do objeto/Frente/Atrás] <Atrás>:";
    public const string ReferencePrompt = "Selecionar o objetos de referência:";
    public const string SameObject = "Não é possível usar o mesmo objeto.";

    public override string Name => Pt.DrawOrderCnn;
    public override string LocalName => Pt.DrawOrderLocal;
    public override IReadOnlyList<string> Aliases => new[] { Pt.DrawOrderAlias };
    public override string Description => Pt.DrawOrderDesc;

    public override async Task RunAsync(EditorSession s)
    {
        var moved = await ObjectSelector.SelectAsync(s);
        // Nothing selected ends the command without an undo record.
        if (moved is null || moved.Count == 0)
        {
            return;
        }

        PromptResult order = await s.GetKeywordAsync(new KeywordPrompt
            { Message = Pt.DrawOrderOptionPrompt, Keywords = s_options, Default = Pt.DrawOrderBack });
        if (order.IsCancel)
        {
            return;
        }

        // Any keyword not matched here, including the default, means Back.
        DrawOrderMove move = order.Keyword switch
        {
            Pt.DrawOrderAbove => DrawOrderMove.Above,
            Pt.DrawOrderUnder => DrawOrderMove.Under,
            Pt.DrawOrderFront => DrawOrderMove.Front,
            _ => DrawOrderMove.Back
        };

        // Above / Under put the objects next to a reference object; it must not
        // be one of the objects being moved.
        IReadOnlyList<Entity>? reference = null;
        if (move is DrawOrderMove.Above or DrawOrderMove.Under)
        {
            while (true)
            {
                // UsePickFirst is off so the pre-selection used for 'moved' is not reused as the
                // reference set.
                var ref0 = (await ObjectSelector.SelectAsync(s, new SelectionOptions { Prompt = Pt.DrawOrderRefSel, UsePickFirst = false })).Entities;
                // An empty or cancelled reference pick leaves 'reference' null and ends the
                // command below.
                if (ref0 is null || ref0.Count == 0)
                {
                    break;
                }

                var movedSet = new HashSet<Entity>(moved, ReferenceEqualityComparer.Instance);
                // Objects that are also being moved are removed from the reference set. If all of
                // them are, the prompt repeats.
                var picked = ref0.Where(e => !movedSet.Contains(e)).ToList();
                if (picked.Count == 0)
                {
                    s.WriteLine(Pt.DrawOrderSameObject);
                    continue;
                }

                reference = picked;
                break;
            }

            // Above and Under are only applied with a non-empty reference set.
            if (reference is null)
            {
                return;
            }
        }

        DrawOrderEdit.Apply(s, LocalName, moved, move, reference);
    }
}

/// <summary>TEXTTOFRONT — bring the text, dimensions and leaders of the drawing to the front.</summary>
public sealed class TextToFrontCommand : EditorCommand
{
    // Texto = Text, Cotas = Dimensions, Linhas de chamadas = Leaders, tOdos = All (default).
    private static readonly KeywordList s_options = KeywordList.Parse("Texto Cotas Linhasdechamadas tOdos", Pt.TextFrontOpt);

    public const string OptionPrompt = "Trazer para a frente [Texto/Cotas/Linhas de chamadas/tOdos] <Todos>:";
    public const string NothingFound = "Nenhum objeto encontrado.";

    public override string Name => Pt.TextToFrontCnn;
    public override string LocalName => Pt.TextToFrontLocal;
    public override string Description => Pt.TextToFrontDesc;
    public static string Moved(int count) => $"{count}{Pt.TextToFrontMoved}";

    public override async Task RunAsync(EditorSession s)
    {
        PromptResult order = await s.GetKeywordAsync(new KeywordPrompt
            { Message = Pt.TextFrontOptionPrompt, Keywords = s_options, Default = Pt.TextFrontAll });
        if (order.IsCancel)
        {
            return;
        }

        // Only the current space is searched. 'and' binds tighter than 'or', so this matches
        // MText, or Text that is not an AttributeDefinition.
        var moved = s.Document.CurrentSpace.Entities.Where(e => order.Keyword switch
        {
            Pt.TextFrontText => e is MText or Text and not AttributeDefinition,
            Pt.TextFrontDimensions => e is Dimension,
            Pt.TextFrontLeaders => e is Leader,
            _ => e is MText or Text and not AttributeDefinition or Dimension or Leader
        }).ToList();
        // Nothing matched: the message is shown and an empty undo record is still written.
        if (moved.Count == 0)
        {
            s.WriteLine(Pt.TextFrontNothing);
            DrawOrderEdit.RecordEmpty(s, LocalName);
            return;
        }

        // Front keeps the matched entities in their existing relative order.
        DrawOrderEdit.Apply(s, LocalName, moved, DrawOrderMove.Front);
        s.WriteLine(Moved(moved.Count));
    }
}

/// <summary>HATCHTOBACK — send all hatches behind everything else in the current space.</summary>
public sealed class HatchToBackCommand : EditorCommand
{
    public const string NothingFound = "Nenhum objeto de hachura encontrado.";

    public override string Name => Pt.HatchToBackCnn;
    public override string LocalName => Pt.HatchToBackCnn;
    public override IReadOnlyList<string> Aliases => new[] { Pt.HatchToBackAlias };
    public override string Description => Pt.HatchToBackDesc;
    public static string Moved(int count) => $"{count}{Pt.HatchToBackMoved}";

    public override Task RunAsync(EditorSession s)
    {
        // OfType keeps each hatch's current order, and Back keeps that order behind everything
        // else.
        var moved = s.Document.CurrentSpace.Entities.OfType<Hatch>().ToList();
        if (moved.Count == 0)
        {
            s.WriteLine(Pt.HatchToBackNothing);
            // An empty undo record is kept so undo behaves the same whether or not hatches were
            // found.
            DrawOrderEdit.RecordEmpty(s, LocalName);
            return Task.CompletedTask;
        }

        DrawOrderEdit.Apply(s, LocalName, moved, DrawOrderMove.Back);
        s.WriteLine(Moved(moved.Count));
        return Task.CompletedTask;
    }
}
