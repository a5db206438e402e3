/*
 * Lays out the options window's pages, each a SectionPages call over headings and
 * label-and-control rows, and moves values between those controls and an OptionsState.
 * LoadFromState fills the controls while suppressSelection is set, then rebuilds the path tree and
 * profile list. TryBuildState checks every numeric box first, and only then copies the loaded
 * _state with the control values swapped in. Path categories live in _listsByKey and are indexed
 * in PathEditors order, which both methods rely on. The footer, profile and preview handlers start
 * async work and discard the task.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Text;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

/// <summary>
/// The tab pages the constructor lays out, loading the controls from an <see cref="OptionsState"/>
/// and reading them back into one, and the footer handlers.
/// </summary>
public sealed partial class OptionsWindow
{
    // The path tree and the profile list share the fixed height the pages give them.
    private const double HelpListHeight = 370;
    private const double BblListHeight = 370;

    // The choices of the sampling, render scale, product mode and precision combos.
    private static readonly string[] SamplingOptions = ["1×", "2×", "4×", "8×"];
    /// <summary>
    /// Render scale multipliers: 0.5 halves the scale and 2.0 doubles it.
    /// </summary>
    private static readonly double[] RenderScaleOptions = [0.5, 0.75, 1.0, 1.5, 2.0];
    /// <summary>
    /// Each mode pairs the stored lower-case value with the label the combo shows.
    /// </summary>
    private static readonly (string Value, string Label)[] ProductModes =
    [
        ("full", "Full"),
        ("survey", "Survey"),
        ("drafting", "Drafting"),
    ];
    /// <summary>
    /// The digit count is the value kept, and the label shows that many decimals, so picking
    /// "0.000" means 3.
    /// </summary>
    private static readonly (int Digits, string Label)[] PrecisionOptions =
    [
        (0, "0"), (1, "0.0"), (2, "0.00"), (3, "0.000"), (4, "0.0000"),
    ];

    // The line types a limit group can take, each a key and a label (the line type's own name).
    private static readonly IReadOnlyList<(string Key, string Label)> LimitLineTypeOptions =
        GeoPerimeter.DefaultLimitLineTypes.Values.Distinct(StringComparer.OrdinalIgnoreCase).Select(type => (type, type)).ToArray();

    // A numeric entry box: an Input with the text right-aligned, at least minWidth wide.
    private static TextBox Spin(string name, double width, double minWidth = 0)
    {
        // Starts from an Input box of the given name and width. A minWidth of 0 leaves the minimum
        // unconstrained, and right alignment lines numbers up by their last digit.
        TextBox box = Input(name, width);
        box.MinWidth = minWidth;
        box.TextAlignment = Avalonia.Media.TextAlignment.Right;
        return box;
    }

    private void TuneWindowForDynamicTypeScale() => ScaleResourcesToDialog();

    /// <summary>
    /// Tree items carry a (string, int) tuple in Tag. Any other tag, or no selection, yields null,
    /// so callers must handle a missing node.
    /// </summary>
    private (string, int)? SelectedPathNode => (_helpList.SelectedItem as TreeViewItem)?.Tag as (string, int)?;

    private Control BuildGeneralTab() => SectionPages(
        Section("Product"),
        Detail("Mode", _productMode),
        Section("Autosave"),
        _autosaveEnabled,
        Detail("Minutes", _autosaveMinutes),
        Section("Help"),
        _helpPreview,
        Detail(string.Empty, _browseHelp, _openConfig));

    private Control BuildAppearanceTab() => SectionPages(
        Section("Theme"),
        Detail("Theme", _theme),
        ThemeSwatches(),
        Detail("Density", _density),
        Detail("Scaling (%)", _scaling),
        _themeCanvas,
        _themeScroll,
        _themeLineweight,
        _themeNote,
        Section("Colours"),
        Detail("Model", _paperColors),
        Detail("Drawing", _drawingColors),
        Detail("Plot white", _plotWhite),
        _tintXyz,
        Section("Canvas"),
        _canvasRulers,
        Detail("Ruler size", _rulerSize),
        _statusBarPosition,
        Detail("Decimals", _statusBarDecimals),
        _statusBarScaleSheet,
        _canvasBackground,
        Section("Window"),
        _showFileTabs,
        _showLayoutTabs,
        _showScrollBars,
        _showStatusBar,
        _showCommandLine);

    private Control BuildPerformanceTab() => SectionPages(
        Section("Rendering"),
        Detail("Sampling", _sampling),
        Detail("Render scale", _renderScale),
        _dprOverride,
        Detail("Screen scale", _dprOverrideValue),
        Detail("Frame rate cap", _fpsCap),
        Detail("Resume after idle", _resumeAfterIdle),
        Detail("Quality", _qualitySlider, _qualityValue),
        Section("Input"),
        Detail("Click settling (ms)", _uiClickSettlingMs),
        _deferWhileDragging);

    private Control BuildDrawingTab() => SectionPages(
        Section("Grid"),
        Detail("Spacing X", _gridSpacingX),
        Detail("Spacing Y", _gridSpacingY),
        Detail("Major lines", _gridMajorLines),
        Section("Cursor"),
        Detail("Crosshair size", _crosshairSize),
        Detail("Cursor size", _cursorSize),
        Detail("Cursor style", _cursorStyle),
        _showCrosshair,
        Section("Objects"),
        _markSplitSources,
        _showSplitMarkers,
        _extRefStyle,
        _extRefStyleAbbrev,
        Detail("Area units", _areaUnits));

    private Control BuildGeoTextTab()
    {
        // Unlike the fixed pages, this page is built as a list so that the per-group limit combos
        // and the text styles control can be appended after the fixed rows.
        List<Control> items =
        [
            Section("Geo text"),
            Detail("Panel width", _geoTextPanelWidth),
            _geoTextAutoExtract,
            Detail("Decimals", _geoTextDecimals),
            _geoTextAutoHeading,
            Detail("Text size", _geoTextTextSize),
            Detail("Datum Y", _geoTextDatumY),
            Detail("Auto format", _geoTextAutoFormat),
            _geoTextOutline,
            _geoTextRecomputeCourses,
            _geoTextRecomputeTables,
            Detail("Area decimals", _geoTextAreaDecimals),
            _geoTextAreaDecimalsNote,
            Detail("Course decimals", _geoTextCourseDecimalsMode),
            Detail("Description", _geoTextDescriptionMode),
            Detail("Size factor", _geoTextSizeFactor),
            Detail("Colour", _geoTextColorBox),
            Detail("Line spacing", _geoTextLineSpacing),
            _geoTextShowBearings,
            _geoTextShowDistances,
            Detail(string.Empty, _showGeoTextColorBox, _geoTextColorBoxColor),
            Detail("Start angle", _geoTextLineStartAngle),
            Detail(string.Empty, _showGeoTextEndArea, _geoTextEndAreaColor),
            Detail("End angle", _geoTextColorBoxLineEndAngle),
            _showGeoTextChordTable,
            Detail("Area basis", _geoTextAreaBasis),
            Detail("Course basis", _geoTextCourseBasis),
            _geoTextEndingsInLeaders,
            Detail("Leader length", _geoTextLeaderLength),
            Detail("Precision", _geoTextPrecision),
            Detail("Angle precision", _geoTextAnglePrecision),
            Detail("Label style", _geoTextLabelStyle),
            Section("Models"),
            Detail("Card styles", _cardStylesSummary, _editCardStyles),
            Detail("Tables", _tableModelsSummary, _editTableModels),
            Detail("Stamps", _stampModelsSummary, _editStampModels),
            Section("Limit line types"),
        ];
        // Adds one row per entry of _limitGroupCombos, labelled with the group key, in that
        // collection's enumeration order.
        items.AddRange(_limitGroupCombos.Select(pair => (Control)Detail(pair.Key, pair.Value)));
        items.Add(Section("Text styles"));
        items.Add(_textStyles);
        return SectionPages([.. items]);
    }

    private Control BuildDescriptiveTab()
    {
        List<Control> items =
        [
            Section("Templates"),
            _descriptiveTemplates,
            Detail("Name column width", _descriptiveNameColumnWidth),
            _descriptiveNameColumnWidthNote,
            _descriptiveNumbersFollowCallout,
            Detail("Spacing", _descriptiveSpacing),
            Detail("Indent", _descriptiveIndent),
            Detail("Gap", _descriptiveGap),
            _autoUpgradeLegacyDescriptive,
            _descriptiveFeatureLines,
            _descriptiveFeatureLineSlopeTicks,
            _descriptiveFeatureLineShots,
            _descriptiveBracketPointNumber,
            Section("Annotation heights (mm)"),
        ];
        // Rows follow the order of AnnotationHeights.Fields, and each looks up its box in
        // _heightRows by the field key, so every field key needs a box there.
        items.AddRange(AnnotationHeights.Fields.Select(f => (Control)Detail(f.Label, _heightRows[f.Key])));
        return SectionPages([.. items]);
    }

    private Control BuildSnapTab() => SectionPages(
        Section("AutoSnap"),
        Detail("Marker colour", _autoSnapColor),
        Detail("Marker size", _autoSnapSizeSlider, _autoSnapSize),
        _autoSnapMarker,
        _autoSnapTooltip,
        Detail("Mode", _autoSnapMode),
        Detail("Aperture", _apertureSlider, _aperture));

    private Control BuildSelectionTab() => SectionPages(
        Section("Grips"),
        Detail("Grip size", _gripSizeSlider, _gripSize),
        _showGrips,
        _gripsInBlocks,
        _gripTips,
        Detail("Grip colour", _gripColor),
        Detail("Hover grip colour", _hoverGripColor),
        Detail("Selected grip colour", _selectedGripColor),
        Section("Selection"),
        _hoverHighlight,
        Detail("Mode", _selectionMode),
        _pickFirst,
        _pickAdd,
        _pickDrag,
        _implicitWindowing,
        Detail("Pickbox size", _pickboxSlider, _pickbox),
        Detail("Window", _selectionWindowColor),
        Detail("Crossing", _selectionCrossingColor),
        Detail("Opacity", _selectionOpacity),
        Detail("Highlight", _highlightColor),
        Detail("Preview", _previewColor));

    private Control BuildBearingLabelsTab() => SectionPages(
        Section("Labels"),
        _autoRipple,
        _rippleOnMove);

    private Control BuildExportTab() => SectionPages(
        Section("PDF"),
        _exportOpenAfter,
        Detail("Page size", _exportPageSize),
        Detail("Orientation", _exportOrientation),
        Detail("Colour", _exportColorMode),
        _exportEmbedFonts,
        Detail("Lineweights", _exportLineweightMode),
        Detail("Units", _exportUnits),
        Detail("Prefix", _exportPrefix),
        Detail("Margins", _exportMarginX, _exportMarginY),
        Detail("Quality", _exportQuality),
        Section("Automatic PDF"),
        _autoPdfDraftEnhanced,
        _autoPdfParcelName,
        _autoPdfSubdName,
        _autoPdfSubdNumber,
        _autoPdfSheet,
        _autoPdfCounty,
        _autoPdfMapFile,
        _autoPdfNotes,
        _autoPdfNoteText,
        _autoSignatureBox,
        _autoPdfNote,
        Section("PDF scale"),
        Detail("Key", _pdfScaleBrief, _pdfScaleCheck),
        _pdfScaleStatus,
        _pdfScaleRating,
        Detail("Tolerance", _pdfScaleTolerance),
        Detail("Range", _pdfScaleMinimum, _pdfScaleMaximum),
        Detail("Step", _pdfScaleStep));

    private Control BuildPromptsTab() => SectionPages(
        Section("Prompts"),
        _confirmAudit,
        _confirmScrolling);

    private Control BuildAdvancedTab()
    {
        // Picking a profile copies its name into the name box, which Rename and Copy then read as
        // the new name. The handler is attached each time this page is built.
        _bblList.SelectionChanged += (_, _) => _bblFilter.Text = SelectedProfile;
        return SectionPages(
            Section("Tabs"),
            _showPerformanceTab,
            _showLinesCurvesTab,
            _showDescriptivePointsTab,
            _showGeoTextTab,
            _showTextTab,
            _showCompareTextTab,
            _showJournalTab,
            _showCalculationsTab,
            _showToolsTab,
            _showAboutTab,
            _showPromptsTab,
            Section("File paths"),
            NavigationPage(),
            Section("Profiles"),
            _bblList,
            Detail("Name", _bblFilter),
            _bblStatus);
    }

    /// <summary>
    /// Builds the maps key page; the watermark and tooltips are set first so the row shows the
    /// stored state before any input.
    /// </summary>
    Control Key()
    {
        // Sets the watermark, status and tooltips first, so the page shows the stored-key state
        // before anything is typed.
        DataSourceKey();
        // The test button is named and labelled from Texts, and its click goes to
        // TestMapsKey_Click.
        Button test = new() { Name = Texts.CadMapsKeyTest, Content = Texts.DbTest };
        test.Click += TestMapsKey_Click;
        return SectionPages(Section(Texts.CadMapsKey), Detail(Texts.CadMapsKey, _mapsKeyBox, test), _mapsKeyStatus);
    }

    void DataSourceKey()
    {
        // When the host supplies no tail callback, tail is null and the watermark falls back to
        // the regional or embedded text.
        string tail = _host.MapsKeyTail?.Invoke();
        bool region = UmbrellaKey;
        // A stored key comes first: a tail of "1234" shows DbStored + "1234" + LastFour. With no
        // tail, UmbrellaKey chooses the regional text over the embedded one.
        _mapsKeyBox.Watermark = tail is not null ? Texts.DbStored + tail + Texts.LastFour
                               : region ? Texts.DbRegional : Texts.DbEmbedded;
        _mapsKeyStatus.Text = region ? Texts.DbChecksRegional : Texts.DbChecksEmbedded;
        // The box and the status line get the same hint, so hovering either explains which key
        // source applies.
        string hint = region ? Texts.CadMapsHintRegional : Texts.CadMapsHintEmbedded;
        ToolTip.SetTip(_mapsKeyStatus, hint);
        ToolTip.SetTip(_mapsKeyBox, hint);
    }

    bool Save()
    {
        // Returns true with nothing to do when the box is blank or the host offers no SaveMapsKey,
        // so an untouched box never holds the dialog open.
        if (string.IsNullOrWhiteSpace(_mapsKeyBox.Text) || _host.SaveMapsKey is not { } save) return true;
        // The host returns null on success or an error message otherwise. The text is trimmed
        // first, so surrounding spaces are not stored.
        string error = save(_mapsKeyBox.Text.Trim());
        if (error is not null)
        {
            // On failure the typed key stays in the box, the error replaces the status text, and
            // false tells the caller not to go on.
            _mapsKeyStatus.Text = error;
            return false;
        }
        // After a successful save, the box is emptied and DataSourceKey runs again, so the
        // watermark now shows the new stored key's tail.
        _mapsKeyBox.Text = string.Empty;
        DataSourceKey();
        return true;
    }

    /// <summary>
    /// Array.IndexOf returns -1 for a value not in the list. This maps -1 to the first item, so an
    /// unknown theme or scale selects entry 0 instead of nothing.
    /// </summary>
    private static int IndexOr0(int index) => Math.Max(0, index);

    /// <summary>
    /// The invariant culture always uses a dot as the decimal separator, so 2.5 shows as "2.5"
    /// whatever the system locale, in the form TryNumber parses.
    /// </summary>
    private static string Number(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Commas become dots before parsing, so "1,5" reads as 1.5. A null box reads as empty and
    /// fails. Text with a thousands separator such as "1,000.5" becomes "1.000.5" and also fails.
    /// </summary>
    private static bool TryNumber(TextBox box, out double value) =>
        double.TryParse((box.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>Puts the state's values into the controls that hold them.</summary>
    private void LoadFromState(OptionsState state)
    {
        // Set before any control changes, and cleared only after all values are in, just before
        // RebuildPathTree and LoadProfiles run.
        suppressSelection = true;
        _listsByKey.Clear();
        // This array must match PathEditors in order and length, since the loop indexes both with
        // the same i.
        IReadOnlyList<string>[] lists =
        [
            state.SupportPaths, state.ShxPaths, state.TrueTypePaths, state.PatternFiles, state.LineTypeFiles,
            Single(state.TemplateFile), Single(state.AutoSaveFolder), Single(state.LogFolder), Single(state.EcwSdkFolder),
        ];
        // The path categories come in PathEditors order: the five lists, then the four single paths.
        for (int i = 0; i < PathEditors.Length; i++)
        {
            // Each list is copied with ToList, so edits in the dialog change these copies until
            // TryBuildState hands them back.
            _listsByKey[PathEditors[i].Key] = lists[i].ToList();
        }

        _theme.SelectedIndex = IndexOr0(Array.IndexOf(Themes, state.Theme));
        _scaling.SelectedIndex = IndexOr0(Array.IndexOf(ScalingPercents, state.UiScale));
        ApplyColorScheme(WindowColorScheme.FromDictionary(state.WindowColors, state.ColoredAxes));
        _autoSnapColor.SetValue(state.AutoSnapColor);
        _autosaveEnabled.IsChecked = state.AutoSaveMinutes > 0;
        // With autosave off, the minutes box still shows 10. For example, 0 minutes loads as an
        // unchecked box with "10" beside it.
        _autosaveMinutes.Text = Number(state.AutoSaveMinutes > 0 ? state.AutoSaveMinutes : 10);
        _showScrollBars.IsChecked = state.ScrollBars;
        _showLayoutTabs.IsChecked = state.LayoutTabs;
        _cursorSize.Text = Number(state.CursorSize);
        _gridSpacingX.Text = Number(state.GridUnit);
        _gridSpacingY.Text = Number(state.SnapUnit);
        _gridMajorLines.Text = Number(state.GridMajor);
        // The slider and its value box get the same number so they start out in agreement.
        _autoSnapSizeSlider.Value = state.AutoSnapSize;
        _autoSnapSize.Text = Number(state.AutoSnapSize);
        _apertureSlider.Value = state.Aperture;
        _aperture.Text = Number(state.Aperture);
        _gripSizeSlider.Value = state.GripSize;
        _gripSize.Text = Number(state.GripSize);
        _pickboxSlider.Value = state.PickBox;
        _pickbox.Text = Number(state.PickBox);
        _showGrips.IsChecked = state.Grips;
        _pickFirst.IsChecked = state.PickFirst;
        _gripColor.Index = state.GripColor;
        _hoverGripColor.Index = state.GripHover;
        _selectedGripColor.Index = state.GripHot;
        _selectionOpacity.Text = Number(state.SelectionAreaOpacity);
        _descriptiveTemplates.Templates = state.GeoDescritivoTemplates;
        _textStyles.Load(state.GeoTextStyles);
        foreach ((string key, TextBox box) in _heightRows)
        {
            box.Text = Number(state.AnnotationHeights.Get(key));
        }

        foreach ((string group, ComboBox combo) in _limitGroupCombos)
        {
            // The items are reassigned on every load. The selection is the option whose key equals
            // the stored type, or -1 (nothing shown) when the group has no stored type or that
            // type is not among the options.
            combo.ItemsSource = LimitLineTypeOptions.Select(option => option.Label).ToArray();
            combo.SelectedIndex = state.GeoLimitLineTypes.TryGetValue(group, out string? type)
                ? LimitLineTypeOptions.ToList().FindIndex(option => option.Key == type) : -1;
        }

        // The model JSON and model lists are kept in fields rather than controls, because the
        // summaries only display the JSON; TryBuildState hands these fields back as they are.
        _cardStylesJson = state.GeoCardStyle;
        _cardStyles = state.GeoCardStyles;
        _tableModelsJson = state.GeoTableModel;
        _tableModels = state.GeoTableModels;
        _stampModelsJson = state.GeoStampModel;
        _stampModels = state.GeoStampModels;
        _cardStylesSummary.Text = _cardStylesJson;
        RefreshTableModels();
        RefreshStampModels();
        _hiddenMessages = state.HiddenMessages;
        suppressSelection = false;
        RebuildPathTree(null);
        LoadProfiles();

        // A null or empty single path becomes an empty list, so each single category holds zero or
        // one entry.
        static IReadOnlyList<string> Single(string? path) => string.IsNullOrEmpty(path) ? [] : [path];
    }

    /// <summary>
    /// Reads the controls back into a copy of the loaded state, or null (with the reason in the
    /// header) when a number box does not hold a number.
    /// </summary>
    private OptionsState? TryBuildState()
    {
        TextBox[] numbers =
        [
            _autosaveMinutes, _cursorSize, _gridSpacingX, _gridSpacingY, _gridMajorLines, _autoSnapSize,
            _aperture, _gripSize, _pickbox, _selectionOpacity, .. _heightRows.Values,
        ];
        // Validation runs before any value is read, so a bad entry is named in the header and
        // takes focus, and no partial state is returned. Only the first bad box is reported.
        if (numbers.FirstOrDefault(box => !TryNumber(box, out _)) is { } bad)
        {
            _headerStatus.Text = "Not a number: " + bad.Name;
            bad.Focus();
            return null;
        }

        // Math.Round uses banker's rounding, so "2.5" gives 2 and "3.5" gives 4. Every box passed
        // to Int or Real is in the numbers array checked above.
        int Int(TextBox box) => TryNumber(box, out double value) ? (int)Math.Round(value) : 0;
        double Real(TextBox box) => TryNumber(box, out double value) ? value : 0;
        // The index follows PathEditors order: 0 to 4 are the lists, and 5 to 8 are the single
        // paths.
        List<string> Paths(int index) => _listsByKey[PathEditors[index].Key];
        string? One(int index) => Paths(index).FirstOrDefault();

        // Starts from the loaded heights and replaces each key that has a row, so keys without a
        // row keep their loaded value.
        AnnotationHeights heights = _state.AnnotationHeights;
        foreach ((string key, TextBox box) in _heightRows)
        {
            heights = heights.With(key, Real(box));
        }

        // Copying the loaded map keeps groups that have no combo, and the case-insensitive
        // comparer treats "Road" and "road" as one group. A combo left at -1 keeps the loaded
        // type.
        Dictionary<string, string> limitTypes = new(_state.GeoLimitLineTypes, StringComparer.OrdinalIgnoreCase);
        foreach ((string group, ComboBox combo) in _limitGroupCombos)
        {
            if (combo.SelectedIndex >= 0)
            {
                limitTypes[group] = LimitLineTypeOptions[combo.SelectedIndex].Key;
            }
        }

        // The with expression copies _state, so every property not named here keeps its loaded
        // value.
        return _state with
        {
            SupportPaths = Paths(0),
            ShxPaths = Paths(1),
            TrueTypePaths = Paths(2),
            PatternFiles = Paths(3),
            LineTypeFiles = Paths(4),
            TemplateFile = One(5)!,
            AutoSaveFolder = One(6)!,
            LogFolder = One(7)!,
            EcwSdkFolder = One(8)!,
            Theme = _theme.SelectedIndex >= 0 ? Themes[_theme.SelectedIndex] : _state.Theme,
            UiScale = _scaling.SelectedIndex >= 0 ? ScalingPercents[_scaling.SelectedIndex] : _state.UiScale,
            WindowColors = BuildColorScheme().ToDictionary(),
            ColoredAxes = _tintXyz.IsChecked == true,
            AutoSnapColor = _autoSnapColor.Value!,
            AutoSaveMinutes = _autosaveEnabled.IsChecked == true ? Int(_autosaveMinutes) : 0,
            ScrollBars = _showScrollBars.IsChecked == true,
            LayoutTabs = _showLayoutTabs.IsChecked == true,
            CursorSize = Int(_cursorSize),
            GridUnit = Real(_gridSpacingX),
            SnapUnit = Real(_gridSpacingY),
            GridMajor = Int(_gridMajorLines),
            AutoSnapSize = Int(_autoSnapSize),
            Aperture = Int(_aperture),
            GripSize = Int(_gripSize),
            PickBox = Int(_pickbox),
            Grips = _showGrips.IsChecked == true,
            PickFirst = _pickFirst.IsChecked == true,
            GripColor = _gripColor.Index,
            GripHover = _hoverGripColor.Index,
            GripHot = _selectedGripColor.Index,
            SelectionAreaOpacity = Int(_selectionOpacity),
            GeoDescritivoTemplates = _descriptiveTemplates.Templates,
            GeoTextStyles = _textStyles.Specs,
            AnnotationHeights = heights,
            GeoLimitLineTypes = limitTypes,
            GeoCardStyle = _cardStylesJson,
            GeoCardStyles = _cardStyles,
            GeoTableModel = _tableModelsJson,
            GeoTableModels = _tableModels,
            GeoStampModel = _stampModelsJson,
            GeoStampModels = _stampModels,
            HiddenMessages = _hiddenMessages,
        };
    }

    /// <summary>
    /// The single-path categories name one file or folder each; an entry that names nothing on
    /// disk keeps the dialog open with the path shown in the header.
    /// </summary>
    private bool ValidateFileAssociations()
    {
        // Checks only the single-path categories, and only their first entry. An empty category or
        // empty string passes, and the first missing path ends the check.
        foreach ((string key, _, bool single, _) in PathEditors)
        {
            if (single && _listsByKey[key].FirstOrDefault() is { Length: > 0 } path
                && !File.Exists(path) && !Directory.Exists(path))
            {
                _headerStatus.Text = "Not found: " + path;
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The task is discarded, so the handler returns at once and any exception stays with the task.
    /// </summary>
    private void BrowsePathButton_Click(object? sender, RoutedEventArgs e) => _ = EditSelectedPathAsync();

    private void OnApplyClick(object? sender, RoutedEventArgs e) => _ = ApplyAsync();

    /// <summary>
    /// A fresh OptionsState fills the controls with its defaults; nothing is stored until the user
    /// applies or saves.
    /// </summary>
    private void OnDefaultsClick(object? sender, RoutedEventArgs e) => LoadFromState(new OptionsState());

    // The PDF scale key box with its check button, in one row.
    private Control PdfScaleKeyRow() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Children = { _pdfScaleBrief, _pdfScaleCheck },
    };

    // The text tab option under the geo text tab option is usable only while that one is checked.
    private void ShowGeoTextTab_CheckedChanged(object? sender, RoutedEventArgs e) =>
        _showTextTab.IsEnabled = _showGeoTextTab.IsChecked == true;

    // A profile management button: its name, its text and what a click does.
    private static Button ProfileButton(string name, string content, EventHandler<RoutedEventArgs> click)
    {
        // Stretch alignment lets each profile button fill the width of its column.
        Button button = new() { Name = name, Content = content, HorizontalAlignment = HorizontalAlignment.Stretch };
        button.Click += click;
        return button;
    }

    // The name typed in the profile box, or null when it is blank.
    private string? TypedProfile => string.IsNullOrWhiteSpace(_bblFilter.Text) ? null : _bblFilter.Text.Trim();

    private void ProfileSetCurrent_Click(object? sender, RoutedEventArgs e) => _ = MakeProfileCurrentAsync();

    /// <summary>
    /// Each action lambda returns string.Empty without calling the store when a name it needs is
    /// missing. The second argument is the name the action concerns: the typed name for Create,
    /// Rename and Copy, and the selected name for Delete.
    /// </summary>
    private void ProfileCreate_Click(object? sender, RoutedEventArgs e) =>
        _ = ProfileActionAsync(store => TypedProfile is { } name ? store.Create(name) : string.Empty, TypedProfile ?? string.Empty);

    private void ProfileRename_Click(object? sender, RoutedEventArgs e) =>
        _ = ProfileActionAsync(store => SelectedProfile is { } old && TypedProfile is { } name ? store.Rename(old, name) : string.Empty, TypedProfile ?? string.Empty);

    private void ProfileDelete_Click(object? sender, RoutedEventArgs e) =>
        _ = ProfileActionAsync(store => SelectedProfile is { } name ? store.Delete(name) : string.Empty, SelectedProfile ?? string.Empty);

    private void ProfileCopy_Click(object? sender, RoutedEventArgs e) =>
        _ = ProfileActionAsync(store => SelectedProfile is { } source && TypedProfile is { } name ? store.Copy(source, name) : string.Empty, TypedProfile ?? string.Empty);

    private void ProfileExport_Click(object? sender, RoutedEventArgs e) => _ = ExportProfileAsync();

    private void ProfileImport_Click(object? sender, RoutedEventArgs e) => _ = ImportProfileAsync();

    // The size slider and its value box follow each other, and either redraws the previews.
    private void PreviewSlider_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Avalonia.Controls.Primitives.RangeBase.ValueProperty)
        {
            // The value box shows the slider rounded to a whole number, so 3.6 shows as "4".
            _qualityValue.Text = Number(Math.Round(_qualitySlider.Value));
            BackupReset();
        }
    }

    private void PreviewValue_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only parsable text moves the slider; a half-typed entry such as "-" leaves it where it
        // is.
        if (e.Property == TextBox.TextProperty && TryNumber(_qualityValue, out double value))
        {
            _qualitySlider.Value = value;
        }
    }

    private void PreviewSize_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Avalonia.Controls.Primitives.RangeBase.ValueProperty)
        {
            BackupReset();
        }
    }

    private void Preview_Changed(object? sender, EventArgs e) => BackupReset();

    private void RefreshTableModels() => _tableModelsSummary.Text = _tableModelsJson;

    private void RefreshStampModels() => _stampModelsSummary.Text = _stampModelsJson;

    /// <summary>After an apply, the header shows that the current values are the applied ones.</summary>
    private void FinishApply() => _headerStatus.Text = _host.Profiles?.Current ?? string.Empty;
}
