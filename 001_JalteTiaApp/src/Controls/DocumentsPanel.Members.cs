using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;

namespace JalteTia.App.Controls;

/// <summary>
/// Small helpers, records and state the other DocumentsPanel parts share.
/// </summary>
public sealed partial class DocumentsPanel
{
    /// <summary>Set once the urban plan controls have been synced from the drawing; until then the
    /// situation-map combo's changes are not user choices.</summary>
    private bool _urbanReady;

    /// <summary>A one-line text box with the given watermark.</summary>
    private static TextBox Txt(string watermark) => new() { Watermark = watermark };

    /// <summary>A toolbar button: text, tooltip and name (the order <see cref="CreateButton"/> takes differs).</summary>
    private static Button ToolButton(string content, string tip, string name) => CreateButton(name, content, tip);

    /// <summary>The pages area with nothing in it; with <paramref name="empty"/> a placeholder line shows.</summary>
    private void SetEmpty(bool empty)
    {
        _sidePanel.Children.Clear();
        _pageViews.Clear();
        _renderedPages = null;
        if (empty)
        {
            _sidePanel.Children.Add(new TextBlock { Text = cpk.iqh.ahQ(), TextWrapping = TextWrapping.Wrap, MaxWidth = 360 });
        }
    }

    private void ResetScroll() => _previewScroll.Offset = default;

    /// <summary>Drops the progress of a build that a newer generation replaces; the running build
    /// sees the bumped generation and discards its result.</summary>
    private void CancelPending() => HideProgress();

    /// <summary>The compare colouring the background layout bakes into the pages.</summary>
    private DocCompareSet? CheapSet(DocSet set, Document doc) => CompareSet(set, doc);

    /// <summary>The documents whose pages the build lays out: one per tab.</summary>
    private List<GeoDoc> Solids(DocSet set) => PickDocuments(set);

    /// <summary>Lays out <paramref name="solids"/> off the UI thread, one document at a time with
    /// progress, and completes the set unless a newer generation started meanwhile.</summary>
    private async Task CalculateQuickAsync(DocSet set, DocCompareSet? compare, List<GeoDoc> solids, DocBrand brand, int generation, Stopwatch watch)
    {
        var pages = new Dictionary<string, IReadOnlyList<DocPage>>(StringComparer.Ordinal);
        for (var i = 0; i < solids.Count; i++)
        {
            if (generation != _pageIx) return;
            var doc = solids[i];
            ShowProgress(doc, i, solids.Count);
            pages[doc.Id] = await Task.Run(() => DocLayout.Pages(doc, brand, null, compare));
        }

        if (generation != _pageIx) return;
        HideProgress();
        _pageCount = generation - 1;
        Complete(set, brand, pages);
        RefreshWarnings();
        LastBuild = watch.Elapsed;
    }

    /// <summary>The undo name of the panel's edits.</summary>
    private static string CommitTitle => DocState.UndoName;

    /// <summary>The suggestion row shows while the document holds a suggestion.</summary>
    private void RefreshLineRow() => _versionList.IsVisible = GetSuggestions().Count > 0;

    /// <summary>Turns the compare colours on, so the change being shown is coloured on its page.</summary>
    private void ShowCompareChange(DocChange change)
    {
        if (!ShowCompare) ShowCompare = true;
    }

    /// <summary>The frame of the page that holds the paragraph; null when no page shows it.</summary>
    private Border? ResolveSpot(string paragraphId)
        => _pageViews.FirstOrDefault(p => p.View.Page.Hits.Any(h => h.Paragraph == paragraphId)).Frame;

    /// <summary>A click on a page selects the paragraph under the pointer (none: clears the selection).</summary>
    private void OnPageClick(DocPageView view, PointerPressedEventArgs e)
    {
        var at = view.ToPage(e.GetPosition(view));
        Select(view.Page.Hits.FirstOrDefault(h => h.Rect.Contains(at.X, at.Y))?.Paragraph);
    }

    /// <summary>Whether a drawn piece of a page holds the find text (case ignored).</summary>
    private static bool MatchesFind(DocDraw draw, string query)
        => draw.Text.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>A colour given as six hex digits (see <see cref="ResourceHex"/>) as a brush.</summary>
    private static IBrush BrushOf(string hex) => HexBrush(hex);

    /// <summary>A compare colour's theme resource key; <see cref="At"/> reads it as hex for the theme.</summary>
    private sealed record CompKey(string Key)
    {
        public string At(IResourceHost host, ThemeVariant theme) => ResourceHex(Key, host, theme);
    }

    private static readonly CompKey CompChange = new(nameof(CompChange)), CompChangeStroke = new(nameof(CompChangeStroke)),
        CompReveal = new(nameof(CompReveal)), CompRevealStroke = new(nameof(CompRevealStroke)),
        CompBlank = new(nameof(CompBlank)), CompBlankStroke = new(nameof(CompBlankStroke)), CompSpot = new(nameof(CompSpot));

    /// <summary>Writes the option controls back into the document's options, in one undo step; loading
    /// (the <c>_isExporting</c> guard) writes nothing.</summary>
    private void SaveOptions()
    {
        if (_isExporting || _doc() is not { } document) return;
        var state = DocState.Read(document, cpk.iqh.UF());
        var options = state.Options with
        {
            WholeProperty = _drawingsSif.IsChecked == true,
            VertexTable = _drawingsMarkers.IsChecked == true,
            OwnerSignsMemorial = _drawingsHyd.IsChecked == true,
            ReservoirLevel = (double)(_fImgW.Value ?? 0m),
            Date = DateTime.TryParse(_fMulti.Text, out var date) ? date : null,
            SketchMemorial = _drawingsPrintVisible.IsChecked == true,
            SketchCarta = _drawingsPrintAssistant.IsChecked == true,
            PublicsOut = _fieldEditor.Children.OfType<CheckBox>().Where(c => c.IsChecked != true).Select(c => (string)c.Tag!).ToList(),
        };
        using (var transaction = document.StartTransaction(CommitTitle))
        {
            if (DocState.Write(transaction, document, state with { Options = options }, cpk.iqh.UF()))
                transaction.Commit();
        }
        RefreshLive();
    }

    /// <summary>The proposal flyout: the company and the document models, each edited in the host.</summary>
    private Flyout BuildProposalFlyout()
    {
        var company = CreateButton("DocProposalCompany", "Empresa...", "Editar a empresa");
        company.Click += (_, _) => OnEditCompanyAndRefresh();
        var models = CreateButton("DocProposalModels", "Modelos...", "Editar os modelos");
        models.Click += (_, _) => OnEditTemplates();
        return new Flyout { Content = new StackPanel { Spacing = 4, Children = { company, models } } };
    }

    /// <summary>A row of the structure list: the panel, the row's unit id, its insert (null: a
    /// generated paragraph) and the paragraph id.</summary>
    private sealed partial class StructureRow
    {
        internal DocumentsPanel Panel = null!;
        internal string UnitId = string.Empty;
        internal DocInsert? Insert;
        internal string ParagraphId = string.Empty;
    }
}
