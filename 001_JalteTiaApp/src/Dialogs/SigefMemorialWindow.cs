/*
 * Builds a fixed-width SIGEF memorial preview dialog whose height follows its content: the
 * property line, the caption, a list with one line per parcel, one line per warning, and a footer
 * with import, reference-only and cancel buttons. Each button closes the window with a string
 * result, so the caller reads the chosen mode by its enum name.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

/// <summary>
/// The preview of a SIGEF memorial before it is imported: the file's caption, the property, each
/// gleba and the warnings. Closes with the chosen <see cref="SigefMemorialMode"/>'s name, or null
/// when cancelled.
/// </summary>
public sealed class SigefMemorialWindow : UmbrellaWindow
{
    public SigefMemorialWindow(SigefMemorialPreview preview)
    {
        Preview = preview;
        Title = "Memorial SIGEF";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var body = new StackPanel { Spacing = 6, Margin = new Avalonia.Thickness(12) };
        body.Children.Add(new TextBlock { Text = preview.Imovel, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock { Text = preview.Caption, TextWrapping = TextWrapping.Wrap });
        // Each parcel reads like "<caption>: 14 vértices, 2.5000 ha". An area of 2.5 is shown with
        // four decimals and the current culture's separator, and a parcel whose Ok is false ends
        // with " (!)".
        body.Children.Add(new ListBox
        {
            MaxHeight = 240,
            ItemsSource = preview.Parcels.Select(p => p.Caption + ": " + p.Vertices + " vértices, "
                + p.AreaHa.ToString("0.0000") + " ha" + (p.Ok ? string.Empty : " (!)")).ToList(),
        });
        foreach (var warning in preview.Warnings)
            body.Children.Add(new TextBlock { Text = warning, TextWrapping = TextWrapping.Wrap, Classes = { "warning" } });

        var footer = new DialogFooter("Importar");
        // The import button yields the name of SigefMemorialMode.Project, and cancel yields null.
        footer.Ok.Click += (_, _) => Close(nameof(SigefMemorialMode.Project));
        footer.Cancel.Click += (_, _) => Close(null);
        var reference = new Button { Content = "Só referência" };
        reference.Click += (_, _) => Close(nameof(SigefMemorialMode.Reference));
        footer.Actions.Children.Add(reference);

        // The footer is docked and added before the body, so the body fills the space above it.
        var root = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(body);
        Content = root;
    }

    /// <summary>The preview the window shows.</summary>
    public SigefMemorialPreview Preview { get; }
}
