using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Compose;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.App.Commands;

namespace JalteTia.App.Controls;

public sealed partial class DocumentsPanel : DockPanel
{
    /// <summary>The change board's rows over the current document.</summary>
    public IReadOnlyList<DocChange> Changes => _rEditItems;

    /// <summary>The data written alongside an accepted suggestion, inside the
    /// same transaction.</summary>
    public Action<Transaction, IReadOnlyList<(string ParagraphId, string Data)>>? ApplyData
    {
        get => _onEditorReview;
        init => _onEditorReview = value;
    }

    /// <summary>Whether the compare colors are shown over the document.</summary>
    public bool ShowCompare
    {
        get => _titleCheck.IsChecked.GetValueOrDefault();
        set => _titleCheck.IsChecked = value;
    }

    /// <summary>The host's export of the change board.</summary>
    public Func<Task>? ExportChanges
    {
        get => _onReviewBack;
        set => _onReviewBack = value;
    }

    /// <summary>Applies an edit box's full text as the selected paragraph; an
    /// unchanged text leaves the document as it is.</summary>
    public void ApplyEdit(string text,
        DocOrigin origin = DocOrigin.Model)
    {
        // Only an editable paragraph in the current set takes an edit; a stale selection or a
        // locked paragraph is ignored.
        if (_lastExportPath is not { } paragraphId ||
            Set.FindParagraph(paragraphId) is not { Item2: { Editable: true } paragraph }) return;

        // The typed text is compared after normalizing, so input that differs from the paragraph
        // only in what Normalize removes makes no edit and no commit.
        if (DocEditing.Normalize(text) == paragraph.Text) return;
        var at = DateTime.Now;
        MutateState(state => DocEditing.Edit(state, paragraph, text, origin, at));
    }

    /// <summary>Restores the selected paragraph's generated value.</summary>
    public void Revert()
    {
        if (_lastExportPath is not { } paragraphId) return;
        var at = DateTime.Now;
        // A paragraph no longer in the set passes a null generated value to Revert.
        var generated = Set.FindParagraph(paragraphId)?.Item2.Generated;
        MutateState(state => DocEditing.Revert(state, paragraphId, DocOrigin.User, at, generated));
    }

    /// <summary>Keeps the selected paragraph's own edit.</summary>
    public void KeepMine()
    {
        // Keep-mine needs the paragraph to have an edit of its own in the stored state; without
        // one the call does nothing.
        if (_lastExportPath is not { } paragraphId ||
            Set.FindParagraph(paragraphId) is not { } found ||
            _doc() is not { } document ||
            !DocState.Read(document, StateRecord).Edits.TryGetValue(paragraphId,
                out var mine)) return;

        MutateState(state => state.WithEdit(paragraphId, mine with { Base = found.Item2.Generated }));
    }

    /// <param name="accept">Accept also writes the suggestion's data through
    /// <see cref="ApplyData"/> in the same commit.</param>
    public void ResolveSuggestions(string? paragraphId, bool accept)
    {
        var document = _doc();
        // With no suggestion on the given paragraph (no id: on any) there is nothing to resolve,
        // and no transaction is opened.
        if (document is null ||
            !DocState.Read(document, StateRecord).Suggestions.Any(
                s => paragraphId is null || s.ParagraphId == paragraphId)) return;

        var at = DateTime.Now;
        var ids = paragraphId is null ? null : new[] { paragraphId };
        // Data is read from the state before Resolve runs, so it reflects the suggestions as they
        // stood before being resolved. A reject writes no data.
        IReadOnlyList<(string ParagraphId, string Data)> data = accept
            ? DocEditing.DataOf(DocState.Read(document, StateRecord), ids)
            : Array.Empty<(string, string)>();
        // The state write and the suggestion's data share one transaction, so an accepted
        // suggestion lands as a single commit with its data or not at all.
        using (var transaction = document.StartTransaction(CommitTitle))
        {
            var written = DocState.Write(transaction, document,
                DocEditing.Resolve(DocState.Read(document, StateRecord), Set, ids, accept, at),
                StateRecord);
            if (data.Count > 0)
                ApplyData?.Invoke(transaction, data);
            // Nothing is committed when the state did not change and there was no data; disposing
            // the uncommitted transaction leaves the document untouched.
            if (written || data.Count > 0)
                transaction.Commit();
        }
        RefreshNow();
    }

    /// <summary>The suggestions the current document holds — empty when there
    /// is no document.</summary>
    private IReadOnlyList<DocSuggestion> GetSuggestions()
    {
        var document = _doc();
        return document is null
            ? Array.Empty<DocSuggestion>()
            : DocState.Read(document, StateRecord).Suggestions;
    }

    /// <summary>A mutation of the current document's state, committed only when
    /// it changes something; the panel refreshes either way.</summary>
    private void MutateState(Func<DocState, DocState> mutate)
    {
        var document = _doc();
        if (document is null) return;

        using (var transaction = document.StartTransaction(CommitTitle))
        {
            if (DocState.Write(transaction, document,
                    mutate(DocState.Read(document, StateRecord)), StateRecord))
                transaction.Commit();
        }
        RefreshNow();
    }

    private IEnumerable<GeoDoc> Documents(DocKind kind)
        => Set.Documents.Where(d => d.Kind == kind);

    private void ApplyKindHighlight()
    {
        foreach (var (kind, button) in _kindToggles)
        {
            button.IsChecked = kind == _curKind;
            var documents = Documents(kind).Count();
            var baseTitle = TabTitles.First(t => t.Item1 == kind).Item2;
            // The count is added only for the kinds with several documents, and only when there is
            // at least one, e.g. "title (3)".
            button.Content = baseTitle + (kind is DocKind.LotStatement or DocKind.Boundaries or DocKind.Confrontations && documents > 0
                ? $" ({documents})"
                : string.Empty);
        }
    }

    private void RefreshSelector()
    {
        // The flag stays set while the pickers' sources and indexes are reassigned, and the
        // finally block clears it even when a refresh throws.
        _isExporting = true;
        try
        {
            var current = Current;
            if (current is not null && current.Kind == _curKind) _curTemplate = current.Id;

            if (_isReurb && _curKind is DocKind.Memorial or DocKind.Names && _doc() is { } lotDocument)
            {
                // The lot pick, in lot order; with no lot selected yet the
                // first one is taken.
                var choices = ReurbContext.Of(lotDocument).Ordered()
                    .Select(l => new LotChoice(l.Polyline.Handle, l.Title)).ToList();
                _kind.ItemsSource = choices;
                _kind.SelectedIndex = choices.FindIndex(
                    c => c.Handle == _followedLot);
                // A remembered lot that is not among the choices, or none at all, falls back to
                // the first lot so the picker never stands empty while lots exist.
                if (_kind.SelectedIndex < 0 && choices.Count > 0)
                {
                    _followedLot = choices[0].Handle;
                    _kind.SelectedIndex = 0;
                }
                _kind.IsVisible = choices.Count > 0;
                _docList.IsVisible = false;
            }
            else if (_isReurb && _curKind is DocKind.Boundaries or DocKind.Confrontations)
            {
                // These kinds pick among their own documents.
                var documents = Documents(_curKind).ToList();
                _docList.ItemsSource = documents.Select(d => d.Label).ToList();
                _docList.SelectedIndex = documents.FindIndex(d => d.Id == _curTemplate);
                _docList.IsVisible = documents.Count > 0;
                _kind.IsVisible = false;
            }
            else
            {
                // The code pick for the surface kind and the lot pick for the
                // lot statements, each shown only for its own kind.
                var surface = Documents(DocKind.Surface).ToList();
                _kind.ItemsSource = surface.Select(d => d.Label).ToList();
                _kind.SelectedIndex = surface.FindIndex(d => d.Id == _curTemplate);
                // The code picker shows only when the surface kind has more than one document to
                // choose among.
                _kind.IsVisible = _curKind == DocKind.Surface && surface.Count > 1;
                var lots = Documents(DocKind.LotStatement).ToList();
                _docList.ItemsSource = lots.Select(d => d.Label).ToList();
                _docList.SelectedIndex = lots.FindIndex(d => d.Id == _curTemplate);
                _docList.IsVisible = _curKind == DocKind.LotStatement && lots.Count > 0;
            }

            ApplyKindHighlight();
            RefreshFooter();

            // The suggestion block shows while there is at least one.
            var suggestions = GetSuggestions().Count;
            _versionList.IsVisible = suggestions > 0;
            if (_versionList.Children[0] is TextBlock count)
                count.Text = suggestions == 1
                    ? Res.DpOneSuggestion
                    : $"{suggestions} {Res.DpSuggestionsSuffix}";
            RefreshChanges();
        }
        finally { _isExporting = false; }
    }

    // ── compare ──────────────────────────────────────────────────────────

    private void BuildChangeBoard()
    {
        var first = CreateButton(Res.DpBoard1a, Res.DpBoard1b, Res.DpBoard1c);
        first.Click += OnPreviousChangeClick;
        var second = CreateButton(Res.DpBoard2a, Res.DpBoard2b, Res.DpBoard2c);
        second.Click += OnNextChangeClick;
        var third = CreateButton(Res.DpBoard3a, Res.DpBoard3b, Res.DpBoard3c);
        third.Click += (_, _) => OnExportChanges();
        _fType.SelectionChanged += (_, _) => RefreshChanges();
        _titleCheck.IsCheckedChanged += OnClearPageCacheClick;
        _fList.SelectionChanged += OnChangeSelectionChanged;

        var bar = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { first, second, _fType, _titleCheck, third },
        };
        foreach (var control in bar.Children.OfType<Control>())
        {
            control.Margin = new Thickness(0, 0, 4, 2);
            control.VerticalAlignment = VerticalAlignment.Center;
        }

        _tplExp.Content = new StackPanel
        {
            Spacing = 2,
            Children = { bar, _fList },
        };
        _tplExp.Margin = new Thickness(6, 0);
    }

    /// <summary>Rebuilds the change board: its rows, the counts on its header,
    /// and the list under the current filter.</summary>
    private void RefreshChanges()
    {
        var document = _doc();
        _rEditItems = document is not null
            ? DocChanges.Of(Set, DocState.Read(document, StateRecord), null)
            : Array.Empty<DocChange>();

        // Every row that is not a plain edit counts as revealed in the header.
        var revealed = _rEditItems.Count(DocChanges.IsReveal);
        _tplExp.IsVisible = _rEditItems.Count > 0;
        _tplExp.Header = $"{(_rEditItems.Count == 1 ? Res.DpOneChange : $"{_rEditItems.Count} {Res.DpChanges}")}{Res.Sep}{(revealed == 1 ? Res.DpOneReveal : $"{revealed} {Res.DpReveals}")}";

        // The guard flag is saved and restored rather than cleared, because RefreshSelector calls
        // this while it already holds the flag; clearing it here would end that guard early.
        var opening = _isExporting;
        _isExporting = true;
        try
        {
            var rows = FilteredRows();
            _fList.ItemsSource = rows.Select(c => new TextBlock
            {
                Text = DocChanges.Describe(c) + Res.Sep +
                       c.At.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            }).ToList();
            // Resetting the list's selection raises SelectionChanged; the flag set above marks
            // that as a refresh rather than a user pick.
            _fList.SelectedIndex = rows.FindIndex(c => c.ParagraphId == _lastExportPath);
        }
        finally { _isExporting = opening; }
    }

    private List<DocChange> FilteredRows() => _fType.SelectedIndex switch
    {
        1 => _rEditItems.Where(DocChanges.IsChange).ToList(),
        2 => _rEditItems.Where(DocChanges.IsReveal).ToList(),
        3 => _rEditItems.Where(DocChanges.IsBlank).ToList(),
        _ => _rEditItems.ToList(),
    };

    /// <summary>Walks the change board's rows one by one, wrapping around; a
    /// filter that hides every row leaves it standing.</summary>
    public void StepChange(int step)
    {
        var rows = FilteredRows();
        if (rows.Count == 0) return;

        var at = rows.FindIndex(c => c.ParagraphId == _lastExportPath);
        // A paragraph not on the filtered list starts the walk at the first row going forward or
        // the last row going back.
        var index = at < 0
            ? (step > 0 ? 0 : rows.Count - 1)
            : (at + step + rows.Count) % rows.Count;
        ShowChange(rows[index]);
    }

    /// <summary>Selects the changed paragraph, then shows the change at
    /// background priority, after the view has been laid out.</summary>
    private void ShowChange(DocChange change)
    {
        Select(change.ParagraphId);
        // Background priority runs the compare and the blink after layout, once the selected
        // paragraph's spot exists to be found.
        Dispatcher.UIThread.Post(() =>
        {
            ShowCompareChange(change);
            ResolveSpot(change.ParagraphId)?.BringIntoView();
        }, DispatcherPriority.Background);
    }

    /// <summary>The compare colors, looked up in the host's resources for the
    /// theme.</summary>
    public static DocCompareColors CompareColors(IResourceHost host, ThemeVariant theme)
    {
        return new(CompChange.At(host, theme), CompChangeStroke.At(host, theme),
            CompReveal.At(host, theme), CompRevealStroke.At(host, theme),
            CompBlank.At(host, theme), CompBlankStroke.At(host, theme),
            CompSpot.At(host, theme));
    }

    private DocCompareSet? CompareSet(DocSet set, Document? document)
    {
        if (!ShowCompare || document is null) return null;

        var delta = DocChanges.Of(set, DocState.Read(document, StateRecord), null);
        // With no changes there is no compare set, so nothing is colored even while compare is
        // shown.
        return delta.Count > 0
            ? new(delta.ToDictionary(c => c.ParagraphId, StringComparer.Ordinal),
                  CompareColors(this, ActualThemeVariant))
            : null;
    }
}
