using Avalonia.Controls;

namespace JalteTia.App.Dialogs;

public sealed partial class PageSetupWindow
{
    // The names the other dialogs lay out their forms with: a labelled row, a section heading and
    // the hidden hint line that shows a validation reason.
    internal static Grid Row(string label, params Control[] fields) => LabeledRow(label, fields);
    internal static Grid Labelled(string label, params Control[] fields) => LabeledRow(label, fields);
    internal static TextBlock Heading(string text) => CreateHeader(text);
    internal static TextBlock Section(string text) => CreateHeader(text);
    internal static TextBlock SectionHeader(string text) => CreateHeader(text);
    internal static TextBlock Hint() => CreateErrorText();
    internal static Grid Pair(string label, Control field) => LabeledRow(label, field);
    internal static TextBlock Caption(string text) => new() { Text = text };
    internal static TextBlock Note(string text) => new() { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { "muted" } };

    /// <summary>The style class of a dialog's error line (its own name, like the other keys the dialogs ask of the theme).</summary>
    internal const string ErrorClass = nameof(ErrorClass);
}
