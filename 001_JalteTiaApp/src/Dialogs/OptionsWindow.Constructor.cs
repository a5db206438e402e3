/*
 * Builds the options dialog in one pass. It creates every settings control and stores it in a
 * field, then builds the tab pages, the footer buttons and the header, and finally loads the given
 * state into the controls. The order matters: each Build...Tab method is called while the tab
 * array is being filled, after all the control fields exist. LoadFromState runs only once the
 * whole layout has been set as the window content. The OptionsState passed in is kept in _state,
 * and the optional host supplies the drawing path shown in the header.
 */
using System.Collections.Generic;
using JalteTia.App.Auth;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.Assistant.Settings;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Text;
using JalteTia.Core.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media;

namespace JalteTia.App.Dialogs;

/// <summary>
/// The ⚙ Options window — a tabbed settings panel that is loaded from <see cref="OptionsState"/>.
/// </summary>
public sealed partial class OptionsWindow : UmbrellaWindow
{
    /// <param name="host">
    /// Optional context from the document window, such as the current drawing path.
    /// When null an empty host is used.
    /// </param>
    public OptionsWindow(OptionsState state, OptionsHost? host = null)
    {
        // _listsByKey starts empty with the default, case-sensitive string comparer, so keys that
        // differ only in case are kept as separate entries.
        _listsByKey = new Dictionary<string, List<string>>();
        _helpList = new TreeView { Name = "helpList", Height = HelpListHeight };
        _configChecksOut = new TextBox { Name = "configChecksOut", Width = 400 };
        // Theme entries follow the order of AppThemes.All, so a selected index maps straight back
        // to the theme at that position.
        _theme = Combo("theme", AppThemes.All.Select(t => t.Label).ToArray());
        // Density has exactly three fixed entries, so its valid selected indices are 0, 1 and 2.
        _density = Combo("density", [cpk.iqh.bzK(), cpk.iqh.bzk(), cpk.iqh.bzL()]);
        // Each scaling percent is shown as its ToString text, so the combo item at index i
        // corresponds to ScalingPercents[i].
        _scaling = Combo(cpk.iqh.bzl(), ScalingPercents.Select(p => p.ToString()).ToArray());
        _paperColors = new ColorField("paperColors", DrawingColorsWindow.DefaultModel);
        _drawingColors = new ColorField("drawingColors", DrawingColorsWindow.DefaultPaper);
        _plotWhite = new ColorField("plotWhite", Colors.White);
        // Auto is item 0 and the SamplingOptions follow it, so index 0 means Auto and option i of
        // SamplingOptions sits at combo index i + 1.
        _sampling = Combo("sampling", ["Auto", .. SamplingOptions]);
        // A leading label takes index 0, then each render scale is formatted with 0.#: 2.0 prints
        // as 2× and 0.5 as 0.5×, and 1.0 becomes Native (1×). The test s == 1.0 is an exact double
        // comparison, and scale i ends up at combo index i + 1.
        _renderScale = Combo("renderScale", [cpk.iqh.Cm(), .. RenderScaleOptions
            .Select(s => s == 1.0 ? "Native (1×)" : $"{s:0.#}×")]);
        _dprOverride = new CheckBox { Name = "dprOverride", Content = "Advanced: override detected screen scale" };
        _dprOverrideValue = Spin("dprOverrideValue", 64);
        _fpsCap = Spin("fpsCap", 64);
        _resumeAfterIdle = Spin("resumeAfterIdle", 90);
        // The quality slider range is 1 to 100 inclusive, so the slider itself cannot reach a
        // quality of zero.
        _qualitySlider = new Slider
        {
            Name = cpk.iqh.bzr(),
            Minimum = 1,
            Maximum = 100,
            Width = 150,
            VerticalAlignment = VerticalAlignment.Center
        };
        _qualityValue = Spin(cpk.iqh.bzS(), 46);
        _uiClickSettlingMs = Spin("uiClickSettlingMs", 120, 64);
        _deferWhileDragging = new CheckBox { Name = "deferWhileDragging", Content = "Defer previews while dragging pan/zoom" };
        _confirmAudit = new CheckBox { Name = "confirmAudit", Content = "Confirm before applying AI audit fixes (show undo count)" };
        _confirmScrolling = new CheckBox { Name = "confirmScrolling", Content = "After confirming automatic actions, keep the latest review results visible" };
        _autoRipple = new CheckBox { Name = "autoRipple", Content = "Auto-push label leaders/verticals away from the table when it paints or moves" };
        _rippleOnMove = new CheckBox { Name = cpk.iqh.bzX(), Content = cpk.iqh.bzx() };
        _geoTextPanelWidth = Spin("geoTextPanelWidth", 64);
        _geoTextAutoExtract = new CheckBox { Name = "geoTextAutoExtract", Content = "Auto-extract from the drawing when this tab opens (default tolerance or heading auto-detect)" };
        _geoTextDecimals = Spin("geoTextDecimals", 64);
        _geoTextAutoHeading = new CheckBox { Name = "geoTextAutoHeading", Content = "Auto-detect extraction tolerance from the drawing's units (same as Auto on the Extract panel)" };
        _showPerformanceTab = new CheckBox { Name = "showPerformanceTab", Content = "Show the Performance tab" };
        _showLinesCurvesTab = new CheckBox { Name = "showLinesCurvesTab", Content = "Show the Lines & Curves tab" };
        _showDescriptivePointsTab = new CheckBox { Name = "showDescriptivePointsTab", Content = "Show the Descriptive Points tab" };
        _showGeoTextTab = new CheckBox { Name = "showGeoTextTab", Content = "Show the Geo Text tab" };
        _showTextTab = new CheckBox { Name = "showTextTab", Content = "Show the Text tab" };
        _showCompareTextTab = new CheckBox { Name = "showCompareTextTab", Content = "Show Compare Text in Extract Text" };
        _showJournalTab = new CheckBox { Name = "showJournalTab", Content = "Show the Journal Management tab" };
        _showCalculationsTab = new CheckBox { Name = "showCalculationsTab", Content = "Show the Calculations tab" };
        _showToolsTab = new CheckBox { Name = "showToolsTab", Content = "Show the Tools tab" };
        _showAboutTab = new CheckBox { Name = "showAboutTab", Content = cpk.iqh.CAK() };
        _showPromptsTab = new CheckBox { Name = cpk.iqh.CAk(), Content = cpk.iqh.CAL() };
        // Product mode entries follow the order of ProductModes, so a selected index lines up with
        // the mode at that position.
        _productMode = Combo("productMode", [.. ProductModes.Select(m => m.Label)]);
        _canvasRulers = new CheckBox { Name = "canvasRulers", Content = "Show canvas rulers" };
        _rulerSize = Spin(cpk.iqh.CAN(), 64);
        _statusBarPosition = new CheckBox { Name = "statusBarPosition", Content = "Status bar: cursor position" };
        _statusBarDecimals = Spin(cpk.iqh.CAo(), 64);
        _statusBarScaleSheet = new CheckBox { Name = "statusBarScaleSheet", Content = "Status bar: drawing scale" };
        _canvasBackground = new CheckBox { Name = "canvasBackground", Content = "Show the drawing backdrop (page, grid, and limits)" };
        _themeCanvas = new CheckBox { Name = "themeCanvas", Content = "Theme the drawing area (it follows the light/dark theme above)" };
        _themeScroll = new CheckBox { Name = "themeScroll", Content = "Theme the scrollbars (they follow the theme above)" };
        _themeLineweight = new CheckBox { Name = "themeLineweight", Content = "Theme lineweight End/Default/Byl" };
        _themeNote = new TextBlock { Name = cpk.iqh.CAU(), TextWrapping = TextWrapping.Wrap, Classes = { "FieldLabel" } };
        _markSplitSources = new CheckBox { Name = "markSplitSources", Content = "Keep split/merge originals as on-screen markers (Regen toggles)" };
        _showSplitMarkers = new CheckBox { Name = cpk.iqh.CAv(), Content = cpk.iqh.CAW() };
        // Both radio buttons share the GroupName extRefStyle, so at most one of them is checked at
        // a time and choosing one clears the other.
        _extRefStyle = new RadioButton { Name = "extRefStyle", GroupName = "extRefStyle", Content = cpk.iqh.CAx() };
        _extRefStyleAbbrev = new RadioButton { Name = "extRefStyleAbbrev", GroupName = "extRefStyle",
            Content = cpk.iqh.CAy() };
        _helpPreview = new TextBlock { Name = cpk.iqh.CAZ(), TextWrapping = TextWrapping.Wrap, Classes = { "FieldLabel" } };
        _browseHelp = new Button { Name = cpk.iqh.CAz(), Content = cpk.iqh.bVq() };
        _openConfig = new Button { Name = cpk.iqh.CaA(), Content = cpk.iqh.BML() };
        // _hiddenMessages starts empty and is keyed by string with the default case-sensitive
        // comparer.
        _hiddenMessages = new Dictionary<string, JalteTiaSettings.HiddenMessage>();
        // PasswordChar shows every typed character as a bullet on screen; the Text property still
        // holds the unmasked value.
        _pdfScaleBrief = new TextBox
        {
            Name = cpk.iqh.Caa(),
            Width = 190,
            PasswordChar = '•',
            HorizontalAlignment = HorizontalAlignment.Left
        };
        _pdfScaleStatus = new TextBlock { Name = cpk.iqh.CaB(), TextWrapping = TextWrapping.Wrap, Classes = { "FieldLabel" } };
        _pdfScaleCheck = new Button { Name = cpk.iqh.Cab(), Content = cpk.iqh.aii() };
        _pdfScaleRating = new TextBlock { Name = cpk.iqh.CaC(), TextWrapping = TextWrapping.Wrap, Classes = { cpk.iqh.Qq() } };
        _pdfScaleTolerance = Spin(cpk.iqh.Cac(), 64);
        _pdfScaleMinimum = Spin(cpk.iqh.CaD(), 64);
        _pdfScaleMaximum = Spin(cpk.iqh.Cad(), 64);
        _pdfScaleStep = Spin(cpk.iqh.CaE(), 64);
        _autoPdfDraftEnhanced = new CheckBox { Name = "autoPdfDraftEnhanced", Content = cpk.iqh.CaF() };
        _autoPdfParcelName = new CheckBox { Name = "autoPdfParcelName", Content = cpk.iqh.CaG() };
        // Creates one blank ComboBox per limit group, keyed by group name with OrdinalIgnoreCase,
        // so any casing of a name finds the same combo. ToDictionary throws ArgumentException if
        // two group names differ only in case, because under this comparer they are the same key.
        _limitGroupCombos = GeoPerimeter.LimitGroups.ToDictionary(
            g => g,
            g => new ComboBox(),
            System.StringComparer.OrdinalIgnoreCase);
        // Description-annotation templates editor.
        _descriptiveTemplates = new DescritivoTemplatesEditor { Name = "descriptiveTemplates" };
        // MaxLength 4 caps the entry at four characters, e.g. 9999 or 12.5. The box holds raw
        // text, not a number.
        _descriptiveNameColumnWidth = new TextBox
        {
            Name = "descriptiveNameColumnWidth",
            Width = 90,
            MaxLength = 4,
            HorizontalAlignment = HorizontalAlignment.Left,
            Watermark = cpk.iqh.CaH()
        };
        _descriptiveNameColumnWidthNote = new TextBlock { Name = cpk.iqh.Cah(), TextWrapping = TextWrapping.Wrap, Classes = { "FieldLabel" } };
        _descriptiveNumbersFollowCallout = new CheckBox { Name = "numbersFollowCallout", Content = "Number Points follow the callout (re-anchor on Reannotate)" };
        _descriptiveSpacing = Spin(cpk.iqh.CaJ(), 64);
        _descriptiveIndent = Spin(cpk.iqh.Caj(), 64);
        _descriptiveGap = Spin(cpk.iqh.CaK(), 64);
        _textStyles = new GeoTextStylesEditor();
        _geoTextTextSize = new TextBox
        {
            Name = "geoTextTextSize",
            Width = 420,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        _geoTextDatumY = new TextBox
        {
            Name = "geoTextDatumY",
            Width = 80,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Items come straight from GeoSheet.AutoFormatNames, in that order.
        _geoTextAutoFormat = Combo("geoTextAutoFormat", [.. GeoSheet.AutoFormatNames]);
        _geoTextOutline = new CheckBox { Name = "geoTextOutline", Content = "Outline with parcel/table label shapes" };
        _geoTextRecomputeCourses = new CheckBox { Name = "geoTextRecomputeCourses", Content = "Recompute described bearings/distances when parcel geometry changes" };
        _geoTextRecomputeTables = new CheckBox { Name = "geoTextRecomputeTables", Content = "Recompute tables, leaders, stamps and chords when parcel geometry changes" };
        _geoTextAreaDecimals = new TextBox
        {
            Name = "geoTextAreaDecimals",
            Width = 80,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        _geoTextAreaDecimalsNote = new TextBlock { Name = cpk.iqh.CaP(), TextWrapping = TextWrapping.Wrap, Classes = { "FieldLabel" } };
        _geoTextCourseDecimalsMode = new TextBox
        {
            Name = "geoTextCourseDecimalsMode",
            Width = 80,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The description mode offers two entries, so its valid indices are 0 and 1.
        _geoTextDescriptionMode = Combo("geoTextDescriptionMode", [cpk.iqh.cF(), cpk.iqh.Caq()]);
        // Area units offer five entries, giving valid indices 0 to 4.
        _areaUnits = Combo("areaUnits", [cpk.iqh.bqb(), cpk.iqh.Car(), cpk.iqh.bpB(), cpk.iqh.bpb(), cpk.iqh.CaS()]);
        // The size factor is bounded to 0.2–6 and the increment is added to the current value,
        // then clamped to that range. From the minimum, the arrows give 0.45, 0.7, 0.95 and so on;
        // from a value of 1 they give 1.25, 1.5 and so on.
        _geoTextSizeFactor = new NumericUpDown
        {
            Name = cpk.iqh.Cas(),
            Minimum = 0.2m,
            Maximum = 6m,
            Increment = 0.25m,
            FormatString = cpk.iqh.eT(),
            Width = 110,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // AciOnly is set on this color box and on the other geo-text color boxes below; the
        // selection, highlight and preview color boxes further down leave it unset.
        _geoTextColorBox = new WindowColorBox("geoTextColorBox") { AciOnly = true };
        // Line spacing is bounded to 0.13–2.11 with a 0.05 step. The m suffix makes these decimal
        // literals, so the bounds and step are stored exactly, with no binary rounding.
        _geoTextLineSpacing = new NumericUpDown
        {
            Name = cpk.iqh.Cat(),
            Minimum = 0.13m,
            Maximum = 2.11m,
            Increment = 0.05m,
            FormatString = cpk.iqh.eT(),
            Width = 110
        };
        _geoTextShowBearings = new CheckBox { Name = cpk.iqh.CaU(), Content = cpk.iqh.boH() };
        _geoTextShowDistances = new CheckBox { Name = cpk.iqh.Cau(), Content = cpk.iqh.boI() };
        _showGeoTextColorBox = new CheckBox { Name = "showGeoTextColorBox", Content = "Color and label table steps" };
        _geoTextColorBoxColor = new WindowColorBox("geoTextColorBoxColor") { AciOnly = true };
        // Both angle spinners use the range 0 to 90 and a step of 5, so stepping from 0 reaches 19
        // values: 0, 5, 10 and so on up to 90.
        _geoTextLineStartAngle = new NumericUpDown
        {
            Name = "geoTextLineStartAngle",
            Minimum = 0,
            Maximum = 90,
            Increment = 5,
            FormatString = cpk.iqh.K(),
            Width = 90
        };
        _showGeoTextEndArea = new CheckBox { Name = "geoTextShowEndArea", Content = "Area" };
        _geoTextEndAreaColor = new WindowColorBox("geoTextEndAreaColor") { AciOnly = true };
        _geoTextColorBoxLineEndAngle = new NumericUpDown
        {
            Name = "geoTextColorBoxLineEndAngle",
            Minimum = 0,
            Maximum = 90,
            Increment = 5,
            FormatString = cpk.iqh.K(),
            Width = 90
        };
        _showGeoTextChordTable = new CheckBox { Name = "geoTextShowChordTable", Content = "Curve chord table" };
        _cardStylesSummary = new TextBlock { Name = cpk.iqh.Caz(), VerticalAlignment = VerticalAlignment.Center, MinWidth = 160 };
        _editCardStyles = new Button { Name = cpk.iqh.CBA(), Content = cpk.iqh.CBa() };
        // The card, table and stamp models each pair a JSON string with a typed array. The arrays
        // start empty rather than null, so counting them gives zero at this point.
        // _tableModelsJson and _stampModelsJson start from the same string value.
        _cardStylesJson = cpk.iqh.xG();
        _cardStyles = System.Array.Empty<GeoCardStyle>();
        _tableModelsSummary = new TextBlock { Name = cpk.iqh.CBB(), VerticalAlignment = VerticalAlignment.Center, MinWidth = 160 };
        _editTableModels = new Button { Name = cpk.iqh.CBb(), Content = cpk.iqh.CBC() };
        _tableModelsJson = cpk.iqh.xg();
        _tableModels = System.Array.Empty<GeoTableModel>();
        _stampModelsSummary = new TextBlock { Name = cpk.iqh.CBc(), VerticalAlignment = VerticalAlignment.Center, MinWidth = 160 };
        _editStampModels = new Button { Name = cpk.iqh.CBD(), Content = cpk.iqh.CBd() };
        _stampModelsJson = cpk.iqh.xg();
        _stampModels = System.Array.Empty<GeoStampModel>();
        // Area basis and course basis offer the same two labels in the same order, so a given
        // index means the same choice in both combos.
        _geoTextAreaBasis = Combo("geoTextAreaBasis", [cpk.iqh.CBe(), cpk.iqh.CBF()]);
        _geoTextCourseBasis = Combo(cpk.iqh.CBf(), [cpk.iqh.CBe(), cpk.iqh.CBF()]);
        _geoTextEndingsInLeaders = new CheckBox
        {
            Name = "geoTextEndingsInLeaders",
            Content = "Rotate with leaders — face of text toward the table; in-table endings cover only the table's reading range",
        };
        _geoTextLeaderLength = Spin(cpk.iqh.CBH(), 64);
        // Both precision combos are projected from PrecisionOptions: this one from each tuple's
        // Item2 and the next one from the text of Item1. Index i in either combo therefore refers
        // to the same PrecisionOptions entry.
        _geoTextPrecision = Combo(cpk.iqh.CBh(), PrecisionOptions.Select(p => p.Item2).ToArray());
        _geoTextAnglePrecision = Combo(cpk.iqh.CBI(), PrecisionOptions.Select(p => p.Item1.ToString()).ToArray());
        // The label style combo has three fixed entries, giving valid indices 0 to 2.
        _geoTextLabelStyle = Combo(cpk.iqh.CBi(), [cpk.iqh.CBJ(), cpk.iqh.CBj(), cpk.iqh.CBK()]);
        _autoUpgradeLegacyDescriptive = new CheckBox { Name = "autoUpgradeLegacyDescriptive", Content = "Reannotate upgrades older legacy descriptive points to the current settings" };
        // Creates one empty TextBox per annotation height field, keyed by the field's Key. This
        // ToDictionary uses the default comparer, so keys are case-sensitive and a duplicate key
        // throws ArgumentException.
        _heightRows = AnnotationHeights.Fields.ToDictionary(f => f.Key, f => new TextBox());
        _descriptiveFeatureLines = new CheckBox { Name = "descriptiveFeatureLines", Content = "Feature lines (fences, walls, top/bottom)" };
        _descriptiveFeatureLineSlopeTicks = new CheckBox { Name = "descriptiveFeatureLineSlopeTicks", Content = "Slope ticks along feature lines" };
        _descriptiveFeatureLineShots = new CheckBox { Name = "descriptiveFeatureLineShots", Content = "Shots along feature lines" };
        _descriptiveBracketPointNumber = new CheckBox { Name = "descriptiveBracketPointNumber", Content = "Bracket point numbers" };
        _autoSnapColor = new ColorField(cpk.iqh.CBP(), DrawingColorsWindow.DefaultAutoSnap);
        // The auto-snap size slider spans 1 to 20 and is paired by position in this constructor
        // with the _autoSnapSize spinner created just after it.
        _autoSnapSizeSlider = new Slider
        {
            Name = cpk.iqh.CBp(),
            Minimum = 1,
            Maximum = 20,
            Width = 150,
            VerticalAlignment = VerticalAlignment.Center
        };
        _autoSnapSize = Spin(cpk.iqh.CBQ(), 48, 48);
        _autoSnapMarker = new CheckBox { Name = cpk.iqh.CBq(), Content = cpk.iqh.CBR() };
        _autoSnapTooltip = new CheckBox { Name = cpk.iqh.CBr(), Content = cpk.iqh.CBS() };
        _autoSnapMode = Combo(cpk.iqh.CBs(), [cpk.iqh.CBT(), cpk.iqh.CBt(), cpk.iqh.CBU()]);
        // The aperture slider spans 1 to 50 and is created right before its _aperture spinner.
        _apertureSlider = new Slider
        {
            Name = cpk.iqh.CBu(),
            Minimum = 1,
            Maximum = 50,
            Width = 150,
            VerticalAlignment = VerticalAlignment.Center
        };
        _aperture = Spin(cpk.iqh.CBV(), 48, 48);
        _gridSpacingX = Spin(cpk.iqh.CBv(), 90);
        _gridSpacingY = Spin(cpk.iqh.CBW(), 90);
        _gridMajorLines = Spin(cpk.iqh.bKr(), 90);
        // This is the only slider here whose minimum is 0, so a grip size of zero is within its
        // range.
        _gripSizeSlider = new Slider
        {
            Name = cpk.iqh.CBw(),
            Minimum = 0,
            Maximum = 50,
            Width = 150,
            VerticalAlignment = VerticalAlignment.Center
        };
        _gripSize = Spin(cpk.iqh.CBX(), 48, 48);
        _showGrips = new CheckBox { Name = cpk.iqh.CBx(), Content = cpk.iqh.CBY() };
        _gripsInBlocks = new CheckBox { Name = cpk.iqh.CBy(), Content = cpk.iqh.CBZ() };
        _gripTips = new CheckBox { Name = cpk.iqh.CBz(), Content = cpk.iqh.CbA() };
        _hoverHighlight = new CheckBox { Name = cpk.iqh.Cba(), Content = cpk.iqh.CbB() };
        _selectionMode = Combo(cpk.iqh.Cbb(), [cpk.iqh.CbC(), cpk.iqh.Cbc(), cpk.iqh.CbD()]);
        _pickFirst = new CheckBox { Name = cpk.iqh.Cbd(), Content = cpk.iqh.CbE() };
        _pickAdd = new CheckBox { Name = cpk.iqh.Cbe(), Content = cpk.iqh.CbF() };
        _pickDrag = new CheckBox { Name = cpk.iqh.Cbf(), Content = cpk.iqh.CbG() };
        _implicitWindowing = new CheckBox { Name = cpk.iqh.Cbg(), Content = cpk.iqh.CbH() };
        // The pickbox slider spans 1 to 20, the same range as the auto-snap size slider.
        _pickboxSlider = new Slider
        {
            Name = cpk.iqh.Cbh(),
            Minimum = 1,
            Maximum = 20,
            Width = 150,
            VerticalAlignment = VerticalAlignment.Center
        };
        _pickbox = Spin(cpk.iqh.CbI(), 48, 48);
        _gripColor = new AciColorBox(cpk.iqh.Cbi());
        _hoverGripColor = new AciColorBox(cpk.iqh.CbJ());
        _selectedGripColor = new AciColorBox(cpk.iqh.Cbj());
        _crosshairSize = Spin(cpk.iqh.CbK(), 64);
        _cursorSize = Spin(cpk.iqh.Cbk(), 64);
        _cursorStyle = Combo(cpk.iqh.CbL(), [cpk.iqh.Cbl(), cpk.iqh.CbM(), cpk.iqh.Cbm()]);
        _showCrosshair = new CheckBox { Name = cpk.iqh.CbN(), Content = cpk.iqh.Cbn() };
        _autosaveMinutes = Spin(cpk.iqh.CbO(), 64);
        // _historyLimit is a plain value rather than a control; this constructor sets it to 50 and
        // creates no field for editing it.
        _historyLimit = 50;
        _autosaveEnabled = new CheckBox { Name = cpk.iqh.Cbo(), Content = cpk.iqh.CbP() };
        _selectionWindowColor = new WindowColorBox(cpk.iqh.Cbp());
        _selectionCrossingColor = new WindowColorBox(cpk.iqh.CbQ());
        _selectionOpacity = Spin(cpk.iqh.Cbq(), 64);
        _highlightColor = new WindowColorBox(cpk.iqh.CbR());
        _previewColor = new WindowColorBox(cpk.iqh.Cbr());
        _showFileTabs = new CheckBox { Name = cpk.iqh.CbS(), Content = cpk.iqh.Cbs() };
        _showLayoutTabs = new CheckBox { Name = cpk.iqh.CbT(), Content = cpk.iqh.Cbt() };
        _showScrollBars = new CheckBox { Name = cpk.iqh.CbU(), Content = cpk.iqh.Cbu() };
        _showStatusBar = new CheckBox { Name = cpk.iqh.CbV(), Content = cpk.iqh.Cbv() };
        _showCommandLine = new CheckBox { Name = cpk.iqh.CbW(), Content = cpk.iqh.Cbw() };
        _canvasColors = new WindowColorScheme();
        _bblList = new ListBox { Name = "bblList", Height = BblListHeight };
        _bblFilter = new TextBox
        {
            Name = "bblFilter",
            Width = BblListHeight,
            Watermark = cpk.iqh.CbY()
        };
        _bblStatus = new TextBlock { Name = cpk.iqh.Cby(), TextWrapping = TextWrapping.Wrap };
        _headerStatus = new TextBlock { Name = cpk.iqh.CbZ(), Classes = { "FieldLabel" } };
        // The product-mode note starts hidden and wrapped, and is docked at the bottom of the body
        // further down.
        _productModeNote = new TextBlock { Name = cpk.iqh.btM(), IsVisible = false, TextWrapping = TextWrapping.Wrap };
        _exportOpenAfter = new CheckBox { Name = cpk.iqh.Cbz(), Content = cpk.iqh.CCA() };
        // Page size has three entries and orientation four, giving valid indices 0–2 and 0–3.
        _exportPageSize = Combo(cpk.iqh.aCt(), [cpk.iqh.CCa(), cpk.iqh.CCB(), cpk.iqh.aCV()]);
        _exportOrientation = Combo(cpk.iqh.CCb(), [cpk.iqh.CCC(), cpk.iqh.abv(), cpk.iqh.abW(), cpk.iqh.CCc()]);
        _exportColorMode = Combo(cpk.iqh.CCD(), [cpk.iqh.CCd(), cpk.iqh.CCE()]);
        _exportEmbedFonts = new CheckBox { Name = cpk.iqh.CCe(), Content = cpk.iqh.CCF() };
        // Lineweight mode offers four entries. Its second label comes from the same cpk.iqh.Om()
        // call as the first export units entry below.
        _exportLineweightMode = Combo(cpk.iqh.CCf(), [cpk.iqh.BXR(), cpk.iqh.Om(), cpk.iqh.cq(), cpk.iqh.CCG()]);
        _exportUnits = Combo(cpk.iqh.CCg(), [cpk.iqh.Om(), cpk.iqh.OO()]);
        _autoPdfSubdName = new CheckBox { Name = "autoPdfSubdName", Content = cpk.iqh.CCh() };
        _autoPdfSubdNumber = new CheckBox { Name = "autoPdfSubdNumber", Content = cpk.iqh.CCi() };
        _autoPdfSheet = new CheckBox { Name = "autoPdfSheet", Content = cpk.iqh.CCj() };
        _exportPrefix = new TextBox
        {
            Name = cpk.iqh.CCK(),
            Width = 180,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        _exportMarginX = Spin(cpk.iqh.CCk(), 64);
        _exportMarginY = Spin(cpk.iqh.CCL(), 64);
        _exportQuality = Combo(cpk.iqh.CCl(), [cpk.iqh.CCM(), cpk.iqh.CCm(), cpk.iqh.CCN()]);
        _autoPdfCounty = new CheckBox { Name = "autoPdfCounty", Content = cpk.iqh.CCO() };
        _autoPdfMapFile = new CheckBox { Name = "autoPdfMapFile", Content = cpk.iqh.CCP() };
        _autoPdfNotes = new CheckBox { Name = "autoPdfNotes", Content = cpk.iqh.CCQ() };
        // AcceptsReturn lets Enter insert line breaks, so notes can span several lines. With
        // NoWrap, long lines are not wrapped, and the box height stays between 64 and 120.
        _autoPdfNoteText = new TextBox
        {
            Name = "autoPdfNoteText",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            MinHeight = 64,
            MaxHeight = 120
        };
        _autoSignatureBox = new CheckBox { Name = "autoSignatureBox", Content = cpk.iqh.CCr() };
        _autoPdfNote = new TextBlock
        {
            Name = cpk.iqh.CCS(),
            TextWrapping = TextWrapping.Wrap,
            Classes = { "FieldLabel" },
            Text = cpk.iqh.CCs()
        };
        // State and host are stored only after every control exists. A null host is replaced with
        // a new OptionsHost, so _host is never null and the header can read CurrentDrawing
        // directly.
        _state = state;
        _host = host ?? new OptionsHost();
        Title = cpk.iqh.agU();
        HelpCommand = cpk.iqh.BVD();
        Width = 920;
        Height = 640;
        // InitializeComponent runs after Title, HelpCommand and size are set. CanResize,
        // ShowInTaskbar and the start location are assigned after it, so these three values win
        // over anything it sets for them.
        InitializeComponent();
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // GetResourceObservable yields the named resource's current value and emits again whenever
        // that resource changes. The note's foreground therefore follows the resource, for example
        // across a theme switch, without manual updates.
        _productModeNote.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable(cpk.iqh.RG()));
        TuneWindowForDynamicTypeScale();

        // The thirteen tab pages are built in this array in display order. Each Build...Tab call
        // runs here, after every control field above has been created. SelectedIndex 1 opens the
        // window on the second tab, the one from BuildAppearanceTab, not the first.
        var tabs = new TabControl
        {
            Name = "tabs",
            Classes = { cpk.iqh.CCt() },
            ItemsSource = new[]
            {
                Tab(cpk.iqh.CCU(), BuildGeneralTab()),
                Tab(cpk.iqh.CCu(), BuildAppearanceTab()),
                Tab(cpk.iqh.CCV(), BuildPerformanceTab()),
                Tab(cpk.iqh.CCv(), BuildDrawingTab()),
                Tab(cpk.iqh.bQ(), BuildGeoTextTab()),
                Tab(cpk.iqh.CCW(), BuildDescriptiveTab()),
                Tab(cpk.iqh.BD(), BuildSnapTab()),
                Tab(cpk.iqh.BPR(), BuildSelectionTab()),
                Tab(cpk.iqh.UH(), BuildBearingLabelsTab()),
                Tab(cpk.iqh.Jo(), BuildExportTab()),
                Tab(cpk.iqh.acX(), BuildPromptsTab()),
                Tab(cpk.iqh.CCw(), BuildAdvancedTab()),
                Tab(Texts.CadMapsKey, Key())
            },
            SelectedIndex = 1
        };

        // The footer supplies the OK and Cancel buttons; Defaults and Apply are created here and
        // added to its Actions panel.
        var footer = new DialogFooter(cpk.iqh.nz(), cpk.iqh.qM(), 88, true);
        var ok = footer.Ok;
        var cancel = footer.Cancel;
        var applyButton = new Button { Name = cpk.iqh.CCX(), Content = cpk.iqh.adI(), MinWidth = 76 };
        var defaultsButton = new Button { Name = cpk.iqh.Bvo(), Content = cpk.iqh.arc(), MinWidth = 76 };
        // Each of the four footer buttons gets exactly one Click handler: OK saves, Cancel
        // cancels, and Apply and Defaults go to their own handlers.
        ok.Click += Save_Click;
        cancel.Click += CancelButton_Click;
        applyButton.Click += OnApplyClick;
        defaultsButton.Click += OnDefaultsClick;
        // Defaults is added before Apply, so it comes first in the Actions panel's child order.
        footer.Actions.Children.Add(defaultsButton);
        footer.Actions.Children.Add(applyButton);
        ToolTip.SetTip(applyButton, cpk.iqh.CCx());

        // The bottom margin is 0, so the body meets the footer directly while keeping 10 on the
        // other sides.
        var body = new DockPanel { Margin = new Thickness(10, 10, 10, 0) };
        // The header grid takes its columns from a definitions string. headerLabel keeps the
        // default column 0, and the other three children are placed in columns 1, 2 and 3 below.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(cpk.iqh.CCY()),
            Margin = new Thickness(2, 0, 0, 6)
        };
        var headerLabel = new TextBlock { Text = cpk.iqh.CCy(), Margin = new Thickness(0, 0, 12, 0) };
        var drawingLabel = new TextBlock { Text = cpk.iqh.CCZ(), Margin = new Thickness(0, 0, 12, 0) };
        // When the host reports no current drawing, the null-coalescing fallback string is shown
        // instead.
        var drawingPath = new TextBlock { Name = cpk.iqh.CCz(), Text = _host.CurrentDrawing ?? cpk.iqh.Gk() };
        Grid.SetColumn(_headerStatus, 1);
        Grid.SetColumn(drawingLabel, 2);
        Grid.SetColumn(drawingPath, 3);
        header.Children.Add(headerLabel);
        header.Children.Add(_headerStatus);
        header.Children.Add(drawingLabel);
        header.Children.Add(drawingPath);
        // The header docks to the top and the product-mode note to the bottom. tabs is added last
        // without a dock, so under DockPanel's default LastChildFill it takes the space between
        // them. Changing the add order would change which child fills.
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_productModeNote, Dock.Bottom);
        body.Children.Add(header);
        body.Children.Add(_productModeNote);
        body.Children.Add(tabs);

        // The root follows the same pattern: the footer is docked at the bottom and added first,
        // and the body is added last so it fills the rest.
        var root = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(body);
        Content = root;
        // Loading runs last, after root has become the window content, so every control already
        // sits in its tab when LoadFromState receives the same state stored in _state.
        LoadFromState(state);
    }
}
