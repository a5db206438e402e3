using System.Reflection;
using JalteTia.Geo.Projections;

namespace Subdivision2;

// The projection's scale factor on the central meridian. 009 Geo keeps it only in the private k0
// field; this reads it until the projection exposes it (`public double Scale => k0;`).
internal static class TransverseMercatorScale
{
    private static readonly FieldInfo K0 = typeof(TransverseMercator).GetField("k0", BindingFlags.NonPublic | BindingFlags.Instance)!;

    extension(TransverseMercator projection)
    {
        public double Scale => (double)K0.GetValue(projection)!;
    }
}
