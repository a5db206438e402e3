using System.Globalization;
using System.Text.Json.Nodes;
using Schemas;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Text;

namespace Subdivision2;

/// <summary>The closed areas tools work on, the way areas are written (unit and decimals), and the
/// outline a text or dimension covers on the drawing.</summary>
internal static class AreaLabelTools
{
    /// <summary>A closed area: the entity it came from (null when none) and its ring.</summary>
    internal sealed record AreaPolygon2(Entity? Entity, List<Vector3d> Polygon)
    {
        /// <summary>The ring's area.</summary>
        public double Area => PolygonMath.Area(Polygon);
    }

    /// <summary>How an area is written: in m² or ha, with a number of decimals.</summary>
    internal sealed record AreaFormat(string Unit, int Decimals)
    {
        /// <summary>The area (in m²) in the format's unit, as text.</summary>
        public string FormatConverted(double squareMeters) =>
            (Unit == "ha" ? squareMeters / 10000d : squareMeters).ToString("N" + Decimals, Culture);

        /// <summary>The area with its unit.</summary>
        public string FormatArea(double squareMeters) => FormatConverted(squareMeters) + " " + (Unit == "ha" ? "ha" : "m²");
    }

    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>The tools of this set; the source holds none of their own.</summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions() => [];

    /// <summary>Arguments that choose how areas are written.</summary>
    public static IEnumerable<(string, JsonObject, bool)> AreaFormatArgs =>
    [
        ("area_unit", SchemaHelpers.EnumProperty("Unit of the written areas (default m2).", "m2", "ha"), false),
        ("area_decimals", SchemaHelpers.NumberProperty("Decimals of the written areas (default 2 in m², 4 in ha)."), false),
    ];

    /// <summary>Arguments that name the closed areas to work on; none means every closed area.</summary>
    public static IEnumerable<(string, JsonObject, bool)> TargetArgs =>
    [
        (ToolArgs.Handles, SchemaHelpers.ObjectArraySchema("Handles of closed polylines or circles; empty or missing means all of the current space."), false),
    ];

    public static AreaFormat ReadAreaFormat(ToolArgs args)
    {
        var unit = args.OptionalString("area_unit") == "ha" ? "ha" : "m2";
        return new AreaFormat(unit, Math.Clamp(args.Int("area_decimals", unit == "ha" ? 4 : 2), 0, 6));
    }

    /// <summary>The closed areas the call names, or with <paramref name="allWhenUnnamed"/> every
    /// closed polyline and circle of the current space.</summary>
    public static List<AreaPolygon2> GetAreaEntities(ToolContext ctx, bool allWhenUnnamed)
    {
        IEnumerable<Entity> entities = ctx.Args.Has(ToolArgs.Handles)
            ? ctx.Args.Entities(ctx.Document, ToolArgs.Handles, ctx.Limits.MaxEntitiesPerCall)
            : allWhenUnnamed ? ctx.Document.CurrentSpace.Entities : ctx.Host.Selection;
        var areas = new List<AreaPolygon2>();
        foreach (var entity in entities)
        {
            var ring = entity switch
            {
                Polyline { IsClosed: true } polyline => polyline.GetVerticesWcs().ToList(),
                Circle circle => Enumerable.Range(0, 64).Select(i => circle.Center
                    + new Vector3d(Math.Cos(i * Math.PI / 32), Math.Sin(i * Math.PI / 32), 0) * circle.Radius).ToList(),
                _ => null,
            };
            if (ring is { Count: >= 3 }) areas.Add(new AreaPolygon2(entity, ring));
        }
        return areas;
    }

    /// <summary>A one-line MText in place of <paramref name="text"/>, with a background mask of
    /// <paramref name="margin"/> times its height around it.</summary>
    public static MText ConvertToMText(Document document, ITextMeasurer measurer, Text text, double margin)
    {
        var (_, height, widthFactor) = text.Layout(measurer);
        var mtext = new MText(text.Layer, text.Value, text.AlignmentPoint, height)
        {
            Rotation = text.Rotation,
            Style = text.Style,
            Attachment = MTextAttachment.MiddleCenter,
            RectangleWidth = measurer.MeasureWidth(text.DisplayText, text.Style, height, widthFactor) * (1 + margin),
            Background = MTextBackground.WindowColor,
            BackgroundScale = 1 + margin,
        };
        return mtext;
    }

    /// <summary>The outline a text (or attribute) covers as its four corners; other entities give
    /// the corners of their extents; null when nothing is drawn.</summary>
    public static List<Vector3d>? MeasureEntityBounds(Document document, ITextMeasurer measurer, Entity entity)
    {
        if (entity is Text text)
        {
            var (transform, height, widthFactor) = text.Layout(measurer);
            var width = measurer.MeasureWidth(text.DisplayText, text.Style, height, widthFactor);
            if (width <= 0 || height <= 0) return null;
            return [.. new[] { (0d, 0d), (width, 0d), (width, height), (0d, height) }
                .Select(c => transform.Transform(new Vector3d(c.Item1, c.Item2, 0)))];
        }
        return Corners(document.ComputeExtents([entity], new GeometryContext(document, measurer)));
    }

    /// <summary>The outline of a dimension: of its text alone, or of all of it.</summary>
    public static List<Vector3d>? MeasureDimensionBounds(Document document, ITextMeasurer measurer, Dimension dimension, bool textOnly)
    {
        var box = document.ComputeExtents([dimension], new GeometryContext(document, measurer));
        if (!textOnly || box.IsEmpty) return Corners(box);
        // The text sits at its middle point; its box is the part of the extents around that point
        // no farther than the dimension style's text height.
        var middle = dimension.TextLocation ?? dimension.TextMiddlePoint;
        var reach = Math.Max(1e-9, document.CurrentDimensionStyle.TextHeight * document.CurrentDimensionStyle.Scale);
        var min = new Vector3d(Math.Max(box.Min.X, middle.X - reach * 4), Math.Max(box.Min.Y, middle.Y - reach), 0);
        var max = new Vector3d(Math.Min(box.Max.X, middle.X + reach * 4), Math.Min(box.Max.Y, middle.Y + reach), 0);
        return min.X < max.X && min.Y < max.Y ? [min, new(max.X, min.Y, 0), max, new(min.X, max.Y, 0)] : Corners(box);
    }

    private static List<Vector3d>? Corners(BoundingBox3d box) => box.IsEmpty
        ? null
        : [new(box.Min.X, box.Min.Y, 0), new(box.Max.X, box.Min.Y, 0), new(box.Max.X, box.Max.Y, 0), new(box.Min.X, box.Max.Y, 0)];
}
