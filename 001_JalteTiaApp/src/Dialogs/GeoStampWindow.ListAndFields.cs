/*
 * Builds and drives the template list, the preview column and the field editors of the geo stamp
 * dialog. RefreshList fills the list box with header rows and one card per template, and keeps
 * each card's image in _cardImages so RefreshPreview can swap it after an edit. LoadSelected fills
 * the editors from the selected model while _syncingStyle is raised. Their change handlers reach
 * Apply or ApplyRow, which store an edited copy in _models, add its id to Edited, drop it from
 * Restored, refresh the preview and then, depending on Scope, reload more of the dialog. AddModel
 * and RestoreFactory update _models and the Edited and Restored sets in the same way.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using JalteTia.Licensing;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

public sealed partial class GeoStampWindow : UmbrellaWindow
{
    /// <summary>
    /// Rebuilds the whole list, so Item creates a new card Image for each template and re-registers
    /// it in _cardImages; selectId only decides which entry ends up selected.
    /// </summary>
    private void RefreshList(string selectId)
    {
        // Clearing first keeps repeated calls from duplicating entries; header items carry no Tag,
        // unlike the template items that Item builds.
        _list.Items.Clear();
        _list.Items.Add(Header(cpk.iqh.brh()));
        // Templates not matched by GeoSheetSchemes.IsLateral are listed under the first header and the
        // rest under the second, so every template appears exactly once.
        foreach (GeoStampModel model in _models.Where(i => !JalteTia.Assistant.Engineering.GeoSheetSchemes.IsLateral(i)))
        {
            _list.Items.Add(Item(model));
        }

        _list.Items.Add(Header(cpk.iqh.brI()));
        foreach (GeoStampModel model in _models.Where(i => JalteTia.Assistant.Engineering.GeoSheetSchemes.IsLateral(i)))
        {
            _list.Items.Add(Item(model));
        }

        // If the requested id is gone, for example after a refresh without it, the first template
        // is selected; this assumes _models is never empty.
        Select(_models.Any(i => string.Equals(i.Id, selectId, StringComparison.Ordinal)) ? selectId : _models[0].Id);
    }

    /// <summary>
    /// The header row is disabled and unfocusable, so it can be neither selected nor reached by
    /// keyboard among the template items; its text is upper-cased with the Inv culture.
    /// </summary>
    private static ListBoxItem Header(string text) => new()
    {
        IsEnabled = false,
        Focusable = false,
        Padding = new Thickness(6d, 6d, 6d, 2d),
        Content = new TextBlock
        {
            Text = text.ToUpper(Inv),
            Classes = { cpk.iqh.Qq(), cpk.iqh.Pc() },
            FontWeight = FontWeight.SemiBold,
        },
    };

    /// <summary>
    /// Each card is a 180 by 96 preview image above the template name; storing the image under
    /// model.Id replaces any earlier card image for that id, and Tag holds the id.
    /// </summary>
    private ListBoxItem Item(GeoStampModel model)
    {
        Image image = new() { Width = 180d, Height = 96d, Stretch = Stretch.Uniform, Source = _preview(model) };
        _cardImages[model.Id] = image;
        return new ListBoxItem
        {
            Name = cpk.iqh.bri() + model.Id,
            Tag = model.Id,
            Padding = new Thickness(4d),
            Content = new StackPanel
            {
                Spacing = 2d,
                Children =
                {
                    image,
                    new TextBlock { Text = model.Name, TextTrimming = TextTrimming.CharacterEllipsis },
                },
            },
        };
    }

    /// <summary>
    /// One ToggleButton per entry of SheetFormats is kept in _glyphs by sheet name, and the one
    /// matching the current _sheet starts checked.
    /// </summary>
    private Control BuildPreviewColumn()
    {
        StackPanel sheets = new() { Orientation = Orientation.Horizontal, Spacing = 1d };
        foreach (string sheet in SheetFormats)
        {
            ToggleButton toggle = new()
            {
                Name = cpk.iqh.brJ() + sheet,
                Content = sheet,
                Classes = { cpk.iqh.Bzk() },
                IsChecked = sheet == _sheet.Item1.Name,
            };
            // All toggles are reset on each click, so only the clicked sheet stays checked, even
            // if the click itself had just unchecked it; this gives the group radio-button
            // behaviour.
            toggle.Click += (_, _) =>
            {
                foreach ((string name, ToggleButton other) in _glyphs)
                {
                    other.IsChecked = name == sheet;
                }

                // Only the sheet part of _sheet changes; the second part is kept.
                _sheet = (AbntSheet.Named(sheet)!, _sheet.Item2);
                // The new sheet only takes effect through RefreshPreview, which passes _sheet to
                // the layout preview.
                RefreshPreview(Selected);
            };
            _glyphs[sheet] = toggle;
            sheets.Children.Add(toggle);
        }

        Border strip = new()
        {
            Name = cpk.iqh.brj(),
            Height = 6d,
            Width = PreviewWidth,
            Child = _occupancyBar,
        };
        // Binding the background to a resource observable lets the strip follow later resource
        // changes instead of keeping a one-time lookup.
        strip.Bind(Border.BackgroundProperty, strip.GetResourceObservable(cpk.iqh.aAH()), BindingPriority.LocalValue);

        Grid header = new() { ColumnDefinitions = new ColumnDefinitions(cpk.iqh.RS()) };
        TextBlock label = new() { Text = cpk.iqh.brK(), VerticalAlignment = VerticalAlignment.Center };
        label.Classes.Add(cpk.iqh.pO());
        header.Children.Add(label);
        header.Children.Add(sheets);
        // The sheet toggles go to the second column of the header grid, and the label stays in the
        // first.
        Grid.SetColumn(sheets, 1);

        StackPanel column = new() { Width = PreviewWidth, Margin = new Thickness(8d), Spacing = 4d };
        column.Children.Add(header);
        column.Children.Add(strip);
        column.Children.Add(_preview3d);
        column.Children.Add(_previewPane);
        return column;
    }

    /// <summary>
    /// The _drawBox row is added only when Mode holds its default value, so other modes show one
    /// row fewer.
    /// </summary>
    private Control BuildGeneralFields()
    {
        FieldGrid grid = new(4, true, 0d);
        grid.Add(cpk.iqh.ED(), _title, null, null, true);
        grid.Add(cpk.iqh.brk(), _style, null, null, false);
        string rotationLabel = cpk.iqh.CX();
        StackPanel rotation = new() { Orientation = Orientation.Horizontal };
        rotation.Children.Add(_gap);
        rotation.Children.Add(_gapUnit);
        grid.Add(rotationLabel, rotation, cpk.iqh.bPd(), cpk.iqh.brL(), false);
        grid.Add(cpk.iqh.brl(), _length, cpk.iqh.brM(), cpk.iqh.brm(), false);
        grid.Add(cpk.iqh.brN(), _scale, null, null, false);
        if (Mode == default)
        {
            grid.Add(cpk.iqh.BD(), _drawBox, null, null, true);
        }

        return grid;
    }

    private void WireGeneralFields()
    {
        _title.TextChanged += NameChanged;
        // The order of these three entries matches the index LoadSelected derives: 0 for a
        // non-column template with positive Width, 1 for a column template with positive Width, 2
        // when Width is zero or less.
        _style.ItemsSource = new[] { cpk.iqh.brn(), cpk.iqh.brO(), cpk.iqh.bro() };
        _style.SelectionChanged += LayoutChanged;
        _gap.ValueChanged += WidthChanged;
        _length.ValueChanged += BlockSizeChanged;
        _scale.SelectionChanged += CompactChanged;
    }

    private Control BuildStyleFields()
    {
        FieldGrid grid = new(4, true, 0d);
        grid.Add(cpk.iqh.ve(), _block, cpk.iqh.brP(), cpk.iqh.brp(), false);
        grid.Add(cpk.iqh.BjS(), _lineType, cpk.iqh.bCE(), null, false);
        grid.Add(cpk.iqh.brQ(), _lineWeight, cpk.iqh.bCF(), cpk.iqh.brq(), false);
        grid.Add(cpk.iqh.brR(), _arrowScale, cpk.iqh.bCD(), cpk.iqh.brr(), false);
        grid.Add(cpk.iqh.Dj(), _textHeight, cpk.iqh.brS(), cpk.iqh.brs(), false);
        grid.Add(cpk.iqh.OQ(), _textScale, cpk.iqh.bPb(), cpk.iqh.brT(), false);
        grid.Add(cpk.iqh.brt(), _textAngle, cpk.iqh.brU(), cpk.iqh.bru(), false);
        grid.Add(cpk.iqh.brV(), _gridFactor, cpk.iqh.brv(), cpk.iqh.brW(), false);
        grid.Add(cpk.iqh.bPf(), _gridRound, null, null, true);
        grid.Add(cpk.iqh.brw(), _gridIcon, cpk.iqh.bPc(), cpk.iqh.brX(), false);
        grid.Add(cpk.iqh.Cn(), _textWeight, cpk.iqh.bCg(), cpk.iqh.brx(), false);
        grid.Add(cpk.iqh.brY(), _color, cpk.iqh.bCi(), null, false);
        return grid;
    }

    /// <summary>
    /// Most numeric editors share NumberChanged, while _gridIcon and _color both go to
    /// WeightChanged; _block commits on LostFocus rather than on each keystroke.
    /// </summary>
    private void WireStyleFields()
    {
        _block.LostFocus += FontChanged;
        // Labels are built in OutlineOrder's order, so LoadSelected can map model.Outline to an
        // index with Array.IndexOf; an outline missing from OutlineOrder yields -1, which leaves
        // nothing selected.
        _lineType.ItemsSource = OutlineOrder.Select(GeoStampOutlines.Label).ToList();
        _lineType.SelectionChanged += OutlineChanged;
        _lineWeight.ValueChanged += NumberChanged;
        _arrowScale.ValueChanged += NumberChanged;
        _textHeight.ValueChanged += NumberChanged;
        _textScale.ValueChanged += NumberChanged;
        _textAngle.ValueChanged += NumberChanged;
        _gridFactor.ValueChanged += NumberChanged;
        _gridRound.IsCheckedChanged += CaptionUpperChanged;
        _gridIcon.Changed += WeightChanged;
        _textWeight.ValueChanged += NumberChanged;
        _color.SelectColor = c => PickColorAsync(c, true);
        _color.ColorChanged += WeightChanged;
    }

    /// <summary>
    /// Rebuilds Accents from scratch: one accent per selected side, each with the current
    /// _textWeight value and _color index. For example, two selected sides with weight 0.5 and
    /// color 250 give two accents with those same values. Scope.Preview matches no case in Apply's
    /// switch, so only the preview refreshes.
    /// </summary>
    private void ApplyAccents()
    {
        if (_syncingStyle)
        {
            return;
        }

        int color = _color.Index;
        List<GeoStampSide> sides = _gridIcon.Selected.Select(name => ParseSide(name)).ToList();
        Apply(model => model with { Accents = sides.Select(side => new GeoStampAccent(side, _textWeight.Value, color)).ToList() }, Scope.Preview);
    }

    /// <summary>
    /// The buttons row sits with the scrollable _colorPanel and _colorSlot inside a ListWithDetail,
    /// with 150 passed as its size argument.
    /// </summary>
    private Control BuildRowsEditor()
    {
        Button upButton = new() { Name = cpk.iqh.bry(), Content = cpk.iqh.rR(), Padding = new Thickness(6d, 1d) };
        Button downButton = new() { Name = cpk.iqh.brZ(), Content = cpk.iqh.ZO(), Padding = new Thickness(6d, 1d) };
        _colorToggle.VerticalAlignment = VerticalAlignment.Stretch;
        Button addButton = new() { Name = cpk.iqh.brz(), Content = cpk.iqh.bSA() };
        Button removeButton = new() { Name = cpk.iqh.bSa(), Content = cpk.iqh.aii() };
        upButton.Click += MoveRowUp;
        downButton.Click += MoveRowDown;
        Button copyButton = new() { Name = cpk.iqh.bSB(), Content = cpk.iqh.bSb() };
        addButton.Click += AddRowInvoked;
        copyButton.Click += AddSignatureRowInvoked;
        removeButton.Click += DeleteRowInvoked;
        ToolTip.SetTip(_colorToggle, cpk.iqh.bSC());
        ToolTip.SetTip(copyButton, cpk.iqh.bSc());

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 4d };
        buttons.Children.Add(_colorToggle);
        buttons.Children.Add(upButton);
        buttons.Children.Add(downButton);
        buttons.Children.Add(addButton);
        buttons.Children.Add(copyButton);
        buttons.Children.Add(removeButton);

        return new ListWithDetail(new ScrollViewer { Content = _colorPanel }, buttons, _colorSlot, 150d);
    }

    /// <summary>
    /// Does nothing when no template is selected (Index below zero).
    /// </summary>
    private void LoadSelected()
    {
        if (Index < 0)
        {
            return;
        }

        _syncingStyle = true;
        // _syncingStyle is raised while the editors are filled from the model so that their change handlers,
        // which reach Apply and ApplyAccents, return at once instead of writing each half-loaded
        // value back as an edit. It must be cleared before f, g and RefreshPreview run below.
        GeoStampModel model = Selected;
        // A template whose id is in _styleMakers is locked, so it cannot be renamed or deleted
        // here.
        bool locked = _styleMakers.Contains(model.Id);
        _title.Text = model.Name;
        _title.IsEnabled = !locked;
        // Restore is offered only for a locked template whose id is a factory id.
        _restore.IsEnabled = locked && GeoStampModels.Factory.Any(m => m.Id == model.Id);
        _deleteButton.IsEnabled = !locked;
        // Width decides first: for example, Width 0 gives index 2 whatever Column holds.
        _style.SelectedIndex = model.Width <= 0d ? 2 : model.Column ? 1 : 0;

        bool lateral = GeoSheetSchemes.IsLateral(model);
        // The gap value is not read from the model; it is set to 180 for lateral templates and to
        // 0 for the others, and the tooltip text includes the same 180.
        _gap.Value = lateral ? 180d : 0d;
        _gapUnit.Text = lateral ? cpk.iqh.bSd() : cpk.iqh.bSD();
        string tip = lateral
            ? cpk.iqh.bSe() + 180d.ToString(cpk.iqh.K()) + cpk.iqh.bSF()
            : cpk.iqh.bSE();
        ToolTip.SetTip(_gapUnit, tip);

        _length.Value = model.StripWidth;
        _scale.ItemsSource = new[] { cpk.iqh.bSf() }.Concat(_models.Select(m => m.Name)).ToList();
        // Template i sits at index i + 1 after the leading entry. An empty Compact selects 0; an
        // id not in _models makes FindIndex return -1, which also gives 0. For example, a Compact
        // equal to the id of _models[2] selects 3.
        _scale.SelectedIndex = model.Compact.Length == 0 ? 0 : Math.Max(0, _models.FindIndex(m => m.Id == model.Compact) + 1);
        _block.Text = model.Font;
        _lineType.SelectedIndex = Array.IndexOf(OutlineOrder, model.Outline);
        _lineWeight.Value = model.CaptionHeight;
        _arrowScale.Value = model.TextHeight;
        _textHeight.Value = model.Radius;
        _textScale.Value = model.Gap;
        _textAngle.Value = model.Shadow;
        _gridFactor.Value = model.CaptionSpacing;
        _gridRound.IsChecked = model.CaptionUpper;
        _gridIcon.SetSelected(model.Accents.Select(AccentKey));
        // Thickness and color come from the first accent only; with no accents, 0.5 and 250 are
        // used instead.
        _textWeight.Value = model.Accents.FirstOrDefault()?.Thickness ?? 0.5;
        _color.Color = WindowColor.FromAci(model.Accents.FirstOrDefault()?.Color ?? 250);
        // Keeps the row cursor inside the new template's rows: 5 with three rows becomes 2, and
        // with no rows Math.Max makes the bound 0, so it becomes 0.
        _selectedRow = Math.Clamp(_selectedRow, 0, Math.Max(0, model.Rows.Count - 1));
        _syncingStyle = false;
        Refresh();
        RebuildImages();
        RefreshPreview(model);
    }

    /// <summary>
    /// The edit receives the stored model and returns a copy. When Same reports no change, nothing
    /// is stored or marked. Otherwise the preview refreshes, then All reloads every editor through
    /// LoadSelected, Rows calls Refresh, List calls RebuildRows, and any other scope stops there.
    /// </summary>
    private void Apply(Func<GeoStampModel, GeoStampModel> edit, Scope scope)
    {
        if (_syncingStyle || Index < 0)
        {
            return;
        }

        int index = Index;
        GeoStampModel model = edit(_models[index]);
        if (model.Same(_models[index]))
        {
            return;
        }

        _models[index] = model;
        Edited.Add(model.Id);
        Restored.Remove(model.Id);
        RefreshPreview(model);
        switch (scope)
        {
            case Scope.All:
                LoadSelected();
                break;
            case Scope.Rows:
                Refresh();
                break;
            case Scope.List:
                RebuildRows();
                break;
        }
    }

    /// <summary>
    /// An out-of-range row is ignored. Otherwise only the item at that position is passed to edit:
    /// for row 1 of three, items 0 and 2 are kept as they are.
    /// </summary>
    private void ApplyRow(int row, Func<GeoStampRow, GeoStampRow> edit, Scope scope)
    {
        if (row < 0 || row >= Selected.Rows.Count)
        {
            return;
        }

        Apply(model => model with { Rows = model.Rows.Select((item, position) => position == row ? edit(item) : item).ToList() }, scope);
    }

    /// <summary>
    /// Card images are updated for any template that has a card, and the caption only when the card
    /// still has the image-plus-text layout Item builds. The remaining work runs only for the
    /// selected template.
    /// </summary>
    private void RefreshPreview(GeoStampModel model)
    {
        Bitmap bitmap = _preview(model);
        if (_cardImages.TryGetValue(model.Id, out Image? image))
        {
            image.Source = bitmap;
            if (image.Parent is StackPanel panel && panel.Children.Count == 2 && panel.Children[1] is TextBlock caption)
            {
                caption.Text = model.Name;
            }
        }

        if (model.Id != SelectedId)
        {
            return;
        }

        CurrentPreview = _layoutPreview?.Invoke(model, ImageChanges, _sheet);
        // The card bitmap is shown when _layoutPreview is null or yields no image.
        _previewPane.Source = CurrentPreview?.Image ?? bitmap;
        // Images are rebuilt only when the brand slots the model uses differ, in content or order,
        // from ImageTags.
        if (!BrandSlots.UsedBy(model).SequenceEqual(ImageTags))
        {
            RebuildImages();
        }

        UpdateOccupancy(model);
        RebuildFields();
        RedrawOverlay(default(double?));
    }

    /// <summary>
    /// The new template is marked as edited and selected through a full list rebuild.
    /// </summary>
    private void AddModel(GeoStampModel model)
    {
        _models.Add(model);
        Edited.Add(model.Id);
        Restored.Remove(model.Id);
        RefreshList(model.Id);
    }

    /// <summary>
    /// Does nothing when the selected id has no factory template. Otherwise the bookkeeping is the
    /// reverse of Apply's: the id leaves Edited and joins Restored before the factory copy replaces
    /// the model and the editors reload.
    /// </summary>
    private void RestoreFactory()
    {
        string id = Selected.Id;
        GeoStampModel? factory = GeoStampModels.Factory.FirstOrDefault(m => m.Id == id);
        if (factory is null)
        {
            return;
        }

        Edited.Remove(id);
        Restored.Add(id);
        _models[Index] = factory;
        RefreshPreview(factory);
        LoadSelected();
    }

    /// <summary>
    /// A null text clears Status and hides the occupancy text, while an empty string keeps it
    /// visible but blank.
    /// </summary>
    private void SetStatus(string? text)
    {
        Status = text ?? string.Empty;
        _occupancy.Text = text ?? string.Empty;
        _occupancy.IsVisible = text != null;
    }
}
