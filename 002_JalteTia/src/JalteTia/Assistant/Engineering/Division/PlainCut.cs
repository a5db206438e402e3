using System.Text.Json.Nodes;
using JalteTia.Core.Entities;

namespace JalteTia.Assistant.Engineering.Division;

/// <summary>
/// A division requested by name: the picked outline and the JSON record stored for it.
/// </summary>
public sealed record PlainDivision(Polyline Source, JsonObject Json) {

    /// <summary>The leaf's stable key on the file.</summary>
    public string Id => (string?)Json["Id"] ?? string.Empty;

    /// <summary>The leaf's name.</summary>
    public string Name => (string?)Json["Name"] ?? "τεμάχιο";

    /// <summary>The leaf's linework ids.</summary>
    public List<string> Parts =>
        (Json["KathorImosId"] as JsonArray ?? new JsonArray())
            .Select(d => (string?)d ?? string.Empty)
            .ToList();
}

/// <summary>
/// The result of confirming a requested division: the parts written and their rows.
/// </summary>
public sealed record PlainApplied(
    PlainDivision Record,
    IReadOnlyList<Polyline> Parts,
    IReadOnlyList<(string Label, double AreaM2, double PerimeterM)> Rows);
