using System.Globalization;
using System.Text.Json.Nodes;
using JalteTia.Core.Model;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering
{
    public static partial class GeoPerimeter
    {
        /// <summary>App-data key holding the fence origin ("segue") a perimeter was read from.</summary>
        public const string From = "UMB_GEO_SEGUE";
    }
}

namespace JalteTia.Assistant.Engineering.Division
{
    public static partial class GeoDivision
    {
        /// <summary>Fixed culture for numbers read and written by the division.</summary>
        static readonly CultureInfo formatCulture = CultureInfo.InvariantCulture;

        /// <summary>The cut direction of the request: absent gives <see cref="CutDirectionKind.Auto"/>; a bare
        /// side (number or name) cuts perpendicular to it; an object names the <see cref="CutDirection"/>
        /// fields in camelCase, with sides and points read as everywhere else in the request.</summary>
        static CutDirection ReadDirection(Document d, GeoState state, JsonNode? node) => node switch
        {
            null => new CutDirection(),
            JsonObject o => new CutDirection
            {
                Kind = Enum.TryParse((string?)o["kind"], true, out CutDirectionKind k) ? k : CutDirectionKind.Auto,
                Side = o["side"] is { } side ? Side(state, side) : -1,
                FromEnd = (bool?)o["fromEnd"] ?? false,
                LineA = o["lineA"] is { } a ? Point(d, a) : default,
                LineB = o["lineB"] is { } b ? Point(d, b) : default,
                Pivot = o["pivot"] is { } p ? Point(d, p) : null,
                Free = o["free"] is JsonArray f ? [.. f.Select(n => Point(d, n!))] : [],
                Aspect = Number(o["aspect"]) ?? 1.0,
            },
            _ => new CutDirection { Kind = CutDirectionKind.PerpendicularToSide, Side = Side(state, node) },
        };

        /// <summary>Cost of side <paramref name="i"/> against a picked segment: the distance from the
        /// segment's midpoint to the side's midpoint, plus the segment-length-free turn between them
        /// (0 when parallel, 1 when square) scaled by the side's plane length.</summary>
        static double SideCost(GeoState state, int i, Vector3d direction, Vector3d origin)
        {
            var a = state.Vertices[i].Position;
            var b = state.Vertices[(i + 1) % state.Vertices.Count].Position;
            var mid = (a + b) * 0.5;
            var d = b - a;
            double len = Math.Sqrt(d.X * d.X + d.Y * d.Y);
            double turn = len > 0 ? 1 - Math.Abs((d.X * direction.X + d.Y * direction.Y) / len) : 1;
            double dx = mid.X - origin.X, dy = mid.Y - origin.Y;
            return Math.Sqrt(dx * dx + dy * dy) + turn * len;
        }
    }

    /// <summary>Area of a ring on the ellipsoid: each vertex goes through the state's geo transform
    /// to latitude/longitude, then to geocentric coordinates, as the SGL computes it.</summary>
    sealed class AreaMeasure(GeoState state)
    {
        public double ComputeGeocentricArea(IReadOnlyList<Vector3d> ring) =>
            JalteTia.Geo.Sgl.SglMath.AreaOfGeocentric([.. ring.Select(p => state.ToGeo!(p))
                .Select(ll => JalteTia.Geo.Sgl.SglMath.Geocentric(new JalteTia.Geo.Sgl.SglPoint(ll.Item1, ll.Item2), true))]);
    }
}
