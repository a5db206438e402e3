/*
 * Holds the main window's point scale command and its confirmation dialogs. PointScaleCommandAsync
 * checks that there is an open drawing with survey points and asks for a keyword. It then either
 * passes a typed scale to SetProjectScaleAsync or rearranges labels under a busy window, defining
 * the recommended scale only when none is stored. The other methods build message dialogs and
 * compare the clicked answer with the same UiText strings used to build the choices. Any answer
 * that matches no accept string therefore counts as decline or cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Net.Http;
using SkiaSharp;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Geo.Points;
using JalteTia.IO;
using JalteTia.IO.Project;
using JalteTia.Licensing;
using JalteTia.Rendering;
using System.Collections.Concurrent;
using System.Reflection.Emit;

namespace JalteTia.App;

public partial class MainWindow
{
    public async Task PointScaleCommandAsync(CommandContext context)
    {
        if (_document is not { } document ||
            _editor is not { } editorSession)
        {
            WriteLine(UiText.Shared.NoActiveDrawing());
            return;
        }

        if (!PointSurvey.Points(document).Any())
        {
            WriteLine(UiText.Shared.NoSurveyPoints());
            return;
        }

        // Math.Round uses banker's rounding by default, so a computed 2499.6 becomes 2500 and
        // 2500.5 also becomes 2500; this value is shown in both prompts and used as the default.
        var recommended = (int)Math.Round(PointSurvey.ProjectScale(document));
        var keyword = await editorSession.GetKeywordAsync(new KeywordPrompt
        {
            Message = UiText.Shared.ScalePromptStart() + recommended + UiText.Shared.ScalePromptEnd(),
            Keywords = ProjectScaleKeywords,
            Default = UiText.Shared.ScaleDefaultKeyword(),
        });
        if (keyword.IsCancel)
        {
            return;
        }

        // amount stays 0 when a positive scale is already stored, so ArrangeLabels defines no new
        // scale and no "defined" message is written.
        var amount = 0;
        // The set keyword skips label arrangement entirely; the typed value is bounded to 1
        // through 1,000,000, and a cancelled prompt leaves the scale unchanged.
        if (keyword.Keyword == UiText.Shared.ScaleSetKeyword())
        {
            var prompt = await editorSession.GetIntegerAsync(new IntegerPrompt
            {
                Message = UiText.Shared.ScaleValuePromptStart() + recommended + UiText.Shared.ScaleValuePromptEnd(),
                Default = recommended,
                Min = 1,
                Max = 1_000_000,
            });
            if (!prompt.IsOk)
            {
                return;
            }

            await SetProjectScaleAsync((int)prompt.Value);
            return;
        }
        else if (ProjectScale.Stored(document) <= 0)
        {
            amount = recommended;
        }

        // The busy window opens before the try block so that the finally block can close it even
        // when ArrangeLabels throws or the token cancels.
        var progressWindow = ShowBusy(UiText.Shared.ArrangeLabelsBusyTitle(), false);
        LabelArrangeResult result;
        try
        {
            result = await RunBusyAsync(progressWindow,
                new WorkProgress(UiText.Shared.ArrangeLabelsProgress(), 0, 0),
                CurrentCancellationToken(),
                () => ArrangeLabels(editorSession, amount));
        }
        finally
        {
            CloseBusy(progressWindow);
        }

        // The defined message is written only when this run set the scale, which is when amount
        // was taken from recommended.
        if (amount > 0)
        {
            WriteLine(ProjectScale.DefinedMessage(amount));
        }

        WriteLine(result.Summary);
        // Labels may have moved, so the views are redrawn and the point table, if open, is
        // reloaded.
        RefreshViews();
        _pointTable?.Reload();
    }

    private async Task<bool> ConfirmVertexRenameAsync(IReadOnlyList<VertexRename> renames, string code)
    {
        // When the CredentialRenamePrompt hook is set, it decides without any dialog, and code is
        // not used on that path.
        if (CredentialRenamePrompt is { } prompt)
        {
            return prompt(renames);
        }

        // At most 12 renames are previewed; with 20 renames the text shows 12 lines plus one line
        // holding the prefix and 8.
        var sample = string.Join(Environment.NewLine,
            renames.Take(12).Select(VertexRenumber.Preview));
        if (renames.Count > 12)
        {
            sample += Environment.NewLine + UiText.Shared.RenameMorePrefix() + (renames.Count - 12);
        }

        var answer = await ShowMessageAsync(this, new MessageRequest
        {
            Title = UiText.Shared.RenameTitle(),
            Heading = UiText.Shared.RenameHeadingStart() + code.Trim().ToUpperInvariant() + UiText.Shared.RenameHeadingEnd(),
            Text = renames.Count + UiText.Shared.RenameCountSuffix() + Environment.NewLine + sample,
            Icon = MessageIcon.Question,
            Choices = new[]
            {
                new MessageChoice(UiText.Shared.RenameAcceptChoice(), UiText.Shared.RenameAcceptDetail(), IsDefault: true),
                new MessageChoice(UiText.Shared.DeclineChoice(), UiText.Shared.RenameDeclineDetail(), IsCancel: true),
            },
        });

        // Declining, cancelling or closing the dialog yields a different answer string, so this
        // returns false.
        return answer == UiText.Shared.RenameAcceptChoice();
    }

    /// <summary>
    /// Returns true to accept, false when declined or when there are no extra stamps, and null on
    /// cancel or any other answer.
    /// </summary>
    private async Task<bool?> AskExtraStampsAsync(JalteTia.Core.Model.Document document)
    {
        var stamps = GeoSheet.ExtraStamps(document);
        if (stamps.Count == 0)
        {
            return false;
        }

        var answer = await ShowMessage(new MessageRequest
        {
            Title = UiText.Shared.StampsTitle(),
            Heading = UiText.Shared.StampsHeading(),
            Text = UiText.Shared.StampsTextStart() + string.Join(UiText.Shared.ListSeparator(), stamps.Select(stamp => stamp.Item3).Distinct()) + UiText.Shared.StampsTextEnd(),
            Icon = MessageIcon.Warning,
            Choices = new[]
            {
                new MessageChoice(UiText.Shared.StampsAcceptChoice(), UiText.Shared.StampsAcceptDetail(), IsDefault: true),
                new MessageChoice(UiText.Shared.DeclineChoice(), UiText.Shared.StampsDeclineDetail()),
                MessageChoice.Cancel,
            },
        });
        if (answer == UiText.Shared.StampsAcceptChoice()) return true;
        if (answer == UiText.Shared.DeclineChoice()) return false;
        return null;
    }

    private async Task<NotPreservedAnswer> CheckNotPreservedAsync(JalteTia.Core.Model.Document document,
        CadSaveFormat format)
    {
        // A null notice means nothing is lost in this format, so the save proceeds without a
        // prompt.
        var notice = NotPreservedNotice(document, format);
        if (notice is null)
        {
            return NotPreservedAnswer.SaveAnyway;
        }
        // With warnings turned off, the count of lost items is still logged before saving anyway.
        if (!_options.WarnNotPreserved)
        {
            WriteLine(CadFileWriter.NotPreserved(document).CountLostIn(format)
                + UiText.Shared.NotPreservedLoggedSuffix());
            return NotPreservedAnswer.SaveAnyway;
        }

        WriteLine(UiText.Shared.NotPreservedWarnStart() + CadFileWriter.NotPreserved(document).CountLostIn(format) + UiText.Shared.NotPreservedWarnEnd());
        var answer = await ConfirmNotPreserved(notice);
        if (answer == NotPreservedAnswer.Cancel)
        {
            // Only a cancel is reported here; the caller acts on SaveAsCopy and SaveAnyway.
            WriteLine(UiText.Shared.SaveCancelled());
        }
        return answer;
    }

    private async Task<bool> ConfirmBackupAsync(string message, string packagePath)
    {
        // Only the backup's file name, taken from DalrodorPackage.BackupPath, is shown, not its
        // full path.
        var answer = await ShowMessageAsync(new MessageRequest
        {
            Title = UiText.Shared.BackupTitle(),
            Heading = UiText.Shared.BackupHeading(),
            Text = message + UiText.Shared.BackupTextMiddle() + Path.GetFileName(DalrodorPackage.BackupPath(packagePath)) + UiText.Shared.BackupTextEnd(),
            Icon = MessageIcon.Warning,
            Choices = new[]
            {
                new MessageChoice(UiText.Shared.ContinueChoice(), UiText.Shared.BackupContinueDetail(), IsDefault: true),
                MessageChoice.Cancel,
            },
        });

        // Cancel or a closed dialog gives false, so the caller should not continue.
        return answer == UiText.Shared.ContinueChoice();
    }

    private async Task<NotPreservedAnswer> AskNotPreservedAsync(string notice)
    {
        var answer = await ShowMessageAsync(new MessageRequest
        {
            Title = UiText.Shared.NotPreservedTitle(),
            Heading = UiText.Shared.NotPreservedHeading(),
            Text = notice,
            Icon = MessageIcon.Warning,
            Choices = new[]
            {
                new MessageChoice(UiText.Shared.SaveCopyChoice(), UiText.Shared.SaveCopyDetail(), IsDefault: true),
                new MessageChoice(UiText.Shared.SaveAnywayChoice(), UiText.Shared.SaveAnywayDetail()),
                MessageChoice.Cancel,
            },
        });
        // Saving a copy is the default choice.
        if (answer == UiText.Shared.SaveCopyChoice())
        {
            return NotPreservedAnswer.SaveAsCopy;
        }

        // Any answer other than the two save choices, such as Cancel or a closed dialog, maps to
        // Cancel.
        return answer == UiText.Shared.SaveAnywayChoice()
            ? NotPreservedAnswer.SaveAnyway
            : NotPreservedAnswer.Cancel;
    }
}
