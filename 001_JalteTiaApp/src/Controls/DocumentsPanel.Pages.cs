using System.Text;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;

namespace JalteTia.App.Controls;

/// <summary>The Documents tab — an actual rendered document. The chosen document is baked to
/// pages; what you see here is what prints. Beside the page sit the page tools, the rule checks
/// and the warnings with the drawings they point at.</summary>
public sealed partial class DocumentsPanel : DockPanel
{
    private void RefreshWarnings()
    {
        _fieldsHost.Children.Clear();

        var src = Current?.Id;
        // Unplaced warnings sort first. OrderBy is stable, so the order of the others is kept.
        var warnings = Set.Warnings.OrderBy(w => w.Target.Length == 0 ? 0 : 1).ToList();
        _insExp.Header = warnings.Count == 0 ? cpk.iqh.ahO() : warnings.Count == 1 ? cpk.iqh.ub() : $"{warnings.Count}{cpk.iqh.uB()}";

        for (var i = 0; i < warnings.Count; i++)
        {
            var w = warnings[i]; // captured per-iteration for the handler below
            var btn = new Button
            {
                Name = $"{cpk.iqh.aho()}{i}",
                Classes = { cpk.iqh.rb() },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Content = new TextBlock { Text = $"{cpk.iqh.zO()}{w.Text}", TextWrapping = TextWrapping.Wrap },
                IsEnabled = w.Target.Length > 0,
            };
            if (btn.Content is TextBlock inner) inner.Bind(TextBlock.ForegroundProperty, inner.GetResourceObservable(cpk.iqh.RG()));
            ToolTip.SetTip(btn, w.Target.Length > 0 ? cpk.iqh.ahP() : w.Text);
            btn.Click += (_, _) => { _fLbl.Focus(); GoTo?.Invoke(w); };
            _fieldsHost.Children.Add(btn);
        }
    }

    /// <summary>A theme colour with the given alpha; grey when the resource is missing.</summary>
    private SKColor ThemeColor(string s, byte t)
    {
        // A missing resource, or one that is not a Color (a brush, say), falls back to grey and
        // keeps the given alpha.
        if (!this.TryFindResource(s, ActualThemeVariant, out var v) || v is not Avalonia.Media.Color c) c = Avalonia.Media.Colors.Gray;
        return new SKColor(c.R, c.G, c.B, t);
    }
    /// <summary>Re-renders the current document's pages (<paramref name="s"/>: bring the first find hit into view).</summary>
    private void Rebuild(bool s = false)
    {
        if (Current is not { } doc)
        {
            // With no document, the page list, the view cache and the find count are all emptied,
            // so no leftover page from the last document stays on screen.
            Pages = Array.Empty<DocPage>();
            _pageViews.Clear(); _renderedPages = null;
            _sidePanel.Children.Clear();
            _sidePanel.Children.Add(new TextBlock
            {
                Name = cpk.iqh.ahp(),
                Text = Set.Warnings.FirstOrDefault()?.Text ?? cpk.iqh.ahQ(),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 360,
            });
            _hint.Text = string.Empty;
            return;
        }

        Pages = this.CachedPages(doc);
        // Before the panel is in a window there is nothing to lay out against. _panning records the
        // skipped render so it can be done later.
        if (VisualRoot is null) { _panning = true; return; }
        _panning = false;

        // A fit from before the window had its size still holds the old viewport, so it is redone now.
        if (FitZoom() is { } fit && NeedsRebuild(fit)) SetZoomValue(fit);
        _renderTimer.Stop();
        _sidePanel.RenderTransform = null;
        // New pages from a fresh layout make every cached view stale, so the cache and the stack
        // are dropped together. This keeps _pageViews and _sidePanel.Children in step by index.
        if (!ReferenceEquals(Pages, _renderedPages)) { _pageViews.Clear(); _sidePanel.Children.Clear(); _renderedPages = Pages; }

        var find = (_fLbl.Text ?? string.Empty).Trim();
        var edited = new HashSet<string>(doc.Paragraphs.Where(p => p.Edited).Select(p => p.Id), StringComparer.Ordinal);
        var stale = new HashSet<string>(doc.Paragraphs.Where(p => p.Reviewed && p.Stale).Select(p => p.Id), StringComparer.Ordinal);
        var suggest = new HashSet<string>(GetSuggestions().Select(x => x.ParagraphId), StringComparer.Ordinal);
        var marks = new DocMarks
        {
            Edited = this.ThemeColor(cpk.iqh.ahq(), 0xFF),
            Stale = this.ThemeColor(cpk.iqh.ahR(), 0xFF),
            Suggested = this.ThemeColor(cpk.iqh.ahq(), 0x3C),
            Highlight = this.ThemeColor(cpk.iqh.ahR(), 0x6E),
            Selected = this.ThemeColor(cpk.iqh.ahr(), 0x2D),
            Found = this.ThemeColor(cpk.iqh.ahR(), 0x96),
            EditedIds = edited, StaleIds = stale, SuggestedIds = suggest,
            HighlightIds = _dirtyFields,
            SelectedId = _lastExportPath,
            Find = find.Length > 1 ? find : null,
        };

        // Reconcile page by page. Each page's view is reused while the page is the same object and
        // repainted only when its own marks differ, so an edit on one page leaves the others alone.
        var hits = 0; Border? first = null;
        for (var ix = 0; ix < Pages.Count; ix++)
        {
            var page = Pages[ix];
            var mine = this.PageFrameKey(page, marks);
            Border frame;
            // The view is reused only while the laid-out page is the very same object. A fresh
            // layout gives new page objects, so every view is rebuilt.
            if (ix < _pageViews.Count && ReferenceEquals(_pageViews[ix].View.Page, page))
            {
                (var view, frame) = _pageViews[ix];
                view.Update(marks, mine);
                view.SetZoom(_zoom);
            }
            else
            {
                var v = new DocPageView(page, marks, mine) { Name = $"{cpk.iqh.ahS()}{page.Number}", Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
                v.SetZoom(_zoom);
                v.PointerPressed += (_, e) => OnPageClick(v, e);
                // The slot already has a frame, so only its child is swapped and the frame keeps
                // its place in the stack.
                if (ix < _pageViews.Count) { frame = _pageViews[ix].Frame; frame.Child = v; _pageViews[ix] = (v, frame); }
                else
                {
                    frame = new Border { Child = v, BorderThickness = new Thickness(1) };
                    frame.Bind(Border.BorderBrushProperty, frame.GetResourceObservable(cpk.iqh.rD()));
                    _pageViews.Add((v, frame));
                    _sidePanel.Children.Add(frame);
                }
            }

            if (marks.Find is { } query)
            {
                var matches = page.Items.Count(d => MatchesFind(d, query));
                hits += matches;
                if (matches > 0 && first is null) first = frame;
            }
        }
        _hint.Text = marks.Find is null ? string.Empty : hits == 1 ? cpk.iqh.ahT() : $"{hits}{cpk.iqh.ahs()}";

        // Laying out pulls the scroll back over the whole stack as it is rebuilt.
        // Where the reader had scrolled is what they were reading, so it is put back before the
        // render is flushed; otherwise the view strobes through the top of the page once per layout.
        if (_dragFrom is { } keep)
        {
            // The saved offset is cleared first so it is put back once, not on every later render.
            _dragFrom = null;
            // The layout is forced now so the extent is already the new stack's height when the
            // offset is set. Otherwise the offset would be clamped to the old extent.
            _previewScroll.UpdateLayout();
            _previewScroll.Offset = keep;
        }

        // This is posted at background priority so the frame is scrolled to only after the new
        // pages are laid out.
        if (s && first is not null) Dispatcher.UIThread.Post(first.BringIntoView, DispatcherPriority.Background);
    }

    /// <summary>Lays out a document's pages once and keeps them by the document's id.</summary>
    private IReadOnlyList<DocPage> CachedPages(GeoDoc s)
    {
        // The cache is keyed only by the document id, so a cached layout stays in use until the
        // entry is removed.
        if (_pageCache.TryGetValue(s.Id, out var hit)) return hit;
        var p = DocLayout.Pages(s, _brand, null, CompareSet(Set, _doc()));
        _pageCache[s.Id] = p;
        return p;
    }

    /// <summary>A page's drawn surface depends on the theme, the find text and the marks, so those join
    /// in it; when they are unchanged, the page's previous frame is still right and is reused as it is.</summary>
    private string PageFrameKey(DocPage s, DocMarks t)
    {
        var h = new StringBuilder();
        // The theme and the find text go first because a change to either repaints every page,
        // even one with no marked ids.
        h.Append(ActualThemeVariant).Append('|').Append(t.Find).Append('|');
        // Hits can repeat an id; Distinct keeps the key the same however many times the item
        // appears.
        foreach (var id in s.Hits.Select(d => d.Paragraph).Distinct(StringComparer.Ordinal))
        {
            var b = (t.HighlightIds.Contains(id) ? 1 : 0) | (t.SuggestedIds.Contains(id) ? 2 : 0)
                  | (id == t.SelectedId ? 4 : 0) | (t.EditedIds.Contains(id) ? 8 : 0) | (t.StaleIds.Contains(id) ? 16 : 0);
            if (b != 0) h.Append(id).Append(':').Append(b).Append(';');
        }
        return h.ToString();
    }

    private void BuildPageTools()
    {
        // Page tools.
        _profileCard.Bind(Border.BorderBrushProperty, _profileCard.GetResourceObservable(cpk.iqh.rD()));
        var toPrint = CreateButton(cpk.iqh.aht(), cpk.iqh.ahU(), cpk.iqh.ahu());
        toPrint.Click += OnToggleDetailsClick;
        var flip = CreateButton(cpk.iqh.ahV(), cpk.iqh.ahv(), cpk.iqh.ahW());
        flip.Click += OnKeepMineClick;
        var reset = CreateButton(cpk.iqh.ahw(), cpk.iqh.ahX(), cpk.iqh.ahx());
        reset.Click += OnRevertClick;
        _exportCard.Child = new StackPanel { Spacing = 4, Children =
        {
            new TextBlock { Text = cpk.iqh.ahY(), FontWeight = FontWeight.SemiBold },
            new WrapPanel { Children = { toPrint, flip, reset } },
            _exportText,
        }};
        _exportCard.Bind(Border.BorderBrushProperty, _exportCard.GetResourceObservable(cpk.iqh.RG()));

        var check = CreateButton(cpk.iqh.ahy(), cpk.iqh.tq(), cpk.iqh.ahZ());
        check.Click += OnApplySuggestionsClick;
        var correct = CreateButton(cpk.iqh.ahz(), cpk.iqh.aIA(), cpk.iqh.aIa());
        correct.Click += OnDiscardSuggestionsClick;
        _versionCard.Child = new StackPanel { Spacing = 4, Children =
        {
            _versionText,
            new WrapPanel { Children = { check, correct } },
        }};
        _versionCard.Bind(Border.BorderBrushProperty, _versionCard.GetResourceObservable(cpk.iqh.rd()));

        // On-screen keyboard: none of these are easy to reach on a standard layout.
        var a1 = CreateButton(cpk.iqh.aIB(), cpk.iqh.Fv(), cpk.iqh.aIb()); a1.FontWeight = FontWeight.Bold; a1.Click += OnInsertFieldClick;
        var a2 = CreateButton(cpk.iqh.aIC(), cpk.iqh.aIc(), cpk.iqh.aID()); a2.FontStyle = FontStyle.Italic; a2.Click += OnInsertMarkerClick;
        var aa = new Button { Name = cpk.iqh.aId(), Content = cpk.iqh.adI(), Classes = { cpk.iqh.qd() } };
        ToolTip.SetTip(aa, cpk.iqh.aIE());
        aa.Click += OnCancelEditClick;
        _approveButton.Click += OnApplyEditClick;
        ToolTip.SetTip(_approveButton, cpk.iqh.aIe());
        var a5 = CreateButton(cpk.iqh.aIF(), cpk.iqh.@or(), cpk.iqh.aIf());
        a5.Click += OnCloseEditorClick;
        _rejectButton.Click += OnGoToParagraphClick;
        _fDef.KeyDown += OnEditorKeyDown;
        foreach (var control in new Control[] { a1, a2, aa, _approveButton })
            _insList.Children.Add(control);

        var a7 = CreateButton(cpk.iqh.aIG(), cpk.iqh.aIg(), cpk.iqh.aIH()); a7.Click += OnRestoreVersionClick;
        _fAlign.SelectionChanged += (_, _) => RenderVersionDiff();
        _tpl.SelectionChanged += (_, _) => RenderVersionDiff();
        _rEditCard.Child = new StackPanel { Spacing = 4, Children =
        {
            new TextBlock { Text = cpk.iqh.aIh(), FontWeight = FontWeight.SemiBold },
            new WrapPanel { Children =
            {
                new TextBlock { Text = cpk.iqh.aII(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) },
                _fAlign,
                new TextBlock { Text = cpk.iqh.aIi(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) },
                _tpl,
                a7,
            }},
            _rEditList,
        }};
        _rEditCard.Bind(Border.BorderBrushProperty, _rEditCard.GetResourceObservable(cpk.iqh.rD()));

        _profileCard.Child = new StackPanel { Spacing = 4, Children =
        {
            new DockPanel { Children = { Docked(a5, Dock.Right), _profileText } },
            _licenseText, _exportCard, _versionCard, _rEditCard,
            _fDef, _insList, _rejectButton,
        }};
    }

    /// <summary>Wraps the body editor's selection in the given marker and keeps the wrapped text selected.</summary>
    private void WrapSelection(string s)
    {
        var text = _fDef.Text ?? string.Empty;
        // The selection may run backwards, so the ends are ordered first and then clamped to the
        // text. A stale selection past the end then wraps nothing beyond the text.
        var from = Math.Min(_fDef.SelectionStart, _fDef.SelectionEnd);
        var substr = Math.Max(_fDef.SelectionStart, _fDef.SelectionEnd);
        from = Math.Clamp(from, 0, text.Length);
        substr = Math.Clamp(substr, 0, text.Length);
        // An empty selection inserts the marker twice at the caret. With "abc", the selection 1..2
        // and "*", this gives "a*b*c".
        _fDef.Text = text[..from] + s + text[from..substr] + s + text[substr..];
        // The selection moves right by one marker so it still covers the same text, now inside the
        // markers.
        _fDef.SelectionStart = from + s.Length;
        _fDef.SelectionEnd = substr + s.Length;
        _fDef.Focus(NavigationMethod.Unspecified);
    }
}
