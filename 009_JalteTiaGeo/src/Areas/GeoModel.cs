using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalteTia.Geo.Areas {

    /// <summary>
    /// Ponto geográfico em WGS84 (longitude, latitude; graus).
    /// </summary>
    public readonly record struct LonLat(double Lon, double Lat);

    /// <summary>
    /// Retângulo geográfico (envoltória), em graus.
    /// </summary>
    public readonly record struct GeoBox(double West, double South, double East, double North) {

        public double Width => East - West;

        public double Height => North - South;

        public LonLat Center => new((West + East) / 2.0, (South + North) / 2.0);

        /// <summary>
        /// Written as negations so a NaN edge also counts as empty; a single point or a zero-width
        /// line, where East equals West, is empty too.
        /// </summary>
        public bool IsEmpty => !(East > West) || !(North > South);

        /// <summary>
        /// Edges that only touch count as intersecting, since every comparison is inclusive.
        /// </summary>
        public bool Intersects(GeoBox o) =>
            West <= o.East && o.West <= East && South <= o.North && o.South <= North;

        public bool Contains(GeoBox o) =>
            o.West >= West && o.East <= East && o.South >= South && o.North <= North;

        public bool Contains(LonLat p) =>
            p.Lon >= West && p.Lon <= East && p.Lat >= South && p.Lat <= North;

        /// <summary>Aumenta o retângulo em <paramref name="d"/> graus em cada direção.</summary>
        public GeoBox Grow(double d) => new(West - d, South - d, East + d, North + d);

        /// <summary>
        /// An empty side is skipped so it doesn't drag the result toward its corners; for example,
        /// a default box would otherwise pull the union out to 0,0.
        /// </summary>
        public GeoBox Union(GeoBox o) {
            if (IsEmpty) {
                return o;
            }
            if (o.IsEmpty) {
                return this;
            }
            return new GeoBox(
                System.Math.Min(West, o.West), System.Math.Min(South, o.South),
                System.Math.Max(East, o.East), System.Math.Max(North, o.North));
        }

        public static GeoBox Of(IEnumerable<LonLat> points) {
            double w = double.MaxValue, s = double.MaxValue, e = double.MinValue, n = double.MinValue;
            foreach (LonLat p in points) {
                w = System.Math.Min(w, p.Lon);
                s = System.Math.Min(s, p.Lat);
                e = System.Math.Max(e, p.Lon);
                n = System.Math.Max(n, p.Lat);
            }
            // With no points, w stays at double.MaxValue and e at double.MinValue, so w <= e fails
            // and the default all-zero box is returned, which IsEmpty reports as empty.
            return !(w <= e) ? default : new GeoBox(w, s, e, n);
        }

        /// <summary>
        /// The invariant culture keeps the decimal point a dot whatever the current culture is.
        /// </summary>
        public override string ToString() =>
            string.Create(CultureInfo.InvariantCulture,
                $"{West:0.0#####}, {South:0.0#####}, {East:0.0#####}, {North:0.0#####}");
    }

    /// <summary>
    /// Polígono: anel externo e aneis internos (buracos), ambos em coordenadas WGS84.
    /// </summary>
    public sealed record AreaPolygon(
        IReadOnlyList<LonLat> Outer,
        IReadOnlyList<IReadOnlyList<LonLat>> Holes);

    /// <summary>
    /// Campo alfanumérico de um feature (ex.: DN, codtrecho, km).
    /// </summary>
    public sealed record AreaField(string Field, string Label, string Value);

    /// <summary>
    /// Elemento de área: um feature identificado por (camada, código) com sua geometria e atributos.
    /// </summary>
    public sealed record AreaFeature {

        /// <summary>Chave do conjunto: um dos <see cref="AreaLayers"/>.</summary>
        public required string LayerId { get; init; }

        /// <summary>Código do feature.</summary>
        public required string Code { get; init; }

        /// <summary>Nome, quando o conjunto tem; vazio nos demais.</summary>
        public string Name { get; init; } = string.Empty;

        /// <summary>Município, quando presente.</summary>
        public string Municipality { get; init; } = string.Empty;

        /// <summary>Status da situação, como publicado.</summary>
        public string Status { get; init; } = string.Empty;

        /// <summary>Código do status, quando presente.</summary>
        public string StatusCode { get; init; } = string.Empty;

        /// <summary>UF, quando publicada.</summary>
        public string Uf { get; init; } = string.Empty;

        /// <summary>Área de serviço declarada, em hectares.</summary>
        public double? ServiceAreaHa { get; init; }

        public required IReadOnlyList<AreaField> Fields { get; init; }

        public required IReadOnlyList<AreaPolygon> Polygons { get; init; }

        public GeoBox Bounds { get; init; }

        /// <summary>Chave única entre os conjuntos.</summary>
        public string Key => LayerId + "\u001f" + Code;

        /// <summary>Área da geometria, em hectares (calculada uma vez, sob demanda).</summary>
        public double ComputedAreaHa => AreaMath.CachedSglHectares(Polygons);

        /// <summary>Código exibido com seus oito primeiros caracteres; o código canônico segue em <see cref="Code"/>.</summary>
        public string ShortCode => LayerId == AreaLayers.Subdistrict && Code.Length > 8 ? Code[..8] : Code;

        /// <summary>True se o ponto cai dentro do polígono (fora dos buracos).</summary>
        public bool Contains(LonLat p) => Bounds.Contains(p) && Polygons.Any(
            g => AreaMath.InRing(g.Outer, p) && !g.Holes.Any(h => AreaMath.InRing(h, p)));
    }
}
