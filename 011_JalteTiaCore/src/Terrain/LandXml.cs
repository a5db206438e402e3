/*
 * Streams a LandXML document into surfaces and writes surfaces back out. Read walks the XML one
 * node at a time, holding the current surface's name, point list, id map and face list as local
 * state. Each P or F element inside a Surface is handed to ReadElement, and the surface is stored
 * when its end tag arrives. Write turns each model's triangles into a shared, 1-based point table
 * through MeshBuilder, then emits metric units, statistics, points as N E Z, and faces.
 * LandXmlSurface.ToTin uses the stored faces when there are any and otherwise passes only the
 * points to TinModel.Build.
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace JalteTia.Core.Terrain;

/// <summary>One surface inside a LandXML file.</summary>
public sealed record LandXmlSurface(string Name, string Description,
    List<SurfacePoint> Points, List<(int A, int B, int C)> Faces)
{
    /// <summary>
    /// With zero faces, for example when every F was a ReferenceFace or named an unknown id, the
    /// points go to TinModel.Build with null instead.
    /// </summary>
    public TinModel ToTin()
        => Faces.Count > 0
            ? TinModel.FromTriangles(Points, Faces)
            : TinModel.Build(Points, null);
}

/// <summary>
/// Reads and writes the LandXML terrain-model format.  The point and face
/// records embedded in each surface are read; a face of type
/// "ReferenceFace" points into another surface's points and is skipped.
/// </summary>
public static class LandXml
{
    public const string Namespace12 = "http://www.landxml.org/schema/LandXML-1.2";

    public static List<LandXmlSurface> Read(Stream stream)
    {
        var settings = new XmlReaderSettings
        {
            IgnoreComments = true,
            IgnoreWhitespace = true,
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,                 // never reach out to the network
        };

        using var reader = XmlReader.Create(stream, settings);
        var surfaces = new List<LandXmlSurface>();
        // Coordinates are taken as metres unless an Imperial element appears earlier in the
        // stream; the factor only applies to points read after it.
        double toMetres = 1.0;

        string? currentName = null;
        string? currentDesc = null;
        List<SurfacePoint>? points = null;
        Dictionary<string, int>? pointIndex = null;     // LandXML pName → index
        List<(int, int, int)>? faces = null;

        // Primes the reader on the first node; every later advance happens at the loop's end or
        // inside ReadElement.
        reader.Read();
        while (!reader.EOF)
        {
            // P and F are only read while a Surface is open, because points is null elsewhere;
            // outside a surface they fall through and are skipped.
            if (reader.NodeType == XmlNodeType.Element &&
                (reader.LocalName == "P" || reader.LocalName == "F") && points != null)
            {
                // ReadElement reads the whole element and leaves the reader on the next node, so
                // continue skips the Read at the loop's end that would otherwise pass over a node.
                ReadElement(reader, toMetres, points, pointIndex!, faces!);
                continue;
            }

            if (reader.NodeType == XmlNodeType.Element)
            {
                switch (reader.LocalName)
                {
                    case "Imperial":
                        var ft = reader.GetAttribute("linearUnit") ?? string.Empty;
                        // A linearUnit naming a survey foot (such as US survey foot) takes the longer
                        // factor; any other Imperial unit takes the international foot of 0.3048
                        // m.
                        toMetres = ft.Contains("SurveyFoot", StringComparison.OrdinalIgnoreCase)
                            ? 0.3048006096012192 : 0.3048;
                        break;

                    case "Surface":
                        // An unnamed surface is numbered by the surfaces already finished, so an
                        // unnamed third surface becomes "Surface 3".
                        currentName = reader.GetAttribute("name")
                                      ?? $"Surface {surfaces.Count + 1}";
                        currentDesc = reader.GetAttribute("desc") ?? string.Empty;
                        points = new List<SurfacePoint>();
                        // A fresh id map for each surface keeps point ids local, so two surfaces
                        // may both use id "1".
                        pointIndex = new Dictionary<string, int>(StringComparer.Ordinal);
                        faces = new List<(int, int, int)>();
                        break;
                }
            }

            // A self-closing Surface element produces no EndElement node, so it is not added here.
            if (reader.NodeType == XmlNodeType.EndElement &&
                reader.LocalName == "Surface" && currentName != null && points != null && faces != null)
            {
                surfaces.Add(new LandXmlSurface(currentName, currentDesc ?? string.Empty, points, faces));
                currentName = null;
                points = null; faces = null;
            }

            reader.Read();
        }
        return surfaces;
    }

    private static void ReadElement(XmlReader reader, double toMetres,
        List<SurfacePoint> points, Dictionary<string, int> pointIndex,
        List<(int, int, int)> faces)
    {
        if (reader.LocalName == "P")
        {
            // A point without an id is keyed by its 1-based position among accepted points, so the
            // fourth stored point gets "4".
            var id = reader.GetAttribute("id") ?? (points.Count + 1).ToString(CultureInfo.InvariantCulture);
            var parts = ParseDoubles(reader.ReadElementContentAsString());
            // LandXML carries N E optionally Z — northing first.
            if (parts.Count >= 2)
            {
                // A repeated id replaces the mapping, so later faces use the newer point while the
                // older one stays in the list.
                pointIndex[id] = points.Count;
                // The first value is northing and goes to Y; for example "1000 2000 15" with the
                // 0.3048 factor gives X 609.6, Y 304.8, Z 4.572. A missing Z becomes NaN.
                points.Add(new SurfacePoint(parts[1] * toMetres, parts[0] * toMetres,
                    parts.Count >= 3 ? parts[2] * toMetres : double.NaN));
            }
        }
        else
        {
            bool referenced = reader.GetAttribute("type") == "ReferenceFace";
            // Vertex ids are matched as exact strings, so "01" does not find a point stored as
            // "1". Values after the third are ignored.
            var vertices = reader.ReadElementContentAsString()
                .Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
            // A ReferenceFace names another surface's face, and the indexes
            // it carries point into *that* surface's point list, not this
            // one's — so it is left out.
            if (!referenced && vertices.Length >= 3 &&
                pointIndex.TryGetValue(vertices[0], out int a) &&
                pointIndex.TryGetValue(vertices[1], out int b) &&
                pointIndex.TryGetValue(vertices[2], out int c))
                faces.Add((a, b, c));
        }
    }

    private static List<double> ParseDoubles(string s)
    {
        var list = new List<double>(3);
        // Tokens that do not parse are dropped silently, so "5 x 7" yields two values and is read
        // as N 5, E 7 with no Z.
        foreach (var token in s.Split(null as char[], StringSplitOptions.RemoveEmptyEntries))
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                list.Add(v);
        return list;
    }

    // ------------------------------------------------------------------ write

    /// <summary>
    /// Writes each surface's triangles as a LandXML surface.
    /// </summary>
    public static void Write(Stream stream,
        IReadOnlyList<(string Name, string Desc, ISurfaceModel Model)> surfaces,
        string application = "JalteTia")
    {
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = true,
        };

        using var w = XmlWriter.Create(stream, settings);
        // Local time is used, and only date and time without an offset are written.
        var now = DateTime.Now;
        w.WriteStartDocument();
        // Every element is written in the 1.2 namespace, so the root declares it as the default
        // and children repeat no prefix.
        w.WriteStartElement("LandXML", Namespace12);
        w.WriteAttributeString("version", "1.2");
        w.WriteAttributeString("date", now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        w.WriteAttributeString("time", now.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        w.WriteAttributeString("language", "English");
        w.WriteAttributeString("readOnly", "false");

        w.WriteStartElement("Units", Namespace12);
        w.WriteStartElement("Metric", Namespace12);
        w.WriteAttributeString("areaUnit", "squareMeter");
        w.WriteAttributeString("linearUnit", "meter");
        w.WriteAttributeString("volumeUnit", "cubicMeter");
        w.WriteAttributeString("temperatureUnit", "celsius");
        w.WriteAttributeString("pressureUnit", "milliBars");
        w.WriteAttributeString("angularUnit", "decimal degrees");
        w.WriteAttributeString("directionUnit", "decimal degrees");
        w.WriteEndElement();
        w.WriteEndElement();

        w.WriteStartElement("Application", Namespace12);
        w.WriteAttributeString("name", application);
        w.WriteAttributeString("desc", "Interactive site design and earthworks");
        w.WriteEndElement();

        w.WriteStartElement("Surfaces", Namespace12);
        foreach (var (name, desc, model) in surfaces)
            WriteSurface(w, name, desc, model);
        w.WriteEndElement();

        w.WriteEndElement();
        w.WriteEndDocument();
    }

    /// <summary>
    /// Merges points by their exact (X, Y) double pair. Two vertices at the same X and Y but
    /// different Z become one point, keeping the Z of the first seen.
    /// </summary>
    private sealed class MeshBuilder
    {
        public Dictionary<(double, double), int> Pts = null!;
        public List<SurfacePoint> Points = null!;
        public List<(int, int, int)> Tris = null!;

        public int Index(SurfacePoint p)
        {
            var key = (p.X, p.Y);
            if (!Pts.TryGetValue(key, out int i))
            {
                // Numbering starts at 1 so these indices match the P ids written below: the first
                // point gets 1, the next new one 2.
                i = Points.Count + 1;
                Pts[key] = i;
                Points.Add(p);
            }
            return i;
        }

        public void Emit(SurfacePoint a, SurfacePoint b, SurfacePoint c)
            => Tris.Add((Index(a), Index(b), Index(c)));
    }

    private static void WriteSurface(XmlWriter w, string name, string desc, ISurfaceModel model)
    {
        w.WriteStartElement("Surface", Namespace12);
        w.WriteAttributeString("name", name);
        // An empty desc is left out, and Read turns a missing desc back into an empty string, so
        // it round-trips.
        if (desc.Length > 0) w.WriteAttributeString("desc", desc);

        var stats = model.Statistics;
        w.WriteStartElement("SurfProperties", Namespace12);
        w.WriteAttributeString("name", "Statistics");
        w.WriteAttributeString("area2DSurf", F(stats.Area2D));
        w.WriteAttributeString("area3DSurf", F(stats.Area3D));
        w.WriteAttributeString("elevMax", F(stats.MaxZ));
        w.WriteAttributeString("elevMin", F(stats.MinZ));
        w.WriteEndElement();

        // Re-index onto a proper shared mesh.
        var builder = new MeshBuilder
        {
            Pts    = new(),
            Points = new(),
            Tris   = new(),
        };
        // The order in which the model visits triangles sets the point numbering, so the same
        // model always gets the same ids.
        model.ForEachTriangle(builder.Emit);
        var (pts, tris) = (builder.Points, builder.Tris);

        w.WriteStartElement("Definition", Namespace12);
        for (int i = 0; i < pts.Count; i++)
        {
            w.WriteStartElement("P", Namespace12);
            w.WriteAttributeString("id", (i + 1).ToString(CultureInfo.InvariantCulture));
            // Y is written first as northing, matching the swap in ReadElement so coordinates
            // survive a write and read.
            w.WriteString($"{F(pts[i].Y)} {F(pts[i].X)} {F(pts[i].Z)}");   // N E Z
            w.WriteEndElement();
        }

        w.WriteStartElement("Faces", Namespace12);
        foreach (var (a, b, c) in tris)
            w.WriteElementString("F", Namespace12,
                string.Create(CultureInfo.InvariantCulture, $"{a} {b} {c}"));
        w.WriteEndElement();

        w.WriteEndElement();
        w.WriteEndElement();
    }

    /// <summary>
    /// Up to four decimals, trailing zeros dropped: 12.30000 gives "12.3" and 1.23456 gives
    /// "1.2346".
    /// </summary>
    private static string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
}
