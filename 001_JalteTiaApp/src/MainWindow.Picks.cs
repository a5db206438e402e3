/*
 * Each method runs an interactive editor prompt on the Avalonia UI thread through the dispatcher
 * and exposes its answer as a task built from a TaskCompletionSource, so callers on any thread can
 * await a plain value. The point and object picks turn a non-OK prompt result into null, and in
 * all four methods any exception also settles the task with null instead of faulting it.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.Assistant;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Rendering;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    private Task<Vector3d?> PickPointAsync(EditorSession session, string message)
    {
        // The returned task comes from this completion source, not from InvokeAsync, so it settles
        // only when the prompt inside the dispatched lambda finishes.
        TaskCompletionSource<Vector3d?> completion = new();
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            PointPrompt pointPrompt = new()
            {
                Message = message,
            };
            try
            {
                PromptResult result = await session.GetPointAsync(pointPrompt);
                // A cancelled or rejected prompt yields null rather than a default point.
                completion.TrySetResult(result.IsOk ? result.Point : null);
            }
            catch (Exception)
            {
                // An exception inside the dispatched lambda is lost with its task, so the prompt
                // that failed settles the completion with null too; the caller never waits forever.
                completion.TrySetResult(null);
            }
        });
        // Callers get a task that may still be pending after this method returns.
        return completion.Task;
    }

    private Task<PromptResult?> PickObjectAsync(EditorSession session, string message,
        PickFilter pick, bool groupPicks)
    {
        TaskCompletionSource<PromptResult?> completion = new();
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            PointPrompt pointPrompt = new()
            {
                Message = message,
                Pick = pick,
                ObjectCursor = true,
            };
            try
            {
                // groupPicks is passed straight through to ObjectPicker.
                PromptResult result = await ObjectPicker.PickAsync(session, pointPrompt, groupPicks);
                // The whole PromptResult is returned, not only its point.
                completion.TrySetResult(result.IsOk ? result : null);
            }
            catch (Exception)
            {
                completion.TrySetResult(null);
            }
        });
        return completion.Task;
    }

    private Task<string?> PickEntityHandleAsync(EditorSession session, string message)
    {
        TaskCompletionSource<string?> completion = new();
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            try
            {
                // The filter rejects paper viewports and entities whose layer
                // Document.Layers.CanEdit refuses, even though locked layers are allowed by the
                // options; Document is assumed non-null here.
                SelectionOutcome outcome = await ObjectSelector.SelectAsync(session, new SelectionOptions
                {
                    Prompt = message,
                    NextPrompt = message,
                    UsePickFirst = false,
                    AllowLockedLayers = true,
                    Pick = PickFilters.Objects(
                        message,
                        entity => entity is not PaperViewport && Document!.Layers.CanEdit(entity.Layer),
                        null,
                        null),
                });
                // Only the first selected entity counts: with three selected, the first one's
                // handle is returned. Invariant culture keeps the handle text the same in every
                // locale.
                completion.TrySetResult(outcome.Entities is { Count: > 0 } entities
                    ? entities[0].Handle.ToString(CultureInfo.InvariantCulture)
                    : null);
            }
            catch (Exception)
            {
                completion.TrySetResult(null);
            }
        });
        return completion.Task;
    }

    private Task<List<Vector3d>?> PickPolylinePointsAsync(EditorSession session, string message)
    {
        TaskCompletionSource<List<Vector3d>?> completion = new();
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            try
            {
                // The last flag is true only when the message contains the localized "vertex"
                // text, matched ordinally, so the prompt wording selects the mode.
                List<Vector3d> points = await ObjectSelector.GetPolylinePointsAsync(session, message, message,
                    message.Contains(LocalizationManager.Text("vertex"), StringComparison.Ordinal));
                // The list is passed on as returned; an empty list stays empty rather than
                // becoming null.
                completion.TrySetResult(points);
            }
            catch (Exception)
            {
                completion.TrySetResult(null);
            }
        });
        return completion.Task;
    }
}
