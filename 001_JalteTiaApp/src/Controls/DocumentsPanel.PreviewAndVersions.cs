/*
 * Drives the documents panel's preview refresh, zoom and paragraph inspection. A refresh runs at
 * once (RefreshNow), after a restartable timer (Refresh), or through QuickEdit, which moves page
 * calculation onto a background task tagged with a generation from the shared _pageIx counter.
 * Complete is where the synchronous paths end. It swaps in the new set, brand and page cache,
 * compares paragraph texts with the previous snapshot to mark changed fields, then refreshes the
 * selector and preview and reselects. Zoom combines fit modes, a temporary render transform during
 * resizes and scroll-offset scaling. Selecting a paragraph loads its stored versions, renders a
 * word diff between two of them and lets one be restored as a new user edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using SysStopwatch = System.Diagnostics.Stopwatch;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Dt = JalteTia.Core.Model.Document;

namespace JalteTia.App.Controls;

/// <summary>
/// Project documents — one tab per kind, with a page preview and
/// paragraph controls.
/// </summary>
public sealed partial class DocumentsPanel : DockPanel
{
    private void QuickEdit(bool scrollToParagraph, bool keepSelection)
    {
        // Stop the pending timer refresh so it cannot run on top of this edit.
        _refreshTimer.Stop();
        var doc = _doc();
        // Without a document there is nothing to calculate, so use the full refresh path, which
        // completes with an empty set.
        if (doc is null) { RefreshNow(); return; }
        CancelPending();
        // RefreshNow also increments _pageIx, so this value is newer than any earlier quick
        // edit's. It is passed to the background calculation together with the stopwatch.
        var generation = ++_pageIx;
        var watch = SysStopwatch.StartNew();
        var docSet = BuildSet(doc);
        var brand = DocBrand.Of(doc);
        var cheapSet = CheapSet(docSet, doc);
        var solids = Solids(docSet);
        // With no solids there is nothing to calculate in the background, so complete
        // synchronously with an empty page cache.
        if (solids.Count == 0)
        {
            Complete(docSet, brand, new Dictionary<string, IReadOnlyList<DocPage>>(StringComparer.Ordinal));
            RefreshWarnings();
            return;
        }
        _pageCount = generation;
        _loaded = keepSelection;
        // Scrolling is requested only when the selection is not kept. For example,
        // scrollToParagraph true with keepSelection true leaves _hasLot false.
        _hasLot = scrollToParagraph && !keepSelection;
        if (!keepSelection) _rEditTitle.Text = cpk.iqh.aHO();
        // The lambda captures locals rather than fields, so the background work keeps the values
        // of this call even if another edit starts.
        BackgroundWork.GuardAsync(cpk.iqh.uW(), () => CalculateQuickAsync(docSet, cheapSet, solids, brand, generation, watch));
    }

    /// <summary>
    /// Each of the settable callback properties below only reads or writes one backing field and
    /// may hold null.
    /// </summary>
    public Action<DocWarning>? GoTo
    {
        get => _onDocNotify;
        set => _onDocNotify = value;
    }

    public Func<System.Threading.Tasks.Task>? CloseProject
    {
        get => _onSign;
        set => _onSign = value;
    }

    public Func<System.Threading.Tasks.Task>? EditTemplates
    {
        get => _onSignForBuilding;
        set => _onSignForBuilding = value;
    }

    public Func<System.Threading.Tasks.Task>? EditUrbanTemplates
    {
        get => _onInsertImage;
        set => _onInsertImage = value;
    }

    public Func<System.Threading.Tasks.Task>? EditCompany
    {
        get => _onInsertStampSeal;
        set => _onInsertStampSeal = value;
    }

    public Action? RestoreCompany
    {
        get => _onCloudChanged;
        set => _onCloudChanged = value;
    }

    public Func<DocKind, System.Threading.Tasks.Task>? EditDocxModels
    {
        get => _onPublishVersion;
        set => _onPublishVersion = value;
    }

    public Func<System.Threading.Tasks.Task>? GenerateReurbFiles
    {
        get => _onSyncFacts;
        set => _onSyncFacts = value;
    }

    public Func<System.Threading.Tasks.Task>? GenerateReurbCurrent
    {
        get => _onOpenFactRegistry;
        set => _onOpenFactRegistry = value;
    }

    public Func<System.Threading.Tasks.Task>? GenerateUrbanFiles
    {
        get => _onOpenInReader;
        set => _onOpenInReader = value;
    }

    public Func<System.Threading.Tasks.Task>? GenerateUrbanCurrent
    {
        get => _onDownloadAcTemplate;
        set => _onDownloadAcTemplate = value;
    }

    public Func<string, System.Threading.Tasks.Task>? FetchUrbanSituation
    {
        get => _onImportAcTemplate;
        set => _onImportAcTemplate = value;
    }

    public Func<System.Threading.Tasks.Task>? SaveDwgCurrent
    {
        get => _onBrowseAcTemplate;
        set => _onBrowseAcTemplate = value;
    }

    public Action? InsertAreaTable
    {
        get => _onChanged;
        set => _onChanged = value;
    }

    public DocSet Set
    {
        get => _docSet;
        private set => _docSet = value;
    }

    public DocKind Tab => _curKind;

    /// <summary>
    /// Looks the remembered id up across the whole set. When Find yields null, it falls back to the
    /// first document of the current tab's kind, and then to null.
    /// </summary>
    public GeoDoc? Current => Set.Find(_curTemplate ?? string.Empty) ?? Documents(_curKind).FirstOrDefault();

    public IReadOnlyList<DocPage> Pages
    {
        get => _activePages;
        private set => _activePages = value;
    }

    public string? SelectedParagraph => _lastExportPath;

    public double Zoom => _zoom;

    public IReadOnlyCollection<string> Highlighted => _dirtyFields;

    /// <summary>
    /// Restarting the timer means repeated calls within its interval collapse into a single tick.
    /// </summary>
    public void Refresh()
    {
        _refreshTimer.Stop();
        _refreshTimer.Start();
    }

    public void RefreshNow()
    {
        _refreshTimer.Stop();
        // Incrementing the counter makes any background calculation started by QuickEdit carry an
        // older generation than this refresh.
        _pageIx++;
        CancelPending();
        var doc = _doc();
        Complete(doc is null ? DocSet.Empty : BuildSet(doc),
            doc is null ? DocBrand.Factory : DocBrand.Of(doc),
            new Dictionary<string, IReadOnlyList<DocPage>>(StringComparer.Ordinal));
        RefreshWarnings();
    }

    private void Complete(DocSet docSet, DocBrand brand, Dictionary<string, IReadOnlyList<DocPage>> pages)
    {
        var doc = _doc();
        Set = docSet;
        _brand = brand;
        _pageCache = pages;
        _renderedPages = null;
        _suppress = true;
        // Builds an id-to-text map. GroupBy with First keeps the first text when an id occurs in
        // several documents, so ToDictionary does not throw on duplicates.
        var texts = Set.Documents
            .SelectMany(d => d.Paragraphs)
            .GroupBy(p => p.Id)
            .ToDictionary(g => g.Key, g => g.First().Text, StringComparer.Ordinal);
        // Nothing is compared on the first load, so no field is highlighted. For example, old
        // {a:"x"} and new {a:"y", b:"z"} marks only a; b is absent from the old map.
        if (_fields.Count > 0)
        {
            var changed = texts
                .Where(kv => _fields.TryGetValue(kv.Key, out var before) && before != kv.Value)
                .Select(kv => kv.Key)
                .ToHashSet(StringComparer.Ordinal);
            // When nothing changed, the previous highlights stay; otherwise they are replaced and
            // the save timer restarts.
            if (changed.Count > 0)
            {
                _dirtyFields = changed;
                _saveTimer.Stop();
                _saveTimer.Start();
            }
        }
        _fields = texts;
        // Drops a selection whose paragraph no longer exists, so Select below does not target a
        // removed id.
        if (_lastExportPath != null && !Set.FindParagraph(_lastExportPath).HasValue)
            _lastExportPath = null;
        RefreshSelector();
        RefreshChanges();
        Rebuild(false);
        Select(_lastExportPath);
        _rEditTitle.Text = doc is null
            ? string.Empty
            : cpk.iqh.aHw() + DateTime.Now.ToString(cpk.iqh.aHX());
    }

    public void ShowTab(DocKind kind, string? documentId = null)
    {
        _curKind = kind;
        // An explicit id wins; otherwise the first document of the kind is used, or null when the
        // kind has none.
        _curTemplate = documentId ?? Documents(kind).FirstOrDefault()?.Id;
        _lastExportPath = null;
        ResetScroll();
        ApplyKindHighlight();
        RefreshSelector();
        Select(null);
        Rebuild(false);
    }

    public bool ShowDocument(string id)
    {
        var document = Set.Find(id);
        // Unknown ids return false and leave the view unchanged.
        if (document is null) return false;
        ShowTab(document.Kind, document.Id);
        return true;
    }

    public void FitWidth()
    {
        _zoomFit = ZoomFit.Width;
        Rebuild(false);
    }

    private double? FitZoom()
    {
        // Available width is the viewport minus both side margins and 18 more. Page sizes are
        // converted by 96/72, and 2 is added to the widest page. For example, viewport 800 and
        // margin 16 give 750. A 595-wide page becomes 597, then 796, so the zoom is about 0.942.
        // Page mode takes the smaller of the width and height ratios. The result is not clamped
        // here.
        double width = _previewScroll.Bounds.Width - 2 * _sidePanel.Margin.Left - 18;
        if (_zoomFit == ZoomFit.None || width <= 0) return null;
        float pageWidth = Pages.Count > 0 ? Pages.Max(p => p.Width) + 2f : 597.27563f;
        double zoom = width / (pageWidth * 96f / 72f);
        if (_zoomFit == ZoomFit.Page)
        {
            double height = _previewScroll.Bounds.Height - 2 * _sidePanel.Margin.Top;
            float pageHeight = Pages.Count > 0 ? Pages.Max(p => p.Height) + 2f : 843.8898f;
            zoom = height > 0 ? Math.Min(zoom, height / (pageHeight * 96f / 72f)) : zoom;
        }
        return zoom;
    }

    public void SetZoom(double zoom)
    {
        // Turning fitting off makes FitZoom return null, so later resizes leave an explicit zoom
        // alone.
        _zoomFit = ZoomFit.None;
        ApplyZoom(zoom);
    }

    public int ZoomRebuilds
    {
        get => _activePagesHash;
        private set => _activePagesHash = value;
    }

    public void SettleResize()
    {
        _renderTimer.Stop();
        _sidePanel.RenderTransform = null;
        // The temporary scale is removed first. A real rebuild happens only when the fitted zoom
        // differs enough from the current one.
        if (FitZoom() is double zoom && NeedsRebuild(zoom))
            Rebuild(false);
    }

    private void PreviewResize()
    {
        if (FitZoom() is not double zoom || _pageViews.Count == 0) return;
        // The existing page views are scaled visually instead of rebuilt while resizing, anchored
        // at top centre. For example, current 1.0 and fitted 1.25 give scale 1.25.
        double scale = Math.Clamp(zoom, _minZ, _maxZ) / _zoom;
        _sidePanel.RenderTransformOrigin = new RelativePoint(0.5, 0, RelativeUnit.Relative);
        _sidePanel.RenderTransform = NeedsRebuild(zoom) ? new ScaleTransform(scale, scale) : null;
    }

    private bool NeedsRebuild(double zoom)
        => Math.Abs(Math.Clamp(zoom, _minZ, _maxZ) / _zoom - 1) >= _dragThreshold;

    private void SetZoomValue(double zoom)
    {
        double previous = _zoom;
        _zoom = Math.Clamp(zoom, _minZ, _maxZ);
        // The status text is updated even when the value does not change.
        _status.Text = (_zoom * 100).ToString(cpk.iqh.K()) + cpk.iqh.Pl();
        if (Math.Abs(_zoom - previous) < 1e-9) return;
        ZoomRebuilds++;
        double ratio = _zoom / previous;
        double top = _sidePanel.Margin.Top;
        var offset = _previewScroll.Offset;
        // Scales the scroll offset by the zoom ratio, measuring Y below the top margin so the
        // margin itself is not scaled. For example, ratio 2, margin 10 and Y 110 give
        // (100*2)+10=210. At the origin nothing is stored.
        _dragFrom = offset.Y > 0 || offset.X > 0
            ? new Vector(offset.X * ratio, Math.Max(0, (offset.Y - top) * ratio + top))
            : (Vector?)null;
    }

    private void ApplyZoom(double zoom)
    {
        SetZoomValue(zoom);
        Rebuild(false);
    }

    public void Select(string? paragraphId)
    {
        _lastExportPath = paragraphId;
        // ShowSuggestion is tried first. Next comes a data-key suggestion, which shows only the
        // profile and version cards. Otherwise the normal paragraph view is used.
        if (paragraphId != null && ShowSuggestion(paragraphId)) return;
        if (paragraphId != null)
        {
            var key = DocEditing.DataKey(paragraphId);
            if (key != null)
            {
                var suggestion = GetSuggestions().FirstOrDefault(s => s.ParagraphId == paragraphId);
                if (suggestion != null)
                {
                    _profileCard.IsVisible = true;
                    _profileText.Text = GeoPropertyData.Field(key)?.Label ?? key;
                    _licenseText.Text = cpk.iqh.aHx();
                    _fDef.IsVisible = false;
                    _insList.IsVisible = false;
                    _rejectButton.IsVisible = false;
                    _exportCard.IsVisible = false;
                    _exportText.IsVisible = false;
                    _rEditCard.IsVisible = false;
                    _versionCard.IsVisible = true;
                    // An empty current value is shown as a placeholder instead.
                    _versionText.Text = cpk.iqh.aHY() + suggestion.Reason
                        + cpk.iqh.aHy() + (suggestion.Current.Length == 0 ? cpk.iqh.pW() : suggestion.Current)
                        + cpk.iqh.aHZ() + suggestion.Proposed;
                    Rebuild(false);
                    return;
                }
            }
        }

        var found = paragraphId != null ? Set.FindParagraph(paragraphId) : null;
        _profileCard.IsVisible = found.HasValue;
        // A null or unknown id hides the profile card and only rebuilds.
        if (found is not { } hit)
        {
            Rebuild(false);
            return;
        }
        // A paragraph from another document switches the tab and template to that document.
        if (hit.Item1.Id != Current?.Id)
        {
            _curTemplate = hit.Item1.Id;
            _curKind = hit.Item1.Kind;
            ApplyKindHighlight();
            RefreshSelector();
        }
        var paragraph = hit.Item2;
        var templateKey = paragraph.TemplateKey;
        // Label precedence is template key, then an inserted paragraph's block label, then the
        // generic block label.
        if (templateKey != null)
            _profileText.Text = DocTemplates.LabelOf(templateKey);
        else if (paragraph.Inserted)
            _profileText.Text = paragraph.Block switch
            {
                DocBlock.Description => cpk.iqh.aHz(),
                DocBlock.Areas => cpk.iqh.ahA(),
                DocBlock.Identification => cpk.iqh.aha(),
                DocBlock.Signatures => cpk.iqh.ahB(),
                _ => cpk.iqh.ahb(),
            };
        else
            _profileText.Text = BlockLabel(paragraph.Block);
        _licenseText.Text = DescribeParagraph(paragraph);
        var editable = paragraph.Editable;
        _fDef.IsVisible = editable;
        _insList.IsVisible = editable;
        // Non-editable paragraphs get the reject button only when a source target exists.
        _rejectButton.IsVisible = !editable && SourceTarget(paragraph) != null;
        _fDef.Text = paragraph.Text;
        _approveButton.IsEnabled = paragraph.Edited;
        _exportCard.IsVisible = editable && paragraph.Stale;
        _exportText.Text = DocRender.Plain(paragraph.Generated);
        _exportText.IsVisible = false;
        var proposal = GetSuggestions().FirstOrDefault(s => s.ParagraphId == paragraph.Id);
        _versionCard.IsVisible = proposal != null;
        _versionText.Text = proposal == null
            ? string.Empty
            : string.Concat(cpk.iqh.aHY(), proposal.Reason, cpk.iqh.fN(), DocRender.Plain(proposal.Proposed));
        LoadVersions(paragraph);
        // The flag is held while SelectedIndex is set, so code that checks it can tell this change
        // came from here. FindIndex gives -1 when the paragraph is filtered out, which clears the
        // list selection.
        if (!_isExporting)
        {
            _isExporting = true;
            _fList.SelectedIndex = FilteredRows().FindIndex(c => c.ParagraphId == paragraph.Id);
            _isExporting = false;
        }
        Rebuild(false);
    }

    public IReadOnlyList<DocVersion> Versions
    {
        get => _versions;
        private set => _versions = value;
    }

    private void LoadVersions(DocParagraph paragraph)
    {
        var doc = _doc();
        // Versions come from the stored state, or are empty without a document.
        Versions = doc is null
            ? Array.Empty<DocVersion>()
            : DocState.Read(doc, StateRecord).VersionsOf(paragraph.Id);
        _rEditCard.IsVisible = paragraph.Editable && Versions.Count > 1;
        // Versions are labelled from 1. The defaults compare the second-to-last with the last, so
        // 3 versions select indices 1 and 2. With one version "from" is -1 and nothing is diffed.
        var labels = Versions.Select((version, i) => (i + 1).ToString()).ToList();
        _fAlign.ItemsSource = labels;
        // A separate list is given to the second box so the two boxes do not share one source
        // object.
        _tpl.ItemsSource = labels.ToList();
        _fAlign.SelectedIndex = Versions.Count >= 2 ? Versions.Count - 2 : -1;
        _tpl.SelectedIndex = Versions.Count - 1;
        RenderVersionDiff();
    }

    public DocDiffResult? VersionDiff
    {
        get => _diff;
        private set => _diff = value;
    }

    private void RenderVersionDiff()
    {
        // Clearing first means an out-of-range selection leaves an empty panel and a null diff.
        _rEditList.Children.Clear();
        VersionDiff = null;
        int from = _fAlign.SelectedIndex;
        int to = _tpl.SelectedIndex;
        if (from < 0 || to < 0 || from >= Versions.Count || to >= Versions.Count) return;
        var diff = DocDiff.Compare(Versions[from].Text, Versions[to].Text);
        VersionDiff = diff;
        var colors = CompareColors(this, ActualThemeVariant);
        _rEditList.Children.Add(DiffRow(cpk.iqh.ahC(), diff.Before, DiffKind.Removed, colors.RemovedBg, colors.RemovedWord, colors.RemovedText));
        _rEditList.Children.Add(DiffRow(cpk.iqh.ahc(), diff.After, DiffKind.Added, colors.AddedBg, colors.AddedWord, colors.AddedText));
    }

    /// <summary>
    /// Builds one row: a bold caption, then tokens joined by separator runs. Only tokens of this
    /// row's kind are highlighted, removed ones struck through and added ones semibold.
    /// </summary>
    private static Border DiffRow(string caption, IEnumerable<DiffToken> tokens, DiffKind kind,
        string background, string wordBackground, string foreground)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = BrushOf(foreground) };
        // Makes sure the inline collection exists before adding runs.
        text.Inlines ??= new InlineCollection();
        text.Inlines.Add(new Run(caption) { FontWeight = FontWeight.Bold });
        var first = true;
        foreach (var token in tokens)
        {
            if (!first) text.Inlines.Add(new Run(cpk.iqh.BM()));
            first = false;
            var run = new Run(token.Text);
            if (token.Kind == kind)
            {
                run.Background = BrushOf(wordBackground);
                run.TextDecorations = kind == DiffKind.Removed ? TextDecorations.Strikethrough : null;
                run.FontWeight = kind == DiffKind.Added ? FontWeight.SemiBold : FontWeight.Normal;
            }
            text.Inlines.Add(run);
        }
        return new Border
        {
            Background = BrushOf(background),
            Padding = new Thickness(4, 2),
            CornerRadius = new CornerRadius(2),
            Child = text,
        };
    }

    public void RestoreVersion(int index)
    {
        if (index < 0 || index >= Versions.Count || _lastExportPath == null) return;
        if (Set.FindParagraph(_lastExportPath) is not { } found) return;
        var text = Versions[index].Text;
        // Restoring identical text is a no-op, so it does not add a duplicate version.
        if (text == found.Item2.Text) return;
        var now = DateTime.Now;
        // The restore goes through MutateState as a user edit stamped with the current time, so it
        // is added as a new version rather than replacing old ones.
        MutateState(state => DocEditing.Edit(state, found.Item2, text, DocOrigin.User, now));
    }
}
