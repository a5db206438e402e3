/*
 * Builds the hatch panel's controls: a gallery of pattern tiles with library buttons and a popup,
 * a properties grid (fill family, two colours, transparency, angle, scale), and a check box for
 * keeping the boundary. Each builder reads its starting values from the hatch that
 * HatchOf(editHatch) returns, or from _defaults when it returns null. Each edit is turned into a
 * HatchChange and passed to Apply with the same editHatch flag. Swatch line segments are cached
 * per pattern name in _hatchSwatchSegments, which all tiles share. Text boxes commit on Enter, or
 * on focus loss when the text changed; value bars commit only when their committed value differs
 * from the last one.
 */
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    // Per-pattern line segments, cached by pattern name.
    private List<(Vector3d A, Vector3d B)> Segments(string p)
    {
        // On a hit the stored list instance itself is returned. A miss computes the list once and
        // stores it, even when it is empty, so the same name is not looked up again.
        if (_hatchSwatchSegments.TryGetValue(p, out var list)) return list;
        HatchPatternDefinition? def = HatchPatterns.Find(p);
        // Unknown names and the solid pattern both get an empty list, so their swatch draws no
        // lines. The chained assignment stores the list and keeps it for the return.
        _hatchSwatchSegments[p] = list = def is null || p == JalteTia.Core.Drawing.PnpInfo.PatternSolid
            ? new()
            : HatchSwatch.Segments(def);
        return list;
    }

    /// <summary>Check box for keeping the hatch boundary, backed by the command defaults.</summary>
    private Control RetainBoundaryCheck()
    {
        // The handler writes straight into the defaults object captured here and does not go
        // through Apply.
        CommandDefaults d = _defaults;
        CheckBox cb = new() { Name = Str.Bdl, Content = Str.BdM, IsChecked = d.HatchRetainBoundary };
        // An indeterminate (null) state counts as false.
        cb.IsCheckedChanged += (_, _) => d.HatchRetainBoundary = cb.IsChecked == true;
        return cb;
    }

    /// <summary>The hatch gallery: pattern swatches wrapped in a scroll area, with the
    /// library buttons and their popup docked beside it.</summary>
    private Control HatchGallery(bool editHatch)
    {
        Hatch? selHatch = HatchOf(editHatch);
        // This pattern decides which tile starts checked and which row the gallery scrolls to.
        string pattern = selHatch is not null ? HatchEditing.PatternOf(selHatch) : HatchEditing.PatternOf(_defaults);
        // OrderBy on a bool key puts false first, so the solid pattern leads. Because the sort is
        // stable, every other name keeps its gallery order.
        List<string> names = HatchEditing.GalleryNames(HatchPatterns).OrderBy(n => n != JalteTia.Core.Drawing.PnpInfo.PatternSolid).ToList();
        WrapPanel panel = new() { Name = Str.g1a32b61f9d605b90, Width = 304, Orientation = Orientation.Horizontal };
        foreach (string n in names)
            panel.Children.Add(GalleryButton(n, pattern, editHatch, Str.BdN, null));

        ScrollViewer scroll = new()
        {
            Name = Str.gc66ecfcd541b269d,
            Width = 304,
            Height = fXw,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            Content = panel,
        };
        // Dividing by 4 treats the gallery as four tiles per row. A pattern that is not found
        // gives -1, clamped to 0 (the top row). For example, index 9 gives row 2, so the offset is
        // 2 * fXX.
        int row = Math.Max(0, names.FindIndex(n => n.Equals(pattern, StringComparison.OrdinalIgnoreCase))) / 4;
        // The scroll position is applied once the viewer has loaded, and again each time the popup
        // opens.
        scroll.Loaded += (_, _) => scroll.Offset = new Avalonia.Vector(0, row * fXX);

        Popup popup = new() { Name = Str.gb88e4c20ef183b97, Placement = PlacementMode.Bottom, IsLightDismissEnabled = true };

        StackPanel browse = new()
        {
            Children =
            {
                LibraryButton(Str.ge01aff350e5824da, Str.gc9906035065548c1, Str.Bdp, PickFile),
                LibraryButton(Str.gf0dd06a29b52f318, Str.gfb9faf61d10e4e15, Str.Bdq, BrowseCatalog),
                LibraryButton(Str.gaec5cfbe5450f52d, Str.g3f3135a539380aae, Str.Bdr, BrowseAnsi),
                popup,
            },
        };
        // The browse column docks right; the scroll area, added last, takes the remaining space.
        DockPanel.SetDock(browse, Dock.Right);
        Border border = new() { Classes = { Str.g62e7f6913978a032 } };
        DockPanel outer = new() { Children = { browse, scroll } };
        border.Child = outer;

        popup.PlacementTarget = border;      // open relative to the gallery
        popup.Opened += (_, _) => scroll.Offset = new Avalonia.Vector(0, row * fXX);
        return border;
    }

    /// <summary>Gallery tile for a pattern: its name carries the tag, tooltip = display name.</summary>
    private ToggleButton GalleryButton(string pattern, string currentPattern, bool editHatch, string tag, Action? after)
    {
        // The name is the tag followed by the pattern. The tile is checked when its pattern
        // matches the current one, ignoring case.
        ToggleButton b = new()
        {
            Name = tag + pattern,
            Classes = { Str.g98ab0a726f3a7a91 },
            IsChecked = string.Equals(pattern, currentPattern, StringComparison.OrdinalIgnoreCase),
            Content = new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    new HatchSwatchView(pattern, Segments(pattern))
                        { Width = fXX, Height = fXX, HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = pattern, Classes = { Str.gbd025e28b7165834 }, MaxWidth = fwT - 20, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center },
                },
            },
        };
        ToolTip.SetTip(b, Friendly(pattern));
        // The pattern change is applied first, then the optional callback runs. The gallery passes
        // null, so nothing follows there.
        b.Click += ((_, _) => { Apply(new HatchChange { Pattern = pattern }, editHatch); after?.Invoke(); });
        return b;
    }

    /// <summary>
    /// Two pattern names map to fixed labels, and names with the shared prefix get that prefix
    /// replaced. Any other name is shown unchanged.
    /// </summary>
    private static string Friendly(string p) => p switch
    {
        Str.gcf7e656c187a9a90 => Str.g1d80b536d2539ea1,
        Str.g7652f7218fb188af => Str.gfac78c1a843177d0,
        _ when p.StartsWith(Str.gba6899c8dcbb310b, StringComparison.Ordinal) => Str.g97e6d1ae74fdeb42 + p.Substring(Str.gba6899c8dcbb310b.Length),
        _ => p,
    };

    /// <summary>
    /// These family numbers are also the fill-family combo box's SelectedIndex, so this mapping and
    /// the item order in _fillFamilies must agree.
    /// </summary>
    private static int FamilyOf(string p) => p switch
    {
        Str.gcf7e656c187a9a90 => 0,
        Str.g7652f7218fb188af => 3,
        _ when p.StartsWith(Str.gba6899c8dcbb310b, StringComparison.Ordinal) => 1,
        _ => 2,
    };

    /// <summary>
    /// Builds the property grid. Every row reads the selected hatch first and falls back to
    /// _defaults, and the enabled state of some rows depends on the family number.
    /// </summary>
    private Control HatchProperties(bool editHatch)
    {
        Hatch? selHatch = HatchOf(editHatch);
        string pattern = selHatch is not null ? HatchEditing.PatternOf(selHatch) : HatchEditing.PatternOf(_defaults);
        int fam = FamilyOf(pattern);
        // A non-null gradient here switches both colour rows to gradient colours 1 and 2.
        HatchGradient? sg = selHatch is not null
            ? selHatch.Gradient
            : _defaults.HatchGradientActive ? _defaults.HatchGradient : null;

        string t1 = selHatch?.Transparency.ToString() ?? _defaults.HatchTransparency;
        // Angle precedence: the selected hatch's gradient angle, then its pattern angle. With no
        // selection, the default gradient angle is used when a gradient is active, otherwise the
        // default hatch angle.
        double gangle = selHatch?.Gradient?.Angle ?? selHatch?.PatternAngle
            ?? (_defaults.HatchGradientActive ? _defaults.HatchGradient.Angle : _defaults.HatchAngle);
        // Angles are held in radians and shown in degrees, so π/4 becomes 45.
        double angDeg = gangle * 180.0 / Math.PI;

        bool custom = fam == 3;
        // A selected hatch's PatternScale always wins. Otherwise family 3 shows HatchSpacing and
        // every other family shows HatchScale.
        double scale = selHatch?.PatternScale ?? (custom ? _defaults.HatchSpacing : _defaults.HatchScale);

        string cg1 = selHatch is not null ? HatchEditing.ColorText(selHatch.Color) : _defaults.HatchColor;
        // A selected hatch with no background colour shows the same value that Palette uses for
        // its "none" entry.
        string cg2 = selHatch?.BackgroundColor is { } bg ? HatchEditing.ColorText(bg)
            : (selHatch is not null ? Str.g91a29fa8585f2f12 : _defaults.HatchBackground);

        Grid grid = new() { Name = Str.g12911f45978dd355, ColumnDefinitions = new(Str.ga19c7931b37e13aa), RowDefinitions = new(Str.g924abe5c6ebe95c5) };
        ComboBox cbGrad = new()
        {
            Name = Str.g5585ec963a743da4, Classes = { Str.gd82fd28ceb143c99 }, ItemsSource = _fillFamilies, SelectedIndex = fam,
        };
        ToolTip.SetTip(cbGrad, Str.gc3216dc42d54d09c);
        // The pattern captured when the grid was built is passed along. The index follows the
        // FamilyOf numbering.
        cbGrad.SelectionChanged += (_, _) =>
        {
            int i = cbGrad.SelectedIndex;
            Apply(new HatchChange { Pattern = FamilyPattern(i, pattern) }, editHatch);
        };
        grid.Children.Add(Cell(Lbl(Str.g5a1f66b107dc4ae2, Str.gc3216dc42d54d09c), 0, 0));
        grid.Children.Add(Cell(cbGrad, 0, 1));

        // Colour 1: the hatch colour, or the first gradient colour when a gradient is active.
        ComboBox cbCg1 = Palette(Str.gd2e80ec3268b166c, sg is null ? cg1 : HatchEditing.ColorText(sg.Color1), sg is null);
        ToolTip.SetTip(cbCg1, sg is null ? Str.g603409b54da863fc : Str.g7eb01627ed1c016b);
        cbCg1.SelectionChanged += (_, _) => Apply(ColorChange(HatchEditing.ColorText((CadColor)cbCg1.SelectedValue!), isGradient1: sg is null), editHatch);
        grid.Children.Add(Cell(Lbl(Str.g42a958350508bf28, sg is null ? Str.g603409b54da863fc : Str.g7eb01627ed1c016b), 1, 0));
        grid.Children.Add(Cell(cbCg1, 1, 1));

        ComboBox cbCg2;
        if (sg is not null)
        {
            cbCg2 = Palette(Str.g5cbabfb9f19870ff, HatchEditing.ColorText(sg.Color2), false);
            ToolTip.SetTip(cbCg2, Str.g0e479f6d0a62fdbb);
            cbCg2.SelectionChanged += (_, _) => Apply(ColorChange(HatchEditing.ColorText((CadColor)cbCg2.SelectedValue!), isGradient1: false), editHatch);
        }
        else
        {
            cbCg2 = Palette(Str.g5cbabfb9f19870ff, cg2, false, includeNone: true);
            // The background colour can be chosen only for families 2 and 3.
            cbCg2.IsEnabled = fam == 2 || fam == 3;   // a colour fill behind the pattern lines
            ToolTip.SetTip(cbCg2, Str.ge06a6bc96fbaffc3);
            cbCg2.SelectionChanged += (_, _) => Apply(ColorChange((string)cbCg2.SelectedValue!, isGradient1: false), editHatch);
        }
        grid.Children.Add(Cell(Lbl(Str.ge30e3c215a599a1d, sg is null ? Str.g3670961bda4d62f8 : Str.g0e479f6d0a62fdbb), 2, 0));
        grid.Children.Add(Cell(cbCg2, 2, 1));

        // A value that TryTransparency rejects, or one that is not an integer, gives 0 for the bar
        // position.
        int transparency = PropertyEdits.TryTransparency(t1, out string? ts) && int.TryParse(ts, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;

        grid.Children.Add(Cell(Lbl(Str.h93e903c2b067fdcf, Str.gb7b317944cf20307), 0, 3));
        (Control stepBar, TextBox stepBox) = LabeledTrip(Str.gf097250ea2d012aa, Str.gb7b317944cf20307, 0, fwT, transparency,
            text: t1 == Str.g91a29fa8585f2f12 ? Str.gb7b317944cf20307 : t1,
            editHatch: editHatch,
            make: v => new HatchChange { Transparency = v.ToString(CultureInfo.InvariantCulture) },
            fromText: HatchEditing.TransparencyChange);
        // The bar and its text box sit in rows 4 and 5 under the caption in row 3; the angle and
        // scale columns below follow the same layout.
        grid.Children.Add(Cell(stepBar, 0, 4));
        grid.Children.Add(Cell(stepBox, 0, 5));

        grid.Children.Add(Cell(Lbl(Str.g5e48c257c22db190, Str.h1ff6d0cec4545d1), 1, 3));
        (Control bar, TextBox box) = LabeledTrip(Str.gae3d5eccbe25222c, Str.h1ff6d0cec4545d1, 0, 359, angDeg, angDeg.ToString(Str.g0674aed345e410ee, CultureInfo.InvariantCulture),
            editHatch, v => new HatchChange { AngleDegrees = v },
            HatchEditing.AngleChange);
        // The angle bar runs from 0 to 359 degrees.
        grid.Children.Add(Cell(bar, 1, 4));
        grid.Children.Add(Cell(box, 1, 5));

        grid.Children.Add(Cell(Lbl(Str.h99942e444f352c90, custom ? Str.h57f8037acac5ce9 : Str.h4bace3eb0fefd29d), 2, 3));
        TextBlock scaleLbl = new() { Text = custom ? Str.g2291449e918202a0 : Str.gbe93f28c94e35fa4, Classes = { Str.gbd025e28b7165834, Str.g87f8ab0f3ca80c7c }, Width = fXW };
        grid.Children.Add(Cell(scaleLbl, 2, 4));
        // An entry that cannot be read falls back to 4.0 for family 3 and 2.0 otherwise.
        TextBox tbScale = Box(Str.g4cf29bb4386b2416, scale.ToString(Str.gd9ba8f18463a52d8, CultureInfo.InvariantCulture), custom ? Str.g2291449e918202a0 : Str.gbe93f28c94e35fa4,
            text => new HatchChange { Scale = ParseNumber(text) ?? (custom ? 4.0 : 2.0) }, editHatch);
        // Like the background colour, scale is editable only for families 2 and 3.
        tbScale.IsEnabled = fam == 2 || fam == 3;
        grid.Children.Add(Cell(tbScale, 2, 5));

        return grid;
    }

    /// <summary>
    /// Commas become dots before parsing, so "1,5" reads as 1.5. "1,000.5" becomes "1.000.5", which
    /// fails and gives null.
    /// </summary>
    private static double? ParseNumber(string text) => double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;

    // A change of gradient colour 1 or 2; an unreadable entry falls back to ACI 5 or 2.
    private static HatchChange ColorChange(string artifact, bool isGradient1)
    {
        // The initial value is always overwritten by the out parameter.
        CadColor c = default;
        bool ok = PropertyEdits.TryParseColor(artifact, out c);
        if (!ok) c = CadColor.FromIndex(isGradient1 ? 5 : 2);
        return isGradient1 ? new HatchChange { GradientColor1 = c } : new HatchChange { GradientColor2 = c };
    }

    /// <summary>
    /// A captioned numeric property: a <see cref="ValueBar"/> ranging from
    /// <paramref name="min"/> to <paramref name="max"/> paired with a text box whose entry is
    /// turned into a change by <paramref name="fromText"/>. Returns both controls.
    /// </summary>
    private (Control stepBar, TextBox box) LabeledTrip(
        string label, string barCaption, double min, double max, double value, string text, bool editHatch,
        Func<double, HatchChange> make, Func<string, HatchChange> fromText)
    {
        // Both control names derive from the label, with different suffixes.
        TextBox box = Box(label + CadStrings.gda0d84776b2150f0, text, barCaption, fromText, editHatch);
        ValueBar bar = new() { Name = label + CadStrings.g35f3e6f05289ccfa, Minimum = min, Maximum = max, Caption = barCaption, Width = fXW, Height = 22 };
        // last starts at the value the bar holds after assignment, so committing the starting
        // value applies nothing.
        bar.Value = value;
        double last = bar.Value;
        // While the bar moves, only the text updates (rounded to 3 decimals); nothing is applied
        // until Committed fires.
        bar.ValueChanged += ((_, v) => box.Text = FmtNum(System.Math.Round(v, 3)));
        bar.Committed += ((_, v) =>
        {
            // The comparison is exact, so committing the same value again is ignored.
            if (v == last) return;
            last = v;
            Apply(make(v), editHatch);
        });
        ToolTip.SetTip(bar, barCaption);
        return (bar, box);
    }

    /// <summary>
    /// Entries come from _hatchColorEntries, using Item1 as the artifact and Item2 as the label.
    /// The by-layer entry is left out unless byLayer is true, and includeNone puts a "none" entry
    /// first.
    /// </summary>
    private static ComboBox Palette(string name, string current, bool byLayer, bool includeNone = false)
    {
        var items = new List<ColorItem>();
        if (includeNone) items.Add(new ColorItem(Str.g3063f92fd6f1eb78, Str.g91a29fa8585f2f12));
        items.AddRange(_hatchColorEntries.Where(c => byLayer || c.Item1 != Str.be00d29f38c6e419).Select(c => new ColorItem(c.Item2, c.Item1)));
        int found = items.FindIndex(i => i.Artifact.Equals(current, StringComparison.OrdinalIgnoreCase));
        // A current value that matches no entry is appended with a label chosen by whether it is
        // the "none" value or contains a comma, and it becomes the selected item.
        if (found < 0)
        {
            items.Add(new ColorItem(current == Str.g91a29fa8585f2f12 ? Str.g09cd1aa519818085 : current.Contains(',') ? Str.g119b0fea574c87cd + current : Str.g226fee11978928e4 + current, current));
            found = items.Count - 1;
        }
        return new ComboBox
        {
            Name = name,
            Classes = { Str.gd82fd28ceb143c99 },
            ItemsSource = items,
            SelectedIndex = found,
        };
    }

    /// <summary>
    /// init holds the last committed text. Enter applies even when the text is unchanged; it then
    /// updates init, so the focus loss that follows does not apply the same text again.
    /// </summary>
    private TextBox Box(string name, string text, string tip, Func<string, HatchChange> make, bool editHatch)
    {
        TextBox tb = new()
        {
            Name = name,
            Classes = { Str.ga8c71900fe7a6182 },
            Text = text,
        };
        ToolTip.SetTip(tb, tip);
        string init = text;
        tb.KeyDown += ((_, e) => { if (e.Key == Key.Enter) { Apply(make(tb.Text ?? string.Empty), editHatch); init = tb.Text ?? string.Empty; } });
        tb.LostFocus += ((_, _) =>
        {
            if ((tb.Text ?? string.Empty) != init)
            {
                Apply(make(tb.Text ?? string.Empty), editHatch);
                init = tb.Text ?? string.Empty;
            }
        });
        return tb;
    }
}
