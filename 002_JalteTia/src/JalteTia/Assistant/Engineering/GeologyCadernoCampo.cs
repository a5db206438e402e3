/*
 * Immutable records that describe a geology data field and pair it with a string value, flagged as
 * taken from a sheet, missing, or applicable.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using JalteTia.Core.Geometry;
using JalteTia.Rendering;

namespace JalteTia.Assistant.Engineering;

public sealed record GeoDataField(
    string Key,
    string Label,
    string Group,
    string? Quadro,
    string? Tag = null,
    bool Profile = false,
    bool Optional = false,
    string Hint = "");

/// <summary>
/// Entity is not stored; it reads through Field, so values that share a field always report the
/// same group.
/// </summary>
public sealed record GeoDataValue(
    GeoDataField Field,
    string Value,
    bool FromSheet,
    bool Missing,
    bool Applies)
{
    /// <summary>What the value belongs to: its field's group.</summary>
    public string Entity => Field.Group;
}
