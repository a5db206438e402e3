/*
 * Shows an agent's plan proposal as an interactive card in the chat transcript and waits for the
 * user's decision. The card resolves a shared TaskCompletionSource, held in pendingPlan, to
 * approve, adjust or cancel; an adjustment is then also sent as a new prompt. Any newer proposal
 * or a cancelled token also ends the wait. BuildContextBlockAsync turns the mentions in a composer
 * text into a context block and saves any images those mentions return as conversation
 * attachments. UndoAndSendLastRequestAsync undoes the last request and sends its text again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JalteTia.App.Services;
using JalteTia.Assistant;
using JalteTia.Assistant.GallebexCode;
using JalteTia.Assistant.Mcp;

namespace JalteTia.App.Controls;

public sealed partial class AssistantPanel : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Suspends until one control resolves the decision. Shift+Enter in the refine box yields
    /// Adjust, and an alternative's button yields Approve with that id. The generic approve, change
    /// and cancel buttons call ApprovePlan, ShowPlanRefineBox and CancelPlan. If ct is cancelled,
    /// the task faults with OperationCanceledException.
    /// </summary>
    internal async Task<PlanDecision> ShowPlanSeamAsync(
        PlanProposal proposal, CancellationToken ct)
    {
        // Ein veralteter Entscheid muss zu einer Abbruch-Nachricht werden, nicht
        // still verhungern.
        pendingPlan?.TrySetResult(new PlanDecision(PlanChoice.Cancel, null, null));
        // RunContinuationsAsynchronously keeps the code after the await from running inline on the
        // thread that calls TrySetResult, such as a button's click handler.
        var decision = new TaskCompletionSource<PlanDecision>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // pendingPlan and currentPlan are shared with other members, so the finally block clears
        // them only while pendingPlan still refers to this call's decision.
        pendingPlan = decision;
        currentPlan = proposal;

        // Die Karte ist ein echtes Element im Transcript-Stack.
        if (!chatView.IsVisible) ShowView(chatView);
        var planGrid = new Grid
        {
            Name = StPlanSeam.CxT(),
            ColumnDefinitions = new ColumnDefinitions(StPlanSeam.rC()),
            Margin = new Thickness(0, 4, 0, 0),
        };
        // Adds one grid row per step, with the 1-based number in column 0 and the action plus an
        // optional detail line in column 1. Step index 0, for example, is labelled "1" followed by
        // StPlanSeam.eR().
        for (var s = 0; s < proposal.Steps.Count; s++)
        {
            var step = proposal.Steps[s];
            planGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var slabel = new TextBlock
            {
                Text = $"{s + 1}{StPlanSeam.eR()}",
                Classes = { StPlanSeam.pO() },
                Margin = new Thickness(0, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Top,
            };
            var sbody = new StackPanel { Margin = new Thickness(0, 2) };
            sbody.Children.Add(new SelectableTextBlock
            {
                Text = step.Action,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeight.SemiBold,
            });
            // Joins only the non-empty values among Quantity and Parameters. With both empty the
            // detail line is left out, and with one present it stands alone with no separator.
            var sextra = string.Join(StPlanSeam.ah(), new[] { step.Quantity, step.Parameters }
                .Where(p => !string.IsNullOrEmpty(p)));
            if (sextra.Length > 0)
                sbody.Children.Add(new SelectableTextBlock
                {
                    Text = sextra,
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { StPlanSeam.Pc(), StPlanSeam.pO() },
                });
            Grid.SetRow(slabel, s);
            Grid.SetRow(sbody, s);
            Grid.SetColumn(sbody, 1);
            planGrid.Children.Add(slabel);
            planGrid.Children.Add(sbody);
        }

        var refineBox = new TextBox
        {
            Name = StPlanSeam.Cxt(),
            Watermark = StPlanSeam.CxU(),
            Classes = { StPlanSeam.qE() },
            IsVisible = false,                 // erscheint erst bei Korrektur
            AcceptsReturn = false,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // Only Shift+Enter submits, and plain Enter is not handled here. A blank or
        // whitespace-only note is ignored, so the card stays open. Because TrySetResult is used, a
        // later submission after the decision is a no-op.
        refineBox.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter && e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Shift))
            {
                e.Handled = true;
                var note = refineBox.Text?.Trim();
                if (!string.IsNullOrEmpty(note))
                    decision.TrySetResult(new PlanDecision(PlanChoice.Adjust, null, note));
            }
        };
        var buttons = new WrapPanel
        {
            Name = StPlanSeam.Cxu(),
            Margin = new Thickness(0, 6, 0, 0),
        };
        // When alternatives exist, each one gets its own approve button, and the generic approve
        // button is not added to the button row.
        StackPanel? alternativesPanel = null;
        if (proposal.Alternatives.Count > 0)
        {
            alternativesPanel = new StackPanel { Name = StPlanSeam.CxV(), Spacing = 6, Margin = new Thickness(0, 6, 0, 0) };
            foreach (var alt in proposal.Alternatives)
            {
                var altId = alt.Id;
                // The alternative whose Id equals proposal.Recommended gets the extra title suffix
                // and the highlighted button flag.
                var isRecommended = altId == proposal.Recommended;
                var bodyPanel = new StackPanel { Spacing = 2 };
                bodyPanel.Children.Add(new SelectableTextBlock
                {
                    Text = altId + StPlanSeam.ah() + alt.Title
                         + (isRecommended ? StPlanSeam.Cxv() : string.Empty),
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                });
                // A thumbnail is shown only when LoadBitmap returns a bitmap; otherwise no image
                // is added for that alternative.
                if (alt.Thumbnail is { } png && LoadBitmap(png) is { } bmp)
                    bodyPanel.Children.Add(new Image
                    {
                        Name = StPlanSeam.CxW() + altId,
                        Source = bmp,
                        MaxHeight = 180,
                        Stretch = Stretch.Uniform,
                        HorizontalAlignment = HorizontalAlignment.Left,
                    });
                if (alt.Summary is { } sum)
                    bodyPanel.Children.Add(new SelectableTextBlock
                    {
                        Text = sum,
                        TextWrapping = TextWrapping.Wrap,
                        Classes = { StPlanSeam.Pc(), StPlanSeam.pO() },
                    });
                // The alternative id is appended to the button's name and label, so each
                // alternative's button is distinct.
                var pick = CreateActionButton(StPlanSeam.Cxw() + altId, StPlanSeam.CxX() + altId,
                    isRecommended, () => decision.TrySetResult(
                        new PlanDecision(PlanChoice.Approve, altId, null)));
                bodyPanel.Children.Add(pick);
                var wrapper = new Border { Classes = { StPlanSeam.aEw() }, Child = bodyPanel };
                alternativesPanel.Children.Add(wrapper);
            }
        }

        var approveExtra = CreateActionButton(StPlanSeam.Cxx(), StPlanSeam.CxY(), true,
            ApprovePlan);
        var changeBtn = CreateActionButton(StPlanSeam.Cxy(), StPlanSeam.tS(), false,
            () => ShowPlanRefineBox(refineBox, buttons));
        var cancelBtn = CreateActionButton(StPlanSeam.CxZ(), StPlanSeam.qM(), false,
            CancelPlan);
        // The generic approve button is only added when there are no alternatives, so approval
        // then always goes through one specific alternative.
        if (alternativesPanel is null) buttons.Children.Add(approveExtra);
        buttons.Children.Add(changeBtn);
        buttons.Children.Add(cancelBtn);

        // Notiz ist das Prosa-Urteil über den Plan — unter der Tabelle, über dem
        // Korrektur-Feld.
        var body = new StackPanel { Spacing = 2 };
        body.Children.Add(new TextBlock
        {
            Text = StPlanSeam.Cxz(),
            Classes = { StPlanSeam.Pc(), StPlanSeam.pO() },
        });
        body.Children.Add(new SelectableTextBlock
        {
            Name = StPlanSeam.CYA(),
            Text = proposal.Title,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        body.Children.Add(planGrid);
        if (alternativesPanel is not null)
            body.Children.Add(alternativesPanel);
        if (proposal.Notes is { } notes)
            body.Children.Add(new SelectableTextBlock
            {
                Name = StPlanSeam.CYa(),
                Text = notes,
                TextWrapping = TextWrapping.Wrap,
                Classes = { StPlanSeam.Pc(), StPlanSeam.pO() },
                Margin = new Thickness(0, 4, 0, 0),
            });
        body.Children.Add(new TextBlock
        {
            Text = StPlanSeam.CYB(),
            Classes = { StPlanSeam.Pc(), StPlanSeam.Qq() },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        });
        body.Children.Add(refineBox);
        body.Children.Add(buttons);

        var panel = new Border
        {
            Name = StPlanSeam.CYb(),
            Classes = { StPlanSeam.aCQ(), StPlanSeam.CYC() },
            Child = body,
        };
        RemovePlanCard();
        SyncEmpty();
        AppendMessage(panel);
        SetStatus(StPlanSeam.CYc());

        // Disposing the registration on exit stops a late cancellation from reaching this
        // decision. TrySetCanceled does nothing if a result is already set.
        using var registration = ct.Register(() => decision.TrySetCanceled(ct));
        try
        {
            var plan = await decision.Task;
            // Builds the transcript record for the decision. Approve with an alternative includes
            // its id, plain Approve has its own text, and Adjust appends the note. Any other
            // choice, including the Cancel set when a newer proposal replaces this one, gets a
            // single fixed text.
            var record = plan.Choice switch
            {
                PlanChoice.Approve => plan.Alternative is { } picked
                    ? StPlanSeam.CYD() + picked + StPlanSeam.CYd()
                    : StPlanSeam.CYE(),
                PlanChoice.Adjust => StPlanSeam.CYe() + plan.Adjustment,
                _ => StPlanSeam.CYF(),
            };
            FinishPlan(record);
            // 'Anpassung'-Feed: die Plan-Note IST eine Agent-Anfrage.
            if (plan.Choice == PlanChoice.Adjust)
                _ = SendPromptAsync(plan.Adjustment ?? string.Empty,
                    Array.Empty<AssistantAttachment>(), false);
            return plan;
        }
        catch (OperationCanceledException)
        {
            // Records the cancellation in the transcript, then rethrows so the caller still sees
            // the cancellation.
            FinishPlan(StPlanSeam.aBw());
            throw;
        }
        finally
        {
            // Bleibt der Plan offen (Engine gestorben, Send abgebrochen), leert ein
            // finally die Leitung für die nächste Anfrage.
            if (ReferenceEquals(pendingPlan, decision))
            {
                pendingPlan = null;
                currentPlan = null;
            }
            // Reapplies the busy state if IsBusy is still set once the card has been finished.
            if (IsBusy) SetBusy(true);
        }
    }

    /// <summary>
    /// Returns the context block built from the resolved mentions, together with the attachments
    /// saved along the way. Mentions are deduplicated by (Kind, Name) and keep their order.
    /// </summary>
    private async Task<(string, List<AssistantAttachment>)> BuildContextBlockAsync(
        string text)
    {
        var mentions = ChatComposer.Parse(text);
        var results = new List<(ChatMention, MentionContext?)>();
        var bools = new List<AssistantAttachment>();
        foreach (var mention in mentions.DistinctBy(m => (m.Kind, m.Name) ))
            {
                MentionContext? ctx;
                // An attachment mention takes the first image with a matching name, searching
                // FeedImages before VisionImages. If no image matches, the mention's context is
                // null.
                if (mention.Kind == MentionKind.Attachment)
                {
                    // Die Pille meldet, was der Agent sehen kann — im Projekt gespart
                    // UND aus diesem Gespräch.
                    var saved = FeedImages.Concat(VisionImages)
                        .FirstOrDefault(i => i.Name == mention.Name);
                    ctx = saved is null ? null
                        : new MentionContext(
                            StPlanSeam.CYf() +
                                AssistantAttachments.PromptSuffix([saved])
                                    .Replace(StPlanSeam.Cg(), StPlanSeam.BM(),
                                            StringComparison.Ordinal),
                            null);
                }
                else if (mention.Name is null
                    && ChatComposer.Info(mention.Kind).HasName)
                    ctx = new MentionContext(StPlanSeam.CYG(), null);
                else
                    try
                    {
                        // With no ResolveMention delegate, the context is null. The three listed
                        // exception types are turned into an error text that carries the message,
                        // and any other exception propagates.
                        ctx = ResolveMention is not null
                            ? await ResolveMention(mention) : null;
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or IOException
                        or ArgumentException)
                    { ctx = new MentionContext(StPlanSeam.CYg() + ex.Message, null); }

                // Liefert die Erwähnung ein Bild, wird es als Anhang des Gesprächs
                // gespeichert und im Kontext vermerkt.
                var feedBytes = ctx?.Png;
                // This step is skipped for a null context or an empty Png. Otherwise the image is
                // saved to the conversation and a note is appended to the context text; if saving
                // fails, the error message is appended instead.
                if (feedBytes is { Length: > 0 })
                    try
                    {
                        bools.Add(Attachments.AddImage(ConversationId, feedBytes,
                            DateTime.Now));
                        ctx = ctx with { Text = ctx.Text + StPlanSeam.CYH() };
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or IOException
                        or UnauthorizedAccessException)
                    {
                        ctx = ctx with { Text = ctx.Text + StPlanSeam.CYh() + ex.Message + StPlanSeam.lH() };
                    }
                results.Add((mention, ctx));
            }
        // ChatComposer.ContextBlock receives the results in the same order as the deduplicated
        // mentions.
        return (ChatComposer.ContextBlock(results), bools);
    }

    /// <summary>
    /// Hebt über <see cref="UndoLastRequest"/> den letzten Auftrag auf und
    /// schickt dessen Text erneut.
    /// </summary>
    private async Task UndoAndSendLastRequestAsync()
    {
        // Does nothing while busy or when no undone prompt is stored.
        if (IsBusy) return;
        var text = _lastUndonePrompt;
        if (text is null) return;
        // UndoLastRequest is optional. When it returns a non-null text, that text is shown as a
        // note before the prompt is sent again.
        var undone = UndoLastRequest?.Invoke();
        if (undone is not null)
            AppendNote(undone, false, null);
        await SendAsync(text);
    }
}
