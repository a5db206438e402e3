/*
 * Writes notice letters and a report for the confrontants of the nucleus stored on the document,
 * then prints a summary line. It stops early when the document has no nucleus, hands off to the
 * UI's own notices dialog when one exists, and stops when the list of items is empty. Otherwise it
 * asks for the folder and options through a form if forms are available, or writes with both
 * options switched on. ReurbNoticeItem pairs a confrontant with its span and side indices and
 * creates the confrontant's notice on first access.
 */
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Reurb;

public sealed class ReurbNoticesCommand : EditorCommand
{
    public override string Name => ReurbCommandsPt.NoticesName;
    public override string LocalName => ReurbCommandsPt.NoticesLocalName;
    public override string Description => ReurbCommandsPt.NoticesDescription;

    public override async Task RunAsync(EditorSession s)
    {
        var document = s.Document;
        var nucleus = ReurbStore.Nucleus(document);
        if (nucleus is null) { s.Ui.WriteLine(ReurbCommandsPt.NoticesMissing); return; }

        // The dialog's boolean result picks the message: true reports the notices as sent, false
        // reports them as stale.
        if (s.Ui.HasReurbNoticesDialog) { s.Ui.WriteLine(await s.Ui.ShowReurbNoticesAsync() ? ReurbCommandsPt.NoticesSent : ReurbCommandsPt.NoticesStale); return; }

        var context = ReurbContext.Of(document);
        var items = ReurbNotices.List(context);
        // With no items, nothing is written, so no empty report file is created.
        if (items.Count == 0) { s.Ui.WriteLine(ReurbCommandsPt.NoticesEmpty); return; }
        var folder = ReurbNotices.DefaultFolder(document);
        if (ReurbForms.Available(s))
        {
            // Validate rejects an empty folder first and then needs at least one check box ticked;
            // with both unticked, the NothingOption message is returned instead of null.
            var values = await s.Ui.ShowFormAsync(new FormRequest
            {
                Name = ReurbCommandsPt.NoticesFormName, Title = ReurbCommandsPt.NoticesFormTitle, HelpCommand = ReurbCommandsPt.NoticesLocalName, AcceptLabel = Pt.WriteLetters, Width = 600, LabelWidth = 110, RowSpacing = 4,
                Intro = ReurbCommandsPt.NoticesIntro,
                Fields = [
                    new FormField { Key = ReurbNoticeForms.FolderKey, Label = ReurbCommandsPt.NoticesFolder, Value = folder, Section = Pt.Output, Note = ReurbCommandsPt.NoticesFolderNote },
                    new FormField { Key = ReurbNoticeForms.SplitKey, Label = ReurbCommandsPt.NoticesSplit, Kind = FormFieldKind.Check, Value = Pt.CheckYes, Section = Pt.Options },
                    new FormField { Key = ReurbNoticeForms.NeedsAddressKey, Label = ReurbCommandsPt.NoticesNeedsAddress, Kind = FormFieldKind.Check, Value = Pt.CheckYes, Section = Pt.Options }],
                Validate = d => d.Text(ReurbNoticeForms.FolderKey).Length == 0 ? Pt.ErrNeedsOutputFolder
                    : d.Check(ReurbNoticeForms.SplitKey) || d.Check(ReurbNoticeForms.NeedsAddressKey) ? null : ReurbCommandsPt.NoticesNothingOption
            });
            // A null result means the form was dismissed, so nothing is written.
            if (values is null) return;
            // Surrounding double quotes are trimmed, so a path typed or pasted in quotes still
            // works as a folder.
            folder = values.Text(ReurbNoticeForms.FolderKey).Trim('"');
            var written = ReurbNotices.WriteLetters(context, items, folder, values.Check(ReurbNoticeForms.SplitKey), values.Check(ReurbNoticeForms.NeedsAddressKey)).ToList();
            // The report file is added to the letter files so the count covers it; for example, 3
            // letter files plus the report gives 4.
            written.Add(ReurbNotices.WriteReport(context, items, folder));
            s.Ui.WriteLine(ReurbCommandsPt.NoticesWrote(ReurbText.Count(items.Count, Pt.Confrontant, Pt.Confrontants), ReurbText.Files(written.Count), folder));
        }
        else
        {
            // No form host: write both the letters and the report.
            var written = ReurbNotices.WriteLetters(context, items, folder, true, true).ToList();
            written.Add(ReurbNotices.WriteReport(context, items, folder));
            s.Ui.WriteLine(ReurbCommandsPt.NoticesWrote(ReurbText.Count(items.Count, Pt.Confrontant, Pt.Confrontants), ReurbText.Files(written.Count), folder));
        }
    }
}

/// <summary>
/// A confrontant with the side indices on its span; the notice lives on the confrontant.
/// </summary>
public sealed class ReurbNoticeItem
{
    public required ReurbConfrontant Confrontant { get; init; }
    public required string Span { get; init; }
    public required IReadOnlyList<int> SideIndices { get; init; }
    /// <summary>
    /// The ??= stores a new notice on the confrontant the first time it is read, so later reads
    /// return that same instance.
    /// </summary>
    public ReurbNotice Notice => Confrontant.Notice ??= new ReurbNotice();
}
