/*
 * Converts the controls of the options dialog back into a settings record after validating every
 * typed value. ReadState reads each bounded field through IntBox and DoubleBox or through inline
 * invariant-culture parsing that accepts a comma as the decimal separator, and it collects one
 * message per rejected field into a single list. If that list is not empty, it shows the messages
 * in the validation text block and returns null without building anything. Otherwise it returns a
 * copy of the current _state in which every option shown in the dialog is replaced, and bit-flag
 * fields keep any bits that the dialog does not expose. SelectedPathNode gives the tag of the node
 * selected in the paths tree.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.Assistant;
using JalteTia.Geo.Points;
using JalteTia.Assistant.Mcp;
using JalteTia.Core;
using JalteTia.Core.Text;
using JalteTia.Editor.Input;
using JalteTia.IO;
using JalteTia.Rendering.Theming;

namespace JalteTia.App.Dialogs;

/// <summary>Caixa de Opções ao estilo do AutoCAD (Tools ▸ Options).</summary>
public sealed partial class OptionsWindow : UmbrellaWindow
{
    /// <summary>
    /// Returns null when any field is invalid; otherwise returns a with-copy of _state, so every
    /// property not assigned below keeps its current value.
    /// </summary>
    private OptionsState ReadState()
    {
        // Every rejected field adds its message here, whether through the inline checks or by
        // passing the list to IntBox and DoubleBox, so parsing runs through all fields and the
        // user sees every problem at once.
        var invalid = new List<string>();
        // Each IntBox call passes the field's allowed minimum and maximum, then the label used in
        // its error message.
        int gsize = IntBox(_lineTypeLimitBox, 0, 10_000_000, Strings.Window9kD(), invalid);
        double gunit = DoubleBox(_gridUnitBox, Strings.Window23Y(), invalid);
        double sunit = DoubleBox(_snapUnitBox, Strings.WindowNLc(), invalid);
        int gmaj = IntBox(_gridMajorBox, 1, 100, Strings.Window2zg(), invalid);
        int cliLines = IntBox(_cliLinesBox, 0, 50, Strings.WindowJuJ(), invalid);
        // The box holds seconds, and the settings store milliseconds: "1,5" becomes "1.5" and then
        // 1500, and 0.0004 rounds to 0. Text that fails to parse or falls outside 0 to 10 goes
        // through IntBox, so the field's error message is recorded the same way as for the other
        // boxes.
        int tooltipMs = double.TryParse((_tooltipDelayBox.Text ?? "").Replace(',', '.'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
            out double ttSec) && ttSec >= 0 && ttSec <= 10 ? (int)Math.Round(ttSec * 1000)
                : IntBox(_tooltipDelayBox, 0, 10, Strings.WindowL3d(), invalid);
        // This has no range check at this point; the stored ExtendedTooltipDelay is later capped
        // at 30 with Math.Min.
        double toolDelay = DoubleBox(_extendedTooltipDelayBox, Strings.WindowKXc(), invalid);
        int viewRes = IntBox(_viewResBox, 1, 20000, Strings.Window9kl(), invalid);
        int cursor = IntBox(_cursorSizeBox, 1, 100, Strings.WindowJtj(), invalid);
        // When auto-save is unchecked, the minutes box is not parsed or validated, and 0 is stored
        // as the interval.
        int remind = _autoSaveCheck.IsChecked == true ? IntBox(_autoSaveMinutesBox, 1, 600, Strings.Window9ks(), invalid) : 0;
        int recent = IntBox(_recentFilesBox, 1, 50, Strings.WindowJuU(), invalid);
        int trans = IntBox(_shortcutMenuDurationBox, 100, 10000, Strings.WindowJu4(), invalid);
        int gripObj = IntBox(_gripObjLimitBox, 1, 32767, Strings.WindowJin(), invalid);
        int hoverLimit = IntBox(_selectionPreviewLimitBox, 0, 1_000_000, Strings.Window9iN(), invalid);
        // Values run from 0 to 90 here, and LayLockFadeCtl below uses a value of 0 to decide
        // whether to restore a negative original setting.
        int layLockFade = IntBox(_layLockFadeBox, 0, 90, Strings.WindowJOr(), invalid);
        int selArea = IntBox(_selectionAreaOpacityBox, 0, 100, Strings.Window9ia(), invalid);
        int tBright = IntBox(_geoMapBrightnessBox, 0, 100, Strings.WindowAu1(), invalid);
        int tContrast = IntBox(_geoMapContrastBox, 0, 100, Strings.WindowAv4(), invalid);
        int tFade = IntBox(_geoMapFadeBox, 0, 100, Strings.WindowA4d(), invalid);
        int tOpacity = IntBox(_geoMapOpacityBox, 0, 100, Strings.WindowA5m(), invalid);
        // Begins from the default heights and replaces only the keys whose boxes hold a valid
        // value, so each field is checked on its own.
        var heights = AnnotationHeights.Default;
        foreach (var (key, label) in AnnotationHeights.Fields)
        {
            // The accepted range is 1.5 to 20 inclusive. The error message formats 1.5 in the
            // current culture, so it shows the user's decimal separator even though parsing
            // expects invariant form.
            if (double.TryParse((_annotationHeightBoxes[key].Text ?? "").Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                out double h) && h >= 1.5 && h <= 20)
                heights = heights.With(key, h);
            else invalid.Add($"{label}{Strings.Window3F1()}{1.5.ToString(Strings.Window6Fy(), System.Globalization.CultureInfo.CurrentCulture)}{Strings.Window9Q3()}{20}m.");
        }
        // The code trims the credential and upper-cases it before the check. An empty credential
        // is allowed and stored as empty; only non-empty text has to pass
        // SigefCatalog.IsCredential.
        string cred = (_geoCredentialBox.Text ?? "").Trim().ToUpperInvariant();
        if (cred.Length > 0 && !SigefCatalog.IsCredential(cred))
            invalid.Add(Strings.WindowEsR());
        // The upper bound comes from the default SIGEF vertex model's NumCharSeq, not from a fixed
        // constant.
        int gvtDigits = IntBox(_geoVertexDigitsBox, 1, JalteTia.Geo.Sigef.SigefModel.Default.Vertex.NumCharSeq, Strings.WindowJuw(), invalid);
        // Any value that fails parsing returns null further down, so these defaults exist only to
        // satisfy definite assignment. A blank leader box fails TryParse, which makes it an error,
        // unlike the blank-allowed boxes further down.
        double gLeaderMm = 2;
        if (double.TryParse((_geoLeaderDistanceBox.Text ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double gLeaderV) && gLeaderV >= 0 && gLeaderV <= 100)
            gLeaderMm = gLeaderV;
        else invalid.Add(Strings.WindowJar());
        // Accepts 40 to 300 inclusive, and as with the leader distance, a blank box counts as
        // invalid.
        double gCardMaxW = 90;
        if (double.TryParse((_geoCardMaxWidthBox.Text ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double gCardMaxWV) && gCardMaxWV >= 40 && gCardMaxWV <= 300)
            gCardMaxW = gCardMaxWV;
        else invalid.Add(Strings.WindowUM6());
        // A blank box keeps DefaultScales. Non-blank text must be accepted by ParseScales, and a
        // null result from ParseScales is treated as rejection.
        IReadOnlyList<int> gScales = JalteTia.Assistant.Engineering.GeoSheet.DefaultScales;
        if (!string.IsNullOrWhiteSpace(_geoSheetScalesBox.Text))
        {
            var parsed = JalteTia.Assistant.Engineering.GeoSheet.ParseScales(_geoSheetScalesBox.Text);
            if (parsed != null) gScales = parsed;
            else invalid.Add(Strings.Window877());
        }
        // A blank box keeps 4.5, while non-blank text must parse to a value between 0.5 and 50
        // inclusive.
        double gMinGap = 4.5;
        if (!string.IsNullOrWhiteSpace(_geoSheetMinGapBox.Text))
        {
            if (double.TryParse(_geoSheetMinGapBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                    out double v) && v >= 0.5 && v <= 50) gMinGap = v;
            else invalid.Add(Strings.Window82T());
        }
        // The lower bound is exclusive, so "0" is rejected while "0.01" and anything up to 10 is
        // accepted; a blank box keeps 0.5.
        double cadTol = 0.5;
        if (!string.IsNullOrWhiteSpace(_cadastroToleranceBox.Text))
        {
            if (double.TryParse(_cadastroToleranceBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                    out double v) && v > 0 && v <= 10) cadTol = v;
            else invalid.Add(Strings.WindowTZ());
        }
        // A blank box keeps 6, and typed values must lie between 1 and 30 inclusive.
        double gLimitMarkMm = 6;
        if (!string.IsNullOrWhiteSpace(_geoLimitMarkBox.Text))
        {
            if (double.TryParse(_geoLimitMarkBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                    out double v) && v >= 1 && v <= 30) gLimitMarkMm = v;
            else invalid.Add(Strings.Window8U7());
        }
        // The assistant limits are validated here so that they block applying changes just like
        // the drawing options do.
        int maxEntities = IntBox(_assistantMaxEntitiesBox, 10, 20000, Strings.WindowN8s(), invalid);
        int assistantTimeout = IntBox(_assistantTimeoutBox, 5, 120, Strings.Window65e(), invalid);

        // Each color field reports its own IsValid state. An invalid color only adds a message
        // using the field's label, and the value is read later from .Value once every check has
        // passed.
        foreach (var (field, what) in new (ColorField, string)[]
                 {
                     (_modelBackgroundColor, Strings.Window2r0()), (_layoutBackgroundColor, Strings.WindowJod()), (_crosshairColor, Strings.WindowJp9()), (_autoSnapColor, Strings.WindowGff()),
                 })
            if (!field.IsValid)
                invalid.Add($"{what}{Strings.WindowSXr()}");

        // The method exits before any part of the new state is built, so a single bad field leaves
        // _state and the caller's settings untouched.
        if (invalid.Count > 0)
        {
            // All messages are joined into one text block, which lists every invalid field in the
            // order the fields were read above.
            _validationText.Text = string.Join(Strings.WindowM3R(), invalid);
            _validationText.IsVisible = true;
            return null; // há valores inválidos: não aplica
        }
        // Hides the message list from an earlier failed attempt once every field passes
        // validation.
        _validationText.IsVisible = false;

        // The mask 0b10_0111 clears only the four bits the dialog controls (1, 2, 4 and 32), so
        // bits 8 and 16 carry over from _state. Example: a stored value of 31 with only marker and
        // magnet checked gives 31 & ~39 = 24, then 24 | 1 | 4 = 29.
        int autoSnap = (_state.AutoSnap & ~0b10_0111) |
                        (_autoSnapMarkerCheck.IsChecked == true ? 1 : 0) | (_autoSnapTipCheck.IsChecked == true ? 2 : 0) |
                        (_autoSnapMagnetCheck.IsChecked == true ? 4 : 0) | (_autoSnapTooltipsCheck.IsChecked == true ? 32 : 0);
        // Combos with no selection (-1) fall back to index 0 through Math.Max, while the live and
        // confirm combos fall back to indexes 2 and 1. TrackPath sets bit 2 when its box is
        // unchecked, which is inverted. PickAdd, when unchecked, keeps a non-zero prior value or
        // otherwise uses 2. SelectionCycling at index 0 stores the original made non-positive, so
        // 2 becomes -2. LayLockFadeCtl keeps a negative original when the box reads 0.
        return _state with
        {
            SupportPaths = ReadPaths(Strings.WindowJod3()),
            ShxPaths = ReadPaths(Strings.Window2r5()),
            TrueTypePaths = ReadPaths(Strings.WindowJpa()),
            PatternFiles = ReadPaths(Strings.Window2r6()),
            LineTypeFiles = ReadPaths(Strings.WindowJoH()),
            TemplateFile = ReadPath(Strings.Window2r7()),
            AutoSaveFolder = ReadPath(Strings.Window6Ml()),
            LogFolder = ReadPath(Strings.Window6Mk()),
            EcwSdkFolder = ReadPath(Strings.Window8Y3()),
            Theme = ThemeOptions[Math.Max(0, _themeCombo.SelectedIndex)],
            Animations = AnimationsOptions[Math.Max(0, _animationsCombo.SelectedIndex)],
            UiScale = ScaleOptions[Math.Max(0, _uiScaleCombo.SelectedIndex)],
            ModelBackground = _modelBackgroundColor.Value,
            LayoutBackground = _layoutBackgroundColor.Value,
            CrosshairColor = _crosshairColor.Value,
            AutoSnapColor = _autoSnapColor.Value,
            CommandLineFont = _commandLineFontCombo.SelectedIndex > 0 ? CommandLineFonts[_commandLineFontCombo.SelectedIndex - 1] : null,
            CommandLineFontSize = _commandLineSizeCombo.SelectedIndex > 0 ? CommandLineSizes[_commandLineSizeCombo.SelectedIndex - 1] : 0,
            CommandLineDocked = _commandLineDockedCheck.IsChecked == true,
            CliPromptLines = cliLines,
            ViewRes = viewRes,
            LineTypeTextLimit = gsize,
            CursorSize = cursor,
            ColoredAxes = _coloredAxesCheck.IsChecked == true,
            SystemCursor = _systemCursorCheck.IsChecked == true,
            SmoothZoom = _smoothZoomCheck.IsChecked == true,
            SystemTitleBar = _systemTitleBarCheck.IsChecked == true,
            ShowTooltips = _showTooltipsCheck.IsChecked == true,
            TooltipDelay = tooltipMs,
            ExtendedTooltips = _extendedTooltipsCheck.IsChecked == true,
            ExtendedTooltipDelay = Math.Min(toolDelay, 30),
            ScrollBars = _scrollBarsCheck.IsChecked == true,
            NavBar = _navBarCheck.IsChecked == true,
            LayoutTabs = _layoutTabsCheck.IsChecked == true,
            LayoutPrintableArea = _printableAreaCheck.IsChecked == true,
            LayoutPaperBackground = _paperBackgroundCheck.IsChecked == true,
            LayoutPaperShadow = _paperShadowCheck.IsChecked == true,
            LayoutPageSetupOnNew = _pageSetupOnNewCheck.IsChecked == true,
            PreviewBeforeExport = _previewBeforeExportCheck.IsChecked == true,
            OpenPdfWhenDone = _openPdfCheck.IsChecked == true,
            LayoutCreateViewport = _createViewportCheck.IsChecked == true,
            UcsIcon = (_ucsIconOnCheck.IsChecked == true ? 1 : 0) | (_ucsIconOriginCheck.IsChecked == true ? 2 : 0),
            SaveFormat = SaveFormats[Math.Max(0, _saveFormatCombo.SelectedIndex)].id,
            AutoSaveMinutes = remind,
            CreateBackup = _createBackupCheck.IsChecked == true,
            RecentFiles = recent,
            WarnNotPreserved = _warnNotPreservedCheck.IsChecked == true,
            DalrodorOutputs = _dalrodorOutputsCheck.IsChecked == true,
            DalrodorReferences = _dalrodorReferencesCheck.IsChecked == true,
            DalrodorSignature = _dalrodorSignatureCheck.IsChecked == true,
            SuggestDalrodor = _suggestDalrodorCheck.IsChecked == true,
            WriteLog = _writeLogCheck.IsChecked == true,
            ErrorDialogs = _errorDialogsCheck.IsChecked == true,
            UpdateMode = _autoUpdateCheck.IsChecked == true ? Strings.Window9Qt() : Strings.WindowFce(),
            GeoMapBrightness = tBright,
            GeoMapContrast = tContrast,
            GeoMapFade = tFade,
            GeoMapOpacity = tOpacity,
            GeoMapMonochrome = _geoMapMonochromeCheck.IsChecked == true,
            GeoConfrontanteColors = _geoConfrontanteColorsCheck.IsChecked == true,
            GeoLimitLineTypes = _geoLimitLineTypeCombos.ToDictionary(kv => kv.Key, kv => kv.Value.SelectedItem as string ?? Strings.WindowZR(), StringComparer.OrdinalIgnoreCase),
            GeoDescritivoTemplates = _geoDescritivoEditor.Templates,
            GeoCredential = cred,
            GeoVertexSeparator = _geoVertexSeparatorCheck.IsChecked == true,
            GeoVertexDigits = gvtDigits,
            GeoSigefOriginalColors = _geoSigefColorsCombo.SelectedIndex == 1,
            GeoSituation = BuildGeoSituation(),
            GeoCardStyle = _geoCardStyle,
            GeoLeaderDistanceMm = gLeaderMm,
            GeoCardMaxWidthMm = gCardMaxW,
            GeoTextStyles = _geoTextStylesEditor.Specs,
            GeoCardStyles = _geoCardStyles,
            GeoTableModel = _geoTableModel,
            GeoTableModels = _geoTableModels,
            GeoStampModel = _geoStampModel,
            GeoStampModels = _geoStampModels,
            GeoSheetScales = gScales,
            GeoSheetFormat = JalteTia.Assistant.Engineering.GeoSheet.NormalizeDefaultFormat(_geoSheetFormatCombo.SelectedItem as string),
            GeoSheetGrid = _geoSheetGridCheck.IsChecked == true,
            GeoLimitMarks = _geoLimitMarksCheck.IsChecked == true,
            CadastroAutoSave = _cadastroAutoSaveCheck.IsChecked == true,
            CadastroTolerance = cadTol,
            GeoLimitMarkMm = gLimitMarkMm,
            GeoSheetMinGap = gMinGap,
            AnnotationHeights = heights,
            AssistantEnabled = _assistantEnabledCheck.IsChecked == true,
            AssistantMode = AssistModes[Math.Max(0, _assistantModeCombo.SelectedIndex)],
            AssistantModel = AssistantModels[Math.Max(0, _assistantModelCombo.SelectedIndex)],
            AssistantTerminal = _assistantTerminalCombo.SelectedIndex == 1,
            AssistantAutoZoom = _assistantAutoZoomCheck.IsChecked == true,
            AssistantLive = AssistantLiveOptions[_assistantLiveCombo.SelectedIndex >= 0 ? _assistantLiveCombo.SelectedIndex : 2],
            AssistantVoiceModel = VoiceModels[Math.Max(0, _voiceModelCombo.SelectedIndex)],
            AssistantVoiceAutoSend = _voiceAutoSendCheck.IsChecked == true,
            AssistantVoiceAutoStop = _voiceAutoStopCheck.IsChecked == true,
            AssistantVoicePushToTalk = _voicePushToTalkCheck.IsChecked == true,
            AssistantVoiceShortcut = JalteTia.App.Services.Voice.VoiceShortcut.Normalize(_voiceShortcutBox.Text),
            AssistantMaxEntities = maxEntities,
            AssistantTimeoutSeconds = assistantTimeout,
            AssistantConfirmSeconds = ConfirmSecondsOptions[_assistantConfirmCombo.SelectedIndex >= 0 ? _assistantConfirmCombo.SelectedIndex : 1],
            AssistantAllowances =
                (_allowReadCheck.IsChecked == true ? SessionAllowances.Read : 0) |
                (_allowWriteCheck.IsChecked == true ? SessionAllowances.Write : 0) |
                (_allowExplainCheck.IsChecked == true ? SessionAllowances.Explain : 0),
            AssistantFolders = (_assistantFoldersBox.Text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            AssistantDrawingFolder = _assistantDrawingFolderCheck.IsChecked == true,
            HiddenMessages = _hiddenMessages,
            ShortcutMenu = (_shortcutDefaultCombo.SelectedIndex == 1 ? 1 : 0) | (_shortcutEditCombo.SelectedIndex == 1 ? 2 : 0) | (_timeSensitiveRightClickCheck.IsChecked == true ? 16 : 0),
            ShortcutMenuDuration = trans,
            InsUnitsSource = InsUnitOptions[Math.Max(0, _insUnitsSourceCombo.SelectedIndex)].code,
            InsUnitsTarget = InsUnitOptions[Math.Max(0, _insUnitsTargetCombo.SelectedIndex)].code,
            OsnapCoord = Math.Max(0, _osnapCoordCombo.SelectedIndex),
            CombineZoomPan = _combineZoomPanCheck.IsChecked == true,
            AutoSnap = autoSnap,
            AutoSnapSize = (int)Math.Round(_autoSnapSizeSlider.Value),
            ApBox = _apertureBoxCheck.IsChecked == true,
            TrackPath = (_state.TrackPath & ~2) | (_trackPathCheck.IsChecked == true ? 0 : 2),
            DarkDraftingTips = _draftingTipsCombo.SelectedIndex == 2,
            ClassicDraftingTips = _draftingTipsCombo.SelectedIndex != 0,
            Aperture = (int)Math.Round(_apertureSlider.Value),
            GridUnit = gunit,
            SnapUnit = sunit,
            GridMajor = gmaj,
            PickBox = (int)Math.Round(_pickBoxSlider.Value),
            PickFirst = _pickFirstCheck.IsChecked == true,
            CommandPreview = _commandPreviewCheck.IsChecked == true,
            PickAdd = _pickAddCheck.IsChecked == true ? 0 : (_state.PickAdd == 0 ? 2 : _state.PickAdd),
            PickAuto = (_state.PickAuto & ~0b101) | (_pickAutoWindowCheck.IsChecked == true ? 1 : 0) | (_pickAutoObjectCheck.IsChecked == true ? 4 : 0),
            PickDrag = Math.Max(0, _pickDragCombo.SelectedIndex),
            SelectionPreview = (_previewActiveCheck.IsChecked == true ? 1 : 0) | (_previewIdleCheck.IsChecked == true ? 2 : 0),
            Grips = _gripsCheck.IsChecked == true,
            GripSize = (int)Math.Round(_gripSizeSlider.Value),
            GripColor = _gripColorPicker.Index,
            GripHover = _gripHoverColorPicker.Index,
            GripHot = _gripHotColorPicker.Index,
            GripObjLimit = gripObj,
            SelectionPreviewLimit = hoverLimit,
            SelectionCycling = _selectionCyclingCombo.SelectedIndex > 0 ? _selectionCyclingCombo.SelectedIndex : (_originalSelectionCycling <= 0 ? _originalSelectionCycling : -_originalSelectionCycling),
            RolloverTips = _rolloverTipsCheck.IsChecked == true,
            UmbrellaHoverGlow = _hoverGlowCheck.IsChecked == true,
            UmbrellaAreaPreview = _areaPreviewCheck.IsChecked == true,
            UnfilteredImages = _unfilteredImagesCheck.IsChecked == true,
            UmbrellaGrid = _gridCheck.IsChecked == true,
            UmbrellaSnapTip = _snapTipCheck.IsChecked == true,
            LayLockFadeCtl = layLockFade == 0 && _originalLayLockFade < 0 ? _originalLayLockFade : layLockFade,
            SelectionArea = _selectionAreaCheck.IsChecked == true,
            SelectionAreaOpacity = selArea,
            SelectionPreviewColor = _selectionPreviewColorPicker.Color == DefaultSelectionPreviewColor ? null : _selectionPreviewColorPicker.Color.ToString(),
            WindowColors = BuildWindowColors(),
        };
    }

    /// <summary>
    /// Yields null when nothing is selected, when the selection is not a TreeViewItem, or when its
    /// Tag is not a boxed (string, int) tuple.
    /// </summary>
    private (string, int)? SelectedPathNode => (_pathsTree.SelectedItem as TreeViewItem)?.Tag as (string, int)?;
}
