/*
 * Converts core drawing entities into ACadSharp entities and rebuilds the entity order of a block
 * record after conversion. ConvertSlotEntity handles the common geometry and single-line text
 * itself and hands every other type to ConvertEntity; for the types it handles, it then copies
 * shared properties only where they differ from the by-layer defaults. It reuses the last layer
 * and text style it resolved, caching them in the fields currentLayer, currentCadLayer,
 * currentTextStyle and currentCadTextStyle. BlockAttachment tracks which converted entity fills
 * each slot of a block's order, and RebuildBlockEntities uses those slots to reorder the record
 * and record what still needs processing. The small applier and binding classes each copy one
 * source property onto a target per method, so callers can run them selectively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using JalteTia.Core.Colors;
using JalteTia.Core.Geometry;

namespace CadConversion;

internal sealed partial class DrawingConverter
{
    /// <summary>
    /// Maps one core entity to a new ACadSharp entity and attaches layer, color, line type, line
    /// weight, scale, visibility, transparency and app data. Only values that differ from the
    /// by-layer or default state are written, so the target keeps its own defaults otherwise.
    /// </summary>
    private Entity ConvertSlotEntity(JalteTia.Core.Entities.Entity entity)
    {
        Entity result;
        switch (entity)
        {
            case JalteTia.Core.Entities.Line e:
                result = new Line
                {
                    StartPoint = ToXyz(e.Start),
                    EndPoint = ToXyz(e.End),
                };
                break;
            case JalteTia.Core.Entities.Arc e:
                result = new Arc
                {
                    Center = ToXyz(e.Center),
                    Radius = e.Radius,
                    Normal = ToXyz(e.Normal),
                    StartAngle = e.StartAngle,
                    EndAngle = e.EndAngle,
                };
                break;
            case JalteTia.Core.Entities.Circle e:
                result = new Circle
                {
                    Center = ToXyz(e.Center),
                    Radius = e.Radius,
                    Normal = ToXyz(e.Normal),
                };
                break;
            case JalteTia.Core.Entities.Point e:
                result = new Point { Location = ToXyz(e.Location) };
                break;
            // Only lightweight polylines are built here; polylines of any other kind fall through
            // to the default case.
            case JalteTia.Core.Entities.Polyline { Kind: JalteTia.Core.Entities.PolylineKind.Lightweight } e:
                {
                    var polyline = new LwPolyline
                    {
                        IsClosed = e.IsClosed,
                        ConstantWidth = e.ConstantWidth,
                        Elevation = e.Elevation,
                        Normal = ToXyz(e.Normal)
                    };
                    // Line type generation is a flag bit on the target, so it is OR-ed in rather
                    // than assigned.
                    if (e.LineTypeGeneration)
                    {
                        polyline.Flags |= LwPolylineFlags.Plinegen;
                    }
                    // Presizing the vertex list avoids repeated regrowth for long polylines.
                    polyline.Vertices.Capacity = e.Vertices.Count;
                    foreach (var vertex in e.Vertices)
                    {
                        // Vertices take only X and Y; the shared Elevation set above carries the
                        // height.
                        polyline.Vertices.Add(new LwPolyline.Vertex(vertex.Location.X, vertex.Location.Y)
                        {
                            Bulge = vertex.Bulge,
                            StartWidth = vertex.StartWidth,
                            EndWidth = vertex.EndWidth,
                        });
                    }
                    result = polyline;
                    break;
                }
            // The exact type check keeps subclasses of Text out of this branch, so they reach
            // ConvertEntity in the default case instead.
            case JalteTia.Core.Entities.Text e when e.GetType() == typeof(JalteTia.Core.Entities.Text):
                var text = new TextEntity
                {
                    InsertPoint = ToXyz(e.InsertPoint),
                    Height = e.Height,
                    Rotation = e.Rotation,
                    WidthFactor = e.WidthFactor,
                    ObliqueAngle = e.ObliqueAngle,
                    Normal = ToXyz(e.Normal),
                    HorizontalAlignment = ToHorizontalAlignment(e.HorizontalAlignment),
                    VerticalAlignment = ToVerticalAlignment(e.VerticalAlignment),
                    Mirror = (e.IsBackward ? TextMirrorFlag.Backward : TextMirrorFlag.None) |
                        (e.IsUpsideDown ? TextMirrorFlag.UpsideDown : TextMirrorFlag.None),
                };
                // An empty source value is not assigned, leaving the TextEntity's own default
                // value in place.
                if (e.Value.Length > 0)
                {
                    text.Value = e.Value;
                }
                // The alignment point is copied only when the source marks it as used.
                if (e.UsesAlignmentPoint)
                {
                    text.AlignmentPoint = ToXyz(e.AlignmentPoint);
                }

                {
                    var style = e.Style;
                    if (style is not null)
                    {
                        // The resolved style is cached by reference, so a run of texts that share
                        // one style object calls GetTextStyle once; the lookup is repeated if the
                        // style changes or nothing is cached yet.
                        if (!ReferenceEquals(style, currentTextStyle) || currentCadTextStyle is null)
                        {
                            currentTextStyle = style;
                            currentCadTextStyle = GetTextStyle(style.Name);
                        }

                        text.Style = currentCadTextStyle;
                    }
                }
                result = text;
                break;
            default:
                // Returns directly, so none of the shared property copying below runs for types
                // handled by ConvertEntity.
                return ConvertEntity(entity);
        }

        // The same reference cache as for text styles: consecutive entities on one layer reuse the
        // resolved CAD layer instead of calling GetOrAddLayer again.
        if (!ReferenceEquals(entity.Layer, currentLayer) || currentCadLayer is null)
        {
            currentLayer = entity.Layer;
            currentCadLayer = GetOrAddLayer(entity.Layer.Name);
        }

        result.Layer = currentCadLayer;
        if (!entity.Color.Equals(CadColor.ByLayer))
        {
            result.Color = ToColor(entity.Color);
        }
        if (!JalteTia.Core.Model.LineType.IsByLayer(entity.LineTypeName))
        {
            result.LineType = GetLineTypeOrDefault(entity.LineTypeName);
        }
        if (!entity.LineWeight.Equals(JalteTia.Core.Model.LineWeight.ByLayer))
        {
            result.LineWeight = ToLineWeight(entity.LineWeight);
        }
        // This is an exact comparison, so any scale other than exactly 1 is written, for example
        // 0.9999999.
        if (entity.LineTypeScale != 1)
        {
            result.LineTypeScale = entity.LineTypeScale;
        }
        if (entity.IsInvisible)
        {
            result.IsInvisible = true;
        }
        if (!entity.Transparency.Equals(CadTransparency.ByLayer))
        {
            result.Transparency = ConvertTransparency(entity.Transparency);
        }
        // App data is written only when the entity carries at least one entry.
        if (entity.AppData is { Count: > 0 } data)
        {
            AppDataBridge.WriteAppData(entity, result);
        }

        return result;
    }

    /// <summary>
    /// Looks up a property of Leader by a name taken from the string table and keeps its setter,
    /// including a non-public one. The result is null if no such property exists.
    /// </summary>
    private static readonly System.Reflection.MethodInfo annotationSetter =
        typeof(Leader).GetProperty(Resources.StringTable.GetString40())?.GetSetMethod(true);

    /// <summary>
    /// Per-block conversion state: it pairs the block's order of anchors with one slot per anchor,
    /// holding the converted entity placed there. It also holds the set of source entities still
    /// present, entities added outside the order, and a count of attached entities that
    /// RebuildBlockEntities adds to its expected total.
    /// </summary>
    private sealed class BlockAttachment(BlockRecordState lean, HashSet<JalteTia.Core.Entities.Entity> current)
    {
        /// <summary>
        /// Cursor into Lean.Order just past the last slot found by IndexOfSlot; it only moves
        /// forward on the fast path.
        /// </summary>
        private int scanPosition;
        /// <summary>
        /// Built lazily by GetEntityIndexMap on the first lookup that misses the cursor.
        /// </summary>
        private Dictionary<JalteTia.Core.Entities.Entity, int> entityIndexMap;
        private readonly BlockRecordState blockState = lean;
        private readonly System.Collections.Generic.List<Entity> addedEntities = [];
        private readonly HashSet<JalteTia.Core.Entities.Entity> currentEntities = current;
        /// <summary>
        /// One slot per entry of Lean.Order, indexed in parallel with it; null means no converted
        /// entity is placed there yet.
        /// </summary>
        private readonly Entity[] slotArray = new Entity[lean.Order.Count];
        private int attachedCount;
        public BlockRecordState Lean => blockState;

        public HashSet<JalteTia.Core.Entities.Entity> Current => currentEntities;

        public Entity[] Slots => slotArray;

        public int Attached
        {
            get { return attachedCount; }
            set { attachedCount = value; }
        }

        public List<Entity> Added => addedEntities;

        // Anchors are referenced in document order, so a monotonic cursor resolves them in amortized constant time.
        public int IndexOfSlot(JalteTia.Core.Entities.Entity entity)
        {
            // The fast path skips anchors that are not core entities and checks whether the next
            // core entity is the one requested.
            var order = Lean.Order;
            var i = scanPosition;
            while (i < order.Count && order[i] is not JalteTia.Core.Entities.Entity)
            {
                i++;
            }

            // A hit advances the cursor, so entities requested in order cost one step each.
            if (i < order.Count && order[i] == entity)
            {
                scanPosition = i + 1;
                return i;
            }

            // On a miss, the index map is consulted, and the index counts only if that slot is
            // still empty; the assignment moves the cursor to index + 1, and subtracting 1 returns
            // the index itself. For example, a map index of 7 with Slots[7] null sets scanPosition
            // to 8 and returns 7, while a filled slot or an unknown entity returns -1.
            return GetEntityIndexMap().TryGetValue(entity, out var index) && Slots[index] is null ? (scanPosition = index + 1) - 1 : -1;
        }

        /// <summary>
        /// Returns the converted entity in the slot of a source entity, or null if the entity is
        /// not in the order or its slot is empty.
        /// </summary>
        public Entity FindSlotEntity(JalteTia.Core.Entities.Entity entity) => GetEntityIndexMap().TryGetValue(entity, out var index) ? Slots[index] : null;

        private Dictionary<JalteTia.Core.Entities.Entity, int> GetEntityIndexMap()
        {
            if (entityIndexMap is null)
            {
                var order = Lean.Order;
                // Keys are compared by reference, and Lean.Rebuilt serves as a capacity hint. If
                // an entity appears twice in the order, the later index overwrites the earlier
                // one.
                entityIndexMap = new Dictionary<JalteTia.Core.Entities.Entity, int>(Lean.Rebuilt, ReferenceEqualityComparer.Instance);
                for (var i = 0; i < order.Count; i++)
                {
                    if (order[i] is JalteTia.Core.Entities.Entity link)
                    {
                        entityIndexMap[link] = i;
                    }
                }
            }

            return entityIndexMap;
        }
    }

    /// <summary>
    /// Rebuilds the record's entity list in the order given by Lean.Order, followed by the Added
    /// entities and then any leftovers, and stores in Lean.Pending what each position still needs.
    /// Entities whose Owner is not this record are left out of the order walk.
    /// </summary>
    private void RebuildBlockEntities(BlockAttachment p)
    {
        BlockRecordState lean = p.Lean;
        BlockRecord record = lean.Record;
        // For example, a record holding 3 entities with Attached at 2 expects 5 merged entries;
        // any other count triggers the leftover pass below.
        var expected = record.Entities.Count + p.Attached;
        var merged = new System.Collections.Generic.List<Entity>(expected);
        var pending = new System.Collections.Generic.List<object>(expected);
        var rebuilt = 0;
        for (var k = 0; k < lean.Order.Count; k++)
        {
            var anchor = lean.Order[k];
            if (anchor is JalteTia.Core.Entities.Entity source)
            {
                var entity = p.Slots[k];
                if (entity is not null && (object)entity.Owner == record)
                {
                    merged.Add(entity);
                    // Converted entities carrying an extension dictionary, extended data, reactors
                    // or an annotation role are linked to their source and kept as themselves in
                    // Pending; all others put their source in Pending and are counted as rebuilt.
                    if (entity.XDictionary is not null || entity.HasExtendedData || entity.Reactors.Any() ||
                        annotationTargets.Contains(entity))
                    {
                        conversionContext.Link(source, entity);
                        pending.Add(entity);
                    }
                    else
                    {
                        pending.Add(source);
                        rebuilt++;
                    }
                }
                else if (!p.Current.Contains(source))
                {
                    saveReport.Erased++;
                }
            }
            else if (anchor is Entity entity && (object)entity.Owner == record)
            {
                merged.Add(entity);
                pending.Add(entity);
            }
        }

        foreach (var addition in p.Added)
        {
            if ((object)addition.Owner == record)
            {
                merged.Add(addition);
                pending.Add(addition);
            }
        }

        // When the count is off, record entities not yet merged are appended in their existing
        // order; the reference set makes sure nothing is added twice.
        if (merged.Count != expected)
        {
            var seen = new HashSet<Entity>(merged, ReferenceEqualityComparer.Instance);
            foreach (var entity in record.Entities)
            {
                if (seen.Add(entity))
                {
                    merged.Add(entity);
                    pending.Add(entity);
                }
            }
        }
        // Lean.Pending keeps one entry per merged entity at the same position, and Lean.Rebuilt
        // becomes the capacity hint for the next index map.
        record.Entities.UmbrellaReorder(merged);
        lean.Pending = pending;
        lean.Rebuilt = rebuilt;
    }

    /// <summary>
    /// The first non-public instance field of LineType whose type is List&lt;LineType.Segment&gt;,
    /// matched through DelegateCache.IsSegmentListField. The result is null if no such field
    /// exists.
    /// </summary>
    private static readonly FieldInfo lineTypeSegmentsField =
        typeof(LineType).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .FirstOrDefault(DelegateCache.Shared.IsSegmentListField);

    /// <summary>
    /// Adds the layer name to ReservedNames, the line type name to ExistingNames, and the text
    /// style name of a TextEntity or MText to IgnoredNames. Each one is skipped when that reference
    /// is null.
    /// </summary>
    private static void CollectReferencedNames(Entity source, ref NameSets references)
    {
        if (source.Layer is { } layer)
        {
            references.ReservedNames.Add(layer.Name);
        }

        if (source.LineType is { } linetype)
        {
            references.ExistingNames.Add(linetype.Name);
        }

        switch (source)
        {
            case TextEntity { Style: { } textStyle }:
                references.IgnoredNames.Add(textStyle.Name);
                break;
            case MText { Style: { } textStyle2 }:
                references.IgnoredNames.Add(textStyle2.Name);
                break;
        }
    }

    /// <summary>
    /// A relative tolerance of 1e-9 is scaled by the magnitude of first, with a floor of 1. For
    /// example, 1000 and 1000.0000005 differ by 5e-7, which is within 1e-6, so they count as equal;
    /// near zero the tolerance is an absolute 1e-9.
    /// </summary>
    internal static bool AreNearlyEqual(double first, double second) =>
        Math.Abs(first - second) <= 1e-09 * Math.Max(1d, Math.Abs(first));

    /// <summary>
    /// A shared instance whose methods are small projections and predicates; the static Func fields
    /// are typed to hold delegates over them.
    /// </summary>
    [Serializable]
    private sealed class DelegateCache
    {
        public static readonly DelegateCache Shared = new();

        public static Func<(JalteTia.Core.Model.BlockDefinition, BlockRecord), (JalteTia.Core.Model.BlockDefinition, BlockRecord, IReadOnlyList<JalteTia.Core.Entities.Entity>)> blockWithDrawOrder;

        public static Func<(JalteTia.Core.Model.BlockDefinition, BlockRecord), int> blockEntityCount;

        public static Func<JalteTia.Core.Entities.Entity, ulong> entityHandle;

        public static Func<(Vector3d, Vector3d), bool> vectorsDiffer;

        public static Func<(double, double), CSMath.XY> toPoint2d;

        public static Func<(CSMath.XY, CSMath.XY), bool> pointsDiffer;

        public static Func<CurvePath, double> curveArea;

        public static Func<(CSMath.XY, Vector3d), bool> pointVectorDiffer;

        public static Func<ACadSharp.Entities.Hatch.BoundaryPath, IEnumerable<Entity>> boundaryEntities;

        public static Func<CurvePath, BoundingBox3d> curveExtents;

        public static Func<Vertex2D, bool> isNotSplineFrame2D;

        public static Func<Vertex3D, bool> isNotSplineFrame3D;

        public static Func<(JalteTia.Core.Model.LineTypeElement, JalteTia.Core.Model.LineTypeElement), bool> lineTypeElementsDiffer;

        public static Func<JalteTia.Core.Model.Layout, bool> layoutHasHandle;

        public static Func<JalteTia.Core.Model.PageSetup, string> pageSetupName;

        public static Func<JalteTia.Core.Model.Layout, bool> layoutIsAssigned;

        public static Func<JalteTia.Core.Model.Layout, ulong> layoutHandle;

        public static Func<Entity, bool> isNotViewport;

        public static Func<PropertyInfo, bool> isWritableProperty;

        public static Func<JalteTia.Core.Model.Layer, string> layerName;

        public static Func<Layer, string> tableLayerName;

        internal (JalteTia.Core.Model.BlockDefinition, BlockRecord, IReadOnlyList<JalteTia.Core.Entities.Entity>) WithDrawOrder(
            (JalteTia.Core.Model.BlockDefinition, BlockRecord) pair) =>
            (pair.Item1, pair.Item2, pair.Item1.DrawOrder());

        internal int GetEntityCount((JalteTia.Core.Model.BlockDefinition, BlockRecord) pair) => pair.Item1.Entities.Count;

        internal ulong GetEntityHandle(JalteTia.Core.Entities.Entity entity) => entity.Handle;

        internal bool VectorsDiffer((Vector3d, Vector3d) pair) => !pair.Item1.Equals(pair.Item2);

        internal CSMath.XY ToPoint2d((double, double) pair) => new CSMath.XY(pair.Item1, pair.Item2);

        /// <summary>
        /// Each axis is compared against an absolute 1e-9, so points count as different when either
        /// X or Y is off by more than that, whatever their magnitude.
        /// </summary>
        internal bool PointsDiffer((CSMath.XY, CSMath.XY) pair) =>
            Math.Abs(pair.Item1.X - pair.Item2.X) > 1e-09 || Math.Abs(pair.Item1.Y - pair.Item2.Y) > 1e-09;

        internal double GetCurveAreaMagnitude(CurvePath path) => Math.Abs(GetSignedArea(path));

        internal bool PointVectorDiffer((CSMath.XY, Vector3d) pair) =>
            Math.Abs(pair.Item1.X - pair.Item2.X) > 1e-09 || Math.Abs(pair.Item1.Y - pair.Item2.Y) > 1e-09;

        internal IEnumerable<Entity> GetBoundaryEntities(ACadSharp.Entities.Hatch.BoundaryPath path) => path.Entities;

        internal BoundingBox3d GetCurveExtents(CurvePath path) => path.GetExtents();

        internal bool IsNotSplineFrame2D(Vertex2D vertex) => !vertex.Flags.HasFlag(VertexFlags.SplineFrameControlPoint);

        internal bool IsNotSplineFrame3D(Vertex3D vertex) => !vertex.Flags.HasFlag(VertexFlags.SplineFrameControlPoint);

        internal bool AreLineTypeElementsDifferent((JalteTia.Core.Model.LineTypeElement, JalteTia.Core.Model.LineTypeElement) pair) =>
            !LineTypeElementMatches(pair.Item1, pair.Item2);

        /// <summary>
        /// A handle of zero counts as unassigned; IsLayoutAssigned below applies the same test.
        /// </summary>
        internal bool HasLayoutHandle(JalteTia.Core.Model.Layout layout) => layout.Handle != 0ul;

        internal string GetPageSetupName(JalteTia.Core.Model.PageSetup pageSetup) => pageSetup.Name;

        internal bool IsLayoutAssigned(JalteTia.Core.Model.Layout layout) => layout.Handle != 0ul;

        internal ulong GetLayoutHandle(JalteTia.Core.Model.Layout layout) => layout.Handle;

        internal bool IsNotViewport(Entity entity) => entity is not Viewport;

        /// <summary>
        /// Requires a public setter, so properties with only a private or internal setter are
        /// rejected.
        /// </summary>
        internal bool IsWritableProperty(PropertyInfo property) => property.CanWrite && property.GetSetMethod() is not null;

        internal string GetLayerName(JalteTia.Core.Model.Layer layer) => layer.Name;

        internal string GetTableLayerName(Layer layer) => layer.Name;

        internal bool IsSegmentListField(FieldInfo field) => field.FieldType == typeof(List<LineType.Segment>);
    }

    /// <summary>
    /// Filters entries of a sort-entities table against a set of entities to keep; ownedEntitySet
    /// must be assigned before use.
    /// </summary>
    private sealed class SortEntityFilter
    {
        public HashSet<Entity> ownedEntitySet;

        /// <summary>
        /// True only for a sorter whose entity exists, has an owner, and is not in ownedEntitySet.
        /// </summary>
        internal bool IsOwnedAndUnretained(ACadSharp.Objects.SortEntitiesTable.Sorter sorter) =>
            sorter.Entity is { } entity && entity.Owner is not null && !ownedEntitySet.Contains(entity);
    }

    /// <summary>
    /// Copies one layer property per method from the core layer onto the table layer; sourceLayer,
    /// targetLayer and, for transparency, owner must be set first.
    /// </summary>
    private sealed class LayerPropertyApplier
    {
        public JalteTia.Core.Model.Layer sourceLayer;
        public Layer targetLayer;
        public DrawingConverter owner;
        public void ApplyColor()
        {
            targetLayer.Color = ToColor(sourceLayer.Color);
        }

        public void ApplyIsOn()
        {
            targetLayer.IsOn = sourceLayer.IsOn;
        }

        public void ApplyFrozen()
        {
            // The frozen, locked and frozen-in-new-viewports states share one Flags value, so each
            // sets or clears only its own bit through ApplyLayerFlags.
            targetLayer.Flags = ApplyLayerFlags(targetLayer.Flags, LayerFlags.Frozen, sourceLayer.IsFrozen);
        }

        public void ApplyLocked()
        {
            targetLayer.Flags = ApplyLayerFlags(targetLayer.Flags, LayerFlags.Locked, sourceLayer.IsLocked);
        }

        public void ApplyPlot()
        {
            targetLayer.PlotFlag = sourceLayer.IsPlottable;
        }

        public void ApplyFrozenInNewViewports()
        {
            targetLayer.Flags = ApplyLayerFlags(targetLayer.Flags, LayerFlags.FrozenNewViewports, sourceLayer.FrozenInNewViewports);
        }

        public void ApplyTransparency()
        {
            // Transparency is written through the owner's CAD document rather than set on the
            // layer directly.
            LayerTransparency.SetTransparency(targetLayer, sourceLayer.Transparency, owner.cadDocument);
        }

        public void ApplyLineWeight()
        {
            targetLayer.LineWeight = ToLineWeight(sourceLayer.LineWeight);
        }
    }

    /// <summary>
    /// Copies one text style property per method; mirrorFlag is computed by the caller and applied
    /// as given.
    /// </summary>
    private sealed class TextStylePropertyApplier
    {
        public TextStyle targetStyle;

        public JalteTia.Core.Model.TextStyle sourceStyle;

        public TextMirrorFlag mirrorFlag;
        public void ApplyFontFile()
        {
            targetStyle.Filename = sourceStyle.FontFile;
        }

        public void ApplyBigFontFile()
        {
            targetStyle.BigFontFilename = sourceStyle.BigFontFile;
        }

        public void ApplyFixedHeight()
        {
            targetStyle.Height = sourceStyle.FixedHeight;
        }

        public void ApplyWidthFactor()
        {
            targetStyle.Width = sourceStyle.WidthFactor;
        }

        public void ApplyObliqueAngle()
        {
            targetStyle.ObliqueAngle = sourceStyle.ObliqueAngle;
        }

        public void ApplyMirrorFlag()
        {
            targetStyle.MirrorFlag = mirrorFlag;
        }

        public void ApplyVertical()
        {
            // The vertical-text bit is set or cleared in the existing flags, so other style flags
            // are kept.
            targetStyle.Flags = ApplyStyleFlags(targetStyle.Flags, StyleFlags.VerticalText, sourceStyle.IsVertical);
        }
    }

    /// <summary>
    /// Copies one drawing setting per method onto the CAD header.
    /// </summary>
    private sealed class HeaderPropertyApplier
    {
        public ACadSharp.Header.CadHeader targetHeader;

        public JalteTia.Core.Model.DrawingSettings sourceSettings;

        public void ApplyMirrorText()
        {
            targetHeader.MirrorText = sourceSettings.MirrorText;
        }

        public void ApplyTextHeight()
        {
            targetHeader.TextHeightDefault = sourceSettings.TextSize;
        }

        public void ApplyFilletRadius()
        {
            targetHeader.FilletRadius = sourceSettings.FilletRadius;
        }

        public void ApplyChamferDistance1()
        {
            targetHeader.ChamferDistance1 = sourceSettings.ChamferA;
        }

        public void ApplyChamferDistance2()
        {
            targetHeader.ChamferDistance2 = sourceSettings.ChamferB;
        }

        public void ApplyChamferLength()
        {
            targetHeader.ChamferLength = sourceSettings.ChamferLength;
        }

        public void ApplyChamferAngle()
        {
            targetHeader.ChamferAngle = sourceSettings.ChamferAngle;
        }

        public void ApplyAttributeVisibility()
        {
            // The enum conversions in this class are numeric casts, so the source values must use
            // the same numbers as the ACadSharp enums.
            targetHeader.AttributeVisibility = (ACadSharp.Header.AttributeVisibilityMode)sourceSettings.AttributeDisplay;
        }

        public void ApplyModelSpaceMin()
        {
            targetHeader.ModelSpaceLimitsMin = new CSMath.XY(sourceSettings.LimitsMin.X, sourceSettings.LimitsMin.Y);
        }

        public void ApplyModelSpaceMax()
        {
            targetHeader.ModelSpaceLimitsMax = new CSMath.XY(sourceSettings.LimitsMax.X, sourceSettings.LimitsMax.Y);
        }

        public void ApplyAngularDirection()
        {
            targetHeader.AngularDirection = sourceSettings.AngleClockwise
                ? ACadSharp.Types.Units.AngularDirection.ClockWise
                : ACadSharp.Types.Units.AngularDirection.CounterClockWise;
        }

        public void ApplyAngleBase()
        {
            targetHeader.AngleBase = sourceSettings.AngleBase;
        }

        public void ApplyInsUnits()
        {
            targetHeader.InsUnits = (ACadSharp.Types.Units.UnitsType)sourceSettings.InsertionUnits;
        }

        public void ApplyLinearUnitFormat()
        {
            targetHeader.LinearUnitFormat = (ACadSharp.Types.Units.LinearUnitFormat)sourceSettings.LinearUnits;
        }

        public void ApplyAngularUnit()
        {
            targetHeader.AngularUnit = (ACadSharp.Types.Units.AngularUnitFormat)sourceSettings.AngularUnits;
        }

        public void ApplyLinearPrecision()
        {
            // Both precision values are narrowed to short.
            targetHeader.LinearUnitPrecision = (short)sourceSettings.LinearUnitPrecision;
        }

        public void ApplyAngularPrecision()
        {
            targetHeader.AngularUnitPrecision = (short)sourceSettings.AngularUnitPrecision;
        }

        public void ApplyUnitMode()
        {
            // The boolean is stored as 1 or 0.
            targetHeader.UnitMode = sourceSettings.UnitMode ? (short)1 : (short)0;
        }

        public void ApplyLineTypeScale()
        {
            targetHeader.LineTypeScale = sourceSettings.LineTypeScale;
        }

        public void ApplyCurrentLineTypeScale()
        {
            targetHeader.CurrentEntityLinetypeScale = sourceSettings.CurrentLineTypeScale;
        }

        public void ApplyPaperSpaceScaling()
        {
            // True maps to Normal and false to Viewport.
            targetHeader.PaperSpaceLineTypeScaling = sourceSettings.PaperSpaceLineTypeScale
                ? ACadSharp.Header.SpaceLineTypeScaling.Normal
                : ACadSharp.Header.SpaceLineTypeScaling.Viewport;
        }

        public void ApplyPolylineLineTypeGeneration()
        {
            targetHeader.PolylineLineTypeGeneration = sourceSettings.PolylineLineTypeGeneration;
        }

        public void ApplyCurrentColor()
        {
            targetHeader.CurrentEntityColor = ToColor(sourceSettings.CurrentColor);
        }

        public void ApplyCurrentLineWeight()
        {
            targetHeader.CurrentEntityLineWeight = ToLineWeight(sourceSettings.CurrentLineWeight);
        }

        public void ApplyThicknessDefault()
        {
            targetHeader.ThicknessDefault = sourceSettings.Thickness;
        }

        public void ApplyPointDisplayMode()
        {
            targetHeader.PointDisplayMode = (short)sourceSettings.PointDisplayMode;
        }

        public void ApplyPointDisplaySize()
        {
            targetHeader.PointDisplaySize = sourceSettings.PointDisplaySize;
        }
    }

    /// <summary>
    /// Holds source and target pairs for several entity kinds; each method uses only its own pair,
    /// so only that pair has to be set before the call.
    /// </summary>
    private sealed class EntityBinding
    {
        public Line targetLine;

        public JalteTia.Core.Entities.Line sourceLine;

        public Arc targetArc;

        public JalteTia.Core.Entities.Arc sourceArc;

        public Ellipse targetEllipse;

        public JalteTia.Core.Entities.Ellipse sourceEllipse;

        public Point targetPoint;

        public JalteTia.Core.Entities.Point sourcePoint;

        public Solid targetSolid;

        public JalteTia.Core.Entities.Solid sourceSolid;

        public void ApplyLineStart()
        {
            targetLine.StartPoint = ToXyz(sourceLine.Start);
        }

        public void ApplyLineEnd()
        {
            targetLine.EndPoint = ToXyz(sourceLine.End);
        }

        public void ApplyArcStartAngle()
        {
            targetArc.StartAngle = sourceArc.StartAngle;
        }

        public void ApplyArcEndAngle()
        {
            targetArc.EndAngle = sourceArc.EndAngle;
        }

        public void ApplyEllipseCenter()
        {
            targetEllipse.Center = ToXyz(sourceEllipse.Center);
        }

        public void ApplyEllipseMajorAxis()
        {
            targetEllipse.MajorAxisEndPoint = ToXyz(sourceEllipse.MajorAxis);
        }

        public void ApplyEllipseRadiusRatio()
        {
            targetEllipse.RadiusRatio = sourceEllipse.RadiusRatio;
        }

        public void ApplyEllipseNormal()
        {
            targetEllipse.Normal = ToXyz(sourceEllipse.Normal);
        }

        public void ApplyEllipseStartParameter()
        {
            targetEllipse.StartParameter = sourceEllipse.StartParameter;
        }

        public void ApplyEllipseEndParameter()
        {
            targetEllipse.EndParameter = sourceEllipse.EndParameter;
        }

        public void ApplyPointLocation()
        {
            targetPoint.Location = ToXyz(sourcePoint.Location);
        }

        public void ApplySolidFirstCorner()
        {
            targetSolid.FirstCorner = ToXyz(sourceSolid.Corner1);
        }

        public void ApplySolidSecondCorner()
        {
            targetSolid.SecondCorner = ToXyz(sourceSolid.Corner2);
        }

        public void ApplySolidThirdCorner()
        {
            targetSolid.ThirdCorner = ToXyz(sourceSolid.Corner3);
        }

        public void ApplySolidFourthCorner()
        {
            targetSolid.FourthCorner = ToXyz(sourceSolid.Corner4);
        }

        public void ApplySolidNormal()
        {
            targetSolid.Normal = ToXyz(sourceSolid.Normal);
        }
    }

    /// <summary>
    /// Copies one leader property per method from the core leader; hookDirection is supplied by the
    /// caller.
    /// </summary>
    private sealed class LeaderBinding
    {
        public Leader targetLeader;

        public JalteTia.Core.Entities.Leader sourceLeader;

        public HookLineDirection hookDirection;

        public void ApplyArrowHead()
        {
            targetLeader.ArrowHeadEnabled = sourceLeader.HasArrow;
        }

        public void ApplyPathType()
        {
            targetLeader.PathType = sourceLeader.IsSpline ? LeaderPathType.Spline : LeaderPathType.StraightLineSegments;
        }

        public void ApplyCreationType()
        {
            // A numeric cast, so the annotation type values must match LeaderCreationType.
            targetLeader.CreationType = (LeaderCreationType)sourceLeader.AnnotationType;
        }

        public void ApplyLeaderTextHeight()
        {
            targetLeader.TextHeight = sourceLeader.TextHeight;
        }

        public void ApplyTextWidth()
        {
            targetLeader.TextWidth = sourceLeader.TextWidth;
        }

        public void ApplyHorizontalDirection()
        {
            targetLeader.HorizontalDirection = ToXyz(sourceLeader.HorizontalDirection);
        }

        public void ApplyAnnotationOffset()
        {
            targetLeader.AnnotationOffset = ToXyz(sourceLeader.AnnotationOffset);
        }

        public void ApplyNormal()
        {
            targetLeader.Normal = ToXyz(sourceLeader.Normal);
        }

        public void ApplyHookLineDirection()
        {
            targetLeader.HookLineDirection = hookDirection;
        }
    }

    /// <summary>
    /// Holds a file name and an object name to match image definitions against, together with a
    /// predicate slot.
    /// </summary>
    private sealed class ImageDefinitionContext
    {
        public string fileName;

        public Func<ImageDefinition, bool> matchPredicate;

        public string objectName;

        /// <summary>
        /// Both matchers compare ordinally and ignore case, so names differing only in letter case
        /// match.
        /// </summary>
        public bool MatchesFileName(ImageDefinition definition) =>
            string.Equals(definition.FileName, fileName, StringComparison.OrdinalIgnoreCase);

        public bool MatchesName(ImageDefinition definition) =>
            string.Equals(definition.Name, objectName, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class RasterVariablesApplier
    {
        public RasterVariables targetVariables;

        public JalteTia.Core.Model.DrawingSettings sourceSettings;

        public void ApplyFrameVisibility()
        {
            targetVariables.IsDisplayFrameShown = sourceSettings.ImageFrame;
        }

        public void ApplyDisplayQuality()
        {
            // True selects High quality and false selects Draft.
            targetVariables.DisplayQuality = sourceSettings.ImageQualityHigh ? ImageDisplayQuality.High : ImageDisplayQuality.Draft;
        }
    }

    private sealed class RasterImageContext
    {
        public RasterImage targetRaster;

        public JalteTia.Core.Entities.RasterImage sourceRaster;

        public void ApplyWipeoutSize()
        {
            // The size is set from the source's pixel width and height.
            targetRaster.Size = new CSMath.XY(sourceRaster.PixelWidth, sourceRaster.PixelHeight);
        }
    }

    private sealed partial class ClipBoundaryContext
    {
        public RasterImage Source;

        public JalteTia.Core.Entities.RasterImage sourceRaster;

        public ClipMode ClipMode;

        /// <summary>
        /// Sets the clipping state and the clipping-boundary display flag from the same source
        /// value, so the two always agree after the call.
        /// </summary>
        public void ApplyClipping()
        {
            Source.ClippingState = sourceRaster.ClippingOn;
            Source.Flags = ApplyImageDisplayFlags(Source.Flags, ImageDisplayFlags.UseClippingBoundary, sourceRaster.ClippingOn);
        }
    }
}
