/*
 * Lets the user pick an existing block from a list or type a new block name, then shows that
 * block's preview image and description. The text box is the single source of the chosen name.
 * Picking a list row copies the row's name into the box, and each text change re-runs
 * UpdatePreview, which looks the name up among the items case-insensitively. OK closes the window
 * with the trimmed name, and Cancel closes it with null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

/// <summary>كتلة في قائمة «تحرير كتلة»: اسمها ووصفها وكيف تُعاين.</summary>
/// <param name="Preview">يعيد بايتات صورة المعاينة، أو null إن لم تتوفر.</param>
public sealed record BlockEditItem(string Name, string Description, Func<byte[]?> Preview);

/// <summary>شاشة «تحرير كتلة»: اختيار كتلة موجودة أو كتابة اسم كتلة جديدة، مع معاينتها ووصفها.</summary>
public sealed class BlockEditWindow : UmbrellaWindow
{
    /// <summary>
    /// Holds the name that Accept returns; the list only writes into it and never reads from it.
    /// </summary>
    readonly TextBox Combo = new() { Name = "BlockEditCombo", Watermark = "اختر كتلة أو اكتب اسمها" };
    readonly ListBox List = new() { Name = "BlockEditList", MinHeight = 220 };
    readonly Image PreviewImage = new() { Name = "BlockEditPreview", Stretch = Stretch.Uniform };
    readonly TextBlock NoPreview = new() { Text = "معاينة", HorizontalAlignment = HorizontalAlignment.Center,
                                           VerticalAlignment = VerticalAlignment.Center, Opacity = 0.6 };
    readonly TextBlock Description = new() { Name = "BlockEditDescription", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    readonly Button OkButton = new() { Name = "BlockOkButton", Content = "موافق", MinWidth = 80, IsDefault = true };
    /// <summary>
    /// Items supplied by the caller; UpdatePreview searches them by name to find the preview and
    /// description.
    /// </summary>
    readonly IReadOnlyList<BlockEditItem> Items;

    public BlockEditWindow() : this(Array.Empty<BlockEditItem>(), null) { }

    public BlockEditWindow(IReadOnlyList<BlockEditItem> items, string? suggested)
    {
        Items = items;
        Title = "تحرير كتلة";
        Width = 560; Height = 380; CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        List.ItemsSource = items.Select(item => item.Name).ToList();
        // Setting Combo.Text here raises TextChanged, so a list click refreshes the preview
        // through UpdatePreview.
        List.SelectionChanged += (_, _) => { if (List.SelectedItem is string name) Combo.Text = name; };
        Combo.TextChanged += (_, _) => UpdatePreview();

        var cancel = new Button { Name = "BlockCancelButton", Content = "إلغاء", MinWidth = 80, IsCancel = true,
                                  Margin = new Thickness(8, 0, 0, 0) };
        OkButton.Click += (_, _) => Accept();
        // A null result tells the caller nothing was chosen; Accept closes with the name instead.
        cancel.Click += (_, _) => Close(null);

        var listColumn = new DockPanel
        {
            Children =
            {
                new TextBlock { [DockPanel.DockProperty] = Dock.Top, Text = "الكتلة", Margin = new Thickness(0, 0, 0, 4) },
                new Border { [DockPanel.DockProperty] = Dock.Top, Child = Combo, Margin = new Thickness(0, 0, 0, 6) },
                List
            }
        };
        var previewColumn = new DockPanel
        {
            Children =
            {
                new TextBlock { [DockPanel.DockProperty] = Dock.Top, Text = "معاينة:", Margin = new Thickness(0, 0, 0, 4) },
                new StackPanel
                {
                    [DockPanel.DockProperty] = Dock.Bottom,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { new TextBlock { Text = "توصيف الكتلة:", Opacity = 0.75 }, Description }
                },
                MakeRightColumn()
            }
        };
        // شبكة القائمة + المعاينة: عمودان متساويان.
        var contentGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 12,
        };
        // The list column stays in the default column 0 and the preview takes column 1.
        Grid.SetColumn(previewColumn, 1);
        contentGrid.Children.Add(listColumn);
        contentGrid.Children.Add(previewColumn);

        Content = new DockPanel
        {
            Margin = new Thickness(12),
            Children =
            {
                new StackPanel
                {
                    // The buttons are docked before the grid so the grid, as the last child, fills
                    // the space that remains.
                    [DockPanel.DockProperty] = Dock.Bottom,
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 12, 0, 0),
                    Children = { OkButton, cancel }
                },
                contentGrid
            }
        };

        // With no suggestion the first item is preselected; otherwise the first case-insensitive
        // name match is chosen. An unmatched suggestion is typed into the box as a new name, and
        // an empty item list with no suggestion leaves the box empty.
        var preselect = suggested is null
            ? items.FirstOrDefault()
            : items.FirstOrDefault(it => string.Equals(it.Name, suggested, StringComparison.OrdinalIgnoreCase));
        if (preselect is not null) List.SelectedItem = preselect.Name;
        else Combo.Text = suggested ?? string.Empty;
        // Called directly so the OK button, description and image reflect the starting state even
        // if no text-change event fired.
        UpdatePreview();

        Opened += (_, _) => Combo.Focus();
    }

    /// <summary>إطار المعاينة: الصورة، أو نص بديل حين لا صورة.</summary>
    Border MakeRightColumn()
    {
        var holder = new Border { BorderThickness = new Thickness(1) };
        holder.Child = new Panel { Children = { NoPreview, PreviewImage } };
        // Binding to the resources keeps the frame's border and background in step with the
        // current resource values.
        holder.Bind(Border.BorderBrushProperty, holder.GetResourceObservable("ControlBorder"));
        holder.Bind(Border.BackgroundProperty, holder.GetResourceObservable("PanelBgBrush"));
        return holder;
    }

    /// <summary>اسم الكتلة كما يكتبه المستخدم، مقصوصاً.</summary>
    public string BlockName => (Combo.Text ?? string.Empty).Trim();

    /// <summary>ثمة صورة معاينة للاختيار الحالي.</summary>
    public bool HasPreview => PreviewImage.Source is not null;

    /// <summary>يضع الاسم في حقل الكتابة.</summary>
    public void SetName(string name) => Combo.Text = name;

    public void Accept()
    {
        // A blank or whitespace-only name leaves the window open.
        if (BlockName.Length > 0) Close(BlockName);
    }

    void UpdatePreview()
    {
        // Matches on the trimmed typed name; with duplicate names the first item wins.
        var chosen = Items.FirstOrDefault(Same);
        OkButton.IsEnabled = BlockName.Length > 0;
        // A match with a description shows it. A match with an empty description, or an empty
        // name, shows the no-selection text. A non-empty unmatched name says a block will be
        // created under that name.
        Description.Text = chosen is null ? BlockName.Length > 0 ? "كتلة ستُنشأ باسمها" : "لا كتلة مختارة." : chosen.Description.Length > 0 ? chosen.Description : "لا كتلة مختارة.";
        var old = PreviewImage.Source as IDisposable;
        // The old bitmap is detached before it is disposed, so the Image never holds a disposed
        // source.
        PreviewImage.Source = null;
        old?.Dispose();
        // The preview delegate is invoked again on every text change; null bytes leave the image
        // empty.
        var bytes = chosen?.Preview();
        if (bytes is not null) using (var stream = new MemoryStream(bytes)) PreviewImage.Source = new Bitmap(stream);
        NoPreview.IsVisible = PreviewImage.Source is null;
    }

    bool Same(BlockEditItem item) => string.Equals(item.Name, BlockName, StringComparison.OrdinalIgnoreCase);
}
