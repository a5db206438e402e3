using Avalonia.Controls;
using Avalonia.Layout;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

/// <summary>How the load dialog closed: open the drawing, or drop it.</summary>
public enum FileLoadKind
{
    Open,
    Cancel,
}

/// <summary>What the load dialog decided: the kind, the chosen reference option (<see cref="Menu"/>, an index into the
/// choices), whether reference clipping applies, whether missing references are looked up by browsing, and the
/// paths chosen for missing references by name.</summary>
public sealed record FileLoadOutcome(FileLoadKind Kind, int Menu, bool AutoXClip, bool Browse, IReadOnlyDictionary<string, string> Decisions);

/// <summary>What the load dialog shows about a read drawing: its name and units, the translation warnings, the
/// block and reference-layer counts, the reference options, the clipping state, the references that can be checked
/// and whether a known alias resolves them; or, when <see cref="Failed"/>, why the read failed.</summary>
public sealed class FileLoadViewModel(string fileName, int? units, IReadOnlyList<string> warnings, int blockCount, int referenceLayers,
    string[] choices, bool clipEnabled, bool hasReferences, IReadOnlyList<string> checkable, bool knownAlias = false)
{
    public string FileName { get; } = fileName;
    public int? Units { get; } = units;
    public IReadOnlyList<string> Warnings { get; } = warnings;
    public int BlockCount { get; } = blockCount;
    public int ReferenceLayers { get; } = referenceLayers;
    public string[] Choices { get; } = choices;
    public bool ClipEnabled { get; } = clipEnabled;
    public bool HasReferences { get; } = hasReferences;
    public IReadOnlyList<string> Checkable { get; } = checkable;
    public bool KnownAlias { get; } = knownAlias;
    public bool Failed { get; init; }
    public string? FailureMessage { get; init; }
}

/// <summary>The outcome of reading a drawing: its warnings and references, with the reference options, before the
/// drawing opens; or the failure of the read.</summary>
public sealed class FileLoadDialog : UmbrellaWindow
{
    readonly FileLoadViewModel model;
    readonly ComboBox choice = new() { Name = "load-choice", HorizontalAlignment = HorizontalAlignment.Stretch };
    readonly CheckBox clip = new() { Name = "load-xclip", Content = "XCLIP" };
    readonly CheckBox browse = new() { Name = "load-browse", Content = "..." };

    public FileLoadDialog(FileLoadViewModel model)
    {
        this.model = model;
        Name = "file-load"; Title = model.FileName; Width = 560; SizeToContent = SizeToContent.Height;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        choice.ItemsSource = model.Choices;
        choice.SelectedIndex = 0;
        clip.IsChecked = model.ClipEnabled;
        clip.IsVisible = browse.IsVisible = model.HasReferences && !model.Failed;
        var text = model.Failed
            ? model.FailureMessage ?? string.Empty
            : string.Join(Environment.NewLine, model.Warnings.Prepend($"{model.FileName}: {model.BlockCount} / {model.ReferenceLayers}"));
        var ok = new Button { Name = "ok", Content = "OK", MinWidth = 80, IsDefault = true, Classes = { "Solid" } };
        var cancel = new Button { Name = "cancel", Content = "Cancelar", MinWidth = 80, IsCancel = true, Margin = new Avalonia.Thickness(8, 0, 0, 0), IsVisible = !model.Failed };
        ok.Click += (_, _) => Close(Outcome(model.Failed ? FileLoadKind.Cancel : FileLoadKind.Open));
        cancel.Click += (_, _) => Close(Outcome(FileLoadKind.Cancel));
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(12),
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                choice, clip, browse,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } },
            },
        };
    }

    FileLoadOutcome Outcome(FileLoadKind kind)
        => new(kind, Math.Max(0, choice.SelectedIndex), clip.IsChecked == true, browse.IsChecked == true, new Dictionary<string, string>());

    /// <summary>Shows the dialog over <paramref name="owner"/>; closing it any other way cancels.</summary>
    public async Task<FileLoadOutcome> ShowAsync(Window owner)
        => await ShowDialog<FileLoadOutcome?>(owner) ?? Outcome(FileLoadKind.Cancel);
}
