/*
 * Builds a JsonObject describing one drawing entity. Handle, type, layer and colour come first,
 * then geometry picked by matching the entity's runtime type, then bounds and, only on request,
 * structure. Angles are converted from radians to degrees and numbers pass through
 * JsonExtensions.RoundForJson. Lengths and areas come from EntityMeasure, bounds from the
 * document's extent computation over this single entity, and structure from EntityListing.Json.
 */
using System.Text.Json.Nodes;
using Localization;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace Subdivision2;

/// <summary>
/// Canonical JSON serializer for one entity's properties and geometry.
/// </summary>
internal static class EntityJsonWriter
{
  public const int DefaultPrecision = 10;

  /// <summary>Entity → canonical property JSON (type-specific geometry + bounds, optional structure).</summary>
  public static JsonObject EntityToJson(Entity e, Document doc, bool includeStructure = false)
  {
    JsonObject j = new JsonObject
    {
      [StringTable.GetString1046()] = JsonExtensions.ToInvariantString(e.Handle),
      [StringTable.TypeKey()] = e.DxfName,
      [StringTable.LayerKey()] = e.Layer.Name,
      [StringTable.ColorKey()] = e.Color.ToString(),
    };
    // The line type is written only when it differs from the default name, ignoring case, so
    // default entities carry no line-type key.
    if (!string.Equals(e.LineTypeName, StringTable.DefaultLineTypeName(), StringComparison.OrdinalIgnoreCase))
    {
      j[StringTable.LineTypeKey()] = e.LineTypeName;
    }

    // The first matching case wins. Types with no case get only the common fields plus bounds.
    switch (e)
    {
      case Line ln:
        j[StringTable.StartKey()] = JsonExtensions.ToJsonArray(ln.Start);
        j[StringTable.EndKey()] = JsonExtensions.ToJsonArray(ln.End);
        // Length is the Euclidean distance between the endpoints, e.g. (0,0,0) to (3,4,0) gives 5.
        j[StringTable.LengthKey()] = JsonExtensions.RoundForJson((ln.End - ln.Start).Length);
        break;
      case Arc a:
      {
        const double radToDeg = 180d / Math.PI;
        j[StringTable.CenterKey()] = JsonExtensions.ToJsonArray(a.Center);
        j[StringTable.RadiusKey()] = JsonExtensions.RoundForJson(a.Radius);
        // Angles are stored in radians and emitted in degrees, so π/2 becomes 90.
        j[StringTable.StartAngleKey()] = JsonExtensions.RoundForJson(a.StartAngle * radToDeg);
        j[StringTable.EndAngleKey()] = JsonExtensions.RoundForJson(a.EndAngle * radToDeg);
        // ArcLength adds 2π until the sweep is positive, so a start of 350° and an end of 10°
        // measure a 20° sweep rather than −340°.
        j[StringTable.LengthKey()] = JsonExtensions.RoundForJson(EntityMeasure.ArcLength(a));
        break;
      }
      case Circle c:
        j[StringTable.CenterKey()] = JsonExtensions.ToJsonArray(c.Center);
        j[StringTable.RadiusKey()] = JsonExtensions.RoundForJson(c.Radius);
        // This key holds πr², e.g. radius 2 gives about 12.566 before rounding.
        j[StringTable.GetString32()] = JsonExtensions.RoundForJson(Math.PI * c.Radius * c.Radius);
        break;
      case Polyline pl:
      {
        j[StringTable.ClosedKey()] = pl.IsClosed;
        // Bounded vertex sample keeps the response size bounded; the omitted count is reported.
        IEnumerable<PolylineVertex> verts = pl.Vertices.Take(200);
        // A vertex with a nonzero bulge is written as [x, y, bulge], dropping Z, while straight
        // vertices use the normal point array.
        j[StringTable.VerticesKey()] = JsonExtensions.SelectToJsonArray(verts, v => v.Bulge != 0d
          ? new JsonArray(JsonExtensions.RoundForJson(v.Location.X), JsonExtensions.RoundForJson(v.Location.Y), JsonExtensions.RoundForJson(v.Bulge))
          : JsonExtensions.ToJsonArray(v.Location));
        if (pl.Vertices.Count > 200)
        {
          // For example, 250 vertices list the first 200 and report 50 omitted.
          j[StringTable.VerticesOmittedKey()] = pl.Vertices.Count - 200;
        }
        // Length and area use every vertex, not just the sampled ones, so they stay exact for long
        // polylines.
        j[StringTable.LengthKey()] = JsonExtensions.RoundForJson(EntityMeasure.PolylineLength(pl));
        if (pl.IsClosed)
        {
          // Area is emitted only for closed polylines. Its absolute value is taken because the
          // signed area is negative for clockwise vertex order.
          j[StringTable.GetString32()] = JsonExtensions.RoundForJson(Math.Abs(EntityMeasure.PolylineArea(pl)));
        }
        break;
      }
      case Point p:
        j[StringTable.PositionKey()] = JsonExtensions.ToJsonArray(p.Location);
        break;
      // An AttributeReference adds no type-specific fields. It is tested ahead of Text so that it
      // still gets none if it would also match a later pattern.
      case AttributeReference:
        break;
      case Text t:
        j[StringTable.TextKey()] = t.Value;
        j[StringTable.PositionKey()] = JsonExtensions.ToJsonArray(t.InsertPoint);
        j[StringTable.HeightKey()] = JsonExtensions.RoundForJson(t.Height);
        j[StringTable.RotationKey()] = JsonExtensions.RoundForJson(t.Rotation * (180d / Math.PI));
        // A null style falls back to a fixed name from the string table.
        j[StringTable.StyleKey()] = t.Style?.Name ?? StringTable.GetString889();
        break;
      case MText mt:
        j[StringTable.TextKey()] = mt.Value;
        j[StringTable.PositionKey()] = JsonExtensions.ToJsonArray(mt.InsertPoint);
        j[StringTable.HeightKey()] = JsonExtensions.RoundForJson(mt.Height);
        j[StringTable.WidthKey()] = JsonExtensions.RoundForJson(mt.RectangleWidth);
        j[StringTable.RotationKey()] = JsonExtensions.RoundForJson(mt.Rotation * (180d / Math.PI));
        break;
      case Insert ins:
      {
        j[StringTable.BlockKey()] = ins.Block.Name;
        j[StringTable.PositionKey()] = JsonExtensions.ToJsonArray(ins.InsertPoint);
        j[StringTable.ScaleKey()] = new JsonArray(JsonExtensions.RoundForJson(ins.Scale.X), JsonExtensions.RoundForJson(ins.Scale.Y));
        j[StringTable.RotationKey()] = JsonExtensions.RoundForJson(ins.Rotation * (180d / Math.PI));
        if (ins.Attributes.Count > 0)
        {
          JsonObject attrs = [];
          foreach (AttributeReference ar in ins.Attributes)
          {
            // Attributes are keyed by tag, so a repeated tag keeps the last value seen.
            attrs[ar.Tag] = ar.Value;
          }
          j[StringTable.AttributesKey()] = attrs;
        }
        break;
      }
      case Dimension dim:
        j[StringTable.DimensionTypeKey()] = dim.Type.ToString();
        j[StringTable.MeasurementKey()] = JsonExtensions.RoundForJson(dim.Measurement);
        j[StringTable.FirstPointKey()] = JsonExtensions.ToJsonArray(dim.FirstPoint);
        j[StringTable.SecondPointKey()] = JsonExtensions.ToJsonArray(dim.SecondPoint);
        // A text override is emitted only when it is non-empty.
        if (dim.TextOverride.Length > 0)
        {
          j[StringTable.TextKey()] = dim.TextOverride;
        }
        break;
      case Hatch h:
        // Solid hatches report a fixed solid name in place of their PatternName.
        j[StringTable.GetString1049()] = h.IsSolid ? StringTable.SolidPatternName() : h.PatternName;
        j[StringTable.ScaleKey()] = JsonExtensions.RoundForJson(h.PatternScale);
        j[StringTable.PatternAngleKey()] = JsonExtensions.RoundForJson(h.PatternAngle * (180d / Math.PI));
        j[StringTable.LoopCountKey()] = h.Loops.Count;
        break;
    }

    // Extents are computed for this entity alone. An empty box omits the bounds key entirely.
    BoundingBox3d box = doc.ComputeExtents(new[] { e });
    if (!box.IsEmpty)
    {
      j[StringTable.BoundsKey()] = new JsonObject
      {
        [StringTable.GetString946()] = JsonExtensions.ToJsonArray(box.Min),
        [StringTable.GetString950()] = JsonExtensions.ToJsonArray(box.Max),
      };
    }

    if (includeStructure)
    {
      // Structure is added only when the caller asks, which keeps the default output limited to
      // properties and geometry.
      j[StringTable.StructureKey()] = EntityListing.Json(doc, e);
    }

    return j;
  }
}
