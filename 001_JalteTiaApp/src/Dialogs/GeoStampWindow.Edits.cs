using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Create, edit and copy the stamp layouts.
/// </summary>
public sealed partial class GeoStampWindow : UmbrellaWindow
{
    /// <summary>Picks a colour, starting from the given one.</summary>
    public Func<WindowColor, Task<WindowColor?>>? PickColor
    {
        get => _pickColor;
        set => _pickColor = value;
    }

    /// <summary>Chooses an image file for the selected stamp.</summary>
    public Func<string, Task<string?>>? PickImage
    {
        get => _promptText;
        set => _promptText = value;
    }

    /// <summary>Crops an image for one stamp slot.</summary>
    public Func<BrandSlot, string, Task<string?>>? CropImage
    {
        get => _pickBrandAsset;
        set => _pickBrandAsset = value;
    }

    /// <summary>Opens the company-wide brand settings over a window.</summary>
    public Func<Window, Task>? CompanyBrand
    {
        get => _showDialog;
        set => _showDialog = value;
    }

    /// <summary>Resolves a saved image name to a file path.</summary>
    public Func<string, string>? ImagePath
    {
        get => _resolveVariable;
        set => _resolveVariable = value;
    }

    /// <summary>The image a model now uses, for images picked or cropped here.</summary>
    public Dictionary<string, string> ImageChanges => _fieldValues;

    /// <summary>
    /// Measures the active drawing with a stamp, for the layout preview.
    /// </summary>
    public Func<GeoStampModel, IReadOnlyDictionary<string, string>,
        (AbntSheet Sheet, bool Portrait), GeoStampPreview>? LayoutPreview
    {
        get => _layoutPreview;
        set
        {
            _layoutPreview = value;
            // The preview is already open — redraw it now, not only when the
            // selection next changes.
            if (SelectedId is not null) RefreshRows(Selected);
        }
    }

    /// <summary>The section the dialog should open on.</summary>
    public string? StartSection
    {
        get => _renderedKey;
        set => _renderedKey = value;
    }

    /// <summary>The command and field for the script editor to show.</summary>
    public string? GoCommand
    {
        get => _pendingKey;
        private set => _pendingKey = value;
    }

    public string? GoField
    {
        get => _lastError;
        private set => _lastError = value;
    }

    /// <summary>The drawing the preview is showing.</summary>
    public GeoStampPreview? CurrentPreview
    {
        get => _lastPreview;
        private set => _lastPreview = value;
    }

    /// <summary>Every model the dialog is working on.</summary>
    public IReadOnlyList<GeoStampModel> Models => _models;

    /// <summary>The stamps edited here, in whichever shape.</summary>
    public HashSet<string> Edited => _editedFields;

    /// <summary>The customised built-in stamps that were put back to default.</summary>
    public HashSet<string> Restored => _collapsedSections;

    /// <summary>The model being edited.</summary>
    public GeoStampModel Selected => _models[Math.Max(0, Index)];

    /// <summary>Sets or reads the default-stamp option.</summary>
    public bool DrawingDefault
    {
        get => DefaultBox.IsChecked == true;
        set => DefaultBox.IsChecked = value;
    }

    /// <summary>The result of the last edit or command.</summary>
    public string? Status
    {
        get => GpF;
        private set => GpF = value;
    }

    /// <summary>The layout-editor row and cell the commands refer to.</summary>
    public int SelectedRow => _selectedRow;
    public int SelectedCell => _selectedCell;

    /// <summary>Whether the layout editor is in its text view.</summary>
    public bool TextMode
    {
        get => TextView.IsChecked == true;
        set => TextView.IsChecked = value;
    }

    /// <summary>The rows the layout editor is listing.</summary>
    public IReadOnlyList<GeoStampFieldRow>? FieldRows
    {
        get => Gpf;
        private set => Gpf = value;
    }

    private string? SelectedId =>
        (_list.SelectedItem as ListBoxItem)?.Tag as string;

    /// <summary>
    /// Returns -1 when nothing is selected or the id is no longer in the list. Selected treats -1
    /// as the first model.
    /// </summary>
    private int Index => SelectedId is { } id
        ? _models.FindIndex(model => model.Id == id)
        : -1;

    /// <summary>
    /// Returns null when the selected row index is out of range, including -1.
    /// </summary>
    private GeoStampRow? CurrentRow =>
        _selectedRow < 0 || _selectedRow >= Selected.Rows.Count ? null : Selected.Rows[_selectedRow];

    // ── Editing ──────────────────────────────────────────────────────────────

    /// <summary>Selects a stamp by its id.</summary>
    public void Select(string id)
    {
        if (_list.Items.OfType<ListBoxItem>()
            .FirstOrDefault(item => (string?)item.Tag == id) is { } item)
            _list.SelectedItem = item;
    }

    /// <summary>Changes the selected stamp and redraws it.</summary>
    public void Change(Func<GeoStampModel, GeoStampModel> change)
        => Change(change, Scope.All);

    /// <summary>Sets a row's height, fields and box style from a spec.</summary>
    public bool SetRow(int index, double height, string spec, GeoStampBoxStyle? style = null)
    {
        List<GeoStampCell> cells;
        try { cells = GeoStampRow.ParseSpec(spec).ToList(); }
        catch (FormatException ex)
        {
            Report($"{Strings.bre()}{index + 1}{Strings.aG()}{ex.Message}");
            return false;
        }
        // An empty spec or a height outside 2 to 200 is rejected before anything changes. The
        // message is numbered from 1 to match the row the user sees.
        if (cells.Count == 0 || height < 2 || height > 200)
        {
            Report($"{Strings.bre()}{index + 1}{Strings.brF()}");
            return false;
        }
        Report(null);
        // The selected cell is pulled back within the new cell count. A value of -1, meaning no
        // cell is selected, stays -1.
        _selectedCell = Math.Min(_selectedCell, cells.Count - 1);
        Change(index, row => row with { Height = height, Cells = cells, Style = style ?? row.Style },
            Scope.Rows);
        return true;
    }

    /// <summary>Sets one row's fill, accents and corners from text.</summary>
    public bool SetRowDetails(int index, string details)
    {
        try
        {
            (var fill, var accents, var corners) = GeoStampRow.ParseDetails(details);
            Report(null);
            Change(index, row => row with
            {
                Fill = fill,
                Accents = accents,
                Corners = corners
            }, Scope.Rows);
            return true;
        }
        catch (FormatException ex)
        {
            Report($"{Strings.bre()}{index + 1}{Strings.aG()}{ex.Message}");
            return false;
        }
    }

    /// <summary>Re-reads accents typed into the shared accents box.</summary>
    public bool SetAccents(string text)
    {
        if (_syncingStyle) return false;
        try
        {
            List<GeoStampAccent> accents = GeoStampAccent.ParseList(text);
            Report(null);
            Change(model => model with { Accents = accents }, Scope.All);
            return true;
        }
        catch (FormatException ex)
        {
            Report(Strings.brf() + ex.Message);
            return false;
        }
    }

    /// <summary>Adds a row at the end of the layout and selects it.</summary>
    public void AddRow()
    {
        Change(model => model with
        {
            Rows = model.Rows.Concat([new GeoStampRow(RowHeight,
                [new GeoStampCell(Strings.gA(), Text: Strings.brG())])]).ToList()
        }, Scope.Preview);
        // The row is appended before this line runs, so the last index is the new row. No cell is
        // selected in it yet.
        _selectedRow = Selected.Rows.Count - 1;
        _selectedCell = -1;
        RefreshRows();
    }

    /// <summary>Removes a row, but never the only signature row.</summary>
    public void RemoveRow(int index)
    {
        // The signature must survive, or there is nowhere left to sign.
        if (index >= 0 && index < Selected.Rows.Count
            && GeoStamp.IsSignatureRow(Selected.Rows[index])
            && Selected.Rows.Count(GeoStamp.IsSignatureRow) == 1)
        {
            Report(Strings.brG());
            return;
        }
        Change(model => model with { Rows = model.Rows.Where((_, i) => i != index).ToList() }, Scope.Preview);
        // The selected row is clamped back into range after the removal.
        _selectedRow = Selected.Rows.Count == 0 ? -1 : Math.Clamp(_selectedRow, 0, Selected.Rows.Count - 1);
        _selectedCell = -1;
        RefreshRows();
    }

    /// <summary>Moves a row up or down.</summary>
    public void MoveRow(int index, int delta) => MoveRowTo(index, index + delta);

    /// <summary>Moves a row to a specific position.</summary>
    public void MoveRowTo(int index, int to)
    {
        IReadOnlyList<GeoStampRow> rows = Selected.Rows;
        if (index < 0 || to < 0 || index >= rows.Count || to >= rows.Count
            || index == to) return;
        Change(model =>
        {
            List<GeoStampRow> moved = model.Rows.ToList();
            GeoStampRow row = moved[index];
            moved.RemoveAt(index);
            moved.Insert(to, row);
            return model with { Rows = moved };
        }, Scope.Preview);
        // The selection follows the moved row to its new position.
        _selectedRow = to;
        RefreshRows();
    }

    /// <summary>Selects a row.</summary>
    public void SelectRow(int index)
    {
        if (index < 0 || index >= Selected.Rows.Count) return;
        _selectedRow = index;
        _selectedCell = -1;
        RefreshRows();
    }

    /// <summary>Selects a cell, or only its row when the cell is out of range.</summary>
    public void SelectCell(int row, int cell)
    {
        if (row < 0 || row >= Selected.Rows.Count) return;
        _selectedRow = row;
        // A cell index out of range selects only the row, with -1 for the cell.
        _selectedCell = cell >= 0 && cell < Selected.Rows[row].Cells.Count ? cell : -1;
        RefreshRows();
    }

    /// <summary>
    /// Moves a field within its row or to another row. <paramref name="toIndex"/> is
    /// the position in the destination before this cell is taken out, so moving
    /// a cell along its own row counts its removal.
    /// </summary>
    public bool MoveCell(int row, int cell, int toRow, int toIndex)
    {
        IReadOnlyList<GeoStampRow> rows = Selected.Rows;
        if (row < 0 || row >= rows.Count || toRow < 0 || toRow >= rows.Count
            || cell < 0 || cell >= rows[row].Cells.Count) return false;
        // Dropping a cell just before or just after itself leaves the row unchanged, so this
        // reports no move.
        if (row == toRow && (toIndex == cell || toIndex == cell + 1)) return false;
        GeoStampCell moving = rows[row].Cells[cell];
        // Every row is copied into its own list, so that a move between two rows and a move within
        // one row both take the same path.
        List<List<GeoStampCell>> cells = rows.Select(r => r.Cells.ToList()).ToList();
        cells[row].RemoveAt(cell);
        // The destination index was counted with the moving cell still in place, so moving it to
        // the right along its own row shifts the index down by one. For example, cell 1 dropped at
        // index 3 becomes index 2 once cell 1 is removed.
        if (row == toRow && toIndex > cell) toIndex--;
        // Clamping keeps an index past the end as an append to the destination row.
        toIndex = Math.Clamp(toIndex, 0, cells[toRow].Count);
        cells[toRow].Insert(toIndex, moving);
        List<GeoStampRow> updated = rows.Select((r, i) => r with { Cells = cells[i] }).ToList();
        int selectedRow = toRow;
        // A row left without fields goes, and the rows after it move up.
        if (cells[row].Count == 0)
        {
            updated.RemoveAt(row);
            // Removing the emptied source row shifts every later row up by one. A destination
            // below it therefore loses one from its index.
            selectedRow = toRow > row ? toRow - 1 : toRow;
        }
        Change(model => model with { Rows = updated }, Scope.Preview);
        _selectedRow = selectedRow;
        _selectedCell = toIndex;
        RefreshRows();
        return true;
    }

    /// <summary>
    /// Sets where one divider along a row falls, so adjacent fields grow and
    /// shrink against each other — how a divider is dragged. Only those two
    /// fields change; the rest of the row keeps its widths.
    /// </summary>
    public void SetDivider(int row, int divider, double fraction)
    {
        // A divider sits between fields divider and divider + 1, so the row needs at least divider
        // + 2 cells.
        if (row < 0 || row >= Selected.Rows.Count || divider < 0
            || divider + 1 >= Selected.Rows[row].Cells.Count) return;
        List<GeoStampCell> cells = [.. Selected.Rows[row].Cells];
        // The two fields share their combined width, so a divider moves and
        // nothing else in the row does.
        double total = cells[divider].Weight + cells[divider + 1].Weight;
        // The new weight is rounded to two places and held between 0.1 and the pair total less
        // 0.1, so neither field can reach zero width. For example, weights 1 and 2 give a total of
        // 3. A fraction of 0.5 gives 1.5 and 1.5, and a fraction of 0 gives 0.1 and 2.9.
        double weight = Math.Clamp(Math.Round(Math.Clamp(fraction, 0, 1) * total, 2),
            0.1, Math.Max(0.1, total - 0.1));
        cells[divider] = cells[divider] with { Weight = weight };
        // The second field takes whatever the first field leaves, so the pair always sums to the
        // total they had before.
        cells[divider + 1] = cells[divider + 1] with { Weight = Math.Round(total - weight, 2) };
        Change(row, r => r with { Cells = cells }, Scope.Rows);
    }

    /// <summary>Adds a field to the end of a row and selects it.</summary>
    public bool AddField(int row, string key)
    {
        if (row < 0 || row >= Selected.Rows.Count
            || GeoStamp.Field(key) is not { } field) return false;
        GeoStampCell cell = field.Key == Strings.gA()
            ? new GeoStampCell(field.Key, 1, null, Strings.brg())
            : new GeoStampCell(field.Key);
        // The current cell count is the index the appended field will take, so the selection lands
        // on the new field.
        _selectedCell = Selected.Rows[row].Cells.Count;
        _selectedRow = row;
        Change(row, r => r with { Cells = [.. r.Cells, cell] }, Scope.Rows);
        return true;
    }

    public void RemoveCell(int row, int cell)
    {
        if (row < 0 || row >= Selected.Rows.Count
            || cell < 0 || cell >= Selected.Rows[row].Cells.Count) return;
        // A row that is left empty has no controls, so removing its last field
        // removes the row too — otherwise there would be no way back to it
        // without typing.
        if (Selected.Rows[row].Cells.Count == 1)
        {
            RemoveRow(row);
            return;
        }
        _selectedCell = -1;
        Change(row, r => r with { Cells = r.Cells.Where((_, i) => i != cell).ToList() }, Scope.Rows);
    }

    public void SetCell(int row, int cell, Func<GeoStampCell, GeoStampCell> change)
    {
        if (row >= 0 && row < Selected.Rows.Count
            && cell >= 0 && cell < Selected.Rows[row].Cells.Count)
            Change(row, r => r with
            {
                Cells = r.Cells.Select((c, i) => i == cell ? change(c) : c).ToList()
            }, Scope.List);
    }

    public void SetRowHeight(int row, double height)
        => Change(row, r => r with { Height = height }, Scope.List);

    public void SetRowFill(int row, GeoStampFill fill)
        => Change(row, r => r with { Fill = fill.Kind == GeoStampFillKind.None ? null : fill }, Scope.List);

    /// <summary>Sets which sides a row's frame is drawn on, with each side's stroke.</summary>
    public void SetRowWires(int row, IEnumerable<GeoStampSide> sides, double thickness, int color)
        => Change(row, r => r with { Accents = sides.Select(side => new GeoStampAccent(side, thickness, color)).ToList() },
            Scope.List);

    public void SetRowCorners(int row, GeoStampCorners corners)
        => Change(row, r => r with { Corners = corners }, Scope.List);

    /// <summary>Changes the sheet format from its combo box.</summary>
    public void SetFormat(string format)
    {
        // Only the sheet changes. The second part of the current value is kept, and an unknown
        // format name is ignored.
        if (AbntSheet.Named(format) is { } sheet) Sheet = (sheet, _sheet.Item2);
    }

    /// <summary>Copies the selected stamp under a new id and name.</summary>
    public void Duplicate()
    {
        string id = GeoStampModels.FreeId(Selected.Id, _models);
        // FreeId is given the current list, so the copy's id does not clash with any existing
        // stamp.
        AddModel(Selected with { Id = id, Name = Selected.Name + Strings.bgb() });
    }

    /// <summary>
    /// Removes the selected stamp, but not a built-in one or the last one.
    /// </summary>
    public void DeleteSelected()
    {
        // Stamps whose id is in _styleMakers are never deleted. At least one stamp always remains.
        if (Index < 0 || _styleMakers.Contains(Selected.Id) || _models.Count <= 1) return;
        // The index and id are read before the model is removed, because Selected depends on the
        // list and on the current selection.
        int index = Index;
        string id = Selected.Id;
        Edited.Remove(id);
        Restored.Add(id);
        _models.RemoveAt(index);
        _cardImages.Remove(id);
        // The stamp now at the same position is selected, or the last one if the deleted stamp was
        // at the end.
        Refresh(_models[Math.Min(index, _models.Count - 1)].Id);
    }

    /// <summary>
    /// Writes the custom stamps to a JSON file, or the selected one when every
    /// stamp is built-in, so they can be kept or shared with another install.
    /// </summary>
    public void Export(string path)
    {
        // Custom stamps are those whose id is not in _styleMakers.
        IEnumerable<GeoStampModel> out_ = _models.Where(m => !_styleMakers.Contains(m.Id));
        // A built-in selection exports itself, since there is nothing else kept.
        List<GeoStampModel> list = out_.Any() ? [.. out_] : [Selected];
        // The file is written as UTF-8 with no byte order mark.
        File.WriteAllText(path, GeoStampModels.Export(list), new System.Text.UTF8Encoding(false));
        Status = list.Count + Strings.bCw();
    }

    /// <summary>
    /// Reads a JSON file of stamps into this list, replacing any with the same
    /// ID and adding the rest.
    /// </summary>
    public void Import(string path)
    {
        try
        {
            List<GeoStampModel> read = GeoStampModels.Import(File.ReadAllText(path));
            // Ids that are not in the list are added as new stamps through AddModel.
            foreach (GeoStampModel model in read)
            {
                int at = _models.FindIndex(m => m.Id == model.Id);
                if (at >= 0)
                {
                    // A stamp with a matching id is replaced in place, so it keeps its position in
                    // the list. It is also marked as edited and no longer restored.
                    _models[at] = model;
                    Edited.Add(model.Id);
                    Restored.Remove(model.Id);
                    RefreshRows(model);
                }
                else AddModel(model);
            }
            // The count includes both replaced and added stamps.
            Status = read.Count + Strings.bCX();
            RefreshList();
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
        {
            Status = Strings.bCx() + ex.Message;
        }
    }

    public void Accept() => Close(true);

    /// <summary>Selects the cell under a point in the preview, as a fraction of its size.</summary>
    public bool ClickPreview(Point fraction)
    {
        if (BoxAt(fraction) is not { } box) return false;
        SelectCell(box.Row, box.Cell);
        return true;
    }

    // ── Pieces shared by the preview editor and the script ──────────────────

    private SectionHeader Section(string title, string subtitle, string description,
        string topic, Control content)
    {
        SectionHeader header = new(Strings.Bnr(), title, subtitle, description, content, true)
        { HelpTopic = topic };
        // Headers are keyed by their title, so StartSection must name a section by the same title.
        _sectionHeads[title] = header;
        return header;
    }

    private void ShowSection()
    {
        if (StartSection is not { } section
            || !_sectionHeads.TryGetValue(section, out SectionHeader? header)) return;
        header.IsExpanded = true;
        HelpSection = header.HelpTopic;

        // The section is laid out on the next pass, so it is scrolled to after that.
        Dispatcher.UIThread.Post(() => header.BringIntoView(), DispatcherPriority.Loaded);
    }

    private Control ScriptView()
    {
        Button insert = new() { Name = "InsertLine", Content = Strings.bbY() };
        insert.Click += InsertClicked;

        StackPanel below = new() { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 6, 0, 0) };
        below.Children.Add(insert);
        below.Children.Add(_deleteButton);

        Border border = new() { BorderThickness = new Thickness(1), Child = new ScrollViewer { Content = _list } };
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Umbrella.Border"));
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("Umbrella.Surface"));
        DockPanel layout = new() { Margin = new Thickness(8, 8, 0, 8) };
        DockPanel.SetDock(below, Dock.Bottom);
        layout.Children.Add(below);
        layout.Children.Add(border);
        return layout;
    }
}
