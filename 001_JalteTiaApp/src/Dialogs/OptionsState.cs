/*
 * Holds the options edited in the options dialog as one immutable value. Every setting is an
 * init-only property whose default comes from its initializer, so new OptionsState() yields a full
 * default set and a with-expression yields an edited copy. Path lists, scales and templates start
 * from empty arrays or from shared default objects defined in other namespaces. String settings
 * without an initializer start as null. Because it is a record, equality compares every property,
 * but collection and other reference-typed properties are compared by reference, not by their
 * contents.
 */
using System;
using System.Collections.Generic;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Text;
using JalteTia.Rendering.Settings;

namespace JalteTia.App.Dialogs;

/// <summary>The persisted options shown and edited in the options dialog.</summary>
public sealed record OptionsState
{
    /// <summary>
    /// The five path and file lists default to an empty array, so a fresh instance never holds null
    /// lists; a with-expression copies the list reference, so an edited copy shares the list until
    /// a new one is assigned.
    /// </summary>
    public IReadOnlyList<string> SupportPaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ShxPaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> TrueTypePaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> PatternFiles { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> LineTypeFiles { get; init; } = Array.Empty<string>();
    /// <summary>
    /// String settings with no initializer, such as these folders, start as null rather than empty,
    /// so code reading a default instance must handle null.
    /// </summary>
    public string TemplateFile { get; init; }
    public string AutoSaveFolder { get; init; }
    public string LogFolder { get; init; }
    public string EcwSdkFolder { get; init; }
    public string Theme { get; init; } = "<default-theme>";
    public bool CommandLineDocked { get; init; }
    public int LineTypeTextLimit { get; init; } = 200000;
    public int CursorSize { get; init; } = 5;
    public int UcsIcon { get; init; } = 3;
    public int UiScale { get; init; } = 100;
    public string Animations { get; init; } = "<default-animations>";
    public string ModelBackground { get; init; }
    public string LayoutBackground { get; init; }
    public string CrosshairColor { get; init; }
    public string AutoSnapColor { get; init; }
    public bool ColoredAxes { get; init; }
    public bool SystemCursor { get; init; }
    public string CommandLineFont { get; init; }
    /// <summary>
    /// No initializer, so the font size starts at 0 in a default instance.
    /// </summary>
    public double CommandLineFontSize { get; init; }
    public int CliPromptLines { get; init; } = 3;
    public int ViewRes { get; init; } = 1000;
    public bool SmoothZoom { get; init; } = true;
    public bool ScrollBars { get; init; }
    public bool NavBar { get; init; }
    public bool SystemTitleBar { get; init; }
    public bool ShowTooltips { get; init; } = true;
    public int TooltipDelay { get; init; } = 400;
    public bool ExtendedTooltips { get; init; } = true;
    /// <summary>
    /// ExtendedTooltipDelay is a double while TooltipDelay above is an int, so the two delays are
    /// held in different numeric types.
    /// </summary>
    public double ExtendedTooltipDelay { get; init; } = 2d;
    public bool LayoutTabs { get; init; } = true;
    public bool LayoutPrintableArea { get; init; } = true;
    public bool LayoutPaperBackground { get; init; } = true;
    public bool LayoutPaperShadow { get; init; } = true;
    public bool LayoutPageSetupOnNew { get; init; }
    public bool PreviewBeforeExport { get; init; } = true;
    public bool OpenPdfWhenDone { get; init; } = true;
    public bool LayoutCreateViewport { get; init; } = true;
    public string SaveFormat { get; init; } = "<default-save-format>";
    public int AutoSaveMinutes { get; init; } = 10;
    public bool CreateBackup { get; init; } = true;
    public int RecentFiles { get; init; } = 12;
    public bool WarnNotPreserved { get; init; } = true;
    public bool DalrodorOutputs { get; init; } = true;
    public bool DalrodorReferences { get; init; }
    public bool DalrodorSignature { get; init; }
    public bool SuggestDalrodor { get; init; } = true;
    public bool WriteLog { get; init; } = true;
    public bool ErrorDialogs { get; init; } = true;
    public string UpdateMode { get; init; } = "<default-update-mode>";
    public int GeoMapBrightness { get; init; } = 50;
    public int GeoMapContrast { get; init; } = 50;
    public int GeoMapFade { get; init; }
    public int GeoMapOpacity { get; init; } = 100;
    public bool GeoMapMonochrome { get; init; }
    public bool GeoConfrontanteColors { get; init; } = true;
    /// <summary>
    /// Defaults to a dictionary held by GeoPerimeter, so every instance built with the default
    /// shares that one object by reference, and the read-only interface exposes no way to add
    /// entries through this property.
    /// </summary>
    public IReadOnlyDictionary<string, string> GeoLimitLineTypes { get; init; } = GeoPerimeter.DefaultLimitLineTypes;
    public DescritivoTemplates GeoDescritivoTemplates { get; init; } = DescritivoTemplates.Default;
    /// <summary>
    /// Unlike the folder strings above, this one starts as an empty string, not null.
    /// </summary>
    public string GeoCredential { get; init; } = string.Empty;
    public bool GeoVertexSeparator { get; init; } = true;
    public int GeoVertexDigits { get; init; } = 4;
    public bool GeoSigefOriginalColors { get; init; }
    public string GeoSituation { get; init; }
    public string GeoCardStyle { get; init; } = "<default-card-style>";
    /// <summary>
    /// The element type is written in full because inside this record the simple name GeoCardStyle
    /// refers to the string property declared just above, not to the type; the same holds for
    /// GeoTableModels and GeoStampModels.
    /// </summary>
    public IReadOnlyList<JalteTia.Assistant.Engineering.GeoCardStyle> GeoCardStyles { get; init; } = Array.Empty<JalteTia.Assistant.Engineering.GeoCardStyle>();
    public string GeoTableModel { get; init; } = "<default-model>";
    public IReadOnlyList<JalteTia.Assistant.Engineering.GeoTableModel> GeoTableModels { get; init; } = Array.Empty<JalteTia.Assistant.Engineering.GeoTableModel>();
    /// <summary>
    /// Defaults to the scale list held by GeoSheet, shared by reference with every default
    /// instance.
    /// </summary>
    public IReadOnlyList<int> GeoSheetScales { get; init; } = GeoSheet.DefaultScales;
    public string GeoSheetFormat { get; init; } = "<default-sheet-format>";
    public bool GeoSheetGrid { get; init; } = true;
    public bool GeoLimitMarks { get; init; } = true;
    public bool CadastroAutoSave { get; init; } = true;
    public double CadastroTolerance { get; init; } = 0.5;

    /// <summary>
    /// Public so code outside the record can compare against, or fall back to, the same 6.0 default
    /// that GeoLimitMarkMm starts with.
    /// </summary>
    public const double DefaultLimitMarkMm = 6.0;

    public double GeoLimitMarkMm { get; init; } = DefaultLimitMarkMm;
    public double GeoSheetMinGap { get; init; } = 4.5;
    public string GeoStampModel { get; init; } = "<default-model>";
    public IReadOnlyList<JalteTia.Assistant.Engineering.GeoStampModel> GeoStampModels { get; init; } = Array.Empty<JalteTia.Assistant.Engineering.GeoStampModel>();
    public double GeoLeaderDistanceMm { get; init; } = 2d;
    public double GeoCardMaxWidthMm { get; init; } = 90d;
    /// <summary>
    /// The initializer names the GeoTextStyles type in full because the property itself is called
    /// GeoTextStyles and would otherwise be found first.
    /// </summary>
    public IReadOnlyList<GeoTextSpec> GeoTextStyles { get; init; } = JalteTia.Assistant.Engineering.GeoTextStyles.Factory;
    /// <summary>
    /// The property shares its type's name, so the initializer spells out the namespace to reach
    /// the type's Default value.
    /// </summary>
    public AnnotationHeights AnnotationHeights { get; init; } = JalteTia.Core.Text.AnnotationHeights.Default;
    public bool AssistantEnabled { get; init; } = true;
    public string AssistantMode { get; init; } = "<default-assistant-mode>";
    public string AssistantModel { get; init; }
    public bool AssistantTerminal { get; init; }
    public bool AssistantAutoZoom { get; init; }
    public string AssistantLive { get; init; } = "<default-assistant-live>";
    public string AssistantVoiceModel { get; init; } = "<default-voice-model>";
    public bool AssistantVoiceAutoSend { get; init; }
    public bool AssistantVoiceAutoStop { get; init; }
    public bool AssistantVoicePushToTalk { get; init; }
    public string AssistantVoiceShortcut { get; init; } = "<default-voice-shortcut>";
    public int AssistantMaxEntities { get; init; } = 2000;
    public int AssistantTimeoutSeconds { get; init; } = 20;
    public int AssistantConfirmSeconds { get; init; } = 180;
    /// <summary>
    /// Has no initializer, so a default instance holds the default value of SessionAllowances.
    /// </summary>
    public SessionAllowances AssistantAllowances { get; init; }
    public IReadOnlyList<string> AssistantFolders { get; init; } = Array.Empty<string>();
    public bool AssistantDrawingFolder { get; init; } = true;
    /// <summary>
    /// Each new instance gets its own empty Dictionary, but a with-expression copies the reference,
    /// so an original and its copy share one dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, JalteTiaSettings.HiddenMessage> HiddenMessages { get; init; } = new Dictionary<string, JalteTiaSettings.HiddenMessage>();
    public int ShortcutMenu { get; init; } = 3;
    public int ShortcutMenuDuration { get; init; } = 250;
    public int InsUnitsSource { get; init; } = 4;
    public int InsUnitsTarget { get; init; } = 4;
    public int OsnapCoord { get; init; } = 2;
    public bool CombineZoomPan { get; init; } = true;
    public int AutoSnap { get; init; } = 63;
    public int AutoSnapSize { get; init; } = 6;
    public bool ApBox { get; init; }
    public int Aperture { get; init; } = 10;
    public int TrackPath { get; init; }
    public bool DarkDraftingTips { get; init; }
    public bool ClassicDraftingTips { get; init; }
    public double GridUnit { get; init; } = 10d;
    public double SnapUnit { get; init; } = 10d;
    public int GridMajor { get; init; } = 5;
    public int PickBox { get; init; } = 3;
    public int SelectionPreview { get; init; } = 3;
    public bool PickFirst { get; init; } = true;
    public bool CommandPreview { get; init; } = true;
    public int PickAdd { get; init; } = 2;
    public int PickAuto { get; init; } = 5;
    public int PickDrag { get; init; } = 2;
    public bool Grips { get; init; } = true;
    public int GripSize { get; init; } = 5;
    public int GripColor { get; init; } = 150;
    public int GripHover { get; init; } = 11;
    public int GripHot { get; init; } = 12;
    public int GripObjLimit { get; init; } = 100;
    public int SelectionPreviewLimit { get; init; } = 20000;
    public int SelectionCycling { get; init; }
    public bool RolloverTips { get; init; } = true;
    public int LayLockFadeCtl { get; init; } = 50;
    public bool SelectionArea { get; init; } = true;
    public int SelectionAreaOpacity { get; init; } = 25;
    public string SelectionPreviewColor { get; init; }
    public bool UmbrellaHoverGlow { get; init; }
    public bool UmbrellaAreaPreview { get; init; }
    public bool UnfilteredImages { get; init; }
    public bool UmbrellaGrid { get; init; }
    public bool UmbrellaSnapTip { get; init; }
    /// <summary>
    /// As with HiddenMessages, a fresh instance gets its own empty dictionary. Record equality
    /// compares this dictionary by reference, so two instances holding the same colors in different
    /// dictionaries are not equal.
    /// </summary>
    public IReadOnlyDictionary<string, string> WindowColors { get; init; } = new Dictionary<string, string>();
}
