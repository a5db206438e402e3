using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Localization;
using JalteTia.Geo.Areas;

namespace JalteTia.Assistant.Engineering.Areas;

public static class AreaThemeImport
{
    private const int MaximumThemedFeatures = 10;

    public static string TooMany => $"{StringTable.ResourceText12715()}{MaximumThemedFeatures}{StringTable.ResourceText12716()}";

    // Loads the requested catalog themes for each distinct parcel feature of the selection. Returns the generated theme features plus readable
    // messages for the themes that failed and for the themes that produced nothing.
    public static async Task<(IReadOnlyList<AreaThemeFeature> Themes, IReadOnlyList<string> Failures)> LoadAsync(IReadOnlyList<AreaFeature> features,
        IReadOnlyCollection<string> themeIds,
        Func<string, IReadOnlyCollection<string>, CancellationToken, Task<AreaThemeResult>> load,
        CancellationToken ct = default)
    {
        var featureKeys = new HashSet<string>(themeIds, StringComparer.OrdinalIgnoreCase);
        // Keys are compared case-insensitively, so the first feature of each key is kept and one
        // load call is made per distinct key.
        var imported = features.Where(f => f.LayerId == StringTable.awG()).GroupBy(f => f.Key, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        var pending = AreaCatalog.Themes.Themes.Where(theme => featureKeys.Contains(theme.Id)).ToList();
        // An empty selection or no known requested theme returns nothing, with no messages.
        if (imported.Count == 0 || pending.Count == 0)
            return (Array.Empty<AreaThemeFeature>(), Array.Empty<string>());

        // Too dense a selection is refused before any load call is made.
        if (imported.Count > MaximumThemedFeatures)
            return (Array.Empty<AreaThemeFeature>(), [TooMany + StringTable.StringAt17262()]);

        var accepted = new List<AreaThemeFeature>();
        var failed = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var feature in imported)
        {
            AreaThemeResult result;
            try
            {
                result = await load(feature.Code, [.. pending.Select(theme => theme.Id)], ct).ConfigureAwait(true);
            }
            catch (AreaServiceException exception)
            {
                // A thrown service error marks every pending theme failed for this feature, and
                // the loop moves on to the next feature.
                foreach (var theme in pending)
                    failed.TryAdd(theme.Id, exception.Message);
                continue;
            }

            accepted.AddRange(result.Features);
            foreach (var (themeId, reason) in result.Errors)
                failed.TryAdd(themeId, reason);
        }

        var failures = new List<string>();
        // Messages follow catalog order, not the order of the requested ids.
        foreach (var theme in pending.Where(theme => failed.ContainsKey(theme.Id)))
        {
            var reason = failed[theme.Id];
            failures.Add($"{AreaImport.DecapitalizeFirst(theme.Name)}{StringTable.StringAt17263()}{char.ToLowerInvariant(reason[0])}{reason.Substring(1)}{StringTable.GetString922()}");
        }

        // A theme counts as skipped only if it never failed and no accepted feature carries its
        // id.
        var skipped = pending.Where(theme => !failed.ContainsKey(theme.Id) && !accepted.Any(feature => feature.ThemeId == theme.Id)).Select(theme => AreaImport.DecapitalizeFirst(theme.Name)).ToList();
        if (skipped.Count > 0)
        {
            // For example, three skipped themes come out as "a, b" plus the final joiner plus "c".
            var trailing = skipped.Count == 1 ? skipped[0] : string.Join(StringTable.GetString205(), skipped.Take(skipped.Count - 1)) + StringTable.StringAt17264() + skipped[skipped.Count - 1];
            failures.Add((imported.Count == 1 ? StringTable.StringAt17266() : StringTable.StringAt17265()) + trailing);
        }

        return (accepted, failures);
    }
}
