/*
 * Turns GNSS receiver files into survey marks in the drawing and keeps those marks editable
 * afterwards. Read decodes and parses the files, and Check places the points and runs the checks,
 * producing a PointReading without touching the document. Import then writes each point as an
 * insert of its vertex type's block, inside the caller's transaction, with optional traverse and
 * code-linked polylines, a coordinates table and label arrangement. Each mark's JSON record,
 * stored as app data under RecordName, is what Points and ParseRecord read back. The edit methods
 * rebuild that record from a modified SurveyPoint, carry its EPSG or CRS keys over, and rewrite
 * the matching attributes.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Subdivision2;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Editor.Lots;
using JalteTia.Geo.Points;
using JalteTia.Geo.Projections;
using StringTable = global::Localization.StringTable;

namespace JalteTia.Assistant.Engineering
{
    /// <summary>
    /// GNSS point-survey layer. Every point is an <see cref="Insert" /> of one of the
    /// SIGEF vertex blocks, carrying the point data as attributes and as an
    /// entity-data record. Optional structures sit on their own entities:
    /// code-linked polylines on the code's layer, a traverse polyline, and a
    /// numbered coordinates table on its own layer.
    /// </summary>
    public static class PointSurvey
    {
        /// <summary>Entity-data key of every point mark.</summary>
        public const string RecordName = "UMB_GNSS";

        /// <summary>The positioning method of a marco measured outside the gleba (a VVG).</summary>
        public const string OutOfGleba = "VVG";
        /// <summary>The metadata key that names a marco's VVG sub-type.</summary>
        public const string VvgKey = "CHM-VVG";
        /// <summary>How a mark with no SIGEF type is named in messages.</summary>
        public const string NoClass = "sem tipo";

        /// <summary>Above this many points an import does not arrange the labels.</summary>
        public const int MaxArrangedOnImport = 10_000;
        /// <summary>
        /// App-data key on each code-linked polyline written by Import; its JSON holds the linking
        /// code and the names of the member points in order.
        /// </summary>
        public const string LineRecordName = "UMB_PONTO_LINHA";
        /// <summary>
        /// App-data key put on every line and text of the coordinates table. DrawTable erases every
        /// entity holding it before redrawing, and RescaleTable reads the row count back from the
        /// first one it finds.
        /// </summary>
        public const string TableRecordName = "UMB_PONTO_TABELA";
        /// <summary>
        /// Layer of the coordinates table, created by DrawTable with color 7 when missing.
        /// </summary>
        public const string TableLayer = "PONTOS-TABELA";
        /// <summary>
        /// Layer of the traverse polyline; EnsureSetup creates it only when the traverse is
        /// requested.
        /// </summary>
        public const string TraverseLayer = "UMB-CAMINHAMENTO";
        public const string LeaderLayer = "UMB-VERTICE-CHAMADA";
        public const double MatchTolerance = 2.0;
        /// <summary>
        /// Table text height on paper. DrawTable multiplies it by plot scale and units per mm: at
        /// 1:1000 with 0.001 units per mm it gives 2 drawing units.
        /// </summary>
        public const double TableTextMm = 2.0;
        /// <summary>Monument radius, in block units.</summary>
        public const double MonumentRadius = 1.2;
        /// <summary>
        /// Half-diagonal of the dashed diamond drawn for virtual vertices, in block units.
        /// </summary>
        public const double VirtualRadius = 0.7;

        /// <summary>
        /// Culture used for the table's numbers and the progress message, so they follow the
        /// culture named in Gs.CultureName rather than the current thread's.
        /// </summary>
        private static readonly CultureInfo TableCulture = CultureInfo.GetCultureInfo(Gs.CultureName);

        /// <summary>The attributes of a mark's block, in definition order; only the
        /// first one is drawn visible.</summary>
        public static IReadOnlyList<(string Tag, string Prompt, string Default)> Attributes { get; } =
        [
            (SigefCatalog.IdTag, "Name of the point", SigefCatalog.IdTag),
            (SigefCatalog.TypeTag, "SIGEF vertex type", StringTable.GetString310()),
            (SigefCatalog.ElevationTag, "Height in meters", StringTable.GetString17()),
            (SigefCatalog.SigmaXTag, "Sigma E (east), mm", string.Empty),
            (SigefCatalog.SigmaYTag, "Sigma N (north), mm", string.Empty),
            (SigefCatalog.SigmaZTag, "Sigma h (height), mm", string.Empty),
            (SigefCatalog.SigmaHTag, "Sigma H (horizontal), mm", string.Empty),
            (SigefCatalog.DescriptionTag, "Code or description", string.Empty),
            (SigefCatalog.MethodTag, "SIGEF method code", SigefCatalog.MethodTag),
            (SigefCatalog.MethodDescriptionTag, "Method description", SigefCatalog.Method(null).Description),
            (SigefCatalog.LimitTag, "SIGEF land-limit code", string.Empty),
            (SigefCatalog.BoundaryTag, "Boundary partner", string.Empty),
            (SigefCatalog.MetadataTag, "Metadata of the reading", string.Empty),
            (SigefCatalog.EquipmentTag, "Receiver", string.Empty),
            (SigefCatalog.ImportedAtTag, "Imported at (UTC)", string.Empty)
        ];

        /// <summary>The block of a SIGEF vertex type.</summary>
        public static string BlockName(SigefVertexType type) => type switch
        {
            SigefVertexType.Point => LandNames.VertexReference,
            SigefVertexType.Monument => LandNames.VertexMonument,
            SigefVertexType.Virtual => LandNames.VertexVirtual,
            _ => LandNames.VertexOrdinary
        };

        /// <summary>The layer of a SIGEF vertex type.</summary>
        public static string LayerName(SigefVertexType type) => type switch
        {
            SigefVertexType.Point => LandNames.SigefReference,
            SigefVertexType.Monument => LandNames.SigefMonument,
            SigefVertexType.Virtual => LandNames.SigefVirtual,
            _ => LandNames.SigefOrdinary
        };

        /// <summary>
        /// Reads dropped receiver files into placed, checked points; nothing is written.
        /// </summary>
        public static PointReading Read(Document d, PointProfile p,
            IReadOnlyList<(string FileName, byte[] Bytes)> files)
        {
            // Points, errors and encodings from all files are appended in file order, so several
            // files yield one combined reading with one encoding name per file.
            var points = new List<SurveyPoint>();
            var errors = new List<PointLineError>();
            var encodings = new List<string>();
            foreach ((string fileName, byte[] bytes) in files)
            {
                (string text, string encodingName) = PointText.Decode(bytes, p.Encoding);
                encodings.Add(encodingName);
                // The file name travels into the parse result so each point and error keeps its
                // Source, which later forms the (Source, Line) key used for exclusions and
                // per-point overrides.
                PointParseResult parseResult = PointParser.Parse(text, p, fileName);
                points.AddRange(parseResult.Points);
                errors.AddRange(parseResult.Errors);
            }

            // Placement and checks run once over the combined list, so every check sees the points
            // of all files together.
            return Check(d, p, points, errors, encodings);
        }

        /// <summary>
        /// Places already-parsed points and runs the checks.
        /// </summary>
        public static PointReading Check(Document d, PointProfile p,
            IReadOnlyList<SurveyPoint> points, IReadOnlyList<PointLineError> errors,
            IReadOnlyList<string> encodings)
        {
            // Placement turns parsed coordinates into drawing positions using the profile and the
            // drawing's geographic settings; Positions is index-aligned with the points list.
            PointPlacement placement = PointCoordinates.Place(points, p, d.Settings.Geo);
            // The names of marks already in the drawing and the drawing's UTM zone (or null) let
            // the checks compare the new points against what is already drawn.
            List<PointIssue> issues = PointChecks.Run(new PointParseResult(points, errors),
                p, placement.Positions, Names(d), DrawingZone(d));
            return new PointReading(p, points, errors, placement, issues, encodings);
        }

        /// <summary>
        /// The UTM zone of the drawing's projection: the zone whose central meridian
        /// matches the projection in use; null for any other projection.
        /// </summary>
        public static int? DrawingZone(Document d)
        {
            // A drawing without geographic settings has no zone.
            GeoLocation? location = d.Settings.Geo;
            // Only a system that resolves to a transverse Mercator projection is considered; any
            // other kind returns null.
            if ((location == null ? null
                    : CoordinateSystems.Resolve(location) as TransverseMercatorSystem)
                is not TransverseMercatorSystem system) return null;
            // The central meridian is stored in radians and is converted to degrees here.
            double degrees = system.Projection.CentralMeridian * 180.0 / Math.PI;
            // UTM zone n has its central meridian at 6n − 183 degrees, so the formula inverts it:
            // −45° gives (−45 + 183) / 6 = 23.
            int zone = (int)Math.Round((degrees + 183.0) / 6.0);
            // The zone is kept only when it lies in 1–60 and its meridian matches exactly. A
            // projection centred on −44° rounds to zone 23, whose meridian is −45°, so it returns
            // null.
            return zone is >= 1 and <= 60 && Math.Abs(degrees - (zone * 6 - 183)) < 1e-6
                ? zone : null;
        }

        /// <summary>The plot-scale denominator of the drawing.</summary>
        public static double ProjectScale(Document d) => global::JalteTia.Assistant.Engineering.ProjectScale.Current(d);

        /// <summary>
        /// Every imported mark of the drawing with its parsed record.
        /// </summary>
        public static IEnumerable<(Insert Insert, SurveyPoint Point)> Points(Document d)
        {
            // Scans the whole model space lazily on each enumeration and yields only inserts whose
            // record parses to a point; inserts without a record or with an unparseable one are
            // skipped.
            foreach (Entity entity in d.ModelSpace.Entities)
                if (entity is Insert insert
                    && ParseRecord(insert.GetAppData(RecordName)) is { } point)
                    yield return (insert, point);
        }

        /// <summary>
        /// ConditionalWeakTable compares keys by reference, so a cached parse is reused only when
        /// the same string instance comes back, and each entry lives only as long as that string.
        /// </summary>
        private static readonly ConditionalWeakTable<string, CachedPoint> recordCache = new();

        /// <summary>Parses (cached per record string) an imported point's record, or null
        /// when empty.</summary>
        public static SurveyPoint? ParseRecord(string? json) =>
            string.IsNullOrWhiteSpace(json) ? null : recordCache.GetValue(json, j => new CachedPoint(SurveyPoint.Parse(j))).Point;

        /// <summary>
        /// Wrapper that lets a failed parse (a null point) be remembered just like a successful
        /// one, so an unparseable record is not parsed again for the same string instance.
        /// </summary>
        private sealed class CachedPoint(SurveyPoint? point) { public SurveyPoint? Point { get; } = point; }

        /// <summary>The suggested SIGEF type of every unclassified mark from its name.
        /// Marks whose name suggests no type are left out.</summary>
        public static List<PointEdit> SuggestedTypes(Document d) =>
            Points(d)
                .Where(x => x.Point.VertexType == SigefVertexType.Unknown)
                .Select(x => (x.Insert, Type: SigefCatalog.SuggestType(x.Point.Name)))
                .Where(x => x.Type is not null)
                .Select(x => new PointEdit(x.Insert, Type: x.Type))
                .ToList();

        /// <summary>Every imported point's name in the drawing.</summary>
        public static HashSet<string> Names(Document d) =>
            new(Points(d).Select(x => x.Point.Name), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The EPSG of a mark's automatic system, or null.
        /// </summary>
        public static int? AutoEpsg(Insert insert)
        {
            // A missing record, or one that is not a JSON object, gives null.
            JsonObject? object_ = insert.GetAppData(RecordName) is not { } json
                || JsonNode.Parse(json) is not JsonObject ? null : (JsonObject)JsonNode.Parse(json)!;
            // The explicit cast of the node to int? yields null when the key is absent.
            return (int?)object_?[SigefCatalog.EpsgJsonKey];
        }

        /// <summary>
        /// The system an imported mark is in: its automatic system, else the fixed
        /// system recorded with it.
        /// </summary>
        public static int? SystemEpsg(Insert insert)
        {
            // Same record read as AutoEpsg.
            JsonObject? object_ = insert.GetAppData(RecordName) is not { } json
                || JsonNode.Parse(json) is not JsonObject ? null : (JsonObject)JsonNode.Parse(json)!;
            // The automatic EPSG wins; the fixed system key is consulted only when no automatic
            // one is recorded, and Import writes at most one of the two.
            return (int?)object_?[SigefCatalog.EpsgJsonKey]
                ?? (int?)object_?[SigefCatalog.SystemEpsgJsonKey];
        }

        /// <summary>
        /// The surface points of a reading: not excluded and with a finite elevation,
        /// shifted by <see cref="PointImportOptions.ElevationOffset" />.
        /// </summary>
        public static List<SurfacePoint> SurfacePoints(PointReading reading,
            PointImportOptions options, out int withoutElevation)
        {
            // Counts only included points dropped for lacking a usable elevation; excluded points
            // are not counted.
            withoutElevation = 0;
            var result = new List<SurfacePoint>(reading.Points.Count);
            // Bounded by both lists because positions are index-aligned with points; an extra
            // entry on either side is ignored.
            for (int i = 0; i < reading.Points.Count && i < reading.Placement.Positions.Count; i++)
            {
                SurveyPoint point = reading.Points[i];
                // Exclusions identify a point by its source file and line.
                if (options.Excluded?.Contains((point.Source, point.Line)) == true) continue;
                // NaN or infinity counts the same as a missing elevation.
                if (point.Elevation is not double height || !double.IsFinite(height))
                {
                    withoutElevation++;
                    continue;
                }
                Vector3d at = reading.Placement.Positions[i];
                // The offset shifts only the height; X and Y come straight from the placement.
                result.Add(new SurfacePoint(at.X, at.Y, height + options.ElevationOffset));
            }
            return result;
        }

        /// <summary>
        /// Applies a reading in one transaction: every mark as its type's block,
        /// code-linked and traverse polylines, and the coordinates table.
        /// </summary>
        public static PointImportResult Import(EditorSession session, Transaction tr,
            PointReading reading, PointImportOptions options, PointProfileLibrary? library = null)
        {
            Document d = session.Document;
            PointProfile profile = reading.Profile;
            // Snapshot of the marks taken before anything is erased, so the names below reflect
            // the drawing as it was before this import.
            var existing = Points(d).ToList();
            var existingNames = new HashSet<string>(existing.Select(x => x.Point.Name),
                StringComparer.OrdinalIgnoreCase);
            // Resolve drops excluded points and applies the duplicate policy. Existing names are
            // passed only when the policy is not Replace, so under Replace a name clash with the
            // drawing does not drop the new point; the old mark is erased instead.
            List<SurveyPoint> included =
                PointChecks.Resolve(reading.Points, profile, options.Duplicates,
                    options.Excluded is null ? null
                        : new HashSet<(string, int)>(options.Excluded),
                    options.Duplicates == DuplicatePolicy.Replace ? null : existingNames);
            // One count for both excluded points and duplicates dropped by the policy.
            int skipped = reading.Points.Count - included.Count;

            // Replacing removes the matching marks just before the new ones go in,
            // inside this transaction, so one undo brings both back.
            int replaced = 0;
            if (options.Duplicates == DuplicatePolicy.Replace)
            {
                // Case-insensitive, so an incoming "P1" replaces an existing "p1". Several
                // existing marks sharing one name are all erased, and each one counts toward
                // replaced.
                var named = new HashSet<string>(included.Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
                List<Entity> stale = existing.Where(x => named.Contains(x.Point.Name))
                    .Select(x => (Entity)x.Insert).ToList();
                if (stale.Count > 0)
                {
                    tr.Erase(stale);
                    replaced = stale.Count;
                }
            }

            // Placement is recomputed on the resolved list because Resolve can remove points, and
            // the positions used below must stay aligned with included.
            PointPlacement placement = PointCoordinates.Place(included, profile, d.Settings.Geo);

            // May set the project scale from the placed positions; the returned value is reported
            // as ScaleDefined.
            int scaledFrom = global::JalteTia.Assistant.Engineering.ProjectScale.EnsureFor(d, tr, placement.Positions);

            // An explicit symbol scale wins; otherwise one is suggested from the project scale.
            // Either way it is clamped to the library's range.
            double plotScale = options.SymbolScale ?? PointProfileLibrary.SuggestSymbolScale(ProjectScale(d));
            plotScale = PointProfileLibrary.ClampScale(plotScale);
            // The insert scale is half the symbol scale in metres converted to drawing units: a
            // scale of 2 in a millimetre drawing (0.001 m per unit) gives 1000 units.
            double radiusDrawing = (plotScale / 2.0) / PaperUnits.MetersPerUnit(d);

            // One timestamp shared by every mark of this import.
            DateTimeOffset imported = DateTimeOffset.UtcNow;
            // Default method code for points that record none.
            string method = SigefCatalog.Method(options.Method).Code;
            // Must run before the lookups below, because the layer and block indexers are used
            // here without null checks.
            EnsureSetup(d, tr, options.Traverse);
            // Attribute layer; falls back to the document's default layer when the named one is
            // missing.
            Layer frozenParent = d.Layers[StringTable.GetString17()] ?? d.DefaultLayer;

            var placed = new List<Insert>();
            var perType = new Dictionary<SigefVertexType, int>();
            // Case-insensitive and sorted, so variants such as "cerca" and "CERCA" share one count
            // and the codes come out in order.
            var perCode = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var traverseRoute = new List<Vector3d>();
            // A blank layer option keeps each mark on its type's layer; a given name puts every
            // mark on that one layer, created with color 7 if it does not exist.
            Layer? chosenLayer = options.Layer.Trim().Length > 0
                ? EnsureLayer(d, tr, options.Layer.Trim(), 7) : null;
            // There may be no long-running work item; every progress call is null-conditional.
            WorkItem? work = LongWork.Current;
            work?.Step(string.Format(TableCulture, Gs.TrWorkProgress, included.Count), 0);
            for (int index = 0; index < included.Count; index++)
            {
                // Reports progress at indices 0, 1024, 2048 and so on, which keeps reporting cheap
                // for large imports.
                if ((index & 1023) == 0) work?.Report(index, included.Count);
                (string Source, int Line) key = (included[index].Source, included[index].Line);
                // A modified copy, so the reading's points stay untouched. A null elevation stays
                // null after the offset. A per-point type override by (Source, Line) wins over the
                // parsed type. The method is taken from the per-point option, else from the point
                // itself, and normalised to the catalogue code; failing both, it is left empty
                // when MethodPending is set, else the default method is used.
                SurveyPoint imported_ = included[index] with
                {
                    Elevation = included[index].Elevation + options.ElevationOffset,
                    Group = options.Group.Trim(),
                    VertexType = options.Types is not null && options.Types.TryGetValue(key, out SigefVertexType t)
                        ? t : included[index].VertexType,
                    Method = (options.Methods?.GetValueOrDefault(key)
                            ?? SigefCatalog.MethodFrom(included[index])) is { } recorded
                        ? SigefCatalog.Method(recorded).Code
                        : (options.MethodPending ? string.Empty : method),
                    Equipment = profile.Name,
                    ImportedAt = imported
                };
                Vector3d at = placement.Positions[index];
                // The insert's Z is the shifted elevation, or 0 when the point has none.
                Vector3d position = new Vector3d(at.X, at.Y, imported_.Elevation ?? 0);
                Layer layer = chosenLayer ?? d.Layers[LayerName(imported_.VertexType)];
                BlockDefinition block = d.Blocks[BlockName(imported_.VertexType)];
                // Uniform scale radiusDrawing and no rotation; every attribute's text comes from
                // AttributeValue for its tag.
                Insert insert = BlockTools.CreateBlockInsert(session, layer, block, position,
                    radiusDrawing, 0, tag => AttributeValue(tag, imported_, profile));
                // Every attribute reference goes on frozenParent regardless of the mark's layer;
                // the elevation attribute is made visible only when ShowElevation is set.
                foreach (AttributeReference attribute in insert.Attributes)
                {
                    attribute.Layer = frozenParent;
                    if (attribute.Tag == SigefCatalog.ElevationTag && options.ShowElevation)
                        attribute.Modes &= ~AttributeModes.Invisible;
                }
                // The placement's automatic EPSG is recorded when there is one. Otherwise the
                // profile's fixed projected EPSG is recorded, but only when the drawing has no
                // geographic settings. SystemEpsg reads these keys back.
                JsonObject record = Json(imported_);
                if (placement.AutoEpsg is int auto)
                    record[SigefCatalog.EpsgJsonKey] = auto;
                else if (d.Settings.Geo == null
                    && profile.System == PointSystemKind.Projected
                    && profile.Epsg is int fixedSystem)
                    record[SigefCatalog.SystemEpsgJsonKey] = fixedSystem;
                insert.SetAppData(RecordName, record.ToJsonString(AssistantJson.Options));
                // tr.Add returns the entity it registered; that returned entity is what is
                // collected.
                placed.Add((Insert)tr.Add(insert));
                perType[imported_.VertexType] = perType.GetValueOrDefault(imported_.VertexType) + 1;
                // Points without a code are counted under the dash key.
                string authority = imported_.Code.Length > 0 ? imported_.Code : Gs.CtDash;
                perCode[authority] = perCode.GetValueOrDefault(authority) + 1;
                // The traverse follows the order of the included points, at their shifted heights.
                traverseRoute.Add(position);
            }

            Polyline? traverse = null;
            // A traverse needs at least two vertices.
            if (options.Traverse && traverseRoute.Count >= 2)
            {
                // A lightweight polyline carries one elevation, taken from the first point, so
                // every vertex is flattened to Z 0.
                traverse = new Polyline(d.Layers[TraverseLayer], PolylineKind.Lightweight)
                {
                    Elevation = traverseRoute[0].Z
                };
                foreach (Vector3d vertex in traverseRoute)
                    traverse.Vertices.Add(new PolylineVertex(
                        new Vector3d(vertex.X, vertex.Y, 0), 0, 0, 0));
                tr.Add(traverse);
            }

            var lines = new List<PointLineInfo>();
            // Each linked line lists indices into included; its vertices use the placement
            // positions as they are, not the offset-shifted heights.
            if (profile.Link)
                foreach (LinkedLine linked in CodeLinker.Link(included, profile))
                {
                    // The code's rule names the layer and color. The color applies only when the
                    // layer is created; an existing layer keeps its own.
                    PointCode rule = profile.CodeRule(linked.Code);
                    Layer layer = EnsureLayer(d, tr, rule.Layer, rule.Color);
                    var polyline = new Polyline(layer, PolylineKind.Lightweight) { IsClosed = linked.Closed };
                    foreach (int i in linked.Points)
                        polyline.Vertices.Add(new PolylineVertex(placement.Positions[i], 0, 0, 0));
                    // The record stores the code and the member names, so the line can be traced
                    // back to its marks.
                    polyline.SetAppData(LineRecordName, new JsonObject
                    {
                        [PointSurveyProfile.CodeJsonKey] = linked.Code,
                        [PointSurveyProfile.MembersJsonKey] = new JsonArray(
                            [.. linked.Points.Select(i => (JsonNode)included[i].Name)])
                    }.ToJsonString(AssistantJson.Options));
                    tr.Add(polyline);
                    // The length is measured in document units.
                    lines.Add(new PointLineInfo(linked.Code, layer.Name, Length(polyline), linked.Closed, linked.Points.Count, polyline));
                }

            var more = new List<Entity>();
            int tables = 0;
            // Drawn after the marks are added, because DrawTable reads the marks from model space
            // when it is called; it also erases any previous table first.
            if (profile.Table)
            {
                (List<Entity> tableText, int columns) =
                    DrawTable(session, tr, ProjectScale(d), profile.TableRows);
                // Columns here is the number of side-by-side tables, each holding at most
                // TableRows points.
                more = tableText;
                tables = columns;
            }

            // The library remembers the symbol scale only when the user gave one explicitly.
            if (library is not null && options.SymbolScale is double scale) library.SymbolScale = scale;

            // Label arrangement is skipped above MaxArrangedOnImport points, and the result
            // reports that through LabelsSkipped.
            bool arrange = included.Count <= MaxArrangedOnImport;
            if (arrange) work?.Step(Gs.PointWorkLabels, double.NaN);
            LabelArrangeResult? leaders = arrange
                ? PointLabels.Arrange(session, tr, new LabelArrangeOptions { Resize = false, Cards = false })
                : null;

            return new PointImportResult(placed, lines, traverse, more, tables, perType, perCode, replaced, skipped,
                plotScale, placement.Note)
            { ScaleDefined = scaledFrom, Labels = leaders, LabelsSkipped = !arrange };
        }

        /// <summary>One attribute's text, by its tag; null for an unknown tag.</summary>
        private static string? AttributeValue(string tag, SurveyPoint imported, PointProfile p) => tag switch
        {
            SigefCatalog.IdTag => imported.Name,
            SigefCatalog.TypeTag => SigefCatalog.Code(imported.VertexType),
            SigefCatalog.ElevationTag => (imported.Elevation ?? 0).ToString("0.000", CultureInfo.InvariantCulture),
            SigefCatalog.SigmaXTag => SurveyPoint.Format(imported.SigmaX, 3),
            SigefCatalog.SigmaYTag => SurveyPoint.Format(imported.SigmaY, 3),
            SigefCatalog.SigmaZTag => SurveyPoint.Format(imported.SigmaZ, 3),
            SigefCatalog.SigmaHTag => SurveyPoint.Format(imported.SigmaH, 3),
            SigefCatalog.DescriptionTag => imported.Description,
            SigefCatalog.MethodTag => imported.Method,
            SigefCatalog.MethodDescriptionTag => imported.Method.Length == 0 ? string.Empty
                : SigefCatalog.Method(imported.Method).Description,
            SigefCatalog.LimitTag => imported.Limit,
            SigefCatalog.BoundaryTag => imported.Confrontante,
            SigefCatalog.MetadataTag => string.Join(StringTable.GetString208(),
                imported.Metadata
                    .Where(x => p.MetadataKeys.Contains(x.Key, StringComparer.OrdinalIgnoreCase))
                    .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(x => x.Key + Gs.MetadataSeparator + x.Value)),
            SigefCatalog.EquipmentTag => imported.Equipment,
            SigefCatalog.ImportedAtTag => imported.ImportedAt?.ToUniversalTime()
                .ToString(StringTable.GetString74(), CultureInfo.InvariantCulture) ?? string.Empty,
            _ => null
        };

        /// <summary>Adds one mark to the drawing inside the caller's transaction, sized like
        /// the marks already placed (or by the project scale when there are none).</summary>
        public static Insert AddPoint(EditorSession session, Transaction tr, SurveyPoint pt, Vector3d position)
        {
            Document d = session.Document;
            EnsureSetup(d, tr, false);
            // Reuses the first positive X scale among existing marks, so a new mark matches their
            // size; without one it uses the same symbol-scale formula as Import.
            double th = Points(d).Select(x => x.Insert.Scale.X).FirstOrDefault(x => x > 0);
            double radius = th > 0 ? th : PointProfileLibrary.ClampScale(
                PointProfileLibrary.SuggestSymbolScale(ProjectScale(d))) / 2.0 / PaperUnits.MetersPerUnit(d);
            Layer layer = d.Layers[LayerName(pt.VertexType)];
            BlockDefinition block = d.Blocks[BlockName(pt.VertexType)];
            // A fresh profile for AttributeValue, which reads a profile only for its MetadataKeys
            // when filling the metadata attribute.
            PointProfile p = new() { Name = pt.Equipment.Length > 0 ? pt.Equipment : StringTable.GetString314() };
            // Same attribute layer rule as Import.
            Layer frozenParent = d.Layers[StringTable.GetString17()] ?? d.DefaultLayer;
            Insert insert = BlockTools.CreateBlockInsert(session, layer, block,
                new Vector3d(position.X, position.Y, pt.Elevation ?? 0), radius, 0,
                tag => AttributeValue(tag, pt, p));
            foreach (AttributeReference attribute in insert.Attributes)
                attribute.Layer = frozenParent;
            // The record is the point's own JSON; no EPSG or system key is added here.
            insert.SetAppData(RecordName, Json(pt).ToJsonString(AssistantJson.Options));
            return (Insert)tr.Add(insert);
        }

        /// <summary>The ACI color of a mark's layer for its type: gray for virtual
        /// points, white for the others.</summary>
        public static int LayerColor(SigefVertexType type)
            => type == SigefVertexType.Virtual ? 8 : 7;

        /// <summary>
        /// The setup a point import depends on: the layer and block of every vertex
        /// type, plus the traverse layer when asked. Everything created is registered
        /// on the transaction.
        /// </summary>
        public static void EnsureSetup(Document d, Transaction tr, bool traverseLayer)
        {
            // Walks every enum value, Unknown included. Unknown and any unmatched value share the
            // ordinary layer and block, so repeated names are simply found again.
            foreach (SigefVertexType type in Enum.GetValues<SigefVertexType>())
            {
                EnsureLayer(d, tr, LayerName(type), LayerColor(type));
                // Only a missing block is built; an existing definition is left as it is.
                if (d.Blocks[BlockName(type)] == null)
                    ToolCatalog3.AddNamedItem(tr, d.Blocks, BuildBlock(d, type));
            }

            if (traverseLayer) EnsureLayer(d, tr, TraverseLayer, 7);
        }

        /// <summary>
        /// The block of a SIGEF vertex type, not yet in any table. Every entity is
        /// ByBlock and lies on layer 0; the first attribute is visible, the others
        /// are invisible.
        /// </summary>
        public static BlockDefinition BuildBlock(Document d, SigefVertexType type)
        {
            // Every block entity goes on this layer, or on the document's default layer when it is
            // missing.
            Layer layerZero = d.Layers[StringTable.GetString17()] ?? d.DefaultLayer;
            var block = new BlockDefinition(BlockName(type))
            {
                Description = LandNames.VertexBlockDesc + SigefCatalog.Code(type) + StringTable.GetString922()
            };
            double read, height;
            switch (type)
            {
                // Point is a unit circle, Monument a circle with a cross of radius MonumentRadius,
                // Virtual a dashed diamond, and every other type an X of two diagonals from −1 to
                // 1.
                case SigefVertexType.Point:
                    Add(new Circle(layerZero, Vector3d.Zero, 1.0));
                    break;
                case SigefVertexType.Monument:
                    double r = MonumentRadius;
                    Add(new Circle(layerZero, Vector3d.Zero, r));
                    Add(new Line(layerZero, new Vector3d(-r, 0, 0), new Vector3d(r, 0, 0)));
                    Add(new Line(layerZero, new Vector3d(0, -r, 0), new Vector3d(0, r, 0)));
                    break;
                case SigefVertexType.Virtual:
                    // Dashed diamond, built in lines.
                    foreach ((Vector3d From, Vector3d To) in DashedDiamond(VirtualRadius))
                        Add(new Line(layerZero, From, To));
                    break;
                default:
                    Add(new Line(layerZero, new Vector3d(-1, -1, 0), new Vector3d(1, 1, 0)));
                    Add(new Line(layerZero, new Vector3d(-1, 1, 0), new Vector3d(1, -1, 0)));
                    break;
            }

            (double read_, double height_) = IdPosition(type);
            // Position of the visible name attribute, which depends on the symbol drawn for each
            // type.
            read = read_;
            height = height_;
            // Attributes follow the order of Attributes. Index 0 is the visible name, at
            // IdPosition with height 1.5. The rest are invisible, height 0.3, stacked at X 0 from
            // Y −0.5 down in 0.2 steps: i = 1 sits at −0.5 and i = 14 at −3.1.
            for (int i = 0; i < Attributes.Count; i++)
            {
                (string tag, string prompt, string default_) = Attributes[i];
                Vector3d at = i == 0 ? new Vector3d(read, height, 0) : new Vector3d(0, -0.5 - 0.2 * (i - 1), 0);
                Add(new AttributeDefinition(layerZero, tag, at, i == 0 ? 1.5 : 0.3)
                {
                    Prompt = prompt,
                    DefaultValue = default_,
                    Modes = i == 0 ? AttributeModes.None : AttributeModes.Invisible
                });
            }

            // Handles are given only after all entities are added, so each entity of the block
            // receives its own handle from the document.
            foreach (Entity entity in block.Entities) entity.Handle = d.AllocateHandle();
            return block;

            // Local helper: ByBlock color lets each insert's color show through its symbol.
            A Add<A>(A entity) where A : Entity
            {
                entity.Color = CadColor.ByBlock;
                block.Entities.Add(entity);
                return entity;
            }
        }

        /// <summary>The position of the name attribute of a vertex block.</summary>
        public static (double X, double Y) IdPosition(SigefVertexType type) => type switch
        {
            SigefVertexType.Monument => (1.5, 0.65),
            SigefVertexType.Virtual => (0.95, 0.45),
            _ => (1.15, 0.55)
        };

        /// <summary>The dashed segments of a diamond of half-diagonal <paramref name="r" />:
        /// each edge drawn from 5% to 40% and from 60% to 95%.</summary>
        public static IEnumerable<(Vector3d From, Vector3d To)> DashedDiamond(double r)
        {
            // Corners run counterclockwise starting on the +X axis.
            Vector3d[] corners = [new(r, 0, 0), new(0, r, 0), new(-r, 0, 0), new(0, -r, 0)];
            for (int side = 0; side < 4; side++)
            {
                // direction is the full edge vector, so the dash fractions are measured along the
                // edge.
                Vector3d a = corners[side], b = corners[(side + 1) % 4], direction = b - a;
                // With r = 0.7 the first edge runs from (0.7, 0) to (0, 0.7), so its first dash
                // spans (0.665, 0.035) to (0.42, 0.28).
                yield return (a + direction * 0.05, a + direction * 0.40);
                yield return (a + direction * 0.60, a + direction * 0.95);
            }
        }

        /// <summary>A point's record as a JSON object, to which the mark's own keys are added.</summary>
        private static JsonObject Json(SurveyPoint point) => JsonNode.Parse(point.ToJson())!.AsObject();

        /// <summary>The polyline's drawn length — edges plus the return edge of a
        /// closed line, in document units.</summary>
        public static double Length(Polyline pl)
        {
            // Sums the straight distances between consecutive vertices; bulges are not read.
            List<PolylineVertex> v = pl.Vertices;
            double len = 0;
            for (int i = 1; i < v.Count; i++) len += (v[i].Location - v[i - 1].Location).Length;
            // The closing edge is added only with more than two vertices, so a closed two-vertex
            // line is not counted twice.
            if (pl.IsClosed && v.Count > 2) len += (v[0].Location - v[^1].Location).Length;
            return len;
        }

        /// <summary>
        /// A layer by name, created on demand and registered on the transaction. An
        /// existing layer keeps its color.
        /// </summary>
        internal static Layer EnsureLayer(Document d, Transaction tr, string name, int color)
        {
            // An existing layer is returned as found, its color unchanged.
            if (d.Layers[name] is { } existing) return existing;
            var added = new Layer(name) { Color = CadColor.FromIndex(color) };
            d.Layers.Add(added);
            // Undo removes the new layer and redo adds it back.
            tr.Record(() => d.Layers.Remove(added), () => d.Layers.Add(added), false);
            return added;
        }

        /// <summary>
        /// Renames the classified marks into SIGEF identifiers. Each type's series
        /// starts at the lowest number already held by the given marks (else at its
        /// preset start) and skips the identifiers taken elsewhere.
        /// </summary>
        public static List<PointEdit> Renumber(IReadOnlyList<PointVertexRow> rows, string credential,
            int padding = 4, IReadOnlyCollection<string>? taken = null, string separator = "-")
        {
            // Rows without an insert or a point, or with an Unknown type, are never renamed.
            List<PointVertexRow> typed =
                [.. rows.Where(x => x.Insert != null && x.Point != null && x.Point.VertexType != SigefVertexType.Unknown)];
            // Only names already in SIGEF identifier form parse; the others contribute no number.
            List<(string Credential, SigefVertexType Type, int Number, int Width)> catalogued =
                [.. typed.Select(x => SigefCatalog.ParseId(x.Point!.Name)).OfType<(string, SigefVertexType, int, int)>()];
            // Taken identifiers are keyed by type and number only, so a number taken under any
            // credential is skipped.
            HashSet<(SigefVertexType Type, int Number)> usedIds =
                [.. (taken ?? []).Select(SigefCatalog.ParseId).OfType<(string, SigefVertexType, int, int)>()
                    .Select(x => (x.Item2, x.Item3))];
            // Each preset type's counter starts at the lowest number its marks already hold, else
            // at the preset start. Marks numbered 7 and 3 start the series at 3.
            var counters = SigefCatalog.PresetStarts.ToDictionary(x => x.Key,
                x => catalogued.Where(c => c.Type == x.Key).Select(c => c.Number).DefaultIfEmpty(x.Value).Min());
            var result = new List<PointEdit>();
            foreach (PointVertexRow row in typed)
            {
                SigefVertexType type = row.Point!.VertexType;
                while (usedIds.Contains((type, counters[type]))) counters[type]++;
                // Post-increment, so the next row of the same type gets the following number.
                string name = SigefCatalog.ComposeId(credential, type, counters[type]++, padding, separator);
                // Ordinal comparison: a change of letter case alone still produces an edit.
                if (!string.Equals(name, row.Point.Name, StringComparison.Ordinal))
                    result.Add(new PointEdit(row.Insert!, Id: name));
            }
            return result;
        }

        /// <summary>
        /// Applies grid edits — name, type, method, limit, boundary partner — to the
        /// imported marks: an unreadable record or a method or limit outside the
        /// catalogue is refused, the attributes and the record are rewritten together,
        /// the block and layer follow a type change, and the labels are re-arranged.
        /// </summary>
        public static PointUpdateResult Update(EditorSession session, Transaction tr,
            IReadOnlyList<PointEdit> edits, bool arrange = true)
        {
            Document d = session.Document;
            // Ensures the block and layer of any type an edit may switch to.
            EnsureSetup(d, tr, false);
            var refused = new List<string>();
            int updated = 0;
            foreach (PointEdit edit in edits)
            {
                // The record has to parse both as a point and as a JSON object; otherwise the edit
                // is refused under its new name, or else the insert's handle in hex.
                if (SurveyPoint.Parse(edit.Insert.GetAppData(RecordName)) is not { } point
                    || edit.Insert.GetAppData(RecordName) is not { } recordJson
                    || JsonNode.Parse(recordJson) is not JsonObject record)
                {
                    refused.Add($"{edit.Id ?? edit.Insert.Handle.ToString("X", CultureInfo.InvariantCulture)}: {PointText.Pt("record-unreadable")}");
                    continue;
                }

                // A null method keeps the point's own. A given one is trimmed and matched
                // case-insensitively against the catalogue, then stored in the catalogue's
                // spelling; no match refuses the edit.
                string? method = edit.Method is null ? point.Method
                    : SigefCatalog.Methods.FirstOrDefault(m => string.Equals(m.Code, edit.Method.Trim(), StringComparison.OrdinalIgnoreCase))?.Code;
                if (method is null)
                {
                    refused.Add($"{point.Name}: {PointText.Fmt("editor-method-invalid", edit.Method)}");
                    continue;
                }
                // A null limit keeps the current one, a blank one clears it, and anything else
                // must be found in the catalogue or the edit is refused.
                string? limit = edit.Limit is null ? point.Limit
                    : edit.Limit.Trim().Length == 0 ? string.Empty : SigefCatalog.Limit(edit.Limit)?.Code;
                if (limit is null)
                {
                    refused.Add($"{point.Name}: {PointText.Fmt("editor-limit-invalid", edit.Limit)}");
                    continue;
                }
                string? resolved = edit.Id?.Trim();
                // A blank or missing Id keeps the current name.
                string name = resolved is { Length: > 0 } ? resolved : point.Name;
                // A renamed mark takes the type its new name classifies as, if any.
                SigefVertexType shapeType = name != point.Name
                    ? SigefCatalog.Classify(name) : SigefVertexType.Unknown;
                // On the first rename the old name is kept as FieldName: "P12" renamed to
                // "ABC-M-0001" with an empty FieldName records "P12". Later renames leave that
                // FieldName alone. An explicit type wins over the type read from the new name,
                // which wins over the current type.
                SurveyPoint refreshed = point with
                {
                    Name = name,
                    FieldName = point.FieldName.Length > 0 || name == point.Name ? point.FieldName : point.Name,
                    VertexType = edit.Type ?? (shapeType == SigefVertexType.Unknown ? point.VertexType : shapeType),
                    Method = method,
                    Limit = limit,
                    Confrontante = edit.Confrontante?.Trim() ?? point.Confrontante,
                    NotBoundary = edit.NotBoundary ?? point.NotBoundary
                };
                // Record value equality over all members; an edit that changes nothing writes
                // nothing and is not counted.
                if (refreshed == point) continue; // nothing to write in the drawing

                // Registered before any change so the transaction can restore the prior state.
                tr.Modify(edit.Insert);
                // On a type change both block and layer follow the type, so a mark that sat on a
                // custom import layer moves to its type's layer.
                if (refreshed.VertexType != point.VertexType)
                {
                    edit.Insert.Block = d.Blocks[BlockName(refreshed.VertexType)];
                    edit.Insert.Layer = d.Layers[LayerName(refreshed.VertexType)];
                }
                foreach (AttributeReference attribute in edit.Insert.Attributes)
                {
                    // Only the identifying tags are rewritten; every other attribute keeps its
                    // value.
                    string value = attribute.Tag switch
                    {
                        SigefCatalog.IdTag => refreshed.Name,
                        SigefCatalog.TypeTag => SigefCatalog.Code(refreshed.VertexType),
                        SigefCatalog.MethodTag => refreshed.Method,
                        SigefCatalog.MethodDescriptionTag => SigefCatalog.Method(refreshed.Method).Description,
                        SigefCatalog.LimitTag => refreshed.Limit,
                        SigefCatalog.BoundaryTag => refreshed.Confrontante,
                        _ => attribute.Value
                    };
                    attribute.Value = value;
                }
                JsonObject json = Json(refreshed);
                // The automatic EPSG and the CRS node are carried from the old record into the
                // rebuilt one.
                if (record[SigefCatalog.EpsgJsonKey] is JsonNode auto) json[SigefCatalog.EpsgJsonKey] = (int)auto;
                if (record[SigefCatalog.CrsJsonKey] is JsonNode kept) json[SigefCatalog.CrsJsonKey] = kept.DeepClone();
                edit.Insert.SetAppData(RecordName, json.ToJsonString(AssistantJson.Options));
                updated++;
            }

            // The labels are re-arranged once, after all edits; the result reports how many ended
            // with a leader.
            int leaders = arrange ? PointLabels.Arrange(session, tr,
                new LabelArrangeOptions { Resize = false, Cards = false }).WithLeader : 0;
            return new PointUpdateResult(updated, leaders, refused);
        }

        /// <summary>
        /// Draws the coordinates table from scratch: the entities of the previous
        /// table go first, then one table per <paramref name="rows" /> points to the
        /// right of the marks, with text of <see cref="TableTextMm" /> mm at the plot
        /// scale. Without a given style the lot labelling style is used.
        /// </summary>
        public static (List<Entity> Entities, int Columns) DrawTable(EditorSession session,
            Transaction tr, double plotScale, int rows, TextStyle? style = null)
        {
            Document d = session.Document;
            // Every earlier table entity is erased, whatever layer it is on, before anything is
            // drawn.
            List<Entity> old = [.. d.ModelSpace.Entities.Where(e => e.GetAppData(TableRecordName) != null)];
            if (old.Count > 0) tr.Erase(old);

            var points = Points(d).ToList();
            // With no marks nothing is drawn, but the old table has already been erased.
            if (points.Count == 0) return ([], 0);

            style ??= LotLabeling.EnsureStyle(d, tr, session.TextMeasurer);
            Layer layer = EnsureLayer(d, tr, TableLayer, 7);
            // Drawing units per paper millimetre: at 1:1000 with 0.001 units per mm this is 1, so
            // the text is 2 units high and the row step 3.6.
            double scale = plotScale * PaperUnits.UnitsPerMm(d);
            double textHeight = TableTextMm * scale;
            double lineStep = textHeight * 1.8;

            // The sigma columns appear only when at least one point has a description.
            bool described = points.Any(x => x.Point.Description.Length > 0);
            var fields = new List<(string Header, double Mm, Func<Insert, SurveyPoint, string> Text)>
            {
                (SigefCatalog.IdTag, 24, (_, p) => p.Name),
                (SigefCatalog.TypeTag, 10, (_, p) => SigefCatalog.Code(p.VertexType)),
                (LandNames.EastingHeader, 28, (i, _) => i.InsertPoint.X.ToString(Gs.Nb, TableCulture)),
                (LandNames.NorthingHeader, 30, (i, _) => i.InsertPoint.Y.ToString(Gs.Nb, TableCulture)),
                (LandNames.ElevationHeader, 20, (_, p) => p.Elevation?.ToString(Gs.Nb, TableCulture) ?? StringTable.GetString204()),
                (LandNames.SigefData, 34, (_, p) => p.Description)
            };
            if (described)
            {
                fields.Add((SigefCatalog.TableSigmaX, 16, (_, p) => p.SigmaX?.ToString(Gs.Nb, TableCulture) ?? StringTable.GetString204()));
                fields.Add((SigefCatalog.TableSigmaY, 16, (_, p) => p.SigmaY?.ToString(Gs.Nb, TableCulture) ?? StringTable.GetString204()));
                fields.Add((SigefCatalog.TableSigmaZ, 16, (_, p) => p.SigmaZ?.ToString(Gs.Nb, TableCulture) ?? StringTable.GetString204()));
            }
            fields.Add((LandNames.MethodHeader, 14, (_, p) => p.Method));
            // Base widths total 160 mm, or 208 mm with the three sigma columns, multiplied by the
            // scale.
            double columnWidth = fields.Sum(f => f.Mm) * scale;
            BoundingBox3d area = BoundingBox3d.FromPoints(points.Select(x => x.Insert.InsertPoint));
            // Tables start 20 paper millimetres right of the rightmost mark, with their top at the
            // highest mark.
            double left = area.Max.X + 20 * scale;
            double top = area.Max.Y;
            // For example, 45 points with 20 rows give three tables of 20, 20 and 5.
            int tables = (int)Math.Ceiling(points.Count / (double)rows);
            var drawn = new List<Entity>();
            // Every table entity carries the rows and scale, so a rescale can redraw it.
            string meta = new JsonObject
            {
                [PointSurveyProfile.KindJsonKey] = 1,
                [SigefCatalog.RowsJsonKey] = rows,
                [PointSurveyProfile.ScaleJsonKey] = plotScale
            }.ToJsonString();
            // Each entity carries the shared metadata and is registered on the transaction; drawn
            // collects what was added.
            void Mark(Entity entity) { entity.SetAppData(TableRecordName, meta); drawn.Add(tr.Add(entity)); }

            for (int table = 0; table < tables; table++)
            {
                // Side-by-side tables are separated by a 10 mm gap.
                double x0 = left + table * (columnWidth + 10 * scale);
                List<(Insert Insert, SurveyPoint Point)> chunk = points.Skip(table * rows).Take(rows).ToList();
                // A single table gets a plain title; several are numbered, as in one of three.
                string tag = tables <= 1 ? Gs.CtPoints : string.Format(CultureInfo.InvariantCulture, LandNames.TableNumerals, table + 1, tables);
                Mark(new Text(layer, tag,
                    new Vector3d(x0, top + lineStep * 0.6, 0), textHeight * 1.2) { Style = style });
                // The bottom lies one header row plus one row per point below the top.
                double bottom = top - lineStep * (chunk.Count + 1);
                // chunk.Count + 2 rules: the top, the line under the header and one under each
                // row. Three rows give five rules, the last at top − 4 steps, which is the bottom.
                foreach (double y in Enumerable.Range(0, chunk.Count + 2).Select(i => top - i * lineStep))
                    Mark(new Line(layer, new Vector3d(x0, y, 0), new Vector3d(x0 + columnWidth, y, 0)));
                double x = x0;
                foreach (var field in fields)
                {
                    // The left rule of each column; the rule after the loop closes the right edge.
                    Mark(new Line(layer, new Vector3d(x, top, 0), new Vector3d(x, bottom, 0)));
                    Mark(new Text(layer, field.Header,
                        new Vector3d(x + textHeight * 0.4, top - lineStep * 0.7, 0), textHeight) { Style = style });
                    for (int i = 0; i < chunk.Count; i++)
                    {
                        string text = field.Text(chunk[i].Insert, chunk[i].Point);
                        // Empty cells get no text, but the grid is still drawn.
                        if (text.Length > 0)
                            Mark(new Text(layer, text,
                                new Vector3d(x + textHeight * 0.4, top - lineStep * (i + 1.7), 0),
                                textHeight) { Style = style });
                    }
                    x += field.Mm * scale;
                }
                Mark(new Line(layer, new Vector3d(x, top, 0), new Vector3d(x, bottom, 0)));
            }

            return (drawn, tables);
        }

        /// <summary>
        /// Redraws the existing points table at a new scale, with the rows recorded
        /// on it. No table returns 0.
        /// </summary>
        public static int RescaleTable(EditorSession session, Transaction tr, double plotScale)
        {
            // Every table entity carries the same metadata, so the first one found is enough.
            Entity? mark = session.Document.ModelSpace.Entities
                .FirstOrDefault(e => e.GetAppData(TableRecordName) != null);
            if (mark == null) return 0;
            // The recorded row count is used when it is a positive integer; otherwise a new
            // profile's default TableRows is used.
            int rows = JsonNode.Parse(mark.GetAppData(TableRecordName)!) is JsonObject meta
                && (int?)meta[SigefCatalog.RowsJsonKey] is int n && n > 0
                ? n
                : new PointProfile { Name = string.Empty }.TableRows;
            // Returns the number of tables drawn, or 0 when no marks remain.
            return DrawTable(session, tr, plotScale, rows).Columns;
        }

        /// <summary>
        /// The points a file export writes: every imported point of the drawing (or
        /// only the given ones), rebuilt from the drawing for the profile.
        /// </summary>
        public static List<SurveyPoint> ForExport(Document d, PointProfile p, IEnumerable<Insert>? only = null)
        {
            // Filtering is by insert identity.
            var include = only == null ? null : new HashSet<Insert>(only);
            return Points(d)
                .Where(x => include == null || include.Contains(x.Insert))
                .Select(x => PointCoordinates.FromDrawing(x.Point, x.Insert.InsertPoint, p, d.Settings.Geo,
                    PointSurvey.AutoEpsg(x.Insert)))
                .ToList();
        }

        /// <summary>
        /// Rewrites an imported mark's record and its data attributes (height, sigmas,
        /// description, method, limit, boundary partner) from an updated point.
        /// </summary>
        public static void Rewrite(Transaction tr, Insert insert, SurveyPoint updated)
        {
            // A missing or non-object record makes this a silent no-op.
            if (insert.GetAppData(RecordName) is not { } json
                || JsonNode.Parse(json) is not JsonObject prior) return;
            tr.Modify(insert);
            JsonObject record = Json(updated);
            // Only the automatic EPSG key is carried from the previous record.
            if (prior[SigefCatalog.EpsgJsonKey] is JsonNode auto) record[SigefCatalog.EpsgJsonKey] = (int)auto;
            insert.SetAppData(RecordName, record.ToJsonString(AssistantJson.Options));
            // Only the data tags map to a value; the name and type attributes get null and keep
            // their text.
            foreach (AttributeReference attribute in insert.Attributes)
            {
                string? value = attribute.Tag switch
                {
                    SigefCatalog.ElevationTag => (updated.Elevation ?? 0).ToString("0.000", CultureInfo.InvariantCulture),
                    SigefCatalog.SigmaXTag => SurveyPoint.Format(updated.SigmaX, 3),
                    SigefCatalog.SigmaYTag => SurveyPoint.Format(updated.SigmaY, 3),
                    SigefCatalog.SigmaZTag => SurveyPoint.Format(updated.SigmaZ, 3),
                    SigefCatalog.SigmaHTag => SurveyPoint.Format(updated.SigmaH, 3),
                    SigefCatalog.DescriptionTag => updated.Description,
                    SigefCatalog.MethodTag => updated.Method,
                    SigefCatalog.MethodDescriptionTag => SigefCatalog.Method(updated.Method).Description,
                    SigefCatalog.LimitTag => updated.Limit,
                    SigefCatalog.BoundaryTag => updated.Confrontante,
                    _ => null
                };
                if (value != null) attribute.Value = value;
            }
        }

        /// <summary>
        /// Writes a mark's description into its record and its description attribute.
        /// </summary>
        public static void SetDescription(Transaction tr, Insert insert, string description)
        {
            // Same readability test as Update; an unreadable record leaves the mark untouched.
            if (SurveyPoint.Parse(insert.GetAppData(RecordName)) is not { } point
                || insert.GetAppData(RecordName) is not { } json
                || JsonNode.Parse(json) is not JsonObject prior) return;
            tr.Modify(insert);
            // The description is stored trimmed, in both the record and the attribute.
            SurveyPoint updated = point with { Description = description.Trim() };
            JsonObject record = Json(updated);
            if (prior[SigefCatalog.EpsgJsonKey] is JsonNode auto) record[SigefCatalog.EpsgJsonKey] = (int)auto;
            insert.SetAppData(RecordName, record.ToJsonString(AssistantJson.Options));
            foreach (AttributeReference attribute in insert.Attributes.Where(a => a.Tag == SigefCatalog.DescriptionTag))
                attribute.Value = updated.Description;
        }

        /// <summary>
        /// Moves a mark in the plane to a new position and rewrites its latitude and
        /// longitude; recorded east and north follow the new position. False when the
        /// record is unreadable.
        /// </summary>
        public static bool Relocate(Transaction tr, Insert insert, Vector3d position,
            double latitude, double longitude, double metersPerUnit)
        {
            // Returns false without touching the transaction when the record cannot be read.
            if (SurveyPoint.Parse(insert.GetAppData(RecordName)) is not { } point
                || insert.GetAppData(RecordName) is not { } recordJson
                || JsonNode.Parse(recordJson) is not JsonObject record) return false;
            tr.Modify(insert);
            // Translation in X and Y only; the insert keeps its Z.
            insert.TransformBy(Matrix3d.Translation(new Vector3d(
                position.X - insert.InsertPoint.X, position.Y - insert.InsertPoint.Y, 0)));
            // East and North are recomputed from the drawing position in metres, and only when the
            // point already had them.
            SurveyPoint updated = point with
            {
                Latitude = latitude,
                Longitude = longitude,
                East = point.East is not null ? position.X * metersPerUnit : null,
                North = point.North is not null ? position.Y * metersPerUnit : null
            };
            JsonObject json = Json(updated);
            if (record[SigefCatalog.EpsgJsonKey] is JsonNode auto) json[SigefCatalog.EpsgJsonKey] = (int)auto;
            if (record[SigefCatalog.CrsJsonKey] is JsonNode kept) json[SigefCatalog.CrsJsonKey] = kept.DeepClone();
            insert.SetAppData(RecordName, json.ToJsonString(AssistantJson.Options));
            return true;
        }

        /// <summary>Moves a mark to the given X and Y.</summary>
        public static bool MoveTo(Document d, Transaction tr, Insert insert, double x, double y)
        {
            // The target keeps the insert's current Z.
            double moveX = x;
            double moveY = y;
            var drawing = new Vector3d(moveX, moveY, insert.InsertPoint.Z);
            double metersPerUnit = PaperUnits.MetersPerUnit(d);
            // A converter may be missing; a non-finite latitude or longitude also falls through to
            // the plane-only move below.
            if (GeoSgl.Converter(d) is { } converter)
            {
                (double latitude, double longitude) = converter(drawing);
                if (double.IsFinite(latitude) && double.IsFinite(longitude))
                    return Relocate(tr, insert, drawing, latitude, longitude, metersPerUnit);
            }
            // Without a geographic conversion: move in the plane and drop the
            // latitude and longitude.
            if (SurveyPoint.Parse(insert.GetAppData(RecordName)) is not { } point
                || insert.GetAppData(RecordName) is not { } recordJson
                || JsonNode.Parse(recordJson) is not JsonObject record) return false;
            // Registered before the move so the transaction can restore it.
            tr.Modify(insert);
            insert.TransformBy(Matrix3d.Translation(
                new Vector3d(moveX - insert.InsertPoint.X, moveY - insert.InsertPoint.Y, 0)));
            // Latitude and longitude are cleared, since no conversion supplied new ones.
            SurveyPoint moved = point with
            {
                Latitude = null,
                Longitude = null,
                East = point.East is not null ? moveX * metersPerUnit : null,
                North = point.North is not null ? moveY * metersPerUnit : null
            };
            JsonObject json = Json(moved);
            // All three system keys are carried over when present.
            foreach (string key in new[] { SigefCatalog.EpsgJsonKey, SigefCatalog.SystemEpsgJsonKey, SigefCatalog.CrsJsonKey })
                if (record[key] is JsonNode kept) json[key] = kept.DeepClone();
            insert.SetAppData(RecordName, json.ToJsonString(AssistantJson.Options));
            return true;
        }

        /// <summary>
        /// Sets one measure (ellipsoidal height or a sigma) of a mark in its record
        /// and, for a sigma, in its attribute. False when the record is unreadable or
        /// nothing changes.
        /// </summary>
        public static bool SetMeasures(Transaction tr, Insert insert, PointMeasure measure, double? value)
        {
            if (SurveyPoint.Parse(insert.GetAppData(RecordName)) is not { } point
                || insert.GetAppData(RecordName) is not { } recordJson
                || JsonNode.Parse(recordJson) is not JsonObject record) return false;
            // The default branch covers SigmaZ and any other measure.
            SurveyPoint updated = measure switch
            {
                PointMeasure.EllipsoidalHeight => point with { EllipsoidalHeight = value },
                PointMeasure.SigmaX => point with { SigmaX = value },
                PointMeasure.SigmaY => point with { SigmaY = value },
                _ => point with { SigmaZ = value }
            };
            // An unchanged value returns false before the transaction is touched.
            if (updated == point) return false;
            tr.Modify(insert);
            JsonObject json = Json(updated);
            if (record[SigefCatalog.EpsgJsonKey] is JsonNode auto) json[SigefCatalog.EpsgJsonKey] = (int)auto;
            if (record[SigefCatalog.CrsJsonKey] is JsonNode kept) json[SigefCatalog.CrsJsonKey] = kept.DeepClone();
            insert.SetAppData(RecordName, json.ToJsonString(AssistantJson.Options));
            // Ellipsoidal height has no attribute of its own, so the tag stays null and only the
            // record is written.
            string? tag = measure switch
            {
                PointMeasure.SigmaX => SigefCatalog.SigmaXTag,
                PointMeasure.SigmaY => SigefCatalog.SigmaYTag,
                PointMeasure.SigmaZ => SigefCatalog.SigmaZTag,
                _ => null
            };
            foreach (AttributeReference attribute in insert.Attributes.Where(a => a.Tag == tag))
                attribute.Value = SurveyPoint.Format(value, 3);
            return true;
        }
    }
}
