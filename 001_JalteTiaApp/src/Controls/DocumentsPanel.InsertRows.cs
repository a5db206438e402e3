/*
 * Holds the per-row handlers and small helper types behind the structure list of the documents
 * panel. Row buttons and insert options only forward to panel methods such as MoveBlock,
 * EditBlockAsync, RemoveUnit and InsertAsync. Several step types wrap a DocStructure call as a
 * DocState-to-DocState transform with a timestamp captured up front. Editing and page inserts
 * first go through the optional PickImage delegate, and the situation map handler either writes
 * the chosen key in a document transaction or hands it to FetchUrbanSituation.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Styling;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Core.Model.Editing;

namespace JalteTia.App.Controls;

public sealed partial class DocumentsPanel : DockPanel
{
    private sealed partial class StructureRow
    {
        /// <summary>
        /// MoveUp passes -1 and MoveDown passes 1 as the shift for this row's UnitId.
        /// </summary>
        internal void MoveUp(object? s, RoutedEventArgs e)
        {
            Panel.MoveBlock(UnitId, -1);
        }
        internal void MoveDown(object? s, RoutedEventArgs e)
        {
            Panel.MoveBlock(UnitId, 1);
        }
        /// <summary>
        /// Declared async void to fit the event handler signature; the row's Insert is the block
        /// handed to the edit flow.
        /// </summary>
        internal async void EditBlock(object? s, RoutedEventArgs e)
        {
            await Panel.EditBlockAsync(Insert);
        }
        internal void RemoveBlock(object? s, RoutedEventArgs e)
        {
            // A row with an insert removes by UnitId, otherwise by ParagraphId.
            Panel.RemoveUnit(Insert != null ? UnitId : ParagraphId);
        }
    }
    /// <summary>
    /// Pairs a row with whether a new block goes after or before that row's paragraph.
    /// </summary>
    private sealed class InsertPlacement
    {
        public bool After;
        public StructureRow Row;
    }
    private sealed class InsertOption
    {
        public DocInsertKind Kind;
        public InsertPlacement Placement;
        /// <summary>
        /// Inserts Kind anchored on the row's ParagraphId; the id that InsertAsync returns is
        /// discarded here.
        /// </summary>
        internal async void Click(object? s, RoutedEventArgs e)
        {
            await Placement.Row.Panel.InsertAsync(Kind, Placement.Row.ParagraphId, Placement.After);
        }
    }
    /// <summary>
    /// Captures the insert and its time, so every call to Apply uses the same timestamp.
    /// </summary>
    private sealed class InsertStep
    {
        public DocInsert Insert;
        public DateTime Time;
        internal DocState Apply(DocState state)
        {
            return DocStructure.Insert(state, Insert, Time);
        }
    }
    /// <summary>
    /// Compares the units of both paragraph ids, so any paragraph in the same unit as ParagraphId
    /// matches, not only that paragraph.
    /// </summary>
    private sealed class UnitMatch
    {
        public string ParagraphId;
        internal bool Matches(DocParagraph paragraph)
        {
            return DocStructure.UnitOf(paragraph.Id) == DocStructure.UnitOf(ParagraphId);
        }
    }
    /// <summary>
    /// Apply ignores its input and returns the stored State, replacing the current state wholesale.
    /// </summary>
    private sealed class StateSnapshot
    {
        public DocState State;
        internal DocState Apply(DocState state)
        {
            return State;
        }
    }
    private sealed class RemoveStep
    {
        public string Id;
        public DateTime Time;
        internal DocState Apply(DocState state)
        {
            return DocStructure.Remove(state, Id, DocOrigin.User, Time);
        }
    }
    /// <summary>
    /// Folds every id in Doc.Removed over the state in order, restoring each with DocOrigin.User
    /// and the one captured Time.
    /// </summary>
    private sealed class RestoreStep
    {
        public GeoDoc Doc;
        public DateTime Time;
        public Func<DocState, string, DocState> Restore;
        internal DocState Apply(DocState state)
        {
            // When Restore is null, the two-argument Apply overload is bound and cached in
            // Restore; a Restore set beforehand is used instead.
            return Doc.Removed.Aggregate(state, Restore ??= Apply);
        }
        internal DocState Apply(DocState state, string id)
        {
            return DocStructure.Restore(state, id, DocOrigin.User, Time);
        }
    }
    /// <summary>
    /// Unlike UnitMatch, this needs an exact ParagraphId match.
    /// </summary>
    private sealed class SuggestionMatch
    {
        public string ParagraphId;
        internal bool Matches(DocSuggestion suggestion)
        {
            return suggestion.ParagraphId == ParagraphId;
        }
    }
    private struct TextCapture
    {
        public string Text;
    }
    private struct ThemeScope
    {
        public IResourceHost Host;
        public ThemeVariant Theme;
    }
    private enum ZoomFit
    {
        None,
        Width,
        Page
    }

    /// <summary>
    /// Makes no change when no PickImage delegate is set or the picker returns null.
    /// </summary>
    private async Task EditBlockAsync(DocInsert insert)
    {
        var pick = PickImage;
        if (pick == null)
        {
            return;
        }
        var picked = await pick(insert);
        if (picked == null)
        {
            return;
        }
        // Read after the picker finishes; the with expression gives a copy whose Origin is User
        // and leaves picked unchanged.
        DateTime now = DateTime.Now;
        MutateState(state => DocStructure.Update(state, picked with { Origin = DocOrigin.User }, DocOrigin.User, now));
    }

    /// <summary>
    /// Only Pagina goes through the picker, seeded with an empty Id and DocumentId; other kinds
    /// reach InsertBlock with picked still null. Returns null when the picker is missing or
    /// cancelled.
    /// </summary>
    private async Task<string?> InsertAsync(DocInsertKind kind, string anchor, bool after)
    {
        DocInsert? picked = null;
        if (kind == DocInsertKind.Pagina)
        {
            var pick = PickImage;
            if (pick == null)
            {
                return null;
            }
            picked = await pick(new DocInsert
            {
                Id = string.Empty,
                DocumentId = string.Empty,
                Kind = DocInsertKind.Pagina
            });
            if (picked == null)
            {
                return null;
            }
        }
        return InsertBlock(kind, anchor, after, picked);
    }

    private async void OnSituationMapChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores the change while busy or before the urban data is ready, and stops when there is
        // no document, active urban item or string selection.
        if (_busy || !_urbanReady)
        {
            return;
        }
        JalteTia.Core.Model.Document? document = _doc();
        if (document == null)
        {
            return;
        }
        UrbanItem? urbanItem = UrbanStore.Active(document);
        if (urbanItem == null)
        {
            return;
        }
        if (_versionPick.SelectedItem is not string selected)
        {
            return;
        }
        // Falls back to UrbanSituationMap.Drawing when the selection matches no known key, comparing
        // keys case-insensitively, so the stored value is always one of the listed keys.
        string key = UrbanSituationMap.All.FirstOrDefault(option => string.Equals(option.Key, selected, StringComparison.OrdinalIgnoreCase))?.Key ?? UrbanSituationMap.Drawing;
        // Compares against the normalized stored value, so a selection equivalent to it neither
        // writes nor fetches.
        if (key == UrbanSituationMap.Normalize(urbanItem.Data.SituationMap))
        {
            return;
        }
        // An empty key is stored directly in a transaction. Any other key goes to
        // FetchUrbanSituation, and nothing is stored here when that delegate is unset.
        if (key.Length == 0)
        {
            urbanItem.Data.SituationMap = key;
            using (Transaction transaction = document.StartTransaction(UrbanDrawing.CZh))
            {
                UrbanStore.Write(transaction, urbanItem.Entity, urbanItem.Data, true);
                transaction.Commit();
            }
        }
        else
        {
            Func<string, Task>? fetch = FetchUrbanSituation;
            if (fetch != null)
            {
                // The picker stays disabled during the fetch and is re-enabled in finally, even if
                // the fetch throws.
                _versionPick.IsEnabled = false;
                try
                {
                    await fetch(key);
                }
                finally
                {
                    _versionPick.IsEnabled = true;
                }
            }
        }
        // Runs after either branch, including when no fetch delegate was set.
        SyncPlanControls();
        RefreshLive();
    }
}
