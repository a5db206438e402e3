using System.Globalization;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering.Terrain;

public static partial class TerrainDrainage
{
    /// <summary>
    /// The mapped water courses of the drawing: the perimeter sides that border a stream, river, lake
    /// or sea (<see cref="GeoAssistantStrings.KindCorregoRioLagoMar"/>) and carry its name. The answer
    /// for a point is the name of the nearest such side within one study cell
    /// (<paramref name="cell"/>), else null. The sides are copied now, so the test can run off the document.
    /// </summary>
    public static Func<double, double, string?> Hydrography(Document d, double cell)
    {
        var courses = Courses(d);
        return (x, y) =>
        {
            string? name = null;
            double best = cell;
            foreach (var (ax, ay, bx, by, course) in courses)
            {
                double dx = bx - ax, dy = by - ay, l2 = dx * dx + dy * dy;
                double t = l2 <= 0 ? 0 : Math.Clamp(((x - ax) * dx + (y - ay) * dy) / l2, 0, 1);
                double dist = Math.Sqrt(Math.Pow(x - (ax + t * dx), 2) + Math.Pow(y - (ay + t * dy), 2));
                if (dist <= best) { best = dist; name = course; }
            }
            return name;
        };
    }

    /// <summary>What the hydrography stands on (the water-course sides and their names), to tell a kept study still applies.</summary>
    public static string HydrographyKey(Document d) =>
        string.Join("|", Courses(d).Select(c => string.Create(CultureInfo.InvariantCulture, $"{c.Ax:R},{c.Ay:R},{c.Bx:R},{c.By:R},{c.Name}")));

    static List<(double Ax, double Ay, double Bx, double By, string Name)> Courses(Document d)
    {
        var courses = new List<(double, double, double, double, string)>();
        foreach (var gleba in GeoGlebas.All(d))
        {
            var state = gleba.State;
            int n = state.Vertices.Count;
            for (int i = 0; i < n && i < state.Sides.Count; i++)
            {
                var side = state.Sides[i];
                if (side.Kind != GeoAssistantStrings.KindCorregoRioLagoMar || side.Name.Trim().Length == 0) continue;
                var a = state.Vertices[i].Position;
                var b = state.Vertices[(i + 1) % n].Position;
                courses.Add((a.X, a.Y, b.X, b.Y, side.Name.Trim()));
            }
        }
        return courses;
    }
}
