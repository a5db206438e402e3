/*
 * Two async window commands, plotting and saving the current document, each prompting the user in
 * a loop until the choices are settled. RunPlotAsync checks the license and document, then keeps
 * reopening the plot dialog until the user cancels or confirms without asking to pick a window.
 * When a window is picked, its two corners are turned into the page's min and max bounds.
 * SaveAsync chooses a format, then runs read-only, not-preserved and version checks that can turn
 * a quick save into Save As. It then loops on a file picker until a path is chosen, and finally
 * writes the file and reports any error.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.VisualTree;
using Microsoft.Win32;
using System.Text.Json;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Fonts;
using JalteTia.Rendering;
using JalteTia.Rendering.Gpu;
using JalteTia.IO;
using JalteTia.Licensing;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    public async Task RunPlotAsync(EditorSession session)
    {
        // Plotting stops here, with no further message, if the license check for the plotting area
        // fails.
        if (!CheckLicense(LicenseArea.Plotting, cpk.iqh.BmC()))
        {
            return;
        }
        Document document = _document;
        if (document == null)
        {
            WriteLine(cpk.iqh.UJ());
            return;
        }
        Layout layout = GaW.Layout?.Layout;
        // The layout only receives this page through ApplyPageSetup at the end, and only when the
        // request asks to save to the layout.
        PageSetup page = EffectivePageSetup(document, layout).Clone();
        string layoutName = layout?.Name ?? cpk.iqh.Cr();
        // Declared outside the loop and read only after GetCornerAsync returned a value.
        Vector3d secondCorner = default;
        // Each pass reopens the dialog with the previous request's page, so a picked window shows
        // in the dialog. A null request ends the command without plotting.
        while (true)
        {
            PlotRequest request = await PlotDialog(layoutName, page, CreatePlotDialogContext(document, layout, true));
            if (request == null)
            {
                return;
            }
            // Kept in a field because the code after the loop reads SaveToLayout and the base
            // request from it.
            _lastPlotRequest = request;
            page = request.Page;
            if (!request.PickWindow)
            {
                break;
            }
            PromptResult firstCorner = await session.GetPointAsync(new PointPrompt
            {
                Message = cpk.iqh.cGn()
            });
            // Cancelling either point prompt leaves the page unchanged and returns to the dialog.
            bool picked = firstCorner.IsOk;
            if (picked)
            {
                Vector3d? corner = await session.GetCornerAsync(cpk.iqh.cGO(), firstCorner.Point, null);
                if (corner.HasValue)
                {
                    secondCorner = corner.GetValueOrDefault();
                }
                picked = corner.HasValue;
            }
            if (picked)
            {
                // Cloned before editing, so the request's own Page object is not altered.
                page = page.Clone();
                page.Area = PlotArea.Window;
                // Corners are ordered whatever the pick order: corners (10,5) and (2,8) give a
                // minimum of (2,5) and a maximum of (10,8).
                page.WindowMinX = Math.Min(firstCorner.Point.X, secondCorner.X);
                page.WindowMinY = Math.Min(firstCorner.Point.Y, secondCorner.Y);
                page.WindowMaxX = Math.Max(firstCorner.Point.X, secondCorner.X);
                page.WindowMaxY = Math.Max(firstCorner.Point.Y, secondCorner.Y);
            }
        }
        if (_lastPlotRequest.SaveToLayout)
        {
            ApplyPageSetup(document, layout, page);
        }
        // The with-expression copies the last request, replacing only Page with the final page,
        // including any picked window.
        await PlotAsync(_lastPlotRequest with
        {
            Page = page
        }, document, layout, null);
    }

    public async Task<bool> SaveAsync(SaveMode mode)
    {
        Document document = _document;
        if (document == null)
        {
            return false;
        }
        // A save requested while another is running is refused with a message.
        if (_saveInProgress)
        {
            WriteLine(cpk.iqh.cFM());
            return false;
        }
        // A document without a path gets its format from SaveFormatFor, while an existing file
        // gets the writer's default for the document.
        CadSaveFormat format = (document.FilePath == null) ? SaveFormatFor(document) : CadFileWriter.DefaultFormat(document);
        // A Save As of a document carrying project data is forced to the Dalrodor format so that data
        // is kept.
        if (mode == SaveMode.SaveAs && !format.IsProject && JalteTia.IO.Project.DalrodorPackage.HasProjectData(document))
        {
            format = CadSaveFormat.Dalrodor;
        }
        string path = document.FilePath;
        string originalPath = path;
        string suggestedPath = null;
        // An existing read-only file cannot be quick-saved, so the save becomes Save As with a
        // copy name suggested.
        if (mode == SaveMode.Quick && path != null)
        {
            string readOnlyReason = document.ReadOnlyReason;
            if (readOnlyReason != null)
            {
                WriteLine($"{cpk.iqh.BG()}{System.IO.Path.GetFileName(path)}{cpk.iqh.cJv()}{readOnlyReason}{cpk.iqh.cJW()}");
                mode = SaveMode.SaveAs;
                suggestedPath = CopyName(path, format);
            }
        }
        // Each quick-save check runs only while the mode is still Quick, so once one switches to
        // Save As, the later checks are skipped.
        if (mode == SaveMode.Quick && path != null)
        {
            NotPreservedAnswer answer = await CheckNotPreservedAsync(document, format);
            if (answer == NotPreservedAnswer.SaveAsCopy)
            {
                mode = SaveMode.SaveAs;
                suggestedPath = CopyName(path, format);
            }
            else if (answer == NotPreservedAnswer.Cancel)
            {
                return false;
            }
        }
        if (mode == SaveMode.Quick && path != null)
        {
            string notice = CadFileWriter.VersionChangeNotice(document, format);
            if (notice != null)
            {
                WriteLine(notice);
                VersionChangeAnswer versionAnswer = await ConfirmVersionChange(notice);
                // Choosing Save As here leaves suggestedPath null, so the picker suggests the
                // current path with the format's extension.
                if (versionAnswer == VersionChangeAnswer.SaveAs)
                {
                    mode = SaveMode.SaveAs;
                }
                else if (versionAnswer == VersionChangeAnswer.Cancel)
                {
                    WriteLine(cpk.iqh.cdQ());
                    return false;
                }
            }
        }
        // Repeats until a path is chosen and the mode is Quick again. Choosing the original path
        // reruns the not-preserved check, and a copy answer reopens the picker with a copy name.
        while (mode != SaveMode.Quick || path == null)
        {
            if (suggestedPath == null)
            {
                suggestedPath = (path != null) ? System.IO.Path.ChangeExtension(path, format.Extension) : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), cpk.iqh.BIS() + format.Extension);
            }
            (string, CadSaveFormat)? choice = await SaveFilePicker(suggestedPath, format);
            if (!choice.HasValue)
            {
                return false;
            }
            (path, format) = choice.Value;
            format = FormatForPath(path, format);
            mode = SaveMode.Quick;
            if (originalPath != null && SamePath(path, originalPath))
            {
                NotPreservedAnswer answer = await CheckNotPreservedAsync(document, format);
                if (answer == NotPreservedAnswer.SaveAsCopy)
                {
                    mode = SaveMode.SaveAs;
                    suggestedPath = CopyName(originalPath, format);
                }
                else if (answer == NotPreservedAnswer.Cancel)
                {
                    return false;
                }
            }
        }
        // Tells CanWriteTo whether the target is the file the document was loaded from.
        if (!CanWriteTo(document, path, originalPath != null && SamePath(path, originalPath)))
        {
            return false;
        }
        // A non-null result is an error message. Only a null result leads to CompleteSaveAsync and
        // a true return.
        string error = await SaveDocumentAsync(document, path, format);
        if (error != null)
        {
            await showError(cpk.iqh.cJw(), error);
            return false;
        }
        await CompleteSaveAsync(document, path, format);
        return true;
    }
}
