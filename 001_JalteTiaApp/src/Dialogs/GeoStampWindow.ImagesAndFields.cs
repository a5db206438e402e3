/*
 * Builds three parts of the stamp dialog and handles presses on its preview. The first is a
 * per-row editor for fill, accents and corners, whose controls push each edit through ApplyRow or
 * SetRowCorners. The second is a list of image slots: pending choices in ImageChanges take
 * precedence over the host's ImagePath, and SetImage records a choice, rebuilds the list and
 * refreshes the preview. The third is a field list read from the boxes of CurrentPreview, so it
 * reflects the last preview built. A left press on the preview overlay either arms a row-height
 * drag or starts a cell drag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using Path = System.IO.Path;
using JalteTia.Assistant.Engineering;
using JalteTia.App.Controls;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

public sealed partial class GeoStampWindow : UmbrellaWindow
{
    /// <summary>The fill, accent and corner part of the row editor (see <see cref="BuildRowEditor"/>).</summary>
    private Control BuildRowFillEditor(int i, GeoStampRow j)
    {
        var k = new FieldGrid(4);
        var l = new PictogramChoice(cpk.iqh.bsf(), false, new[] { (cpk.iqh.UW(), cpk.iqh.bsG(), cpk.iqh.bsg()), (cpk.iqh.FD(), cpk.iqh.bsH(), cpk.iqh.BdU()), (cpk.iqh.Fe(), cpk.iqh.bsh(), cpk.iqh.Bjo()), (cpk.iqh.bCP(), cpk.iqh.bCI(), cpk.iqh.bsI()) });
        // A row with no fill shows the name of the enum's default kind.
        l.SetSelected([FillKindName(j.Fill?.Kind ?? default(GeoStampFillKind))]);
        l.Changed += (_, _) =>
        {
            // The selected name is mapped back to its enum value; if no name matches,
            // FirstOrDefault yields the enum's default value.
            var kind = Enum.GetValues<GeoStampFillKind>().FirstOrDefault(x => FillKindName(x) == l.Selected.FirstOrDefault());
            // None removes the fill. Any other kind keeps the row's existing colour, transparency
            // and hatch settings and swaps only the kind, or starts from a new fill of that kind.
            // Only this edit is applied with Scope.Rows; the others use Scope.List.
            ApplyRow(i, r => r with { Fill = kind == GeoStampFillKind.None ? null : (r.Fill ?? new GeoStampFill(kind)) with { Kind = kind } }, Scope.Rows);
        };

        var m = ColorBox(cpk.iqh.bsi(), false);
        m.Color = ColorOf(j.Fill);
        // Colour and transparency start disabled when the row has no fill, and their handlers also
        // leave a fill-less row untouched.
        m.IsEnabled = j.Fill != null;
        m.SelectColor = b => PickColorAsync(b, false);
        m.ColorChanged += (_, _) => ApplyRow(i, r => r.Fill is null ? r : r with { Fill = r.Fill with { Color = m.Index } }, Scope.List);

        // Transparency shows 80 when there is no fill, matching the slider's default.
        var n = new TextBlock { Name = cpk.iqh.bsJ(), Text = $"{j.Fill?.Transparency ?? 80}{cpk.iqh.Pl()}", Width = 34, VerticalAlignment = VerticalAlignment.Center };
        // The slider snaps to steps of 5 between 0 and 90, so the (int) casts below always see
        // whole multiples of 5.
        var o = new Slider { Name = cpk.iqh.bsj(), Minimum = 0, Maximum = 90, TickFrequency = 5, IsSnapToTickEnabled = true, Width = 120, Value = j.Fill?.Transparency ?? 80, IsEnabled = j.Fill != null, MinHeight = 0, Height = 20 };
        o.ValueChanged += (_, _) =>
        {
            n.Text = $"{(int)o.Value}{cpk.iqh.Pl()}";
            ApplyRow(i, r => r.Fill is null ? r : r with { Fill = r.Fill with { Transparency = (int)o.Value } }, Scope.List);
        };

        k.Add(cpk.iqh.bsK(), l, cpk.iqh.bsH());
        k.Add(cpk.iqh.CK(), m, cpk.iqh.bCi(), cpk.iqh.bsk());
        k.Add(cpk.iqh.CN(), new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { o, n } }, cpk.iqh.bCJ());

        var p = j.Fill;
        // Angle and spacing fields are created only when the editor is built for a hatch fill, so
        // choosing Hatch shows them only once this editor is built again.
        if (p != null && p.Kind == GeoStampFillKind.Hatch)
        {
            var q = new NumberField(cpk.iqh.bsL(), -180, 180, 15, 0, cpk.iqh.bsl(), 90) { Value = p.Angle };
            q.ValueChanged += (_, e) => ApplyRow(i, r => r.Fill is null ? r : r with { Fill = r.Fill with { Angle = e } }, Scope.List);
            var r = new NumberField(cpk.iqh.bsM(), 0.3, 20, 0.1, 2, cpk.iqh.bbN(), 90) { Value = p.Spacing };
            r.ValueChanged += (_, e) => ApplyRow(i, row => row.Fill is null ? row : row with { Fill = row.Fill with { Spacing = e } }, Scope.List);
            k.Add(cpk.iqh.Di(), q, cpk.iqh.bsm(), cpk.iqh.bsN());
            k.Add(cpk.iqh.dV(), r, cpk.iqh.bPb(), cpk.iqh.bsn());
        }

        var t = SidePicker(cpk.iqh.bsO());
        // A row with no accents starts with no side picked.
        t.SetSelected((j.Accents ?? Array.Empty<GeoStampAccent>()).Select(AccentKey));
        // Thickness and colour are seeded from the first accent only, defaulting to 0.25 and ACI
        // colour 8.
        var s = new NumberField(cpk.iqh.bso(), 0.05, 10, 0.05, 2, cpk.iqh.bbN(), 90) { Value = j.Accents?.FirstOrDefault()?.Thickness ?? 0.25 };
        var u = ColorBox(cpk.iqh.bsP(), true);
        u.Color = WindowColor.FromAci(j.Accents?.FirstOrDefault()?.Color ?? 8);
        u.SelectColor = c => PickColorAsync(c, true);
        // Every side picked gets the same thickness and colour, as the model-wide accents do.
        void Accents() => ApplyRow(i, r => r with { Accents = t.Selected.Select(ParseSide).Select(side => new GeoStampAccent(side, s.Value, u.Index)).ToList() }, Scope.List);
        t.Changed += (_, _) => Accents();
        s.ValueChanged += (_, _) => Accents();
        u.ColorChanged += (_, _) => Accents();
        var v = new PictogramChoice(cpk.iqh.bsp(), true, new[] { (cpk.iqh.bsQ(), cpk.iqh.bsq(), cpk.iqh.bsR()), (cpk.iqh.bsr(), cpk.iqh.bsS(), cpk.iqh.bss()), (cpk.iqh.bsT(), cpk.iqh.bst(), cpk.iqh.bsU()), (cpk.iqh.bsu(), cpk.iqh.bsV(), cpk.iqh.bsv()) });
        v.SetSelected(CornerLabels(j.Corners));
        v.Changed += (_, _) =>
        {
            var corners = GeoStampCorners.None;
            // Each corner flag is set if any of that corner's labels is selected. For example,
            // picking only the top-left pictogram yields GeoStampCorners.TopLeft.
            foreach (var corner in new[] { GeoStampCorners.TopLeft, GeoStampCorners.TopRight, GeoStampCorners.BottomLeft, GeoStampCorners.BottomRight })
                if (CornerLabels(corner).Any(v.Selected.Contains)) corners |= corner;
            SetRowCorners(i, corners);
        };

        k.Add(cpk.iqh.bsW(), t, cpk.iqh.bsw(), cpk.iqh.bsX());
        k.Add(cpk.iqh.Cn(), s, cpk.iqh.bCg(), cpk.iqh.bsx());
        k.Add(cpk.iqh.brY(), u, cpk.iqh.bCi());
        k.Add(cpk.iqh.bPe(), v, cpk.iqh.brS(), cpk.iqh.bsY());
        return k;
    }

    /// <summary>
    /// Holds the slot tags listed by the last RebuildImages, stored in _signers.
    /// </summary>
    public IReadOnlyList<string> ImageTags
    {
        get => _signers;
        private set => _signers = value;
    }

    private void RebuildImages()
    {
        _valuesPanel.Children.Clear();
        // The slots come from the selected stamp. The label for each is looked up in Presets, and
        // its image comes from ImageFor, falling back to the profile default.
        var i = BrandSlots.UsedBy(Selected);
        ImageTags = i;
        var j = new FieldGrid(2);
        foreach (var k in i)
        {
            // First throws if a tag from UsedBy has no entry in Presets.
            var l = Presets.First(e => e.Item1 == k).Item2;
            // m is the explicitly chosen path (a pending change or the host's), and v adds the
            // default image as a fallback.
            var m = ImageFor(k);
            var v = m ?? CompanyProfile.DefaultImage(k);
            Bitmap n = null;
            // A missing or unreadable file leaves the frame empty rather than failing the rebuild.
            try { n = v != null && File.Exists(v) ? new Bitmap(v) : null; }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException) { n = null; }
            var o = new Border { Width = 120, Height = 44, BorderThickness = new Thickness(1), Child = new Image { Name = cpk.iqh.bsy() + k, Source = n, Stretch = Stretch.Uniform } };
            o.Bind(Border.BackgroundProperty, o.GetResourceObservable(cpk.iqh.VI()));
            o.Bind(Border.BorderBrushProperty, o.GetResourceObservable(cpk.iqh.rD()));
            // Change is enabled only in Change mode, and Clear only in Pick mode when an explicit
            // path exists.
            var p = new Button { Name = cpk.iqh.bsZ() + k, Content = cpk.iqh.bsz(), IsEnabled = Mode == Purpose.Change };
            var q = new Button { Name = cpk.iqh.bTA() + k, Content = cpk.iqh.aii(), IsEnabled = Mode == Purpose.Pick && m != null };
            p.Click += async (_, _) =>
            {
                if (PickImage is { } pick && await pick(k) is { } path) SetImage(k, path);
            };
            // Clearing stores an empty string, which ImageFor reads as null without consulting the
            // host. The slot then shows the default image if one exists.
            q.Click += (_, _) => SetImage(k, string.Empty);
            var r = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { o, p } };
            var s = CropImage;
            // Cropping needs a crop callback, an explicit image and Pick mode. The button label
            // depends on whether a stored crop already exists for that file.
            if (s != null && m != null && Mode == Purpose.Pick)
            {
                var t = new Button { Name = cpk.iqh.bTa() + k, Content = BrandCrop.Stored(m) is null ? cpk.iqh.bTb() : cpk.iqh.bTB() };
                t.Click += async (_, _) =>
                {
                    if (await s(BrandSlots.Of(k), m) is { } path) SetImage(k, path);
                };
                r.Children.Add(t);
            }
            r.Children.Add(q);
            // The caption is the chosen file's name, otherwise one text for a default image and
            // another for no image at all.
            r.Children.Add(new TextBlock { Text = m != null ? Path.GetFileName(m) : v != null ? cpk.iqh.bTc() : cpk.iqh.bTC(), Classes = { cpk.iqh.Qq(), cpk.iqh.Pc() }, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 160, TextTrimming = TextTrimming.CharacterEllipsis });
            j.Add(l, r);
        }
        // With no slots, a message is added above the grid, which is still added while empty.
        if (i.Count == 0) _valuesPanel.Children.Add(new TextBlock { Name = cpk.iqh.bTD(), Text = cpk.iqh.bTd(), Classes = { cpk.iqh.Qq(), cpk.iqh.Pc() }, TextWrapping = TextWrapping.Wrap });
        _valuesPanel.Children.Add(j);
        if (Mode == Purpose.Options) _valuesPanel.Children.Add(new TextBlock { Text = cpk.iqh.bTE(), Classes = { cpk.iqh.Qq(), cpk.iqh.Pc() }, TextWrapping = TextWrapping.Wrap });
    }

    public void SetImage(string tag, string path)
    {
        // The entry is recorded before rebuilding so that ImageFor already sees it. Refreshing the
        // preview only happens when a stamp is selected.
        ImageChanges[tag] = path;
        RebuildImages();
        if (SelectedId != null)
            RefreshPreview(Selected);
    }

    /// <summary>
    /// A pending entry wins over the host, with "" meaning explicitly none. Without an entry, the
    /// host's ImagePath callback decides, or the result is null when no callback is set.
    /// </summary>
    private string ImageFor(string i) => ImageChanges.TryGetValue(i, out var j)
        ? (j.Length == 0 ? null : j)
        : ImagePath?.Invoke(i);

    private void RebuildFields()
    {
        _attributes.Clear();
        _attributes.Header(cpk.iqh.BLt(), cpk.iqh.brR(), cpk.iqh.BDj());
        var i = new List<GeoStampFieldRow>();
        // Each distinct field in the preview gets one row. The first box found for a field
        // supplies its value, and one reserved field key is skipped.
        foreach (var j in CurrentPreview?.Boxes ?? Array.Empty<GeoStampPreviewBox>())
        {
            var k = Selected.Rows[j.Row].Cells[j.Cell].Field;
            if (k == cpk.iqh.gA() || i.Any(r => r.Field == k)) continue;
            var l = GeoStamp.Field(k);
            // Fields unknown to GeoStamp.Field are left out. The value joins the box's non-empty
            // lines with a separator.
            if (l != null)
                i.Add(new GeoStampFieldRow(k, l.Label, string.Join(cpk.iqh.bTe(), j.Content.Lines.Where(m => !string.IsNullOrEmpty(m))), l.Source, j.Content.Missing));
        }
        FieldRows = i;
        foreach (var k in i)
        {
            var l = new TextBlock { Name = cpk.iqh.bTF() + k.Field, Text = GeoStampFields.ValueText(k), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            var m = new DockPanel { Margin = new Thickness(6, 0), ClipToBounds = true };
            // A field with missing inputs gets muted text and a warning icon docked to the left of
            // its value.
            if (k.Missing.Count > 0)
            {
                l.Classes.Add(cpk.iqh.Qq());
                var v = new Icon
                {
                    Name = cpk.iqh.bTf() + k.Field,
                    Kind = cpk.iqh.bQk(),
                    Width = 12,
                    Height = 12,
                    Opacity = 0.75,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 4, 0),
                };
                ToolTip.SetTip(v, cpk.iqh.bTG());
                DockPanel.SetDock(v, Dock.Left);
                m.Children.Add(v);
            }
            m.Children.Add(l);
            var n = new TextBlock { Text = GeoStampFields.SourceName(k), Classes = { cpk.iqh.Qq(), cpk.iqh.Pc() }, Width = 110, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            var o = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { n } };
            var p = GeoStampFields.CommandOf(k);
            // The go button is shown only in Pick mode and only when the field has a command.
            var q = new Button { Name = cpk.iqh.bTg() + k.Field, Content = cpk.iqh.bTH(), Width = 76, Height = 20, MinHeight = 0, Padding = new Thickness(4, 0), IsVisible = Mode == Purpose.Pick && p != null, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(q, GeoStampFields.SourceName(k));
            // The dialog closes with the field's command and key for the host to run.
            q.Click += (_, _) =>
            {
                GoCommand = p;
                GoField = k.Field;
                Close(true);
            };
            o.Children.Add(q);
            _attributes.AddRow(k.Field, k.Label, m, o);
        }
        // c counts complete fields. For example, 3 rows with 1 missing give c = 2 and show "2"
        // plus the suffix; no rows, or no complete ones, get their own messages.
        var c = i.Count(k => k.Missing.Count == 0);
        _attributeError.Text = i.Count == 0 ? cpk.iqh.bTi() : c == 0 ? cpk.iqh.bTI() : $"{c}{cpk.iqh.bTh()}";
    }

    /// <summary>
    /// Of the boxes containing the point, the one with the smallest area wins, so a nested box is
    /// picked over the box around it.
    /// </summary>
    private GeoStampPreviewBox BoxAt(Point i) => CurrentPreview?.Boxes.Where(j => j.Area.Contains(i)).OrderBy(j => j.Area.Width * j.Area.Height).FirstOrDefault();

    /// <summary>
    /// Yields one entry per row that has text boxes, skipping signature rows (their height is derived); Top is the
    /// highest box top, Bottom the lowest box bottom and Y the lowest box top in that row.
    /// </summary>
    private IEnumerable<(int Row, double Top, double Bottom, double Y)> TextRows() => (CurrentPreview?.Boxes ?? Array.Empty<GeoStampPreviewBox>()).Where(i => i.Content.Image == null && !GeoStamp.IsSignatureRow(Selected.Rows[i.Row])).GroupBy(i => i.Row).Select(i => (i.Key, i.Min(j => j.Area.Y), i.Max(j => j.Area.Bottom), i.Max(j => j.Area.Y)));

    private void OnOverlayPointerPressed(object sender, PointerPressedEventArgs i)
    {
        // Nothing happens unless a preview exists, the left button is down and the press maps into
        // the image.
        if (CurrentPreview == null || !i.GetCurrentPoint(_previewPane.Overlay).Properties.IsLeftButtonPressed || _previewPane.ToImage(i.GetPosition(_previewPane.Overlay)) is not { } c) return;
        // d is a 4-unit margin divided by the displayed image height. For example, at 400 high d
        // is 0.01, and Max(1, …) keeps a zero height from dividing by zero.
        var d = 4d / Math.Max(1, _previewPane.ImageRect.Height);
        // Only text rows (see TextRows) can be resized by dragging; a click within
        // the margin above a row's top or below its bottom grabs that row.
        var k = TextRows().FirstOrDefault(m => m.Top - d <= c.Y && c.Y <= m.Bottom + d);
        // Without a match, FirstOrDefault returns the default tuple with Top 0, so the press falls
        // through to cell selection. A matched row only records the row, start Y and current
        // height; row dragging takes priority over cell dragging.
        if (k.Top > 0)
        { _columnDragPending = (k.Row, c.Y, Selected.Rows[k.Row].Height); i.Handled = true; return; }
        if (BoxAt(c) is {} l)
        {
            // The overlay position, not the image point, is kept as the drag's start, and the
            // pressed cell becomes the selection.
            _columnDrag = (l.Row, l.Cell, i.GetPosition(_previewPane.Overlay));
            SelectCell(l.Row, l.Cell);
            i.Handled = true;
        }
    }
}
