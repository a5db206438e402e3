/*
 * Runs one paper-layout action per invocation. It asks for a keyword and hands off to a helper.
 * The helper prompts for names through AskName, turns them into live layouts with Resolve, checks
 * new names with LayoutEdits.ValidateName, and then applies the change inside a session
 * transaction that it commits before reporting. Set and List switch or read layouts without
 * opening a transaction. Every helper returns quietly when the user cancels or ends up with an
 * empty name.
 */
using System.Linq;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;
using JalteTia.Localization;

namespace JalteTia.Editor.Commands;

/// <summary>
/// LAYOUT — manage the document's paper layouts (AutoCAD: LAYOUT,
/// LayoutManager): create, copy, rename, delete, list, switch the active sheet.
/// The prompt mirrors AutoCAD's: <c>Inserir opção de layout
/// [Copiar/Excluir/Novo/Template/Renomear/Salvarcomo/Definir/?] &lt;definir&gt;:</c>
/// </summary>
public sealed class LayoutCommand : EditorCommand
{
    public const string MainPrompt =
        "Inserir opção de layout [Copiar/Excluir/Novo/Template/Renomear/Salvarcomo/Definir/?] <definir>:";

    /// <summary>
    /// Static, so the keyword list is parsed once and shared by every run of the command.
    /// </summary>
    private static readonly KeywordList MainKeywords =
        KeywordList.Parse("Copiar Excluir Novo Template Renomear Salvarcomo Definir ?", "DEFINIR");

    public override string Name { get { return Strings.CmdLayout_Name; } }
    public override string LocalName { get { return Strings.CmdLayout_Name; } }
    public override System.Collections.Generic.IReadOnlyList<string> Aliases
    {
        get { return new[] { Strings.CmdLayout_Alias1, Strings.CmdLayout_Alias2 }; }
    }
    public override string Description { get { return Strings.CmdLayout_Desc; } }

    public override async System.Threading.Tasks.Task RunAsync(EditorSession s)
    {
        // AllowNone lets a bare Enter come back with a None status, which the next lines treat the
        // same as choosing the set action.
        var choice = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = MainPrompt,
            Keywords = MainKeywords,
            Default = Strings.KwSet,
            AllowNone = true,
        });
        if (choice.IsCancel) return;
        var word = choice.Status == PromptStatus.None ? Strings.KwSet : choice.Keyword;

        // Branches compare against localized keyword strings, and any choice without a branch here
        // falls through to the unknown-option message.
        if (word == Strings.KwSet) await Set(s);
        else if (word == Strings.KwNew) await New(s);
        else if (word == Strings.KwCopy) await Copy(s);
        else if (word == Strings.KwDelete) await Delete(s);
        else if (word == Strings.KwRename) await Rename(s);
        else if (word == Strings.KwList) List(s);
        else s.WriteLine(Strings.LayoutUnknownOption);
    }

    /// <summary>
    /// Falls back to the first ordered layout when none is active, and to an empty string when the
    /// document has no layouts, so AskName then shows no bracketed default.
    /// </summary>
    private static string CurrentName(JalteTia.Core.Model.Document d)
    {
        return (d.ActiveLayout ?? d.OrderedLayouts.FirstOrDefault())?.Name ?? string.Empty;
    }

    /// <summary>Prompts for a name; blank input returns <paramref name="fallback"/>,
    /// Escape returns cancel (null).</summary>
    private static async System.Threading.Tasks.Task<string> AskName(
        EditorSession s, string message, string fallback)
    {
        // With a fallback such as "Layout1" the prompt becomes the message, a space, the bracketed
        // default and a colon. With an empty fallback it is just the message and a colon.
        var r = await s.GetStringAsync(fallback.Length > 0
            ? message + " " + Strings.LayoutDefaultBracket(fallback) + ":"
            : message + ":", true);
        // Null marks a cancel. Callers test with IsNullOrEmpty, so a cancel and a blank answer
        // with an empty fallback both end the action.
        if (r.IsCancel) return null;
        var text = r.Text.Trim();
        return text.Length == 0 ? fallback : text;
    }

    /// <summary>Resolves a layout name to the live Layout, or writes a "not found"
    /// message and returns null.</summary>
    private static JalteTia.Core.Model.Layout Resolve(EditorSession s, string name)
    {
        var layout = s.Document.FindLayout(name);
        if (layout == null)
        {
            s.WriteLine(Strings.LayoutNotFound(name));
        }
        return layout;
    }

    private static async System.Threading.Tasks.Task Set(EditorSession s)
    {
        var doc = s.Document;
        var target = await AskName(s, Strings.PromptLayoutToSet, CurrentName(doc));
        if (string.IsNullOrEmpty(target)) return;
        // The model-space name, in either form and ignoring case, is handled before Resolve.
        // Passing null to SetActiveLayout leaves paper layouts, and the name never reaches
        // FindLayout.
        if (string.Equals(target, Strings.LayoutModelName, System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(target, Strings.LayoutModelLocalName, System.StringComparison.OrdinalIgnoreCase))
        {
            doc.SetActiveLayout(null);
            s.WriteLine(Strings.LayoutRegenerating);
            return;
        }
        var layout = Resolve(s, target);
        if (layout == null) return;
        // SetActiveLayout is called only when the target differs, but both messages are written
        // either way.
        if (doc.ActiveLayout != layout) doc.SetActiveLayout(layout);
        s.WriteLine(Strings.LayoutNowCurrent);
        s.WriteLine(Strings.LayoutRegenerating);
    }

    private static void List(EditorSession s)
    {
        s.WriteLine(Strings.LayoutListHeader);
        s.WriteLine(string.Empty);
        foreach (var layout in s.Document.OrderedLayouts)
        {
            // Each row pairs the layout's name with the name of its block.
            s.WriteLine(Strings.LayoutListRow(layout.Name, layout.Block.Name));
        }
    }

    private static async System.Threading.Tasks.Task New(EditorSession s)
    {
        var doc = s.Document;
        // LayoutEdits.NextName supplies the default offered in brackets.
        var name = await AskName(s, Strings.PromptLayoutNew, LayoutEdits.NextName(doc));
        // A name that already exists ends the action silently, before ValidateName could write its
        // message.
        if (string.IsNullOrEmpty(name) || doc.FindLayout(name) != null) return;
        // Passes null as the last argument here, where Rename passes the layout being renamed.
        var error = LayoutEdits.ValidateName(doc, name, null);
        if (error != null) { s.WriteLine(error); return; }
        using (var tx = s.StartTransaction(Strings.CmdLayout_Name))
        {
            // A null source layout here, where Copy passes the resolved source to the same Create
            // call.
            LayoutEdits.Create(tx, doc, name, null);
            tx.Commit();
        }
    }

    private static async System.Threading.Tasks.Task Copy(EditorSession s)
    {
        var doc = s.Document;
        var source = await AskName(s, Strings.PromptLayoutToCopy, CurrentName(doc));
        if (string.IsNullOrEmpty(source)) return;
        var from = Resolve(s, source);
        if (from == null) return;
        // The second prompt reuses the copy prompt text, with a default that CopyName builds from
        // the source's resolved name rather than the typed text.
        var target = await AskName(s, Strings.PromptLayoutToCopy,
            LayoutEdits.CopyName(doc, from.Name));
        if (string.IsNullOrEmpty(target)) return;
        var error = LayoutEdits.ValidateName(doc, target, null);
        if (error != null) { s.WriteLine(error); return; }
        using (var tx = s.StartTransaction(Strings.CmdLayout_Name))
        {
            var created = LayoutEdits.Create(tx, doc, target, from);
            tx.Commit();
            // Reports the name returned by Create, after the commit has succeeded.
            s.WriteLine(Strings.LayoutCopiedTo(from.Name, created.Name));
        }
    }

    private static async System.Threading.Tasks.Task Delete(EditorSession s)
    {
        var doc = s.Document;
        var name = await AskName(s, Strings.PromptLayoutToDelete, CurrentName(doc));
        if (string.IsNullOrEmpty(name)) return;
        var layout = Resolve(s, name);
        if (layout == null) return;
        using (var tx = s.StartTransaction(Strings.CmdLayout_Name))
        {
            LayoutEdits.Delete(tx, doc, layout);
            tx.Commit();
            s.WriteLine(Strings.LayoutDeleted(layout.Name));
        }
    }

    private static async System.Threading.Tasks.Task Rename(EditorSession s)
    {
        var doc = s.Document;
        var name = await AskName(s, Strings.PromptLayoutToRename, CurrentName(doc));
        if (string.IsNullOrEmpty(name)) return;
        var layout = Resolve(s, name);
        if (layout == null) return;
        // No default is offered, so a blank answer ends the rename.
        var newName = await AskName(s, Strings.PromptLayoutNew, string.Empty);
        if (string.IsNullOrEmpty(newName)) return;
        var error = LayoutEdits.ValidateName(doc, newName, layout);
        if (error != null) { s.WriteLine(error); return; }
        // The old name is captured before Rename changes layout.Name, so the message can show both
        // names.
        var old = layout.Name;
        using (var tx = s.StartTransaction(Strings.CmdLayout_Name))
        {
            LayoutEdits.Rename(tx, doc, layout, newName);
            tx.Commit();
            s.WriteLine(Strings.LayoutRenamed(old, layout.Name));
        }
    }
}
