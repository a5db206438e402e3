using System;
using System.Collections.Generic;

namespace JalteTia.Core.Entities;

/// <summary>App-data surface for <see cref="Entity"/> (split out of its core file).</summary>
public abstract partial class Entity
{
    /// <summary>Prefix every key set through <see cref="SetAppData"/> must carry.</summary>
    public const string AppDataPrefix = "UMB_";

    private IReadOnlyDictionary<string, string>? _appData;

    /// <summary>
    /// App-data map of string entries attached to this entity, with ordinal keys.
    /// <c>null</c> when empty.
    /// </summary>
    public IReadOnlyDictionary<string, string>? AppData
    {
        get => _appData;
        private set => _appData = value;
    }

    /// <summary>Sets an app-data entry; a <c>null</c> value removes the key.</summary>
    public void SetAppData(string name, string? value)
    {
        // The prefix check is ordinal and case-sensitive, so "umb_x" is rejected. GetAppData does
        // no prefix check.
        if (!name.StartsWith(AppDataPrefix, StringComparison.Ordinal))
            throw new ArgumentException($"Umbrella app-data keys must start with \"{AppDataPrefix}\".", nameof(name));

        // Copy-on-write: every change builds a new dictionary, so a map already handed out through
        // AppData never changes underneath its reader.
        var map = AppData == null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(AppData, StringComparer.Ordinal);
        if (value == null) map.Remove(name);
        else map[name] = value;
        // An empty map is stored as null, keeping the documented "null when empty" rule. Removing
        // an absent key leaves AppData null.
        AppData = map.Count == 0 ? null : map;
    }

    /// <summary>Reads an app-data entry, or <c>null</c> when absent.</summary>
    public string? GetAppData(string name) => AppData != null && AppData.TryGetValue(name, out var v) ? v : null;
}
