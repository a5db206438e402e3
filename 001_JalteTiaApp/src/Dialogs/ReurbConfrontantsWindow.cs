/*
 * Runs a dialog for assigning confrontant records to the sides of one lot, or of the nucleus
 * perimeter. Rebuild asks ReurbConfrontantBook for the current sides and turns them into list
 * rows. The _selection set of side indices is shared by the list, the preview and the editor.
 * LoadEditor fills the fields from one selected side, and SaveEditor writes them back into the
 * nucleus book and the side links, then rebuilds. The _updating flag silences change handlers
 * while code is setting controls. Result, WantsNext, WantsPick and SetFrontSide tell the caller
 * how the window closed.
 */
#pragma warning disable CA1305, CA1307, CA1309, CA1310, CA1311, CA1708

using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;
using JalteTia.App.Controls;
using JalteTia.App.Services;

namespace JalteTia.App.Dialogs;

/// <summary>Guided assignment of confrontants to the sides of a lot or of the nucleus perimeter.</summary>
public sealed partial class ReurbConfrontantsWindow : UmbrellaWindow
{
    /// <summary>
    /// Used both as the minimum and as the starting width; the starting height is a separate 600.
    /// </summary>
    public const double MinimumWidth = 830;
    public const double MinimumHeight = 480;
    /// <summary>
    /// The side list is sized for this many rows at 26 px each, so 8 rows give a 208 px list.
    /// </summary>
    public const int VisibleRows = 8;
    const double ListHeaderHeight = 24;
    const double FieldLabelWidth = 124;

    /// <summary>
    /// Shared by the header and every row so their columns line up. Columns() reads entries 0, 1
    /// and 3 as pixel widths and builds column 2 as a star column, so the 1 stored here is not used
    /// as pixels.
    /// </summary>
    static readonly double[] ColumnWidths = { 116, 84, 1, 118 };

    readonly Document _document;
    readonly ReurbNucleus _nucleus;
    readonly ReurbLot _lot;
    readonly bool _isPerimeter;
    readonly ReurbLotData _lotData;
    readonly string _profile;
    /// <summary>
    /// Bound to the side list. There is one row per linked group of sides, and one row per side
    /// inside a group whose first side is Missing.
    /// </summary>
    readonly ObservableCollection<SideRow> _rows;
    readonly ListBox _sideList;
    readonly PreviewPane _previewPane;
    readonly WrapPanel _legend;
    readonly TextBlock _summary;
    readonly ComboBox _kind;
    readonly TextBox _name;
    readonly TextBox _registration;
    readonly AutoCompleteBox _office;
    readonly TextBox _cns;
    readonly TextBox _propertyCode;
    readonly TextBox _address;
    readonly TextBox _ownerDocument;
    readonly TextBox _ownerContact;
    readonly TextBox _agency;
    readonly TextBox _waterName;
    readonly TextBox _bank;
    readonly TextBox _phrase;
    readonly TextBlock _memorial;
    readonly TextBlock _suggestionText;
    readonly Grid _suggestionPanel;
    readonly Grid _entityPanel;
    readonly Control _registrationRow;
    readonly Control _officeRow;
    readonly Control _cnsRow;
    readonly Control _propertyCodeRow;
    readonly Control _ownerDocumentRow;
    readonly Control _identityPanel;
    readonly Control _ownerContactRow;
    readonly Control _waterRow;
    readonly Control _agencyRow;
    readonly Control _bankRow;
    readonly ActionBar _actions;
    readonly Button _findMissing;
    /// <summary>
    /// Indices into _sides, not into _rows. It is the one selection that the list, the preview, the
    /// editor and every Link call act on; a list row selects every index from its From to its To.
    /// </summary>
    readonly HashSet<int> _selection;
    /// <summary>
    /// Working outline used for rendering and hit testing. Rebuild reassigns it, and SplitSide
    /// replaces it with the split outline.
    /// </summary>
    LotOutline _outline;
    List<ReurbSide> _sides;
    ReurbPreviewView _view;
    Action? _suggestionAction;
    /// <summary>
    /// Set while code fills controls. Change handlers and SaveEditor return early while it is set,
    /// so loading a side never writes the half-filled fields back or re-enters the list handler.
    /// </summary>
    bool _updating;
    /// <summary>
    /// True while the phrase text differs from the phrase generated from the fields. While it is
    /// false, field and kind edits regenerate the phrase.
    /// </summary>
    bool _phraseEdited;
    bool _panning;
    /// <summary>
    /// Side last clicked in the preview without Ctrl. A Ctrl-click on a different side selects the
    /// range between the two.
    /// </summary>
    int? _rangeAnchor;
    Point _panStart;
    /// <summary>
    /// Owned by this window and disposed before each replacement in RenderPreview.
    /// </summary>
    Bitmap? _previewBitmap;

    /// <summary>
    /// Opens on a lot (or on the nucleus perimeter when <paramref name="perimeter"/> is set) with the
    /// working nucleus, lot data and outline the caller carries between passes; the sides in
    /// <paramref name="selected"/> start selected.
    /// </summary>
    public ReurbConfrontantsWindow(Document document, ReurbNucleus nucleus, ReurbLot? lot, bool perimeter, LotOutline? outline, ReurbLotData? lotData, IReadOnlyList<int>? selected, string title)
    {
        _document = document;
        _nucleus = nucleus;
        _lot = lot!;
        _isPerimeter = perimeter;
        // Prefers the working data the caller passes in, then the lot's Data.Clone(), then a new
        // empty ReurbLotData.
        _lotData = lotData ?? lot?.Data.Clone() ?? new ReurbLotData();
        // No source names the profile; the urban wording is used.
        _profile = string.Empty;
        // Outline keeps what the caller passed. When it is null, Rebuild derives the outline from
        // the context; _outline is the working value that Rebuild assigns.
        Outline = outline;
        _outline = outline!;
        _sides = [];
        // A null list starts the window with nothing selected.
        _selection = [.. selected ?? []];
        _rows = [];
        // Perimeter views open in the north-up fit and lot views in the plain fit; FitPreview
        // restores the same choice.
        _view = perimeter ? ReurbPreviewView.FitNorthUp : ReurbPreviewView.Fit;

        Name = "ReurbConfrontantsDialog";
        Title = title;
        MinWidth = MinimumWidth; MinHeight = MinimumHeight;
        Width = MinimumWidth; Height = 600;
        CanResize = true; ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _sideList = new ListBox
        {
            Name = "SideList", ItemsSource = _rows, SelectionMode = SelectionMode.Multiple,
            ItemTemplate = new FuncDataTemplate<SideRow>((row, _) => RowView(row), false),
            Height = VisibleRows * 26
        };
        _sideList.SelectionChanged += SideList_SelectionChanged;
        // On the overlay, a middle-button drag pans, the wheel zooms and a left click selects
        // sides; a size change of the pane triggers a new render.
        _previewPane = new PreviewPane("ConfrontantsPreview", 520, 420) { BorderThickness = new Thickness(1) };
        _previewPane.Overlay.PointerPressed += Preview_PointerPressed;
        _previewPane.Overlay.PointerMoved += Preview_PointerMoved;
        _previewPane.Overlay.PointerReleased += Preview_PointerReleased;
        _previewPane.Overlay.PointerWheelChanged += Preview_PointerWheel;
        _previewPane.Overlay.PointerExited += Preview_PointerExited;
        _previewPane.PropertyChanged += Preview_PropertyChanged;
        _legend = new WrapPanel { Name = "Legend" };
        _summary = new TextBlock { Name = "Summary", TextWrapping = TextWrapping.Wrap, Classes = { "muted" } };

        // Labels come in the order of ReurbConfrontant.Kinds, so SelectedIndex doubles as an index
        // into Kinds for SelectedKind and Fill.
        _kind = new ComboBox { Name = "Kind", ItemsSource = KindOptions().Select(option => option.Label).ToList(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        _kind.SelectionChanged += Kind_SelectionChanged;
        _name = new TextBox { Name = "ConfrontantName" };
        _name.TextChanged += Name_TextChanged;
        _name.LostFocus += Field_LostFocus;
        _registration = Box("Registration");
        // Suggests only offices already used in this document, matched anywhere in the text.
        _office = new AutoCompleteBox { Name = "Office", ItemsSource = ReurbForms.UsedOffices(document), FilterMode = AutoCompleteFilterMode.ContainsOrdinal };
        _office.TextChanged += Details_TextChanged;
        _office.LostFocus += Field_LostFocus;
        _cns = Box("Cns");
        _propertyCode = Box("PropertyCode");
        _address = Box("Address");
        _ownerDocument = Box("OwnerDocument");
        _ownerContact = Box("OwnerContact");
        _agency = Box("Agency");
        _waterName = Box("WaterName");
        _bank = Box("Bank");
        _phrase = new TextBox { Name = "Phrase", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 48 };
        _phrase.TextChanged += Phrase_TextChanged;
        _phrase.LostFocus += Field_LostFocus;
        _memorial = new TextBlock { Name = "Memorial", TextWrapping = TextWrapping.Wrap };
        _suggestionText = new TextBlock { Name = "SuggestionText", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        // Runs whatever _suggestionAction RefreshMemorial last stored.
        Button useSuggestion = new() { Name = "UseSuggestion", Content = "Χρήση", Margin = new Thickness(8, 0, 0, 0) };
        useSuggestion.Click += Suggestion_Click;
        _suggestionPanel = new Grid { Name = "SuggestionPanel", ColumnDefinitions = new ColumnDefinitions("*,Auto"), IsVisible = false };
        _suggestionPanel.Children.Add(_suggestionText);
        _suggestionPanel.Children.Add(useSuggestion);
        Grid.SetColumn(useSuggestion, 1);

        // Row 0 holds a caption whose text ApplyKind sets, and row 1 holds the name field.
        _entityPanel = new Grid { Name = "EntityPanel", RowDefinitions = new RowDefinitions("Auto,Auto") };
        Control nameRow = FieldRow(_name, "Όνομα");
        Grid.SetRow(nameRow, 1);
        // ApplyKind finds this caption as Children[0], so it must stay the first child added.
        _entityPanel.Children.Add(new TextBlock { Classes = { "caption", "muted" } });
        _entityPanel.Children.Add(nameRow);
        _identityPanel = new TextBlock { Name = "IdentityHeader", Text = "Στοιχεία ιδιοκτήτη", Classes = { "caption", "muted" } };
        _registrationRow = FieldRow(_registration, "Μητρώο");
        _officeRow = FieldRow(_office, "Υποθηκοφυλακείο");
        _cnsRow = FieldRow(_cns, "CNS");
        _propertyCodeRow = FieldRow(_propertyCode, "Κωδικός ακινήτου");
        _ownerDocumentRow = FieldRow(_ownerDocument, "Έγγραφο");
        _ownerContactRow = FieldRow(_ownerContact, "Επικοινωνία");
        _waterRow = FieldRow(_waterName, "Ύδατα");
        _agencyRow = FieldRow(_agency, "Υπηρεσία");
        _bankRow = FieldRow(_bank, "Τράπεζα");

        // Must exist before the ActionButton calls below, because each call registers its labels
        // in this bar's Texts and Shorts lists.
        _actions = new ActionBar { Name = "Actions", Orientation = Orientation.Horizontal, Spacing = 2 };
        _actions.Children.Add(ActionButton("NewConfrontant", "plus", "Νέος", "Νέος", "Νέος συνορεύων για τις επιλεγμένες πλευρές", NewConfrontant));
        _actions.Children.Add(ActionButton("ExistingConfrontant", "list", "Υπάρχων…", "Υπάρχ.", "Σύνδεση με καταχωρισμένο συνορεύοντα", ChooseExisting));
        // The task is discarded; NewContourAsync handles its own result.
        _actions.Children.Add(ActionButton("NewContour", "draw-polygon", "Περίγραμμα…", "Περιγρ.", "Νέο περίγραμμα για τις πλευρές", () => _ = NewContourAsync()));
        _findMissing = ActionButton("FindMissing", "search", "Εύρεση άγνωστων", "Άγνωστες", "Επιλογή των πλευρών χωρίς συνορεύοντα", SelectMissing);
        _actions.Children.Add(_findMissing);
        Button fit = ActionButton("FitPreview", "expand", "Προσαρμογή", "Προσαρμ.", "Όλο το σχήμα στην προεπισκόπηση", FitPreview);
        _actions.Children.Add(fit);
        Button more = new() { Name = "More", Content = "…", Classes = { "actionBar" }, Padding = new Thickness(6, 3) };
        // The menu is built anew on each click, so the front item follows _isPerimeter.
        more.Click += (_, _) => MoreMenu().Open(more);
        _actions.Children.Add(more);

        // OK saves the editor and closes with true; Cancel closes with false and skips SaveEditor.
        Footer = new DialogFooter("OK", "Άκυρο");
        Footer.Ok.Click += Ok_Click;
        Footer.Cancel.Click += Cancel_Click;
        Button next = new() { Name = "Next", Content = "Επόμενο (F3)" };
        next.Click += Next_Click;
        Footer.Actions.Children.Add(next);

        // Order of the editor rows. ApplyKind shows or hides most of them to suit the chosen kind;
        // the kind, address and phrase rows stay visible.
        StackPanel editor = new()
        {
            Name = "Editor", Spacing = 4, Margin = new Thickness(10, 0, 10, 0),
            Children =
            {
                FieldRow(_kind, "Είδος"), _entityPanel, _registrationRow, _officeRow, _cnsRow, _propertyCodeRow,
                FieldRow(_address, "Διεύθυνση"), _identityPanel, _ownerDocumentRow, _ownerContactRow, _waterRow, _agencyRow,
                _bankRow, FieldRow(_phrase, "Φράση", true), _memorial, _suggestionPanel
            }
        };
        // The editor scrolls inside a 320 px cap so the list and actions stay in view.
        StackPanel left = new() { Spacing = 6, Margin = new Thickness(10), Children = { _actions, ListHeader(), _sideList, _summary, new ScrollViewer { Content = editor, MaxHeight = 320 } } };
        DockPanel right = new() { Margin = new Thickness(0, 10, 10, 10) };
        DockPanel.SetDock(_legend, Dock.Bottom);
        right.Children.Add(_legend);
        right.Children.Add(_previewPane);
        Grid body = new() { ColumnDefinitions = new ColumnDefinitions("440,*") };
        body.Children.Add(left);
        body.Children.Add(right);
        Grid.SetColumn(right, 1);
        DockPanel root = new();
        DockPanel.SetDock(Footer, Dock.Bottom);
        root.Children.Add(Footer);
        root.Children.Add(body);
        Content = root;

        KeyDown += Window_KeyDown;
        Opened += Window_Opened;
        ActualThemeVariantChanged += Theme_Changed;

        // The order matters: Rebuild fills _sides and _rows before LoadEditor indexes _sides
        // through the selection, and UpdateFindMissing counts the sides that Rebuild produced.
        Rebuild();
        LoadEditor();
        UpdateFindMissing();

        // Gives each detail box the same handlers: text edits refresh the phrase and memorial, and
        // losing focus saves.
        TextBox Box(string name)
        {
            TextBox box = new() { Name = name };
            box.TextChanged += Details_TextChanged;
            box.LostFocus += Field_LostFocus;
            return box;
        }
    }

    public bool WantsNext { get; private set; }

    /// <summary>
    /// Saves pending edits before flagging that the caller should move on, then closes with Result
    /// true.
    /// </summary>
    public void GoNext()
    {
        SaveEditor();
        WantsNext = true;
        Result = true;
        Close(true);
    }

    public int MissingCount => _sides.Count(side => side.Status == ReurbSideStatus.Missing);

    /// <summary>
    /// Enables the find button when sides are missing here or on any other shape in the document
    /// that IsElsewhere accepts.
    /// </summary>
    void UpdateFindMissing()
    {
        ReurbContext context = ReurbContext.Of(_document);
        int elsewhere = ReurbMissing.List(context).Count(IsElsewhere);
        _findMissing.IsEnabled = MissingCount + elsewhere > 0;
    }

    /// <summary>
    /// Selects every Missing side, or only updates the summary when none is missing.
    /// </summary>
    public void SelectMissing()
    {
        List<int> missing = _sides.Where(side => side.Status == ReurbSideStatus.Missing).Select(side => side.Index).ToList();
        if (missing.Count == 0)
        {
            _summary.Text = "Δεν υπάρχουν πλευρές χωρίς συνορεύοντα.";
            return;
        }
        SelectIndices(missing);
    }

    /// <summary>
    /// Uses the index list that ReurbContour.Range returns for the current side count and the two
    /// end indices.
    /// </summary>
    public void SelectRange(int first, int last) => SelectIndices(ReurbContour.Range(_sides.Count, first, last));

    /// <summary>
    /// Replaces the selection and mirrors it into the list under _updating, so the list handler
    /// does not widen or replace it. The summary set at the end replaces the one Rebuild wrote.
    /// </summary>
    void SelectIndices(IEnumerable<int> indices)
    {
        _selection.Clear();
        foreach (int i in indices) _selection.Add(i);
        _updating = true;
        _sideList.SelectedItems?.Clear();
        foreach (SideRow row in _rows.Where(IsSelected)) _sideList.SelectedItems?.Add(row);
        _updating = false;
        LoadEditor();
        RenderPreview();
        _summary.Text = ReurbText.Count(_selection.Count, "σεγμέντο", "σεγμέντα", false) + " επιλέχθηκαν στον χάρτη";
    }

    /// <summary>
    /// When set, it is called with the contour window in place of ShowDialog, and its result stands
    /// for the dialog result.
    /// </summary>
    internal Func<ReurbContourWindow, Task<bool>>? ContourDialogOverride { get; set; }

    /// <summary>
    /// Saves the editor first, so the contour window sees the current book and links. On acceptance
    /// it copies the book, the perimeter links, the perimeter neighbors and the keys back into the
    /// working nucleus. When a new entry is wanted, it replaces the selection with the chosen
    /// sides, rebuilds and opens a new confrontant on them.
    /// </summary>
    async Task NewContourAsync()
    {
        SaveEditor();
        ReurbContourWindow contour = new(_document, _nucleus, _selection);
        Func<ReurbContourWindow, Task<bool>>? show = ContourDialogOverride;
        bool ok = show is null ? await contour.ShowDialog<bool>(this) : await show(contour);
        // Both the dialog's returned value and the window's own Result must be true; otherwise the
        // nucleus is left untouched.
        if (!ok || !contour.Result) return;
        _nucleus.Book = contour.Nucleus.Book;
        _nucleus.PerimeterLinks = contour.Nucleus.PerimeterLinks;
        _nucleus.PerimeterNeighbors = contour.Nucleus.PerimeterNeighbors;
        _nucleus.Keys = contour.Nucleus.Keys;
        if (contour.WantsNew && contour.ChosenSides.Count > 0)
        {
            _selection.Clear();
            foreach (int side in contour.ChosenSides) _selection.Add(side);
        }
        Rebuild();
        LoadEditor();
        UpdateFindMissing();
        if (contour.WantsNew) NewConfrontant();
    }

    public DialogFooter Footer { get; }

    /// <summary>
    /// True only after OK, Next or setting the front; Cancel, closing the window and picking on the
    /// drawing leave it false.
    /// </summary>
    public bool Result { get; private set; }

    /// <summary>
    /// Set by PickOnDrawing, which closes with Result false so the caller can let the user pick on
    /// the drawing using SelectedSides.
    /// </summary>
    public bool WantsPick { get; private set; }

    /// <summary>
    /// Lowest selected side index chosen as the lot's front; null unless SetFront closed the
    /// window.
    /// </summary>
    public int? SetFrontSide { get; private set; }

    public ReurbPreviewView View => _view;

    public bool ToolbarCompact => _actions.Compact;

    public int ToolbarLevel => _actions.Level;

    public bool SuggestionVisible => _suggestionPanel.IsVisible;

    public string MemorialText => _memorial.Text ?? string.Empty;

    /// <summary>
    /// Size of the last render. Hit testing and centered zoom use it so they match the bitmap
    /// shown.
    /// </summary>
    public Size PreviewSize { get; private set; }

    /// <summary>
    /// Needs a selection. Takes the smallest selected index, so selecting sides 2 and 5 sets 2 as
    /// the front.
    /// </summary>
    void SetFront()
    {
        if (_selection.Count == 0)
        {
            _summary.Text = "Επιλέξτε την πλευρά του μετώπου.";
            return;
        }
        SaveEditor();
        SetFrontSide = _selection.Min();
        Result = true;
        Close(true);
    }

    void PickOnDrawing()
    {
        if (_selection.Count == 0)
        {
            _summary.Text = "Επιλέξτε τις πλευρές που θα δείξετε στο σχέδιο.";
            return;
        }
        SaveEditor();
        WantsPick = true;
        Result = false;
        Close(false);
    }

    /// <summary>
    /// A snapshot of the selection, so later changes to _selection do not reach the caller.
    /// </summary>
    public IReadOnlyList<int> SelectedSides => [.. _selection];

    public ReurbNucleus Nucleus => _nucleus;

    /// <summary>
    /// Null for the perimeter, whose links live in the nucleus and not in lot data.
    /// </summary>
    public ReurbLotData? LotData => _isPerimeter ? null : _lotData;

    public LotOutline? Outline { get; private set; }

    public void BackToAutomatic() => LinkAutomatic();

    public void ConfirmSuggestion() => UseSuggestion();

    /// <summary>
    /// Zooms about the center of the last preview size by the given number of steps.
    /// </summary>
    public void ZoomPreview(double steps)
    {
        _view = ReurbConfrontantPreview.ZoomAt(_view, (float)PreviewSize.Width, (float)PreviewSize.Height, PreviewSize.Width / 2, PreviewSize.Height / 2, steps);
        RenderPreview();
    }

    public void FitPreview()
    {
        _view = _isPerimeter ? ReurbPreviewView.FitNorthUp : ReurbPreviewView.Fit;
        RenderPreview();
    }

    /// <summary>
    /// Recomputes the outline and sides, then regroups rows. It throws InvalidOperationException
    /// when neither the caller nor the context supplies an outline. Rows are rebuilt under
    /// _updating, and the earlier selection is restored from _selection.
    /// </summary>
    void Rebuild()
    {
        ReurbContext context = ReurbContext.Of(_document);
        double metersPerUnit = context.MetersPerUnit;
        if (_isPerimeter)
        {
            _outline = Outline ?? context.NucleusOutline ?? throw new InvalidOperationException("Ο οικισμός δεν έχει περίγραμμα.");
            _sides = ReurbConfrontantBook.PerimeterOf(context, _nucleus).ToList();
        }
        else
        {
            // Puts the working lot data in the lot before asking for sides, so unsaved links show
            // up. The lot is matched by polyline handle, and First throws when no lot in the
            // context matches.
            ReurbLot placed = context.Lots.First(IsOwnLot) with { Data = _lotData };
            _outline = Outline ?? context.Outline(placed) ?? throw new InvalidOperationException("Το ακίνητο δεν έχει περίγραμμα.");
            _sides = ReurbConfrontantBook.SidesOf(context, placed, _nucleus).ToList();
        }
        _updating = true;
        _rows.Clear();
        string origin = _isPerimeter ? "Στοιχείο του οικισμού" : "Ακίνητο στη βάση";
        // A group whose first side is Missing is split into single-side rows so each missing side
        // can be chosen alone. A missing group 3..5 gives rows 3–3, 4–4 and 5–5; a linked group
        // 3..5 stays one row.
        foreach ((int from, int to, ReurbSide first) in ReurbConfrontantBook.Groups(_sides))
        {
            IEnumerable<(int, int)> parts;
            if (first.Status != ReurbSideStatus.Missing)
                parts = [(from, to)];
            else
                parts = Enumerable.Range(from, to - from + 1).Select(index => (index, index));
            foreach ((int partFrom, int partTo) in parts)
            {
                LotEdge edge = _sides[partFrom].Edge;
                // Adds up the edge lengths in drawing units and converts them to meters. Two edges
                // of 10 and 5 units at 0.5 m per unit give 7.5 m.
                double length = Enumerable.Range(partFrom, partTo - partFrom + 1).Sum(EdgeLength) * metersPerUnit;
                // Arc text with the radius appears only on a single-side row whose edge is an arc;
                // merged rows show only the total length.
                string measure = partFrom == partTo && edge.IsArc
                    ? "Τόξο· ακτίνα " + LotGeometry.Meters(edge.Radius * metersPerUnit) + " · μήκος " + LotGeometry.Meters(length)
                    : LotGeometry.Meters(length) + " μήκος";
                // Missing sides show the missing label, suggested sides show the suggestion, and
                // other sides show the neighbor name or, when it is blank, the unknown label.
                string neighbor = first.Status == ReurbSideStatus.Missing ? "Λείπει" : first.Status == ReurbSideStatus.Suggested ? first.Suggestion : first.Neighbor.Length > 0 ? first.Neighbor : "Άγνωστος";
                // Only a lot's row starting at side 0 carries the front badge; perimeter rows
                // never do.
                bool front = !_isPerimeter && partFrom == 0;
                _rows.Add(new SideRow(partFrom, partTo, ReurbConfrontantBook.Span(partFrom, partTo, _sides.Count, origin), measure, neighbor, first.Status, front, front ? _lotData.FrontOrigin : string.Empty, partTo - partFrom + 1));
            }
        }
        foreach (SideRow row in _rows.Where(IsSelected)) _sideList.SelectedItems?.Add(row);
        _updating = false;
        _summary.Text = SummaryText();
        // Runs after _updating is cleared, so the list handler fires and fills _selection from the
        // first row when nothing was selected.
        if (_rows.Count > 0 && _sideList.SelectedItems?.Count is null or <= 0)
        {
            _sideList.SelectedIndex = 0;
        }
        UpdateLegend();
        RenderPreview();
    }

    /// <summary>
    /// Counts rows, not sides, for the first part, and adds the missing-side count only when it is
    /// nonzero.
    /// </summary>
    string SummaryText()
    {
        int missing = _sides.Count(side => side.Status == ReurbSideStatus.Missing);
        return ReurbText.Count(_rows.Count, "πλευρά καθορίστηκε", "πλευρές καθορίστηκαν", false) + (missing > 0 ? " · " + ReurbText.Count(missing, "Λείπει", "Λείπει", false) : string.Empty) + " από το ΕΣΔΝΥ";
    }

    /// <summary>
    /// Asks for the sides again on every render, so the colors and later hit tests follow the
    /// latest links. When the pane is under 40 px on either axis, as before layout, it renders at
    /// 520×420. The PNG is drawn at the window's render scaling and decoded into a new bitmap after
    /// the old one is disposed.
    /// </summary>
    void RenderPreview()
    {
        ReurbContext context = ReurbContext.Of(_document);
        if (_isPerimeter)
        {
            _sides = ReurbConfrontantBook.PerimeterOf(context, _nucleus).ToList();
        }
        else
        {
            ReurbLot placed = context.Lots.First(IsOwnLot) with { Data = _lotData };
            _sides = ReurbConfrontantBook.SidesOf(context, placed, _nucleus).ToList();
        }
        Size size = _previewPane.Bounds.Size.Deflate(_previewPane.BorderThickness);
        if (size.Width < 40 || size.Height < 40) size = new Size(520, 420);
        PreviewSize = size;
        float scale = (float)(TopLevel.GetTopLevel(this)?.RenderScaling ?? 1);
        byte[] bytes = ReurbConfrontantPreview.Png(context, _sides, _outline, _selection, (float)size.Width, (float)size.Height, PreviewTheme(), _view, scale);
        using MemoryStream stream = new(bytes);
        _previewBitmap?.Dispose();
        _previewBitmap = new Bitmap(stream);
        _previewPane.Source = _previewBitmap;
    }

    /// <summary>
    /// Takes the preview colors from the app theme resources and falls back to the preview's light
    /// theme colors; the dark flag follows the current theme variant.
    /// </summary>
    ReurbPreviewTheme PreviewTheme()
    {
        bool dark = AppThemes.IsDark(ActualThemeVariant);
        ReurbPreviewTheme defaults = ReurbConfrontantPreview.LightTheme;
        return new ReurbPreviewTheme(ThemeColor("Theme.Background.PanelBrush", defaults.Paper), ThemeColor("Theme.Foreground.PrimaryBrush", defaults.Ink), ThemeColor("Theme.Foreground.MutedBrush", defaults.Dim), ThemeColor("Theme.Warning.Foreground", defaults.Warn), dark);
    }

    /// <summary>
    /// Uses a resource only if it resolves to a Color. For the panel background it tries a second
    /// key before falling back.
    /// </summary>
    SKColor ThemeColor(string key, SKColor fallback)
    {
        if (this.TryFindResource(key, ActualThemeVariant, out object? value) && value is Color color) return new SKColor(color.R, color.G, color.B, color.A);
        if (key == "Theme.Background.PanelBrush" && this.TryFindResource("Theme.Background.Panel", ActualThemeVariant, out object? fallbackValue) && fallbackValue is Color fallbackColor) return new SKColor(fallbackColor.R, fallbackColor.G, fallbackColor.B, fallbackColor.A);
        return fallback;
    }

    /// <summary>
    /// Shows one swatch per entry from the preview's legend, plus a Missing swatch in the theme's
    /// warning color when any side is missing.
    /// </summary>
    void UpdateLegend()
    {
        _legend.Children.Clear();
        bool dark = AppThemes.IsDark(ActualThemeVariant);
        foreach ((string text, SKColor colour) in ReurbConfrontantPreview.Legend(_sides, dark))
            _legend.Children.Add(Legend(text, colour));
        if (_sides.Any(side => side.Status == ReurbSideStatus.Missing)) _legend.Children.Add(Legend("Λείπει", ReurbConfrontantPreview.ColorOf(string.Empty, ReurbSideStatus.Missing, Array.Empty<string>(), dark, false, PreviewTheme().Warn)));
    }

    /// <summary>
    /// A 14×3 swatch next to a label trimmed at 170 px, with the full text as the label's tooltip.
    /// </summary>
    static Control Legend(string text, SKColor colour)
    {
        Border swatch = new() { Width = 14, Height = 3, CornerRadius = new CornerRadius(1.5), Margin = new Thickness(0, 0, 5, 0), Background = new SolidColorBrush(Color.FromArgb(colour.Alpha, colour.Red, colour.Green, colour.Blue)), VerticalAlignment = VerticalAlignment.Center };
        TextBlock label = new() { Text = text, Classes = { "muted", "small" }, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 170 };
        ToolTip.SetTip(label, text);
        return new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 14, 1), Children = { swatch, label } };
    }

    /// <summary>
    /// Maps the overlay point into image coordinates and returns -1 when it falls outside the
    /// image; callers treat any negative result as no hit.
    /// </summary>
    int HitTest(Point point)
    {
        Point? image = _previewPane.ToImage(point);
        if (image is null) return -1;
        return ReurbConfrontantPreview.Hit(_outline, _sides, image.Value.X, image.Value.Y, (float)PreviewSize.Width, (float)PreviewSize.Height, view: _view);
    }

    /// <summary>
    /// While panning, it adds the movement since the last event and moves the start point, so each
    /// step is incremental. A start at (100,50) and a move to (110,45) shift the view by +10, -5.
    /// Otherwise it shows the hovered side's neighbor as the tooltip.
    /// </summary>
    void Preview_PointerMoved(object? sender, PointerEventArgs e)
    {
        Point position = e.GetPosition(_previewPane.Overlay);
        if (_panning)
        {
            _view = _view with { PanX = _view.PanX + (position.X - _panStart.X), PanY = _view.PanY + (position.Y - _panStart.Y) };
            _panStart = position;
            RenderPreview();
            return;
        }
        int hit = HitTest(position);
        // Also rejects indices beyond _sides, which RenderPreview may have rebuilt with fewer
        // sides.
        if (hit < 0 || hit >= _sides.Count) { ToolTip.SetTip(_previewPane.Overlay, null); return; }
        ReurbSide side = _sides[hit];
        ToolTip.SetTip(_previewPane.Overlay, side.Status == ReurbSideStatus.Missing ? "Λείπει" : side.Neighbor.Length > 0 ? side.Neighbor : "Άγνωστος");
    }

    /// <summary>
    /// Ends a middle-button pan and releases the pointer capture that the press took.
    /// </summary>
    void Preview_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_panning) return;
        _panning = false;
        e.Pointer.Capture(null);
        _previewPane.Overlay.Cursor = null;
    }

    /// <summary>
    /// Zooms about the cursor by the wheel's vertical delta and marks the event handled so nothing
    /// else scrolls.
    /// </summary>
    void Preview_PointerWheel(object? sender, PointerWheelEventArgs e)
    {
        Point position = e.GetPosition(_previewPane.Overlay);
        _view = ReurbConfrontantPreview.ZoomAt(_view, (float)PreviewSize.Width, (float)PreviewSize.Height, position.X, position.Y, e.Delta.Y);
        RenderPreview();
        e.Handled = true;
    }

    /// <summary>
    /// The middle button starts a pan and captures the pointer, so the move and release events
    /// still arrive when the cursor leaves the overlay. The left button selects the side under the
    /// cursor.
    /// </summary>
    void Preview_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        Point position = e.GetPosition(_previewPane.Overlay);
        PointerPointProperties properties = e.GetCurrentPoint(_previewPane.Overlay).Properties;
        if (properties.IsMiddleButtonPressed)
        {
            _panning = true;
            _panStart = position;
            e.Pointer.Capture(_previewPane.Overlay);
            _previewPane.Overlay.Cursor = new Cursor(StandardCursorType.SizeAll);
            e.Handled = true;
            return;
        }
        if (!properties.IsLeftButtonPressed) return;
        int hit = HitTest(position);
        if (hit < 0) return;
        // Ctrl-click selects the range from the anchor only when an anchor exists, differs from
        // the hit and is still a valid index; the anchor is cleared, so the next range needs a
        // fresh plain click.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && _rangeAnchor is int anchor && anchor != hit && anchor < _sides.Count)
        {
            SelectRange(anchor, hit);
            _rangeAnchor = null;
            return;
        }
        _rangeAnchor = hit;
        bool extend = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (!extend) _selection.Clear();
        // The non-short-circuit & always runs Add. Add fails only for a side already selected, and
        // with Shift held that side is removed, which makes Shift-click a toggle. A selection of
        // {2,4} with Shift-click on 4 becomes {2}; without Shift the set was just cleared, so Add
        // always succeeds.
        if (!_selection.Add(hit) & extend) _selection.Remove(hit);
        _updating = true;
        _sideList.SelectedItems?.Clear();
        foreach (SideRow row in _rows.Where(IsSelected))
        {
            _sideList.SelectedItems?.Add(row);
        }
        _updating = false;
        LoadEditor();
        RenderPreview();
    }

    /// <summary>
    /// Loads from whichever side the selection's enumeration yields first and does nothing when the
    /// selection is empty. A linked book entry fills every field; otherwise a known neighbor name
    /// fills the kind guess and the name, and a blank side gets an empty default entry. The
    /// memorial refresh runs after the guard is lifted.
    /// </summary>
    void LoadEditor()
    {
        if (_selection.Count == 0) return;
        ReurbSide side = _sides[_selection.First()];
        ReurbContext context = ReurbContext.Of(_document);
        _updating = true;
        _phraseEdited = false;
        if (side.ConfrontantId is string id && ReurbConfrontantBook.Find(_nucleus, id) is ReurbConfrontant known)
        {
            Fill(known);
        }
        else if (side.Status != ReurbSideStatus.Missing && side.Neighbor.Trim().Length > 0)
        {
            string kind = GuessKind(context, side);
            // FindIndex returns -1 for a kind not in Kinds, and Math.Max turns that into the first
            // option.
            _kind.SelectedIndex = Math.Max(0, ReurbConfrontant.Kinds.ToList().FindIndex(option => option.Key == kind));
            _name.Text = side.Neighbor;
            ClearDetails();
            _phrase.Text = ReurbConfrontantPhrases.Of(new ReurbConfrontant { Kind = kind, Name = side.Neighbor });
        }
        else
        {
            _kind.SelectedIndex = 0;
            _name.Text = string.Empty;
            ClearDetails();
            _phrase.Text = ReurbConfrontantPhrases.Of(new ReurbConfrontant { Kind = "terceiro" });
        }
        ApplyKind();
        _updating = false;
        RefreshMemorial();
    }

    /// <summary>
    /// Leaves the kind, name and phrase alone; callers set those themselves.
    /// </summary>
    void ClearDetails()
    {
        _registration.Text = string.Empty;
        _cns.Text = string.Empty;
        _propertyCode.Text = string.Empty;
        _address.Text = string.Empty;
        _agency.Text = string.Empty;
        _waterName.Text = string.Empty;
        _bank.Text = string.Empty;
        _ownerDocument.Text = string.Empty;
        _ownerContact.Text = string.Empty;
        _office.Text = string.Empty;
    }

    /// <summary>
    /// A saved phrase that is not blank counts as edited and is shown verbatim; otherwise the
    /// phrase is generated from the entry. Private owner data comes from Unseal. An 11-character
    /// document is shown through MaskCpf and any other length as it is.
    /// </summary>
    void Fill(ReurbConfrontant saved)
    {
        _kind.SelectedIndex = Math.Max(0, ReurbConfrontant.Kinds.ToList().FindIndex(option => option.Key == saved.Kind));
        _name.Text = saved.Name;
        _registration.Text = saved.Registration;
        _office.Text = saved.Office;
        _cns.Text = saved.Cns;
        _propertyCode.Text = saved.PropertyCode;
        _address.Text = saved.Address;
        _agency.Text = saved.Agency;
        _waterName.Text = saved.WaterName;
        _bank.Text = saved.Bank;
        _phraseEdited = saved.Phrase.Trim().Length > 0;
        _phrase.Text = _phraseEdited ? saved.Phrase : ReurbConfrontantPhrases.Of(saved);
        ReurbOwnerPrivate? privateOwner = ReurbConfrontantBook.Unseal(_nucleus, saved);
        _ownerDocument.Text = privateOwner is null ? string.Empty : privateOwner.Document.Length == 11 ? ReurbPrivacy.MaskCpf(privateOwner.Document) : privateOwner.Document;
        _ownerContact.Text = privateOwner?.Contact ?? string.Empty;
    }

    /// <summary>
    /// The checks run in this order: a street side, then a lot title match, then an area title or
    /// name match, both case-insensitive, then a name containing "caminho"; anything else is
    /// "terceiro".
    /// </summary>
    static string GuessKind(ReurbContext context, ReurbSide side)
    {
        if (side.Street) return "cam";
        if (context.Lots.Any(item => string.Equals(item.Title, side.Neighbor, StringComparison.OrdinalIgnoreCase))) return "fmi";
        if (context.Areas.Any(item => string.Equals(item.Title, side.Neighbor, StringComparison.OrdinalIgnoreCase) || string.Equals(item.Data.Name, side.Neighbor, StringComparison.OrdinalIgnoreCase))) return "mun";
        if (side.Neighbor.Contains("caminho", StringComparison.OrdinalIgnoreCase)) return "caminho";
        return "terceiro";
    }

    /// <summary>
    /// Counts digits, commas and periods and requires at least two of them, with at most two other
    /// characters. "12.345" gives 6 of 6, true; "Lote 12" gives 2 of 7, false; "7" gives false.
    /// </summary>
    static bool LooksNumeric(string text)
    {
        string trimmed = text.Trim();
        if (trimmed.Length == 0) return false;
        string digits = new(trimmed.Where(c => char.IsDigit(c) || c == ',' || c == '.').ToArray());
        return digits.Length >= 2 && digits.Length >= trimmed.Length - 2;
    }

    /// <summary>
    /// An index outside Kinds, such as -1 with nothing selected, yields "terceiro".
    /// </summary>
    string SelectedKind() => ReurbConfrontant.Kinds.ElementAtOrDefault(_kind.SelectedIndex)?.Key ?? "terceiro";

    // A path side stays drawing-derived only while its registration is blank and its name is the drawing's.
    bool PathFieldsUntouched(ReurbSide side) => (_registration.Text?.Trim().Length ?? 0) == 0
        && string.Equals(_name.Text?.Trim() ?? string.Empty, side.Neighbor.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Does nothing while loading or with no selection. Two cases store nothing and only refresh
    /// the memorial: an unlinked Auto side whose kind comes from the drawing, and a blank, unlinked
    /// third-party entry on a Missing side. Otherwise it updates or creates a book entry, seals the
    /// owner data, links every selected side to the entry's Id and rebuilds.
    /// </summary>
    void SaveEditor()
    {
        if (_updating || _selection.Count == 0) return;
        string kind = SelectedKind();
        ReurbSide side = _sides[_selection.First()];
        bool derived = side.ConfrontantId is null
            && side.Status is ReurbSideStatus.Auto
            && (kind == "fmi" || kind == "cam" || kind == "mun"
                || (kind == "caminho" && PathFieldsUntouched(side)));
        if (derived)
        {
            RefreshMemorial();
            return;
        }
        ReurbConfrontant fields = ReadConfrontant(kind);
        // Keeps a focus change on an empty new side from adding an empty entry to the book.
        if (side.ConfrontantId is null && side.Status == ReurbSideStatus.Missing && kind == "terceiro" && fields.Name.Length == 0 && fields.Registration.Length == 0 && fields.Office.Length == 0 && fields.Address.Length == 0
            && (_ownerDocument.Text?.Trim().Length ?? 0) == 0 && (_ownerContact.Text?.Trim().Length ?? 0) == 0 && !_phraseEdited)
        {
            RefreshMemorial();
            return;
        }
        ReurbConfrontant? existing = side.ConfrontantId is string id ? ReurbConfrontantBook.Find(_nucleus, id) : null;
        // A linked entry is edited through its Clone so that Upsert receives the whole changed
        // record.
        ReurbConfrontant saved = existing?.Clone() ?? new ReurbConfrontant { Kind = kind };
        saved.Kind = kind;
        saved.Name = fields.Name;
        saved.Registration = fields.Registration;
        saved.Office = fields.Office;
        saved.Cns = fields.Cns;
        saved.PropertyCode = fields.PropertyCode;
        saved.Address = fields.Address;
        saved.Agency = fields.Agency;
        saved.WaterName = fields.WaterName;
        saved.Bank = fields.Bank;
        string phrase = _phrase.Text?.Trim() ?? string.Empty;
        string assisted = ReurbConfrontantPhrases.Of(saved);
        // The phrase is stored only when it was edited, is not blank and still differs from the
        // assisted phrase; otherwise it is stored empty.
        saved.Phrase = _phraseEdited && phrase.Length > 0 && !string.Equals(phrase, assisted, StringComparison.Ordinal) ? phrase : string.Empty;
        string typed = _ownerDocument.Text?.Trim() ?? string.Empty;
        string digits = ReurbPrivacy.Digits(typed);
        ReurbOwnerPrivate? owner = null;
        // The owner record is built when Digits gives 11 or 14 characters, or a contact was typed,
        // or the entry has a name; otherwise null is passed to Seal.
        if (digits.Length is 11 or 14 || (_ownerContact.Text?.Trim().Length ?? 0) > 0 || saved.Name.Length > 0)
        {
            ReurbOwnerPrivate? sealedOwner = existing is null ? null : ReurbConfrontantBook.Unseal(_nucleus, existing);
            // Typed text with '*' is read as the masked display, so the sealed document is kept.
            // Company is set only when the document has 14 characters.
            string document = typed.Contains('*', StringComparison.Ordinal) && sealedOwner is not null ? sealedOwner.Document : digits;
            owner = new ReurbOwnerPrivate { Name = saved.Name, Document = document, Company = document.Length == 14, Contact = _ownerContact.Text?.Trim() ?? string.Empty };
        }
        ReurbConfrontantBook.Seal(_nucleus, saved, owner);
        ReurbConfrontantBook.Upsert(_nucleus, saved);
        ReurbSideLink link = new() { Mode = "auto", Id = saved.Id };
        if (_isPerimeter) ReurbConfrontantBook.LinkPerimeter(_nucleus, _selection, link); else ReurbConfrontantBook.LinkLot(_lotData, _selection, link);
        Rebuild();
        RefreshMemorial();
    }

    /// <summary>
    /// Resets the editor to a blank "terceiro" entry under the guard and clears the link on each
    /// selected side, so the rows show their unlinked status. It then focuses the name field, and
    /// the next focus loss saves what is typed.
    /// </summary>
    void NewConfrontant()
    {
        if (_selection.Count == 0)
        {
            _summary.Text = "Επιλέξτε πλευρά για νέο συνορεύοντα.";
            return;
        }
        _updating = true;
        _kind.SelectedIndex = 0;
        _name.Text = string.Empty;
        ClearDetails();
        _phraseEdited = false;
        _phrase.Text = ReurbConfrontantPhrases.Of(ReadConfrontant("terceiro"));
        ApplyKind();
        _updating = false;
        foreach (int side in _selection.ToList())
        {
            if (_isPerimeter) ReurbConfrontantBook.LinkPerimeter(_nucleus, [side], null); else ReurbConfrontantBook.LinkLot(_lotData, [side], null);
        }
        Rebuild();
        RefreshMemorial();
        _summary.Text = "Συμπληρώστε τα στοιχεία του νέου συνορεύοντα.";
        _name.Focus();
    }

    /// <summary>
    /// Lists the book entries in a modal list. OK or a double-tap records the selected index, while
    /// Cancel or closing leaves -1 and changes nothing.
    /// </summary>
    async void ChooseExisting()
    {
        if (_selection.Count == 0)
        {
            _summary.Text = "Επιλέξτε πλευρές για σύνδεση.";
            return;
        }
        if (_nucleus.Book.Count == 0)
        {
            _summary.Text = "Δεν υπάρχουν καταχωρισμένοι " + ConfrontantsWord() + ". Χρησιμοποιήστε «Νέος».";
            return;
        }
        // Shares this window's help command with the dialog.
        UmbrellaWindow dialog = new() { Name = "ExistingDialog", Title = "Υπάρχοντες συνορεύοντες", Width = 460, Height = 380, MinWidth = 360, MinHeight = 260, CanResize = true, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, HelpCommand = HelpCommand };
        ListBox list = new()
        {
            Name = "ExistingList",
            ItemsSource = _nucleus.Book.Select(item => new ExistingRow(item.Display(), ReurbLists.Label(ReurbConfrontant.Kinds, item.Kind))).ToList(),
            ItemTemplate = new FuncDataTemplate<ExistingRow>((row, _) => row is null
                ? new Border()
                : new StackPanel { Margin = new Thickness(2, 3), Children = { new TextBlock { Text = row.Text, TextTrimming = TextTrimming.CharacterEllipsis }, new TextBlock { Text = row.Kind, Classes = { "caption", "muted" } } } }, false),
            SelectedIndex = 0
        };
        int chosen = -1;
        DialogFooter footer = new("Επιλογή", "Άκυρο", 88, true);
        footer.Ok.Click += (_, _) => { chosen = list.SelectedIndex; dialog.Close(); };
        footer.Cancel.Click += (_, _) => dialog.Close();
        list.DoubleTapped += (_, _) =>
        {
            chosen = list.SelectedIndex;
            dialog.Close();
        };
        Border listFrame = new() { BorderThickness = new Thickness(1), Margin = new Thickness(12, 10, 12, 10), Child = list };
        listFrame.Bind(Border.BorderBrushProperty, listFrame.GetResourceObservable("Theme.Border.ControlBrush"));
        listFrame.Bind(Border.BackgroundProperty, listFrame.GetResourceObservable("Theme.Background.ListBrush"));
        DockPanel inner = new();
        DockPanel.SetDock(footer, Dock.Bottom);
        inner.Children.Add(footer);
        inner.Children.Add(listFrame);
        dialog.Content = inner;
        await dialog.ShowDialog(this);
        // Checks the index against the current book before linking every selected side to that
        // entry's Id.
        if (chosen < 0 || chosen >= _nucleus.Book.Count) return;
        ReurbSideLink link = new() { Mode = "auto", Id = _nucleus.Book[chosen].Id };
        if (_isPerimeter) ReurbConfrontantBook.LinkPerimeter(_nucleus, _selection, link); else ReurbConfrontantBook.LinkLot(_lotData, _selection, link);
        Rebuild();
        LoadEditor();
    }

    // Bake the suggestion, reusing a near-identical book entry.
    public void ApplySuggested(ReurbConfrontant suggested)
    {
        if (_selection.Count == 0) return;
        ReurbConfrontant? existing = _nucleus.Book.FirstOrDefault(candidate => candidate.Kind == suggested.Kind && string.Equals(candidate.Name, suggested.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(candidate.Registration, suggested.Registration, StringComparison.OrdinalIgnoreCase));
        ReurbConfrontant saved = existing?.Clone() ?? suggested.Clone();
        if (existing is null)
        {
            saved.Id = Guid.NewGuid().ToString("N");
            ReurbConfrontantBook.Upsert(_nucleus, saved);
        }
        ReurbSideLink link = new() { Mode = "auto", Id = saved.Id };
        if (_isPerimeter) ReurbConfrontantBook.LinkPerimeter(_nucleus, _selection, link); else ReurbConfrontantBook.LinkLot(_lotData, _selection, link);
        Rebuild();
        LoadEditor();
    }

    /// <summary>
    /// A null link removes any stored link from the selected sides, so Rebuild shows whatever the
    /// book derives for them.
    /// </summary>
    void LinkAutomatic()
    {
        if (_selection.Count == 0) { _summary.Text = "Επιλέξτε πλευρά ή τμήμα."; return; }
        if (_isPerimeter) ReurbConfrontantBook.LinkPerimeter(_nucleus, _selection, null); else ReurbConfrontantBook.LinkLot(_lotData, _selection, null);
        Rebuild();
        LoadEditor();
    }

    /// <summary>
    /// For a Missing first side it first tries a suggestion from the document, passing 30, and
    /// applies it when one is found. Otherwise every selected side is linked in "ignored" mode; the
    /// menu's ignore item uses this path.
    /// </summary>
    void UseSuggestion()
    {
        if (_selection.Count == 0) { _summary.Text = "Επιλέξτε διαφορετική πλευρά για πρόταση."; return; }
        ReurbSide side = _sides[_selection.First()];
        if (side.Status == ReurbSideStatus.Missing)
        {
            ReurbConfrontant? suggestion = ReurbConfrontantSuggest.ForSide(_document, side.Edge, 30);
            if (suggestion != null) { ApplySuggested(suggestion); return; }
        }
        ReurbSideLink link = new() { Mode = "ignored" };
        if (_isPerimeter) ReurbConfrontantBook.LinkPerimeter(_nucleus, _selection, link); else ReurbConfrontantBook.LinkLot(_lotData, _selection, link);
        Rebuild();
        LoadEditor();
    }

    /// <summary>
    /// Needs exactly one side. Split is called with 0.5, and the result becomes both _outline and
    /// Outline, so Rebuild uses the split shape instead of the context's. The link shift is called
    /// with the split index, and both new pieces are selected: splitting side 3 selects {3,4}.
    /// </summary>
    void SplitSide()
    {
        if (_selection.Count != 1) { _summary.Text = "Επιλέξτε μία πλευρά για διαίρεση."; return; }
        int side = _selection.First();
        _outline = ReurbConfrontantBook.Split(_outline, side, 0.5);
        Outline = _outline;
        if (_isPerimeter) ReurbConfrontantBook.ShiftPerimeterLinks(_nucleus, side); else ReurbConfrontantBook.ShiftLinks(_lotData, side);
        _selection.Clear();
        _selection.Add(side);
        _selection.Add(side + 1);
        Rebuild();
    }

    /// <summary>
    /// Third-party shows the identity, registration, office, CNS, property code and owner rows. The
    /// "caminho" kind shows only registration, "secundino" shows the water row, and "federal" shows
    /// agency and bank. The kinds "fmi", "cam" and "mun" keep the name read-only. The name row is
    /// hidden for "federal" and "caminho".
    /// </summary>
    void ApplyKind()
    {
        string kind = SelectedKind();
        bool thirdParty = kind == "terceiro";
        bool organization = kind == "secundino";
        bool federal = kind == "federal";
        bool path = kind == "caminho";
        bool derived = kind == "fmi" || kind == "cam" || kind == "mun";
        _entityPanel.IsVisible = thirdParty || organization || derived;
        _identityPanel.IsVisible = thirdParty;
        _registrationRow.IsVisible = thirdParty || path;
        _officeRow.IsVisible = thirdParty;
        _cnsRow.IsVisible = thirdParty;
        _propertyCodeRow.IsVisible = thirdParty;
        _ownerDocumentRow.IsVisible = thirdParty;
        _ownerContactRow.IsVisible = thirdParty;
        _waterRow.IsVisible = organization;
        _agencyRow.IsVisible = federal;
        _bankRow.IsVisible = federal;
        _name.IsReadOnly = derived;
        if (_entityPanel.Children[0] is TextBlock title)
            title.Text = organization ? "Ente ou loteamento" : "Eρώτημα ή οργανισμός";
    }

    /// <summary>
    /// Replaces the phrase with the one generated from the current fields and kind.
    /// </summary>
    void ResetPhrase()
    {
        _phrase.Text = ReurbConfrontantPhrases.Of(ReadConfrontant(SelectedKind()));
    }

    /// <summary>
    /// Shows the memorial text for the current fields, or a warning when an unlinked Missing side
    /// has a blank third-party entry. It then offers one suggestion. If the side's automatic text
    /// differs from the memorial, it offers to relink to automatic. Otherwise, for a Missing side,
    /// it offers a document suggestion whose name does not look numeric and whose text differs from
    /// the memorial.
    /// </summary>
    void RefreshMemorial()
    {
        string kind = SelectedKind();
        ReurbConfrontant current = ReadConfrontant(kind);
        string typed = _phrase.Text?.Trim() ?? string.Empty;
        string assisted = ReurbConfrontantPhrases.Of(current);
        current.Phrase = string.Equals(typed, assisted, StringComparison.Ordinal) ? string.Empty : typed;
        // The bounds check covers a selection that outlived a rebuild with fewer sides.
        ReurbSide? side = _selection.Count > 0 && _selection.First() < _sides.Count ? _sides[_selection.First()] : null;
        bool empty = side is not null && side.Status == ReurbSideStatus.Missing && side.ConfrontantId is null && current.Name.Length == 0 && current.Phrase.Length == 0 && kind == "terceiro";
        string display = empty ? string.Empty : current.Display();
        _memorial.Text = empty ? "Δεν έχει οριστεί συνορεύων" : display;
        _memorial.Classes.Set("warning", empty);
        _suggestionAction = null;
        string suggestion = string.Empty;
        if (side is not null)
        {
            if (side.Auto.Trim().Length > 0 && !string.Equals(side.Auto.Trim(), display, StringComparison.OrdinalIgnoreCase))
            {
                suggestion = side.Auto.Trim();
                _suggestionAction = LinkAutomatic;
            }
            else if (side.Status == ReurbSideStatus.Missing)
            {
                ReurbConfrontant? suggested = ReurbConfrontantSuggest.ForSide(_document, side.Edge, 30);
                if (suggested is not null && !LooksNumeric(suggested.Name) && !string.Equals(suggested.Display(), display, StringComparison.OrdinalIgnoreCase))
                {
                    // Appends the suggestion's source in parentheses when it has one.
                    suggestion = suggested.Display() + (suggested.Source.Trim().Length > 0 ? " (" + suggested.Source.Trim() + ")" : string.Empty);
                    _suggestionAction = () => ApplySuggested(suggested);
                }
            }
        }
        _suggestionText.Text = suggestion;
        _suggestionPanel.IsVisible = suggestion.Length > 0;
    }

    /// <summary>
    /// Every field is trimmed; the phrase and the private owner data are not read here.
    /// </summary>
    ReurbConfrontant ReadConfrontant(string kind)
    {
        return new ReurbConfrontant { Kind = kind, Name = _name.Text?.Trim() ?? string.Empty, Registration = _registration.Text?.Trim() ?? string.Empty, Office = _office.Text?.Trim() ?? string.Empty, Cns = _cns.Text?.Trim() ?? string.Empty, PropertyCode = _propertyCode.Text?.Trim() ?? string.Empty, Address = _address.Text?.Trim() ?? string.Empty, Agency = _agency.Text?.Trim() ?? string.Empty, WaterName = _waterName.Text?.Trim() ?? string.Empty, Bank = _bank.Text?.Trim() ?? string.Empty };
    }

    /// <summary>
    /// Registers the long and short labels with the action bar, which shows one or the other by
    /// level. The tooltip lowercases the first character of detail, so detail must not be empty.
    /// </summary>
    Button ActionButton(string name, string iconKind, string text, string shortText, string detail, Action onClick)
    {
        TextBlock label = new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 0, 0) };
        TextBlock shortLabel = new() { Text = shortText, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 0, 0), IsVisible = false };
        _actions.Texts.Add(label);
        _actions.Shorts.Add(shortLabel);
        Button button = new() { Name = name, Classes = { "actionBar" }, Padding = new Thickness(6, 3) };
        button.Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { new Icon { Kind = iconKind, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center }, label, shortLabel } };
        ToolTip.SetTip(button, text + " · " + char.ToLowerInvariant(detail[0]) + detail[1..]);
        button.Click += (_, _) => onClick();
        return button;
    }

    static MenuItem Item(string name, string header, Action onClick)
    {
        MenuItem item = new() { Name = name, Header = header };
        item.Click += (_, _) => onClick();
        return item;
    }

    /// <summary>
    /// The front item is added only for lots, since perimeter sides have no front.
    /// </summary>
    ContextMenu MoreMenu()
    {
        ContextMenu menu = new();
        menu.Items.Add(Item("NewConfrontantItem", "Νέος συνορεύων", NewConfrontant));
        menu.Items.Add(Item("ExistingConfrontantItem", "Υπάρχων συνορεύων…", ChooseExisting));
        menu.Items.Add(Item("PickOnDrawingItem", "Επιλογή στο σχέδιο", PickOnDrawing));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("SplitSideItem", "Διαίρεση πλευράς", SplitSide));
        if (!_isPerimeter) menu.Items.Add(Item("SetFrontItem", "Ορισμός ως μέτωπο", SetFront));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("AutomaticItem", "Επαναφορά αυτόματων", LinkAutomatic));
        menu.Items.Add(Item("IgnoreItem", "Αγνόηση πλευράς", UseSuggestion));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("SelectMissingItem", "Εύρεση άγνωστων πλευρών", SelectMissing));
        return menu;
    }

    /// <summary>
    /// Uses the same Columns() as the rows, so the header cells sit over their row cells.
    /// </summary>
    static Border ListHeader()
    {
        Grid grid = new() { Name = "ListHeader", ColumnDefinitions = Columns(), MinHeight = ListHeaderHeight, Margin = new Thickness(10, 0, 10, 0) };
        grid.Children.Add(HeaderCell("Πλευρά", 0));
        TextBlock length = HeaderCell("Μήκος", 1);
        length.HorizontalAlignment = HorizontalAlignment.Right;
        length.Margin = new Thickness(0, 0, 14, 0);
        grid.Children.Add(length);
        grid.Children.Add(HeaderCell("Συνορεύων", 2));
        grid.Children.Add(HeaderCell("Κατάσταση", 3));
        Border header = new() { Child = grid };
        header.Classes.Add("listHeader");
        return header;
    }

    /// <summary>
    /// A null row renders as an empty border. A front row gets a badge styled as a warning when its
    /// origin is "manual", with a tooltip chosen by origin. Merged rows get a tooltip with the
    /// count of joined sides.
    /// </summary>
    static Control RowView(SideRow? row)
    {
        if (row is null) return new Border();
        Grid grid = new() { ColumnDefinitions = Columns(), MinHeight = 22, Margin = new Thickness(4, 0) };
        StackPanel span = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        span.Children.Add(new TextBlock { Text = row.Span, VerticalAlignment = VerticalAlignment.Center });
        if (row.Front)
        {
            bool manual = row.FrontOrigin == "manual";
            TextBlock badgeText = new() { Text = manual ? "Μέτωπο (χειρ.)" : "Μέτωπο", Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center };
            badgeText.Classes.Set("warning", manual);
            Border badge = new() { Name = "FrontBadge", Padding = new Thickness(6, 0), CornerRadius = new CornerRadius(7), VerticalAlignment = VerticalAlignment.Center, Child = badgeText };
            badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("Theme.Background.BadgeBrush"));
            string tip = row.FrontOrigin == "manual" ? "Μέτωπο ορισμένο χειροκίνητα" : row.FrontOrigin == "street" ? "Μέτωπο προς τον δρόμο" : "Μέτωπο ορισμένο αυτόματα";
            ToolTip.SetTip(badge, tip);
            span.Children.Add(badge);
        }
        if (row.Sides > 1)
        {
            ToolTip.SetTip(span, $"{row.Sides} πλευρές ενωμένες με τον ίδιο συνορεύοντα");
        }
        grid.Children.Add(span);
        TextBlock measure = Cell(row.Measure, 1);
        measure.HorizontalAlignment = HorizontalAlignment.Right;
        measure.Margin = new Thickness(0, 0, 14, 0);
        grid.Children.Add(measure);
        TextBlock neighbor = Cell(row.Neighbor, 2);
        neighbor.Classes.Set("warning", row.Status == ReurbSideStatus.Missing);
        neighbor.Margin = new Thickness(0, 0, 8, 0);
        grid.Children.Add(neighbor);
        StackPanel status = new() { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        status.Children.Add(new Icon { Kind = StatusIcon(row.Status), Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center });
        status.Children.Add(new TextBlock { Text = ReurbConfrontantPhrases.StatusLabel(row.Status), VerticalAlignment = VerticalAlignment.Center, Classes = { "muted" } });
        ToolTip.SetTip(status, StatusTip(row.Status));
        Grid.SetColumn(status, 3);
        grid.Children.Add(status);
        return grid;
    }

    static ColumnDefinitions Columns()
    {
        return new ColumnDefinitions
        {
            new ColumnDefinition(ColumnWidths[0], GridUnitType.Pixel),
            new ColumnDefinition(ColumnWidths[1], GridUnitType.Pixel),
            new ColumnDefinition(1, GridUnitType.Star),
            new ColumnDefinition(ColumnWidths[3], GridUnitType.Pixel)
        };
    }

    static TextBlock HeaderCell(string text, int column)
    {
        TextBlock cell = new() { Text = text, Classes = { "muted", "caption" }, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(cell, column);
        return cell;
    }

    static TextBlock Cell(string text, int column)
    {
        TextBlock cell = new() { Text = text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        ToolTip.SetTip(cell, text);
        Grid.SetColumn(cell, column);
        return cell;
    }

    /// <summary>
    /// Confirmed and Edited share one icon, and any status not listed falls to "auto".
    /// </summary>
    public static string StatusIcon(ReurbSideStatus status) => status switch
    {
        ReurbSideStatus.Confirmed or ReurbSideStatus.Edited => "check",
        ReurbSideStatus.Missing => "warning",
        ReurbSideStatus.Suggested => "lightbulb",
        _ => "auto"
    };

    static string StatusTip(ReurbSideStatus status) => status switch
    {
        ReurbSideStatus.Confirmed or ReurbSideStatus.Edited => "Ορίστηκε χειροκίνητα",
        ReurbSideStatus.Missing => "Δεν έχει οριστεί συνορεύων",
        ReurbSideStatus.Suggested => "Πρόταση προς επιβεβαίωση",
        _ => "Ορίστηκε αυτόματα"
    };

    /// <summary>
    /// The label column is FieldLabelWidth wide. With topAligned, the label drops 3 px, and a
    /// control that is not a TextBox drops with it. A positive controlWidth fixes the control's
    /// width and aligns it left.
    /// </summary>
    static Grid FieldRow(Control control, string label, bool topAligned = false, double controlWidth = 0)
    {
        TextBlock caption = new() { Text = label, Classes = { "fieldLabel" }, VerticalAlignment = topAligned ? VerticalAlignment.Top : VerticalAlignment.Center, Margin = new Thickness(0, topAligned ? 3 : 0, 8, 0) };
        if (controlWidth > 0)
        {
            control.Width = controlWidth;
            control.HorizontalAlignment = HorizontalAlignment.Left;
        }
        if (topAligned && control is not TextBox) control.Margin = new Thickness(0, 3, 0, 0);
        Grid row = new() { ColumnDefinitions = DialogRows.LabelAndField(FieldLabelWidth, "*"), MinHeight = 22 };
        row.Children.Add(caption);
        row.Children.Add(control);
        Grid.SetColumn(control, 1);
        return row;
    }

    /// <summary>
    /// Only the "rural" profile picks the other word.
    /// </summary>
    string ConfrontantsWord() => _profile == "rural" ? "όμοροι" : "συνορεύοντες";

    /// <summary>
    /// For the rural profile the labels are reworded, but the keys and order are kept, so
    /// SelectedIndex still maps onto Kinds.
    /// </summary>
    IReadOnlyList<ReurbOption> KindOptions()
    {
        if (_profile != "rural") return ReurbConfrontant.Kinds;
        return [.. ReurbConfrontant.Kinds.Select(option => new ReurbOption(option.Key, option.Label.Replace("Συνορεύων", "Όμορος", StringComparison.Ordinal).Replace("συνορεύοντες", "όμοροι", StringComparison.Ordinal)))];
    }

    /// <summary>
    /// Ignored while code is setting the list. Otherwise it rebuilds _selection from every selected
    /// row's full range: rows 0–2 and 5–5 give {0,1,2,5}. It then reloads the editor and the
    /// preview.
    /// </summary>
    void SideList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_updating) return;
        _selection.Clear();
        System.Collections.IList? selected = _sideList.SelectedItems;
        foreach (SideRow row in selected?.OfType<SideRow>() ?? Array.Empty<SideRow>())
        {
            for (int i = row.From; i <= row.To; i++) _selection.Add(i);
        }
        LoadEditor();
        RenderPreview();
    }

    void Preview_PointerExited(object? sender, PointerEventArgs e) => ToolTip.SetTip(_previewPane.Overlay, null);

    void Preview_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Re-renders on every size change once an outline exists, so the bitmap matches the pane.
        if (e.Property == BoundsProperty && _outline is not null) RenderPreview();
    }

    void Theme_Changed(object? sender, EventArgs e)
    {
        UpdateLegend();
        RenderPreview();
    }

    void Suggestion_Click(object? sender, RoutedEventArgs e) => _suggestionAction?.Invoke();

    void Field_LostFocus(object? sender, RoutedEventArgs e) => SaveEditor();

    /// <summary>
    /// Updates the visible rows, regenerates an unedited phrase and saves right away, so a kind
    /// change is stored without waiting for focus loss.
    /// </summary>
    void Kind_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_updating) return;
        ApplyKind();
        if (!_phraseEdited) ResetPhrase();
        RefreshMemorial();
        SaveEditor();
    }

    void Phrase_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_updating) return;
        string assisted = ReurbConfrontantPhrases.Of(ReadConfrontant(SelectedKind()));
        // The flag is recomputed from scratch, so typing the assisted text back clears it.
        _phraseEdited = !string.Equals((_phrase.Text ?? string.Empty).Trim(), assisted, StringComparison.Ordinal);
        RefreshMemorial();
    }

    /// <summary>
    /// Text edits only refresh the phrase and memorial; storing happens on focus loss through
    /// SaveEditor.
    /// </summary>
    void FieldChanged()
    {
        if (_updating) return;
        if (!_phraseEdited) ResetPhrase();
        RefreshMemorial();
    }

    void Name_TextChanged(object? sender, TextChangedEventArgs e) => FieldChanged();

    void Details_TextChanged(object? sender, TextChangedEventArgs e) => FieldChanged();

    void Fit_Click(object? sender, RoutedEventArgs e) => FitPreview();

    void Ok_Click(object? sender, RoutedEventArgs e)
    {
        SaveEditor();
        Result = true;
        Close(true);
    }

    void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);

    void Next_Click(object? sender, RoutedEventArgs e) => GoNext();

    void Contour_Click(object? sender, RoutedEventArgs e) => _ = NewContourAsync();

    void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        // Only a bare F3 counts; any modifier leaves the key to other handlers.
        if (e.Key == Key.F3 && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            GoNext();
        }
    }

    void Window_Opened(object? sender, EventArgs e)
    {
        if (_sideList.SelectedItem is { } selected) _sideList.ScrollIntoView(selected);
        // All is true for an empty selection, so the name field also takes focus when sides exist
        // but none is selected.
        if (_sides.Count > 0 && _selection.All(IsMissing)) _name.Focus();
    }

    bool IsMissing(int index) => index < _sides.Count && _sides[index].Status == ReurbSideStatus.Missing;

    bool IsElsewhere(ReurbMissingSide side)
    {
        // For a lot, missing sides on the perimeter or on another lot's polyline count; for the
        // perimeter, any lot side counts.
        if (!_isPerimeter) return side.Perimeter || side.Handle != _lot.Polyline.Handle;
        return !side.Perimeter;
    }

    /// <summary>
    /// A row counts as selected when any index in its range is selected.
    /// </summary>
    bool IsSelected(SideRow row) => Enumerable.Range(row.From, row.To - row.From + 1).Any(_selection.Contains);

    bool IsOwnLot(ReurbLot item) => item.Polyline.Handle == _lot.Polyline.Handle;

    double EdgeLength(int index) => _sides[index].Edge.Length;

    sealed record SideRow(int From, int To, string Span, string Measure, string Neighbor, ReurbSideStatus Status, bool Front, string FrontOrigin, int Sides);

    sealed record ExistingRow(string Text, string Kind);

    /// <summary>
    /// Shrinks its buttons in steps: level 0 shows the long labels, level 1 the short ones and
    /// level 2 icons only.
    /// </summary>
    sealed class ActionBar : StackPanel
    {
        double _fullWidth;
        double _longWidth;

        public List<TextBlock> Texts { get; } = new();
        public List<TextBlock> Shorts { get; } = new();
        public int Level { get; private set; }
        public bool Compact => Level == 2;

        /// <summary>
        /// Measures at the current level with unlimited width and remembers that width for the
        /// level. It chooses level 0 if the full width fits, else level 1 if the short width is
        /// unknown or fits, else level 2, with half a pixel of tolerance. With 400 px available, a
        /// full width of 460 and a short width of 380, it picks level 1. A change of level triggers
        /// one more measure.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            Size unbounded = new(double.PositiveInfinity, availableSize.Height);
            Size measured = base.MeasureOverride(unbounded);
            Remember(measured);
            // Under unlimited width there is nothing to fit, so the level stays as it is.
            if (double.IsInfinity(availableSize.Width)) return measured;
            int chosen = Fits(_fullWidth) ? 0 : _longWidth <= 0 || Fits(_longWidth) ? 1 : 2;
            if (chosen == Level) return measured;
            SetLevel(chosen);
            return base.MeasureOverride(unbounded);

            bool Fits(double width) => width <= availableSize.Width + 0.5;
        }

        // Widths are only remembered at the level they were measured with.
        void Remember(Size size)
        {
            if (Level == 0) { _fullWidth = size.Width; return; }
            if (Level == 1) _longWidth = size.Width;
        }

        /// <summary>
        /// Level 2 hides both label sets, leaving only the icons.
        /// </summary>
        void SetLevel(int level)
        {
            Level = level;
            foreach (TextBlock label in Texts) label.IsVisible = level == 0;
            foreach (TextBlock shortened in Shorts) shortened.IsVisible = level == 1;
        }
    }
}
