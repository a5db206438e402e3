namespace JalteTia.Assistant.Engineering.Reurb;

using System.Threading.Tasks;
using global::Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

/// <summary>
/// What the generated lot labels look like - the choice is stored with the
/// nucleus and the labels are redrawn to match.
/// </summary>
public sealed class ReurbLabelStyleCommand : EditorCommand
{
    /// <summary>The words the prompt offers.</summary>
    private static readonly KeywordList Kinds =
        KeywordList.Parse(StringTable.GetString11086(), "Estilo Posição Tamanho");

    /// <summary>
    /// Name is the command word; LocalName is the word shown to the user, and Description is the
    /// help line.
    /// </summary>
    public override string Name => StringTable.GetString11076();
    public override string LocalName => StringTable.GetString11077();
    public override string Description => StringTable.GetString11078();

    /// <summary>
    /// Three exits: no nucleus stored, the dialog path, or a keyword picked and applied; a cancel
    /// changes nothing.
    /// </summary>
    public override async Task RunAsync(EditorSession s)
    {
        // The nucleus record is read from the document, so without one there is no style to show
        // or store.
        Document d = s.Document;
        if (ReurbStore.Nucleus(d) is not (_, var nucleus))
        {
            s.Ui.WriteLine(StringTable.GetString11079());
            return;
        }

        // The dialog owns the usual case. Under a script there is no
        // dialog, and the keywords below set the style instead.
        if (s.Ui.HasReurbLabelStyleDialog && s.UseDialogs)
        {
            // The dialog does its own store and relabel, so nothing below runs on this path.
            await s.Ui.ShowReurbLabelStyleAsync();
            return;
        }

        // The prompt names the current kind as its default, so an unchanged Enter keeps the stored
        // style.
        var current = ReurbLabelStyle.Of(nucleus);

        // Kinds.First throws if the stored style's kind has no entry in LotLabelStyle.Kinds, so
        // every stored kind must be listed there.
        var r = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = $"{StringTable.GetString16919()}{Kinds.Display}{StringTable.GetString15854()}{Editor.Lots.LotLabelStyle.Kinds.First(x => x.Kind == current.ToStyle().Kind).Title}{StringTable.GetString15741()}",
            Keywords = Kinds,
        });
        // Any status other than OK, as well as a cancel, leaves the document untouched.
        if (r.IsCancel || r.Status != PromptStatus.Ok) return;

        // One kind a turn - pick again for another.
        var kind = r.Keyword switch
        {
            var w when w == StringTable.GetString16628() => StringTable.GetString1331(),
            var w when w == StringTable.GetString16920() => StringTable.GetString11099(),
            var w when w == StringTable.GetString15751() => StringTable.GetString4020(),
            var w when w == StringTable.CachedString16564() => StringTable.GetString4026(),
            var w when w == StringTable.GetString15813() => StringTable.GetString2753(),
            _ => StringTable.GetString4012(),
        };

        // WithKind changes only the kind, so the stored position and size carry over from the
        // current style.
        s.Ui.WriteLine(Apply(d, s.TextMeasurer, s.AnnotationHeights,
            current.WithKind(kind)));
    }

    /// <summary>What <see cref="Name"/> does once a style is chosen - apart
    /// so a test builds the SAME write.</summary>
    public static string Apply(Document d, ITextMeasurer measurer,
        AnnotationHeights heights, ReurbLabelStyle style)
    {
        // Checked again here because Apply is also called directly, not only after RunAsync has
        // checked.
        if (ReurbStore.Nucleus(d) is not (var nucleus, var n)) return StringTable.GetString11079();

        // The stored record is cloned and changed, never edited in place, so a rolled-back
        // transaction leaves the original as it was.
        var record = n.Clone();
        // The style is cloned too, so the caller's object and the stored one never share state.
        record.Label = style.Clone();

        // Setting the nucleus and relabelling share one transaction: if anything throws before
        // Commit, disposal drops both, and the stored style and the drawn labels never disagree.
        using var t = d.StartTransaction(StringTable.GetString11080());
        ReurbOps.SetNucleus(d, t, nucleus, record);
        // The relabel runs after SetNucleus so it reads the new style from the document; swapped,
        // it would redraw with the old one.
        int n2 = ReurbOps.ApplyLabelStyle(d, t, measurer, heights);
        t.Commit();

        string name = Editor.Lots.LotLabelStyle.Kinds.First(x => x.Kind == style.ToStyle().Kind).Title;
        // With zero relabelled lots the message leaves out the count; with 3 it adds the Done
        // wording for 3, singular or plural as the count needs.
        return n2 == 0
            ? StringTable.GetString11081() + name + StringTable.GetString11085()
            : $"{StringTable.GetString11081()}{name}{StringTable.GetString163()}{ReurbText.Done(n2, StringTable.GetString11082(), StringTable.GetString11083())}{StringTable.GetString11084()}";
    }
}
