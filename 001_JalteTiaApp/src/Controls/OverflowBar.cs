using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace JalteTia.App.Controls;

/// <summary>Task-bar container that drops controls into a trailing "More" flyout when it runs
/// out of space. On every layout pass it measures its children, then hides the least important
/// ones (<see cref="PriorityProperty"/>, lowest number goes first; ties go to whatever is
/// furthest right) until what is left fits in the available width. The dropped controls are
/// rebuilt inside the flyout as ordinary <see cref="MenuItem"/>s - <see cref="CheckBox"/> ->
/// checkbox item, <see cref="Button"/> -> button item, a panel holding a
/// <see cref="ComboBox"/> plus the label next to it -> a labelled radio group.
/// <see cref="FillProperty"/> children are never dropped and take whatever space is left over
/// after the rest have been allotted their desired size.</summary>
public sealed class OverflowBar : Panel
{
    /// <summary>Lower = dropped sooner. <c>int.MaxValue</c> keeps the control out of the flyout
    /// entirely, even if the bar is so narrow that this leaves it clipped at its desired width.</summary>
    public static readonly AttachedProperty<int> PriorityProperty =
        AvaloniaProperty.RegisterAttached<OverflowBar, Control, int>("Priority");
    /// <summary>Absorbs whatever width is left over after every other child has its desired
    /// width.</summary>
    public static readonly AttachedProperty<bool> FillProperty =
        AvaloniaProperty.RegisterAttached<OverflowBar, Control, bool>("Fill");
    /// <summary>Anchors the child to the bar's right edge instead of its left edge.
    ///
    /// Right-anchored children form a strip that packs leftwards from the right edge (or from the
    /// More button), keeping the order they sit in <see cref="Panel.Children"/>.</summary>
    public static readonly AttachedProperty<bool> RightProperty =
        AvaloniaProperty.RegisterAttached<OverflowBar, Control, bool>("Right");

    /// <summary>
    /// A change to any of these on a child invalidates this bar's measure, so the overflow choice
    /// is recomputed.
    /// </summary>
    static OverflowBar() => AffectsParentMeasure<OverflowBar>(PriorityProperty, FillProperty, RightProperty);

    private readonly HashSet<Control> overflowed = new();
    private readonly MenuFlyout flyout = new();

    public OverflowBar()
    {
        ClipToBounds = true;
        this.more = new Button
        {
            Name = "MoreButton",
            Content = "⋯",
            Classes = { "Flat" },
            Flyout = flyout,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(More, "More");
        // Items are rebuilt on each opening, so checked states and the overflowed set always match
        // the current layout.
        flyout.Opening += OnFlyoutOpening; // rebuilt every time it opens
        Children.Add(More);
    }

    public static int GetPriority(Control c) => c.GetValue(PriorityProperty);
    public static void SetPriority(Control c, int value) => c.SetValue(PriorityProperty, value);
    public static bool GetFill(Control c) => c.GetValue(FillProperty);
    public static void SetFill(Control c, bool value) => c.SetValue(FillProperty, value);
    public static bool GetRight(Control c) => c.GetValue(RightProperty);
    public static void SetRight(Control c, bool value) => c.SetValue(RightProperty, value);

    /// <summary>Gap left between adjacent children, and between the last visible child and the
    /// More button.</summary>
    public double Spacing { get => spacing; set => spacing = value; }
    private double spacing = 6;

    /// <summary>One device pixel in layout units, refreshed on every measure pass.</summary>
    private double pixel = 1;

    /// <summary>The More button itself - exposed so its tooltip / icon can be changed after the
    /// fact.</summary>
    public Button More => more;
    private readonly Button more;

    public bool HasOverflow => overflowed.Count > 0;

    /// <summary>True when the most recent layout pass put this particular child into the flyout.</summary>
    public bool IsOverflowed(Control c) => overflowed.Contains(c);

    /// <summary>The children that did not fit, in their original on-panel order.</summary>
    public IReadOnlyList<Control> Overflowed => Content().Where(overflowed.Contains).ToList().AsReadOnly();

    /// <summary>Fresh <see cref="MenuItem"/>s mirroring <see cref="Overflowed"/> - checkboxes wire
    /// through to their original, buttons replay their <c>Click</c>, and a panel holding a
    /// combo box comes out as a labelled radio group. Safe to call any time, not just from the
    /// flyout-opening handler above.</summary>
    public List<MenuItem> MenuItems() => Overflowed.Select(MenuItemFor).OfType<MenuItem>().ToList();

    /// <summary>
    /// More lives in Children but is never a candidate for overflow.
    /// </summary>
    private IEnumerable<Control> Content() => Children.Where(c => c != More);

    private bool Shown(Control c) => c.IsVisible && !overflowed.Contains(c);

    // desired width plus one device pixel
    private double Width(Control c) => c.DesiredSize.Width + pixel;

    protected override void ChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        base.ChildrenChanged(sender, e);
        // every added child stretches across the slot it is handed
        foreach (var c in e.NewItems?.OfType<Control>() ?? [])
        {
            // Slots are exactly desired width plus a pixel, so Stretch lets the child fill the
            // slot it is given.
            c.HorizontalAlignment = HorizontalAlignment.Stretch;
            if (c is CheckBox cb) cb.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // The layout scale turns one device pixel into layout units, so pixel comes out as 0.5 at
        // 200%.
        pixel = 1 / LayoutHelper.GetLayoutScale(this);
        var children = Content().ToList();
        // Children are measured with unbounded width so that DesiredSize is their natural width,
        // which the overflow decision compares.
        var unconstrained = new Size(double.PositiveInfinity, availableSize.Height);
        foreach (var c in children) c.Measure(unconstrained);
        More.Measure(unconstrained);

        var available = availableSize.Width;
        var visible = Overflow(children, available);

        var required = TotalWidth(visible) + (overflowed.Count > 0 ? Width(More) + Spacing : 0);
        var max = children.Where(c => c.IsVisible).Select(c => c.DesiredSize.Height).Append(More.DesiredSize.Height).Max();

        // Give the fill children whatever width is left.
        foreach (var c in children.Where(x => x.IsVisible && GetFill(x)))
        {
            // Fill children are measured last, against only the width the others left over. This
            // is never below zero, and it stays infinite when the bar itself is unbounded.
            c.Measure(new Size(double.IsInfinity(available) ? double.PositiveInfinity : Math.Max(0, available - required), availableSize.Height));
            required += c.DesiredSize.Width;
            max = Math.Max(max, c.DesiredSize.Height);
        }

        // The result never asks for more than the available width unless that width is infinite.
        return new Size(double.IsInfinity(available) ? required : Math.Min(required, available), max);
    }

    private double TotalWidth(IEnumerable<Control> cs) => cs.Sum(c => Width(c) + Spacing);

    /// <summary>Width the shown non-fill children, their gaps and (if anything overflowed) the
    /// More button take up.</summary>
    private double ArrangedWidth(List<Control> cs) =>
        TotalWidth(cs.Where(c => !GetFill(c) && Shown(c))) - Spacing + (overflowed.Count > 0 ? Width(More) + Spacing : 0);

    /// <summary>Which visible (non-fill) children still get a slot, given <paramref name="available"/>
    /// for the whole bar. Records everything it decided in <see cref="overflowed"/>. Fill children
    /// are excluded from the result (they have no slot of their own - they take the leftover).</summary>
    private List<Control> Overflow(List<Control> children, double available)
    {
        // Each measure pass starts over, so children that fit again come back out of the flyout.
        overflowed.Clear();
        var visible = children.Where(c => c.IsVisible && !GetFill(c)).ToList();
        // An infinite width, as in a horizontal ScrollViewer, never overflows. The first test uses
        // the full width because the More button only appears once something is dropped.
        if (!double.IsInfinity(available) && TotalWidth(visible) > available)
        {
            // reserve room for the More button - it appears the moment anything overflows
            var limit = available - Width(More) - Spacing;
            // Sorted by priority ascending and then by panel index descending, so among equal
            // priorities the rightmost child is dropped first. The list is copied because the loop
            // removes from the collection it tests.
            foreach (var c in visible.OrderBy(GetPriority).ThenByDescending(children.IndexOf).ToList())
            {
                if (TotalWidth(visible) <= limit) break;
                // Sorting puts int.MaxValue last, so once one is reached every remaining candidate
                // is also pinned and the rest stay visible even if they clip.
                if (GetPriority(c) == int.MaxValue) break; // nothing else left to drop
                visible.Remove(c);
                overflowed.Add(c);
            }
        }
        return visible;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var children = Content().ToList();
        // Measure can overflow without the More button's reservation once real widths round, so
        // arrange drops further children until the shown ones fit. The half-pixel slack stops
        // rounding noise from dropping a child that fits.
        while (ArrangedWidth(children) > finalSize.Width + 0.5)
        {
            var child = children.Where(c => !GetFill(c) && Shown(c) && GetPriority(c) != int.MaxValue)
                                .OrderBy(GetPriority).ThenByDescending(children.IndexOf).FirstOrDefault();
            if (child is null) break;
            overflowed.Add(child);
        }

        double left = finalSize.Width, right = 0;
        // Layout runs from the right: first the More button, then the right-anchored strip in
        // reverse so that Children order holds left to right. The left-anchored children pack from
        // 0. Fill children get the gap between the two sides, clamped at zero.
        if (overflowed.Count > 0) { left -= Width(More); More.Arrange(Seat(left, More, finalSize.Height)); left -= Spacing; }
        else More.Arrange(new Rect(-100000, -100000, 0, 0)); // out of the way
        foreach (var c in children.Where(x => GetRight(x) && !GetFill(x) && Shown(x)).Reverse()) { left -= Width(c); c.Arrange(Seat(left, c, finalSize.Height)); left -= Spacing; }
        foreach (var c in children.Where(x => !GetRight(x) && !GetFill(x) && Shown(x))) { c.Arrange(Seat(right, c, finalSize.Height)); right += Width(c) + Spacing; }
        foreach (var c in children.Where(c => GetFill(c) && c.IsVisible)) c.Arrange(new Rect(right, (finalSize.Height - c.DesiredSize.Height) / 2, Math.Max(0, left - right), c.DesiredSize.Height));
        // Overflowed children stay in the visual tree, so their state and handlers remain live for
        // the menu items that drive them.
        foreach (var c in overflowed) c.Arrange(new Rect(-100000, -100000, 0, 0)); // out of the way

        return finalSize;
    }

    private Rect Seat(double left, Control c, double height) => new Rect(left, (height - c.DesiredSize.Height) / 2, Width(c), c.DesiredSize.Height);

    /// <summary>
    /// Returns null for controls with no menu form. Those are filtered out by MenuItems, so such a
    /// control simply has no entry in the flyout. A plain panel takes the first child that does
    /// map.
    /// </summary>
    private static MenuItem? MenuItemFor(Control c) => c switch
    {
        CheckBox cb => OnClick(new MenuItem
        {
            Name = "MoreButton_" + cb.Name,
            Header = Text(cb.Content),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = cb.IsChecked ?? false,
        }, (_, _) => cb.IsChecked = !(cb.IsChecked ?? false)),
        Button b => OnClick(new MenuItem
        {
            Name = "MoreButton_" + b.Name,
            Header = Text(b.Content) ?? ToolTip.GetTip(b) as string,
            IsEnabled = b.IsEnabled,
        }, (_, _) =>
        {
            b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (b.Command is { } cmd && cmd.CanExecute(b.CommandParameter)) cmd.Execute(b.CommandParameter);
        }),
        Panel p when p.Children.OfType<ComboBox>().FirstOrDefault() is { } combo => SubmenuFor(combo, p),
        Panel p => p.Children.Select(MenuItemFor).OfType<MenuItem>().FirstOrDefault(),
        _ => null,
    };

    private static MenuItem OnClick(MenuItem item, EventHandler<RoutedEventArgs> handler)
    {
        item.Click += handler;
        return item;
    }

    /// <summary>A panel holding a <see cref="ComboBox"/>: the label is the first
    /// <see cref="TextBlock"/> next to the box, or else the box's tooltip. What the user is
    /// choosing between is the box's <see cref="ItemsControl.Items"/>, so that is what gets one
    /// radio <see cref="MenuItem"/> each - mirroring the selection back to the box's
    /// <see cref="SelectingItemsControl.SelectedIndex"/> the moment the item is clicked.</summary>
    private static MenuItem SubmenuFor(ComboBox combo, Panel host)
    {
        var label = host.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? ToolTip.GetTip(combo) as string;
        var menu = new MenuItem
        {
            Name = "MoreButton_" + combo.Name,
            Header = label,
        };
        var i = 0;
        foreach (var item in combo.Items)
        {
            // The index is copied per iteration so each closure keeps its own position, not the
            // final count.
            var idx = i++;
            var sub = new MenuItem
            {
                Header = item is ContentControl cc ? Text(cc.Content) ?? cc.Content?.ToString() : item?.ToString(),
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = idx == combo.SelectedIndex,
            };
            sub.Click += (_, _) => combo.SelectedIndex = idx;
            menu.Items.Add(sub);
        }
        return menu;
    }

    /// <summary>The user-visible part of a <see cref="ContentControl.Content"/>: straight through
    /// for a plain string, or the text of a <see cref="TextBlock"/> - everything else has no
    /// single sensible rendering, so <see cref="MenuItemFor"/> falls back to a button's tooltip.</summary>
    private static string? Text(object? content) => content switch
    {
        string s => s,
        TextBlock tb => tb.Text,
        _ => null,
    };

    private void OnFlyoutOpening(object? sender, EventArgs e)
    {
        flyout.Items.Clear();
        foreach (var item in MenuItems()) flyout.Items.Add(item);
    }
}
