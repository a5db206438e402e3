/*
 * Event handlers and small helpers for the documents panel. Most handlers pass a UI event straight
 * to one panel method, such as RefreshLive, Rebuild, RefreshSelector, RefreshChanges, SetZoom,
 * ResolveSuggestions or SaveOptions. Timer handlers stop their timer before doing their work, so
 * each Start gives one run. The _isExporting flag is state shared across handlers: LoadOptions
 * sets it while it fills controls, and the lot, sketch and change selection handlers return early
 * while it is set. Predicates compare items against the current fields _curTemplate, _curKind,
 * _followedLot and _lastExportPath.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using Dock = Avalonia.Controls.Dock;
using AButton = Avalonia.Controls.Button;
using ATextBox = Avalonia.Controls.TextBox;
using WrapPanel = Avalonia.Controls.WrapPanel;

namespace JalteTia.App.Controls;

public sealed partial class DocumentsPanel : DockPanel
{
    /// <summary>
    /// Pairs each of the three base document kinds with its display text.
    /// </summary>
    private static readonly (DocKind Kind, string Loc)[] BaseKinds = new (DocKind, string)[]
    {
        (DocKind.Memorial, cpk.iqh.aiN()),
        (DocKind.Census,   cpk.iqh.ain()),
        (DocKind.Report,   cpk.iqh.aiO())
    };

    /// <summary>
    /// Ten further document kinds, each paired with its display text the same way as BaseKinds.
    /// </summary>
    private static readonly (DocKind Kind, string Loc)[] ExtraKinds = new (DocKind, string)[]
    {
        (DocKind.Best,          cpk.iqh.aio()),
        (DocKind.Rights,        cpk.iqh.aiP()),
        (DocKind.Lot,           cpk.iqh.aip()),
        (DocKind.Sketch,        cpk.iqh.aiQ()),
        (DocKind.Move,          cpk.iqh.aiq()),
        (DocKind.Deed,          cpk.iqh.aiR()),
        (DocKind.SketchIcar,    cpk.iqh.afw()),
        (DocKind.SurfaceVolume, cpk.iqh.air()),
        (DocKind.SketchCover,   cpk.iqh.aiS()),
        (DocKind.Crossing,      cpk.iqh.ais())
    };

    /// <summary>
    /// The six insert kinds, each with its display text.
    /// </summary>
    private static readonly (DocInsertKind Kind, string Loc)[] InsertKinds = new (DocInsertKind, string)[]
    {
        (DocInsertKind.Lot, cpk.iqh.aiT()), (DocInsertKind.Stake, cpk.iqh.ait()),
        (DocInsertKind.Census, cpk.iqh.aih()), (DocInsertKind.Cotas, cpk.iqh.aiU()),
        (DocInsertKind.Attachment, cpk.iqh.ahB()), (DocInsertKind.Logo, cpk.iqh.aiu())
    };

    /// <summary>
    /// Stopping first makes the timer one-shot: one Start leads to one refresh, not a repeating
    /// one.
    /// </summary>
    private void OnLiveTimerTick(object? s, EventArgs t)
    {
        _refreshTimer.Stop();
        RefreshLive();
    }
    /// <summary>
    /// _dirtyFields is replaced with a fresh empty collection before the rebuild, so the rebuild
    /// starts with no fields marked dirty.
    /// </summary>
    private void OnRebuildTimerTick(object? s, EventArgs t)
    {
        _saveTimer.Stop();
        _dirtyFields = new();
        Rebuild(false);
    }
    /// <summary>
    /// Zoom steps by a factor of 1.2. For example, 1.0 goes to about 0.833 on zoom out and to 1.2
    /// on zoom in, and one step out followed by one step in returns to 1.0, up to rounding.
    /// </summary>
    private void OnZoomOutClick(object? s, RoutedEventArgs t) => SetZoom(_zoom / 1.2);
    private void OnZoomInClick(object? s, RoutedEventArgs t) => SetZoom(_zoom * 1.2);
    private void OnFitWidthClick(object? s, RoutedEventArgs t) => FitWidth();
    private void OnFitPageClick(object? s, RoutedEventArgs t) => FitPage();
    private void OnResizeTimerTick(object? s, EventArgs t) => SettleResize();
    private void OnPreviewSizeChanged(object? s, SizeChangedEventArgs t)
    {
        // Runs only when the new width is positive and a fit mode is active. PreviewResize runs at
        // once. Stopping and then starting _renderTimer restarts its interval, so a burst of size
        // changes leaves only one pending tick.
        if (t.NewSize.Width > 0 && _zoomFit != ZoomFit.None)
        {
            PreviewResize();
            _renderTimer.Stop();
            _renderTimer.Start();
        }
    }
    private void OnRefreshClick(object? s, RoutedEventArgs t) => RefreshLive();
    private void OnKindSelectionChanged(object? s, SelectionChangedEventArgs t) => RefreshSelector();
    private void OnModeSelectionChanged(object? s, SelectionChangedEventArgs t) => RefreshChanges();
    private void OnScopeSelectionChanged(object? s, SelectionChangedEventArgs t) => RefreshChanges();
    private void OnReloadClick(object? s, RoutedEventArgs t) => RefreshSelector();
    /// <summary>
    /// Goes through the ShowPersonal property rather than writing _showPersonal directly.
    /// </summary>
    private void OnTogglePersonalClick(object? s, RoutedEventArgs t) => ShowPersonal = !this._showPersonal;
    private void OnInsertAreaTableClick(object? s, RoutedEventArgs t) => InsertAreaTable?.Invoke();
    private void OnFilterTextChanged(object? s, TextChangedEventArgs t) => Rebuild(true);
    private void OnToolbarSizeChanged(object? s, SizeChangedEventArgs t)
    {
        // _fitScale holds the last toolbar width seen here. A change from 400 to 400.3 is ignored,
        // while a change from 400 to 401 stores 401 and rearranges the footer.
        if (Math.Abs(t.NewSize.Width - _fitScale) > 0.5)
        {
            _fitScale = t.NewSize.Width;
            ArrangeFooter();
        }
    }
    /// <summary>
    /// Passes null as the paragraph, where the per-paragraph handlers further down pass
    /// _lastExportPath.
    /// </summary>
    private void OnApplyAllSuggestionsClick(object? s, RoutedEventArgs t) => ResolveSuggestions(null, accept: true);
    private void OnDiscardAllSuggestionsClick(object? s, RoutedEventArgs t) => ResolveSuggestions(null, accept: false);
    private void OnLotSelectionChanged(object? s, SelectionChangedEventArgs t)
    {
        // _isExporting is set while controls are filled in code, as in LoadOptions, so selection events
        // raised by that filling are ignored.
        if (_isExporting) return;
        // A cleared selection (index -1) is ignored.
        if (_kind.SelectedIndex < 0) return;

        // With _isReurb set and a Best or Rights document open, picking a lot moves the open document
        // to that lot instead of switching documents.
        if (_isReurb && _curKind is DocKind.Best or DocKind.Rights)
        {
            if (_kind.SelectedItem is LotChoice choice)
                FollowLot(choice.Handle);
            return;
        }

        // The index is read against the list of the kind the lot box was filled from: the current
        // kind when it is Sketch or Crossing, otherwise Best when _isReurb is set, or Memorial when it
        // is not.
        DocKind docKind = _isReurb
            ? (_curKind is DocKind.Sketch or DocKind.Crossing ? _curKind : DocKind.Best)
            : DocKind.Memorial;
        // ElementAtOrDefault gives null when the index is past the end of the list, and then
        // _curTemplate becomes null. The selection is cleared before the full rebuild.
        _curTemplate = Documents(docKind).ElementAtOrDefault(_kind.SelectedIndex)?.Id;
        Select(null);
        Rebuild(false);
    }
    private void OnSketchSelectionChanged(object? s, SelectionChangedEventArgs t)
    {
        if (_isExporting) return;
        if (_docList.SelectedIndex < 0) return;

        // Same mapping as the lot box, but the fallbacks are Crossing when _isReurb is set and Census
        // when it is not.
        DocKind docKind = _isReurb
            ? (_curKind is DocKind.Sketch or DocKind.Crossing ? _curKind : DocKind.Crossing)
            : DocKind.Census;
        _curTemplate = Documents(docKind).ElementAtOrDefault(_docList.SelectedIndex)?.Id;
        Select(null);
        Rebuild(false);
    }
    private void OnNoticePropertyChanged(object? s, AvaloniaPropertyChangedEventArgs t)
    {
        // Reacts only to Text changes, so the overlay is shown exactly while _rEditTitle has
        // non-empty text.
        if (t.Property == TextBlock.TextProperty)
            _overlay.IsVisible = !string.IsNullOrEmpty(_rEditTitle.Text);
    }
    private void OnAttachedToTree(object? s, VisualTreeAttachmentEventArgs t)
    {
        // Rebuilds when reattached to the tree, but only if _panning is set.
        if (_panning)
            Rebuild(false);
    }
    private bool IsCurrentKind((DocKind Kind, string Loc) t) => t.Kind == _curKind;
    /// <summary>
    /// Returns the number after an exact, case-sensitive prefix, or 0 otherwise. For example, ("L",
    /// "L42") gives 42, while "L", "Lx" and "M42" each give 0, so 0 also stands for failure.
    /// </summary>
    private static ulong ParseHandle(string prefix, string id)
    {
        if (id.StartsWith(prefix, StringComparison.Ordinal) && ulong.TryParse(id.Substring(prefix.Length), out ulong result))
            return result;
        return 0uL;
    }
    /// <summary>
    /// Measuring with infinite space gives each part its natural width, and the result is the sum
    /// of the two widths.
    /// </summary>
    private double MeasureToolbarWidth()
    {
        _pagesHost.Measure(Size.Infinity);
        _toolbar.Measure(Size.Infinity);
        return _pagesHost.DesiredSize.Width + _toolbar.DesiredSize.Width;
    }
    /// <summary>
    /// Counts a button as a candidate whenever IsButtonRelevant accepts it, whether it is visible
    /// or not.
    /// </summary>
    private bool IsOverflowCandidate((AButton B, int W) o) => IsButtonRelevant(o.B);
    /// <summary>
    /// Same as above, restricted to buttons that are currently hidden.
    /// </summary>
    private bool IsHiddenOverflowCandidate((AButton B, int W) o) => IsButtonRelevant(o.B) && !o.B.IsVisible;
    private bool IsSelectedDoc(GeoDoc s) => s.Id == _curTemplate;
    /// <summary>
    /// Only keys present in both maps count; an entry missing from _fields is not treated as changed.
    /// </summary>
    private bool IsChangedEntry(KeyValuePair<string, string> s) => _fields.TryGetValue(s.Key, out var value) && value != s.Value;
    /// <summary>
    /// A prefix string is put in front of the hex text before Color.Parse reads it.
    /// </summary>
    internal static IBrush HexBrush(string s) => new SolidColorBrush(Color.Parse(cpk.iqh.WJ() + s));
    private bool IsFollowedLot(LotChoice s) => s.Handle == _followedLot;
    private bool IsSelectedLotDoc(GeoDoc s) => s.Id == _curTemplate;
    private bool IsSelectedSketchDoc(GeoDoc s) => s.Id == _curTemplate;
    private bool IsSelectedListDoc(GeoDoc s) => s.Id == _curTemplate;
    /// <summary>
    /// Steps back one change; the next handler steps forward one.
    /// </summary>
    private void OnPreviousChangeClick(object? s, RoutedEventArgs t) => StepChange(-1);
    private void OnNextChangeClick(object? s, RoutedEventArgs t) => StepChange(1);
    private void OnHistorySelectionChanged(object? s, SelectionChangedEventArgs t) => RenderVersionDiff();
    private void OnClearPageCacheClick(object? s, RoutedEventArgs t)
    {
        // Clearing the cache together with _renderedPages makes the rebuild render every page again instead
        // of reusing stored ones.
        _pageCache.Clear();
        _renderedPages = null;
        Rebuild(false);
    }
    private void OnChangeSelectionChanged(object? s, SelectionChangedEventArgs t)
    {
        // The index is checked against the filtered row count before it is used, so a stale or
        // cleared selection shows nothing.
        if (!_isExporting && _fList.SelectedIndex >= 0 && _fList.SelectedIndex < FilteredRows().Count)
            ShowChange(FilteredRows()[_fList.SelectedIndex]);
    }
    private bool IsCurrentParagraphChange(DocChange s) => s.ParagraphId == _lastExportPath;
    private bool IsCurrentParagraphSuggestion(DocChange s) => s.ParagraphId == _lastExportPath;
    private static string ResourceHex(string s, IResourceHost host, ThemeVariant? theme)
    {
        // Falls back to "000000" when the resource is missing or is not a Color. Otherwise it
        // returns uppercase RRGGBB and drops alpha; for example R=255, G=128, B=0 gives "FF8000".
        if (!host.TryFindResource(s, theme, out var color) || color is not Avalonia.Media.Color color2)
            return "000000";
        return $"{color2.R:X2}{color2.G:X2}{color2.B:X2}";
    }
    private void OnToggleDetailsClick(object? s, RoutedEventArgs t) => ((Visual)_exportText).IsVisible = !((Visual)_exportText).IsVisible;
    private void OnKeepMineClick(object? s, RoutedEventArgs t) => KeepMine();
    private void OnRevertClick(object? s, RoutedEventArgs t) => Revert();
    private void OnApplySuggestionsClick(object? s, RoutedEventArgs t) => ResolveSuggestions(_lastExportPath, accept: true);
    private void OnDiscardSuggestionsClick(object? s, RoutedEventArgs t) => ResolveSuggestions(_lastExportPath, accept: false);
    private void OnInsertFieldClick(object? s, RoutedEventArgs t) => WrapSelection(cpk.iqh.fn());
    private void OnInsertMarkerClick(object? s, RoutedEventArgs t) => WrapSelection(cpk.iqh.aiW());
    private void OnApplyEditClick(object? s, RoutedEventArgs t) => ApplyEdit(_fDef.Text ?? string.Empty, DocOrigin.User);
    private void OnCancelEditClick(object? s, RoutedEventArgs t) => Revert();
    private void OnCloseEditorClick(object? s, RoutedEventArgs t) => Select(null);
    private void OnGoToParagraphClick(object? s, RoutedEventArgs t)
    {
        // GoTo is raised only when there is a current paragraph, it is found in Set, and
        // SourceTarget yields a target for it. The warning carries an empty message, the target
        // and the id of the found pair's first item.
        if (_lastExportPath is not null)
            if (Set.FindParagraph(_lastExportPath) is { } found)
                if (SourceTarget(found.Item2) is { } id)
                    GoTo?.Invoke(new DocWarning(string.Empty, id, found.Item1.Id));
    }
    private void OnEditorKeyDown(object? s, KeyEventArgs t)
    {
        // Ctrl+Enter applies the edit the same way the Apply button does. Marking the event
        // handled stops it from being routed any further.
        if (t.Key == Key.Return && t.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            t.Handled = true;
            ApplyEdit(_fDef.Text ?? string.Empty, DocOrigin.User);
        }
    }
    /// <summary>
    /// Restores the version at the history list's selected index; the index is passed on as it is,
    /// including -1.
    /// </summary>
    private void OnRestoreVersionClick(object? s, RoutedEventArgs t) => RestoreVersion(_tpl.SelectedIndex);
    private void OnInsertKindSelectionChanged(object? s, SelectionChangedEventArgs t) => Rebuild(false);
    private void OnInsertTargetSelectionChanged(object? s, SelectionChangedEventArgs t) => Rebuild(false);
    private void LoadOptions()
    {
        Document? document = _doc();
        // With no document open, a fresh DocOptions supplies the defaults.
        DocOptions result = (document != null) ? DocState.Read(document, cpk.iqh.UF()).Options : new DocOptions();
        // Set while controls are filled in code and cleared at the end; the selection handlers
        // above return early while it is set.
        _isExporting = true;
        _drawingsSif.IsChecked = result.WholeProperty;
        _drawingsMarkers.IsChecked = result.VertexTable;
        _drawingsHyd.IsChecked = result.OwnerSignsMemorial;
        _fImgW.Value = (decimal)result.ReservoirLevel;
        ATextBox obj = _fMulti;
        System.DateTime? date = result.Date;
        // The date is formatted with a fixed format and culture. When there is no date, the text
        // box is left empty.
        obj.Text = ((date.HasValue) ? ((System.DateTime)date).ToString(cpk.iqh.fg(), System.Globalization.CultureInfo.GetCultureInfo(cpk.iqh.bR())) : null) ?? string.Empty;
        _drawingsPrintVisible.IsChecked = result.SketchMemorial;
        _drawingsPrintAssistant.IsChecked = result.SketchCarta;
        // The name checkboxes are rebuilt from scratch on each load, so reloading does not
        // duplicate them.
        _fieldEditor.Children.Clear();
        Document? current = _doc();
        List<string> list = ((current != null) ? DocBuilder.PublicNames(current) : new List<string>());
        foreach (string item in list)
        {
            CheckBox checkBox = new CheckBox();
            checkBox.Content = item;
            // The box is checked when the name is not marked as out in the options, so unchecking
            // a box marks the name as out.
            checkBox.IsChecked = !result.IsPublicOut(item);
            ((Avalonia.Controls.Control)checkBox).Tag = item;
            CheckBox checkBox2 = checkBox;
            checkBox2.IsCheckedChanged += OnOutputToggled;
            _fieldEditor.Children.Add(checkBox2);
        }
        // When there are no names, a dimmed placeholder text takes the place of the checkboxes.
        if (list.Count == 0)
            _fieldEditor.Children.Add(new TextBlock { Text = cpk.iqh.aiw(), Opacity = 0.7 });
        ShowBrand();
        _isExporting = false;
    }
    private void OnOutputToggled(object? s, RoutedEventArgs t) => SaveOptions();
    private void OnOptionClick(object? s, RoutedEventArgs t) => SaveOptions();
    private void OnReservoirLevelChanged(object? s, NumericUpDownValueChangedEventArgs t) => SaveOptions();
    private void OnDateCommitted(object? s, RoutedEventArgs t) => SaveOptions();
    private void OnRestoreCompanyClick(object? s, RoutedEventArgs t)
    {
        // After RestoreCompany is raised, ShowBrand reads the brand again so the label shows the
        // current state.
        RestoreCompany?.Invoke();
        ShowBrand();
    }
    private void OnOptionsAttached(object? s, VisualTreeAttachmentEventArgs t) => LoadOptions();
    private void ShowBrand()
    {
        Document? document = _doc();
        DocBrand brand = (document != null) ? DocBrand.Of(document) : DocBrand.Factory;
        // A non-factory brand shows its name, Cnpj and site, followed by one of two suffixes
        // chosen by FactoryLogo; the factory brand shows a fixed text instead.
        _fMultiLbl.Text = (!brand.IsFactory ? (brand.Name + cpk.iqh.aiX() + brand.Cnpj + cpk.iqh.ah() + brand.Site + (brand.FactoryLogo ? cpk.iqh.aiY() : cpk.iqh.aix())) : cpk.iqh.aiy());
        RefreshModelLabel();
    }
}
