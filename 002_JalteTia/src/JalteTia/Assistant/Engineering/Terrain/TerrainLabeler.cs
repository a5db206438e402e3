/*
 * Builds the text and arrow annotations of a terrain surface inside its block. Fill runs the
 * annotation kinds in a fixed order: contour labels from user-picked segments, then an automatic
 * sweep along major contours, then spot elevations, then slope arrows. A SpatialGrid of
 * axis-aligned boxes is shared through that run, so a contour label is placed only where no
 * earlier contour label already sits. EstimateAuto uses the same spacing formula as the sweep to
 * predict its label count before generating.
 */
using System.Globalization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Core.Work;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>Rotulação da superfície (cotas em anel, spots cotados, rótulos de inclinação).</summary>
public static class TerrainLabeler
{
    public const string ContourLabelLayer = "UMB-CURVA-ROTULO", SpotLayer = "UMB-PONTO-COTADO",
        SlopeLayer = "UMB-ROTULO-DECLIVIDADE";
    /// <summary>
    /// MaxAutoLabels caps the labels the automatic sweep places before it stops and records a note.
    /// </summary>
    public const int ManyLabels = 20_000, MaxAutoLabels = 60_000;

    public static double TextHeight(EditorSession s, TerrainDefinition def)
    {
        var e = PaperUnits.MetersPerUnit(s.Document);
        // Paper millimetres times the scale divided by 1000 give metres, then divided by metres
        // per drawing unit give drawing units; e.g. 2.5 mm at 500 with 1 m/unit gives 1.25 units.
        // A non-positive unit factor falls back to 1.
        return def.Labels.HeightMm * ProjectScale.Current(s.Document) / 1000.0 / (e > 0 ? e : 1);
    }

    /// <summary>Menor número de casas que representa o valor sem ruído (0,50 → 1; 0,25 → 2; 1 → 0).</summary>
    public static int Decimals(double interval)
    {
        // Tries 0 to 3 decimals in turn; for 0.25, 0.25 and 2.5 fail and 25 passes, so 2 is
        // returned; values like 0.3333 fall through to 3.
        for (var d = 0; d <= 3; d++)
            if (Math.Abs(interval * Math.Pow(10, d) - Math.Round(interval * Math.Pow(10, d))) < 1e-9)
                return d;
        return 3;
    }

    /// <summary>
    /// The pt-BR "N" format uses a comma for decimals and a dot for thousands, so 1234.5 with 1
    /// decimal prints "1.234,5".
    /// </summary>
    static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    public static string Elevation(double z, int decimals)
        => z.ToString(decimals > 0 ? "N" + decimals : "N0", Br);

    /// <summary>Ângulo de leitura fiel, entre -90° e +90°; o texto nunca sai de cabeça para baixo.</summary>
    public static double Upright(double angle)
    {
        // IEEERemainder brings the angle into [-π, π], then a half turn brings it into the
        // readable range; e.g. 3π/4 becomes -π/4. Because of the 1e-9 tolerance, both π/2 and -π/2
        // end up as +π/2.
        var a = Math.IEEERemainder(angle, 2 * Math.PI);
        if (a > Math.PI / 2 + 1e-9) a -= Math.PI;
        else if (a <= -Math.PI / 2 + 1e-9) a += Math.PI;
        return a;
    }

    private readonly record struct BoundingBox(double MinX, double MinY, double MaxX, double MaxY)
    {
        /// <summary>
        /// Strict comparisons, so boxes that merely touch along an edge do not count as
        /// overlapping.
        /// </summary>
        public bool Intersects(BoundingBox o) => MinX < o.MaxX && o.MinX < MaxX && MinY < o.MaxY && o.MinY < MaxY;
    }

    /// <summary>
    /// Spatial hash: each box is stored in every cell it overlaps, so a query only checks boxes in
    /// the cells it covers; a box spanning several cells is listed in each of them.
    /// </summary>
    sealed class SpatialGrid(double cellSize)
    {
        readonly Dictionary<(long, long), List<BoundingBox>> buckets = new();

        IEnumerable<(long, long)> Cells(BoundingBox area)
        {
            // Floor keeps negative coordinates in the correct cell instead of truncating toward
            // zero.
            for (var ix = (long)Math.Floor(area.MinX / cellSize); ix <= (long)Math.Floor(area.MaxX / cellSize); ix++)
                for (var iy = (long)Math.Floor(area.MinY / cellSize); iy <= (long)Math.Floor(area.MaxY / cellSize); iy++)
                    yield return (ix, iy);
        }

        public bool IsAreaFree(BoundingBox area)
            => Cells(area).All(cell => !buckets.TryGetValue(cell, out var list) || list.TrueForAll(o => !o.Intersects(area)));

        public void Add(BoundingBox area)
        {
            foreach (var cell in Cells(area))
            {
                if (!buckets.TryGetValue(cell, out var list))
                    buckets[cell] = list = new List<BoundingBox>();
                list.Add(area);
            }
        }
    }

    /// <summary>
    /// Axis-aligned bounds of a length × textHeight rectangle rotated about its centre; at 90° the
    /// half width becomes textHeight/2 and the half height length/2.
    /// </summary>
    static BoundingBox Bounds(double x, double y, double angle, double length, double textHeight)
    {
        var c = Math.Abs(Math.Cos(angle));
        var si = Math.Abs(Math.Sin(angle));
        var hw = (length * c + textHeight * si) / 2;
        var hh = (length * si + textHeight * c) / 2;
        return new BoundingBox(x - hw, y - hh, x + hw, y + hh);
    }

    /// <summary>
    /// Middle-centre attachment puts (x, y) at the middle of the text; the background mask hides
    /// the linework behind it.
    /// </summary>
    static MText Label(Layer layer, string text, double x, double y, double z, double angle, double height,
        TextStyle style) => new(layer, text,
        new Vector3d(x, y, z), height)
    { Attachment = MTextAttachment.MiddleCenter, Rotation = angle, Style = style,
        Background = MTextBackground.DrawingBackground, BackgroundScale = 1.25 };

    /// <summary>Estimativa dos rótulos plotados no modo automático — para decidir antes de gerar.</summary>
    public static long EstimateAuto(EditorSession s, TerrainDefinition def, ISurfaceModel model)
    {
        var t = TextHeight(s, def);
        // Written as !(t > 0) so NaN is rejected along with zero and negatives.
        if (!(t > 0)) return 0;
        // espaçamento entre rótulos (igual ao gerador)
        var every = def.Labels.SpacingMm * t / Math.Max(def.Labels.HeightMm, 0.1);
        // Regenerates the contours and sums only major ones; the area limit, collisions, the cap
        // and the curvature skips of the sweep are not applied here.
        var len = TerrainContours.Generate(s, def, model).Where(c => c.Major).Sum(Length);
        return every > 0 ? (long)(len / every) : 0;
    }

    /// <summary>Preenche o bloco da superfície com os rótulos: curvas, pontos cotados e declividades.</summary>
    public static void Fill(EditorSession s, Transaction tr, BlockDefinition block,
        TerrainDefinition def, ISurfaceModel model, IReadOnlyList<ContourLine> contours,
        List<string>? notes = null)
    {
        var doc = s.Document;
        var L = def.Labels;
        var t = TextHeight(s, def);
        if (!(t > 0)) return;
        var style = doc.TextStyles[TerrainSurfaces.TextStyleName];
        // Cells of eight text heights; if that product is not positive, cells of 1 unit are used.
        var placed = new SpatialGrid((t * 8) > 0 ? t * 8 : 1);   // evita rótulos uns sobre os outros

        // Label decimals follow the contour interval; a missing or non-positive interval counts as
        // 1, giving whole numbers.
        int dec = Decimals(def.Style.Interval > 0 ? def.Style.Interval : 1);
        // 1) Rótulos dos anéis.
        if (contours.Count > 0 && (L.AutoContours || L.ContourLines.Count >= 4))
        {
            var ct = TerrainContours.GetOrCreateLayer(doc, tr, ContourLabelLayer, 32, 18);
            // anéis selecionados (modo manual)
            for (int i = 0; i + 3 < L.ContourLines.Count; i += 4)
            {
                var x = L.ContourLines[i]; var y = L.ContourLines[i + 1];
                var x2 = L.ContourLines[i + 2]; var y2 = L.ContourLines[i + 3];
                // Major contours go first, so when labels collide the major one keeps its place.
                foreach (var c in contours.OrderByDescending(x => x.Major))
                    foreach (var (px, py, ang) in Between(c, x, y, x2, y2))
                    {
                        var text = Elevation(c.Level, dec);
                        var up = Upright(ang);
                        // The box is 1.3 text heights tall to leave a gap between neighbouring
                        // labels.
                        var b = Bounds(px, py, up, Width(text, ref t), t * 1.3);
                        if (placed.IsAreaFree(b)) { placed.Add(b); block.Entities.Add(Label(ct, text, px, py, c.Level, up, t, style)); }
                    }
            }
            // varredura completa
            if (L.AutoContours)
            {
                var every = L.SpacingMm * t / Math.Max(L.HeightMm, 0.1);
                (double X1, double Y1, double X2, double Y2)? area = L.AutoArea.Count >= 4
                    ? (L.AutoArea[0], L.AutoArea[1], L.AutoArea[2], L.AutoArea[3]) : null;
                int made = 0;
                // Longest major contours are served first. The cap is only checked between
                // contours, so the last contour can carry the count past it.
                foreach (var c in contours.Where(x => x.Major).OrderByDescending(Length))
                {
                    // Cancellation is checked once per contour, letting a long sweep be stopped.
                    LongWork.ThrowIfCancelled();
                    if (made >= MaxAutoLabels)
                    {
                        notes?.Add(string.Create(Br, $"varredura interrompida em {MaxAutoLabels:N0} rótulos (restrinja a área ou aumente o espaçamento)"));
                        break;
                    }
                    var text = Elevation(c.Level, dec);
                    var width = Width(text, ref t);
                    foreach (var (px, py, ang0) in Every(c, every, width))
                    {
                        if (area is { } a && (px < a.X1 || px > a.X2 || py < a.Y1 || py > a.Y2)) continue;
                        var up = Upright(ang0);
                        var b = Bounds(px, py, up, width, t * 1.3);
                        if (placed.IsAreaFree(b)) { placed.Add(b); block.Entities.Add(Label(ct, text, px, py, c.Level, up, t, style)); made++; }
                    }
                }
            }
        }

        // 2) Spots cotados.
        if (L.Spots.Count >= 2)
        {
            var sl = TerrainContours.GetOrCreateLayer(doc, tr, SpotLayer, 7, 18);
            // Spots is a flat list of x, y pairs.
            for (int i = 0; i + 1 < L.Spots.Count; i += 2)
            {
                var px = L.Spots[i]; var py = L.Spots[i + 1];
                var z = model.ElevationAt(px, py);
                // NaN means the point has no surface elevation, so nothing is drawn there.
                if (double.IsNaN(z)) continue;
                var m = t * 0.4;
                block.Entities.Add(new Line(sl, new Vector3d(px - m, py, z), new Vector3d(px + m, py, z)));
                block.Entities.Add(new Line(sl, new Vector3d(px, py - m, z), new Vector3d(px, py + m, z)));
                // Spot elevations always use two decimals, with the text anchored bottom-left just
                // above and right of the cross.
                block.Entities.Add(new MText(sl, Elevation(z, 2), new Vector3d(px + m * 1.3, py + m * 1.3, z), t)
                {
                    Attachment = MTextAttachment.BottomLeft, Style = style,
                    Background = MTextBackground.DrawingBackground, BackgroundScale = 1.2
                });
                // Reserves a box for the cross plus about five characters of text in the shared
                // grid.
                placed.Add(new BoundingBox(px - m, py - m, px + m + Width("abcde", ref t), py + m + t * 1.5));
            }
        }

        // 3) Declividades.
        if (L.Slopes.Count >= 2 || L.SlopeLines.Count >= 4)
        {
            var dl = TerrainContours.GetOrCreateLayer(doc, tr, SlopeLayer, 4, 18);
            for (int i = 0; i + 1 < L.Slopes.Count; i += 2)
            {
                var px = L.Slopes[i]; var py = L.Slopes[i + 1];
                var s0 = model.SlopeAt(px, py);
                if (s0 is not { } info) continue;
                // A flat point (slope ≤ 1e-9) has no downhill direction, so the arrow points along
                // +X.
                var dir = info.Slope > 1e-9 ? info.DownhillDirection : 0;
                // Arrow four text heights long, centred on the point and pointing downhill, since
                // Arrow draws its head at the second end.
                var hz = t * 4;
                var hx = Math.Cos(dir); var hy = Math.Sin(dir);
                var x1 = px - hx * hz / 2; var y1 = py - hy * hz / 2;
                var x2 = px + hx * hz / 2; var y2 = py + hy * hz / 2;
                var z = model.ElevationAt(px, py);
                Arrow(block, dl, x1, y1, x2, y2, z, t);
                var rot = Upright(dir);
                // Left normal of the upright angle, used to lift the label one text height off the
                // arrow.
                var nx = -Math.Sin(rot); var ny = Math.Cos(rot);
                block.Entities.Add(Label(dl, Elevation(info.Percent, 1) + "%", px + nx * t, py + ny * t, z, rot, t, style));
            }
            for (int i = 0; i + 3 < L.SlopeLines.Count; i += 4)
            {
                var x1 = L.SlopeLines[i]; var y1 = L.SlopeLines[i + 1];
                var x2 = L.SlopeLines[i + 2]; var y2 = L.SlopeLines[i + 3];
                var z1 = model.ElevationAt(x1, y1); var z2 = model.ElevationAt(x2, y2);
                var run = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
                // Ends off the surface or coincident ends produce no label.
                if (double.IsNaN(z1) || double.IsNaN(z2) || run <= 0) continue;
                (double sx, double sy, double tx, double ty) = z1 >= z2 ? (x1, y1, x2, y2) : (x2, y2, x1, y1);
                Arrow(block, dl, sx, sy, tx, ty, (z1 + z2) / 2, t);
                var ang = Upright(Math.Atan2(ty - sy, tx - sx));
                var nx = -Math.Sin(ang); var ny = Math.Cos(ang);
                // Rise over horizontal run; ends at 10 and 8 that are 40 apart give 5, printed
                // "5,0%".
                var pct = Math.Abs(z2 - z1) / run * 100;
                block.Entities.Add(Label(dl, Elevation(pct, 1) + "%", (x1 + x2) / 2 + nx * t, (y1 + y2) / 2 + ny * t,
                    (z1 + z2) / 2, ang, t, style));
            }
        }
    }

    /// <summary>
    /// Draws the shaft and two barbs of 0.8 text heights at the end point, each turned 0.4 rad off
    /// the reverse of the shaft direction.
    /// </summary>
    static void Arrow(BlockDefinition block, Layer layer, double x1, double y1, double x2, double y2, double z,
        double t)
    {
        block.Entities.Add(new Line(layer, new Vector3d(x1, y1, z), new Vector3d(x2, y2, z)));
        var a = Math.Atan2(y2 - y1, x2 - x1);
        var a2 = t * 0.8;
        foreach (var sign in new[] { 1.0, -1.0 })
        {
            var back = a + Math.PI - sign * 0.4;
            block.Entities.Add(new Line(layer, new Vector3d(x2, y2, z),
                new Vector3d(x2 + Math.Cos(back) * a2, y2 + Math.Sin(back) * a2, z)));
        }
    }

    /// <summary>
    /// Rough text width of 0.75 text heights per character; t is read, not changed.
    /// </summary>
    static double Width(string text, ref double t) => text.Length * t * 0.75;

    /// <summary>
    /// Adds up only consecutive points, so the closing segment of a closed contour is not counted.
    /// </summary>
    static double Length(ContourLine c)
    {
        double L = 0;
        for (int i = 0; i + 1 < c.Points.Count; i++)
            L += Math.Sqrt((c.Points[i + 1].X - c.Points[i].X) * (c.Points[i + 1].X - c.Points[i].X)
                + (c.Points[i + 1].Y - c.Points[i].Y) * (c.Points[i + 1].Y - c.Points[i].Y));
        return L;
    }

    static IEnumerable<(int, int)> Segments(ContourLine c)
    {
        for (int i = 0; i + 1 < c.Points.Count; i++) yield return (i, i + 1);
        // A closed contour with more than two points also yields the segment back to its first
        // point.
        if (c.Closed && c.Points.Count > 2) yield return (c.Points.Count - 1, 0);
    }

    struct PolylineData
    {
        public double[] CumulativeLengths;
        public List<(double X, double Y)> Points;
    }

    /// <summary>Pontos a cada <paramref name="every"/> de comprimento, com rumo da corda do rótulo.</summary>
    static IEnumerable<(double, double, double)> Every(ContourLine c, double every, double labelLength)
    {
        var p = new PolylineData { Points = c.Points };
        // A copy with the first point appended, so arc lengths include the closing segment without
        // altering the contour.
        if (c.Closed) p.Points = [.. p.Points, p.Points[0]];
        p.CumulativeLengths = new double[p.Points.Count];
        for (int i = 1; i < p.Points.Count; i++)
            p.CumulativeLengths[i] = p.CumulativeLengths[i - 1] + Math.Sqrt((p.Points[i].X - p.Points[i - 1].X) * (p.Points[i].X - p.Points[i - 1].X) + (p.Points[i].Y - p.Points[i - 1].Y) * (p.Points[i].Y - p.Points[i - 1].Y));
        var total = p.CumulativeLengths[^1];
        // A line shorter than 1.5 label lengths gets no labels, and neither does a non-positive
        // spacing.
        if (total < labelLength * 1.5 || !(every > 0)) yield break;                // curto demais para um rótulo respirar
        // First label half a spacing from the start, or mid-line when the line is shorter than the
        // spacing; e.g. spacing 50 on a 30-unit line starts at 15.
        double start = Math.Min(every / 2, total / 2);
        for (double d = start; d <= total - labelLength / 2; d += every)
        {
            if (d < labelLength / 2) continue;
            var (qx, qy, ang2) = At(d - labelLength / 2, ref p);
            var (rx, ry, ang3) = At(d + labelLength / 2, ref p);
            // Compares the segment directions under the two ends of the label; a change of more
            // than 25° skips this position.
            var turn = Math.Abs(Math.IEEERemainder(ang3 - ang2, 2 * Math.PI));
            if (turn > 25 * Math.PI / 180) continue;       // curva fechada demais sob o rótulo → pular
            var (px, py, _) = At(d, ref p);
            // The label is rotated along the chord between its ends rather than the local segment.
            yield return (px, py, Math.Atan2(ry - qy, rx - qx));
        }
    }

    static (double, double, double) At(double d, ref PolylineData p)
    {
        // Finds the segment containing arc length d; e.g. lengths [0, 10, 25] and d = 12 give
        // segment 1–2 with t = 2/15. The index is clamped to 1…Count-1, and a zero-length segment
        // yields its start point.
        int i = Array.BinarySearch(p.CumulativeLengths, d);
        if (i < 0) i = Math.Max(1, ~i); else i = Math.Max(1, i);
        i = Math.Min(i, p.Points.Count - 1);
        var d0 = p.CumulativeLengths[i] - p.CumulativeLengths[i - 1];
        var t = d0 > 0 ? (d - p.CumulativeLengths[i - 1]) / d0 : 0;
        var x = p.Points[i - 1].X + (p.Points[i].X - p.Points[i - 1].X) * t;
        var y = p.Points[i - 1].Y + (p.Points[i].Y - p.Points[i - 1].Y) * t;
        return (x, y, Math.Atan2(p.Points[i].Y - p.Points[i - 1].Y, p.Points[i].X - p.Points[i - 1].X));
    }

    static IEnumerable<(double, double, double)> Between(ContourLine c, double x1, double y1, double x2, double y2)
    {
        foreach (var (a, b) in Segments(c))
        {
            var (ax, ay) = c.Points[a]; var (bx, by) = c.Points[b];
            var rx = x2 - x1; var ry = y2 - y1;
            var cx = bx - ax; var cy = by - ay;
            var den = rx * cy - ry * cx;
            if (Math.Abs(den) < 1e-15) continue;
            // t is the position along the picking segment and u along the contour segment; u < 1
            // keeps a shared vertex from being counted twice. Parallel segments were skipped just
            // above.
            var t = ((ax - x1) * cy - (ay - y1) * cx) / den;
            var u = ((ax - x1) * ry - (ay - y1) * rx) / den;
            if (t >= 0 && t <= 1 && u >= 0 && u < 1)
                yield return (x1 + rx * t, y1 + ry * t, Math.Atan2(cy, cx));
        }
    }
}
