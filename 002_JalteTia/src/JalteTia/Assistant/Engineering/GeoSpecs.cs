namespace JalteTia.Assistant.Engineering;

using System;
using System.Collections.Generic;
using System.Linq;

using JalteTia.Geo.Points;

/// <summary>
/// One side entity descriptor to emit. <see cref="Kind"/> selects the table Line Type translator and the per-side block.
/// </summary>
public sealed record GeoSide
{
    /// <summary>
    /// Gets the side name; must match the linestring Name in the document.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Gets the Matricula of the confining parcel. When empty, the property-wide default applies.
    /// </summary>
    public string Matricula { get; init; } = string.Empty;

    /// <summary>
    /// Gets the CNS of the confining parcel. When empty, the property-wide default applies.
    /// </summary>
    public string Cns { get; init; } = string.Empty;

    /// <summary>
    /// Gets the side transition class.
    /// </summary>
    public string Kind { get; init; } = string.Empty;

    /// <summary>
    /// Gets the limit style. Empty uses the side-name default deduced from the inner boundary text.
    /// </summary>
    public string Limit { get; init; } = string.Empty;

    /// <summary>
    /// Gets the side-specific entity fields.
    /// </summary>
    public IReadOnlyDictionary<string, string> Fields { get; init; } = new SortedDictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Gets a value indicating whether this side has no name.
    /// </summary>
    public bool IsEmpty => this.Name.Length == 0;

    /// <summary>
    /// Gets a value indicating whether the side asks for the user's review: it names a
    /// confrontante but no kind of limit was chosen for it.
    /// </summary>
    public bool NeedsReview => !this.IsEmpty && this.Kind.Length == 0;

    // Kinds and limits the sample gleba uses: a street frontage and a neighbour that is not
    // contiguous to it.
    public const string KindFrontage = GeoAssistantStrings.KindArruamento;
    public const string KindNoncontiguous = GeoAssistantStrings.KindConfrontante;
    public const string LimitConfronting = "PNCT_POX4_1";
    public const string LimitOthers = "9998";

    /// <inheritdoc/>
    public bool Equals(GeoSide? other)
    {
        // Record equality by default compares Fields by reference, so this override compares the
        // dictionaries by content instead: same count and every key maps to an equal value. Two
        // sides built from separate dictionaries with identical entries are therefore equal. The
        // count check matters, because the All test alone only proves one side's entries are
        // contained in the other's. Comparison is ordinal and case-sensitive for every string.
        return other is not null
            && this.Name == other.Name
            && this.Matricula == other.Matricula
            && this.Cns == other.Cns
            && this.Kind == other.Kind
            && this.Limit == other.Limit
            && this.Fields.Count == other.Fields.Count
            && this.Fields.All(pair => other.Fields.TryGetValue(pair.Key, out string? value) && value == pair.Value);
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // Only the Fields count is hashed, not its contents, so this stays consistent with Equals:
        // content-equal dictionaries always have the same count. Sides differing only in field
        // values share a hash and are told apart by Equals. Any field added to Equals must also go
        // here, or dropped from both, to keep equal sides hashing alike.
        return HashCode.Combine(this.Name, this.Matricula, this.Cns, this.Kind, this.Limit, this.Fields.Count);
    }

    /// <summary>The side as stored in the perimeter's settings; empty values are left out.</summary>
    public System.Text.Json.Nodes.JsonObject ToJson()
    {
        var json = new System.Text.Json.Nodes.JsonObject();
        if (this.Name.Length > 0) json["name"] = this.Name;
        if (this.Matricula.Length > 0) json["matricula"] = this.Matricula;
        if (this.Cns.Length > 0) json["cns"] = this.Cns;
        if (this.Kind.Length > 0) json["kind"] = this.Kind;
        if (this.Limit.Length > 0) json["limit"] = this.Limit;
        if (this.Fields.Count > 0) json["fields"] = new System.Text.Json.Nodes.JsonObject(this.Fields.Select(f => KeyValuePair.Create(f.Key, (System.Text.Json.Nodes.JsonNode?)f.Value)));
        return json;
    }

    /// <summary>A side read back from <see cref="ToJson"/>; anything unreadable gives an empty side.</summary>
    public static GeoSide FromJson(System.Text.Json.Nodes.JsonNode? node)
    {
        if (node is not System.Text.Json.Nodes.JsonObject o) return new GeoSide();
        string Text(string key) => o[key] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out string? s) ? s : string.Empty;
        var fields = new SortedDictionary<string, string>(StringComparer.Ordinal);
        if (o["fields"] is System.Text.Json.Nodes.JsonObject f)
            foreach (var pair in f)
                if (pair.Value is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out string? s)) fields[pair.Key] = s;
        return new GeoSide { Name = Text("name"), Matricula = Text("matricula"), Cns = Text("cns"), Kind = Text("kind"), Limit = Text("limit"), Fields = fields };
    }
}

/// <summary>
/// Runtime overrides captured at command launch from the user's settings page. Empty strings and nulls mean
/// "use the document's stored value or the compiled default".
/// </summary>
public sealed record GeoSettings
{
    /// <summary>
    /// Gets the starting vertex preference. <see cref="PerimeterStart.Default"/> preserves the stored value.
    /// </summary>
    public PerimeterStart Start { get; init; }

    /// <summary>
    /// Gets the direction override.
    /// </summary>
    public bool Clockwise { get; init; } = true;

    /// <summary>
    /// Gets the renumber override.
    /// </summary>
    public bool Renumber { get; init; } = true;

    /// <summary>
    /// Gets the credential.
    /// </summary>
    public string? Credential { get; init; }

    /// <summary>
    /// Gets the numeral zero-padding width when non-null.
    /// </summary>
    public int? Padding { get; init; }

    /// <summary>
    /// Gets the property name and number separator when non-null or empty.
    /// </summary>
    public string? Separator { get; init; }

    /// <summary>
    /// Gets the name templates. Null components preserve the stored or default player syntax.
    /// </summary>
    public DescritivoTemplates? Templates { get; init; }

    /// <summary>
    /// Gets the property-wide values. Empty fields preserve stored values or defaults.
    /// </summary>
    public SigefProperty Property { get; init; }

    /// <summary>
    /// Gets the optional property identifier. An empty value selects a generated property identifier.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Gets a value indicating whether the discovered marker should not be exported.
    /// </summary>
    public bool Excluded { get; init; }

    /// <summary>
    /// Gets the named card style selected for the discovered property.
    /// </summary>
    public string? CardStyle { get; init; }

    /// <summary>
    /// Gets the complete card-style collection. Null preserves the document's stored collection.
    /// </summary>
    public IReadOnlyList<GeoCardStyle>? CardStyles { get; init; }

    /// <summary>
    /// Gets the replacement document table model when non-null.
    /// </summary>
    public GeoTableModel? TableModel { get; init; }

    /// <summary>
    /// Gets the replacement document stamp model when non-null.
    /// </summary>
    public GeoStampModel? StampModel { get; init; }

    /// <summary>
    /// Gets the replacement custom text annotations when non-null.
    /// </summary>
    public IReadOnlyList<GeoTextSpec>? TextSpecs { get; init; }

    /// <summary>
    /// Gets whether generated limit-mark geometry should be materialized.
    /// </summary>
    public bool? LimitMarks { get; init; }
}
