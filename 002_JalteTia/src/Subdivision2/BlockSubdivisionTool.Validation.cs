/*
 * Runs a series of independent checks over a subdivision drawing and collects every finding as a
 * ReportIssue. It checks quadra length, lot angles, depth and corner count, how the gleba area
 * splits into parts, lot labels and signatures, quadra, street and zone labels, and repeated
 * dimensions. When a gleba exists it also writes an area breakdown into the caller's summary
 * object. One EntityMeasureProjector carries the context, the document and a tolerance taken from
 * the annotation scale. The later checks use it to measure text and to offset label boxes, so it
 * must be set up before the labels are measured. The labels list is built once and then filtered
 * by several later checks.
 */
using System.Text.Json.Nodes;
using Localization;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Overlay;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using Entity = JalteTia.Core.Entities.Entity;
using Dimension = JalteTia.Core.Entities.Dimension;
using JalteTia.Editor.Lots;

namespace Subdivision2;

internal static partial class BlockSubdivisionTool
{
    /// <summary>
    /// Each check only appends to the issues list, and none of them stops the others, so one
    /// drawing can get many issues of different kinds. The summary is changed only inside the gleba
    /// branch.
    /// </summary>
    internal static List<ReportIssue> ValidateSubdivision(MeasureContext context, JsonObject summary)
    {
        var projector = new EntityMeasureProjector();
        projector.Context = context;
        // Later steps read the document through projector.Document, so it must be set here before
        // the tolerance and the measuring calls.
        projector.Document = projector.Context.D;
        var parameters = projector.Context.P;
        var issues = new List<ReportIssue>();
        // The base size is the attribute value if one is found, otherwise the document's default
        // insert scale. It is then multiplied by the paper scale.
        double? annotationHeight = ReadNumericAttribute(projector.Document);
        double tolerance = (annotationHeight ?? BlockTools.GetDefaultInsertScale(projector.Document)) * AnnotationExport.GetPaperScale(projector.Document);
        // The projector keeps half of that product. For example, a height of 2.5 at paper scale 1
        // gives a tolerance of 2.5 and a projector tolerance of 1.25.
        projector.Tolerance = 0.5 * tolerance;
        var glebaBoundary = projector.Context.Gleba?.Boundary;

        foreach (var (quadraLine, quadraPolygon) in projector.Context.Quadras)
        {
            // Item2 of the minimum bounding rectangle is used as the quadra length. The 0.01 slack
            // means that with BlockLength 200, a length of 200.005 passes and 200.02 is reported.
            double length = GeometryOps.MinimumRectangle(quadraPolygon.Shell.Coordinates.Select(DelegateCache.Instance.CoordinateToVector3)).Item2;
            if (length > parameters.BlockLength + 0.01)
            {
                issues.Add(new ReportIssue(
                    StringTable.GetString4294(),
                    new SingleItemList<Entity>(quadraLine),
                    $"{StringTable.GetString4273()}{Schemas.JsonExtensions.ToInvariantString(quadraLine.Handle)}{StringTable.GetString1390()}{FormatNumber(length, 2)}{StringTable.GetString4295()}{FormatNumber(parameters.BlockLength, 2)}{StringTable.GetString2175()}",
                    StringTable.GetString4296(),
                    null));
            }
        }

        // These street shapes are used below to skip any lot that lies near a street polyline on
        // that layer.
        var streetShapes = PolylinesOnLayer(projector.Document, StringTable.GetString3879()).Select(DelegateCache.Instance.PolylineToSurface).ToList();

        foreach (var (lotLine, lotVertices, lotPolygon) in projector.Context.Lots)
        {
            var lot = new LotContext();
            lot.Polygon = lotPolygon;
            var block = new BlockContext();
            // If no quadra passes ContainsBufferedPoint, FirstOrDefault returns a default tuple
            // with a null Item1, and the lot skips all of the checks that follow.
            var quadra = projector.Context.Quadras.FirstOrDefault(lot.ContainsBufferedPoint);

            // A lot is checked only if it lies in a quadra, its polyline has no entry under that
            // app-data key, and no street shape is near it.
            if (quadra.Item1 != null
                && lotLine.GetAppData(StringTable.GetString3887()) == null
                && !streetShapes.Exists(lot.IsNearPolygon))
            {
                block.Geometry = GetStreetGeometry(projector.Context, quadra.Item1, quadra.Item2);
                // Each segment tuple holds a start point, an end point and a flag in Item3. The
                // flag decides which neighbours take part in the angle and corner checks.
                block.Segments = EnumerateVertexSegments(lotLine).ToList();
                int count = block.Segments.Count;
                string? angleIssue = null;

                // The loop stops at the first bad angle, so each lot gets at most one angle issue.
                for (int i = 0; i < count && angleIssue == null; i++)
                {
                    if (block.IsLongSegmentNearGeometry(i))
                    {
                        // The indices wrap around the closed ring. With 4 segments, i = 0 gives
                        // previous = 3 and next = 1.
                        int previous = (i + count - 1) % count;
                        int next = (i + 1) % count;
                        // Each entry measures the angle at the shared corner of segment i, between
                        // its other end and the far end of the neighbour. For the previous
                        // neighbour, the corner is the start of segment i.
                        foreach (var (neighbour, corner, far, other) in new[]
                        {
                            (previous, block.Segments[i].Item1, block.Segments[previous].Item1, block.Segments[i].Item2),
                            (next, block.Segments[i].Item2, block.Segments[next].Item2, block.Segments[i].Item1),
                        })
                        {
                            // A neighbour counts only if it is flagged, is not itself a long
                            // segment near the street geometry, and does not continue in a
                            // straight line.
                            if (block.Segments[neighbour].Item3 && !block.IsLongSegmentNearGeometry(neighbour) && !IsStraightAngle(far, corner, other))
                            {
                                double angle = VertexAngle(corner, other, far);
                                // Angles from 60 to 120 degrees pass, with 0.01 of slack. So
                                // 59.995 passes and 59.98 is reported.
                                if (angle < 60 - 0.01 || angle > 120 + 0.01)
                                {
                                    angleIssue = $"{StringTable.GetString2775()}{Schemas.JsonExtensions.ToInvariantString(lotLine.Handle)}{StringTable.GetString4297()}{FormatNumber(angle, 1)}{StringTable.GetString4298()}{DefaultAreaMin.ToString(StringTable.GetString17())}{StringTable.GetString4299()}{DefaultDepth.ToString(StringTable.GetString17())}{StringTable.GetString4300()}";
                                    // The break leaves the neighbour loop, and the angleIssue test
                                    // in the outer for condition then ends the segment loop.
                                    break;
                                }
                            }
                        }
                    }
                }
                if (angleIssue != null)
                    issues.Add(new ReportIssue(StringTable.GetString3883(), new SingleItemList<Entity>(lotLine), angleIssue, StringTable.GetString4301(), null));

                var direction = Subdivision.MainDirection(quadra.Item2);
                // When the street geometry is empty the frontage is 0, and the depth check below
                // is skipped by its frontage > 1e-3 guard.
                double frontage = block.Geometry.IsEmpty ? 0 : Subdivision.StreetFrontage(lotVertices, block.Geometry, direction);
                block.Axis = Subdivision.Perp(direction);
                // The depth is the largest ProjectOnAxis value over the lot vertices minus the
                // smallest ProjectOnAxisAlt value. The axis is perpendicular to the quadra's main
                // direction.
                double depth = lotVertices.Max(block.ProjectOnAxis) - lotVertices.Min(block.ProjectOnAxisAlt);
                // A lot is reported when its depth is more than six times its frontage. With a
                // frontage of 10, a depth of 60.0005 passes and 61 is reported.
                if (frontage > 1e-3 && depth > 6.0 * frontage + 1e-3)
                    issues.Add(new ReportIssue(StringTable.GetString3883(), new SingleItemList<Entity>(lotLine),
                        $"{StringTable.GetString2775()}{Schemas.JsonExtensions.ToInvariantString(lotLine.Handle)}{StringTable.GetString4302()}{FormatNumber(depth, 2)}{StringTable.GetString4303()}{FormatNumber(frontage, 2)}{StringTable.GetString4304()}{6.0.ToString(StringTable.GetString17())}{StringTable.GetString1126()}",
                        StringTable.GetString4305(), null));

                // A vertex counts as a corner unless both of its segments are flagged and the turn
                // is straight. A plain rectangle gives 4, and a collinear vertex between two
                // flagged segments adds nothing.
                int corners = 0;
                for (int k = 0; k < count; k++)
                {
                    var before = block.Segments[(k + count - 1) % count];
                    var current = block.Segments[k];
                    corners += before.Item3 && current.Item3 && IsStraightAngle(before.Item1, current.Item1, current.Item2) ? 0 : 1;
                }
                // Lots with more than 5 corners are reported only when they touch neither the
                // gleba boundary nor a zone.
                if (corners > 5 && !TouchesBoundaryOrZone(lot.Polygon, glebaBoundary, projector.Context.Zones))
                    issues.Add(new ReportIssue(StringTable.GetString3883(), new SingleItemList<Entity>(lotLine),
                        $"{StringTable.GetString2775()}{Schemas.JsonExtensions.ToInvariantString(lotLine.Handle)}{StringTable.GetString1390()}{corners}{StringTable.GetString4306()}{5}{StringTable.GetString1126()}",
                        StringTable.GetString4307(), null));
            }
        }

        var gleba = projector.Context.Gleba;
        if (gleba != null)
        {
            // The union is null when there are no quadras, and the difference step below then
            // leaves the gleba unchanged.
            Geometry? quadraUnion = projector.Context.Quadras.Count > 0 ? GeometryOps.Union(projector.Context.Quadras.Select(DelegateCache.Instance.QuadraPolygon)) : null;
            var zoneParts = projector.Context.Zones.SelectMany(DelegateCache.Instance.ExplodeGeometry).ToList();
            Geometry? zoneUnion = zoneParts.Count > 0 ? GeometryOps.Union(zoneParts) : null;
            // A union that is not polygonal is split into its parts and unioned again, so that
            // only polygonal geometry is used in the difference.
            if (zoneUnion != null && zoneUnion is not (Polygon or MultiPolygon))
            {
                var flattened = FlattenGeometries(zoneUnion).ToList();
                zoneUnion = flattened.Count > 0 ? GeometryOps.Union(flattened) : null;
            }
            // The remainder is the gleba minus all quadras and minus all zones. What is left is
            // either covered by other known geometry or counted as a gap.
            Geometry remainder = gleba;
            if (quadraUnion != null) remainder = GeometryOps.Overlay(remainder, quadraUnion, SpatialFunction.Difference);
            if (zoneUnion != null) remainder = GeometryOps.Overlay(remainder, zoneUnion, SpatialFunction.Difference);
            var knownGeometries = GetGeometries(projector.Document);
            double matchedArea = 0, gapArea = 0;
            // A region that intersects any known geometry adds to matchedArea. Any other region is
            // a gap, and a gap larger than 1 square unit is also reported at an interior point.
            foreach (var region in GeometryOps.Regions(remainder))
            {
                var parcel = new ParcelContext2();
                parcel.Polygon = GeometryOps.Polygon(region.Shell, region.Holes);
                if (knownGeometries.Exists(parcel.Intersects3))
                    matchedArea += region.Area;
                else
                {
                    gapArea += region.Area;
                    if (region.Area > 1.0)
                    {
                        var point = new Vector3d(parcel.Polygon.InteriorPoint.X, parcel.Polygon.InteriorPoint.Y, 0);
                        issues.Add(new ReportIssue(StringTable.GetString4308(), Array.Empty<Entity>(),
                            $"{StringTable.GetString4309()}{FormatNumber(region.Area, 2)}{StringTable.GetString4310()}{FormatNumber(point.X, 2)}{StringTable.GetString205()}{FormatNumber(point.Y, 2)}{StringTable.GetString1126()}",
                            StringTable.GetString4311(), point));
                    }
                }
            }
            double lotArea = projector.Context.Lots.Sum(DelegateCache.Instance.GetPolygonArea);
            // Quadra area minus lot area is what the lots leave uncovered. The summary shows it
            // clamped to zero, but the total below uses the unclamped value, so lot area plus this
            // remainder equals the full quadra area.
            double quadraRemainder = projector.Context.Quadras.Sum(DelegateCache.Instance.GetPolygonArea) - lotArea;
            var areas = new JsonObject
            {
                [StringTable.GetString2755()] = FormatNumber(lotArea, 2),
                [StringTable.GetString4312()] = FormatNumber(Math.Max(0, quadraRemainder), 2),
                [StringTable.GetString4313()] = FormatNumber(matchedArea, 2),
            };
            double zoneTotal = 0;
            // Zones are grouped by label text, and each group's area is the area of its own union.
            // If two groups of 100 and 50 share 10, the zone union is 140, zoneTotal is 150 and
            // the overlap is 10.
            foreach (var group in projector.Context.Zones.GroupBy(DelegateCache.Instance.GetLabelText))
            {
                double groupArea = GeometryOps.Union(group.Select(DelegateCache.Instance.GetLabelGeometry)).Area;
                zoneTotal += groupArea;
                areas[group.Key] = FormatNumber(groupArea, 2);
            }
            double overlap = zoneUnion == null ? 0 : zoneTotal - zoneUnion.Area;
            areas[StringTable.GetString4169()] = FormatNumber(gapArea, 2);
            // The total adds lots, quadra remainder, matched area, the zone union and the gaps. It
            // should match the gleba area when these parts do not overlap.
            double total = lotArea + quadraRemainder + matchedArea + (zoneUnion != null ? zoneUnion.Area : 0) + gapArea;
            areas[StringTable.GetString4314()] = FormatNumber(total, 2);
            areas[StringTable.GetString1031()] = FormatNumber(gleba.Area, 2);
            summary[StringTable.GetString4315()] = areas;
            // An issue is raised when the total differs from the gleba area by more than 1, or
            // when zones overlap by more than 1. The overlap text is appended only in the second
            // case.
            if (Math.Abs(total - gleba.Area) > 1 || overlap > 1)
                issues.Add(new ReportIssue(StringTable.GetString4316(), Array.Empty<Entity>(),
                    $"{StringTable.GetString4317()}{FormatNumber(total, 2)}{StringTable.GetString4318()}{FormatNumber(gleba.Area, 2)}{StringTable.GetString2155()}" +
                        (overlap > 1 ? StringTable.GetString208() + FormatNumber(overlap, 2) + StringTable.GetString4319() : StringTable.GetString165()),
                    StringTable.GetString4320(), null));
        }

        // Each label tuple holds the text entity in Item1, its text in Item2 and its measured box
        // in Item3. Entities whose measurement yields no points are dropped.
        var labels = projector.Document.CurrentSpace.Entities
            .Where(DelegateCache.Instance.IsVisibleTextEntity2)
            .Select(projector.MeasureEntity)
            .Where(DelegateCache.Instance.HasPoints)
            .Select(DelegateCache.Instance.AsLabelTuple)
            .ToList();
        var lotInserts = projector.Document.CurrentSpace.Entities.OfType<Insert>().Where(DelegateCache.Instance.IsLotBlockInsert).ToList();
        // Outlines combine the measured attributes of lot block inserts with the unmasked labels.
        // The quadra label check compares each label box against them.
        var outlines = lotInserts.SelectMany(projector.MeasureAttributes)
            .Concat(labels.Where(DelegateCache.Instance.IsUnmaskedLabel).Select(DelegateCache.Instance.WithoutLabel))
            .Where(DelegateCache.Instance.HasPoints)
            .Select(DelegateCache.Instance.AsPointTuple)
            .ToList();
        // This holds the handles that some entity's label record points to through a matching key.
        // A lot whose handle is in this set counts as labelled.
        var labeledHandles = projector.Document.CurrentSpace.Entities.Select(LotRecord.Label).Where(DelegateCache.Instance.HasMatchingKey).Select(DelegateCache.Instance.GetKeyHandle).ToHashSet();

        foreach (var (lotLine, _, lotPolygon) in projector.Context.Lots)
        {
            var insertFilter = new InsertContainsFilter();
            insertFilter.Polygon = lotPolygon;
            // A missing-label issue needs at least one quadra, a lot handle that no label points
            // to, and no lot block insert with its insert point inside the lot.
            if (projector.Context.Quadras.Count > 0 && !labeledHandles.Contains(lotLine.Handle) && !lotInserts.Exists(insertFilter.ContainsInsertPoint))
            {
                issues.Add(new ReportIssue(StringTable.GetString4321(), new SingleItemList<Entity>(lotLine),
                    StringTable.GetString2775() + global::Schemas.JsonExtensions.ToInvariantString(lotLine.Handle) + StringTable.GetString4322(), StringTable.GetString4323(),
                    null));
            }
            // The signature check runs only for lots that have a record with a non-empty
            // signature. It compares the stored record with an outline rebuilt from the polyline
            // at 0.01.
            if (lotLine != null && LotRecord.Of(lotLine) is { } record)
            {
                string signature = record.Signature;
                if (signature != null && signature.Length > 0)
                {
                    var outline = LotOutline.FromPolyline(lotLine, 0.01);
                    if (outline != null && !LotLabeling.SameGeometry(record, outline))
                    {
                        issues.Add(new ReportIssue(StringTable.GetString4324(), new SingleItemList<Entity>(lotLine),
                            StringTable.GetString2775() + record.Number + StringTable.GetString4325(), StringTable.GetString4326(),
                            null));
                    }
                }
            }
        }

        // The issue lists at most the first 20 orphans, but its message gives the full count.
        var orphans = LotLabeling.Orphans(projector.Document);
        if (orphans.Count > 0)
            issues.Add(new ReportIssue(StringTable.GetString4327(),
                new ReadOnlyListView<Entity>(new List<Entity>(orphans.Take(20))),
                $"{orphans.Count}{StringTable.GetString4328()}", StringTable.GetString4329(),
                null));

        var quadraLabels = labels.Where(DelegateCache.Instance.HasLabelPrefix).ToList();
        var skipLayer = projector.Document.Layers[StringTable.GetString4330()];
        // Quadras are skipped only when the named layer exists and is turned off. A missing layer
        // skips none.
        projector.SkipFilter = skipLayer != null && !skipLayer.IsOn;
        foreach (var (quadraLine, quadraPolygon) in projector.Context.Quadras.Where(projector.IsNotSkipped))
        {
            var quadraFilter = new PolygonFilter();
            quadraFilter.Polyline = quadraLine;
            quadraFilter.Boundary = quadraPolygon;
            var frontage = new FrontageContext();
            // The labels for a quadra are the prefixed labels whose centre lies inside its
            // outline.
            var matches = quadraLabels.Where(quadraFilter.ContainsCentre).ToList();
            if (matches.Count == 0)
            {
                bool labelledElsewhere = quadraLabels.Exists(quadraFilter.MatchesQuadraHandle);
                // An unlabelled quadra is reported only if no prefixed label refers to its handle
                // elsewhere and at least 6 lot centres fall inside it.
                if (!labelledElsewhere && projector.Context.Lots.Count(quadraFilter.ContainsCentre) >= 6)
                    issues.Add(new ReportIssue(StringTable.GetString3990(), new SingleItemList<Entity>(quadraFilter.Polyline),
                        StringTable.GetString4273() + global::Schemas.JsonExtensions.ToInvariantString(quadraFilter.Polyline.Handle) + StringTable.GetString4331(), StringTable.GetString4332(),
                        null));
            }
            else
            {
                if (matches.Count > 1)
                {
                    // For duplicates, the quadra and every label after the first are attached. The
                    // first label is kept and checked below.
                    var duplicates = new List<Entity> { quadraFilter.Polyline };
                    duplicates.AddRange(matches.Skip(1).Select(DelegateCache.Instance.LabelEntity));
                    issues.Add(new ReportIssue(StringTable.GetString3990(), new ReadOnlyListView<Entity>(duplicates),
                        $"{StringTable.GetString4273()}{Schemas.JsonExtensions.ToInvariantString(quadraFilter.Polyline.Handle)}{StringTable.GetString4333()}{matches.Count}{StringTable.GetString4334()}",
                        StringTable.GetString4335(), null));
                }
                var label = matches[0];
                var quadraVertices = ReadClosedVertices(quadraFilter.Polyline);
                // The orientation, overlap and outline checks run only when ValidateLotCoverage
                // returns false for the quadra's closed vertices.
                if (!ValidateLotCoverage(projector.Document, quadraVertices))
                {
                    // The frontage Tolerance field is reused here to hold the label's angle in
                    // degrees. IsAngleMatch compares this angle with the segment angles.
                    frontage.Tolerance = LineAngleDegrees(label.Item3);
                    frontage.Region = GetStreetGeometry(projector.Context, quadraFilter.Polyline, quadraFilter.Boundary);
                    // These are the angles of the quadra segments whose midpoints lie near the
                    // street region.
                    var angles = EnumerateVertexSegments(quadraFilter.Polyline).Where(frontage.IsNearSegmentMidpoint).Select(DelegateCache.Instance.SegmentAngleDegrees).ToList();
                    bool hasRecord = QuadraRecord.Of(label.Item1) != null;
                    if (!hasRecord)
                    {
                        issues.Add(new ReportIssue(StringTable.GetString3990(), new SingleItemList<Entity>(label.Item1),
                            StringTable.GetString4336() + label.Item2 + StringTable.GetString4337(), StringTable.GetString4338(), null));
                    }
                    else if (!AreAnglesParallel(frontage.Tolerance, 0, 1)
                        && !angles.Exists(frontage.IsAngleMatch)
                        && !AreAnglesParallel(frontage.Tolerance, LotGeometry.MinimumRectangle(new ReadOnlyArray<Vector3d>(quadraVertices.ToArray())).Item1 * 180 / Math.PI, 1))
                    {
                        issues.Add(new ReportIssue(StringTable.GetString3990(), new SingleItemList<Entity>(label.Item1),
                            $"{StringTable.GetString4336()}{label.Item2}{StringTable.GetString4339()}{FormatNumber(frontage.Tolerance, 1)}{StringTable.GetString4340()}", StringTable.GetString4341(), null));
                    }
                    // The label box must not overlap the quadra outline. If it does, both the
                    // label and the quadra are attached.
                    if (!PolygonMath.AreDisjoint(quadraVertices, label.Item3))
                    {
                        issues.Add(new ReportIssue(StringTable.GetString3990(), new ReadOnlyArray<Entity>(new Entity[] { label.Item1, quadraFilter.Polyline }),
                            StringTable.GetString4336() + label.Item2 + StringTable.GetString4342(), StringTable.GetString4343(), null));
                    }
                    // The reference quad is the label box offset by the projector tolerance.
                    // Outlines whose points overlap it count as overlapping, and repeats are
                    // removed by Distinct.
                    frontage.ReferencePoints = OffsetQuad(label.Item3, projector.Tolerance);
                    // Distinct keeps each overlapping entity once, even if several of its outlines
                    // hit the reference quad.
                    var overlapping = outlines.Where(frontage.IsSameFrontage).Select(DelegateCache.Instance.PointsEntity).Distinct().ToList();
                    if (overlapping.Count > 0)
                    {
                        var shown = new List<Entity> { label.Item1 };
                        // The label is shown with at most four overlapping entities, while the
                        // message states the full count.
                        shown.AddRange(overlapping.Take(4));
                        issues.Add(new ReportIssue(StringTable.GetString3990(), new ReadOnlyListView<Entity>(shown),
                            $"{StringTable.GetString4336()}{label.Item2}{StringTable.GetString4344()}{overlapping.Count}{StringTable.GetString4345()}{FormatNumber(0.5, 1)}{StringTable.GetString4346()}",
                            StringTable.GetString4347(), null));
                    }
                }
            }
        }

        // Street checks use the labels selected by IsUnlabeledEntity.
        var streetLabels = labels.Where(DelegateCache.Instance.IsUnlabeledEntity).ToList();
        foreach (var (streetKey, streetShape) in GetNamedGeometries(projector.Document))
        {
            var street = new HandleFilter();
            street.Handle = streetKey;
            street.Shape = streetShape;
            var segment = new SegmentContext();
            segment.Matcher = street;
            // Without a gleba, every named street is checked. Otherwise only streets that
            // intersect the gleba are checked.
            if (projector.Context.Gleba == null || projector.Context.Gleba.Intersects(segment.Matcher.Shape))
            {
                double streetLength = segment.Matcher.Shape.Length;
                // Streets shorter than 40 are skipped. A NaN length is not less than 40, so it is
                // not skipped.
                if (!(streetLength < 40))
                {
                    // First throws if no entity in the current space matches the street handle.
                    var streetEntity = projector.Document.CurrentSpace.Entities.First(segment.Matcher.MatchesHandle);
                    segment.DistanceTolerance = 0.75 * parameters.StreetWidth;
                    segment.Vertices = segment.Matcher.Shape.Coordinates;
                    var nearby = streetLabels.Where(segment.MatchesAngle).ToList();
                    // One label is required up to DefaultBlockLength, plus one for each further
                    // full block length. If DefaultBlockLength were 100, a street of 250 would
                    // need 1 + floor(150 / 100) = 2 labels.
                    int required = 1 + (int)Math.Floor(Math.Max(0, streetLength - DefaultBlockLength) / DefaultBlockLength);
                    if (nearby.Count < required)
                    {
                        string text;
                        // The message gives found and required counts only when some labels exist.
                        // The other text covers a street with no labels at all.
                        if (nearby.Count != 0)
                            text = $"{StringTable.GetString4349()}{segment.Matcher.Handle}{StringTable.GetString1043()}{FormatNumber(streetLength, 0)}{StringTable.GetString4350()}{nearby.Count}{StringTable.GetString4351()}{required}{StringTable.GetString4352()}{DefaultBlockLength.ToString(StringTable.GetString17())}{StringTable.GetString3283()}";
                        else
                            text = $"{StringTable.GetString4349()}{segment.Matcher.Handle}{StringTable.GetString1043()}{FormatNumber(streetLength, 0)}{StringTable.GetString4353()}";
                        issues.Add(new ReportIssue(StringTable.GetString4348(), new SingleItemList<Entity>(streetEntity), text, StringTable.GetString4354(), null));
                    }
                    // Each unmasked label near the street gets its own issue, separate from the
                    // count check.
                    foreach (var item in nearby.Where(DelegateCache.Instance.IsUnmaskedText))
                    {
                        issues.Add(new ReportIssue(StringTable.GetString4348(), new SingleItemList<Entity>(item.Item1),
                            StringTable.GetString4355() + item.Item2 + StringTable.GetString4356(), StringTable.GetString4357(), null));
                    }
                }
            }
        }

        // These lines are the candidate edges used by the zone label check to accept a label that
        // sits outside its zone.
        var lines = projector.Document.CurrentSpace.Entities.OfType<Line>().ToList();
        foreach (var (zoneKey, zoneEntity, zoneGeometry) in projector.Context.Zones)
        {
            var zone = new NearestCentreFilter();
            zone.Context = projector;
            zone.Key = zoneKey;
            zone.Geometry = zoneGeometry;
            var match = new LineMatchFilter();
            match.Lookup = zone;
            match.Vertices = ReadClosedVertices(zoneEntity);
            double zoneArea = PolygonMath.Area(match.Vertices);
            // The zone area, formatted to two decimals, is the text that MatchesLabel looks for.
            // When several labels match, the one whose centre is nearest the zone wins.
            match.Prefix = FormatNumber(zoneArea, 2);
            match.Tuple = labels.Where(match.MatchesLabel).OrderBy(match.Lookup.CentreDistance).FirstOrDefault();
            // A default tuple with a null entity means no label carried this zone's area.
            if (match.Tuple.Item1 == null)
            {
                issues.Add(new ReportIssue(StringTable.GetString4358(), new SingleItemList<Entity>(zoneEntity),
                    $"{categoryLabels[match.Lookup.Key]}{StringTable.GetString170()}{Schemas.JsonExtensions.ToInvariantString(zoneEntity.Handle)}{StringTable.GetString1043()}{match.Prefix}{StringTable.GetString4359()}",
                    StringTable.GetString4360(), null));
            }
            else
            {
                // The first test passes when the zone outline and the label box, grown by the
                // projector tolerance, are disjoint. The second passes when the label box does not
                // overlap the zone and some line matches an edge. An issue is raised only when
                // both tests fail.
                bool inside = PolygonMath.AreDisjoint(match.Vertices, OffsetQuad(match.Tuple.Item3, match.Lookup.Context.Tolerance));
                bool touching = !PolygonMath.ConvexPolygonsOverlap(match.Vertices, match.Tuple.Item3, 1e-09) && lines.Exists(match.MatchesEdge);
                if (!inside && !touching)
                {
                    issues.Add(new ReportIssue(StringTable.GetString4358(), new ReadOnlyArray<Entity>(new Entity[] { match.Tuple.Item1, zoneEntity }),
                        $"{StringTable.GetString4361()}{match.Tuple.Item2.Replace('\n', ' ')}{StringTable.GetString4362()}{FormatNumber(0.5, 1)}{StringTable.GetString4346()}",
                        StringTable.GetString4363(), null));
                }
            }
        }

        // Only linear dimensions are checked for repeats.
        var dimensions = projector.Document.CurrentSpace.Entities.OfType<Dimension>().Where(DelegateCache.Instance.IsLinearDimension).ToList();
        foreach (var (quadraLine, quadraPolygon) in projector.Context.Quadras)
        {
            var filter = new DimensionFilter();
            var mainDirection = Subdivision.MainDirection(quadraPolygon);
            filter.Direction = Subdivision.Perp(mainDirection);
            // The quadra is buffered by 0.5 so that dimensions drawn just outside its edge still
            // count as aligned.
            filter.Geometry = quadraPolygon.Buffer(0.5);
            var aligned = dimensions.Where(filter.IsAlignedDimension).ToList();
            // Dimensions are grouped by their measured key, and CountGroup picks which groups are
            // reported. Each report attaches up to six entries after the first.
            foreach (var group in aligned.GroupBy(filter.MeasureDimension).Where(DelegateCache.Instance.CountGroup))
            {
                var repeated = new List<Entity>();
                repeated.AddRange(group.Skip(1).Take(6));
                issues.Add(new ReportIssue(StringTable.GetString4364(), new ReadOnlyListView<Entity>(repeated),
                    $"{StringTable.GetString4365()}{FormatNumber(group.Key.Item1, 2)}{StringTable.GetString4366()}{group.Count()}{StringTable.GetString4367()}{Schemas.JsonExtensions.ToInvariantString(quadraLine.Handle)}{StringTable.GetString165()}",
                    StringTable.GetString4368(), null));
            }
        }
        // The list is empty when no check found anything.
        return issues;
    }
}
