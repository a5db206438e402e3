/*
 * Declares the state and control fields of a sealed, partial options dialog built on
 * UmbrellaWindow, along with its layout constants and a parameterless constructor. The readonly
 * fields hold the editors for each option group: theme and display, rendering, geo-text and
 * descriptive styles, snapping, grids, grips, selection, cursor, colours and export. The mutable
 * fields hold the option state, parsed model lists and plain values that can be replaced after
 * construction. The parameterless constructor passes a fresh OptionsState and a null second
 * argument to a two-argument constructor, which finishes setup.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using JalteTia.App.Controls;
using JalteTia.Assistant;
using JalteTia.Assistant.Engineering;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;
using JalteTia.App.Services;
using JalteTia.Core.Utils;
using JalteTia.Editor.Paletes;

namespace JalteTia.App.Dialogs;

public sealed partial class OptionsWindow : UmbrellaWindow
{
    /// <summary>Seção padrão do .config dedicada ao Editor Options.</summary>
    public const string SectionDialog = "Opcoes";

    /// <summary>Razão padrão de texto: altura do texto = resmediaTextoMax × 0,9167.</summary>
    public const double TextRatio = 11.0 / 12.0;

    /// <summary>
    /// Readonly, so the host given at construction stays in place for the dialog's whole lifetime.
    /// </summary>
    private readonly OptionsHost _host;
    /// <summary>
    /// Not readonly, so the whole state object can be reassigned after construction.
    /// </summary>
    private OptionsState _state;
    /// <summary>
    /// Kept as its own field beside _state, so the dialog holds two separate OptionsState
    /// references that can point at different objects.
    /// </summary>
    private OptionsState initialState;
    
    /// <summary>
    /// Keys compare ordinally and ignore case, so "Units" and "UNITS" reach the same list; each key
    /// owns one mutable List&lt;string&gt;.
    /// </summary>
    private readonly Dictionary<string, List<string>> _listsByKey
        = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    private bool suppressSelection; // guard for selection change during rebuild
    private readonly TreeView _helpList;
    private readonly TextBox _configChecksOut;
    private readonly ComboBox _theme;
    private readonly ComboBox _density;
    private readonly ComboBox _scaling;
    private readonly ColorField _paperColors;
    private readonly ColorField _drawingColors;
    private readonly ColorField _plotWhite;
    private readonly ComboBox _sampling;
    private readonly ComboBox _renderScale;
    private readonly TextBox _dprOverrideValue;
    private readonly TextBox _fpsCap;
    private readonly TextBox _resumeAfterIdle;
    private readonly Slider _qualitySlider;
    private readonly TextBox _qualityValue;
    private readonly Border preview1;
    private readonly TextBox _geoTextPanelWidth;
    private readonly TextBox _geoTextDecimals;
    private readonly ComboBox _productMode;
    private readonly TextBox _rulerSize;
    private readonly TextBox _statusBarDecimals;
    private readonly TextBlock _themeNote;
    private readonly TextBlock _helpPreview;
    /// <summary>
    /// Starts as an empty dictionary with case-insensitive ordinal keys, so it is not null before
    /// anything assigns it. It is typed read-only but not declared readonly, so it is replaced as a
    /// whole rather than edited in place.
    /// </summary>
    private IReadOnlyDictionary<string, JalteTiaSettings.HiddenMessage> _hiddenMessages = new Dictionary<string, JalteTiaSettings.HiddenMessage>(StringComparer.OrdinalIgnoreCase);
    private readonly TextBox _pdfScaleBrief;
    private readonly TextBlock _pdfScaleStatus;
    private readonly TextBlock _pdfScaleRating;
    private readonly TextBox _pdfScaleTolerance;
    private readonly TextBox _pdfScaleMinimum;
    private readonly TextBox _pdfScaleMaximum;
    private readonly TextBox _pdfScaleStep;

    // Typed text styles model
    private readonly Dictionary<string, ComboBox> _limitGroupCombos; // key -> font combo
    private readonly DescritivoTemplatesEditor _descriptiveTemplates;
    private readonly TextBox _descriptiveNameColumnWidth;
    private readonly TextBlock _descriptiveNameColumnWidthNote;
    private readonly TextBox _descriptiveSpacing;
    private readonly TextBox _descriptiveIndent;
    private readonly TextBox _descriptiveGap;
    private readonly GeoTextStylesEditor _textStyles;
    private readonly TextBox _geoTextTextSize;
    private readonly TextBox _geoTextDatumY;
    private readonly ComboBox _geoTextAutoFormat;
    private readonly TextBox _geoTextAreaDecimals;
    private readonly TextBlock _geoTextAreaDecimalsNote;
    private readonly TextBox _geoTextCourseDecimalsMode;
    private readonly ComboBox _geoTextDescriptionMode;
    private readonly ComboBox _areaUnits;
    private readonly NumericUpDown _geoTextSizeFactor;
    private readonly WindowColorBox _geoTextColorBox;
    private readonly NumericUpDown _geoTextLineSpacing;
    private readonly WindowColorBox _geoTextColorBoxColor;
    private readonly NumericUpDown _geoTextLineStartAngle;
    private readonly WindowColorBox _geoTextEndAreaColor;
    private readonly NumericUpDown _geoTextColorBoxLineEndAngle;
    private readonly TextBlock _cardStylesSummary;
    /// <summary>
    /// Card, table and stamp models are each kept twice: once as raw JSON text and once as a parsed
    /// list. Both halves of each pair start empty and are not readonly, so either can be reassigned
    /// independently.
    /// </summary>
    private string _cardStylesJson = string.Empty;
    /// <summary>
    /// Starts as an empty list rather than null, so code can enumerate it before any models are
    /// parsed.
    /// </summary>
    private IReadOnlyList<GeoCardStyle> _cardStyles = new List<GeoCardStyle>();
    private readonly TextBlock _tableModelsSummary;
    private string _tableModelsJson = string.Empty;
    private IReadOnlyList<GeoTableModel> _tableModels = new List<GeoTableModel>();
    private readonly TextBlock _stampModelsSummary;
    private string _stampModelsJson = string.Empty;
    private IReadOnlyList<GeoStampModel> _stampModels = new List<GeoStampModel>();
    private readonly ComboBox _geoTextAreaBasis;
    private readonly ComboBox _geoTextCourseBasis;
    private readonly TextBox _geoTextLeaderLength;
    private readonly ComboBox _geoTextPrecision;
    private readonly ComboBox _geoTextAnglePrecision;
    private readonly ComboBox _geoTextLabelStyle;

    private readonly Dictionary<string, TextBox> _heightRows; // key -> text pixel height textbox

    private readonly ColorField _autoSnapColor;
    private readonly Slider _autoSnapSizeSlider;
    private readonly Border preview2;
    private readonly ComboBox _autoSnapMode;
    private readonly Slider _apertureSlider;
    private readonly Border preview3;
    private readonly TextBox _gridSpacingX;
    private readonly TextBox _gridSpacingY;
    private readonly TextBox _gridMajorLines;
    private readonly Slider _gripSizeSlider;
    private readonly Border preview4;
    private readonly ComboBox _selectionMode;
    private readonly Slider _pickboxSlider;
    private readonly Border preview5;
    private readonly AciColorBox _gripColor;
    private readonly AciColorBox _hoverGripColor;
    private readonly AciColorBox _selectedGripColor;
    private readonly TextBox _crosshairSize;
    private readonly TextBox _cursorSize;
    private readonly ComboBox _cursorStyle;
    private readonly TextBox _autosaveMinutes;

    /// <summary>
    /// One of the few plain values among the control fields; it is zero until assigned.
    /// </summary>
    private int _historyLimit;
    /// <summary>
    /// Like _historyLimit, a mutable int that defaults to zero.
    /// </summary>
    private int intValue2;
    private readonly WindowColorBox _selectionWindowColor;
    private readonly WindowColorBox _selectionCrossingColor;
    private readonly TextBox _selectionOpacity;
    private readonly WindowColorBox _highlightColor;
    private readonly WindowColorBox _previewColor;
    /// <summary>
    /// The window colour scheme starts as the default scheme until settings are loaded.
    /// </summary>
    private WindowColorScheme _canvasColors = new();
    /// <summary>
    /// This list, the filter box and the status text below are declared together as one group of
    /// fields.
    /// </summary>
    private readonly ListBox _bblList;
    private readonly TextBox _bblFilter;
    private readonly TextBlock _bblStatus;
    private readonly TextBlock _headerStatus;
    private readonly TextBlock _productModeNote;

    // ---- Row constants ------------------------------------------------------
    private const string RowClassName = "optionsRow";
    /// <summary>
    /// Standard rows pair a 250-wide label with a 170-wide field, 420 in total. Wide rows use 260
    /// and 200, 460 in total, which is 40 more.
    /// </summary>
    private const double RowLabelWidth = 250;
    private const double RowWideLabelWidth = 260;
    private const double RowFieldWidth = 170;
    /// <summary>
    /// The wide field is 30 wider than the standard one, while the wide label gains only 10.
    /// </summary>
    private const double RowWideFieldWidth = 200;

    // ---- Ambiente state -----------------------------------------------------
    private readonly ComboBox _exportPageSize;
    /// <summary>
    /// Export page size, orientation, colour mode, lineweight mode, units and quality are combo
    /// boxes. The prefix and the X and Y margins are free-text boxes.
    /// </summary>
    private readonly ComboBox _exportOrientation;
    private readonly ComboBox _exportColorMode;
    private readonly ComboBox _exportLineweightMode;
    private readonly ComboBox _exportUnits;
    private readonly TextBox _exportPrefix;
    private readonly TextBox _exportMarginX;
    private readonly TextBox _exportMarginY;
    private readonly ComboBox _exportQuality;
    /// <summary>
    /// The auto-PDF note is held both as an editable text box and as a read-only text block.
    /// </summary>
    private readonly TextBox _autoPdfNoteText;
    private readonly TextBlock _autoPdfNote;
    /// <summary>
    /// Lets the window be created without arguments by passing a new default OptionsState and null
    /// to the two-argument constructor, which does the setup.
    /// </summary>
    public OptionsWindow()
        : this(new OptionsState(), null)
    {
    }
}
