using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;
using JalteTia.Editor.Resources;

namespace JalteTia.Editor.Commands;

public sealed class TextCommand : EditorCommand
{
    public override string Name => EditorResources.NameText();
    public override string LocalName => EditorResources.CmdText();
    public override IReadOnlyList<string> Aliases => new[] { EditorResources.AliasText(), EditorResources.AliasDtext() };
    public override string Description => EditorResources.DescText();

    public override async Task RunAsync(EditorSession s)
    {
        // Último texto colocado, se ainda estiver no espaço corrente.
        var defaults = s.Defaults;
        Text? previousText = defaults.LastText is { } last
            && s.Document.CurrentSpace.Entities.Contains(last) ? last : null;

        var (previousOptions, confirmed) = await Draw.TextPrompts.PromptSingleLineTextAsync(s, previousText is not null, true);
        // The command stops only when the form returns no options and was not confirmed;
        // confirming with no options falls back to the previous text.
        if (previousOptions is null && !confirmed)
            return;

        Text? placedText = null;
        bool useEditor = s.Ui.IsInteractive && s.Ui.HasTextEditor;

        bool repeat;
        do
        {
            repeat = false;
            // O rascunho já tem a aparência final ao abrir a edição.
            var draft = new Text(s.Document.CurrentLayer, string.Empty, Vector3d.Zero, s.Document.Settings.TextSize);
            // Appearance is applied before the text is entered, so the editor shows the final
            // look. It is applied again after the value is set, because measuring may depend on
            // the content.
            TextCommand.ApplyTextAppearance(draft, placedText, previousOptions, previousText, s);

            string? value;
            if (useEditor)
            {
                value = await s.Ui.EditTextAsync(new TextEditRequest(draft, string.Empty, IsNewText: false));
                // An empty result from the editor counts as cancel and ends the loop; texts
                // already placed stay committed.
                if (value is not { Length: > 0 }) return; // Esc
            }
            else
            {
                var input = await s.GetStringAsync(EditorResources.TextPrompt());
                if (input.IsCancel || input.Text.Length == 0) return;
                value = input.Text;
            }
            draft.Value = value;
            TextCommand.ApplyTextAppearance(draft, placedText, previousOptions, previousText, s);

            // The layer is read again after input, in case the current layer changed while the
            // editor was open.
            draft.Layer = s.Document.CurrentLayer;
            using (var tr = s.StartTransaction(LocalName))
            {
                tr.Add(draft);
                tr.Commit();
            }

            // Só o último texto colocado permanece associado e é o sugerido na próxima colocação.
            defaults.LastText = draft;
            placedText = draft;

            // Outside an interactive session exactly one text is placed; in an interactive one the
            // loop continues until an empty entry or cancel.
            repeat = s.Ui.IsInteractive;
        } while (repeat);
    }

    /// <summary>
    /// Aparência do novo <see cref="Text"/>: copia a do texto colocado nesta execução; sem ele usa as
    /// opções escolhidas; sem opções copia a do texto anterior.
    /// </summary>
    private static void ApplyTextAppearance(Text text, Text? placedText, CLI.TextEditState? options, Text? previousText,
        EditorSession session)
    {
        // Texts after the first in one run copy the previous text placed, so chosen options apply
        // only to the first.
        if (placedText is not null)
        {
            TextOptionsForm.CopyAppearance(text, placedText, session.TextMeasurer);
            return;
        }
        if (options is not null)
        {
            options.ApplyTo(text, session.TextMeasurer);
            return;
        }
        TextOptionsForm.CopyAppearance(text, previousText, session.TextMeasurer);
    }
}
