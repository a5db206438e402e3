/*
 * Holds the lookup tables and small helpers for the block subdivision tool. Three ordinal-keyed
 * dictionaries map the same six keys to layer names, label texts and category labels. A
 * case-insensitive table pairs each name with a PlanningParameters set and a second string. The
 * helpers read a numeric attribute with a fallback, measure how fully a polygon fills its minimum
 * rectangle, build a text entity styled from the drawing state, and pick out the polygonal parts
 * of a geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace Subdivision2;

internal static partial class BlockSubdivisionTool
{
    /// <summary>
    /// Parsing with the invariant culture gives the same result whatever the machine's locale is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo
        Invariant = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Keys are compared ordinally, so lookups are case-sensitive; the first key maps to the same
    /// value in all three tables.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> LayerNames = new Dictionary<string, string>(
        StringComparer.Ordinal)
    {
        [Localization.StringTable.aMF()] = Localization.StringTable.aQa(),
        [Localization.StringTable.aQB()] = Localization.StringTable.aQb(),
        [Localization.StringTable.aQC()] = Localization.StringTable.aQc(),
        [Localization.StringTable.alN()] = Localization.StringTable.aQD(),
        [Localization.StringTable.alm()] = Localization.StringTable.aQd(),
        [Localization.StringTable.aln()] = Localization.StringTable.aQE()
    };

    private static readonly Dictionary<string, string> LabelTexts = new(StringComparer.Ordinal)
    {
        [Localization.StringTable.aMF()] = Localization.StringTable.aQa(),
        [Localization.StringTable.aQB()] = Localization.StringTable.aQe(),
        [Localization.StringTable.aQC()] = Localization.StringTable.aQF(),
        [Localization.StringTable.alN()] = Localization.StringTable.aQf(),
        [Localization.StringTable.alm()] = Localization.StringTable.aQG(),
        [Localization.StringTable.aln()] = Localization.StringTable.aQg()
    };

    private static readonly Dictionary<string, string> categoryLabels = new(StringComparer.Ordinal)
    {
        [Localization.StringTable.aMF()] = Localization.StringTable.aQa(),
        [Localization.StringTable.aQB()] = Localization.StringTable.aQH(),
        [Localization.StringTable.aQC()] = Localization.StringTable.aQh(),
        [Localization.StringTable.alN()] = Localization.StringTable.aQI(),
        [Localization.StringTable.alm()] = Localization.StringTable.aQi(),
        [Localization.StringTable.aln()] = Localization.StringTable.aQJ()
    };

    /// <summary>
    /// Lookups ignore case, and the first argument of each PlanningParameters repeats its own key.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (PlanningParameters, string)> ParameterTable =
        new Dictionary<string, (PlanningParameters, string)>(StringComparer.OrdinalIgnoreCase)
        {
            [Localization.StringTable.aQj()] = (new PlanningParameters(
                Localization.StringTable.aQj(), string.Empty,
                5, 125, 25, 12,
                200, 6, 0,
                0, 0,
                0), Localization.StringTable.aQK()),
            [Localization.StringTable.amZ()] = (new PlanningParameters(
                Localization.StringTable.amZ(), string.Empty,
                10, 250, 25, 12,
                200, 9,
                35, 10,
                5, 0), Localization.StringTable.aQk()),
        };

    private static readonly string[] KnownNames = new[]
    {
        Localization.StringTable.alx(), Localization.StringTable.alY(), Localization.StringTable.abb(),
        Localization.StringTable.aly(), Localization.StringTable.alZ(), Localization.StringTable.alz(),
        Localization.StringTable.aMA(), Localization.StringTable.aMa(), Localization.StringTable.aMB(),
        Localization.StringTable.aMb(), Localization.StringTable.aMC(), Localization.StringTable.aMc()
    };

    /// <summary>
    /// One lot's polyline, its shell points, area, front, quadra and number, gathered for
    /// labelling.
    /// </summary>
    private sealed record LabelInput(
        Polyline Entity, List<Vector3d> Shell, double Area, double Front, string Quadra, int Number);

    private sealed record AllocationLine(string Description, double Area);

    /// <summary>
    /// Returns the fallback when the key is absent or its text does not parse as a float, for
    /// example "12.5" gives 12.5 while "abc" or "1,000" gives the fallback, since
    /// NumberStyles.Float does not accept thousands separators.
    /// </summary>
    private static double ReadDoubleOrDefault(string key, double fallback, ref BlockAttributeContext context)
    {
        if (!context.attributes.TryGetValue(key, out var text) ||
            !double.TryParse(text, System.Globalization.NumberStyles.Float, Invariant, out double value))
        {
            return fallback;
        }
        return value;
    }

    internal static double MinimumRectangleRatio(Polygon polygon)
    {
        // Only the outer shell's coordinates go to the rectangle fit, so holes are ignored here
        // but still lower polygon.Area.
        var (_, width, height, _) =
            JalteTia.Assistant.Engineering.GeometryOps.MinimumRectangle(
                polygon.Shell.Coordinates.Select(
                    DelegateCache.Instance.CoordinateToVector));
        // A right triangle of area 50 whose rectangle is 10 by 10 gives 0.5, and a true rectangle
        // gives about 1. The 1e-9 floor keeps a degenerate zero-size rectangle from causing a
        // division by zero.
        return polygon.Area / Math.Max(1e-9, width * height);
    }

    private static JalteTia.Core.Entities.Text CreateStyledText(string value, JalteTia.Core.Geometry.Vector3d position,
        JalteTia.Core.Entities.TextHorizontalAlignment alignment, double height,
        ref BlockSubdivisionTool.DrawingState state)
    {
        // The width factor falls back to 1.0 when there is no style or its factor is not positive.
        var text = new JalteTia.Core.Entities.Text(state.CurrentLayer, value, position, height)
            {
                Style = state.ActiveTextStyle,
                WidthFactor = state.ActiveTextStyle?.WidthFactor > 0 ? state.ActiveTextStyle.WidthFactor : 1.0,
                HorizontalAlignment = alignment,
                VerticalAlignment = JalteTia.Core.Entities.TextVerticalAlignment.Middle,
                AlignmentPoint = position
            }
;
        // Recomputes the insert point with the editor's text measurer so that it matches the
        // alignment and alignment point set above.
        text.UpdateInsertPointFromAlignment(state.Editor2.TextMeasurer);
        return text;
    }

    /// <summary>
    /// Walks the components lazily by index and keeps those the cached predicate accepts. A
    /// non-collection geometry counts as one component, itself.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<
        Geometry> FlattenGeometries(Geometry geometry)
        => System.Linq.Enumerable.Range(0, geometry.NumGeometries).Select(geometry.GetGeometryN)
            .Where(
                DelegateCache.Instance.IsPolygonalShape);
}
