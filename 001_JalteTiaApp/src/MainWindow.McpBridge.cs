/*
 * Wraps the platform's file and folder pickers so callers get local filesystem paths, and services
 * MCP requests that ask the user to pick points in the viewport. Each picker opens an Avalonia
 * StorageProvider dialog and returns the first local path (or every local path, for multi-select),
 * or null or an empty list when nothing local is chosen. The MCP pick path refuses to start unless
 * a viewport is shown and no command is active. Otherwise it runs the pick through the command
 * processor and completes one shared TaskCompletionSource from whichever comes first: the
 * viewport's result, the user's cancel, or the caller's cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using JalteTia.App.Commands;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Commands;
using JalteTia.IO;
using JalteTia.IO.Dxf;
using JalteTia.Rendering;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Shows one filter built from the label and extensions, plus an all-files choice. For example,
    /// label "Drawings" with extensions "*.a" and "*.b" shows "Drawings (*.a, *.b)" with those two
    /// patterns.
    /// </summary>
    private async Task<string?> PickFileAsync(string title, string filter, IReadOnlyList<string> extensions)
    {
        // When FileDialogOverride is set, it replaces the dialog entirely, and its answer is
        // returned without the focus call below.
        if (FileDialogOverride is not null)
        {
            return await FileDialogOverride(title, filter, extensions);
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType($"{filter} ({string.Join(", ", extensions)})")
                {
                    Patterns = extensions.ToArray()
                },
                FilePickerFileTypes.All
            }
        });

        GaW.Focus();
        // OfType drops files whose TryGetLocalPath is null, so a pick with no local path yields
        // null, the same as a cancelled dialog.
        return files.Select(static file => file.TryGetLocalPath()).OfType<string>().FirstOrDefault();
    }

    private async Task<UserPickResult> ExecuteMcpBridgeUserPickAsync(
        UserPickRequest request,
        CancellationToken cancellationToken)
    {
        // Unavailable or busy states return an unsuccessful result with a message instead of
        // throwing.
        if (StartPage.IsVisible || _viewportPanel is not { } viewport)
            return new UserPickResult(false, Array.Empty<Vector3d>(), Array.Empty<Entity>(),
                "Application not available.");

        if (_processor.IsCommandActive)
        {
            return new UserPickResult(false, Array.Empty<Vector3d>(), Array.Empty<Entity>(),
                "Another command is running. Cancel it first.");
        }

        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline inside the
        // viewport callback or the cancellation registration.
        var tcs = new TaskCompletionSource<UserPickResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The message is trimmed and loses trailing colons, so "Pick corner:" becomes "[MCP] Pick
        // corner" followed by the suffix.
        var title = "[MCP] " + request.Message.Trim().TrimEnd(':') + cpk.iqh.BCw();
        _processor.RunInternal(
            cpk.iqh.ByB(),
            async () =>
            {
                // The success callback clears the wait status and exports a capture before
                // completing with the picked points and entities. If any of those steps throws,
                // the task is faulted instead.
                var pickTask = viewport.PickPointsAsync(
                    request.PlanarZ,
                    request.Count,
                    result =>
                    {
                        try
                        {
                            McpBridgePresenceUi.ClearInteractiveWaitStatusOnDispatcher(this);
                            var c = ColorPalette.Accent;
                            ViewportDevAbCapture.TryExport(viewport, GaW, "pick_point",
                                request.Message, c);
                            tcs.TrySetResult(new UserPickResult(true, result.Points, result.Entities));
                        }
                        catch (Exception ex)
                        {
                            tcs.TrySetException(ex);
                        }
                    },
                    () => tcs.TrySetResult(new UserPickResult(
                        false,
                        Array.Empty<Vector3d>(),
                        Array.Empty<Entity>(),
                        "User cancelled.")));

                // The null-conditional means no wait scope is opened when there is no activity
                // tracker; otherwise the scope closes when this lambda finishes.
                using var mcpWait = _mcpActivity?.BeginWaitingOnUser();

                // A five-minute token source is handed to InstrumentPickAsync along with the pick
                // task and title, and it is disposed with the lambda.
                using var pickCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                using var instrumented = InstrumentPickAsync(pickTask, title, message: null, pickCts);

                // Both branches start the interactive wait status. Only when at most one command
                // is live is a blocking presence scope also held until the pick finishes.
                if (_processor.LiveActiveCount <= 1)
                {
                    McpBridgePresenceUi.BeginInteractiveWaitOnDispatcher(this, request.Message);
                    using var presence = McpBridgePresenceUi.BeginBlockingMcpWaitPresenceOnDispatcher();
                    await instrumented.ConfigureAwait(true);
                }
                else
                {
                    McpBridgePresenceUi.BeginInteractiveWaitOnDispatcher(this, request.Message);
                    await instrumented.ConfigureAwait(true);
                }
            });

        ViewportHost.Focus();

        // TrySetResult here and in the viewport callbacks means the first completion wins and
        // later ones are ignored. The registration is removed once the await below returns.
        using var ctReg = cancellationToken.Register(() =>
        {
            tcs.TrySetResult(new UserPickResult(
                false,
                Array.Empty<Vector3d>(),
                Array.Empty<Entity>(),
                "User pick cancelled."));
        });

        return await tcs.Task;
    }

    /// <summary>
    /// A null patterns value opens a folder picker instead of a file picker. Otherwise the title
    /// doubles as the filter label.
    /// </summary>
    private async Task<string?> PickPathAsync(string title, string? patterns)
    {
        if (patterns is null)
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = title,
                AllowMultiple = false
            });
            return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(title)
                {
                    // StringSplitOptions.None keeps empty entries, so "*.a;*.b" yields two
                    // patterns and "*.a;" yields "*.a" and an empty pattern.
                    Patterns = patterns.Split(';', StringSplitOptions.None)
                }
            }
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    private async Task<string?> PickSaveDrawingFileAsync(string? suggestedFileName)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = cpk.iqh.BmN(),
            SuggestedFileName = suggestedFileName,
            DefaultExtension = cpk.iqh.li(),
            FileTypeChoices = new[]
            {
                new FilePickerFileType(cpk.iqh.cio())
                {
                    Patterns = new[] { cpk.iqh.cHW(), cpk.iqh.ciP() }
                }
            }
        });
        // Returns null both when the dialog is dismissed and when the chosen file has no local
        // path.
        return file?.TryGetLocalPath();
    }

    private async Task<IReadOnlyList<string>> PickOpenDrawingFilesAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = cpk.iqh.cip(),
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(cpk.iqh.ciQ())
                {
                    Patterns = new[] { cpk.iqh.cHW(), cpk.iqh.ciP(), cpk.iqh.ciq(), cpk.iqh.ciR() }
                }
            }
        });
        // Several files may be chosen. Any without a local path are dropped, and a dismissed
        // dialog gives an empty list.
        return files.Select(static file => file.TryGetLocalPath()).OfType<string>().ToList();
    }

    /// <summary>
    /// Uses the same filter label and pattern as PickOpenExportFileAsync, so saved exports match
    /// what the open dialog offers.
    /// </summary>
    private async Task<string?> PickSaveExportFileAsync(string? suggestedFileName)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = cpk.iqh.cir(),
            SuggestedFileName = suggestedFileName,
            DefaultExtension = cpk.iqh.gs(),
            FileTypeChoices = new[]
            {
                new FilePickerFileType(cpk.iqh.ciS())
                {
                    Patterns = new[] { cpk.iqh.gT() }
                }
            }
        });
        return file?.TryGetLocalPath();
    }

    private async Task<string?> PickOpenExportFileAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = cpk.iqh.cis(),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(cpk.iqh.ciS())
                {
                    Patterns = new[] { cpk.iqh.gT() }
                }
            }
        });
        // Only the first selection is used, and null is returned when the dialog is dismissed.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }
}
