using System.Globalization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering.Terrain
{
    /// <summary>
    /// Plataforma com rasantes (talude) — a operação clássica de terraplanagem em cima do
    /// sistema: uma praça em nível que <b>corta</b> de um lado e <b>aterra</b> do outro.
    ///
    /// As entidades desenhadas levam o registro <c>UMB_PLATAFORMA</c> com a chave da
    /// plataforma, para serem encontradas depois.
    ///
    /// As rasantes saem da própria geometria, sem adivinhar aresta: dos vértices e ao longo
    /// de cada aresta sai um raio horizontal na direção de fora do polígono, que anda até o
    /// plano do talude encontrar o terreno existente. Onde o terreno está acima, é corte;
    /// onde está abaixo, é aterro.
    /// </summary>
    public static class TerrainPlatform
    {
        public const string RecordName = "UMB_PLATAFORMA";
        public const string BlockPrefix = "UMB_PLATAFORMA$";

        public const string EdgeLayer = "UMB-PLATAFORMA";
        public const string OffsetLayer = "UMB-TALUDE-OFFSET";
        public const string CutLayer = "UMB-TALUDE-CORTE";
        public const string FillLayer = "UMB-TALUDE-ATERRO";
        public const string TextLayer = "UMB-PLATAFORMA-TEXTO";

        private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

        /// <summary>
        /// O contorno virado para a esquerda (no sentido anti-horário), sem o vértice que
        /// fecha o polígono. Inverte se a roda vier do jeito errado: as direções de rasante
        /// são calculadas para o lado de fora, e um contorno no sentido horário as manda
        /// para o lado de dentro.
        /// </summary>
        public static List<(double X, double Y)> Ring(IEnumerable<(double X, double Y)> points)
        {
            List<(double X, double Y)> ring = points.ToList();
            // A closing vertex equal to the first is dropped so the shoelace sum and every
            // wrapping index see each corner once.
            if (ring.Count > 1
                && Math.Abs(ring[0].X - ring[^1].X) + Math.Abs(ring[0].Y - ring[^1].Y) < 1e-9)
                ring.RemoveAt(ring.Count - 1);

            double area = 0;
            for (int i = 0; i < ring.Count; i++)
            {
                (double x1, double y1) = ring[i];
                (double x2, double y2) = ring[(i + 1) % ring.Count];
                area += x1 * y2 - x2 * y1;
            }
            // The shoelace sum is twice the signed area; negative means clockwise.
            if (area < 0) ring.Reverse();
            return ring;
        }

        /// <summary>Ponto dentro do polígono pelo raio par-ímpar — vale para côncavo.</summary>
        public static bool Inside(IReadOnlyList<(double X, double Y)> ring, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                // The half-open Y test counts a vertex shared by two edges once and never lets the
                // division run on a horizontal edge.
                if ((ring[i].Y > y) != (ring[j].Y > y)
                    && x < (ring[j].X - ring[i].X) * (y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Cota média da superfície sobre o polígono, em malha 51×51 filtrada à área; um
        /// ponto sem superfície fica de fora da média.
        /// </summary>
        public static double MeanElevation(ISurfaceModel terrain, IReadOnlyList<(double X, double Y)> ring)
        {
            const int n = 50;
            double x1 = ring.Min(p => p.X), x2 = ring.Max(p => p.X);
            double y1 = ring.Min(p => p.Y), y2 = ring.Max(p => p.Y);
            double sum = 0;
            int count = 0;
            for (int j = 0; j <= n; j++)
                for (int i = 0; i <= n; i++)
                {
                    double x = x1 + (x2 - x1) * i / n;
                    double y = y1 + (y2 - y1) * j / n;
                    if (!Inside(ring, x, y)) continue;
                    double z = terrain.ElevationAt(x, y);
                    if (double.IsFinite(z)) { sum += z; count++; }
                }
            // NaN when no grid point falls inside or none has terrain; callers must check for it.
            return count > 0 ? sum / count : double.NaN;
        }

        /// <summary>
        /// Os raios de rasante: num canto saliente, um leque de raios a cada 15° entre as
        /// direções de fora das duas arestas; num canto reentrante, um raio no bissetor; e
        /// ao longo de cada aresta, raios na direção de fora dela, espaçados de no máximo
        /// <c>eby</c>.
        /// </summary>
        /// <remarks>
        /// <c>eby</c> é o perímetro dividido por 240, limitado entre 0,5 e 4: o número de
        /// raios cresce com a plataforma, sem ficarem mais próximos que meio metro.
        /// </remarks>
        public static List<Ray> Rays(ISurfaceModel terrain, IReadOnlyList<(double X, double Y)> ring,
            double elevation, double cutSlope, double fillSlope)
        {
            int n = ring.Count;
            double perimeter = 0;
            for (int i = 0; i < n; i++) perimeter += Dist(ring[i], ring[(i + 1) % n]);
            // Example: a 480 m perimeter gives eby 2; a 60 m one is clamped up to 0.5.
            double eby = Math.Clamp(perimeter / 240.0, 0.5, 4.0);
            const double turnStep = Math.PI / 12; // 15°

            var rays = new List<Ray>();
            for (int i = 0; i < n; i++)
            {
                (double x, double y) = ring[i];
                (double bx, double by) = ring[(i + 1) % n];

                (double pnx, double pny) = EdgeDirection((i + n - 1) % n);
                (double nnx, double nny) = EdgeDirection(i);
                // Signed angle from the previous edge's outward direction to this edge's; positive
                // means a convex corner on a counter-clockwise ring, which is why Ring must run
                // first.
                double turn = Math.Atan2(pnx * nny - pny * nnx, pnx * nnx + pny * nny);
                if (turn > 1e-6) // canto saliente: o leque se abre no ângulo dele
                {
                    // One ray per 15° or part of it, plus both end directions. Example: a 90°
                    // corner gives 6 steps and 7 rays.
                    int steps = Math.Max(1, (int)Math.Ceiling(turn / turnStep));
                    double start0 = Math.Atan2(pny, pnx);
                    for (int k = 0; k <= steps; k++)
                    {
                        double a = start0 + turn * k / steps;
                        Cast(x, y, Math.Cos(a), Math.Sin(a));
                    }
                }
                else
                {
                    // At a reentrant corner the two outward directions are summed; if they cancel
                    // (a fold back on itself) the next edge's direction is used instead.
                    double sx = pnx + nnx, sy = pny + nny;
                    double sl = Math.Sqrt(sx * sx + sy * sy);
                    Cast(x, y, sl > 1e-9 ? sx / sl : nnx, sl > 1e-9 ? sy / sl : nny);
                }

                // Intermediate rays along the edge; j runs from 1 so the vertex rays above are not
                // repeated. Example: a 10 m edge with eby 4 gives 3 parts and 2 extra rays.
                int parts = Math.Max(1, (int)Math.Ceiling(Dist(ring[i], ring[(i + 1) % n]) / eby));
                for (int j = 1; j < parts; j++)
                    Cast(ring[i].X + (bx - ring[i].X) * j / parts,
                         ring[i].Y + (by - ring[i].Y) * j / parts, nnx, nny);
            }
            return rays;

            // A direção de fora do segmento i.
            (double Nx, double Ny) EdgeDirection(int i)
            {
                (double x1, double y1) = ring[i];
                (double x2, double y2) = ring[(i + 1) % n];
                // The floor avoids dividing by zero on repeated vertices; such an edge yields a
                // zero direction.
                double length = Math.Max(Dist(ring[i], ring[(i + 1) % n]), 1e-12);
                // Rotating the edge direction by −90° points outward only for a counter-clockwise
                // ring.
                return ((y2 - y1) / length, -(x2 - x1) / length);
            }

            void Cast(double x, double y, double ax, double ay)
                => rays.Add(CastRay(terrain, x, y, ax, ay, elevation, cutSlope, fillSlope, eby));

        }

        private static double Dist((double X, double Y) a, (double X, double Y) b)
            => Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2));

        /// <summary>
        /// Anda um raio a partir de <c>(x, y)</c> na direção <c>(ax, ay)</c> até o plano do
        /// talude encontrar o terreno. Se o raio sai da superfície, para no último ponto
        /// válido; se não encontra o terreno até o limite, para no último passo.
        /// </summary>
        /// <remarks>
        /// O passo de avanço é um quarto do espaçamento dos raios (no mínimo 0,1), e a raiz
        /// é refinada por bisseção.
        /// </remarks>
        internal static Ray CastRay(ISurfaceModel terrain, double x, double y, double ax, double ay,
            double elevation, double cutSlope, double fillSlope, double eby)
        {
            double z0 = terrain.ElevationAt(x, y);
            // A start point off the surface or within 5 mm of the platform level yields a
            // zero-length ray at platform elevation, which later steps skip as having nothing to
            // draw.
            if (!double.IsFinite(z0) || Math.Abs(z0 - elevation) < 0.005)
                return new Ray(x, y, ax, ay, 0, false, elevation);

            bool cut = z0 > elevation;
            // The ray plane rises at 1/cutSlope in cut and falls at 1/fillSlope in fill, so
            // cutSlope is horizontal run per unit of height; the 0.01 floor keeps a zero or
            // negative slope from dividing by zero. Example: cutSlope 1.5 gives a rise of about
            // 0.667 per metre of run.
            double slope = (cut ? 1 : -1) / Math.Max(cut ? cutSlope : fillSlope, 0.01);
            double step = Math.Max(eby / 4, 0.1);
            // Search length scales with the height difference times the flatter slope, with 100
            // added so shallow differences still get room. Example: 2 m difference, slopes 1.5 and
            // 2, gives 2 × 2 × 20 + 100 = 180.
            double limit = Math.Abs(z0 - elevation) * Math.Max(cutSlope, fillSlope) * 20 + 100;

            double prevT = 0;
            double prev = F(0);
            for (double t = step; t <= limit; t += step)
            {
                double now = F(t);
                // prevT is 0 when the first step already leaves the surface, so such a ray also
                // ends at its start.
                if (!double.IsFinite(now)) // o raio saiu da superfície de amostras
                    return new Ray(x, y, ax, ay, prevT, cut, elevation + slope * prevT);
                // A sign change (or an exact zero) between two samples brackets the point where
                // the slope plane crosses the terrain; F is negative in cut at the start and
                // positive in fill, and either sign flip works the same way.
                if (prev * now <= 0)
                {
                    double lo = prevT, hi = t;
                    // Thirty halvings shrink the bracket by about a factor of a billion, so with a
                    // step of 1 the toe is placed to within about a nanometre.
                    for (int i = 0; i < 30; i++) // bisseção na raiz
                    {
                        double mid = (lo + hi) / 2;
                        // Keeping the half whose ends still differ in sign keeps the root inside
                        // [lo, hi]; hi is returned so the end lies on or past the crossing.
                        if (prev * F(mid) <= 0) hi = mid; else lo = mid;
                    }
                    return new Ray(x, y, ax, ay, hi, cut, elevation + slope * hi);
                }
                prevT = t;
                prev = now;
            }
            return new Ray(x, y, ax, ay, prevT, cut, elevation + slope * prevT);

            double F(double tt) => elevation + slope * tt
                                 - terrain.ElevationAt(x + ax * tt, y + ay * tt);
        }

        /// <summary>
        /// Grava o registro <c>UMB_PLATAFORMA</c> com a chave da plataforma.
        /// </summary>
        private static void Mark(Entity e, string key) => e.SetAppData(RecordName, key);

        public static List<Entity> Made(Document d, string key)
            => d.ModelSpace.Entities.Where(e => e.GetAppData(RecordName) == key).ToList();

        /// <summary>
        /// O desenho, numa transação aberta pelo chamador: o contorno, o pé do talude, o
        /// bloco com as rasantes e os textos, e a superfície acabada da plataforma.
        /// </summary>
        public static Result Build(EditorSession s, Transaction tr, TerrainSurface terrain,
            ISurfaceModel model, IReadOnlyList<(double X, double Y)> outline,
            double elevation, double cutSlope, double fillSlope, string key,
            double textHeight)
        {
            Document d = s.Document;
            List<(double X, double Y)> ring = Ring(outline);
            var rays = Rays(model, ring, elevation, cutSlope, fillSlope);

            Layer edgeL = PointSurvey.EnsureLayer(d, tr, EdgeLayer, 7);
            Layer offsetL = PointSurvey.EnsureLayer(d, tr, OffsetLayer, 8);
            Layer cutL = PointSurvey.EnsureLayer(d, tr, CutLayer, 1);
            Layer fillL = PointSurvey.EnsureLayer(d, tr, FillLayer, 5);
            Layer textL = PointSurvey.EnsureLayer(d, tr, TextLayer, 7);

            var edge = new Polyline(edgeL) { IsClosed = true, Elevation = elevation,
                LineWeight = new LineWeight(35) };
            foreach ((double x, double y) in ring) edge.Vertices.Add(new PolylineVertex(new Vector3d(x, y, 0), 0, 0, 0));
            Mark(edge, key);
            tr.Add(edge, d.ModelSpace);

            var tie = new Polyline(offsetL,
                PolylineKind.Polyline3D) { IsClosed = true, LineWeight = new LineWeight(18) };
            // O pé do talude: o fim de cada raio, na cota em que encontrou o terreno, sem
            // repetir pontos coincidentes.
            (double X, double Y)? last = null;
            // Rays are in ring order, so their ends trace the toe around the platform; consecutive
            // duplicates come from rays that did not leave their start.
            foreach (Ray ray in rays)
            {
                (double ex, double ey) = ray.End;
                if (last is {} m && Math.Abs(m.X - ex) + Math.Abs(m.Y - ey) < 1e-6) continue;
                tie.Vertices.Add(new PolylineVertex(new Vector3d(ex, ey, ray.Z), 0, 0, 0));
                last = (ex, ey);
            }
            Mark(tie, key);
            tr.Add(tie, d.ModelSpace);

            var block = new BlockDefinition(BlockPrefix + Guid.NewGuid().ToString("N")[..12]);
            double cutWidth = 0, fillWidth = 0;
            for (int i = 0; i < rays.Count; i++)
            {
                Ray ray = rays[i];
                // Zero-length rays are excluded from both widths and from the hachures.
                if (ray.T < 0.05) continue; // terreno na cota no vértice: nada havia a desenhar
                if (ray.Cut) cutWidth = Math.Max(cutWidth, ray.T); else fillWidth = Math.Max(fillWidth, ray.T);
                // Alternate rays are drawn full and half length, giving the long-short slope
                // hatching.
                double fraction = i % 2 == 0 ? 1 : 0.5;
                (double ex, double ey) = ray.End;
                var o = new Polyline(ray.Cut ? cutL : fillL) { LineWeight = new LineWeight(13) };
                // Cut hachures start at the toe and run back toward the platform; fill hachures
                // start at the platform edge and run outward.
                if (ray.Cut)
                {
                    o.Vertices.Add(new PolylineVertex(new Vector3d(ex, ey, 0), 0, 0, 0));
                    o.Vertices.Add(new PolylineVertex(new Vector3d(ex - ray.Nx * ray.T * fraction,
                        ey - ray.Ny * ray.T * fraction, 0), 0, 0, 0));
                }
                else
                {
                    o.Vertices.Add(new PolylineVertex(new Vector3d(ray.X, ray.Y, 0), 0, 0, 0));
                    o.Vertices.Add(new PolylineVertex(new Vector3d(ray.X + ray.Nx * ray.T * fraction,
                        ray.Y + ray.Ny * ray.T * fraction, 0), 0, 0, 0));
                }
                block.Entities.Add(o);
            }

            TerrainProfiles.EnsureTableTextStyle(d, tr);
            TextStyle txt = TerrainProfiles.GetTableTextStyle(d);
            double ox = ring.Average(p => p.X), oy = ring.Average(p => p.Y);
            double tx = ox, ty = oy;

            // A cota da plataforma, no centro do contorno.
            block.Entities.Add(new MText(textL,
                    TerrainProfiles.Plain(Gettext.Get("Terrain.Table.Elevation") + elevation.ToString("0.000", Culture)),
                    new Vector3d(tx, ty, 0), textHeight * 1.2)
                { Attachment = MTextAttachment.TopCenter, Style = txt });

            // A inclinação de corte e a de aterro, além do fim do raio mais longo de cada lado.
            foreach (bool cut in new[] { true, false })
            {

                // Only rays long enough to hold the label text are considered, so a short slope
                // gets no label.
                Ray? sample = rays.Where(e => e.Cut == cut && e.T >= textHeight * 3)
                                  .OrderByDescending(e => e.T).FirstOrDefault();
                if (sample is not { } ray || ray.T <= 0) continue; // a plataforma não corta/aterra neste trecho
                double slope = cut ? cutSlope : fillSlope;
                string line = (cut ? Gettext.Get("Terrain.Table.Cross") : Gettext.Get("Terrain.Table.Fill"))
                            + Gettext.Get("Terrain.Table.Slope") + slope.ToString("0.##", Culture);
                double angle = Math.Atan2(ray.Ny, ray.Nx) - Math.PI / 2;
                // Flipping by half a turn keeps the label reading left to right instead of upside
                // down.
                if (Math.Cos(angle) < 0) angle += Math.PI;
                block.Entities.Add(new MText(textL, line,
                        new Vector3d(ray.X + ray.Nx * (ray.T + textHeight * 1.2),
                                     ray.Y + ray.Ny * (ray.T + textHeight * 1.2), 0), textHeight)
                    { Attachment = MTextAttachment.TopCenter, Rotation = angle, Style = txt });
            }
            // Block entities get handles here because they are added to the block rather than
            // through the transaction.
            foreach (Entity e in block.Entities) e.Handle = d.AllocateHandle();
            Subdivision2.ToolCatalog3.AddNamedItem(tr, d.Blocks, block);

            var sheet = new Insert(PointSurvey.EnsureLayer(d, tr, TextLayer, 7), block, Vector3d.Zero);
            Mark(sheet, key);
            tr.Add(sheet, d.ModelSpace);

            var outlinePts = new List<SurfacePoint>();
            // Every ray start goes in at platform elevation; only ends of rays that moved are
            // added, so no point is duplicated at the edge.
            outlinePts.AddRange(rays.Select(e => new SurfacePoint(e.X, e.Y, elevation)));
            outlinePts.AddRange(rays.Where(e => e.T >= 0.05).Select(e => new SurfacePoint(e.End.X, e.End.Y, e.Z)));

            var existing = TerrainSurfaces.All(d).Select(x => x.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Surface names compare ignoring case, matching the set built above.
            string surfaceName = existing.Contains(nameof(TerrainPlatform))
                ? TerrainBreaklines.UniqueName(existing, nameof(TerrainPlatform))
                : nameof(TerrainPlatform);
            var definition = new TerrainDefinition
            {
                Name = surfaceName,
                Description = $"Terraplanagem {elevation.ToString("0.000", Culture)} c/ inclinacao corte {cutSlope.ToString("0.##", Culture)} aterro {fillSlope.ToString("0.##", Culture)}.",
                Kind = TerrainKind.Finished,
                Style = new TerrainStyle { ShowContours = false, ShowBorder = false },
                Breaklines = TerrainBreaklines.BreaklineOf(edge, "Terraplanagem", null) is {} breakline ? new[] { breakline } : Array.Empty<TerrainBreakline>(),
                Boundaries = TerrainBreaklines.BoundaryOf(tie, "Terraplanagem", "Terraplanagem") is {} boundary ? new[] { boundary } : Array.Empty<TerrainBoundary>(),
            };
            Insert surface = TerrainSurfaces.Create(s, tr, definition, outlinePts, null);
            Mark(surface, key);
            return new Result(surface, surfaceName, cutWidth, fillWidth, rays.Count);
        }

        /// <summary>
        /// Um raio da rasante: de <c>(x, y)</c> ao longo de <c>(nx, ny)</c> até o talude
        /// encontrar o terreno, com o fim já conhecido (<c>End</c>), o lado do corte e a cota
        /// no fim (<c>Z</c>).
        /// </summary>
        public readonly record struct Ray(double X, double Y, double Nx, double Ny, double T,
            bool Cut, double Z)
        {
            public (double X, double Y) End => (X + Nx * T, Y + Ny * T);
        }

        public sealed record Result(Insert Surface, string SurfaceName, double CutWidth,
            double FillWidth, int Rays);
    }
}
