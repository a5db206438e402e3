/*
 * Builds the property palette for a selection of drawing entities. A Builder turns each entity
 * into a list of PropertyEntry records, and Fields merges these lists into PaletteField items. A
 * property is shown only when every selected entity has it under the same category and name, and
 * differing values show the Varies marker. Text typed into a field goes through Apply, which asks
 * every backing entry to parse it, stops at the first rejection and otherwise runs all resulting
 * actions in one session transaction. TypeList groups the selection by type name, QuickFields
 * picks a short per-type subset of Fields, and the remaining helpers render or parse colors, line
 * types, weights and transparency with the localized ByLayer and ByBlock labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using JalteTia.Core.Colors;
using JalteTia.Core.Dimensioning;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Commands;
namespace JalteTia.Editor; public static partial class PropertyPalette
{
    private const string GeneralCategory = "Geral";
    private const string ThreeDVisualization = "Visualização 3D";
    private const string Geometry = "Geometria";
    private const string Sundry = "Diversos";
    private const string TextCategory = "Texto";

    private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Shown as a field value when the merged entries of a multi-selection do not all carry the
    /// same value string.
    /// </summary>
    public const string Varies = "*VARIA*";
    public const string ByLayer = "PorCamada";
    public const string ByBlock = "PorBloco";

    /// <summary>
    /// The order matters: ColorText maps color index n to ColorNames[n - 1], and TryParseColor maps
    /// a name found at position i back to index i + 1, so index 3 is "Verde".
    /// </summary>
    private static readonly string[] ColorNames = { "Vermelho", "Amarelo", "Verde", "Ciano", "Azul", "Magenta", "Branco" };

    private static readonly string[] ColorPrefixes = { "CC", "Color" };

    private static readonly ConditionalWeakTable<Entity, StrongBox<int>> EntityCounters = new();

    private static readonly string[] GeneralQuickNames = { "Cor", "Camada", "Tipo de linha" };

    private static readonly string[] DimensionQuickNames = { "Associativo", "Estilo de cota", "Anotativo", "Medida", "Substituição de texto" };

    public const string SelectColor = "Selecionar cor...";

    public static IReadOnlyList<string> ColorNameList => ColorNames;

    /// <summary>
    /// MText is tested before Dimension, and only these four dimension types get their own name;
    /// any other type falls back to the entity's DisplayName.
    /// </summary>
    public static string TypeName(Entity e)
        => e switch
        {
            MText => "MText",
            Dimension { Type: DimensionType.Rotated } => "Linear Dimension",
            Dimension { Type: DimensionType.Aligned } => "Aligned Dimension",
            Dimension { Type: DimensionType.Angular } => "Angular Dimension",
            Dimension { Type: DimensionType.Angular3Point } => "3-Point Angular Dimension",
            RasterImage => "Image",
            PaperViewport => "Viewport",
            _ => e.DisplayName,
        };

    public static IReadOnlyList<(string DisplayName, IReadOnlyList<Entity> Members)> TypeList(
        IReadOnlyList<Entity> selection)
    {
        if (selection.Count == 0)
            return new[] { ("Nada", selection) };

        var groups = new List<(string, List<Entity>)>();
        foreach (var e in selection)
        {
            var name = TypeName(e);
            // Groups are matched by exact type-name string with a linear search, so entities
            // sharing a TypeName land in the same group even when their classes differ.
            var index = groups.FindIndex(g2 => g2.Item1 == name);
            if (index < 0)
                groups.Add((name, new List<Entity>(1) { e }));
            else
                groups[index].Item2.Add(e);
        }
        if (groups.Count == 1)
            return new[] { (selection.Count == 1
                               ? groups[0].Item1
                               : $"{groups[0].Item1} ({selection.Count})", selection) };

        var list = new List<(string, IReadOnlyList<Entity>)>
        {
            ($"Todos ({selection.Count})", selection),
        };
        for (int i = groups.Count - 1; i >= 0; i--)
            list.Add(($"{groups[i].Item1} ({groups[i].Item2.Count})", groups[i].Item2));
        return list;
    }

    public static IReadOnlyList<PaletteField> Fields(Document document,
        IReadOnlyList<Entity> selection, EditorSession? session = null)
    {
        if (selection.Count == 0)
            return System.Array.Empty<PaletteField>();
        // Any attribute entity in the selection makes the whole palette read-only, because without
        // a session no parse delegate is created.
        if (selection.Any(e => e is AttributeReference or AttributeDefinition))
            session = null;

        var build = new Builder(document, session);
        // One Builder is shared by all entities, and each call yields that entity's entries in
        // creation order.
        var memberSets = selection.Select(build.Build).ToList();

        // Selecção única - campos na ordem natural de criação
        if (memberSets.Count == 1)
        {
            var fields = new List<PaletteField>();
            fields.AddRange(memberSets[0].Select(entry => entry.ToField(session)));
            return fields;
        }

        var fields2 = new List<PaletteField>();
        // Entries are keyed by category and name, so ToDictionary throws if one entity produces
        // the same pair twice.
        var others = memberSets.Skip(1).Select(set => set.ToDictionary(
            entry => (entry.Category, entry.Name))).ToList();
        // The merged field order follows the first selected entity.
        foreach (var entry in memberSets[0])
        {
            // Propriedade é mostrada se existir em todos os objetos
            var masters = new List<PropertyEntry> { entry };
            foreach (var other in others)
            {
                // If any other entity lacks the property, the list is cleared, and the property is
                // dropped from the palette.
                if (!other.TryGetValue((entry.Category, entry.Name), out var counter))
                {
                    masters.Clear();
                    break;
                }
                masters.Add(counter);
            }
            // SingleOnly is read from the first entity's entry and hides that property whenever
            // more than one entity is selected.
            if (masters.Count == 0 || entry.SingleOnly)
                continue;

            // Values are compared as display strings, and Options are always taken from the first
            // entity's entry.
            var value = masters.All(m => m.Value == entry.Value) ? entry.Value : Varies;
            // The field is editable only when a session exists and every backing entry can parse;
            // the delegate captures the whole list so one edit reaches all entities.
            Func<string, string?>? parse = session is not null &&
                masters.TrueForAll(m => m.Parse is not null) ? text => Apply(session, masters, text) : null;
            fields2.Add(new PaletteField(entry.Category, entry.Name, value, parse, entry.Options));
        }
        return fields2;
    }

    /// <summary>
    /// These names must equal the Name values the Builder produces; QuickFields silently skips any
    /// name that Fields does not return.
    /// </summary>
    private static string[] QuickNames(Entity e)
        => e switch
        {
            Line => [.. GeneralQuickNames, "Comprimento"],
            Polyline { Is3D: false } => [.. GeneralQuickNames, "Largura global", "Fechado"],
            Polyline => GeneralQuickNames,
            Circle => [.. GeneralQuickNames, "Centro X", "Centro Y", "Raio", "Diâmetro", "Perímetro", "Área"],
            AttributeReference or AttributeDefinition => GeneralQuickNames,
            Text => new[] { "Camada", "Conteúdo", "Estilo", "Anotativo", "Altura", "Justificação", "Rotação" },
            MText => new[] { "Camada", "Conteúdo", "Estilo", "Anotativo", "Altura", "Anexo", "Rotação" },
            Dimension => DimensionQuickNames,
            Hatch => new[] { "Cor", "Camada", "Tipo", "Padrão", "Anotativo", "Ângulo", "Escala", "Associativo", "Área" },
            Insert => new[] { "Camada", "Nome", "Rotação" },
            _ => GeneralQuickNames,
        };

    public static IReadOnlyList<PaletteField> QuickFields(Document document,
        IReadOnlyList<Entity> selection, EditorSession? session = null)
    {
        if (selection.Count == 0)
            return System.Array.Empty<PaletteField>();

        var names = QuickNames(selection[0]);
        var typeName = TypeName(selection[0]);
        // A mixed selection falls back to the general color, layer and line-type names, because
        // the type-specific names might not exist on every entity.
        if (selection.Any(e => TypeName(e) != typeName))
            names = GeneralQuickNames;

        var all = Fields(document, selection, session);
        var result = new List<PaletteField>(names.Length);
        foreach (var name in names)
        {
            // The lookup matches by name only, ignoring category, so the first field in Fields
            // order with that name wins.
            var field = all.FirstOrDefault(p => p.Name == name);
            if (field is not null)
                result.Add(field);
        }
        return result;
    }

    /// <summary>
    /// Parsing runs for every entry before anything is modified, so a rejection message returns
    /// with no entity touched. A null action means no change, and when no entry yields an action no
    /// transaction is started; null is returned on success.
    /// </summary>
    private static string? Apply(EditorSession session, List<PropertyEntry> list, string text)
    {
        var commands = new List<(Entity, Action)>(list.Count);
        foreach (var entry in list)
        {
            var (rejection, action) = entry.Parse!(text);
            if (rejection != null)
                return rejection;
            if (action != null)
                commands.Add((entry.Owner, action));
        }
        if (commands.Count == 0)
            return null;

        var transaction = session.StartTransaction("Modificar propriedades");
        try
        {
            foreach (var (entity, action) in commands)
            {
                // Each entity is registered with the transaction before its action changes it.
                transaction.Modify(entity, null);
                action();
                // Dimensions the DimensionBuilder supports are regenerated right after their
                // change, inside the same transaction, so their geometry matches the new values.
                if (entity is Dimension dim && DimensionBuilder.Supports(dim))
                    DimensionTools.Regenerate(session, dim, transaction);
            }
            // Commit is reached only if no action or regeneration threw; the finally block
            // disposes the transaction either way.
            transaction.Commit();
            return null;
        }
        finally { transaction?.Dispose(); }
    }

    public static string ColorText(CadColor color)
    {
        switch (color.Method)
        {
            case ColorMethod.ByLayer:
                return ByLayer;
            case ColorMethod.ByBlock:
                return ByBlock;
            case ColorMethod.Index:
                // Indices outside 1 to 7 are shown numerically: index 30 gives "Cor 30", while
                // index 1 gives "Vermelho".
                return color.Index < 1 || color.Index > 7
                    ? "Cor " + color.Index.ToString(Invariant)
                    : ColorNames[color.Index - 1];
            default:
                return color.Rgb.ToString();
        }
    }

    /// <summary>
    /// The name match is case-insensitive but uses the untrimmed text. A trimmed "Cor " prefix is
    /// stripped, so "Cor 30" is passed on as "30", and everything else goes to
    /// PropertyEdits.TryParseColor.
    /// </summary>
    public static bool TryParseColor(string text, out CadColor color)
    {
        var index = System.Array.FindIndex(ColorNames,
            name => name.Equals(text, System.StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            color = CadColor.FromIndex(index + 1);
            return true;
        }

        var trimmed = text.Trim();
        if (trimmed.StartsWith("Cor ", System.StringComparison.OrdinalIgnoreCase))
            text = trimmed.Substring(4);
        return PropertyEdits.TryParseColor(text, out color);
    }

    /// <summary>
    /// Only the English keywords are replaced, case-insensitively, with the localized labels; any
    /// other line-type name is returned unchanged.
    /// </summary>
    public static string LineTypeText(string name)
        => name.Equals("ByLayer", System.StringComparison.OrdinalIgnoreCase)
            ? ByLayer :
               name.Equals("ByBlock", System.StringComparison.OrdinalIgnoreCase)
            ? ByBlock
            : name;

    public static string LineWeightText(LineWeight w)
        => w.IsByLayer
            ? ByLayer
            : w.IsByBlock
                ? ByBlock
                : w.ToString();

    public static string TransparencyText(CadTransparency t)
    {
        // The same localization is applied to the transparency's own string form.
        string text = t.ToString();
        return text.Equals("ByLayer", System.StringComparison.OrdinalIgnoreCase)
            ? ByLayer : text.Equals("ByBlock", System.StringComparison.OrdinalIgnoreCase)
            ? ByBlock
            : text;
    }

    /// <summary>
    /// Owner is the entity that a parsed action changes. Parse returns either a rejection message
    /// or an action, which may be null for no change.
    /// </summary>
    private sealed record PropertyEntry(string Category, string Name, string Value, Entity Owner,
        Func<string, (string? Rejection, Action? Action)>? Parse = null,
        IReadOnlyList<string>? Options = null, bool SingleOnly = false)
    {
        public PaletteField ToField(EditorSession? session)
        {
            // A single-selection field is editable only with both a session and a parser, and its
            // edit goes through Apply with a one-entry list.
            Func<string, string?>? parse = Parse is null || session is null
                ? null
                : text => Apply(session, new List<PropertyEntry>(1) { this }, text);
            return new PaletteField(Category, Name, Value, parse, Options);
        }
    }

    private sealed partial class Builder
    {
        /// <summary>
        /// Category labels used in the Builder alongside the general ones declared in the outer
        /// class.
        /// </summary>
        private const string LinesAndArrows = "Linhas e setas";
        private const string Fit = "Ajustar";
        private const string PrimaryUnits = "Unidades primárias";
        private const string AlternateUnits = "Unidades alternativas";
        private const string Tolerances = "Tolerâncias";

        private Document document;
        private EditorSession? session;
        private readonly DrawingSettings sheet;
        private List<PropertyEntry> fields = null!;
        private Entity owner = null!;
    }
}
