/*
 * Builds a set of sample CAD drawings in memory with ACadSharp and saves each one as an ASCII DXF
 * file. The public Write methods are the entry points. Each one builds a CadDocument, either
 * inline or through a private builder, and passes it to the private Write helper. That helper runs
 * CadFileWriter.FixTableStyles, writes the file and returns the path. AddLayer and
 * AddDashedLineType add entries to the document's tables and return them, and the builders then
 * assign those entries to entities. Text values and names come from StringTable. A text measurer
 * is used only by TextsDocument, to place its justified texts.
 */
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Header;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using CadConversion;
using Resources;
using JalteTia.Core.Text;
using CMColor = ACadSharp.Color;
using CMPoint2D = CSMath.XY;
using CMPoint3D = CSMath.XYZ;
using CMUnitsType = ACadSharp.Types.Units.UnitsType;
using CoreDimensionStyle = JalteTia.Core.Model.DimensionStyle;
using CoreHorizontalAlignment = JalteTia.Core.Entities.TextHorizontalAlignment;
using CoreTextStyle = JalteTia.Core.Model.TextStyle;
using CoreVerticalAlignment = JalteTia.Core.Entities.TextVerticalAlignment;
using Vector3d = JalteTia.Core.Geometry.Vector3d;

namespace JalteTia.IO.Samples;

/// <summary>
/// Generators for the sample drawings, written with ACadSharp.
/// </summary>
public static class SampleDrawings
{
    public const string Basic = "basico.dxf";
    public const string NestedBlocks = "blocos-aninhados.dxf";
    public const string Texts = "textos.dxf";
    public const string Dimensions = "cotas.dxf";
    public const string Utm = "levantamento-utm.dxf";
    public const string Example = "exemplo-umbrella.dxf";

    /// <summary>Writes the standard samples into <paramref name="directory"/> and returns their paths.</summary>
    public static IReadOnlyList<string> WriteAll(
        string directory, ITextMeasurer? textMeasurer = null)
    {
        // CreateDirectory creates any missing parent directories too, and does nothing when the
        // directory already exists.
        Directory.CreateDirectory(directory);
        // Files are written one after another in list order, and the returned list holds the paths
        // in that order. An exception from any write stops the ones after it. Only the dimensions
        // sample requests all header variables, because its builder copies dimension settings into
        // the header. A null measurer falls back to the shared approximate measurer.
        return
        [
            Write(Path.Combine(directory, StringTable.GetString566()), BasicDocument()),
            Write(Path.Combine(directory, StringTable.GetString567()), NestedBlocksDocument()),
            Write(Path.Combine(directory, StringTable.GetString568()), TextsDocument(textMeasurer ?? ApproximateTextMeasurer.Instance)),
            Write(Path.Combine(directory, StringTable.GetString569()), DimensionsDocument(), withHeader: true),
            Write(Path.Combine(directory, StringTable.GetString570()), UtmSurveyDocument()),
        ];
    }

    /// <summary>
    /// Writes a large drawing for performance tests: clusters of a line, a
    /// circle and a closed polyline spread over eight layers.
    /// Returns the written path.
    /// </summary>
    public static string WriteStress(string path, int approximateEntityCount)
    {
        var document = new CadDocument();
        // Adds eight layers. Each is named by a StringTable prefix followed by 1 to 8, and takes
        // color index 1 to 8 in turn.
        var layers = Enumerable.Range(1, 8)
            .Select(i => AddLayer(document, $"{StringTable.GetString791()}{i}", (short)i))
            .ToArray();

        // Each cluster holds three entities and the clusters form a square grid, so the grid side
        // is the ceiling of √(count/3). For 1000 requested entities: 1000/3 ≈ 333.3, √ ≈ 18.26,
        // rounded up to 19, which gives 361 clusters and 1083 entities. For positive counts the
        // total can overshoot the request but never undershoots it. A count of zero gives no
        // clusters and an empty drawing.
        int clusters = (int)Math.Ceiling(Math.Sqrt(approximateEntityCount / 3.0));
        for (int row = 0; row < clusters; row++)
        {
            for (int column = 0; column < clusters; column++)
            {
                // Rows step along X and columns along Y, 10 units apart. Each cluster stays within
                // an 8 by 9 extent from its origin, so neighbouring clusters keep a gap.
                double originX = 650_000 + (row * 10.0);
                double originY = 7_500_000 + (column * 10.0);
                // (row + column) % 8 cycles through the layers along each anti-diagonal. For
                // example, row 3, column 6 gives index 1, which is the second layer.
                Layer layer = layers[(row + column) % layers.Length];
                document.Entities.Add(new Line
                {
                    StartPoint = new CMPoint3D(originX, originY, 0),
                    EndPoint = new CMPoint3D(originX + 8, originY + 3, 0),
                    Layer = layer,
                });
                // The circle is centered 5 units right of and above the cluster origin with radius
                // 2, so it spans 3 to 7 on both axes.
                document.Entities.Add(new Circle
                {
                    Center = new CMPoint3D(originX + 5, originY + 5, 0),
                    Radius = 2,
                    Layer = layer,
                });
                // The first vertex's bulge of 0.4 turns the segment to the second vertex into an
                // arc, because bulge is the tangent of a quarter of the included angle. With a
                // positive bulge the arc runs counter-clockwise, dipping about 0.8 below y 6. The
                // closing segment back to the first vertex stays straight.
                var lw = new LwPolyline { IsClosed = true, Layer = layer };
                lw.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(originX, originY + 6)) { Bulge = 0.4 });
                lw.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(originX + 4, originY + 6)));
                lw.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(originX + 4, originY + 9)));
                document.Entities.Add(lw);
            }
        }

        return Write(path, document);
    }

    /// <summary>
    /// Writes three lines and two groups: one with a description holding the
    /// first two lines, one not selectable holding the third.
    /// </summary>
    public static string WriteGroups(string path)
    {
        ACadSharp.CadDocument document = new();
        // l1 and l2 share the endpoint (10,0) and form an L shape. l3 lies apart on the X axis
        // from 20 to 30.
        Line l1 = new()
        {
            StartPoint = new(0, 0, 0),
            EndPoint = new(10, 0, 0),
        };
        Line l2 = new()
        {
            StartPoint = new(10, 0, 0),
            EndPoint = new(10, 10, 0),
        };
        Line l3 = new()
        {
            StartPoint = new(20, 0, 0),
            EndPoint = new(30, 0, 0),
        };
        document.Entities.Add(l1);
        document.Entities.Add(l2);
        document.Entities.Add(l3);

        // The groups are created after the lines are in the document's entity collection, so each
        // group's members are entities of this document.
        ACadSharp.Objects.Group grp1 = document.Groups.CreateGroup(
            StringTable.GetString571(), [l1, l2]);
        grp1.Description = StringTable.GetString572();
        ACadSharp.Objects.Group grp2 = document.Groups.CreateGroup(
            StringTable.GetString573(), [l3]);
        // Only the second group is marked not selectable; the first keeps its default.
        grp2.Selectable = false;

        return Write(path, document);
    }

    /// <summary>
    /// Writes a raster image with its image definition and a clip boundary,
    /// plus one line.
    /// </summary>
    public static string WriteImage(
        string path, string imageFile, int pixelsX, int pixelsY)
    {
        ACadSharp.CadDocument document = new();
        // The definition is named after the image file without its extension and records the pixel
        // size. It is added to ImageDefinitions before the raster entity that refers to it is
        // created.
        ACadSharp.Objects.ImageDefinition imageDef = new()
        {
            Name = Path.GetFileNameWithoutExtension(imageFile),
            FileName = imageFile,
            Size = new(pixelsX, pixelsY),
        };
        document.ImageDefinitions.Add(imageDef);

        // UVector and VVector have length 0.5, so each pixel is 0.5 drawing units square. A 200 by
        // 100 pixel image therefore covers 100 by 50 units, starting at (10,20).
        RasterImage image = new(imageDef)
        {
            InsertPoint = new CMPoint3D(10, 20, 0),
            UVector = new CMPoint3D(0.5, 0, 0),
            VVector = new CMPoint3D(0, 0.5, 0),
            Size = new CMPoint2D(pixelsX, pixelsY),
            Flags = ImageDisplayFlags.ShowImage
                | ImageDisplayFlags.ShowNotAlignedImage
                | ImageDisplayFlags.UseClippingBoundary,
            ClippingState = true,
        };
        // The two clip vertices are opposite corners of a rectangle in pixel coordinates, where
        // -0.5 is the outer edge of the first pixel. With 200 by 100 pixels the corners are
        // (-0.5,-0.5) and (99.5,99.5), which keeps the left half of the image visible.
        image.ClipBoundaryVertices.Add(new CMPoint2D(-0.5, -0.5));
        image.ClipBoundaryVertices.Add(new CMPoint2D(pixelsX / 2.0 - 0.5, pixelsY - 0.5));
        document.Entities.Add(image);
        // A short line from the origin, ending at x 5, left of the image's insertion point at
        // (10,20).
        document.Entities.Add(new Line
        {
            StartPoint = new CMPoint3D(0, 0, 0),
            EndPoint = new CMPoint3D(5, 0, 0),
        });

        return Write(path, document);
    }

    /// <summary>
    /// Writes one MTEXT per case of rectangle width, attachment point,
    /// rotation, line spacing and text style, stacked downwards.
    /// </summary>
    public static string WriteMTexts(string path)
    {
        // The existing text style looked up by the StringTable key receives a font file. The same
        // lookup supplies the style for every case that has none of its own.
        ACadSharp.CadDocument document = new();
        ((Table<TextStyle>)document.TextStyles)[StringTable.GetString15()].Filename = StringTable.GetString444();
        // Both extra styles are added to the text-style table before any MTEXT refers to them.
        TextStyle CAlignTextStyle = new(StringTable.GetString574())
        {
            Filename = StringTable.GetString575(),
        };
        TextStyle CVAlignTextStyle = new(StringTable.GetString576())
        {
            Filename = StringTable.GetString577(),
        };
        ((Table<TextStyle>)document.TextStyles).Add(CAlignTextStyle);
        ((Table<TextStyle>)document.TextStyles).Add(CVAlignTextStyle);

        var ALayer = AddLayer(document, StringTable.GetString408(), (short)7);

        (string, double, AttachmentPointType, TextStyle?, double, double, LineSpacingStyleType)[] ACases =
        [
            (StringTable.GetString578(),
                0, AttachmentPointType.TopLeft, null, 0, 1.0,
                LineSpacingStyleType.AtLeast),
            (StringTable.GetString579(),
                40, AttachmentPointType.TopLeft, null, 0, 1.0,
                LineSpacingStyleType.AtLeast),
            (StringTable.GetString580(),
                0, AttachmentPointType.TopLeft, null, 0, 1.0,
                LineSpacingStyleType.AtLeast),
            (StringTable.GetString581(),
                0, AttachmentPointType.TopLeft, null, 0, 1.0,
                LineSpacingStyleType.AtLeast),
            (StringTable.GetString582(),
                0, AttachmentPointType.TopLeft, null, 0, 1.0,
                LineSpacingStyleType.AtLeast),
            (StringTable.GetString583(),
                30, AttachmentPointType.MiddleCenter, null, 0, 1.0,
                LineSpacingStyleType.AtLeast),
            (StringTable.GetString584(),
                0, AttachmentPointType.BottomRight, null, 0, 1.0,
                LineSpacingStyleType.AtLeast),
            (StringTable.GetString585(),
                50, AttachmentPointType.TopLeft, null, 0, 1.0,
                LineSpacingStyleType.AtLeast),
            (StringTable.GetString586(),
                40, AttachmentPointType.TopLeft, null, 0, 1.0,
                LineSpacingStyleType.AtLeast),
            (StringTable.GetString587(),
                0, AttachmentPointType.TopLeft, null, 0, 1.0,
                LineSpacingStyleType.AtLeast),
            (StringTable.GetString588(),
                0, AttachmentPointType.TopLeft, null, 0, 1.0,
                LineSpacingStyleType.AtLeast),
            (StringTable.GetString589(),
                0, AttachmentPointType.TopLeft, null, 0, 1.0,
                LineSpacingStyleType.AtLeast),
            (StringTable.GetString590(),
                0, AttachmentPointType.TopLeft, null, 0, 1.5,
                LineSpacingStyleType.AtLeast),
            (StringTable.GetString591(),
                0, AttachmentPointType.TopLeft, null, 0, 1.0,
                LineSpacingStyleType.Exact),
            (StringTable.GetString592(),
                0, AttachmentPointType.TopLeft, null, Math.PI / 6,
                1.0, LineSpacingStyleType.AtLeast),
            (StringTable.GetString593(),
                35, AttachmentPointType.TopCenter,
                CAlignTextStyle, 0, 1.0,
                LineSpacingStyleType.AtLeast),
            (StringTable.GetString594(),
                35, AttachmentPointType.TopLeft,
                CVAlignTextStyle, 0, 1.0,
                LineSpacingStyleType.AtLeast),
            (StringTable.GetString595(),
                0, AttachmentPointType.TopLeft, null, 0, 1.0,
                LineSpacingStyleType.AtLeast),
        ];
        // The tuple items are: 1 the text, 2 the rectangle width, 3 the attachment point, 4 a
        // style, or null for the lookup-key style, 5 a rotation in radians, 6 a line spacing
        // factor and 7 a spacing style. Each case is placed 25 units below the previous one, so
        // the 18 cases run from y 0 down to y -425.
        double ALayoutY = 0;
        foreach (
            var Acase in ACases)
        {
            CadObjectCollection<Entity> entities =
                document.Entities;
            ACadSharp.Entities.MText
                text = new()
                {
                    Value = Acase.Item1,
                };
            // Center-anchored cases move to x 30 and the bottom-right case to x 60, because those
            // attachments put text to the left of the insertion point. All other cases stay at x
            // 0.
            double x = Acase.Item3
                switch
            {
                AttachmentPointType.TopCenter or
                AttachmentPointType.MiddleCenter => 30,
                AttachmentPointType.BottomRight => 60,
                _ => 0,
            };
            text.InsertPoint = new CMPoint3D(x, ALayoutY, 0);
            text.Height = 2.5;
            text.RectangleWidth = Acase.Item2;
            text.AttachmentPoint = Acase.Item3;
            // The rotation is stored as the text's X-axis direction (cos θ, sin θ, 0), not as an
            // angle. For the π/6 case that is about (0.866, 0.5, 0); an angle of 0 gives (1, 0,
            // 0).
            text.AlignmentPoint = new(Math.Cos(Acase.Item5), Math.Sin(Acase.Item5), 0);
            // The spacing factor is 1.5 in one case and 1.0 in all others. The AtLeast and Exact
            // styles differ in whether taller characters may widen a line.
            text.LineSpacing = Acase.Item6;
            text.LineSpacingStyle = Acase.Item7;
            // A null style in the case falls back to the lookup-key style whose font file was set
            // at the top.
            text.Style = Acase.Item4 ?? ((Table<TextStyle>)document.TextStyles)[StringTable.GetString15()];
            text.Layer = ALayer;
            entities.Add(text);
            ALayoutY -= 25;
        }

        return Write(path, document);
    }

    /// <summary>
    /// Writes the site-plan example: a boundary with vertex labels, contour
    /// lines, offsets, a filled area, elevation lines, a north marker and a
    /// coordinate table with a title frame.
    /// </summary>
    public static string WriteExample(string path)
    {
        // The document is built separately, then written with all header variables so the units
        // and precision set on the header go out with the file.
        CadDocument document = BuildExampleDocument();
        return Write(path, document, withHeader: true);
    }

    private static CadDocument BuildExampleDocument()
    {
        CadDocument document = new();

        // Sets metric measurement, meters as insertion units and three decimals for linear
        // display. The line-type scale of 1 keeps the dashed pattern at its defined 0.5 and 0.25
        // lengths.
        document.Header.MeasurementUnits = MeasurementUnits.Metric;
        document.Header.InsUnits = CMUnitsType.Meters;
        document.Header.LinearUnitPrecision = 3;
        document.Header.LineTypeScale = 1.0;
        ((Table<TextStyle>)document.TextStyles)[StringTable.GetString15()].Filename = StringTable.GetString444();
        // The dashed line type is created first because two of the layers below take it as their
        // line type.
        LineType dashed = AddDashedLineType(document);

        // Adds nine layers. The offset layer and the dashed contour layer use the dashed type; the
        // rest keep the default line type. The short values are color indices.
        Layer boundaryLayer = AddLayer(document,
            StringTable.GetString596(), (short)1);
        Layer verticesLayer = AddLayer(document, StringTable.GetString597(), (short)2);
        Layer offsetLayer = AddLayer(document,
            StringTable.GetString598(), (short)4, dashed);
        Layer contourLayer = AddLayer(document,
            StringTable.GetString599(), (short)8);
        Layer contourDashedLayer = AddLayer(document,
            StringTable.GetString600(), (short)2, dashed);
        Layer fillLayer = AddLayer(document,
            StringTable.GetString601(), (short)30);
        Layer elevationLayer = AddLayer(document,
            StringTable.GetString602(), (short)3);
        Layer annotLayer = AddLayer(document,
            StringTable.GetString603(), (short)7);
        Layer frameLayer = AddLayer(document,
            StringTable.GetString604(), (short)7);

        // Six boundary vertices, listed counter-clockwise. They feed the outline, the vertex
        // markers, the area and perimeter sums and the coordinate table.
        CMPoint2D[] boundary =
        [
            new(333_410, 7_395_212),
            new(333_472.45, 7_395_209.38),
            new(333_496.12, 7_395_241.77),
            new(333_488.3, 7_395_283.05),
            new(333_441.87, 7_395_291.64),
            new(333_406.54, 7_395_260.21),
        ];
        // The polyline is closed with a constant width of 0.3, so it draws as a thick outline,
        // including the closing edge from the sixth vertex back to the first.
        ACadSharp.Entities.LwPolyline
            squarePolyline = new()
            {
                Layer = boundaryLayer,
                IsClosed = true,
                ConstantWidth = 0.3,
            };
        foreach (CMPoint2D vertex in boundary)
        {
            squarePolyline.Vertices.Add(new LwPolyline.Vertex(vertex));
        }
        document.Entities.Add(squarePolyline);

        double hatchArea = 0;
        double hatchPerimeter = 0;
        for (var i = 0; i < boundary.Length; i++)
        {
            CMPoint2D vertex = boundary[i];
            CMPoint2D next = boundary[(i + 1) % boundary.Length];
            // These are shoelace terms for each edge, with the coordinates first shifted by
            // (333400, 7395200). The shift leaves the area unchanged but keeps the products near
            // 10^4 instead of 10^12, so less precision is lost. The modulo closes the ring by
            // pairing the last vertex with the first.
            hatchArea += (vertex.X - 333_400) * (next.Y - 7_395_200)
                - (next.X - 333_400) * (vertex.Y - 7_395_200);
            // The perimeter adds each edge's Euclidean length, including the closing edge, through
            // the same modulo.
            hatchPerimeter += Math.Sqrt((next.X - vertex.X) * (next.X - vertex.X)
                + (next.Y - vertex.Y) * (next.Y - vertex.Y));
        }
        // Halving the absolute sum gives the area for either vertex order; this counter-clockwise
        // list already yields a positive sum.
        hatchArea = Math.Abs(hatchArea) / 2;
        for (var i = 0; i < boundary.Length; i++)
        {
            CMPoint2D vertex = boundary[i];
            // Each vertex gets a marker circle of radius 0.8 and a label 1.2 units up and right.
            // Labels are numbered from 1, so index 0 carries the suffix 1.
            document.Entities.Add(new Circle
            {
                Center = new(vertex.X, vertex.Y, 0),
                Radius = 0.8,
                Layer = verticesLayer,
            });
            document.Entities.Add(new TextEntity
            {
                Value = $"{StringTable.GetString605()}{i + 1}",
                InsertPoint = new(
                    vertex.X + 1.2, vertex.Y + 1.2, 0),
                Height = 1.8,
                Layer = verticesLayer,
            });
        }
        // The three contours are shifted copies of one three-point curve: offset 4 places its
        // first vertex at y 7395204, and -2 and -8 place it lower. Only the middle contour uses
        // the dashed layer.
        AddContour(4, contourLayer);
        AddContour(-2, contourDashedLayer);
        AddContour(-8, contourLayer);

        document.Entities.Add(new TextEntity
        {
            Value = StringTable.GetString606(),
            InsertPoint = new(333_405, 7_395_194.8, 0),
            Height = 2.2,
            Layer = annotLayer,
        });

        // Straight lines run from the third, fourth and sixth boundary vertices out to fixed
        // points outside the boundary, on the dashed offset layer.
        document.Entities.Add(new ACadSharp.Entities.Line
        {
            StartPoint = new(boundary[2].X, boundary[2].Y, 0),
            EndPoint = new(333_530, 7_395_246, 0),
            Layer = offsetLayer,
        });
        document.Entities.Add(new ACadSharp.Entities.Line
        {
            StartPoint = new(boundary[3].X, boundary[3].Y, 0),
            EndPoint = new(333_512, 7_395_304, 0),
            Layer = offsetLayer,
        });
        document.Entities.Add(new ACadSharp.Entities.Line
        {
            StartPoint = new(boundary[5].X, boundary[5].Y, 0),
            EndPoint = new(333_378, 7_395_266, 0),
            Layer = offsetLayer,
        });
        // 81 degrees are converted to radians, since text rotation is stored in radians.
        document.Entities.Add(new TextEntity
        {
            Value = StringTable.GetString607(),
            InsertPoint = new(333_498, 7_395_262, 0),
            Height = 1.8,
            Rotation = 81 * Math.PI / 180,
            Layer = annotLayer,
        });
        document.Entities.Add(new TextEntity
        {
            Value = StringTable.GetString608(),
            InsertPoint = new(333_440, 7_395_295, 0),
            Height = 1.8,
            Layer = annotLayer,
        });
        document.Entities.Add(new TextEntity
        {
            Value = StringTable.GetString609(),
            InsertPoint = new(333_382, 7_395_272, 0),
            Height = 1.8,
            Layer = annotLayer,
        });

        // A 20 by 14 rectangle is drawn twice: once as a closed outline and once as the boundary
        // of a solid hatch.
        CMPoint3D[] closedPoints =
        [
            new(333_438, 7_395_230, 0),
            new(333_458, 7_395_230, 0),
            new(333_458, 7_395_244, 0),
            new(333_438, 7_395_244, 0),
        ];
        var fillSquare = new LwPolyline
        {
            Layer = fillLayer,
            IsClosed = true,
        };
        foreach (var point in closedPoints)
        {
            fillSquare.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(point.X, point.Y)));
        }
        document.Entities.Add(fillSquare);
        // The hatch sets color 31 itself, which overrides the layer's color 30 for the fill only.
        // The outline polyline keeps the layer's color.
        var fillHatch = new ACadSharp.Entities.Hatch
        {
            Layer = fillLayer,
            IsSolid = true,
            Pattern = HatchPattern.Solid,
            Color = new CMColor(31),
        };
        // One boundary path holds one closed polyline edge. The edge takes the 3D points directly,
        // while the outline above needed 2D vertices built from them.
        var fillBoundary = new ACadSharp.Entities.Hatch.BoundaryPath();
        var fillEdge = new ACadSharp.Entities.Hatch.BoundaryPath.Polyline
        {
            IsClosed = true,
        };
        fillEdge.Vertices.AddRange(closedPoints);
        fillBoundary.Edges.Add(fillEdge);
        fillHatch.Paths.Add(fillBoundary);
        document.Entities.Add(fillHatch);
        // The label sits at y 7395246, 2 units above the rectangle's top edge at 7395244.
        document.Entities.Add(new TextEntity
        {
            Value = StringTable.GetString610(),
            InsertPoint = new(333_439, 7_395_246, 0),
            Height = 1.8,
            Layer = annotLayer,
        });

        // Five open elevation lines, 16 units apart, starting at y 7395220. Each is labelled with
        // an elevation starting at 752 and rising by 2: index 0 gives 752 and index 4 gives 760.
        // The invariant culture keeps the label independent of the machine's culture.
        for (var index = 0; index < 5; index++)
        {
            var polyline = new LwPolyline
            {
                Layer = elevationLayer,
            };
            double yBase = 7_395_220 + index * 16;
            // Opposite-signed bulges bend the first and second segments to different sides, which
            // gives an S-like curve. The third vertex ends the open line with a straight segment
            // into it.
            polyline.Vertices.Add(
                new LwPolyline.Vertex(new CMPoint2D(333_385, yBase)) { Bulge = 0.12 });
            polyline.Vertices.Add(
                new LwPolyline.Vertex(new CMPoint2D(333_440, yBase + 6)) { Bulge = -0.15 });
            polyline.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(333_515, yBase + 2)));
            document.Entities.Add(polyline);
            // The label is placed 0.6 above the line's end height and 7 units left of its end
            // point.
            document.Entities.Add(new TextEntity
            {
                Value = (752 + 2 * index).ToString(CultureInfo.InvariantCulture),
                InsertPoint = new(333_508, yBase + 2.6, 0),
                Height = 1.5,
                Layer = elevationLayer,
            });
        }
        // Four points close into an arrowhead. Its tip at (333540, 7395292) points along +Y, and
        // the notch vertex at 7395283 sits between the two base corners. The label is placed just
        // above the tip.
        var closedLwPolyline = new LwPolyline
        {
            Layer = annotLayer,
            IsClosed = true,
        };
        closedLwPolyline.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(333_540, 7_395_292)));
        closedLwPolyline.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(333_536, 7_395_280)));
        closedLwPolyline.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(333_540, 7_395_283)));
        closedLwPolyline.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(333_544, 7_395_280)));
        document.Entities.Add(closedLwPolyline);
        document.Entities.Add(new TextEntity
        {
            Value = StringTable.GetString102(),
            InsertPoint = new(333_538.6, 7_395_294, 0),
            Height = 3,
            Layer = annotLayer,
        });

        // The coordinate table has a header row, then one row per boundary vertex, each 3 units
        // lower than the last, with columns at offsets 0, 16 and 36. Row 1 lands at y 7395267 and
        // row 6 at y 7395252.
        CultureInfo culture = CultureInfo.InvariantCulture;
        double tableX = 333_530;
        double tableY = 7_395_270;
        AddCell(StringTable.GetString611(), tableX, tableY);
        AddCell(StringTable.GetString612(), tableX + 16, tableY);
        AddCell(StringTable.GetString613(), tableX + 36, tableY);
        for (var rowIndex = 0; rowIndex < boundary.Length; rowIndex++)
        {
            double rowY = tableY - 3 * (rowIndex + 1);
            AddCell($"{StringTable.GetString605()}{rowIndex + 1}", tableX, rowY);
            // Coordinates use the StringTable format string with the invariant culture, so the
            // decimal separator does not depend on the machine.
            AddCell(boundary[rowIndex].X.ToString(StringTable.GetString614(), culture),
                tableX + 16, rowY);
            AddCell(boundary[rowIndex].Y.ToString(StringTable.GetString614(), culture),
                tableX + 36, rowY);
        }

        // The title frame is 74 by 40, with its lower-left corner at (333528, 7395200). The lines
        // at +10 and +30 split it into bands 10, 20 and 10 units tall.
        double frameX = 333_528;
        double frameY = 7_395_200;
        var frame = new LwPolyline
        {
            Layer = frameLayer,
            IsClosed = true,
        };
        foreach (var (cornerX, cornerY) in new[]
        {
            (frameX, frameY),
            (frameX + 74, frameY),
            (frameX + 74, frameY + 40),
            (frameX, frameY + 40),
        })
        {
            frame.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(cornerX, cornerY)));
        }
        document.Entities.Add(frame);
        document.Entities.Add(new ACadSharp.Entities.Line
        {
            StartPoint = new(frameX, frameY + 30, 0),
            EndPoint = new(frameX + 74, frameY + 30, 0),
            Layer = frameLayer,
        });
        document.Entities.Add(new ACadSharp.Entities.Line
        {
            StartPoint = new(frameX, frameY + 10, 0),
            EndPoint = new(frameX + 74, frameY + 10, 0),
            Layer = frameLayer,
        });
        // The title text goes in the top band. The smaller texts below fill the middle band from
        // +25 down to +11.5, and the last text sits in the bottom band at +5.
        document.Entities.Add(new TextEntity
        {
            Value = StringTable.GetString615(),
            InsertPoint = new(frameX + 3, frameY + 34, 0),
            Height = 3,
            Layer = frameLayer,
        });
        document.Entities.Add(new TextEntity
        {
            Value = StringTable.GetString616(),
            InsertPoint = new(frameX + 3, frameY + 25, 0),
            Height = 1.8,
            Layer = frameLayer,
        });
        document.Entities.Add(new TextEntity
        {
            Value = StringTable.GetString617(),
            InsertPoint = new(frameX + 3, frameY + 21.5, 0),
            Height = 1.8,
            Layer = frameLayer,
        });
        document.Entities.Add(new TextEntity
        {
            Value = StringTable.GetString618(),
            InsertPoint = new(frameX + 3, frameY + 18, 0),
            Height = 1.8,
            Layer = frameLayer,
        });
        // Area and perimeter come from the loops above, formatted with the same StringTable format
        // string and the invariant culture.
        document.Entities.Add(new TextEntity
        {
            Value = $"{StringTable.GetString619()}{hatchArea.ToString(StringTable.GetString620(), culture)}{StringTable.GetString621()}{hatchPerimeter.ToString(StringTable.GetString620(), culture)}{StringTable.GetString622()}",
            InsertPoint = new(frameX + 3, frameY + 14.5, 0),
            Height = 1.8,
            Layer = frameLayer,
        });
        document.Entities.Add(new TextEntity
        {
            Value = StringTable.GetString623(),
            InsertPoint = new(frameX + 3, frameY + 11, 0),
            Height = 1.5,
            Layer = frameLayer,
        });
        document.Entities.Add(new TextEntity
        {
            Value = StringTable.GetString624(),
            InsertPoint = new(frameX + 3, frameY + 5, 0),
            Height = 1.5,
            Layer = frameLayer,
        });

        // The local functions below capture variables from this method: AddContour uses document,
        // and AddCell uses both document and frameLayer. All the calls above run after those
        // variables are assigned.
        return document;

        // Builds an open curve of three vertices. The second vertex's 0.18 bulge arcs the segment
        // to the third vertex, while the first segment stays straight. For offset -2 the vertices
        // sit at y 7395198, 7395195 and 7395220.
        void AddContour(double offset, Layer layer)
        {
            var contour = new LwPolyline
            {
                Layer = layer,
            };
            contour.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(333_380, 7_395_200 + offset)));
            contour.Vertices.Add(
                new LwPolyline.Vertex(new CMPoint2D(333_470, 7_395_200 + offset - 3)) { Bulge = 0.18 });
            contour.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(333_525, 7_395_200 + offset + 22)));
            document.Entities.Add(contour);
        }

        // Each table cell is a text of height 1.6 on the frame layer, placed at the given
        // insertion point.
        void AddCell(string value, double x, double y)
        {
            document.Entities.Add(new TextEntity
            {
                Value = value,
                InsertPoint = new(x, y, 0),
                Height = 1.6,
                Layer = frameLayer,
            });
        }
    }

    private static string Write(string path, CadDocument document, bool withHeader = false)
    {
        // Every document goes through this call just before it is written, whichever method built
        // it.
        CadFileWriter.FixTableStyles(document);
        // A null configuration keeps the writer's defaults. withHeader requests all header
        // variables, and the dimension and example builders, which set header values, pass it.
        DxfWriterConfiguration? configuration = withHeader
            ? new DxfWriterConfiguration { WriteAllHeaderVariables = true }
            : null;
        // The false argument selects ASCII DXF rather than binary; the final null passes no
        // notification handler.
        DxfWriter.Write(path, document, false, configuration, null);
        // Returning the path lets each public writer return this call's result directly.
        return path;
    }

    private static Layer AddLayer(
        CadDocument document, string name, short color, LineType? lineType = null)
    {
        // The color is a color index. Without a line type, the layer keeps whatever line type the
        // Layer constructor gives it. The layer is added to the document's layer table and
        // returned so callers can assign it to entities.
        Layer layer = new(name)
        {
            Color = new CMColor(color),
        };
        if (lineType is not null)
        {
            layer.LineType = lineType;
        }
        ((Table<Layer>)document.Layers).Add(layer);
        return layer;
    }

    private static LineType AddDashedLineType(CadDocument document)
    {
        var type = new LineType(StringTable.GetString625())
        {
            Description = StringTable.GetString626(),
        };
        // A positive length is a dash and a negative length is a gap: 0.5 drawn, then 0.25 blank.
        // This 0.75 pattern repeats along the line and is multiplied by the line-type scales.
        type.AddSegment(new LineType.Segment { Length = 0.5 });
        type.AddSegment(new LineType.Segment { Length = -0.25 });
        ((Table<LineType>)document.LineTypes).Add(type);
        return type;
    }

    private static CadDocument BasicDocument()
    {
        CadDocument document = new();
        LineType dashed = AddDashedLineType(document);

        Layer layer1 = AddLayer(document,
            StringTable.GetString627(), (short)1);
        Layer layer3 = AddLayer(document,
            StringTable.GetString628(), (short)3);
        Layer layer2 = AddLayer(document,
            StringTable.GetString629(), (short)2, dashed);
        Layer drawingLayerNormal = AddLayer(document,
            StringTable.GetString603(), (short)7);
        Layer layerStyled = AddLayer(document,
            StringTable.GetString630(), (short)8);
        Layer layerInvisible = AddLayer(document,
            StringTable.GetString631(), (short)5);
        // One layer is switched off and another is frozen. Each later receives one entity: a line
        // on the off layer and a circle on the frozen one.
        layerInvisible.IsOn = false;
        Layer layerFrozen = AddLayer(document,
            StringTable.GetString632(), (short)6);
        layerFrozen.Flags |= LayerFlags.Frozen;

        // lines
        document.Entities.Add(new ACadSharp.Entities.Line
        {
            StartPoint = new(0, 0, 0),
            EndPoint = new(100, 0, 0),
            Layer = layer1,
        });
        // The explicit color 4 overrides layer1's color 1 for this line only.
        document.Entities.Add(new ACadSharp.Entities.Line
        {
            StartPoint = new(100, 0, 0),
            EndPoint = new(100, 60, 0),
            Layer = layer1,
            Color = new CMColor(4),
        });
        // Two lines on the dashed layer cross the drawing at y 30 and x 50. The second one has an
        // entity line-type scale of 4, which stretches the pattern to dashes of 2 and gaps of 1.
        document.Entities.Add(new ACadSharp.Entities.Line
        {
            StartPoint = new(-10, 30, 0),
            EndPoint = new(110, 30, 0),
            Layer = layer2,
        });
        document.Entities.Add(new ACadSharp.Entities.Line
        {
            StartPoint = new(50, -10, 0),
            EndPoint = new(50, 70, 0),
            Layer = layer2,
            LineTypeScale = 4,
        });

        // The closed polyline runs (10,10) → (40,10) → (40,25) → (10,25) and back. Each vertex's
        // bulge shapes the segment that leaves it. Bulge 1.0 makes the right edge a half circle (a
        // 45° quarter angle gives 180°). -(√2-1) = -tan(22.5°) makes the closing left edge a
        // clockwise 90° arc. The other two edges stay straight.
        ACadSharp.Entities.LwPolyline
            lwPolyline = new()
            {
                Layer = layer1,
                IsClosed = true,
            };
        lwPolyline.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(10, 10)));
        lwPolyline.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(40, 10)) { Bulge = 1.0 });
        lwPolyline.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(40, 25)));
        lwPolyline.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(10, 25))
        {
            Bulge = -(Math.Sqrt(2) - 1),
        });
        document.Entities.Add(lwPolyline);

        // An open polyline with constant width 1 and its own color 30, so its two segments draw as
        // thick strokes.
        ACadSharp.Entities.LwPolyline
            wPoly = new()
            {
                Layer = layer1,
                ConstantWidth = 1.0,
                Color = new CMColor(30),
            };
        wPoly.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(60, 5)));
        wPoly.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(90, 5)));
        wPoly.Vertices.Add(new LwPolyline.Vertex(new CMPoint2D(90, 20)));
        document.Entities.Add(wPoly);

        // The circle, arc, ellipse and spline all sit on layer3, above the outline polyline.
        document.Entities.Add(new ACadSharp.Entities.Circle
        {
            Center = new(75, 45, 0),
            Radius = 10,
            Layer = layer3,
        });
        // The arc runs from 0 to 3π/4 radians, that is from 0° to 135° counter-clockwise.
        document.Entities.Add(new ACadSharp.Entities.Arc
        {
            Center = new(25, 45, 0),
            Radius = 12,
            StartAngle = 0,
            EndAngle = 3 * Math.PI / 4,
            Layer = layer3,
        });
        // MajorAxisEndPoint is relative to the center: (20,5) gives a major radius of √425 ≈
        // 20.62, tilted about 14°. The ratio 0.4 makes the minor radius about 8.25. Parameters
        // from 0 to 2π close the ellipse.
        document.Entities.Add(new ACadSharp.Entities.Ellipse
        {
            Center = new(50, 80, 0),
            MajorAxisEndPoint = new(20, 5, 0),
            RadiusRatio = 0.4,
            StartParameter = 0,
            EndParameter = 2 * Math.PI,
            Layer = layer3,
        });
        // A cubic spline with five control points and nine knots, which is the count degree 3
        // needs (5 + 3 + 1). The fourfold 0 and 1 clamp it to its end control points, and the
        // single interior knot 0.5 splits it into two spans.
        var spline = new ACadSharp.Entities.Spline
        {
            Degree = 3,
            Layer = layer3,
        };
        spline.ControlPoints.AddRange(
        [
            new(0, 100, 0), new(20, 120, 0), new(40, 90, 0),
            new(60, 120, 0), new(80, 100, 0),
        ]);
        spline.Knots.AddRange(
            [0, 0, 0, 0, 0.5, 1, 1, 1, 1]);
        document.Entities.Add(spline);

        // points
        document.Entities.Add(new ACadSharp.Entities.Point
        {
            Location = new(5, 55, 0),
            Layer = layer1,
        });
        document.Entities.Add(new ACadSharp.Entities.Point
        {
            Location = new(95, 55, 0),
            Layer = layer1,
        });

        // A single-line text of height 5 below the geometry, and an MTEXT to its right, both on
        // the normal drawing layer.
        document.Entities.Add(new TextEntity
        {
            Value = StringTable.GetString633(),
            InsertPoint = new(0, -20, 0),
            Height = 5,
            Layer = drawingLayerNormal,
        });
        document.Entities.Add(new MText
        {
            Value = StringTable.GetString634(),
            InsertPoint = new(60, -12, 0),
            Height = 2.5,
            Layer = drawingLayerNormal,
        });

        // fill
        var hatch = new ACadSharp.Entities.Hatch
        {
            Layer = layerStyled,
            IsSolid = true,
            Pattern = HatchPattern.Solid,
        };
        // A solid fill covering 110 to 130 on X and 0 to 20 on Y, on the styled layer. Unlike the
        // fill in the example drawing, it has no separate outline polyline.
        var boundaryPath = new ACadSharp.Entities.Hatch.BoundaryPath();
        var edge = new ACadSharp.Entities.Hatch.BoundaryPath.Polyline { IsClosed = true };
        edge.Vertices.AddRange([
            new(110, 0, 0), new(130, 0, 0), new(130, 20, 0), new(110, 20, 0),
        ]);
        boundaryPath.Edges.Add(edge);
        hatch.Paths.Add(boundaryPath);
        document.Entities.Add(hatch);

        document.Entities.Add(new ACadSharp.Entities.Line
        {
            StartPoint = new(0, 70, 0),
            EndPoint = new(30, 70, 0),
            Layer = layerInvisible,
        });

        document.Entities.Add(new ACadSharp.Entities.Circle
        {
            Center = new(200, 200, 0),
            Radius = 5,
            Layer = layerFrozen,
        });
        // With normal (0,0,-1), the center is given in the circle's object coordinate system.
        // Under the DXF arbitrary-axis rule that system's X axis points along world -X, so the
        // center (-20,10) lands at world (20,10).
        document.Entities.Add(new ACadSharp.Entities.Circle
        {
            Center = new(-20, 10, 0),
            Radius = 4,
            Normal = new(0, 0, -1), // reversed extrusion axis
            Layer = layer3,
        });

        return document;
    }

    private static CadDocument DimensionsDocument()
    {
        CadDocument document = new();
        ((Table<TextStyle>)document.TextStyles)[StringTable.GetString15()].Filename = StringTable.GetString444();
        document.Header.MeasurementUnits = MeasurementUnits.Metric;

        // A new style named by StringTable is added to the table, then filled from the core Iso25
        // model. The existing style under the lookup key is then filled from a default core model.
        // Both bridge calls also receive the document.
        DimensionStyle dimensionStyle = new(StringTable.GetString635());
        ((Table<DimensionStyle>)document.DimensionStyles).Add(dimensionStyle);
        DimensionStyleBridge.CopyModelToStyle(
            CoreDimensionStyle.Iso25(StringTable.GetString635()), dimensionStyle, document);
        DimensionStyleBridge.CopyModelToStyle(
            new CoreDimensionStyle(StringTable.GetString15()),
            ((Table<DimensionStyle>)document.DimensionStyles)[StringTable.GetString15()],
            document);
        // The new style becomes current by name. The same Iso25 settings are also copied into the
        // header, so the header's dimension variables match the style.
        document.Header.CurrentDimensionStyleName = dimensionStyle.Name;
        DimensionStyleBridge.CopyModelToHeader(
            CoreDimensionStyle.Iso25(StringTable.GetString635()), document.Header, document);

        Layer boundaryLayer = AddLayer(document,
            StringTable.GetString627(), (short)7);
        AddLayer(document,
            StringTable.GetString636(), (short)3);
        CMPoint3D[] square =
        [
            new(0, 0, 0),
            new(100, 0, 0),
            new(100, 50, 0),
            new(0, 50, 0),
        ];
        // Four lines join the corners in turn. (index + 1) % 4 makes the fourth line run from
        // (0,50) back to (0,0), which closes the 100 by 50 rectangle.
        for (var index = 0; index < 4; index++)
        {
            document.Entities.Add(new ACadSharp.Entities.Line
            {
                StartPoint = square[index],
                EndPoint = square[(index + 1) % 4],
                Layer = boundaryLayer,
            });
        }
        document.Entities.Add(new ACadSharp.Entities.Circle
        {
            Center = new(150, 25, 0),
            Radius = 15,
            Layer = boundaryLayer,
        });
        // The arc runs from 0 to 2π/3 radians, that is from 0° to 120°.
        document.Entities.Add(new ACadSharp.Entities.Arc
        {
            Center = new(220, 25, 0),
            Radius = 20,
            StartAngle = 0,
            EndAngle = 2 * Math.PI / 3,
            Layer = boundaryLayer,
        });
        // Two lines leave (0,100): one along X to (50,100) and one at 45° to (30,130), forming a
        // 45° angle between them.
        document.Entities.Add(new ACadSharp.Entities.Line
        {
            StartPoint = new(0, 100, 0),
            EndPoint = new(50, 100, 0),
            Layer = boundaryLayer,
        });
        document.Entities.Add(new ACadSharp.Entities.Line
        {
            StartPoint = new(0, 100, 0),
            EndPoint = new(30, 130, 0),
            Layer = boundaryLayer,
        });
        return document;
    }

    private static CadDocument UtmSurveyDocument()
    {
        CadDocument document = new();
        ((Table<TextStyle>)document.TextStyles)[StringTable.GetString15()].Filename = StringTable.GetString444();

        Layer layer1 = AddLayer(document,
            StringTable.GetString637(), (short)1);
        // The dashed line type is created inline, so it exists only because this layer needs it.
        Layer layer2 = AddLayer(document,
            StringTable.GetString638(), (short)4, AddDashedLineType(document));
        Layer labels = AddLayer(document,
            StringTable.GetString639(), (short)2);
        Layer textLayer = AddLayer(document,
            StringTable.GetString640(), (short)7);

        // Four vertices whose coordinates carry three decimals on values near 500000 and 9000000.
        CMPoint2D[] square =
        [
            new(500012.345, 9000008.765),
            new(500087.012, 9000010.004),
            new(500092.501, 9000061.237),
            new(500015.006, 9000058.999),
        ];
        var boundaryPolyline = new ACadSharp.Entities.LwPolyline
        {
            Layer = layer1,
            IsClosed = true,
        };
        // Each vertex is appended to the boundary and marked with a circle of radius 0.5 plus a
        // cross whose arms are only 0.002 long. The boundary polyline is added after the loop, so
        // it follows all the markers in the entity collection.
        foreach (var point in square)
        {
            boundaryPolyline.Vertices.Add(new LwPolyline.Vertex(point));
            ACadSharp.Entities.Circle circle = new()
            {
                Center = new(
                    point.X, point.Y, 0),
                Radius = 0.5,
                Layer = labels,
            };
            document.Entities.Add(circle);
            document.Entities.Add(new ACadSharp.Entities.Line
            {
                StartPoint = new(point.X - 0.001, point.Y, 0),
                EndPoint = new(point.X + 0.001, point.Y, 0),
                Layer = labels,
            });
            document.Entities.Add(new ACadSharp.Entities.Line
            {
                StartPoint = new(point.X, point.Y - 0.001, 0),
                EndPoint = new(point.X, point.Y + 0.001, 0),
                Layer = labels,
            });
        }
        document.Entities.Add(boundaryPolyline);
        // These two lines start at the second and third vertex values, written out again, and run
        // further along X on the dashed layer.
        document.Entities.Add(new ACadSharp.Entities.Line
        {
            StartPoint = new(500087.012, 9000010.004, 0),
            EndPoint = new(500120, 9000012, 0),
            Layer = layer2,
        });
        document.Entities.Add(new ACadSharp.Entities.Line
        {
            StartPoint = new(500092.501, 9000061.237, 0),
            EndPoint = new(500125, 9000064, 0),
            Layer = layer2,
        });
        // A half circle of radius 8 from 0 to π, centered inside the boundary near the title text.
        document.Entities.Add(new ACadSharp.Entities.Arc
        {
            Center = new(500050, 9000035, 0),
            Radius = 8,
            StartAngle = 0,
            EndAngle = Math.PI,
            Layer = layer1,
        });
        document.Entities.Add(new TextEntity
        {
            Value = StringTable.GetString641(),
            InsertPoint = new(500040, 9000030, 0),
            Height = 3,
            Layer = textLayer,
        });
        document.Entities.Add(new TextEntity
        {
            Value = StringTable.GetString642(),
            InsertPoint = new(500013, 9000005, 0),
            Height = 1.5,
            Layer = textLayer,
        });
        return document;
    }

    private static CadDocument NestedBlocksDocument()
    {
        CadDocument document =
            new();
        Layer entityLayer = AddLayer(
            document, StringTable.GetString643(), (short)4);
        Layer lineLayer = AddLayer(
            document, StringTable.GetString644(),
            (short)1);

        // The inner block holds three entities. A line colored ByBlock takes the color of
        // whichever insert places it. A second line sits on its own layer. A unit circle keeps
        // default properties.
        var CLineBlock =
            new BlockRecord(StringTable.GetString645());
        CLineBlock.Entities.Add(
            new ACadSharp.Entities.Line
            {
                StartPoint = new(
                    0, 0, 0),
                EndPoint = new(10, 0, 0),
                Color =
                    CMColor.ByBlock,
            });
        CLineBlock.Entities.Add(
            new ACadSharp.Entities.Line
            {
                StartPoint = new(10, 0, 0),
                EndPoint = new(7, 2, 0),
                Layer = lineLayer,
            });
        CLineBlock.Entities.Add(
            new ACadSharp.Entities.Circle
            {
                Center = new(0, 0, 0),
                Radius = 1,
            });
        ((Table<BlockRecord>)document.BlockRecords).Add(CLineBlock);

        // The outer block's base point (5,0,0) is the block point that lands on each insert's
        // insertion point. Its contents therefore shift by -5 in X before each insert's scale and
        // rotation apply.
        var CArchway = new BlockRecord(StringTable.GetString646())
        {
            BlockEntity = { BasePoint = new(5,
                0, 0) },
        };
        // Two inserts of the inner block nest it one level deep. One is plain, at the origin. The
        // other is at (0,10), mirrored by XScale -1, rotated 30° and colored 2, so its ByBlock
        // line draws in color 2.
        CArchway.Entities.Add(
            new ACadSharp.Entities.Insert(CLineBlock)
            {
                InsertPoint = new(0, 0, 0),
            });
        CArchway.Entities.Add(
            new ACadSharp.Entities.Insert(CLineBlock)
            {
                InsertPoint = new(0, 10, 0),
                XScale = -1,
                Rotation = Math.PI / 6,
                Color = new CMColor(2),
            });
        ((Table<BlockRecord>)
            document.BlockRecords).Add(CArchway);

        // The outer block is inserted unchanged at the origin, which shows the base-point shift on
        // its own.
        document.Entities.Add(new ACadSharp.Entities.Insert(CArchway)
        {
            InsertPoint = new(0, 0, 0),
            Layer = entityLayer,
        });
        // The second outer insert sits at (50,0) with X doubled, Y mirrored and a 90° rotation,
        // and carries color 6 on the insert itself.
        document.Entities.Add(new ACadSharp.Entities.Insert(CArchway)
        {
            InsertPoint = new(50, 0, 0),
            XScale = 2,
            YScale = -1,
            Rotation = Math.PI / 2,
            Layer = entityLayer,
            Color = new CMColor(6),
        });
        // A single insert with a 3 by 2 array places copies at X offsets 0, 15 and 30 and Y
        // offsets 0 and 8. That gives six placements, from (0,50) to (30,58).
        document.Entities.Add(new ACadSharp.Entities.Insert(CLineBlock)
        {
            InsertPoint = new(0, 50, 0),
            Layer = entityLayer,
            ColumnCount = 3,
            RowCount = 2,
            ColumnSpacing =
                15,
            RowSpacing = 8,
        });

        return document;
    }

    /// <summary>
    /// TEXT entities in each justification, placed at the insertion point the
    /// core model computes for their alignment point, each with a cross
    /// marking that alignment point; plus a rotated text, a plain text and
    /// an MTEXT.
    /// </summary>
    private static CadDocument TextsDocument(
        ITextMeasurer measurer)
    {
        // A core style under the same lookup key, used only to compute offsets. It is separate
        // from the document's ACadSharp text style, whose font file is set next.
        CoreTextStyle style = new(StringTable.GetString15());
        CadDocument document =
            new();
        ((Table<TextStyle>)document.TextStyles)[StringTable.GetString15()].Filename = StringTable.GetString444();

        Layer textLayer = AddLayer(document,
            StringTable.GetString603(), (short)7);
        Layer markerLayer = AddLayer(document,
            StringTable.GetString647(), (short)8);

        // Seven justification cases share anchor x 50 and step down 10 units each, from y 0 to y
        // -60.
        double y = 0;
        foreach (var (horizontal, vertical) in new (TextHorizontalAlignment, TextVerticalAlignmentType)[]
        {
            (TextHorizontalAlignment.Left, TextVerticalAlignmentType.Baseline),
            (TextHorizontalAlignment.Center, TextVerticalAlignmentType.Baseline),
            (TextHorizontalAlignment.Right, TextVerticalAlignmentType.Baseline),
            (TextHorizontalAlignment.Middle, TextVerticalAlignmentType.Baseline),
            (TextHorizontalAlignment.Left, TextVerticalAlignmentType.Top),
            (TextHorizontalAlignment.Center, TextVerticalAlignmentType.Middle),
            (TextHorizontalAlignment.Right, TextVerticalAlignmentType.Bottom),
        })
        {
            CMPoint3D anchor = new(50, y, 0);
            // The text spells out its own horizontal and vertical alignment names between
            // StringTable separators. Special codes are decoded before measuring, so the measured
            // string matches the displayed one.
            string value = $"{horizontal}{StringTable.GetString648()}{vertical}{StringTable.GetString649()}";
            // The core model computes the offset from alignment point to insertion point for the
            // text at height 3. Adding the offset to the anchor gives the insertion point, while
            // AlignmentPoint keeps the anchor itself. Enum.Parse maps each ACadSharp value to the
            // core enum by name, so a name with no core counterpart throws ArgumentException.
            Vector3d offset = JalteTia.Core.Entities.Text.JustificationOffset(
                TextCodes.DecodeSpecialCodes(value),
                style,
                3,
                1,
                Enum.Parse<CoreHorizontalAlignment>(horizontal.ToString()),
                Enum.Parse<CoreVerticalAlignment>(vertical.ToString()),
                measurer);
            document.Entities.Add(new TextEntity
            {
                Value = value,
                InsertPoint = new(anchor.X + offset.X, anchor.Y + offset.Y, 0),
                AlignmentPoint = anchor,
                HorizontalAlignment = horizontal,
                VerticalAlignment = vertical,
                Height = 3,
                Layer = textLayer,
            });
            // A cross 10 units wide and 4 tall marks each anchor on the marker layer, so each
            // text's alignment point is visible.
            document.Entities.Add(new ACadSharp.Entities.Line
            {
                StartPoint = new(45, y, 0),
                EndPoint = new(55, y, 0),
                Layer = markerLayer,
            });
            document.Entities.Add(new ACadSharp.Entities.Line
            {
                StartPoint = new(50, y - 2, 0),
                EndPoint = new(50, y + 2, 0),
                Layer = markerLayer,
            });
            y -= 10;
        }

        // A text rotated by π/6 (30°) at height 4, and a plain text above it, both left at their
        // insertion points.
        document.Entities.Add(new TextEntity
        {
            Value = StringTable.GetString650(),
            InsertPoint = new(0, 20, 0),
            Height = 4,
            Rotation = Math.PI / 6,
            Layer = textLayer,
        });
        document.Entities.Add(new TextEntity
        {
            Value = StringTable.GetString651(),
            InsertPoint = new(0, 40, 0),
            Height = 3,
            Layer = textLayer,
        });
        // An MTEXT anchored at its top center, with a 40-unit rectangle width, to the right of the
        // justification column.
        document.Entities.Add(new MText
        {
            Value = StringTable.GetString652(),
            InsertPoint = new(100, 0, 0),
            Height = 2.5,
            RectangleWidth = 40,
            AttachmentPoint = AttachmentPointType.TopCenter,
            Layer = textLayer,
        });

        return document;
    }
}
