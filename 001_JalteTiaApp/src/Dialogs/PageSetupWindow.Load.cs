using System.Globalization;
using JalteTia.Core.Model;

namespace JalteTia.App.Dialogs;

public sealed partial class PageSetupWindow
{
    /// <summary>
    /// Shows <paramref name="page"/> in the form and makes it the setup the next
    /// <see cref="Build"/> starts from: device, paper, orientation, area, offsets, scale, style
    /// sheet and options. Change events are held back while the controls are filled.
    /// </summary>
    private void Load(PageSetup page)
    {
        CultureInfo culture = CultureInfo.InvariantCulture;
        _suppressEvents = true;
        _page = page.Clone();

        // The built-in devices first, then the context's printers; a device the page names that
        // is not installed is still listed so the page keeps it.
        _devices.Clear();
        _devices.AddRange(new[] { PageSetup.NoDevice, PageSetup.PdfDevice, PageSetup.PngDevice }.Concat(_context.Printers).Distinct());
        if (!_devices.Contains(page.Device))
            _devices.Add(page.Device);
        _deviceCombo.ItemsSource = _devices.Select(PageSetup.DeviceName).ToList();
        _deviceCombo.SelectedIndex = _devices.IndexOf(page.Device);

        // A paper not among the stock sizes selects the custom entry past them.
        int paperIndex = PaperSizes.All.ToList().FindIndex(paper => paper.Name == page.PaperName);
        _originalPaperIndex = paperIndex >= 0 ? paperIndex : PaperSizes.All.Count;
        _paperCombo.SelectedIndex = _originalPaperIndex;
        _paperWidthBox.Text = page.PaperWidth.ToString(culture);
        _paperHeightBox.Text = page.PaperHeight.ToString(culture);
        _landscapeRadio.IsChecked = page.Landscape;
        _portraitRadio.IsChecked = !page.Landscape;
        _upsideDownCheck.IsChecked = page.UpsideDown;

        // Model space has no layout to plot, a layout no limits.
        _areas.Clear();
        _areas.AddRange(Enum.GetValues<PlotArea>().Where(area => area != (_context.Model ? PlotArea.Layout : PlotArea.Limits)));
        if (!_areas.Contains(page.Area))
            _areas.Add(page.Area);
        _areaCombo.ItemsSource = _areas.Select(area => area.ToString()).ToList();
        _areaCombo.SelectedIndex = _areas.IndexOf(page.Area);
        _centerCheck.IsChecked = page.Centered;
        _offsetXBox.Text = page.OriginX.ToString(culture);
        _offsetYBox.Text = page.OriginY.ToString(culture);

        // The scales are "paper:drawing" ratios, the page's own first.
        string current = page.PaperUnits.ToString(culture) + ":" + page.DrawingUnits.ToString(culture);
        _scaleCombo.ItemsSource = new[] { current }
            .Concat(ViewportScales.Standard.Select(scale => scale.Factor <= 1
                ? "1:" + (1 / scale.Factor).ToString(culture)
                : scale.Factor.ToString(culture) + ":1"))
            .Distinct().ToList();
        _scaleCombo.SelectedIndex = 0;
        _fitCheck.IsChecked = page.FitToPaper;
        _scaleLineWeightsCheck.IsChecked = page.ScaleLineWeights;

        // Index 0 of the style combo is the "none" entry.
        _styleSheets.Clear();
        _styleSheets.AddRange(_context.PlotStyles);
        if (page.StyleSheet.Length > 0 && !_styleSheets.Contains(page.StyleSheet, StringComparer.OrdinalIgnoreCase))
            _styleSheets.Add(page.StyleSheet);
        _styleCombo.ItemsSource = new[] { cpk.iqh.Cq() }.Concat(_styleSheets).ToList();
        _styleCombo.SelectedIndex = _styleSheets.FindIndex(style => string.Equals(style, page.StyleSheet, StringComparison.OrdinalIgnoreCase)) + 1;
        _lineWeightsCheck.IsChecked = page.PlotLineWeights;
        _plotStylesCheck.IsChecked = page.PlotWithStyles;
        _paperSpaceLastCheck.IsChecked = page.PaperSpaceLast;
        _hidePaperSpaceCheck.IsChecked = page.HidePaperSpaceObjects;

        _suppressEvents = false;
        Refresh();
    }
}
