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
    private void RefreshList(string selectId)
    {
        GoY.Items.Clear();
        GoY.Items.Add(Header(cpk.iqh.brh()));
        // Templates not matched by GeoSheetSchemes.IsLateral are listed under the first header and the
        // rest under the second, so every template appears exactly once.
        foreach (GeoStampModel model in GoW.Where(i => !JalteTia.Assistant.Engineering.GeoSheetSchemes.IsLateral(i)))
        {
            GoY.Items.Add(Item(model));
        }

        GoY.Items.Add(Header(cpk.iqh.brI()));
        foreach (GeoStampModel model in GoW.Where(i => JalteTia.Assistant.Engineering.GeoSheetSchemes.IsLateral(i)))
        {
            GoY.Items.Add(Item(model));
        }

        // If the requested id is gone, for example after a refresh without it, the first template
        // is selected; this assumes GoW is never empty.
        Select(GoW.Any(i => string.Equals(i.Id, selectId, StringComparison.Ordinal)) ? selectId : GoW[0].Id);
    }

    private static ListBoxItem Header(string text) => new()
    {
        IsEnabled = false,
        Focusable = false,
        Padding = new Thickness(6d, 6d, 6d, 2d),
        Content = new TextBlock
        {
            Text = text.ToUpper(Got),
            Classes = { cpk.iqh.Qq(), cpk.iqh.Pc() },
            FontWeight = FontWeight.SemiBold,
        },
    };

    private ListBoxItem Item(GeoStampModel model)
    {
        Image image = new() { Width = 180d, Height = 96d, Stretch = Stretch.Uniform, Source = GoX(model) };
        // The image is kept by id so RefreshPreview can swap its bitmap without rebuilding the
        // list.
        Gox[model.Id] = image;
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

    private Control BuildPreviewColumn()
    {
        StackPanel sheets = new() { Orientation = Orientation.Horizontal, Spacing = 1d };
        foreach (string sheet in GoU)
        {
            ToggleButton toggle = new()
            {
                Name = cpk.iqh.brJ() + sheet,
                Content = sheet,
                Classes = { cpk.iqh.Bzk() },
                IsChecked = sheet == GPR.Item1.Name,
            };
            toggle.Click += (_, _) =>
            {
                // The sheet toggles act as a radio group: each click checks only its own sheet,
                // keeping exactly one checked.
                foreach ((string name, ToggleButton other) in GPm)
                {
                    other.IsChecked = name == sheet;
                }

                // Only the sheet part of GPR changes; the second part is kept.
                GPR = (AbntSheet.Named(sheet)!, GPR.Item2);
                RefreshPreview(Selected);
            };
            GPm[sheet] = toggle;
            sheets.Children.Add(toggle);
        }

        Border strip = new()
        {
            Name = cpk.iqh.brj(),
            Height = 6d,
            Width = PreviewWidth,
            Child = GPM,
        };
        strip.Bind(Border.BackgroundProperty, strip.GetResourceObservable(cpk.iqh.aAH()), BindingPriority.LocalValue);

        Grid header = new() { ColumnDefinitions = new ColumnDefinitions(cpk.iqh.RS()) };
        TextBlock label = new() { Text = cpk.iqh.brK(), VerticalAlignment = VerticalAlignment.Center };
        label.Classes.Add(cpk.iqh.pO());
        header.Children.Add(label);
        header.Children.Add(sheets);
        Grid.SetColumn(sheets, 1);

        StackPanel column = new() { Width = PreviewWidth, Margin = new Thickness(8d), Spacing = 4d };
        column.Children.Add(header);
        column.Children.Add(strip);
        column.Children.Add(GPl);
        column.Children.Add(Goy);
        return column;
    }

    private Control BuildGeneralFields()
    {
        FieldGrid grid = new(4, true, 0d);
        grid.Add(cpk.iqh.ED(), GoZ, null, null, true);
        grid.Add(cpk.iqh.brk(), Goz, null, null, false);
        string rotationLabel = cpk.iqh.CX();
        StackPanel rotation = new() { Orientation = Orientation.Horizontal };
        rotation.Children.Add(GPA);
        rotation.Children.Add(GPa);
        grid.Add(rotationLabel, rotation, cpk.iqh.bPd(), cpk.iqh.brL(), false);
        grid.Add(cpk.iqh.brl(), GPB, cpk.iqh.brM(), cpk.iqh.brm(), false);
        grid.Add(cpk.iqh.brN(), GPb, null, null, false);
        // The last field is added only in the default mode.
        if (Mode == default)
        {
            grid.Add(cpk.iqh.BD(), GPC, null, null, true);
        }

        return grid;
    }

    private void WireGeneralFields()
    {
        GoZ.TextChanged += NameChanged;
        Goz.ItemsSource = new[] { cpk.iqh.brn(), cpk.iqh.brO(), cpk.iqh.bro() };
        Goz.SelectionChanged += LayoutChanged;
        GPA.ValueChanged += WidthChanged;
        GPB.ValueChanged += BlockSizeChanged;
        GPb.SelectionChanged += CompactChanged;
    }

    private Control BuildStyleFields()
    {
        FieldGrid grid = new(4, true, 0d);
        grid.Add(cpk.iqh.ve(), GPc, cpk.iqh.brP(), cpk.iqh.brp(), false);
        grid.Add(cpk.iqh.BjS(), GPD, cpk.iqh.bCE(), null, false);
        grid.Add(cpk.iqh.brQ(), GPd, cpk.iqh.bCF(), cpk.iqh.brq(), false);
        grid.Add(cpk.iqh.brR(), GPE, cpk.iqh.bCD(), cpk.iqh.brr(), false);
        grid.Add(cpk.iqh.Dj(), GPe, cpk.iqh.brS(), cpk.iqh.brs(), false);
        grid.Add(cpk.iqh.OQ(), GPF, cpk.iqh.bPb(), cpk.iqh.brT(), false);
        grid.Add(cpk.iqh.brt(), GPf, cpk.iqh.brU(), cpk.iqh.bru(), false);
        grid.Add(cpk.iqh.brV(), GPG, cpk.iqh.brv(), cpk.iqh.brW(), false);
        grid.Add(cpk.iqh.bPf(), GPg, null, null, true);
        grid.Add(cpk.iqh.brw(), GPH, cpk.iqh.bPc(), cpk.iqh.brX(), false);
        grid.Add(cpk.iqh.Cn(), GPh, cpk.iqh.bCg(), cpk.iqh.brx(), false);
        grid.Add(cpk.iqh.brY(), GPI, cpk.iqh.bCi(), null, false);
        return grid;
    }

    private void WireStyleFields()
    {
        GPc.LostFocus += FontChanged;
        GPD.ItemsSource = GoV.Select(GeoStampOutlines.Label).ToList();
        GPD.SelectionChanged += OutlineChanged;
        GPd.ValueChanged += NumberChanged;
        GPE.ValueChanged += NumberChanged;
        GPe.ValueChanged += NumberChanged;
        GPF.ValueChanged += NumberChanged;
        GPf.ValueChanged += NumberChanged;
        GPG.ValueChanged += NumberChanged;
        GPg.IsCheckedChanged += CaptionUpperChanged;
        GPH.Changed += WeightChanged;
        GPh.ValueChanged += NumberChanged;
        GPI.SelectColor = c => PickColorAsync(c, true);
        GPI.ColorChanged += WeightChanged;
    }

    private void ApplyAccents()
    {
        // Skipped while LoadSelected is filling the editors, since selecting the sides would
        // otherwise rebuild the accents from a partial selection.
        if (GPr)
        {
            return;
        }

        int color = GPI.Index;
        List<GeoStampSide> sides = GPH.Selected.Select(name => ParseSide(name)).ToList();
        // All selected sides get the same thickness and colour, and the accent list is replaced as
        // a whole rather than merged.
        Apply(model => model with { Accents = sides.Select(side => new GeoStampAccent(side, GPh.Value, color)).ToList() }, Scope.Preview);
    }

    private Control BuildRowsEditor()
    {
        Button upButton = new() { Name = cpk.iqh.bry(), Content = cpk.iqh.rR(), Padding = new Thickness(6d, 1d) };
        Button downButton = new() { Name = cpk.iqh.brZ(), Content = cpk.iqh.ZO(), Padding = new Thickness(6d, 1d) };
        GPj.VerticalAlignment = VerticalAlignment.Stretch;
        Button addButton = new() { Name = cpk.iqh.brz(), Content = cpk.iqh.bSA() };
        Button removeButton = new() { Name = cpk.iqh.bSa(), Content = cpk.iqh.aii() };
        upButton.Click += MoveRowUp;
        downButton.Click += MoveRowDown;
        Button copyButton = new() { Name = cpk.iqh.bSB(), Content = cpk.iqh.bSb() };
        addButton.Click += AddRowInvoked;
        copyButton.Click += AddSignatureRowInvoked;
        removeButton.Click += DeleteRowInvoked;
        ToolTip.SetTip(GPj, cpk.iqh.bSC());
        ToolTip.SetTip(copyButton, cpk.iqh.bSc());

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 4d };
        buttons.Children.Add(GPj);
        buttons.Children.Add(upButton);
        buttons.Children.Add(downButton);
        buttons.Children.Add(addButton);
        buttons.Children.Add(copyButton);
        buttons.Children.Add(removeButton);

        return new ListWithDetail(new ScrollViewer { Content = GPi }, buttons, GPJ, 150d);
    }

    private void LoadSelected()
    {
        if (Index < 0)
        {
            return;
        }

        GPr = true;
        // GPr is raised while the editors are filled from the model so that their change handlers,
        // which reach Apply and ApplyAccents, return at once instead of writing each half-loaded
        // value back as an edit. It must be cleared before f, g and RefreshPreview run below.
        GeoStampModel model = Selected;
        bool locked = Gow.Contains(model.Id);
        GoZ.Text = model.Name;
        GoZ.IsEnabled = !locked;
        // Restore is offered only for a locked template whose id is a factory id.
        GPn.IsEnabled = locked && GeoStampModels.Factory.Any(m => m.Id == model.Id);
        GPO.IsEnabled = !locked;
        // A width of zero or less maps to the third layout choice whatever Column says; otherwise
        // Column picks the second choice over the first.
        Goz.SelectedIndex = model.Width <= 0d ? 2 : model.Column ? 1 : 0;

        bool lateral = GeoSheetSchemes.IsLateral(model);
        GPA.Value = lateral ? 180d : 0d;
        GPa.Text = lateral ? cpk.iqh.bSd() : cpk.iqh.bSD();
        string tip = lateral
            ? cpk.iqh.bSe() + 180d.ToString(cpk.iqh.K()) + cpk.iqh.bSF()
            : cpk.iqh.bSE();
        ToolTip.SetTip(GPa, tip);

        GPB.Value = model.StripWidth;
        GPb.ItemsSource = new[] { cpk.iqh.bSf() }.Concat(GoW.Select(m => m.Name)).ToList();
        // Index 0 is the leading "none" entry, so each template's position is shifted by one. An
        // unknown Compact id gives FindIndex -1, which becomes 0 and shows as none; for example a
        // match at position 2 selects entry 3.
        GPb.SelectedIndex = model.Compact.Length == 0 ? 0 : Math.Max(0, GoW.FindIndex(m => m.Id == model.Compact) + 1);
        GPc.Text = model.Font;
        GPD.SelectedIndex = Array.IndexOf(GoV, model.Outline);
        GPd.Value = model.CaptionHeight;
        GPE.Value = model.TextHeight;
        GPe.Value = model.Radius;
        GPF.Value = model.Gap;
        GPf.Value = model.Shadow;
        GPG.Value = model.CaptionSpacing;
        GPg.IsChecked = model.CaptionUpper;
        GPH.SetSelected(model.Accents.Select(AccentKey));
        // With no accents the thickness editor falls back to 0.5 and the colour to ACI 250; every
        // accent is later rewritten with one shared thickness and colour, so only the first is
        // read.
        GPh.Value = model.Accents.FirstOrDefault()?.Thickness ?? 0.5;
        GPI.Color = WindowColor.FromAci(model.Accents.FirstOrDefault()?.Color ?? 250);
        // The remembered row index is clamped to the new model's rows; with no rows it becomes 0,
        // so it can still point past the end and row handlers must check bounds, as ApplyRow does.
        GPS = Math.Clamp(GPS, 0, Math.Max(0, model.Rows.Count - 1));
        GPr = false;
        Refresh();
        RebuildImages();
        RefreshPreview(model);
    }

    private void Apply(Func<GeoStampModel, GeoStampModel> edit, Scope scope)
    {
        if (GPr || Index < 0)
        {
            return;
        }

        int index = Index;
        GeoStampModel model = edit(GoW[index]);
        // An edit that leaves the model the same returns here, so the template is not marked as
        // edited and a factory restore is not undone by a no-op change.
        if (model.Same(GoW[index]))
        {
            return;
        }

        GoW[index] = model;
        // Adding to Edited and removing from Restored keeps the two sets disjoint for a given id;
        // RestoreFactory and AddModel keep the same rule.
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

    private void ApplyRow(int row, Func<GeoStampRow, GeoStampRow> edit, Scope scope)
    {
        // An out-of-range row is ignored rather than thrown, because the stored row index can
        // outlive the rows of the model it was taken from.
        if (row < 0 || row >= Selected.Rows.Count)
        {
            return;
        }

        Apply(model => model with { Rows = model.Rows.Select((item, position) => position == row ? edit(item) : item).ToList() }, scope);
    }

    private void RefreshPreview(GeoStampModel model)
    {
        Bitmap bitmap = GoX(model);
        // Each thumbnail is updated in place through the image recorded when its list item was
        // built; the caption is found by the fixed layout of image then name in that item.
        if (Gox.TryGetValue(model.Id, out Image? image))
        {
            image.Source = bitmap;
            if (image.Parent is StackPanel panel && panel.Children.Count == 2 && panel.Children[1] is TextBlock caption)
            {
                caption.Text = model.Name;
            }
        }

        // Only the selected template drives the large preview and its dependent editors; other
        // models stop after their thumbnail.
        if (model.Id != SelectedId)
        {
            return;
        }

        CurrentPreview = GPp?.Invoke(model, ImageChanges, GPR);
        // If no preview builder is set, or it returns no result, the thumbnail bitmap is shown
        // instead.
        Goy.Source = CurrentPreview?.Image ?? bitmap;
        // The image list is rebuilt only when the set of brand slots the model uses has changed,
        // so it is not rebuilt on every edit.
        if (!BrandSlots.UsedBy(model).SequenceEqual(ImageTags))
        {
            RebuildImages();
        }

        UpdateOccupancy(model);
        RebuildFields();
        RedrawOverlay(default(double?));
    }

    private void AddModel(GeoStampModel model)
    {
        GoW.Add(model);
        Edited.Add(model.Id);
        Restored.Remove(model.Id);
        RefreshList(model.Id);
    }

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
        // The factory model replaces the entry directly rather than through Apply, so it is not
        // marked as edited again.
        GoW[Index] = factory;
        RefreshPreview(factory);
        LoadSelected();
    }

    private void SetStatus(string? text)
    {
        Status = text ?? string.Empty;
        GPN.Text = text ?? string.Empty;
        // The status line hides on null but still shows when given an empty string.
        GPN.IsVisible = text != null;
    }
}
