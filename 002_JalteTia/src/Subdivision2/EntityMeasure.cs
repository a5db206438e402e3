using System.Text.Json.Nodes;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace Subdivision2;

/// <summary>
/// Per-entity measurements derived from entity geometry. Entities without a defined measure yield NaN.
/// </summary>
internal static class EntityMeasure
{
  /// <summary>Length (drawing units): Line/Arc/Polyline = path length; Circle = circumference.</summary>
  public static double EntityLength(Entity e) => e switch
  {
    Line l => (l.End - l.Start).Length,
    Arc a => ArcLength(a),
    Circle c => 2d * Math.PI * c.Radius,
    Polyline p => PolylineLength(p),
    _ => double.NaN,
  };

  /// <summary>Area (drawing units²): Circle = πr²; closed Polyline = |signed area|; an Arc has none.</summary>
  public static double EntityArea(Entity e) => e switch
  {
    Arc => double.NaN,
    Circle c => Math.PI * c.Radius * c.Radius,
    Polyline p when p.IsClosed => Math.Abs(PolylineArea(p)),
    _ => double.NaN,
  };

  /// <summary>Signed area: A = ½Σ(x_i·y_{i+1} − x_{i+1}·y_i), traversal order, relative to vertices[0], plus the
  /// circular segment of each bulged edge.</summary>
  public static double PolylineArea(Polyline p)
  {
    // The terms are taken relative to the first vertex. This keeps the cross products small for
    // coordinates far from the origin, and the sum is unchanged.
    double area = 0d;
    int n = p.Vertices.Count;
    // An empty polyline has zero area. The modulo below also closes the last edge back to vertex
    // 0.
    if (n == 0)
    {
      return 0d;
    }
    Vector3d o = p.Vertices[0].Location;
    for (int i = 0; i < n; i++)
    {
      PolylineVertex a = p.Vertices[i];
      PolylineVertex b = p.Vertices[(i + 1) % n];
      double ax = a.Location.X - o.X;
      double ay = a.Location.Y - o.Y;
      double bx = b.Location.X - o.X;
      double by = b.Location.Y - o.Y;
      area += (ax * by - bx * ay) / 2d;
      if (a.Bulge != 0d)
      {
        double chord = (b.Location - a.Location).Length;
        // Bulge is tan(θ/4), so a bulge of 1 gives θ = π, a semicircle. The sign of θ sets whether
        // the circular segment adds to or subtracts from the area.
        double theta = 4d * Math.Atan(a.Bulge);
        double radius = chord / (2d * Math.Sin(Math.Abs(theta) / 2d));
        area += Math.Sign(theta) * radius * radius * (Math.Abs(theta) - Math.Sin(Math.Abs(theta))) / 2d;
      }
    }
    return area;
  }

  /// <summary>Path length incl. bulge arcs: a bulged segment's true arc is s = chord·θ/(2·sin(θ/2)), θ = 4·atan|k|.</summary>
  public static double PolylineLength(Polyline p)
  {
    double total = 0d;
    // An open polyline has one fewer segment than vertices. A closed one adds the edge from the
    // last vertex back to the first.
    int n = p.IsClosed ? p.Vertices.Count : p.Vertices.Count - 1;
    for (int i = 0; i < n; i++)
    {
      PolylineVertex a = p.Vertices[i];
      PolylineVertex b = p.Vertices[(i + 1) % p.Vertices.Count];
      double chord = (b.Location - a.Location).Length;
      if (a.Bulge == 0d)
      {
        total += chord;
        continue;
      }
      double theta = 4d * Math.Atan(Math.Abs(a.Bulge));
      // For a bulge of 1 and a chord of 2, θ = π and the length is π·2/(2·1) = π, half a circle of
      // radius 1.
      total += theta * chord / (2d * Math.Sin(theta / 2d));
    }
    return total;
  }

  /// <summary>Arc length = r·sweep, with the sweep normalized into (0, 2π].</summary>
  public static double ArcLength(Arc a)
  {
    const double tau = 2d * Math.PI;
    double sweep = a.EndAngle - a.StartAngle;
    // The sweep is kept in (0, 2π]. Start 350° and end 10° give −340°, which becomes 20°. Equal
    // angles give a full circle.
    while (sweep <= 0d)
    {
      sweep += tau;
    }
    return a.Radius * sweep;
  }

  /// <summary>Direction from one point to another in degrees, measured counter-clockwise from +X into 0–360.</summary>
  public static double AngleDegrees(Vector3d from, Vector3d to)
  {
    double angle = Math.Atan2(to.Y - from.Y, to.X - from.X) * 180d / Math.PI;
    // Atan2 returns values in (−180°, 180°], so a direction of −90° is reported as 270°.
    return angle < 0d ? angle + 360d : angle;
  }
}
