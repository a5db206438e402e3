using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace JalteTia.App.Controls;

/// <summary>
/// The property table: a <see cref="StackPanel"/> of rows at a fixed pitch, alternate rows
/// shaded, wrapped in a 1px frame. The value column is either a plain text label or a
/// control supplied by the caller; an optional tail control sits in a shared-size column at
/// the right edge.
/// </summary>
public sealed class PropertyList : Border
{
    /// <summary>Row pitch.</summary>
    public const double RowHeight = 22;

    private readonly StackPanel rows;
    private readonly double fNameWidth;
    private int fCount;

    /// <summary>
    /// A table with the name column at the given width; the rows panel is a shared size
    /// scope so the tail columns line up.
    /// </summary>
    public PropertyList(string name, double nameWidth = 170)
    {
        this.rows = new StackPanel();
        this.rows.Name = "JalteTia.PropertyList.Rows";
        this.Name = name;
        this.fNameWidth = nameWidth;
        this.BorderThickness = new Thickness(1);
        this.Bind(BorderBrushProperty,
            this.GetResourceObservable("LayerBadgeBrush"));
        this.Bind(BackgroundProperty,
            this.GetResourceObservable("JalteTia.Brush.SidebarField"));
        // Rows are a shared-size scope so every row's "PropertyListTail" column takes the widest
        // tail, keeping tails aligned.
        Grid.SetIsSharedSizeScope(this.rows, true);
        this.Child = this.rows;
    }

    /// <summary>Name column width.</summary>
    public double NameWidth => this.fNameWidth;

    /// <summary>Row count — the alternate-row index.</summary>
    public int Count { get => this.fCount; private set => this.fCount = value; }

    /// <summary>Section header: name, value and an optional tail text.</summary>
    public void Header(string name, string value, string tail = null)
    {
        // Headers do not change Count, so the alternate shading restarts its pattern by data row,
        // not by header.
        Grid r = createRow();
        r.Height = 20;
        r.Children.Add(cell(new TextBlock { Text = name, Classes = { "sectionText", "eye" } }, 0));
        r.Children.Add(cell(new TextBlock { Text = value, Classes = { "sectionText", "eye" } }, 1));
        if (tail is not null)
        {
            r.Children.Add(cell(new TextBlock { Text = tail, Classes = { "sectionText", "eye" } }, 2));
        }
        var b = new Border { Child = r };
        b.Bind(BackgroundProperty, b.GetResourceObservable("JalteTia.Brush.SidebarHeader"));
        this.rows.Children.Add(b);
    }

    /// <summary>Adds a row with a name, a value (text or control) and an optional tail
    /// control. Returns the row frame.</summary>
    public Border AddRow(string key, string name, object value, Control tail = null)
    {
        Grid r = createRow();
        r.Children.Add(cell(new TextBlock
        {
            Name = "JalteTia.PropertyList.Name." + key,
            Text = name,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, 0));
        // A value that is already a Control is placed as given; anything else, including null,
        // becomes a text label.
        var view = value as Control ?? new TextBlock
        {
            Text = value?.ToString(),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // A caller-set name on a supplied control is kept; only unnamed views get the key-based
        // name.
        view.Name ??= "JalteTia.PropertyList.Value." + key;
        r.Children.Add(cell(view, 1));
        if (tail is not null) r.Children.Add(cell(tail, 2));
        var b = new Border
        {
            Name = "JalteTia.PropertyList.Row." + key,
            Classes = { "csRow" },
            Height = RowHeight,
            Child = r,
        };
        // Count is read before the increment, so the second, fourth and later data rows get the
        // alternate shade.
        if (this.Count % 2 == 1)
            b.Bind(BackgroundProperty, b.GetResourceObservable("JalteTia.Brush.SidebarFieldAlt"));
        this.Count++;
        this.rows.Children.Add(b);
        return b;
    }

    /// <summary>Drops every row.</summary>
    public void Clear()
    {
        this.rows.Children.Clear();
        // Resetting Count makes the first row added after Clear unshaded again.
        this.Count = 0;
    }

    private Grid createRow()
    {
        var g = new Grid();
        // Name column fixed at NameWidth, value column takes the remaining space, tail column
        // sized by the shared group.
        g.ColumnDefinitions.Add(new ColumnDefinition(this.NameWidth, GridUnitType.Pixel));
        g.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "PropertyListTail" });
        return g;
    }

    private static Control cell(Control view, int index)
    {
        view.VerticalAlignment = VerticalAlignment.Center;
        // Text cells get side padding; a non-text tail control gets a small inset instead; other
        // controls keep their own margin.
        if (view is TextBlock) view.Margin = new Thickness(6, 0);
        else if (index == 2) view.Margin = new Thickness(4, 0, 2, 0);
        Grid.SetColumn(view, index);
        return view;
    }
}
