/*
 * Builds a modal checklist of match-property flags and closes with the chosen flag mask, or with
 * null on Cancel. The constructor lays out the basic flags in a two-column grid, pairing each
 * check box with the source entity's current value. It puts the special flags in a second grid,
 * two per row, and registers every box in a dictionary keyed by flag. A box is enabled only if its
 * flag is in SupportedFlags. OK calls Read, which folds the enabled boxes into the starting mask,
 * so bits with disabled boxes keep whatever the caller passed in.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Core.Entities;
using JalteTia.Editor.Commands;

namespace JalteTia.App.Dialogs;

/// <summary>
/// MATCHPROP property toggle sheet (AutoCAD-style checklist).
/// </summary>
public sealed class MatchPropWindow : Controls.UmbrellaWindow
{
    /// <summary>
    /// Flags outside this mask, such as PlotStyle, Transparency or Material, still get a box, but
    /// it is disabled and Read never changes their bits.
    /// </summary>
    private const MatchProperties SupportedFlags =
        MatchProperties.Color | MatchProperties.Layer | MatchProperties.LineType | MatchProperties.LineTypeScale |
        MatchProperties.LineWeight | MatchProperties.Text | MatchProperties.Dimension | MatchProperties.Hatch |
        MatchProperties.MultiLeader | MatchProperties.Table;

    /// <summary>
    /// Each entry becomes one row of the upper grid, with the box in column 0 and the source value
    /// in column 1, so array order sets row order.
    /// </summary>
    public static readonly (MatchProperties Flag, string Label)[] BasicItems =
    [
        (MatchProperties.Color, cpk.iqh.CK()),
        (MatchProperties.Layer, cpk.iqh.Ck()),
        (MatchProperties.LineType, cpk.iqh.CL()),
        (MatchProperties.LineTypeScale, cpk.iqh.Cl()),
        (MatchProperties.LineWeight, cpk.iqh.CM()),
        (MatchProperties.PlotStyle, cpk.iqh.CN()),
        (MatchProperties.Transparency, cpk.iqh.Cn()),
        (MatchProperties.Material, cpk.iqh.CP()),
    ];

    /// <summary>
    /// Placed two per row with even indices on the left, so these ten entries fill five rows.
    /// </summary>
    public static readonly (MatchProperties Flag, string Label)[] SpecialItems =
    [
        (MatchProperties.Text, cpk.iqh.YO()),
        (MatchProperties.Dimension, cpk.iqh.vE()),
        (MatchProperties.Hatch, cpk.iqh.Bjo()),
        (MatchProperties.MultiLeader, cpk.iqh.BJx()),
        (MatchProperties.Table, cpk.iqh.bZT()),
        (MatchProperties.TableStyle, cpk.iqh.aiu()),
        (MatchProperties.TextStyle, cpk.iqh.Co()),
        (MatchProperties.Dimstyle, cpk.iqh.bZt()),
        (MatchProperties.MlRoundSpace, cpk.iqh.bZU()),
        (MatchProperties.VisualStyle, cpk.iqh.bZu()),
    ];

    /// <summary>
    /// A flag listed twice would keep only its last box here, and CheckOf throws
    /// KeyNotFoundException for a flag that is in neither array.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<MatchProperties, CheckBox> _checks = new();
    /// <summary>
    /// Holds the caller's mask, including bits that no box covers, and changes only when Read runs.
    /// </summary>
    private MatchProperties _selected;

    /// <summary>
    /// With no source entity the value column stays empty, and every box starts checked.
    /// </summary>
    public MatchPropWindow()
        : this(null, MatchProperties.All)
    {
    }

    public MatchPropWindow(Entity? source, MatchProperties current)
    {
        Name = cpk.iqh.bZp();
        Title = cpk.iqh.bZQ();
        HelpCommand = cpk.iqh.iU();
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _selected = current;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(cpk.iqh.rC()),
            RowSpacing = 4,
            ColumnSpacing = 12,
        };

        for (var i = 0; i < BasicItems.Length; i++)
        {
            var (flag, label) = BasicItems[i];
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // Besides building the box, CheckFor stores it in _checks, which Read later walks.
            var check = CheckFor(flag, label, current);
            var value = new TextBlock
            {
                Text = ValueOf(source, flag),
                VerticalAlignment = VerticalAlignment.Center,
                Classes = { cpk.iqh.pO() },
            };
            Grid.SetRow(check, i);
            Grid.SetRow(value, i);
            Grid.SetColumn(value, 1);
            grid.Children.Add(check);
            grid.Children.Add(value);
        }

        var specials = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(cpk.iqh.aly()),
            RowSpacing = 4,
        };
        for (var i = 0; i < SpecialItems.Length; i++)
        {
            // A row is added only on even indices; for example, i = 3 lands in row 1, column 1.
            if (i % 2 == 0)
            {
                specials.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }

            var check = CheckFor(SpecialItems[i].Flag, SpecialItems[i].Label, current);
            Grid.SetRow(check, i / 2);
            Grid.SetColumn(check, i % 2);
            specials.Children.Add(check);
        }

        var ok = new Button { Name = cpk.iqh.afo(), Content = cpk.iqh.nz(), MinWidth = 80, IsDefault = true };
        var cancel = new Button { Name = cpk.iqh.afP(), Content = cpk.iqh.qM(), MinWidth = 80, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        // Read runs only on OK, so a null result always means the dialog was cancelled.
        ok.Click += (_, _) => Close(Read());
        cancel.Click += (_, _) => Close(null);

        var panel = new StackPanel { Margin = new Thickness(12), Spacing = 6 };
        panel.Children.Add(SectionHeader(cpk.iqh.bZq()));
        panel.Children.Add(grid);
        panel.Children.Add(SectionHeader(cpk.iqh.bZR()));
        panel.Children.Add(specials);
        panel.Children.Add(new TextBlock { Text = cpk.iqh.bZr(), TextWrapping = TextWrapping.Wrap, Classes = { cpk.iqh.pO() }});
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                ok, cancel,
            },
        });
        Content = panel;
    }

    public MatchProperties Selected
    {
        get => _selected;
        private set => _selected = value;
    }

    public CheckBox CheckOf(MatchProperties flag) => _checks[flag];

    /// <summary>
    /// Example: with Selected = Color|PlotStyle, Color unchecked and Layer checked, the result is
    /// Layer|PlotStyle, because PlotStyle's box is disabled and its bit passes through.
    /// </summary>
    public MatchProperties Read()
    {
        var selected = Selected;
        // Skipping disabled boxes stops their unchecked state from clearing bits the caller set.
        foreach (var pair in _checks
                     .Where(pair => pair.Value.IsEnabled))
        {
            var (flag, box) = pair;
            selected = box.IsChecked == true
                ? selected | flag
                : selected & ~flag;
        }

        // Storing the result makes a later Read start from it; enabled boxes overwrite their bits
        // each time, so repeated calls give the same mask.
        Selected = selected;
        return selected;
    }

    private CheckBox CheckFor(MatchProperties flag, string label, MatchProperties current)
    {
        var box = new CheckBox
        {
            Name = cpk.iqh.bZS() + flag,
            Content = label,
            IsChecked = (current & flag) != 0,
            IsEnabled = (SupportedFlags & flag) != 0,
        };
        if (!box.IsEnabled)
        {
            ToolTip.SetTip(box, cpk.iqh.bZs());
        }

        _checks[flag] = box;
        return box;
    }

    /// <summary>
    /// Only the five basic flags listed here show a value; every other flag, and a null source,
    /// gives an empty string.
    /// </summary>
    private static string ValueOf(Entity? source, MatchProperties flag) => source is null
        ? string.Empty
        : flag switch
        {
            MatchProperties.Color => source.Color.ToString(),
            MatchProperties.Layer => source.Layer.Name,
            MatchProperties.LineType => source.LineTypeName,
            MatchProperties.LineTypeScale => source.LineTypeScale.ToString(cpk.iqh.rQ(), System.Globalization.CultureInfo.CurrentCulture),
            MatchProperties.LineWeight => source.LineWeight.ToString(),
            _ => string.Empty,
        };

    internal static TextBlock SectionHeader(string text) => new()
    {
        Text = text,
        FontWeight = FontWeight.SemiBold,
        Margin = new Thickness(0, 4, 0, 2),
    };
}
