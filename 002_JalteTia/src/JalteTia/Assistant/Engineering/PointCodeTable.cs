using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using Strings = Localization.StringTable;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// The point code table: each code maps to a layer, a colour, a symbol and whether its points go
/// into the terrain surface. The table is immutable; edits build a new one and swap it in as
/// <see cref="Current" />, which raises <see cref="Changed" /> so the host can save it.
/// </summary>
public sealed class PointCodeTable
{
    private static PointCodeTable current = Factory();

    /// <summary>Raised after <see cref="Current" /> is replaced.</summary>
    public static event Action? Changed;

    /// <summary>The table in use.</summary>
    public static PointCodeTable Current
    {
        get => current;
        set
        {
            current = value;
            Changed?.Invoke();
        }
    }

    /// <summary>The symbol keys a rule can take, each with its label; the last is the fallback.</summary>
    public static IReadOnlyList<(string, string)> Symbols { get; } =
    [
        (Strings.BYt(), Strings.cVV()),
        (Strings.BYS(), Strings.GetString923()),
        (Strings.Bye(), Strings.cVv()),
        (Strings.BYV(), Strings.cVW()),
        (Strings.oq(), Strings.cVw()),
        (Strings.ByA(), Strings.cVX()),
        (Strings.amI(), Strings.cVx()),
    ];

    /// <summary>The rules, one per code, ordered by code.</summary>
    public IReadOnlyList<PointCodeRule> Rules { get; }

    private PointCodeTable(IEnumerable<PointCodeRule> rules)
    {
        // One rule per code: codes are trimmed and upper-cased, a later rule replaces an earlier one.
        var byCode = new SortedDictionary<string, PointCodeRule>(StringComparer.Ordinal);
        foreach (PointCodeRule rule in rules)
        {
            string code = rule.Code.Trim().ToUpperInvariant();
            if (code.Length > 0) byCode[code] = rule with { Code = code };
        }
        Rules = [.. byCode.Values];
    }

    /// <summary>The default table: the usual field codes of a topographic survey.</summary>
    public static PointCodeTable Factory()
    {
        PointCodeRule Rule(string code, string label, int color, bool surface = true) =>
            new() { Code = code, Label = label, Layer = Strings.cVn() + code, Color = color, Surface = surface };
        return new PointCodeTable(
        [
            Rule("TN", "Terreno natural", 3),
            Rule("BL", "Bordo de via", 1),
            Rule("EIXO", "Eixo de via", 6),
            Rule("MURO", "Muro", 5),
            Rule("CERCA", "Cerca", 2),
            Rule("CASA", "Edificação", 4, surface: false),
            Rule("POSTE", "Poste", 7, surface: false),
            Rule("ARV", "Árvore", 3, surface: false),
        ]);
    }

    /// <summary>The table stored in the settings; the default table when none or unreadable.</summary>
    public static PointCodeTable FromJson(JsonNode? json)
    {
        if (json is not JsonArray) return Factory();
        try
        {
            List<PointCodeRule>? rules = json.Deserialize<List<PointCodeRule>>(AssistantJson.Options);
            return rules is null ? Factory() : new PointCodeTable(rules.Where(r => r is not null));
        }
        catch (JsonException)
        {
            return Factory();
        }
    }

    /// <summary>The table as stored in the settings: an array of rules.</summary>
    public JsonNode ToJson() => JsonSerializer.SerializeToNode(Rules, AssistantJson.Options)!;

    /// <summary>This table with <paramref name="rule" /> added or replacing the rule of its code.</summary>
    public PointCodeTable With(PointCodeRule rule) => new([.. Rules, rule]);

    /// <summary>This table without the rule of <paramref name="code" /> (trimmed, any case).</summary>
    public PointCodeTable Without(string code)
    {
        string key = code.Trim().ToUpperInvariant();
        return new PointCodeTable(Rules.Where(r => r.Code != key));
    }

    /// <summary>The rule of a code (trimmed, any case), or null.</summary>
    public PointCodeRule? Find(string code)
    {
        string key = code.Trim().ToUpperInvariant();
        return Rules.FirstOrDefault(r => r.Code == key);
    }

    /// <summary>The symbol key a form choice names (by key or by label), or null when it names none.</summary>
    public static string? SymbolKey(string text)
    {
        string t = text.Trim();
        foreach ((string key, string label) in Symbols)
            if (string.Equals(t, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, label, StringComparison.OrdinalIgnoreCase)) return key;
        return null;
    }

    /// <summary>One rule as a line of text.</summary>
    public static string Describe(PointCodeRule rule)
    {
        string symbol = Symbols.FirstOrDefault(x => x.Item1 == rule.Symbol).Item2 ?? rule.Symbol;
        return string.Create(CultureInfo.InvariantCulture,
            $"{rule.Code}{(rule.Label.Length > 0 ? " (" + rule.Label + ")" : "")} → {rule.Layer}, cor {rule.Color}, {symbol}{(rule.Surface ? "" : ", fora da superfície")}");
    }

    /// <summary>
    /// Applies the table to the survey points of a group (or all of them): each point whose code has
    /// a rule goes to the rule's layer (made with the rule's colour when missing), and the surfaces
    /// built from that group leave out the codes whose rule keeps them off the surface.
    /// </summary>
    public PointCodeApplyResult Apply(EditorSession s, Transaction tx, string group)
    {
        Document d = s.Document;
        bool all = string.Equals(group.Trim(), PointGroups.AllName, StringComparison.OrdinalIgnoreCase);
        var result = new PointCodeApplyResult();
        foreach (var (insert, point) in PointSurvey.Points(d).ToList())
        {
            if (!all && !string.Equals(point.Group, group.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            result.Points++;
            PointCodeRule? rule = point.Code.Length > 0 ? Find(point.Code) : null;
            if (rule is null)
            {
                result.WithoutRule++;
                continue;
            }
            result.ByCode[rule.Code] = result.ByCode.GetValueOrDefault(rule.Code) + 1;
            if (rule.Layer.Length == 0 || string.Equals(insert.Layer.Name, rule.Layer, StringComparison.OrdinalIgnoreCase)) continue;
            Layer layer = PointSurvey.EnsureLayer(d, tx, rule.Layer, rule.Color);
            tx.Modify(insert, d.ModelSpace);
            insert.Layer = layer;
            result.Changed++;
        }

        // Surfaces fed by this group drop the codes kept off the surface.
        var excluded = Rules.Where(r => !r.Surface).Select(r => r.Code).ToList();
        foreach (TerrainSurface surface in TerrainSurfaces.All(d).ToList())
        {
            if (surface.Definition.Points is not { } source) continue;
            if (!all && !source.Groups.Contains(group.Trim(), StringComparer.OrdinalIgnoreCase)) continue;
            if (source.ExcludeCodes.SequenceEqual(excluded, StringComparer.OrdinalIgnoreCase)) continue;
            tx.Modify(surface.Insert, d.ModelSpace);
            surface.Insert.SetAppData(TerrainSurfaces.RecordName,
                (surface.Definition with { Points = source with { ExcludeCodes = excluded } }).ToJson());
            result.Surfaces.Add(surface.Name);
        }
        return result;
    }
}

/// <summary>What <see cref="PointCodeTable.Apply" /> did.</summary>
public sealed class PointCodeApplyResult
{
    /// <summary>The points of the group.</summary>
    public int Points { get; set; }
    /// <summary>The points moved to their code's layer.</summary>
    public int Changed { get; set; }
    /// <summary>The points whose code has no rule (or that have no code).</summary>
    public int WithoutRule { get; set; }
    /// <summary>The points matched, per code.</summary>
    public SortedDictionary<string, int> ByCode { get; } = new(StringComparer.Ordinal);
    /// <summary>The surfaces whose excluded codes changed; they need rebuilding.</summary>
    public List<string> Surfaces { get; } = [];
}
