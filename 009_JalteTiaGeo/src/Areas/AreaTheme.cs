/*
 * Holds one area theme's display text, map color and fill opacity, drawing layer and list of
 * types, and finds a type's label by its type name.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalteTia.Geo.Areas;

public sealed record AreaTheme
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Short { get; init; }
    public string Description { get; init; } = string.Empty;
    public required string Color { get; init; }
    public double FillOpacity { get; init; } = 0.30;
    public required string DrawingLayer { get; init; }
    public required IReadOnlyList<AreaThemeType> Types { get; init; }

    /// <summary>
    /// The type name is matched ignoring case, and an unknown name gives an empty string rather
    /// than null.
    /// </summary>
    public string TypeLabel(string typeName)
        => Types.FirstOrDefault(t => string.Equals(t.TypeName, typeName, System.StringComparison.OrdinalIgnoreCase))?.Label ?? string.Empty;
}
