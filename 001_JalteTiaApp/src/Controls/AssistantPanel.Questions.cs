/*
 * Runs the assistant panel's asynchronous work: asking the user the agent's questions one at a
 * time, shutting down on disposal, running setup install and login, reopening a saved
 * conversation, and collecting attachments from a file picker or the clipboard. When the optional
 * delegates PickFiles, ClipboardFiles and ClipboardImage are set, they are used instead of the
 * platform storage provider and clipboard readers.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JalteTia.App.Chrome;
using JalteTia.App.Models;
using JalteTia.App.Services;
using JalteTia.Assistant;
using JalteTia.Assistant.GallebexCode;
using JalteTia.Assistant.Mcp;
using JalteTia.Editor;
using JalteTia.Editor.Layers;

namespace JalteTia.App.Controls;

public sealed partial class AssistantPanel : UserControl, IAsyncDisposable
{
    /// <summary>Asks the user the agent's question and returns the answer.
    /// Requests from parallel tool calls are serialised so two prompts never interleave.</summary>
    private async Task<UserAnswer> HandleQuestionAsync(UserQuestion question, CancellationToken ct)
    {
        // The wait sits outside the try, so a wait cancelled through ct throws before the gate is
        // taken and Release is never called for it.
        await _questionGate.WaitAsync(ct);
        try { return await ShowQuestionAsync(question, ct); }
        finally { _questionGate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Rejecting a pending approval first releases a run that is waiting on that decision,
        // before the run is stopped and the session is disposed.
        pendingApproval?.TrySetResult(ApprovalDecision.Reject);
        loginCancellation?.Cancel();
        StopActiveRun();
        // The field is copied to a local so the null check and the dispose act on the same
        // instance.
        var hs = session;
        if (hs is not null) await hs.DisposeAsync();
        loginCancellation?.Dispose();
        _byok?.Dispose();
        _questionGate.Dispose();
    }

    private async Task InstallWhenNeededAsync(InstallMethod method)
    {
        setupLog.Text = string.Empty;
        setupLog.IsVisible = true;
        await Setup.InstallAsync(method, AppendSetupOutput);
    }

    private async Task LoginAsync(bool loginOption)
    {
        // Any earlier token source is disposed before a new one replaces it, so each login gets
        // its own token that DisposeAsync can cancel.
        loginCancellation?.Dispose();
        loginCancellation = new CancellationTokenSource();
        try
        {
            await Setup.LoginAsync(loginOption, loginCancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled login is not passed on; the setup state is refreshed instead.
            await Setup.RefreshAsync();
        }
    }

    private async Task OpenConversationAsync(string conversationId)
    {
        // A busy panel ignores the request, and an unknown id returns before any state is touched.
        if (IsBusy)
            return;

        var loaded = History.Load(conversationId);
        if (loaded is null)
            return;

        var session = this.session;
        if (session is not null)
        {
            // A live session resumes the stored session id or starts a new conversation. Without a
            // session, the id is kept in _pendingSessionId.
            if (loaded.SessionId is { } id)
                await session.ResumeAsync(id);
            else
                await session.NewConversationAsync();
        }
        else
        {
            _pendingSessionId = loaded.SessionId;
        }

        ShowHistory(false);
        ShowTab(AssistantTab.Chat);
        ClearTimeline();
        BoundSectionKeys.Clear();
        ResetComposer();
        ConversationId = loaded.Id;
        conversation = loaded;
        SetConversationModel(loaded.Model, false);

        // Saving is turned off while the stored items and the resumed note are replayed, so
        // loading does not write the conversation back. The finally block turns it on again even
        // if rendering throws.
        suppressSave = true;
        try
        {
            RenderItems(loaded.Items);
            AppendNote(
                string.Concat(AssistantStrings.ResumedPrefix, loaded.Title, AssistantStrings.ResumedSuffix),
                false,
                AssistantStrings.ResumedKind);
        }
        finally
        {
            suppressSave = false;
        }

        // The usage text comes from the last Usage item, and the usage button is shown only when
        // there is one.
        _sessionUsage = loaded.Items.LastOrDefault(i => i.Kind == ChatItemKind.Usage)?.Text;
        _lastRunWasByok = false;
        if (UsageButton is not null)
            UsageButton.IsVisible = _sessionUsage != null;
        ApplyEngine(_engine);
        ScrollToEnd();
    }

    private async Task PickAttachmentsAsync()
    {
        IReadOnlyList<string> paths;
        if (PickFiles is { } pickFiles)
        {
            paths = await pickFiles();
        }
        else
        {
            var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (provider is null) return;

            var options = new FilePickerOpenOptions
            {
                Title = AssistantStrings.Label,
                AllowMultiple = true,
                FileTypeFilter =
                [
                    new FilePickerFileType(AssistantStrings.Supported)
                    {
                        // Each extension becomes a glob pattern, so ".pdf" would become "*.pdf".
                        Patterns = new List<string>(
                            AssistantAttachments.Extensions.Select(extension => $"*{extension}")).AsReadOnly(),
                    },
                ],
            };
            var files = await provider.OpenFilePickerAsync(options);
            paths = files.Select(file => file.Path.LocalPath).OfType<string>().ToList();
        }

        AttachFiles(paths);
    }

    private async Task<bool> TryPasteAttachmentsAsync()
    {
        IReadOnlyList<string> files = ClipboardFiles is { } clipboardFiles
            ? await clipboardFiles()
            : await ReadClipboardFilesAsync();
        // Supported files take priority. The clipboard image is read only when no supported file
        // is found.
        var supported = files.Where(AssistantAttachments.IsSupported).ToList();
        if (supported.Count > 0)
        {
            AttachFiles(supported);
            return true;
        }

        var image = ClipboardImage is { } clipboardImage
            ? await clipboardImage()
            : await ReadClipboardImageAsync();
        // A null or empty image counts as nothing to paste, and the method returns false.
        if (image is { Length: > 0 })
        {
            AttachImage(image);
            return true;
        }

        return false;
    }
}
