using Avalonia.Controls;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Text;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;

namespace JalteTia.App;
/// <summary>The application window hosting the command line and the drawing canvas.</summary>
public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Pushes a color scheme onto the canvas overlay, the canvas options and the command line. Each
    /// role is resolved for the current drawing context. Roles read with Get always yield a color.
    /// Roles read with GetOverride yield null when the scheme has no override for them, which
    /// leaves that property null.
    /// </summary>
    private void ApplyWindowColors(WindowColorScheme scheme)
    {
        var pn = this;
        var borda = scheme;
        // Read once so that every lookup below uses the same context value.
        var key = DrawingColorContext;

        // The overlay receives the axis tint, snap and tracking marker colors, grid colors,
        // drafting-tip colors and selection area colors.
        var janela = pn.GaW.Overlay;
        janela.ColoredAxes = borda.TintXyz;
        janela.SnapMarkerColor = ToSkColor(borda.Get(key, WindowColorRole.SnapMarkers));
        janela.AutoTrackColor = ToSkColor(borda.Get(key, WindowColorRole.AutoTrack));

        // In model or layout context the crosshair always takes the scheme color. In any other
        // context only an explicit override counts, and an override equal to ACI 7 is treated like
        // no override, so the result is null in both of those cases.
        pn.GaW.CrosshairColor = (key == WindowColors.ContextModel || key == WindowColors.ContextLayout)
            ? ToSkColor(borda.Get(key, WindowColorRole.CrosshairCross))
            : borda.GetOverride(key, WindowColorRole.CrosshairCross) is {} cruz && cruz != WindowColor.FromAci(7)
                ? ToSkColor(cruz) : null;
        // Grid colors come only from explicit overrides for the current context; without one, each
        // grid color is null.
        janela.GridMajorColor = borda.GetOverride(key, WindowColorRole.GridMajor) is {} gFort ? ToSkColor(gFort) : null;
        janela.GridMinorColor = borda.GetOverride(key, WindowColorRole.GridMinor) is {} gMeio ? ToSkColor(gMeio) : null;
        janela.GridAxisColor = borda.GetOverride(key, WindowColorRole.GridAxis) is {} gEixo ? ToSkColor(gEixo) : null;
        // Modern tips are simply the inverse of the classic-tips option.
        janela.ModernTips = !_options.ClassicDraftingTips;
        // Dark styling is on whenever modern tips are on, so DarkDraftingTips only changes
        // anything when classic tips are selected. Example: ClassicDraftingTips=true and
        // DarkDraftingTips=false gives escuro=false, so the accent below becomes (0,120,215) and
        // the accent text white.
        var escuro = janela.ModernTips || _options.DarkDraftingTips;
        // TipColor combines the scheme role, the overlay's dark default for that role and the dark
        // flag.
        janela.TipBackgroundColor = TipColor(WindowColorRole.TipBackground, OverlayRenderer.DarkTipBackground, borda, key, escuro);
        janela.TipBorderColor = TipColor(WindowColorRole.TipBorder, OverlayRenderer.DarkTipBorder, borda, key, escuro);
        janela.TipTextColor = TipColor(WindowColorRole.TipText, OverlayRenderer.DarkTipText, borda, key, escuro);
        // The accent, accent text and field colors are fixed per dark/light choice and are not
        // taken from the scheme.
        janela.TipAccentColor = escuro ? new SKColor(63, 169, 245) : new SKColor(0, 120, 215);
        janela.TipAccentTextColor = escuro ? new SKColor(14, 26, 36) : SKColors.White;
        janela.TipFieldColor = escuro ? new SKColor(fWs, 34, 41) : SKColors.White;
        // Selection window and crossing fill colors always come from the scheme for the current
        // context, never null.
        janela.WindowAreaColor = ToSkColor(borda.Get(key, WindowColorRole.SelectWindowArea));
        janela.CrossingAreaColor = ToSkColor(borda.Get(key, WindowColorRole.SelectCrossingArea));

        // The canvas options receive the grip colors and the layout page colors.
        var pano = pn.GaW.Options;
        // Each grip color combines the scheme role, the user's stored value and the fallback
        // passed as the third argument, plus the context and dark flag.
        pano.GripColor = GripColor(WindowColorRole.GripUnselected, _options.GripColor, DefaultGripColor, borda, key, escuro);
        pano.GripHoverColor = GripColor(WindowColorRole.GripHover, _options.GripHover, 11, borda, key, escuro);
        pano.GripHotColor = GripColor(WindowColorRole.GripSelected, _options.GripHot, 12, borda, key, escuro);
        // Layout background, paper, paper shadow and printable area are read from the model
        // context whatever the current key is, and stored as raw RGB.
        pano.LayoutBackground = borda.Get(WindowColors.ContextModel, WindowColorRole.Background).Rgb;
        pano.PaperColor = borda.Get(WindowColors.ContextModel, WindowColorRole.Paper).Rgb;
        pano.PaperShadowColor = borda.Get(WindowColors.ContextModel, WindowColorRole.PaperShadow).Rgb;
        pano.PrintableAreaColor = borda.Get(WindowColors.ContextModel, WindowColorRole.PrintableArea).Rgb;

        // The command-line colors form a pair (background, text) taken from the command-line
        // context. Each element is null when that role has no override there.
        pn.CommandLineColors = (
            borda.GetOverride(WindowColors.ContextCommandLine, WindowColorRole.Background) is { } fundoLinha
                ? WindowColorBox.ToAvalonia(fundoLinha) : null,
            borda.GetOverride(WindowColors.ContextCommandLine, WindowColorRole.CommandLineText) is { } textoLinha
                ? WindowColorBox.ToAvalonia(textoLinha) : null);
    }
    /// <summary>
    /// Writes only the dialog placement section to the writable settings file.
    /// </summary>
    private void SaveDialogPlacements()
    {
        // Nothing is written when loading the settings failed, which leaves that file as it is.
        // Nothing is written either when there are no placements to save.
        if (_settings.LoadError is not null || _settings.Dialogs == null) return;
        // The filter catches only I/O, access and JSON errors, logs them with the target path and
        // carries on. Any other exception leaves the method.
        try
        {
            JalteTiaSettings.SaveSection(_settings.WritablePath, sectionDialogs, _settings.Dialogs);
        }
        catch (Exception excecao) when (excecao is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            AppLog.Error($"{Strings.Current.LogSaveDialogs}{_settings.WritablePath}", excecao);
        }
    }
    /// <summary>
    /// Copies the current options into the settings object and writes the options section to disk.
    /// </summary>
    private void SaveOptions()
    {
        // The in-memory settings receive the options before the load-error check, so they stay
        // current even when the file is not written.
        _settings.Options = _options;
        if (_settings.LoadError != null) return;
        try
        {
            JalteTiaSettings.SaveSection(_settings.WritablePath, sectionOptions, _options);
            // A successful write re-arms the one-time command-line notice for the next failure.
            _optionsSaveErrorReported = false;
        }
        catch (Exception excecao) when (excecao is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            AppLog.Error($"{Strings.Current.LogSaveOptions}{_settings.WritablePath}", excecao);
            // Every failure is logged, but only the first failure since the last success is shown
            // on the command line. Example: two failed saves in a row log twice and print one
            // line; a successful save in between would make the second failure print again.
            if (!_optionsSaveErrorReported)
            {
                WriteLine($"{Strings.Current.LogSettingsNoSave}{_settings.WritablePath}{Strings.Current.SettingsReason}{excecao.Message}");
                _optionsSaveErrorReported = true;
            }
        }
    }
    /// <summary>
    /// This is the common path for option changes. The delegate mutates _options, ApplyPreferences
    /// pushes the result to the window, and then SaveOptions persists it. Because applying comes
    /// before saving, a change takes effect in the window even when the write fails.
    /// </summary>
    private void UpdateOptions(Action<JalteTiaSettings.OptionsSection> change)
    {
        change(_options);
        ApplyPreferences();
        SaveOptions();
    }
    /// <summary>
    /// Registers integer system variables backed by option accessors. Each call gives a name, a
    /// description, the lowest and highest declared values, and a get/put pair.
    /// </summary>
    private void RegisterOptionVariables(SystemVariables variables)
    {
        {
            variables.Register(SystemVariable.Integer("HIDEIND", "Mostra no título da janela se a layout foi alterada desde a abertura do desenho", 1, 100, GetCursorSize, PutCursorSize));
            variables.Register(SystemVariable.Integer("SNAPPIX", "Mostra os pixels do snap no cursor", 0, fZq, GetPickBox, PutPickBox));
            variables.Register(SystemVariable.Integer("AUTOTRACKCOL", "Define a cor linha de dimensões automáticas e do Alinhamento Polar", 1, 255, GetGripSize, PutGripSize));
            variables.Register(SystemVariable.Integer("SNAPPTDIST", "Mostra os ScreenTips do snap", 0, 1, GetGripsOn, PutGripsOn));
            variables.Register(SystemVariable.Integer("HIDEPRECISION", "Habilita os Ícones que aparece nos cantos da Janela", 1, 255, GetGripColor, PutGripColor));
            variables.Register(SystemVariable.Integer("BLENDMATTE", "Cor da UMBRELLA que aparece nas figuras transversais (raster) ao selecionar", 1, 255, GetGripHover, PutGripHover));
            variables.Register(SystemVariable.Integer("HIDEDIST", "Habilita o Modo de Desenho no Modelo ou no Layout", 1, 255, GetGripHot, PutGripHot));
            variables.Register(SystemVariable.Integer("HIDEDIFFERENTIAL", "Janela de Notificações, Janela de Notificação para Documento", 1, 32767, GetGripObjLimit, PutGripObjLimit));
            variables.Register(SystemVariable.Integer("BLENDUSERDISTANCE", "Cor do perímetro da UMBRELLA que aparece ao selecionar - Adicionar/Subtrair", 0, 1, GetPickFirst, PutPickFirst));
            variables.Register(SystemVariable.Integer("BLENDGLOSSINESS", "Habilita o mini Menu que aparece ao selecionar um dos Itens", 0, 1, GetCommandPreview, PutCommandPreview));
            variables.Register(SystemVariable.Integer("BLENDCONTRAST", "Opção para contraste de cores de UMBRELLA que é gerada pelas entidades", 0, 2, GetPickAdd, PutPickAdd));
            variables.Register(SystemVariable.Integer("MATTECOATING", "Opção Revestimento de Janela", 0, 7, GetPickAuto, PutPickAuto));
            variables.Register(SystemVariable.Integer("BLENDTRANSPARENCY", "Opção Transparência de Janela", 0, 2, GetPickDrag, PutPickDrag));
            // This range and the one two lines below are the only ones here that admit negative
            // values.
            variables.Register(SystemVariable.Integer("MATTEPATTERN", "Cor do papel recebe na Janela (Ícones, Apresentação)", -90, 90, GetLayLockFadeCtl, PutLayLockFadeCtl));
            variables.Register(SystemVariable.Integer("BLENDOPACITY", "Cor do sombreamento do papel recebe na Janela do Layout", 0, 1000000, GetSelectionPreviewLimit, PutSelectionPreviewLimit));
            variables.Register(SystemVariable.Integer("BLENDCOLORBLINDNESS", "Cor dos Limites imprimíveis em Janela do Layout Apresentação", -2, 2, GetSelectionCycling, PutSelectionCycling));
            variables.Register(SystemVariable.Integer("BLENDEMISSION", "Cor de fundo de Janela da Página - Layout da Apresentação", 0, 1, GetListingTextWindow, PutListingTextWindow));
            variables.Register(SystemVariable.Integer("MATTESHAPE", "Mostra a janela de pré-visualização do projeto Antes da impressão", 0, 1, GetUmbrellaHoverGlow, PutUmbrellaHoverGlow));
            variables.Register(SystemVariable.Integer("MATTEUSERIOR", "Controla se a Janela da Layout da Apresentação cria uma nova janela ou altera a Janela", 0, 1, GetUmbrellaAreaPreview, PutUmbrellaAreaPreview));
            variables.Register(SystemVariable.Integer("MATTEITERATIONS", "Recupera do desenho e usa o tempo espera até a imagem ser salva", 0, 1, GetUnfilteredImages, PutUnfilteredImages));
            variables.Register(SystemVariable.Integer("MATTESPREADRADIUS", "Estilo da Janela para recuperar o desenho de auto salvamento", 0, 1, GetUmbrellaGrid, PutUmbrellaGrid));
            variables.Register(SystemVariable.Integer("FILLOFFSET", "Emite ao exportar - Habilitar/Desabilitar a Aviso de Corpo Externo", 0, 1, GetUmbrellaSnapTip, PutUmbrellaSnapTip));
            variables.Register(SystemVariable.Integer("ANGULAROFFSET", "Emite ao exportar - Habilitar/Desabilitar a UMBRELLA como ", 0, 1, GetRolloverTips, PutRolloverTips));
            variables.Register(SystemVariable.Integer("HATCHLOOPCHECK", "Menor Janela de Notificação para ser exibido < (2 a 20000)", 0, 31, GetShortcutMenu, PutShortcutMenu));
            // This range starts at 100 rather than at 0 or 1, so smaller values fall outside its
            // declared bounds.
            variables.Register(SystemVariable.Integer("FILEOFFSET", "Emite ao exportar - Habilitar/Desabilitar a lista de Referência da UMBRELLA", 100, 10000, GetShortcutMenuDuration, PutShortcutMenuDuration));
            variables.Register(SystemVariable.Integer("ORDERINDPOS", "Controla a utilização limitada da UMBRELLA no Visualizador", 1, 20, GetAutoSnapSize, PutAutoSnapSize));
            variables.Register(SystemVariable.Integer("ORDEROFFSETPOS", "Emite ao exportar - Habilitar/Desabilitar a transferência de Plotagem", 0, 1, GetApBox, PutApBox));
            variables.Register(SystemVariable.Integer("ACDVPLATFORM", "Emite ao exportar - Habilitar/Desabilitar o log no Diário", 0, 3, GetTrackPath, PutTrackPath));
            variables.Register(SystemVariable.Integer("NAVBARCOLOR", "Emite ao exportar - Habilitar/Desabilitar as janelas Escala, Formato e Página", 0, 1, GetCreateBackup, PutCreateBackup));
            variables.Register(SystemVariable.Integer("BLENDLIGHTNESS", "Tipo de atualização de Janelas", 0, 20, GetInsUnitsSource, PutInsUnitsSource));
            variables.Register(SystemVariable.Integer("MATTECOMPLEXITY", "Habilita Permitir que as opções de atualização do GeoDigital", 0, 20, GetInsUnitsTarget, PutInsUnitsTarget));
            variables.Register(SystemVariable.Integer("CAMOUFLAGEPCT", "Habilita Permitir que não exiba as opções de Atualizações", 0, 2, GetOsnapCoord, PutOsnapCoord));
            variables.Register(SystemVariable.Integer("RASTERWATERMARKSETTINGS", "Habilita Atualizar automaticamente", 1, 20000, GetViewRes, PutViewRes));
            variables.Register(SystemVariable.Integer("CURVEFAULTGREENTONE", "Intervalo de atualização - Opção Automático", 0, 1, GetNavBar, PutNavBar));
            variables.Register(SystemVariable.Integer("CORRUPTIONSCORE", "Intervalo de atualização - Opção Personalizado", 0, 1, GetLayoutTabs, PutLayoutTabs));
            variables.Register(SystemVariable.Integer("SCALEFIT", "Habilita o mapa usar quadro de entidades do GeoDigital", 0, 1, GetSelectionArea, PutSelectionArea));
            variables.Register(SystemVariable.Integer("ROUTEHORIZON", "Mostra as configurações do usuário dentro do Umbrella", 0, 100, GetSelectionAreaOpacity, PutSelectionAreaOpacity));
            variables.Register(SystemVariable.Integer("DIMFONT", "Habilita o desenho da parede invisível", 1, 255, Get3dFadePercent, Put3dFadePercent));
            variables.Register(SystemVariable.Integer("INFILLSUBTRACT", "Cor do material recebe na Janela ", 1, 255, Get3dEdgeFadePercent, Put3dEdgeFadePercent));
        }
    }
    /// <summary>
    /// Returns the ACI index stored as a palette-context override for the role. A missing override,
    /// or an override that is not an ACI color, returns fallback. Example: an ACI 5 override yields
    /// 5, while an RGB override yields fallback.
    /// </summary>
    private int GetPaletteColor(string role, int fallback)
    {
        {
            var borda = _options.GetWindowColors().GetOverride(WindowColors.ContextPallete, role);
            return borda is { IsAci: true } cor ? cor.Aci : fallback;
        }
    }
    /// <summary>
    /// Static counterpart of GetPaletteColor that works on any options section. It reads the color
    /// set, writes the role in the palette context as an ACI color, then stores the set back on the
    /// options through SetWindowColors.
    /// </summary>
    private static void SetPaletteColor(JalteTiaSettings.OptionsSection options, string role, int aci)
    {
        var borda = options.GetWindowColors();
        borda.Set(WindowColors.ContextPallete, role, WindowColor.FromAci(aci));
        options.SetWindowColors(borda);
    }
    /// <summary>
    /// Builds a new OptionsState snapshot from three sources: the stored options section, the font
    /// and resource settings in _settings, and live window state such as the canvas (GaW), the
    /// drafting settings and the assistant session.
    /// </summary>
    public OptionsState CurrentOptions()
    {
        // Some values are derived rather than copied. GeoCardMaxWidthMm is clamped to 40..300, so
        // 500 becomes 300 and 10 becomes 40. SmoothZoom is true only when the Zoom bit of
        // ViewTransitions is set. AssistantConfirmSeconds passes through ConfirmTimeoutChoice, and
        // GeoLimitLineTypes is built from GeoPerimeter with case-insensitive keys.
        var pn = this;
        // Fields read from opcoes reflect the stored section. AutoSaveFolder, AutoSaveMinutes,
        // Theme, CommandLineDocked, CliPromptLines, UcsIcon and SelectionPreview come from window
        // properties instead. AutoSnap, Aperture and the grid and snap units come from _drafting.
        var opcoes = pn._options;
        // Collections are spread into new lists and dictionaries, so edits to the snapshot's
        // collections do not change the settings' own collections. WindowColors is rebuilt with
        // case-insensitive keys. Null stored values get defaults: empty strings for the credential
        // and model names, true for sheet grid, limit marks and cadastre auto-save, and a
        // one-entry list holding DefaultAssistantFolder for the assistant folders.
        var estado = new OptionsState
        {
            SupportPaths = [.. opcoes.SupportPaths],
            ShxPaths = [.. pn._settings.Fonts.ShxSearchPaths],
            TrueTypePaths = [.. pn._settings.Fonts.TrueTypeSearchPaths],
            PatternFiles = [.. pn._settings.ResolvedHatchPatternFiles()],
            LineTypeFiles = [.. pn._settings.ResolvedLineTypeFiles()],
            TemplateFile = opcoes.TemplateFile,
            AutoSaveFolder = pn.AutoSaveFolder,
            LogFolder = AppLog.Directory,
            EcwSdkFolder = opcoes.EcwSdkFolder,
            Theme = pn.ThemeSetting,
            CommandLineDocked = pn.IsCommandLineDocked,
            LineTypeTextLimit = pn._lineTypeTextLimit,
            CursorSize = opcoes.CursorSize,
            UcsIcon = pn.GaW.UcsIcon,
            UiScale = opcoes.UiScale,
            Animations = opcoes.Animations,
            ModelBackground = opcoes.ModelBackground,
            LayoutBackground = opcoes.LayoutBackground,
            CrosshairColor = opcoes.CrosshairColor,
            AutoSnapColor = opcoes.AutoSnapColor,
            ColoredAxes = opcoes.ColoredAxes,
            SystemCursor = opcoes.SystemCursor,
            CommandLineFont = opcoes.CommandLineFont,
            CommandLineFontSize = opcoes.CommandLineFontSize,
            CliPromptLines = pn.CliPromptLines,
            ViewRes = opcoes.ViewRes,
            SmoothZoom = (pn.GaW.ViewTransitions & ViewTransitionKind.Zoom) != 0,
            ScrollBars = opcoes.ScrollBars,
            NavBar = opcoes.NavBar,
            SystemTitleBar = opcoes.SystemTitleBar,
            ShowTooltips = opcoes.ShowTooltips,
            TooltipDelay = opcoes.TooltipDelay,
            ExtendedTooltips = opcoes.ExtendedTooltips,
            ExtendedTooltipDelay = opcoes.ExtendedTooltipDelay,
            LayoutTabs = opcoes.LayoutTabs,
            LayoutPrintableArea = opcoes.LayoutPrintableArea,
            LayoutPaperBackground = opcoes.LayoutPaperBackground,
            LayoutPaperShadow = opcoes.LayoutPaperShadow,
            LayoutPageSetupOnNew = opcoes.LayoutPageSetupOnNew,
            PreviewBeforeExport = opcoes.PreviewBeforeExport,
            OpenPdfWhenDone = opcoes.OpenPdfWhenDone,
            LayoutCreateViewport = opcoes.LayoutCreateViewport,
            SaveFormat = opcoes.SaveFormat,
            AutoSaveMinutes = pn.AutoSaveMinutes,
            CreateBackup = opcoes.CreateBackup,
            RecentFiles = opcoes.RecentFiles,
            WarnNotPreserved = opcoes.WarnNotPreserved,
            DalrodorOutputs = opcoes.DalrodorOutputs,
            DalrodorReferences = opcoes.DalrodorReferences,
            DalrodorSignature = opcoes.DalrodorSignature,
            SuggestDalrodor = opcoes.SuggestDalrodor,
            WriteLog = opcoes.WriteLog,
            ErrorDialogs = opcoes.ErrorDialogs,
            UpdateMode = opcoes.UpdateMode,
            GeoMapBrightness = opcoes.GeoMapBrightness,
            GeoMapContrast = opcoes.GeoMapContrast,
            GeoMapFade = opcoes.GeoMapFade,
            GeoMapOpacity = opcoes.GeoMapOpacity,
            GeoMapMonochrome = opcoes.GeoMapMonochrome,
            GeoConfrontanteColors = opcoes.GeoConfrontanteColors,
            GeoLimitLineTypes = GeoPerimeter.LimitGroups.ToDictionary(grupo => grupo, grupo => GeoPerimeter.LineTypeOfLimit(grupo), StringComparer.OrdinalIgnoreCase),
            GeoDescritivoTemplates = DescritivoTemplates.FromJson(opcoes.GeoDescritivoTemplates),
            GeoCredential = opcoes.GeoCredential ?? string.Empty,
            GeoVertexSeparator = opcoes.GeoVertexSeparator,
            GeoVertexDigits = opcoes.GeoVertexDigits,
            GeoSigefOriginalColors = opcoes.GeoSigefOriginalColors,
            GeoSituation = opcoes.GeoSituation,
            GeoCardStyle = opcoes.GeoCardStyle ?? "",
            GeoCardStyles = GeoCardStyles.FromSettings(opcoes.GeoCardStyles),
            GeoTableModel = opcoes.GeoTableModel ?? "",
            GeoTableModels = GeoTableModels.FromSettings(opcoes.GeoTableModels),
            GeoSheetScales = GeoScales(opcoes),
            GeoSheetFormat = GeoSheet.NormalizeDefaultFormat(opcoes.GeoSheetFormat),
            GeoSheetGrid = opcoes.GeoSheetGrid ?? true,
            GeoLimitMarks = opcoes.GeoLimitMarks ?? true,
            CadastroAutoSave = opcoes.CadastroAutoSave ?? true,
            CadastroTolerance = GeoTolerance(opcoes),
            GeoLimitMarkMm = GeoLimitMark(opcoes),
            GeoSheetMinGap = GeoGap(opcoes),
            GeoStampModel = opcoes.GeoStampModel ?? "",
            GeoStampModels = GeoStampModels.FromSettings(opcoes.GeoStampModels),
            GeoLeaderDistanceMm = Math.Clamp(opcoes.GeoLeaderDistanceMm, 0d, UiGapLogMs),
            GeoCardMaxWidthMm = Math.Clamp(opcoes.GeoCardMaxWidthMm, 40d, 300d),
            GeoTextStyles = GeoTextStyles.Complete(GeoTextStyles.FromSettings(opcoes.GeoTextStyles)),
            AnnotationHeights = AnnotationHeights.From(opcoes.AnnotationHeights),
            AssistantEnabled = opcoes.AssistantEnabled,
            AssistantMode = opcoes.AssistantMode,
            AssistantModel = opcoes.AssistantModel,
            AssistantTerminal = opcoes.AssistantTerminal,
            AssistantAutoZoom = opcoes.AssistantAutoZoom,
            AssistantLive = opcoes.AssistantLive,
            AssistantVoiceModel = opcoes.AssistantVoiceModel,
            AssistantVoiceAutoSend = opcoes.AssistantVoiceAutoSend,
            AssistantVoiceAutoStop = opcoes.AssistantVoiceAutoStop,
            AssistantVoicePushToTalk = opcoes.AssistantVoicePushToTalk,
            AssistantVoiceShortcut = opcoes.AssistantVoiceShortcut,
            AssistantMaxEntities = opcoes.AssistantMaxEntities,
            AssistantTimeoutSeconds = opcoes.AssistantTimeoutSeconds,
            AssistantConfirmSeconds = ConfirmTimeoutChoice(opcoes.AssistantConfirmSeconds),
            AssistantAllowances = pn.AssistantEngine.Session.Allowances,
            AssistantFolders = [.. (opcoes.AssistantFolders ?? new List<string> { DefaultAssistantFolder })],
            AssistantDrawingFolder = opcoes.AssistantDrawingFolder,
            HiddenMessages = opcoes.HiddenMessages is { } ocultas
                ? new Dictionary<string, JalteTiaSettings.HiddenMessage>(ocultas)
                : new Dictionary<string, JalteTiaSettings.HiddenMessage>(),
            ShortcutMenu = opcoes.ShortcutMenu,
            ShortcutMenuDuration = opcoes.ShortcutMenuDuration,
            InsUnitsSource = opcoes.InsUnitsSource,
            InsUnitsTarget = opcoes.InsUnitsTarget,
            OsnapCoord = opcoes.OsnapCoord,
            CombineZoomPan = opcoes.CombineZoomPan,
            AutoSnap = pn._drafting.AutoSnap,
            AutoSnapSize = opcoes.AutoSnapSize,
            ApBox = opcoes.ApBox,
            Aperture = pn._drafting.Aperture,
            TrackPath = opcoes.TrackPath,
            DarkDraftingTips = opcoes.DarkDraftingTips,
            ClassicDraftingTips = opcoes.ClassicDraftingTips,
            GridUnit = pn._drafting.GridUnit,
            SnapUnit = pn._drafting.SnapUnit,
            GridMajor = pn._drafting.GridMajor,
            PickBox = opcoes.PickBox,
            SelectionPreview = pn.GaW.SelectionPreview,
            PickFirst = opcoes.PickFirst,
            CommandPreview = opcoes.CommandPreview,
            PickAdd = opcoes.PickAdd,
            PickAuto = opcoes.PickAuto,
            PickDrag = opcoes.PickDrag,
            Grips = opcoes.Grips,
            GripSize = opcoes.GripSize,
            GripColor = opcoes.GripColor,
            GripHover = opcoes.GripHover,
            GripHot = opcoes.GripHot,
            GripObjLimit = opcoes.GripObjLimit,
            SelectionPreviewLimit = opcoes.SelectionPreviewLimit,
            SelectionCycling = opcoes.SelectionCycling,
            RolloverTips = opcoes.RolloverTips,
            LayLockFadeCtl = opcoes.LayLockFadeCtl,
            SelectionArea = opcoes.SelectionArea,
            SelectionAreaOpacity = opcoes.SelectionAreaOpacity,
            SelectionPreviewColor = opcoes.SelectionPreviewColor,
            UmbrellaHoverGlow = opcoes.UmbrellaHoverGlow,
            UmbrellaAreaPreview = opcoes.UmbrellaAreaPreview,
            UnfilteredImages = opcoes.UnfilteredImages,
            UmbrellaGrid = opcoes.UmbrellaGrid,
            UmbrellaSnapTip = opcoes.UmbrellaSnapTip,
            WindowColors = new Dictionary<string, string>(opcoes.WindowColors ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
        };
        // Every call returns a freshly built snapshot; nothing here writes back to _options or
        // _settings.
        return estado;
    }
}
