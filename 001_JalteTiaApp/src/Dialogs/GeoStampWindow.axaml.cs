/*
 * Handles the stamp designer's preview overlay, its editor controls and the helpers that turn
 * stamp data into display text. Pointer handlers share two pieces of drag state:
 * `_columnDragPending` for a row-height drag and `_columnDrag` for a pressed cell. Move updates
 * the cursor and guide line while a drag runs, and release clears that state and applies either
 * `SetRowHeight` or `MoveCell`. Editor handlers pass `Change` a lambda that returns an updated
 * model built with `with`, plus a `Scope` value, or they call `Recompute`. Static helpers map
 * sides, fill kinds, colors and field labels to the strings the controls show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

/// <summary>The layout designer for the equipment GEO stamp.</summary>
public sealed partial class GeoStampWindow : UmbrellaWindow
{
    /// <summary>
    /// Culture that `CellLabel` uses when it formats a cell weight.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.GetCultureInfo(cpk.iqh.bR());
    private static readonly string[] SignatureTokens = { "signature", "signature-visible" };

    /// <summary>
    /// `Enum.GetValues` returns values in declaration order, and `OutlineChanged` indexes
    /// `OutlineOrder` by combo position, so the combo items must follow that order.
    /// </summary>
    private static readonly GeoStampBoxStyle[] StyleOrder = Enum.GetValues<GeoStampBoxStyle>();
    private static readonly GeoStampOutline[] OutlineOrder = Enum.GetValues<GeoStampOutline>();

    private static readonly (string, string)[] Presets =
    {
        (cpk.iqh.bTq(), cpk.iqh.bTR()),
        (cpk.iqh.BPy(), cpk.iqh.bTr()),
        (cpk.iqh.bTS(), cpk.iqh.bTr()),
        (cpk.iqh.bTs(), cpk.iqh.bTr()),
        (cpk.iqh.bTT(), cpk.iqh.bTr()),
        (cpk.iqh.bTt(), cpk.iqh.brl()),
    };

    //Hovering a row edge (or dragging one) shows the resize cursor; a drag also draws the guide line.
    private void OverlayPointerMoved(object? sender, PointerEventArgs e)
    {
        // Overlay coordinates are kept for the guide line. `ToImage` converts them for hit tests
        // and yields nothing outside the image, which gives the default cursor.
        var at = e.GetPosition(_previewPane.Overlay);
        var overlay = _previewPane.Overlay;
        overlay.Cursor = _columnDragPending.HasValue || (_previewPane.ToImage(at) is { } point && RowEdges().Any(edge => IsOverRowEdge(edge, point)))
            ? new Cursor(StandardCursorType.SizeNorthSouth)
            : Cursor.Default;
        // The guide follows the pointer only while a row-height drag is pending.
        if (_columnDragPending.HasValue) RedrawOverlay(at.Y);
    }

    //Ends a row-height drag, or moves the clicked cell before/after the cell it was released on.
    private void OverlayPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        var at = e.GetPosition(_previewPane.Overlay);
        // The drag tuple holds the row index, the image fraction at press time and the row height
        // at press time, as the formula below uses them.
        if (_columnDragPending is { } drag)
        {
            _columnDragPending = null;
            var image = _previewPane.ImageRect;
            var preview = CurrentPreview;
            // An empty image or a zero scale would divide by zero, so the release just ends the
            // drag without changing the height.
            if (preview != null && image.Height > 0 && preview.MmToFraction > 0)
            {
                var fraction = (at.Y - image.Y) / image.Height;
                // Example: image.Y=10, Height=200, at.Y=70 gives fraction 0.3; with a start
                // fraction of 0.25 and MmToFraction 0.01, the row grows by 0.05/0.01 = 5 mm.
                SetRowHeight(drag.Item1, drag.Item3 + (fraction - drag.Item2) / preview.MmToFraction);
                SelectRow(drag.Item1);
            }
            // Returning here stops the release that ends a row drag from also being handled as a
            // cell move.
            return;
        }

        if (_columnDrag is not { } click) return;
        _columnDrag = null;
        // A release within 4 pixels of the press point counts as a plain click, so nothing moves.
        if (Point.Distance(at, click.Item3) < 4) return;
        if (_previewPane.ToImage(at) is not { } point) return;
        var target = BoxAt(point);
        // Dropping outside every box, or back onto the dragged cell itself, leaves the layout
        // unchanged.
        if (target == null || (target.Row == click.Item1 && target.Cell == click.Item2)) return;
        // A release right of the target's centre inserts after it: on cell 2 it passes index 3,
        // otherwise index 2.
        MoveCell(click.Item1, click.Item2, target.Row, target.Cell + (point.X > target.Area.Center.X ? 1 : 0));
    }

    private void RedrawOverlay(double? guideY = null)
    {
        var overlay = _previewPane.Overlay;
        // The overlay is rebuilt from scratch on every call, so old frames and the old guide
        // disappear before anything new is drawn.
        overlay.Children.Clear();
        var preview = CurrentPreview;
        if (preview == null) return;

        var selection = preview.Boxes.Where(IsSelected).ToList();
        if (selection.Count > 0)
        {
            // The selected areas are unioned into one rectangle so a single frame surrounds them.
            // `Aggregate` without a seed is only reached when the list is non-empty.
            var bounds = selection.Select(b => b.Area).Aggregate((x, y) => x.Union(y));
            AddFrame(overlay, bounds, cpk.iqh.rd(), 1, cpk.iqh.bTJ());
        }

        // _selectedRow and _selectedCell are matched against each box's row and cell. With _selectedCell at -1, no box matches
        // and no focus frame is drawn.
        var focus = preview.Boxes.FirstOrDefault(b => b.Row == _selectedRow && b.Cell == _selectedCell);
        // The focused cell gets a thicker frame (2) than the selection frame (1).
        if (focus != null) AddFrame(overlay, focus.Area, cpk.iqh.rd(), 2, cpk.iqh.bTj());

        // Only the drag path passes `guideY`, so every other redraw shows no guide. The line spans
        // the full image width at the pointer height.
        if (guideY is { } y)
        {
            var image = _previewPane.ImageRect;
            var line = new Line
            {
                StartPoint = new Point(image.X, y),
                EndPoint = new Point(image.Right, y),
                StrokeThickness = 1,
                StrokeDashArray = new AvaloniaList<double> { 4, 2 },
                IsHitTestVisible = false,
            };
            // Binding the stroke to a resource observable makes the line recolour when that
            // resource changes.
            line.Bind(Shape.StrokeProperty, line.GetResourceObservable(cpk.iqh.rd()));
            overlay.Children.Add(line);
        }
    }

    /// <summary>
    /// A true colour wins when present. Otherwise the ACI index is used, falling back to 8 when the
    /// fill or its colour is null.
    /// </summary>
    private static WindowColor ColorOf(GeoStampFill? fill)
        => fill?.TrueColor is { } rgb ? WindowColor.FromRgb(rgb.Item1, rgb.Item2, rgb.Item3) : WindowColor.FromAci(fill?.Color ?? 8);

    private static WindowColorBox ColorBox(string name, bool aciOnly)
    {
        var box = new WindowColorBox(name) { AciOnly = aciOnly, MinWidth = 130 };
        box.Classes.Add(cpk.iqh.qE());
        return box;
    }

    private static PictogramChoice SidePicker(string selected)
        => new PictogramChoice(selected, true, new[]
        {
            (cpk.iqh.bTK(), cpk.iqh.bsw(), cpk.iqh.bTk()),
            (cpk.iqh.bTL(), cpk.iqh.bTl(), cpk.iqh.bTM()),
            (cpk.iqh.bTm(), cpk.iqh.bTN(), cpk.iqh.bTn()),
        });

    /// <summary>
    /// Inverse of `ParseSide`. Left and any unlisted side share the same key, and `ParseSide` turns
    /// unknown keys back into Left.
    /// </summary>
    private static string SideKey(GeoStampSide side) => side switch
    {
        GeoStampSide.Top => cpk.iqh.bTL(),
        GeoStampSide.Bottom => cpk.iqh.bTm(),
        _ => cpk.iqh.bTK(),
    };

    private static GeoStampSide ParseSide(string key)
    {
        if (key == cpk.iqh.bTL()) return GeoStampSide.Top;
        if (key == cpk.iqh.bTm()) return GeoStampSide.Bottom;
        return GeoStampSide.Left;
    }

    private static string FillKindName(GeoStampFillKind kind) => kind switch
    {
        GeoStampFillKind.Solid => cpk.iqh.FD(),
        GeoStampFillKind.Hatch => cpk.iqh.Fe(),
        GeoStampFillKind.Zebra => cpk.iqh.bCP(),
        _ => cpk.iqh.UW(),
    };

    /// <summary>
    /// A cell whose Field differs from the marker value shows its caption without trailing colons,
    /// or the field's label when the caption is empty. Other cells show their own text, wrapped and
    /// with one substring replaced.
    /// </summary>
    private static string CellLabel(GeoStampCell cell, bool withWeight)
    {
        string label;
        if (cell.Field != cpk.iqh.gA())
        {
            var caption = cell.Caption;
            label = caption is { Length: > 0 } ? caption.TrimEnd(':') : FieldLabel(GeoStamp.Field(cell.Field)).Item1;
        }
        else
        {
            label = cpk.iqh.BG() + (cell.Text ?? string.Empty).Replace(cpk.iqh.Cg(), cpk.iqh.BM(), StringComparison.Ordinal) + cpk.iqh.BG();
        }

        // The weight suffix appears only when it is requested and the weight is not 1.
        if (!withWeight || cell.Weight == 1) return label;
        return label + cpk.iqh.bTO() + cell.Weight.ToString(cpk.iqh.eT(), Inv);
    }

    private static (string Label, string Source) FieldLabel(GeoStampField? field)
    {
        if (field == null) return (cpk.iqh.FX(), string.Empty);

        // A label split needs a match after position 0 and a closing ')'. The part before the
        // match becomes the label, and the part between open+2 and the final ')' becomes the
        // source. Example: open=5 in a 12-character label gives start 7 and a 4-character source.
        var open = field.Label.IndexOf(cpk.iqh.fe(), StringComparison.Ordinal);
        if (open > 0 && field.Label.EndsWith(')'))
        {
            var start = open + 2;
            return (field.Label.Substring(0, open), field.Label.Substring(start, field.Label.Length - 1 - start));
        }

        // Labels that do not split take their source text from `field.Source`, with a default for
        // any other value.
        var source = field.Source switch
        {
            GeoStampSource.Modelo => cpk.iqh.Vv(),
            GeoStampSource.Arquivo => cpk.iqh.VW(),
            GeoStampSource.Planta => cpk.iqh.bTo(),
            GeoStampSource.Projeto => cpk.iqh.bTP(),
            GeoStampSource.Imovel => cpk.iqh.bTp(),
            _ => cpk.iqh.bTQ(),
        };
        return (field.Label, source);
    }

    private void StampSelectionChanged(object? s, SelectionChangedEventArgs e)
    {
        // Events that leave no stamp selected are ignored. A new stamp starts on row 0 with cell
        // -1, so no cell is focused after loading.
        if (SelectedId != null)
        {
            _selectedRow = 0;
            _selectedCell = -1;
            LoadSelected();
        }
    }

    private async void LoadStyleAsync(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The picker delegates are optional; a missing delegate or a null result from the picker
        // imports nothing.
        var path = PickImport == null ? null : await PickImport();
        if (path != null) Import(path);
    }

    private async void ExportAsync(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Same pattern as import: no delegate or a null path exports nothing.
        var path = PickExport == null ? null : await PickExport();
        if (path != null) Export(path);
    }

    private void NewInvoked(object? s, Avalonia.Interactivity.RoutedEventArgs e) => CreateNew();
    private void DeleteInvoked(object? s, Avalonia.Interactivity.RoutedEventArgs e) => DeleteSelected();
    private void LoadCurrentInvoked(object? s, Avalonia.Interactivity.RoutedEventArgs e) => Open();
    private void AcceptInvoked(object? s, Avalonia.Interactivity.RoutedEventArgs e) => Accept();
    private void CancelInvoked(object? s, Avalonia.Interactivity.RoutedEventArgs e) => Close(false);

    private void OverlayInvalidated(object? sender, EventArgs e) => RedrawOverlay();
    private void DuplicateInvoked(object? s, Avalonia.Interactivity.RoutedEventArgs e) => Duplicate();

    private void NameChanged(object? s, Avalonia.Controls.TextChangedEventArgs e)
        => Change(m => m with { Name = _title.Text?.Trim() is { Length: > 0 } t ? t : m.Name }, Scope.Preview);

    private void LayoutChanged(object? s, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        // A combo index of -1 (nothing selected) is ignored. Index 1 makes a 180-wide column,
        // index 2 makes a non-column with width 0, and any other index makes a non-column 180
        // wide.
        if (_style.SelectedIndex < 0) return;
        Change(m => _style.SelectedIndex switch
        {
            1 => m with { Column = true, Width = 180 },
            2 => m with { Column = false, Width = 0 },
            _ => m with { Column = false, Width = 180 },
        }, Scope.All);
    }

    private void WidthChanged(object? sender, double mm) => Change(m => m with { Column = true, Width = 180 }, Scope.All);

    /// <summary>
    /// Width is reset to 0. Negative values are stored as 0 and others are rounded to two decimals,
    /// e.g. 7.456 becomes 7.46.
    /// </summary>
    private void BlockSizeChanged(object? sender, double value) => Change(m => m with { Width = 0, StripWidth = value < 0 ? 0 : Math.Round(value, 2) }, Scope.Preview);

    //Index 0 is the custom entry; the others follow the compact candidates.
    private void CompactChanged(object? s, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        // Index 0 means no compact variant and stores an empty id. Index n maps to _models[n - 1].
        if (_scale.SelectedIndex >= 0) Change(m => m with { Compact = _scale.SelectedIndex == 0 ? string.Empty : _models[_scale.SelectedIndex - 1].Id }, Scope.Preview);
    }

    private void FontChanged(object? s, Avalonia.Interactivity.RoutedEventArgs e) => Change(m => m with { Font = _block.Text?.Trim() ?? string.Empty }, Scope.Preview);

    private void OutlineChanged(object? s, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        // Index -1 is skipped because it would be out of range for `OutlineOrder`.
        if (_lineType.SelectedIndex >= 0) Change(m => m with { Outline = OutlineOrder[_lineType.SelectedIndex] }, Scope.Preview);
    }

    private void CaptionUpperChanged(object? s, Avalonia.Interactivity.RoutedEventArgs e)
        => Change(m => m with { CaptionUpper = _gridRound.IsChecked.GetValueOrDefault() }, Scope.Preview);

    /// <summary>
    /// Height, number and weight edits all just trigger `Recompute`.
    /// </summary>
    private void HeightChanged(object? sender, EventArgs e) => Recompute();
    private void NumberChanged(object? sender, double value) => Recompute();
    private void WeightChanged(object? sender, EventArgs e) => Recompute();

    /// <summary>
    /// Row commands act on `_selectedRow`, and `MoveRow` receives the direction as -1 or +1.
    /// </summary>
    private void MoveRowUp(object? s, Avalonia.Interactivity.RoutedEventArgs e) => MoveRow(_selectedRow, -1);
    private void MoveRowDown(object? s, Avalonia.Interactivity.RoutedEventArgs e) => MoveRow(_selectedRow, +1);
    private void AddRowInvoked(object? s, Avalonia.Interactivity.RoutedEventArgs e) => AddRow();
    private void AddSignatureRowInvoked(object? s, Avalonia.Interactivity.RoutedEventArgs e) => AddSignatureRow();
    private void DeleteRowInvoked(object? s, Avalonia.Interactivity.RoutedEventArgs e) => RemoveRow(_selectedRow);

    //A box that maps to an existing cell spanning a single column.
    private bool IsFree(GeoStampPreviewBox b) => b.Row < Selected.Rows.Count && b.Cell < Selected.Rows[b.Row].Cells.Count
                                                 && Selected.Rows[b.Row].Cells[b.Cell].Span == 1;
}
