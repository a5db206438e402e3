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

        SetStatus("يبحث");

        IReadOnlyList<AreaFeature> found;
        try { found = await Service.SearchAsync(query, Shown); }
        catch (AreaServiceException error) { SetStatus(error.Message); return; }

        if (found.Count == 0)
        {
            var hints = AreaSearch.LayerFor(query) is { } layer && !Shown.Contains(layer)
                ? $" يُذكر بين {AreaCatalog.Get(layer).The}، يمكنك إظهاره من «المعالَم»."
                : string.Empty;
            SetStatus($"لم يجد شيئاً بذلك الاسم{hints}");
            return;
        }
        SetStatus(found.Count == 1 ? "وجد واحداً" : $"{found.Count.ToString(Culture)} نتيجة");

        Results.Clear();
        // Only the first 20 results are listed, but the view below is fitted to every result
        // found.
        Results.AddRange(found.Take(20));
        Picked = Results[0];
        // The merged box of all results is passed with 18 to FitTo; Aggregate needs at least one
        // element, which the empty check above ensures.
        FitTo(found.Select(where => where.Box).Aggregate((a, b) => a.Merge(b)), 18);
        RefreshSelection();
    }
}
