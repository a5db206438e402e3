/*
 * Opens dialogs that edit the drawing's single Reurb nucleus: its contour, its label style and its
 * notices. Each method returns false when there is no document or nucleus, or when the dialog is
 * dismissed or reports no result. The contour and notices edits write the returned nucleus back to
 * its boundary polyline in one committed transaction. The label style edit instead applies the
 * style across the document inside a busy work item. Override delegates, when set, replace the
 * modal dialog.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Work;

namespace JalteTia.App;

public partial class MainWindow
    : Window, ICadHost
{
    /// <summary>
    /// After saving the contour, the confrontants editor is opened when the window asks for new
    /// entries and has chosen sides. That editor's result is not checked, so this method still
    /// returns true.
    /// </summary>
    private async Task<bool> EditReurbContourAsync(IEnumerable<int> sides)
    {
        Document document = this._document;
        if (document == null)
        {
            return false;
        }
        (Polyline, ReurbNucleus)? found = ReurbStore.Nucleus(document);
        if (!found.HasValue)
        {
            return false;
        }
        (Polyline boundary, ReurbNucleus nucleus) = found.Value;
        ReurbContourWindow contourWindow = new ReurbContourWindow(document, nucleus, sides);
        Func<ReurbContourWindow, Task<bool>> func = this.ContourDialogOverride;
        bool shown = func != null
            ? await func(contourWindow)
            : await contourWindow.ShowDialog<bool>(this);
        // Both the dialog's return value and its Result must be true; either one false leaves the
        // document untouched.
        if (!shown || !contourWindow.Result)
        {
            return false;
        }
        using (Transaction transaction = document.StartTransaction(cpk.iqh.cjR()))
        {
            ReurbOps.SetNucleus(document, transaction, boundary, contourWindow.Nucleus);
            transaction.Commit();
        }
        // The panel is refreshed after the transaction is committed and disposed, so it reads the
        // saved nucleus.
        this.RefreshReurbPanel();
        if (contourWindow.WantsNew && contourWindow.ChosenSides.Count > 0)
        {
            await this.EditConfrontantsAsync(null, true, null, contourWindow.ChosenSides);
        }
        return true;
    }

    /// <summary>
    /// Requires _editor, because the label style dialog and its apply step both use its text measurer
    /// and annotation heights.
    /// </summary>
    private async Task<bool> EditReurbLabelStyleAsync()
    {
        Document document = this._document;
        if (document == null || this._editor == null)
        {
            return false;
        }
        (Polyline, ReurbNucleus)? found = ReurbStore.Nucleus(document);
        if (!found.HasValue)
        {
            return false;
        }
        // The lot count is read once here and passed to the dialog alongside the editor's text
        // measurer and annotation heights.
        ReurbLabelStyleWindow labelStyleWindow = new ReurbLabelStyleWindow(ReurbLabelStyle.Of(found.Value.Item2), this._editor.TextMeasurer, this._editor.AnnotationHeights, ReurbStore.Lots(document).Count, null);
        Func<ReurbLabelStyleWindow, Task<bool>> func = this.LabelStyleDialogOverride;
        bool shown = func != null
            ? await func(labelStyleWindow)
            : await labelStyleWindow.ShowDialog<bool>(this);
        if (!shown || !labelStyleWindow.Result)
        {
            return false;
        }
        ReurbLabelStyle style = labelStyleWindow.Style;
        // The company default is saved before the style is applied, so it is stored even if
        // applying later fails.
        if (labelStyleWindow.SaveAsCompany)
        {
            style.SaveAsCompany();
            this.WriteLine(cpk.iqh.cjr());
        }
        // The work item covers only the apply step, and the summary text Apply returns is written
        // to the output.
        using (WorkItem workItem = await this._editor.BusyAsync(cpk.iqh.cjS()))
        {
            this.WriteLine(ReurbLabelStyleCommand.Apply(document, this._editor.TextMeasurer, this._editor.AnnotationHeights, style));
        }
        this.RefreshReurbPanel();
        return true;
    }

    private async Task<bool> EditReurbNoticesAsync()
    {
        Document document = this._document;
        if (document == null)
        {
            return false;
        }
        (Polyline, ReurbNucleus)? found = ReurbStore.Nucleus(document);
        if (!found.HasValue)
        {
            return false;
        }
        (Polyline boundary, ReurbNucleus nucleus) = found.Value;
        // This override receives the document and nucleus instead of a window. Its result is
        // returned directly, with no transaction or panel refresh here.
        Func<Document, ReurbNucleus, Task<bool>> func = this.NoticesDialogOverride;
        if (func != null)
        {
            return await func(document, nucleus);
        }
        ReurbNoticesWindow noticesWindow = new ReurbNoticesWindow(document, nucleus);
        bool shown = await noticesWindow.ShowDialog<bool>(this);
        if (!shown || !noticesWindow.Result)
        {
            return false;
        }
        using (Transaction transaction = document.StartTransaction(cpk.iqh.cjs()))
        {
            ReurbOps.SetNucleus(document, transaction, boundary, noticesWindow.Nucleus);
            transaction.Commit();
            // The panel refresh runs after Commit but inside the using block, before the
            // transaction is disposed.
            this.RefreshReurbPanel();
            return true;
        }
    }
}
