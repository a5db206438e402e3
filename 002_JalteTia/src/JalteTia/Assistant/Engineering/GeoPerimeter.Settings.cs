using JalteTia.Core.LineTypes;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoPerimeter
{
    /// <summary>The entity-data key that marks a gleba's perimeter polyline.</summary>
    public const string Key = RecordName;

    /// <summary>The keys of the side kinds, in the order of <see cref="Kinds"/>.</summary>
    public static IReadOnlyList<string> KindKeys { get; } = [.. Kinds.Select(k => k.Key)];

    /// <summary>Stores the gleba's analytic-table model in its settings.</summary>
    public static void SetTableModel(Transaction tr, GeoState state, GeoTableModel? model) =>
        WriteSettings(tr, state, state.Settings with { TableModel = model });

    /// <summary>Stores the gleba's stamp model in its settings, as the drawing's default.</summary>
    public static void SetStampModel(Transaction tr, GeoState state, GeoStampModel? model) =>
        WriteSettings(tr, state, state.Settings with { StampModel = model });

    /// <summary>Stores the gleba's text specifications in its settings.</summary>
    public static void SetTextSpecs(Transaction tr, GeoState state, IReadOnlyList<GeoTextSpec>? specs) =>
        WriteSettings(tr, state, state.Settings with { TextSpecs = specs });

    /// <summary>Stores the gleba's default card style in its settings.</summary>
    public static void SetCardStyle(Transaction tr, GeoState state, string? cardStyle) =>
        WriteSettings(tr, state, state.Settings with { CardStyle = cardStyle });

    /// <summary>Marks the gleba as excluded from (or included in) the property's documents.</summary>
    public static void SetExcluded(Transaction tr, GeoState state, bool excluded) =>
        WriteSettings(tr, state, state.Settings with { Excluded = excluded });

    /// <summary>Rewrites the whole settings record of the gleba, keeping its sides.</summary>
    private static void WriteSettings(Transaction tr, GeoState state, GeoSettings settings)
    {
        tr.Modify(state.Polyline);
        state.Polyline.SetAppData(RecordName, SerializeSettings(settings, state.Sides));
    }

    /// <summary>
    /// The name of a line type in the drawing: the drawing's own when it has it, else the one
    /// loaded from the session's library (metric or imperial by the drawing's measurement); the
    /// wanted name when neither has it.
    /// </summary>
    public static string ResolveLineTypeName(EditorSession s, Transaction tr, string name)
    {
        string wanted = LineTypeTools.NormalizeName(name);
        Document d = s.Document;
        if (d.FindLineType(wanted) is { } existing) return existing.Name;
        if (s.LineTypes.Resolve(wanted, d.Settings.Measurement == 1) is { } loaded)
        {
            LineTypeTools.Load(d, tr, loaded);
            return loaded.Name;
        }
        return wanted;
    }
}
