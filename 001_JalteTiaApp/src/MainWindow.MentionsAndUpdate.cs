/*
 * Supplies context for chat mentions, installs a pending update, restores a database from a chosen
 * file, runs work off the UI thread, and drains the display-list queue into the viewport.
 * RunProgressAsync and UpdateViewportAsync share the _progressOpens counter and GaW's hit-test
 * flag. Each increments the counter and disables hit testing before awaiting background work. Each
 * then restores the saved flag and clears the busy cursor only when the counter returns to zero,
 * so overlapping operations don't re-enable input early. Display-list work compares a captured
 * Document reference against the current one to discard results when the document changes
 * mid-await.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Rendering;
using JalteTia.Core.Work;

using System;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core.Geometry;

using text = JalteTia.App.AppStrings.Table;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    private async Task<MentionContext?> ResolveMentionContextAsync(ChatMention mention)
    {
        // With no document, or while the start page is visible, every mention kind gets the same
        // text-only context.
        if (Document is null || StartPage.IsVisible)
            return new MentionContext(text.CKi(), null);

        switch (mention.Kind)
        {
            case MentionKind.Layer:
                // When Mention returns null, the reply falls back to text built around the mention
                // name.
                return new MentionContext(Mention(await InvokeOpenAsync(text.cJM()), mention.Name)
                    ?? string.Concat(text.cJm(), mention.Name, text.cJN()), null);
            case MentionKind.Block:
                return new MentionContext(Mention(await InvokeOpenAsync(text.cJn()), mention.Name)
                    ?? string.Concat(text.cJO(), mention.Name, text.cJo()), null);
            case MentionKind.Drawing:
            {
                return new MentionContext(await InvokeOpenAsync(text.cJl()), null);
            }
            case MentionKind.View:
            {
                int w = (int)GaW.Viewport.Width, h = (int)GaW.Viewport.Height;
                // Scales the longer side down to at most 1280 and never up, e.g. 2560x1440 gives
                // scale 0.5 and 1280x720, while 800x600 stays 800x600. The inner Max(1, …) avoids
                // dividing by zero, and each side is floored at 64.
                double scale = Math.Min(1.0, 1280.0 / Math.Max(1, Math.Max(w, h)));
                byte[]? png = RenderActiveDocumentPng(Math.Max(64, (int)(w * scale)), Math.Max(64, (int)(h * scale)), default);
                return png is null
                    ? new MentionContext(text.cJp(), null)
                    : new MentionContext(text.cJP(), png);
            }
            case MentionKind.Selection:
                // An empty selection returns at once without calling InvokeOpenAsync.
                if (GaW.Selection.Count == 0)
                    return new MentionContext(text.cJk(), null);
                var selection = await InvokeOpenAsync(text.cJL());
                return new MentionContext(selection, null);
            default:
                // Unrecognised kinds yield null rather than a context.
                return null;
        }
    }

    private async Task InstallUpdateAsync()
    {
        var updater = _updateService;
        if (updater is null || !_pendingUpdate.HasValue)
            return;

        // Downloads only while Pronto is null. _downloadingUpdate stays set during the download so
        // that RefreshUpdateStatus reports it, and the finally clears it even if the download
        // throws.
        if (updater.Pronto is null)
        {
            bool ok;
            _downloadingUpdate = true;
            try
            {
                RefreshUpdateStatus();
                ok = await Task.Run(() => updater.BaixarAsync());
            }
            finally
            {
                _downloadingUpdate = false;
            }
            if (!ok)
            {
                RefreshUpdateStatus();
                // An empty Erro falls back to generic text.
                WriteLine(string.Concat(text.ccs(), updater.Erro.Length > 0 ? updater.Erro : text.cJQ()));
                return;
            }
        }

        if (AssistantWorking)
        {
            _waitingForAssistant = true;
            RefreshUpdateStatus();
            AppLog.Info(text.cJq());
            // Polls once per second until the assistant finishes, so an update never interrupts
            // it.
            while (AssistantWorking)
                await Task.Delay(1000);
            _waitingForAssistant = false;
            RefreshUpdateStatus();
        }

        if (!await ConfirmUpdateRestartAsync())
        {
            AppLog.Info(text.cJR());
            return;
        }

        // Both flags are set before Close so that the close handling sees them.
        _restartingForUpdate = true;
        _closeConfirmed = true;
        AppLog.Info(text.cJr());
        Close();
    }

    private async Task<string> PathAsync(Window owner)
    {
        // A cancelled picker leaves the database untouched and returns the current description.
        string? source = await SelectFileAsync(text.CFg(), owner);
        if (source is null)
            return CadastroService.Describe();

        // Proceeds only when the dialog returns the first choice's value; cancel or any other
        // result returns unchanged.
        if (await ShowDialogAsync(owner, new MessageRequest
            {
                Title = text.cJS(),
                Heading = text.cJs(),
                Text = string.Concat(Path.GetFileName(source), text.cJT()),
                Icon = MessageIcon.Question,
                Choices = [new MessageChoice(text.CFg(), text.cJt(), true), MessageChoice.Cancel],
            }) != text.CFg())
            return CadastroService.Describe();

        var database = CadastroService.Db;
        // A backup is taken only when a database exists, before Restore replaces it.
        if (database.Exists) database.BackupNow();
        database.Restore(source);
        return string.Concat(text.cJU(), CadastroService.Describe());
    }

    private async Task<T> RunProgressAsync<T>(Func<WorkItem, T> work, string title, bool cancellable)
    {
        using var item = LongWork.Begin(title, cancellable);
        // In inline mode the work runs synchronously on the caller, without touching the counter,
        // cursor or hit testing.
        if (BusyInline) return work(item);

        _progressOpens++;
        // The previous values are saved so the finally restores them rather than forcing them on.
        bool wasHit = ((InputElement)GaW).IsHitTestVisible, wasSkip = _skipToolCursor;
        ((InputElement)GaW).IsHitTestVisible = false;
        _skipToolCursor = true;
        try
        {
            return await Task.Run(() => work(item));
        }
        finally
        {
            _skipToolCursor = wasSkip;
            ((InputElement)GaW).IsHitTestVisible = wasHit;
            if (--_progressOpens == 0) SetBusyCursor(false);
        }
    }

    private async Task UpdateViewportAsync()
    {
        var document = Document;
        _progressOpens++;
        bool wasHit = ((InputElement)GaW).IsHitTestVisible;
        ((InputElement)GaW).IsHitTestVisible = false;
        using var item = LongWork.Begin(text.cJu(), false);
        bool deferred = false;
        try
        {
            GaW.HeavyUpdate = true;
            // Once deferred, the remaining requests are dequeued and dropped, since the full
            // rebuild below covers them.
            while (_displayListQueue.TryDequeue(out var request))
            {
                if (!ReferenceEquals(document, Document))
                {
                    _displayListQueue.Clear();
                    return;
                }
                if (deferred)
                    continue;
                // Model spaces of 20000 or more entities with no layout skip incremental building
                // in favour of a full rebuild.
                if (request.ModelSpaceEntities.Count >= 20000 && GaW.Layout is null)
                {
                    deferred = true;
                    continue;
                }

                try
                {
                    bool current = true;
                    DisplayList? list = await Task.Run(() => BuildDisplayList(document, request, ref current));
                    // The non-short-circuit & still yields the right result. A list that
                    // BuildDisplayList marked stale forces a rebuild, and a null list skips the
                    // request without completing it.
                    if (list is not null & current)
                    {
                        GaW.AfterDisplayListUpdated(list);
                        CompleteDisplayRequest(request);
                    }
                    else deferred = list is not null;
                }
                catch (Exception e)
                {
                    AppLog.Warn(string.Concat(text.cJV(), e.Message));
                    // A failed build falls back to the full rebuild instead of aborting the drain.
                    deferred = true;
                }
            }

            // Rebuilds again whenever new requests arrived during the rebuild or sync. The list is
            // installed only once the queue is empty and the document is unchanged.
            while (deferred && ReferenceEquals(document, Document) && document is not null)
            {
                _displayListQueue.Clear();
                var space = GaW.DisplayList?.Space;
                var list = await Task.Run(() => RebuildDisplayList(document, space));
                deferred = _displayListQueue.Count > 0;
                if (deferred || !ReferenceEquals(document, Document)) continue;
                await GaW.SyncAsync(list);
                deferred = _displayListQueue.Count > 0;
                if (!deferred && ReferenceEquals(document, Document))
                    GaW.SetDisplayList(list, true,
                        static displayList => FrozenState.RefreshChrome(displayList));
            }
        }
        finally
        {
            // Also runs on the early return, so the heavy-update state and input are always reset.
            _heavyDisplayPending = false;
            GaW.HeavyUpdate = false;
            GaW.InvalidateScene();
            GaW.InvalidateOverlay();
            ((InputElement)GaW).IsHitTestVisible = wasHit;
            if (--_progressOpens == 0) SetBusyCursor(false);
            // Post-sync work runs only if the document is still the one captured at the start.
            if (ReferenceEquals(document, Document)) AfterDisplayListSync();
        }
    }
}
