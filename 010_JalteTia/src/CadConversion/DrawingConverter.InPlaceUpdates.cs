/*
 * Writes the values of this library's model entities back onto existing ACadSharp entities in
 * place, and matches and rebuilds line types against the target document. Each Copy method reads
 * the target's current value, converts it to the model type through CadDocumentImporter where
 * needed, and passes both to AssignIfChanged, so a target property is written only when it
 * differs. Vertex, attribute and spline collections are rebuilt whole when their sizes or contents
 * differ, and are otherwise updated position by position. Layer and line type lookups go to
 * cadDocument, and problems that do not stop the save are recorded as warnings on saveReport.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Resources;
using JalteTia.Core.Colors;
using JalteTia.Core.Geometry;
using JalteTia.IO;
using AttributeDefinition = JalteTia.Core.Entities.AttributeDefinition;
using AttributeReference = JalteTia.Core.Entities.AttributeReference;
using Circle = JalteTia.Core.Entities.Circle;
using Insert = JalteTia.Core.Entities.Insert;
using LineType = ACadSharp.Tables.LineType;
using LineTypeElement = JalteTia.Core.Model.LineTypeElement;
using LineTypeEmbedKind = JalteTia.Core.Model.LineTypeEmbedKind;
using LineTypeRotation = JalteTia.Core.Model.LineTypeRotation;
using MText = JalteTia.Core.Entities.MText;
using MTextAttachment = JalteTia.Core.Entities.MTextAttachment;
using MTextBackground = JalteTia.Core.Entities.MTextBackground;
using MTextLineSpacingStyle = JalteTia.Core.Entities.MTextLineSpacingStyle;
using Polyline = JalteTia.Core.Entities.Polyline;
using Spline = JalteTia.Core.Entities.Spline;
using Text = JalteTia.Core.Entities.Text;

namespace CadConversion;

internal sealed partial class DrawingConverter
{
    // ---------------------------------------------------------------------------
    // Colours and transparencies
    // ---------------------------------------------------------------------------

    internal static Transparency ConvertTransparency(CadTransparency s)
    {
        // ByLayer is tested before ByBlock, and any other value becomes an explicit transparency
        // from Percent narrowed to short.
        if (s.IsByLayer) return Transparency.ByLayer;
        if (s.IsByBlock) return Transparency.ByBlock;
        return new Transparency((short)s.Percent);
    }

    // ---------------------------------------------------------------------------
    // In-place updates
    // ---------------------------------------------------------------------------

    private static void CopyCircle(Circle circle, ACadSharp.Entities.Circle target)
    {
        // The target's centre and normal are converted to model vectors before comparing, so the
        // check runs in model types and ToXyz is called only when a write is due.
        AssignIfChanged(circle.Center, CadDocumentImporter.ToVector3d(target.Center), () => target.Center = ToXyz(circle.Center));
        AssignIfChanged(circle.Radius, target.Radius, () => target.Radius = circle.Radius);
        AssignIfChanged(circle.Normal, CadDocumentImporter.ToNormalVector(target.Normal), () => target.Normal = ToXyz(circle.Normal));
    }

    /// <summary>
    /// A closed flag, linetype generation, width, elevation and normal are synced first, then the
    /// vertices. An LwPolyline vertex holds only X and Y, so any Z in the source locations is not
    /// carried over.
    /// </summary>
    private static void CopyLwPolyline(Polyline polyline, ACadSharp.Entities.LwPolyline lw)
    {
        AssignIfChanged(polyline.IsClosed, lw.IsClosed, () => lw.IsClosed = polyline.IsClosed);
        // The source flag is compared with whether Plinegen is currently set, so the flag word is
        // rewritten only when that one bit needs to change.
        AssignIfChanged(polyline.LineTypeGeneration, lw.Flags.HasFlag(LwPolylineFlags.Plinegen),
            () => lw.Flags = ApplyFlagGroup(lw.Flags, LwPolylineFlags.Plinegen,
                polyline.LineTypeGeneration));
        AssignIfChanged(polyline.ConstantWidth, lw.ConstantWidth, () => lw.ConstantWidth = polyline.ConstantWidth);
        AssignIfChanged(polyline.Elevation, lw.Elevation, () => lw.Elevation = polyline.Elevation);
        AssignIfChanged(polyline.Normal, CadDocumentImporter.ToNormalVector(lw.Normal), () => lw.Normal = ToXyz(polyline.Normal));

        // When the vertex counts differ, the list is rebuilt from scratch. With equal counts, each
        // vertex is patched at the same index, so existing vertex objects are kept.
        if (lw.Vertices.Count != polyline.Vertices.Count)
        {
            lw.Vertices.Clear();
            foreach (var v in polyline.Vertices)
                lw.Vertices.Add(new ACadSharp.Entities.LwPolyline.Vertex(v.Location.X, v.Location.Y)
                {
                    Bulge = v.Bulge, StartWidth = v.StartWidth, EndWidth = v.EndWidth
                });
        }
        else
        {
            for (var i = 0; i < polyline.Vertices.Count; i++)
            {
                var source = polyline.Vertices[i];
                var vertex = lw.Vertices[i];

                // X and Y are compared exactly, and a new XY is assigned only if either one
                // differs.
                if (vertex.Location.X != source.Location.X || vertex.Location.Y != source.Location.Y)
                    vertex.Location = new CSMath.XY(source.Location.X, source.Location.Y);

                AssignIfChanged(source.Bulge, vertex.Bulge, () => vertex.Bulge = source.Bulge);
                AssignIfChanged(source.StartWidth, vertex.StartWidth, () => vertex.StartWidth = source.StartWidth);
                AssignIfChanged(source.EndWidth, vertex.EndWidth, () => vertex.EndWidth = source.EndWidth);
            }
        }
    }

    /// <summary>
    /// This works like CopyLwPolyline but uses the heavy polyline's ContinuousLinetypePattern flag,
    /// and it ignores spline frame control points when matching vertices.
    /// </summary>
    private static void CopyPolyline2D(Polyline polyline, Polyline2D pl)
    {
        AssignIfChanged(polyline.IsClosed, pl.IsClosed, () => pl.IsClosed = polyline.IsClosed);
        AssignIfChanged(polyline.LineTypeGeneration, pl.Flags.HasFlag(PolylineFlags.ContinuousLinetypePattern),
            () => pl.Flags = ApplyFlagGroup(pl.Flags, PolylineFlags.ContinuousLinetypePattern,
                polyline.LineTypeGeneration));
        AssignIfChanged(polyline.Elevation, pl.Elevation, () => pl.Elevation = polyline.Elevation);
        AssignIfChanged(polyline.Normal, CadDocumentImporter.ToNormalVector(pl.Normal), () => pl.Normal = ToXyz(polyline.Normal));

        // The target has a constant width only when StartWidth is positive and EndWidth matches it
        // within 1e-12. For example, 0.5/0.5 gives 0.5, while 0.5/0.7 gives 0, so a non-zero
        // source ConstantWidth then triggers SetConstantWidth.
        var width = pl.StartWidth > 0 && Math.Abs(pl.StartWidth - pl.EndWidth) < 1e-12
            ? pl.StartWidth
            : 0;

        AssignIfChanged(polyline.ConstantWidth, width, () => pl.SetConstantWidth(polyline.ConstantWidth));

        // Spline frame control points are left out of the comparison
        var vertices = pl.Vertices.Where(v => !v.Flags.HasFlag(VertexFlags.SplineFrameControlPoint)).ToList();

        // The count compared is that of the filtered vertices, so frame control points alone never
        // force a rebuild.
        if (vertices.Count != polyline.Vertices.Count)
        {
            pl.Vertices.Clear();
            // Rebuilding leaves only plain vertices from the source, so the curve-fit and
            // spline-fit bits are cleared along with the old list.
            pl.Flags &= ~(PolylineFlags.CurveFit | PolylineFlags.SplineFit);

            foreach (var v in polyline.Vertices)
            {
                pl.Vertices.Add(new Vertex2D(new CSMath.XYZ(v.Location.X, v.Location.Y, 0))
                {
                    Bulge = v.Bulge, StartWidth = v.StartWidth, EndWidth = v.EndWidth
                });
            }
        }
        else
        {
            // With equal counts, the i-th source vertex is paired with the i-th non-frame target
            // vertex, and frame control points stay untouched in the list.
            for (var i = 0; i < vertices.Count; i++)
            {
                var source = polyline.Vertices[i];
                var vertex = vertices[i];

                // The existing Z is kept, and only X and Y are taken from the source.
                if (vertex.Location.X != source.Location.X || vertex.Location.Y != source.Location.Y)
                    vertex.Location = new CSMath.XYZ(source.Location.X, source.Location.Y,
                        vertex.Location.Z);

                AssignIfChanged(source.Bulge, vertex.Bulge, () => vertex.Bulge = source.Bulge);
                AssignIfChanged(source.StartWidth, vertex.StartWidth, () => vertex.StartWidth = source.StartWidth);
                AssignIfChanged(source.EndWidth, vertex.EndWidth, () => vertex.EndWidth = source.EndWidth);
            }
        }
    }

    /// <summary>
    /// Only the closed flag and vertex locations are synced, and the locations are compared as full
    /// 3D points.
    /// </summary>
    private static void CopyPolyline3D(Polyline polyline, Polyline3D pl3)
    {
        AssignIfChanged(polyline.IsClosed, pl3.IsClosed, () => pl3.IsClosed = polyline.IsClosed);

        var vertices = pl3.Vertices.Where(v => !v.Flags.HasFlag(VertexFlags.SplineFrameControlPoint)).ToList();

        // This mirrors the 2D case: frame control points are excluded from the count, and a
        // rebuild drops the fit flags.
        if (vertices.Count != polyline.Vertices.Count)
        {
            pl3.Vertices.Clear();
            pl3.Flags &= ~(PolylineFlags.CurveFit | PolylineFlags.SplineFit);

            foreach (var v in polyline.Vertices)
                pl3.Vertices.Add(new Vertex3D(ToXyz(v.Location)));
        }
        else
        {
            for (var i = 0; i < vertices.Count; i++)
            {
                var location = polyline.Vertices[i].Location;
                var vertex = vertices[i];
                AssignIfChanged(location, CadDocumentImporter.ToVector3d(vertex.Location),
                    () => vertex.Location = ToXyz(location));
            }
        }
    }

    /// <summary>
    /// Scalar settings are compared one by one. Each list (control points, knots, weights and fit
    /// points) is replaced whole on any mismatch, and is left alone when it is element-for-element
    /// equal, including when both are empty.
    /// </summary>
    private static void CopySpline(Spline spline, ACadSharp.Entities.Spline target)
    {
        AssignIfChanged(spline.Degree, target.Degree, () => target.Degree = spline.Degree);
        AssignIfChanged(spline.IsClosed, target.IsClosed, () => target.IsClosed = spline.IsClosed);
        AssignIfChanged(spline.IsPeriodic, target.IsPeriodic, () => target.IsPeriodic = spline.IsPeriodic);
        AssignIfChanged(spline.Normal, CadDocumentImporter.ToNormalVector(target.Normal), () => target.Normal = ToXyz(spline.Normal));

        // Target control points are converted to model vectors so that SequenceEqual compares like
        // types. A difference in one point or in length replaces the entire list.
        if (!spline.ControlPoints.SequenceEqual(target.ControlPoints.Select(CadDocumentImporter.ToVector3d)))
        {
            target.ControlPoints.Clear();
            target.ControlPoints.AddRange(spline.ControlPoints.Select(ToXyz));
        }

        if (!spline.Knots.SequenceEqual(target.Knots))
        {
            target.Knots.Clear();
            target.Knots.AddRange(spline.Knots);
        }

        if (!spline.Weights.SequenceEqual(target.Weights))
        {
            target.Weights.Clear();
            target.Weights.AddRange(spline.Weights);
        }

        if (!spline.FitPoints.SequenceEqual(target.FitPoints.Select(CadDocumentImporter.ToVector3d)))
        {
            target.FitPoints.Clear();
            target.FitPoints.AddRange(spline.FitPoints.Select(ToXyz));
        }
    }

    /// <summary>
    /// Shared text properties are synced first. Then, depending on the runtime types of both sides,
    /// the attribute reference or attribute definition fields are synced.
    /// </summary>
    private void CopyText(Text text, TextEntity target)
    {
        // A null target value compares as an empty string, so an empty source string does not
        // cause a write.
        AssignIfChanged(text.Value, target.Value ?? string.Empty, () => target.Value = text.Value);
        AssignIfChanged(text.InsertPoint, CadDocumentImporter.ToVector3d(target.InsertPoint), () => target.InsertPoint = ToXyz(text.InsertPoint));

        // The alignment point is compared only when the source uses it; otherwise the target's
        // alignment point is left as it is.
        if (text.UsesAlignmentPoint)
            AssignIfChanged(text.AlignmentPoint, CadDocumentImporter.ToVector3d(target.AlignmentPoint), () => target.AlignmentPoint = ToXyz(text.AlignmentPoint));

        AssignIfChanged(text.Height, target.Height, () => target.Height = text.Height);
        AssignIfChanged(text.Rotation, target.Rotation, () => target.Rotation = text.Rotation);
        // A target width factor of zero or less is treated as 1. For example, a target of 0 with a
        // source of 1 does not trigger a write.
        AssignIfChanged(text.WidthFactor, target.WidthFactor > 0 ? target.WidthFactor : 1, () => target.WidthFactor = text.WidthFactor);
        AssignIfChanged(text.ObliqueAngle, target.ObliqueAngle, () => target.ObliqueAngle = text.ObliqueAngle);
        AssignIfChanged(text.Normal, CadDocumentImporter.ToNormalVector(target.Normal), () => target.Normal = ToXyz(text.Normal));

        // Styles are matched by name, ignoring case. A null source style leaves the target style
        // unchanged, and a differing name is resolved through GetTextStyle.
        if (text.Style is not null && !string.Equals(text.Style.Name, target.Style?.Name, StringComparison.OrdinalIgnoreCase))
            target.Style = GetTextStyle(text.Style.Name);

        var horizontal = ToHorizontalAlignment(text.HorizontalAlignment);
        AssignIfChanged(horizontal, target.HorizontalAlignment, () => target.HorizontalAlignment = horizontal);

        var vertical = ToVerticalAlignment(text.VerticalAlignment);
        AssignIfChanged(vertical, target.VerticalAlignment, () => target.VerticalAlignment = vertical);

        // The two booleans are combined into one flag set, so a text that is both backward and
        // upside down gets both bits and is compared as a single value.
        var mirror = (text.IsBackward ? TextMirrorFlag.Backward : TextMirrorFlag.None)
                     | (text.IsUpsideDown ? TextMirrorFlag.UpsideDown : TextMirrorFlag.None);
        AssignIfChanged(mirror, target.Mirror, () => target.Mirror = mirror);

        // Attribute modes are compared and assigned as their integer values, which relies on the
        // model's modes and AttributeFlags sharing the same numbering.
        if (text is AttributeReference reference && target is ACadSharp.Entities.AttributeBase attribute)
        {
            AssignIfChanged(reference.Tag, attribute.Tag ?? string.Empty, () => attribute.Tag = reference.Tag);
            AssignIfChanged((int)reference.Modes, (int)attribute.Flags, () => attribute.Flags = (AttributeFlags)reference.Modes);
            AssignIfChanged(reference.LockPosition, attribute.IsLocked, () => attribute.IsLocked = reference.LockPosition);
        }
        else if (text is AttributeDefinition definition && target is ACadSharp.Entities.AttributeDefinition attributeDefinition)
        {
            AssignIfChanged(definition.Tag, attributeDefinition.Tag ?? string.Empty, () => attributeDefinition.Tag = definition.Tag);
            AssignIfChanged(definition.Prompt, attributeDefinition.Prompt ?? string.Empty, () => attributeDefinition.Prompt = definition.Prompt);
            AssignIfChanged(definition.DefaultValue, attributeDefinition.Value ?? string.Empty, () => attributeDefinition.Value = definition.DefaultValue);
            AssignIfChanged((int)definition.Modes, (int)attributeDefinition.Flags, () => attributeDefinition.Flags = (AttributeFlags)definition.Modes);
            AssignIfChanged(definition.LockPosition, attributeDefinition.IsLocked, () => attributeDefinition.IsLocked = definition.LockPosition);
        }
    }

    /// <summary>
    /// The model's X-axis direction is checked against the target's AlignmentPoint vector, and the
    /// line spacing, background and style are synced.
    /// </summary>
    private void CopyMText(MText text, ACadSharp.Entities.MText target)
    {
        AssignIfChanged(text.Value, target.Value ?? string.Empty, () => target.Value = text.Value);
        AssignIfChanged(text.InsertPoint, CadDocumentImporter.ToVector3d(target.InsertPoint), () => target.InsertPoint = ToXyz(text.InsertPoint));
        AssignIfChanged(text.Height, target.Height, () => target.Height = text.Height);
        AssignIfChanged(text.RectangleWidth, target.RectangleWidth, () => target.RectangleWidth = text.RectangleWidth);

        var attachmentPoint = (int)target.AttachmentPoint;
        // Attachment values outside 1..9 are read as 1, so a target value of 0 compares as
        // attachment 1 and is rewritten only if the source differs from 1.
        var attachment = (MTextAttachment)(attachmentPoint >= 1 && attachmentPoint <= 9 ? attachmentPoint : 1);
        AssignIfChanged(text.Attachment, attachment, () => target.AttachmentPoint = (AttachmentPointType)text.Attachment);

        AssignIfChanged(text.Normal, CadDocumentImporter.ToNormalVector(target.Normal), () => target.Normal = ToXyz(text.Normal));
        var sourceAxis = text.FrameToWorld().XAxis;
        var alignment = CadDocumentImporter.ToVector3d(target.AlignmentPoint);

        // A squared length below 1e-24 is treated as a zero vector, meaning the target stores no
        // direction.
        var coincident = alignment.LengthSquared < 1e-24;

        // When the target has no direction, the normalized rotations are compared within 1e-12.
        // Otherwise the source X-axis direction is compared with the stored vector. In either
        // case, a mismatch stores the world X axis taken from FrameToWorld.
        if (coincident
            ? Math.Abs(PlanarTransform.NormalizeAngle(text.Rotation) - PlanarTransform.NormalizeAngle(target.Rotation)) > 1e-12
            : !text.XAxisDirection.Equals(alignment))
        {
            target.AlignmentPoint = ToXyz(sourceAxis);
        }

        // A target line spacing of zero or less compares as 1.
        AssignIfChanged(text.LineSpacingFactor, target.LineSpacing > 0 ? target.LineSpacing : 1,
            () => target.LineSpacing = text.LineSpacingFactor);

        // Any target style other than Exact reads as AtLeast, and only these two styles are
        // written back.
        var spacing = target.LineSpacingStyle == LineSpacingStyleType.Exact
            ? MTextLineSpacingStyle.Exactly
            : MTextLineSpacingStyle.AtLeast;
        AssignIfChanged(text.LineSpacingStyle, spacing,
            () => target.LineSpacingStyle = text.LineSpacingStyle == MTextLineSpacingStyle.Exactly
                ? LineSpacingStyleType.Exact
                : LineSpacingStyleType.AtLeast);

        var background = CadDocumentImporter.ConvertBackgroundFill(target.BackgroundFillFlags);
        AssignIfChanged(text.Background, background, () => target.BackgroundFillFlags = (BackgroundFillFlags)text.Background);

        // Scale and colour are compared only when a background is set. A non-positive target scale
        // reads as 1.5.
        if (text.Background != MTextBackground.None)
        {
            AssignIfChanged(text.BackgroundScale, target.BackgroundScale > 0 ? target.BackgroundScale : 1.5,
                () => target.BackgroundScale = text.BackgroundScale);
            AssignIfChanged(text.BackgroundColor, CadDocumentImporter.ConvertColor(target.BackgroundColor),
                () => target.BackgroundColor = ToColor(text.BackgroundColor));
        }

        if (text.Style is not null && !string.Equals(text.Style.Name, target.Style?.Name, StringComparison.OrdinalIgnoreCase))
            target.Style = GetTextStyle(text.Style.Name);
    }

    /// <summary>
    /// The position, scale, rotation, normal, array layout and attributes are synced.
    /// </summary>
    private void CopyInsert(Insert insert, ACadSharp.Entities.Insert target)
    {
        // A differing block name only adds a warning. The block reference itself is not
        // reassigned, and the remaining properties are still copied.
        if (!string.Equals(insert.Block.Name, target.Block?.Name, StringComparison.OrdinalIgnoreCase))
        {
            saveReport.Warn($"{StringTable.GetString28()}{insert.HandleHex}{StringTable.GetString29()}{target.Block?.Name}{StringTable.GetString30()}");
        }

        AssignIfChanged(insert.InsertPoint, CadDocumentImporter.ToVector3d(target.InsertPoint), () => target.InsertPoint = ToXyz(insert.InsertPoint));
        AssignIfChanged(insert.Scale, new Vector3d(target.XScale, target.YScale, target.ZScale),
            () =>
            {
                target.XScale = insert.Scale.X;
                target.YScale = insert.Scale.Y;
                target.ZScale = insert.Scale.Z;
            });
        AssignIfChanged(insert.Rotation, target.Rotation, () => target.Rotation = insert.Rotation);
        AssignIfChanged(insert.Normal, CadDocumentImporter.ToNormalVector(target.Normal), () => target.Normal = ToXyz(insert.Normal));

        // Column and row counts of 0 are read as 1, and source counts are narrowed to ushort when
        // written.
        var columns = Math.Max((int)target.ColumnCount, 1);
        AssignIfChanged(insert.ColumnCount, columns, () => target.ColumnCount = (ushort)insert.ColumnCount);
        var rows = Math.Max((int)target.RowCount, 1);
        AssignIfChanged(insert.RowCount, rows, () => target.RowCount = (ushort)insert.RowCount);
        AssignIfChanged(insert.ColumnSpacing, target.ColumnSpacing, () => target.ColumnSpacing = insert.ColumnSpacing);
        AssignIfChanged(insert.RowSpacing, target.RowSpacing, () => target.RowSpacing = insert.RowSpacing);

        // When the counts differ, the attributes are rebuilt from new AttributeEntity objects
        // filled by CopyEntityProperties. Otherwise they are copied in pairs by position, in the
        // target list's order.
        if (target.Attributes.Count != insert.Attributes.Count)
        {
            target.Attributes.Clear();
            foreach (var attribute in insert.Attributes)
            {
                var targetAttribute = new ACadSharp.Entities.AttributeEntity();
                CopyEntityProperties(attribute, targetAttribute);
                target.Attributes.Add(targetAttribute);
            }
        }
        else
        {
            var index = 0;
            foreach (var targetAttribute in target.Attributes)
                CopyEntityProperties(insert.Attributes[index++], targetAttribute);
        }
    }

    /// <summary>
    /// EqualityComparer&lt;T&gt;.Default uses exact equality for doubles and the type's own Equals
    /// for vectors, so apply runs only when the values really differ, and target fields that
    /// already match are never written.
    /// </summary>
    private static void AssignIfChanged<T>(T source, T target, Action apply)
    {
        if (!EqualityComparer<T>.Default.Equals(source, target)) apply();
    }

    /// <summary>
    /// The result is true for by-layer or by-block names, or for a case-insensitive match with the
    /// string table entry also used as the fallback line type key.
    /// </summary>
    private static bool IsByLayerOrBlockName(string lineType) => JalteTia.Core.Model.LineType.IsByLayer(lineType)
        || JalteTia.Core.Model.LineType.IsByBlock(lineType)
        || string.Equals(lineType, StringTable.GetString14(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sets the flag bits when value is true and clears them otherwise. For example, flags 0b101
    /// with flag 0b100 and false gives 0b001.
    /// </summary>
    private static LayerFlags ApplyLayerFlags(LayerFlags flags, LayerFlags flag, bool value) =>
        value ? flags | flag : flags & ~flag;

    private static StyleFlags ApplyStyleFlags(StyleFlags flags, StyleFlags flag, bool value) =>
        value ? flags | flag : flags & ~flag;

    private static ImageDisplayFlags ApplyImageDisplayFlags(ImageDisplayFlags flags, ImageDisplayFlags flag, bool value) =>
        value ? flags | flag : flags & ~flag;

    /// <summary>
    /// Looks the layer up by name, creates and registers a new Layer when none is found, and
    /// returns that same instance.
    /// </summary>
    private Layer GetOrAddLayer(string source)
    {
        if (!cadDocument.Layers.TryGetValue(source, out var layer))
        {
            layer = new Layer(source);
            cadDocument.Layers.Add(layer);
        }

        return layer;
    }

    /// <summary>
    /// A missing name adds a warning and falls back to the line type stored under the string table
    /// key.
    /// </summary>
    private LineType GetLineTypeOrDefault(string name)
    {
        if (cadDocument.LineTypes.TryGetValue(name, out var lineType)) return lineType;

        saveReport.Warn(StringTable.GetString16() + name + StringTable.GetString31());
        return cadDocument.LineTypes[StringTable.GetString14()];
    }

    /// <summary>
    /// Descriptions must match exactly, with a null treated as empty. Segments are converted
    /// through the importer and must match in count before Zip compares them pairwise, because Zip
    /// alone would ignore extra elements.
    /// </summary>
    private static bool LineTypeMatches(LineType cadSharp, JalteTia.Core.Model.LineType type)
    {
        if (!string.Equals(cadSharp.Description ?? string.Empty, type.Description, StringComparison.Ordinal))
            return false;

        var asModel = cadSharp.Segments.Select(CadDocumentImporter.ConvertLineTypeSegment).ToList();

        return asModel.Count == type.Elements.Count
               && asModel.Zip(type.Elements).All(pair => LineTypeElementMatches(pair.First, pair.Second));
    }

    /// <summary>
    /// Numeric fields go through AreNearlyEqual. Text content and style are compared only for text
    /// embeds, and shape number and file only for shape embeds. Shape files are compared by file
    /// name alone, ignoring case, so "dir/shapes.shx" matches "shapes.shx".
    /// </summary>
    private static bool LineTypeElementMatches(LineTypeElement a, LineTypeElement b) =>
        AreNearlyEqual(a.Length, b.Length)
        && a.Kind == b.Kind
        && a.RotationKind == b.RotationKind
        && AreNearlyEqual(a.Scale, b.Scale)
        && AreNearlyEqual(a.Rotation, b.Rotation)
        && AreNearlyEqual(a.OffsetX, b.OffsetX)
        && AreNearlyEqual(a.OffsetY, b.OffsetY)
        && (a.Kind != LineTypeEmbedKind.Text || (a.Text == b.Text
                                                 && string.Equals(a.StyleName, b.StyleName, StringComparison.OrdinalIgnoreCase)))
        && (a.Kind != LineTypeEmbedKind.Shape || (a.ShapeNumber == b.ShapeNumber
                                                  && string.Equals(Path.GetFileName(a.ShapeFile),
                                                      Path.GetFileName(b.ShapeFile), StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The segment list is reached through the reflected lineTypeSegmentsField. If that field is
    /// null or does not hold a List of Segment, a warning is added and the target is left
    /// unmodified.
    /// </summary>
    private void UpdateLineType(LineType target, JalteTia.Core.Model.LineType source)
    {
        if (lineTypeSegmentsField?.GetValue(target) is not List<LineType.Segment> segments)
        {
            saveReport.Warn(StringTable.GetString16() + source.Name + StringTable.GetString32());
            return;
        }

        // Existing segments are cleared before any are added, so the result holds exactly the
        // source elements, in their order.
        segments.Clear();
        target.Description = source.Description;

        foreach (var element in source.Elements) target.AddSegment(ToSegment(element));
    }

    /// <summary>
    /// Builds a segment from a line type element. A plain dash or gap carries only its length, and
    /// an embed also gets its flags, scale, rotation, offset and style.
    /// </summary>
    private LineType.Segment ToSegment(LineTypeElement element)
    {
        var segment = new LineType.Segment { Length = element.Length };
        if (!element.HasEmbed) return segment;

        segment.Flags = element.Kind == LineTypeEmbedKind.Text
            ? LineTypeShapeFlags.Text
            : LineTypeShapeFlags.Shape;

        // Absolute rotation adds the UCS flag and relative rotation adds Rotated. Any other
        // rotation kind adds neither.
        if (element.RotationKind == LineTypeRotation.Absolute) segment.Flags |= LineTypeShapeFlags.UCS;
        else if (element.RotationKind == LineTypeRotation.Relative) segment.Flags |= LineTypeShapeFlags.Rotated;

        segment.Scale = element.Scale;
        segment.Rotation = element.Rotation;
        segment.Offset = new CSMath.XY(element.OffsetX, element.OffsetY);

        if (element.Kind == LineTypeEmbedKind.Text)
        {
            segment.Text = element.Text;
            // An empty or null style name falls back to the text style named by the string table
            // entry.
            segment.Style = GetTextStyle(string.IsNullOrEmpty(element.StyleName) ? StringTable.GetString15() : element.StyleName);
        }
        else
        {
            // The shape number is narrowed to short, and the shape file is resolved to a text
            // style through GetOrCreateTextStyle.
            segment.ShapeNumber = (short)element.ShapeNumber;
            segment.Style = GetOrCreateTextStyle(element.ShapeFile);
        }

        return segment;
    }
}
