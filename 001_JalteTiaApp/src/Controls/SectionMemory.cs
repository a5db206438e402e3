using System;
using System.Collections.Generic;

namespace JalteTia.App.Controls;

/// <summary>
/// Remembers per dialog which sections are open and small values (chosen tab, size, side widths).
/// MainWindow loads both maps from the settings and hands in the handlers that save them again.
/// </summary>
public static class SectionMemory
{
    private static Dictionary<string, bool> s_sections = new(StringComparer.Ordinal);
    private static Dictionary<string, string> s_values = new(StringComparer.Ordinal);

    /// <summary>Called with the whole section map after a section was opened or closed.</summary>
    public static Action<Dictionary<string, bool>>? Dirty { get; set; }

    /// <summary>Called with the whole value map after a value changed.</summary>
    public static Action<Dictionary<string, string>>? ValueDirty { get; set; }

    public static void Load(Dictionary<string, bool>? sections) =>
        s_sections = sections ?? new(StringComparer.Ordinal);

    public static void LoadValues(Dictionary<string, string>? values) =>
        s_values = values ?? new(StringComparer.Ordinal);

    public static bool IsExpanded(string dialog, string key, bool fallback) =>
        s_sections.TryGetValue(Key(dialog, key), out bool open) ? open : fallback;

    public static void Set(string dialog, string key, bool expanded)
    {
        string k = Key(dialog, key);
        if (s_sections.TryGetValue(k, out bool old) && old == expanded) return;
        s_sections[k] = expanded;
        Dirty?.Invoke(s_sections);
    }

    public static string? Value(string dialog, string key) =>
        s_values.TryGetValue(Key(dialog, key), out string? v) ? v : null;

    public static void SetValue(string dialog, string key, string value)
    {
        string k = Key(dialog, key);
        if (s_values.TryGetValue(k, out string? old) && old == value) return;
        s_values[k] = value;
        ValueDirty?.Invoke(s_values);
    }

    private static string Key(string dialog, string key) => dialog + "/" + key;
}
