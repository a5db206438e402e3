/*
 * Converts an ACadSharp CadDocument into a JalteTia Document, recording warnings and per-type
 * counts in an ImportReport as it goes. Import runs the mappers in a fixed order. Tables come
 * first, then block records, whose entities are converted one by one, then layouts, groups and the
 * deferred fix-ups. Entities in layout blocks are linked to their source in the shared
 * DocumentSession. The lazily built source-to-mapped map used by groups, hatch boundaries and
 * leader annotations is read only after MapBlocks has made those links. Hatches and leaders are
 * queued during conversion so that references to entities converted later can be resolved at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CadConversion
{
    /// <summary>
    /// Single-use converter: each instance holds one source drawing and builds one target Document,
    /// so Import is meant to be called once. The fields below keep the cross-references that later
    /// passes need.
    /// </summary>
    internal sealed class CadDocumentImporter
    {
        /// <summary>
        /// The parsed drawing being read; nothing here writes to it.
        /// </summary>
        private readonly global::ACadSharp.CadDocument _source;
        /// <summary>
        /// Receives a warning for each entity that throws or points at a missing block or viewport
        /// boundary, and an imported or unsupported count for every entity passed to ConvertEntity.
        /// </summary>
        private readonly global::JalteTia.IO.ImportReport _report;
        /// <summary>
        /// Shared session that tracks source entities, links mapped entities back to their source
        /// and stores lean-space rebuild state; it is passed in by the caller and outlives this
        /// importer.
        /// </summary>
        private readonly DocumentSession _session;
        private readonly global::JalteTia.Core.Model.Document _document = new global::JalteTia.Core.Model.Document();
        /// <summary>
        /// Block record name to target definition, case-insensitive, filled for every record in the
        /// first MapBlocks pass. The model-space record maps to _document.ModelSpace. Inserts,
        /// dimensions and layouts look blocks up here, so two record names differing only in case
        /// resolve to whichever was stored last.
        /// </summary>
        private readonly Dictionary<string, global::JalteTia.Core.Model.BlockDefinition> _blocks = new Dictionary<string, global::JalteTia.Core.Model.BlockDefinition>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Hatches waiting for ResolveHatchBoundaries, kept with their source so boundary edge
        /// entities can be looked up once every entity has been converted.
        /// </summary>
        private readonly List<(global::ACadSharp.Entities.Hatch Source, global::JalteTia.Core.Entities.Hatch Mapped)> _hatches = new List<(global::ACadSharp.Entities.Hatch Source, global::JalteTia.Core.Entities.Hatch Mapped)>();
        /// <summary>
        /// Leaders waiting for ResolveLeaderAnnotations, paired with their source so the associated
        /// annotation can be found after all entities exist.
        /// </summary>
        private readonly List<(global::ACadSharp.Entities.Leader Source, global::JalteTia.Core.Entities.Leader Mapped)> _leaders = new List<(global::ACadSharp.Entities.Leader Source, global::JalteTia.Core.Entities.Leader Mapped)>();
        /// <summary>
        /// Reverse lookup from source entity to mapped entity, built from _session.Links on first
        /// access and then cached in _entityMap without being rebuilt. Reference equality keeps two
        /// source entities distinct even if they compare equal by value. The first read happens in
        /// MapGroups, after MapBlocks has linked every layout entity. Only entities linked through
        /// _session.Link appear here, which means non-rebuilt entities of layout blocks.
        /// </summary>
        private Dictionary<global::ACadSharp.Entities.Entity, global::JalteTia.Core.Entities.Entity> _modelEntities
        {
            get
            {
                if (_entityMap is null)
                {
                    _entityMap = new Dictionary<global::ACadSharp.Entities.Entity, global::JalteTia.Core.Entities.Entity>(_session.Links.Count, ReferenceEqualityComparer.Instance);
                    // Links are stored as (mapped, source) pairs and inverted here; if one source
                    // object occurs twice, the later pair wins.
                    foreach (var (mapped, source) in _session.Links)
                        _entityMap[source] = mapped;
                }
                return _entityMap;
            }
        }
        private Dictionary<global::ACadSharp.Entities.Entity, global::JalteTia.Core.Entities.Entity>? _entityMap;
        /// <summary>
        /// Built once, on the first layout block that takes the lean rebuild path, and reused for
        /// the rest of the import.
        /// </summary>
        private HashSet<global::ACadSharp.Entities.Entity>? _groupedEntities;
        /// <summary>
        /// Single-entry cache for ResolveLayer. Consecutive entities usually share a layer, so
        /// remembering the last source layer and its document layer skips the name lookup.
        /// </summary>
        private global::ACadSharp.Tables.Layer? _cachedSourceLayer;
        private global::JalteTia.Core.Model.Layer? _cachedLayer;

        /// <summary>
        /// Only stores its arguments; no conversion happens until Import is called.
        /// </summary>
        public CadDocumentImporter(global::ACadSharp.CadDocument document, global::JalteTia.IO.ImportReport report, DocumentSession links)
        {
            _source = document;
            _report = report;
            _session = links;
        }

        /// <summary>
        /// Order matters. Text styles and layers must exist before entities are converted, because
        /// ResolveTextStyle returns null for names not yet added. All block definitions are created
        /// before any entity so inserts can point at blocks defined later in the file. Layouts need
        /// _blocks. Groups, hatch boundaries and leader annotations need every entity linked. The
        /// handle seed is computed only once all handles are assigned.
        /// </summary>
        public global::JalteTia.Core.Model.Document Import()
        {
            // The header version enum is turned into a string and passed to DwgVersions.Describe
            // to produce the label stored on the document.
            _document.SourceFormat = global::JalteTia.IO.DwgVersions.Describe(_source.Header.Version.ToString());
            MapSettings();
            MapLineTypes();
            MapLayers();
            MapTextStyles();
            MapDimensionStyles();
            MapBlocks();
            MapLayouts();
            MapGroups();
            ResolveHatchBoundaries();
            ResolveLeaderAnnotations();
            // Runs after all conversions, so the seed is above every handle assigned from the
            // source.
            _document.HandleSeed = this.ComputeHandleSeed();
            // Called last, after every entity has been tracked or linked by MapBlocks,
            // ConvertAttribute and the lean-space path.
            _session.PurgeDetached(true);
            return _document;
        }
        /// <summary>
        /// Returns the largest of three values: the header's own seed, one past the highest handle
        /// seen, and the seed the document already holds. Example: header seed 0x200 and highest
        /// entity handle 0x3FF give max(0x200, 0x400, current) = 0x400 unless the document seed is
        /// larger.
        /// </summary>
        private ulong ComputeHandleSeed()
        {
            // DefaultIfEmpty supplies 0 when nothing is enumerated, so an empty drawing yields
            // highest 0 and a candidate seed of 1 instead of Max throwing on an empty sequence.
            ulong highest = System.Linq.Enumerable.Max<ulong>(this.EnumerateHandles().DefaultIfEmpty(0UL));
            return System.Math.Max(System.Math.Max(_source.Header.HandleSeed, highest + 1), _document.HandleSeed);
        }
        /// <summary>
        /// Lazy iterator over handles that are already in use. It covers each entity in
        /// _document.Blocks and the attributes of each insert there, plus the handles of the source
        /// layer and block-record tables.
        /// </summary>
        private IEnumerable<ulong> EnumerateHandles()
        {
            foreach (var definition in _document.Blocks)
                foreach (var entity in definition.Entities)
                {
                    yield return entity.Handle;
                    // Attribute references live inside their insert rather than in the block's
                    // entity list, so they are yielded separately here.
                    if (entity is global::JalteTia.Core.Entities.Insert insert)
                        foreach (var attr in insert.Attributes)
                            yield return attr.Handle;
                }
            foreach (var layer in _source.Layers)
                yield return layer.Handle;
            foreach (var record in _source.BlockRecords)
                yield return record.Handle;
        }
        /// <summary>
        /// Copies header variables into document settings, replacing values the model cannot use.
        /// Non-positive scales become 1, and enum values outside the accepted range fall back to a
        /// default. Distances are clamped at zero, and timestamps are taken only when they look
        /// set. Some values come from the root dictionary and the helper mappers rather than from
        /// the header.
        /// </summary>
        private void MapSettings()
        {
            var header = _source.Header;
            var settings = _document.Settings;
            // A zero or negative global line-type scale would make patterns vanish or invert, so
            // anything not above 0 becomes 1.0.
            settings.LineTypeScale = header.LineTypeScale > 0 ? header.LineTypeScale : 1.0;
            // An empty current line-type name falls back to a fixed string-table name.
            settings.CurrentLineTypeName = string.IsNullOrEmpty(header.CurrentLineTypeName)
                ? global::Resources.StringTable.GetString12()
                : header.CurrentLineTypeName;
            settings.CurrentLineTypeScale = header.CurrentEntityLinetypeScale > 0
                ? header.CurrentEntityLinetypeScale
                : 1.0;
            settings.CurrentColor = ConvertColor(header.CurrentEntityColor);
            settings.CurrentLineWeight = ConvertLineWeight(header.CurrentEntityLineWeight);
            settings.Thickness = header.ThicknessDefault;
            settings.PaperSpaceLineTypeScale = header.PaperSpaceLineTypeScaling == global::ACadSharp.Header.SpaceLineTypeScaling.Normal;
            settings.PolylineLineTypeGeneration = header.PolylineLineTypeGeneration;
            settings.PointDisplayMode = (int)header.PointDisplayMode;
            settings.PointDisplaySize = header.PointDisplaySize;
            settings.InsertionUnits = (int)header.InsUnits;
            settings.LinearUnitPrecision = (int)header.LinearUnitPrecision;
            settings.AngularUnitPrecision = (int)header.AngularUnitPrecision;
            // Only formats 1 to 5 are accepted; a header value of 7, for example, becomes 2.
            settings.LinearUnits = (int)header.LinearUnitFormat is >= 1 and <= 5 ? (int)header.LinearUnitFormat : 2;
            // Angular units outside 0 to 4 fall back to 0; a value of 5 gives 0.
            settings.AngularUnits = (int)header.AngularUnit is >= 0 and <= 4 ? (int)header.AngularUnit : 0;
            settings.UnitMode = header.UnitMode != 0;
            settings.AngleBase = header.AngleBase;
            settings.AngleClockwise = header.AngularDirection == global::ACadSharp.Types.Units.AngularDirection.ClockWise;
            settings.MirrorText = header.MirrorText;
            // A non-positive default text height keeps whatever TextSize the new document already
            // had.
            settings.TextSize = header.TextHeightDefault > 0 ? header.TextHeightDefault : settings.TextSize;
            // Negative fillet and chamfer distances are clamped to zero, so a header value of -2.5
            // is stored as 0.
            settings.FilletRadius = System.Math.Max(0, header.FilletRadius);
            settings.ChamferA = System.Math.Max(0, header.ChamferDistance1);
            settings.ChamferB = System.Math.Max(0, header.ChamferDistance2);
            settings.ChamferLength = System.Math.Max(0, header.ChamferLength);
            settings.ChamferAngle = header.ChamferAngle;
            settings.CurrentTextStyleName = string.IsNullOrEmpty(header.CurrentTextStyleName)
                ? global::Resources.StringTable.GetString15()
                : header.CurrentTextStyleName;
            // AttributeVisibility values 0 to 2 are cast straight to AttributeDisplay; anything
            // else becomes Normal.
            settings.AttributeDisplay = (int)header.AttributeVisibility is >= 0 and <= 2
                ? (global::JalteTia.Core.Entities.AttributeDisplay)(int)header.AttributeVisibility
                : global::JalteTia.Core.Entities.AttributeDisplay.Normal;
            settings.InsertionBase = new global::JalteTia.Core.Geometry.Vector3d(header.ModelSpaceInsertionBase.X,
                header.ModelSpaceInsertionBase.Y,
                header.ModelSpaceInsertionBase.Z);
            // Dates with a year of 1980 or earlier are ignored, leaving the document's own Created
            // and Updated values in place.
            if (header.CreateDateTime.Year > 1980) settings.Created = header.CreateDateTime;
            if (header.UpdateDateTime.Year > 1980) settings.Updated = header.UpdateDateTime;
            settings.EditingTime = header.TotalEditingTime > TimeSpan.Zero ? header.TotalEditingTime : TimeSpan.Zero;
            // The limits are two-dimensional, so Z is forced to 0 whatever the header holds.
            settings.LimitsMin = new global::JalteTia.Core.Geometry.Vector3d(header.ModelSpaceLimitsMin.X, header.ModelSpaceLimitsMin.Y, 0);
            settings.LimitsMax = new global::JalteTia.Core.Geometry.Vector3d(header.ModelSpaceLimitsMax.X, header.ModelSpaceLimitsMax.Y, 0);
            settings.Measurement = (int)header.MeasurementUnits;
            if (!string.IsNullOrEmpty(header.CurrentLayerName))
                settings.CurrentLayerName = header.CurrentLayerName;

            // The `== true` test treats a missing root dictionary and a missing entry the same
            // way: the image settings keep their defaults.
            if (_source.RootDictionary?.TryGetEntry<global::ACadSharp.Objects.RasterVariables>(
                    global::Resources.StringTable.GetString26(), out var imageVars) == true)
            {
                settings.ImageFrame = imageVars.IsDisplayFrameShown;
                settings.ImageQualityHigh = imageVars.DisplayQuality == global::ACadSharp.Objects.ImageDisplayQuality.High;
            }

            // Only definitions that are not loaded and have a file name are recorded.
            foreach (var definition in _source.ImageDefinitions.Where(static d => !d.IsLoaded && !string.IsNullOrEmpty(d.FileName)))
                settings.UnloadedImages.Add(definition.FileName);

            GridSnapMapper.ReadGridSnap(_source, settings.GridSnap);

            settings.Geo = GeoLocationMapper.GetGeoLocation(_source);
            settings.Project = ProjectDataMapper.ReadProjectData(_source);

            var extMin = ToVector3d(header.ModelSpaceExtMin);
            var extMax = ToVector3d(header.ModelSpaceExtMax);
            // Extents are stored only when min does not exceed max on X and Y and both X values
            // have a magnitude below 1e20. An inverted box, such as min X 1e20 with max X -1e20,
            // leaves SavedExtents unset.
            if (extMin.X <= extMax.X && extMin.Y <= extMax.Y && Math.Abs(extMin.X) < 1e20 && Math.Abs(extMax.X) < 1e20)
                settings.SavedExtents = new global::JalteTia.Core.Geometry.BoundingBox3d(extMin, extMax);
        }
        /// <summary>
        /// Converts every line-type table entry except ByLayer and ByBlock, which the document
        /// handles itself.
        /// </summary>
        private void MapLineTypes()
        {
            foreach (var source in _source.LineTypes)
            {
                if (global::JalteTia.Core.Model.LineType.IsByLayer(source.Name) || global::JalteTia.Core.Model.LineType.IsByBlock(source.Name)) continue;
                // The entry with this string-table name is not appended. The document's existing
                // entry of that name is swapped for one carrying the source description and a null
                // element list, kept at the same index because Remove's return value is the
                // position passed to Insert. If the document has no such entry, nothing is added.
                if (string.Equals(source.Name, global::Resources.StringTable.GetString14(), StringComparison.OrdinalIgnoreCase))
                {
                    var seed = _document.LineTypes[global::Resources.StringTable.GetString14()];
                    if (seed is not null)
                        _document.LineTypes.Insert(
                            _document.LineTypes.Remove(seed),
                            new global::JalteTia.Core.Model.LineType(seed.Name, source.Description ?? string.Empty, default(IReadOnlyList<double>)));
                    continue;
                }
                // Every other line type is appended with its segments converted one by one by
                // ConvertLineTypeSegment.
                var elements = source.Segments.Select(ConvertLineTypeSegment).ToList();
                _document.LineTypes.Add(new global::JalteTia.Core.Model.LineType(source.Name, source.Description ?? string.Empty, elements));
            }
        }
        /// <summary>
        /// A plain dash segment keeps only its length. Text or shape segments also get their
        /// embedded data copied through a record `with` expression. When both flags are set, Kind
        /// is Text, yet ShapeFile and ShapeNumber are still filled from the shape fields. Rotation
        /// checks Absolute before Relative and defaults to Upright when neither flag is present.
        /// </summary>
        internal static global::JalteTia.Core.Model.LineTypeElement ConvertLineTypeSegment(global::ACadSharp.Tables.LineType.Segment segment)
        {
            var element = new global::JalteTia.Core.Model.LineTypeElement(segment.Length);
            var isText = segment.Flags.HasFlag(global::ACadSharp.Tables.LineTypeShapeFlags.Text);
            var isShape = segment.Flags.HasFlag(global::ACadSharp.Tables.LineTypeShapeFlags.Shape);
            // Returns early, so plain dashes keep the element's default Kind and embed fields.
            if (!isText && !isShape) return element;
            var style = segment.Style;
            element = element with
            {
                Kind = isText ? global::JalteTia.Core.Model.LineTypeEmbedKind.Text : global::JalteTia.Core.Model.LineTypeEmbedKind.Shape,
                Text = isText ? segment.Text ?? string.Empty : string.Empty,
                StyleName = isText ? style?.Name ?? global::Resources.StringTable.GetString15() : string.Empty,
                ShapeFile = isShape ? style?.Filename ?? string.Empty : string.Empty,
                ShapeNumber = isShape ? segment.ShapeNumber : 0,
                Scale = segment.Scale,
                Rotation = segment.Rotation,
                RotationKind = segment.Flags.HasFlag(global::ACadSharp.Tables.LineTypeShapeFlags.RotationAbsolute) ? global::JalteTia.Core.Model.LineTypeRotation.Absolute
                    : segment.Flags.HasFlag(global::ACadSharp.Tables.LineTypeShapeFlags.RotationRelative) ? global::JalteTia.Core.Model.LineTypeRotation.Relative
                    : global::JalteTia.Core.Model.LineTypeRotation.Upright,
                OffsetX = segment.Offset.X,
                OffsetY = segment.Offset.Y,
            };
            return element;
        }
        /// <summary>
        /// Copies every source layer onto the document layer of the same name. GetOrAddLayer reuses
        /// a layer that already exists, such as the default one, rather than creating a duplicate.
        /// </summary>
        private void MapLayers()
        {
            foreach (var source in _source.Layers)
            {
                var layer = _document.GetOrAddLayer(source.Name);
                // LoadedName keeps the name exactly as read.
                layer.LoadedName = source.Name;
                // A layer cannot inherit a colour, so ByLayer and ByBlock are shown as white
                // through ConvertDisplayColor.
                layer.Color = ConvertDisplayColor(source.Color);
                layer.IsOn = source.IsOn;
                layer.IsFrozen = source.Flags.HasFlag(global::ACadSharp.Tables.LayerFlags.Frozen);
                layer.IsLocked = source.Flags.HasFlag(global::ACadSharp.Tables.LayerFlags.Locked);
                layer.IsPlottable = source.PlotFlag;
                layer.FrozenInNewViewports = source.Flags.HasFlag(global::ACadSharp.Tables.LayerFlags.FrozenNewViewports);
                layer.Transparency = LayerTransparency.GetTransparency(source);
                // A layer without a line type gets a fixed string-table name.
                layer.LineTypeName = source.LineType?.Name ?? global::Resources.StringTable.GetString14();
                layer.LineWeight = ConvertLineWeight(source.LineWeight);
            }
        }
        /// <summary>
        /// Updates the style of the same name if the document already has one, otherwise adds it,
        /// then copies font files, geometry and mirror flags.
        /// </summary>
        private void MapTextStyles()
        {
            foreach (var source in _source.TextStyles)
            {
                var style = _document.TextStyles[source.Name] ?? _document.TextStyles.Add(new global::JalteTia.Core.Model.TextStyle(source.Name));

                style.FontFile = source.Filename ?? string.Empty;
                style.BigFontFile = source.BigFontFilename ?? string.Empty;
                style.FixedHeight = source.Height;
                // A width factor of 0 or less becomes 1, so text is not squashed to nothing.
                style.WidthFactor = source.Width > 0 ? source.Width : 1;
                style.ObliqueAngle = source.ObliqueAngle;
                style.IsBackward = source.MirrorFlag.HasFlag(global::ACadSharp.Entities.TextMirrorFlag.Backward);
                style.IsUpsideDown = source.MirrorFlag.HasFlag(global::ACadSharp.Entities.TextMirrorFlag.UpsideDown);
                style.IsVertical = source.Flags.HasFlag(global::ACadSharp.Tables.StyleFlags.VerticalText);
                // When the font file ends with one of three string-table suffixes, the family is
                // taken as the file name without its folder and extension, so
                // fonts/Sample.<suffix> gives Sample.
                if (style.FontFile.EndsWith(global::Resources.StringTable.GetString41(), StringComparison.OrdinalIgnoreCase)
                    || style.FontFile.EndsWith(global::Resources.StringTable.GetString42(), StringComparison.OrdinalIgnoreCase)
                    || style.FontFile.EndsWith(global::Resources.StringTable.GetString43(), StringComparison.OrdinalIgnoreCase))
                    style.TrueTypeFamily = System.IO.Path.GetFileNameWithoutExtension(style.FontFile);
            }
        }
        /// <summary>
        /// Copies each dimension style table entry onto a same-named document style. It then
        /// records which style is current, and which header DIM variables differ from that style.
        /// </summary>
        private void MapDimensionStyles()
        {
            foreach (var source in _source.DimensionStyles)
            {
                var style = _document.DimensionStyles[source.Name] ?? _document.DimensionStyles.Add(new global::JalteTia.Core.Model.DimensionStyle(source.Name));
                DimensionStyleBridge.CopyStyleToModel(source, style, true);
            }
            var header = _source.Header;
            var settings = _document.Settings;
            // The header's current style name is used only if a style with that name now exists;
            // otherwise the document's current style name is kept. A null header name is looked up
            // as an empty string.
            settings.CurrentDimensionStyleName = _document.DimensionStyles[header.CurrentDimensionStyleName ?? string.Empty]?.Name
                ?? _document.CurrentDimensionStyle.Name;
            settings.DimensionAssociativity = (int)header.DimensionAssociativity;

            // A throwaway style loaded from the header variables. Each variable where it differs
            // from _document.CurrentDimensionStyle becomes a settings override holding the
            // header's value, so header-level overrides are preserved without altering the named
            // style.
            var current = new global::JalteTia.Core.Model.DimensionStyle(settings.CurrentDimensionStyleName);
            DimensionStyleBridge.CopyHeaderToModel(header, current);
            foreach (var variableDiff in current.Differences(_document.CurrentDimensionStyle, true))
                settings.DimensionOverrides[variableDiff.Name] = current[variableDiff.Name];
        }
        /// <summary>
        /// Runs in two passes. The first creates a target definition for every block record, so an
        /// insert met in the second pass can reference any block regardless of file order. The
        /// second converts each record's entities. Layout blocks either link entities to the
        /// session or, with EntityEquivalence enabled, hand lossless ones to a lean rebuild state.
        /// </summary>
        private void MapBlocks()
        {
            foreach (var source in _source.BlockRecords)
            {
                // The record whose name equals this string-table name is routed to the document's
                // existing ModelSpace instead of getting a new definition.
                if (string.Equals(source.Name, global::Resources.StringTable.GetString44(), StringComparison.OrdinalIgnoreCase))
                {
                    _blocks[source.Name] = _document.ModelSpace;
                    continue;
                }
                var definition = _document.Blocks.Add(new global::JalteTia.Core.Model.BlockDefinition(source.Name));
                // A record without a block entity gets a zero base point and an empty description.
                definition.BasePoint = source.BlockEntity is null
                    ? global::JalteTia.Core.Geometry.Vector3d.Zero : ToVector3d(source.BlockEntity.BasePoint);
                // Either the attached or the overlay flag marks the definition as an external
                // reference.
                definition.IsXref = source.Flags.HasFlag(global::ACadSharp.Blocks.BlockTypeFlags.XRef)
                    || source.Flags.HasFlag(global::ACadSharp.Blocks.BlockTypeFlags.XRefOverlay);
                definition.Description = source.BlockEntity?.Comments ?? string.Empty;
                definition.Units = (int)source.Units;
                _blocks[source.Name] = definition;
            }

            foreach (var source in _source.BlockRecords)
            {
                // Every record received an entry in the first pass, so this indexer lookup
                // succeeds for each record.
                var target = _blocks[source.Name];
                // Only layout blocks take part in linking and lean rebuilding; entities inside
                // ordinary block definitions are tracked but never linked.
                bool layout = target.IsLayout;

                var sorts = source.SortEntitiesTable;
                // Collects source-to-mapped pairs for this record only, so ApplySortKeys can
                // translate sort-table entries into target entities.
                var mappedForSort = new Dictionary<global::ACadSharp.Entities.Entity, global::JalteTia.Core.Entities.Entity>(ReferenceEqualityComparer.Instance);

                int count = source.Entities.Count;
                target.Entities.EnsureCapacity(target.Entities.Count + count);

                // The lean path applies only to layout blocks and only when EntityEquivalence is
                // enabled; otherwise the session reserves room for this record's entities.
                var rebuild = layout && EntityEquivalence.Enabled ? new BlockRecordState(source, count) : null;
                if (rebuild is not null)
                {
                    // Group members are excluded from the lean path because MapGroups finds
                    // members only through session links.
                    if (_groupedEntities is null) _groupedEntities = EntityEquivalence.CollectGroupedEntities(_source);
                }
                else
                {
                    _session.Reserve(count, layout);
                }

                foreach (var entity in source.Entities)
                {
                    var mapped = ConvertEntity(entity);
                    // An entity goes on the lean path only if it converted, belongs to no group
                    // and EntityEquivalence judges the mapping lossless. Such entities are added
                    // to the target and to the rebuild order but are neither tracked nor linked.
                    if (rebuild is not null && mapped is not null && !_groupedEntities!.Contains(entity) && EntityEquivalence.IsLosslessMatch(entity, mapped))
                    {
                        target.Entities.Add(mapped);
                        rebuild.Order.Add(mapped);
                        rebuild.Rebuilt++;
                        if (sorts is not null) mappedForSort[entity] = mapped;
                        continue;
                    }

                    // Rebuild order interleaves mapped and source entities in the original
                    // sequence, so the session can restore drawing order when it rebuilds the
                    // space.
                    rebuild?.Order.Add(entity);
                    // Tracked even when conversion failed, so the session still knows about source
                    // entities that have no mapped counterpart.
                    _session.TrackEntity(entity);
                    if (mapped is null) continue;
                    target.Entities.Add(mapped);
                    if (sorts is not null) mappedForSort[entity] = mapped;

                    // Linking happens only in layout blocks, which is why _modelEntities covers
                    // model and paper space but not block contents.
                    if (layout) _session.Link(mapped, entity);
                }
                // The rebuild state is registered only if at least one entity actually took the
                // lean path.
                if (rebuild is not null && rebuild.Rebuilt > 0) _session.AddLeanSpace(rebuild);

                if (sorts is not null)
                    ApplySortKeys(target, sorts, mappedForSort);
            }
        }
        /// <summary>
        /// Creates a Layout for each paper-space layout in tab order, then imports the named page
        /// setups, then records which layout was active when the file was saved.
        /// </summary>
        private void MapLayouts()
        {
            foreach (var source in _source.Layouts.OrderBy(static l => l.TabOrder))
            {
                // Skips layouts with no block, with a block not found in _blocks, or bound to
                // model space, which has no Layout object here.
                if (source.AssociatedBlock is null
                    || !_blocks.TryGetValue(source.AssociatedBlock.Name, out var block)
                    || block == _document.ModelSpace) continue;

                var layout = new global::JalteTia.Core.Model.Layout(source.Name, block)
                {
                    LoadedName = source.Name,
                    Handle = source.Handle,
                    TabOrder = source.TabOrder,
                    LimitsMin = new global::JalteTia.Core.Geometry.Vector3d(source.MinLimits.X, source.MinLimits.Y, 0),
                    LimitsMax = new global::JalteTia.Core.Geometry.Vector3d(source.MaxLimits.X, source.MaxLimits.Y, 0),
                    PaperSpaceLineTypeScale = source.LayoutFlags.HasFlag(global::ACadSharp.Objects.LayoutFlags.PaperSpaceLinetypeScaling),
                };
                PageSetupMapper.LoadPageSetup(source, layout.Page);
                _document.Layouts.Add(layout);
            }

            if (_source.RootDictionary?.TryGetEntry<global::ACadSharp.Objects.CadDictionary>(
                    global::Resources.StringTable.GetString45(), out var pageDictionary) == true)
            {
                // PlotSettings objects that are not Layouts are the stand-alone named page setups.
                foreach (var source in pageDictionary.OfType<global::ACadSharp.Objects.PlotSettings>()
                             .Where(static ps => ps is not global::ACadSharp.Objects.Layout))
                {
                    var store = new global::JalteTia.Core.Model.PageSetup();
                    PageSetupMapper.LoadPageSetup(source, store);
                    // A setup without its own name takes the dictionary object's name. Empty names
                    // and names already known to the document are skipped, so the first setup of a
                    // given name wins.
                    if (string.IsNullOrEmpty(store.Name)) store.Name = source.Name ?? string.Empty;
                    if (store.Name.Length > 0 && _document.FindPageSetup(store.Name) is null)
                        _document.PageSetups.Add(store);
                }
            }

            // When the header says a paper layout was active, the saved layout is the first whose
            // block name equals a fixed string-table name, or null if none matches.
            if (!_source.Header.ShowModelSpace)
            {
                _document.SavedLayoutName = _document.Layouts
                    .FirstOrDefault(static l => string.Equals(l.Block.Name, global::Resources.StringTable.GetString6(), StringComparison.OrdinalIgnoreCase))?.Name;
            }
        }
        /// <summary>
        /// Maps a paper-space viewport with its view parameters and frozen-layer list. A clip
        /// boundary is not carried over, so a warning is reported and the viewport is returned
        /// without one.
        /// </summary>
        private global::JalteTia.Core.Entities.PaperViewport ConvertViewport(global::ACadSharp.Entities.Viewport source)
        {
            var viewport = new global::JalteTia.Core.Entities.PaperViewport(
                ResolveLayer(source), ToVector3d(source.Center), source.Width, source.Height)
            {
                Id = source.Id,
                ViewTarget = ToVector3d(source.ViewTarget),
                ViewCenter = new global::JalteTia.Core.Geometry.Vector3d(source.ViewCenter.X, source.ViewCenter.Y, 0),
                ViewHeight = source.ViewHeight > 0 ? source.ViewHeight : source.Height,
                TwistAngle = source.TwistAngle,
                Status = (int)source.Status,
            };

            // Frozen layers are resolved by name through GetOrAddLayer, so a layer missing from
            // the document is created rather than dropped.
            foreach (var layer in source.FrozenLayers)
                viewport.FrozenLayers.Add(_document.GetOrAddLayer(layer.Name));

            if (source.Boundary is not null)
                _report.AddWarning(global::Resources.StringTable.GetString46()
                    + source.Handle.ToString(global::Resources.StringTable.GetString47())
                    + global::Resources.StringTable.GetString48());
            return viewport;
        }
        /// <summary>
        /// Copies draw-order overrides for one block. Entries whose entity was not mapped in this
        /// block are ignored. Sort handles equal to the entity's own handle are not stored, so a
        /// sort handle of 0x2A on entity 0x2A is skipped while 0x90 on that entity is kept.
        /// </summary>
        private static void ApplySortKeys(
            global::JalteTia.Core.Model.BlockDefinition target,
            global::ACadSharp.Objects.SortEntitiesTable sorts,
            Dictionary<global::ACadSharp.Entities.Entity, global::JalteTia.Core.Entities.Entity> mapped)
        {
            foreach (var sorter in sorts)
            {
                if (sorter.Entity is null || !mapped.TryGetValue(sorter.Entity, out var entity)) continue;
                if (sorter.SortHandle != entity.Handle)
                    target.SortKeys[entity] = sorter.SortHandle;
            }
        }
        /// <summary>
        /// Rebuilds named groups using _modelEntities. Members that were never linked, such as
        /// failed conversions or lean-path entities, are dropped silently; a group whose members
        /// all drop is still added empty.
        /// </summary>
        private void MapGroups()
        {
            if (_source.Groups is null) return;
            foreach (var group in _source.Groups)
            {
                var target = new global::JalteTia.Core.Model.EntityGroup(group.Name)
                {
                    Description = group.Description ?? string.Empty,
                    IsSelectable = group.Selectable,
                };
                foreach (var entity in group.Entities)
                    if (_modelEntities.TryGetValue(entity, out var mapped))
                        target.Entities.Add(mapped);
                _document.Groups.Add(target);
            }
        }
        /// <summary>
        /// Dispatches on the runtime type, taking the first matching switch arm. The attribute arms
        /// therefore sit above the TextEntity arm, and the Polyline2D and Polyline3D arms are kept
        /// separate. Any exception turns into a warning and a null result. Null results, including
        /// unknown types, are counted as unsupported by object name or CLR type name. Successful
        /// results get their common properties copied and are counted as imported by DXF name.
        /// </summary>
        private global::JalteTia.Core.Entities.Entity? ConvertEntity(global::ACadSharp.Entities.Entity source)
        {
            global::JalteTia.Core.Entities.Entity? result;
            try
            {
                result = source switch
                {
                    global::ACadSharp.Entities.Line line => new global::JalteTia.Core.Entities.Line(this.ResolveLayer(source), ToVector3d(line.StartPoint), ToVector3d(line.EndPoint)),
                    global::ACadSharp.Entities.Arc arc => new global::JalteTia.Core.Entities.Arc(this.ResolveLayer(source), ToVector3d(arc.Center), arc.Radius, arc.StartAngle, arc.EndAngle) { Normal = ToNormalVector(arc.Normal) },
                    global::ACadSharp.Entities.Circle circle => new global::JalteTia.Core.Entities.Circle(this.ResolveLayer(source), ToVector3d(circle.Center), circle.Radius) { Normal = ToNormalVector(circle.Normal) },
                    global::ACadSharp.Entities.Ellipse ellipse => new global::JalteTia.Core.Entities.Ellipse(this.ResolveLayer(source), ToVector3d(ellipse.Center), ToVector3d(ellipse.MajorAxisEndPoint), ellipse.RadiusRatio)
                    {
                        Normal = ToNormalVector(ellipse.Normal),
                        StartParameter = ellipse.StartParameter,
                        EndParameter = ellipse.EndParameter,
                    },
                    global::ACadSharp.Entities.LwPolyline lwPolyline => this.ConvertLwPolyline(lwPolyline),
                    global::ACadSharp.Entities.Polyline2D polyline2D => this.ConvertPolyline2D(polyline2D),
                    global::ACadSharp.Entities.Polyline3D polyline3D => this.ConvertPolyline3D(polyline3D),
                    global::ACadSharp.Entities.Spline spline => this.ConvertSpline(spline),
                    global::ACadSharp.Entities.Point point => new global::JalteTia.Core.Entities.Point(this.ResolveLayer(source), ToVector3d(point.Location)),
                    global::ACadSharp.Entities.AttributeDefinition attDef => this.ConvertAttributeDefinition(attDef),
                    global::ACadSharp.Entities.AttributeEntity att => this.ConvertAttribute(att),
                    global::ACadSharp.Entities.TextEntity text => this.ApplyTextProperties(
                        new global::JalteTia.Core.Entities.Text(this.ResolveLayer(source), text.Value ?? string.Empty, ToVector3d(text.InsertPoint), text.Height), text),
                    global::ACadSharp.Entities.MText mtext => this.ConvertMText(mtext),
                    global::ACadSharp.Entities.Insert insert => this.ConvertInsert(insert),
                    global::ACadSharp.Entities.Dimension dimension => this.ConvertDimension(dimension),
                    global::ACadSharp.Entities.Hatch hatch => this.ConvertHatch(hatch),
                    global::ACadSharp.Entities.Solid solid => new global::JalteTia.Core.Entities.Solid(this.ResolveLayer(source),
                        ToVector3d(solid.FirstCorner), ToVector3d(solid.SecondCorner), ToVector3d(solid.ThirdCorner), ToVector3d(solid.FourthCorner)) { Normal = ToNormalVector(solid.Normal) },
                    global::ACadSharp.Entities.RasterImage image => this.ConvertRasterImage(image),
                    global::ACadSharp.Entities.Leader leader => this.ConvertLeader(leader),
                    global::ACadSharp.Entities.Viewport viewport => this.ConvertViewport(viewport),
                    _ => null,
                };
            }
            catch (Exception ex)
            {
                // The warning text names the object type, its handle formatted with a string-table
                // format, and the exception message.
                _report.AddWarning(global::Resources.StringTable.GetString49()
                    + source.ObjectName
                    + global::Resources.StringTable.GetString21()
                    + source.Handle.ToString(global::Resources.StringTable.GetString47())
                    + global::Resources.StringTable.GetString50()
                    + ex.Message);
                result = null;
            }

            if (result is null)
            {
                // Falls back to the CLR type name when the source has no object name.
                _report.IncrementUnsupported(source.ObjectName ?? source.GetType().Name);
                return null;
            }

            this.CopyCommonProperties(source, result);
            _report.IncrementImported(result.DxfName);
            return result;
        }

        /// <summary>
        /// Copies properties shared by all entities. Handle and SourceHandle both take the source
        /// handle, and ComputeHandleSeed relies on those handles being in place. A missing line
        /// type falls back to a fixed string-table name, and a non-positive line-type scale becomes
        /// 1. Application data is copied key by key.
        /// </summary>
        private void CopyCommonProperties(global::ACadSharp.Entities.Entity source, global::JalteTia.Core.Entities.Entity target)
        {
            target.Handle = source.Handle;
            target.SourceHandle = source.Handle;
            target.Color = ConvertColor(source.Color);
            target.LineTypeName = source.LineType?.Name ?? global::Resources.StringTable.GetString12();
            target.LineWeight = ConvertLineWeight(source.LineWeight);
            target.LineTypeScale = source.LineTypeScale > 0 ? source.LineTypeScale : 1.0;
            target.IsInvisible = source.IsInvisible;
            target.Transparency = ConvertTransparency(source.Transparency);
            if (AppDataBridge.ReadAppData(source) is { } record)
                foreach (var (k, v) in record)
                    target.SetAppData(k, v);
        }
        /// <summary>
        /// ByLayer and ByBlock are checked first; any other transparency is converted from its
        /// stored value through FromPercent.
        /// </summary>
        internal static global::JalteTia.Core.Colors.CadTransparency ConvertTransparency(global::ACadSharp.Transparency transparency)
        {
            if (transparency.IsByLayer) return global::JalteTia.Core.Colors.CadTransparency.ByLayer;
            if (transparency.IsByBlock) return global::JalteTia.Core.Colors.CadTransparency.ByBlock;
            return global::JalteTia.Core.Colors.CadTransparency.FromPercent(transparency.Value);
        }
        /// <summary>
        /// A source entity without a layer lands on the document's default layer. Otherwise the
        /// single-entry cache is refreshed when the source layer object differs from the last one
        /// seen, compared by reference.
        /// </summary>
        private global::JalteTia.Core.Model.Layer ResolveLayer(global::ACadSharp.Entities.Entity entity)
        {
            var src = entity.Layer;

            if (src is null) return _document.DefaultLayer;
            if (!ReferenceEquals(src, _cachedSourceLayer) || _cachedLayer is null)
            {
                _cachedSourceLayer = src;
                _cachedLayer = _document.GetOrAddLayer(src.Name);
            }
            return _cachedLayer;
        }
        /// <summary>
        /// Looks up by name only, so it yields null when MapTextStyles did not add the style.
        /// </summary>
        private global::JalteTia.Core.Model.TextStyle? ResolveTextStyle(global::ACadSharp.Tables.TextStyle? source) =>
            source is null ? null : _document.TextStyles[source.Name];

        /// <summary>
        /// Builds the image from its definition file name, insertion point, pixel-axis vectors and
        /// pixel size, then copies display flags and the clip polygon.
        /// </summary>
        private global::JalteTia.Core.Entities.RasterImage ConvertRasterImage(global::ACadSharp.Entities.RasterImage source)
        {
            var image = new global::JalteTia.Core.Entities.RasterImage(
                ResolveLayer(source),
                source.Definition?.FileName ?? string.Empty,
                ToVector3d(source.InsertPoint),
                ToVector3d(source.UVector),
                ToVector3d(source.VVector),
                source.Size.X,
                source.Size.Y)
            {
                ShowImage = source.Flags.HasFlag(global::ACadSharp.Entities.ImageDisplayFlags.ShowImage),
                ClippingOn = source.ClippingState && source.Flags.HasFlag(global::ACadSharp.Entities.ImageDisplayFlags.UseClippingBoundary),
                ClipInverted = source.ClipMode == global::ACadSharp.Entities.ClipMode.Inside,
                Transparent = source.Flags.HasFlag(global::ACadSharp.Entities.ImageDisplayFlags.TransparencyOn),
                Brightness = source.Brightness,
                Contrast = source.Contrast,
                Fade = source.Fade,
            };
            // Clip vertices are kept as 2D pairs; the Z of each point is dropped.
            image.ClipBoundary.AddRange(source.ClipBoundaryVertices.Select(static p => (p.X, p.Y)));
            return image;
        }
        /// <summary>
        /// Lightweight polyline vertices are 2D, so each one is lifted to the entity's elevation as
        /// its Z value.
        /// </summary>
        private global::JalteTia.Core.Entities.Polyline ConvertLwPolyline(global::ACadSharp.Entities.LwPolyline source)
        {
            var target = new global::JalteTia.Core.Entities.Polyline(this.ResolveLayer(source), global::JalteTia.Core.Entities.PolylineKind.Lightweight)
            {
                IsClosed = source.IsClosed,
                LineTypeGeneration = source.Flags.HasFlag(global::ACadSharp.Entities.LwPolylineFlags.Plinegen),
                ConstantWidth = source.ConstantWidth,
                Elevation = source.Elevation,
                Normal = ToNormalVector(source.Normal),
            };
            foreach (var vertex in source.Vertices)
                target.Vertices.Add(new global::JalteTia.Core.Entities.PolylineVertex(
                    new global::JalteTia.Core.Geometry.Vector3d(vertex.Location.X, vertex.Location.Y, source.Elevation),
                    vertex.Bulge, vertex.StartWidth, vertex.EndWidth));
            return target;
        }
        /// <summary>
        /// Vertices flagged as spline frame control points are left out. A constant width is stored
        /// only when the start width is positive and equals the end width within 1e-12, so 0.5/0.5
        /// gives 0.5 while 0.5/0.7 gives 0.
        /// </summary>
        private global::JalteTia.Core.Entities.Polyline ConvertPolyline2D(global::ACadSharp.Entities.Polyline2D source)
        {
            var target = new global::JalteTia.Core.Entities.Polyline(this.ResolveLayer(source), global::JalteTia.Core.Entities.PolylineKind.Polyline2D)
            {
                IsClosed = source.IsClosed,
                LineTypeGeneration = source.Flags.HasFlag(global::ACadSharp.Entities.PolylineFlags.ContinuousLinetypePattern),
                Elevation = source.Elevation,
                Normal = ToNormalVector(source.Normal),
                ConstantWidth = source.StartWidth > 0 && Math.Abs(source.StartWidth - source.EndWidth) < 1e-12
                    ? source.StartWidth : 0,
            };
            foreach (var vertex in source.Vertices)
            {
                if (vertex.Flags.HasFlag(global::ACadSharp.Entities.VertexFlags.SplineFrameControlPoint)) continue;
                target.Vertices.Add(new global::JalteTia.Core.Entities.PolylineVertex(
                    new global::JalteTia.Core.Geometry.Vector3d(vertex.Location.X, vertex.Location.Y, source.Elevation),
                    vertex.Bulge, vertex.StartWidth, vertex.EndWidth));
            }
            return target;
        }
        /// <summary>
        /// 3D polyline vertices keep their full coordinates but get zero bulge and widths, and
        /// frame control points are skipped as in the 2D case.
        /// </summary>
        private global::JalteTia.Core.Entities.Polyline ConvertPolyline3D(global::ACadSharp.Entities.Polyline3D source)
        {
            var target = new global::JalteTia.Core.Entities.Polyline(this.ResolveLayer(source), global::JalteTia.Core.Entities.PolylineKind.Polyline3D)
            {
                IsClosed = source.IsClosed,
            };
            foreach (var vertex in source.Vertices)
            {
                if (vertex.Flags.HasFlag(global::ACadSharp.Entities.VertexFlags.SplineFrameControlPoint)) continue;
                target.Vertices.Add(new global::JalteTia.Core.Entities.PolylineVertex(
                    ToVector3d(vertex.Location), 0, 0, 0));
            }
            return target;
        }
        /// <summary>
        /// Control points, knots, weights and fit points are copied as given, without checking
        /// their counts against each other.
        /// </summary>
        private global::JalteTia.Core.Entities.Spline ConvertSpline(global::ACadSharp.Entities.Spline source)
        {
            var target = new global::JalteTia.Core.Entities.Spline(this.ResolveLayer(source))
            {
                Degree = source.Degree,
                IsClosed = source.IsClosed,
                IsPeriodic = source.IsPeriodic,
                Normal = ToNormalVector(source.Normal),
            };
            target.ControlPoints.AddRange(source.ControlPoints.Select(ToVector3d));
            target.Knots.AddRange(source.Knots);
            target.Weights.AddRange(source.Weights);
            target.FitPoints.AddRange(source.FitPoints.Select(ToVector3d));
            return target;
        }
        /// <summary>
        /// Generic over the Text subclass so plain text, attribute definitions and attribute
        /// references share this code and keep their concrete type. Width factors of 0 or less
        /// become 1. Alignments the switches do not list become Left and Baseline.
        /// </summary>
        private T ApplyTextProperties<T>(T target, global::ACadSharp.Entities.TextEntity source) where T : global::JalteTia.Core.Entities.Text
        {
            target.AlignmentPoint = ToVector3d(source.AlignmentPoint);
            target.Rotation = source.Rotation;
            target.WidthFactor = source.WidthFactor > 0 ? source.WidthFactor : 1;
            target.ObliqueAngle = source.ObliqueAngle;
            target.Normal = ToNormalVector(source.Normal);
            target.Style = this.ResolveTextStyle(source.Style);
            target.HorizontalAlignment = source.HorizontalAlignment switch
            {
                global::ACadSharp.Entities.TextHorizontalAlignment.Center => global::JalteTia.Core.Entities.TextHorizontalAlignment.Center,
                global::ACadSharp.Entities.TextHorizontalAlignment.Right => global::JalteTia.Core.Entities.TextHorizontalAlignment.Right,
                global::ACadSharp.Entities.TextHorizontalAlignment.Aligned => global::JalteTia.Core.Entities.TextHorizontalAlignment.Aligned,
                global::ACadSharp.Entities.TextHorizontalAlignment.Middle => global::JalteTia.Core.Entities.TextHorizontalAlignment.Middle,
                global::ACadSharp.Entities.TextHorizontalAlignment.Fit => global::JalteTia.Core.Entities.TextHorizontalAlignment.Fit,
                _ => global::JalteTia.Core.Entities.TextHorizontalAlignment.Left,
            };
            target.VerticalAlignment = source.VerticalAlignment switch
            {
                global::ACadSharp.Entities.TextVerticalAlignmentType.Bottom => global::JalteTia.Core.Entities.TextVerticalAlignment.Bottom,
                global::ACadSharp.Entities.TextVerticalAlignmentType.Middle => global::JalteTia.Core.Entities.TextVerticalAlignment.Middle,
                global::ACadSharp.Entities.TextVerticalAlignmentType.Top => global::JalteTia.Core.Entities.TextVerticalAlignment.Top,
                _ => global::JalteTia.Core.Entities.TextVerticalAlignment.Baseline,
            };
            target.IsBackward = source.Mirror.HasFlag(global::ACadSharp.Entities.TextMirrorFlag.Backward);
            target.IsUpsideDown = source.Mirror.HasFlag(global::ACadSharp.Entities.TextMirrorFlag.UpsideDown);
            // Runs after both alignments are set, since UsesAlignmentPoint is read from the
            // target. When the alignment point is not used, it is made equal to the insertion
            // point.
            if (!target.UsesAlignmentPoint) target.AlignmentPoint = target.InsertPoint;
            return target;
        }
        /// <summary>
        /// The definition is constructed with its tag as displayed text. Value also holds the tag,
        /// and DefaultValue takes the source value. The source flag bits are cast unchanged into
        /// AttributeModes.
        /// </summary>
        private global::JalteTia.Core.Entities.AttributeDefinition ConvertAttributeDefinition(global::ACadSharp.Entities.AttributeDefinition source)
        {
            var target = this.ApplyTextProperties(new global::JalteTia.Core.Entities.AttributeDefinition(
                this.ResolveLayer(source), source.Tag ?? string.Empty, ToVector3d(source.InsertPoint), source.Height), source);
            target.Value = source.Tag ?? string.Empty;
            target.Prompt = source.Prompt ?? string.Empty;
            target.DefaultValue = source.Value ?? string.Empty;
            target.Modes = (global::JalteTia.Core.Entities.AttributeModes)source.Flags;
            target.LockPosition = source.IsLocked;
            return target;
        }
        /// <summary>
        /// Also reached from ConvertInsert, where attributes do not pass through ConvertEntity. It
        /// therefore copies common properties and tracks the source itself, so every attribute
        /// reference gets a handle and a session record.
        /// </summary>
        private global::JalteTia.Core.Entities.AttributeReference ConvertAttribute(global::ACadSharp.Entities.AttributeEntity source)
        {
            var target = this.ApplyTextProperties(new global::JalteTia.Core.Entities.AttributeReference(
                this.ResolveLayer(source), source.Tag ?? string.Empty, source.Value ?? string.Empty, ToVector3d(source.InsertPoint), source.Height), source);
            target.Modes = (global::JalteTia.Core.Entities.AttributeModes)source.Flags;
            target.LockPosition = source.IsLocked;
            this.CopyCommonProperties(source, target);

            _session.TrackEntity(source);
            return target;
        }
        /// <summary>
        /// Attachment values 1 to 9 are cast directly; anything else, such as 0, becomes TopLeft.
        /// Non-positive line spacing becomes 1 and a non-positive background scale becomes 1.5.
        /// </summary>
        private global::JalteTia.Core.Entities.MText ConvertMText(global::ACadSharp.Entities.MText source)
        {
            int attachment = (int)source.AttachmentPoint;
            return new global::JalteTia.Core.Entities.MText(ResolveLayer(source), source.Value ?? string.Empty, ToVector3d(source.InsertPoint), source.Height)
            {
                RectangleWidth = source.RectangleWidth,
                Attachment = attachment is >= 1 and <= 9 ? (global::JalteTia.Core.Entities.MTextAttachment)(int)source.AttachmentPoint : global::JalteTia.Core.Entities.MTextAttachment.TopLeft,
                XAxisDirection = ToVector3d(source.AlignmentPoint),
                Rotation = source.Rotation,
                Normal = ToNormalVector(source.Normal),
                LineSpacingFactor = source.LineSpacing > 0 ? source.LineSpacing : 1,
                LineSpacingStyle = source.LineSpacingStyle == global::ACadSharp.Entities.LineSpacingStyleType.Exact
                    ? global::JalteTia.Core.Entities.MTextLineSpacingStyle.Exactly : global::JalteTia.Core.Entities.MTextLineSpacingStyle.AtLeast,
                Style = this.ResolveTextStyle(source.Style),
                Background = ConvertBackgroundFill(source.BackgroundFillFlags),
                BackgroundColor = ConvertColor(source.BackgroundColor),
                BackgroundScale = source.BackgroundScale > 0 ? source.BackgroundScale : 1.5,
            };
        }
        /// <summary>
        /// The window-colour flag is checked first, so when both flags are set the result is
        /// WindowColor. ToBackgroundFillFlags writes both flags back for that case.
        /// </summary>
        internal static global::JalteTia.Core.Entities.MTextBackground ConvertBackgroundFill(global::ACadSharp.Entities.BackgroundFillFlags flags)
        {
            if (flags.HasFlag(global::ACadSharp.Entities.BackgroundFillFlags.UseDrawingWindowColor)) return global::JalteTia.Core.Entities.MTextBackground.WindowColor;
            if (flags.HasFlag(global::ACadSharp.Entities.BackgroundFillFlags.UseBackgroundFillColor)) return global::JalteTia.Core.Entities.MTextBackground.Color;
            return global::JalteTia.Core.Entities.MTextBackground.None;
        }
        /// <summary>
        /// Only the TextFrame bit survives from the existing flags; the fill bits are rebuilt from
        /// the background value. Existing TextFrame|UseBackgroundFillColor with background None
        /// gives just TextFrame. Color gives UseBackgroundFillColor, which ConvertBackgroundFill
        /// reads back as Color.
        /// </summary>
        internal static global::ACadSharp.Entities.BackgroundFillFlags ToBackgroundFillFlags(global::JalteTia.Core.Entities.MTextBackground background, global::ACadSharp.Entities.BackgroundFillFlags existing)
        {
            var retained = existing & global::ACadSharp.Entities.BackgroundFillFlags.TextFrame;
            return background switch
            {
                global::JalteTia.Core.Entities.MTextBackground.WindowColor =>
                    retained | global::ACadSharp.Entities.BackgroundFillFlags.UseBackgroundFillColor | global::ACadSharp.Entities.BackgroundFillFlags.UseDrawingWindowColor,
                global::JalteTia.Core.Entities.MTextBackground.Color =>
                    retained | global::ACadSharp.Entities.BackgroundFillFlags.UseBackgroundFillColor,
                _ => retained,
            };
        }
        /// <summary>
        /// An insert whose block is missing or unknown gets a warning and a null result, which
        /// ConvertEntity then also counts as unsupported.
        /// </summary>
        private global::JalteTia.Core.Entities.Entity? ConvertInsert(global::ACadSharp.Entities.Insert source)
        {
            if (source.Block is null || !_blocks.TryGetValue(source.Block.Name, out var block))
            {
                _report.AddWarning(global::Resources.StringTable.GetString28()
                    + source.Handle.ToString(global::Resources.StringTable.GetString47())
                    + global::Resources.StringTable.GetString51());
                return null;
            }

            var target = new global::JalteTia.Core.Entities.Insert(this.ResolveLayer(source), block, ToVector3d(source.InsertPoint))
            {
                Scale = new global::JalteTia.Core.Geometry.Vector3d(source.XScale, source.YScale, source.ZScale),
                Rotation = source.Rotation,
                Normal = ToNormalVector(source.Normal),
                ColumnCount = Math.Max(source.ColumnCount, 1),
                RowCount = Math.Max(source.RowCount, 1),
                ColumnSpacing = source.ColumnSpacing,
                RowSpacing = source.RowSpacing,
            };
            // Each attribute goes through ConvertAttribute, which copies its common properties and
            // tracks it in the session.
            foreach (var attribute in source.Attributes)
                target.Attributes.Add(this.ConvertAttribute(attribute));
            return target;
        }
        /// <summary>
        /// A dimension whose block cannot be found is still converted, with Block left null and a
        /// warning added. Common fields are set first, then type-specific points are filled by the
        /// switch. The switch takes the first matching case, so DimensionLinear is tested before
        /// DimensionAligned. Types not listed keep only the common fields.
        /// </summary>
        private global::JalteTia.Core.Entities.Dimension ConvertDimension(global::ACadSharp.Entities.Dimension source)
        {
            global::JalteTia.Core.Model.BlockDefinition? block = null;
            if (source.Block is not null)
                _blocks.TryGetValue(source.Block.Name, out block);
            if (block is null)
                _report.AddWarning(global::Resources.StringTable.GetString52()
                    + source.Handle.ToString(global::Resources.StringTable.GetString47())
                    + global::Resources.StringTable.GetString53());

            double measurement;
            // Reading Measurement can throw for some dimensions, so that case is stored as NaN
            // rather than aborting the entity.
            try { measurement = source.Measurement; }
            catch (Exception) { measurement = double.NaN; }

            var target = new global::JalteTia.Core.Entities.Dimension(this.ResolveLayer(source))
            {
                Block = block,
                Kind = source.GetType().Name.Replace(global::Resources.StringTable.GetString54(), string.Empty, StringComparison.Ordinal),
                DefinitionPoint = ToVector3d(source.DefinitionPoint),
                TextMiddlePoint = ToVector3d(source.TextMiddlePoint),
                Measurement = measurement,
                TextOverride = source.Text ?? string.Empty,
                StyleName = source.Style?.Name ?? global::Resources.StringTable.GetString15(),
                Normal = ToNormalVector(source.Normal),
                TextRotation = source.TextRotation,
                IsTextUserPositioned = source.IsTextUserDefinedLocation,
            };

            switch (source)
            {
                case global::ACadSharp.Entities.DimensionLinear linear:
                    target.FirstPoint = ToVector3d(linear.FirstPoint);
                    target.SecondPoint = ToVector3d(linear.SecondPoint);
                    target.Rotation = linear.Rotation;
                    target.ObliqueAngle = linear.ExtLineRotation;
                    break;
                case global::ACadSharp.Entities.DimensionAligned aligned:
                    target.FirstPoint = ToVector3d(aligned.FirstPoint);
                    target.SecondPoint = ToVector3d(aligned.SecondPoint);
                    target.ObliqueAngle = aligned.ExtLineRotation;
                    break;
                case global::ACadSharp.Entities.DimensionRadius radius:
                    target.ChordPoint = ToVector3d(radius.AngleVertex);
                    target.LeaderLength = radius.LeaderLength;
                    break;
                case global::ACadSharp.Entities.DimensionDiameter diameter:
                    target.ChordPoint = ToVector3d(diameter.AngleVertex);
                    target.LeaderLength = diameter.LeaderLength;
                    break;
                case global::ACadSharp.Entities.DimensionAngular2Line angular:
                    target.FirstPoint = ToVector3d(angular.FirstPoint);
                    target.SecondPoint = ToVector3d(angular.SecondPoint);
                    target.ChordPoint = ToVector3d(angular.AngleVertex);
                    target.ArcPoint = ToVector3d(angular.DimensionArc);
                    break;
                case global::ACadSharp.Entities.DimensionAngular3Pt angular3Pt:
                    target.FirstPoint = ToVector3d(angular3Pt.FirstPoint);
                    target.SecondPoint = ToVector3d(angular3Pt.SecondPoint);
                    target.ChordPoint = ToVector3d(angular3Pt.AngleVertex);
                    break;
                case global::ACadSharp.Entities.DimensionOrdinate ordinate:
                    target.FirstPoint = ToVector3d(ordinate.FeatureLocation);
                    target.SecondPoint = ToVector3d(ordinate.LeaderEndpoint);
                    target.IsOrdinateX = ordinate.IsOrdinateTypeX;
                    break;
            }

            // Per-dimension style overrides come from the entity's extended data and are written
            // over any same-named entries.
            foreach (var (name, value) in XDataDimensionWriter.EnumerateDimensionData(source, _source))
                target.Overrides[name] = value;
            return target;
        }

        /// <summary>
        /// Copies the hatch's pattern settings, boundary loops, seed points and gradient. The
        /// source elevation is applied as Z to loops and seed points. The hatch is also queued in
        /// _hatches so ResolveHatchBoundaries can attach its boundary entities once all entities
        /// exist.
        /// </summary>
        private global::JalteTia.Core.Entities.Hatch ConvertHatch(global::ACadSharp.Entities.Hatch source)
        {
            var elevation = source.Elevation;
            var target = new global::JalteTia.Core.Entities.Hatch(this.ResolveLayer(source))
            {
                IsSolid = source.IsSolid,
                PatternName = source.Pattern?.Name ?? global::Resources.StringTable.GetString27(),
                PatternAngle = source.PatternAngle,
                PatternScale = source.PatternScale,
                PatternType = (global::JalteTia.Core.Hatching.HatchPatternType)source.PatternType,
                IsDouble = source.IsDouble,
                Style = (global::JalteTia.Core.Hatching.HatchStyle)source.Style,
                IsAssociative = source.IsAssociative,
                Normal = ToNormalVector(source.Normal),
                BackgroundColor = BackgroundColorStore.GetBackgroundColor(source),
            };

            foreach (var path in source.Paths)
            {
                var loop = this.ConvertBoundaryPath(path, elevation);
                // A path that yields no loop, such as one with no usable edges, is skipped.
                if (loop is not null) target.Loops.Add(loop);
            }

            // Pattern lines are copied only for pattern hatches; solid hatches ignore any pattern
            // definition.
            if (!source.IsSolid && source.Pattern is { } pattern)
                target.SetPatternLines(pattern.Lines.Select(static l => new global::JalteTia.Core.Hatching.HatchPatternLine(
                    l.Angle,
                    new global::JalteTia.Core.Geometry.Vector3d(l.BasePoint.X, l.BasePoint.Y, 0),
                    new global::JalteTia.Core.Geometry.Vector3d(l.Offset.X, l.Offset.Y, 0),
                    [.. l.DashLengths]
                )));
            target.SeedPoints.AddRange(source.SeedPoints.Select(
                p => new global::JalteTia.Core.Geometry.Vector3d(p.X, p.Y, elevation)));
            // A gradient is built only when it is enabled and has a name. The name is upper-cased,
            // and a zero shift is passed as true. Missing colours fall back to index 5 for the
            // first and index 2 for the second.
            if (source.GradientColor is { } gradient && gradient.Enabled && !string.IsNullOrEmpty(gradient.Name))
            {
                var colors = gradient.Colors.Select(static c => ConvertColor(c.Color)).ToList();
                target.Gradient = new global::JalteTia.Core.Hatching.HatchGradient(
                    gradient.Name.ToUpperInvariant(), gradient.Angle, gradient.Shift == 0, gradient.IsSingleColorGradient, gradient.ColorTint,
                    colors.Count > 0 ? colors[0] : global::JalteTia.Core.Colors.CadColor.FromIndex(5),
                    colors.Count > 1 ? colors[1] : global::JalteTia.Core.Colors.CadColor.FromIndex(2));
            }

            _hatches.Add((source, target));
            return target;
        }
        /// <summary>
        /// Copies leader geometry and settings, then queues the leader in _leaders so its
        /// annotation can be resolved after every entity has been converted.
        /// </summary>
        private global::JalteTia.Core.Entities.Leader ConvertLeader(global::ACadSharp.Entities.Leader source)
        {
            var target = new global::JalteTia.Core.Entities.Leader(this.ResolveLayer(source))
            {
                HasArrow = source.ArrowHeadEnabled,
                IsSpline = source.PathType == global::ACadSharp.Entities.LeaderPathType.Spline,
                AnnotationType = (int)source.CreationType,
                TextHeight = source.TextHeight,
                TextWidth = source.TextWidth,
                HorizontalDirection = ToVector3d(source.HorizontalDirection),
                AnnotationOffset = ToVector3d(source.AnnotationOffset),
                StyleName = source.Style?.Name ?? global::Resources.StringTable.GetString15(),
                Normal = ToNormalVector(source.Normal),
            };
            target.Vertices.AddRange(source.Vertices.Select(ToVector3d));

            _leaders.Add((source, target));
            return target;
        }
        /// <summary>
        /// Sets the annotation only when the source annotation was linked in the session; otherwise
        /// the leader keeps whatever Annotation it already has.
        /// </summary>
        private void ResolveLeaderAnnotations()
        {
            foreach (var (source, mapped) in _leaders)
            {
                var annotationSource = source.AssociatedAnnotation;
                if (annotationSource is not null && _modelEntities.TryGetValue(annotationSource, out var annotation))
                    mapped.Annotation = annotation;
            }
        }
        /// <summary>
        /// For each queued hatch, adds the mapped entity of every linked boundary edge. The
        /// Contains check keeps an entity shared by several paths from being listed twice.
        /// </summary>
        private void ResolveHatchBoundaries()
        {
            foreach (var (source, mapped) in _hatches)
            {
                foreach (var path in source.Paths)
                    foreach (var edge in path.Entities)
                        if (_modelEntities.TryGetValue(edge, out var boundary) && !mapped.BoundaryObjects.Contains(boundary))
                            mapped.BoundaryObjects.Add(boundary);
            }
        }
        /// <summary>
        /// A polyline edge produces the whole loop at once: it is closed, built on the default
        /// layer, and its bulge is read from Z when HasBulge is set. Line, arc, ellipse and spline
        /// edges are chained into a single path. An empty polyline edge is skipped, and a path with
        /// no usable edges returns null. The chained loop is closed at the end.
        /// </summary>
        private global::JalteTia.Core.Geometry.CurvePath? ConvertBoundaryPath(global::ACadSharp.Entities.Hatch.BoundaryPath path, double elevation)
        {
            global::JalteTia.Core.Geometry.CurvePath? loop = null;
            foreach (var edge in path.Edges)
            {
                switch (edge)
                {
                    case global::ACadSharp.Entities.Hatch.BoundaryPath.Polyline polyline:
                        var verts = polyline.Vertices;
                        if (verts.Count == 0) break;

                        var poly = new global::JalteTia.Core.Entities.Polyline(_document.DefaultLayer, global::JalteTia.Core.Entities.PolylineKind.Lightweight)
                        {
                            IsClosed = true,
                            Elevation = elevation,
                        };
                        foreach (var v in verts)
                            poly.Vertices.Add(new global::JalteTia.Core.Entities.PolylineVertex(
                                new global::JalteTia.Core.Geometry.Vector3d(v.X, v.Y, elevation),
                                polyline.HasBulge ? v.Z : 0,
                                0, 0));
                        // Returns immediately, so any edges after a polyline edge in the same path
                        // are not read.
                        return poly.BuildLocalPath();

                    case global::ACadSharp.Entities.Hatch.BoundaryPath.Line line:
                        loop = ExtendLoop(loop, new global::JalteTia.Core.Geometry.Vector3d(line.Start.X, line.Start.Y, elevation));
                        loop.LineTo(new global::JalteTia.Core.Geometry.Vector3d(line.End.X, line.End.Y, elevation));
                        break;

                    case global::ACadSharp.Entities.Hatch.BoundaryPath.Arc arc:
                        // A circular arc is expressed as an elliptic arc with equal axes of length
                        // Radius along X and Y.
                        var arcCurve = CreateEllipticArc(new global::JalteTia.Core.Geometry.Vector3d(arc.Center.X, arc.Center.Y, elevation),
                            new global::JalteTia.Core.Geometry.Vector3d(arc.Radius, 0, 0),
                            new global::JalteTia.Core.Geometry.Vector3d(0, arc.Radius, 0),
                            arc.StartAngle, arc.EndAngle, arc.CounterClockWise);
                        loop = ExtendLoop(loop, arcCurve.StartPoint);
                        loop.ArcTo(arcCurve);
                        break;

                    case global::ACadSharp.Entities.Hatch.BoundaryPath.Ellipse ellipse:
                        var majorAxis = new global::JalteTia.Core.Geometry.Vector3d(
                            ellipse.MajorAxisEndPoint.X, ellipse.MajorAxisEndPoint.Y, 0);
                        // The minor axis is the major axis turned 90 degrees counter-clockwise and
                        // scaled by the ratio, so major (4,0) with ratio 0.5 gives minor (0,2).
                        var minorAxis = new global::JalteTia.Core.Geometry.Vector3d(-majorAxis.Y, majorAxis.X, 0)
                            * ellipse.RadiusRatio;
                        var ellipseCurve = CreateEllipticArc(
                            new global::JalteTia.Core.Geometry.Vector3d(ellipse.Center.X, ellipse.Center.Y, elevation),
                            majorAxis, minorAxis, ellipse.StartAngle, ellipse.EndAngle, ellipse.CounterClockWise);
                        loop = ExtendLoop(loop, ellipseCurve.StartPoint);
                        loop.ArcTo(ellipseCurve);
                        break;

                    case global::ACadSharp.Entities.Hatch.BoundaryPath.Spline spline:
                        var controlPoints = spline.ControlPoints
                            .Select(p => new global::JalteTia.Core.Geometry.Vector3d(p.X, p.Y, elevation)).ToList();
                        // Splines are tessellated with 8 as the sampling argument and joined with
                        // straight segments; an empty tessellation adds nothing.
                        var tessellation = global::JalteTia.Core.Geometry.NurbsCurve.Tessellate(
                            spline.Degree, controlPoints, spline.Knots, spline.Weights.ToList(), 8);
                        if (tessellation.Count == 0) break;
                        loop = ExtendLoop(loop, tessellation[0]);
                        foreach (var point in tessellation.Skip(1))
                            loop.LineTo(point);
                        break;
                }
            }
            if (loop is not null) loop.IsClosed = true;
            return loop;
        }
        /// <summary>
        /// The first edge starts a new path at its start point. Later edges first get a connecting
        /// line when the current end point is more than 1e-9 from their start.
        /// </summary>
        private static global::JalteTia.Core.Geometry.CurvePath ExtendLoop(global::JalteTia.Core.Geometry.CurvePath? loop, global::JalteTia.Core.Geometry.Vector3d anchor)
        {
            if (loop is null) return new global::JalteTia.Core.Geometry.CurvePath(anchor);
            if (!loop.Current.IsAlmostEqualTo(anchor, 1e-9)) loop.LineTo(anchor);
            return loop;
        }
        /// <summary>
        /// The sweep is taken modulo 2π, and C# % keeps the sign of the dividend. Start 3π/2 and
        /// end π/2 give -π, which becomes π. Equal angles give 0, which becomes a full 2π turn.
        /// Clockwise arcs are built with the start and sweep negated.
        /// </summary>
        private static global::JalteTia.Core.Geometry.EllipticArc CreateEllipticArc(global::JalteTia.Core.Geometry.Vector3d center, global::JalteTia.Core.Geometry.Vector3d major, global::JalteTia.Core.Geometry.Vector3d minor,
            double start, double end, bool counterClockwise)
        {
            var sweep = (end - start) % (2 * Math.PI);
            if (sweep <= 1e-12) sweep += 2 * Math.PI;

            return counterClockwise
                ? new global::JalteTia.Core.Geometry.EllipticArc(center, major, minor, start, sweep)
                : new global::JalteTia.Core.Geometry.EllipticArc(center, major, minor, -start, -sweep);
        }

        internal static global::JalteTia.Core.Geometry.Vector3d ToVector3d(global::CSMath.XYZ point) => new global::JalteTia.Core.Geometry.Vector3d(point.X, point.Y, point.Z);

        /// <summary>
        /// A normal whose squared length is below 1e-24, meaning length under 1e-12, is replaced by
        /// the Z unit vector.
        /// </summary>
        internal static global::JalteTia.Core.Geometry.Vector3d ToNormalVector(global::CSMath.XYZ point)
        {
            var normal = ToVector3d(point);
            return normal.LengthSquared < 1e-24 ? global::JalteTia.Core.Geometry.Vector3d.UnitZ : normal;
        }

        /// <summary>
        /// Checks ByLayer, ByBlock and true colour in that order. For indexed colours the sign of
        /// the index is dropped, so -7 gives index 7. Anything outside 1 to 255, such as 0 or 256,
        /// becomes White.
        /// </summary>
        internal static global::JalteTia.Core.Colors.CadColor ConvertColor(global::ACadSharp.Color color)
        {
            if (color.IsByLayer) return global::JalteTia.Core.Colors.CadColor.ByLayer;
            if (color.IsByBlock) return global::JalteTia.Core.Colors.CadColor.ByBlock;
            if (color.IsTrueColor) return global::JalteTia.Core.Colors.CadColor.FromRgb(color.R, color.G, color.B);

            int index = Math.Abs((int)color.Index);
            if (index < 1 || index > 255) return global::JalteTia.Core.Colors.CadColor.White;
            return global::JalteTia.Core.Colors.CadColor.FromIndex(index);
        }

        /// <summary>
        /// For places that cannot inherit a colour, such as layers: ByLayer and ByBlock become
        /// White.
        /// </summary>
        internal static global::JalteTia.Core.Colors.CadColor ConvertDisplayColor(global::ACadSharp.Color color)
        {
            var result = ConvertColor(color);
            return result.IsByLayer || result.IsByBlock ? global::JalteTia.Core.Colors.CadColor.White : result;
        }

        /// <summary>
        /// The negative codes map to ByLayer, ByBlock or Default; any other value is kept as a
        /// plain weight number.
        /// </summary>
        internal static global::JalteTia.Core.Model.LineWeight ConvertLineWeight(global::ACadSharp.LineWeightType weight) => (int)weight switch
        {
            -1 => global::JalteTia.Core.Model.LineWeight.ByLayer,
            -2 => global::JalteTia.Core.Model.LineWeight.ByBlock,
            -3 or -4 => global::JalteTia.Core.Model.LineWeight.Default,
            _ => new global::JalteTia.Core.Model.LineWeight((short)weight),
        };

        /// <summary>
        /// Uses the invariant culture with a fixed string-table format, so the decimal separator
        /// does not depend on the machine's locale.
        /// </summary>
        internal static string FormatDouble(double v) => v.ToString(global::Resources.StringTable.GetString55(), CultureInfo.InvariantCulture);
    }
}
