/*
 * Runs a name search over the enabled area layers, reporting progress, errors and counts in the
 * search title, then selects the hits and frames the map on them.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using JalteTia.App.Controls;
using JalteTia.Geo.Areas;

namespace JalteTia.App.Dialogs;

public sealed partial class AreasWindow : UmbrellaWindow
{
    async Task Search(string text)
    {
        var query = text.Trim();
        if (query.Length == 0) return;

        SetSearchTitle("يبحث");

        IReadOnlyList<AreaFeature> found;
        try { found = await _client.SearchAsync(query, _enabledLayers); }
        catch (AreaServiceException error) { SetSearchTitle(error.Message); return; }

        if (found.Count == 0)
        {
            // With no hits, a query tied to a layer that is switched off gets a hint naming that
            // layer.
            var hints = AreaSearch.LayerFor(query) is { } layer && !_enabledLayers.Contains(layer)
                ? $" يُذكر بين {AreaCatalog.Get(layer).The}، يمكنك إظهاره من «المعالَم»."
                : string.Empty;
            SetSearchTitle($"لم يجد شيئاً بذلك الاسم{hints}");
            return;
        }
        SetSearchTitle(found.Count == 1 ? "وجد واحداً" : $"{found.Count.ToString(Culture)} نتيجة");

        _selected.Clear();
        _selected.AddRange(found.Take(20));
        _searchFeature = _selected[0];
        // Frames the union of every hit's bounds, not just the 20 selected; Aggregate relies on
        // the non-empty check above.
        FitTo(found.Select(where => where.Bounds).Aggregate((a, b) => a.Union(b)), 18);
        SelectionChanged();
    }
}
