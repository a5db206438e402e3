using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JalteTia.App.Controls;

using System.IO;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Data;
using Avalonia.Interactivity;

namespace JalteTia.App.Dialogs;

/// <summary>Preview of the plotted sheets before they are output (preview first): each sheet as a PNG
/// thumbnail with its caption — layout (size) and which elements it puts on — plus the options "Plot",
/// "Adjust" and "Cancel".
/// The thumbnails are snapshots of what each sheet puts on paper; this is a view, knowing nothing about plotting —
/// it receives the thumbnails and returns the chosen option.</summary>
public sealed class SheetSetPreviewWindow : UmbrellaWindow
{
    private readonly IReadOnlyList<SheetThumbnail> sheets;

    /// <summary>Parameterless constructor, required by the Avalonia XAML loader.</summary>
    public SheetSetPreviewWindow() : this([], string.Empty)
    {
    }

    /// <summary>
    /// Sheets are shown in list order; an empty list leaves only the summary and the buttons.
    /// </summary>
    public SheetSetPreviewWindow(IReadOnlyList<SheetThumbnail> sheets, string summary)
    {
        this.sheets = sheets;

        Name = "SheetSetPreviewWindow";
        Title = "Sheets to print";
        AllowMaximize = true;
        Width = 900;
        Height = 640;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var page = new WrapPanel
        {
            Name = "SheetsPanel",
            Orientation = Orientation.Horizontal,
        };
        foreach (var sheet in sheets)
        {
            var image = new Image { Width = 260, Height = 184, Stretch = Stretch.Uniform };
            if (sheet.Png is { } png)
            {
                // The PNG bytes are decoded into a bitmap here; a sheet with no PNG keeps an empty
                // image of the same size, so its caption stays aligned with the others.
                image.Source = new Bitmap(new MemoryStream(png));
            }

            var frame = new Border
            {
                Child = image,
                Padding = new Thickness(2),
            };
            // Bound to the resources rather than read once, so the frame follows a theme change
            // while the window is open.
            frame.Bind(Border.BackgroundProperty,
                frame.GetResourceObservable("InspectorFill"));
            frame.Bind(Border.BorderBrushProperty,
                frame.GetResourceObservable("InspectorStroke"));
            frame.BorderThickness = new Thickness(1);

            // The column is 268 wide: the 260 thumbnail plus 2 padding and 1 border on each side,
            // so the layout caption trims at the thumbnail's width.
            page.Children.Add(new StackPanel
            {
                Margin = new Thickness(6),
                Spacing = 4,
                Width = 268,
                Children =
                {
                    frame,
                    new TextBlock { Text = sheet.Layout, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                    new TextBlock { Text = sheet.Caption, TextWrapping = TextWrapping.Wrap, Classes = { "umbrella-muted" } },
                },
            });
        }

        // the options: "Plot" (default — the purpose of all this), "Adjust" (back to the form) and "Cancel"
        var buttons = new StackPanel
        {
            [DockPanel.DockProperty] = Dock.Bottom,
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                Option("PreviewPlot", "Plot", SheetSetPreviewChoice.Create, isDefault: true),
                Option("PreviewAdjust", "Adjust", SheetSetPreviewChoice.Adjust),
                Option("PreviewCancel", "Cancel", SheetSetPreviewChoice.Cancel, isCancel: true),
            },
        };
        var info = new TextBlock
        {
            [DockPanel.DockProperty] = Dock.Top,
            Name = "SheetsSummary",
            Text = summary,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        // Children are docked in order, so the summary takes the top and the buttons the bottom
        // first; the ScrollViewer, added last, fills what is left and scrolls the thumbnails.
        Content = new DockPanel
        {
            Margin = new Thickness(16),
            Children = { info, buttons, new ScrollViewer { Content = page } },
        };
    }

    /// <summary>The sheets being previewed.</summary>
    public IReadOnlyList<SheetThumbnail> Sheets => sheets;

    private Button Option(string name, string label, SheetSetPreviewChoice choice,
        bool isDefault = false, bool isCancel = false)
    {
        var button = new Button
        {
            Name = name,
            Content = label,
            MinWidth = 90,
            IsDefault = isDefault,
            IsCancel = isCancel,
        };
        // Closing with the choice makes it the dialog's result; Enter picks "Plot" and Escape
        // "Cancel" through IsDefault and IsCancel.
        button.Click += (_, _) => Close(choice);
        return button;
    }
}
