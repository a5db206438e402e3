/*
 * Imports SIGEF / INCRA ODS geodetic files and cadastral transfers into the open drawing, and
 * loads page setups from another drawing. HandleSigefImport first checks the licence and the open
 * session, then gets a path from an optional hook or a file picker. Exchange-format ODS files go
 * to a preview or an analysis that the user chooses. Other files are read and imported under a
 * busy window, after which errors, missing property fields and a summary are written out and the
 * panels are refreshed. The cadastral import returns a status string instead of throwing for the
 * listed failures.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant;
using JalteTia.Assistant.Engineering;
using JalteTia.Core;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Geo.Cadastro;
using JalteTia.Geo.Sigef;
using JalteTia.IO;
using JalteTia.Licensing;
using JalteTia.Rendering;
using SkiaSharp;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    private async Task HandleSigefImport()
    {
        if (!CheckLicense(LicenseArea.Professional, "Import SIGEF / INCRA ODS"))
        {
            return;
        }
        var dw = this._document;
        var editorSession = this._editor;
        if (dw == null || editorSession == null)
        {
            WriteLine("This command needs an open drawing and a session.");
            return;
        }
        // When the SigefOdsImportPath hook is set, it replaces the file picker. A null path from
        // either source means the user cancelled.
        var path = SigefOdsImportPath != null
            ? await SigefOdsImportPath()
            : await PickFileAsync("Import SIGEF / INCRA ODS", "SIGEF / INCRA ODS", ["*.ods"]);
        if (path == null)
        {
            return;
        }

        // Files with the exchange extension never reach the import below; after the question the
        // method returns whatever the answer was.
        if (path.EndsWith(FileDialogs.ExchangeOdsExtension, StringComparison.OrdinalIgnoreCase))
        {
            // Whether a GEO.PERIMETER already exists decides which of Preview and Analyze gets the
            // true flag in its choice.
            var existing = GeoPerimeter.Read(dw, null) != null;
            // SigefMemorialQuestion, when set, stands in for the message dialog. Cancel, a null
            // answer or any unknown answer leaves the drawing unchanged.
            var answer = await (SigefMemorialQuestion ?? new Func<MessageRequest, Task<string?>>(ShowMessageAsync))(new MessageRequest
            {
                Title = "SIGEF memorial ODS",
                Heading = "MEMORIAL ODS EXCHANGE FILE",
                Text = "Choose whether the UTF-16 exchange file becomes a preview, an INCRA analysis, or assisted piece-by-piece drafting.",
                Icon = MessageIcon.Question,
                Choices =
                [
                    new MessageChoice("Preview", "Read and validate; write nothing.", !existing, false),
                    new MessageChoice("Analyze", "Compare with the existing GEO.PERIMETER without writing.", existing, false),
                    new MessageChoice("Cancel", "Leave the drawing unchanged.", false, true)
                ]
            });
            if (answer == "Preview")
            {
                await PreviewSigefExchangeAsync(path);
            }
            else if (answer == "Analyze")
            {
                AnalyzeSigefExchange(dw, path);
            }
            return;
        }

        // One busy window serves both the read and the import. The finally block closes it on
        // success, on a caught failure and on an uncaught exception.
        var busy = CreateBusyWindow("Writing SIGEF / INCRA geodetic data...", false);
        SigefImportResult result;
        try
        {
            var bytes = await RunBusyAsync<byte[]>(busy, (progress, cancellationToken) => File.ReadAllBytes(path));
            // The third argument is true only for files over 60000 bytes; for example, a
            // 50,000-byte file passes false.
            result = await RunBusyAsync<SigefImportResult>(busy, new WorkProgress("Importing SIGEF / INCRA geodetic data...", 0, 0), bytes.Length > 60000, () => ImportSigefOds(editorSession, bytes));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException)
        {
            // Only I/O, access and format errors are reported here. Any other exception propagates
            // after the busy window closes.
            WriteLine("Could not open the SIGEF / INCRA geodetic data file. " + exception.Message);
            return;
        }
        finally
        {
            FinishBusyWindow(busy);
        }

        // Each import error is written before the summary line.
        foreach (var error in result.Errors)
        {
            WriteLine(error);
        }
        WriteLine(result.Summary);
        var missing = GeoPropertyData.Missing(dw);
        // This pattern treats a null list and an empty list alike, so nothing is printed for
        // either.
        if (missing is { Count: > 0 })
        {
            WriteLine(GeoPropertyData.MissingText(missing.Count)
                + ": "
                + string.Join(", ", missing.Select(item => $"{item.Entity} · {item.Field}"))
                + ".");
        }
        // Zooms to extents only when at least one gleba was drawn.
        if (result.Drawn is { Glebas: { Count: > 0 } })
        {
            GaW.ZoomExtents(false);
        }
        // The table and both panels are refreshed even when the import reported errors.
        ShowSigefTable(true);
        _geoPanel?.Reload();
        _pointsPanel?.Reload();
    }

    private async Task<string> ImportCadastroTransferAsync(Window owner)
    {
        try
        {
            var filePath = await PickCadastroFileAsync("Import cadastral transfer", owner);
            string? key = null;
            // The password is requested only after a file has been chosen. Cancelling either step
            // returns the cancelled message.
            if (filePath != null)
            {
                key = await AskCadastroPassword(owner, false);
            }
            if (filePath == null || key == null)
            {
                return "Cadastral transfer import cancelled.";
            }
            return "Cadastral transfer imported: " + CadastroTransfer.ImportFile(CadastroService.Db, filePath, key).Text;
        }
        catch (Exception exception) when (exception is CadastroException or IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Cadastro, I/O, access and SQLite failures become a returned message. Other
            // exceptions still propagate to the caller.
            return "Could not import the cadastral transfer: " + exception.Message;
        }
    }

    // ImportPointsAsync(paths): one copy, in MainWindow.PointsPanel.cs (with this copy's licence gate).

    private async Task<IReadOnlyList<PageSetup>> PickPageSetupSourceAsync(Document dw)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open drawing for CADLAYER_PAGE adoption",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("JalteTia or DXF") { Patterns = new[] { "*.tcd", "*.dxf", "*.dwg" } }
            }
        });
        // Only the first picked file is used. A file with no local path counts the same as a
        // cancelled pick.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        var source = path == null ? null : DrawingFiles.Read(path);
        // When no file is picked or the drawing cannot be read, an empty list is returned instead
        // of null.
        return source == null ? Array.Empty<PageSetup>() : ImportPageSetups(dw, source);
    }
}
