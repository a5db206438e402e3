/*
 * Routes files dropped onto the window by file extension, checking them in a fixed priority order,
 * and holds two helpers: one runs a single step under a busy window, the other opens the cadastro
 * browser. When a terrain is loaded, a terrain surface file wins first, then images. GIS files are
 * checked next whether or not a terrain exists. Text files come last and again need a terrain.
 * Each branch that fires returns, so one drop triggers only one kind of action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core;
using JalteTia.Core.Entities;
using JalteTia.Geo;
using JalteTia.Geo.Cadastro;
using JalteTia.IO;
using JalteTia.Licensing;
using JalteTia.Rendering;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Rect = Avalonia.Rect;
using Tooltip = Avalonia.Controls.ToolTip;
using FileDialogFilter = Avalonia.Platform.Storage.FilePickerFileType;
using Path = System.IO.Path;

namespace JalteTia.App
{
    public partial class MainWindow : Window, ICadHost
    {
        /// <summary>
        /// Shell-side handler for OS file drops: a terrain surface file rebuilds the surface,
        /// images are inserted as orthophotos, GIS files are imported and text files overlay
        /// the terrain.
        /// </summary>
        private async void OnFileDrop(object? sender, DragEventArgs e)
        {
            // Items without a local path are dropped by OfType<string>. A null result from
            // TryGetFiles becomes an empty list, so no branch below fires.
            var files = e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>().ToList() ?? new List<string>();

            if (Terrain is not null)
            {
                // Only the first matching file is used. The return skips every other dropped file,
                // including images or GIS files in the same drop.
                string? nvl = files.FirstOrDefault(f => f.EndsWith(cpk.iqh.aRi(), StringComparison.OrdinalIgnoreCase));
                // The file is handed to SurfaceFromDemCommand before the command is run by name.
                if (nvl != null) { SurfaceFromDemCommand.UseFile(nvl); RunCommand(cpk.iqh.Bqt()); return; }
                var ortho = files.Where(f => f.EndsWith(cpk.iqh.Bqu(), StringComparison.OrdinalIgnoreCase)
                                          || f.EndsWith(cpk.iqh.Bqv(), StringComparison.OrdinalIgnoreCase)
                                          || f.EndsWith(cpk.iqh.Bqw(), StringComparison.OrdinalIgnoreCase)).ToList();
                if (ortho.Count > 0)
                {
                    // Images are inserted one at a time, each awaited in turn, with a log line
                    // naming each file. The second argument is always null here.
                    foreach (var f in ortho) { WriteLine(cpk.iqh.chz() + Path.GetFileName(f)); await InsertOrthophotoAsync(f, null); }
                    return;
                }
            }
            // Only the first GIS match is opened. This check also runs with no terrain loaded.
            string? gis = files.FirstOrDefault(f => f.EndsWith(cpk.iqh.Bey(), StringComparison.OrdinalIgnoreCase) || f.EndsWith(cpk.iqh.rLh(), StringComparison.OrdinalIgnoreCase) || f.EndsWith(cpk.iqh.Cmd(), StringComparison.OrdinalIgnoreCase) || f.EndsWith(cpk.iqh.rLi(), StringComparison.OrdinalIgnoreCase) || f.EndsWith(cpk.iqh.rDJ(), StringComparison.OrdinalIgnoreCase));
            if (gis != null) { await OpenFileAsync(gis); return; }
            if (Terrain is not null)
            {
                var txt = files.Where(f => f.EndsWith(cpk.iqh.aRw(), StringComparison.OrdinalIgnoreCase)
                                        || f.EndsWith(cpk.iqh.aRc(), StringComparison.OrdinalIgnoreCase)
                                        || f.EndsWith(cpk.iqh.aRp(), StringComparison.OrdinalIgnoreCase)).ToList();
                // All matching text files go into one overlay call. It is queued through the
                // processor and not awaited, so the handler returns at once.
                if (txt.Count > 0) _processor.RunInternal(cpk.iqh.Jd(), () => OverlayTerrainFromTextAsync(txt));
            }
        }

        /// <summary>
        /// Throws if the busy window was cancelled before any work starts, then locks it and
        /// reports progress. The work delegate itself runs synchronously.
        /// </summary>
        private async Task<T> RunBusyStepAsync<T>(BusyWindow busyWindow, WorkProgress progress, bool yieldToUi, Func<T> work)
        {
            busyWindow.Token.ThrowIfCancellationRequested();
            busyWindow.Lock();
            busyWindow.Report(progress);
            // The yield is skipped when busy display is inline or the window is not shown, since
            // nothing would need repainting.
            if (yieldToUi && !BusyInline && IsBusyWindowShown(busyWindow))
                await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background);
            return work();
        }

        private async Task ShowCadastroBrowserAsync()
        {
            // Declared as null first so the action lambdas can capture browser. They read it only
            // when invoked, after it has been assigned.
            CadastroBrowserWindow? browser = null;
            browser = new CadastroBrowserWindow(new CadastroBrowserActions
            {
                OpenReference = property => OpenCadastroReferenceAsync(property, browser),
                OpenProject = OpenPropertyProjectAsync,
                Boundary = property => OpenCadastroBoundaryAsync(property, browser),
                Technicians = () => ListCadastroTechniciansAsync(browser),
                Confirm = message => ConfirmCadastroAsync(message, browser)
            });
            var showDialog = CadastroBrowserDialog;
            // A host-supplied CadastroBrowserDialog replaces the modal ShowDialog, and in that
            // path focus is not moved to GaW.
            if (showDialog != null)
            {
                await showDialog(browser);
                return;
            }
            await browser.ShowDialog(this);
            GaW.Focus();
        }
    }
}
