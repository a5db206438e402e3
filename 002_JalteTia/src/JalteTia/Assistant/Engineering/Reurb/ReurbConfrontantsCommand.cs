/*
 * Opens the confrontants dialog for one lot or for the whole perimeter of the Reurb nucleus. It
 * stops with a message when the document has no nucleus. A lot polyline already in the pick-first
 * selection is used at once and forces lot mode. Otherwise the user picks lot or perimeter, in a
 * form when one can be shown or else at a keyword prompt. Lot mode without a preselected lot then
 * asks for an object selection. The confrontants dialog must be present for the command to finish.
 */
using System.Linq;
using System.Threading.Tasks;
using Localization;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Reurb;

public sealed class ReurbConfrontantsCommand : EditorCommand
{
    public override string Name => StringTable.GetString728();
    public override string LocalName => StringTable.GetString10268();
    public override string Description => StringTable.GetString10269();

    public override async Task RunAsync(EditorSession s)
    {
        Document d = s.Document;
        if (ReurbStore.Nucleus(d) is not { } nucleus)
        {
            s.Ui.WriteLine(StringTable.GetString11079());
            return;
        }

        // Only polylines for which ReurbStore.LotOf returns a lot count, and the first such lot
        // wins; other selected entities are ignored.
        ReurbLot? preferred = s.Ui.TakePickFirstSelection()
            .OfType<JalteTia.Core.Entities.Polyline>()
            .Select(ReurbStore.LotOf).FirstOrDefault(d => d != null);
        bool perimeter;
        ulong? target = preferred?.Polyline.Handle;
        if (target == null)
        {
            // The form is offered when either the dedicated dialog or the generic forms are
            // available, so the choice can be made even if the dialog check further down then ends
            // the command.
            if (s.Ui.HasReurbConfrontantsDialog || ReurbForms.Available(s))
            {
                FormValues? form = await s.Ui.ShowFormAsync(new FormRequest
                {
                    Name = StringTable.GetString16718(),
                    Title = StringTable.GetString16719(),
                    HelpCommand = StringTable.GetString10268(),
                    AcceptLabel = StringTable.GetString16720(),
                    Intro = StringTable.GetString16721(),
                    Width = 460,
                    LabelWidth = 110,
                    RowSpacing = 4,
                    Fields = new[]
                    {
                        new FormField
                        {
                            Key = StringTable.GetString16722(),
                            Label = StringTable.ResolveText10775(),
                            Kind = FormFieldKind.Choice,
                            Value = StringTable.GetString2754(),
                            Options = new[]
                            {
                                new FormOption(StringTable.GetString2754(), StringTable.GetString16723()),
                                new FormOption(StringTable.GetString39(), StringTable.GetString16724())
                            }
                        }
                    }
                });
                if (form == null) return;
                // The choice field defaults to the lot option, so perimeter is true only when the
                // user switches it to the second option.
                perimeter = form.Text(StringTable.GetString16722()) == StringTable.GetString39();
            }
            else
            {
                PromptResult kw = await s.GetKeywordAsync(new KeywordPrompt
                {
                    Message = StringTable.GetString16725(),
                    Keywords = KeywordList.Parse(StringTable.GetString16726(), StringTable.GetString16727()),
                    Default = StringTable.GetString16728()
                });
                // Cancelling either prompt ends the command without touching the document.
                if (kw.IsCancel) return;
                perimeter = kw.IsKeyword(StringTable.GetString16030());
            }
        }
        else
        {
            // A preselected lot skips the mode question entirely.
            perimeter = false;
        }

        // Perimeter mode keeps target null on purpose, and the dialog receives that null together
        // with perimeter = true.
        if (target == null && !perimeter)
        {
            var ents = await ObjectSelector.SelectAsync(s);
            if (ents == null) return;
            target = ents.OfType<JalteTia.Core.Entities.Polyline>().Select(ReurbStore.LotOf)
                .FirstOrDefault(d => d != null)?.Polyline.Handle;
            // The selection may contain entities, but none of them is a lot polyline.
            if (target == null) { s.Ui.WriteLine(StringTable.GetString16729()); return; }
        }

        if (!s.Ui.HasReurbConfrontantsDialog) { s.Ui.WriteLine(StringTable.GetString16730()); return; }
        if (await s.Ui.ShowReurbConfrontantsAsync(target, perimeter)) s.Ui.WriteLine(perimeter ? StringTable.GetString16732() : StringTable.GetString16731());
    }
}
