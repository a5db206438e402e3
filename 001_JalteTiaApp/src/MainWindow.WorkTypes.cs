using Avalonia.Controls;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Core.Work;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    public sealed partial record WorkRecord
    {
    }

    /// <summary>An in-flight unit of work plus its detection data: whether the dialog was shown,
    /// and the worst gap on the responsiveness stopwatch.</summary>
    private sealed class ActiveWork
    {
        public ActiveWork(WorkItem item) => Item = item;
        public WorkItem Item { get; }
        public bool Shown { get; set; }
        public double MaxGapMs { get; set; }
    }

    /// <summary>The editor's project operations, handed to the MCP bridge so the live instance's
    /// save / export / package are the very paths the UI uses.</summary>
    private sealed class ProjectPackager : JalteTia.Assistant.Mcp.IProjectPackager
    {
        public bool IsPackage(string path)
            => JalteTia.IO.CadSaveFormat.IsProjectPath(path);
        public void ExtractDrawing(string packagePath, string destination)
            => JalteTia.IO.Project.DalrodorPackage.ExtractDrawing(packagePath, destination);
        public void WritePackage(string drawingPath, string destination)
            => JalteTia.IO.Project.DalrodorPackage.WriteCopy(drawingPath, destination);
    }

    /// <summary>Sets up the attached project.</summary>
    private sealed class ProjectSetupCommand : JalteTia.App.Commands.CadCommand
    {
        private readonly Func<Task> _run;
        public ProjectSetupCommand(Func<Task> run) => _run = run;
        public override string Name => CommandNames.ProjectSetup;
        public override string LocalName => CommandNames.ProjectSetupEnglish;
        public override IReadOnlyList<string> Aliases => [CommandNames.ProjectSetupEnglish];
        public override string Description => Lit.ProjectSetupDescription;
        public override Task ExecuteAsync(JalteTia.App.Commands.CommandContext context) => _run();
    }

    private sealed record CleanScreenState(bool Menu, bool Ribbon, bool ToolSets,
        Docking.InterfaceLayout Layout);


    /// <summary>One entry of the quick-access bar: the command it runs and how it reads.</summary>
    private sealed record QuickAccessItem(string Key, string Icon, string Command,
        string Label, string Tip);

    /// <summary>Adapts a callback to <see cref="System.IObserver{T}"/>: each item is handed to
    /// the callback; completion and errors are ignored.</summary>
    private sealed class ActionObserver<T> : System.IObserver<T>
    {
        private readonly Action<T> _handler;
        public ActionObserver(Action<T> handler) => _handler = handler;
        /// <summary>
        /// Completion and errors are dropped on purpose; only OnNext reaches the handler.
        /// </summary>
        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void OnNext(T value) => _handler(value);
    }

    private async void OpenNavigationCompassSettings()
    {
        await ShowNavigationCompassSettingsAsync();
    }

    private async void CloseDivision()
    {
        try
        {
            // DivisionCloseAnswer, when set, replaces the message box, so the close flow can be
            // driven without showing a dialog.
            var answer = DivisionCloseAnswer is { } answerOverride
                ? await answerOverride()
                : await ShowMessage(
                    new MessageRequest
                    {
                        Title = Lit.UnlabDrawingTitle,
                        Heading = Lit.UnlabDrawingHeading,
                        Text = Lit.UnlabDrawingText,
                        Icon = MessageIcon.Question,
                        Choices =
                        [
                            new("label", Lit.UnlabLabel, IsDefault: true),
                            new("style-only", Lit.UnlabStyleOnly),
                            MessageChoice.Cancel,
                        ],
                    });

            // Choosing "label" runs Bd() first; if that returns false the division stays open,
            // just as on cancel.
            if (answer == "label" && !ApplyDivision()) return;

            // Any other answer, including cancel or a closed message box, leaves the division
            // visible.
            if (answer is "label" or "style-only")
            {
                CancelDivision(false);
                Docking.SetVisible(cpk.iqh.aT(), false);
            }
        }
        finally
        {
            // fWx is cleared on every exit path, including an early return or an exception from
            // the prompt.
            fWx = false;
        }
    }

    private async void RefreshCanvas()
    {
        await RebuildDisplayListAsync();
        await UpdateViewportAsync();
    }

    public async Task<ImageAdjustment> AdjustImageAsync(string image, ImageAdjustment current)
    {
        var document = _document;
        // Without an open document the image path is not resolved and the dialog receives null.
        var path = document is not null ? GaW.Images.Resolve(image, document.FilePath) : null;
        var dialog = new ImageAdjustWindow(current, path);
        var result = await dialog.ShowDialog<ImageAdjustment>(this);
        // Focus goes back to GBO after the modal closes, so input reaches it again.
        GBO.Focus();
        return result;
    }

    private async void CheckAutoSave()
    {
        // Auto-save runs only once the due time has passed, _saveInProgress is false and no command is active,
        // so it never starts in the middle of a command.
        if (_nextAutoSaveUtc is { } due && DateTime.UtcNow >= due && !_saveInProgress && !_processor.IsCommandActive)
            await BackgroundWork.GuardAsync("auto-save", AutoSaveAsync);
    }

    public async Task<FormValues> ShowFormAsync(FormRequest request)
    {
        var form = new FormWindow(request);
        OpenForm = form;
        try
        {
            // FormDialogOverride, when set and returning a task, stands in for the modal dialog;
            // the form is still built and published through OpenForm either way.
            return await (FormDialogOverride?.Invoke(form) ?? form.ShowDialog<FormValues>(this));
        }
        finally
        {
            // OpenForm is cleared and focus returns to GBO even when the dialog throws, so
            // OpenForm never points at a closed form.
            OpenForm = null;
            GBO.Focus();
        }
    }
}
