/*
 * Resolves document texts by key through three layers: an optional per-drawing dictionary, the
 * user texts in the static User property, then the approved templates in DocFactory.Texts. Only
 * the approved templates define which keys exist. Settings conversion keeps just the user edits
 * that differ from approved text, and reading settings migrates old keys and drops unknown ones.
 * Display labels and groups come from splitting a key on dots and matching its segments against
 * StringTable entries. User is shared mutable state read by For and LayerOf, so it should be
 * assigned before lookups.
 */
namespace JalteTia.Assistant.Engineering;

using System;
using System.Collections.Generic;
using System.Linq;
using Localization;


/// <summary>Затверджені тексти документів.</summary>
public static class DocTemplates
{
    /// <summary>Тексти користувача з локальних настройок.</summary>
    public static IReadOnlyDictionary<string, string> User { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Всі затверджені ключі.</summary>
    public static IReadOnlyCollection<string> Keys => [.. DocFactory.Texts.Keys];

    /// <summary>Чи є ключ затвердженим.</summary>
    public static bool Exists(string key) => DocFactory.Texts.ContainsKey(key);

    /// <summary>Текст ключа: креслення, користувач, затверджений шаблон.</summary>
    public static string For(string key, IReadOnlyDictionary<string, string>? drawing = null)
    {
        // A drawing entry wins whenever its key is present, even if its value is an empty string,
        // so a drawing can blank out a user or approved text.
        if (drawing is not null && drawing.TryGetValue(key, out string value))
        {
            return value;
        }
        // User keys are not checked against Exists here, so any key in User returns its text. A
        // key found in no layer yields an empty string rather than null.
        return User.TryGetValue(key, out string? tab) ? tab : DocFactory.Texts.GetValueOrDefault(key, string.Empty);
    }

    /// <summary>Звідки береться текст ключа.</summary>
    public static string LayerOf(string key, IReadOnlyDictionary<string, string>? drawing = null)
    {
        // Checks the layers in the same order as For, so for the same arguments the reported layer
        // is the one For reads its text from.
        if (drawing is not null && drawing.ContainsKey(key))
        {
            return StringTable.GetString1787();
        }
        // A key missing from every layer still reports the approved-template layer, even though
        // For returns an empty string for it.
        return User.ContainsKey(key) ? StringTable.GetString5924() : StringTable.GetString5923();
    }

    /// <summary>Змінні затвердженого тексту ключа.</summary>
    public static IReadOnlyList<string> VariablesOf(string key) => Exists(key) ? DocRender.Variables(DocFactory.Texts[key]) : [];

    /// <summary>Змінні та особи тексту, яких немає в затвердженому тексті ключа.</summary>
    /// <param name="key">Ключ тексту.</param>
    /// <param name="text">Текст документа.</param>
    public static IReadOnlyList<string> Unknown(string key, string text)
    {
        // An unapproved key has no reference text to compare against, so nothing is reported as
        // unknown.
        if (!Exists(key))
        {
            return [];
        }
        string real = DocFactory.Texts[key];
        // Sets of the approved text's variable and person names make each membership test cheap.
        HashSet<string> known = [.. DocRender.Variables(real)];
        HashSet<string> people = [.. DocRender.Persons(real)];
        // Unknown variables come first, each wrapped between two StringTable strings. Unknown
        // persons follow, each with a different StringTable prefix, so callers can tell the two
        // kinds apart in one list.
        List<string> result = [.. DocRender.Variables(text).Where(name => !known.Contains(name)).Select(name => StringTable.GetString4556() + name + StringTable.GetString4558()), .. DocRender.Persons(text).Where(name => !people.Contains(name)).Select(name => StringTable.GetString15325() + name)];
        // The list is wrapped so callers cannot add or remove entries through the returned
        // interface.
        return new System.Collections.ObjectModel.ReadOnlyCollection<string>(result);
    }

    /// <summary>Тексти, що відрізняються від затверджених; null, якщо таких немає.</summary>
    public static Dictionary<string, string>? ToSettings(IReadOnlyDictionary<string, string> texts)
    {
        // Entries with unapproved keys are dropped. The comparison is exact and ordinal, so any
        // change in case or whitespace counts as a difference. Example: {a: approved text, b:
        // edited text, x: anything} with x unapproved gives {b}.
        Dictionary<string, string> result = texts.Where(kv => Exists(kv.Key) && kv.Value != DocFactory.Texts[kv.Key]).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        return result.Count is 0 ? null : result;
    }

    /// <summary>Тексти з локальних настройок із перенесеними ключами.</summary>
    public static Dictionary<string, string> FromSettings(IReadOnlyDictionary<string, string> settings)
    {
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        // A null settings dictionary is treated as empty instead of throwing.
        foreach ((string key, string value) in settings ?? new Dictionary<string, string>())
        {
            // The check is made on the migrated key, so an old-format key survives only if its new
            // form is approved.
            if (Exists(Migrate(key)))
            {
                // If the old and new forms of a key are both stored, they map to the same entry,
                // and whichever is enumerated last overwrites the other.
                result[Migrate(key)] = value;
            }
        }
        return result;
    }

    /// <summary>Переносить ключ старого формату в новий.</summary>
    public static string Migrate(string key)
    {
        // Only keys with exactly four dot-separated segments can be migrated. Any other key is
        // returned unchanged.
        string[] part = key.Split('.');
        // The code segment is dropped. The new key is built from the prefix, a fixed segment, a
        // name segment (one name value is kept, the other is replaced by a fixed string), a
        // separator and the stage. Any failed condition returns the key as it is.
        return part is [string prefix, string code, string stage, string name]
            && (prefix == StringTable.GetString1704() || prefix == StringTable.GetString1705())
            && code == StringTable.GetString40()
            && (stage == StringTable.GetString5925() || stage == StringTable.GetString5926())
            && (name == StringTable.GetString5927() || name == StringTable.GetString4912())
            ? $"{prefix}{StringTable.GetString5928()}{(name == StringTable.GetString4912() ? StringTable.GetString4912() : StringTable.GetString36())}{StringTable.GetString165()}{stage}"
            : key;
    }

    /// <summary>Група у настройці.</summary>
    public static string GroupOf(string key) => key.Split('.')[0] switch
    {
        string group when group == StringTable.GetString1703() => StringTable.GetString5726(),
        string group when group == StringTable.GetString5929() => StringTable.GetString5931(),
        string group when group == StringTable.GetString5930() => StringTable.GetString5932(),
        string group when group == StringTable.GetString1704() => StringTable.GetString5933(),
        _ => StringTable.GetString5728(),
    };

    /// <summary>Назва ключа у списку.</summary>
    public static string LabelOf(string key)
    {
        // Split always returns at least one element, so part[0] is safe even for an empty key.
        string[] part = key.Split('.');
        // Keys in this group bypass the pattern table: an exact match in the variation list is
        // tried first.
        if (part[0] == StringTable.GetString5930())
        {
            // FirstOrDefault on a tuple sequence yields a default tuple whose Item2 is null when
            // nothing matches. That null triggers the fallback to the label of the key's last
            // segment.
            return DocSituations.Variations.FirstOrDefault(v => v.Item1 == key).Item2 ?? DocSituations.LabelOf(part[^1]);
        }
        // Arms are tried in order, so a specific two-segment arm wins over the later
        // wildcard-group arm that matches on the name alone. Keys that match no arm are shown as
        // the raw key.
        return part switch
        {
            [string group, string kind, string stage] when group == StringTable.GetString1703() && kind == StringTable.GetString1928()
                => StringTable.GetString5942() + ResolveSituation(stage),
            [string group, string kind, string stage] when group == StringTable.GetString1703() && kind == StringTable.GetString1389()
                => StringTable.GetString5943() + ResolveSituation(stage),
            [string group, string kind, string stage] when group == StringTable.GetString1703() && kind == StringTable.GetString5934()
                => StringTable.GetString5944() + stage,
            [string group, string kind, string stage] when (group == StringTable.GetString1704() || group == StringTable.GetString1705())
                && kind == StringTable.GetString40() && stage == StringTable.GetString4818()
                => StringTable.GetString5948(),
            [string group, string kind, string stage] when group == StringTable.GetString1704() && kind == StringTable.GetString1258()
                => StringTable.GetString5951() + ResolveSituation(stage),
            [string group, string kind, string stage] when group == StringTable.GetString1704() && kind == StringTable.GetString5935()
                => StringTable.GetString5952() + (stage == StringTable.GetString4912() ? StringTable.GetString4912() : StringTable.GetString5927()),
            [string group, string kind, string stage] when group == StringTable.GetString1704() && kind == StringTable.GetString5936()
                => StringTable.GetString5958() + (stage == StringTable.GetString5953() ? StringTable.GetString5955()
                    : stage == StringTable.GetString5954() ? StringTable.GetString5956() : StringTable.GetString5957()),
            [string group, string kind, string stage] when group == StringTable.GetString1705() && kind == StringTable.GetString5937()
                => StringTable.GetString5964() + (stage == StringTable.GetString4912() ? StringTable.GetString4912()
                    : stage == StringTable.GetString1683() ? StringTable.GetString5963() : StringTable.GetString5927()),
            [string group, string name] when group == StringTable.GetString5929()
                => ResolveSituation(name),
            [string group, string name] when group == StringTable.GetString1703() && name == StringTable.GetString4316()
                => StringTable.GetString5945(),
            [string group, string name] when group == StringTable.GetString1703() && name == StringTable.GetString4691()
                => StringTable.GetString5946(),
            [string group, string name] when group == StringTable.GetString1703() && name == StringTable.GetString5756()
                => StringTable.GetString5947(),
            [string group, string name] when group == StringTable.GetString1704() && name == StringTable.GetString5732()
                => StringTable.GetString5959(),
            [string group, string name] when group == StringTable.GetString1704() && name == StringTable.GetString5244()
                => StringTable.GetString5230(),
            [string group, string name] when group == StringTable.GetString1704() && name == StringTable.GetString5761()
                => StringTable.GetString5960(),
            [string group, string name] when group == StringTable.GetString1705() && name == StringTable.GetString5938()
                => StringTable.GetString4766(),
            [string group, string name] when group == StringTable.GetString1705() && name == StringTable.GetString5939()
                => StringTable.GetString5961(),
            [string group, string name] when group == StringTable.GetString1705() && name == StringTable.GetString5940()
                => StringTable.GetString5962(),
            [string group, string name] when group == StringTable.GetString1705() && name == StringTable.GetString5941()
                => StringTable.GetString5965(),
            [_, string name] when name == StringTable.GetString1710()
                => StringTable.GetString5357(),
            [string group, string kind, string owner, string breaking] when (group == StringTable.GetString1704() || group == StringTable.GetString1705())
                && kind == StringTable.GetString40()
                => StringTable.GetString5949() + ResolveOwner(owner) + StringTable.GetString5950() + ResolveKind(breaking),
            [string group, string kind, string stage, string breaking] when group == StringTable.GetString1704() && kind == StringTable.GetString1258()
                => StringTable.GetString5951() + ResolveSituation(stage) + StringTable.GetString5950() + ResolveKind(breaking),
            _ => key,
        };
    }

    internal static string ResolveSituation(string situation)
    {
        // Only codes listed in DocSituations.All get a label. An unknown code is shown verbatim.
        return DocSituations.All.Any(x => x.Item1 == situation) ? DocSituations.LabelOf(situation) : situation;
    }

    internal static string ResolveKind(string breaking)
    {
        // Only one breaking value gets its own label. Every other value, including an unexpected
        // one, gets the other label.
        return breaking == StringTable.GetString5926() ? StringTable.GetString5967() : StringTable.GetString5966();
    }

    internal static string ResolveOwner(string owner)
    {
        // An owner missing from OwnerStatus.All produces a default tuple with a null Item2, so the
        // raw owner code is shown.
        return OwnerStatus.All.FirstOrDefault(x => x.Item1 == owner).Item2 ?? owner;
    }
}
