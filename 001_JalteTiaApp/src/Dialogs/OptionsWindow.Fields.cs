/*
 * Declares the options window's check boxes, radio buttons, buttons and value text boxes, along
 * with the tint check box, status lines and maps key box, which are built right here. The Tabs
 * part places these controls on its pages. LoadFromState fills them from an OptionsState, and
 * TryBuildState reads a set of them back into one. The maps key box and its status line are shared
 * by DataSourceKey and Save, which write the watermark, tooltips and any error text into them.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

/// <summary>
/// The controls the constructor creates that OptionsWindow.cs does not declare: the check boxes,
/// radio buttons and buttons, and the value boxes beside the size sliders.
/// </summary>
public sealed partial class OptionsWindow
{
    /// <summary>
    /// Its screen scale value sits in _dprOverrideValue, which is laid out right under it on the
    /// Performance page.
    /// </summary>
    private readonly CheckBox _dprOverride;
    /// <summary>
    /// A free text box for the click settling time in milliseconds, shown under Input on the
    /// Performance page.
    /// </summary>
    private readonly TextBox _uiClickSettlingMs;
    private readonly CheckBox _deferWhileDragging;
    private readonly CheckBox _confirmAudit;
    private readonly CheckBox _confirmScrolling;
    private readonly CheckBox _autoRipple;
    private readonly CheckBox _rippleOnMove;
    private readonly CheckBox _geoTextAutoExtract;
    private readonly CheckBox _geoTextAutoHeading;
    private readonly CheckBox _showPerformanceTab;
    private readonly CheckBox _showLinesCurvesTab;
    private readonly CheckBox _showDescriptivePointsTab;
    /// <summary>
    /// Changing this box runs ShowGeoTextTab_CheckedChanged, which keeps _showTextTab enabled only
    /// while this box is checked.
    /// </summary>
    private readonly CheckBox _showGeoTextTab;
    private readonly CheckBox _showTextTab;
    private readonly CheckBox _showCompareTextTab;
    private readonly CheckBox _showJournalTab;
    private readonly CheckBox _showCalculationsTab;
    private readonly CheckBox _showToolsTab;
    private readonly CheckBox _showAboutTab;
    private readonly CheckBox _showPromptsTab;
    private readonly CheckBox _canvasRulers;
    private readonly CheckBox _statusBarPosition;
    private readonly CheckBox _statusBarScaleSheet;
    private readonly CheckBox _canvasBackground;
    private readonly CheckBox _themeCanvas;
    private readonly CheckBox _themeScroll;
    private readonly CheckBox _themeLineweight;
    private readonly CheckBox _markSplitSources;
    private readonly CheckBox _showSplitMarkers;
    private readonly RadioButton _extRefStyle;
    private readonly RadioButton _extRefStyleAbbrev;
    private readonly Button _browseHelp;
    private readonly Button _openConfig;
    private readonly Button _pdfScaleCheck;
    private readonly CheckBox _autoPdfDraftEnhanced;
    private readonly CheckBox _autoPdfParcelName;
    private readonly CheckBox _descriptiveNumbersFollowCallout;
    private readonly CheckBox _geoTextOutline;
    private readonly CheckBox _geoTextRecomputeCourses;
    private readonly CheckBox _geoTextRecomputeTables;
    private readonly CheckBox _geoTextShowBearings;
    private readonly CheckBox _geoTextShowDistances;
    private readonly CheckBox _showGeoTextColorBox;
    private readonly CheckBox _showGeoTextEndArea;
    private readonly CheckBox _showGeoTextChordTable;
    private readonly Button _editCardStyles;
    private readonly Button _editTableModels;
    private readonly Button _editStampModels;
    private readonly CheckBox _geoTextEndingsInLeaders;
    private readonly CheckBox _autoUpgradeLegacyDescriptive;
    private readonly CheckBox _descriptiveFeatureLines;
    private readonly CheckBox _descriptiveFeatureLineSlopeTicks;
    private readonly CheckBox _descriptiveFeatureLineShots;
    private readonly CheckBox _descriptiveBracketPointNumber;
    /// <summary>
    /// This box and _aperture, _gripSize and _pickbox each sit beside a slider. LoadFromState
    /// writes the same number into both the slider and the box, but TryBuildState reads only the
    /// box and rounds it to an int, so "7.6" is saved as 8.
    /// </summary>
    private readonly TextBox _autoSnapSize;
    private readonly CheckBox _autoSnapMarker;
    private readonly CheckBox _autoSnapTooltip;
    private readonly TextBox _aperture;
    private readonly TextBox _gripSize;
    private readonly CheckBox _showGrips;
    private readonly CheckBox _gripsInBlocks;
    private readonly CheckBox _gripTips;
    private readonly CheckBox _hoverHighlight;
    private readonly CheckBox _pickFirst;
    private readonly CheckBox _pickAdd;
    private readonly CheckBox _pickDrag;
    private readonly CheckBox _implicitWindowing;
    private readonly TextBox _pickbox;
    private readonly CheckBox _showCrosshair;
    /// <summary>
    /// Loaded as checked when AutoSaveMinutes is above zero. When it is unchecked, TryBuildState
    /// saves 0 minutes whatever the minutes box holds.
    /// </summary>
    private readonly CheckBox _autosaveEnabled;
    private readonly CheckBox _showFileTabs;
    private readonly CheckBox _showLayoutTabs;
    private readonly CheckBox _showScrollBars;
    private readonly CheckBox _showStatusBar;
    private readonly CheckBox _showCommandLine;
    private readonly CheckBox _exportOpenAfter;
    private readonly CheckBox _exportEmbedFonts;
    private readonly CheckBox _autoPdfSubdName;
    private readonly CheckBox _autoPdfSubdNumber;
    private readonly CheckBox _autoPdfSheet;
    private readonly CheckBox _autoPdfCounty;
    private readonly CheckBox _autoPdfMapFile;
    private readonly CheckBox _autoPdfNotes;
    private readonly CheckBox _autoSignatureBox;

    // Set by Save_Click just before the window closes with it.
    private OptionsState? _result;

    // The tint flag of the colour scheme (X reddish, Y greenish), carried with the colour fields.
    private readonly CheckBox _tintXyz = new() { Name = "tintXyz" };

    // Status lines and the maps key box read by the status, database and maps key actions.
    private readonly TextBlock _statusText = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly TextBlock _databaseStatus = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    /// <summary>
    /// Save sends this box's trimmed text to the host and clears the box on success; a blank box
    /// skips saving. Its watermark shows the stored key's tail, or else which key source is in use.
    /// </summary>
    private readonly TextBox _mapsKeyBox = new() { Name = "mapsKey", Width = 260 };
    /// <summary>
    /// Holds either the checks text that DataSourceKey sets or the error string the host's save
    /// returns.
    /// </summary>
    private readonly TextBlock _mapsKeyStatus = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };

    // True when the host reports a stored maps key.
    private bool UmbrellaKey => _host.UmbrellaMapsKeyAvailable?.Invoke() == true;

    // The built-in colours dialog, used when the host gives none.
    private Task<WindowColorScheme?> ShowDefaultColorsDialog(WindowColorScheme scheme) =>
        new DrawingColorsWindow(scheme).ShowDialog<WindowColorScheme?>(this);
}
