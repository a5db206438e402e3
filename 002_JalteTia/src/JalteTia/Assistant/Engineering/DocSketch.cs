using System.Globalization;
using Localization;
using SkiaSharp;
namespace JalteTia.Assistant.Engineering;
/// <summary>
/// Renderizador GEOMETRICO del "map card" de un documento: el poligono real de cada anillo + los
/// colindantes (en gris), rotulos de vertice alejados de las lineas, acotaciones de cada lado
/// (medida y colindante, rotadas a su tramo), la norte y una franja inferior con escala, leyenda y
/// referencias del documento.
/// </summary>
public static class DocSketch
{
 static readonly SKColor InkColor = new(32, 32, 32), GrayColor = new(154, 154, 154), RedColor = new(208, 16, 16),
 FillColor = new(242, 242, 242), AccentColor = new(232, 122, 18);

 /// <summary>Angulo (atan2, en pagina) hacia afuera de cada vertice con nombre: suma de las normales
 /// exteriores de sus dos lados, probadas contra la forma real del anillo.</summary>
 static Dictionary<string, double> OutwardAngles(DocSketchData data, Func<double, double, SKPoint> map)
 {
  var flechas = new Dictionary<string, double>(StringComparer.Ordinal);
  foreach (var ring in data.Rings) {
   var pts = ring.Vertices.Select(v => map(v.X, v.Y)).ToList(); if (pts.Count < 3) { continue; }
   // Normal del tramo a-b que apunta fuera del anillo (nula si el tramo es degenerado).
   SKPoint Normal(SKPoint a, SKPoint b)
   {
    float len = (float)Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
    if (len < 0.001f) { return default; }
    var nrm = new SKPoint(-(b.Y - a.Y) / len, (b.X - a.X) / len);
    var mid = new SKPoint((a.X + b.X) / 2, (a.Y + b.Y) / 2);
    // The normal is probed 1.5 px past the midpoint. If the probe lands inside the ring, the
    // normal is flipped, so the result does not depend on winding order.
    return PointInPolygon(pts, new SKPoint(mid.X + nrm.X * 1.5f, mid.Y + nrm.Y * 1.5f)) ? new SKPoint(-nrm.X, -nrm.Y) : nrm;
   }
   // Only the first occurrence of a name, across all rings, sets its angle.
   for (int k = 0; k < pts.Count; k++) { var vn = ring.Vertices[k].Name; if (vn.Length == 0 || flechas.ContainsKey(vn)) { continue; }
    var n1 = Normal(pts[(k - 1 + pts.Count) % pts.Count], pts[k]); // normal exterior del lado previo
    var n2 = Normal(pts[k], pts[(k + 1) % pts.Count]);             // normal exterior de este lado
    // Opposite normals (a spike vertex) or two degenerate sides cancel out. The vertex is then
    // skipped and falls back to the radial direction.
    var s = new SKPoint(n1.X + n2.X, n1.Y + n2.Y); if (Math.Abs(s.X) + Math.Abs(s.Y) <= 1e-3f) { continue; }
    flechas[vn] = Math.Atan2(s.Y, s.X); } }
  return flechas; }

 // Rectangulo agrandado (o reducido si f es negativo) f px por cada lado.
 static SKRect Grow(SKRect b, float f) => new(b.Left - f, b.Top - f, b.Right + f, b.Bottom + f);

 // Caja de w x h anclada en (x, y) segun la direccion (dx, dy): a la derecha/izquierda/centrada y abajo/arriba/centrada.
 static SKRect Box(float x, float y, float w, float h, double dx, double dy)
 {
  float left = dx > 0.35 ? x : dx < -0.35 ? x - w : x - w / 2;
  float top = dy > 0.35 ? y : dy < -0.35 ? y - h : y - h / 2;
  return new SKRect(left, top, left + w, top + h);
 }

 // Vertices que llevan rotulo: todos los nombrados (uno por nombre) o, en modo limite, solo los de los lados limite.
 static List<SketchVertex> LabeledVertices(DocSketchData data)
 {
  if (!data.IsLimit) {
   // When a name repeats, the first vertex carrying it wins.
   return data.Rings.SelectMany(g => g.Vertices).Where(v => v.Name.Length > 0).GroupBy(v => v.Name).Select(g => g.First()).ToList();
  }
  var list = new List<SketchVertex>();
  foreach (var (ring, si) in data.Limit) {
   if (ring >= 0 && ring < data.Rings.Count && data.Rings[ring].Vertices.Count != 0) {
    var vs = data.Rings[ring].Vertices;
    foreach (var v in new[] { vs[si % vs.Count], vs[(si + 1) % vs.Count] }) {
     // A vertex shared by two limit sides is labelled once.
     if (v.Name.Length > 0 && !list.Any(q => q.Name == v.Name)) { list.Add(v); }
    }
   }
  }
  return list;
 }

 const float LabelSize = 6.5f;  // tamano de rotulos/leyenda/escala del card
 const float BandHeight = 64f;  // banda inferior del lienzo
 static SKPaint Font(bool bold, float size = 6.5f) => new()
  { Typeface = DocLayout.Face(StringTable.ajs(), bold, false), TextSize = size, IsAntialias = true, Color = InkColor };

 /// <summary>Geometria pura del mapa junto con las etiquetas ya resueltas; el renderizado y quien busque
 /// cruces de linea consumen la misma resolucion.</summary>
 public sealed record Layout(SKRect Map, Func<double, double, SKPoint> ToPage, double Scale,
  IReadOnlyList<SketchLabel> Labels);

 /// <summary>Resuelve el encaje del mapa y las etiquetas. Las etiquetas se prueban girando alrededor de la
 /// direccion exterior del vertice y a distancias crecientes, y se aceptan solo si caben en el recuadro y
 /// no pisan otra etiqueta ni ningun vertice.</summary>
 public static Layout Compute(DocSketchData data, SKRect r)
 {
  // The map area leaves 4 px inside the card and stops above the footer band.
  var map = new SKRect(r.Left + 4, r.Top + 4, r.Right - 4, r.Bottom - BandHeight - 4);
  var verts = data.Rings.SelectMany(g => g.Vertices).ToList();
  // With no vertices, every point maps to the map centre, the scale is 1 and there are no labels.
  if (verts.Count == 0) { return new Layout(map, (_, _) => new SKPoint(map.MidX, map.MidY), 1, Array.Empty<SketchLabel>()); }
  double minX = verts.Min(q => q.X), maxX = verts.Max(q => q.X), minY = verts.Min(q => q.Y), maxY = verts.Max(q => q.Y);
  // Clamping the extent avoids division by zero when all vertices share an X or a Y.
  double cw = Math.Max(maxX - minX, 1e-6), ch = Math.Max(maxY - minY, 1e-6);
  float pad = data.Sides.Count > 0 ? 40f : 34f; // margen extra para las cotas de los lados si las hay
  // A single scale is used on both axes, limited by the tighter one. Example: a 200 px wide map
  // with 40 px padding over 60 m gives 120 / 60 = 2 px per metre.
  double s = Math.Min((map.Width - 2 * pad) / cw, (map.Height - 2 * pad) / ch);
  // Page Y is flipped against world Y, and the centre of the bounding box maps to the centre of
  // the map rectangle.
  float ox = map.MidX - (float)((minX + maxX) / 2 * s), oy = map.MidY + (float)((minY + maxY) / 2 * s);
  SKPoint P(double x, double y) => new((float)(ox + x * s), (float)(oy - y * s));
  var known = LabeledVertices(data);
  using var f = Font(false, LabelSize);
  var pts = verts.Select(q => P(q.X, q.Y)).ToList();
  var center = new SKPoint(pts.Average(q => q.X), pts.Average(q => q.Y));
  var placed = new List<SKRect>(); // cajas ya colocadas
  var labels = new List<SketchLabel>();
  // Outward angles are only computed when sides are dimensioned. Otherwise every label uses the
  // radial direction.
  var flechas = data.Sides.Count > 0 ? OutwardAngles(data, P) : null;
  foreach (var v in known) {
   var pv = P(v.X, v.Y); var w = f.MeasureText(v.Name) + 2; var h = 8.5f;
   // Direccion hacia afuera: la normal exterior del vertice si la hay; si no, la radial desde el centro.
   var dxr = pv.X - center.X; var dyr = pv.Y - center.Y; var rn = (float)Math.Sqrt(dxr * dxr + dyr * dyr);
   // An outward angle from the ring wins. Otherwise the label goes radially from the centroid. A
   // vertex on the centroid gets -45°, which is up-right because page Y grows downward.
   double ang = flechas != null && flechas.TryGetValue(v.Name, out var snRaw) ? snRaw
    : rn < 0.01f ? -Math.PI * 0.25 : Math.Atan2(dyr, dxr);
   SKRect? spot = null; bool far = false;
   foreach (var dist in new[] { 5f, 12f, 20f, 30f, 42f, 56f, 72f, 90f, 110f, 135f }) {
    // The spot == null test ends the sweep at the first fit, so nearer distances and smaller turns
    // always win.
    for (int k = 0; k < 24 && spot == null; k++) {
     // Primero la direccion exterior; luego giros alternos de 15 grados.
     double off = (k + 1) / 2 * (Math.PI / 12) * (k % 2 == 0 ? 1 : -1);
     double a = ang + off;
     float cxp = pv.X + (float)Math.Cos(a) * dist, cyp = pv.Y + (float)Math.Sin(a) * dist;
     var rect = Box(cxp, cyp, w, h, Math.Cos(a), Math.Sin(a));
     // A candidate is rejected if it leaves the card, comes within 1 px of a placed label, or
     // comes within 1.5 px of any vertex (not only the labelled ones).
     if (!r.Contains(rect) || placed.Any(z => z.IntersectsWith(Grow(rect, 1f))) || pts.Any(q => Grow(rect, 1.5f).Contains(q))) { continue; }
     // Only distances from 20 px up count as far. A label at 5 or 12 px sits close enough to need
     // no leader.
     spot = rect; far = dist > 12f; // alejado del vertice: se enlaza con una linea guia
    }
    if (spot != null) { break; }
   }
   // If nothing fits, the label is forced up and to the right of the vertex and may overlap. It is
   // still added to placed so later labels avoid it.
   var box = spot ?? Box(pv.X + 6, pv.Y - 6, w, h, 1, -1);
   placed.Add(box);
   labels.Add(new SketchLabel(v.Name, pv, box, far));
  }
  return new Layout(map, P, s, labels);
 }

 public static void Draw(SKCanvas c, SKRect r, DocSketchData data)
 {
  // The 1 px inset keeps the frame stroke from being cut at the card edge.
  r = SKRect.Inflate(r, -1f, -1f);
  var lay = Compute(data, r);
  using var rule = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 0.6f, Color = InkColor, IsAntialias = true };
  c.DrawRect(r, rule);
  // Colindantes recortados al mapa: el relleno del ambito y el contorno gris de los colindantes.
  c.Save(); c.ClipRect(new SKRect(r.Left, r.Top, r.Right, r.Bottom - BandHeight)); // mapa: ARRIBA
  if (data.Around.Count > 0) {
   FillRings(c, data, lay);
   DrawAround(c, data, lay);
  }
  c.Restore();
  c.Save(); c.ClipRect(r);
  // Fill must come before outlines. With neighbours present, the fill was already painted under
  // the map clip so their grey outlines lie over it.
  DrawPolygons(c, data, lay, data.Around.Count == 0); // con colindantes el relleno ya se pinto
  DrawSideAccent(c, data, lay);
  DrawLabels(c, data, lay);
  c.Restore();
  // The north arrow is drawn after Restore, outside any clip, at the top right of the map.
  DrawCompass(c, new SKPoint(lay.Map.Right - 16, lay.Map.Top + 8));
  // Franja tecnica: escala a la izquierda, leyenda al centro, referencias a la derecha.
  var strip = new SKRect(r.Left, r.Bottom - BandHeight, r.Right, r.Bottom);
  c.DrawLine(strip.Left, strip.Top, strip.Right, strip.Top, rule);
  var third = strip.Width / 3f;
  DrawStripScale(c, new SKRect(strip.Left + 8, strip.Top + 6, strip.Left + third - 8, strip.Bottom - 6), lay.Scale);
  DrawMarginCentre(c, new SKRect(strip.Left + third + 4, strip.Top + 6, strip.Left + 2 * third - 4, strip.Bottom - 6), data);
  DrawStripRefs(c, new SKRect(strip.Left + 2 * third + 4, strip.Top + 6, strip.Right - 6, strip.Bottom - 6), data);
 }

 // Contorno gris fino de los colindantes.
 static void DrawAround(SKCanvas c, DocSketchData data, Layout lay)
 {
  if (data.Around.Count == 0) { return; }
  using var aStroke = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 0.35f, Color = GrayColor,
   IsAntialias = true, StrokeJoin = SKStrokeJoin.Round };
  foreach (var g in data.Around) { using var path = Ring(g, lay); c.DrawPath(path, aStroke); }
 }

 // Acotaciones de cada lado: medida y nombre del colindante, rotados a su tramo y del lado exterior;
 // el lado de frente lleva ademas una marca triangular.
 static void DrawSideAccent(SKCanvas c, DocSketchData data, Layout lay)
 {
  if (data.Sides.Count == 0) { return; }
  // Banners start out avoiding the vertex labels. Each placed banner then adds its own box, so
  // order in Sides decides who gets the better spot.
  var zones = lay.Labels.Select(q => Grow(q.Box, 1f)).ToList(); // los banderines no deben encimarse
  var lines = new List<(SKPoint A, SKPoint B)>(); // las líneas que un banderín NO debe pisar
  foreach (var ring in data.Rings.Concat(data.Around)) {
   var pts = ring.Vertices.Select(v => lay.ToPage(v.X, v.Y)).ToList();
   for (int i = 0; i < pts.Count; i++) { lines.Add((pts[i], pts[(i + 1) % pts.Count])); }
  }
  using var f = Font(false, 5.6f);
  using var fm = Font(false, 6.0f);
  f.Color = new SKColor(85, 85, 85);
  for (int s = 0; s < data.Sides.Count; s++) {
   var sd = data.Sides[s];
   if (sd.Ring < 0 || sd.Ring >= data.Rings.Count) { continue; }
   var verts = data.Rings[sd.Ring].Vertices; if (verts.Count < 2) { continue; }
   int i = sd.From % verts.Count;
   // A To that is not greater than From is treated as a single edge.
   int span = Math.Max(1, sd.To - sd.From);
   var a = lay.ToPage(verts[i].X, verts[i].Y);
   var b = lay.ToPage(verts[(i + span) % verts.Count].X, verts[(i + span) % verts.Count].Y);
   var mid = verts[(i + span / 2) % verts.Count]; // vertice central o punto medio del tramo
   // For a multi-edge span the anchor is its middle vertex. For a single edge it is the segment
   // midpoint.
   var p = span > 1 ? lay.ToPage(mid.X, mid.Y) : new SKPoint((a.X + b.X) / 2, (a.Y + b.Y) / 2);
   float len = (float)Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
   if (len < 1f) { continue; }
   var t = new SKPoint((b.X - a.X) / len, (b.Y - a.Y) / len);      // a lo largo del tramo
   var n = new SKPoint(-t.Y, t.X);                                  // normal izquierda
   var pts = verts.Select(v => lay.ToPage(v.X, v.Y)).ToList();
   // Que se salga hacia afuera: prueba un punto mas afuera en la normal.
   if (PointInPolygon(pts, new SKPoint(p.X + n.X * 1.5f, p.Y + n.Y * 1.5f))) { n = new SKPoint(-n.X, -n.Y); }
   // Giro legible de izquierda a derecha, en el rango [-90, 90].
   float deg = (float)(Math.Atan2(t.Y, t.X) * 180 / Math.PI);
   // Keeps the text upright. Example: a side at 120° is drawn at -60°.
   if (deg > 89.9f) { deg -= 180; } if (deg < -90.1f) { deg += 180; }
   bool front = s == data.Front;
   if (front) {
    // The tick is 16% of the side length, kept between 3.5 and 6 px.
    var tick = Math.Clamp(len * 0.16f, 3.5f, 6f);
    using var tk = new SKPath();
    tk.MoveTo(p.X + n.X * tick, p.Y + n.Y * tick);
    tk.LineTo(p.X - t.X * tick * 0.55f, p.Y - t.Y * tick * 0.55f);
    tk.LineTo(p.X + t.X * tick * 0.55f, p.Y + t.Y * tick * 0.55f); tk.Close();
    using var tp = new SKPaint { Style = SKPaintStyle.Fill, Color = AccentColor, IsAntialias = true };
    c.DrawPath(tk, tp);
   }
   // Medida solo si cabe en el tramo. Luego el colindante.
   if (sd.Measure.Length > 0 && f.MeasureText(sd.Measure) + 4 <= len) {
    // The negative offsets come first, so the measure is tried on the side opposite n before the
    // two positive offsets.
    Banner(c, sd.Measure, f, p, n, deg, new[] { -5.5f, -9, -13, 15.5f, 20 }, zones, lines);
   }
   if (sd.Neighbor.Length > 0) {
    // The front-side neighbour starts 12 px out so it clears the tick, which is at most 6 px tall.
    float banOff = front ? 12 : LabelSize; // el del frente se aleja de la marca
    // The wider elision limit is tried first; the narrower one is kept only if the long text fits
    // nowhere.
    foreach (var max in new[] { Math.Max(len * 0.96f, 34f), Math.Max(len * 0.6f, 26f) }) {
     if (Banner(c, Elide(sd.Neighbor, fm, max), fm, p, n, deg, new[] { banOff, banOff + 4, banOff + 8, banOff + 13 }, zones, lines)) { break; }
    }
   }
  }
 }

 /// <summary>Suelta un texto ROTADO a su tramo en el primer desplazamiento libre a lo largo de la normal:
 /// no debe pisar otra caja ni cruzar ninguna linea. Devuelve false si no cabe en ninguno.</summary>
 static bool Banner(SKCanvas c, string text, SKPaint f, SKPoint p, SKPoint n, float angle,
  float[] offs, List<SKRect> zones, List<(SKPoint A, SKPoint B)> lines)
 {
  float wBox = f.MeasureText(text) + 2, hBox = f.TextSize + 2;
  double θ = angle * Math.PI / 180d;
  float cθ = (float)Math.Abs(Math.Cos(θ)), sθ = (float)Math.Abs(Math.Sin(θ));
  // Axis-aligned bounds of the rotated text box. Example: at 90°, a 40 x 8 box gives W = 8 and H =
  // 40.
  float W = wBox * cθ + hBox * sθ, H = wBox * sθ + hBox * cθ;
  foreach (var off in offs) {
   var c0 = new SKPoint(p.X + n.X * off, p.Y + n.Y * off);
   var box = new SKRect(c0.X - W / 2, c0.Y - H / 2, c0.X + W / 2, c0.Y + H / 2);
   if (zones.Any(z => z.IntersectsWith(box)) || lines.Any(l => Meets(box, l.A, l.B))) { continue; }
   // The stored zone is grown half a pixel so the next banner keeps a small gap.
   zones.Add(Grow(box, 0.5f));
   c.Save();
   c.Translate(c0.X, c0.Y); c.RotateDegrees(angle);
   // The baseline is lowered by 0.36 of the text size so the glyphs sit roughly centred on c0.
   c.DrawText(text, -(wBox - 2) / 2, f.TextSize * 0.36f, f);
   c.Restore();
   return true;
  }
  return false;
 }

 // SKRect (reducido medio px) vs segmento (slab method).
 static bool Meets(SKRect b, SKPoint s0, SKPoint s1)
 {
  // Shrinking the box by half a pixel lets a line merely graze its edge without counting as a
  // crossing.
  var h = Grow(b, -0.5f);
  float t0 = 0, t1 = 1, dx = s1.X - s0.X, dy = s1.Y - s0.Y;
  // Clips the segment's parameter range [0, 1] against each slab. A segment parallel to a slab and
  // outside it never meets the box.
  foreach (var (pp, q) in new[] { (-dx, s0.X - h.Left), (dx, h.Right - s0.X), (-dy, s0.Y - h.Top), (dy, h.Bottom - s0.Y) }) {
   if (Math.Abs(pp) < 1e-6f) { if (q < 0) { return false; } continue; }
   float u = q / pp;
   if (pp < 0) { t0 = Math.Max(t0, u); } else { t1 = Math.Min(t1, u); }
   if (t0 > t1) { return false; }
  }
  return true;
 }

 static bool PointInPolygon(List<SKPoint> poly, SKPoint q)
 {
  bool inside = false;
  for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++) {
   var pi = poly[i]; var pj = poly[j];
   // Even-odd ray cast. The division is safe because the Y test guarantees pi.Y differs from pj.Y.
   if (((pi.Y > q.Y) != (pj.Y > q.Y)) && q.X < (pj.X - pi.X) * (q.Y - pi.Y) / (pj.Y - pi.Y) + pi.X) { inside = !inside; }
  }
  return inside;
 }

 // Relleno claro de los anillos; los huecos se pintan de blanco.
 static void FillRings(SKCanvas c, DocSketchData data, Layout lay)
 {
  using var fill = new SKPaint { Style = SKPaintStyle.Fill, Color = FillColor, IsAntialias = true };
  using var hole = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.White, IsAntialias = true };
  foreach (var g in data.Rings) { using var path = Ring(g, lay); c.DrawPath(path, g.Hole ? hole : fill); }
 }

 // Poligono(s): relleno opcional, contorno, lados limite en rojo y puntos de vertice.
 static void DrawPolygons(SKCanvas c, DocSketchData data, Layout lay, bool first = true)
 {
  if (first) { FillRings(c, data, lay); }
  using var stroke = new SKPaint { Style = SKPaintStyle.Stroke,
   StrokeWidth = data.IsLimit || data.Sides.Count > 0 ? 0.8f : 1.1f,
   Color = data.IsLimit ? GrayColor : InkColor, IsAntialias = true, StrokeJoin = SKStrokeJoin.Round };
  foreach (var g in data.Rings) { using var path = Ring(g, lay); c.DrawPath(path, stroke); }
  using var lStroke = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 2.6f, Color = RedColor,
   IsAntialias = true, StrokeCap = SKStrokeCap.Round };
  foreach (var (ring, si) in data.Limit) {
   if (ring >= 0 && ring < data.Rings.Count && data.Rings[ring].Vertices.Count >= 2) {
    var vs = data.Rings[ring].Vertices;
    var a = vs[si % vs.Count]; var b = vs[(si + 1) % vs.Count];
    c.DrawLine(lay.ToPage(a.X, a.Y), lay.ToPage(b.X, b.Y), lStroke);
   }
  }
  using var vFill = new SKPaint { Style = SKPaintStyle.Fill, Color = InkColor, IsAntialias = true };
  // Dots are drawn only for labelled vertices, matching the legend.
  foreach (var p in lay.Labels) { c.DrawCircle(p.Vertex, 1.6f, vFill); }
 }

 static SKPath Ring(SketchRing ring, Layout lay)
 {
  var path = new SKPath();
  for (int i = 0; i < ring.Vertices.Count; i++) { var q = lay.ToPage(ring.Vertices[i].X, ring.Vertices[i].Y);
   if (i == 0) { path.MoveTo(q); } else { path.LineTo(q); } }
  path.Close(); return path;
 }

 // Rotulos de vertice sobre fondo blanco semitransparente; los alejados se enlazan con una linea guia.
 static void DrawLabels(SKCanvas c, DocSketchData data, Layout lay)
 {
  using var label = Font(false, LabelSize);
  using var back2 = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 0.4f, Color = InkColor, IsAntialias = true };
  using var back = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.White.WithAlpha(220) };
  foreach (var p in lay.Labels) {
   if (p.Leader) {
    var touch = new SKPoint(Math.Clamp(p.Vertex.X, p.Box.Left, p.Box.Right), Math.Clamp(p.Vertex.Y, p.Box.Top, p.Box.Bottom));
    c.DrawLine(p.Vertex, touch, back2);
   }
   c.DrawRect(p.Box, back); c.DrawText(p.Name, p.Box.Left + 1, p.Box.Bottom - 1.6f, label);
  }
 }

 // Flecha de norte: mitad rellena, mitad contorneada, con su letra encima.
 static void DrawCompass(SKCanvas c, SKPoint p)
 {
  using var ink = new SKPaint { Style = SKPaintStyle.Fill, Color = InkColor, IsAntialias = true };
  using var stroke = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 0.6f, Color = InkColor, IsAntialias = true };
  using var right = new SKPath(); right.MoveTo(p.X, p.Y + 8); right.LineTo(p.X + 6, p.Y + 30); right.LineTo(p.X, p.Y + 25); right.Close(); c.DrawPath(right, ink);
  using var left = new SKPath(); left.MoveTo(p.X, p.Y + 8); left.LineTo(p.X - 6, p.Y + 30); left.LineTo(p.X, p.Y + 25); left.Close(); c.DrawPath(left, stroke);
  using var f = Font(true, 8f); var text = StringTable.vx(); var w = f.MeasureText(text);
  c.DrawText(text, p.X - w / 2, p.Y + 6, f);
 }

 // Longitud "redonda" (1-2-5 por potencia de 10) no mayor que la dada.
 public static double NiceLength(double meters)
 {
  if (meters <= 0) { return 1; }
  double pow = Math.Pow(10, Math.Floor(Math.Log10(meters)));
  // Example: 730 gives pow = 100 and returns 500. Zero or negative input returns 1.
  foreach (var m in new[] { 5d, 2d, 1d }) { if (m * pow <= meters) { return m * pow; } }
  return pow;
 }

 // Escala grafica: cuatro tramos alternos sobre una longitud redonda.
 static void DrawStripScale(SKCanvas e, SKRect f, double g)
 {
  using var stroke = Font(false, LabelSize);
  using var s = Font(true, 7f); e.DrawText(StringTable.BEO(), f.Left, f.Top + 7, s);
  // The target is 85% of the strip width converted to metres through the px-per-metre scale g;
  // applied is the rounded length back in pixels.
  double nice = NiceLength(f.Width * 0.85 / Math.Max(g, 1e-9)); float applied = (float)(nice * g); float barY = f.Top + 20;
  using var sb = new SKPaint { Style = SKPaintStyle.Fill, Color = InkColor };
  using var hairline = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 0.5f, Color = InkColor, IsAntialias = true };
  // Four quarters, with the even ones filled, give the alternating bar.
  for (int i = 0; i < 4; i++) { var seg = new SKRect(f.Left + applied * i / 4, barY, f.Left + applied * (i + 1) / 4, barY + 4); if (i % 2 == 0) { e.DrawRect(seg, sb); } e.DrawRect(seg, hairline); }
  e.DrawText(StringTable.GetString17(), f.Left - 1, barY + 12, stroke);
  var mid = FormatLength(nice / 2); e.DrawText(mid, f.Left + applied / 2 - stroke.MeasureText(mid) / 2, barY + 12, stroke);
  var right = FormatLength(nice) + StringTable.kA(); e.DrawText(right, f.Left + applied - stroke.MeasureText(right) / 2, barY + 12, stroke);
 }

 // Leyenda del centro de la franja.
 static void DrawMarginCentre(SKCanvas e, SKRect f, DocSketchData g)
 {
  using var s = Font(false, LabelSize);
  using var title = Font(true, 7f);
  e.DrawText(StringTable.BEo(), f.Left, f.Top + 7, title); var from = f.Top + 18f;
  if (g.IsLimit)
  {
   DrawLegendColor(e, f.Left, from, RedColor, 2.6f, g.LimitLegend, s);
   DrawLegendColor(e, f.Left, from + 10f, GrayColor, 0.8f, g.OtherSidesLegend, s);
   DrawLegendVertex(e, f.Left, from + 20, g.LimitVertexLegend, s);
   return;
  }
  using var faceFill = new SKPaint { Style = SKPaintStyle.Fill, Color = FillColor };
  using var faceStroke = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 0.8f, Color = InkColor };
  var sampleRect = new SKRect(f.Left, from - 5f, f.Left + 14f, from + 1f);
  e.DrawRect(sampleRect, faceFill); e.DrawRect(sampleRect, faceStroke);
  e.DrawText(g.OutlineLegend, f.Left + 18f, from, s);
  DrawLegendVertex(e, f.Left, from + 10, g.VertexLegend, s);
  var row = from + 20f;
  if (g.Front >= 0)
  {
   using var triangle = new SKPath();
   triangle.MoveTo(f.Left + 7, row + 0.5f); triangle.LineTo(f.Left + 3.5f, row - 5); triangle.LineTo(f.Left + 10.5f, row - 5);
   triangle.Close();
   using var tip = new SKPaint { Style = SKPaintStyle.Fill, Color = AccentColor, IsAntialias = true };
   e.DrawPath(triangle, tip); e.DrawText(StringTable.BEP(), f.Left + 18f, row, s); row += 10f;
  }
  // The neighbour row is drawn only if it still starts above the strip bottom.
  if (g.Around.Count > 0 && row < f.Bottom) { DrawLegendColor(e, f.Left, row, GrayColor, 0.35f, g.AroundLegend, s); }
 }

 // Leyenda fila de color: muestra de trazo + texto.
 static void DrawLegendColor(SKCanvas e, float X, float Y, SKColor color, float ink, string text, SKPaint f)
 { using var line = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = ink, Color = color, IsAntialias = true }; e.DrawLine(X, Y - 2.5f, X + 14f, Y - 2.5f, line); e.DrawText(text, X + 18f, Y, f); }

 // Leyenda fila de vertice: punto + texto.
 static void DrawLegendVertex(SKCanvas e, float X, float Y, string text, SKPaint f)
 {
  using var dot = new SKPaint { Style = SKPaintStyle.Fill, Color = InkColor, IsAntialias = true };
  e.DrawCircle(X + 7f, Y - 2.5f, 1.8f, dot); e.DrawText(text, X + 18f, Y, f);
 }

 // Referencias del documento a la derecha: nombre, extra, area y perimetro, recortados al ancho.
 static void DrawStripRefs(SKCanvas e, SKRect f, DocSketchData g)
 {
  using var frame = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 0.6f, Color = InkColor, IsAntialias = true };
  e.DrawRect(f, frame);
  using var bold = Font(true, 7f);
  using var text = Font(false, LabelSize);
  var culture = CultureInfo.GetCultureInfo(StringTable.kc());
  var rows = new List<(string Text, SKPaint Paint)> { (g.Name, bold) };
  if (g.Extra is string y && y.Length > 0) { rows.Add((y, text)); }
  // A preformatted AreaText takes precedence over the formatted AreaHa.
  rows.Add((StringTable.aRM() + (g.AreaText ?? g.AreaHa.ToString(StringTable.aRm(), culture) + StringTable.auJ()), text));
  rows.Add((StringTable.BEp() + g.PerimeterM.ToString(StringTable.BEQ(), culture) + StringTable.kA(), text));
  float top = f.Top + 9f;
  foreach (var (t, paint) in rows) { e.DrawText(Elide(t, paint, f.Width - 8f), f.Left + 4f, top, paint); top += 10f; }
 }

 // Recorta el texto con el sufijo de elision hasta que quepa en max.
 static string Elide(string text, SKPaint f, float max)
 {
  if (f.MeasureText(text) <= max) { return text; }
  var s = text;
  // It stops at one character, so a very narrow max can still be exceeded.
  while (s.Length > 1 && f.MeasureText(s + StringTable.GetString203()) > max) { s = s.Substring(0, s.Length - 1); }
  return s + StringTable.GetString203();
 }

 internal static string FormatLength(double meters) =>
  meters.ToString(meters < 10 ? StringTable.kB() : StringTable.GetString17(), CultureInfo.GetCultureInfo(StringTable.kc()));
}
