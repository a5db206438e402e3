/*
 * Converts a Document into ASCII DXF group-code and value pairs, and counts what it cannot express
 * so that a SaveReport can list it. Save opens the file and builds the writer. Write first gives
 * table names to the block definitions reachable from model-space inserts, then emits HEADER,
 * TABLES, BLOCKS, ENTITIES and EOF in that order. WriteTables fills the layer, line type and style
 * maps that Adopt, LineTypeName and StyleName read later, so it must run before any entity is
 * written. Entity types with a direct DXF record are written in WriteEntity. Other entities are
 * walked, and the geometry they draw comes back through the IGeometrySink methods, stamped with
 * the layer, line type and color of currentEntity.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Resources;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Plotting;
using JalteTia.Core.Text;
using JalteTia.IO;
using Ent = JalteTia.Core.Entities;
namespace CadConversion;

/// <summary>
/// Writes a document as an ASCII DXF file and collects what could not be
/// carried over for the save report.
/// </summary>
internal sealed class DxfWriter2 : IGeometrySink
{
    /// <summary>
    /// Length cap that Sanitize applies to every generated table name; the rename warning also
    /// quotes it.
    /// </summary>
    private const int MaxTableNameLength = 31;
    private readonly Document document;
    private readonly TextWriter writer;
    private readonly GeometryContext context;
    /// <summary>
    /// Maps a document layer name, matched case-insensitively, to its written table name.
    /// WriteTables fills it, and Adopt reads it for every record.
    /// </summary>
    private readonly Dictionary<string, string> layers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> lineTypes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> styles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by reference, so two definitions with equal contents stay distinct. A definition is in
    /// this map only if it is written in BLOCKS, and only inserts of such definitions get an INSERT
    /// record.
    /// </summary>
    private readonly Dictionary<BlockDefinition, string> blocks = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Ordinal sorting makes the dropped-entity warning list its keys in a stable order.
    /// </summary>
    private readonly SortedDictionary<string, int> droppedByType = new(StringComparer.Ordinal);
    private int colorsApproximated;
    private int namesRenamed;
    private int charactersEscaped;
    /// <summary>
    /// The entity whose layer, line type and color Record and Adopt stamp onto output, including
    /// geometry that arrives through the sink callbacks while it is being walked.
    /// </summary>
    private Ent.Entity currentEntity;

    private DxfWriter2(Document document, TextWriter writer)
    {
        this.document = document;
        this.writer = writer;
        context = new GeometryContext(document, null);
    }

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>Writes the document to a plain ASCII DXF file.</summary>
    public static void Save(Document document, string path, SaveReport report)
    {
        // FileMode.Create truncates an existing file, and both the stream and the writer use 64
        // KiB buffers.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        // Latin1 writes each character from U+0000 to U+00FF as one byte, which is the range
        // Escape keeps entity text within.
        var streamWriter = new StreamWriter(stream, Encoding.Latin1, 1 << 16);
        // DXF group lines are terminated with CRLF here regardless of platform.
        streamWriter.NewLine = "\r\n";
        using var file = streamWriter;
        var writer = new DxfWriter2(document, file);
        writer.Write();
        // Flushing before Report means a failed write throws before any warnings are added.
        file.Flush();
        writer.Report(report);
    }

    private void Write()
    {
        // Must run before the ENTITIES section, because an insert whose block has no entry in the
        // blocks map falls to the default branch of WriteEntity.
        var usedBlocks = CollectBlocks();

        WriteHeader();
        WriteTables();

        Code(0, "SECTION");
        Code(2, "BLOCKS");
        foreach (var definition in usedBlocks)
        {
            Code(0, "BLOCK");
            Code(8, "0");
            Code(2, blocks[definition]);
            // Block flag 2 marks a definition that carries attribute definitions.
            Code(70, definition.Entities.OfType<AttributeDefinition>().Any() ? 2 : 0);
            Point(10, definition.BasePoint);
            Code(3, blocks[definition]);
            // inBlock true lets attribute definitions keep their ATTDEF record here.
            foreach (var entity in definition.DrawOrder())
                WriteEntity(entity, inBlock: true);
            Code(0, "ENDBLK");
            Code(8, "0");
        }

        Code(0, "ENDSEC");

        Code(0, "SECTION");
        Code(2, "ENTITIES");
        foreach (var entity in document.ModelSpace.DrawOrder())
            WriteEntity(entity, inBlock: false);
        Code(0, "ENDSEC");

        Code(0, "EOF");
        // Layout (paper space) entities are never written, so only their count reaches the report.
        int layoutCount = document.Layouts.Sum(l => l.Block.Entities.Count);
        if (layoutCount > 0)
            Add(droppedByType, "count:paper_space_entity", layoutCount);
    }

    /// <summary>
    /// Visits definitions depth-first and appends each one only after its own nested blocks, so a
    /// block is written after the blocks it inserts. Example: model space inserts A and A inserts
    /// B, which gives the list B, A. Recording a definition in the blocks map before recursing
    /// stops a self-referencing block from looping.
    /// </summary>
    private List<BlockDefinition> CollectBlocks()
    {
        var used = new List<BlockDefinition>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        Visit(document.ModelSpace.Entities);
        void Visit(IEnumerable<Ent.Entity> entities)
        {
            foreach (var insert in entities.OfType<Ent.Insert>())
            {
                var definition = insert.Block;
                if (definition.IsLayout || blocks.ContainsKey(definition))
                    continue;
                // Leading asterisks are stripped before sanitizing, and block names are kept
                // unique within their own set.
                blocks[definition] = Sanitize(definition.Name.TrimStart('*'), names, StringTable.GetString482());
                Visit(definition.Entities);
                used.Add(definition);
            }
        }
        return used;
    }

    private void WriteHeader()
    {
        // When the extents come back empty, the $EXTMIN and $EXTMAX variables are left out.
        var extents = document.ComputeExtents(context, null);
        Code(0, "SECTION");
        Code(2, "HEADER");
        Code(9, "$ACADVER");
        Code(1, "AC1015");
        Code(9, StringTable.GetString392());
        Code(3, StringTable.GetString424());
        Code(9, StringTable.GetString425());
        Point(10, Vector3d.Zero);
        if (!extents.IsEmpty)
        {
            Code(9, "$EXTMIN");
            Point(10, extents.Min);
            Code(9, "$EXTMAX");
            Point(10, extents.Max);
        }
        Code(9, "$LTSCALE");
        // A non-positive scale is written as 1.0.
        Code(40, document.Settings.LineTypeScale > 0 ? document.Settings.LineTypeScale : 1.0);
        Code(9, "$PDMODE");
        Code(70, document.Settings.PointDisplayMode);
        Code(9, "$PDSIZE");
        Code(40, document.Settings.PointDisplaySize);
        Code(0, "ENDSEC");
    }

    private void WriteTables()
    {
        // Seeds the set of used names, so a custom line type that sanitizes to one of these names
        // gets a suffix. For example, "continuous" becomes "CONTINUOUS", collides, and is renamed.
        var reserved = new HashSet<string> { "CONTINUOUS", "BYLAYER", "BYBLOCK" };
        lineTypes[StringTable.GetString14()] = "CONTINUOUS";
        lineTypes[StringTable.GetString12()] = "BYLAYER";
        lineTypes[StringTable.GetString13()] = "BYBLOCK";
        var customLineTypes = new List<LineType>();
        foreach (var lt in document.LineTypes)
        {
            // A name that is already a key, whether one of the three built-in keys or a
            // case-insensitive duplicate, is neither renamed nor written again.
            if (!lineTypes.ContainsKey(lt.Name))
            {
                lineTypes[lt.Name] = Sanitize(lt.Name, reserved, "LINETYPE");
                customLineTypes.Add(lt);
                // The table entry keeps only the dash pattern numbers, so the line type is counted
                // for the report.
                if (lt.IsComplex)
                    Add(droppedByType, "count:complex_linetype", 1);
            }
        }

        // Reserving "0" keeps every other layer from being renamed onto layer 0.
        var used = new HashSet<string>(StringComparer.Ordinal) { "0" };
        layers["0"] = "0";
        foreach (var layer in document.Layers)
        {
            if (!layers.ContainsKey(layer.Name))
                layers[layer.Name] = Sanitize(layer.Name, used, StringTable.GetString434());
        }

        var usedStyles = new HashSet<string>(StringComparer.Ordinal);
        foreach (var style in document.TextStyles)
        {
            // Built-in styles are not given their own entries.
            if (!IsBuiltIn(style.Name))
                styles[style.Name] = Sanitize(style.Name, usedStyles, StringTable.GetString435());
        }
        // Guarantees the fallback entry that StyleName uses for unknown or null styles.
        if (!styles.ContainsKey(StringTable.GetString15()))
            styles[StringTable.GetString15()] = Sanitize(StringTable.GetString436(), usedStyles, StringTable.GetString435());

        Code(0, "SECTION");
        Code(2, "TABLES");

        Code(0, "TABLE");
        Code(2, "LTYPE");
        // The count covers CONTINUOUS plus the custom line types. No BYLAYER or BYBLOCK entries
        // are written.
        Code(70, customLineTypes.Count + 1);
        Code(0, "LTYPE");
        Code(2, "CONTINUOUS");
        Code(70, 0);
        Code(3, "Solid line");
        // Alignment code 65 is the value the LTYPE table expects here.
        Code(72, 65);
        Code(73, 0);
        Code(40, 0.0);
        foreach (var lineType in customLineTypes)
        {
            var pattern = lineType.Pattern;
            Code(0, "LTYPE");
            Code(2, lineTypes[lineType.Name]);
            Code(70, 0);
            Code(3, Ascii(lineType.Description));
            Code(72, 65);
            Code(73, pattern.Count);
            Code(40, lineType.PatternLength);
            foreach (var element in pattern)
                Code(49, element);
        }
        Code(0, "ENDTAB");

        Code(0, "TABLE");
        Code(2, "LAYER");
        Code(70, document.Layers.Count());
        foreach (var layer in document.Layers)
        {
            // ByLayer and ByBlock make no sense on a layer, so both become 7.
            int color = ColorNumber(layer.Color, 7, 7);
            Code(0, "LAYER");
            Code(2, layers[layer.Name]);
            // Layer flag 1 means frozen and flag 4 means locked.
            Code(70, (layer.IsFrozen ? 1 : 0) | (layer.IsLocked ? 4 : 0));
            // A negative color marks the layer as off. Example: color 3 on a layer that is off is
            // written as -3.
            Code(62, layer.IsOn ? color : -color);
            // layerTable true turns BYLAYER and BYBLOCK into CONTINUOUS.
            Code(6, LineTypeName(layer.LineTypeName, layerTable: true));
        }
        Code(0, "ENDTAB");

        Code(0, "TABLE");
        Code(2, "STYLE");
        Code(70, styles.Count);
        foreach (var (builtIn, name) in styles)
        {
            // The lookup can give null, for example for the fallback entry. The defaults below
            // then apply: fixed height 0, width 1, oblique 0, last height 2.5 and font "txt".
            var style = document.TextStyles[builtIn];
            Code(0, "STYLE");
            Code(2, name);
            Code(70, 0);
            Code(40, style?.FixedHeight ?? 0.0);
            Code(41, style is not null && style.WidthFactor > 0 ? style.WidthFactor : 1.0);
            Code(50, Degrees(style?.ObliqueAngle ?? 0.0));
            Code(71, (style?.IsBackward ?? false ? 2 : 0) | (style?.IsUpsideDown ?? false ? 4 : 0));
            Code(42, style is not null && style.FixedHeight > 0 ? style.FixedHeight : 2.5);
            // A font file is written only for SHX styles that name one. Every other style is
            // written with "txt".
            bool shx = style is not null && style.IsShx && !string.IsNullOrWhiteSpace(style.FontFile);
            Code(3, shx ? Ascii(style!.FontFile!) : "txt");
            Code(4, shx ? Ascii(style!.BigFontFile ?? string.Empty) : string.Empty);
        }
        Code(0, "ENDTAB");
        Code(0, "ENDSEC");
    }

    private void WriteEntity(Ent.Entity entity, bool inBlock = false)
    {
        // Set before any record is written, so Record, Adopt and the sink callbacks all take this
        // entity's layer, line type and color.
        currentEntity = entity;

        switch (entity)
        {
            case Ent.Line line:
                Record("LINE");
                Point(10, line.Start);
                Point(11, line.End);
                break;
            case Ent.Point point:
                Record("POINT");
                Point(10, point.Location);
                break;
            case Ent.Arc arc:
                Record("ARC");
                Point(10, arc.Center);
                Code(40, arc.Radius);
                Code(50, Degrees(arc.StartAngle));
                Code(51, Degrees(arc.EndAngle));
                Extrusion(arc.Normal);
                break;
            case Ent.Circle circle:
                Record("CIRCLE");
                Point(10, circle.Center);
                Code(40, circle.Radius);
                Extrusion(circle.Normal);
                break;
            // Attribute definitions and references are passed to Text, so they are Text types.
            // These cases must stay above the Text case, or they would be written as TEXT.
            case Ent.AttributeDefinition definition when inBlock:
                // Outside a block an attribute definition is written as plain text.
                Record("ATTDEF");
                Text(definition, definition.DefaultValue);
                Code(3, Escape(definition.Prompt));
                Code(2, Tag(definition.Tag));
                // The modes are written as their numeric flag value.
                Code(70, (int)definition.Modes);
                Alignment(definition, true);
                break;
            case Ent.AttributeReference:
                // Written by the INSERT that owns it, never on its own.
                break;
            case Ent.Text text:
                Record("TEXT");
                Text(text, text.Value);
                Alignment(text, false);
                break;
            case Ent.Polyline polyline:
                Polyline(polyline);
                break;
            case Ent.Solid solid:
                Record("SOLID");
                Point(10, solid.Corner1);
                Point(11, solid.Corner2);
                Point(12, solid.Corner3);
                Point(13, solid.Corner4);
                Extrusion(solid.Normal);
                break;
            // An insert of a block that has no name in the map, such as a layout block, falls
            // through to the default branch.
            case Ent.Insert insert when blocks.TryGetValue(insert.Block, out var blockName):
                Insert(insert, blockName);
                break;
            case Ent.Hatch:
                Add(droppedByType, "count:object:hatch", 1);
                break;
            case Ent.RasterImage:
                Add(droppedByType, "count:raster_image", 1);
                break;
            case Ent.PaperViewport:
                Add(droppedByType, "count:viewport", 1);
                break;
            default:
                // Counted as dropped even though the geometry it draws is written below.
                Add(droppedByType, Kind(entity), 1);
                // Anything else goes out as the lines, fills, points and text it draws.
                BlockWalker.For(document).Walk([entity], (Ent.Entity child, in EntityContext childContext) =>
                {
                    // Points that a dimension draws on the layer named by that table string are
                    // left out.
                    if (child is Ent.Point && entity is Ent.Dimension &&
                        string.Equals(child.Layer?.Name, StringTable.GetString11(), StringComparison.OrdinalIgnoreCase))
                        return;
                    // Each child builds geometry under its walk transform and calls back into
                    // AddPath, AddFill, AddPoint or AddText. currentEntity stays on the parent, so
                    // everything takes the parent's layer, line type and color.
                    child.BuildGeometry(context, childContext.Transform, this);
                });
                break;
        }
    }

    private void Polyline(Polyline polyline)
    {
        // A polyline with no vertices writes nothing at all.
        if (polyline.Vertices.Count == 0)
            return;
        if (polyline.Kind == PolylineKind.Lightweight)
            Add(droppedByType, "count:9needs9verte", 1);
        Record("POLYLINE");
        Code(66, 1);
        // For a 2D polyline the elevation goes in the Z of code 10. A 3D polyline writes 0 there.
        Point(10, new Vector3d(0, 0, polyline.Is3D ? 0 : polyline.Elevation));
        // Flag 1 means closed, flag 8 means 3D, and flag 128 enables continuous line type
        // generation.
        Code(70, (polyline.IsClosed ? 1 : 0) | (polyline.Is3D ? 8 : 0) | (polyline.LineTypeGeneration ? 128 : 0));
        if (!polyline.Is3D && polyline.ConstantWidth > 0)
        {
            Code(40, polyline.ConstantWidth);
            Code(41, polyline.ConstantWidth);
        }
        if (!polyline.Is3D)
            Extrusion(polyline.Normal);
        foreach (var vertex in polyline.Vertices)
        {
            Code(0, "VERTEX");
            Adopt(currentEntity);
            // 2D vertices take their Z from the polyline elevation rather than from the vertex.
            Point(10, polyline.Is3D
                ? vertex.Location
                : new Vector3d(vertex.Location.X, vertex.Location.Y, polyline.Elevation));
            if (!polyline.Is3D)
            {
                // Widths and bulges are written only for 2D polylines, and only when they are
                // non-zero.
                if (vertex.StartWidth != 0 || vertex.EndWidth != 0)
                {
                    Code(40, vertex.StartWidth);
                    Code(41, vertex.EndWidth);
                }
                if (vertex.Bulge != 0)
                    Code(42, vertex.Bulge);
            }
            // Vertex flag 32 marks a vertex of a 3D polyline.
            Code(70, polyline.Is3D ? 32 : 0);
        }
        Code(0, "SEQEND");
        Adopt(currentEntity);
    }

    private void Insert(Ent.Insert insert, string blockName)
    {
        Record("INSERT");
        // Code 66 announces the ATTRIB sequence. Without attributes neither that code nor SEQEND
        // is written.
        if (insert.Attributes.Count > 0)
            Code(66, 1);
        Code(2, blockName);
        Point(10, insert.InsertPoint);
        Code(41, insert.Scale.X);
        Code(42, insert.Scale.Y);
        Code(43, insert.Scale.Z);
        Code(50, Degrees(insert.Rotation));
        // Array fields are written only when there is more than one column or row.
        if (insert.ColumnCount > 1 || insert.RowCount > 1)
        {
            Code(70, insert.ColumnCount);
            Code(71, insert.RowCount);
            Code(44, insert.ColumnSpacing);
            Code(45, insert.RowSpacing);
        }
        Extrusion(insert.Normal);

        if (insert.Attributes.Count == 0)
            return;
        foreach (var attribute in insert.Attributes)
        {
            Code(0, "ATTRIB");
            // Each ATTRIB takes its own layer, line type and color, while the closing SEQEND takes
            // those of the insert.
            Adopt(attribute);
            Text(attribute, attribute.Value);
            Code(2, Tag(attribute.Tag));
            Code(70, (int)attribute.Modes);
            Alignment(attribute, true);
        }
        Code(0, "SEQEND");
        Adopt(insert);
    }

    /// <summary>
    /// Writes the position, height, value and style shared by TEXT, ATTDEF and
    /// ATTRIB records.
    /// </summary>
    private void Text(Ent.Text text, string value)
    {
        Point(10, text.InsertPoint);
        Code(40, text.Height);
        Code(1, Escape(value));
        // Optional fields are written only when they differ from the DXF defaults of rotation 0,
        // width 1 and oblique 0. A width of zero or less is also left out.
        if (text.Rotation != 0) Code(50, Degrees(text.Rotation));
        if (text.WidthFactor != 1 && text.WidthFactor > 0) Code(41, text.WidthFactor);
        if (text.ObliqueAngle != 0) Code(51, Degrees(text.ObliqueAngle));
        Code(7, StyleName(text.Style));
        // Flag 2 means backward and flag 4 means upside down.
        int flags = (text.IsBackward ? 2 : 0) | (text.IsUpsideDown ? 4 : 0);
        if (flags != 0) Code(71, flags);
    }

    private void Alignment(Ent.Text text, bool attribute)
    {
        // Left and any value not listed become 0. The vertical enum's numeric value is written
        // unchanged.
        int horizontal = text.HorizontalAlignment switch
        {
            TextHorizontalAlignment.Center => 1,
            TextHorizontalAlignment.Right => 2,
            TextHorizontalAlignment.Aligned => 3,
            TextHorizontalAlignment.Middle => 4,
            TextHorizontalAlignment.Fit => 5,
            _ => 0,
        };
        int vertical = (int)text.VerticalAlignment;
        // Text with default alignment needs no alignment point, but the extrusion is still
        // written.
        if (horizontal == 0 && vertical == 0)
        {
            Extrusion(text.Normal);
            return;
        }
        Code(72, horizontal);
        Point(11, text.AlignmentPoint);
        Extrusion(text.Normal);
        // Vertical alignment uses code 74 for ATTDEF and ATTRIB and code 73 for TEXT.
        if (vertical != 0) Code(attribute ? 74 : 73, vertical);
    }

    void IGeometrySink.AddPath(CurvePath path, double width)
    {
        var segments = path.Segments;
        if (segments.Count == 0)
            return;
        // A single straight segment becomes a LINE.
        if (segments.Count == 1 && !segments[0].IsArc)
        {
            Record("LINE");
            Point(10, path.Start);
            Point(11, segments[0].End);
            return;
        }
        // A single full arc that IsCircular accepts also lies parallel to the XY plane, so it
        // becomes a CIRCLE with no extrusion code.
        if (segments.Count == 1
            && segments[0].Arc is EllipticArc circle
            && circle.IsFull && IsCircular(circle))
        {
            Record("CIRCLE");
            Point(10, circle.Center);
            Code(40, circle.U.Length);
            return;
        }

        // When every segment ends at the start's Z and every arc is a circular, partial arc, the
        // path becomes a 2D polyline with bulges. Other paths are flattened below.
        if (segments.All(segment => Math.Abs(segment.End.Z - path.Start.Z) <= 1e-9
            && (segment.Arc is not EllipticArc segmentArc || (IsCircular(segmentArc) && !segmentArc.IsFull))))
        {
            var points = new List<(Vector3d, double)>(segments.Count + 1);
            Vector3d at = path.Start;
            foreach (var segment in segments)
            {
                double bulge = 0;
                if (segment.Arc is EllipticArc arc)
                {
                    // DXF bulge is tan of a quarter of the sweep, signed by direction.
                    bool ccw = arc.U.X * arc.V.Y - arc.U.Y * arc.V.X >= 0;
                    // Example: a counter-clockwise half circle has a sweep of π, which gives
                    // tan(π/4) = 1, and its clockwise twin gives -1. A quarter circle gives about
                    // 0.414.
                    bulge = Math.Tan((ccw ? arc.Sweep : -arc.Sweep) / 4);
                }
                // Each bulge is stored on the vertex that starts its segment.
                points.Add((at, bulge));
                at = segment.End;
            }
            // When the path closes, the end point is not appended, because the closed flag
            // supplies the closing segment.
            bool vertexClosed = path.IsClosed || Near(at, path.Start);
            if (!vertexClosed)
                points.Add((at, 0));
            Polyline(points, vertexClosed, false, width);
            return;
        }

        // The flattening tolerance scales with the largest side of the bounding box. Example: a
        // 200-unit path gives 0.02. An empty box gives 1e-4, and the floor is 1e-7.
        double extent = path.GetExtents() is { IsEmpty: false } box
            ? Math.Max(box.Max.X - box.Min.X, Math.Max(box.Max.Y - box.Min.Y, box.Max.Z - box.Min.Z))
            : 1;
        var vertices = path.Flatten(Math.Max(extent * 1e-4, 1e-7));

        // Vertices that do not all share one Z are written as a 3D polyline, with no bulges or
        // width.
        bool flat = vertices.All(v => Math.Abs(v.Z - vertices[0].Z) <= 1e-9);
        bool closed = path.IsClosed ||
            (vertices.Count > 2 && Near(vertices[0], vertices[^1]));

        // A closed polyline stores the last vertex as a duplicate of the
        // first. DXF's closed flag already closes the geometry, so remove
        // the duplicate to avoid round-tripping it as an extra vertex.
        if (closed && vertices.Count > 1 && Near(vertices[0], vertices[^1]))
            vertices.RemoveAt(vertices.Count - 1);

        // Flattened vertices carry no bulge.
        Polyline([.. vertices.Select(v => (v, 0.0))], closed, !flat, width);
    }

    void IGeometrySink.AddFill(IReadOnlyList<CurvePath> loops, FillKind kind)
    {
        // Only solid fills are written. Other fill kinds are skipped and not counted.
        if (kind != FillKind.Solid)
            return;
        foreach (var loop in loops)
        {
            // Loops that contain arcs are never written as SOLID records.
            var vertices = loop.Segments.Any(segment => segment.IsArc)
                ? null
                : loop.GetVertices().ToList();
            if (vertices is not null && vertices.Count > 1 && Near(vertices[0], vertices[^1]))
                vertices.RemoveAt(vertices.Count - 1);
            // A 3- or 4-vertex outline becomes a SOLID, which lists its corners in zigzag order.
            // The outline v0,v1,v2,v3 is written as v0,v1,v3,v2, and a triangle repeats v2 for
            // both codes 12 and 13. Any other loop is written through AddPath as its outline.
            if (vertices is { Count: 3 or 4 })
            {
                Record("SOLID");
                Point(10, vertices[0]);
                Point(11, vertices[1]);
                Point(12, vertices.Count == 4 ? vertices[3] : vertices[2]);
                Point(13, vertices[2]);
            }
            else
            {
                ((IGeometrySink)this).AddPath(loop, 0);
            }
        }
    }

    void IGeometrySink.AddPoint(Vector3d point)
    {
        Record("POINT");
        Point(10, point);
    }

    void IGeometrySink.AddText(TextRun run)
    {
        // Text runs that are null or empty are skipped.
        if (string.IsNullOrEmpty(run.Text))
            return;
        // The length of the X axis scales the width and the length of the Y axis scales the
        // height.
        var x = run.LocalToWorld.XAxis;
        var y = run.LocalToWorld.YAxis;
        double widthScale = x.Length;
        double heightScale = y.Length;
        // A degenerate transform would make the divisions below produce inf/NaN.
        if (widthScale <= 0 || heightScale <= 0)
            return;
        Record("TEXT");
        Point(10, run.LocalToWorld.Origin);
        Code(40, run.Height * heightScale);
        Code(1, Escape(run.Text));
        // The rotation is taken from the X axis direction in the XY plane, so its Z component is
        // ignored.
        double rotation = Math.Atan2(x.Y, x.X);
        if (rotation != 0) Code(50, Degrees(rotation));
        // Example: width factor 1 with an X axis of length 2 and a Y axis of length 1 gives code
        // 41 = 2.
        double width = run.WidthFactor * widthScale / heightScale;
        if (Math.Abs(width - 1) > 1e-9) Code(41, width);
        if (run.ObliqueAngle != 0) Code(51, Degrees(run.ObliqueAngle));
        Code(7, StyleName(run.Style));
    }

    /// <summary>
    /// Writes one POLYLINE record with a VERTEX record for each point.
    /// </summary>
    private void Polyline(List<(Vector3d Point, double Bulge)> points, bool closed, bool mesh2D, double width)
    {
        // Fewer than two points write nothing.
        if (points.Count < 2)
            return;
        Record("POLYLINE");
        Code(66, 1);
        // When mesh2D is true, the record is flagged 8, its vertices are flagged 32, code 10
        // carries Z 0, and bulges and width are left out. Otherwise the first point's Z is the
        // elevation.
        Point(10, new Vector3d(0, 0, mesh2D ? 0 : points[0].Point.Z));
        Code(70, (closed ? 1 : 0) | (mesh2D ? 8 : 0));
        if (!mesh2D && width > 0)
        {
            Code(40, width);
            Code(41, width);
        }
        foreach (var (point, bulge) in points)
        {
            Code(0, "VERTEX");
            Adopt(currentEntity);
            Point(10, point);
            if (!mesh2D && bulge != 0)
                Code(42, bulge);
            Code(70, mesh2D ? 32 : 0);
        }
        Code(0, "SEQEND");
        Adopt(currentEntity);
    }

    /// <summary>
    /// Every entity record starts with its type name and then the properties of currentEntity.
    /// </summary>
    private void Record(string name)
    {
        Code(0, name);
        Adopt(currentEntity);
    }

    private void Adopt(Ent.Entity entity)
    {
        // A layer with no mapped name goes to "0". The key that WriteTables maps to BYLAYER is the
        // DXF default, so code 6 is left out for it, and a ByLayer color likewise writes no code
        // 62.
        Code(8, layers.TryGetValue(entity.Layer.Name, out var layer) ? layer : "0");
        if (!string.Equals(entity.LineTypeName, StringTable.GetString12(), StringComparison.OrdinalIgnoreCase))
            Code(6, LineTypeName(entity.LineTypeName, layerTable: false));
        if (!entity.Color.IsByLayer)
            Code(62, ColorNumber(entity.Color, byLayer: 256, byBlock: 0));
    }

    /// <summary>
    /// The table name of a line type. An unknown one becomes CONTINUOUS, and so
    /// does BYLAYER or BYBLOCK on a layer.
    /// </summary>
    private string LineTypeName(string name, bool layerTable)
    {
        if (!lineTypes.TryGetValue(name, out var mapped) ||
            (layerTable && (mapped == "BYLAYER" || mapped == "BYBLOCK")))
            return "CONTINUOUS";
        return mapped;
    }

    /// <summary>
    /// Falls back to the default style entry that WriteTables always adds.
    /// </summary>
    private string StyleName(TextStyle? style)
        => style is not null && styles.TryGetValue(style.Name, out var name)
            ? name
            : styles[StringTable.GetString15()];

    /// <summary>
    /// An index outside 1–255 becomes 7. Any other color method is mapped to the nearest ACI color
    /// and counted.
    /// </summary>
    private int ColorNumber(CadColor color, int byLayer, int byBlock) => color.Method switch
    {
        ColorMethod.ByLayer => byLayer,
        ColorMethod.ByBlock => byBlock,
        ColorMethod.Index when color.Index is >= 1 and <= 255 => color.Index,
        ColorMethod.Index => 7,
        _ => Approximated(color),
    };

    private int Approximated(CadColor color)
    {
        colorsApproximated++;
        return PlotStyleTable.NearestAci(color.Rgb);
    }

    /// <summary>
    /// Turns a name into an upper-case table name of at most 31 safe
    /// characters that is unique within the given set.
    /// </summary>
    private string Sanitize(string name, HashSet<string> used, string kind)
    {
        var builder = new StringBuilder(name.Length);
        // Decomposing splits accented letters into a base letter and a mark, which is then
        // dropped. Example: "Wand 1/ä" becomes "WAND_1_A".
        string normalized = name.Normalize(NormalizationForm.FormD);
        for (int i = 0; i < normalized.Length; i++)
        {
            char character = normalized[i];
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
                continue; // Ä arrives as A and a combining diaeresis.
            char up = char.ToUpperInvariant(character);
            builder.Append(up is >= 'A' and <= 'Z' || up is >= '0' and <= '9' || up is '$' or '_' or '-'
                ? up : '_');
        }

        // When nothing is left of the name, the kind string is used as the stem.
        string stem = builder.Length == 0 ? kind : builder.ToString();
        if (stem.Length > MaxTableNameLength)
            stem = stem[..MaxTableNameLength];

        string result = stem;
        int suffix = 2;
        // On a collision the stem is cut so that stem plus tag fits in 31 characters. The tag is a
        // table string followed by 2, then 3, and so on, until the name is unused.
        while (!used.Add(result))
        {
            string tag = StringTable.GetString466() + suffix.ToString(Invariant);
            result = $"{stem[..Math.Min(stem.Length, MaxTableNameLength - tag.Length)]}{tag}";
            suffix++;
        }
        // Any ordinal difference counts as a rename, so "Walls" becoming "WALLS" is counted.
        if (!string.Equals(result, name, StringComparison.Ordinal))
            namesRenamed++;
        return result;
    }

    /// <summary>
    /// Spaces become underscores and the tag is upper-cased. An empty result becomes "TAG".
    /// </summary>
    private static string Tag(string value) => Ascii(value).Replace(' ', '_').ToUpperInvariant() switch
    {
        "" => "TAG",
        var tag => tag,
    };

    /// <summary>
    /// Accents are stripped, as in Sanitize. Example: "é" becomes "e" and "€" becomes "?".
    /// </summary>
    private static string Ascii(string value)
    {
        var builder = new StringBuilder(value.Length);
        string normalized = value.Normalize(NormalizationForm.FormD);
        for (int i = 0; i < normalized.Length; i++)
        {
            char character = normalized[i];
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
                continue;
            // Anything outside printable ASCII goes out as '?'.
            builder.Append(character is >= ' ' and < '\u007F' ? character : '?');
        }
        return builder.ToString();
    }

    /// <summary>
    /// Allocates a builder only at the first character that needs changing, and returns the input
    /// unchanged when none does. Latin-1 letters from U+00A0 to U+00FF pass through. Tab, CR and LF
    /// become spaces and are not counted. Each other UTF-16 unit becomes \U+ and four hex digits,
    /// so "α" is written as "\U+03B1".
    /// </summary>
    private string Escape(string value)
    {
        StringBuilder? output = null;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            bool printable = c is >= ' ' and < '\u007F' or >= '\u00A0' and <= '\u00FF';
            if (!printable || output is not null)
            {
                // Copies the i characters already scanned, which needed no change.
                output ??= new StringBuilder(value, 0, i, value.Length + 8);
                if (printable)
                    output.Append(c);
                else if (c is '\t' or '\n' or '\r')
                    output.Append(' ');
                else
                {
                    charactersEscaped++;
                    output.Append("\\U+").Append(((int)c).ToString("X4", Invariant));
                }
            }
        }
        return output?.ToString() ?? value;
    }

    private static double Degrees(double radians) => radians * 180 / Math.PI;

    private void Extrusion(Vector3d normal)
    {
        // The default normal (0,0,1), within 1e-12, is left out of the record.
        if (Math.Abs(normal.X) <= 1e-12 && Math.Abs(normal.Y) <= 1e-12
            && Math.Abs(normal.Z - 1) <= 1e-12)
        {
            return;
        }
        Code(210, normal.X);
        Code(220, normal.Y);
        Code(230, normal.Z);
    }

    /// <summary>
    /// DXF places Y at code+10 and Z at code+20. Example: code 10 writes codes 10, 20 and 30.
    /// </summary>
    private void Point(int code, Vector3d point)
    {
        Code(code, point.X);
        Code(code + 10, point.Y);
        Code(code + 20, point.Z);
    }

    private void Code(int key, string value)
    {
        // Group codes are right-aligned in three columns.
        writer.WriteLine(key.ToString(Invariant).PadLeft(3));
        writer.WriteLine(value);
    }

    private void Code(int key, int value)
    {
        writer.WriteLine(key.ToString(Invariant).PadLeft(3));
        // Integer values are right-aligned in six columns.
        writer.WriteLine(value.ToString(Invariant).PadLeft(6));
    }

    private void Code(int key, double value)
    {
        // Non-finite values are written as 0, and values are rounded to 9 decimals with at least
        // one decimal kept. Example: 2 gives "2.0".
        string text = Math.Round(double.IsFinite(value) ? value : 0.0, 9).ToString("0.0############", Invariant);
        writer.WriteLine(key.ToString(Invariant).PadLeft(3));
        writer.WriteLine(text == "-0" ? "0" : text);
    }

    private static void Add(SortedDictionary<string, int> counts, string key, int amount)
    {
        // A key that is not yet present starts from 0.
        counts[key] = counts.GetValueOrDefault(key) + amount;
    }

    /// <summary>
    /// Adds one warning for each non-zero counter. Dropped entities are listed as "count key" pairs
    /// in key order, and the final style warning is always added.
    /// </summary>
    private void Report(SaveReport report)
    {
        if (droppedByType.Count > 0)
            report.Warn("Dropped from DXF output: " + string.Join(", ", droppedByType.Select(pair => $"{pair.Value} {pair.Key}")) + ".");
        if (colorsApproximated > 0)
            report.Warn($"{StringTable.GetString476()}{colorsApproximated} color(s) approximated to the nearest DXF ACI color.");
        if (namesRenamed > 0)
            report.Warn($"{StringTable.GetString476()}{namesRenamed}{StringTable.GetString478()}{MaxTableNameLength}{StringTable.GetString479()}");
        if (charactersEscaped > 0)
            report.Warn($"{StringTable.GetString476()}{charactersEscaped} text character(s) degraded to ASCII \\U+XXXX escapes.");
        report.Warn("Text attribution may fall back to the default text style for fonts or styles not represented on disk.");
    }

    /// <summary>
    /// The report key for an entity that has no record of its own.
    /// </summary>
    private static string Kind(Ent.Entity entity) => entity switch
    {
        Ent.MText => StringTable.GetString454(),
        Ent.Ellipse => StringTable.GetString455(),
        Ent.Spline => StringTable.GetString456(),
        Ent.Dimension => StringTable.GetString457(),
        Ent.Leader => StringTable.GetString458(),
        _ => entity.DisplayName.ToLowerInvariant() + "_skipped",
    };

    /// <summary>
    /// Requires U and V of equal length within a relative 1e-9, both lying parallel to XY and
    /// perpendicular to each other. Example: U=(2,0,0) and V=(0,2,0) pass, while V=(0,1,0) is an
    /// ellipse and fails.
    /// </summary>
    private static bool IsCircular(EllipticArc arc)
    {
        double radius = arc.U.Length;
        double minor = arc.V.Length;
        if (radius <= 0 || Math.Abs(radius - minor) > 1e-9 * Math.Max(1, radius))
            return false;

        return Math.Abs(arc.U.Z) <= 1e-9 * radius
            && Math.Abs(arc.V.Z) <= 1e-9 * radius
            && Math.Abs(arc.U.X * arc.V.X + arc.U.Y * arc.V.Y) <= 1e-9 * radius * radius;
    }

    /// <summary>
    /// Uses an absolute tolerance of 1e-9 on each axis, whatever the drawing's scale.
    /// </summary>
    private static bool Near(Vector3d left, Vector3d right)
        => Math.Abs(left.X - right.X) <= 1e-9
        && Math.Abs(left.Y - right.Y) <= 1e-9
        && Math.Abs(left.Z - right.Z) <= 1e-9;

    /// <summary>
    /// True when the name starts with the table prefix, is longer than seven characters, and every
    /// character from index 7 on is a digit.
    /// </summary>
    private static bool IsBuiltIn(string name) => name.StartsWith(StringTable.GetString33(), StringComparison.OrdinalIgnoreCase) && name.Length > 7 && name.AsSpan(7).IndexOfAnyExceptInRange('0', '9') < 0;
}
