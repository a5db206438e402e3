/*
 * Carries raster images, hatches, leader annotations and common entity properties from the source
 * model into the ACadSharp document, changing target values only where they differ from the
 * source. Image entities share image definitions from the document, matched by file path and
 * created on demand. SyncHatch records each source and target hatch pair in hatchPairs.
 * AssociateHatchBoundaries then links boundary entities to those hatches and empties the list, so
 * it must run after every hatch has been synced. Leader annotations and world transforms are
 * resolved through the links and transforms that conversionContext keeps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using CSMath;
using Resources;
using JalteTia.Core.Colors;
using JalteTia.Core.Geometry;
using JalteTia.Core.Entities;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using Hatch = JalteTia.Core.Entities.Hatch;
using Leader = JalteTia.Core.Entities.Leader;
using RasterImage = JalteTia.Core.Entities.RasterImage;

namespace CadConversion;

internal sealed partial class DrawingConverter
{
    private ACadSharp.Entities.RasterImage ConvertRasterImage(RasterImage source)
    {
        // A zero or negative pixel count becomes 1, so a definition never gets an empty size.
        XY size = new(Math.Max(1, source.PixelWidth), Math.Max(1, source.PixelHeight));
        var image = new ACadSharp.Entities.RasterImage(GetOrCreateImageDefinition(source.FilePath, size)) { Size = size, Flags = ImageDisplayFlags.ShowImage | ImageDisplayFlags.ShowNotAlignedImage };
        // The default clip rectangle spans the whole image in pixel coordinates, from the outer
        // edges of the corner pixels. For a 640 by 480 image this is (-0.5, -0.5) to (639.5,
        // 479.5).
        image.ClipBoundaryVertices.Add(new(-0.5, -0.5));
        image.ClipBoundaryVertices.Add(new(size.X - 0.5, size.Y - 0.5));
        return image;
    }

    private ImageDefinition GetOrCreateImageDefinition(string filePath, XY size)
    {
        // Definitions are shared by file path, compared without regard to case, so every image of
        // the same file points at one definition.
        var existing = cadDocument.ImageDefinitions.FirstOrDefault(x => string.Equals(x.FileName, filePath, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
            return existing;
        string stem = Path.GetFileNameWithoutExtension(filePath);
        string name = stem.Length > 0 ? stem : StringTable.GetString24();
        // The name must be unique without regard to case, so a taken name gets a separator string
        // and a counter starting at 2. If "plan" exists, the loop tries the stem plus separator
        // plus 2, then 3, and so on.
        for (int index = 2; cadDocument.ImageDefinitions.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)); index++)
            name = $"{stem}{StringTable.GetString25()}{index}";
        // The loaded state comes from the source settings, so a file listed as unloaded starts
        // unloaded.
        var definition = new ImageDefinition { Name = name, FileName = filePath, Size = size, IsLoaded = !sourceDocument.Settings.UnloadedImages.Contains(filePath) };
        cadDocument.ImageDefinitions.Add(definition);
        return definition;
    }

    private void SyncRasterVariables()
    {
        var existingVariables = cadDocument.RootDictionary;
        // Without a root dictionary there is nowhere to store the raster variables, so nothing is
        // synced.
        if (existingVariables is null)
            return;
        if (!existingVariables.TryGetEntry(StringTable.GetString26(), out RasterVariables? raster))
        {
            // When the document has no images and the settings equal the values the new object
            // would get, no raster variables object is created.
            if (!cadDocument.ImageDefinitions.Any() && sourceDocument.Settings.ImageFrame && sourceDocument.Settings.ImageQualityHigh)
                return;
            raster = new() { IsDisplayFrameShown = true, DisplayQuality = ImageDisplayQuality.High };
            existingVariables.Add(StringTable.GetString26(), raster);
        }
        AssignIfChanged(sourceDocument.Settings.ImageFrame, raster.IsDisplayFrameShown, () => raster.IsDisplayFrameShown = sourceDocument.Settings.ImageFrame);
        AssignIfChanged(sourceDocument.Settings.ImageQualityHigh, raster.DisplayQuality == ImageDisplayQuality.High, () => raster.DisplayQuality = sourceDocument.Settings.ImageQualityHigh ? ImageDisplayQuality.High : ImageDisplayQuality.Draft);
        foreach (ImageDefinition definition in cadDocument.ImageDefinitions)
        {
            // A definition with no file name is looked up as an empty string. Each definition's
            // loaded flag follows the source's list of unloaded files.
            bool loaded = !sourceDocument.Settings.UnloadedImages.Contains(definition.FileName ?? string.Empty);
            if (definition.IsLoaded != loaded)
                definition.IsLoaded = loaded;
        }
    }

    private void SyncRasterImage(RasterImage source, ACadSharp.Entities.RasterImage target)
    {
        // A changed file path switches the image to the definition for the new path, creating that
        // definition if it is missing.
        if (!string.Equals(target.Definition?.FileName, source.FilePath, StringComparison.OrdinalIgnoreCase))
            target.Definition = GetOrCreateImageDefinition(source.FilePath, new(Math.Max(1, source.PixelWidth), Math.Max(1, source.PixelHeight)));
        AssignIfChanged((source.PixelWidth, source.PixelHeight), (target.Size.X, target.Size.Y), () => target.Size = new(source.PixelWidth, source.PixelHeight));
        SyncClipBoundary(source, target);
        SyncRasterGeometry(source, target);
    }

    private static void SyncClipBoundary(RasterImage source, ACadSharp.Entities.RasterImage target)
    {
        // A source boundary with fewer than two points stands for no custom clip, so the
        // full-image rectangle is used instead.
        var vertices = source.ClipBoundary.Count < 2
            ? new List<XY> { new(-0.5, -0.5), new(source.PixelWidth - 0.5, source.PixelHeight - 0.5) }
            : source.ClipBoundary.Select(x => new XY(x.U, x.V)).ToList();
        // The vertex list is replaced only when its length or any vertex differs, which leaves an
        // unchanged target untouched.
        if (target.ClipBoundaryVertices.Count != vertices.Count || target.ClipBoundaryVertices.Zip(vertices).Any(x => !x.First.Equals(x.Second)))
            target.ClipBoundaryVertices = vertices;
        // The target counts as clipped only when both its clipping state and the
        // UseClippingBoundary flag are set.
        AssignIfChanged(source.ClippingOn, target.ClippingState && target.Flags.HasFlag(ImageDisplayFlags.UseClippingBoundary), () => target.ClippingState = source.ClippingOn);
        // An inverted source clip maps to Inside, and a normal clip maps to Outside.
        var clipMode = source.ClipInverted ? ClipMode.Inside : ClipMode.Outside;
        AssignIfChanged((int)clipMode, (int)target.ClipMode, () => target.ClipMode = clipMode);
    }

    private static void SyncRasterGeometry(RasterImage source, ACadSharp.Entities.RasterImage target)
    {
        // Target vectors are converted back to source vector types so that AssignIfChanged
        // compares like with like.
        AssignIfChanged(source.InsertPoint, CadDocumentImporter.ToVector3d(target.InsertPoint), () => target.InsertPoint = ToXyz(source.InsertPoint));
        AssignIfChanged(source.UVector, CadDocumentImporter.ToVector3d(target.UVector), () => target.UVector = ToXyz(source.UVector));
        AssignIfChanged(source.VVector, CadDocumentImporter.ToVector3d(target.VVector), () => target.VVector = ToXyz(source.VVector));
        AssignIfChanged(source.ShowImage, target.Flags.HasFlag(ImageDisplayFlags.ShowImage), () => target.Flags = ApplyImageDisplayFlags(target.Flags, ImageDisplayFlags.ShowImage, source.ShowImage));
        AssignIfChanged(source.Transparent, target.Flags.HasFlag(ImageDisplayFlags.TransparencyOn), () => target.Flags = ApplyImageDisplayFlags(target.Flags, ImageDisplayFlags.TransparencyOn, source.Transparent));
        // Brightness, contrast and fade are compared as ints and stored as bytes.
        AssignIfChanged(source.Brightness, (int)target.Brightness, () => target.Brightness = (byte)source.Brightness);
        AssignIfChanged(source.Contrast, (int)target.Contrast, () => target.Contrast = (byte)source.Contrast);
        AssignIfChanged(source.Fade, (int)target.Fade, () => target.Fade = (byte)source.Fade);
    }

    private void SyncHatch(Hatch source, ACadSharp.Entities.Hatch target)
    {
        // A target with no paths has never been filled. It is built in full, and every "matches"
        // check below is forced false.
        bool empty = target.Paths.Count == 0;
        if (empty || source.LoopsRebuilt)
        {
            target.Paths.Clear();
            // The loop with the largest absolute enclosed area is taken as the outer boundary.
            // Every other loop is flagged as inner in ToBoundaryPath.
            var outer = source.Loops.Count == 0 ? null : source.Loops.MaxBy(loop => Math.Abs(GetSignedArea(loop)));
            foreach (var path in source.Loops)
                target.Paths.Add(ToBoundaryPath(path, ReferenceEquals(path, outer)));
            // The elevation comes from the Z of the first loop's start point, or 0 when there are
            // no loops.
            target.Elevation = source.Loops.Count > 0 ? source.Loops[0].Start.Z : 0.0;
            target.Normal = ToXyz(source.Normal);
            target.SeedPoints.Clear();
            foreach (var seed in source.SeedPoints)
                target.SeedPoints.Add(new XY(seed.X, seed.Y));
            // Clearing the flag means later syncs rebuild paths only when the source marks its
            // loops as changed again.
            source.LoopsRebuilt = false;
        }
        else if (target.SeedPoints.Count == source.SeedPoints.Count && target.SeedPoints.Zip(source.SeedPoints).Any(x => !x.First.Equals(new XY(x.Second.X, x.Second.Y))))
        {
            for (int i = 0; i < source.SeedPoints.Count; i++)
                target.SeedPoints[i] = new(source.SeedPoints[i].X, source.SeedPoints[i].Y);
        }

        // A gradient fill is treated as solid, and it uses a fixed pattern name in place of the
        // source pattern name.
        bool isSolid = source.IsSolid || source.Gradient is not null;
        string patternName = isSolid ? StringTable.GetString27() : source.PatternName;
        // The angle is compared with an absolute tolerance and the scale with a tolerance relative
        // to its size. Pattern lines are compared only by count, not by content.
        bool patternMatches = !empty
            && target.IsSolid == isSolid
            && target.PatternType == (ACadSharp.Entities.HatchPatternType)source.PatternType
            && target.IsDouble == source.IsDouble
            && string.Equals(target.Pattern?.Name, patternName, StringComparison.OrdinalIgnoreCase)
            && Math.Abs(target.PatternAngle - source.PatternAngle) <= 1e-9
            && Math.Abs(target.PatternScale - source.PatternScale) <= 1e-9 * Math.Max(1.0, Math.Abs(source.PatternScale))
            && (target.Pattern?.Lines.Count ?? 0) == source.PatternLines.Count;
        if (!patternMatches)
        {
            target.IsSolid = isSolid;
            target.PatternType = (ACadSharp.Entities.HatchPatternType)source.PatternType;
            target.IsDouble = source.IsDouble;
            target.PatternAngle = source.PatternAngle;
            target.PatternScale = source.PatternScale;
            // The pattern is rebuilt in full from the source lines rather than edited in place.
            var pattern = new ACadSharp.Entities.HatchPattern(patternName);
            foreach (var sourceLine in source.PatternLines)
            {
                var line = new ACadSharp.Entities.HatchPattern.Line { Angle = sourceLine.Angle, BasePoint = new(sourceLine.Origin.X, sourceLine.Origin.Y), Offset = new(sourceLine.Offset.X, sourceLine.Offset.Y) };
                line.DashLengths.AddRange(sourceLine.Dashes);
                pattern.Lines.Add(line);
            }
            target.Pattern = pattern;
        }

        AssignIfChanged((int)source.Style, (int)target.Style, () => target.Style = (HatchStyleType)source.Style);

        var gradient = source.Gradient;
        if (gradient is not null)
        {
            var targetGradient = target.GradientColor;
            // A shift of 0 on the target means a centered gradient. Any other shift means not
            // centered, and a new non-centered gradient is written with a shift of 1.
            bool gradientMatches = !empty
                && targetGradient is not null
                && targetGradient.Enabled
                && string.Equals(targetGradient.Name, gradient.Name, StringComparison.OrdinalIgnoreCase)
                && Math.Abs(targetGradient.Angle - gradient.Angle) <= 1e-9
                && (targetGradient.Shift == 0.0) == gradient.Centered;
            if (!gradientMatches)
                target.GradientColor = new HatchGradientPattern(gradient.Name)
                {
                    Enabled = true,
                    Angle = gradient.Angle,
                    Shift = gradient.Centered ? 0.0 : 1.0,
                    IsSingleColorGradient = gradient.SingleColor,
                    ColorTint = gradient.Tint,
                    Colors = { new ACadSharp.Entities.GradientColor { Value = 0.0, Color = ToColor(gradient.Color1) }, new ACadSharp.Entities.GradientColor { Value = 1.0, Color = ToColor(gradient.Color2) } }
                };
        }
        else
        {
            var targetGradient = target.GradientColor;
            // A default gradient pattern replaces an enabled one, which turns the gradient off
            // when the source has none.
            if (targetGradient is { Enabled: true })
                target.GradientColor = new HatchGradientPattern();
        }

        // Solid and gradient hatches get no background color, and pattern hatches take the source
        // background color.
        BackgroundColorStore.SetBackgroundColor(target, source.IsSolid || source.Gradient is not null ? null : source.BackgroundColor, this.cadDocument);
        // The pair is kept so that boundary association can run once all entities have been
        // converted and linked.
        hatchPairs.Add((source, target));
    }

    private void SyncLeaderAnnotations()
    {
        foreach (var sourceLeader in sourceDocument.ModelSpace.Entities.OfType<Leader>())
        {
            // Only leaders that were linked to an ACadSharp leader are processed.
            if (!conversionContext.Links.TryGetValue(sourceLeader, out ACadSharp.Entities.Entity? target)
                || target is not ACadSharp.Entities.Leader leader)
                continue;

            // An annotation is used only when it is linked and its target already has an owner.
            // Otherwise the leader is left without an annotation.
            ACadSharp.Entities.Entity? annotation = sourceLeader.Annotation is not null
                && TryGetLinkedEntity(sourceLeader.Annotation, out ACadSharp.Entities.Entity? targetAnnotation)
                && targetAnnotation.Owner is not null
                    ? targetAnnotation
                    : null;
            // The setter runs only when the association would change. It is a delegate field and
            // is skipped when null.
            if (!ReferenceEquals(leader.AssociatedAnnotation, annotation))
                annotationSetter?.Invoke(leader, [annotation]);
            if (annotation is not null)
                annotationTargets.Add(annotation);
        }
    }

    private void AssociateHatchBoundaries()
    {
        foreach (var (source, target) in hatchPairs)
        {
            var boundaryObjects = new List<ACadSharp.Entities.Entity>();
            // Keys use reference identity, so each target entity maps back to its own source
            // entity even when entities compare equal by value.
            var sourceByTarget = new Dictionary<ACadSharp.Entities.Entity, JalteTia.Core.Entities.Entity>(ReferenceEqualityComparer.Instance);
            if (source.IsAssociative)
            {
                foreach (JalteTia.Core.Entities.Entity reference in source.BoundaryObjects)
                {
                    // Boundary objects that are not linked, or whose targets have no owner, are
                    // left out of the association.
                    if (TryGetLinkedEntity(reference, out ACadSharp.Entities.Entity? boundary) && boundary.Owner is not null)
                    {
                        boundaryObjects.Add(boundary);
                        sourceByTarget[boundary] = reference;
                    }
                }
            }

            var current = target.Paths.SelectMany(path => path.Entities).Distinct().ToList();
            // Reassociation happens only when the set of boundary entities or the associative flag
            // would change.
            bool boundsChanged = current.Count != boundaryObjects.Count || !current.All(boundaryObjects.Contains) || target.IsAssociative != boundaryObjects.Count > 0;
            if (!boundsChanged)
                continue;

            // Old links are removed both ways, as reactors and as path entities, before the new
            // ones are added.
            foreach (ACadSharp.Entities.Entity boundary in current)
                boundary.RemoveReactor(target);
            foreach (ACadSharp.Entities.Hatch.BoundaryPath path in target.Paths)
                path.Entities.Clear();
            target.IsAssociative = boundaryObjects.Count > 0;
            if (boundaryObjects.Count == 0 || target.Paths.Count == 0)
                continue;

            // Source loop extents are used when loops and paths line up one to one. Otherwise the
            // extents come from the target paths' own edges.
            var outerBounds = source.Loops.Count == target.Paths.Count
                ? source.Loops.Select(loop => loop.GetExtents()).ToList()
                : target.Paths.Select(GetBoundaryBox).ToList();
            foreach (ACadSharp.Entities.Entity boundary in boundaryObjects)
            {
                BoundingBox3d bounds = sourceByTarget.TryGetValue(boundary, out JalteTia.Core.Entities.Entity? sourceBoundary)
                    ? GetEntityBounds(sourceBoundary)
                    : BoundingBox3d.Empty;
                // Each boundary goes to the smallest loop box that contains its bounds within
                // 1e-6. If no box contains it, or its bounds are empty, it falls back to the first
                // path.
                int pathIndex = 0;
                double bestArea = double.MaxValue;
                for (int index = 0; index < outerBounds.Count; index++)
                {
                    BoundingBox3d outer = outerBounds[index];
                    bool contained = !bounds.IsEmpty
                        && bounds.Min.X >= outer.Min.X - 1e-6
                        && bounds.Min.Y >= outer.Min.Y - 1e-6
                        && bounds.Max.X <= outer.Max.X + 1e-6
                        && bounds.Max.Y <= outer.Max.Y + 1e-6;
                    double area = outer.Width * outer.Height;
                    if (contained && area < bestArea)
                    {
                        pathIndex = index;
                        bestArea = area;
                    }
                }
                target.Paths[pathIndex].Entities.Add(boundary);
                // The reactor lets the boundary entity refer back to the hatch that depends on it.
                boundary.AddReactor(target);
            }
        }
        hatchPairs.Clear();
    }

    private BoundingBox3d GetEntityBounds(JalteTia.Core.Entities.Entity source)
    {
        // The source entity's geometry is built in world coordinates into a sink that records only
        // its extents.
        var sink = new ExtentsSink(null);
        source.BuildGeometry(new GeometryContext(sourceDocument, null), Matrix3d.Identity, sink);
        return sink.Extents;
    }

    private static BoundingBox3d GetBoundaryBox(ACadSharp.Entities.Hatch.BoundaryPath path)
    {
        // The result is the union of the 2D boxes of all edges, placed at Z = 0. A path with no
        // edges gives an empty box.
        BoundingBox3d result = BoundingBox3d.Empty;
        foreach (ACadSharp.Entities.Hatch.BoundaryPath.Edge edge in path.Edges)
        {
            BoundingBox bounds = edge.GetBoundingBox();
            result = result.Union(new BoundingBox3d(new Vector3d(bounds.Min.X, bounds.Min.Y, 0.0), new Vector3d(bounds.Max.X, bounds.Max.Y, 0.0)));
        }
        return result;
    }

    private static double GetSignedArea(CurvePath path)
    {
        // The flattening tolerance is 0.1% of the larger extent. The tiny constant keeps the
        // tolerance above zero for degenerate paths.
        var points = path.Flatten(Math.Max(path.GetExtents().Width, path.GetExtents().Height) * 0.001 + 1e-12);
        double sum = 0.0;
        for (int index = 0; index < points.Count; index++)
        {
            Vector3d a = points[index];
            Vector3d b = points[(index + 1) % points.Count];
            // This is the shoelace formula, and counterclockwise loops come out positive. For the
            // unit square (0,0), (1,0), (1,1), (0,1) the sum is 2, so the area is 1.
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum * 0.5;
    }

    private static ACadSharp.Entities.Hatch.BoundaryPath ToBoundaryPath(CurvePath path, bool outer)
    {
        var vertices = new List<XYZ>();
        var start = path.Start;
        // Every vertex records the start of its segment, and the loop then moves start to the
        // segment's end.
        foreach (PathSegment segment in path.Segments)
        {
            if (segment.Arc is { } arc && IsCircularArc(arc))
            {
                // The sign of the cross product of the U and V axes tells whether the arc runs
                // counterclockwise. That sign is applied to the sweep.
                int direction = arc.U.X * arc.V.Y - arc.U.Y * arc.V.X > 0.0 ? 1 : -1;
                double signedSweep = arc.Sweep * direction;
                // Sweeps larger than the threshold are split into two vertices, each carrying half
                // the sweep.
                int divisions = Math.Abs(signedSweep) > 3.141592654589793 ? 2 : 1;
                for (int division = 0; division < divisions; division++)
                {
                    var point = arc.PointAt(arc.Start + arc.Sweep * division / divisions);
                    // The Z value holds the bulge, which is the tangent of a quarter of the
                    // included angle. A counterclockwise quarter circle gives tan(π/8), about
                    // 0.414.
                    vertices.Add(new XYZ(point.X, point.Y, Math.Tan(signedSweep / divisions / 4.0)));
                }
            }
            else if (segment.Arc is { } ellipse)
            {
                var points = new List<Vector3d> { start };
                // Non-circular arcs are tessellated with a tolerance of 0.01% of the longer axis.
                // The list starts with the segment start.
                ellipse.Tessellate(points, Math.Max(ellipse.U.Length, ellipse.V.Length) * 0.0001, false);
                // The last tessellated point is dropped because it is this segment's end, which
                // the next segment records as its start.
                foreach (Vector3d point in points.Take(points.Count - 1))
                    vertices.Add(new XYZ(point.X, point.Y, 0.0));
            }
            else
                vertices.Add(new XYZ(start.X, start.Y, 0.0));
            start = segment.End;
        }
        // An open path gets its end point added. The polyline is always marked closed, so this
        // vertex is joined back to the first.
        if (!start.IsAlmostEqualTo(path.Start, 1e-9))
            vertices.Add(new XYZ(start.X, start.Y, 0.0));
        return new ACadSharp.Entities.Hatch.BoundaryPath
        {
            Flags = outer ? BoundaryPathFlags.External | BoundaryPathFlags.Polyline | BoundaryPathFlags.Derived : BoundaryPathFlags.Polyline | BoundaryPathFlags.Derived | BoundaryPathFlags.Outermost,
            Edges = { new ACadSharp.Entities.Hatch.BoundaryPath.Polyline(vertices, true) }
        };
    }

    private static bool IsCircularArc(EllipticArc arc)
    {
        // An arc counts as circular when both axes have equal length and are perpendicular, within
        // tolerances that scale with the axis length.
        return Math.Abs(arc.U.Length - arc.V.Length) <= 1e-9 * Math.Max(1.0, arc.U.Length)
            && Math.Abs(arc.U.X * arc.V.X + arc.U.Y * arc.V.Y) <= 1e-9 * Math.Max(1.0, arc.U.Length * arc.U.Length);
    }

    private void ApplyWorldTransform(ACadSharp.Entities.Entity target, Matrix3d worldDelta)
    {
        // Only the change from the stored transform is applied. If the stored transform is a
        // translation by (5,0) and worldDelta is a translation by (8,0), the target moves by
        // (3,0).
        Matrix3d transformDelta = worldDelta * conversionContext.GetTransform(target).Inverse();
        if (transformDelta.Equals(Matrix3d.Identity))
            return;
        var transform = ToTransform(transformDelta);
        target.ApplyTransform(transform);
        // A dimension's block entities are moved by the same delta so that they stay in step with
        // the dimension.
        if (target is ACadSharp.Entities.Dimension dimension && dimension.Block is { } block)
            foreach (var child in block.Entities)
                child.ApplyTransform(transform);
        // The full world transform is stored so that the next call computes its delta against it.
        conversionContext.SetTransform(target, worldDelta);
    }

    private void SyncEntityProperties(JalteTia.Core.Entities.Entity source, ACadSharp.Entities.Entity target)
    {
        // A target with no layer is compared under a fixed name string. The layer is looked up or
        // created by name only when the names differ without regard to case.
        if (!string.Equals(source.Layer.Name, target.Layer?.Name ?? StringTable.GetString10(), StringComparison.OrdinalIgnoreCase))
            target.Layer = GetOrAddLayer(source.Layer.Name);
        AssignIfChanged(source.Color, CadDocumentImporter.ConvertColor(target.Color), () => target.Color = ToColor(source.Color));
        if (!string.Equals(source.LineTypeName, target.LineType?.Name ?? StringTable.GetString12(), StringComparison.OrdinalIgnoreCase))
            target.LineType = GetLineTypeOrDefault(source.LineTypeName);
        AssignIfChanged(source.LineWeight, CadDocumentImporter.ConvertLineWeight(target.LineWeight), () => target.LineWeight = ToLineWeight(source.LineWeight));
        // A target scale of zero or less is read as 1 for the comparison.
        AssignIfChanged(source.LineTypeScale, target.LineTypeScale > 0.0 ? target.LineTypeScale : 1.0, () => target.LineTypeScale = source.LineTypeScale);
        AssignIfChanged(source.IsInvisible, target.IsInvisible, () => target.IsInvisible = source.IsInvisible);
        AssignIfChanged(source.Transparency, CadDocumentImporter.ConvertTransparency(target.Transparency), () => target.Transparency = ConvertTransparency(source.Transparency));
        // Application data is written on every call, whether or not any other property changed.
        AppDataBridge.WriteAppData(source, target);
    }
}
