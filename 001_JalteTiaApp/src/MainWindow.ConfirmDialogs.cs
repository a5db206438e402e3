/*
 * Links a chosen or newly entered confrontant to the free lot sides found for a registration, and
 * asks the confirmation questions that gate closing drawings and exporting plots. The linking
 * command collects gaps from the current nucleus, offers a choice form, then writes the cloned
 * nucleus and every affected lot in one transaction. The closing checks run in sequence: the
 * remote-session warning first, then a save-or-discard prompt for each modified tab. Each confirm
 * method returns false to stop the caller's action.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Mcp.Remote;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    #region Reurb confrontants

    /// <summary>
    /// Команда РЕУРБ: привязать конфронтанта к свободным сторонам лотов
    /// (разрывам квадры) текущего ядра.
    /// </summary>
    private async Task StartReurbConfrontantLinkAsync(string registration)
    {
        Document? document = _document;
        if (document is null || _editor is null) return;

        (Polyline Polyline, ReurbNucleus Nucleus)? found = ReurbStore.Nucleus(document);
        if (!found.HasValue) return;
        var nucleus = found.Value;

        ReurbContext context = ReurbContext.Of(document);
        List<ReurbQuadraGap> gaps = ReurbContour.QuadraGaps(context, registration);
        string label = registration.Length > 0 ? cpk.iqh.ceI() + registration : cpk.iqh.ceh();
        // An empty gap list only prints a message; the form is never shown.
        if (gaps.Count == 0)
        {
            WriteLine(label + cpk.iqh.cei());
            return;
        }

        var options = new List<FormOption>();
        var byKey = new Dictionary<string, ReurbConfrontant>(StringComparer.Ordinal);
        // Registration entries go into byKey under one key prefix and book confrontants under
        // another, so a registration and a book Id with the same text do not collide.
        foreach (string entry in ReurbContour.Registrations(context, (ReurbNucleus?)null))
        {
            ReurbConfrontant remaining = ReurbContour.Remaining(entry, cpk.iqh.Md());
            byKey[cpk.iqh.ceJ() + entry] = remaining;
            options.Add(new FormOption(cpk.iqh.ceJ() + entry, cpk.iqh.cej() + entry));
        }

        // ContainsValue skips book confrontants that compare equal to one already added from the
        // registrations, so neither is offered twice.
        foreach (ReurbConfrontant confrontant in nucleus.Nucleus.Book.Where(c => !byKey.ContainsValue(c)))
        {
            byKey[cpk.iqh.ceK() + confrontant.Id] = confrontant;
            string display = confrontant.Display();
            options.Add(new FormOption(
                cpk.iqh.ceK() + confrontant.Id,
                char.ToUpper(display[0], CultureInfo.GetCultureInfo(cpk.iqh.bR())) + display.Substring(1)));
        }

        // This option is always added last, so the list is never empty and options[0] below is
        // always valid as the default choice.
        options.Add(new FormOption(cpk.iqh.ccP(), cpk.iqh.cek()));

        double totalLength = gaps.Sum(g => g.Meters);
        // Several gaps can lie on one lot; handles A, A, B give three gaps but a lot count of 2.
        int lotCount = gaps.Select(g => g.Lot.Polyline.Handle).Distinct().Count();

        // Validation blocks acceptance only when the manual-entry option is chosen and the name is
        // blank.
        FormValues? values = await _editor.Ui.ShowFormAsync(new FormRequest
        {
            Name = cpk.iqh.ceL(),
            Title = cpk.iqh.cel() + label,
            HelpCommand = cpk.iqh.CNJ(),
            AcceptLabel = cpk.iqh.adI(),
            Intro = ReurbText.Count(gaps.Count, cpk.iqh.aOK(), cpk.iqh.aOk(), false)
                + cpk.iqh.Mv()
                + ReurbText.Lots(lotCount)
                + cpk.iqh.fe()
                + LotGeometry.Meters(totalLength)
                + cpk.iqh.ceM(),
            Width = 600,
            LabelWidth = 110,
            RowSpacing = 4,
            Stretch = true,
            Fields =
            [
                new FormField
                {
                    Key = cpk.iqh.cco(),
                    Label = cpk.iqh.bO(),
                    Kind = FormFieldKind.Choice,
                    Value = options[0].Key,
                    Options = options
                },
                new FormField
                {
                    Key = cpk.iqh.bM(),
                    Label = cpk.iqh.ED(),
                    EnabledBy = cpk.iqh.cem(),
                    Watermark = cpk.iqh.ceN(),
                    Tip = cpk.iqh.cen()
                }
            ],
            Validate = form => form.Text(cpk.iqh.cco()) == cpk.iqh.ccP() && form.Text(cpk.iqh.bM()).Trim().Length == 0
                ? cpk.iqh.cen()
                : null
        });
        // A null result means the form was cancelled, and nothing is changed.
        if (values is null) return;

        string choice = values.Text(cpk.iqh.cco());
        // A listed choice reuses the byKey object; the manual option builds a new confrontant from
        // the trimmed name.
        ReurbConfrontant chosen = choice != cpk.iqh.ccP()
            ? byKey[choice]
            : new ReurbConfrontant
            {
                Kind = cpk.iqh.Cmg(),
                Name = values.Text(cpk.iqh.bM()).Trim(),
                Source = cpk.iqh.ceO(),
                Notice = new ReurbNotice { Status = cpk.iqh.ceo() }
            };

        // The stored nucleus is not edited in place. Ensure works on a clone, and the Id it
        // returns is the one written into every side link.
        ReurbNucleus updated = nucleus.Nucleus.Clone();
        ReurbConfrontant linked = ReurbContour.Ensure(updated, chosen);

        // The nucleus and all lot updates share one transaction, so they are committed together.
        using (Transaction tr = document.StartTransaction(cpk.iqh.ceP()))
        {
            ReurbOps.SetNucleus(document, tr, nucleus.Polyline, updated);
            // Grouping by handle writes each lot once, with all its gap sides linked in one call.
            foreach (IGrouping<ulong, ReurbQuadraGap> group in gaps.GroupBy(g => g.Lot.Polyline.Handle))
            {
                ReurbLot lot = group.First().Lot;
                ReurbLotData data = lot.Data.Clone();
                ReurbConfrontantBook.LinkLot(
                    data,
                    group.Select(g => g.Side),
                    new ReurbSideLink { Mode = cpk.iqh.gt(), Id = linked.Id });
                ReurbStore.Write(tr, lot.Polyline, data);
            }
            tr.Commit();
        }

        WriteLine(label
            + cpk.iqh.aG()
            + ReurbText.Done(gaps.Count, cpk.iqh.CnC(), cpk.iqh.Cnc())
            + cpk.iqh.cep()
            + linked.Display()
            + cpk.iqh.eR());
        // The panel is refreshed after the commit so it shows the new links.
        RefreshDocumentsPanel();
    }

    #endregion

    #region Closing / saving

    /// <summary>Подтверждение закрытия всех чертежей: удалённая сессия, затем несохранённые вкладки.</summary>
    private async Task<bool> ConfirmCloseAllDrawingsAsync()
    {
        if (!await ConfirmRemoteSessionCloseAsync()) return false;

        // ToList takes a snapshot of the modified tabs before any prompt or save runs.
        foreach (DrawingTab tab in _drawings.Where(t => t.IsModified).ToList())
        {
            // Stops the loop as soon as a close has been aborted elsewhere.
            if (_closeAborted) return false;
            // ConfirmDiscardChangesAsync works on the current document and DrawingName, so the tab
            // is activated first.
            ActivateDrawing(tab);
            if (!await ConfirmDiscardChangesAsync()) return false;
        }

        return true;
    }

    /// <summary>Предупреждение при активной удалённой сессии: несохранённые чертежи и автосохранения ИИ.</summary>
    private async Task<bool> ConfirmRemoteSessionCloseAsync()
    {
        IReadOnlyList<string> autosaves = PendingAiAutosaves();
        RemoteBridgeStatus? status = _remoteBridge?.Status;
        // The warning appears only for a connected bridge; any other state lets the close go on
        // unprompted.
        if (status is null || status.State != RemoteBridgeState.Connected)
            return true;

        int modified = _drawings.Count(t => t.IsModified);
        string text = cpk.iqh.ceQ();
        // Each count is appended only when it is nonzero, so the base text can stand alone.
        if (modified > 0)
            text += cpk.iqh.ceq() + modified + cpk.iqh.ceR();
        if (autosaves.Count > 0)
            text += cpk.iqh.cer() + autosaves.Count + cpk.iqh.ceS() + AiAutosaveFolder + cpk.iqh.ces();

        string answer = await ShowMessageAsync(new MessageRequest
        {
            Title = cpk.iqh.BF(),
            Heading = cpk.iqh.ceT(),
            Text = text,
            Icon = MessageIcon.Warning,
            Choices = [new MessageChoice(cpk.iqh.oR(), cpk.iqh.axZ(), true, false), MessageChoice.Cancel]
        });
        // Only the first choice confirms; Cancel or a dismissed dialog returns false.
        return answer == cpk.iqh.oR();
    }

    /// <summary>Запрос на сохранение изменённого документа: да — сохранить, нет — отбросить, иначе отмена.</summary>
    private async Task<bool> ConfirmDiscardChangesAsync()
    {
        Document? document = _document;
        if (document is null || !document.IsModified) return true;

        switch (await ConfirmSaveChanges(DrawingName))
        {
            case SaveChangesAnswer.Yes:
                // A failed quick save returns false, which aborts the close.
                return await SaveAsync(SaveMode.Quick);
            case SaveChangesAnswer.No:
                return true;
            // Any answer other than Yes or No counts as cancel.
            default:
                return false;
        }
    }

    #endregion

    #region Plot preview

    /// <summary>Предпросмотр листов перед экспортом, если он включён в настройках.</summary>
    private async Task<bool> ConfirmPlotPreviewAsync(IReadOnlyList<PlotPreviewPage> pages, string title, string deviceName)
    {
        // With preview turned off or no pages, the export goes ahead without showing anything.
        if (!_options.PreviewBeforeExport || pages.Count == 0) return true;

        // The preview is given an empty callback, and its result decides whether the export
        // continues.
        return await ShowPlotPreviewAsync(pages, title, () => { }, deviceName);
    }

    #endregion
}
