/*
 * Shows tool-approval requests in the assistant panel one at a time and turns the user's answer,
 * or a cancellation, into an ApprovalDecision. The pendingApproval field holds the open request's
 * completion source while it waits, and is cleared once the request ends.
 */
using Avalonia.Controls;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Model.Editing;

namespace JalteTia.App.Controls;

/// <summary>The assistant side panel: settings, chat and an in‑app terminal.</summary>
public sealed partial class AssistantPanel : UserControl, IAsyncDisposable
{
    private async Task EnsureLoadedAsync()
    {
        // The flag is set before the await, so a second call made during the refresh returns at
        // once.
        if (_loaded) return;
        _loaded = true;
        await RefreshAsync();
    }

    /// <summary>Shows one approval request at a time and waits for the user's
    /// decision; cancelling the request counts as a refusal.</summary>
    public async Task<ApprovalDecision> RequestApprovalAsync(ApprovalRequest request, CancellationToken cancellationToken)
    {
        // Queued requests wait here; the finally block releases the gate for the next one.
        await _approvalGate.WaitAsync(cancellationToken);
        try
        {
            // Continuations run asynchronously, so whoever sets the result does not run the rest
            // of this method inline.
            var pending = new TaskCompletionSource<ApprovalDecision>(TaskCreationOptions.RunContinuationsAsynchronously);
            pendingApproval = pending;
            ShowApproval(request);
            // An empty preview is treated the same as no preview.
            TrialChanges? preview = request.Preview is { IsEmpty: false } changes ? changes : null;
            approvalPreviewText.Text = preview is null ? string.Empty : Summarize(preview);
            approvalPreviewText.IsVisible = preview is not null;
            zoomGhostButton.IsVisible = preview is not null && ZoomToGhost is not null;
            using IDisposable? ghost = preview is null ? null : ShowGhost?.Invoke(preview);
            if (ghost is not null && AutoZoomPreview) ZoomToGhost?.Invoke();
            ShowApprovalThumbnails(request.Thumbnails);
            cautionText.Text = string.Concat(cpk.iqh.zO(), request.Caution);
            cautionText.IsVisible = request.Caution is not null;
            questionBorder.Classes.Set(cpk.iqh.aDb(), request.Caution is not null);
            if (approvalHint is not null) approvalHint.IsVisible = request.Caution is null;
            RefreshApprovalActions();
            questionBorder.IsVisible = true;
            // The chat view is shown if no view is visible or the settings view is open.
            if (!chatView.IsVisible && !settingsView.IsVisible) ShowView(chatView);
            if (settingsView.IsVisible) ShowView(chatView);
            using CancellationTokenRegistration registration =
                cancellationToken.Register(() => pending.TrySetResult(ApprovalDecision.Reject));
            return await pending.Task;
        }
        finally
        {
            pendingApproval = null;
            questionBorder.IsVisible = false;
            _approvalGate.Release();
        }
    }
}
