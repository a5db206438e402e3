/*
 * Copies a saved options state into the options window's controls, from folder lists and display
 * settings through save, geo, assistant, shortcut-menu, snapping and selection options. Stored
 * values become control values in a few ways: list lookups become combo indexes with a fallback
 * when the value is not listed, bit fields become several checkboxes, and numbers become text with
 * a fixed culture. Some values are also kept in window fields (hiddenMessages, cardStyle,
 * tableModels, selectionCycling and others) for later use. The loading flag is set before the
 * first control changes. The color scheme and dependent controls are refreshed before the flag is
 * cleared, and the toggle rules run only after that.
 */
using System.Collections.Generic;
using System.Linq;
using JalteTia.App.Controls;
using JalteTia.Assistant;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Editor.Commands;
using JalteTia.Core;
using JalteTia.Core.Documents;
using JalteTia.Core.Editing;
using JalteTia.Geo;
using JalteTia.Core.Settings;
using JalteTia.Core.Text;
using JalteTia.Fonts;
using JalteTia.Geo.Cadastro;
using JalteTia.Geo.Sigef;
using JalteTia.Rendering;
using JalteTia.Rendering.Gpu;
using JalteTia.Editor;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using System;
using System.Globalization;
using Avalonia.Input;

namespace JalteTia.App.Dialogs;

/// <summary>
/// A janela de opções do Umbrella: pastas de arquivos, exibição, salvamento,
/// geo, assistente, desenho e seleção.
/// </summary>
public sealed partial class OptionsWindow : UmbrellaWindow
{
    /// <summary>
    /// Carrega um estado no formulário. Durante a carga a flag
    /// <c>loading</c> fica ligada, para que os handlers ignorem os disparos;
    /// ao final, <c>ApplyToggleRules()</c> é chamado.
    /// </summary>
    private void ApplyState(OptionsState state)
    {
        // The matcher carries the state so its IsSaveFormat, IsSourceUnits and IsTargetUnits
        // methods can be passed straight to Array.FindIndex as predicates further down.
        var matches = new StateMatch();
        matches.State = state;

        loading = true;

        var invariant = CultureInfo.InvariantCulture;

        // Clearing first means an entry from an earlier load can only survive if it is reassigned
        // below, and every key used here is written again.
        folderEntries.Clear();

        // ToList gives the form new lists, so adding or removing paths in the tree changes these
        // lists rather than the collections held by the state.
        folderEntries[Strings.SupportPathsKey()] = state.SupportPaths.ToList();
        folderEntries[Strings.ShxPathsKey()] = state.ShxPaths.ToList();
        folderEntries[Strings.TrueTypePathsKey()] = state.TrueTypePaths.ToList();
        folderEntries[Strings.PatternFilesKey()] = state.PatternFiles.ToList();
        folderEntries[Strings.LineTypeFilesKey()] = state.LineTypeFiles.ToList();
        // A single-path setting becomes a list with zero or one item, so the folder tree can
        // handle it like the multi-path entries; a null or empty string gives an empty list.
        folderEntries[Strings.TemplateFileKey()] = string.IsNullOrEmpty(state.TemplateFile)
            ? new List<string>() : new List<string> { state.TemplateFile };
        folderEntries[Strings.AutoSaveFolderKey()] = string.IsNullOrEmpty(state.AutoSaveFolder)
            ? new List<string>() : new List<string> { state.AutoSaveFolder };
        folderEntries[Strings.LogFolderKey()] = string.IsNullOrEmpty(state.LogFolder)
            ? new List<string>() : new List<string> { state.LogFolder };
        folderEntries[Strings.EcwSdkFolderKey()] = string.IsNullOrEmpty(state.EcwSdkFolder)
            ? new List<string>() : new List<string> { state.EcwSdkFolder };

        // Runs only after all entries are stored, so the tree is rebuilt from the full dictionary.
        RefreshFolderTree(null);

        // Array.IndexOf returns -1 for a value that is not in the array, and Math.Max turns that
        // into 0, so an unknown theme selects the first entry; the next two combos use the same
        // fallback.
        themeCombo.SelectedIndex = Math.Max(0, Array.IndexOf(themes, state.Theme));
        animationsCombo.SelectedIndex = Math.Max(0, Array.IndexOf(animationModes, state.Animations));
        uiScaleCombo.SelectedIndex = Math.Max(0, Array.IndexOf(uiScales, state.UiScale));
        modelBackgroundField.SetValue(state.ModelBackground);
        layoutBackgroundField.SetValue(state.LayoutBackground);
        crosshairColorField.SetValue(state.CrosshairColor);
        autoSnapColorField.SetValue(state.AutoSnapColor);
        // Item 0 of this combo has no counterpart in commandLineFonts, so listed fonts are shifted
        // by one; a null font gives 0, and an unlisted font gives -1 + 1 = 0 as well.
        commandLineFontCombo.SelectedIndex = state.CommandLineFont is not null ?
            Array.IndexOf(commandLineFonts, state.CommandLineFont) + 1 : 0;
        // Uses the same one-item shift: a size at position 2 of commandLineFontSizes selects item
        // 3, and an unlisted size selects item 0.
        commandLineFontSizeCombo.SelectedIndex = Array.IndexOf(commandLineFontSizes, state.CommandLineFontSize) is var fontSizeIndex && fontSizeIndex >= 0 ? fontSizeIndex + 1 : 0;
        commandLineDockedCheck.IsChecked = state.CommandLineDocked;
        cliPromptLinesBox.Text = state.CliPromptLines.ToString(invariant);
        viewResBox.Text = state.ViewRes.ToString(invariant);
        lineTypeTextLimitBox.Text = state.LineTypeTextLimit.ToString(invariant);
        cursorSizeSlider.Value = state.CursorSize;
        cursorSizeBox.Text = state.CursorSize.ToString(invariant);
        coloredAxesCheck.IsChecked = state.ColoredAxes;
        systemCursorCheck.IsChecked = state.SystemCursor;
        smoothZoomCheck.IsChecked = state.SmoothZoom;
        systemTitleBarCheck.IsChecked = state.SystemTitleBar;
        showTooltipsCheck.IsChecked = state.ShowTooltips;
        tooltipDelayBox.Text = (state.TooltipDelay / 1000.0).ToString("0.0", invariant);
        extendedTooltipsCheck.IsChecked = state.ExtendedTooltips;
        extendedTooltipDelayBox.Text = state.ExtendedTooltipDelay.ToString("0.0", invariant);
        scrollBarsCheck.IsChecked = state.ScrollBars;
        navBarCheck.IsChecked = state.NavBar;
        layoutTabsCheck.IsChecked = state.LayoutTabs;
        printableAreaCheck.IsChecked = state.LayoutPrintableArea;
        paperBackgroundCheck.IsChecked = state.LayoutPaperBackground;
        paperShadowCheck.IsChecked = state.LayoutPaperShadow;
        pageSetupOnNewCheck.IsChecked = state.LayoutPageSetupOnNew;
        previewBeforeExportCheck.IsChecked = state.PreviewBeforeExport;
        openPdfWhenDoneCheck.IsChecked = state.OpenPdfWhenDone;
        createViewportCheck.IsChecked = state.LayoutCreateViewport;
        // UcsIcon is read as bits: value 1 drives the first checkbox and value 2 the second, so 3
        // checks both and 2 checks only the viewport box.
        ucsIconOnCheck.IsChecked = (state.UcsIcon & 1) != 0;
        ucsIconViewportCheck.IsChecked = (state.UcsIcon & 2) != 0;
        // The state's format is matched by StateMatch.IsSaveFormat; if no entry matches, FindIndex
        // gives -1 and the first format is selected.
        saveFormatCombo.SelectedIndex = Math.Max(0,
            Array.FindIndex(saveFormats, matches.IsSaveFormat));
        // A value of zero or less unchecks autosave, and the box then shows 10 so re-enabling
        // starts from a usable number; 0 gives unchecked and "10", 15 gives checked and "15".
        autoSaveCheck.IsChecked = state.AutoSaveMinutes > 0;
        autoSaveMinutesBox.Text = (state.AutoSaveMinutes > 0 ? state.AutoSaveMinutes : 10).ToString(invariant);
        createBackupCheck.IsChecked = state.CreateBackup;
        recentFilesBox.Text = state.RecentFiles.ToString(invariant);
        warnNotPreservedCheck.IsChecked = state.WarnNotPreserved;
        dalrodorOutputsCheck.IsChecked = state.DalrodorOutputs;
        dalrodorReferencesCheck.IsChecked = state.DalrodorReferences;
        dalrodorSignatureCheck.IsChecked = state.DalrodorSignature;
        suggestDalrodorCheck.IsChecked = state.SuggestDalrodor;
        writeLogCheck.IsChecked = state.WriteLog;
        errorDialogsCheck.IsChecked = state.ErrorDialogs;
        hiddenMessages = state.HiddenMessages;
        // The reset button is enabled only when the state lists at least one hidden message.
        resetHiddenMessagesButton.IsEnabled = hiddenMessages.Count > 0;
        // Exactly one radio ends up checked: manual only when UpdateMode equals the manual string,
        // automatic for any other value.
        updateAutomaticRadio.IsChecked = state.UpdateMode != Strings.ManualUpdateMode();
        updateManualRadio.IsChecked = state.UpdateMode == Strings.ManualUpdateMode();
        mapBrightnessBox.Text = state.GeoMapBrightness.ToString(invariant);
        mapContrastBox.Text = state.GeoMapContrast.ToString(invariant);
        mapFadeBox.Text = state.GeoMapFade.ToString(invariant);
        mapOpacityBox.Text = state.GeoMapOpacity.ToString(invariant);
        mapMonochromeCheck.IsChecked = state.GeoMapMonochrome;
        confrontanteColorsCheck.IsChecked = state.GeoConfrontanteColors;

        // Each limit kind uses the state's line type if present, otherwise the default for that
        // kind; the value is wrapped in a LineTypeMatch so its Matches method can be the FindIndex
        // predicate, and no match selects entry 0.
        foreach ((string kind, ComboBox combo) in limitLineTypeCombos)
        {
            var lineType = new LineTypeMatch();
            lineType.LineType = state.GeoLimitLineTypes.GetValueOrDefault(kind)
                ?? GeoPerimeter.DefaultLimitLineTypes[kind];
            combo.SelectedIndex = Math.Max(0,
                Array.FindIndex(lineTypeOptions, lineType.Matches));
        }

        descritivoTemplatesEditor.Templates = state.GeoDescritivoTemplates;
        credentialBox.Text = state.GeoCredential;
        credentialStatusText.Text = DescribeCredential(state.GeoCredential);
        vertexDigitsBox.Text = state.GeoVertexDigits.ToString(invariant);
        vertexSeparatorCheck.IsChecked = state.GeoVertexSeparator;
        // Item 1 stands for the original SIGEF colors and item 0 for the alternative.
        sigefColorsCombo.SelectedIndex = state.GeoSigefOriginalColors ? 1 : 0;

        // The situation controls read from options built by WithSituationDefaults on the stored
        // situation, not from the state directly.
        var block = new GeoBlockOptions().WithSituationDefaults(state.GeoSituation, true);
        // A file source selects entry 4; every other source maps onto a map type.
        situationSourceCombo.SelectedIndex = block.SituationSource != Strings.SituationSourceFile()
            ? Math.Max(0, Array.IndexOf(situationMapTypes, block.SituationMapType)) : 4;
        situationZoomUpDown.Value = (decimal)block.SituationZoom;
        situationColorPicker.Index = block.SituationColor;
        // The stored weight is divided by 100 and clamped to the range 0.13 to 2.11; 50 gives 0.5,
        // 5 gives 0.13 and 300 gives 2.11.
        situationWeightUpDown.Value = Math.Clamp((decimal)block.SituationWeight / 100m, 0.13m, 2.11m);
        situationMarkerCheck.IsChecked = block.SituationMarker;
        situationLabelsCheck.IsChecked = block.SituationLabels;
        situationTownCheck.IsChecked = block.SituationTown;
        situationFillCheck.IsChecked = block.SituationFill;
        situationFillColorPicker.Index = block.SituationFillColor;
        situationFillTransparencyUpDown.Value = (decimal)block.SituationFillTransparency;
        propertyFillCheck.IsChecked = block.PropertyFill;
        propertyFillColorPicker.Index = block.PropertyFillColor;
        propertyFillTransparencyUpDown.Value = (decimal)block.PropertyFillTransparency;
        cardStyle = state.GeoCardStyle;
        // These geo lengths are formatted with the culture named by Strings.FormatCultureName, not
        // the invariant culture used elsewhere; "0.#" drops a zero decimal, so 3.0 shows as "3"
        // and 2.5 as "2.5".
        leaderDistanceBox.Text = state.GeoLeaderDistanceMm.ToString("0.#", CultureInfo.GetCultureInfo(Strings.FormatCultureName()));
        cardMaxWidthBox.Text = state.GeoCardMaxWidthMm.ToString("0.#", CultureInfo.GetCultureInfo(Strings.FormatCultureName()));
        textStylesEditor.Load(state.GeoTextStyles);
        cardStyles = state.GeoCardStyles;
        // The list refresh runs after both the selected style and the style collection are stored;
        // the table and stamp models below follow the same order.
        RefreshCardStyles();
        tableModel = state.GeoTableModel;
        tableModels = state.GeoTableModels;
        sheetScalesBox.Text = GeoSheet.FormatScales(state.GeoSheetScales);
        sheetFormatCombo.SelectedItem = GeoSheet.NormalizeDefaultFormat(state.GeoSheetFormat);
        sheetGridCheck.IsChecked = state.GeoSheetGrid;
        limitMarksCheck.IsChecked = state.GeoLimitMarks;
        cadastroAutoSaveCheck.IsChecked = state.CadastroAutoSave;
        // The tolerance keeps up to three decimals, so 0.0125 shows as "0.013" or "0,013"
        // depending on the format culture.
        cadastroToleranceBox.Text = state.CadastroTolerance.ToString("0.###", CultureInfo.GetCultureInfo(Strings.FormatCultureName()));
        limitMarkBox.Text = state.GeoLimitMarkMm.ToString("0.#", CultureInfo.GetCultureInfo(Strings.FormatCultureName()));
        sheetMinGapBox.Text = state.GeoSheetMinGap.ToString("0.#", CultureInfo.GetCultureInfo(Strings.FormatCultureName()));
        RefreshTableModels();
        stampModel = state.GeoStampModel;
        stampModels = state.GeoStampModels;
        RefreshStampModels();

        assistantEnabledCheck.IsChecked = state.AssistantEnabled;
        assistantModeCombo.SelectedIndex = Math.Max(0, Array.IndexOf(assistantModes, state.AssistantMode));
        assistantModelCombo.SelectedIndex = Math.Max(0, Array.IndexOf(assistantModels, state.AssistantModel));
        assistantTerminalCombo.SelectedIndex = state.AssistantTerminal ? 1 : 0;
        assistantAutoZoomCheck.IsChecked = state.AssistantAutoZoom;
        // Unlike most combos here, an unlisted live mode falls back to entry 2, not entry 0.
        assistantLiveCombo.SelectedIndex = Array.IndexOf(assistantLiveModes, state.AssistantLive) is var liveIndex && liveIndex >= 0 ? liveIndex : 2;
        voiceModelCombo.SelectedIndex = Math.Max(0, Array.IndexOf(voiceModels, state.AssistantVoiceModel));
        voiceAutoSendCheck.IsChecked = state.AssistantVoiceAutoSend;
        voiceAutoStopCheck.IsChecked = state.AssistantVoiceAutoStop;
        pushToTalkCheck.IsChecked = state.AssistantVoicePushToTalk;
        voiceShortcutBox.Text = state.AssistantVoiceShortcut;
        assistantMaxEntitiesBox.Text = (state.AssistantMaxEntities).ToString(invariant);
        assistantTimeoutBox.Text = (state.AssistantTimeoutSeconds).ToString(invariant);
        // An unlisted confirmation time falls back to entry 1.
        confirmSecondsCombo.SelectedIndex = Math.Max(0,
            Array.IndexOf(confirmSecondsOptions, state.AssistantConfirmSeconds) is var confirmIndex && confirmIndex >= 0 ? confirmIndex : 1);
        // Each allowance box is checked only when all bits of its SessionAllowances flag are set
        // in the stored allowances.
        allowEditsCheck.IsChecked = (state.AssistantAllowances & SessionAllowances.Edits)
            == SessionAllowances.Edits;
        allowLayoutsCheck.IsChecked = (state.AssistantAllowances & SessionAllowances.Layouts)
            == SessionAllowances.Layouts;
        allowActiveDrawingCheck.IsChecked = (state.AssistantAllowances & SessionAllowances.ActiveDrawing)
            == SessionAllowances.ActiveDrawing;
        // Folders appear one per line, separated by the platform's newline.
        assistantFoldersBox.Text = string.Join(Environment.NewLine, state.AssistantFolders);
        drawingFolderCheck.IsChecked = state.AssistantDrawingFolder;

        // ShortcutMenu is read as bits 1, 2 and 16; for example 18 gives the default-mode combo 0,
        // the edit-mode combo 1 and a checked time-sensitive box.
        defaultModeMenuCombo.SelectedIndex = (state.ShortcutMenu & 1) != 0 ? 1 : 0;
        editModeMenuCombo.SelectedIndex = (state.ShortcutMenu & 2) != 0 ? 1 : 0;
        timeSensitiveRightClickCheck.IsChecked = (state.ShortcutMenu & 16) != 0;
        rightClickDurationBox.Text = state.ShortcutMenuDuration.ToString(invariant);
        insertSourceUnitsCombo.SelectedIndex = Math.Max(0,
            Array.FindIndex(insertionUnits, matches.IsSourceUnits));
        insertTargetUnitsCombo.SelectedIndex = Math.Max(0, Array.FindIndex(insertionUnits, matches.IsTargetUnits));
        // Out-of-range values go to the nearest end of the three entries, so -1 selects 0 and 5
        // selects 2.
        osnapCoordCombo.SelectedIndex = Math.Clamp(state.OsnapCoord, 0, 2);
        combineZoomPanCheck.IsChecked = state.CombineZoomPan;
        foreach ((string scale, TextBox box) in annotationHeightBoxes)
        {
            box.Text = state.AnnotationHeights.Get(scale).ToString("0.#", invariant);
        }

        // AutoSnap is read as bits 1, 2, 4 and 32; for example 39 (32+4+2+1) checks all four boxes
        // and 6 checks only the tooltip and magnet boxes.
        autoSnapMarkerCheck.IsChecked = (state.AutoSnap & 1) != 0;
        autoSnapTooltipCheck.IsChecked = (state.AutoSnap & 2) != 0;
        autoSnapMagnetCheck.IsChecked = (state.AutoSnap & 4) != 0;
        trackingTooltipsCheck.IsChecked = (state.AutoSnap & 32) != 0;
        apertureBoxCheck.IsChecked = state.ApBox;
        autoSnapSizeSlider.Value = state.AutoSnapSize;
        // This box is inverted: it is checked when bit 2 of TrackPath is clear.
        polarTrackingVectorCheck.IsChecked = (state.TrackPath & 2) == 0;
        // Two booleans map to three entries: not classic gives 0, classic and dark gives 2,
        // classic without dark gives 1.
        draftingTipsCombo.SelectedIndex = !state.ClassicDraftingTips ? 0
            : state.DarkDraftingTips ? 2 : 1;
        apertureSlider.Value = state.Aperture;
        gridUnitBox.Text = state.GridUnit.ToString("0.#", invariant);
        snapUnitBox.Text = state.SnapUnit.ToString("0.#", invariant);
        gridMajorBox.Text = state.GridMajor.ToString(invariant);
        pickBoxSlider.Value = state.PickBox;
        pickFirstCheck.IsChecked = state.PickFirst;
        commandPreviewCheck.IsChecked = state.CommandPreview;
        // Also inverted: the box is checked only when PickAdd is exactly zero.
        shiftToAddCheck.IsChecked = state.PickAdd == 0;
        implicitWindowingCheck.IsChecked = (state.PickAuto & 1) != 0;
        pressDragOnObjectCheck.IsChecked = (state.PickAuto & 4) != 0;
        pickDragCombo.SelectedIndex = Math.Clamp(state.PickDrag, 0, 2);
        previewWhenActiveCheck.IsChecked = (state.SelectionPreview & 1) != 0;
        previewWhenIdleCheck.IsChecked = (state.SelectionPreview & 2) != 0;
        gripsCheck.IsChecked = state.Grips;
        // Grip sizes above 20 are shown at the slider's value of 20.
        gripSizeSlider.Value = Math.Min(state.GripSize, 20);
        gripColorPicker.Index = state.GripColor;
        gripHoverPicker.Index = state.GripHover;
        gripHotPicker.Index = state.GripHot;
        gripObjLimitBox.Text = state.GripObjLimit.ToString(invariant);
        previewLimitBox.Text = state.SelectionPreviewLimit.ToString(invariant);
        // The combo gets the clamped index, while the field on the next line keeps the stored
        // value unchanged.
        selectionCyclingCombo.SelectedIndex = Math.Clamp(state.SelectionCycling, 0, 2);
        selectionCycling = state.SelectionCycling;
        rolloverTipsCheck.IsChecked = state.RolloverTips;
        hoverGlowCheck.IsChecked = state.UmbrellaHoverGlow;
        areaPreviewCheck.IsChecked = state.UmbrellaAreaPreview;
        unfilteredImagesCheck.IsChecked = state.UnfilteredImages;
        umbrellaGridCheck.IsChecked = state.UmbrellaGrid;
        umbrellaSnapTipCheck.IsChecked = state.UmbrellaSnapTip;
        // A negative value is shown as 0 in the box, but the field on the next line keeps the raw
        // value.
        layLockFadeBox.Text = Math.Max(state.LayLockFadeCtl, 0).ToString(invariant);
        layLockFadeCtl = state.LayLockFadeCtl;
        selectionAreaCheck.IsChecked = state.SelectionArea;
        selectionAreaOpacityBox.Text = state.SelectionAreaOpacity.ToString(invariant);
        // A preview color that does not parse falls back to DefaultSelectionPreviewColor.
        selectionPreviewColorButton.Color = WindowColor.TryParse(state.SelectionPreviewColor, out WindowColor previewColor)
            ? previewColor : DefaultSelectionPreviewColor;

        // The scheme starts from the stored window colors. Each color field's current value then
        // overwrites its entry, and a value that does not parse sets that entry to null. This
        // means values placed in color fields earlier in this method are part of the scheme.
        var scheme = WindowColorScheme.FromDictionary(state.WindowColors,
            state.ColoredAxes);
        foreach ((string? page, string? key, ColorField field) in ColorFields())
        {
            scheme.Set(page, key, WindowColor.TryParse(field.Value, out var color) ? color : null);
        }

        ApplyColorScheme(scheme);

        // Runs after every value above is in place and while loading is still set, so dependent
        // controls are refreshed from the complete state.
        RefreshDependentControls();

        loading = false;

        ApplyToggleRules();
    }
}
