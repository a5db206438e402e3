/*
 * Builds four of the options window's pages: general, files, a third page made up mostly of fixed
 * settings, and diagnostics. Each builder does three things: it attaches click or check handlers
 * and tooltips to the window's existing control fields, creates local rows and buttons, and fills
 * a left and a right array that it hands to Paired. A button that calls into the host is enabled
 * only when the matching _host member is non-null. Text supplied by the host falls back to a
 * cpk.iqh string when it is missing. Many entries are inert: disabled sliders, single-item combos
 * and DisabledValue rows whose values nothing here reads.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

public sealed partial class OptionsWindow : UmbrellaWindow
{
    /// <summary>
    /// Handlers are attached with += to fields that outlive this call, such as _showGeoTextTab.
    /// Calling the builder a second time would therefore subscribe ShowGeoTextTab_CheckedChanged
    /// again, so each page is meant to be built once per window.
    /// </summary>
    private Control BuildGeneralPage()
    {
        // The button is local and is reachable only through languageButtons, so its Click
        // subscription is the only link between it and OnApplyClick.
        Button applyLanguage = new Button
        {
            Name = cpk.iqh.CcI(),
            Content = cpk.iqh.Cci()
        };
        applyLanguage.Click += OnApplyClick;
        _showGeoTextTab.IsCheckedChanged += ShowGeoTextTab_CheckedChanged;
        ToolTip.SetTip(_fpsCap, cpk.iqh.CcJ());
        ToolTip.SetTip(_rippleOnMove, cpk.iqh.Ccj());
        ToolTip.SetTip(_showCommandLine, cpk.iqh.CcK());
        ToolTip.SetTip(_confirmAudit, cpk.iqh.Cck());
        ToolTip.SetTip(_geoTextAutoHeading, cpk.iqh.CcL());
        // Utility returns a Button here, so openPage can get a tooltip and join the language row.
        // No Click handler is attached to it in this method.
        Button openPage = Utility(cpk.iqh.Ccl());
        ToolTip.SetTip(openPage, cpk.iqh.CcM());
        // RowFieldWidth sizes this slider. The two disabled size sliders further down use the
        // wider RowWideFieldWidth instead.
        _qualitySlider.Width = RowFieldWidth;
        _qualityValue.VerticalAlignment = VerticalAlignment.Center;
        // The chained assignment zeroes both minimums first. Avalonia lets MinWidth override a
        // smaller Width, so clearing it lets the fixed widths of 122 and 72 below take effect.
        _sampling.MinWidth = _renderScale.MinWidth = 0;
        _sampling.Width = 122;
        _renderScale.Width = 72;
        ToolTip.SetTip(_dprOverrideValue, cpk.iqh.Ccm());

        // The left margin of 50 pushes the language buttons inward, so they sit indented under the
        // general group's entries rather than flush with them.
        StackPanel languageButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Margin = new Thickness(50, 4, 0, 0)
        };
        languageButtons.Children.Add(applyLanguage);
        languageButtons.Children.Add(openPage);

        // The nesting depth is set by how many Nested calls wrap an entry. _geoTextDecimals is
        // wrapped twice, so it sits one level deeper than the three geo-text entries above it.
        Control[] left = new Control[]
        {
            Group(cpk.iqh.CcN(), new Control[]
            {
                Detail(cpk.iqh.Ccn(), new Control[] { _theme }),
                ThemeSwatches(),
                _geoTextAutoHeading,
                Option(cpk.iqh.CcO(), false),
                Option(cpk.iqh.Cco(), true),
                _rippleOnMove,
                Nested(Aligned(_geoTextPanelWidth, cpk.iqh.CcP(), true)),
                Nested(Option(cpk.iqh.Ccp(), false)),
                Nested(_geoTextAutoExtract),
                Nested(Nested(Aligned(_geoTextDecimals, cpk.iqh.CcQ(), true))),
                _showCrosshair,
                Option(cpk.iqh.Ccq(), true),
                languageButtons
            }),
            Group(cpk.iqh.CcR(), new Control[] { _showLinesCurvesTab, _showDescriptivePointsTab, _showGeoTextTab, Nested(_showTextTab), _showCalculationsTab, _showToolsTab }),
            Group(cpk.iqh.Ccr(), new Control[]
            {
                Detail(cpk.iqh.CcS(), new Control[] { _density }),
                Detail(cpk.iqh.Ccs(), new Control[] { _scaling }),
                Detail(cpk.iqh.CcT(), new Control[] { _paperColors }),
                Detail(cpk.iqh.Cct(), new Control[] { _drawingColors }),
                Detail(cpk.iqh.CcU(), new Control[] { _sampling, _renderScale }),
                _dprOverride,
                Detail(cpk.iqh.Ccu(), new Control[] { _dprOverrideValue }),
                _autoRipple,
                _showPerformanceTab,
                _confirmScrolling,
                _showAboutTab,
                Nested(_showPromptsTab)
            })
        };

        // The quality row puts the numeric label first, then the slider, then preview1, all with
        // 16 units of spacing.
        StackPanel sliderRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16
        };
        sliderRow.Children.Add(_qualityValue);
        sliderRow.Children.Add(_qualitySlider);
        sliderRow.Children.Add(preview1);

        // The cursor-size row is fully built but disabled. The slider runs from 0 to 90 and starts
        // at 50, and it is not stored in a field, so nothing can read its value later.
        StackPanel cursorSizeRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16
        };
        cursorSizeRow.Children.Add(DisabledValue(cpk.iqh.apc()));
        cursorSizeRow.Children.Add(new Slider
        {
            Minimum = 0,
            Maximum = 90,
            Value = 50,
            Width = RowWideFieldWidth,
            IsEnabled = false
        });

        // This row is the same as the cursor row, except its slider starts at 70. The slider is
        // likewise disabled and unreferenced.
        StackPanel markerSizeRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16
        };
        markerSizeRow.Children.Add(DisabledValue(cpk.iqh.CDe()));
        markerSizeRow.Children.Add(new Slider
        {
            Minimum = 0,
            Maximum = 90,
            Value = 70,
            Width = RowWideFieldWidth,
            IsEnabled = false
        });

        // The right column mixes live controls such as _fpsCap and _resumeAfterIdle with
        // DisabledValue rows. Only the Aligned calls that pass true wrap the live fields.
        Control[] right = new Control[]
        {
            Group(cpk.iqh.CcV(), new Control[]
            {
                Aligned(_fpsCap, cpk.iqh.Ccv(), true),
                Aligned(DisabledValue(cpk.iqh.CcW()), cpk.iqh.Ccw(), false),
                Aligned(DisabledValue(cpk.iqh.CcX()), cpk.iqh.Ccx(), false),
                Aligned(DisabledValue(cpk.iqh.Bxa()), cpk.iqh.CcY(), false),
                Aligned(_resumeAfterIdle, cpk.iqh.Ccy(), true)
            }),
            Group(cpk.iqh.CcZ(), new Control[]
            {
                Option(cpk.iqh.Ccz(), false),
                Option(cpk.iqh.CDA(), true),
                Option(cpk.iqh.CDa(), true),
                Option(cpk.iqh.CDB(), false),
                Option(cpk.iqh.CDb(), false),
                _showCommandLine
            }),
            Group(cpk.iqh.CDC(), new Control[]
            {
                sliderRow,
                Detail(cpk.iqh.CDc(), new Control[] { _plotWhite }),
                _tintXyz,
                _confirmAudit
            }),
            Group(cpk.iqh.CDD(), new Control[]
            {
                Caption(cpk.iqh.CDd()),
                cursorSizeRow,
                Caption(cpk.iqh.CDE()),
                markerSizeRow
            })
        };

        // Paired(left, right) lays the two arrays out as the page's two columns.
        return Paired(left, right);
    }

    /// <summary>
    /// Builds the files page. Its association buttons and note depend on _host.FileAssociation,
    /// which is optional, so the page still builds when the host offers no association support.
    /// </summary>
    private Control BuildFilesPage()
    {
        Button associate = new Button
        {
            Name = cpk.iqh.CDF(),
            Content = cpk.iqh.CDf()
        };
        Button removeAssociation = new Button
        {
            Name = cpk.iqh.CDG(),
            Content = cpk.iqh.CDg()
        };
        // Both association buttons depend on the same optional delegate, so they are enabled or
        // disabled together and can never be clickable when _host.FileAssociation is null.
        associate.IsEnabled = removeAssociation.IsEnabled = _host.FileAssociation != null;
        // associate is wired to AssocDefaultButton_Click and removeAssociation to
        // AssocWorkbenchButton_Click, in that pairing.
        associate.Click += AssocDefaultButton_Click;
        removeAssociation.Click += AssocWorkbenchButton_Click;
        // The null-conditional Invoke skips the call when FileAssociation is null. The ?? then
        // turns that case, or a null result from the delegate, into an empty note rather than a
        // null Text.
        _themeNote.Text = _host.FileAssociation?.Invoke(cpk.iqh.Fl()) ?? string.Empty;
        ToolTip.SetTip(_productMode, cpk.iqh.CDH());
        // Stretching lets _productMode fill the group's width instead of sizing to its content.
        _productMode.HorizontalAlignment = HorizontalAlignment.Stretch;

        StackPanel associationButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        associationButtons.Children.Add(associate);
        associationButtons.Children.Add(removeAssociation);

        // _themeNote is placed directly after associationButtons, so the text computed above shows
        // beneath the two buttons.
        Control[] left = new Control[]
        {
            Group(cpk.iqh.CDh(), new Control[]
            {
                Caption(cpk.iqh.CDI()),
                _productMode,
                Option(cpk.iqh.CDi(), true),
                Option(cpk.iqh.CDJ(), true),
                Utility(cpk.iqh.CDj()),
                Aligned(DisabledValue(cpk.iqh.apc()), cpk.iqh.CDK(), false)
            }),
            Group(cpk.iqh.CDk(), new Control[]
            {
                _canvasRulers,
                Nested(Aligned(_rulerSize, cpk.iqh.CDL(), true)),
                _statusBarPosition,
                Option(cpk.iqh.CDl(), false),
                Option(cpk.iqh.CDM(), false),
                Aligned(DisabledValue(cpk.iqh.CDm()), cpk.iqh.CDN(), false),
                Utility(cpk.iqh.CDn()),
                Option(cpk.iqh.CDO(), true),
                _statusBarScaleSheet
            }),
            Group(cpk.iqh.BQa(), new Control[]
            {
                Note(cpk.iqh.CDo()),
                _canvasBackground,
                _themeCanvas,
                _themeScroll,
                _themeLineweight,
                associationButtons,
                _themeNote
            })
        };

        Control[] right = new Control[]
        {
            Group(cpk.iqh.CDP(), new Control[]
            {
                Aligned(DisabledValue(cpk.iqh.CDp()), cpk.iqh.CDQ(), false),
                Option(cpk.iqh.CDq(), false)
            }),
            Group(cpk.iqh.CDR(), new Control[]
            {
                Aligned(_statusBarDecimals, cpk.iqh.CDr(), true)
            }),
            Group(cpk.iqh.CDS(), new Control[]
            {
                Caption(cpk.iqh.CDs()),
                FixedCombo(cpk.iqh.CDT()),
                Option(cpk.iqh.CDt(), true)
            }),
            Group(cpk.iqh.CDU(), new Control[]
            {
                Caption(cpk.iqh.CDu()),
                FixedCombo(cpk.iqh.CDV()),
                Caption(cpk.iqh.CDv()),
                FixedCombo(cpk.iqh.CDW()),
                Option(cpk.iqh.CDw(), true)
            })
        };

        return Paired(left, right);
    }

    /// <summary>
    /// Shows one string as a disabled combo. The items list has exactly one element and index 0 is
    /// selected, so the text is visible but the user cannot pick anything else.
    /// </summary>
    private static ComboBox FixedCombo(string text)
    {
        return new ComboBox
        {
            ItemsSource = new string[] { text },
            SelectedIndex = 0,
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    /// <summary>
    /// Builds the page of fixed settings. Nearly every input here is disabled or a fixed choice,
    /// and no handler is attached to any of them.
    /// </summary>
    private Control BuildFixedPage()
    {
        // Combo receives a single item, and its selection, enabled state and alignment are then
        // set by hand, mirroring what FixedCombo does for its own combos.
        ComboBox model = Combo(cpk.iqh.CDX(), new string[] { cpk.iqh.Cq() });
        model.SelectedIndex = 0;
        model.IsEnabled = false;
        model.HorizontalAlignment = HorizontalAlignment.Stretch;

        // The path box is disabled at a fixed width of 300. The Utility button added beside it in
        // pathRow has no handler attached here.
        TextBox path = new TextBox
        {
            Text = cpk.iqh.CDx(),
            Width = 300,
            IsEnabled = false
        };

        StackPanel pathRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        pathRow.Children.Add(path);
        pathRow.Children.Add(Utility(cpk.iqh.anc()));

        StackPanel choiceRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 24
        };
        choiceRow.Children.Add(Option(cpk.iqh.Cdc(), false));
        choiceRow.Children.Add(Option(cpk.iqh.CdD(), true));

        // Each pair of BuildCoverageRadio calls shares the same second argument, and exactly one
        // call in each pair passes true. CDZ and CdF follow this pattern, so each pair starts with
        // one option chosen.
        Control[] left = new Control[]
        {
            Group(cpk.iqh.CDY(), new Control[]
            {
                BuildCoverageRadio(cpk.iqh.CDy(), cpk.iqh.CDZ(), true),
                Nested(model),
                BuildCoverageRadio(cpk.iqh.CDz(), cpk.iqh.CDZ(), false),
                Utility(cpk.iqh.CdA())
            }),
            Group(cpk.iqh.Cda(), new Control[]
            {
                Caption(cpk.iqh.CdB()),
                pathRow
            }),
            Group(cpk.iqh.Cdb(), new Control[]
            {
                Caption(cpk.iqh.CdC()),
                Nested(choiceRow)
            }),
            Group(cpk.iqh.Cdd(), new Control[]
            {
                Option(cpk.iqh.CdE(), true),
                Nested(BuildCoverageRadio(cpk.iqh.Cde(), cpk.iqh.CdF(), true)),
                Nested(BuildCoverageRadio(cpk.iqh.Cdf(), cpk.iqh.CdF(), false))
            }),
            Group(cpk.iqh.CdG(), new Control[]
            {
                Option(cpk.iqh.CdG(), false),
                Utility(cpk.iqh.Cdg())
            })
        };

        // The two radios in this row share Cdn, and the first one passes true, following the same
        // one-checked-per-pair pattern as the left column.
        StackPanel optionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 24
        };
        optionRow.Children.Add(BuildCoverageRadio(cpk.iqh.CdN(), cpk.iqh.Cdn(), true));
        optionRow.Children.Add(BuildCoverageRadio(cpk.iqh.CdO(), cpk.iqh.Cdn(), false));

        // Not every entry here is a Group. The two Utility buttons sit directly in the array
        // between groups, so Paired is handed plain controls as well as groups.
        Control[] right = new Control[]
        {
            Group(cpk.iqh.CdH(), new Control[]
            {
                Caption(cpk.iqh.Cdh()),
                Nested(BuildCoverageRadio(cpk.iqh.CdI(), cpk.iqh.Cdi(), true)),
                Nested(BuildCoverageRadio(cpk.iqh.CdJ(), cpk.iqh.Cdi(), false)),
                Caption(cpk.iqh.Cdj()),
                FixedCombo(cpk.iqh.CdK()),
                Caption(cpk.iqh.Cdk()),
                FixedCombo(cpk.iqh.CdL()),
                Option(cpk.iqh.Cdl(), false),
                Option(cpk.iqh.CdM(), false)
            }),
            Group(cpk.iqh.Cdm(), new Control[] { optionRow }),
            Utility(cpk.iqh.Cdo()),
            Utility(cpk.iqh.CdP()),
            Group(cpk.iqh.Cdp(), new Control[] { _showCompareTextTab, _showJournalTab })
        };

        return Paired(left, right);
    }

    /// <summary>
    /// Builds the diagnostics page. Its button handlers are members of an eqq instance rather than
    /// of this window.
    /// </summary>
    private Control BuildDiagnosticsPage()
    {
        // The state object holds the window in hfF and the session text and buttons in hfG, hff
        // and hfg. The handlers attached below are members of this same instance, and every field
        // is filled before the page is returned, so the fields are set by the time a click can
        // arrive.
        eqq state = new eqq();
        state.hfF = this;

        Button diagnostics = new Button
        {
            Name = cpk.iqh.CdQ(),
            Content = cpk.iqh.BMm()
        };
        diagnostics.Click += state.A;
        _browseHelp.Click += state.a;
        // _openConfig can be clicked only when the host supplies RestoreInterfaceLayout, so its
        // handler is never reachable otherwise.
        _openConfig.IsEnabled = _host.RestoreInterfaceLayout != null;
        _openConfig.Click += state.B;

        // If SigefSession is null, or returns null, the cpk.iqh.OT text is shown instead.
        TextBlock sessionStatus = new TextBlock
        {
            Name = cpk.iqh.Cdq(),
            Text = _host.SigefSession?.Invoke() ?? cpk.iqh.OT(),
            TextWrapping = TextWrapping.Wrap
        };
        sessionStatus.Classes.Add(cpk.iqh.pO());
        // The status block is kept on state so that the handlers on that object can refer to the
        // same TextBlock that the page displays.
        state.hfG = sessionStatus;

        // Like _openConfig, this button is enabled only when the host provides SigefSessionClear.
        state.hff = new Button
        {
            Name = cpk.iqh.CdR(),
            Content = cpk.iqh.aBK(),
            IsEnabled = _host.SigefSessionClear != null
        };
        ToolTip.SetTip(state.hff, cpk.iqh.Cdr());
        state.hff.Click += state.b;

        ToolTip.SetTip(_browseHelp, cpk.iqh.CdS());
        ToolTip.SetTip(_openConfig, cpk.iqh.Cds());
        ToolTip.SetTip(_showSplitMarkers, cpk.iqh.CdT());
        // _helpPreview falls back to cpk.iqh.Cdt when the host has no UpdateStatus delegate or
        // when the delegate returns null.
        _helpPreview.Text = _host.UpdateStatus?.Invoke() ?? cpk.iqh.Cdt();

        // Kept on the state object so the update-check handler can reach this button; enabled only
        // when _host.CheckUpdates exists.
        state.hfg = new Button
        {
            Name = cpk.iqh.CdU(),
            Content = cpk.iqh.Cdu(),
            IsEnabled = _host.CheckUpdates != null
        };
        ToolTip.SetTip(state.hfg, cpk.iqh.CdV());
        state.hfg.Click += state.C;
        ToolTip.SetTip(_extRefStyle, cpk.iqh.Cdv());
        ToolTip.SetTip(_extRefStyleAbbrev, cpk.iqh.CdW());

        // GraphicsSummary is read as a value rather than invoked, and a null value falls back to
        // cpk.iqh.Cdx.
        TextBlock graphicsSummary = new TextBlock
        {
            Name = cpk.iqh.CdX(),
            Text = _host.GraphicsSummary ?? cpk.iqh.Cdx(),
            TextWrapping = TextWrapping.Wrap
        };
        graphicsSummary.Classes.Add(cpk.iqh.pO());

        // Among the BuildReturnsRadio calls, those sharing CEa form a pair in which the second
        // passes true, and those sharing CEc form a trio in which only the third passes true.
        Control[] left = new Control[]
        {
            Group(cpk.iqh.Cdw(), new Control[]
            {
                diagnostics,
                graphicsSummary,
                Option(cpk.iqh.CdY(), false)
            }),
            Group(cpk.iqh.Cdy(), new Control[]
            {
                FixedCombo(cpk.iqh.CdZ()),
                Caption(cpk.iqh.Cdz()),
                Nested(BuildReturnsRadio(cpk.iqh.CEA(), cpk.iqh.CEa(), false)),
                Nested(BuildReturnsRadio(cpk.iqh.CEB(), cpk.iqh.CEa(), true))
            }),
            Group(cpk.iqh.CEb(), new Control[]
            {
                Nested(BuildReturnsRadio(cpk.iqh.CEC(), cpk.iqh.CEc(), false)),
                Nested(BuildReturnsRadio(cpk.iqh.CED(), cpk.iqh.CEc(), false)),
                Nested(BuildReturnsRadio(cpk.iqh.CEd(), cpk.iqh.CEc(), true)),
                Note(cpk.iqh.CEE())
            }),
            Group(cpk.iqh.CEe(), new Control[]
            {
                PdfScaleKeyRow(),
                _pdfScaleStatus,
                _pdfScaleRating,
                Detail(cpk.iqh.CEF(), new Control[] { _pdfScaleTolerance, _pdfScaleMinimum }),
                Detail(cpk.iqh.CEf(), new Control[] { _pdfScaleMaximum, _pdfScaleStep }),
                _autoPdfDraftEnhanced
            })
        };

        // state.hfg and the state.hfG and state.hff pair are placed here, so the controls shown
        // are the same instances the state object holds.
        Control[] right = new Control[]
        {
            Group(cpk.iqh.CEG(), new Control[] { _extRefStyle, _extRefStyleAbbrev, _helpPreview, state.hfg }),
            Group(cpk.iqh.CEg(), new Control[]
            {
                _browseHelp,
                Option(cpk.iqh.CEH(), false),
                Option(cpk.iqh.CEh(), false),
                Option(cpk.iqh.CEI(), true),
                Option(cpk.iqh.CEi(), false)
            }),
            Group(cpk.iqh.CEJ(), new Control[] { Utility(cpk.iqh.CEj()) }),
            Group(cpk.iqh.CEK(), new Control[] { Utility(cpk.iqh.CEk()) }),
            Group(cpk.iqh.CEL(), new Control[]
            {
                Option(cpk.iqh.CEl(), true),
                Option(cpk.iqh.CEM(), false)
            }),
            Group(cpk.iqh.CEm(), new Control[] { _markSplitSources, _showSplitMarkers }),
            Group(cpk.iqh.CEN(), new Control[] { _openConfig }),
            Group(cpk.iqh.CEn(), new Control[]
            {
                Detail(cpk.iqh.CEO(), new Control[] { state.hfG, state.hff }),
                Note(cpk.iqh.CEo())
            })
        };

        return Paired(left, right);
    }
}
