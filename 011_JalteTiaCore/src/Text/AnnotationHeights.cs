using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalteTia.Core.Text;

/// <summary>The ten labelling heights of a drawing's annotations (lot number 2.6, lot areas 1.8,
/// lot-front + sides 1.6, quadra 3.8, street + public area 3.0, dimensions 1.6, tables 2.0,
/// titles 3.5). Immutable and user-adjustable inside the legible range.</summary>
public sealed record AnnotationHeights(
    double LotNumber = 2.6,   // lot number
    double LotArea = 1.8,     // lot area
    double LotFront = 1.6,    // lot frontage
    double LotSides = 1.6,    // lot sides
    double Quadra = 3.8,      // blocks
    double Street = 3.0,      // streets
    double PublicArea = 3.0,  // public areas
    double Dimension = 1.6,   // dimensions
    double Table = 2.0,       // table cell labels
    double Title = 3.5)       // titles
{
    /// <summary>Range every height is clamped to, in millimetres.</summary>
    public const double Minimum = 1.5, Maximum = 20.0;

    /// <summary>The shipped default values.</summary>
    public static AnnotationHeights Default { get; } = new();

    /// <summary>Key and display label of every height — the settings form iterates this rather
    /// than spelling out each property (the tuple's first item is the dictionary key).</summary>
    public static IReadOnlyList<(string Key, string Label)> Fields { get; } = new[]
    {
        ("LotNumber", "Lot number"),     ("LotArea",    "Lot area"),
        ("LotFront",  "Lot frontage"),   ("LotSides",   "Lot sides"),
        ("Quadra",    "Quadra"),         ("Street",     "Street"),
        ("PublicArea","Public area"),    ("Dimension",  "Dimensions"),
        ("Table",     "Tagview tables"), ("Title",      "Face titles")};

    /// <summary>
    /// Keys are the property names via nameof, matching the Fields keys. A new height needs an
    /// entry here, in With and in Fields, or lookups of it throw.
    /// </summary>
    public double Get(string key) => key switch
    {
        nameof(LotNumber) => LotNumber, nameof(LotArea) => LotArea, nameof(LotFront) => LotFront,
        nameof(LotSides) => LotSides, nameof(Quadra) => Quadra, nameof(Street) => Street,
        nameof(PublicArea) => PublicArea, nameof(Dimension) => Dimension, nameof(Table) => Table,
        nameof(Title) => Title,
        _ => throw new ArgumentException($"Unknown annotation height '{key}'.", nameof(key))
    };

    /// <summary>
    /// Returns a copy with one height changed and leaves this instance untouched. An unknown key
    /// throws instead of being ignored.
    /// </summary>
    public AnnotationHeights With(string key, double mm)
    {
        // Only this path clamps: 0.5 becomes 1.5 and 25 becomes 20. Values passed to the
        // constructor or a with expression are kept as given.
        double v = Math.Clamp(mm, Minimum, Maximum);
        // Each arm copies the record, so all other heights carry over unchanged.
        return key switch
        {
            nameof(LotNumber) => this with { LotNumber = v },
            nameof(LotArea) => this with { LotArea = v },
            nameof(LotFront) => this with { LotFront = v },
            nameof(LotSides) => this with { LotSides = v },
            nameof(Quadra) => this with { Quadra = v },
            nameof(Street) => this with { Street = v },
            nameof(PublicArea) => this with { PublicArea = v },
            nameof(Dimension) => this with { Dimension = v },
            nameof(Table) => this with { Table = v },
            nameof(Title) => this with { Title = v },
            _ => throw new ArgumentException($"Unknown annotation height '{key}'.", nameof(key))
        };
    }

    /// <summary>
    /// Ordinal keys in Fields order, so the keys match what Get, With and From accept exactly, case
    /// included.
    /// </summary>
    public Dictionary<string, double> ToDictionary() =>
        Fields.ToDictionary(f => f.Key, f => Get(f.Key), StringComparer.Ordinal);

    /// <summary>Apply a saved map over Default — non-finite or non-positive values and unknown
    /// keys are ignored, the rest is clamped to the legible range.</summary>
    public static AnnotationHeights From(IReadOnlyDictionary<string, double> values)
    {
        // Heights missing from the map keep their Default value, not a value from this instance.
        var h = Default;
        // A null map gives the defaults rather than throwing.
        if (values is null) return h;
        foreach (var f in Fields)
            if (values.TryGetValue(f.Key, out double mm) && double.IsFinite(mm) && mm > 0)
                h = h.With(f.Key, mm);
        // Zero or negative entries are dropped rather than clamped, so they fall back to the
        // default instead of becoming 1.5.
        return h;
    }

    /// <summary>Round-trippable single line: "LotNumber=2.6;LotArea=1.8;…".</summary>
    public string Serialize() => string.Join(";", Fields.Select(f => $"{f.Key}={Get(f.Key).ToString("R",
        CultureInfo.InvariantCulture)}"));

    /// <summary>
    /// Inverse of Serialize; invariant culture and "R" formatting make a saved line read back to
    /// the same values. Null or empty text returns the fallback unchanged.
    /// </summary>
    public static AnnotationHeights Parse(string text, AnnotationHeights? fallback = null)
    {
        // Keys compare ordinally and are not trimmed around '=', so "LotNumber =2" is ignored. A
        // key that appears twice keeps its last value.
        var read = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (string part in (text ?? "").Split(';',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The split limit of 2 keeps any further '=' in the value, which then fails to parse
            // and drops the pair.
            var kv = part.Split('=', 2);
            if (kv.Length == 2 && double.TryParse(kv[1], NumberStyles.Float,
                                                  CultureInfo.InvariantCulture, out double mm))
                read[kv[0]] = mm;
        }
        // Parsed values are applied over the fallback, so heights absent from the text keep the
        // fallback's values.
        var h = fallback ?? Default;
        // Pairs with unknown keys, or values that are non-finite or not above zero, are skipped.
        // The rest go through With and are clamped.
        foreach (var (key, mm) in read)
            if (Fields.Any(f => f.Key == key) && double.IsFinite(mm) && mm > 0)
                h = h.With(key, mm);
        return h;
    }
}
