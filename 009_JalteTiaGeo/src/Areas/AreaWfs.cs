using System.Globalization;

namespace JalteTia.Geo.Areas
{
    /// <summary>
    /// Builds the WFS GET requests for the area layers.
    /// </summary>
    /// <threadsafety static="true" instance="false"/>
    public static class AreaWfs
    {
        /// <summary>
        /// Invariant culture keeps the decimal point a "." in coordinates and numbers, whatever the
        /// machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// A closed polygon of a box, corner by corner from the south-west one.
        /// </summary>
        public static string Polygon(GeoBox b) =>
            string.Create(Inv,
                $"POLYGON(({b.West} {b.South},{b.East} {b.South},{b.East} {b.North},{b.West} {b.North},{b.West} {b.South}))");

        /// <summary>
        /// GET a feature collection of one type, filtered by a CQL expression.
        /// </summary>
        public static System.Uri GetFeature(AreaLayer layer, string uf, string cql, int? max = null) => new(
            layer.Service.GetLeftPart(System.UriPartial.Path) +
            "?service=WFS&version=1.0.0&request=GetFeature" +
            "&typeName=" + System.Uri.EscapeDataString(layer.TypeNameFor(uf)) +
            "&outputFormat=" + System.Uri.EscapeDataString("application/gml+xml; version=3.2") +
            "&SRSNAME=EPSG:4326&maxFeatures=" + (max ?? layer.MaxFeatures).ToString(Inv) +
            "&CQL_FILTER=" + System.Uri.EscapeDataString(cql));

        /// <summary>Every area that intersects a box.</summary>
        public static System.Uri InBox(AreaLayer layer, GeoBox box, string uf = null) => GetFeature(layer, uf,
            $"INTERSECTS({layer.GeometryField},{Polygon(box)})");

        /// <summary>A CQL lookup of one attribute against a value.</summary>
        public static System.Uri ByField(AreaLayer layer, string field, string value, bool like = false, string uf = null, int max = 20) =>
            GetFeature(layer, uf,
                like
                    ? $"{field} ilike '%{value.Replace("'", "''")}%'"
                    : $"{field} = '{value.Replace("'", "''")}'",
                max);

        /// <summary>The feature type's own schema, for the properties probe.</summary>
        public static System.Uri DescribeFeatureType(AreaLayer layer, string uf = null) => new(
            layer.Service.GetLeftPart(System.UriPartial.Path) +
            "?service=WFS&version=1.0.0&request=DescribeFeatureType&typeName=" +
            System.Uri.EscapeDataString(layer.TypeNameFor(uf)));
    }
}
