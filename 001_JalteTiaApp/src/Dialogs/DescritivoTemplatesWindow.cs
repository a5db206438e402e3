using Avalonia.Controls;
using Avalonia.Layout;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

/// <summary>The descritivo's text templates for one document: the templates editor with the document's
/// sides as samples and its custom fields, and Save / Cancel. <see cref="Result"/> holds the templates
/// saved (closes with true).</summary>
public sealed class DescritivoTemplatesWindow : UmbrellaWindow
{
    readonly DescritivoTemplatesEditor editor;

    public DescritivoTemplatesWindow(DescritivoTemplates? current, IReadOnlyList<GeoSide> sides, IReadOnlyCollection<string> customFields)
    {
        Name = "descritivo-templates"; Title = "Modelos do descritivo"; Width = 760; SizeToContent = SizeToContent.Height;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Each category's sample is the first side of that category in the document.
        var samples = sides.GroupBy(side => DescritivoTemplates.CategoryOf(side.Kind))
            .ToDictionary(group => group.Key, group => group.First());
        editor = new DescritivoTemplatesEditor(samples, customFields) { Templates = current ?? DescritivoTemplates.Current };
        var save = new Button { Name = "save", Content = "Salvar", MinWidth = 80, IsDefault = true, Classes = { "Solid" } };
        var cancel = new Button { Name = "cancel", Content = "Cancelar", MinWidth = 80, IsCancel = true, Margin = new Avalonia.Thickness(8, 0, 0, 0) };
        save.Click += (_, _) => { Result = editor.Templates; Close(true); };
        cancel.Click += (_, _) => Close(false);
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(12),
            Spacing = 8,
            Children =
            {
                editor,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { save, cancel } },
            },
        };
    }

    /// <summary>The templates saved; null until Save.</summary>
    public DescritivoTemplates? Result { get; private set; }
}
