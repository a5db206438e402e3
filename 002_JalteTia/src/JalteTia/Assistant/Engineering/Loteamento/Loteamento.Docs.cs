/*
 * Writes subdivision documents for the current document after the user fills in a form that also
 * previews the pages of each document kind. The command first requires a gleba and available
 * forms, then builds a request whose note, picture and refresh callbacks all read one per-kind
 * page cache held by the local Pages function. Once the form is accepted it requires at least one
 * format and one document, runs LoteamentoDocuments.Write as cancellable work with progress, and
 * reports how many files were written, a stop, or a write failure.
 */
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Model;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using tr = Localization.StringTable;

namespace JalteTia.Assistant.Engineering.Loteamento;

/// <summary>Writes the subdivision documents to a folder, with a preview of their pages.</summary>
public sealed class LoteamentoDocsCommand : EditorCommand
{
    public override string Name => tr.GetString762();
    public override string LocalName => tr.GetString762();
    public override string Description => tr.CommandDescription();

    /// <summary>
    /// Each failed precondition writes one message and returns before any form is shown or any file
    /// is written.
    /// </summary>
    public override async Task RunAsync(Editor.EditorSession s)
    {
        Document document = s.Document;
        if (LoteamentoStore.Gleba(document) is null)
        {
            s.Ui.WriteLine(tr.NoGlebaMessage());
            return;
        }

        if (!ReurbForms.Available(s))
        {
            s.Ui.WriteLine(tr.FormsUnavailableMessage());
            return;
        }

        string folder = LoteamentoDocuments.DefaultFolder(s.Document);

        Document doc = s.Document;
        // A preview is computed once per kind rather than on each prompt refresh.
        var cache = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<DocPage>>();
        // Builds a kind's preview on first request and stores the result in the cache. If building
        // the preview throws an IOException, InvalidOperationException or ArgumentException, an
        // empty list is cached instead, so the failure is not retried and callers fall back to the
        // hint. Any other exception propagates.
        System.Collections.Generic.IReadOnlyList<DocPage> Pages(string kind)
        {
            if (!cache.TryGetValue(kind, out System.Collections.Generic.IReadOnlyList<DocPage>? pages))
            {
                try { pages = LoteamentoDocuments.PreviewPages(doc, kind); }
                catch (System.Exception e) when (e is System.IO.IOException or System.InvalidOperationException or System.ArgumentException)
                { pages = System.Array.Empty<DocPage>(); }
                cache[kind] = pages;
            }
            return pages;
        }

        // The page value is cast to int and clamped to the range 1 to the page count. For example,
        // a page value of 7 with 3 preview pages gives a note of page 3 of 3.
        string Note(FormValues form)
        {
            System.Collections.Generic.IReadOnlyList<DocPage> pages = Pages(form.Text(tr.KindKey()));
            return pages.Count == 0 ? Hint(form.Text(tr.KindKey()))
                : tr.PagePrefix() + System.Math.Clamp((int)form.Number(tr.GetString147(), 1), 1, pages.Count) + tr.PageCountSeparator() + pages.Count;
        }

        byte[]? picture(FormValues form, FormPictureSpace space)
        {
            string kind = form.Text(tr.KindKey());
            System.Collections.Generic.IReadOnlyList<DocPage> pages = Pages(kind);
            // Uses the same clamp as Note, minus one to get a zero-based index, so the picture and
            // the note always show the same page. With no pages, a null page and the kind's hint
            // are passed to PreviewPng.
            DocPage? page = pages.Count == 0 ? null : pages[System.Math.Clamp((int)form.Number(tr.GetString147(), 1), 1, pages.Count) - 1];
            return LoteamentoDocuments.PreviewPng(page, space, Hint(kind));
        }

        // The Refresh callback reacts to two keys. A kind change resets the page to its default
        // and rewrites the kind note with the new page count or the hint. A page change rewrites
        // the kind note through Note. Any other key produces no updates.
        FormRequest request = new FormRequest
        {
            Name = tr.FormName(), Title = tr.FormTitle(), HelpCommand = tr.GetString762(),
            AcceptLabel = tr.ResolveText10880(),
            Intro = tr.FormIntro(),
            Width = 1040, PictureWidth = 560, PictureZoom = true, PictureHint = tr.PictureHint(), Picture = picture,
            Refresh = (form, key) => key == tr.KindKey()
                ? new FormUpdate[]
                {
                    new FormUpdate(tr.GetString147()) { Value = tr.DefaultValue() },
                    new FormUpdate(tr.KindKey()) { Note = Pages(form.Text(tr.KindKey())).Count == 0
                        ? Hint(form.Text(tr.KindKey()))
                        : tr.PageCountPrefix() + Pages(form.Text(tr.KindKey())).Count },
                }
                // The preview follows the kind and the page.
                : key == tr.GetString147()
                ? new FormUpdate[] { new FormUpdate(tr.KindKey()) { Note = Note(form) } }
                : System.Array.Empty<FormUpdate>(),
            Fields =
            [
                new FormField
                {
                    // The initial note is evaluated while the request is built, so the first
                    // kind's preview is computed and cached before the form opens.
                    Key = tr.KindKey(), Label = tr.KindLabel(), Kind = FormFieldKind.Choice, Value = tr.FirstDocumentKey(),
                    Options = new FormOption[]
                    {
                        new(tr.FirstDocumentKey(), tr.FirstDocumentLabel()), new(tr.SecondKindKey(), tr.SecondKindLabel()), new(tr.ThirdDocumentKey(), tr.ThirdDocumentLabel()),
                    },
                    Note = Pages(tr.FirstDocumentKey()).Count == 0 ? Hint(tr.FirstDocumentKey()) : tr.PageCountPrefix() + Pages(tr.FirstDocumentKey()).Count, Section = tr.PreviewSection(),
                },
                new FormField
                {
                    Key = tr.GetString147(), Label = tr.PageLabel(), Kind = FormFieldKind.Number, Value = tr.DefaultValue(),
                    Minimum = 1, Maximum = 99, Step = 1, Decimals = 0, Section = tr.PreviewSection(),
                },
                new FormField
                {
                    Key = tr.FolderKey(), Label = tr.FolderLabel(), Value = folder,
                    Section = tr.OutputSection(),
                },
                new FormField
                {
                    Key = tr.FirstDocumentKey(), Label = tr.FirstDocumentLabel(), Kind = FormFieldKind.Check, Value = tr.DefaultValue(),
                    Section = tr.DocumentsSection(),
                },
                new FormField
                {
                    Key = tr.SecondDocumentKey(), Label = tr.SecondDocumentLabel(), Kind = FormFieldKind.Check, Value = tr.GetString17(),
                    Section = tr.DocumentsSection(), SameRow = true,
                },
                new FormField
                {
                    Key = tr.ThirdDocumentKey(), Label = tr.ThirdDocumentLabel(), Kind = FormFieldKind.Check, Value = tr.DefaultValue(),
                    Section = tr.DocumentsSection(),
                },
                new FormField
                {
                    Key = tr.FirstFormatKey(), Label = tr.FirstFormatLabel(), Kind = FormFieldKind.Check, Value = tr.DefaultValue(),
                    Section = tr.FormatSection(),
                },
                new FormField
                {
                    Key = tr.SecondFormatKey(), Label = tr.SecondFormatLabel(), Kind = FormFieldKind.Check, Value = tr.DefaultValue(),
                    Section = tr.FormatSection(), SameRow = true,
                },
            ],
        };

        // A null result means the user dismissed the form.
        FormValues? values = await s.Ui.ShowFormAsync(request);
        if (values is null)
        {
            s.Ui.WriteLine(tr.CancelledMessage());
            return;
        }

        string outFolder = values.Text(tr.FolderKey()).Trim();
        if (outFolder.Length == 0) outFolder = LoteamentoDocuments.DefaultFolder(s.Document);
        // Rejects the request when neither format is ticked, since no file could be produced.
        if (!values.Check(tr.FirstFormatKey()) && !values.Check(tr.SecondFormatKey()))
        {
            s.Ui.WriteLine(tr.NoFormatMessage());
            return;
        }
        // Rejects the request when none of the three documents is ticked.
        if (!values.Check(tr.FirstDocumentKey()) && !values.Check(tr.SecondDocumentKey()) && !values.Check(tr.ThirdDocumentKey()))
        {
            s.Ui.WriteLine(tr.NoDocumentMessage());
            return;
        }

        try
        {
            // The progress callback checks cancellation on every report, so a stop takes effect at
            // the next reported step through an OperationCanceledException. The fraction is done
            // divided by total, for example 2 of 8 gives 0.25. A total of zero reports NaN instead
            // of dividing by zero.
            System.Collections.Generic.IReadOnlyList<string> paths = await s.Ui.RunWorkAsync(tr.WorkTitle(), true, work => LoteamentoDocuments.Write(s.Document, outFolder, values.Check(tr.FirstDocumentKey()), values.Check(tr.SecondDocumentKey()), values.Check(tr.ThirdDocumentKey()), values.Check(tr.FirstFormatKey()), values.Check(tr.SecondFormatKey()), (done, total, label) =>
            {
                work.ThrowIfCancelled();
                work.Step(label, total > 0 ? (double)done / total : double.NaN);
            }));
            // An empty path list gets its own message rather than a count of zero.
            s.Ui.WriteLine(paths.Count > 0
                ? tr.WrittenMessagePrefix() + paths.Count + tr.WrittenMessageMiddle() + outFolder + tr.GetString165()
                : tr.NothingWrittenMessage());
        }
        catch (System.OperationCanceledException)
        {
            // Stopping the work is reported with the target folder.
            s.Ui.WriteLine(tr.StoppedMessagePrefix() + outFolder + tr.GetString165());
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // Only IO and access errors are reported here. Other exceptions propagate to the
            // caller.
            s.Ui.WriteLine(tr.WriteFailedPrefix() + e.Message);
        }
    }

    // The hint text for the chosen kind.
    internal static string Hint(string kind) => kind == tr.SecondKindKey() ? tr.SecondKindPreviewHint() : tr.NoPreviewHint();
}
