/*
 * Moves application data between an entity's string map and prefixed XRecords in a CAD object's
 * extended dictionary. ReadAppData collects each prefixed XRecord by name and joins its code-1
 * string entries. WriteAppData compares the entity's map with that read-back and, only when they
 * differ, removes stale records and rewrites changed ones. It splits long values into chunks that
 * ReadAppData joins again in entry order, so values survive a write and read round trip.
 */
using ACadSharp;
using ACadSharp.Objects;

namespace CadConversion;

/// <summary>Данные приложения в расширенном словаре объекта CAD: чтение из файла и запись обратно.</summary>
internal static class AppDataBridge
{
    /// <summary>Наибольшая длина фрагмента значения в одной строковой записи XRecord.</summary>
    private const int MaxEntryLength = 250;

    /// <summary>Записи расширенного словаря объекта с префиксом приложения: имя записи → склеенные строковые значения (код 1); <c>null</c> — словаря или таких записей нет.</summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, string> ReadAppData(ACadSharp.CadObject cadObject)
    {
        // With no extended dictionary there is no application data, and callers get null rather
        // than an empty map.
        ACadSharp.Objects.CadDictionary dictionary = cadObject.XDictionary;
        if (dictionary == null)
        {
            return null;
        }
        System.Collections.Generic.Dictionary<string, string> result = null;
        // Only entry names that start with the application prefix are considered, and the
        // comparison is ordinal, so case matters; all other entries are ignored.
        foreach (string name in System.Linq.Enumerable.Where((System.Collections.Generic.IEnumerable<string>)dictionary.EntryNames, (System.Func<string, bool>)((string entryName) => entryName.StartsWith(Resources.StringTable.GetString773(), System.StringComparison.Ordinal))))
        {
            // Prefixed entries that are not XRecords are skipped.
            if (dictionary.TryGetEntry(name, out ACadSharp.Objects.XRecord record))
            {
                // The map is created lazily, so a dictionary with no matching XRecords still
                // yields null.
                if (result == null)
                {
                    result = new System.Collections.Generic.Dictionary<string, string>((System.Collections.Generic.IEqualityComparer<string>)System.StringComparer.Ordinal);
                }
                // Only group code 1 entries count, and a non-string value adds an empty string.
                // Chunks of 250, 250 and 100 characters join back into one 600-character value.
                result[name] = string.Concat(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(record.Entries, (System.Func<ACadSharp.Objects.XRecord.Entry, bool>)((ACadSharp.Objects.XRecord.Entry entry) => entry.Code == 1)), (System.Func<ACadSharp.Objects.XRecord.Entry, string>)((ACadSharp.Objects.XRecord.Entry entry) => entry.Value as string ?? string.Empty)));
            }
        }
        return result;
    }

    /// <summary>Выравнивает записи приложения в словаре объекта CAD по <see cref="JalteTia.Core.Entities.Entity.AppData"/>: удаляет то, чего в сущности нет, добавляет и перезаписывает изменённое (с нарезанием длинных значений на фрагменты по <see cref="MaxEntryLength"/>), создаёт <c>XDictionary</c> при необходимости.</summary>
    public static void WriteAppData(JalteTia.Core.Entities.Entity entity, ACadSharp.CadObject cadObject)
    {
        // Both sides fall back to empty maps, so a missing AppData or a missing dictionary both
        // mean no records.
        System.Collections.Generic.IReadOnlyDictionary<string, string> currentValues = entity.AppData ?? new System.Collections.Generic.Dictionary<string, string>();
        System.Collections.Generic.IReadOnlyDictionary<string, string> expectedValues = ReadAppData(cadObject) ?? new System.Collections.Generic.Dictionary<string, string>();
        // When the counts match and every entity pair has the same stored value, the maps are
        // equal and nothing is touched; no XDictionary is created either.
        if (currentValues.Count == expectedValues.Count && System.Linq.Enumerable.All(currentValues, (System.Collections.Generic.KeyValuePair<string, string> pair) => expectedValues.TryGetValue(pair.Key, out string stored) && stored == pair.Value))
        {
            return;
        }

        ACadSharp.Objects.CadDictionary dictionary = cadObject.XDictionary ?? cadObject.CreateExtendedDictionary();
        // Records present in the file but absent from the entity are removed first.
        foreach (string name in System.Linq.Enumerable.Where(expectedValues.Keys, (System.Func<string, bool>)((string key) => !currentValues.ContainsKey(key))))
        {
            dictionary.Remove(name);
        }
        foreach ((string key, string value) in currentValues)
        {
            if (!expectedValues.TryGetValue(key, out string stored) || stored != value)
            {
                dictionary.Remove(key);
                ACadSharp.Objects.XRecord record = new(key);
                // A 600-character value yields substrings starting at 0, 250 and 500, with lengths
                // 250, 250 and 100.
                for (int i = 0; i < value.Length; i += MaxEntryLength)
                {
                    record.CreateEntry(1, (object)value.Substring(i, System.Math.Min(MaxEntryLength, value.Length - i)));
                }
                // An empty value produces no chunk in the loop, so one empty entry keeps the
                // record, and it reads back as an empty string.
                if (value.Length == 0)
                {
                    record.CreateEntry(1, (object)string.Empty);
                }
                dictionary.Add(key, (ACadSharp.Objects.NonGraphicalObject)record);
            }
        }
    }
}
