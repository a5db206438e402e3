/*
 * Builds the controls for the engineering, assistant, database and interface options pages as
 * columns of labelled rows and hints. Some buttons are enabled only when a matching GSM member is
 * non-null. TechniquesAsJson reads the situation-map controls back into GeoBlockOptions JSON.
 * CardStyles, TableModels and StampModels set a combo box's text through a name lookup with
 * fallbacks. The database page leaves its status line as a placeholder until the window is
 * attached to the visual tree. Handlers are subscribed with +=, so each time a builder runs it
 * adds one more handler to every event it wires.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Text;
using JalteTia.Geo.Points;

namespace JalteTia.App.Dialogs;

// Page builders for the engineering, assistant, database and interface pages (the maps key page is in OptionsWindow.Tabs.cs).
public sealed partial class OptionsWindow
{
    # region Engineering

    /// <summary>
    /// Lays out the engineering page top to bottom in list order. Each print or insert button is
    /// enabled only when its GSM source is non-null, so its handler cannot fire without that
    /// source.
    /// </summary>
    StackPanel Techniques()
    {
        Geo.TextChanged += OnPropertyCodeChanged;
        HydraulicRoundBox.IsEnabled = GSM.CardStyles is not null;
        HydraulicRoundBox.Click += PrintEngineeringCardAsync;
        TableStyleBox.IsEnabled = GSM.TableModels is not null;
        TableStyleBox.Click += InsertGeoTableAsync;
        StampStyleBox.IsEnabled = GSM.StampModels is not null;
        StampStyleBox.Click += PrintGeoStampAsync;
        // Unlike the other engineering buttons, the brand button is created here rather than held
        // in a field, so only this page holds a reference to it.
        var brandBox = new Button { Name = Texts.CompanyBrandConfirm, Content = Texts.Ok, IsEnabled = GSM.CompanyBrand is not null };
        brandBox.Click += CompanyBrandAsync;
        List<Control> column =
        [
            Row(Texts.CadTechniques),
            brandBox,
            Hint(Texts.CompanyBrandHint),
            Row(Texts.CadPropertyCode),
            Row(Texts.CadPropertyOverride, [Geo]),
            HydraulicDataSource,
            PropertyCodeStatus,
            Row(Texts.CadInvertSewage, [HydraulicSewageInvertBox]),
            Hint(Texts.CadSewageInvertHint),
            Row(Texts.CadDesignations),
            HydraulicDesignationBox,
            Hint(Texts.CadDesignationsHint),
            Row(Texts.PrintModel, [CardStylesBox, HydraulicRoundBox]),
            Row(Texts.EngineeringTable, [ComputationTableEngineeringData]),
            Hint(Texts.ElementTableHint),
            Row(Texts.EngineeringData, [ConsoleColumnReducedPresentation]),
            Hint(Texts.EngineeringColumnsFlow),
            Hint(Texts.TableModelHint),
            Row(Texts.TableModel, [TableModelsBox, TableStyleBox]),
            Hint(Texts.TableModelPlacementHint),
            Row(Texts.FlowProfileLegendModel, [HydraulicCardStyleLegendBox]),
            Hint(Texts.FlowProfileLegendPlacementHint),
            ComputationCardGeoData,
            Hint(Texts.GeoDataCards),
            ComputationCardSewageFlowData,
            Row(Texts.BrazilianNorms, [ComputationCardBrazilBuildingCodes]),
            Hint(Texts.BrazilianNormsDesc),
            Row(Texts.BrazilianCurves, [ComputationCardBrazilCurve]),
            Hint(Texts.BrazilianCurvesDesc),
            Row(Texts.Transposition, [ComputationCardTransposition]),
            Hint(Texts.TranspositionDesc),
            Row(Texts.LandRStamp, [StampModelsBox, StampStyleBox]),
            Hint(Texts.LandRStampHint),
            Row(Texts.Situation),
            Hint(Texts.SituationHint),
            SituationPreview,
            Row(Texts.SituationMap),
            Row(Texts.Source, [SituationRegions]),
            Row(Texts.Zoom, [SaveZoom]),
            Row(Texts.Line, [GeoColor, SaveWeight, new TextBlock { Text = Texts.LineUnit, VerticalAlignment = VerticalAlignment.Center }]),
            Row(string.Empty, [Marker]),
            Row(string.Empty, [Labels]),
            Row(string.Empty, [Town]),
            Row(Texts.SituationFillLabel, [SituationFill, SituationFillColor, SituationTransparency, new TextBlock { Text = Texts.FillUnit, VerticalAlignment = VerticalAlignment.Center }]),
            Row(Texts.PropertyFillLabel, [ClientFill, ClientFillColor, ClientTransparency, new TextBlock { Text = Texts.FillUnit, VerticalAlignment = VerticalAlignment.Center }]),
            Hint(Texts.SituationMapHint),
            Row(Texts.EngineeringDataFields)
        ];
        // Appends one row per EngineeringDataBox entry, in the dictionary's enumeration order. The
        // key equal to Texts.EmptyLabel is shown as Texts.Label, and every other key gets
        // Texts.Settings appended, so a key "Area" becomes "Area" + Texts.Settings.
        foreach (KeyValuePair<string, ComboBox> data in EngineeringDataBox)
        {
            (string key, ComboBox box) = data;
            column.Add(Row(key == Texts.EmptyLabel ? Texts.Label : key + Texts.Settings, [box]));
        }
        // These rows come after the data-field rows, so they stay at the bottom however many
        // entries EngineeringDataBox holds.
        column.Add(Hint(Texts.PrintFence));
        column.Add(Row(Texts.SeamCorrection));
        column.Add(SeamCorrectionBox);
        column.Add(Hint(Texts.SeamCorrectionHint));
        column.Add(Row(Texts.CompanyTemplate));
        column.Add(Row(Texts.LandRStampPreset, [GeoStampPresetBox]));
        column.Add(Hint(Texts.CompanyTemplateHint));
        return Column(column.ToArray());
    }

    string TechniquesAsJson()
    {
        // Selections 0 to 3 count as company regions and pick the matching RoadKinds entry, so
        // RoadKinds must hold at least four items. No selection (-1) or any index from 4 up falls
        // back to GoogleMaps with the Road map type. For example, index 2 gives UmbrellaServices
        // with RoadKinds[2], and index 5 gives GoogleMaps.
        int regionIndex = SituationRegions.SelectedIndex;
        bool companyRegion = regionIndex >= 0 && regionIndex < 4;
        // Empty numeric boxes fall back to defaults: zoom 1, weight 0.7, situation transparency 70
        // and property transparency 90. An unset checkbox counts as false. Weight is stored as
        // hundredths, so 0.7 becomes 70 and 0.75 becomes 75. Math.Round on a decimal rounds halves
        // to even, so 0.125 gives 12.
        var techniques = new GeoBlockOptions
        {
            SituationSource = companyRegion ? Texts.UmbrellaServices : Texts.GoogleMaps,
            SituationMapType = companyRegion ? RoadKinds[SituationRegions.SelectedIndex] : Texts.Road,
            SituationZoom = (double)(SaveZoom.Value ?? 1m),
            SituationColor = GeoColor.Index,
            SituationWeight = (int)Math.Round((SaveWeight.Value ?? .7m) * 100m),
            SituationMarker = Marker.IsChecked ?? false,
            SituationLabels = Labels.IsChecked ?? false,
            SituationTown = Town.IsChecked ?? false,
            SituationFill = SituationFill.IsChecked ?? false,
            SituationFillColor = SituationFillColor.Index,
            SituationFillTransparency = (int)(SituationTransparency.Value ?? 70),
            PropertyFill = ClientFill.IsChecked ?? false,
            PropertyFillColor = ClientFillColor.Index,
            PropertyFillTransparency = (int)(ClientTransparency.Value ?? 90)
        };
        // The options object is converted to a JSON node and then to its string form.
        return techniques.ToJson().ToJsonString();
    }

    void CardStyles()
    {
        // Three-step lookup: the user's default style among EngineeringCardStyles, then the
        // factory style named by GSM.FactoryCardStyle, then the first factory style. The last step
        // throws if GeoCardStyles.Factory is empty.
        CardStylesBox.Text = (EngineeringCardStyles.FirstOrDefault(x => x.Name == GSM.DefaultCardStyle) ??
                              GeoCardStyles.Factory.FirstOrDefault(x => x.Name == GSM.FactoryCardStyle) ??
                              GeoCardStyles.Factory[0]).Name;
    }

    void TableModels()
    {
        // Same three-step lookup as CardStyles, applied to table models and
        // GeoTableModels.Factory.
        TableModelsBox.Text = (EngineeringTableModels.FirstOrDefault(x => x.Name == GSM.DefaultTableModel) ??
                               GeoTableModels.Factory.FirstOrDefault(x => x.Name == GSM.FactoryTableModel) ??
                               GeoTableModels.Factory[0]).Name;
    }

    void StampModels()
    {
        // Same three-step lookup, applied to stamp models and GeoStampModels.Factory.
        StampModelsBox.Text = (EngineeringStampModels.FirstOrDefault(x => x.Name == GSM.DefaultStampModel) ??
                               GeoStampModels.Factory.FirstOrDefault(x => x.Name == GSM.FactoryStampModel) ??
                               GeoStampModels.Factory[0]).Name;
    }

    /// <summary>
    /// Returns the status text for a property code. A blank or whitespace-only code gets the inline
    /// prompt. A code that passes the credential check gets a sample identifier built from it.
    /// Anything else gets the frame text.
    /// </summary>
    internal static string ValidatePropertyCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return Texts.CadPropertyCodeInline;
        // The code is trimmed before both the check and the composition, so surrounding spaces do
        // not turn a valid code into an invalid one.
        if (SigefCatalog.IsCredential(code.Trim()))
        {
            // The sample is composed from the trimmed, upper-cased code with a landmark vertex
            // type and fixed arguments. It is wrapped in the example prefix and suffix so the user
            // sees a full identifier built from their code.
            string probe = SigefCatalog.ComposeId(code.Trim().ToUpperInvariant(), SigefVertexType.Landmark, 1, 4, Texts.Nl);
            return Texts.CadPropertyCodeExample + probe + Texts.CadPropertyCodeSuffix;
        }
        return Texts.CadPropertyCodeFrame;
    }
    # endregion

    # region Assistant
    /// <summary>
    /// Builds the assistant page. The three command buttons stay local to this method and are
    /// placed in one horizontal row near the end of the column.
    /// </summary>
    Control Assistance()
    {
        var explain = new Button { Name = Texts.ExplainSelection, Content = Texts.ExplainSelectionCommand };
        var improve = new Button { Name = Texts.SuggestImprovement, Content = Texts.SuggestImprovementCommand };
        var chat = new Button { Name = Texts.AssistantChat, Content = Texts.AssistantChatCommand };
        // Only the improve and chat buttons get tooltips; the explain button has none.
        ToolTip.SetTip(improve, Texts.CadSuggestImprovementTip);
        ToolTip.SetTip(chat, Texts.CadChatTip);
        explain.Click += ExplainAsync;
        improve.Click += SuggestImprovementAsync;
        chat.Click += OpenChatAsync;
        bool attached = GSM.AssistantStatus is not null;
        // The chained assignment gives all three buttons the same enabled state, which is true
        // only when GSM.AssistantStatus is non-null.
        explain.IsEnabled = improve.IsEnabled = chat.IsEnabled = attached;
        return Column(
        [
            Row(Texts.AssistantProvider),
            AssistantSourceBox,
            Hint(Texts.AssistantProviderHint),
            Row(Texts.AssistantModel, [AssistantModelBox]),
            Hint(Texts.AssistantModelHint),
            AssistantEndpointPanel,
            Hint(Texts.AssistantEndpointHint),
            Row(Texts.AssistantKey, [AssistantKeyBox]),
            Hint(Texts.AssistantKeyHint),
            Row(Texts.AssistantContext),
            Row(Texts.AssistantContextSource, [AssistantContextBox]),
            Row(Texts.AssistantHistory, [AssistantHistoryBox]),
            Row(Texts.AssistantLimits),
            Hint(Texts.AssistantLimitsHint),
            Row(Texts.AssistantLimit, [AssistantLimitBox]),
            Hint(Texts.AssistantLimitHint),
            Hint(Texts.AssistantUsageHint),
            AssistantLimitPanel,
            AssistantLimitStatus,
            AssistantLimitDetail,
            Row(Texts.AssistantDiagnostics),
            Hint(Texts.AssistantDiagnosticsHint),
            TracesPanel,
            TracesStatus,
            Row(Texts.Traces),
            Row(Texts.AssistantTraces, [TracesEnabled]),
            Hint(Texts.AssistantTracesHint),
            Row(Texts.AssistantTracesStore, [TracesStoreDirectory]),
            Row(Texts.EdgeAiAssistant),
            Row(Texts.EdgeAiModel, [EdgeAiModelBox]),
            EdgeAiPanel,
            EdgeAiStatus,
            EdgeAiDetail,
            Row(Texts.EdgeAiDevice, [EdgeAiDeviceBox]),
            Hint(Texts.EdgeAiAssistantHint),
            Row(Texts.CadAssistantModes),
            AssistantModesPanel,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { explain, improve, chat } },
            Row(Texts.AssistantCommands),
            Hint(Texts.AssistantHint)
        ]);
    }

    Control Database()
    {
        // The status shows the no-database text until AttachDbStatus runs. That handler is
        // subscribed to AttachedToVisualTree, so it fires only once the window enters the visual
        // tree.
        DataSourceStatus.Text = Texts.DbNone;
        AttachedToVisualTree += AttachDbStatus;
        return Column(
        [
            Row(Texts.CadDatabaseOperations),
            Hint(Texts.CadDatabaseHint),
            DataSourceStatus,
            new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    Action(Texts.DbAttach, Texts.DbAttachCommand, Texts.DbAttachTip, Texts.DbAttachOperation),
                    Action(Texts.DbUpdate, Texts.DbUpdateCommand, Texts.DbUpdateTip, Texts.DbUpdateOperation),
                    Action(Texts.DbCrossRefs, Texts.DbCrossRefsCommand, Texts.DbCrossRefsTip, Texts.DbCrossRefsOperation),
                    Action(Texts.DbIntegrity, Texts.DbIntegrityCommand, Texts.DbIntegrityTip, Texts.DbIntegrityOperation),
                    Action(Texts.DbOpenFolder, Texts.DbOpenFolderCommand, Texts.DbOpenFolderTip, Texts.DbOpenFolderOperation)
                }
            },
            Row(Texts.CadWorkspaceBundle),
            WorkspaceBundlePanel,
            Hint(Texts.CadWorkspaceBundleHint),
            Row(Texts.DatabaseStorage, [DatabaseStoreBox]),
            Hint(Texts.DataSourceHint)
        ]);
    }

    /// <summary>Current database status line, or empty.</summary>
    public string DatabaseStatus => DataSourceStatus.Text ?? string.Empty;

    /// <summary>
    /// Calls the GSM delegate when it is set. An unset delegate reads as false, the same result as
    /// a delegate that returns false.
    /// </summary>
    bool UmbrellaKey => GSM.UmbrellaMapsKeyAvailable?.Invoke() ?? false;

    #endregion

    #region Personalization
    /// <summary>
    /// Builds the interface page as two control arrays placed side by side by Columns. The groups
    /// are listed in display order within each side.
    /// </summary>
    Control UserInterface()
    {
        TextBlock favorites = new() { Text = Texts.RibbonFavoritesHint, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(WorkingDirectoryBox, Texts.WorkingDirectoryHint);
        // These three boxes get the same minimum width of 390.
        AssistantResponsePanelBox.MinWidth = 390;
        XrefLoadModeBox.MinWidth = 390;
        WorkingDirectoryBox.MinWidth = 390;
        // These two page buttons are kept in locals so tooltips can be attached before they are
        // placed in the right column. The page buttons created inline in the arrays get no
        // tooltip.
        Button text = PageButton(Texts.TextPreferences);
        Button optional = PageButton(Texts.OptionalBoxes);
        ToolTip.SetTip(text, Texts.TextPreferencesHint);
        ToolTip.SetTip(optional, Texts.OptionalBoxesHint);
        Control[] left =
        [
            Group(Texts.Presentation, [Toggle(Texts.PresentationToggle, true), Toggle(Texts.PresentationToggle2, true)]),
            Group(Texts.Interface,
            [
                Row(Texts.ToolbarStyle, [InterfaceStyle]),
                Row(Texts.Language, [Language]),
                Row(Texts.RibbonFavorites, [favorites]),
                RibbonFavoritesHost,
                Indent(Row(Texts.ForgetConversation, [ForgetConversationBox]))
            ]),
            Group(Texts.References,
            [
                Caption(Texts.XrefLoadType),
                Indent(Caption(Texts.XrefLoadTypeHint)),
                Indent(XrefLoadModeBox),
                Indent(Caption(Texts.AssistantResponsePanel)),
                Indent(AssistantResponsePanelBox)
            ]),
            Group(Texts.Drawing, [Toggle(Texts.DrawingToggle, true)]),
            Group(Texts.Text, [Toggle(Texts.TextToggle, true), Indent(PageButton(Texts.TextStyles))])
        ];
        // One row per AnnotationHeights field, built by AnnotationHeightRow. The closing hint
        // formats 1.5 with Texts.DecimalFormat in the current culture, so its decimal separator
        // follows the user's settings.
        List<Control> heights = [.. AnnotationHeights.Fields.Select(AnnotationHeightRow)];
        heights.Add(Hint(Texts.AnnotationHeightsHint + 1.5.ToString(Texts.DecimalFormat, CultureInfo.CurrentCulture) + Texts.AnnotationHeightsHintEnd));
        Control[] right =
        [
            Group(Texts.WorkingDirectory, [WorkingDirectoryBox]),
            Group(Texts.Files, [Toggle(Texts.FilesToggle, true)]),
            Group(Texts.DatabaseStoreName, [DatabaseStoreNameBox, Toggle(Texts.DatabaseStoreToggle, true)]),
            PageButton(Texts.ResetPreferences),
            text,
            optional,
            Group(Texts.AnnotationHeights, heights.ToArray())
        ];
        // The left array becomes the first column and the right array the second.
        return Columns(left, right);
    }

    /// <summary>
    /// Every button made here shares the single Alterations handler. The supplied name is the only
    /// property that differs from one button to the next.
    /// </summary>
    Button ApplyButton(string name)
    {
        Button step = new() { Name = name, Content = Texts.Apply };
        step.Click += Alterations;
        return step;
    }
    #endregion
}
