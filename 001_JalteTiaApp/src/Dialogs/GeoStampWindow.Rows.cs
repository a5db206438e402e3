/*
 * Builds the stamp dialog's row list and the editor for the selected row, and reports how much of
 * the sheet the stamp takes up. Refresh rebuilds one border per row of Selected, fills _colorSlot
 * with the editor for CurrentRow, then redraws the overlay. Each row border stores its index in
 * Tag; RowAt finds it by hit-testing, and the shared pressedRow field makes a click select a row
 * only when press and release land on the same row. Editors send their changes through ApplyRow or
 * Apply with a Scope. UpdateOccupancy turns the fit result into status text, a bar width and
 * theme-bound colours.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.VisualTree;
using JalteTia.App.Controls;
using JalteTia.Assistant;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;

namespace JalteTia.App.Dialogs;

public sealed partial class GeoStampWindow : UmbrellaWindow
{
    /// <summary>
    /// Index of the row under the pointer at press time, or null; every release on a row border
    /// resets it to null.
    /// </summary>
    private int? pressedRow;

    private void UpdateOccupancy(GeoStampModel model)
    {
        // The fit is computed for the sheet described by both parts of _sheet.
        var d = GeoSheet.StampFit(model, _sheet.Item1, _sheet.Item2);
        // Formatting uses the culture in Inv, so percentages and decimals follow that culture
        // rather than the machine's.
        var text = string.Create(Inv,
            $"Carimbo: {d.Occupancy:P0} da horizontal listada para o {d.Format}");
        // A tiny tolerance keeps rounding noise from counting as scaling, so a factor of
        // 0.9999999995 still ends the sentence with a plain period.
        if (d.Factor < 0.999999999)
        {
            text += d.Fits
                       ? string.Create(Inv, $", {d.TextMm:0.#} mm de texto (reduzido, mínimo 1,8 mm)")
                       : string.Create(Inv, $", {d.TextMm:0.#} mm de texto (mínimo {1.8:0.#} mm, excede)");
        }
        else
        {
            text += ".";
        }
        // The signature total comes from a model with the signature areas laid out for the stamp
        // width, so it sums the drawn heights and not the stored ones.
        if (GeoStamp.HasSignatureAreas(model))
        {
            var drawn = GeoStamp.WithSignatureAreas(
                model, GeoSheetSchemes.StampWidth(model, _sheet.Item1.Frame(_sheet.Item2)));
            var signatures = drawn.Rows.Where(GeoStamp.IsSignatureRow).Sum(row => row.Height);
            text += string.Create(Inv, $" · assinaturas {signatures:0.#} mm (assumida)")
                  + (d.Fits ? "." : " — não cabe como área de assinatura");
        }
        _preview3d.Text = text;
        OccupancyFraction = d.Occupancy;
        // The same kind of tolerance on the other side means an occupancy of 1.0000000005 is not
        // flagged as over.
        OccupancyOver = d.Occupancy > 1.000000001;
        // The clamp keeps the bar inside the preview: an occupancy of 1.3 fills the whole
        // PreviewWidth and a negative one gives zero width.
        _occupancyBar.Width = PreviewWidth * Math.Clamp(d.Occupancy, 0, 1);
        // The old bindings are disposed before new ones are made, so calling this again does not
        // leave earlier bindings attached to the same properties.
        _previewSubscription?.Dispose();
        _catalogueSubscription?.Dispose();
        _preview3d.Classes.Set("over", OccupancyOver);
        // The bar colour is bound to a resource observable instead of set once, so it follows
        // theme resource changes.
        _catalogueSubscription = _occupancyBar.Bind(Border.BackgroundProperty,
            _occupancyBar.GetResourceObservable(OccupancyOver
                ? UmbrellaResources.OccupancyOver
                : UmbrellaResources.OccupancyOk));
        if (OccupancyOver)
        {
            _previewSubscription = _preview3d.Bind(TextBlock.ForegroundProperty,
                _preview3d.GetResourceObservable(UmbrellaResources.OccupancyOver));
        }
        else
        {
            // With no binding, the local foreground is cleared so the text falls back to its
            // styled colour.
            _previewSubscription = null;
            _preview3d.ClearValue(TextBlock.ForegroundProperty);
        }
    }

    private void Refresh()
    {
        // Rows are rebuilt before the editor so both reflect the same Selected model and
        // _selectedRow.
        RebuildRows();
        _colorSlot.Content = (CurrentRow is { } row ? BuildRowEditor(_selectedRow, row) : null);
        RedrawOverlay(null);
    }

    private void RebuildRows()
    {
        // The whole list is recreated on every call; row index r becomes both the border name
        // suffix and its Tag.
        _colorPanel.Children.Clear();
        var rows = Selected.Rows;
        for (var r = 0; r < rows.Count; r++) _colorPanel.Children.Add(BuildRow(r, rows[r]));
    }

    private Border BuildRow(int r, GeoStampRow row)
    {
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3,
            ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center };
        foreach (var cell in row.Cells)
        {
            var label = new Border { Padding = new Thickness(4, 0), CornerRadius = new CornerRadius(2),
                Child = new TextBlock { Text = CellLabel(cell, true), Classes = { "micro" } } };
            label.Bind(Border.BackgroundProperty,
                label.GetResourceObservable(UmbrellaResources.RaisedBackground));
            inner.Children.Add(label);
        }
        // Signature rows show the laid-out height from SignatureHeight, because their stored
        // height may differ from what is drawn.
        var width = new TextBlock
        {
            Text = (GeoStamp.IsSignatureRow(row) ? SignatureHeight(r) : row.Height).ToString("0.#", Inv) + "\u2550",
            Classes = { "mono" }, VerticalAlignment = VerticalAlignment.Center
        };
        var style = new TextBlock { Text = GeoStampBoxStyles.Label(row.Style),
            Classes = { "micro", "mono" }, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis };
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children = { width, inner, style }
        };
        // The height column shares its width with other grids in the same shared-size group, so
        // the columns line up, and it is never narrower than 52.
        grid.ColumnDefinitions[0].SharedSizeGroup = "geoStamp";
        grid.ColumnDefinitions[0].MinWidth = 52;
        Grid.SetColumn(inner, 1);
        Grid.SetColumn(style, 2);
        // The int Tag is what RowAt looks for; the cell labels above carry no Tag, so a hit on
        // them resolves to this border.
        var border = new Border
        {
            Name = $"geoStampRow{r}",
            Tag = r,
            Height = 22,
            Padding = new Thickness(4, 0, 6, 0),
            Child = grid,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(2, 0, 0, 0)
        };
        if (r == _selectedRow)
        {
            border.Classes.Add("selected");
            border.Bind(Border.BackgroundProperty,
                border.GetResourceObservable(UmbrellaResources.AccentFramed));
            border.Bind(Border.BorderBrushProperty,
                border.GetResourceObservable(UmbrellaResources.AccentBrushKey));
        }
        // Positions are taken relative to the window, so press and release are both hit-tested in
        // the same space.
        border.PointerPressed += (_, e) => pressedRow = RowAt(e.GetPosition(this));
        border.PointerReleased += (_, e) =>
        {
            // Pressing on one row and releasing on another selects nothing.
            if (pressedRow == r && RowAt(e.GetPosition(this)) == r) SelectRow(r);
            pressedRow = null;
        };
        return border;
    }

    private int? RowAt(Point p)
    {
        // Walks up from the hit visual to the first Border whose Tag is an int; null when nothing
        // is hit or no such ancestor exists.
        var hit = this.InputHitTest(p) as Visual;
        var row = hit?.GetSelfAndVisualAncestors().OfType<Border>()
            .FirstOrDefault(b => b.Tag is int);
        return row?.Tag is int i ? i : null;
    }

    private (int Index, int Cell)? CellAt(Point p)
    {
        var hit = this.InputHitTest(p) as Visual;
        // Same walk as RowAt, but matches a Border tagged with an (int, int) pair.
        var cell = hit?.GetSelfAndVisualAncestors().OfType<Border>()
            .FirstOrDefault(b => b.Tag is ValueTuple<int, int>);
        return cell?.Tag is ValueTuple<int, int> t ? t : null;
    }

    private double SignatureHeight(int i)
    {
        // The laid-out model is rebuilt on every call; an index outside its rows gives 0.
        var drawn = GeoStamp.WithSignatureAreas(
            Selected, GeoSheetSchemes.StampWidth(Selected, _sheet.Item1.Frame(_sheet.Item2)));
        return i is >= 0 && i < drawn.Rows.Count ? drawn.Rows[i].Height : 0;
    }

    /// <summary>A signature row's editor — the number of signers and the
    /// height of its signature areas, shown read-only.</summary>
    private Control BuildSignatureEditor(int i, GeoStampRow row)
    {
        var panel = new StackPanel { Spacing = 6 };
        // First throws if the row holds no signature cell, so this editor must only be built for
        // signature rows.
        var signature = row.Cells.First(IsSignatureCell);
        var signers = new NumberField(
            "Nº de assinaturas", 2, 6, 1, 0, "", 90) { Value = GeoStamp.Signers(signature) };
        // The field's value is rounded to a whole number of signers before it is applied.
        signers.ValueChanged += (_, e) => SetSigners(i, (int)Math.Round(e));
        // Disabled, so the area height is display only and cannot be edited here.
        var signHeight = new NumberField("Altura do espaço", 2, 200, 0.5, 2, MmUnit, 90)
        {
            Value = SignatureHeight(i),
            IsEnabled = false
        };
        var adjust = new Button { Name = "geoStampRowHeights", Content = "\u2195",
            Padding = new Thickness(7, 1) };
        var note = new TextBlock { Name = "geoStampRowHeightsNote", Text =
            "Áreas de assinatura proporcionais.",
            TextWrapping = TextWrapping.Wrap, Classes = { "mono", "micro" }, IsVisible = false };
        ToolTip.SetTip(adjust, note.Text);
        // The button appends a new signature row and hides the note again.
        adjust.Click += (_, _) =>
        {
            AddSignatureRow();
            note.IsVisible = false;
        };
        var capacity = new FieldGrid(4);
        capacity.Add("Assinaturas", signers, null,
            "Um campo único: aumentar separa mais uma área e mudar a quantidade reparte tudo de novo.");
        capacity.Add("Altura da área", signHeight, MmUnit,
            "Soma das áreas de assinatura, recalculada a cada nova.");
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { capacity, adjust }
        });
        panel.Children.Add(note);
        panel.Children.Add(BuildCellList(i, row));
        return panel;
    }

    /// <summary>Sets the number of signers of a signature row; other rows
    /// are left alone.</summary>
    public void SetSigners(int row, int n)
    {
        // Out-of-range indexes and rows that are not signature rows are ignored.
        if (row >= 0 && row < Selected.Rows.Count && GeoStamp.IsSignatureRow(Selected.Rows[row]))
        {
            // Each signature cell in the row gets Span n; the other cells are kept as they are.
            ApplyRow(row, r => r with { Cells = r.Cells.Select(c => IsSignatureCell(c) ? c with { Span = n } : c).ToList() }, Scope.List);
        }
    }

    public void AddSignatureRow()
    {
        // The new row uses SealRowHeight and holds one signature cell of span 4; it then becomes
        // the selected row, with no cell selected.
        Apply(m => m with { Rows = m.Rows.Append(new GeoStampRow(GeoStamp.SealRowHeight, [new GeoStampCell(SignatureTokens[0], Span: 4)])).ToList() }, Scope.Preview);
        _selectedRow = Selected.Rows.Count - 1;
        _selectedCell = -1;
        Refresh();
    }

    private Control BuildRowEditor(int i, GeoStampRow row)
    {
        if (GeoStamp.IsSignatureRow(row)) return BuildSignatureEditor(i, row);
        var panel = new StackPanel { Spacing = 6 };
        var height = new NumberField("Altura do quadro", 2, 200, 0.5, 2, MmUnit, 90)
            { Value = row.Height };
        // With a unit of 0.5, for example, 7.3 becomes 7.5 and 7.25 also becomes 7.5.
        height.ValueChanged += (_, e) =>
        {
            // The typed height is snapped to the nearest multiple of GridUnit. A
            // value exactly halfway between two multiples goes to the larger one.
            ApplyRow(i, r => r with { Height = Math.Round(e / GridUnit, MidpointRounding.AwayFromZero) * GridUnit },
                Scope.List);
        };
        // The index is -1 when the row's style is not in StyleOrder, and the range check in the
        // handler then ignores it.
        var sty = new ComboBox { Name = "geoStampRowStyle", Classes = { "ctl" }, Width = 170,
            ItemsSource = StyleOrder.Select(GeoStampBoxStyles.Label).ToList(),
            SelectedIndex = Array.IndexOf(StyleOrder, row.Style) };
        sty.SelectionChanged += (_, _) =>
        {
            var index = sty.SelectedIndex;
            if (index >= 0 && index < StyleOrder.Length)
            {
                ApplyRow(i, r => r with { Style = StyleOrder[index] }, Scope.List);
            }
        };
        var box = new FieldGrid(4);
        box.Add("Altura", height, MmUnit, "Altura do quadro.");
        box.Add("Estilo", sty);
        panel.Children.Add(box);
        panel.Children.Add(BuildRowFillEditor(i, row));
        panel.Children.Add(BuildRowActions(i, row));
        // A cell editor is added only when _selectedCell points at a real cell of this row; -1
        // means no cell is selected.
        if (_selectedCell >= 0 && _selectedCell < row.Cells.Count)
            panel.Children.Add(BuildCellEditor(i, _selectedCell, row.Cells[_selectedCell]));
        panel.Children.Add(BuildCellList(i, row));
        if (TextMode)
        {
            var spec = new TextBox { Name = "geoStampRowSpec", Classes = { "ctl" },
                Text = row.Spec };
            var extra = new TextBox { Name = "geoStampRowExtra", Classes = { "ctl" },
                Text = row.Details, Watermark = "→" };
            // Spec commits on focus loss or Enter and passes the height the row had when this
            // editor was built.
            spec.LostFocus += (_, _) => SetRow(i, row.Height, spec.Text ?? "");
            spec.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    SetRow(i, row.Height, spec.Text ?? "");
                }
            };
            extra.LostFocus += (_, _) => SetRowDetails(i, extra.Text ?? "");
            var texts = new FieldGrid(2);
            texts.Add("Texto", spec, null);
            texts.Add("Aux.", extra, null);
            panel.Children.Add(texts);
        }
        return panel;
    }
}
