using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace JalteTia.App.Controls;

/// <summary>Dialog rows laid out as a label column and a field column. LabelAndField puts the
/// label column in a shared size group with a minimum width and lets the field column take the
/// remaining space; AlignLabels then fixes the label column to the widest label.</summary>
public static class DialogRows
{
    /// <summary>
    /// The shared size group makes every grid that uses the same group name within a shared-size
    /// scope share the widest label width. The MinWidth keeps short labels from collapsing the
    /// column.
    /// </summary>
    public static ColumnDefinitions LabelAndField(double minWidth, string group = "RowLabel")
        => new()
        {
            new(GridLength.Auto) { SharedSizeGroup = group, MinWidth = minWidth },
            new(1, GridUnitType.Star),
        };

    /// <summary>Sizes each row's label column to exactly the widest label (floor minWidth),
    /// measured with the host's font; the shared size group is replaced with a fixed width.</summary>
    public static void AlignLabels(TemplatedControl host, IEnumerable<Grid> rows, double minWidth)
    {
        var all = rows.ToList();
        // The font is taken from the host rather than from each label, so a label with its own
        // font may be measured wrong.
        var typeface = new Typeface(host.FontFamily, host.FontStyle, host.FontWeight);
        // Only the first TextBlock with class "dl-label" in each row counts, and rows without one
        // are skipped. An empty set measures 0, so minWidth wins.
        double longest = all.Select(r => r.Children.OfType<TextBlock>().FirstOrDefault(b => b.Classes.Contains("dl-label")))
            .Where(b => b is not null)
            .Select(b => new FormattedText(b!.Text ?? string.Empty, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, typeface, host.FontSize, null).Width + b.Margin.Left + b.Margin.Right)
            .DefaultIfEmpty(0).Max();
        // This rounds up and adds 2px of slack to absorb subpixel rounding. For example, a longest
        // label of 97.3 gives 100, and with minWidth 120 the result is 120.
        double width = Math.Max(minWidth, Math.Ceiling(longest) + 2);
        // Rows with no column definitions are left alone, since there is no label column to fix.
        foreach (var r in all.Where(r => r.ColumnDefinitions.Count > 0))
        {
            // The group is cleared so the fixed width is not overridden by other members of the
            // shared group.
            r.ColumnDefinitions[0].SharedSizeGroup = null;
            r.ColumnDefinitions[0].MinWidth = width;
            r.ColumnDefinitions[0].Width = new GridLength(width);
        }
    }
}
